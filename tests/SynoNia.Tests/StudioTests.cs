/*
 * Covers the studio model: JSON round trips that normalize what they read, LayerTree moves of
 * items and folders, Layout sizing of an item against a canvas, the StudioWire line protocol, and
 * helpers for videos, filters and camera modes. A scene stores its items bottom first in one flat
 * list, and folder membership is only an item's FolderId. Stack builds that list and Order prints
 * it, so each LayerTree case compares the whole order after a single move. Each test builds fresh
 * objects, and Modes is a list read only by the camera test.
 */
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;

namespace SynoNia.Tests;

public class StudioTests
{
    [Fact]
    public void StudioJson_NormalizesWhatItReads()
    {
        var c = StudioDefaults.Create(1920, 1080, 60);
        // Deserialize brings the odd width 1921 back to 1920.
        c.Canvas.Width = 1921;
        c.Sources.Add(new StudioSource { Id = "v", Kind = SourceKind.Video });
        var scene = c.Scenes[0];
        // Reading drops an item whose source does not exist. It also turns an item's Key into a
        // chroma-key filter with the colour upper-cased, leaving Key null.
        scene.Items.Add(new SceneItem { Id = "gone", SourceId = "nowhere" });
        scene.Items.Add(new SceneItem { Id = "clip", SourceId = "v", Key = new ChromaKey { Color = "#00ff00" } });

        var back = StudioJson.Deserialize(StudioJson.Serialize(c));

        Assert.Equal(1920, back.Canvas.Width);
        Assert.Equal(["game-layer", "clip"], back.Scenes[0].Items.Select(i => i.Id));
        var clip = back.Scenes[0].Items[1];
        Assert.Null(clip.Key);
        Assert.Equal("#00FF00", Assert.Single(clip.Filters, f => f.Kind == FilterCatalog.ChromaKeyKind).Settings["color"]);
        // Reading also adds an audio channel of kind Source for the video source, under the id
        // that VideoChannelId gives.
        Assert.Contains(back.Audio, a => a.Id == StudioJson.VideoChannelId("v") && a.Kind == AudioKind.Source);
    }

    // Items bottom first: a, b (in folder f), c (in folder f), d.
    private static Scene Stack()
    {
        var scene = new Scene { Folders = [new LayerFolder { Id = "f" }] };
        foreach (var (id, folder) in new[] { ("a", ""), ("b", "f"), ("c", "f"), ("d", "") })
            scene.Items.Add(new SceneItem { Id = id, FolderId = folder });
        return scene;
    }

    /// <summary>
    /// Order prints bottom first and marks each item in a folder as id@folder.
    /// </summary>
    private static string Order(Scene s) => string.Join(",", s.Items.Select(i => i.FolderId.Length > 0 ? i.Id + "@" + i.FolderId : i.Id));

    [Theory]
    [InlineData("d", "f", false, "a,b@f,c@f,d@f")]   // a folder target means into it, on top
    [InlineData("a", "c", false, "b@f,c@f,a@f,d")]   // above an item in a folder joins the folder
    [InlineData("d", "a", true, "d,a,b@f,c@f")]      // below means lower in the stack
    [InlineData("c", null, true, "c,a,b@f,d")]       // no target means the bottom, at the top level
    [InlineData("a", "a", true, "a,b@f,c@f,d")]      // onto itself changes nothing
    public void LayerTree_MoveItem(string id, string? target, bool below, string expected)
    {
        // Each case starts from a fresh Stack, so the moves never build on one another.
        var scene = Stack();
        LayerTree.MoveItem(scene, id, target, below);
        Assert.Equal(expected, Order(scene));
    }

    [Theory]
    [InlineData("d", false, "a,d,b@f,c@f")]
    [InlineData("a", true, "b@f,c@f,a,d")]
    [InlineData(null, false, "b@f,c@f,a,d")]
    [InlineData("b", false, "a,b@f,c@f,d")]   // onto its own member: stays
    public void LayerTree_MoveFolder(string? target, bool below, string expected)
    {
        var scene = Stack();
        // Folder f moves as one block with b and c. Above d puts it on top, while below a or no
        // target puts it at the bottom.
        LayerTree.MoveFolder(scene, "f", target, below);
        Assert.Equal(expected, Order(scene));
    }

    [Fact]
    public void LayerTree_RemoveFolderKeepsItsMembersAndRowsShowTheTree()
    {
        var scene = Stack();
        // Rows lists top first, the reverse of Items. The folder row sits above its members, which
        // are at depth 1, and top-level rows are at depth 0.
        Assert.Equal(["d:0", "f:0", "c:1", "b:1", "a:0"], LayerTree.Rows(scene).Select(r => r.Id + ":" + r.Depth));
        // Removing f leaves b and c where they were and clears their FolderId.
        LayerTree.RemoveFolder(scene, "f");
        Assert.Empty(scene.Folders);
        Assert.Equal("a,b,c,d", Order(scene));
    }

    [Fact]
    public void Layout_FitStretchCenterAndCropAwareAspect()
    {
        var item = new SceneItem { Width = 100, Height = 100, Crop = new LayerCrop { Left = 160, Right = 160 } };
        // Cropping 160 from each side removes 320 of the 1920 width, so the content aspect is
        // 1600/1080 rather than the item's square box.
        Assert.Equal(1600 / 1080.0, Layout.ContentAspect(item, 1920, 1080), 6);

        // Fit sizes the cropped 1600×1080 content to the full height and centres it, (1920 - 1600)
        // / 2 = 160.
        Layout.Fit(item, 1920, 1080, 1920, 1080);
        Assert.Equal((160.0, 0.0, 1600.0, 1080.0), (item.X, item.Y, item.Width, item.Height));

        item.Width = 200; item.Height = 100;
        // A 200×100 item in a 1000×500 area is placed at ((1000 - 200) / 2, (500 - 100) / 2) =
        // (400, 200).
        Layout.Center(item, 1000, 500);
        Assert.Equal((400.0, 200.0), (item.X, item.Y));

        // Stretch covers the whole area whatever the item's aspect.
        Layout.Stretch(item, 1280, 720);
        Assert.Equal((0.0, 0.0, 1280.0, 720.0), (item.X, item.Y, item.Width, item.Height));
    }

    public static TheoryData<StudioMessage> EveryMessage() => new()
    {
        new AppMessage(1, 2, 3),
        new PreviewMessage(1280, 720, 60),
        new LoadMessage(StudioDefaults.Create(1920, 1080, 60)),
        new SceneMessage("s"),
        new GameMessage("game.exe", 42),
        new OutputMessage(true, 1920, 1080, 60, "v", "a", [new GpuEncodeTrack(StreamCodec.Hevc, 1920, 1080, 60, 6000, "e0")]),
        new ListCamerasMessage(),
        new OverlayEventMessage(new CheerEvent("viewer", 100, "hi")),
        new ReadyMessage("tex", 1280, 720, true),
        new StatsMessage(59.9, 3.5, 100, 2, 1, 0, "draw 3 ms"),
        new MetersMessage(new() { ["mic"] = -12, ["mic:gr"] = 3 }),
        new SourceStateMessage("src", "failed", "no signal", 640, 480),
        new SourceEventMessage("src", "badformat:MJPG"),
        new CamerasMessage([new CameraInfo("cam", "Cam", [new CameraMode(1920, 1080, 30, "NV12")])]),
        new OutputReadyMessage(false, "no encoder"),
        new ErrorMessage("boom"),
    };

    [Theory]
    [MemberData(nameof(EveryMessage))]
    public void StudioWire_EveryMessageGoesBothWays(StudioMessage message)
    {
        // Each message encodes to a single JSON line that opens with its t field. Decoding and
        // encoding again must give the identical line, so field order and formatting stay stable.
        var line = StudioWire.Encode(message);
        Assert.StartsWith("{\"t\":\"", line);
        Assert.DoesNotContain('\n', line);
        var back = StudioWire.Decode(line);
        Assert.IsType(message.GetType(), back);
        Assert.Equal(line, StudioWire.Encode(back!));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{}")]
    [InlineData("{\"t\":\"dance\"}")]
    [InlineData("{\"sceneId\":\"s\",\"t\":\"scene\"}")]
    [InlineData("[1,2]")]
    public void StudioWire_BadLineGivesNull(string line) => Assert.Null(StudioWire.Decode(line));

    [Theory]
    [InlineData("scene", "b", true, "b")]
    [InlineData("keep", "b", true, null)]
    [InlineData("scene", "a", true, null)]      // already on air
    [InlineData("scene", "gone", true, null)]   // no such scene
    [InlineData("scene", "b", false, null)]     // the scene on air does not show the video
    public void VideoSettings_SceneAfterEnd(string end, string endScene, bool shown, string? expected)
    {
        // Program scene a is on air. The video's end action is parsed from the end text, ignoring
        // case.
        var c = new StudioCollection { ProgramSceneId = "a", Scenes = [new Scene { Id = "a" }, new Scene { Id = "b" }] };
        var video = new StudioSource { Id = "v", Kind = SourceKind.Video };
        new VideoSettings("clip.mp4", false, true, Enum.Parse<VideoEnd>(end, true), endScene).WriteTo(video);
        c.Sources.Add(video);
        if (shown) c.Scenes[0].Items.Add(new SceneItem { Id = "i", SourceId = "v" });
        // A scene comes back only when the end action is scene, the target exists and differs from
        // the scene on air, and the scene on air shows the video.
        Assert.Equal(expected, VideoSettings.SceneAfterEnd(c, "v"));
    }

    [Fact]
    public void FilterCatalog_NormalizeDropsBrokenFilters()
    {
        Assert.Empty(FilterCatalog.Normalize(null));
        // Null entries and blank kinds are dropped, a null Settings is replaced by an object, and
        // Applied false is kept.
        var clean = FilterCatalog.Normalize([null!, new LayerFilter { Kind = " " }, new LayerFilter { Kind = "blur", Applied = false, Settings = null! }]);
        var blur = Assert.Single(clean);
        Assert.False(blur.Applied);
        Assert.NotNull(blur.Settings);
    }

    private static readonly List<CameraMode> Modes =
    [
        new(3840, 2160, 30, "MJPG"), new(1920, 1080, 30, "MJPG"), new(1920, 1080, 60, "MJPG"),
        new(1920, 1080, 30, "NV12"), new(1280, 720, 60, "NV12"),
    ];

    [Fact]
    public void CameraModes_ChooseAndWordModes()
    {
        // From this list, Best prefers 1920×1080 at 60 over 3840×2160 at 30.
        Assert.Equal(new CameraMode(1920, 1080, 60, "MJPG"), CameraModes.Best(Modes));
        // No NV12 mode runs at 60, so the format match wins over the rate. The 800×600 request
        // matches nothing and gets the same mode Best chooses.
        Assert.Equal(new CameraMode(1920, 1080, 30, "NV12"), CameraModes.Pick(Modes, 1920, 1080, 60, "nv12"));
        Assert.Equal(new CameraMode(1920, 1080, 60, "MJPG"), CameraModes.Pick(Modes, 800, 600, 30, ""));
        // Resolutions come largest first without duplicates, and rates come in ascending order. At
        // 1080p30, NV12 is listed before MJPG even though MJPG comes first in Modes.
        Assert.Equal([(3840, 2160), (1920, 1080), (1280, 720)], CameraModes.Resolutions(Modes));
        Assert.Equal([30, 60], CameraModes.Rates(Modes, 1920, 1080));
        Assert.Equal(["NV12", "MJPG"], CameraModes.Formats(Modes, 1920, 1080, 30));
        // Parsing trims and upper-cases the names and drops empty ones, and joining removes the
        // repeated NV12.
        Assert.Equal("MJPG,NV12", CameraModes.JoinFormats(CameraModes.ParseFormats(" mjpg, NV12,,").Append("nv12")));
    }
}

/*
 * Reads, writes and repairs the studio's JSON scene-collection document, and declares the tagged
 * wire messages exchanged with the studio. Deserialize always passes its result through Normalize,
 * which clamps canvas, transition, audio and per-item visual values. Normalize also drops scene
 * items whose source no longer exists and keeps audio channels in step with the sources. That
 * means adding a channel for each unmatched video source, dropping mics bound to missing webcams,
 * and keeping an overlay bus only while a browser source exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Studio;

public static class StudioJson
{
    /// <summary>
    /// Serialize and Deserialize share these options, so property names and enum values round-trip
    /// as camel-case strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(StudioCollection c) => JsonSerializer.Serialize(c, Options);

    /// <summary>
    /// A JSON null becomes an empty collection, which Normalize then replaces with defaults because
    /// it has no scenes or sources.
    /// </summary>
    public static StudioCollection Deserialize(string json) =>
        Normalize(JsonSerializer.Deserialize<StudioCollection>(json, Options) ?? new StudioCollection());

    /// <summary>Keep the document internally consistent.</summary>
    public static StudioCollection Normalize(StudioCollection c)
    {
        // Clamps first and then clears the low bit: a width of 1921 becomes 1920, and a height of
        // 100 is raised to 360.
        var width = Even(Clamp(c.Canvas.Width, 640, 5120));
        var height = Even(Clamp(c.Canvas.Height, 360, 2160));
        // Frame rate snaps to one of two values: 50 becomes 60 and 44 becomes 30.
        var fps = c.Canvas.Fps >= 45 ? 60 : 30;
        // An empty document is swapped for fresh defaults at the normalized canvas, skipping every
        // later repair step.
        if (c.Scenes.Count == 0 && c.Sources.Count == 0) return StudioDefaults.Create(width, height, fps);
        c.Canvas.Width = width; c.Canvas.Height = height; c.Canvas.Fps = fps;

        var ids = c.Sources.Select(s => s.Id).ToHashSet();
        // The folder list must be non-null before LayerTree.Tidy runs on the scene.
        foreach (var scene in c.Scenes) { scene.Items.RemoveAll(i => !ids.Contains(i.SourceId)); scene.Folders ??= []; LayerTree.Tidy(scene); }
        // With no scenes left, the program scene id becomes an empty string.
        if (c.Scenes.All(s => s.Id != c.ProgramSceneId)) c.ProgramSceneId = c.Scenes.FirstOrDefault()?.Id ?? "";
        // A default channel is restored only when no unbound channel of its kind exists; channels
        // bound to a source don't count.
        foreach (var d in StudioDefaults.DefaultAudio().Where(d => c.Audio.All(a => a.Kind != d.Kind || a.SourceId != null)))
            c.Audio.Add(d);
        // A mic bound to a source survives only if that source is still a webcam.
        c.Audio.RemoveAll(a => a.Kind == AudioKind.Mic && a.SourceId is { } cam && !c.Sources.Any(s => s.Id == cam && s.Kind == SourceKind.Webcam));
        foreach (var a in c.Audio)
        {
            a.VolumeDb = Math.Clamp(a.VolumeDb, -60, 12);
            if (a.Effects is null)
            {
                a.Effects = AudioEffects.Default(a.Kind);
                // The legacy gate value is carried over only for mics and only when effects are
                // freshly created; OldGateDb is cleared on every channel afterward.
                if (a.Kind == AudioKind.Mic && a.OldGateDb is { } legacyGate) a.Effects.GateDb = legacyGate;
            }
            a.OldGateDb = null;
            a.Effects = a.Effects.Normalized(a.Kind);
        }

        // Source channels pointing at anything other than an existing video source are removed.
        c.Audio.RemoveAll(a => a.Kind == AudioKind.Source && !c.Sources.Any(s => s.Id == a.SourceId && s.Kind == SourceKind.Video));
        // Channels added here get AudioEffects.Off directly, since the effects loop above has
        // already run.
        foreach (var v in c.Sources.Where(s => s.Kind == SourceKind.Video && c.Audio.All(a => a.SourceId != s.Id)).ToList())
            c.Audio.Add(new AudioChannel { Id = VideoChannelId(v.Id), Kind = AudioKind.Source, SourceId = v.Id, Effects = AudioEffects.Off() });
        // a dedicated overlay bus exists exactly when a web overlay does
        if (!c.Sources.Any(s => s.Kind == SourceKind.Browser)) c.Audio.RemoveAll(a => a.Kind == AudioKind.Overlay);
        else if (c.Audio.All(a => a.Kind != AudioKind.Overlay)) c.Audio.Add(new AudioChannel { Id = "overlay", Kind = AudioKind.Overlay, Effects = AudioEffects.Off() });
        foreach (var item in c.Scenes.SelectMany(s => s.Items))
        {
            if (item.Frame is { } f)
            {
                // NaN takes the fallback, so a NaN radius becomes 12 and a radius of 70 becomes
                // 50.
                f.RadiusPct = Range(f.RadiusPct, 0, 50, 12);
                f.BorderPx = Range(f.BorderPx, 0, 40, 0);
                // A colour is accepted only as '#' plus six hex digits, so "#ff00aa" becomes
                // "#FF00AA" and anything else falls back to white.
                f.BorderColor = IsHex(f.BorderColor) ? f.BorderColor.ToUpperInvariant() : "#FFFFFF";
            }
            if (item.Key is { } k)
            {
                k.Color = IsHex(k.Color) ? k.Color.ToUpperInvariant() : "#00FF00";
                k.Similarity = Range(k.Similarity, 0.001, 1, .4);
                k.Smoothness = Range(k.Smoothness, 0.001, 1, .08);
                k.Spill = Range(k.Spill, 0.001, 1, .1);
            }
            // Legacy look settings are folded into the item before its filter list is normalized.
            FilterCatalog.TakeOldLook(item);
            item.Filters = FilterCatalog.Normalize(item.Filters);
        }
        c.FilterPresets ??= [];
        // Presets that are null or have a blank name are dropped.
        c.FilterPresets.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Name));
        foreach (var p in c.FilterPresets) p.Filters = FilterCatalog.Normalize(p.Filters);
        c.Transition.Ms = Clamp(c.Transition.Ms, 0, 5000);
        c.Version = 1;
        return c;
    }

    public static string CameraMicId(string sourceId) => "cammic-" + sourceId;
    public static string VideoChannelId(string sourceId) => "src-" + sourceId;
    static int Clamp(int v, int lo, int hi) => Math.Min(hi, Math.Max(lo, v));
    static double Range(double v, double lo, double hi, double fallback) => double.IsNaN(v) ? fallback : Math.Clamp(v, lo, hi);
    static bool IsHex(string? v) => v is { Length: 7 } && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit);
    /// <summary>
    /// Masking the lowest bit rounds down to even, so 1081 becomes 1080.
    /// </summary>
    static int Even(int v) => v & ~1;
}

/// <summary>Studio wire messages.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(LoadMessage), "load")]
[JsonDerivedType(typeof(SceneMessage), "scene")]
[JsonDerivedType(typeof(PreviewMessage), "preview")]
[JsonDerivedType(typeof(OutputMessage), "output")]
[JsonDerivedType(typeof(ReadyMessage), "ready")]
[JsonDerivedType(typeof(StatsMessage), "stats")]
[JsonDerivedType(typeof(ErrorMessage), "error")]
[JsonDerivedType(typeof(GameMessage), "game")]
[JsonDerivedType(typeof(AppMessage), "app")]
[JsonDerivedType(typeof(OutputReadyMessage), "outputReady")]
[JsonDerivedType(typeof(MetersMessage), "meters")]
[JsonDerivedType(typeof(SourceStateMessage), "sourceState")]
[JsonDerivedType(typeof(SourceEventMessage), "sourceEvent")]
[JsonDerivedType(typeof(ListCamerasMessage), "listCameras")]
[JsonDerivedType(typeof(CamerasMessage), "cameras")]
[JsonDerivedType(typeof(OverlayEventMessage), "overlayEvent")]
public abstract record StudioMessage;
public sealed record LoadMessage(StudioCollection Collection) : StudioMessage;
public sealed record SceneMessage(string SceneId) : StudioMessage;
public sealed record PreviewMessage(int Width, int Height, int Fps) : StudioMessage;
public sealed record OutputMessage(bool Start, int Width, int Height, int Fps, string VideoPipe, string AudioPipe, IReadOnlyList<SynoNia.Core.Streaming.GpuEncodeTrack>? Tracks = null) : StudioMessage;
public sealed record GameMessage(string ProcessName, int ProcessId) : StudioMessage;
/// <summary>
/// This message carries no fields, so it serializes as just its "listCameras" discriminator.
/// </summary>
public sealed record ListCamerasMessage : StudioMessage;

using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using SynoNia.Core.Studio;
using SynoNia.Services;
using End = SynoNia.Core.Studio.VideoEnd;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// A layer was dragged on the list onto another row.
    /// </summary>
    public void DropLayer(string draggedId, string? targetId, string where)
    {
        // Dropping a row onto itself changes nothing, so neither the update nor the rebuild runs.
        if (draggedId == targetId)
        {
            return;
        }

        // Any value other than "below" counts as dropping above the target.
        var below = where == "below";
        Host.Update(c =>
        {
            var scene = c.ProgramScene;
            if (scene == null)
            {
                return;
            }

            // A folder drags its members with it, so it goes through MoveFolder and none of the
            // item rules below apply.
            var draggedIsFolder = scene.Folders.Any(f => f.Id == draggedId);
            var onFolder = targetId != null && scene.Folders.Any(f => f.Id == targetId);

            if (draggedIsFolder)
            {
                LayerTree.MoveFolder(scene, draggedId, targetId, below);
                return;
            }

            // Dropping above a folder row puts the item just outside the folder: it is moved next
            // to the folder's last member and then taken out of the folder.
            if (onFolder && where == "above")
            {
                var last = LayerTree.Members(scene, targetId!).LastOrDefault();
                LayerTree.MoveItem(scene, draggedId, last?.Id, false);
                var item = scene.Items.FirstOrDefault(i => i.Id == draggedId);
                if (item != null)
                {
                    // An empty FolderId means the item is at the top level.
                    item.FolderId = "";
                    // An empty folder has no member to line up with, so the item goes to the end
                    // of Items, which is the top of the stack.
                    if (last == null)
                    {
                        scene.Items.Remove(item);
                        scene.Items.Add(item);
                    }
                }
                return;
            }

            LayerTree.MoveItem(scene, draggedId, targetId, below);
        });
        Rebuild();
    }

    /// <summary>
    /// A scene was dragged on the studio menu onto another.
    /// </summary>
    public void DropScene(string draggedId, string targetId, bool below)
    {
        if (draggedId == targetId)
        {
            return;
        }
        Host.Update(c =>
        {
            var scene = c.Scenes.FirstOrDefault(x => x.Id == draggedId);
            if (scene == null)
            {
                return;
            }
            // The scene is taken out before the target is looked up, so the index already accounts
            // for the gap it leaves. If the target is not found, the scene goes to the end.
            c.Scenes.Remove(scene);
            var at = c.Scenes.FindIndex(x => x.Id == targetId);
            c.Scenes.Insert(at < 0 ? c.Scenes.Count : (below ? at + 1 : at), scene);
        });
        Rebuild();
    }

    [RelayCommand]
    private void LayerUp(LayerRow? row) => MoveLayer(row, +1);

    [RelayCommand]
    private void LayerDown(LayerRow? row) => MoveLayer(row, -1);

    /// <summary>by > 0 toward the top of the stack (drawn later, rendered on top).</summary>
    private void MoveLayer(LayerRow? row, int by)
    {
        if (row == null)
        {
            return;
        }

        if (row.IsFolder)
        {
            // A folder moves by dropping it on a neighbour. Going up, that is the row just above
            // it in Layers. Going down, it is the first non-folder row after it, so the folder's
            // own member rows are not counted.
            var idx = Layers.IndexOf(row);
            var beside = by > 0
                ? Layers.ElementAtOrDefault(idx - 1)?.ItemId
                : Layers.Skip(idx + 1).FirstOrDefault(l => !l.IsFolder)?.ItemId;
            if (beside == null)
            {
                return;
            }
            DropLayer(row.ItemId, beside, by < 0 ? "below" : "above");
            return;
        }
        // Items has the bottom layer first, so adding one to the index raises the layer.
        // CycleTarget picks the peer it ends up beside.
        Host.Update(c => LayerTree.MoveItem(c.ProgramScene!, row.ItemId, CycleTarget(), false));
        Rebuild();

        string CycleTarget()
        {
            var scene = C.ProgramScene!;
            var child = Layers.FirstOrDefault(l => l.ItemId == row.ItemId)?.FolderId;
            // Peers are the layers at the same level: the members of the same folder, or all of
            // the scene's items when the row has no folder.
            var peers = child == null ? scene.Items.Select(i => i.Id).ToList() : LayerTree.Children(scene, child).Select(i => i.Id).ToList();
            var i = peers.IndexOf(row.ItemId) + by;
            if (i >= 0 && i < peers.Count)
            {
                return peers[i];
            }
            // Past either end of the peers, the target falls back to a top-level row. If no such
            // row exists, it falls back to the layer itself.
            return child == null ? (by > 0 ? Layers.FirstOrDefault(l => l.FolderId == null && l.ItemId != row.ItemId)?.ItemId ?? row.ItemId : row.ItemId)
                                 : (by < 0 ? Layers.FirstOrDefault(l => l.FolderId == null)?.ItemId ?? row.ItemId : row.ItemId);
        }
    }

    [RelayCommand]
    private async Task RemoveLayer(LayerRow? row)
    {
        if (row == null)
        {
            return;
        }
        // Only this scene's copy goes. The source stays as long as another scene still uses it.
        if (!await AppDialog.AskAsync($"Remove {row.Name}?", "It disappears from this scene. Other scenes that show it keep it.", "Remove", "Keep it"))
        {
            return;
        }
        Host.Update(c =>
        {
            c.ProgramScene?.Items.RemoveAll(i => i.Id == row.ItemId);
            RemoveUnusedSources(c);
        });
        // The selection is cleared so it does not point to a layer that is gone.
        if (SelectedItemId == row.ItemId)
        {
            SelectedItemId = "";
        }
        Rebuild();
    }

    /// <summary>
    /// The layer the toolbar acts on: the clicked row, else the selection, in every list at once.
    /// </summary>
    private LayerRow? ResolveLayer(LayerRow? row)
        => row ?? SelectedLayer ?? Layers.FirstOrDefault(l => l.ItemId == SelectedItemId);

    [RelayCommand]
    private void FitLayer(LayerRow? row) => WithSize(ResolveLayer(row), (i, w, h, c) => Layout.Fit(i, w, h, c.Canvas.Width, c.Canvas.Height));

    [RelayCommand]
    private void FixShape(LayerRow? row) => WithSize(ResolveLayer(row), (i, w, h, _) => Layout.FixShape(i, Layout.ContentAspect(i, w, h)));

    [RelayCommand]
    private void StretchLayer(LayerRow? row)
    { if (ResolveLayer(row) is { } r) EditItem(r.ItemId, (i, c) => Layout.Stretch(i, c.Canvas.Width, c.Canvas.Height)); }

    [RelayCommand]
    private void CenterLayer(LayerRow? row)
    { if (ResolveLayer(row) is { } r) EditItem(r.ItemId, (i, c) => Layout.Center(i, c.Canvas.Width, c.Canvas.Height)); }

    [RelayCommand]
    private void ResetCrop(LayerRow? row) => WithSize(row, (i, w, h, _) =>
    {
        // sx is the ratio of layer pixels to visible source pixels. Example: a 1920-wide source
        // with 160 cropped on each side shows 1600 pixels. At a layer width of 800, sx is 0.5, X
        // moves left by 80, and the width becomes 960. Math.Max(1, …) avoids dividing by zero when
        // the crop covers the whole source.
        var sx = i.Width / Math.Max(1, w - i.Crop.Left - i.Crop.Right);
        var sy = i.Height / Math.Max(1, h - i.Crop.Top - i.Crop.Bottom);
        i.X -= i.Crop.Left * sx;
        i.Y -= i.Crop.Top * sy;
        i.Width = w * sx;
        i.Height = h * sy;
        i.Crop = default;
    });

    /// <summary>Does something that needs the source's real size, once the monitor has reported it.</summary>
    private void WithSize(LayerRow? row, Action<SceneItem, int, int, StudioCollection> change)
    {
        if (row == null)
        {
            return;
        }
        // A width of zero or less means the monitor has not reported the source's size yet. Any
        // layout step that relies on that size would come out wrong, so it is refused with a
        // message.
        if (!Host.States.TryGetValue(row.SourceId, out var st) || st.Width <= 0)
        {
            StatsText = "Its size is not known yet: wait until it shows.";
            return;
        }
        EditItem(row.ItemId, (i, c) => change(i, st.Width, st.Height, c));
    }

    /// <summary>Takes the source down unless some scene still shows it.</summary>
    private static void RemoveUnusedSources(StudioCollection c)
        => c.Sources.RemoveAll(s => c.Scenes.All(sc => sc.Items.All(i => i.SourceId != s.Id)));


    [RelayCommand]
    private async Task Add(AddChoice choice)
    {
        switch (choice.Kind)
        {
            case AddKind.Desktop:
                AddSource(SourceKind.Display, "Desktop", new Dictionary<string, string> { ["scope"] = "desktop" });
                break;
            case AddKind.Display:
                OpenPicker("monitor", L("studio.pick.monitor"), Displays.List().Select(d =>
                    new PickChoice(d.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                   $"{d.DeviceName.TrimStart('\\', '.')} ({d.Width}×{d.Height}){(d.IsPrimary ? "  ·  primary" : "")}")));
                break;
            case AddKind.Window:
                OpenPicker("window", L("studio.pick.window"), Catalogs.Windows().Select(w =>
                    new PickChoice(w.ProcessName, $"{w.Title}  ·  {w.ProcessName}")));
                break;
            case AddKind.ImageFile:
            {
                var dlg = new OpenFileDialog { Title = "A picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
                if (dlg.ShowDialog() == true)
                {
                    AddSource(SourceKind.Image, Path.GetFileNameWithoutExtension(dlg.FileName), new() { ["path"] = dlg.FileName });
                }
                break;
            }
            case AddKind.Text:
                AddSource(SourceKind.Text, L("studio.addSource.text"), new() { ["text"] = "Text", ["size"] = "72", ["color"] = "#F1F5F9" }, edit: true);
                break;
            case AddKind.Webcam:
                // The devices are found before the form opens, and the modes with them: the
                // form only picks between cameras that are really there.
                _pickKind = "webcam";
                _cameras = await Catalogs.WebcamsAsync();
                // With no cameras, the form is not opened and a warning is shown.
                if (_cameras.Count == 0)
                {
                    AppBus.ToastWarning(MelvitraStudio.Properties.Resources.Studio_NoCamera);
                    break;
                }
                PickBrowser.Open(SourceKind.WebCam, SynoNia.Misc.AppIcons.LayerWebcam, L("studio.pick.webcam"),
                    _cameras.Select(c => new PickChoice(c.Id, $"{c.Name}  ·  {CameraModes.Label(CameraModes.Best(c.Modes))}"))
                            .Append(new PickChoice("video", L("studio.pick.video")))
                            .ToList(), Pick);
                break;
            case AddKind.Web:
                OpenWebCard(null);
                break;
            case AddKind.BuiltInWeb:
                AddBuiltIn(choice.Key);
                break;
        }
    }

    [RelayCommand]
    private void Pick(PickChoice? p)
    {
        // The picker closes first, so a cancelled pick (null) also closes it.
        IsPicking = false;
        if (p == null)
        {
            return;
        }
        if (_pickKind == "webcam")
        {
            // The row's own device, placed in the corner.
            var cam = _cameras.FirstOrDefault(c => c.Id == p.Key);
            if (cam == null)
            {
                return;
            }
            var mode = CameraModes.Best(cam.Modes);
            AddSource(SourceKind.WebCam, cam.Name, WebcamSettings(cam, mode), (item, c) =>
            {
                // The camera gets a quarter of the canvas width and keeps the aspect of its chosen
                // mode, with margins of 1/40 and 1/30 of the canvas. On a 1920×1080 canvas with a
                // 1280×720 mode, w is 480 and h is 270, giving X = 1392 and Y = 774. Math.Max(1,
                // …) covers a mode with a width of zero.
                var w = c.Canvas.Width / 4d;
                var h = w * mode.Height / Math.Max(1, mode.Width);
                item.X = c.Canvas.Width - w - c.Canvas.Width / 40d;
                item.Y = c.Canvas.Height - h - c.Canvas.Height / 30d;
                item.Width = w;
                item.Height = h;
                item.Frame = new LayerFrame { Shape = FrameShape.RoundSquare, RadiusPct = 12 };
                item.Mirror = true;
            });
        }
        else if (_pickKind == "display")
        {
            // The display name is the part of the label before the first '·', which is the device
            // name.
            AddSource(SourceKind.Display, p.Label.Split('·')[0].Trim(),
                new() { ["display"] = p.Key });
        }
        else
        {
            // Window labels read "title  ·  process", so the title is what stands before the
            // separator.
            var name = p.Label.Split("  ·  ")[0].Trim();
            AddSource(SourceKind.Window, name, new()
            {
                ["process"] = p.Key,
                ["title"] = name,
            });
        }
    }

    [RelayCommand]
    private void CancelPick() => IsPicking = false;

    [RelayCommand(CanExecute = nameof(CanConfirmPick))]
    private void ConfirmPick() => Pick(SelectedPick);

    private bool CanConfirmPick() => SelectedPick != null;

    /// <summary>The settings a newly picked camera starts with.</summary>
    private static Dictionary<string, string> WebcamSettings(CameraInfo cam, CameraMode m, string format = "")
        => new()
        {
            ["camera"] = cam.Id,
            ["name"] = cam.Name,
            ["format"] = format,
            ["width"] = m.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["height"] = m.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["fps"] = m.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

    private string AddSource(SourceKind kind, string name,
                             Dictionary<string, string> settings,
                             bool edit = false, Action<SceneItem, StudioCollection>? place = null)
        => AddSource(kind, name, settings, place, edit);

    /// <summary>
    /// Adds the source and one layer showing it to the program scene, then selects that layer.
    /// </summary>
    private string AddSource(SourceKind kind, string name,
                             Dictionary<string, string> settings,
                             Action<SceneItem, StudioCollection>? place, bool edit = false)
    {
        // The ids are made outside the update so the new layer can be selected and found once the
        // update is done.
        var sourceId = StudioIds.New();
        var itemId = StudioIds.New();
        Host.Update(c =>
        {
            c.Sources.Add(new StudioSource { Id = sourceId, Kind = kind, Name = name, Settings = settings });
            var w = c.Canvas.Width;
            var h = c.Canvas.Height;
            // Screens and videos fill the canvas from the bottom; the rest sit in the middle, on top.
            var full = kind <= SourceKind.Display || kind == SourceKind.Video;
            var item = full
                ? new SceneItem { Id = itemId, SourceId = sourceId, Width = w, Height = h }
                : new SceneItem { Id = itemId, SourceId = sourceId, X = w / 4d, Y = h / 4d, Width = w / 2d, Height = h / 2d };
            if (place != null)
            {
                place(item, c);
                // A layer placed by its caller no longer counts as full-canvas, so it goes on top
                // like the rest.
                full = false;
            }
            if (full)
            {
                // Index 0 is the bottom of the stack, so full-canvas sources end up behind the
                // layers already there.
                c.ProgramScene!.Items.Insert(0, item);
                return;
            }
            c.ProgramScene!.Items.Add(item);
        });
        SelectedItemId = itemId;
        Rebuild();
        if (edit)
        {
            // The layer is looked up only after Rebuild, because Layers has no row for it before
            // then.
            OpenProperties(Layers.FirstOrDefault(l => l.ItemId == itemId));
        }
        return sourceId;
    }

    /// <summary>
    /// Fills the whole canvas.
    /// </summary>
    private static void FullOnTop(SceneItem item, StudioCollection c)
    {
        item.X = 0;
        item.Y = 0;
        item.Width = c.Canvas.Width;
        item.Height = c.Canvas.Height;
    }

    private Dictionary<string, string> WebSize(Dictionary<string, string> settings)
    {
        settings["width"] = C.Canvas.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["height"] = C.Canvas.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return settings;
    }

    private void OpenWebCard(string? sourceId)
    {
        _editWebId = sourceId;
        // A null sourceId opens the form for a new web source. Width and height then default to
        // the canvas size, and they do the same when the saved values are empty.
        var src = sourceId == null ? null : C.Source(sourceId);
        WebAddress = src?.Get("url") ?? "";
        WebFile = src?.Get("file") ?? "";
        WebCss = src?.Get("css") ?? "";
        WebWidth = src?.Get("width") is { Length: > 0 } w ? w : C.Canvas.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        WebHeight = src?.Get("height") is { Length: > 0 } h ? h : C.Canvas.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        IsEditingWeb = true;
    }

    [RelayCommand]
    private void PickWebFile()
    {
        var dlg = new OpenFileDialog { Title = "A web page on this PC", Filter = "Web pages|*.html;*.htm" };
        if (dlg.ShowDialog() == true)
        {
            WebFile = dlg.FileName;
            // A local file and an address are not kept together, so picking a file clears the
            // address.
            WebAddress = "";
        }
    }

    [RelayCommand]
    private void OpenProperties(LayerRow? row)
    {
        if (row == null || C.Source(row.SourceId) is not { } src)
        {
            return;
        }
        // A picture has no form of its own: editing it means choosing another file.
        if (src.Kind == SourceKind.Image)
        {
            // Another file for the same picture.
            var dlg = new OpenFileDialog { Title = "Pick another picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
            if (dlg.ShowDialog() == true)
            {
                Host.Update(c =>
                {
                    // The source is looked up again inside the update, because it may have been
                    // removed while the dialog was open.
                    if (c.Source(src.Id) is { } s)
                    {
                        s.Settings["path"] = dlg.FileName;
                    }
                });
            }
            return;
        }
        if (src.Kind == SourceKind.Video)
        {
            OpenVideoCard(src.Id);
            return;
        }
        if (src.Kind == SourceKind.Web)
        {
            // Built-in web sources each have their own form. Any other web source gets the plain
            // address form.
            switch (src.Get("builtIn"))
            {
                case "alerts":
                    OpenAlertsCard(src.Id);
                    break;
                case "chat":
                    OpenChatCard(src.Id);
                    break;
                default:
                    OpenWebCard(src.Id);
                    break;
            }
            return;
        }
        if (src.Kind == SourceKind.WebCam)
        {
            OpenWebcamCard(src.Id);
            return;
        }
        // Kinds not handled above have no properties to edit.
        if (src.Kind != SourceKind.Text)
        {
            return;
        }
        _editSourceId = src.Id;
        EditText = src.Get("text");
        EditSize = src.Get("size", "72");
        EditColor = src.Get("color", "#F1F5F9");
        EditBox = src.Get("box");
        IsEditingText = true;
    }

    [RelayCommand]
    private void SaveText()
    {
        IsEditingText = false;
        var id = _editSourceId;
        Host.Update(c =>
        {
            if (c.Source(id) is not { } s)
            {
                return;
            }
            // Empty text falls back to "Text", and the size is held between 8 and 400, falling
            // back to 72 when it cannot be read. An invalid colour falls back to the default, and
            // an invalid box colour removes the box.
            s.Settings["text"] = EditText.Length > 0 ? EditText : "Text";
            s.Settings["size"] = int.TryParse(EditSize, out var size)
                ? Math.Clamp(size, 8, 400).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "72";
            s.Settings["color"] = IsColour(EditColor) ? EditColor.Trim() : "#F1F5F9";
            if (IsColour(EditBox))
            {
                s.Settings["box"] = EditBox.Trim();
            }
            else
            {
                s.Settings.Remove("box");
            }
            // The name follows the text until the user names the source. Longer text is cut to 24
            // characters plus "…".
            if (!s.NamedByUser)
            {
                s.Name = s.Settings["text"].Length > 24 ? s.Settings["text"][..24] + "…" : s.Settings["text"];
            }
        });
        Rebuild();
    }

    [RelayCommand]
    private void CancelText() => IsEditingText = false;

    internal void AddVideo(string path)
    {
        var s = new StudioSource();
        // The video settings are written into a temporary source only to get their dictionary.
        // AddSource returns the new id, which the form then opens on.
        new VideoSettings(path, Loop: true, Restart: true, End.Keep, "").WriteTo(s);
        OpenVideoCard(AddSource(SourceKind.Video, Path.GetFileNameWithoutExtension(path), s.Settings));
    }

    private void OpenVideoCard(string sourceId)
    {
        if (C.Source(sourceId) is not { } src)
        {
            return;
        }
        _editSourceId = sourceId;
        var v = VideoSettings.From(src);
        EndChoices.Clear();
        EndChoices.Add(new("keep", "Keep the last picture"));
        EndChoices.Add(new("hide", "Hide it"));
        foreach (var sc in C.Scenes)
        {
            EndChoices.Add(new("scene:" + sc.Id, "Go to scene: " + sc.Name));
        }
        VideoFile = Path.GetFileName(v.Path);
        VideoLoop = v.Loop;
        VideoRestart = v.Restart;
        VideoEnd = v.End switch
        {
            End.Hide => "hide",
            End.Scene when C.Scenes.Any(x => x.Id == v.EndSceneId) => "scene:" + v.EndSceneId,
            _ => "keep",
        };
        IsEditingVideo = true;
    }

    [RelayCommand]
    private void SaveVideo()
    {
        IsEditingVideo = false;
        var id = _editSourceId;
        Host.Update(c =>
        {
            if (c.Source(id) is not { } s)
            {
                return;
            }
            var old = VideoSettings.From(s);
            // A choice is stored as "scene:" followed by the scene id. Only a scene end keeps that
            // id, and the other ends store an empty one.
            var end = VideoEnd.StartsWith("scene:") ? End.Scene : VideoEnd == "hide" ? End.Hide : End.Keep;
            new VideoSettings(old.Path, VideoLoop, VideoRestart, end, end == End.Scene ? VideoEnd["scene:".Length..] : "").WriteTo(s);
        });
        Rebuild();
    }

    [RelayCommand]
    private void CancelVideo() => IsEditingVideo = false;

    /// <summary>Swaps the file, keeping where and how big the picture sits.</summary>
    [RelayCommand]
    private void ChangeVideoFile()
    {
        var dlg = new OpenFileDialog { Title = "Pick another video", Filter = "Videos|*.mp4;*.mov;*.mkv;*.webm;*.m4v" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        var id = _editSourceId;
        Host.Update(c =>
        {
            if (c.Source(id) is not { } s)
            {
                return;
            }
            var old = VideoSettings.From(s);
            (old with { Path = dlg.FileName }).WriteTo(s);
            // The name follows the file until the user renames the source.
            if (!s.NamedByUser)
            {
                s.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
            }
        });
        VideoFile = Path.GetFileName(dlg.FileName);
        Rebuild();
    }
}

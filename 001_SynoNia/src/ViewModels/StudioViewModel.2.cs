using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Studio;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rows are filled while _loading is true, and it is cleared only after all three lists and
    /// IsFade are done, so every property change made here happens with the flag set.
    /// </summary>
    public void Rebuild()
    {
        _loading = true;
        var program = C.ProgramScene;

        Sync(Scenes, C.Scenes.Select(x => x.Id).ToList(),
            id => new SceneRow(id, ""),
            (row, id) =>
            {
                var s = C.Scenes.First(x => x.Id == id);
                // A row being renamed keeps the typed text instead of the engine's name.
                if (!row.IsRenaming) row.Name = s.Name;
                row.IsLive = s.Id == program?.Id;
            }, r => r.Id);

        // Only the program scene's layers are listed; with no program scene, both lists are empty
        // and every layer row is removed.
        var items = program?.Items.AsEnumerable().Reverse().ToList() ?? new();
        var tree = program == null ? new List<LayerListRow>() : LayerTree.Rows(program);
        // Rows are matched by ItemId against the tree ids, which cover folders as well as items; a
        // folder's id matches no item, so its row gets an empty SourceId.
        Sync(Layers, tree.Select(r => r.Id).ToList(),
            id => new LayerRow(id, items.FirstOrDefault(i => i.Id == id)?.SourceId ?? ""),
            (row, id) =>
            {
                var r = tree.First(x => x.Id == id);
                row.IsFolder = r.IsFolder; row.Depth = r.Depth;
                if (r.IsFolder)
                {
                    var f = program.Folders.First(x => x.Id == id);
                    var members = LayerTree.Members(program, id).ToList();
                    if (!row.IsRenaming) row.Name = f.Name;
                    row.Icon = f.Collapsed ? "\uE8B7" : "\uE838";
                    row.Collapsed = f.Collapsed;
                    // An empty folder counts as visible and unlocked; with three members of which
                    // one is visible, the folder shows visible, and it shows locked only if all
                    // three are locked.
                    row.Visible = members.Count == 0 || members.Any(m => m.Visible);
                    row.Locked = members.Count > 0 && members.All(m => m.Locked);
                    row.State = members.Count == 0 ? "empty · drag sources here" : $"{members.Count} source{(members.Count == 1 ? "" : "s")}";
                    row.HasProblem = false;
                    return;
                }
                var item = items.First(i => i.Id == id);
                var src = C.Source(item.SourceId);
                if (!row.IsRenaming) row.Name = src?.Name ?? "?";
                row.Icon = src?.Kind switch
                {
                    SourceKind.Window => "\uE7FC",
                    SourceKind.Monitor => "\uE7F4",
                    SourceKind.Picture => "\uE737",
                    SourceKind.Text => "\uEB9F",
                    SourceKind.Camera => "\uE8D2",
                    SourceKind.Capture => "\uE960",
                    SourceKind.Builtin => src.Get("builtIn", "") switch { "alerts" => "\uEA8F", "chat" => "\uE8BD", _ => "\uE774" },
                    _ => "\uE714",
                };
                row.Visible = item.Visible;
                row.Locked = item.Locked;
                ShowState(row);
            }, r => r.ItemId);

        Sync(Audio, C.Audio.Select(a => a.Id).ToList(),
            id => new AudioRow(id, C.Audio.First(a => a.Id == id).Kind),
            (row, id) =>
            {
                var a = C.Audio.First(x => x.Id == id);
                row.VolumeDb = a.VolumeDb;
                row.Muted = a.Muted;
                row.GameOnly = a.GameOnly;
                row.SourceName = a.SourceId == null ? "" : C.Source(a.SourceId)?.Name ?? "";
                row.HasEffects = a.Effects is { } e && (e.Denoise || e.Gate || e.Eq || e.Compressor || e.Limiter);
            }, r => r.Id);

        IsFade = C.Transition.Kind == TransitionKind.Fade;
        _loading = false;
    }

    /// <summary>Reuses the rows that still exist (keeping their position), removes the
    /// rest and inserts new ones in order, without ever clearing the list.</summary>
    private static void Sync<T>(ObservableCollection<T> rows, List<string> ids,
        Func<string, T> make, Action<T, string> fill, Func<T, string> idOf)
    {
        // Removing from the end keeps the indices of rows not yet checked valid.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (!ids.Contains(idOf(rows[i]))) rows.RemoveAt(i);
        for (int i = 0; i < ids.Count; i++)
        {
            int at = -1;
            // Positions before i already hold ids[0..i-1], so a match for ids[i] is always at j >=
            // i and moving it to i never disturbs them.
            for (int j = 0; j < rows.Count; j++) if (idOf(rows[j]) == ids[i]) { at = j; break; }
            T row;
            if (at < 0) { row = make(ids[i]); rows.Insert(i, row); }
            else
            {
                row = rows[at];
                if (at != i) rows.Move(at, i);
            }
            fill(row, ids[i]);
        }
    }

    void ShowState(LayerRow row)
    {
        if (!Host.States.TryGetValue(row.SourceId, out var s)) { row.State = ""; row.HasProblem = false; return; }
        row.State = s.Reason.Length > 0 ? s.Reason : s.State == "running" && s.Width > 0 ? $"{s.Width}×{s.Height}" : "";
        row.HasProblem = s.State == "failed" || s.State == "waiting";
    }

    void OnSourceState(SourceStateMessage m)
    {
        // Engine messages are applied through the dispatcher because the rows are bound to the UI;
        // with no Application, the update is dropped.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var row in Layers.Where(r => r.SourceId == m.SourceId)) ShowState(row);
            var audio = Audio.FirstOrDefault(a => a.Id == m.SourceId);
            if (audio != null) audio.State = m.State == "failed" ? m.Reason : "";
        }));
    }

    void OnMeters(MetersMessage m)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var a in Audio)
            {
                // Peak dB maps linearly onto 0..1 from -60 to 0 dB: -30 dB gives 0.5, and anything
                // below -60 or above 0 is clamped.
                if (m.PeakDb.TryGetValue(a.Id, out var db)) a.Level = Math.Clamp((db + 60.0) / 60.0, 0, 1);
                // The same message carries the level before effects under "id:in" and the gain
                // reduction under "id:gr"; a missing key leaves the previous value.
                if (m.PeakDb.TryGetValue(a.Id + ":in", out var dbIn)) a.InLevel = Math.Clamp((dbIn + 60.0) / 60.0, 0, 1);
                if (m.PeakDb.TryGetValue(a.Id + ":gr", out var red)) a.ReductionDb = red;
            }
        }));
    }

    void OnStats(StatsMessage st)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Func<string>(() =>
            StatsText = st.RenderMs > 12
                ? $"The studio is slow: {st.RenderMs:F1} ms a frame (the game is using the whole graphics card?)"
                : $"Studio {st.Fps:F0} fps · {st.RenderMs:F1} ms a frame" + (st.Repeated > 0 ? $" · {st.Repeated} frames repeated" : "")));
    }

    void OnRunningChanged() => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
    {
        EngineStopped = Host.Stopped != null;
        EngineText = Host.Stopped ?? (Host.Available ? "" : "MelvitraStudio.exe is missing next to the app: streams use the single screen or game window again.");
    }));

    void OnError(string text) => Application.Current?.Dispatcher.BeginInvoke(new Func<string>(() => StatsText = text));

    void OnSceneSwitched() => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
    {
        // A scene switch clears the selection, since the selected item belongs to the old scene.
        SelectedItemId = "";
        Rebuild();
    }));

    [RelayCommand]
    void RestartStudio() => Host.Restart();

    public LayerRow? SelectedLayer
    {
        get => Layers.FirstOrDefault(l => l.ItemId == SelectedItemId);
        set => SelectedItemId = value?.ItemId ?? "";
    }

    void EditItem(string itemId, Action<SceneItem, StudioCollection> change)
    {
        Host.Update(c =>
        {
            var item = c.ProgramScene?.Items.FirstOrDefault(i => i.Id == itemId);
            if (item != null) change(item, c);
        });
        Rebuild();
    }

    [RelayCommand]
    void ToggleVisible(LayerRow row)
    {
        if (row == null) return;
        // The new value comes from the folder row and is applied to every member, so a mixed
        // folder ends up with all members the same.
        if (row.IsFolder) { var v = !row.Visible; EditFolder(row.ItemId, s => { foreach (var m in LayerTree.Members(s, row.ItemId)) m.Visible = v; }); return; }
        EditItem(row.ItemId, (i, _) => i.Visible = !i.Visible);
    }

    [RelayCommand]
    void ToggleLock(LayerRow row)
    {
        if (row == null) return;
        if (row.IsFolder) { var v = !row.Locked; EditFolder(row.ItemId, s => { foreach (var m in LayerTree.Members(s, row.ItemId)) m.Locked = v; }); return; }
        EditItem(row.ItemId, (i, _) => i.Locked = !i.Locked);
    }

    void EditFolder(string folderId, Action<Scene> change)
    {
        Host.Update(c => { if (c.ProgramScene is { } s) change(s); });
        Rebuild();
    }

    [RelayCommand]
    void NewFolder()
    {
        string id = "";
        Host.Update(c =>
        {
            if (c.ProgramScene is not { } s) return;
            // The id is captured inside the update so the new row can be found afterwards; without
            // a program scene, it stays empty.
            id = LayerTree.AddFolder(s, "Folder " + (s.Folders.Count + 1)).Id;
        });
        Rebuild();
        var row = Layers.FirstOrDefault(r => r.ItemId == id);
        if (row != null) row.IsRenaming = true;
    }

    [RelayCommand]
    void ToggleFolder(LayerRow row)
    {
        if (row == null || !row.IsFolder) return;
        EditFolder(row.ItemId, s => { var f = s.Folders.FirstOrDefault(x => x.Id == row.ItemId); if (f != null) f.Collapsed = !f.Collapsed; });
    }

    [RelayCommand]
    void RemoveFolder(LayerRow row)
    {
        if (row == null || !row.IsFolder) return;
        EditFolder(row.ItemId, s => LayerTree.RemoveFolder(s, row.ItemId));
    }

    [RelayCommand]
    void GoLiveScene(SceneRow row)
    {
        if (row == null) return;
        Host.SwitchScene(row.Id);
        SelectedItemId = "";
        Rebuild();
    }

    [RelayCommand]
    void NewScene()
    {
        string id = StudioIds.New();
        Host.Update(c => c.Scenes.Add(new Scene { Id = id, Name = UniqueName(c, "Scene") }));
        Rebuild();
        Scenes.FirstOrDefault(r => r.Id == id)?.SetRenaming();
    }

    [RelayCommand]
    void DuplicateScene(SceneRow row)
    {
        if (row == null) return;
        Host.Update(c =>
        {
            var s = c.Scenes.First(x => x.Id == row.Id);
            // Items get new ids, but folders keep theirs below, so each copied item's FolderId
            // still points at a folder of the copy.
            var copy = new Scene { Id = StudioIds.New(), Name = UniqueName(c, s.Name + " copy") };
            foreach (var item in s.Items)
                copy.Items.Add(new SceneItem
                {
                    Id = StudioIds.New(), SourceId = item.SourceId, X = item.X, Y = item.Y,
                    Width = item.Width, Height = item.Height, Crop = item.Crop,
                    Visible = item.Visible, Locked = item.Locked, Frame = item.Frame, Mirror = item.Mirror,
                    Filters = item.Filters.Select(f => f.Copy()).ToList(), FolderId = item.FolderId,
                });
            foreach (var f in s.Folders)
                copy.Folders.Add(new LayerFolder { Id = f.Id, Name = f.Name, Collapsed = f.Collapsed });
            // The copy goes right after the scene it was made from.
            c.Scenes.Insert(c.Scenes.IndexOf(s) + 1, copy);
        });
        Rebuild();
    }

    [RelayCommand]
    async Task DeleteScene(SceneRow row)
    {
        // The last remaining scene can never be deleted.
        if (row == null || C.Scenes.Count <= 1) return;
        if (!await AppDialog.AskAsync($"Delete {row.Name}?", "The scene and its layers are removed. Pictures, texts and captures used in other scenes stay.", "Delete", "Keep it")) return;
        Host.Update(c =>
        {
            c.Scenes.RemoveAll(x => x.Id == row.Id);
            // Deleting the live scene makes the first remaining scene live, and the switch below
            // sends that choice to the engine.
            if (c.ProgramSceneId == row.Id) c.ProgramSceneId = c.Scenes[0].Id;
            RemoveUnusedSources(c);
        });
        Host.SwitchScene(C.ProgramScene.Id);
        Rebuild();
    }

    [RelayCommand]
    void SceneUp(SceneRow row) => MoveScene(row, -1);

    [RelayCommand]
    void SceneDown(SceneRow row) => MoveScene(row, +1);

    void MoveScene(SceneRow row, int by)
    {
        if (row == null) return;
        Host.Update(c =>
        {
            var i = c.Scenes.FindIndex(x => x.Id == row.Id);
            var j = i + by;
            // Moving the first scene up or the last one down does nothing.
            if (i < 0 || j < 0 || j >= c.Scenes.Count) return;
            var s = c.Scenes[i];
            c.Scenes.RemoveAt(i);
            c.Scenes.Insert(j, s);
        });
        Rebuild();
    }

    [RelayCommand]
    void RenameScene(SceneRow row) => row?.SetRenaming();

    [RelayCommand]
    void RenameLayer(LayerRow row)
    {
        if (row != null) row.IsRenaming = true;
    }

    /// <summary>Ends the inline rename of a layer or folder: cancelling or an empty
    /// name keeps the old one, longer names are cut to 60 characters.</summary>
    public void FinishLayerRename(LayerRow row, bool cancel = false)
    {
        row.IsRenaming = false;
        var name = row.Name.Trim();
        if (cancel || name.Length == 0) { Rebuild(); return; }
        // A name longer than 60 characters keeps only its first 60.
        if (name.Length > 60) name = name[..60];
        if (row.IsFolder) { var fid = row.ItemId; EditFolder(fid, s => { var f = s.Folders.FirstOrDefault(x => x.Id == fid); if (f != null) f.Name = name; }); return; }
        string id = row.SourceId;
        // The name is stored on the source, not the layer, so every layer showing that source
        // takes the new name.
        Host.Update(c => { var src = c.Source(id); if (src != null) { src.Name = name; src.NamedByUser = true; } });
        Rebuild();
    }

    /// <summary>Ends the inline rename on the scene row; an empty name keeps the old one.</summary>
    public void FinishRename(SceneRow row)
    {
        row.IsRenaming = false;
        var name = row.Name.Trim();
        if (name.Length == 0) { Rebuild(); return; }
        // On success there is no Rebuild; the row already shows the typed name.
        Host.Update(c => { var s = c.Scenes.FirstOrDefault(x => x.Id == row.Id); if (s != null) s.Name = name; });
    }

    static string UniqueName(StudioCollection c, string wanted)
    {
        string name = wanted;
        int n = 2;
        while (c.Scenes.Any(x => x.Name == name)) name = $"{wanted} {n++}";
        return name;
    }
}

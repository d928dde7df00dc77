/*
 * Backs the studio screen: it mirrors the studio collection held by the host into observable
 * scene, layer and audio rows, and turns user commands into edits made through Host.Update, most
 * of them followed by Rebuild. Host events can arrive off the UI thread, so they go through the
 * application dispatcher before they touch rows or status text. The editing cards (text, video,
 * web, webcam, alerts, chat, layer filters, audio effects) are opened by setting a flag or an
 * editor object. They remember the edited source or item id in fields and, on save, look that id
 * up again inside Host.Update. The _loading and _filling flags stop change handlers from writing
 * back or cascading while the code itself is filling values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Services;
using SynoNia.Win32;
using End = SynoNia.Core.Studio.VideoEnd;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;

    public StudioHost Host { get; }

    /// <summary>
    /// Subscribes to all seven host events before starting the engine, so no early message is
    /// missed. It then builds the rows once and calls OnRunningChanged directly, so the engine text
    /// is filled before any RunningChanged event arrives. Dispose undoes the same seven
    /// subscriptions.
    /// </summary>
    public StudioViewModel(AppServices s)
    {
        _s = s;
        Host = s.Studio;
        Live = new StreamViewModel(s);
        Host.SourceState += OnSourceState;
        Host.Meters += OnMeters;
        Host.Stats += OnStats;
        Host.RunningChanged += OnRunningChanged;
        Host.Error += OnError;
        Host.SceneSwitched += OnSceneSwitched;
        Host.CameraControlsChanged += OnCameraControls;
        Host.EnsureStarted();
        Rebuild();
        OnRunningChanged();
    }

    /// <summary>
    /// Read live on each use, so it always reflects the host's current collection rather than a
    /// copy taken at construction.
    /// </summary>
    private StudioCollection C => Host.Collection;

    [ObservableProperty] private bool isPipSwapped;
    /// <summary>
    /// Swapping also unhides the picture-in-picture, so the swapped view is always visible at once.
    /// </summary>
    [RelayCommand]
    private void TogglePipSwap() { IsPipSwapped = !IsPipSwapped; IsPipHidden = false; }
    [ObservableProperty] private bool engineStopped;
    [ObservableProperty] private bool isPipHidden;
    [RelayCommand]
    private void TogglePipHidden() { IsPipHidden = !IsPipHidden; }

    // ── Data for the UI ──
    public ObservableCollection<SceneRow> Scenes { get; } = new();
    /// <summary>
    /// Holds a layer row's ItemId, with an empty string meaning nothing is selected. SelectedLayer
    /// is derived from it.
    /// </summary>
    [ObservableProperty] private string selectedItemId = "";
    public ObservableCollection<LayerRow> Layers { get; } = new();
    public ObservableCollection<AudioRow> Audio { get; } = new();
    /// <summary>
    /// The Key of each entry is the value AddAsync switches on. AddAsync ignores entries whose last
    /// flag (Ready) is false, and here every entry has it set to true.
    /// </summary>
    public IReadOnlyList<AddChoice> AddChoices { get; } = new[]
    {
        new AddChoice("game", "Game (finds the running game)", "\uE7FC", true),
        new AddChoice("display", "Display (a whole monitor)", "\uE7F4", true),
        new AddChoice("window", "Window (any program)", "\uE737", true),
        new AddChoice("image", "Image (logo, frame, picture)", "\uEB9F", true),
        new AddChoice("text", "Text", "\uE8D2", true),
        new AddChoice("webcam", "Webcam", "\uE714", true),
        new AddChoice("video", "Video file (intro, loop, background)", "\uE714", true),
        new AddChoice("web", "Web page (StreamElements, Streamlabs, any link)", "\uE774", true),
        new AddChoice("alerts", "MELVITRA alerts (Twitch follows, subs, bits, raids)", "\uEA8F", true),
        new AddChoice("chat", "Chat (Twitch)", "\uE8BD", true),
        new AddChoice("folder", "Folder (to keep sources together)", "\uE8B7", true),
    };
    /// <summary>
    /// Mirrors the collection's transition kind: true for Fade, false for Cut. Rebuild sets it from
    /// the collection, and OnIsFadeChanged writes user changes back.
    /// </summary>
    [ObservableProperty] private bool isFade = true;
    [ObservableProperty] private string engineText = "";
    [ObservableProperty] private string statsText = "";

    /// <summary>
    /// Starting preview size, 260 by 146, which is close to 16:9 (260 / 16 × 9 ≈ 146). Stored as
    /// double so it binds directly to WPF Width and Height.
    /// </summary>
    [ObservableProperty] private double pipWidth = 260;
    [ObservableProperty] private double pipHeight = 146;

    [ObservableProperty] private AlertsEditor? alertsEditor;
    [ObservableProperty] private ChatEditor? chatEditor;
    public bool IsEditingAlerts => AlertsEditor is not null;
    public bool IsEditingChat => ChatEditor is not null;
    public bool IsEditingLayer => LayerEditor is not null;

    // ── Picking ──
    public ObservableCollection<PickChoice> Picks { get; } = new();
    /// <summary>
    /// While true, the picker list shows. Pick and CancelPick both set it back to false.
    /// </summary>
    [ObservableProperty] private bool isPicking;
    [ObservableProperty] private bool isEditingText;
    [ObservableProperty] private bool isEditingVideo;
    [ObservableProperty] private bool videoLoop;      // start over when it ends
    [ObservableProperty] private bool videoRestart;   // begin again when switched on
    [ObservableProperty] private bool isEditingWebcam;
    [ObservableProperty] private bool isEditingWeb;
    [ObservableProperty] private string pickTitle = "";
    [ObservableProperty] private LayerEditor? layerEditor;
    /// <summary>
    /// True only while Rebuild runs. OnIsFadeChanged and AudioChanged return early while it is set,
    /// so values that Rebuild copies in are not written back to the host as edits.
    /// </summary>
    private bool _loading;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmPickCommand))]
    private PickChoice? selectedPick;
    /// <summary>
    /// Tells Pick how to read the chosen PickChoice: "webcam", "display", or anything else treated
    /// as a window. AddAsync sets it before opening the picker.
    /// </summary>
    private string _pickKind = "";
    /// <summary>
    /// Set while webcam picker values are assigned from code, so the OnWebcam…Changed handlers do
    /// not start their own refill chain. Each Fill method clears it and then calls the next step
    /// itself.
    /// </summary>
    private bool _filling;
    [ObservableProperty] private string editText = "", editSize = "", editColor = "", editBox = "";
    [ObservableProperty] private EffectsEditor? effects;
    /// <summary>True while the audio effects card of an audio row is open.</summary>
    public bool IsEditingEffects => Effects is not null;
    /// <summary>
    /// The web source being edited, where null means SaveWeb creates a new page. Its starting value
    /// is an empty string, not null, so SaveWeb only adds a new source after OpenWebCard(null) has
    /// run.
    /// </summary>
    private string? _editWebId = "";
    /// <summary>
    /// Shared by the text, video and webcam cards: the id of the source whose card is open. Because
    /// it is shared, only one of those cards can be saved against the right source at a time.
    /// </summary>
    private string _editSourceId = "";
    // Webcam dialog
    private List<CameraInfo> _cameras = new();
    /// <summary>
    /// Counts webcam card scans. A scan whose number is no longer the latest drops its result.
    /// </summary>
    private int _webcamScan;
    /// <summary>
    /// Keys are "keep", "hide" or "scene:" followed by a scene id. OpenVideoCard rebuilds the list
    /// each time, and SaveVideo parses the chosen key back.
    /// </summary>
    public ObservableCollection<EndChoice> EndChoices { get; } = new();
    [ObservableProperty] private string videoFile = "", videoEnd = "keep";
    public ObservableCollection<PickChoice> WebcamCameras { get; } = new();
    public ObservableCollection<PickChoice> WebcamResolutions { get; } = new();
    public ObservableCollection<PickChoice> WebcamRates { get; } = new();
    public ObservableCollection<PickChoice> WebcamFormats { get; } = new();
    [ObservableProperty] private string webcamCamera = "", webcamResolution = "", webcamFps = "", webcamFormat = "";
    [ObservableProperty] private string webcamNote = "", webAddress = "", webFile = "", webWidth = "", webHeight = "", webCss = "", webcamAvoidNote = "";
    /// <summary>
    /// The source whose camera controls are on the open layer card. OnCameraControls refreshes only
    /// when an event names this source.
    /// </summary>
    private string _cameraCardSource = "";
    /// <summary>
    /// The item the layer card is editing. PasteFilters reopens the card when it pastes onto this
    /// item, so the card shows the new filter list.
    /// </summary>
    private string _cardItemId = "";

    public StreamViewModel Live { get; }

    public sealed record EndChoice(string Key, string Label);

    partial void OnSelectedItemIdChanged(string value) => OnPropertyChanged(nameof(SelectedLayer));

    /// <summary>
    /// Writes the choice into the collection's transition through the host. During Rebuild, which
    /// sets IsFade itself, it returns early.
    /// </summary>
    partial void OnIsFadeChanged(bool value)
    {
        if (_loading) return;
        Host.Update(c => c.Transition.Kind = value ? TransitionKind.Fade : TransitionKind.Cut);
    }

    /// <summary>Camera change -> its resolutions into the second combo (and the chain onward).</summary>
    partial void OnWebcamCameraChanged(string value)
    {
        if (!_filling) FillResolutions();
    }

    /// <summary>Resolution change -> refill framerate (and format).</summary>
    partial void OnWebcamResolutionChanged(string value)
    {
        if (!_filling) FillRates();
    }

    /// <summary>Framerate change -> refill output format.</summary>
    partial void OnWebcamFpsChanged(string value)
    {
        if (!_filling) FillFormats();
    }

    partial void OnAlertsEditorChanged(AlertsEditor? value) => OnPropertyChanged(nameof(IsEditingAlerts));

    partial void OnChatEditorChanged(ChatEditor? value) => OnPropertyChanged(nameof(IsEditingChat));

    partial void OnLayerEditorChanged(LayerEditor? value) => OnPropertyChanged(nameof(IsEditingLayer));

    partial void OnEffectsChanged(EffectsEditor? value) => OnPropertyChanged(nameof(IsEditingEffects));

    /// <summary>
    /// Re-derives all three row lists from the collection: scenes in collection order, layers as
    /// LayerTree rows of the program scene, and audio channels. Each list goes through Sync, so
    /// existing row objects and their inline rename state survive. A row being renamed keeps its
    /// typed name instead of being overwritten.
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
                if (!row.IsRenaming) row.Name = s.Name;
                row.IsLive = s.Id == program?.Id;
            }, r => r.Id);

        // The program scene's items reversed, so the last item in Items, which is drawn on top,
        // comes first. It is used here only to look up items by id. With no program scene, both it
        // and the tree are empty.
        var items = program?.Items.AsEnumerable().Reverse().ToList() ?? new();
        var tree = program == null ? new List<LayerListRow>() : LayerTree.Rows(program);
        // Layer rows are keyed by ItemId. A row's SourceId is set only when the row is first made,
        // from the matching item, or "" for a folder.
        Sync(Layers, tree.Select(r => r.Id).ToList(),
            id => new LayerRow(id, items.FirstOrDefault(i => i.Id == id)?.SourceId ?? ""),
            (row, id) =>
            {
                var r = tree.First(x => x.Id == id);
                row.IsFolder = r.IsFolder; row.Depth = r.Depth; row.FolderId = r.FolderId;
                if (r.IsFolder)
                {
                    var f = program.Folders.First(x => x.Id == id);
                    var members = LayerTree.Members(program, id).ToList();
                    if (!row.IsRenaming) row.Name = f.Name;
                    row.Icon = f.Collapsed ? "\uE8B7" : "\uE838";
                    row.Collapsed = f.Collapsed;
                    // Folder visibility summarises its members: an empty folder counts as visible,
                    // and a non-empty one is visible if any member is. Locked needs every member
                    // locked and at least one member. For example, 3 members with one visible give
                    // Visible true and State "3 sources".
                    row.Visible = members.Count == 0 || members.Any(m => m.Visible);
                    row.Locked = members.Count > 0 && members.All(m => m.Locked);
                    row.State = members.Count == 0 ? "empty · drag sources here" : $"{members.Count} source{(members.Count == 1 ? "" : "s")}";
                    row.HasProblem = false;
                    return;
                }
                var item = items.First(i => i.Id == id);
                var src = C.Source(item.SourceId);
                if (!row.IsRenaming) row.Name = src?.Name ?? "?";
                // The icon comes from the source kind. Browser sources pick between alerts, chat
                // and plain web by their "builtIn" setting, and an unknown kind or a missing
                // source falls back to the camera glyph.
                row.Icon = src?.Kind switch
                {
                    SourceKind.Window => "\uE737",
                    SourceKind.Display => "\uE7F4",
                    SourceKind.Image => "\uEB9F",
                    SourceKind.Text => "\uE8D2",
                    SourceKind.Webcam => "\uE714",
                    SourceKind.Game => "\uE7FC",
                    SourceKind.Browser => src.Get("builtIn", "") switch { "alerts" => "\uEA8F", "chat" => "\uE8BD", _ => "\uE774" },
                    _ => "\uE714",
                };
                row.Visible = item.Visible;
                row.Locked = item.Locked;
                ShowState(row);
            }, r => r.ItemId);

        Sync(Audio, C.Audio.Select(a => a.Id).ToList(),
            id => new AudioRow(id, C.Audio.First(a => a.Id == id).Kind),
            SyncAudioRow, r => r.Id);

        // Set while _loading is still true, so OnIsFadeChanged does not write the same value back
        // to the host.
        IsFade = C.Transition.Kind == TransitionKind.Fade;
        _loading = false;
    }

    /// <summary>Reuses the rows that still exist (keeping their position), removes the
    /// rest and inserts new ones in order, without ever clearing the list.</summary>
    private static void Sync<T>(ObservableCollection<T> rows, List<string> ids,
        Func<string, T> make, Action<T, string> fill, Func<T, string> idOf)
    {
        // Removes, walking backwards so indexes stay valid, every row whose id is no longer
        // wanted. Then, for each wanted id in order, it finds the row anywhere in the list, moves
        // it to position i, or makes and inserts a new one. For example, ids [a,b,c] with rows
        // [c,x,a]: x goes, a moves to 0 giving [a,c], b is inserted at 1, and c is already at 2.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (!ids.Contains(idOf(rows[i]))) rows.RemoveAt(i);
        for (int i = 0; i < ids.Count; i++)
        {
            int at = -1;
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
        // A source with no reported state shows nothing. Otherwise a reason text wins, then a
        // running source with a known width shows its size, for example "1920×1080". Only "failed"
        // and "waiting" mark the row as a problem.
        if (!Host.States.TryGetValue(row.SourceId, out var s)) { row.State = ""; row.HasProblem = false; return; }
        row.State = s.Reason.Length > 0 ? s.Reason : s.State == "running" && s.Width > 0 ? $"{s.Width}×{s.Height}" : "";
        row.HasProblem = s.State == "failed" || s.State == "waiting";
    }

    void OnSourceState(SourceStateMessage m)
    {
        // Host messages can come from another thread. BeginInvoke queues the row updates onto the
        // UI dispatcher, and nothing happens when there is no running Application.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var row in Layers.Where(r => r.SourceId == m.SourceId)) ShowState(row);
            // A source's sound rows (a video's, a camera's mic) are the channels bound to it.
            foreach (var audio in Audio.Where(a => C.Audio.Any(x => x.Id == a.Id && x.SourceId == m.SourceId)))
                audio.State = m.State == "failed" ? m.Reason : "";
        }));
    }

    void OnMeters(MetersMessage m)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var a in Audio)
            {
                // Maps peak dB onto a 0–1 meter across a 60 dB range: -60 dB or lower gives 0, -12
                // dB gives 0.8, and 0 dB or more gives 1. The ":in" key feeds the input meter, and
                // ":gr" carries the gain reduction in dB, used unchanged.
                if (m.PeakDb.TryGetValue(a.Id, out var db)) a.Level = Math.Clamp((db + 60.0) / 60.0, 0, 1);
                if (m.PeakDb.TryGetValue(a.Id + ":in", out var dbIn)) a.InLevel = Math.Clamp((dbIn + 60.0) / 60.0, 0, 1);
                if (m.PeakDb.TryGetValue(a.Id + ":gr", out var red)) a.ReductionDb = red;
            }
        }));
    }

    void OnStats(StatsMessage st)
    {
        // More than 12 ms a frame replaces the normal fps line with a slowness warning. The
        // repeated-frames count is appended only when it is above zero.
        Application.Current?.Dispatcher.BeginInvoke(new Func<string>(() =>
            StatsText = st.RenderMs > 12
                ? $"The studio is slow: {st.RenderMs:F1} ms a frame (the game is using the whole graphics card?)"
                : $"Studio {st.Fps:F0} fps · {st.RenderMs:F1} ms a frame" + (st.Repeated > 0 ? $" · {st.Repeated} frames repeated" : "")));
    }

    /// <summary>
    /// Host.Stopped holds a text while the engine is stopped, and null otherwise. When it is null,
    /// an empty text means the engine is available, and the missing-executable note shows only when
    /// Host.Available is false.
    /// </summary>
    void OnRunningChanged() => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
    {
        EngineStopped = Host.Stopped != null;
        EngineText = Host.Stopped ?? (Host.Available ? "" : "MelvitraStudio.exe is missing next to the app: streams use the single screen or game window again.");
    }));

    void OnError(string text) => Application.Current?.Dispatcher.BeginInvoke(new Func<string>(() => StatsText = text));

    /// <summary>
    /// A scene switch reported by the host clears the selection, because the selected item belonged
    /// to the old scene, and rebuilds the rows.
    /// </summary>
    void OnSceneSwitched() => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
    {
        SelectedItemId = "";
        Rebuild();
    }));

    [RelayCommand]
    void RestartStudio() => Host.Restart();

    /// <summary>
    /// Looked up by SelectedItemId on every read. Setting it to null clears the selection.
    /// </summary>
    public LayerRow? SelectedLayer
    {
        get => Layers.FirstOrDefault(l => l.ItemId == SelectedItemId);
        set => SelectedItemId = value?.ItemId ?? "";
    }

    /// <summary>
    /// Finds the item by id in the program scene inside the host update. If the item is gone, the
    /// change is skipped but the rows are still rebuilt.
    /// </summary>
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
        // For a folder, the new value is the opposite of the folder row's summary, applied to
        // every member. So a folder with some members visible hides them all in one press.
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

    /// <summary>
    /// The folderId parameter is not used here; the change action picks the folder out of the
    /// program scene itself.
    /// </summary>
    void EditFolder(string folderId, Action<Scene> change)
    {
        Host.Update(c => { if (c.ProgramScene is { } s) change(s); });
        Rebuild();
    }

    [RelayCommand]
    void NewFolder()
    {
        // The id is captured from inside the update, so after Rebuild the new folder's row can be
        // found and put straight into rename mode. With no program scene, id stays "" and no row
        // matches.
        string id = "";
        Host.Update(c =>
        {
            if (c.ProgramScene is not { } s) return;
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
        // The id is made before the update, so the new scene's row can be found after Rebuild and
        // opened for renaming.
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
            // Every item gets a new id, so the copy's layers are independent of the original's.
            // Items keep their SourceId, so both scenes show the same sources. The filter lists
            // are copied filter by filter.
            var copy = new Scene { Id = StudioIds.New(), Name = UniqueName(c, s.Name + " copy") };
            foreach (var item in s.Items)
                copy.Items.Add(new SceneItem
                {
                    Id = StudioIds.New(), SourceId = item.SourceId, X = item.X, Y = item.Y,
                    Width = item.Width, Height = item.Height, Crop = item.Crop,
                    Visible = item.Visible, Locked = item.Locked, Frame = item.Frame, Mirror = item.Mirror,
                    Filters = item.Filters.Select(f => f.Copy()).ToList(), FolderId = item.FolderId,
                });
            // Folder ids are kept as they are, so each copied item's FolderId still points at its
            // folder inside the copy. The copy is inserted right after the original.
            foreach (var f in s.Folders)
                copy.Folders.Add(new LayerFolder { Id = f.Id, Name = f.Name, Collapsed = f.Collapsed });
            c.Scenes.Insert(c.Scenes.IndexOf(s) + 1, copy);
        });
        Rebuild();
    }

    [RelayCommand]
    async Task DeleteScene(SceneRow row)
    {
        // The last remaining scene cannot be deleted, so a program scene always exists afterwards.
        if (row == null || C.Scenes.Count <= 1) return;
        if (!await AppDialog.AskAsync($"Delete {row.Name}?", "The scene and its layers are removed. Pictures, texts and captures used in other scenes stay.", "Delete", "Keep it")) return;
        Host.Update(c =>
        {
            c.Scenes.RemoveAll(x => x.Id == row.Id);
            // If the deleted scene was the program scene, the first remaining scene takes its
            // place. Sources no longer shown by any scene are then dropped.
            if (c.ProgramSceneId == row.Id) c.ProgramSceneId = c.Scenes[0].Id;
            RemoveUnusedSources(c);
        });
        // Switches the host to whatever is now the program scene, which may be unchanged when a
        // non-program scene was deleted.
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
            // Swaps a scene with its neighbour. Moves that would leave the list are ignored. For
            // example, [A,B,C] with B moved by +1 gives [A,C,B], while C moved by +1 does nothing.
            var i = c.Scenes.FindIndex(x => x.Id == row.Id);
            var j = i + by;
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
        // Rename mode ends first. On a cancel or an empty name, Rebuild restores the stored name
        // into the row.
        row.IsRenaming = false;
        var name = row.Name.Trim();
        if (cancel || name.Length == 0) { Rebuild(); return; }
        if (name.Length > 60) name = name[..60];
        if (row.IsFolder) { var fid = row.ItemId; EditFolder(fid, s => { var f = s.Folders.FirstOrDefault(x => x.Id == fid); if (f != null) f.Name = name; }); return; }
        // A layer rename renames its source, so every layer in every scene showing that source
        // changes name. NamedByUser is also set, which stops SaveText, ChangeVideoFile, SaveWeb
        // and SaveWebcam from renaming the source by themselves.
        string id = row.SourceId;
        Host.Update(c => { var src = c.Source(id); if (src != null) { src.Name = name; src.NamedByUser = true; } });
        Rebuild();
    }

    /// <summary>Ends the inline rename on the scene row; an empty name keeps the old one.</summary>
    public void FinishRename(SceneRow row)
    {
        row.IsRenaming = false;
        var name = row.Name.Trim();
        if (name.Length == 0) { Rebuild(); return; }
        // No Rebuild follows, so the row keeps the trimmed text the user typed.
        Host.Update(c => { var s = c.Scenes.FirstOrDefault(x => x.Id == row.Id); if (s != null) s.Name = name; });
    }

    /// <summary>
    /// Appends a counter starting at 2 until no scene has the name. For example, with "Scene" and
    /// "Scene 2" taken, "Scene" gives "Scene 3".
    /// </summary>
    static string UniqueName(StudioCollection c, string wanted)
    {
        string name = wanted;
        int n = 2;
        while (c.Scenes.Any(x => x.Name == name)) name = $"{wanted} {n++}";
        return name;
    }

    /// <summary>
    /// A layer was dragged on the list onto another row.
    /// </summary>
    public void DropLayer(string draggedId, string? targetId, string where)
    {
        if (draggedId == targetId)
        {
            return;
        }

        // Any where value other than "below" counts as placing above.
        var below = where == "below";
        Host.Update(c =>
        {
            var scene = c.ProgramScene;
            if (scene == null)
            {
                return;
            }

            var draggedIsFolder = scene.Folders.Any(f => f.Id == draggedId);
            var onFolder = targetId != null && scene.Folders.Any(f => f.Id == targetId);

            // A dragged folder is moved as a whole by LayerTree.MoveFolder, whatever the target
            // is.
            if (draggedIsFolder)
            {
                LayerTree.MoveFolder(scene, draggedId, targetId, below);
                return;
            }

            // Dropping an item above a folder row takes it out of the folder. It is first placed
            // next to the folder's last member, or, when the folder is empty, moved to the end of
            // Items. Then its FolderId is cleared.
            if (onFolder && where == "above")
            {
                var last = LayerTree.Members(scene, targetId!).LastOrDefault();
                LayerTree.MoveItem(scene, draggedId, last?.Id, false);
                var item = scene.Items.FirstOrDefault(i => i.Id == draggedId);
                if (item != null)
                {
                    item.FolderId = "";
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
        // Dropping a scene on itself changes nothing.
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
            // The dragged scene is removed before the target's index is looked up, so the index
            // already accounts for the removal. For example, [A,B,C] with A dropped below C:
            // removal gives [B,C], C is at 1, and A is inserted at 2, giving [B,C,A]. A missing
            // target appends the scene.
            c.Scenes.Remove(scene);
            var at = c.Scenes.FindIndex(x => x.Id == targetId);
            c.Scenes.Insert(at < 0 ? c.Scenes.Count : (below ? at + 1 : at), scene);
        });
        Rebuild();
    }

    /// <summary>
    /// Up in the list is +1 because the list shows Items reversed: a higher index in Items is
    /// higher in the list and drawn later.
    /// </summary>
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
            // it in Layers. Going down, it is the first row after it that is not one of its own
            // members, so the folder's own member rows are not counted.
            var idx = Layers.IndexOf(row);
            // Idx is -1 when the row is not in Layers, which makes the neighbour going up a null
            // lookup and ends the move.
            var beside = by > 0
                ? Layers.ElementAtOrDefault(idx - 1)?.ItemId
                : Layers.Skip(idx + 1).FirstOrDefault(l => l.FolderId != row.ItemId)?.ItemId;
            if (beside == null)
            {
                return;
            }
            DropLayer(row.ItemId, beside, by < 0 ? "below" : "above");
            return;
        }
        // CycleTarget runs inside the host update and reads the live collection and the current
        // rows. The last argument places the item below the target when moving down.
        Host.Update(c => LayerTree.MoveItem(c.ProgramScene!, row.ItemId, CycleTarget(), by < 0));
        Rebuild();

        string CycleTarget()
        {
            var scene = C.ProgramScene!;
            var folderId = Layers.FirstOrDefault(l => l.ItemId == row.ItemId)?.FolderId;
            // Peers are the items that share the layer's level: every item of the scene for a
            // top-level layer, or the folder's members for one inside a folder. The target is the
            // peer by steps away, in Items order.
            var peers = string.IsNullOrEmpty(folderId) ? scene.Items.Select(i => i.Id).ToList() : LayerTree.Members(scene, folderId).Select(i => i.Id).ToList();
            var i = peers.IndexOf(row.ItemId) + by;
            if (i >= 0 && i < peers.Count)
            {
                return peers[i];
            }
            // At the end of its peers, a top-level layer moving up targets the first top-level row
            // other than itself. A folder member moving down targets the first top-level row.
            // Every other case targets the item itself.
            return string.IsNullOrEmpty(folderId) ? (by > 0 ? Layers.FirstOrDefault(l => string.IsNullOrEmpty(l.FolderId) && l.ItemId != row.ItemId)?.ItemId ?? row.ItemId : row.ItemId)
                                 : (by < 0 ? Layers.FirstOrDefault(l => string.IsNullOrEmpty(l.FolderId))?.ItemId ?? row.ItemId : row.ItemId);
        }
    }

    [RelayCommand]
    private async Task RemoveLayer(LayerRow? row)
    {
        if (row == null)
        {
            return;
        }
        if (!await AppDialog.AskAsync($"Remove {row.Name}?", "It disappears from this scene. Other scenes that show it keep it.", "Remove", "Keep it"))
        {
            return;
        }
        Host.Update(c =>
        {
            // Only the layer in this scene is removed. Its source is dropped as well only if no
            // scene still shows it.
            c.ProgramScene?.Items.RemoveAll(i => i.Id == row.ItemId);
            RemoveUnusedSources(c);
        });
        // A removed selection is cleared, so SelectedLayer does not point at a row that no longer
        // exists.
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

    /// <summary>
    /// Keeps the scale the cropped picture had and grows the item back to the whole source. For
    /// example, a 1920-wide source cropped 100 on each side fits 1720 pixels into 860, so sx is
    /// 0.5. X moves left by 50, the width becomes 960, and the crop is cleared.
    /// </summary>
    [RelayCommand]
    private void ResetCrop(LayerRow? row) => WithSize(ResolveLayer(row), (i, w, h, _) =>
    {
        // Math.Max(1, …) avoids dividing by zero when the crop covers the whole source.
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
        // Needs a reported width above zero for the source. Until then, only a hint is written to
        // the status text and the layer is left as it is.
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
    private void Pick(PickChoice? p)
    {
        IsPicking = false;
        if (p == null)
        {
            return;
        }
        // The webcam path uses the camera list kept from the scan that filled the picker. A key no
        // longer in it adds nothing.
        if (_pickKind == "webcam")
        {
            // The row's own device, placed in the corner.
            var cam = _cameras.FirstOrDefault(c => c.Id == p.Key);
            if (cam == null)
            {
                return;
            }
            // A quarter of the canvas wide, with the camera's shape, in the bottom-right corner.
            // For example, on 1920×1080 with a 1280×720 mode: w is 480, h is 270, X is 1920 − 480
            // − 48 = 1392, and Y is 1080 − 270 − 36 = 774.
            var mode = CameraModes.Best(cam.Modes);
            AddSource(SourceKind.Webcam, cam.Name, WebcamSettings(cam, mode), (item, c) =>
            {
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
            // Display labels are cut at the first '·', and the key is the monitor's output index.
            AddSource(SourceKind.Display, p.Label.Split('·')[0].Trim(),
                new() { ["display"] = p.Key });
        }
        else
        {
            // Window labels read "title  ·  process", so the part before the separator is the
            // window title. The key is the process name.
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

    /// <summary>
    /// NotifyCanExecuteChangedFor on selectedPick re-evaluates this, so confirming is enabled only
    /// once a row is chosen.
    /// </summary>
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

    /// <summary>
    /// Takes edit before place, so calls with (…, bool, action) and calls with (…, action, bool)
    /// both reach the same method.
    /// </summary>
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
        // Both ids are made up front, so the new layer can be selected and found after Rebuild.
        // The method returns the source id for callers that open a card on it.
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
                full = false;
            }
            if (full)
            {
                c.ProgramScene!.Items.Insert(0, item);
                return;
            }
            c.ProgramScene!.Items.Add(item);
        });
        SelectedItemId = itemId;
        Rebuild();
        // Only the text choice in AddAsync asks for the card to open right away.
        if (edit)
        {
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

    /// <summary>
    /// Writes the canvas size into the given dictionary and returns that same dictionary, so it can
    /// wrap an initialiser in one expression.
    /// </summary>
    private Dictionary<string, string> WebSize(Dictionary<string, string> settings)
    {
        settings["width"] = C.Canvas.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["height"] = C.Canvas.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return settings;
    }

    /// <summary>
    /// With a null id every field is blank, except the size, which starts at the canvas size. A
    /// stored width or height is used only when it is non-empty.
    /// </summary>
    private void OpenWebCard(string? sourceId)
    {
        _editWebId = sourceId;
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
            // A picked file clears the address, because SaveWeb prefers the file whenever one is
            // set.
            WebFile = dlg.FileName;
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
        // An image has no card: a file dialog replaces the stored path in place. No Rebuild
        // follows, since the layer's name and icon do not change.
        if (src.Kind == SourceKind.Image)
        {
            // Another file for the same picture.
            var dlg = new OpenFileDialog { Title = "Pick another picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
            if (dlg.ShowDialog() == true)
            {
                Host.Update(c =>
                {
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
        if (src.Kind == SourceKind.Browser)
        {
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
        if (src.Kind == SourceKind.Webcam)
        {
            OpenWebcamCard(src.Id);
            return;
        }
        // The remaining kinds open the text card only for Text sources. Other kinds, such as Game,
        // Display and Window, open nothing.
        if (src.Kind != SourceKind.Text)
        {
            return;
        }
        _editSourceId = src.Id;
        EditText = src.Get("text");
        // Missing settings fall back to the same defaults SaveText uses, 72 and #F1F5F9. A missing
        // box colour gives an empty field, which means no box.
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
            // An empty text becomes "Text". The size is clamped to 8–400, so "500" is saved as
            // "400" and "abc" falls back to "72". An invalid colour falls back to the default, and
            // an invalid box colour removes the box setting.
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
            if (!s.NamedByUser)
            {
                // Without a user-given name, the source is named after its text, cut to 24
                // characters with an ellipsis.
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
        // A new video starts looping, restarting when shown, and keeping its last picture at the
        // end. The source is used only as a carrier for WriteTo, and its settings become the new
        // source's.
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
        // One "go to scene" entry is offered per current scene, so the list is rebuilt each time
        // the card opens.
        foreach (var sc in C.Scenes)
        {
            EndChoices.Add(new("scene:" + sc.Id, "Go to scene: " + sc.Name));
        }
        VideoFile = Path.GetFileName(v.Path);
        VideoLoop = v.Loop;
        VideoRestart = v.Restart;
        // An end scene that no longer exists shows as "keep", so the chosen key always matches an
        // entry in EndChoices.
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
            // Decodes the end choice key. For "scene:abc", the scene id saved is "abc". The path
            // is kept from the stored settings, and the other fields come from the card.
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
            if (!s.NamedByUser)
            {
                s.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
            }
        });
        VideoFile = Path.GetFileName(dlg.FileName);
        Rebuild();
    }

    /// <summary>
    /// Accepts only a # followed by exactly six hex digits, ignoring surrounding spaces. "#1A2B3C"
    /// passes, while "#FFF" and "1A2B3C" do not.
    /// </summary>
    static bool IsColour(string v) => Regex.IsMatch(v.Trim(), "^#[0-9A-Fa-f]{6}$");

    [RelayCommand] void SaveWeb()
    {
        // Clamps a typed size to 64 and the given maximum, or uses the fallback when it is not a
        // number. For example, "10" becomes 64, "5000" wide becomes 3840, and "" becomes the
        // canvas width.
        int Size(string v, int fallback, int max) => int.TryParse(v, out var n) ? Math.Clamp(n, 64, max) : fallback;
        var address = WebAddress.Trim();
        // A page needs either a local file or an absolute http or https address. On failure, the
        // card stays open and the reason goes to the status text.
        if (WebFile.Length == 0 && (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            StatsText = "The address has to start with https:// (for example the link StreamElements gives you), or pick a file.";
            return;
        }
        IsEditingWeb = false;
        var settings = new Dictionary<string, string>
        {
            ["width"] = Size(WebWidth, C.Canvas.Width, 3840).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["height"] = Size(WebHeight, C.Canvas.Height, 2160).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (WebFile.Length > 0) settings["file"] = WebFile;
        else settings["url"] = address;
        if (WebCss.Trim().Length > 0) settings["css"] = WebCss;
        // The default name is the file name, else the address's host, for example "example.org",
        // else "Web page".
        var name = WebFile.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(WebFile)
            : Uri.TryCreate(address, UriKind.Absolute, out var link) ? link.Host : "Web page";
        // Without a source being edited, a new page is added full-canvas on top. Otherwise the
        // stored settings are replaced wholesale, so keys not written here, such as "reload", are
        // dropped.
        if (_editWebId is null)
        {
            AddSource(SourceKind.Browser, name, settings, FullOnTop, false);
            return;
        }
        var id = _editWebId;
        Host.Update(c =>
        {
            var src = c.Source(id);
            if (src is null) return;
            src.Settings = settings;
            if (!src.NamedByUser) src.Name = name;
        });
        Rebuild();
    }
    [RelayCommand] void CancelWeb() { IsEditingWeb = false; }
    [RelayCommand] void ReloadWeb()
    {
        var id = _editWebId;
        if (id is null) return;
        // Writes the current time in ticks, so the "reload" value differs on every press even for
        // the same page.
        Host.Update(c => { var src = c.Source(id); if (src is not null) src.Settings["reload"] = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); });
    }

    // The alerts card: edits the source's settings.

    void OpenAlertsCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        // The editor gets the stored settings, the events service state text, a save action that
        // looks the source up again by id under the host's lock, a sender for overlay events, and
        // CopyMedia for imported files.
        AlertsEditor = new AlertsEditor(AlertSettings.From(src),
            _s.TwitchEvents?.State ?? "",
            settings => Host.Update(c => { var src = c.Source(sourceId); if (src is not null) settings.WriteTo(src); }),
            e => Host.SendOverlayEvent(e),
            CopyMedia);
    }

    void OpenChatCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        // Same wiring as the alerts card, without media copying.
        ChatEditor = new ChatEditor(ChatSettings.From(src),
            _s.TwitchEvents?.State ?? "",
            settings => Host.Update(c => { var src = c.Source(sourceId); if (src is not null) settings.WriteTo(src); }),
            e => Host.SendOverlayEvent(e));
    }
    [RelayCommand] void CloseAlertsCard() => AlertsEditor = null;
    [RelayCommand] void CloseChatCard() => ChatEditor = null;

    /// <summary>Copies a picked image or gif next to the studio data so the overlay keeps
    /// it wherever the original lived. Null when it will not fit.</summary>
    string CopyMedia(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The limit is 50 × 1024 × 1024 = 52,428,800 bytes. A failure puts the reason into the
            // status text and returns null.
            if (info.Length > 50L * 1024 * 1024) { StatsText = "That file is over 50 MB: pick a smaller one."; return null; }
            Directory.CreateDirectory(StudioHost.MediaFolder);
            // The stored name is six characters of a new id, a dash, up to 40 letters, digits, '-'
            // or '_' from the file name (or "media"), and the lowercased extension. For example,
            // "My Logo!.PNG" becomes a name ending in "-MyLogo.png". The method returns this name,
            // not the full path.
            var slug = new string(System.IO.Path.GetFileNameWithoutExtension(path).Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').Take(40).ToArray());
            var name = StudioIds.New()[..6] + "-" + (slug.Length > 0 ? slug : "media") + System.IO.Path.GetExtension(path).ToLowerInvariant();
            var dest = System.IO.Path.Combine(StudioHost.MediaFolder, name);
            File.Copy(path, dest, true);
            return name;
        }
        catch (Exception ex) { StatsText = "That file could not be copied: " + ex.Message; return null; }
    }

    // The camera card: pick a camera and the rate, no index numbers anywhere.

    async Task OpenWebcamCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        _editSourceId = sourceId;
        WebcamNote = "Looking for cameras…";
        WebcamCameras.Clear(); WebcamResolutions.Clear(); WebcamRates.Clear(); WebcamFormats.Clear();
        // The saved values are put back with _filling set, so the change handlers do not start
        // filling while the camera list is still empty.
        _filling = true;
        WebcamCamera = src.Get("camera", "");
        WebcamResolution = ResKey(src.GetInt("width", 0), src.GetInt("height", 0));
        WebcamFps = src.GetInt("fps", 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        WebcamFormat = src.Get("format", "");
        _filling = false;
        // The card shows before the scan, which can take up to 8 seconds. A card opened again
        // meanwhile has its own scan, so this one's result is dropped.
        IsEditingWebcam = true;
        // The scan waits up to 8 seconds for the host's camera list. If another card opened
        // meanwhile, _webcamScan has moved on and this result is dropped.
        var scan = ++_webcamScan;
        var cameras = await Host.ListCamerasAsync(TimeSpan.FromSeconds(8));
        if (scan != _webcamScan) return;
        _cameras = cameras;
        foreach (var c in _cameras) WebcamCameras.Add(new PickChoice(c.Id, c.Name));
        // A saved camera that is not connected stays pickable as a first entry marked "(not
        // connected)", so the card can show and keep it.
        if (WebcamCameras.All(x => x.Key != WebcamCamera)) WebcamCameras.Insert(0, new PickChoice(WebcamCamera, src.Get("name", "the camera") + " (not connected)"));
        WebcamNote = _cameras.Count == 0 ? "No camera is connected right now." : "";
        FillResolutions();
    }

    /// <summary>The camera behind the editor's current pick, from the list in hand.</summary>
    CameraInfo EditedCamera => _cameras.FirstOrDefault(x => x.Id == WebcamCamera);

    // Resolutions travel as "WxH" keys; the picker shows them as words, so a key and a
    // label are not the same string.
    static string ResKey(int w, int h) => $"{w}x{h}";
    /// <summary>
    /// Reads a "WxH" key back. For example, "1280x720" gives (1280, 720), and anything malformed,
    /// including "", gives (0, 0).
    /// </summary>
    static (int W, int H) ParseRes(string key)
    {
        var p = key.Split('x');
        return p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h) ? (w, h) : (0, 0);
    }

    /// <summary>
    /// Anything that is not an integer reads as 0, which CameraModes receives as the frame rate for
    /// an empty or unparsable field.
    /// </summary>
    static int ParseInt(string s) => int.TryParse(s, out var n) ? n : 0;

    /// <summary>The resolutions this camera can do, worded for the streamer. A camera that
    /// cannot report its formats keeps the one it was saved with.</summary>
    void FillResolutions()
    {
        _filling = true;
        WebcamResolutions.Clear();
        // Runs only for a camera with reported modes. A current resolution that the camera offers
        // is kept, with the closest mode to the current rate and format. Otherwise the best mode's
        // resolution is chosen.
        if (EditedCamera is { Modes: { Count: > 0 } modes } cam)
        {
            foreach (var (w, h) in CameraModes.Resolutions(modes))
                WebcamResolutions.Add(new PickChoice(ResKey(w, h), CameraModes.ResolutionLabel(w, h)));
            var (sw, sh) = ParseRes(WebcamResolution);
            var mode = WebcamResolutions.Any(x => x.Key == WebcamResolution)
                ? CameraModes.Pick(modes, sw, sh, ParseInt(WebcamFps), WebcamFormat)
                : CameraModes.Best(modes);
            WebcamResolution = ResKey(mode.Width, mode.Height);
        }
        _filling = false;
        // Always continues the chain, even when the camera is unknown and no resolutions were
        // listed.
        FillRates();
    }

    void FillRates()
    {
        _filling = true;
        WebcamRates.Clear();
        var (w, h) = ParseRes(WebcamResolution);
        // Lists the rates the camera offers at the current resolution, as invariant-culture number
        // keys with " fps" labels.
        if (EditedCamera is { } cam)
        {
            var rates = CameraModes.Rates(cam.Modes, w, h);
            foreach (var r in rates) WebcamRates.Add(new PickChoice(r.ToString(System.Globalization.CultureInfo.InvariantCulture), r + " fps"));
            // A chosen rate this mode doesn't offer snaps to the highest one up to 60,
            // so Save never carries a pair the camera can't open.
            if (rates.Count > 0 && !rates.Contains(ParseInt(WebcamFps)))
                WebcamFps = (rates.Where(f => f <= 60).DefaultIfEmpty(rates[^1]).Max()).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _filling = false;
        FillFormats();
    }

    /// <summary>Formats this camera proved give no picture, as a set.</summary>
    HashSet<string> AvoidedFormats()
    {
        // Formats that were marked bad apply only while the picked camera is the one stored on the
        // source. Switching the pick to another camera shows all of its formats.
        var src = C.Source(_editSourceId);
        return src is not null && src.Get("camera", "") == WebcamCamera
            ? CameraModes.ParseFormats(src.Get("badFormats", ""))
            : [];
    }

    /// <summary>The formats this camera can do at the current mode, worded for the
    /// streamer, without the ones that gave no picture.</summary>
    void FillFormats()
    {
        _filling = true;
        WebcamFormats.Clear();
        var (w, h) = ParseRes(WebcamResolution);
        var avoid = AvoidedFormats();
        WebcamAvoidNote = avoid.Count == 0 ? ""
            : "Not offered: " + string.Join(", ", avoid)
              + ". It gave no picture on this camera (MELVITRA HQ tried it and switched to a format that works).";
        if (EditedCamera is { } cam)
        {
            // Each format is uppercased before it is compared against the avoided set.
            var formats = CameraModes.Formats(cam.Modes, w, h, ParseInt(WebcamFps)).Where(f => !avoid.Contains(f.ToUpperInvariant())).ToList();
            // Auto is only one more choice when there is something to choose against.
            if (formats.Count > 1) WebcamFormats.Add(new PickChoice("", CameraModes.FormatLabel("")));
            foreach (var f in formats) WebcamFormats.Add(new PickChoice(f, CameraModes.FormatLabel(f)));
            // A saved format that is no longer offered falls back to the first entry. That is Auto
            // when there are two or more formats, the only format when there is one, and "" when
            // there are none.
            if (WebcamFormats.All(x => x.Key != WebcamFormat)) WebcamFormat = WebcamFormats.FirstOrDefault()?.Key ?? "";
        }
        _filling = false;
    }

    [RelayCommand] void OfferFormatsAgain()
    {
        var id = _editSourceId;
        // Clears the source's bad-format list, then refills the picker so the formats it held are
        // offered again.
        Host.Update(c => c.Source(id)?.Settings.Remove("badFormats"));
        FillFormats();
    }

    /// <summary>Saves the editor: sets what the streamer asked for plus what the camera
    /// itself reports, so the saved file carries the full picture.</summary>
    [RelayCommand] void SaveWebcam()
    {
        IsEditingWebcam = false;
        // The card closes even when nothing can be saved, for example when the picked camera is
        // not connected or reports no modes.
        if (EditedCamera is not { Modes: { Count: > 0 } } cam) return;
        var (w, h) = ParseRes(WebcamResolution);
        var mode = CameraModes.Pick(cam.Modes, w, h, ParseInt(WebcamFps), WebcamFormat);
        // The exact format of the mode is stored only when the user chose one. Auto saves an empty
        // format.
        var settings = WebcamSettings(cam, mode, WebcamFormat.Length > 0 ? mode.Format : "");
        var id = _editSourceId;
        // Under the host's lock: for the same camera, the bad formats and control values
        // already stored on the source are kept.
        Host.Update(c =>
        {
            var src = c.Source(id);
            if (src is null) return;
            // Bad formats and "ctl." control values are carried over only while the source keeps
            // the same camera. A different camera starts without them.
            if (src.Get("camera", "") == cam.Id)
                foreach (var kv in src.Settings.Where(kv => kv.Key == "badFormats" || kv.Key.StartsWith("ctl.")).ToList())
                    settings[kv.Key] = kv.Value;
            src.Settings = settings;
            if (!src.NamedByUser) src.Name = cam.Name;
        });
        Rebuild();
    }
    [RelayCommand] void CancelWebcam() { IsEditingWebcam = false; }

    /// <summary>Shows the editor card for a camera, without the camera scan that a full
    /// OpenWebcamCard round does (the card fills its pickers from <paramref name="cam"/>).</summary>
    internal void PretendWebcamCard(CameraInfo cam)
    {
        // The picker is given this camera alone, and no source is being edited.
        _cameras = [cam];
        _editSourceId = "";
        WebcamCameras.Clear(); WebcamCameras.Add(new PickChoice(cam.Id, cam.Name));
        _filling = true;
        WebcamCamera = cam.Id;
        WebcamResolution = ""; WebcamFps = ""; WebcamFormat = "";
        _filling = false;
        WebcamNote = "";
        IsEditingWebcam = true;
        FillResolutions();
    }

    /// <summary>The scene editor, opened by Filters… on a layer.</summary>
    [RelayCommand] void OpenLayerCard(LayerRow row)
    {
        // Works only on items of the program scene. The card's save action finds the item again by
        // id, so a card left open after the item was removed changes nothing.
        var item = row is null ? null : C.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId);
        if (item is null) return;
        _cardItemId = item.Id;
        LayerEditor = new LayerEditor(item, row.Name, Presets, (frame, filterable, filters) =>
        {
            var id = item.Id;
            Host.Update(c =>
            {
                // The source may have been removed while the card was open.
                var i = c.ProgramScene?.Items.FirstOrDefault(i => i.Id == id);
                if (i is null) return;
                i.Frame = frame;
                // A frame change is always stored. Filters are replaced only when the layer is
                // filterable; otherwise every stored filter is kept but marked not applied.
                if (filterable) i.Filters = filters;
                else foreach (var f in i.Filters) f.Applied = false;
            });
        });
        // A camera card's filter card grows sliders for the camera's own controls.
        var src = C.Source(item.SourceId);
        if (src?.Kind == SourceKind.Webcam) ShowCameraControls(src.Id);
    }

    /// <summary>Puts a camera's live controls and current values on its card, together
    /// with the microphone behind the picture.</summary>
    void ShowCameraControls(string sourceId)
    {
        if (LayerEditor is null || C.Source(sourceId) is null) return;
        // The "ctl." prefix is stripped, so "ctl.Zoom" reaches the card as "Zoom".
        var settings = C.Source(sourceId)!.Settings
            .Where(kv => kv.Key.StartsWith("ctl."))
            .ToDictionary(kv => kv.Key[4..], kv => kv.Value);
        LayerEditor.ShowCamera(Host.CameraControlsOf(sourceId), settings,
            (control, draft) => SaveCameraControl(sourceId, control, draft));
        // The microphone behind the picture second.
        var micId = StudioJson.CameraMicId(sourceId);
        // The mic channel's id is derived from the camera source's id, so there is at most one
        // such channel per camera. Whether a channel with that id exists tells the card if the mic
        // is attached.
        LayerEditor.ShowCameraMic(C.Source(sourceId)!.Name, CaptureDevices(), C.Audio.FirstOrDefault(a => a.Id == micId)?.DeviceId,
            C.Audio.Any(a => a.Id == micId),
            (attached, device) => SaveCameraMic(sourceId, micId, attached, device));
        _cameraCardSource = sourceId;
    }

    /// <summary>Saves one camera control's value (a number, or "auto") as the source's "ctl.NAME".</summary>
    void SaveCameraControl(string sourceId, CameraControlInfo control, string draft)
    {
        Host.Update(c =>
        {
            if (c.Source(sourceId) is { } src) src.Settings["ctl." + control.Name] = draft;
        });
    }

    /// <summary>
    /// Attaches the microphone behind a camera as its own mixer channel, on the chosen device
    /// (null for the default one), or takes the channel away.
    /// </summary>
    void SaveCameraMic(string sourceId, string micId, bool attached, string? device)
    {
        Host.Update(c =>
        {
            // Detaching removes the channel. Attaching updates the device of an existing channel,
            // or adds a new mic channel bound to the camera with default mic effects.
            var channel = c.Audio.FirstOrDefault(a => a.Id == micId);
            if (!attached) c.Audio.RemoveAll(a => a.Id == micId);
            else if (channel is not null) channel.DeviceId = device;
            else c.Audio.Add(new AudioChannel { Id = micId, Kind = AudioKind.Mic, SourceId = sourceId, DeviceId = device, Effects = AudioEffects.Default(AudioKind.Mic) });
        });
        Rebuild();
    }

    static List<MicChoice> CaptureDevices()
    {
        try
        {
            // Lists the active capture endpoints by id and friendly name through NAudio. Any
            // exception gives an empty list instead of failing the card.
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => new MicChoice(d.ID, d.FriendlyName)).ToList();
        }
        catch (Exception) { return []; }
    }

    void OnCameraControls(string sourceId)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Refreshes only when the layer card is open for that very camera. Events for other
            // sources are ignored.
            if (LayerEditor is not null && sourceId == _cameraCardSource) ShowCameraControls(sourceId);
        });
    }

    [RelayCommand] void CloseLayerCard() => LayerEditor = null;

    /// <summary>The saved effect recipes, read live (a preset saved on one card is on
    /// every card); changes go through the host.</summary>
    FilterPresetStore Presets => new(() => C.FilterPresets, (name, filters) => Host.Update(c =>
    {
        // Saving a name first removes any preset with that name, so names stay unique. Null
        // filters delete the preset.
        c.FilterPresets.RemoveAll(p => p.Name == name);
        if (filters is not null) c.FilterPresets.Add(new FilterPreset { Name = name, Filters = filters });
    }));

    /// <summary>Copies a layer's filter list to the shared clipboard, as copies so the two
    /// lists never share a filter.</summary>
    public void CopyFilters(LayerRow row)
    {
        if (row is null) return;
        var item = C.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId);
        // Each filter is copied, so later edits on the layer do not change the clipboard.
        if (item is not null) FilterClipboard.Filters = item.Filters.Select(f => f.Copy()).ToList();
    }

    /// <summary>Sets a layer's filter list to the clipboard, under the host's lock.</summary>
    public void PasteFilters(LayerRow row)
    {
        if (row is null || !FilterClipboard.HasFilters) return;
        var add = FilterClipboard.Paste();
        Host.Update(c => c.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId)?.Filters = add);
        // The open layer card holds the old filter list, so it is rebuilt when the paste hit the
        // item it shows.
        if (LayerEditor is not null && _cardItemId == row.ItemId) OpenLayerCard(row);
    }

    public void AudioChanged(AudioRow row)
    {
        if (_loading) return;
        Host.Update(c =>
        {
            var channel = c.Audio.FirstOrDefault(a => a.Id == row.Id); if (channel is null) return;
            // The volume is stored rounded to a whole dB. For example, -6.4 dB is saved as -6.
            channel.VolumeDb = Math.Round(row.VolumeDb);
            channel.Muted = row.Muted;
            channel.GameOnly = row.GameOnly;
        });
    }

    [RelayCommand] void ToggleMute(AudioRow row)
    {
        if (row is null) return;
        // Flips the row first, then pushes all three row values through AudioChanged. While
        // _loading is set, only the row changes.
        row.Muted = !row.Muted;
        AudioChanged(row);
    }

    [RelayCommand] void OpenEffects(AudioRow row)
    {
        if (row is null) return;
        var channel = C.Audio.FirstOrDefault(a => a.Id == row.Id);
        if (channel is null) return;
        // A channel without stored effects starts from the defaults for its kind. The denoise flag
        // comes from the host preview, and true is used when there is none.
        Effects = new EffectsEditor(row, channel.Effects ?? AudioEffects.Default(channel.Kind),
            Host.Preview?.Denoise ?? true,
            a => Host.Update(c =>
            {
                // The channel may have been removed behind the card.
                var live = c.Audio.FirstOrDefault(x => x.Id == row.Id);
                if (live is not null) live.Effects = a;
            }));
    }

    [RelayCommand] void CloseEffects() => Effects = null;


    /// <summary>
    /// Removes the same seven handlers the constructor added, so the host no longer calls into this
    /// view model, then disposes the live stream view model.
    /// </summary>
    public void Dispose()
    {
        Host.SourceState -= OnSourceState;
        Host.CameraControlsChanged -= OnCameraControls;
        Host.Meters -= OnMeters;
        Host.Stats -= OnStats;
        Host.RunningChanged -= OnRunningChanged;
        Host.Error -= OnError;
        Host.SceneSwitched -= OnSceneSwitched;
        Live.Dispose();
    }

    private void SyncAudioRow(AudioRow row, string id)
    {
        AudioChannel channel = C.Audio.First(x => x.Id == id);
        row.VolumeDb = channel.VolumeDb;
        row.Muted = channel.Muted;
        row.GameOnly = channel.GameOnly;
        // A channel bound to a source shows that source's name. Unbound channels, or ones whose
        // source is gone, show "".
        row.SourceName = (channel.SourceId is string sourceId ? C.Source(sourceId)?.Name : null) ?? "";
        AudioEffects? effects = channel.Effects;
        // The effects badge shows when any of the five effects is on. Null effects count as none.
        row.HasEffects = effects is not null && (effects.Denoise || effects.Gate || effects.Eq || effects.Compressor || effects.Limiter);
    }

    [RelayCommand]
    private async Task AddAsync(AddChoice? choice)
    {
        if (choice is null || !choice.Ready)
        {
            return;
        }

        switch (choice.Key)
        {
            case "folder":
                NewFolder();
                break;

            case "alerts":
                OpenAlertsCard(AddSource(SourceKind.Browser, "MELVITRA alerts", WebSize(new Dictionary<string, string>
                {
                    ["builtIn"] = "alerts"
                }), FullOnTop, false));
                break;

            case "chat":
                OpenChatCard(AddSource(SourceKind.Browser, "Chat", WebSize(new Dictionary<string, string>
                {
                    ["builtIn"] = "chat"
                }), FullOnTop, false));
                break;

            // The picker opens empty at once, and the scan may then take up to 8 seconds. Only
            // cameras that report modes are listed, labelled with their best mode, for example
            // "Cam  ·  1920×1080 30 fps".
            case "webcam":
            {
                _pickKind = "webcam";
                PickTitle = "Which camera?";
                Picks.Clear();
                SelectedPick = null;
                IsPicking = true;
                _cameras = await Host.ListCamerasAsync(TimeSpan.FromSeconds(8));
                foreach (CameraInfo camera in _cameras.Where(x => x.Modes.Count > 0))
                {
                    CameraMode mode = CameraModes.Best(camera.Modes);
                    Picks.Add(new PickChoice(camera.Id, $"{camera.Name}  ·  {mode.Width}×{mode.Height} {mode.Fps} fps"));
                }

                if (Picks.Count == 0)
                {
                    PickTitle = "No camera found. Connect one (an action camera in its webcam mode) and press + again.";
                }
                break;
            }

            case "window":
            {
                _pickKind = "window";
                PickTitle = "Which window?";
                Picks.Clear();
                SelectedPick = null;
                // The app's own windows are left out, and the rest are sorted by title. The key is
                // the process name, so two windows of one program share a key.
                IEnumerable<WindowedProcess> windows = ProcessLister.ListWindowed()
                    .Where(w => w.Pid != Environment.ProcessId)
                    .OrderBy(w => w.Title);
                foreach (WindowedProcess window in windows)
                {
                    Picks.Add(new PickChoice(window.ProcessName, window.Title + "  ·  " + window.ProcessName));
                }

                IsPicking = true;
                break;
            }

            case "display":
            {
                _pickKind = "display";
                PickTitle = "Which monitor?";
                Picks.Clear();
                SelectedPick = null;
                foreach (CaptureSource screen in _s.Stream.Screens())
                {
                    Picks.Add(new PickChoice(screen.OutputIndex.ToString(CultureInfo.InvariantCulture), screen.Label));
                }

                IsPicking = true;
                break;
            }

            case "game":
                // An automatic game source starts with no settings and full-canvas at the bottom,
                // like the other kinds at or before Display.
                AddSource(SourceKind.Game, "Game (auto)", new Dictionary<string, string>(), false, null);
                break;

            case "text":
                AddSource(SourceKind.Text, "Text", new Dictionary<string, string>
                {
                    ["text"] = "Your text",
                    ["size"] = "72",
                    ["color"] = "#F1F5F9"
                }, true, null);
                break;

            case "video":
            {
                OpenFileDialog videoDialog = new OpenFileDialog
                {
                    Title = "Pick a video",
                    Filter = "Videos|*.mp4;*.mov;*.mkv;*.webm;*.m4v"
                };
                if (videoDialog.ShowDialog() == true)
                {
                    AddVideo(videoDialog.FileName);
                }
                break;
            }

            case "image":
            {
                OpenFileDialog imageDialog = new OpenFileDialog
                {
                    Title = "Pick a picture",
                    Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif"
                };
                if (imageDialog.ShowDialog() == true)
                {
                    AddSource(SourceKind.Image, Path.GetFileNameWithoutExtension(imageDialog.FileName), new Dictionary<string, string>
                    {
                        ["path"] = imageDialog.FileName
                    }, false, null);
                }
                break;
            }

            case "web":
                OpenWebCard(null);
                break;
        }
    }
}

/// <summary>
/// Puts a scene row into inline rename mode.
/// </summary>
public static class SceneRowExtensions
{
    public static void SetRenaming(this SceneRow row)
    {
        row.IsRenaming = true;
    }
}

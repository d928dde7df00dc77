using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Studio;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;

    public StudioHost Host { get; }

    public StudioViewModel(AppServices s)
    {
        _s = s;
        Host = s.Studio;
        Live = new StreamViewModel(s);
        // Handlers are attached before EnsureStarted, so events raised while the engine starts are
        // not missed.
        Host.SourceState += OnSourceState;
        Host.Meters += OnMeters;
        Host.Stats += OnStats;
        Host.RunningChanged += OnRunningChanged;
        Host.Error += OnError;
        Host.SceneSwitched += OnSceneSwitched;
        Host.CameraControlsChanged += OnCameraControls;
        // Starts the capture engine before the first Rebuild, so the scene, layer and audio rows
        // are read from a running host.
        Host.EnsureStarted();
        Rebuild();
        // Called once by hand because subscribing does not replay the current state, so
        // EngineStopped and EngineText would otherwise stay at their defaults until the next
        // change.
        OnRunningChanged();
    }

    /// <summary>
    /// Read through Host each time rather than cached, so it follows whatever collection the host
    /// holds now.
    /// </summary>
    private StudioCollection C => Host.Collection;

    [ObservableProperty] private bool isPipSwapped;
    [RelayCommand]
    private void TogglePipSwap() { IsPipSwapped = !IsPipSwapped; IsPipHidden = false; }
    [ObservableProperty] private bool engineStopped;
    [ObservableProperty] private bool isPipHidden;
    [RelayCommand]
    private void TogglePipHidden() { IsPipHidden = !IsPipHidden; }

    // ── Data for the UI ──
    public ObservableCollection<SceneRow> Scenes { get; } = new();
    [ObservableProperty] private string selectedItemId = "";
    public ObservableCollection<LayerRow> Layers { get; } = new();
    public ObservableCollection<AudioRow> Audio { get; } = new();
    /// <summary>
    /// Each entry pairs a kind key with its menu label and a Segoe icon glyph; webcam and video
    /// share the same glyph.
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
    [ObservableProperty] private bool isFade = true;
    [ObservableProperty] private string engineText = "";
    [ObservableProperty] private string statsText = "";

    /// <summary>
    /// Starting preview size, 260 by 146, which is close to 16:9 (260 / 16 × 9 ≈ 146).
    /// </summary>
    [ObservableProperty] private double pipWidth = 260;
    [ObservableProperty] private double pipHeight = 146;

    [ObservableProperty] private AlertsEditor? alertsEditor;
    [ObservableProperty] private ChatEditor? chatEditor;
    /// <summary>
    /// Only one editor is open at a time when its field is non-null; these flags derive from those
    /// fields rather than storing their own state.
    /// </summary>
    public bool IsEditingAlerts => AlertsEditor is not null;
    public bool IsEditingChat => ChatEditor is not null;
    public bool IsEditingLayer => LayerEditor is not null;

    // ── Picking ──
    public ObservableCollection<PickChoice> Picks { get; } = new();
    [ObservableProperty] private bool isPicking;
    [ObservableProperty] private bool isEditingText;
    [ObservableProperty] private bool isEditingVideo;
    [ObservableProperty] private bool videoLoop;      // start over when it ends
    [ObservableProperty] private bool videoRestart;   // begin again when switched on
    [ObservableProperty] private bool isEditingWebcam;
    [ObservableProperty] private bool isEditingWeb;
    [ObservableProperty] private string pickTitle = "";
    [ObservableProperty] private LayerEditor? layerEditor;
    private bool _loading;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmPickCommand))]
    private PickChoice? selectedPick;
    private string _pickKind = "";
    private bool _filling;
    [ObservableProperty] private string editText = "", editSize = "", editColor = "", editBox = "";
    [ObservableProperty] private EffectsEditor? effects;
    public bool IsEditingEffects => Effects is not null;
    private string _editWebId = "";
    private string _editSourceId = "";
    // Webcam dialog
    private List<CameraInfo> _cameras = new();
    public ObservableCollection<EndChoice> EndChoices { get; } = new();
    /// <summary>
    /// VideoEnd starts as "keep", which is the end behaviour a new video dialog offers first.
    /// </summary>
    [ObservableProperty] private string videoFile = "", videoEnd = "keep";
    public ObservableCollection<PickChoice> WebcamCameras { get; } = new();
    public ObservableCollection<PickChoice> WebcamResolutions { get; } = new();
    public ObservableCollection<PickChoice> WebcamRates { get; } = new();
    public ObservableCollection<PickChoice> WebcamFormats { get; } = new();
    [ObservableProperty] private string webcamCamera = "", webcamResolution = "", webcamFps = "", webcamFormat = "";
    [ObservableProperty] private string webcamNote = "", webAddress = "", webFile = "", webWidth = "", webHeight = "", webCss = "", webcamAvoidNote = "";
    private string _cameraCardSource = "";
    private string _cardItemId = "";

    public StreamViewModel Live { get; }
}

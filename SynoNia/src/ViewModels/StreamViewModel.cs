/*
 * Backs both the stream settings page and the Go Live panel with one view model. The constructor
 * copies the saved stream profile into bindable properties. Property-change hooks write edits back
 * through SaveProfile or SaveOutput, and the _loading flag keeps values that are only being loaded
 * from being saved again. Output settings are stored per destination, and EditFor picks which
 * destination's output the size, frame-rate and bitrate controls show and change. ToggleLive turns
 * the capture source, encoder and core mask into a StreamSettings and hands it to the service call
 * for the chosen destination. Service events, stats callbacks and a one-second timer keep state,
 * health, uptime and encoder load current until Dispose unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Services;
using SynoNia.Streaming;
using SynoNia.Streaming.Twitch;

namespace SynoNia.ViewModels;

/// <summary>
/// The Stream tab: "put your game on the internet" without leaving MELVITRA HQ.
///
/// Three parts, top to bottom on the page:
/// <list type="number">
/// <item><b>Account.</b> Sign in to MELVITRA HQ, connect Twitch, or save the stream key of
///   the place you send to.</item>
/// <item><b>What to send.</b> Your whole monitor or just the game, and which
///   cores the encoder may use: on a dual-chiplet CPU the encoder belongs on
///   the die your games are <i>not</i> pinned to.</item>
/// <item><b>Go live / End stream.</b></item>
/// </list>
///
/// <para>Encapsulates every knob on the Stream page: destination, screen target,
/// size, frame rate, encoder, bitrate, codec, output advice, performance
/// mode, presets. Uses [ObservableProperty] source generators. It streams to one or more
/// destinations; the editing parts cover capture-picking, encoder/bitrate and resolution choices.</para>
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly StreamService _svc;
    /// <summary>
    /// Drives Tick once a second for the life of the view model; Dispose stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Starts true so the change hooks that fire while the constructor fills in values do not save
    /// them back; the constructor clears it at its end. Every later temporary raise stores the old
    /// value in a local and restores it, so a load nested inside another load does not clear the
    /// flag too early.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The previous CPU-time sample of the FFmpeg process, the process id it came from and when it
    /// was taken. EncoderLoad divides the change in CPU time by the wall time between two samples
    /// of the same process.
    /// </summary>
    private TimeSpan _lastCpu;
    private int _lastPid;
    private DateTime _lastCpuAt;
    /// <summary><c>True</c> on the Stream settings page, <c>false</c> in the Go Live panel: the panel hides the settings
    /// parts that belong to the page.</summary>
    public bool IsSettingsPage { get; init; }
    public bool IsGoLivePanel => !IsSettingsPage;
    /// <summary>
    /// The public introduction only shows in the panel, and only when streaming to the site.
    /// </summary>
    public bool ShowPublicIntro => IsGoLivePanel && IsSiteMode;
    /// <summary>
    /// With the Studio as the source, ToggleLive does not use the picked screen, so the
    /// game-capture note only applies when the capture is chosen here.
    /// </summary>
    public bool ShowGameCaptureNote => IsGameCapture && !UsesStudio;
    /// <summary>
    /// Read from the settings on each access; AppsSwitched raises its change when that setting may
    /// have moved.
    /// </summary>
    public bool ShowTalkieDestination => !_s.Settings.HideTalkie;

    /// <summary>Your own channel first, then the people live on the site to co-stream with.</summary>
    public ObservableCollection<DestinationChoice> Destinations { get; } = [new DestinationChoice(null)];
    /// <summary>The game's window first, then every screen.</summary>
    public ObservableCollection<CaptureChoice> Screens { get; } = [];

    /// <summary>
    /// Re-evaluates the Talkie visibility. When Talkie is now hidden and nothing is live, it moves
    /// both the go-live destination and the edited destination from Talkie to Site, so a hidden
    /// destination does not stay selected. While live, both are left as they are.
    /// </summary>
    public void AppsSwitched()
    {
        OnPropertyChanged(nameof(ShowTalkieDestination));
        if (!ShowTalkieDestination && !IsLive)
        {
            if (GoLiveTo == Destination.Talkie) GoLiveTo = Destination.Site;
            if (EditFor == Destination.Talkie) EditFor = Destination.Site;
        }
    }

    // ---------------------------------------------------------------- account

    [ObservableProperty]
    private string username = "";

    /// <summary>
    /// Also raises ReadyToGoLive and NeedsSetUp, because readiness for the site and for Talkie is
    /// exactly this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive))]
    [NotifyPropertyChangedFor(nameof(NeedsSetUp))]
    private bool isSignedIn;

    [ObservableProperty]
    private string signedInText = "";

    [ObservableProperty]
    private string channelText = "";

    [ObservableProperty]
    private string signInError = "";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string game = "";

    /// <summary>
    /// When on and not live, Tick copies the running game's name into Game every second. Turning it
    /// on runs Tick at once through OnFollowGameChanged.
    /// </summary>
    [ObservableProperty]
    private bool followGame = false;

    [ObservableProperty]
    private string title = "";

    // ---------------------------------------------------------------- destination and what to capture

    [ObservableProperty]
    private DestinationChoice? selectedDestination;

    /// <summary>
    /// Set by OnSelectedDestinationChanged: true whenever the selected destination carries another
    /// person's channel.
    /// </summary>
    [ObservableProperty]
    private bool isCoStream = false;

    [ObservableProperty]
    private string linkHint = "";
    /// <summary>
    /// When the live-channel list was last requested. RefreshLiveListAsync skips any lookup within
    /// 15 seconds of it, and PreselectCoStreamAsync resets it to MinValue to force a fresh one.
    /// </summary>
    private DateTime _liveListAt;

    /// <summary>
    /// Assigned in the constructor before any binding reads it, hence the null-forgiving start
    /// value.
    /// </summary>
    [ObservableProperty]
    private CaptureChoice selectedScreen = null!;

    [ObservableProperty]
    private bool isGameCapture = false;

    /// <summary>
    /// The single game-window entry, always first in Screens. UpdateGameChoice rewrites its label,
    /// and the constructor falls back to it when no screen entry exists.
    /// </summary>
    private readonly CaptureChoice _gameChoice = new(null);

    private bool _bypassStudio;

    /// <summary>
    /// The source ToggleLive uses in place of the Studio's when BypassStudio is set. If it is null
    /// there, the picked screen or game window is used instead.
    /// </summary>
    public CaptureSource? DirectSource { get; set; }

    /// <summary>Which destination's output the Stream page is showing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditingName))]
    [NotifyPropertyChangedFor(nameof(IsEditingTwitch))]
    [NotifyPropertyChangedFor(nameof(IsEditingYouTube))]
    [NotifyPropertyChangedFor(nameof(IsEditingCustom))]
    [NotifyPropertyChangedFor(nameof(IsEditingSiteOrTalkie))]
    private Destination editFor = Destination.YouTube;
    /// <summary>
    /// The Studio is in use only when it has a source and it is not bypassed. Canvas handling,
    /// frame sizes and advice all branch on this.
    /// </summary>
    public bool UsesStudio => !BypassStudio && _svc.StudioSource is not null;

    // ---------------------------------------------------------------- per-destination output

    public bool BypassStudio
    {
        get => _bypassStudio;
        set
        {
            // Raises every computed property that reads UsesStudio, because a plain field has no
            // generated notifications.
            _bypassStudio = value;
            OnPropertyChanged(nameof(UsesStudio));
            OnPropertyChanged(nameof(ShowGameCaptureNote));
            OnPropertyChanged(nameof(ShowCanvasCard));
            OnPropertyChanged(nameof(CanvasChanged));
        }
    }

    /// <summary>
    /// Display names of the destinations. Any value not listed, Custom included, reads as a custom
    /// server.
    /// </summary>
    private static string Name(Destination d) => d switch
    {
        Destination.Site => "stage.castroom.example",
        Destination.Talkie => "Talkie room",
        Destination.Twitch => "Twitch",
        Destination.YouTube => "YouTube",
        _ => "Custom server",
    };

    public string EditingName => Name(EditFor);
    public bool IsEditingTwitch => EditFor == Destination.Twitch;
    public bool IsEditingYouTube => EditFor == Destination.YouTube;
    public bool IsEditingCustom => EditFor == Destination.Custom;
    public bool IsEditingSiteOrTalkie => EditFor is Destination.Site or Destination.Talkie;

    /// <summary>
    /// With Twitch Enhanced Broadcasting on, Twitch decides the output for Twitch. The
    /// per-destination controls are then locked through OutputEditable, and UpdateAdvice shows no
    /// advice.
    /// </summary>
    public bool EnhancedDecides => EditFor == Destination.Twitch && _svc.Profile.TwitchEnhanced;

    public bool OutputEditable => !EnhancedDecides;

    /// <summary>The usual sizes; the custom entry stays last, which LoadOutput and LoadCanvas rely on.</summary>
    public System.Collections.Generic.IReadOnlyList<SizeChoice> Sizes { get; } =
    [
        new("2560 × 1440 (1440p)", new(2560, 1440)),
        new("1920 × 1080 (1080p)", new(1920, 1080)),
        new("1600 × 900", new(1600, 900)),
        new("1280 × 720 (720p)", new(1280, 720)),
        new("Custom size…", null),
    ];

    /// <summary>
    /// Its change hook copies a preset's size into the custom fields and saves; the custom entry
    /// leaves the typed fields alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSize))]
    private SizeChoice selectedSize = null!;

    [ObservableProperty]
    private string customWidth = "1920";

    [ObservableProperty]
    private string customHeight = "1080";

    /// <summary>
    /// Null-safe because bindings may read it before the constructor picks a size.
    /// </summary>
    public bool IsCustomSize => SelectedSize?.IsCustom ?? false;

    /// <summary>
    /// Stored through StreamRates.CleanFps when saved, so the profile holds the cleaned rate and
    /// not necessarily this exact value.
    /// </summary>
    [ObservableProperty]
    private int selectedFps = 60;

    public System.Collections.Generic.IReadOnlyList<int> FrameRates => StreamRates.FrameRates;

    /// <summary>The usual bitrates; the custom entry stays last, which LoadOutput relies on.</summary>
    public System.Collections.Generic.IReadOnlyList<BitrateChoice> BitrateChoices { get; } =
    [
        new("3500 kb/s · 720p", 3500),
        new("4500 kb/s", 4500),
        new("6000 kb/s · 1080p60 on Twitch", 6000),
        new("8000 kb/s", 8000),
        new("9000 kb/s · 1440p", 9000),
        new("12000 kb/s · YouTube 1440p60", 12000),
        new("Custom bitrate…", 0, IsCustom: true),
    ];

    /// <summary>
    /// A preset copies its kb/s into CustomKbps before saving. The custom entry, valued 0, is never
    /// written as the bitrate itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomBitrate))]
    private BitrateChoice selectedBitrate = null!;

    public bool IsCustomBitrate => SelectedBitrate?.IsCustom ?? false;

    [ObservableProperty]
    private string customKbps = "5000";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCbr))]
    private bool isVbr = false;

    /// <summary>
    /// Two radio buttons over one flag. Checking CBR clears IsVbr. Unchecking it does nothing,
    /// because the VBR button sets IsVbr itself.
    /// </summary>
    public bool IsCbr
    {
        get => !IsVbr;
        set { if (value) IsVbr = false; }
    }

    [ObservableProperty]
    private string outputAdvice = "";

    [ObservableProperty]
    private string codecText = "";

    /// <summary>
    /// The Studio canvas picker, separate from the output size. It only shows the wanted size;
    /// ApplyCanvas is what changes the canvas.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCanvas))]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private SizeChoice selectedCanvas = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasWidth = "1920";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasHeight = "1080";

    [ObservableProperty]
    private string canvasText = "";
    /// <summary>
    /// Shares the Sizes list, so the custom entry is also last here, which LoadCanvas relies on.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SizeChoice> CanvasSizes => Sizes;

    public bool ShowCanvasCard => UsesStudio && IsSettingsPage;

    public bool IsCustomCanvas => SelectedCanvas?.IsCustom ?? false;

    /// <summary>
    /// Returns false when WantedCanvas gives null or the Studio is not used. Otherwise it is true
    /// only if the wanted width or height differs from the canvas now in use.
    /// </summary>
    public bool CanvasChanged => WantedCanvas() is { } wanted && UsesStudio
        && (wanted.Width != _s.Studio.Collection.Canvas.Width || wanted.Height != _s.Studio.Collection.Canvas.Height);

    /// <summary>
    /// A preset size is taken as it is. Typed values must both parse and be positive; they are
    /// clamped and rounded down to even. For example, 7000 × 1001 becomes 5120 × 1000, 100 × 100
    /// becomes 640 × 360, and "abc" or 0 gives null.
    /// </summary>
    private (int Width, int Height)? WantedCanvas()
    {
        if (SelectedCanvas?.Size is { } size) return (size.Width, size.Height);
        if (int.TryParse(CanvasWidth, out var w) && int.TryParse(CanvasHeight, out var h) && w > 0 && h > 0)
            return (Math.Clamp(w, 640, 5120) & ~1, Math.Clamp(h, 360, 2160) & ~1);
        return null;
    }

    /// <summary>
    /// Shows the Studio's current canvas in the picker and in the typed fields, then the canvas
    /// summary. _loading keeps OnSelectedCanvasChanged from writing preset sizes over the fields
    /// while they are set. Does nothing when the Studio is not used.
    /// </summary>
    private void LoadCanvas()
    {
        if (!UsesStudio) return;
        var c = _s.Studio.Collection.Canvas;
        var was = _loading;
        _loading = true;
        // Picks the matching preset, or else the custom entry, which is the last one. For example,
        // 1920 × 1080 selects 1080p, while 3440 × 1440 matches none and selects the custom entry
        // with 3440 and 1440 typed in.
        SelectedCanvas = Sizes.FirstOrDefault(x => x.Size?.Is(c.Width, c.Height) ?? false) ?? Sizes[Sizes.Count - 1];
        CanvasWidth = c.Width.ToString();
        CanvasHeight = c.Height.ToString();
        _loading = was;
        CanvasText = $"Now {c.Width} × {c.Height} · {StreamSizes.AspectOf(c.Width, c.Height)} · {c.Fps} fps";
        OnPropertyChanged(nameof(CanvasChanged));
    }

    /// <summary>
    /// A stable key for a capture entry: "game" for the game-window entry, otherwise the screen's
    /// device name, or an empty string when there is neither. SelectCapture matches on it.
    /// </summary>
    public static string CaptureId(CaptureChoice c) => c.IsGame ? "game" : c.Screen?.DeviceName ?? "";

    [ObservableProperty]
    private EncoderOption selectedEncoder = null!;

    [ObservableProperty]
    private bool isCpuMode = false;

    [ObservableProperty]
    private string selectedPreset = "Custom";

    /// <summary>
    /// An empty id is ignored, so it can never match an entry without a screen. An id that matches
    /// nothing leaves the current selection as it is.
    /// </summary>
    public void SelectCapture(string id)
    {
        if (id.Length == 0) return;
        var match = Screens.FirstOrDefault(c => CaptureId(c) == id);
        if (match is not null) SelectedScreen = match;
    }

    [ObservableProperty]
    private string coreSummary = "";

    [ObservableProperty]
    private bool audio = true;

    [ObservableProperty]
    private bool cursor = true;

    [ObservableProperty]
    private bool keepVoiceOut = false;

    /// <summary>
    /// Kept in step with GoLiveTo by OnTalkieModeChanged and OnGoLiveToChanged, so the two controls
    /// show the same choice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode))]
    private bool talkieMode = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode), nameof(ShowPublicIntro))]
    [NotifyPropertyChangedFor(nameof(IsTwitch), nameof(IsTwitchTest), nameof(IsYouTube), nameof(IsCustomTarget), nameof(IsTalkieTarget))]
    [NotifyPropertyChangedFor(nameof(PresetText))]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(SetUpText))]
    private Destination goLiveTo = Destination.Twitch;

    // ----- platform accounts -------------------------------------------

    /// <summary>
    /// Twitch readiness is persisted at the shell layer from a real connection
    /// test. When the app starts that lands after launch, so this must be
    /// observable — otherwise an already-connected Twitch looks un-connected
    /// until the user happens to switch Go Live To away from Twitch and back.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool twitchConnected;

    /// <summary>Twitch identity elements — separate, see ShellViewModel.</summary>
    [ObservableProperty]
    private string twitchName = "";

    [ObservableProperty]
    private string twitchCode = "";

    [ObservableProperty]
    private bool isConnectingTwitch;

    /// <summary>Transient device-auth state for the active platform (Twitch or
    /// Custom) — drives the wizard's code panel + Try again.</summary>
    [ObservableProperty]
    private string platformError = "";

    /// <summary>
    /// Created by each ConnectTwitch run; CancelTwitch cancels it.
    /// </summary>
    private CancellationTokenSource? _twitchConnect;

    /// <summary>Live check against Twitch: the qualities it would add for this stream.</summary>
    [ObservableProperty]
    private string twitchEnhancedCheck = "";

    [ObservableProperty]
    private bool isCheckingEnhanced;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool hasYouTubeKey;

    [ObservableProperty]
    private string youTubeKeyInput = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool hasCustomServer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool customFormOpen;

    [ObservableProperty]
    private string customServerName = "";

    [ObservableProperty]
    private string customUrlInput = "";

    [ObservableProperty]
    private string customNameInput = "";

    [ObservableProperty]
    private string customKeyInput = "";

    [ObservableProperty]
    private string talkieTarget = "";

    [ObservableProperty]
    private int audienceIndex;

    [ObservableProperty]
    private bool isLive;

    [ObservableProperty]
    private bool canEdit;

    [ObservableProperty]
    private string goLiveLabel = "GO LIVE";

    [ObservableProperty]
    private string statusText = "Ready";

    [ObservableProperty]
    private string errorText = "";

    // ----- live numbers -------------------------------------------------------------------

    [ObservableProperty]
    private string bitrateText = "—";

    [ObservableProperty]
    private string fpsText = "—";

    [ObservableProperty]
    private string dropText = "—";

    [ObservableProperty]
    private string uptimeText = "";

    [ObservableProperty]
    private string encoderLoadText = "";

    [ObservableProperty]
    private string liveSummary;

    /// <summary>
    /// Set in ToggleLive before the destination call. ChosenKbps prefers its bitrate over the
    /// profile's, and Refresh builds the live summary from it.
    /// </summary>
    private StreamSettings _liveSettings;

    /// <summary>
    /// The frame size text of the last start, from FrameText. With the Studio this is the derived
    /// frame, not the output size.
    /// </summary>
    private string _liveSize;

    [ObservableProperty]
    private bool showTwitchPlayer;

    /// <summary>
    /// When set, Refresh shows the Twitch player even when no real Twitch stream is live.
    /// </summary>
    internal bool PretendTwitchLive;

    [ObservableProperty]
    private bool liveIsTest;

    [ObservableProperty]
    private string healthLevel;

    [ObservableProperty]
    private string healthHeadline;

    [ObservableProperty]
    private string healthDetail;

    [ObservableProperty]
    private string healthNumbers;

    [ObservableProperty]
    private string lastReport;

    [ObservableProperty]
    private string ffmpegText;

    [ObservableProperty]
    private bool ffmpegMissing;

    [ObservableProperty]
    private bool isDownloading;

    [ObservableProperty]
    private double downloadProgress;

    [ObservableProperty]
    private bool isPrivateCoStream;

    // ------------------------------------------------------------------

    private void LoadOutput()
    {
        // Fills the output controls from the profile entry of the destination being edited.
        // _loading stops each change hook from calling SaveOutput partway through, which would
        // write a mix into the profile, such as a new size with the old bitrate. A single
        // UpdateAdvice runs at the end.
        var o = _svc.Profile.OutputFor(EditFor);
        var was = _loading;
        _loading = true;
        // A size without a matching preset selects the last, custom entry. For example, 2560 ×
        // 1080 shows "Custom size…" with 2560 and 1080 in the fields.
        SelectedSize = Sizes.FirstOrDefault(x => x.Size?.Is(o.Width, o.Height) ?? false) ?? Sizes[Sizes.Count - 1];
        CustomWidth = o.Width.ToString();
        CustomHeight = o.Height.ToString();
        SelectedFps = o.Fps;
        // A bitrate without a matching preset selects the custom entry. For example, 7000 kb/s
        // shows "Custom bitrate…" with 7000 typed in.
        SelectedBitrate = BitrateChoices.FirstOrDefault(b => b.Kbps == o.VideoKbps) ?? BitrateChoices[BitrateChoices.Count - 1];
        CustomKbps = o.VideoKbps.ToString();
        IsVbr = o.RateControl == RateControl.Vbr;
        _loading = was;
        UpdateAdvice();
    }

    private void SaveOutput()
    {
        // Writes into the same per-destination entry that LoadOutput read. A preset size wins.
        // Typed sizes and bitrates are written only when they parse as positive numbers, after
        // cleaning; otherwise the stored value stays. SettingsSaved passes this instance, so
        // OnSettingsChanged here skips reloading its own save.
        if (_loading) return;
        var o = _svc.Profile.OutputFor(EditFor);
        if (SelectedSize?.Size is { } size)
            (o.Width, o.Height) = (size.Width, size.Height);
        else if (int.TryParse(CustomWidth, out var w) && int.TryParse(CustomHeight, out var h) && w > 0 && h > 0)
            (o.Width, o.Height) = StreamSizes.Clean(w, h);
        // The frame rate always goes through CleanFps, even when it comes from the preset list.
        o.Fps = StreamRates.CleanFps(SelectedFps);
        if (SelectedBitrate is { IsCustom: false } bitrate)
            o.VideoKbps = bitrate.Kbps;
        else if (int.TryParse(CustomKbps, out var kbps) && kbps > 0)
            o.VideoKbps = StreamRates.Clean(kbps);
        o.RateControl = IsVbr ? RateControl.Vbr : RateControl.Cbr;
        _svc.SettingsSaved(this);
        UpdateAdvice();
    }

    /// <summary>
    /// Rewrites the custom fields with what the profile actually stored. A typed value that
    /// SaveOutput cleaned or did not accept then shows its stored form. _loading keeps the rewrite
    /// from saving again.
    /// </summary>
    [RelayCommand]
    private void CleanTyped()
    {
        var o = _svc.Profile.OutputFor(EditFor);
        var was = _loading;
        _loading = true;
        if (IsCustomSize) { CustomWidth = o.Width.ToString(); CustomHeight = o.Height.ToString(); }
        if (IsCustomBitrate) CustomKbps = o.VideoKbps.ToString();
        _loading = was;
    }

    /// <summary>
    /// Recomputes the advice and codec lines for the destination being edited. The codec depends on
    /// the encoder chosen by EncoderFor and on whether the found FFmpeg reports AV1 or HEVC. Advice
    /// gets the Studio canvas size, or 0 × 0 when the Studio is not used.
    /// </summary>
    private void UpdateAdvice()
    {
        var o = _svc.Profile.OutputFor(EditFor);
        var enc = EncoderFor(EditFor);
        var codec = PlatformRules.Codec(EditFor, enc, _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
        var c = UsesStudio ? _s.Studio.Collection.Canvas : null;
        OutputAdvice = EnhancedDecides ? "" : PlatformRules.Advice(EditFor, o, codec == StreamCodec.H264, c?.Width ?? 0, c?.Height ?? 0);
        // Three cases. YouTube without NVENC names the picked codec. Twitch with Enhanced
        // Broadcasting says Twitch chooses. Everything else reads H.264, with a Twitch-only
        // remark.
        CodecText = EditFor is Destination.YouTube && enc != StreamEncoder.Nvenc
            ? "Codec: " + PlatformRules.CodecName(codec) + " (YouTube takes AV1 and HEVC; the best one your graphics card makes is used)"
            : EditFor is Destination.Twitch && _svc.Profile.TwitchEnhanced
                ? "Codec: Enhanced Broadcasting: Twitch picks them (HEVC for 1440p, H.264 for the other qualities)"
                : "Codec: H.264" + (EditFor is Destination.Twitch ? " (the only one Twitch takes without Enhanced Broadcasting)" : "");
        // For platform destinations, the hint explains why the encoder shown may differ from the
        // one picked on the page.
        CodecText += " · encoder: " + EncoderName(enc) + (IsPlatform(EditFor) && enc != StreamEncoder.Nvenc
            ? " (Twitch, YouTube and your own server always use the graphics card when it has an encoder)" : "");
        // PresetText reads the same output and encoder, so it is raised here as well.
        OnPropertyChanged(nameof(PresetText));
    }

    public StreamViewModel(AppServices s)
    {
        // The order matters. Screens and cores are built, and the destination, encoders and
        // outputs are loaded, while _loading is still true, so no hook saves a half-built state.
        // Only then is _loading cleared and the first OnCoresChanged and Refresh run.
        _s = s;
        _svc = s.Stream;

        var p = _svc.Profile;
        Username = p.Username;
        Title = p.Title;
        Audio = p.Audio;
        Cursor = p.Cursor;
        KeepVoiceOut = p.KeepVoiceOut;
        // Index 1 means a private stream; SaveProfile maps it back the same way.
        AudienceIndex = p.Private ? 1 : 0;
        SelectedPreset = p.X264Preset;

        // The game-window entry goes in first, which keeps "game window first, then every screen"
        // true.
        Screens.Add(_gameChoice);
        foreach (var d in _svc.Screens())
            Screens.Add(new CaptureChoice(d) { Label = d.Label });
        // Fallback order: game capture if saved, then the saved screen, the primary screen, any
        // screen, and last the game entry when no screen exists.
        SelectedScreen = p.CaptureGame
            ? _gameChoice
            : Screens.FirstOrDefault(x => x.Screen?.DeviceName == p.ScreenDevice)
              ?? Screens.FirstOrDefault(x => x.Screen?.Primary == true)
              ?? Screens.FirstOrDefault(x => !x.IsGame)
              ?? _gameChoice;
        UpdateGameChoice();

        // The cores to send: on a dual-chiplet part default to the die the
        // games are NOT pinned to, so the encoder and the game stop sharing a
        // complex. A saved choice always wins, clipped to what the box has.
        ulong cpus = p.CpuMask & s.Topology.AllCpusMask;
        // A saved mask is clipped to the CPUs that exist. When nothing is left, because nothing
        // was saved or none of the saved CPUs exist here, the encoding default is used. For
        // example, bits 0–15 saved on an 8-CPU machine leave bits 0–7.
        if (cpus == 0) cpus = CoreMask.DefaultForEncoding(s.Topology);
        // One toggle per logical CPU, capped at 64 because the mask is a ulong with one bit per
        // CPU. A toggle is flagged when the topology's VCacheCcd contains its CPU, and each one is
        // given OnCoresChanged as its callback.
        for (int i = 0; i < Math.Min(s.Topology.LogicalCpuCount, 64); i++)
            Cores.Add(new CoreToggle(i, s.Topology.VCacheCcd?.Contains(i) == true, OnCoresChanged)
            {
                IsOn = (cpus & (1UL << i)) != 0,
            });

        SelectedDestination = Destinations[0];
        BuildEncoders(null);
        // A saved Talkie destination becomes Site when Talkie is hidden.
        GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination
            ? Destination.Site
            : p.Destination;
        // Setting the backing field skips OnEditForChanged; LoadOutput runs on the next line
        // instead. This is needed because OnGoLiveToChanged returns early while _loading is set,
        // so EditFor would otherwise stay at its YouTube default.
        editFor = GoLiveTo;
        LoadOutput();
        LoadCanvas();
        RefreshPlatforms();
        _loading = false;

        OnCoresChanged();
        Refresh();

        // Dispose removes these four subscriptions, and the timer is stopped there too.
        _svc.Changed += OnServiceChanged;
        _svc.Twitch.Changed += OnServiceChanged;
        _svc.SettingsChanged += OnSettingsChanged;
        _svc.Engine.Stats += OnStats;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // Not awaited. The constructor returns at once, and encoders and advice are rebuilt once
        // FFmpeg is found.
        FindFfmpegAsync();
    }

    /// <summary>Find FFmpeg, or say how to install it. Runs once, on the UI thread's behalf.</summary>
    private async System.Threading.Tasks.Task FindFfmpegAsync()
    {
        // Uses an FFmpeg the service already knows. Otherwise it searches, then rebuilds the
        // encoder list with the real capabilities.
        var ffmpeg = _svc.Ffmpeg ?? await _svc.FindFfmpegAsync();
        BuildEncoders(ffmpeg);
        UpdateAdvice();
        // Missing covers both an absent FFmpeg and one that cannot stream.
        FfmpegMissing = ffmpeg is null || !ffmpeg.CanStream;
        FfmpegText = ffmpeg is null
            ? "FFmpeg is not installed yet. MELVITRA HQ downloads its own copy by itself (one time, about 80 MB); the button does it right now."
            : ffmpeg.Summary + " · " + ffmpeg.Path;
    }

    /// <summary>
    /// The encoders this box can use, best first: NVENC if there is an NVIDIA
    /// GPU (it costs this machine almost nothing: its own chip, and it leaves
    /// the cores the games run on to the games), AMF on an AMD GPU, CPU x264
    /// last because it is the only one that spends real cores.
    /// </summary>
    private void BuildEncoders(FfmpegInfo? info)
    {
        // Keeps the current selection. On the first build it uses the saved encoder, but only if
        // the user once chose one; otherwise the best offered encoder is selected.
        var keep = SelectedEncoder?.Value ?? (_svc.Profile.EncoderChosen ? _svc.Profile.Encoder : null);
        bool nvidia = _s.Gpu.Read() is not null;
        Encoders.Clear();
        // NVENC is offered when the GPU reading works. Until FFmpeg is known (info is null) NVENC
        // is assumed to be available. AMF needs no NVIDIA reading and FFmpeg confirming AMF. x264
        // is always added, so the list is never empty and Encoders[0] exists.
        if (nvidia && (info?.Nvenc ?? true))
            Encoders.Add(new(StreamEncoder.Nvenc, "NVIDIA NVENC · on the GPU, next to no CPU"));
        if (!nvidia && info?.Amf == true)
            Encoders.Add(new(StreamEncoder.Amf, "AMD AMF · on the GPU"));
        Encoders.Add(new(StreamEncoder.X264, "CPU · x264, only on the cores you tick"));

        bool was = _loading;
        _loading = true;
        // _loading stops OnSelectedEncoderChanged from marking this automatic pick as the user's
        // choice and saving it.
        SelectedEncoder = Encoders.FirstOrDefault(e => e.Value == keep) ?? Encoders[0];
        _loading = was;
        IsCpuMode = SelectedEncoder.Value == StreamEncoder.X264;
        // While loading, the caller runs UpdateAdvice itself once everything is set.
        if (!_loading) UpdateAdvice();
    }

    public ObservableCollection<EncoderOption> Encoders { get; } = new();
    public IReadOnlyList<string> X264Presets => FfmpegCommand.X264Presets;
    public ObservableCollection<CoreToggle> Cores { get; } = new();

    /// <summary>The cores the encoder gets by default: the die the games are off.</summary>
    public string DefaultCoresLabel => _s.Topology.CanPin ? "Other die only" : "Upper half";

    public string CoresHint => _s.Topology.CanPin
        ? "CPUs the encoder may use (green border = the die your games are pinned to)"
        : "CPUs the encoder may use (the game runs on all of them: the fewer you tick, the less the encoder gets in its way)";

    public bool IsSiteMode => GoLiveTo == Destination.Site;
    public bool IsTwitch => GoLiveTo == Destination.Twitch;
    public bool IsYouTube => GoLiveTo == Destination.YouTube;
    public bool IsCustomTarget => GoLiveTo == Destination.Custom;
    public bool IsTalkieTarget => GoLiveTo == Destination.Talkie;

    /// <summary>The preset, in plain words of what will be sent.</summary>
    public string PresetText
    {
        get
        {
            // Enhanced Broadcasting branch. For example, a 12000 kb/s cap reads "12 Mb/s", 0 reads
            // "auto", and a track limit of 0 reads "up to 5 qualities".
            if (GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced)
            {
                string enh = $"{EnhancedTop.Height}p{EnhancedTop.Fps}";
                string cap = _svc.Profile.TwitchEnhancedMaxKbps > 0
                    ? $"{_svc.Profile.TwitchEnhancedMaxKbps / 1000} Mb/s" : "auto";
                int t = _svc.Profile.TwitchEnhancedMaxTracks;
                string tr = t > 0 ? $"up to {t} qualities" : "up to 5 qualities";
                return $"Twitch · Enhanced Broadcasting · up to {enh} HEVC ({tr}, max {cap}) · NVENC";
            }

            var s = _svc.Profile.OutputFor(GoLiveTo);
            var enc = EncoderFor(GoLiveTo);
            var codec = PlatformRules.Codec(GoLiveTo, enc, _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
            string res = $"{s.Width}×{s.Height}";
            if (UsesStudio)
            {
                StudioCanvas c = _s.Studio.Collection.Canvas;
                // With the Studio, the frame sent comes from the canvas and the output size, with
                // the last argument true for H.264 or AMF. The derived size replaces the output
                // size in the text only when it differs.
                var (cw, ch) = StreamSizes.Frame(c.Width, c.Height, s.Width, s.Height, codec == StreamCodec.H264 || enc == StreamEncoder.Amf);
                if (cw != s.Width || ch != s.Height) res = $"{cw}×{ch}";
            }
            return $"{Name(GoLiveTo)} · {res} · {s.Fps} fps · {s.VideoKbps} kb/s "
                + (s.RateControl == RateControl.Vbr ? "VBR" : "CBR")
                + $" · {PlatformRules.CodecName(codec)} · {EncoderName(enc)}";
        }
    }

    private static string EncoderName(StreamEncoder e) => e switch
    {
        StreamEncoder.Nvenc => "NVENC",
        StreamEncoder.Amf => "AMD AMF",
        _ => "CPU x264",
    };

    private static bool IsPlatform(Destination d) => d is Destination.Twitch or Destination.YouTube or Destination.Custom;

    /// <summary>The encoder a destination uses. Platforms take a GPU encoder whenever there is one.</summary>
    private StreamEncoder EncoderFor(Destination d)
    {
        // Site and Talkie use the picked encoder, or x264 when none is picked. Platforms prefer
        // NVENC, then AMF as reported by FFmpeg, then as offered in Encoders before FFmpeg is
        // known. For example, x264 picked on an NVIDIA machine still streams to YouTube with
        // NVENC.
        StreamEncoder keep = SelectedEncoder?.Value ?? StreamEncoder.X264;
        if (!IsPlatform(d)) return keep;
        var f = _svc.Ffmpeg;
        if (f?.Nvenc == true) return StreamEncoder.Nvenc;
        if (f?.Amf == true) return StreamEncoder.Amf;
        if (Encoders.Any(e => e.Value == StreamEncoder.Nvenc)) return StreamEncoder.Nvenc;
        if (Encoders.Any(e => e.Value == StreamEncoder.Amf)) return StreamEncoder.Amf;
        return keep;
    }

    /// <summary>Going live asks for what connects your viewers first: sign in for MELVITRA HQ, a Twitch sign-in, your YouTube key.</summary>
    public bool ReadyToGoLive => GoLiveTo switch
    {
        Destination.Twitch => TwitchConnected,
        Destination.YouTube => HasYouTubeKey,
        Destination.Custom => HasCustomServer,
        _ => IsSignedIn,
    };

    /// <summary>The other half of <see cref="ReadyToGoLive"/>, in plain words, with a button that takes you where that is set up.</summary>
    public bool NeedsSetUp => !ReadyToGoLive;

    /// <summary>
    /// Site and Talkie share the sign-in text, matching ReadyToGoLive, where both need IsSignedIn.
    /// </summary>
    public string SetUpText => GoLiveTo switch
    {
        Destination.Twitch => "Connect Twitch first: stream settings.",
        Destination.YouTube => "Paste your YouTube stream key first: stream settings.",
        Destination.Custom => "Fill in your server and stream key first: stream settings.",
        _ => "Sign in to your MELVITRA HQ account first: stream settings.",
    };

    /// <summary>
    /// Opens the settings for the current go-live destination. It does nothing when there is no
    /// application or the main window is of another type.
    /// </summary>
    [RelayCommand]
    private void SetUp() =>
        (System.Windows.Application.Current?.MainWindow as Views.MainWindow)?.ViewModel.ShowStreamSettings(GoLiveTo);

    [RelayCommand]
    private void GoToStreamTab() => (System.Windows.Application.Current?.MainWindow as Views.MainWindow)?.ViewModel.GoToStreamTab();

    [RelayCommand]
    private async System.Threading.Tasks.Task ConnectTwitch()
    {
        // Clears the previous error and code so the wizard starts clean.
        PlatformError = "";
        TwitchCode = "";
        IsConnectingTwitch = true;
        _twitchConnect = new System.Threading.CancellationTokenSource();
        try
        {
            // The device code arrives through a callback and is set through the dispatcher so the
            // bound TwitchCode changes on the UI thread.
            await _svc.Twitch.ConnectAsync(code =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => TwitchCode = code.UserCode), _twitchConnect.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PlatformError = ex.Message; }
        finally
        {
            // Runs after success, cancellation or failure alike. It hides the code and rereads
            // whether Twitch is now connected. Cancellation leaves no error text.
            IsConnectingTwitch = false;
            TwitchCode = "";
            RefreshPlatforms();
        }
    }

    [RelayCommand] private void CancelTwitch() => _twitchConnect?.Cancel();

    // Twitch Enhanced Broadcasting: the qualities Twitch itself offers.
    // The top of the ladder is yours; Twitch fills the rest, all HEVC.

    public bool ShowTwitchEnhanced => TwitchConnected;

    /// <summary>
    /// Values are kb/s, and 0 means no cap. The first entry is what EnhancedUpload falls back to
    /// when the saved cap matches none.
    /// </summary>
    public IReadOnlyList<Choice> EnhancedUploadChoices { get; } =
    [
        new("At most 12 Mb/s (Recommended)", 12000),
        new("At most 15 Mb/s", 15000),
        new("At most 20 Mb/s (High upload only)", 20000),
        new("At most 8 Mb/s", 8000),
        new("At most 6 Mb/s", 6000),
        new("As much as Twitch offers", 0),
    ];

    /// <summary>
    /// The first entry is the fallback of EnhancedTop when the saved width, height and fps match no
    /// entry.
    /// </summary>
    public IReadOnlyList<TopQuality> EnhancedTopChoices { get; } =
    [
        new("1440p · 60 fps (HEVC, Affiliates and Partners)", 2560, 1440, 60),
        new("1440p · 30 fps (HEVC, Affiliates and Partners)", 2560, 1440, 30),
        new("1080p · 60 fps", 1920, 1080, 60),
        new("1080p · 30 fps", 1920, 1080, 30),
        new("720p · 60 fps", 1280, 720, 60),
    ];

    /// <summary>The form while there is nothing saved, or while it is open for editing.</summary>
    public bool ShowCustomForm => !HasCustomServer || CustomFormOpen;

    /// <summary>The saved server, read-only, with "Change..." / "Remove".</summary>
    public bool ShowCustomSaved => HasCustomServer && !CustomFormOpen;

    public TopQuality EnhancedTop
    {
        // Matches all three of the saved width, height and fps; a partial match falls back to the
        // first entry.
        get => EnhancedTopChoices.FirstOrDefault(c =>
                   c.Width == _svc.Profile.TwitchEnhancedWidth
                   && c.Height == _svc.Profile.TwitchEnhancedHeight
                   && c.Fps == _svc.Profile.TwitchEnhancedFps)
               ?? EnhancedTopChoices[0];
        set
        {
            // Null is ignored, as a cleared selector can pass it. Any change saves the profile and
            // clears the last Twitch check, which described the old top quality.
            if (value is null) return;
            (_svc.Profile.TwitchEnhancedWidth, _svc.Profile.TwitchEnhancedHeight, _svc.Profile.TwitchEnhancedFps)
                = (value.Width, value.Height, value.Fps);
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTop));
            OnPropertyChanged(nameof(PresetText));
            TwitchEnhancedCheck = "";
        }
    }

    /// <summary>
    /// 0 stands for as many as Twitch offers, which PresetText words as "up to 5 qualities".
    /// </summary>
    public IReadOnlyList<Choice> EnhancedTrackChoices { get; } =
    [
        new("At most 3 (Recommended: Top + 720p + 360p)", 3),
        new("At most 4", 4),
        new("As many as Twitch offers (up to 5)", 0),
        new("At most 2", 2),
    ];


    public bool TwitchTest
    {
        get => _svc.Profile.TwitchTestStream;
        set
        {
            // An unchanged value returns early, so nothing is saved. Refresh then relabels the Go
            // live button for a test stream.
            if (_svc.Profile.TwitchTestStream == value) return;
            _svc.Profile.TwitchTestStream = value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(TwitchTest));
            OnPropertyChanged(nameof(IsTwitchTest));
            Refresh();
        }
    }

    public bool IsTwitchTest => IsTwitch && TwitchTest;

    [RelayCommand]
    private void OpenInspector() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://inspector.twitch.tv/") { UseShellExecute = true });

    public bool TwitchEnhanced
    {
        get => _svc.Profile.TwitchEnhanced;
        set
        {
            // Changing it locks or unlocks the Twitch output controls through EnhancedDecides and
            // redoes the advice and codec lines.
            if (_svc.Profile.TwitchEnhanced == value) return;
            _svc.Profile.TwitchEnhanced = value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(TwitchEnhanced));
            OnPropertyChanged(nameof(OutputEditable));
            OnPropertyChanged(nameof(EnhancedDecides));
            OnPropertyChanged(nameof(PresetText));
            UpdateAdvice();
        }
    }

    public Choice EnhancedUpload
    {
        get => EnhancedUploadChoices.FirstOrDefault(c => c.Value == _svc.Profile.TwitchEnhancedMaxKbps)
               ?? EnhancedUploadChoices[0];
        set
        {
            // Null is ignored. A new cap makes the last Twitch check stale, so it is cleared.
            if (value is null) return;
            _svc.Profile.TwitchEnhancedMaxKbps = value.Value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedUpload));
            OnPropertyChanged(nameof(PresetText));
            TwitchEnhancedCheck = "";
        }
    }

    public Choice EnhancedTracks
    {
        get => EnhancedTrackChoices.FirstOrDefault(c => c.Value == _svc.Profile.TwitchEnhancedMaxTracks)
               ?? EnhancedTrackChoices[0];
        set
        {
            // Same pattern as EnhancedUpload, for the track limit.
            if (value is null) return;
            _svc.Profile.TwitchEnhancedMaxTracks = value.Value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTracks));
            OnPropertyChanged(nameof(PresetText));
            TwitchEnhancedCheck = "";
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CheckTwitchEnhanced()
    {
        // Asks Twitch what it would add for the service's current wish. Twitch's own note is
        // appended only when the result is Unsupported and the note is not empty. Any exception
        // becomes the shown text.
        IsCheckingEnhanced = true;
        TwitchEnhancedCheck = "Asking Twitch…";
        try
        {
            var wish = _svc.EnhancedWish();
            var cfg = await _svc.Twitch.EnhancedConfigAsync(wish);
            TwitchEnhancedCheck = $"Twitch offers for {wish.Width} × {wish.Height} at {wish.Fps} fps: {cfg.Summary()}."
                + (cfg.Status == SynoNia.Core.Streaming.TwitchEnhanced.Result.Unsupported && cfg.StatusText.Length > 0
                    ? " Twitch notes: " + cfg.StatusText : "");
        }
        catch (Exception e)
        {
            TwitchEnhancedCheck = "Twitch said no: " + e.Message;
        }
        finally { IsCheckingEnhanced = false; }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task DisconnectTwitch()
    {
        // Nothing happens unless the dialog is confirmed; afterwards the platform flags are
        // reread.
        if (!await AppDialog.AskAsync("Disconnect Twitch?",
                "MELVITRA HQ forgets your Twitch sign-in and tells Twitch to cancel it. You can connect again at any time.",
                "Disconnect", "Keep it"))
            return;
        await _svc.Twitch.DisconnectAsync();
        RefreshPlatforms();
    }

    [RelayCommand]
    private void SaveYouTubeKey()
    {
        PlatformError = "";
        // The cleaned key must have at least 8 characters. After saving, the box is emptied so the
        // key does not stay on screen.
        if (YouTubeKey.Clean(YouTubeKeyInput).Length < 8)
        {
            PlatformError = "That does not look like a YouTube stream key. Copy it from YouTube Studio › Go live › Stream.";
            return;
        }
        _svc.SaveYouTubeKey(YouTubeKeyInput);
        YouTubeKeyInput = "";
        RefreshPlatforms();
    }

    /// <summary>
    /// Saves an empty key through the service, then rereads the platform flags.
    /// </summary>
    [RelayCommand] private void ChangeYouTubeKey() { _svc.SaveYouTubeKey(""); RefreshPlatforms(); }

    // The server you run yourself, for anything the built-in destinations do not cover.

    [RelayCommand]
    private void SaveCustomServer()
    {
        PlatformError = "";
        // The address must pass CleanUrl. A blank key is accepted only when an encrypted key is
        // already stored, so changing just the address or name keeps the old key.
        if (CustomServer.CleanUrl(CustomUrlInput) is null)
        {
            PlatformError = "The server address starts with rtmp:// or rtmps:// (your platform shows it next to the stream key).";
            return;
        }
        if (CustomServer.CleanKey(CustomKeyInput).Length == 0 && _svc.Profile.CustomKeyEnc.Length == 0)
        {
            PlatformError = "Paste the stream key of that server too.";
            return;
        }
        _svc.SaveCustomServer(CustomUrlInput, CustomNameInput, CustomKeyInput);
        CustomKeyInput = "";
        CustomFormOpen = false;
        RefreshPlatforms();
    }

    [RelayCommand]
    private void ChangeCustomServer()
    {
        PlatformError = "";
        // Prefills the address and name for editing. The key stays blank, and SaveCustomServer
        // keeps the stored key when it is left blank.
        CustomUrlInput = _svc.Profile.CustomUrl;
        CustomNameInput = _svc.Profile.CustomName;
        CustomKeyInput = "";
        CustomFormOpen = true;
    }

    [RelayCommand]
    private void CancelCustomServer()
    {
        CustomFormOpen = false;
        CustomKeyInput = "";
        PlatformError = "";
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RemoveCustomServer()
    {
        // After confirmation, the service forgets the server and every input field of the form is
        // emptied.
        if (!await AppDialog.AskAsync("Remove your own server?",
                "MELVITRA HQ forgets its address and stream key.", "Remove", "Keep it")) return;
        _svc.ForgetCustomServer();
        CustomFormOpen = false;
        CustomUrlInput = "";
        CustomNameInput = "";
        CustomKeyInput = "";
        RefreshPlatforms();
    }

    private void RefreshPlatforms()
    {
        // Rereads all platform state from the service. ShowTwitchEnhanced, PresetText and the
        // readiness pair are computed, so they are raised by hand.
        TwitchConnected = _svc.Twitch.Connected;
        TwitchName = _svc.Twitch.Name;
        OnPropertyChanged(nameof(ShowTwitchEnhanced));
        HasYouTubeKey = _svc.HasYouTubeKey;
        HasCustomServer = _svc.HasCustomServer;
        CustomServerName = _svc.CustomServerName;
        OnPropertyChanged(nameof(PresetText));
        OnPropertyChanged(nameof(ReadyToGoLive));
        OnPropertyChanged(nameof(NeedsSetUp));
    }

    /// <summary>The voice room you are sitting in, as a destination; called each time the Stream tab opens.</summary>
    public void RefreshTalkieTarget()
    {
        var v = _s.Talkie.Voice;
        // Describes the voice room only when connected; the server name is added when it is known.
        TalkieTarget = v is { Connected: true }
            ? $"Voice room \"{v.Room}\"{(v.Server.Length > 0 ? " · " + v.Server : "")}: only the people connected to it can watch. Nothing goes to the website."
            : "You are not in a voice room. Join one in TALKIE first: a Talkie stream goes to the people you are talking with.";
    }

    [RelayCommand]
    private void ApplyCanvas()
    {
        // Does nothing while live or when the wanted size is invalid. Otherwise it changes the
        // canvas, shows it, and redoes the advice that depends on it.
        if (!IsLive && WantedCanvas() is { } wanted)
        {
            _s.Studio.ChangeCanvas(wanted.Width, wanted.Height);
            LoadCanvas();
            UpdateAdvice();
            _svc.SettingsSaved(this);
        }
    }




    public async Task PreselectCoStreamAsync(string slug)
    {
        // Order of checks: not live, signed in, a forced fresh lookup, then a case-insensitive
        // slug match. Each failure explains itself and leaves the selection as it was.
        if (IsLive)
        {
            LinkHint = "You are live already: stop first to co-stream somewhere else.";
            return;
        }
        if (!IsSignedIn)
        {
            ErrorText = "Sign in first, then press the co-stream button on the site again.";
            return;
        }
        // The opened channel may not be in the list shown so far: ask freshly.
        _liveListAt = DateTime.MinValue;
        // Returns false only when the lookup threw; the list is then left unchanged.
        if (!await RefreshLiveListAsync())
        {
            ErrorText = "The live channels could not be looked up right now: press the co-stream button on the site again.";
            return;
        }
        var match = Destinations.FirstOrDefault(d =>
            d.Channel?.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase) == true);
        if (match is null)
        {
            ErrorText = $"\"{slug}\" is not live right now, so there is nothing to co-stream with.";
            return;
        }
        SelectedDestination = match;
        // Names the owner when one is given, otherwise the slug.
        LinkHint = $"Ready to co-stream with {(match.Channel.Owner.Length > 0 ? match.Channel.Owner : match.Channel.Slug)}: " +
                   "check the settings below and press Go live.";
    }

    /// Other people's live streams, so joining takes one click. False when the lookup failed.
    private async Task<bool> RefreshLiveListAsync()
    {
        // A failed lookup must not empty the list: the site's choice stays on screen.
        if ((DateTime.UtcNow - _liveListAt).TotalSeconds < 15) return true;
        // The time is stamped before the lookup, so a failed lookup is not retried for 15 seconds
        // either. Calls within that window return true and keep the current list.
        _liveListAt = DateTime.UtcNow;
        IReadOnlyList<LiveChannel> live;
        try { live = await _svc.LiveChannelsAsync(); } catch { return false; }
        // Entry 0, your own channel, always stays; all others are replaced. The previous pick is
        // found again by slug, and a partner who went offline falls back to your own channel.
        var keep = SelectedDestination?.Channel?.Slug;
        bool was = _loading;
        _loading = true;
        while (Destinations.Count > 1) Destinations.RemoveAt(1);
        foreach (var c in live) Destinations.Add(new DestinationChoice(c));
        SelectedDestination = Destinations.FirstOrDefault(d => d.Channel?.Slug == keep)
                              ?? Destinations[0];
        _loading = was;
        return true;
    }


// ---------------------------------------------------------------------------

    private void OnCoresChanged()
    {
        // Skipped while loading; SetCores calls it once after all toggles change. For example, 6
        // ticked CPUs on a machine that can pin, 2 of them on the games' die, read "x264 may use 6
        // logical CPUs; 2 of them on the die your games are pinned to."
        if (_loading) return;
        int picked = CoreMask.Count(CoreMask.FromIndices(
            Cores.Where(c => c.IsOn).Select(c => c.Cpu)));
        int onDie = Cores.Count(c => c.IsOn && c.OnGameDie);
        CoreSummary = picked == 0 ? "Tick at least one CPU."
            : $"x264 may use {picked} logical CPU{(picked == 1 ? "" : "s")}" +
              (!_s.Topology.CanPin
                  ? $" of {Cores.Count}; the game shares them with the encoder."
                  : onDie > 0
                      ? $"; {onDie} of them on the die your games are pinned to."
                      : "; none on the games' die, so the game keeps its cores.");
        // Saves on every change, so the mask in the profile always follows the ticks.
        SaveProfile();
    }

    private void SaveProfile()
    {
        // Writes the general stream settings, not the per-destination output. The screen device is
        // written only when a screen is picked, so choosing the game window keeps the last screen
        // for later. Without a picked encoder, the stored one stays.
        if (_loading) return;
        var p = _svc.Profile;
        p.Title = Title; p.Audio = Audio; p.Cursor = Cursor;
        p.KeepVoiceOut = KeepVoiceOut;
        p.Private = AudienceIndex == 1;
        p.X264Preset = SelectedPreset;
        p.CaptureGame = SelectedScreen?.IsGame == true;
        if (SelectedScreen?.Screen is { } screen) p.ScreenDevice = screen.DeviceName;
        p.Encoder = SelectedEncoder?.Value ?? p.Encoder;
        p.CpuMask = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
        _svc.SettingsSaved(this);
    }

    /// <summary>Picks up the stream settings, whichever window changed them.</summary>
    private void OnSettingsChanged(object from)
    {
        // Saves made by this instance are skipped, since its values already match. The rest runs
        // on the UI thread because the event may come from another window or thread.
        if (ReferenceEquals(from, this)) return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var p = _svc.Profile;
            // Assignments happen under _loading, so none of their hooks save back. Setting
            // GoLiveTo here neither moves EditFor nor saves. Afterwards LoadOutput, LoadCanvas and
            // RefreshPlatforms bring the rest up to date.
            bool was = _loading; _loading = true;
            Title = p.Title; Audio = p.Audio; Cursor = p.Cursor; KeepVoiceOut = p.KeepVoiceOut;
            SelectedPreset = p.X264Preset;
            // The saved encoder is applied only if the user once chose one and it is offered on
            // this machine.
            if (p.EncoderChosen)
            {
                var enc = Encoders.FirstOrDefault(e => e.Value == p.Encoder);
                if (enc is not null) { SelectedEncoder = enc; IsCpuMode = enc.Value == StreamEncoder.X264; }
            }
            foreach (var c in Cores)
                c.IsOn = (p.CpuMask & (1UL << c.Cpu)) != 0;
            GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination
                ? Destination.Site
                : p.Destination;
            _loading = was;
            LoadOutput();
            LoadCanvas();
            RefreshPlatforms();
        });
    }

    // ---------------------------------------------------------------------------

    [RelayCommand]
    private void CoresOtherDie() // the die the games are not pinned to: the encoder's usual place
    {
        // Ticks exactly the CPUs in the default encoding mask and clears the rest.
        var mask = CoreMask.DefaultForEncoding(_s.Topology);
        SetCores(c => (mask & (1UL << c.Cpu)) != 0);
    }

    [RelayCommand] private void CoresAll() => SetCores(_ => true);
    [RelayCommand] private void CoresNone() => SetCores(_ => false);

    private void SetCores(Func<CoreToggle, bool> pick)
    {
        // Any OnCoresChanged calls during the loop return early, so the summary and the profile
        // save happen once, after every toggle is set.
        bool was = _loading;
        _loading = true;
        foreach (var c in Cores) c.IsOn = pick(c);
        _loading = was;
        OnCoresChanged();
    }

    // ---------------------------------------------------------------------------

    public async Task SignInAsync(string password)
    {
        SignInError = "";
        // A username of only spaces counts as empty. Any non-empty password is passed on, and the
        // service's error message is shown as it is.
        if (Username.Trim().Length == 0 || password.Length == 0)
        {
            SignInError = "Fill in both fields.";
            return;
        }
        IsBusy = true;
        try { await _svc.SignInAsync(Username, password); }
        catch (Exception ex) { SignInError = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private async Task SignOut() => await _svc.SignOutAsync();

    [RelayCommand]
    private void OpenChannel()
    {
        // While live, open the watch page when there is one.
        var url = IsLive ? _svc.WatchUrl ?? _svc.ChannelUrl : _svc.ChannelUrl;
        // Only https addresses are opened. While live, the watch page is preferred and the channel
        // page is the fallback.
        if (url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyChannel()
    {
        // A clipboard failure is ignored, so the button simply does nothing.
        if (_svc.ChannelUrl is not null)
            try { Clipboard.SetText(_svc.ChannelUrl); } catch { }
    }

    [RelayCommand]
    private async Task ToggleLive()
    {
        // One command both starts and stops. A running engine or a pending retry means this press
        // stops everything.
        ErrorText = "";
        IsBusy = true;
        try
        {
            if (_svc.Engine.IsBusy || _svc.IsRetrying)
            {
                await _svc.StopAsync();
                return;
            }

            // The source is chosen in this order: the direct source when bypassing, the Studio's
            // source, then the picked screen or the game's window.
            var source = BypassStudio ? DirectSource : _svc.StudioSource;
            // A window source needs an FFmpeg that can capture windows. The check applies only
            // when FFmpeg is known; a null FFmpeg does not match the pattern.
            if (source is not null && source.WindowHandle != 0
                && _svc.Ffmpeg is { WindowCapture: false })
            {
                ErrorText = "This FFmpeg cannot capture a single window (needs FFmpeg 8 or " +
                            "newer). Pick a screen instead.";
                return;
            }

            if (source is null)
            {
                if (SelectedScreen is null)
                {
                    ErrorText = "No screen found to capture.";
                    return;
                }
                source = SelectedScreen.Screen;

                // Game capture looks for a window of a listed game at the moment of going live, so
                // the game must already be running.
                if (SelectedScreen.IsGame)
                {
                    // The game's own window instead of its monitor.
                    if (_svc.Ffmpeg is { WindowCapture: false })
                    {
                        ErrorText = "This FFmpeg cannot capture a single window (needs FFmpeg 8 or " +
                                    "newer). Pick a screen instead.";
                        return;
                    }
                    source = _svc.FindGameWindow();
                    if (source is null)
                    {
                        ErrorText = "No window of a game from your list was found. Start the " +
                                    "game first, or pick a screen.";
                        return;
                    }
                }
                if (source is null)
                {
                    ErrorText = "No screen found to capture.";
                    return;
                }
            }

            // The encoder comes from EncoderFor, so a platform target may use the GPU even when
            // x264 is picked. Ticked CPUs are required only for x264.
            var encoder = EncoderFor(GoLiveTo);
            var cpus = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
            if (encoder == StreamEncoder.X264 && cpus == 0)
            {
                ErrorText = "Tick at least one CPU for the encoder.";
                return;
            }

            // A negative output index becomes 0. The per-destination output (size, fps, bitrate
            // and rate control) is applied on top through With.
            var settings = new StreamSettings
            {
                Encoder = encoder,
                OutputIndex = Math.Max(0, source.OutputIndex),
                // Only x264 is pinned, so other encoders get no mask.
                CpuMask = encoder == StreamEncoder.X264 ? cpus : 0,
                X264Preset = SelectedPreset,
                CaptureCursor = Cursor,
                Audio = Audio,
                KeepAppSoundOut = KeepVoiceOut,
                AudioKbps = 160,
                Codec = SynoNia.Core.Streaming.PlatformRules.Codec(GoLiveTo, encoder,
                            _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true),
            }.With(_svc.Profile.OutputFor(GoLiveTo));
            // Kept for the live summary and ChosenKbps. The frame text is derived now, because the
            // canvas can change later.
            _liveSettings = settings;
            // What the stream declares, which for the Studio is the canvas and not the screen.
            _liveSize = FrameText(settings);
            LinkHint = "";

            // Twitch, YouTube and a custom target each have their own path;
            // anything else goes to a room on the site.
            if (GoLiveTo == Destination.Twitch)
            {
                await _svc.GoLiveTwitchAsync(settings, source, Title, Game);
                return;
            }
            if (GoLiveTo == Destination.YouTube)
            {
                await _svc.GoLiveYouTubeAsync(settings, source);
                return;
            }
            if (GoLiveTo == Destination.Custom)
            {
                await _svc.GoLiveCustomAsync(settings, source);
                return;
            }

            // The co-stream room is checked for space before both the Talkie and the site branch.
            // Talkie mode then goes to the voice room, and anything else goes to the site, private
            // when index 1 is picked.
            var room = SelectedDestination?.Channel;
            if (room is not null && room.IsFull)
            {
                ErrorText = "That room already has four streams.";
                return;
            }
            if (TalkieMode)
            {
                await _svc.GoLiveTalkieAsync(settings, source);
                return;
            }
            await _svc.GoLiveAsync(settings, source, Title, Game, room, isPrivate: AudienceIndex == 1);
        }
        catch (Exception ex) { ErrorText = ex.Message; }
        finally
        {
            // Runs after starting, stopping or failing, so the button label and state always
            // reflect the engine.
            IsBusy = false;
            Refresh();
        }
    }

    [RelayCommand]
    private async Task DownloadFfmpeg()
    {
        ErrorText = "";
        IsDownloading = true;
        DownloadProgress = 0;
        try
        {
            // The service reports progress from 0 to 1, shown as a percentage. Progress<T> posts
            // its callbacks to the context it was created on, here the UI. Detection then runs
            // again to pick up the new copy.
            await _svc.InstallFfmpegAsync(new Progress<double>(v => DownloadProgress = v * 100));
            await FindFfmpegAsync();
        }
        catch (Exception ex) { ErrorText = "FFmpeg download failed: " + ex.Message; }
        finally { IsDownloading = false; }
    }

    // ---------------------------------------------------------------------------

    private void OnServiceChanged()
    {
        // Runs on the UI thread. If FFmpeg was reported missing and the service now has one that
        // can stream, the encoders and FFmpeg text are rebuilt; the result is not awaited.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Refresh();
            // The services may have found a usable FFmpeg on their own.
            if (FfmpegMissing && _svc.Ffmpeg is { CanStream: true })
                _ = FindFfmpegAsync();
        });
    }

    private void OnStats(StreamStats s) =>
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // For example, 6200 shows "6.2 Mb/s" and 850 shows "850 kb/s". Zero falls back to the
            // requested rate, for example 6000 shows "6.0 Mb/s set".
            BitrateText = s.BitrateKbps >= 1000 ? $"{s.BitrateKbps / 1000:F1} Mb/s"
                         : s.BitrateKbps > 0 ? $"{s.BitrateKbps:F0} kb/s"
                         // Until FFmpeg reports a bitrate, show the one asked for.
                         : $"{ChosenKbps / 1000.0:F1} Mb/s set";
            FpsText = $"{s.Fps:F0} fps";
            DropText = s.DropFrames == 0 ? "none" : s.DropFrames.ToString();
        });

    /// The frame size that goes out: the Studio's canvas when it is used, the output
    /// size otherwise.
    private string FrameText(StreamSettings s)
    {
        // Mirrors the PresetText calculation, using the codec and encoder stored in the settings
        // rather than recomputing them.
        if (!UsesStudio) return $"{s.Width}×{s.Height}";
        var c = _s.Studio.Collection.Canvas;
        var (w, h) = SynoNia.Core.Streaming.StreamSizes.Frame(
            c.Width, c.Height, s.Width, s.Height,
            s.Codec == StreamCodec.H264 || s.Encoder == StreamEncoder.Amf);
        return $"{w}×{h}";
    }

    /// <summary>
    /// The bitrate of the last start if there is one, otherwise the profile's for the current
    /// destination, cleaned either way.
    /// </summary>
    private int ChosenKbps => StreamRates.Clean(_liveSettings?.VideoKbps
        ?? _svc.Profile.OutputFor(GoLiveTo).VideoKbps);

    private void Refresh()
    {
        var p = _svc.Profile;
        // Rereads everything from the service. It runs after every service change and at the end
        // of every ToggleLive.
        IsSignedIn = p.SignedIn;
        RefreshPlatforms();
        SignedInText = p.SignedIn ? $"Signed in as {p.Username}" : "";
        ChannelText = (_svc.ChannelUrl ?? "").Replace("https://", "");

        // A broken attempt counts as one that is still running, so Stop is on
        // offer for the whole wait and one press answers for all of them.
        var st = _svc.Engine.State;
        // A pending retry shows as Starting, so IsLive stays true and Stop remains available.
        if (_svc.IsRetrying) st = StreamState.Starting;

        IsLive = st is StreamState.Starting or StreamState.Live or StreamState.Stopping;
        CanEdit = !IsLive;
        // While live, the test flag comes from what the service actually started; otherwise it
        // comes from the current toggle.
        bool test = IsLive ? _svc.IsTest && _svc.LiveOn == Destination.Twitch : IsTwitchTest;
        GoLiveLabel = st switch
        {
            StreamState.Starting => "Starting… (stop)",
            StreamState.Live => test ? "Stop test stream" : "Stop stream",
            StreamState.Stopping => "Stopping…",
            _ => test ? "Start test stream" : "Go live",
        };
        LiveIsTest = IsLive && test;
        // The player appears for a real, non-test Twitch stream, or when PretendTwitchLive is set.
        ShowTwitchPlayer = PretendTwitchLive
            || (IsLive && _svc.LiveOn == Destination.Twitch && !test);

        // The stream's health: its level, the problems, and the numbers behind it.
        var h = _svc.HealthNow;
        HealthLevel = h.Level.ToString();
        HealthHeadline = h.Level == SynoNia.Core.Streaming.HealthLevel.Waiting
            ? "Measuring… (the first 10 seconds)" : h.Headline;
        // Each problem becomes a bullet line with its first letter capitalised. Without problems,
        // Ok reads "Every frame made it in time." and every other level shows nothing.
        HealthDetail = h.Problems.Count == 0
            ? (h.Level == SynoNia.Core.Streaming.HealthLevel.Ok ? "Every frame made it in time." : "")
            : string.Join(Environment.NewLine,
                h.Problems.Select(x => "• " + char.ToUpper(x[0]) + x[1..]));
        // Studio figures are shown only when the health data comes from the Studio; the encoder
        // figures are always shown once measuring is over.
        HealthNumbers = h.Level == SynoNia.Core.Streaming.HealthLevel.Waiting ? "" :
            $"{(_svc.Health?.FromStudio == true ? $"Studio {h.StudioFps:F0} fps · {h.RepeatedPct:F1} % missed · draw {h.RenderMs:F1} ms · " : "")}"
            + $"Encoder {h.EncoderFps:F0} fps · speed {h.Speed:F2}x · {h.Kbps / 1000.0:F1} Mb/s";

        // The last report shows only when not live. A failure the service reports replaces
        // ErrorText on every refresh.
        LastReport = (!IsLive ? _svc.LastReport : null)?.Replace("stream report: ", "Last stream: ")
                     ?? "";
        // A stream that failed after it started says why here; a new start clears it.
        if (_svc.LastError is { Length: > 0 } failure) ErrorText = failure;

        // Starting shows the attempt count from the second attempt on.
        StatusText = st switch
        {
            StreamState.Starting => _svc.Attempt > 1
                ? $"Connecting to the site… (attempt {_svc.Attempt} of {StreamService.MaxAttempts})"
                : "Connecting to the site…",
            // Said here because it is not obvious which sound device was picked.
            StreamState.Live => "You are live." + (_svc.Engine.AudioDevice is { } a
                                    ? $" Sound from: {a}" : " No sound is being sent."),
            StreamState.Stopping => "Stopping…",
            _ => "",
        };

        if (IsLive)
        {
            // How the stream is running: with Twitch Enhanced driving the encoder,
            // its own summary says it best.
            string how;
            // With Twitch Enhanced and a summary from the service, that summary is used. Otherwise
            // the figures come from the settings of the last start, or PresetText if there was
            // none.
            if (GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced
                && _svc.LastEnhanced is { Length: > 0 } e)
                how = "Twitch Enhanced: " + e;
            else
                how = _liveSettings is { } s
                    ? $"{_liveSize} · {s.Fps} fps · {ChosenKbps} kb/s {(s.RateControl == RateControl.Vbr ? "VBR" : "CBR")}"
                    : PresetText;

            LiveSummary = (test ? "TEST STREAM (not visible on Twitch) · " : "")
                          + (_svc.CoStreamingWith is { } partner ? $"Co-streaming with {partner} · " : "")
                          + (Game.Length > 0 ? Game : "Stream")
                          + " · " + how;
        }
        else
        {
            // Resets the live figures when not live; Tick and OnStats fill them again while
            // streaming.
            DropText = EncoderLoadText = FpsText = BitrateText = "–";
            UptimeText = "0:00";
        }
    }

    /// Names the running game in the game-window capture choice.
    private void UpdateGameChoice()
    {
        // Called by the constructor and by every not-live Tick, so the label follows the game
        // starting or quitting.
        var running = _svc.RunningGameName();
        _gameChoice.Label = running is null
            ? "Game window only · no game from your list is running"
            : "Game window only · " + running;
    }

    private void Tick()
    {
        // The game label, the live-channel list and the followed game refresh only while not live.
        // The list refreshes only when signed in and at most every 15 seconds.
        if (!IsLive) UpdateGameChoice();
        if (!IsLive && IsSignedIn) RefreshLiveListAsync();
        if (!IsLive && FollowGame)
        {
            var running = _svc.RunningGameName();
            if (running is not null && running != Game) Game = running;
        }
        // For example, 1 h 5 min 3 s shows "1:05:03" and 4 min 7 s shows "4:07".
        if (_svc.Engine.LiveSince is { } since)
        {
            var up = DateTimeOffset.Now - since;
            UptimeText = up.TotalHours >= 1 ? $"{(int)up.TotalHours}:{up.Minutes:00}:{up.Seconds:00}"
                                            : $"{up.Minutes}:{up.Seconds:00}";
        }
        if (_svc.Engine.FfmpegPid is { } pid) EncoderLoadText = EncoderLoad(pid);
    }

    /// The encoder's load: the CPU share of the FFmpeg process and the GPU's NVENC
    /// use, where these are known.
    private string EncoderLoad(int pid)
    {
        // Needs two samples of the same process at least 0.2 s apart, so the first call after a
        // start gives no CPU figure. For example, 1500 ms of CPU over 1000 ms shows "150 % of one
        // core".
        var parts = "";
        try
        {
            using var ff = System.Diagnostics.Process.GetProcessById(pid);
            var now = DateTime.UtcNow; var cpu = ff.TotalProcessorTime;
            if (_lastPid == pid && (now - _lastCpuAt).TotalSeconds > 0.2)
                parts = $"FFmpeg CPU {(cpu - _lastCpu).TotalMilliseconds / (now - _lastCpuAt).TotalMilliseconds * 100:F0} % of one core";
            _lastPid = pid; _lastCpu = cpu; _lastCpuAt = now;
        }
        catch { /* the process may have exited */ }
        var (enc, sessions) = _s.Gpu.ReadEncoder();
        // Empty parts are dropped. If neither the NVENC nor the CPU figure is known, a dash is
        // shown.
        string text = string.Join(" · ", new[]
        {
            enc is { } e ? $"NVENC {e} %" + (sessions is { } n ? $" · {n} session{(n == 1 ? "" : "s")}" : "") : "",
            parts,
        }.Where(x => x.Length > 0));
        return text.Length > 0 ? text : "–";
    }

    public void Dispose()
    {
        // Unhooks everything the constructor subscribed to, so the service no longer keeps this
        // view model alive.
        _timer.Stop();
        _svc.Changed -= OnServiceChanged;
        _svc.Twitch.Changed -= OnServiceChanged;
        _svc.SettingsChanged -= OnSettingsChanged;
        _svc.Engine.Stats -= OnStats;
    }

    // ---- Live status and stream health ----

    // ---- ffmpeg availability and download ----


    partial void OnFollowGameChanged(bool value)
    {
        // Runs Tick at once when following is turned on, so the game name fills in without waiting
        // for the timer.
        if (value) Tick();
    }

    partial void OnTitleChanged(string value) => SaveProfile();

    partial void OnSelectedDestinationChanged(DestinationChoice? value)
    {
        // Entry 0 has no channel, so selecting it ends co-stream mode.
        IsCoStream = value?.Channel is not null;
        IsPrivateCoStream = value?.Channel?.IsPrivate ?? false;
    }

    partial void OnSelectedScreenChanged(CaptureChoice? value)
    {
        // Saves the choice; SaveProfile returns early while loading.
        IsGameCapture = value?.IsGame ?? false;
        OnPropertyChanged(nameof(ShowGameCaptureNote));
        SaveProfile();
    }

    partial void OnEditForChanged(Destination value)
    {
        // Loads the output of the newly edited destination and relocks or unlocks the controls for
        // Twitch Enhanced.
        LoadOutput();
        OnPropertyChanged(nameof(OutputEditable));
        OnPropertyChanged(nameof(EnhancedDecides));
    }

    partial void OnSelectedSizeChanged(SizeChoice? value)
    {
        // A preset copies its size into the custom fields, so switching to the custom entry starts
        // from the last preset.
        if (_loading || value is null) return;
        if (value.Size is { } size)
        {
            CustomWidth = size.Width.ToString();
            CustomHeight = size.Height.ToString();
        }
        SaveOutput();
    }

    partial void OnCustomWidthChanged(string value)
    {
        // Typed values save only while the custom entry is selected; while a preset is selected
        // they only mirror it.
        if (!_loading && IsCustomSize) SaveOutput();
    }

    partial void OnCustomHeightChanged(string value)
    {
        if (!_loading && IsCustomSize) SaveOutput();
    }

    /// <summary>
    /// SaveOutput returns early by itself while loading.
    /// </summary>
    partial void OnSelectedFpsChanged(int value) => SaveOutput();

    partial void OnSelectedBitrateChanged(BitrateChoice? value)
    {
        if (_loading || value is null) return;
        // The custom entry keeps the typed kb/s, while a preset overwrites them with its own
        // value.
        if (!value.IsCustom) CustomKbps = value.Kbps.ToString();
        SaveOutput();
    }

    partial void OnCustomKbpsChanged(string value)
    {
        if (!_loading && IsCustomBitrate) SaveOutput();
    }

    partial void OnIsVbrChanged(bool value)
    {
        // IsCbr is computed, so it is raised here, then the rate control is saved.
        OnPropertyChanged(nameof(IsCbr));
        SaveOutput();
    }

    partial void OnSelectedCanvasChanged(SizeChoice? value)
    {
        // Only presets fill the fields. Choosing the custom entry keeps what is typed, and nothing
        // is applied until ApplyCanvas.
        if (_loading || value?.Size is not { } size) return;
        CanvasWidth = size.Width.ToString();
        CanvasHeight = size.Height.ToString();
    }

    partial void OnSelectedEncoderChanged(EncoderOption? value)
    {
        // EncoderChosen is set only on a user pick, never during loads, so the automatic best
        // choice is not stored as the user's preference.
        IsCpuMode = value is not null && value.Value == StreamEncoder.X264;
        if (!_loading && value is not null)
        {
            _svc.Profile.EncoderChosen = true;
            SaveProfile();
            UpdateAdvice();
        }
    }

    partial void OnSelectedPresetChanged(string value) => SaveProfile();

    partial void OnAudioChanged(bool value) => SaveProfile();

    partial void OnCursorChanged(bool value) => SaveProfile();

    partial void OnKeepVoiceOutChanged(bool value) => SaveProfile();

    // Talkie mode and the Talkie destination are one choice seen from two controls.
    partial void OnTalkieModeChanged(bool value)
    {
        // The two hooks call each other, but each assigns only on a mismatch, so one round trip
        // ends the loop. Turning Talkie mode off moves the destination to Site.
        if (value && GoLiveTo != Destination.Talkie)
        {
            GoLiveTo = Destination.Talkie;
            return;
        }
        if (!value && GoLiveTo == Destination.Talkie)
            GoLiveTo = Destination.Site;
    }

    partial void OnGoLiveToChanged(Destination value)
    {
        // Synced even while loading, so the Talkie control always matches.
        if (TalkieMode != (value == Destination.Talkie))
            TalkieMode = value == Destination.Talkie;
        if (_loading) return;
        // In the panel, the destination being edited follows the go-live choice. On the settings
        // page EditFor is chosen separately.
        if (IsGoLivePanel) EditFor = value;
        _svc.Profile.Destination = value;
        _svc.SettingsSaved(this);
    }

    partial void OnAudienceIndexChanged(int value) => SaveProfile();

    void OnTimerTick(object? sender, EventArgs e) => Tick();

    /// <summary>A labelled wire value offered in a selector.</summary>
    public sealed record Choice(string Label, int Value);

    /// <summary>A labelled quality preset: size and frame rate.</summary>
    public sealed record TopQuality(string Label, int Width, int Height, int Fps);
}

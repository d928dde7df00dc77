using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly StreamService _svc;
    private readonly DispatcherTimer _timer;
    private bool _loading;
    private TimeSpan _lastCpu;
    private int _lastPid;
    private DateTime _lastCpuAt;
    /// <summary><c>True</c> on the Stream settings page, <c>false</c> in the Go Live panel: the panel hides the settings
    /// parts that belong to the page.</summary>
    public bool IsSettingsPage { get; init; }
    public bool IsGoLivePanel => !IsSettingsPage;
    public bool ShowPublicIntro => IsGoLivePanel && IsSiteMode;
    public bool ShowGameCaptureNote => IsGameCapture && !UsesStudio;
    public bool ShowTalkieDestination => !_s.Settings.HideTalkie;

    public ObservableCollection<DestinationChoice> Destinations { get; }
    public ObservableCollection<CaptureChoice> Screens { get; }

    /// <summary>
    /// Called when the apps setting changes, so the visibility of the Talkie destination is raised
    /// again and both the live and edited destinations stop pointing at a hidden choice.
    /// </summary>
    public void AppsSwitched()
    {
        OnPropertyChanged(nameof(ShowTalkieDestination));
        // A destination that is now hidden is moved to the site only while not live, so a running
        // stream is never retargeted.
        if (!ShowTalkieDestination && !IsLive)
        {
            if (GoLiveTo == Destination.Talkie) GoLiveTo = Destination.Site;
            if (EditFor == Destination.Talkie) EditFor = Destination.Site;
        }
    }

    // ---------------------------------------------------------------- account

    [ObservableProperty]
    private string username;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool isSignedIn;

    [ObservableProperty]
    private string signedInText;

    [ObservableProperty]
    private string channelText;

    [ObservableProperty]
    private string signInError;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string game;

    [ObservableProperty]
    private bool followGame;

    [ObservableProperty]
    private string title;

    // ---------------------------------------------------------------- destination and what to capture

    [ObservableProperty]
    private DestinationChoice? selectedDestination;

    [ObservableProperty]
    private bool isCoStream;

    [ObservableProperty]
    private string linkHint;
    private DateTime _liveListAt;

    [ObservableProperty]
    private CaptureChoice selectedScreen;

    [ObservableProperty]
    private bool isGameCapture;

    private readonly CaptureChoice _gameChoice;

    private bool _bypassStudio;

    public CaptureSource? DirectSource { get; set; }

    /// <summary>Which destination's output the Stream page is showing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditingName), nameof(IsEditingTwitch), nameof(IsEditingYouTube), nameof(IsEditingCustom), nameof(IsEditingSiteOrTalkie))]
    private Destination editFor;
    /// <summary>
    /// The studio is used only when a studio source exists and the user has not chosen to bypass
    /// it.
    /// </summary>
    public bool UsesStudio => !BypassStudio && _svc.StudioSource is not null;

    // ---------------------------------------------------------------- per-destination output

    public bool BypassStudio
    {
        get => _bypassStudio;
        // This is a plain property, so the UI is told about the dependent flags by hand.
        set
        {
            _bypassStudio = value;
            OnPropertyChanged(nameof(UsesStudio));
            OnPropertyChanged(nameof(ShowGameCaptureNote));
        }
    }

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
    /// <summary>
    /// Destination.Local is the custom server.
    /// </summary>
    public bool IsEditingCustom => EditFor == Destination.Local;
    public bool IsEditingSiteOrTalkie => EditFor is Destination.Site or Destination.Talkie;

    /// <summary>
    /// With Twitch Enhanced Broadcasting, Twitch sets the output, so the output fields become
    /// read-only.
    /// </summary>
    public bool EnhancedDecides => EditFor == Destination.Twitch && _svc.Profile.TwitchEnhanced;

    public bool OutputEditable => !EnhancedDecides;

    public System.Collections.Generic.IReadOnlyList<SizeChoice> Sizes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSize))]
    private SizeChoice selectedSize;

    [ObservableProperty]
    private string customWidth;

    [ObservableProperty]
    private string customHeight;

    public bool IsCustomSize => SelectedSize?.IsCustom ?? false;

    [ObservableProperty]
    private int selectedFps;

    public System.Collections.Generic.IReadOnlyList<int> FrameRates => StreamRates.FrameRates;

    public System.Collections.Generic.IReadOnlyList<BitrateChoice> BitrateChoices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomBitrate))]
    private BitrateChoice selectedBitrate;

    public bool IsCustomBitrate => SelectedBitrate?.IsCustom ?? false;

    [ObservableProperty]
    private string customKbps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCbr))]
    private bool isVbr;

    public bool IsCbr
    {
        get => !IsVbr;
        // Setting false is ignored; only choosing CBR changes the mode, which suits two radio
        // buttons bound to IsVbr and IsCbr.
        set { if (value) IsVbr = false; }
    }

    [ObservableProperty]
    private string outputAdvice;

    [ObservableProperty]
    private string codecText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCanvas), nameof(CanvasChanged))]
    private SizeChoice selectedCanvas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasWidth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasHeight;

    [ObservableProperty]
    private string canvasText;
    public System.Collections.Generic.IReadOnlyList<SizeChoice> CanvasSizes => Sizes;

    public bool ShowCanvasCard => UsesStudio && IsSettingsPage;

    public bool IsCustomCanvas => SelectedCanvas?.IsCustom ?? false;

    /// <summary>
    /// True only when the studio is in use and the wanted size differs from the collection's
    /// current canvas; an unparsable typed size never counts as a change.
    /// </summary>
    public bool CanvasChanged => WantedCanvas() is { } wanted && UsesStudio
        && (wanted.Width != _s.Studio.Collection.Canvas.Width || wanted.Height != _s.Studio.Collection.Canvas.Height);

    private (int Width, int Height)? WantedCanvas()
    {
        if (SelectedCanvas?.Size is { } size) return (size.Width, size.Height);
        // Typed sizes are clamped to 640–5120 by 360–2160 and then rounded down to an even number,
        // for example 1921 × 1081 becomes 1920 × 1080; zero, negative or non-numeric input gives
        // null, so CanvasChanged stays false.
        if (int.TryParse(CanvasWidth, out var w) && int.TryParse(CanvasHeight, out var h) && w > 0 && h > 0)
            return (Math.Clamp(w, 640, 5120) & ~1, Math.Clamp(h, 360, 2160) & ~1);
        return null;
    }

    private void LoadCanvas()
    {
        // The canvas belongs to the studio, so nothing is loaded when the studio is not used.
        if (!UsesStudio) return;
        var c = _s.Studio.Collection.Canvas;
        // The previous _loading value is restored rather than cleared, so a call made during
        // another load does not end that load's guard early.
        var was = _loading;
        _loading = true;
        // A canvas size that matches no preset falls back to the last entry of Sizes, which
        // LoadOutput treats as the custom choice too, so Sizes must keep that entry last.
        SelectedCanvas = Sizes.FirstOrDefault(x => x.Size?.Is(c.Width, c.Height) ?? false) ?? Sizes[Sizes.Count - 1];
        CanvasWidth = c.Width.ToString();
        CanvasHeight = c.Height.ToString();
        _loading = was;
        CanvasText = $"Now {c.Width} × {c.Height} · {StreamSizes.AspectOf(c.Width, c.Height)} · {c.Fps} fps";
        OnPropertyChanged(nameof(CanvasChanged));
    }

    /// <summary>
    /// Game capture has the fixed id "game", and screens use their device name; a choice with
    /// neither gets an empty id, which SelectCapture ignores.
    /// </summary>
    public static string CaptureId(CaptureChoice c) => c.IsGame ? "game" : c.Screen?.DeviceName ?? "";

    [ObservableProperty]
    private EncoderOption selectedEncoder;

    [ObservableProperty]
    private bool isCpuMode;

    [ObservableProperty]
    private string selectedPreset;

    public void SelectCapture(string id)
    {
        // An empty id or one that matches no choice leaves the current selection as it is.
        if (id.Length == 0) return;
        var match = Screens.FirstOrDefault(c => CaptureId(c) == id);
        if (match is not null) SelectedScreen = match;
    }

    [ObservableProperty]
    private string coreSummary;

    [ObservableProperty]
    private bool audio;

    [ObservableProperty]
    private bool cursor;

    [ObservableProperty]
    private bool keepVoiceOut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode))]
    private bool talkieMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode), nameof(ShowPublicIntro), nameof(IsTwitch), nameof(IsTwitchTest), nameof(IsYouTube), nameof(IsCustomTarget), nameof(IsTalkieTarget), nameof(PresetText), nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(SetUpText))]
    private Destination goLiveTo;

    // ----- platform accounts -------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool twitchConnected;

    [ObservableProperty]
    private string twitchName;

    [ObservableProperty]
    private string twitchCode;

    [ObservableProperty]
    private bool isConnectingTwitch;

    [ObservableProperty]
    private string platformError;

    private CancellationTokenSource _twitchConnect;

    [ObservableProperty]
    private string twitchEnhancedCheck;

    [ObservableProperty]
    private bool isCheckingEnhanced;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool hasYouTubeKey;

    [ObservableProperty]
    private string youTubeKeyInput;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool hasCustomServer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool customFormOpen;

    [ObservableProperty]
    private string customServerName;

    [ObservableProperty]
    private string customUrlInput;

    [ObservableProperty]
    private string customNameInput;

    [ObservableProperty]
    private string customKeyInput;

    [ObservableProperty]
    private string talkieTarget;

    [ObservableProperty]
    private int audienceIndex;

    [ObservableProperty]
    private bool isLive;

    [ObservableProperty]
    private bool canEdit;

    [ObservableProperty]
    private string goLiveLabel;

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private string errorText;

    // ----- live numbers -------------------------------------------------------------------

    [ObservableProperty]
    private string bitrateText;

    [ObservableProperty]
    private string fpsText;

    [ObservableProperty]
    private string dropText;

    [ObservableProperty]
    private string uptimeText;

    [ObservableProperty]
    private string encoderLoadText;

    [ObservableProperty]
    private string liveSummary;

    private StreamSettings _liveSettings;

    private string _liveSize;

    [ObservableProperty]
    private bool showTwitchPlayer;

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
        var o = _svc.Profile.OutputFor(EditFor);
        var was = _loading;
        _loading = true;
        // A saved size with no matching preset selects the last entry of Sizes, and the typed
        // fields are filled with the saved numbers so the custom form shows them.
        SelectedSize = Sizes.FirstOrDefault(x => x.Size?.Is(o.Width, o.Height) ?? false) ?? Sizes[Sizes.Count - 1];
        CustomWidth = o.Width.ToString();
        CustomHeight = o.Height.ToString();
        SelectedFps = o.Fps;
        // A saved bitrate with no matching choice selects the last entry of BitrateChoices, so
        // that list must also keep its custom entry last.
        SelectedBitrate = BitrateChoices.FirstOrDefault(b => b.Kbps == o.VideoKbps) ?? BitrateChoices[BitrateChoices.Count - 1];
        CustomKbps = o.VideoKbps.ToString();
        IsVbr = o.RateControl == RateControl.Vbr;
        // The guard is restored before UpdateAdvice, because the advice is read from the profile
        // and does not save anything.
        _loading = was;
        UpdateAdvice();
    }

    private void SaveOutput()
    {
        // Setting properties while loading must not write back to the profile, or each field set
        // during a load would save a half-updated output.
        if (_loading) return;
        var o = _svc.Profile.OutputFor(EditFor);
        // A preset size is used as is, and only a typed size goes through StreamSizes.Clean; typed
        // values that are not positive numbers leave the saved size unchanged.
        if (SelectedSize?.Size is { } size)
            (o.Width, o.Height) = (size.Width, size.Height);
        else if (int.TryParse(CustomWidth, out var w) && int.TryParse(CustomHeight, out var h) && w > 0 && h > 0)
            (o.Width, o.Height) = StreamSizes.Clean(w, h);
        o.Fps = StreamRates.CleanFps(SelectedFps);
        // A custom bitrate that is zero, negative or unparsable keeps the previous VideoKbps
        // rather than saving a bad value.
        if (SelectedBitrate is { IsCustom: false } bitrate)
            o.VideoKbps = bitrate.Kbps;
        else if (int.TryParse(CustomKbps, out var kbps) && kbps > 0)
            o.VideoKbps = StreamRates.Clean(kbps);
        o.RateControl = IsVbr ? RateControl.Vbr : RateControl.Cbr;
        // Saving comes before UpdateAdvice, so the advice reflects the values that were just
        // stored.
        _svc.SettingsSaved(this);
        UpdateAdvice();
    }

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

    private void UpdateAdvice()
    {
        var o = _svc.Profile.OutputFor(EditFor);
        var enc = EncoderFor(EditFor);
        var codec = PlatformRules.Codec(EditFor, enc, _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
        var c = UsesStudio ? _s.Studio.Collection.Canvas : null;
        // When Twitch Enhanced Broadcasting decides the output, no advice is shown. Without the
        // studio, 0 × 0 is passed as the canvas size.
        OutputAdvice = EnhancedDecides ? "" : PlatformRules.Advice(EditFor, o, codec == StreamCodec.H264, c?.Width ?? 0, c?.Height ?? 0);
        // Three codec texts cover YouTube with an encoder other than NvEnc, Twitch with Enhanced
        // Broadcasting, and H.264 for everything else.
        CodecText = EditFor is Destination.YouTube && enc != StreamEncoder.NvEnc
            ? "Codec: " + PlatformRules.CodecName(codec) + " (YouTube takes AV1 and HEVC; the best one your graphics card makes is used)"
            : EditFor is Destination.Twitch && _svc.Profile.TwitchEnhanced
                ? "Codec: Enhanced Broadcasting: Twitch picks them (HEVC for 1440p, H.264 for the other qualities)"
                : "Codec: H.264" + (EditFor is Destination.Twitch ? " (the only one Twitch takes without Enhanced Broadcasting)" : "");
        // The note about the graphics card is added only for platform destinations whose encoder
        // here is not NvEnc.
        CodecText += " · encoder: " + EncoderName(enc) + (IsPlatform(EditFor) && enc != StreamEncoder.NvEnc
            ? " (Twitch, YouTube and your own server always use the graphics card when it has an encoder)" : "");
        // PresetText depends on the encoder and the destination, so it is raised here as well as
        // on GoLiveTo changes.
        OnPropertyChanged(nameof(PresetText));
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// ViewModel for the Stream tab.
/// Encapsulates every knob on the Stream page: destination, screen target,
/// size, frame rate, encoder, bitrate, codec, output advice, performance
/// mode, presets. Uses [ObservableProperty] source generators.
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    // ---------- destination ----------
    [ObservableProperty] private bool followGame = false;
    [ObservableProperty] private string title = "";
    /// <summary>
    /// The null! initializer only silences the nullable warning; the field stays null until a
    /// choice is assigned, so it must be set before it is read.
    /// </summary>
    [ObservableProperty] private DestinationChoice selectedDestination = null!;
    [ObservableProperty] private bool isCoStream = false;
    [ObservableProperty] private string linkHint = "";

    // ---------- screen ----------
    [ObservableProperty] private CaptureChoice selectedScreen = null!;
    [ObservableProperty] private bool isGameCapture = false;

    // ---------- size ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSize))]
    private SizeChoice selectedSize = null!;

    /// <summary>
    /// Custom sizes are kept as text, as typed, and start at 1920 by 1080.
    /// </summary>
    [ObservableProperty] private string customWidth = "1920";
    [ObservableProperty] private string customHeight = "1080";

    // ---------- aspect (edit-for) ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditingName))]
    [NotifyPropertyChangedFor(nameof(IsEditingTwitch))]
    [NotifyPropertyChangedFor(nameof(IsEditingYouTube))]
    [NotifyPropertyChangedFor(nameof(IsEditingCustom))]
    [NotifyPropertyChangedFor(nameof(IsEditingSiteOrTalkie))]
    private Destination editFor = Destination.YouTube;

    // ---------- frame rate ----------
    [ObservableProperty] private int selectedFps = 60;

    // ---------- bitrate ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomBitrate))]
    private BitrateChoice selectedBitrate = null!;

    /// <summary>
    /// The custom bitrate is held as text in kbps, starting at 5000.
    /// </summary>
    [ObservableProperty] private string customKbps = "5000";

    /// <summary>
    /// Only IsVbr is stored; IsCbr is notified alongside it, so the two are refreshed together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCbr))]
    private bool isVbr = false;

    // ---------- advice ----------
    [ObservableProperty] private string outputAdvice = "";

    // ---------- codec ----------
    [ObservableProperty] private string codecText = "";

    // ---------- canvas ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCanvas))]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private SizeChoice selectedCanvas = null!;

    /// <summary>
    /// Changing the canvas width raises a change notice for CanvasChanged as well, so anything
    /// bound to it re-reads the value on every edit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasWidth = "1920";

    /// <summary>
    /// Height notifies CanvasChanged for the same reason as width; both fields, and the selected
    /// canvas, feed it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasHeight = "1080";

    [ObservableProperty] private string canvasText = "";

    // ---------- encoder ----------
    [ObservableProperty] private EncoderOption selectedEncoder = null!;

    [ObservableProperty] private bool isCpuMode = false;

    // ---------- performance presets ----------
    [ObservableProperty] private string selectedPreset = "Custom";

    [ObservableProperty] private string coreSummary = "";

    // ---------- capture flags ----------
    [ObservableProperty] private bool audio = true;
    [ObservableProperty] private bool cursor = true;
    [ObservableProperty] private bool keepVoiceOut = false;

    /// <summary>
    /// Toggling this also raises a change notice for IsSiteMode, which is read from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode))]
    private bool talkieMode = false;
}

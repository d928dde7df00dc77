using System;
using System.Media;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Appearance;
using SynoNia.Audio;
using SynoNia.Core.Streaming;
using SynoNia.Streaming.Twitch;
using VELLETOR.Services;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKeyboardKey = System.Windows.Input.Key;
using WpfKeyStates = System.Windows.Input.KeyStates;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each property computed from the destination is listed here. One left out will not refresh
    /// when the destination changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode), nameof(ShowPublicIntro))]
    [NotifyPropertyChangedFor(nameof(IsTwitch), nameof(IsTwitchTest), nameof(IsYouTube), nameof(IsCustomTarget), nameof(IsTalkieTarget))]
    [NotifyPropertyChangedFor(nameof(PresetText))]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(SetUpText))]
    private Destination goLiveTo = Destination.Twitch;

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
    [ObservableProperty] private string twitchName = "";
    [ObservableProperty] private string twitchCode = "";
    [ObservableProperty] private bool isConnectingTwitch;

    /// <summary>Transient device-auth state for the active platform (Twitch or
    /// Custom) — drives the wizard's code panel + Try again.</summary>
    [ObservableProperty] private string platformError = "";

    /// <summary>
    /// SEPARATE element for the Custom form's Enhanced stream key — it's its
    /// own field in the form, nothing to do with the Twitch screens.
    /// </summary>
    [ObservableProperty] private string twitchEnhancedCheck = "";
    [ObservableProperty] private bool isCheckingEnhanced;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool hasYouTubeKey;

    /// <summary>
    /// Typing here does not change readiness. Only HasYouTubeKey feeds ReadyToGoLive and
    /// NeedsSetUp.
    /// </summary>
    [ObservableProperty] private string youTubeKeyInput = "";

    /// <summary>
    /// This flag changes both readiness and which custom panel shows, so it notifies both groups.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool hasCustomServer;

    /// <summary>
    /// Opening or closing the form only swaps the form and saved panels and leaves readiness as it
    /// is.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool customFormOpen;

    [ObservableProperty] private string customServerName = "";
    [ObservableProperty] private string customUrlInput = "";
    [ObservableProperty] private string customNameInput = "";
    [ObservableProperty] private string customKeyInput = "";

    [ObservableProperty] private string talkieTarget = "";

    [ObservableProperty]
    private int audienceIndex;

    [ObservableProperty] private bool isLive;
    [ObservableProperty] private bool canEdit;
    [ObservableProperty] private string goLiveLabel = "GO LIVE";
    [ObservableProperty] private string statusText = "Ready";
    [ObservableProperty] private string errorText = "";
    /// <summary>
    /// A dash means no reading has come in yet. Uptime and encoder load start empty instead.
    /// </summary>
    [ObservableProperty] private string bitrateText = "—";
    [ObservableProperty] private string fpsText = "—";
    [ObservableProperty] private string dropText = "—";
    [ObservableProperty] private string uptimeText = "";
    [ObservableProperty] private string encoderLoadText = "";
}

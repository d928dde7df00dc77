using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Services;
using SynoNia.Streaming;
using SynoNia.Streaming.Twitch;
using SynoNia.Storage;
using FfmpegFound = SynoNia.Streaming.FfmpegInfo;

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
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly StreamService _svc;
    private readonly DispatcherTimer _timer;
    private bool _loading = true;

    public StreamViewModel(AppServices s)
    {
        _s = s;
        _svc = s.Stream;

        var p = _svc.Profile;
        Username = p.Username;
        Title = p.Title;
        Audio = p.Audio;
        Cursor = p.Cursor;
        KeepVoiceOut = p.KeepVoiceOut;
        // The audience list has public at index 0 and private at index 1.
        AudienceIndex = p.Private ? 1 : 0;
        SelectedPreset = p.X264Preset;

        Screens.Add(_gameChoice);
        foreach (var d in _svc.Screens())
            Screens.Add(new CaptureChoice(d) { Label = d.Label });
        // Falls back step by step: the saved monitor, then the primary one, then any monitor, and
        // the game choice only when no monitor is listed at all.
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
        // A saved mask that shares no CPU with this machine clips to zero, so the encoding default
        // takes over then, and also when nothing was saved.
        if (cpus == 0) cpus = CoreMask.DefaultForEncoding(s.Topology);
        // The mask is a 64-bit ulong, so only the first 64 logical CPUs get a toggle. Bit i of the
        // mask is CPU i.
        for (int i = 0; i < Math.Min(s.Topology.LogicalCpuCount, 64); i++)
            Cores.Add(new CoreToggle(i, s.Topology.VCacheCcd?.Contains(i) == true, OnCoresChanged)
            {
                IsOn = (cpus & (1UL << i)) != 0,
            });

        SelectedDestination = Destinations[0];
        BuildEncoders(null);
        // A saved voice-room destination is not reused while that destination is hidden. It falls
        // back to the site, so the page never opens on a target it does not show.
        GoLiveTo = p.Destination == Destination.TalkieOnly && !ShowTalkieDestination
            ? Destination.VelleTor
            : p.Destination;
        editFor = GoLiveTo;
        LoadOutput();
        LoadCanvas();
        RefreshPlatforms();
        // Up to here the property setters run with _loading set. The calls below run with it
        // cleared.
        _loading = false;

        OnCoresChanged();
        Refresh();

        _svc.Changed += OnServiceChanged;
        _svc.Twitch.Changed += OnServiceChanged;
        _svc.SettingsChanged += OnSettingsChanged;
        _svc.Engine.Stats += OnStats;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // Not awaited: the constructor returns at once. The encoder list is rebuilt when FFmpeg
        // has been found.
        FindFfmpegAsync();
    }

    /// <summary>Find FFmpeg, or say how to install it. Runs once, on the UI thread's behalf.</summary>
    private async System.Threading.Tasks.Task FindFfmpegAsync()
    {
        // A copy found earlier is reused. Only a missing one triggers the search.
        var ffmpeg = _svc.Ffmpeg ?? await _svc.FindFfmpegAsync();
        BuildEncoders(ffmpeg);
        UpdateAdvice();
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
    private void BuildEncoders(FfmpegFound? info)
    {
        // Rebuilding keeps the encoder picked on the page. A saved encoder counts only if the user
        // once chose it explicitly; otherwise the best listed one wins.
        var keep = SelectedEncoder?.Value ?? (_svc.Profile.EncoderChosen ? _svc.Profile.Encoder : null);
        bool nvidia = _s.Gpu.Read() is not null;
        Encoders.Clear();
        // Before FFmpeg is known (info null), NVENC is offered on the strength of the GPU alone.
        // AMF is offered only once FFmpeg confirms it.
        if (nvidia && (info?.Nvenc ?? true))
            Encoders.Add(new(StreamEncoder.Nvenc, "NVIDIA NVENC · on the GPU, next to no CPU"));
        if (!nvidia && info?.Amf == true)
            Encoders.Add(new(StreamEncoder.Amf, "AMD AMF · on the GPU"));
        Encoders.Add(new(StreamEncoder.X264, "CPU · x264, only on the cores you tick"));

        // _loading is forced on while the selection is reassigned, then restored to its earlier
        // value, because the constructor calls this with _loading already true.
        bool was = _loading;
        _loading = true;
        // X264 is always added, so Encoders[0] exists here.
        SelectedEncoder = Encoders.FirstOrDefault(e => e.Value == keep) ?? Encoders[0];
        _loading = was;
        IsCpuMode = SelectedEncoder.Value == StreamEncoder.X264;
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

    public bool IsSiteMode => GoLiveTo == Destination.VelleTor;
    public bool IsTwitch => GoLiveTo == Destination.Twitch;
    public bool IsYouTube => GoLiveTo == Destination.YouTube;
    public bool IsCustomTarget => GoLiveTo == Destination.Custom;
    public bool IsTalkieTarget => GoLiveTo == Destination.TalkieOnly;

    /// <summary>The preset, in plain words of what will be sent.</summary>
    public string PresetText
    {
        get
        {
            if (GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced)
            {
                string enh = $"{EnhancedTop.Height}p{EnhancedTop.Fps}";
                // Kilobits to whole megabits by integer division, e.g. 12000 → "12 Mb/s". A cap of
                // 0 means no cap and reads "auto".
                string cap = _svc.Profile.TwitchEnhancedMaxKbps > 0
                    ? $"{_svc.Profile.TwitchEnhancedMaxKbps / 1000} Mb/s" : "auto";
                int t = _svc.Profile.TwitchEnhancedMaxTracks;
                // A track limit of 0 means as many as Twitch offers, which these choices put at 5.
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
                // The studio canvas can change the sent frame size. The text shows the adjusted
                // size only when it differs from the output setting.
                var (cw, ch) = StreamSizes.Frame(c.Width, c.Height, s.Width, s.Height, codec == StreamCodec.H264);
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
        StreamEncoder keep = SelectedEncoder?.Value ?? StreamEncoder.X264;
        // The site and the voice room keep the encoder picked on the page. Only the platforms
        // switch to a GPU encoder.
        if (!IsPlatform(d)) return keep;
        var f = _svc.Ffmpeg;
        // What FFmpeg reports counts first. The encoder list is the fallback while FFmpeg has not
        // been found yet, and x264 is used only when neither has a GPU encoder.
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

    public string SetUpText => GoLiveTo switch
    {
        Destination.Twitch => "Connect Twitch first: stream settings.",
        Destination.YouTube => "Paste your YouTube stream key first: stream settings.",
        Destination.Custom => "Fill in your server and stream key first: stream settings.",
        _ => "Sign in to your MELVITRA HQ account first: stream settings.",
    };

    [RelayCommand]
    private void SetUp() =>
        (System.Windows.Application.Current?.MainWindow as Views.MainWindow)?.ViewModel.ShowStreamSettings(GoLiveTo);

    [RelayCommand]
    private void GoToStreamTab() => (System.Windows.Application.Current?.MainWindow as Views.MainWindow)?.ViewModel.GoToStreamTab();

    private System.Threading.CancellationTokenSource? _twitchConnect;

    [RelayCommand]
    private async System.Threading.Tasks.Task ConnectTwitch()
    {
        PlatformError = "";
        TwitchCode = "";
        IsConnectingTwitch = true;
        // Each attempt gets a new token source. CancelTwitch cancels the latest one.
        _twitchConnect = new System.Threading.CancellationTokenSource();
        try
        {
            // The code callback is marshalled with BeginInvoke so TwitchCode is set on the UI
            // thread. With no Application it is dropped.
            await _svc.Twitch.ConnectAsync(code =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => TwitchCode = code.UserCode), _twitchConnect.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PlatformError = ex.Message; }
        finally
        {
            // Runs on success, failure and cancel, so the one-time code never stays on screen.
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
    /// The value is a cap in kb/s, and 0 means no cap. A saved value missing from this list reads
    /// as the first entry.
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
        // Any saved size and rate not in the list reads as the first choice.
        get => EnhancedTopChoices.FirstOrDefault(c =>
                   c.Width == _svc.Profile.TwitchEnhancedWidth
                   && c.Height == _svc.Profile.TwitchEnhancedHeight
                   && c.Fps == _svc.Profile.TwitchEnhancedFps)
               ?? EnhancedTopChoices[0];
        set
        {
            // A null from the list control during rebinding is ignored instead of being saved.
            if (value is null) return;
            (_svc.Profile.TwitchEnhancedWidth, _svc.Profile.TwitchEnhancedHeight, _svc.Profile.TwitchEnhancedFps)
                = (value.Width, value.Height, value.Fps);
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTop));
            OnPropertyChanged(nameof(PresetText));
            // The last Twitch answer was for the old settings, so it is cleared.
            TwitchEnhancedCheck = "";
        }
    }

    public IReadOnlyList<Choice> EnhancedTrackChoices { get; } =
    [
        new("At most 3 (Recommended: Top + 720p + 360p)", 3),
        new("At most 4", 4),
        new("As many as Twitch offers (up to 5)", 0),
        new("At most 2", 2),
    ];

    /// <summary>Live check against Twitch: the qualities it would add for this stream.</summary>
    [ObservableProperty] private string twitchEnhancedCheck = "";

    public bool TwitchTest
    {
        get => _svc.Profile.TwitchTestStream;
        set
        {
            // Unchanged values return early, so a rebinding does not save again or refresh.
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
        IsCheckingEnhanced = true;
        TwitchEnhancedCheck = "Asking Twitch…";
        try
        {
            var wish = _svc.EnhancedWish();
            var cfg = await _svc.Twitch.EnhancedConfigAsync(wish);
            // Twitch's own note is added only when it answered Unsupported and the note is not
            // empty.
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
        // A cleaned key shorter than 8 characters is rejected before saving.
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
    /// Saving an empty key removes the stored one, so the input form shows again.
    /// </summary>
    [RelayCommand] private void ChangeYouTubeKey() { _svc.SaveYouTubeKey(""); RefreshPlatforms(); }

    // The server you run yourself, for anything the built-in destinations do not cover.

    [RelayCommand]
    private void SaveCustomServer()
    {
        PlatformError = "";
        if (CustomServer.CleanUrl(CustomUrlInput) is null)
        {
            PlatformError = "The server address starts with rtmp:// or rtmps:// (your platform shows it next to the stream key).";
            return;
        }
        // A blank key is accepted when a key is already stored. Changing only the address keeps
        // the old key.
        if (CustomServer.CleanKey(CustomKeyInput).Length == 0 && _svc.Profile.CustomKeyEnc.Length == 0)
        {
            PlatformError = "Paste the stream key of that server too.";
            return;
        }
        _svc.SaveCustomServer(CustomUrlInput, CustomNameInput, CustomKeyInput);
        // The key field is emptied after saving, so the key is not left on screen.
        CustomKeyInput = "";
        CustomFormOpen = false;
        RefreshPlatforms();
    }

    [RelayCommand]
    private void ChangeCustomServer()
    {
        PlatformError = "";
        CustomUrlInput = _svc.Profile.CustomUrl;
        CustomNameInput = _svc.Profile.CustomName;
        // The stored key is never put back in the form. Leaving it blank keeps it.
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
        TalkieTarget = v is { Connected: true }
            ? $"Voice room \"{v.Room}\"{(v.Server.Length > 0 ? " · " + v.Server : "")}: only the people connected to it can watch. Nothing goes to the website."
            : "You are not in a voice room. Join one in TALKIE first: a Talkie stream goes to the people you are talking with.";
    }

    [RelayCommand]
    private void ApplyCanvas()
    {
        // The canvas is changed only while not live, and only when WantedCanvas returns a size. A
        // null result changes nothing.
        if (!IsLive && WantedCanvas() is { } wanted)
        {
            _s.Studio.ChangeCanvas(wanted.Width, wanted.Height);
            // Reloaded after the change, so the page shows the canvas the studio now holds before
            // the advice and save use it.
            LoadCanvas();
            UpdateAdvice();
            _svc.SettingsSaved(this);
        }
    }
}

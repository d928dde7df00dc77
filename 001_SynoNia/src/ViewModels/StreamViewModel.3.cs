using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string username = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive))]
    [NotifyPropertyChangedFor(nameof(NeedsSetUp))]
    private bool isSignedIn;

    [ObservableProperty] private string signedInText = "";
    [ObservableProperty] private string channelText = "";
    [ObservableProperty] private string signInError = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string game = "";

    public async Task PreselectCoStreamAsync(string slug)
    {
        // The destination list is not refreshed while live, so joining another room needs a stop
        // first.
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
        await RefreshLiveListAsync();
        var match = Destinations.FirstOrDefault(d =>
            d.Channel?.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase) == true);
        if (match is null)
        {
            ErrorText = $"\"{slug}\" is not live right now, so there is nothing to co-stream with.";
            return;
        }
        SelectedDestination = match;
        // An empty owner name falls back to the slug.
        LinkHint = $"Ready to co-stream with {(match.Channel.Owner.Length > 0 ? match.Channel.Owner : match.Channel.Slug)}: " +
                   "check the settings below and press Go live.";
    }

    /// Other people's live streams, so joining takes one click.
    private async Task RefreshLiveListAsync()
    {
        // A failed lookup must not empty the list: the site's choice stays on screen.
        if ((DateTime.UtcNow - _liveListAt).TotalSeconds < 15) return;
        // The stamp is set before the lookup, so a failed lookup also waits 15 seconds, and calls
        // that Tick makes without awaiting return early instead of overlapping.
        _liveListAt = DateTime.UtcNow;
        IReadOnlyList<LiveChannel> live;
        try { live = await _svc.LiveChannelsAsync(); } catch { return; }
        var keep = SelectedDestination?.Channel?.Slug;
        // The previous value is restored rather than cleared, so a call made during another load
        // does not end that load early.
        bool was = _loading;
        _loading = true;
        while (Destinations.Count > 1) Destinations.RemoveAt(1);
        foreach (var c in live) Destinations.Add(new DestinationChoice(c));
        SelectedDestination = Destinations.FirstOrDefault(d => d.Channel?.Slug == keep)
                              ?? Destinations[0];
        _loading = was;
    }


// ---------------------------------------------------------------------------

    private void OnCoresChanged()
    {
        if (_loading) return;
        int picked = CoreMask.Count(CoreMask.FromIndices(
            Cores.Where(c => c.IsOn).Select(c => c.Cpu)));
        int onDie = Cores.Count(c => c.IsOn && c.OnGameDie);
        // With 6 CPUs ticked, 2 on the games' die, and pinning possible, this reads "x264 may use
        // 6 logical CPUs; 2 of them on the die your games are pinned to."
        CoreSummary = picked == 0 ? "Tick at least one CPU."
            : $"x264 may use {picked} logical CPU{(picked == 1 ? "" : "s")}" +
              (!_s.Topology.CanPin
                  ? $" of {Cores.Count}; the game shares them with the encoder."
                  : onDie > 0
                      ? $"; {onDie} of them on the die your games are pinned to."
                      : "; none on the games' die, so the game keeps its cores.");
        SaveProfile();
    }

    private void SaveProfile()
    {
        if (_loading) return;
        var p = _svc.Profile;
        p.Title = Title; p.Audio = Audio; p.Cursor = Cursor;
        p.KeepVoiceOut = KeepVoiceOut;
        // Audience index 1 is the private choice.
        p.Private = AudienceIndex == 1;
        p.X264Preset = SelectedPreset;
        p.CaptureGame = SelectedScreen?.IsGame == true;
        // Overwritten only when the choice carries a screen, so the saved device survives picking
        // the game window.
        if (SelectedScreen?.Screen is { } screen) p.ScreenDevice = screen.DeviceName;
        // With nothing selected the stored encoder stays.
        p.Encoder = SelectedEncoder?.Value ?? p.Encoder;
        p.CpuMask = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
        _svc.SettingsSaved(this);
    }

    /// <summary>Picks up the stream settings, whichever window changed them.</summary>
    private void OnSettingsChanged(object from)
    {
        // SaveProfile passes this instance as the sender, so its own save comes back here and is
        // skipped instead of reloading fields mid-edit.
        if (ReferenceEquals(from, this)) return;
        // The event may arrive off the UI thread, so the bound properties are set on the
        // dispatcher; with no Application nothing is applied.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var p = _svc.Profile;
            // Set while copying the profile in, so these assignments do not call SaveProfile and
            // raise the change again.
            bool was = _loading; _loading = true;
            Title = p.Title; Audio = p.Audio; Cursor = p.Cursor; KeepVoiceOut = p.KeepVoiceOut;
            SelectedPreset = p.X264Preset;
            // Without a stored choice, or with an encoder not in the list, the current selection
            // stays.
            if (p.EncoderChosen)
            {
                var enc = Encoders.FirstOrDefault(e => e.Value == p.Encoder);
                if (enc is not null) { SelectedEncoder = enc; IsCpuMode = enc.Value == StreamEncoder.X264Cpu; }
            }
            foreach (var c in Cores)
                c.IsOn = (p.CpuMask & (1UL << c.Cpu)) != 0;
            // A stored Talkie destination becomes OwnPage when Talkie is not offered.
            GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination
                ? Destination.OwnPage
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
        var mask = CoreMask.DefaultForEncoding(_s.Topology);
        SetCores(c => (mask & (1UL << c.Cpu)) != 0);
    }

    [RelayCommand] private void CoresAll() => SetCores(_ => true);
    [RelayCommand] private void CoresNone() => SetCores(_ => false);

    private void SetCores(Func<CoreToggle, bool> pick)
    {
        // With _loading set, OnCoresChanged and SaveProfile return at once, so the summary and the
        // save happen once, after all toggles.
        bool was = _loading;
        _loading = true;
        foreach (var c in Cores) c.IsOn = pick(c);
        _loading = was;
        // If the caller was already loading, this returns without saving.
        OnCoresChanged();
    }

    // ---------------------------------------------------------------------------

    public async Task SignInAsync(string password)
    {
        SignInError = "";
        // Only the username is trimmed for this check; both values are sent as typed.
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
        // Only https addresses are opened; null or anything else opens nothing.
        if (url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyChannel()
    {
        if (_svc.ChannelUrl is not null)
            try { Clipboard.SetText(_svc.ChannelUrl); } catch { }
    }

    [RelayCommand]
    private async Task ToggleLive()
    {
        ErrorText = "";
        IsBusy = true;
        try
        {
            // The same button stops a running or retrying stream, matching the Stop label Refresh
            // shows for both.
            if (_svc.Engine.IsBusy || _svc.IsRetrying)
            {
                await _svc.StopAsync();
                return;
            }

            var source = BypassStudio ? DirectSource : _svc.StudioSource;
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

            var encoder = EncoderFor(GoLiveTo);
            var cpus = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
            if (encoder == StreamEncoder.X264Cpu && cpus == 0)
            {
                ErrorText = "Tick at least one CPU for the encoder.";
                return;
            }

            var settings = new StreamSettings
            {
                Encoder = encoder,
                OutputIndex = Math.Max(0, source.OutputIndex),
                // Only x264 is pinned, so other encoders get no mask.
                CpuMask = encoder == StreamEncoder.X264Cpu ? cpus : 0,
                X264Preset = SelectedPreset,
                CaptureCursor = Cursor,
                Audio = Audio,
                KeepAppSoundOut = KeepVoiceOut,
                AudioKbps = 160,
                Codec = SynoNia.Core.Streaming.PlatformRules.Codec(GoLiveTo, encoder,
                            _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true),
            }.With(_svc.Profile.OutputFor(GoLiveTo));
            // Kept for the live summary and ChosenKbps, which use what was sent rather than the
            // current profile.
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

            var room = SelectedDestination?.Channel;
            // The four-stream limit applies only to a room on the site; with no room chosen the
            // check is skipped.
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
            await _svc.GoLiveAsync(settings, source, Title, Game, room, false);
        }
        catch (Exception ex) { ErrorText = ex.Message; }
        finally
        {
            IsBusy = false;
            // Runs after every outcome, including early returns and failures, so the button label
            // matches the engine state.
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
            // The service reports 0 to 1; the bar shows percent. Progress captures the UI context
            // here, so the handler runs on the UI thread.
            await _svc.InstallFfmpegAsync(new Progress<double>(v => DownloadProgress = v * 100));
            await FindFfmpegAsync();
        }
        catch (Exception ex) { ErrorText = "FFmpeg download failed: " + ex.Message; }
        finally { IsDownloading = false; }
    }

    // ---------------------------------------------------------------------------

    private void OnServiceChanged()
    {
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
            BitrateText = s.BitrateKbps >= 1000 ? $"{s.BitrateKbps / 1000:F1} Mb/s"
                         : s.BitrateKbps > 0 ? $"{s.BitrateKbps:F0} kb/s"
                         // Until FFmpeg reports a bitrate, show the one asked for.
                         : $"{ChosenKbps / 1000.0:F1} Mb/s set";
            FpsText = $"{s.Fps:F0} fps";
            // Zero dropped frames reads "none".
            DropText = s.DropFrames == 0 ? "none" : s.DropFrames.ToString();
        });

    /// The frame size that goes out: the Studio's canvas when it is used, the output
    /// size otherwise.
    private string FrameText(StreamSettings s)
    {
        if (!UsesStudio) return $"{s.Width}×{s.Height}";
        var c = _s.Studio.Collection.Canvas;
        var (w, h) = SynoNia.Core.Streaming.StreamSizes.Frame(
            c.Width, c.Height, s.Width, s.Height,
            s.Codec == StreamCodec.H264 || s.Encoder == StreamEncoder.X264Cpu);
        return $"{w}×{h}";
    }

    /// <summary>
    /// While live, the rate actually sent; otherwise the profile's rate for the current
    /// destination.
    /// </summary>
    private int ChosenKbps => StreamRates.Clean(_liveSettings?.VideoKbps
        ?? _svc.Profile.OutputFor(GoLiveTo).VideoKbps);

    private void Refresh()
    {
        var p = _svc.Profile;
        IsSignedIn = p.SignedIn;
        RefreshPlatforms();
        SignedInText = p.SignedIn ? $"Signed in as {p.Username}" : "";
        // The scheme is stripped for display only.
        ChannelText = (_svc.ChannelUrl ?? "").Replace("https://", "");

        // A broken attempt counts as one that is still running, so Stop is on
        // offer for the whole wait and one press answers for all of them.
        var st = _svc.Engine.State;
        if (_svc.IsRetrying) st = StreamState.Starting;

        // Stopping counts as live, so settings stay locked until the stream has fully ended.
        IsLive = st is StreamState.Starting or StreamState.Live or StreamState.Stopping;
        CanEdit = !IsLive;
        // While live the test flag comes from what the service started; otherwise from the pending
        // Twitch test choice.
        bool test = IsLive ? _svc.IsTest && _svc.LiveOn == Destination.Twitch : IsTwitchTest;
        GoLiveLabel = st switch
        {
            StreamState.Starting => "Starting… (stop)",
            StreamState.Live => test ? "Stop test stream" : "Stop stream",
            StreamState.Stopping => "Stopping…",
            _ => test ? "Start test stream" : "Go live",
        };
        LiveIsTest = IsLive && test;
        ShowTwitchPlayer = PretendTwitchLive
            || (IsLive && _svc.LiveOn == Destination.Twitch && !test);

        // The stream's health: its level, the problems, and the numbers behind it.
        var h = _svc.HealthNow;
        HealthLevel = h.Level.ToString();
        HealthHeadline = h.Level == SynoNia.Core.Streaming.HealthLevel.Measuring
            ? "Measuring… (the first 10 seconds)" : h.Headline;
        HealthDetail = h.Problems.Count == 0
            ? (h.Level == SynoNia.Core.Streaming.HealthLevel.Good ? "Every frame made it in time." : "")
            : string.Join(Environment.NewLine,
                h.Problems.Select(x => "• " + char.ToUpper(x[0]) + x[1..]));
        HealthNumbers = h.Level == SynoNia.Core.Streaming.HealthLevel.Measuring ? "" :
            $"{(_svc.Health?.FromStudio == true ? $"Studio {h.StudioFps:F0} fps · {h.RepeatedPct:F1} % missed · draw {h.RenderMs:F1} ms · " : "")}"
            + $"Encoder {h.EncoderFps:F0} fps · speed {h.Speed:F2}x · {h.Kbps / 1000.0:F1} Mb/s";

        // The last report only shows while not live.
        LastReport = (!IsLive ? _svc.LastReport : null)?.Replace("stream report: ", "Last stream: ")
                     ?? "";

        StatusText = st switch
        {
            StreamState.Starting => _svc.Attempt > 1
                ? $"Connecting to the site… (attempt {_svc.Attempt} of 3)"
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
            // The Enhanced summary is used only when it is non-empty.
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
            // Reset so a finished stream leaves no stale figures.
            DropText = EncoderLoadText = FpsText = BitrateText = "–";
            UptimeText = "0:00";
        }
    }

    /// Names the running game in the game-window capture choice.
    private void UpdateGameChoice()
    {
        var running = _svc.RunningGameName();
        _gameChoice.Label = running is null
            ? "Game window only · no game from your list is running"
            : "Game window only · " + running;
    }

    private void Tick()
    {
        if (!IsLive) UpdateGameChoice();
        // Not awaited, so the tick is not held up; the 15-second stamp keeps lookups apart.
        if (!IsLive && IsSignedIn) RefreshLiveListAsync();
        if (!IsLive && FollowGame)
        {
            var running = _svc.RunningGameName();
            // Only assigned when it differs, so the title field is not rewritten each tick.
            if (running is not null && running != Game) Game = running;
        }
        if (_svc.Engine.LiveSince is { } since)
        {
            var up = DateTimeOffset.Now - since;
            // 1 h 5 min 3 s shows as "1:05:03"; 4 min 7 s as "4:07".
            UptimeText = up.TotalHours >= 1 ? $"{(int)up.TotalHours}:{up.Minutes:00}:{up.Seconds:00}"
                                            : $"{up.Minutes}:{up.Seconds:00}";
        }
        if (_svc.Engine.FfmpegPid is { } pid) EncoderLoadText = EncoderLoad(pid);
    }

    /// The encoder's load: the CPU share of the FFmpeg process and the GPU's NVENC
    /// use, where these are known.
    private string EncoderLoad(int pid)
    {
        var parts = "";
        try
        {
            using var ff = System.Diagnostics.Process.GetProcessById(pid);
            var now = DateTime.UtcNow; var cpu = ff.TotalProcessorTime;
            // A figure needs an earlier sample of the same process at least 0.2 s old, so the
            // first tick after FFmpeg starts shows no CPU share. 300 ms of CPU over 1000 ms gives
            // 30 %, and several busy cores give more than 100 %.
            if (_lastPid == pid && (now - _lastCpuAt).TotalSeconds > 0.2)
                parts = $"FFmpeg CPU {(cpu - _lastCpu).TotalMilliseconds / (now - _lastCpuAt).TotalMilliseconds * 100:F0} % of one core";
            // Stored even when no figure is shown, so the next tick has a baseline.
            _lastPid = pid; _lastCpu = cpu; _lastCpuAt = now;
        }
        catch { /* the process may have exited */ }
        var (enc, sessions) = _s.Gpu.ReadEncoder();
        string text = string.Join(" · ", new[]
        {
            enc is { } e ? $"NVENC {e} %" + (sessions is { } n ? $" · {n} session{(n == 1 ? "" : "s")}" : "") : "",
            parts,
        }.Where(x => x.Length > 0));
        // "–" when neither the CPU share nor NVENC use is known.
        return text.Length > 0 ? text : "–";
    }

    /// <summary>
    /// Unsubscribing stops service events from reaching a disposed view model.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _svc.Changed -= OnServiceChanged;
        _svc.Twitch.Changed -= OnServiceChanged;
        _svc.SettingsChanged -= OnSettingsChanged;
        _svc.Engine.Stats -= OnStats;
    }
}

using System.Diagnostics;
using System.Net.Http;
using SynoNia.Core.Games;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// Everything the Stream tab needs, in one place. The tab itself stays dumb: it asks this,
/// this touches the engine, FFmpeg, the network and the profile, and tells the tab.
/// </summary>
public sealed class StreamService : IDisposable
{
    private readonly AppServices _s;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _downloads = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly StreamStore _store;
    /// <summary>The ingest address <b>this</b> stream announced itself to the site with. A co-stream owns the host's
    /// address, so a stream must only ever retract its own, never anyone else's.</summary>
    private string _liveKey = "";
    /// <summary>The room <b>this</b> stream is co-streaming into, so stopping it leaves that room and only that room.</summary>
    private string? _liveRoom;
    private System.Threading.Timer? _healthTimer;
    private DateTimeOffset _healthStarted;
    private bool _studioHooked;
    private Task<FfmpegInfo?>? _ensure;
    public event Action? Changed;

    /// <summary>The engine is public and raw, same rule as everywhere in this app: the service exposes, the tab drives.</summary>
    public StreamEngine Engine { get; } = new();

    public StreamProfile Profile { get; }

    public StreamService(AppServices s)
    {
        _s = s;
        _store = new StreamStore(s.Docs, AppServices.IsSnapshot);
        Profile = _store.Load();
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoNia/" + (typeof(StreamService).Assembly.GetName().Version?.ToString(3) ?? "0"));
        Engine.Log += m => _s.Log.Log("stream: " + m);
        Engine.StateChanged += OnEngineState;
        // The encoder stats are timestamped with seconds since the Stopwatch epoch, the same clock
        // the studio stats use, so both series line up.
        Engine.Stats += st => Health?.AddEncoder(Stopwatch.GetElapsedTime(0).TotalSeconds, st);
        Twitch = new TwitchService(s, this);
    }

    public string? WatchUrl { get; private set; }
    /// <summary>The round-the-clock grade, refreshed about every ten seconds while we are live.</summary>
    public HealthReport HealthNow { get; private set; } = HealthReport.Waiting;
    /// <summary>The health report, set the moment the stream ended.</summary>
    public string? LastReport { get; private set; }
    private volatile string _lastBreakdown = "";

    /// <summary>
    /// The ongoing round-the-clock check while the stream runs: every window, and a line to the log the moment
    /// something is off (so a session that went wrong says so on its own, with the time, and not only at the end).
    /// </summary>
    private void StartHealth()
    {
        // Any check left over from an earlier stream is ended without a report before a new one
        // starts.
        StopHealth(false);
        var settings = Engine.Settings;
        if (settings is null) return;
        // The studio's own per-frame numbers: this is where "your renders are late" shows.
        // Hooked once: a delegate here would repeat on every stream, and +=/-= only remove what they add.
        if (!_studioHooked && _s.Studio is { } studio)
        {
            // The flag is set before subscribing, so later streams never add a second handler. The
            // handler stays attached for the life of the service and reads whichever Health is
            // current.
            _studioHooked = true;
            studio.Stats += st =>
            {
                _lastBreakdown = st.Breakdown;
                // Only counted while a stream fed by the studio is being measured.
                if (Health is { } health && health.FromStudio)
                    health.AddStudio(Stopwatch.GetElapsedTime(0).TotalSeconds, st.Fps, st.RenderMs,
                        st.Frames, st.Repeated, st.AudioGaps + st.AudioDrops);
            };
        }
        // Frame rates are counted against the cleaned fps. The constant-rate flag tells the check
        // whether a steady bitrate is expected, which is every mode except ABR.
        Health = new StreamHealth(StreamRates.CleanFps(settings.Fps), Engine.TotalKbps,
            fromStudio: Engine.FromStudio, constantRate: settings.RateControl != RateControl.Abr);
        HealthNow = HealthReport.Waiting;
        _healthStarted = DateTimeOffset.Now;
        // The first grade comes ten seconds after the start, then again every ten seconds on a
        // pool thread. Changed is therefore raised off the UI thread.
        _healthTimer = new System.Threading.Timer(_ => HealthTick(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    private void HealthTick()
    {
        // Read once into a local, because StopHealth can set Health to null on another thread
        // while this tick runs.
        var health = Health;
        if (health is null) return;
        var now = health.Now();
        HealthNow = now;
        health.Count(now);
        if (now.Level != HealthLevel.Ok)
            _s.Log.Log(now.LogLine(health.FromStudio)
                + (health.FromStudio && _lastBreakdown.Length > 0
                    ? " · last second (avg/worst ms): " + _lastBreakdown : ""));
        Changed?.Invoke();
    }

    /// <summary>Ends the check and, when asked, writes its report to the log.</summary>
    private void StopHealth(bool report)
    {
        _healthTimer?.Dispose();
        _healthTimer = null;
        if (report && Health is { } health)
        {
            // The duration is measured from StartHealth, so it includes time spent starting and
            // not only time live.
            LastReport = health.Summary(DateTimeOffset.Now - _healthStarted);
            _s.Log.Log(LastReport);
        }
        Health = null;
        HealthNow = HealthReport.Waiting;
    }
    /// <summary>The Twitch side of streaming.</summary>
    public TwitchService Twitch { get; }

    /// <summary>The health of the stream being sent, measured from the encoder and the studio.</summary>
    public StreamHealth? Health { get; private set; }
    public FfmpegInfo? Ffmpeg { get; private set; }
    /// <summary>Where <b>this</b> stream is going. Distinct from what is configured: a platform can be pinged
    /// and signed in to while the stream runs somewhere else.</summary>
    public Core.Streaming.Destination LiveOn { get; private set; }

    /// <summary>Your own channel on the stream server, or <c>null</c>.</summary>
    public string? ChannelUrl => Profile.ChannelUrl.Length > 0 ? Profile.ChannelUrl : null;

    /// <summary>
    /// The last error of a stream, cleared when a stream starts. Shown in the Stream tab.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>True while anything is being sent.</summary>
    public bool IsLive => Engine.State is StreamState.Starting or StreamState.Live;

    /// <summary>Whose channel this stream is co-streaming into, <c>null</c> for your own channel.</summary>
    public string? CoStreamingWith { get; private set; }

    // The voice channel a Talkie stream went out to, 0 otherwise.
    private int _talkieChannel;

    public async Task GoLiveTwitchAsync(StreamSettings settings, CaptureSource source, string title, string game)
    {
        LastError = null;
        if (Engine.IsBusy) return;
        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream) throw new InvalidOperationException(ff.Summary);
        if (!ff.Flv) throw new InvalidOperationException("This FFmpeg cannot send RTMP, which Twitch needs.");

        var bandwidth = Profile.TwitchTestStream;
        var ingest = await Twitch.PrepareAsync(title, game, setChannel: !bandwidth);
        // A bandwidth test sends to the same ingest with the query appended to the stream key.
        // setChannel above is false for a test, so the channel's title and category are left as
        // they are.
        if (bandwidth) ingest = ingest with { Secret = ingest.Secret + "?bandwidthtest=true" };

        // Twitch Enhanced Broadcasting, the more reliable way to stream even on a normal connection: extra quality
        // layers under the HD one, so a blip drops a layer instead of the whole picture.
        if (Profile.TwitchEnhanced)
        {
            // Checked before Twitch is asked for a configuration, so a wrong encoder fails without
            // a network round trip.
            if (settings.Encoder != StreamEncoder.Nvenc)
                throw new InvalidOperationException("Enhanced Broadcasting needs an NVIDIA graphics card (NVENC). Switch it off in the Twitch settings to stream the normal way.");
            TwitchEnhanced.Config config;
            try { config = await Twitch.EnhancedConfigAsync(EnhancedWish()); }
            catch (TwitchEnhancedException e)
            {
                throw new InvalidOperationException("Twitch Enhanced Broadcasting: " + e.Message
                    + " Switch it off in the Twitch settings to stream the normal way.");
            }
            var url = config.PublishUrl(true) ?? throw new InvalidOperationException("Twitch Enhanced Broadcasting: Twitch gave no address to send to.");

            // The stream then goes out at the top rung's shape, which is what the encoder is set up for.
            var video = config.Video.FirstOrDefault() ?? throw new InvalidOperationException("Twitch Enhanced Broadcasting: "
                + (config.StatusText.Length > 0 ? config.StatusText : "Twitch offers no tracks for this stream."));
            _s.Log.Log("stream: Twitch Enhanced Broadcasting: " + config.Summary()
                + (config.Status == TwitchEnhanced.Result.Warning ? $" · warning: {config.StatusText}" : ""));
            LastEnhanced = config.Summary();
            var key = config.PublishKey(enhanced: true);
            settings = settings with
            {
                Width = video.Width,
                Height = video.Height,
                Fps = (int)Math.Round(video.Fps),
                VideoKbps = video.Kbps,
                Codec = video.Codec switch { TwitchEnhanced.Codec.Av1 => StreamCodec.Av1, TwitchEnhanced.Codec.Hevc => StreamCodec.Hevc, _ => StreamCodec.H264 },
            };
            if (bandwidth) url = url + (url.Contains('?') ? "&" : "?") + "bandwidthtest=true";
            // The Enhanced target replaces the one from PrepareAsync and carries the config so the
            // engine can send all the rungs.
            ingest = new IngestTarget(IngestProtocol.Rtmp, url, key, config);
        }

        if (bandwidth) _s.Log.Log("stream: Twitch TEST stream (bandwidthtest): not shown on the channel, see inspector.twitch.tv");
        StartPlatform(Core.Streaming.Destination.Twitch, Twitch.ChannelUrl, ff, settings, source,
            ingest, test: bandwidth);
    }

    /// <summary>What we would <b>like</b> from Twitch, from the Enhanced Broadcasting settings of the profile.</summary>
    public TwitchEnhanced.Wish EnhancedWish()
    {
        var w = Profile.TwitchEnhancedWidth;
        var h = Profile.TwitchEnhancedHeight;
        var fps = Profile.TwitchEnhancedFps;
        // A zero in the profile means no limit, so it is sent as null and not as 0.
        return new TwitchEnhanced.Wish(w, h, fps, Profile.TwitchEnhancedMaxKbps > 0 ? Profile.TwitchEnhancedMaxKbps : null,
            Profile.TwitchEnhancedMaxTracks > 0 ? Profile.TwitchEnhancedMaxTracks : null);
    }
    /// <summary>What the last Enhanced Broadcasting setup Twitch gave us was, for the log and the Stream tab.</summary>
    public string? LastEnhanced { get; private set; }

    /// <summary>
    /// The same live stream, into YouTube: its RTMP server with the stream key YouTube Studio gave us.
    /// </summary>
    public async Task GoLiveYouTubeAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy) return;
        var key = StreamStore.Unprotect(Profile.YouTubeKeyEnc);
        if (key.Length == 0)
            throw new InvalidOperationException("Paste your YouTube stream key first (YouTube Studio › Go live › Stream).");

        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream) throw new InvalidOperationException(ff.Summary);
        if (!ff.Flv) throw new InvalidOperationException("This FFmpeg cannot send RTMP, which YouTube needs.");

        StartPlatform(Core.Streaming.Destination.YouTube, "https://studio.youtube.com/", ff, settings, source,
            new IngestTarget(IngestProtocol.Rtmp, YouTubeKey.Url(Profile.YouTubeUrl), key));
    }

    /// <summary>Your own RTMP(S) server, with whatever stream key it wants: OBS's, Nimble Streamer, nginx-rtmp,
    /// Kick, and so on.</summary>
    public async Task GoLiveCustomAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy) return;
        var key = StreamStore.Unprotect(Profile.CustomKeyEnc);
        var url = CustomServer.CleanUrl(Profile.CustomUrl);
        if (url is null)
            throw new InvalidOperationException("Fill in the address of your server first (rtmp:// or rtmps://), in the stream settings.");
        if (key.Length == 0)
            throw new InvalidOperationException("Fill in the stream key of your server first, in the stream settings.");

        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream) throw new InvalidOperationException(ff.Summary);
        if (!ff.Flv) throw new InvalidOperationException("This FFmpeg cannot send RTMP, which that server needs.");

        // No web page of ours for somebody else's channel, so no link either.
        StartPlatform(Core.Streaming.Destination.Custom, "", ff, settings, source,
            new IngestTarget(IngestProtocol.Rtmp, url, key));
    }

    public bool HasCustomServer => CustomServer.CleanUrl(Profile.CustomUrl) is not null
                                   && StreamStore.Unprotect(Profile.CustomKeyEnc).Length > 0;
    public string CustomServerName => CustomServer.Name(Profile.CustomName, Profile.CustomUrl);
    public void SaveCustomServer(string url, string name, string pastedKey)
    {
        Profile.CustomUrl = CustomServer.CleanUrl(url) ?? "";
        Profile.CustomName = name.Trim();
        var key = CustomServer.CleanKey(pastedKey);
        if (key.Length > 0) Profile.CustomKeyEnc = StreamStore.Protect(key);
        Save();
        Changed?.Invoke();
    }
    public void ForgetCustomServer()
    {
        Profile.CustomUrl = "";
        Profile.CustomName = "";
        Profile.CustomKeyEnc = "";
        Save();
        Changed?.Invoke();
    }

    /// <summary>What the encoder plan is based on, kept so the studio can rebuild its output if the stream falls back.</summary>
    private CaptureSource? _lastSource;
    private StreamEncoder _lastEncoder;
    /// <summary>True when the last stream was the Twitch test one.</summary>
    public bool IsTest { get; private set; }

    private void StartPlatform(Core.Streaming.Destination where, string watchUrl, FfmpegInfo ff,
        StreamSettings settings, CaptureSource source, IngestTarget target, bool test = false)
    {
        // Every start clears what an earlier stream to another destination left behind: the
        // co-stream, the private flag, the retraction key and the Talkie room. Without this,
        // stopping would retract or leave the wrong thing.
        IsPrivateLive = false;
        CoStreamingWith = null;
        WatchUrl = watchUrl.Length > 0 ? watchUrl : null;
        _liveKey = "";
        _liveRoom = null;
        _talkieChannel = 0;
        TalkieRoom = null;
        LiveOn = where;
        IsTest = test;
        _s.Log.Log($"stream: go live on {where} {settings.Describe} on {(source.IsStudio ? "the studio" : source.Label)}");
        // The retry state is reset per stream. A stale _wentLive or Attempt from the previous
        // stream would block or miscount retries.
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        _restart = () =>
        {
            // The source is resolved again on each retry, so the studio output is prepared afresh.
            // _lastSource keeps the resolved one, which later tells stop paths whether the studio
            // output has to be stopped.
            Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target,
                _s.Topology.AllCpusMask);
        };
        _restart();
    }

    /// <summary>Remembers a YouTube stream key across restarts (DPAPI) or forgets it.</summary>
    public void SaveYouTubeKey(string pasted)
    {
        var key = YouTubeKey.Clean(pasted);
        Profile.YouTubeKeyEnc = key.Length == 0 ? "" : StreamStore.Protect(key);
        Save();
        Changed?.Invoke();
    }

    public bool HasYouTubeKey => Profile.YouTubeKeyEnc.Length > 0 && StreamStore.Unprotect(Profile.YouTubeKeyEnc).Length > 0;

    public void Save()
    {
        // A snapshot app never writes the profile. The store is also built with the snapshot flag.
        if (AppServices.IsSnapshot) return;
        // A failed write is only logged, so an edit stays in memory for this session.
        try { _store.Save(Profile); }
        catch (Exception e) { _s.Log.Log($"stream: profile not saved: {e.Message}"); }
    }

    /// <summary>
    /// Where a settings surface reports an edit of the profile: the profile is written, and
    /// <see cref="SettingsChanged"/> tells the other surfaces, which show the same fields.
    /// </summary>
    public void SettingsSaved(object? from)
    {
        Save();
        SettingsChanged?.Invoke(from);
    }

    /// <summary>Raised after a <see cref="SettingsSaved"/>. <c>from</c> is the surface that made the edit, which must
    /// not get it back.</summary>
    public event Action<object?>? SettingsChanged;

    public IReadOnlyList<CaptureSource> Screens() => DxgiOutputs.List();

    /// <summary>The name of a game that is running right now, or <c>null</c>.</summary>
    public string? RunningGameName()
    {
        try
        {
            // The list is copied first so it can change while this loop runs. Any failure just
            // means no game is reported.
            foreach (var game in _s.Doc.Games.ToArray())
                if (game.ProcessName.Length > 0 && _s.Proc.FindByName(game.ProcessName).Count > 0) return game.Name;
        }
        catch { }
        return null;
    }
    /// <summary>The window of a running game, for the <c>window</c> source.</summary>
    public CaptureSource? FindGameWindow()
    {
        try
        {
            foreach (var game in _s.Doc.Games.ToArray())
            {
                // Games without a process name are skipped. The first running game with a findable
                // window wins.
                if (game.ProcessName.Length == 0 || _s.Proc.FindByName(game.ProcessName).Count == 0) continue;
                if (GameWindows.Find(game.ProcessName) is { } w) return w;
            }
        }
        catch { }
        return null;
    }

    // ------------------------------------------------------------ FFmpeg

    /// <summary>
    /// Finds FFmpeg and checks what it can do. Our own copy first, then the one PATH sees.
    /// </summary>
    public async Task<FfmpegInfo?> FindFfmpegAsync()
    {
        // Our own copy first (streaming is where bugs bite, so ours is what
        // "works", not whatever PATH happens to give us), then the one PATH sees.
        var path = FfmpegLocator.Find(_s.DataDir, Profile.FfmpegPath);
        Ffmpeg = path is null ? null : await FfmpegLocator.ProbeAsync(path);
        Changed?.Invoke();
        return Ffmpeg;
    }

    /// <summary>
    /// Makes sure this app has an FFmpeg it can stream with, downloading its <b>own</b> copy into the
    /// data folder when none is there, then keeps that copy for good. Runs on its own: there is no
    /// button to find, because somebody who wants to stream and is missing FFmpeg does not know the
    /// app ships with one.
    ///
    /// Only ever after an FFmpeg that works for streaming, because downloading one
    /// for every little name some PC carries would still leave the stream broken.
    ///
    /// Concurrent calls share the one running download instead of starting a second into the file
    /// the first one is still writing (a double click on Go live used to do exactly that).
    /// </summary>
    public Task<FfmpegInfo?> EnsureFfmpegAsync()
    {
        // The lock makes concurrent callers share one task. _ensure is cleared only when
        // EnsureOnceAsync fails, so a success is remembered for the rest of the process.
        lock (_ensureGate) return _ensure ??= EnsureOnceAsync();
    }

    private readonly object _ensureGate = new();

    private async Task<FfmpegInfo?> EnsureOnceAsync()
    {
        try
        {
            var found = Ffmpeg ?? await FindFfmpegAsync();
            // A snapshot app never downloads and returns whatever was found, even an FFmpeg that
            // cannot stream, or null. The operator precedence reads as (found not null and can
            // stream) or snapshot.
            if (found is not null && found.CanStream || AppServices.IsSnapshot) return found;
            _s.Log.Log($"stream: no FFmpeg that can stream on this PC{(found is null ? "" : $" ({found.Summary})")}, downloading MELVITRA HQ's own copy");
            // The progress sink is empty because this download runs unasked and nothing shows its
            // progress.
            await InstallFfmpegAsync(new Progress<double>(_ => { }));
            return Ffmpeg;
        }
        catch (Exception e)
        {
            // A failed download is only logged: whatever FFmpeg was found before is still returned.
            _s.Log.Log($"stream: FFmpeg could not be downloaded by itself: {e.Message}");
            // Cleared under the same lock that EnsureFfmpegAsync takes, so a later call starts a
            // new attempt instead of getting this failed task back.
            lock (_ensureGate) _ensure = null; // a retry (the manual install link) can start afresh
            return Ffmpeg;
        }
    }

    /// <summary>Fetches the manifest, takes the newest build for this PC and puts it where we can find it.</summary>
    public async Task InstallFfmpegAsync(IProgress<double> progress)
    {
        _s.Log.Log($"stream: downloading FFmpeg from {FfmpegManifestUrl}");
        await FfmpegLocator.InstallAsync(_downloads, FfmpegManifestUrl, _s.DataDir, progress);
        await FindFfmpegAsync();
        _s.Log.Log($"stream: FFmpeg installed: {Ffmpeg?.Summary}");
    }

    /// <summary>Where the FFmpeg manifest is downloaded from.</summary>
    public const string FfmpegManifestUrl = "https://downloads.example/x3d/dl/ffmpeg.yml";

    /// <summary>Sends bug reports and feature requests to the stream server. Anonymous, or under your account
    /// when you are signed in, so a reply can reach you. Returns the report's number so the reporter can
    /// quote it later.</summary>
    public async Task<int> SendFeedbackAsync(string kind, string message, string? email)
    {
        var token = Profile.SignedIn ? Streaming.StreamStore.Unprotect(Profile.KeyEnc) : "";
        var version = typeof(Services.StreamService).Assembly.GetName().Version?.ToString(3) ?? "0";
        var id = await new Core.Streaming.StrmApi(_http, Profile.Server)
            .SendFeedbackAsync(token.Length > 0 ? token : null, kind, message, email, version);
        _s.Log.Log($"feedback: sent ({kind}, id {id})");
        return id;
    }

    public bool CanSendAsAccount => Profile.SignedIn && Streaming.StreamStore.Unprotect(Profile.KeyEnc).Length > 0;

    /// <summary>Who is live on the stream server right now, for <i>Go live in another room</i>.
    /// Your own entry is left out. The Talkie list is asked first, the stream server's own list is the
    /// fallback. A <c>file:</c> server has nobody live.</summary>
    public async Task<IReadOnlyList<Core.Streaming.LiveChannel>> LiveChannelsAsync()
    {
        if (Profile.Server.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<Core.Streaming.LiveChannel>();

        IReadOnlyList<Core.Streaming.LiveChannel>? list = null;
        // Any failure of the Talkie list falls through to the stream server's own list. A failure
        // there is not caught.
        try { list = await _s.Talkie.LiveAsync(); }
        catch { /* the server's list is the fallback */ }
        list ??= await new Core.Streaming.StrmApi(_http, Profile.Server).LiveAsync();

        var own = (Profile.ChannelUrl.TrimEnd('/').Split('/').LastOrDefault() ?? "").ToLowerInvariant();
        return list.Where(c => !c.Slug.Equals(own, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>True while the stream being sent is private: watchable by the people in its room,
    /// never on a page of ours, so it has no link for anybody outside.</summary>
    public bool IsPrivateLive { get; private set; }

    /// <summary>
    /// Starts a stream on the stream server: asks it for an ingest address, then sends into it.
    /// </summary>
    /// <param name="coStream">Stream into this other live channel as a co-stream, instead of on your own channel.</param>
    /// <param name="isPrivate">Shown only to people already in the room. Ignored when co-streaming, since the room decides.</param>
    public async Task GoLiveAsync(StreamSettings settings, CaptureSource source, string title, string game,
        Core.Streaming.LiveChannel? coStream = null, bool isPrivate = false)
    {
        LastError = null;
        if (Engine.IsBusy) return;
        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream) throw new InvalidOperationException(ff.Summary);

        IngestTarget target;
        if (Profile.Server.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // For a file: server the rest of the address is used as the output path, with no key
            // and no sign-in. For example, "file:C:\out.flv" gives "C:\out.flv".
            target = new IngestTarget(IngestProtocol.File, Profile.Server[5..], "");
            // A file has no link, room or privacy: an earlier stream's are cleared.
            IsPrivateLive = false;
            CoStreamingWith = null;
            WatchUrl = null;
        }
        else
        {
            var key = StreamStore.Unprotect(Profile.KeyEnc);
            if (key.Length == 0) throw new InvalidOperationException("Sign in first (the stored key cannot be read on this Windows account).");

            // The private flag sent to the server is the room's own when co-streaming, and the
            // caller's flag is ignored.
            var answer = await new StrmApi(_http, Profile.Server).StartAsync(key, title.Trim(), game.Trim(), coStreamTo: coStream?.Slug,
                isPrivate: coStream?.IsPrivate ?? isPrivate);
            // Whether this stream is shown on any page at all.
            IsPrivateLive = coStream?.IsPrivate ?? isPrivate;
            // Remembered for the chat's !commands, and kept in the profile since the same URL comes
            // back every time. A co-stream belongs to somebody else's channel, so it must never overwrite the
            // host's own.
            if (coStream is null && answer.Url.Length > 0)
            {
                Profile.ChannelUrl = answer.Url;
                Save();
            }
            _liveRoom = coStream?.Slug;
            // A co-stream shows the owner's name, or the slug when the owner is empty.
            CoStreamingWith = coStream is null ? null : coStream.Owner.Length > 0 ? coStream.Owner : coStream.Slug;
            WatchUrl = IsPrivateLive
                ? null
                : answer.Url.Length > 0 ? answer.Url : ChannelUrl;
            if (answer.Preferred is null)
            {
                // This server gives nothing we can send into: retract what was announced and say so.
                // A failed retraction is ignored, the throw comes either way.
                try { await new StrmApi(_http, Profile.Server).StopAsync(key, coStream?.Slug); } catch { }
                throw new InvalidOperationException(
                    "The site does not take streams from this app yet: its answer has no ingest address. " +
                    "The server side (LiveKit Ingress) still has to be switched on.");
            }
            target = answer.Preferred;
            // WHIP is used only when this FFmpeg supports it. Otherwise the RTMP address the
            // answer also carries is used.
            if (target.Protocol == IngestProtocol.Whip && !ff.Whip)
            {
                // Without one there is nothing to send into: retract what was announced, as above.
                if (answer.Rtmp is null)
                {
                    try { await new StrmApi(_http, Profile.Server).StopAsync(key, coStream?.Slug); } catch { }
                    throw new InvalidOperationException("This FFmpeg cannot send WHIP and the site offers no RTMP.");
                }
                target = answer.Rtmp;
            }
            // Kept so this stream, and nothing else, retracts its address when it stops. The co-stream's own key is
            // never ours to retract: the host announced that address, and taking it down would end their stream.
            _liveKey = key;
        }

        LiveOn = Core.Streaming.Destination.Site;
        IsTest = false;
        if (coStream is not null)
            _s.Log.Log($"stream: co-streaming into {coStream.Slug} ({coStream.Owner})");
        _s.Log.Log($"stream: go live \"{game}\" / \"{title}\" {settings.Describe} on {source.Label} via {target.Protocol}");
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        _restart = () =>
        {
            Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target,
                _s.Topology.AllCpusMask);
        };
        _restart();
    }

    /// <summary>
    /// "studio" becomes the studio's real output window right here, once, so the encoder plan and the
    /// actual stream agree about what they are encoding.
    /// </summary>
    private CaptureSource Resolve(StreamSettings settings, CaptureSource source, IngestTarget target)
    {
        if (!source.IsStudio) return source;
        var canvas = _s.Studio.Collection.Canvas;
        // Whether the frame size is already acceptable for this codec and encoder is passed to
        // StreamSizes.Frame, which picks the output size from the canvas and the requested size.
        var fitInside = settings.Codec == StreamCodec.H264 || settings.Encoder == StreamEncoder.Amf;
        var (w, h) = StreamSizes.Frame(canvas.Width, canvas.Height, settings.Width, settings.Height, fitInside);
        var fps = StreamRates.CleanFps(settings.Fps);
        // With GPU encoding on, the studio hands over its own rungs ready encoded.
        var gpu = Profile.GpuEncode
            ? Core.Streaming.GpuEncodePlan.For(settings, target, w, h, fps)
            : null;
        return _s.Studio.PrepareOutput(w, h, fps, gpu);
    }
    /// <summary>The studio as a source, while the studio is there. Its real size and rate are settled when a stream
    /// starts (see <see cref="Resolve"/>).</summary>
    public CaptureSource? StudioSource => _s.Studio.Available ? CaptureSource.FromStudio(0, 0, "pending", "pending", 60) : null;

    // ------------------------------------------------------ Talkie stream

    /// <summary>The voice room a Talkie stream is going out to. <c>null</c> unless a Talkie stream is what is running.</summary>
    public string? TalkieRoom { get; private set; }

    /// <summary>Asks the server for a stream address for THIS voice room and goes live into it. No stream server
    /// account is needed: the room is the destination, and the people in it decide who watches.</summary>
    public async Task GoLiveTalkieAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy) return;
        var voice = _s.Talkie.Voice;
        // Both a connected voice session and a positive channel id are required. The channel id is
        // also the _talkieChannel marker, where 0 means not a Talkie stream.
        if (voice?.Connected != true || voice.ChannelId <= 0)
            throw new InvalidOperationException("Join a voice room in TALKIE first: a Talkie stream goes to the people in your voice room.");

        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream) throw new InvalidOperationException(ff.Summary);
        if (!ff.Whip) throw new InvalidOperationException("This FFmpeg cannot send WHIP, which a Talkie stream needs. Install the FFmpeg the Stream tab offers.");

        // The server is asked first. If that throws, none of the state below has changed yet.
        var target = await _s.Talkie.StreamStartAsync(voice.ChannelId);
        _talkieChannel = voice.ChannelId;
        TalkieRoom = voice.Room;
        LiveOn = Core.Streaming.Destination.Talkie;
        IsTest = false;
        IsPrivateLive = false;
        CoStreamingWith = null;
        WatchUrl = null;
        _liveKey = "";
        _liveRoom = null;
        _s.Log.Log($"stream: go live in voice room \"{voice.Room}\" {settings.Describe} on {source.Label}");
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        // Kept so that OnVoiceChanged can start again with the same settings after a room switch.
        _talkieSettings = settings; // so moving rooms can start a new stream with the same settings
        _restart = () =>
        {
            Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target,
                _s.Topology.AllCpusMask);
        };
        _restart();
    }
    // A Talkie stream belongs to the voice room this client was in when it went live, and follows its host to
    // another one: switching rooms ends it there and starts it over in the new one.
    private StreamSettings? _talkieSettings;

    /// <summary>The voice room this stream belongs to changed (or ended): move the stream there, leave it be, or stop it.</summary>
    public void OnVoiceChanged()
    {
        // Only a Talkie stream that is sending or waiting to retry reacts to a room change. Any
        // other stream, or an idle engine, is left alone.
        if (_talkieChannel == 0 || (!Engine.IsBusy && IsRetrying == false)) return;
        var voice = _s.Talkie.Voice;
        // A voice update for the same room, for example a member joining, must not restart the
        // stream.
        if (voice is { Connected: true } && voice.ChannelId == _talkieChannel) return; // still the same room
        if (voice is { Connected: true, ChannelId: > 0 } && _talkieSettings is { } settings
            && _lastSource is { } source)
        {
            _s.Log.Log($"stream: moved to the voice room \"{voice.Room}\", the stream moves with you");
            // Fire and forget, because this runs from a voice event. MoveTalkieStreamAsync catches
            // its own failures and puts them in LastError.
            _ = MoveTalkieStreamAsync(settings, source);
        }
        else
        {
            _s.Log.Log("stream: you left the voice room, the Talkie stream stops");
            _ = StopAsync();
        }
    }

    /// <summary>
    /// Ends the stream in the room it left and starts it over in the room the host is in now.
    /// </summary>
    private async Task MoveTalkieStreamAsync(StreamSettings settings, CaptureSource source)
    {
        try
        {
            // The order matters. The engine stops first, then the old room is told the stream is
            // off, which also clears _talkieChannel. Only then may GoLiveTalkieAsync start,
            // because it sets _talkieChannel to the new room and would return early while the
            // engine is still busy.
            await Engine.StopAsync();
            await TellServerStoppedAsync();
            await GoLiveTalkieAsync(settings, source);
        }
        catch (Exception e)
        {
            _s.Log.Log($"stream: moving the stream to the other room failed: {e.Message}");
            LastError = e.Message;
        }
    }

    private bool _userStopped;

    public async Task StopAsync()
    {
        // Set first so a Failed state raised while the engine stops does not start a retry.
        _userStopped = true;
        IsRetrying = false;
        await Engine.StopAsync();
        // The studio output is stopped here as well as in OnEngineState, so it also ends when the
        // engine raises no final state.
        if (_lastSource?.IsStudio == true) _s.Studio.StopOutput();
        await TellServerStoppedAsync();
    }

    /// <summary>True while a failed connection is being tried again instead of giving up.</summary>
    public bool IsRetrying { get; private set; }

    /// <summary>
    /// How many times in all a stream that failed before going live is tried.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>How to send again for the attempt above. Nothing else may call it.</summary>
    private Action? _restart;
    /// <summary>True once the media actually flowed: a stream that fails after that is not tried again.</summary>
    private bool _wentLive;
    /// <summary>1 the first time, then 2 and 3 for the retries.
    /// The tab shows it while attempting a new connection.</summary>
    public int Attempt { get; private set; } = 1;

    /// <summary>
    /// Sends again when the connection failed before any media flowed, and this was not ours to
    /// cancel. Past three tries we say what to do instead, with the reason the server gave.
    /// </summary>
    private bool TryAgain()
    {
        // Retries apply only to a stream that never went live: a user stop, a stream that already
        // carried media, a missing restart action or three used attempts all end it here. With
        // MaxAttempts 3, Attempt goes 1 → 2 → 3, so two retries follow the first try.
        if (_userStopped || _wentLive || _restart is null || Attempt >= MaxAttempts) return false;
        // An encoder that never opened will not open on a second try either.
        if (Engine.EncoderNeverOpened) return false;
        Attempt++;
        IsRetrying = true;
        _s.Log.Log($"stream: connection attempt failed before going live, trying again ({Attempt} of {MaxAttempts})");
        // Captured before the delay so the retry runs the restart of the stream that failed, even
        // if a new Go live replaces _restart during the two seconds.
        var restart = _restart;
        _ = Task.Delay(2000).ContinueWith(_ =>
        {
            IsRetrying = false;
            // The user may have stopped, or a new stream may have started, during the wait.
            // Starting the engine again then would run a second transmission over it.
            if (_userStopped || Engine.IsBusy) { Changed?.Invoke(); return; }
            try { restart(); }
            catch (Exception e)
            {
                _s.Log.Log($"stream: retry failed: {e.Message}");
                Changed?.Invoke();
            }
        });
        return true;
    }

    /// <summary>
    /// Ends this transmission on the server it went to. A failed stop call is only logged: the
    /// transmission is already over.
    /// </summary>
    private async Task TellServerStoppedAsync()
    {
        // Talkie stream: tell the server the stream in this voice room is off, so the badge and the strip
        // go off cleanly instead of waiting for the room to empty out.
        if (_talkieChannel is not 0)
        {
            // Cleared before the await, so OnEngineState's own Talkie stop and a second call do
            // not send the off message twice.
            var ch = _talkieChannel;
            _talkieChannel = 0;
            TalkieRoom = null;
            await _s.Talkie.StreamStateAsync(ch, false);
            return;
        }

        // The key and room are swapped out before the call, so each announcement is retracted at
        // most once, even from the Failed path and from StopAsync.
        var key = _liveKey;
        _liveKey = "";
        var room = _liveRoom;
        _liveRoom = null;
        // An empty key means a Talkie, Twitch, YouTube, custom or file stream, or one already
        // retracted. There is nothing to tell the stream server.
        if (key.Length == 0) return;
        try { await new StrmApi(_http, Profile.Server).StopAsync(key, room); }
        catch (Exception e) { _s.Log.Log($"stream: stop call failed: {e.Message}"); }
    }

    private void OnEngineState(StreamState state)
    {
        // Health starts on the first Starting only. A retry gets a new Starting after Failed, and
        // Failed has already ended the previous check.
        if (state == StreamState.Starting && Health is null) StartHealth();
        else if (state is StreamState.Stopped or StreamState.Failed) StopHealth(report: true);

        // The studio's output is only needed while something is being sent.
        if (state is StreamState.Stopped or StreamState.Failed)
        {
            if (_lastSource?.IsStudio == true) _s.Studio.StopOutput();
        }

        if (state == StreamState.Live)
        {
            _wentLive = true;
            // Talkie: tell the server the stream is up in this voice room, so its badge and Listen/Watch strip
            // light up for the people in it. If the server does not accept it, the transmission itself still runs.
            if (_talkieChannel is not 0)
                _ = _s.Talkie.StreamStateAsync(_talkieChannel, true);
        }

        // Talkie stream ended without asking us to stop (the transmission itself failed): make sure the server
        // hears it, since the stop path above will not have.
        if ((state is StreamState.Stopped or StreamState.Failed) && _talkieChannel is not 0 && !IsRetrying && _wentLive)
        {
            var ch = _talkieChannel;
            _talkieChannel = 0;
            TalkieRoom = null;
            _ = _s.Talkie.StreamStateAsync(ch, false);
        }

        if (state == StreamState.Failed)
        {
            // A retry leaves the server announcement and LastError in place, because the next
            // attempt will use them.
            if (TryAgain())
            {
                Changed?.Invoke();
                return;
            }
            // A window source whose game window is gone says so plainly.
            LastError = _lastSource?.IsWindow == true && FindGameWindow() is null
                ? "The game window closed, so the stream ended."
                : StreamAdvice.OnFailure(_lastEncoder, _wentLive, Engine.EncoderNeverOpened, Engine.Error);
            // Fire and forget, because this handler is synchronous. The method logs its own
            // failures for the stream server.
            _ = TellServerStoppedAsync();
        }

        Changed?.Invoke();
    }

    public void Dispose()
    {
        // A stream still running here, because the app is closing with it live: retract it on the
        // stream server before the engine is torn down, so its page does not go on showing a signal that is gone.
        // Run on the pool: Dispose is called on the UI thread, which the awaits inside must not need.
        try { if (_liveKey.Length > 0) Task.Run(TellServerStoppedAsync).Wait(TimeSpan.FromSeconds(3)); }
        catch { }
        Engine.Dispose();
        _http.Dispose();
        _downloads.Dispose();
    }
    public async Task SignInAsync(string username, string password)
    {
        var login = await new StrmApi(_http, Profile.Server).LoginAsync(username.Trim(), password);
        Profile.Username = login.Username;
        // Only the protected form of the key is kept in the profile.
        Profile.KeyEnc = StreamStore.Protect(login.StreamKey);
        Profile.ChannelUrl = login.Url;
        Save();
        // Only the name goes to the log: the key is the password for the account's live stream.
        _s.Log.Log($"stream: signed in as {login.Username}");
        Changed?.Invoke();
    }

    public async Task SignOutAsync()
    {
        // A live stream is stopped and retracted while the key is still there. Clearing the key
        // first would leave the stream announced.
        if (Engine.IsBusy) await StopAsync();
        Profile.KeyEnc = "";
        Profile.Username = "";
        Profile.ChannelUrl = "";
        Save();
        _s.Log.Log("stream: signed out");
        Changed?.Invoke();
    }
}

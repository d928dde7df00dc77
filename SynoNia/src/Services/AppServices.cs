using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SynoNia.Core.Checkup;
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Core.Pinning;
using SynoNia.Core.Storage;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;
using SynoNia.Streaming.Twitch;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// The one-place-at-a-time things the agent and the window both need: state, the
/// engine and the CPU plan. Created once, through <see cref="Create"/>.
/// </summary>
public sealed class AppServices
{
    public const string WardogsExe =
        @"E:\SteamLibrary\steamapps\common\Wardogs\Wardogs\Binaries\Win64\WardogsClient-Win64-Shipping.exe";

    public const string LegacyScript = @"D:\PS5\pin-x3d.ps1";

    /// <summary>A snapshot is a look around that writes nothing; no switch of this program sets it.</summary>
    public static bool IsSnapshot { get; }

    private int _gameModeCountdown;
    private System.Threading.Timer? _timer;
    private IReadOnlyList<SteamGame>? _steamGames;
    private bool _somethingRanLastTick;
    /// <summary>Set by Stop under the lock, so a tick still running then starts no game mode.</summary>
    private bool _stopped;

    public string DataDir { get; }
    public DataLayout Layout { get; }
    public IDocs Docs { get; }
    public Topology Topology { get; }
    public GameStore Store { get; }
    public GameStore.Document Doc { get; }
    public SettingsStore SettingsStore { get; }
    public AppSettings Settings { get; }
    public FileLogger Log { get; }
    public IProcessControl Proc { get; }
    public PinEngine Engine { get; }
    public CpuPlan CpuPlan { get; private set; }

    /// <summary>Moves priority and power between the game and everything else while
    /// one is running. It is here rather than in the window because the window has
    /// to be able to stop and restore it.</summary>
    public GameModeEngine GameMode { get; private set; }

    private string GameModeFile => Path.Combine(DataDir, "gamemode-changes.json");

    /// <summary>Applies the CPU settings now, without waiting for the next game to start.</summary>
    public void CpuSettingsChanged()
    {
        // The settings are saved before the plan is worked out again, so what is on disk matches
        // the plan in force.
        SettingsStore.Save(Settings);
        RefreshCpuPlan();
        // Whatever was decided under the old settings is gone, so game mode is
        // ended now and starts again under the new plan.

        lock (_gate)
        { try { if (GameMode.Active) GameMode.End(); } catch { } }
        // The game-mode countdown has to restart now or the change waits out the wait.
        _gameModeCountdown = 0;
    }

    /// <summary>Works the CPU plan out again from the settings.</summary>
    public void RefreshCpuPlan()
    {
        // Any value other than "all" or "custom", including a missing one, means Auto.
        var cores = Settings.MelvitraCores switch
        {
            "all" => MelvitraCores.All,
            "custom" => MelvitraCores.Custom,
            _ => MelvitraCores.Automatic,
        };
        // A CPU list that cannot be parsed becomes an empty mask of 0.
        ulong cpus = CpuPlan.ParseCpus(Settings.MelvitraCpus, Topology.LogicalCpuCount) ?? 0;
        CpuPlan = CpuPlan.For(Topology, new CpuPlanSettings(cores, cpus, Settings.BackgroundCores));
    }

    public TelemetrySampler Sampler { get; }
    public SteamArt Art { get; }
    public NvmlGpuSource Gpu { get; }

    public StreamService Stream { get; }
    public StudioHost Studio { get; }
    public TwitchEventsService? TwitchEvents { get; private set; }
    /// <summary>The Talkie overlay. It keeps the voice channel and the unread count
    /// open while the window is closed.</summary>
    public TalkieService Talkie { get; }
    public DiscordService Discord { get; }
    public DiscordServersService DiscordServers { get; }
    public DiscordView DiscordView { get; }
    public AttentionService Attention { get; }
    /// <summary>True while the computer itself is in a call, over Talkie or Discord.</summary>
    public bool InACall => Talkie.InVoiceRoom || Discord.InCall;

    public CheckupService Checkup { get; }

    public string SteamRoot { get; }

    /// <summary>Fired after every tick, with what it did.</summary>
    public event Action<IReadOnlyList<PinAction>>? Ticked;

    /// <summary>The list changed (a game added, removed, named or given a picture).</summary>
    public event Action? GamesChanged;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, int> _secondsThisRun = new();
    private DateTimeOffset _lastCount = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSteamRead = DateTimeOffset.MinValue;

    /// <summary>What the last scan found that was not decided on its own.</summary>
    public IReadOnlyList<DiscoveredGame> PendingChoices { get; set; } = Array.Empty<DiscoveredGame>();

    /// <summary>Sources that failed, for the window to show the count.</summary>
    public IReadOnlyList<string> LastScanErrors { get; private set; } = Array.Empty<string>();

    private AppServices(string dataDir, IDocs docs, Topology? pretendCpu, IProcessControl? proc,
        IProcessTweaks? tweaks, Func<HashSet<string>?, SystemFacts>? facts)
    {
        DataDir = dataDir;
        Layout = new DataLayout(dataDir);
        Docs = docs;
        Log = new FileLogger(Layout.LogFile, 1_000_000);

        // A pretend topology replaces detection, so the plan can be worked out for a CPU other
        // than this one.
        Topology = pretendCpu ?? LogicalProcessorInfo.Detect();

        Store = new GameStore(docs, "games");
        Doc = Store.Load();
        // The list loads anyway. Only the log tells that the old file was set aside.
        if (Store.LastLoadError != null)
            Log.Log("the games list was unreadable and is kept aside as games.bad: " + Store.LastLoadError);
        BackfillMetadata();

        SettingsStore = new SettingsStore(docs);
        Settings = SettingsStore.Load();
        if (Settings.TwitchUrl is { Length: > 0 } twitch) TwitchClient.PointAt(twitch);

        // A process control, process tweaks or fact source given in place of this machine's is what
        // a test runs the jobs over; the program gives none.
        var live = new Kernel32ProcessControl();
        Proc = proc ?? live;
        // The engine starts paused if the saved settings say so, before the first tick.
        Engine = new PinEngine(Proc, Topology.VCacheMask, Topology.AllCpusMask) { Paused = Settings.Paused };
        RefreshCpuPlan();
        GameMode = new GameModeEngine(tweaks ?? new ProcessTweaks(), Log.Log)
        {
            Saved = SaveGameModeChanges,
        };

        Gpu = new NvmlGpuSource();
        Sampler = new TelemetrySampler(
            new PdhCounterSource(), new ForegroundWindow(), Proc,
            live, Topology, Gpu, new SensorsFileSource(Layout.Sensors));

        SteamRoot = SteamLocator.FindSteamRoot();
        Art = new SteamArt(Layout.Art, null);
        Stream = new StreamService(this);
        Studio = new StudioHost(this);
        Checkup = new CheckupService(this, facts);
        Talkie = new TalkieService(this);
        Discord = new DiscordService(this);
        DiscordServers = new DiscordServersService(this);
        DiscordServers.RefreshWhenOld();
        DiscordView = new DiscordView(this);
        Attention = new AttentionService(this);
        // The voice call and the stream-music load settings against each other,
        // and neither knows there is a call - so joining one puts it in effect.
        Talkie.VoiceChanged += Stream.OnVoiceChanged;
    }

    /// <summary>Fills in the launcher and category of games listed before either was known.</summary>
    private void BackfillMetadata()
    {
        bool changed = false;
        foreach (var g in Doc.Games.ToArray())
        {
            if (string.IsNullOrEmpty(g.Launcher))
            {
                var (launcher, epic) = LauncherDetector.DetectLauncher(g.ExePath, g.SteamAppId);
                g.Launcher = launcher;
                g.EpicAppName ??= epic;
                changed = true;
            }
            if (string.IsNullOrEmpty(g.Category))
            {
                g.Category = LauncherDetector.DetectCategory(g.ProcessName, g.ExePath);
                changed = true;
            }
        }
        if (changed) Store.Save(Doc);
    }

    public static AppServices Create(string dataDir, IDocs docs, Topology? pretendCpu = null, IProcessControl? proc = null,
        IProcessTweaks? tweaks = null, Func<HashSet<string>?, SystemFacts>? facts = null) =>
        new AppServices(dataDir, docs, pretendCpu, proc, tweaks, facts);

    /// <summary>Seeds the list, looks for pictures, puts back what game mode left
    /// changed and starts the one-second tick and the background work.</summary>
    public void Start()
    {
        Log.Log($"started v{typeof(AppServices).Assembly.GetName().Version}; cpus={Topology.LogicalCpuCount} " +
                $"vcacheMask=0x{Topology.VCacheMask:X} canPin={Topology.CanPin} {Topology.WhyCannotPin}");
        FirstRunSeed();
        BackfillMetadata();
        // Pictures are found again in the art folder before anything is fetched, so a restored
        // copy does not download again what it already has.
        RefindArt();

        foreach (var g in Doc.Games.ToArray())
        {
            // Pictures kept under the old portrait name are looked up again.
            var p = g.ArtPath;
            // Clearing ArtSearched too makes the picture be looked up again rather than skipped as
            // already tried.
            if (p is { Length: > 0 } && p.Contains("_portrait.jpg", StringComparison.OrdinalIgnoreCase))
            {
                g.ArtPath = null;
                g.ArtSearched = false;
            }
            // Each fetch is started without waiting for it. Failures are logged inside and leave
            // the placeholder.
            if (g.ArtPath == null || !File.Exists(g.ArtPath))
                _ = FetchArtAsync(g);
        }

        RecoverGameMode();
        // The first tick comes after half a second, then one follows every second. RecoverGameMode
        // runs first, so a tick cannot start game mode on top of changes left by the last run.
        _timer = new System.Threading.Timer(_ => Tick(), null, 500, 1000);
        // The app and its helpers get GPU priority; the helpers go on the plan's CPUs as it stands.
        GpuPriority.Start(Log.Log, () => CpuPlan.MelvitraMask);
        _ = Task.Run(() => ReadSteamPlaytime());
        _ = RunStartupScanAsync();
        // The checkup and the ffmpeg check are put off, so startup is not held up by them.
        _ = Task.Delay(TimeSpan.FromSeconds(45)).ContinueWith(_ => Checkup.RefreshAsync());
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => Stream.EnsureFfmpegAsync());
        Talkie.StartUnreadCheck();
        TwitchEvents = new TwitchEventsService(this, Stream.Twitch);
    }

    /// <summary>Shuts the services down and puts back what game mode changed.</summary>
    public void Stop()
    {
        // Each service is stopped on its own, so one that throws does not keep the others or game
        // mode from being put back.
        try { Stream.Dispose(); } catch { }
        try { TwitchEvents?.Dispose(); } catch { }
        try { Studio.Dispose(); } catch { }
        try { Talkie.Dispose(); } catch { }
        _timer?.Dispose();
        _timer = null;

        // Game mode is ended under the same lock as the tick, and the stop is marked there, so a
        // tick still running from the timer or AddGame cannot start it again afterwards.
        lock (_gate)
        { _stopped = true; try { if (GameMode.Active) GameMode.End(); } catch { } }
        try { Gpu.Dispose(); } catch { }
        Log.Log("stopped");
    }

    public static string Describe(PinAction a)
    {
        if (!a.Success)
            return $"{a.ProcessName} pid {a.Pid}: FAILED to set affinity: {a.Error}";
        return $"{a.ProcessName} pid {a.Pid}: 0x{a.From:X} -> 0x{a.To:X}";
    }

    public bool PinningLeftToNormalApp { get; private set; }

    private static bool NormalAppRuns()
    {
        try
        {
            // The named mutex is how a running copy of the normal app is seen. Being refused
            // access to it still means it exists.
            if (Mutex.TryOpenExisting(@"Local\SynoNia", out var m))
            {
                m.Dispose();
                return true;
            }
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { }
        return false;
    }

    /// <summary>One pass of the engine over the list, then the play time and game mode.</summary>
    private void Tick()
    {
        IReadOnlyList<PinAction> actions;
        lock (_gate)
        {
            // A beta leaves the pinning to the normal app while that one runs.
            PinningLeftToNormalApp = Core.Edition.BetaNumber > 0 && NormalAppRuns();
            // The list is copied under the lock, so the engine walks a fixed set while the window
            // adds or removes games.
            try { actions = PinningLeftToNormalApp ? Array.Empty<PinAction>() : Engine.Tick(Doc.Games.ToArray()); }
            catch (Exception ex)
            {
                Log.Log("tick error: " + ex.Message);
                return;
            }
        }

        // Logging and the rest of the tick happen outside the lock, so the file writes do not hold
        // up other callers.
        foreach (var a in actions)
            Log.Log(Describe(a));

        CountPlaytime();
        TickGameMode();

        // A handler that throws must not end the timer callback, and the log above has already
        // been written.
        try { Ticked?.Invoke(actions); } catch { }
    }

    /// <summary>What changes to make for one tick's work.</summary>
    private void TickGameMode()
    {
        // Looking at the computer costs a little, and it is not needed every
        // second. So while game mode is on it runs every fifth tick.
        bool polling = Settings.GameMode && !Settings.Paused;
        // The countdown only runs down while game mode is wanted. When it is off or paused, every
        // tick gets through with playing false, so game mode can be ended at once instead of up to
        // five seconds later.
        if (polling && --_gameModeCountdown > 0) return;
        // Five ticks of one second each, so the process scan for game mode runs about every five
        // seconds.
        _gameModeCountdown = 5;

        lock (_gate)
        {
            if (_stopped) return;
            try
            {
                // The games whose pinning is on are what counts as a game.
                var games = Doc.Games
                    .Where(g => g.Enabled && g.ProcessName.Length > 0)
                    .Select(g => g.ProcessName).ToList();

                // Without polling this is always false. GameMode.Tick is still called, so an
                // active game mode sees that no game is playing and can wind down.
                bool playing = polling && games.Any(n =>
                {
                    // A process lookup that throws counts as not running, so one bad name cannot
                    // stop the others from being checked.
                    try { return Proc.FindByName(n).Count > 0; }
                    catch { return false; }
                });

                // With one CCD, or when pinning is not possible, there is no CCD
                // for game mode to choose.
                bool oneCcd = !Topology.CanPin || Topology.Ccds.Count < 2;

                GameMode.Tick(
                    playing,
                    CpuPlan,
                    GameModeRules.Names(games),
                    GameModeRules.Names(Settings.GameModeLeaveAlone),
                    Settings.GameModeEfficiency,
                    oneCcd);
            }
            catch (Exception ex) { Log.Log("game mode error: " + ex.Message); }
        }
    }

    /// <summary>Writes down what was changed so that a crash cannot leave it so.</summary>
    private void SaveGameModeChanges(IReadOnlyCollection<GameModeChange> changes)
    {
        try
        {
            // An empty set deletes the file, so a restart finds nothing to put back.
            if (changes.Count == 0) { File.Delete(GameModeFile); return; }
            File.WriteAllText(GameModeFile, JsonSerializer.Serialize(changes));
        }
        catch (Exception ex) { Log.Log("game mode: the list of changes was not written: " + ex.Message); }
    }

    /// <summary>Puts back anything left changed by a run that ended without doing so.</summary>
    private void RecoverGameMode()
    {
        try
        {
            if (!File.Exists(GameModeFile)) return;
            // A file that holds JSON null is treated as no changes.
            var left = JsonSerializer.Deserialize<List<GameModeChange>>(File.ReadAllText(GameModeFile)) ?? new();
            GameMode.Recover(left);
        }
        catch (Exception ex) { Log.Log("game mode: could not put things back: " + ex.Message); }
    }

    /// <summary>Records that a game is playing, and for how long it has.</summary>
    private void CountPlaytime()
    {
        var now = DateTimeOffset.Now;

        // The gap is what decides how much to count, and it is measured from the
        // last count whether or not a game is on, so being away does not all count
        // when it comes back. A long gap means the program was asleep or away.
        int seconds = _lastCount == DateTimeOffset.MinValue
            ? 0
            : (int)Math.Round((now - _lastCount).TotalSeconds);
        _lastCount = now;
        // Gaps over 30 seconds or below zero count nothing: a sleep, a stalled timer or a clock
        // change is not taken as play. On the first call the gap is zero because there was no
        // earlier count.
        if (seconds is < 0 or > 30) seconds = 0;

        bool someRunning = false;
        bool changed = false;
        lock (_gate)
        {
            foreach (var g in Doc.Games)
            {
                bool running;
                try { running = g.ProcessName.Length > 0 && Proc.FindByName(g.ProcessName).Count > 0; }
                catch { running = false; }
                if (!running) continue;

                someRunning = true;
                g.LastPlayedAt = now;
                // A game that is running still gets LastPlayedAt, even on a tick that counts no
                // seconds.
                if (seconds <= 0) continue;

                // Build up the time, and only put it in the list once a minute, so the
                // file is not written every second while a game is up.
                _secondsThisRun[g.Id] = _secondsThisRun.GetValueOrDefault(g.Id) + seconds;
                // Seconds build up per game until a whole minute is there. For example, 45 held
                // plus 20 new is 65: one minute goes into MinutesPlayed and 5 seconds carry over.
                if (_secondsThisRun[g.Id] >= 60)
                {
                    g.MinutesPlayed += _secondsThisRun[g.Id] / 60;
                    _secondsThisRun[g.Id] %= 60;
                    changed = true;
                }
            }
            // The file is only written when a whole minute was moved over, not on every tick.
            if (changed) SaveGames();
        }

        // Steam's own count for what was the game until a moment ago. When it stops,
        // the time played in that run has been written to the file, so it is read
        // now rather than waiting out the pause - and a few seconds later, once
        // Steam gets round to it, in case it is not there the first time.
        bool stopped = _somethingRanLastTick && !someRunning;
        // This is set on every tick, so "stopped" is true on just the one tick where the last
        // running game disappears.
        _somethingRanLastTick = someRunning;
        // Steam's file is read when a game stops, and otherwise no more than once every ten
        // minutes.
        if (stopped || now - _lastSteamRead > TimeSpan.FromMinutes(10))
            _ = Task.Run(() => ReadSteamPlaytime(waitForSteamToWrite: stopped));

        if (changed)
        {
            try { GamesChanged?.Invoke(); } catch { }
        }
    }

    /// <summary>Takes the hours Steam keeps, where it keeps more than this program has
    /// counted, and the last time Steam saw the game played.</summary>
    public void ReadSteamPlaytime(bool waitForSteamToWrite = false)
    {
        // This is stamped before the wait, so the ticks during the 20-second sleep do not start
        // another read through the ten-minute rule.
        _lastSteamRead = DateTimeOffset.Now;

        // Steam puts what has been played in the file when the process ends - which
        // is the same moment this notices the process ended - and it does not always
        // get to it first. So the file is read a little later in that case.
        if (waitForSteamToWrite) Thread.Sleep(TimeSpan.FromSeconds(20));

        IReadOnlyDictionary<int, SteamPlay> played;
        try { played = SteamPlaytime.Read(SteamRoot); }
        catch (Exception ex) { Log.Log("steam playtime: " + ex.Message); return; }
        // An empty result, with no library or nothing played, leaves every game as it is.
        if (played.Count == 0) return;

        bool changed = false;
        lock (_gate)
        {
            foreach (var g in Doc.Games)
            {
                if (g.SteamAppId is not { } id) continue;
                if (!played.TryGetValue(id, out var p)) continue;

                // Steam's minutes are only ever raised, never lowered, so a stale or partial file
                // cannot take hours away.
                if (p.Minutes > g.SteamMinutes)
                {
                    g.SteamMinutes = p.Minutes;
                    changed = true;
                }
                // The last-played time only moves forward, whether it comes from Steam or from
                // this program's own count.
                if (p.LastPlayed is { } last && (g.LastPlayedAt is not { } seen || last > seen))
                {
                    g.LastPlayedAt = last;
                    changed = true;
                }
            }
            if (changed) SaveGames();
        }
        if (changed)
        {
            Log.Log("steam playtime: hours taken over for " +
                Doc.Games.Count(g => g.SteamMinutes > 0) + " games");
            try { GamesChanged?.Invoke(); } catch { }
        }
    }

    /// <summary>Switches a game's pinning on or off, and lets go of it if it is running.</summary>
    public void SetEnabled(GameEntry g, bool enabled)
    {
        lock (_gate)
        {
            g.Enabled = enabled;
            Store.Save(Doc);
            if (!enabled)
            {
                foreach (var a in Engine.Release(g))
                    Log.Log("release: " + Describe(a));
            }
        }
        Log.Log($"{g.Name}: pinning {(enabled ? "ON" : "OFF")}");

        if (enabled)
            Tick();   // re-pin straight away instead of waiting up to a second
        else
            Ticked?.Invoke(Array.Empty<PinAction>());
    }

    /// <summary>
    /// Stops pinning everything and hands each game back to every core, or puts
    /// pinning back on. The list is left alone, so switching this off and on again
    /// is the same as before.
    /// </summary>
    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            Settings.Paused = paused;
            Engine.Paused = paused;
            SettingsStore.Save(Settings);

            // Pausing hands every game back to all cores. Resuming re-pins on the next tick, which
            // is run at once below.
            if (paused)
                foreach (var a in Engine.ReleaseAll(Doc.Games))
                    Log.Log("release: " + Describe(a));
        }

        Log.Log(paused ? "pinning PAUSED (all games released)" : "pinning resumed");

        if (!paused)
            Tick();
        else
            Ticked?.Invoke(Array.Empty<PinAction>());
    }

    /// <summary>Adds a game to the list, or fills in what is missing on one that is already there.</summary>
    public GameEntry AddGame(GameEntry g)
    {
        if (string.IsNullOrEmpty(g.Launcher))
        {
            var (launcher, epic) = LauncherDetector.DetectLauncher(g.ExePath, g.SteamAppId);
            g.Launcher = launcher;
            g.EpicAppName ??= epic;
        }
        if (string.IsNullOrEmpty(g.Category))
            g.Category = LauncherDetector.DetectCategory(g.ProcessName, g.ExePath);

        GameEntry entry;
        lock (_gate)
        {
            // A game is known by its process name, regardless of case. Two entries with the same
            // process are never made here.
            var existing = Doc.Games.FirstOrDefault(x =>
                x.ProcessName.Equals(g.ProcessName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Already there - fill in anything missing rather than adding a second one.
                if (existing.ExePath.Length == 0) existing.ExePath = g.ExePath;
                if (!existing.SteamAppId.HasValue) existing.SteamAppId = g.SteamAppId;
                // Who runs it, where it launches from and what kind of thing it is are
                // all discovered, and a list made before any of them existed has none.
                if (string.IsNullOrEmpty(existing.Launcher)) existing.Launcher = g.Launcher;
                if (string.IsNullOrEmpty(existing.EpicAppName)) existing.EpicAppName = g.EpicAppName;
                if (string.IsNullOrEmpty(existing.Category)) existing.Category = g.Category;
                // A name is only replaced when there is none, or when it is just the process name.
                if (existing.Name.Length == 0 || existing.Name.Equals(existing.ProcessName, StringComparison.OrdinalIgnoreCase))
                    if (g.Name.Length > 0) existing.Name = g.Name;
                entry = existing;
            }
            else
            {
                Doc.Games.Add(g);
                entry = g;
            }
            // The list is saved whether the game was added or filled in.
            Store.Save(Doc);
        }
        Log.Log($"game added: {entry.Name} ({entry.ProcessName}) [{entry.Launcher}]");
        GamesChanged?.Invoke();
        // Tick runs after the lock is let go, so the new game is pinned at once.
        Tick();
        return entry;
    }

    public void RemoveGame(GameEntry g)
    {
        lock (_gate)
        {
            // The game is released before it leaves the list. Afterwards the engine would have no
            // entry to release it by.
            foreach (var a in Engine.Release(g))
                Log.Log("release: " + Describe(a));
            // Removal is by Id, so a different object with the same Id is still removed.
            Doc.Games.RemoveAll(x => x.Id == g.Id);
            Store.Save(Doc);
        }
        Log.Log("game removed: " + g.Name);
        GamesChanged?.Invoke();
    }

    /// <summary>
    /// Looks up a picture for a game that is in the list and that has no art yet.
    /// Best effort; failures just leave the placeholder. <paramref name="again"/>
    /// asks for a lookup even though one has already been done - used when a picture
    /// has gone missing and might be found elsewhere now.
    /// </summary>
    public async Task FetchArtAsync(GameEntry g, bool again = false)
    {
        // A picture the user chose is kept unless a new lookup is asked for.
        if (g.ArtIsMine && !again) return;

        if (again)
        {
            lock (_gate)
            {
                g.ArtSearched = false;
                g.ArtIsMine = false;
            }
        }

        // A picture already in place is the cheap case and goes first.
        if (!again)
        {
            var already = g.ArtPath;
            if (already is { Length: > 0 } && File.Exists(already)) return;
        }

        int? appId = g.SteamAppId ?? g.ArtAppId;
        // A name lookup is only tried once per game unless again is asked for, and its result is
        // saved even when it is null.
        if (appId is null && (again || !g.ArtSearched))
        {
            try { appId = await Art.FindAppIdAsync(g.Name); }
            catch (Exception ex) { Log.Log("art: looking up " + g.Name + " failed: " + ex.Message); }
            lock (_gate)
            {
                g.ArtAppId = appId;
                Store.Save(Doc);
            }
        }

        // Steam first, by its app id; then the Epic store page for the same name;
        // then the game's own folder.
        string? portrait = null;
        if (appId is { } id)
        {
            try { portrait = await Art.GetPortraitAsync(id, SteamRoot); }
            catch { }
        }
        // Each source is only tried when the one before gave no picture.
        portrait ??= await EpicPictureAsync(g);
        portrait ??= XboxPicture(g);

        // Always remember that a lookup has been done, so games with no art do not
        // ask again on every startup.
        lock (_gate)
        {
            g.ArtSearched = true;
            if (portrait != null)
            {
                g.ArtPath = portrait;
                g.ArtIsMine = false;
            }
            Store.Save(Doc);
        }

        if (portrait == null)
        {
            Log.Log("art: no picture found for " + g.Name);
            return;
        }
        GamesChanged?.Invoke();
    }

    /// <summary>When a restored copy is here instead, the art points at a file that
    /// is not there; the one of the same name is still in the art folder, and it is
    /// used rather than looked for again.</summary>
    private void RefindArt()
    {
        bool any = false;
        lock (_gate)
        {
            foreach (var g in Doc.Games)
            {
                var p = g.ArtPath;
                if (p is not { Length: > 0 } || File.Exists(p)) continue;
                var kept = Path.Combine(Layout.Art, Path.GetFileName(p));
                if (!File.Exists(kept)) continue;
                g.ArtPath = kept;
                any = true;
            }
            if (any) SaveGames();
        }
        if (any) Log.Log("art: pictures found again in " + Layout.Art);
    }

    /// <summary>A game on the Epic store usually has a store page with a picture on
    /// it. A failure is the picture missing, nothing more.</summary>
    private async Task<string?> EpicPictureAsync(GameEntry g)
    {
        var slug = EpicArt.SlugOf(g.Name);
        // A slug under three characters is not looked up at all.
        if (slug.Length < 3) return null;
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var page = await http.GetStringAsync(EpicArt.PageUrl(slug));
            var url = EpicArt.PickPortrait(page);
            if (url == null) return null;

            var bytes = await http.GetByteArrayAsync(url);
            // Anything under 1000 bytes is taken as no picture.
            if (bytes.Length < 1000) return null;

            var dir = Layout.Art;
            Directory.CreateDirectory(dir);
            // The file name comes from the game Id in "N" form, so a refetch overwrites the same
            // file.
            var path = Path.Combine(dir, "epic_" + g.Id.ToString("N") + Path.GetExtension(new Uri(url).AbsolutePath));
            await File.WriteAllBytesAsync(path, bytes);
            Log.Log("art: picture of " + g.Name + " from the Epic store");
            return path;
        }
        catch (Exception ex)
        {
            Log.Log("art: Epic gave nothing for " + g.Name + " (" + ex.Message + ")");
            return null;
        }
    }

    /// <summary>A game that runs from its own folder, not through a launcher that
    /// keeps a picture for it, may still ship one in the folder.
    /// <see cref="XboxArt"/> finds that file.</summary>
    private string? XboxPicture(GameEntry g)
    {
        try
        {
            if (g.ExePath.Length == 0) return null;
            var src = SynoNia.Core.Games.XboxArt.FindLocal(g.ExePath);
            if (src == null) return null;

            var dir = Layout.Art;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "xbox_" + g.Id.ToString("N") + Path.GetExtension(src));
            File.Copy(src, path, true);
            Log.Log("art: picture of " + g.Name + " from its own folder");
            return path;
        }
        catch (Exception ex)
        {
            Log.Log("art: the folder of " + g.Name + " gave nothing (" + ex.Message + ")");
            return null;
        }
    }

    /// <summary>Copies a picture the user has chosen for a game into the art folder
    /// and uses it in place of a lookup. Older own pictures of the game are removed.</summary>
    public void SetOwnArt(GameEntry g, string file)
    {
        var dir = Layout.Art;
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var path = Path.Combine(dir, "own_" + g.Id.ToString("N") + ext);
        // Earlier own pictures of this game with a different extension are removed. The one about
        // to be written is kept and overwritten.
        foreach (var old in Directory.EnumerateFiles(dir, "own_" + g.Id.ToString("N") + ".*"))
        {
            if (!old.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(old); } catch { }
            }
        }
        File.Copy(file, path, true);
        lock (_gate)
        {
            g.ArtPath = path;
            g.ArtIsMine = true;
            Store.Save(Doc);
        }
        Log.Log("art: own picture for " + g.Name);
        GamesChanged?.Invoke();
    }

    /// <summary>Writes the list down, except when running from a snapshot.</summary>
    private void SaveGames()
    {
        // In a snapshot the list is changed in memory only.
        if (!IsSnapshot) Store.Save(Doc);
    }

    public void Save()
    {
        lock (_gate) SaveGames();
    }

    /// <summary>The games installed through Steam. Read once.</summary>
    public IReadOnlyList<SteamGame> SteamGames()
    {
        // The scan runs once. A failure is kept as an empty list and is not tried again.
        if (_steamGames == null)
        {
            try { _steamGames = SteamLibrary.Scan(SteamRoot); }
            catch { _steamGames = Array.Empty<SteamGame>(); }
        }
        return _steamGames;
    }

    /// <summary>Raised when a scan finishes, on whatever thread ran it.</summary>
    public event Action<ScanResult>? ScanCompleted;

    /// <summary>All the places that can be looked under.</summary>
    public IReadOnlyList<IGameSource> BuildSources()
    {
        SeedScanFolders();
        var reg = new Win32InstallRegistry();
        return new IGameSource[]
        {
            new SteamSource(SteamRoot),
            new EpicSource(@"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests"),
            new XboxSource(null),
            new RegistrySource("Ubisoft", "SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\Installs", "InstallDir", reg, null, null),
            new RegistrySource("EA", "SOFTWARE\\WOW6432Node\\EA Games", "Install Dir", reg,
                null, @"C:\Program Files\EA Games"),
            new RegistrySource("Rockstar", "SOFTWARE\\WOW6432Node\\Rockstar Games", "InstallFolder", reg,
                new[] { "Launcher" }, null),
            new FolderSource(Settings.ScanFolders.ToArray()),
        };
    }

    /// <summary>Once, adds a "Games" folder at the root of each fixed drive to the
    /// folders that are looked through.</summary>
    private void SeedScanFolders()
    {
        // Runs only once. Folders the user later removes are not added back.
        if (Settings.ScanFoldersSeeded) return;

        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            var dir = Path.Combine(drive.RootDirectory.FullName, "Games");
            // A folder is added only if it exists and is not already listed, regardless of case.
            if (Directory.Exists(dir) && !Settings.ScanFolders.Contains(dir, StringComparer.OrdinalIgnoreCase))
                Settings.ScanFolders.Add(dir);
        }

        Settings.ScanFoldersSeeded = true;
        SettingsStore.Save(Settings);
    }

    /// <summary>Runs the discovery. Blocking; call it on a background thread. Never
    /// changes the list - <see cref="RunStartupScanAsync"/> is the same walk plus
    /// adding what is certain.</summary>
    public ScanResult RunScan()
    {
        var res = GameScanner.ScanAll(BuildSources(), Doc.Games.ToArray());
        // Each scan replaces the pending choices and errors rather than adding to them.
        PendingChoices = res.NeedsChoice;
        LastScanErrors = res.SourceErrors;
        foreach (var err in res.SourceErrors)
            Log.Log("scan: source problem: " + err);
        return res;
    }

    /// <summary>Runs a scan on a background thread and, when it finds something,
    /// adds the games it is sure about and leaves the rest to be chosen.</summary>
    public Task RunStartupScanAsync() => Task.Run(() =>
    {
        // The setting is read each time, so turning it off stops later startup scans.
        if (!Settings.ScanOnStartup) return;
        try
        {
            var res = RunScan();

            foreach (var found in res.New)
            {
                var entry = AddGame(ToEntry(found));
                Log.Log($"scan: added {entry.Name} ({found.Source})");
                _ = FetchArtAsync(entry);
            }

            // A game listed earlier without a name takes the name the scan found.
            foreach (var found in res.AlreadyAdded)
            {
                // Only results with a process and a non-empty name can name an existing game.
                if (found.ProcessName == null || found.Name.Length == 0) continue;
                // Looked up and named under the lock, as the window and the tick change the list.
                lock (_gate)
                {
                    var g = Doc.Games.FirstOrDefault(x =>
                        x.ProcessName.Equals(found.ProcessName, StringComparison.OrdinalIgnoreCase));
                    // Only games with an empty name are named. A name already given is never
                    // overwritten.
                    if (g == null || g.Name.Length != 0) continue;
                    g.Name = found.Name;
                    Save();
                }
                Log.Log($"scan: named {found.ProcessName} '{found.Name}'");
            }

            Log.Log($"scan: {res.New.Count} new, {res.NeedsChoice.Count} need a choice, " +
                    $"{res.AlreadyAdded.Count} already added");
            ScanCompleted?.Invoke(res);
        }
        catch (Exception ex) { Log.Log("scan failed: " + ex.Message); }
    });

    /// <summary>Makes a list entry out of a result. The source names the launcher,
    /// unless it was a plain folder.</summary>
    public static GameEntry ToEntry(DiscoveredGame g, string? exeOverride = null)
    {
        // With no path the exe is "", and the process name and launcher are worked out from that.
        var exe = exeOverride ?? g.ExePath ?? "";
        var (launcher, epic) = LauncherDetector.DetectLauncher(exe, g.SteamAppId);
        var category = LauncherDetector.DetectCategory(ExeResolver.ProcessNameOf(exe), exe);
        return new GameEntry
        {
            Name = g.Name,
            ProcessName = ExeResolver.ProcessNameOf(exe),
            ExePath = exe,
            SteamAppId = g.SteamAppId,
            Launcher = !string.IsNullOrEmpty(g.Source) && !g.Source.Equals("Folder", StringComparison.OrdinalIgnoreCase)
                ? g.Source
                : launcher,
            EpicAppName = epic,
            Category = category,
        };
    }

    /// <summary>First-run games list, from the old script and the known ones.</summary>
    private void FirstRunSeed()
    {
        // Runs once, and the flag is saved after seeding, so a crash part-way seeds again.
        if (Settings.FirstRunDone) return;

        var steam = SteamGames();
        foreach (var name in LegacyImport.ReadScript(LegacyScript))
        {
            var g = new GameEntry { Name = name, ProcessName = name };
            // A match takes Steam's name, path and app id in place of the bare process name.
            var found = FindExeInSteam(steam, name);
            if (found != null)
            {
                g.ExePath = found.Value.exe;
                g.SteamAppId = found.Value.appId;
                g.Name = found.Value.name;
            }
            AddGame(g);
        }

        // This is added only when the file is there.
        if (File.Exists(WardogsExe))
            AddGame(new GameEntry { Name = "WARDOGS", ProcessName = "WardogsClient-Win64-Shipping", ExePath = WardogsExe, SteamAppId = 1867240 });

        Settings.FirstRunDone = true;
        SettingsStore.Save(Settings);
        Log.Log($"first run: seeded {Doc.Games.Count} game(s)");

        // A game added from the old list has no picture yet.
        foreach (var g in Doc.Games.ToArray())
            _ = FetchArtAsync(g);
    }

    private static (string exe, int appId, string name)? FindExeInSteam(IReadOnlyList<SteamGame> steam, string processName)
    {
        foreach (var app in steam)
        {
            // The folder root is checked first, then Binaries\Win64 one folder down. The first app
            // that matches wins.
            var direct = Path.Combine(app.InstallDir, processName + ".exe");
            if (File.Exists(direct)) return (direct, app.AppId, app.Name);

            IEnumerable<string> subdirs;
            // A library folder that cannot be read is skipped, not treated as an error.
            try { subdirs = Directory.EnumerateDirectories(app.InstallDir); }
            catch { continue; }
            foreach (var sub in subdirs)
            {
                var nested = Path.Combine(sub, "Binaries", "Win64", processName + ".exe");
                if (File.Exists(nested)) return (nested, app.AppId, app.Name);
            }
        }
        return null;
    }
}

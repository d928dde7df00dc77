using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// The studio, as seen by the app. Starts the engine process in studio mode,
/// keeps it alive, holds the scene collection that every panel works on, and
/// exposes what the stream and the encoders need.
///
/// The collection that the panels edit is this object's. Every change from a
/// panel goes through Update, which normalizes, holds the edit, saves to disk,
/// and sends the fresh collection to the engine so the preview and the next
/// frame both show it.
/// </summary>
public sealed class StudioHost : IDisposable
{
    /// <summary>
    /// _gate guards the collection, the engine handle, the pipe writer and the restart list.
    /// _states and _controls have their own lock so the read thread never waits on _gate for them.
    /// </summary>
    private readonly AppServices _s;
    /// <summary>Made when the first engine starts, so building the host asks nothing of Windows.</summary>
    private JobObject? _job;
    private readonly object _gate = new();
    /// <summary>
    /// Times of automatic restarts in the last minute. Three of them within a minute stop the
    /// automatic restarts.
    /// </summary>
    private readonly List<DateTimeOffset> _restarts = new();
    private readonly System.Threading.Timer _gameTimer;
    private Process? _engine;
    private NamedPipeServerStream? _pipe;
    private StreamWriter? _out;
    private bool _disposed;
    private TaskCompletionSource<OutputReadyMessage>? _outputReady;
    private string _gameKey = "";
    private System.Threading.Timer? _saveTimer;
    private TaskCompletionSource<List<CameraInfo>>? _cameras;
    private readonly Dictionary<string, SourceStateMessage> _states = new();
    private readonly Dictionary<string, List<CameraControlInfo>> _controls = new();
    private int _talkiePid;
    private int _discordPid;

    /// <summary>The collection the panels edit. Replaced wholesale by Update.</summary>
    public StudioCollection Collection { get; private set; }

    /// <summary>Whether the engine can run here. Always true now that it's ours.</summary>
    public bool Available => true;

    /// <summary>Whether the engine process is up.</summary>
    public bool Running { get; private set; }

    /// <summary>Why the engine stopped for good, for the studio banner. Null while it's running.</summary>
    public string? Stopped { get; private set; }

    /// <summary>The last preview description from the engine, once it has launched.</summary>
    public ReadyMessage? Preview { get; private set; }

    /// <summary>The latest stats tick, for the studio's status line.</summary>
    public StatsMessage? LastStats { get; private set; }

    /// <summary>Per-source state as the engine reports it, read by the preview.</summary>
    public IReadOnlyDictionary<string, SourceStateMessage> States => _states;
    public event Action<string>? CameraControlsChanged;
    public event Action<string>? CameraFormatLearned;
    public event Action<ReadyMessage>? PreviewReady;
    public event Action<StatsMessage>? Stats;
    public event Action<MetersMessage>? Meters;
    public event Action<SourceStateMessage>? SourceState;
    public event Action<string>? Error;
    public event Action? RunningChanged;
    public event Action? SceneSwitched;

    /// <summary>
    /// Which process runs the studio. The app binary itself, in studio mode:
    /// the same exe, second argv. One app, two jobs.
    /// </summary>
    public static string EnginePath =>
        Environment.ProcessPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "SynoNia.exe");

    /// <summary>Talkie's process, reported to the engine for its audio.</summary>
    public int TalkiePid
    {
        // Setting the same pid again sends nothing. A new pid goes to the engine at once when it
        // runs, and in the start message otherwise.
        get => _talkiePid;
        set
        {
            if (value == _talkiePid)
            {
                return;
            }
            _talkiePid = value;
            if (Running)
            {
                Send(new AppMessage(Environment.ProcessId, value, _discordPid));
            }
        }
    }

    public int DiscordPid
    {
        get => _discordPid;
        set
        {
            if (value == _discordPid)
            {
                return;
            }
            _discordPid = value;
            if (Running)
            {
                Send(new AppMessage(Environment.ProcessId, _talkiePid, value));
            }
        }
    }

    /// <summary>Adds the Discord channel, muted, when the mix has none yet.</summary>
    public void EnsureDiscordChannel()
    {
        if (Collection.Audio.Any(a => a.Kind == AudioKind.Discord))
        {
            return;
        }
        // The check runs again inside Update, under the gate, so two callers racing past the first
        // check still add only one Discord channel.
        Update(c =>
        {
            if (c.Audio.All(a => a.Kind != AudioKind.Discord))
            {
                c.Audio.Add(new AudioChannel { Id = "discord", Kind = AudioKind.Discord, Muted = true, Effects = AudioEffects.Off() });
            }
        });
    }

    /// <summary>Passes a channel event to the engine's overlays.</summary>
    public void SendOverlayEvent(TwitchEvent e)
    {
        if (Running)
        {
            Send(new OverlayEventMessage(e));
        }
    }

    /// <summary>The folder the studio's media files live in.</summary>
    public static string MediaFolder => new DataLayout(App.DataDir).Media;

    public StudioHost(AppServices s)
    {
        _s = s;
        Collection = Load();
        // Created stopped; StartLocked arms it to poll every two seconds once the engine is up.
        _gameTimer = new System.Threading.Timer(_ => CheckGame(), null, Timeout.Infinite, Timeout.Infinite);
    }

    private StudioCollection Load()
    {
        try
        {
            var saved = _s.Docs.Read("studio");
            if (saved is not null)
            {
                return StudioJson.Deserialize(saved);
            }
        }
        catch (Exception ex)
        {
            _s.Log.Log("studio: the studio settings could not be read, starting from the defaults: " + ex.Message);
        }

        // First run: the Single scene at the stream's resolution.
        var o = _s.Stream.Profile.OutputFor(Destination.Twitch).Normalized();
        // Clamped first, then made even. Example: a height of 1081 becomes 1080, and 5000 becomes
        // 2160.
        int height = Math.Clamp(o.Height, 720, 2160) & ~1;
        int width = Math.Clamp(o.Width, 640, 5120) & ~1;
        return StudioDefaults.Create(width, height, o.Fps);
    }

    private void SaveSoon()
    {
        if (AppServices.IsSnapshot)
        {
            return;
        }
        // Each call pushes the save back another 800 ms, so a burst of edits ends in a single
        // write after the last one.
        _saveTimer ??= new System.Threading.Timer(_ => SaveNow(), null, Timeout.Infinite, Timeout.Infinite);
        _saveTimer.Change(800, Timeout.Infinite);
    }

    private void SaveNow()
    {
        if (AppServices.IsSnapshot)
        {
            return;
        }
        try
        {
            string json;
            // Serialized under the gate so the timer thread never reads a collection that Update
            // is halfway through replacing.
            lock (_gate) { json = StudioJson.Serialize(Collection); }
            _s.Docs.Write("studio", json);
        }
        catch (Exception ex)
        {
            _s.Log.Log("studio: the studio settings were not saved: " + ex.Message);
        }
    }

    /// <summary>Starts the engine, once. Later calls do nothing while it runs.</summary>
    public void EnsureStarted()
    {
        lock (_gate)
        {
            // Called under the gate, so two callers cannot start two engines. A disposed host
            // never starts again.
            if (_disposed || Running || !Available)
            {
                return;
            }
            Stopped = null;
            try
            {
                StartLocked();
            }
            catch (Exception ex)
            {
                _s.Log.Log("studio: the engine could not be started: " + ex.Message);
                Stopped = "The studio could not start: " + ex.Message;
                // The pipe of the failed start is closed, so the next start does not leak it.
                try { _pipe?.Dispose(); } catch { }
                _pipe = null;
            }
        }
        // Raised outside the lock so handlers can call back into the host without deadlocking.
        RunningChanged?.Invoke();
    }

    /// <summary>Clears the restart count and starts the engine if it is not running.</summary>
    public void Restart()
    {
        lock (_gate)
        {
            // A manual restart clears the crash history, so the next crashes get three automatic
            // restarts again.
            _restarts.Clear();
        }
        EnsureStarted();
    }

    private void StartLocked()
    {
        // The pid and a random suffix keep the pipe name apart from other running copies of the
        // app and from earlier engines.
        string pipeName = "melvitra-studio-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")[..8];

        // Owner-only so another user on the box cannot join this pipe and
        // drive the engine. The engine connects from this app's own exe (a
        // child of this process), so the same user is the only one that needs
        // to connect here.
        var ownerPipe = new PipeSecurity();
        ownerPipe.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            System.Security.Principal.WindowsIdentity.GetCurrent().User!,
            System.IO.Pipes.PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));

        // A single instance, so only one client can ever connect to this name.
        _pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ownerPipe);

        var engine = new ProcessStartInfo(EnginePath,
            "--studio --pipe " + pipeName + (AppServices.IsSnapshot ? " --no-camera --test-run" : ""))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        var p = Process.Start(engine) ?? throw new InvalidOperationException("no process");
        // Put into the job right away, so the engine is ended along with this app even if the app
        // dies before it can kill it.
        (_job ??= new JobObject()).Add(p);
        // Priority: the engine is the real-time thing for the streamer. Above
        // normal, not high. On its own cores from the CPU plan.
        try
        {
            if (_s.CpuPlan.MelvitraMask != 0)
            {
                // A mask of zero means no CPU plan, so the engine keeps the default affinity.
                p.ProcessorAffinity = (nint)_s.CpuPlan.MelvitraMask;
            }
            p.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (Exception ex)
        {
            _s.Log.Log("studio: affinity/priority not set: " + ex.Message);
        }
        p.EnableRaisingEvents = true;
        // stderr must be read continuously; a full stderr buffer would block the engine.
        p.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } t) { _s.Log.Log("studio engine: " + t); } };
        p.BeginErrorReadLine();
        // The process is passed in so OnExited can ignore an exit from an engine that was already
        // replaced.
        p.Exited += (_, _) => OnExited(p);

        // Connect, with a 15 second deadline.
        if (!_pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(15)))
        {
            // Killed so a process that never connected doesn't linger; its exit is ignored because
            // _engine is not set yet.
            try { p.Kill(); } catch { }
            throw new TimeoutException("the engine did not connect");
        }

        _engine = p;
        _out = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        var pipe = _pipe;
        new Thread(() => ReadLoop(pipe)) { IsBackground = true, Name = "studio host" }.Start();

        Running = true;
        // Clearing the key makes CheckGame send the current game to the new engine even when it
        // hasn't changed.
        _gameKey = "";
        // Order matters: the pids and the preview size go first, then the full collection, so the
        // first frame already has the scene.
        Send(new AppMessage(Environment.ProcessId, _talkiePid, _discordPid));
        Send(new PreviewMessage(1280, 720, 60));
        Send(new LoadMessage(Collection));
        CheckGame();
        _gameTimer.Change(2000, 2000);
        _s.Log.Log($"studio: engine started (pid {p.Id})");
    }

    private void OnExited(Process p)
    {
        bool restart;
        lock (_gate)
        {
            // Exits of replaced engines do nothing.
            if (p != _engine)
            {
                return; // an old, replaced process
            }
            int code = -1;
            try { code = p.ExitCode; } catch { }
            Running = false;
            _engine = null;
            Preview = null;
            try { _pipe?.Dispose(); } catch { }
            _pipe = null;
            _out = null;
            // Wakes a PrepareOutput that is waiting on this engine, instead of making it wait out
            // its 10 second timeout.
            _outputReady?.TrySetException(new IOException("the studio stopped"));
            if (_disposed)
            {
                return; // this was us shutting it down
            }
            _s.Log.Log($"studio: the engine ended (exit {code})");
            var now = DateTimeOffset.Now;
            // Only restarts in the last minute count. Example: restarts at 0 s, 20 s and 40 s mean
            // a fourth crash at 50 s stops the studio, while a crash at 70 s restarts it.
            _restarts.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
            restart = _restarts.Count < 3;
            if (restart)
            {
                _restarts.Add(now);
            }
            else
            {
                Stopped = "The studio stopped three times in a minute. Its log is in the app's data folder.";
            }
        }
        RunningChanged?.Invoke();
        if (restart)
        {
            // A short pause before restarting so an engine that crashes on launch doesn't spin.
            Thread.Sleep(500);
            EnsureStarted();
        }
    }

    /// <summary>Reads the engine's messages until the pipe goes.</summary>
    private void ReadLoop(NamedPipeServerStream pipe)
    {
        try
        {
            // leaveOpen: the pipe belongs to the host, which disposes it in OnExited or Dispose.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1 << 16, leaveOpen: true);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                var msg = StudioWire.Decode(line);
                switch (msg)
                {
                    case ReadyMessage r:
                        // The events below fire on this read thread. UI handlers must marshal to
                        // their own thread.
                        Preview = r;
                        PreviewReady?.Invoke(r);
                        StartupClock.Mark("stream engine ready");
                        break;
                    case StatsMessage st:
                        LastStats = st;
                        Stats?.Invoke(st);
                        break;
                    case MetersMessage me:
                        Meters?.Invoke(me);
                        break;
                    case SourceStateMessage s:
                        lock (_states) { _states[s.SourceId] = s; }
                        SourceState?.Invoke(s);
                        break;
                    case OutputReadyMessage o:
                        _outputReady?.TrySetResult(o);
                        break;
                    case ErrorMessage e:
                        _s.Log.Log("studio: " + e.Text);
                        Error?.Invoke(e.Text);
                        break;
                    case CamerasMessage cams:
                        _cameras?.TrySetResult(cams.Cameras);
                        break;
                    case SourceEventMessage ev:
                        // "controls:" carries that source's tunable settings.
                        if (ev.Event.StartsWith("controls:"))
                        {
                            try
                            {
                                // A malformed list is dropped, but listeners are still told so
                                // they can refresh.
                                var list = System.Text.Json.JsonSerializer.Deserialize<List<CameraControlInfo>>(ev.Event["controls:".Length..], StudioWire.Options) ?? new();
                                lock (_states) { _controls[ev.SourceId] = list; }
                            }
                            catch { }
                            CameraControlsChanged?.Invoke(ev.SourceId);
                            break;
                        }
                        // A camera format that gave no picture: remember it so
                        // the next launch and every connect skips it.
                        if (ev.Event.StartsWith("badformat:"))
                        {
                            string format = ev.Event["badformat:".Length..];
                            _s.Log.Log($"studio: {format} gives no picture on this camera, it is not used any more");
                            // Saved into the source's settings, so the bad format is persisted
                            // with the collection and reaches the engine on the LoadMessage that
                            // Update sends.
                            Update(c =>
                            {
                                var src = c.Source(ev.SourceId);
                                if (src is not null)
                                {
                                    src.Settings["badFormats"] = CameraModes.JoinFormats(
                                        CameraModes.ParseFormats(src.Get("badFormats", "")).Append(format));
                                }
                            });
                            CameraFormatLearned?.Invoke(ev.SourceId);
                            break;
                        }
                        // "ended" = a file source reached its end; switch to the
                        // scene set to follow it, if any.
                        if (ev.Event == "ended")
                        {
                            string? next;
                            lock (_gate)
                            {
                                // The collection is read under the gate; SwitchScene takes the
                                // gate again itself, so it is called after the lock is released.
                                next = VideoSettings.SceneAfterEnd(Collection, ev.SourceId);
                            }
                            if (next is not null)
                            {
                                _s.Log.Log("studio: the video ended, switching to the next scene");
                                SwitchScene(next);
                                SceneSwitched?.Invoke();
                            }
                        }
                        break;
                }
            }
        }
        catch
        {
            // The pipe is gone. OnExited already restarts or raises Stopped.
        }
    }

    /// <summary>The tunable settings a camera reported control ranges for.</summary>
    public IReadOnlyList<CameraControlInfo> CameraControlsOf(string sourceId)
    {
        lock (_states)
        {
            return _controls.GetValueOrDefault(sourceId) ?? new();
        }
    }

    // ---- the panels' API -------------------------------------------------

    /// <summary>Asks the engine which cameras it can see and waits for the list.</summary>
    public async Task<List<CameraInfo>> ListCamerasAsync(TimeSpan timeout)
    {
        EnsureStarted();
        if (!Running)
        {
            return new List<CameraInfo>();
        }
        var wait = new TaskCompletionSource<List<CameraInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the latest request gets the answer; an older waiter just times out with an empty
        // list.
        _cameras = wait;
        Send(new ListCamerasMessage());
        // A timeout returns an empty list, not an exception.
        return await Task.WhenAny(wait.Task, Task.Delay(timeout)) == wait.Task
            ? wait.Task.Result
            : new List<CameraInfo>();
    }

    /// <summary>Writes one message to the engine, if it is connected.</summary>
    private void Send(StudioMessage m)
    {
        try
        {
            lock (_gate)
            {
                // Written under the gate so lines from different threads never interleave on the
                // pipe. A null writer means no engine, and the message is dropped.
                _out?.WriteLine(StudioWire.Encode(m));
            }
        }
        catch (Exception ex)
        {
            _s.Log.Log("studio: message not sent: " + ex.Message);
        }
    }

    /// <summary>Applies a change, normalizes the collection, sends it and saves it soon.</summary>
    public void Update(Action<StudioCollection> change)
    {
        lock (_gate)
        {
            change(Collection);
            // The collection is replaced by the normalized copy. Holders of the old reference do
            // not see later edits.
            Collection = StudioJson.Normalize(Collection);
        }
        Send(new LoadMessage(Collection));
        SaveSoon();
        // A throwing handler can't undo an edit that is already applied, sent and scheduled for
        // saving.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>Fires after every collection change, for the preview and the live setup.</summary>
    public event Action? Changed;

    /// <summary>Makes a scene the on-air one.</summary>
    public void SwitchScene(string sceneId)
    {
        lock (_gate)
        {
            // An unknown scene id is ignored.
            if (Collection.Scenes.All(s => s.Id != sceneId))
            {
                return;
            }
            Collection.ProgramSceneId = sceneId;
        }
        Send(new SceneMessage(sceneId));
        SaveSoon();
    }

    /// <summary>
    /// Starts the engine for the stream and waits until its output is ready.
    /// The returned source carries the capture pipe and the resolution; the
    /// encoders take it like any other source.
    /// </summary>
    public CaptureSource PrepareOutput(int width, int height, int fps, IReadOnlyList<GpuEncodeTrack>? tracks = null)
    {
        EnsureStarted();
        if (!Running)
        {
            throw new InvalidOperationException(Stopped ?? "The studio is not running.");
        }
        // The canvas's draw rate follows the stream so a 30 fps output gets
        // 30 fresh frames instead of resampled 60.
        if (Collection.Canvas.Fps != fps)
        {
            // The running output is stopped before the fps changes, so the new output starts at
            // the new rate.
            StopOutput();
            Update(c => c.Canvas.Fps = fps);
            _s.Log.Log($"studio: draws at {fps} fps for this stream");
        }
        string id = Guid.NewGuid().ToString("N")[..10];
        string video = @"\\.\pipe\melvitra-studio-v-" + id;
        string audio = @"\\.\pipe\melvitra-studio-a-" + id;

        var wait = new TaskCompletionSource<OutputReadyMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _outputReady = wait;
        // Width and height go out even (NVENC wants that) and bounded.
        int w = Math.Clamp(width & ~1, 320, 5120);
        int h = Math.Clamp(height & ~1, 180, 2160);
        // Each GPU track gets its own pipe with the track index, under this output's id.
        var gpu = tracks?.Select((t, i) => t with { Pipe = @"\\.\pipe\melvitra-studio-e" + i + "-" + id }).ToList();
        Send(new OutputMessage(true, w, h, fps, video, audio, gpu));
        // Blocks the caller for up to 10 seconds, and fails sooner if the engine exits.
        if (!wait.Task.Wait(TimeSpan.FromSeconds(10)))
        {
            throw new TimeoutException("The studio did not get its output ready.");
        }
        if (gpu is not null)
        {
            if (wait.Task.Result.Encoded)
            {
                _s.Log.Log("studio: encodes on the graphics card: " + string.Join(" + ", gpu.Select(t => t.Describe)));
                var src = CaptureSource.FromStudio(w, h, video, audio, fps);
                return src with { StudioTracks = gpu };
            }
            // When GPU encoding fails, the output still goes ahead as raw frames on the same
            // pipes.
            _s.Log.Log("studio: NVENC could not start (" + wait.Task.Result.EncodeError + "), raw frames to FFmpeg instead");
        }
        return CaptureSource.FromStudio(w, h, video, audio, fps);
    }

    /// <summary>Stops the engine's video output so the next one starts at the right resolution.</summary>
    public void StopOutput()
    {
        if (Running) Send(new OutputMessage(false, 0, 0, 0, "", "", null));
    }

    /// <summary>Resizes the canvas and re-places the layers, using the sizes the sources reported.</summary>
    public void ChangeCanvas(int width, int height)
    {
        // The canvas is clamped to 640..5120 by 360..2160 and made even. Example: 1921x1081
        // becomes 1920x1080.
        int w = Math.Clamp(width, 640, 5120) & ~1;
        int h = Math.Clamp(height, 360, 2160) & ~1;
        Dictionary<string, (int, int)> known;
        lock (_states)
        {
            // Only sources that have reported a real size are included; the rest get null and are
            // placed without one.
            known = _states
                .Where(kv => kv.Value.Width > 0 && kv.Value.Height > 0)
                .ToDictionary(kv => kv.Key, kv => (kv.Value.Width, kv.Value.Height));
        }
        int oldWidth = Collection.Canvas.Width;
        int oldHeight = Collection.Canvas.Height;
        Update(c => Layout.Reshape(c, w, h, id => known.TryGetValue(id, out var size) ? size : default((int, int)?)));
        _s.Log.Log($"studio: canvas {oldWidth}x{oldHeight} -> {w}x{h}, layers re-placed");
    }

    /// <summary>The studio panel's one read of the games setting: which pinned game, and its live PID, is reported to the engine.</summary>
    private void CheckGame()
    {
        if (!Running)
        {
            return;
        }
        string name = "";
        int pid = 0;
        try
        {
            // The first listed game with a running process wins. Listing errors leave no game,
            // reported as an empty name with pid 0.
            foreach (var g in _s.Doc.Games.ToArray())
            {
                if (g.ProcessName.Length == 0)
                {
                    continue;
                }
                var procs = _s.Proc.FindByName(g.ProcessName);
                if (procs.Count > 0)
                {
                    name = g.ProcessName;
                    pid = procs[0].Pid;
                    break;
                }
            }
        }
        catch
        {
        }
        string key = name + "|" + pid;
        // Sent only when the game or its pid changes, not on every two-second tick.
        if (key == _gameKey)
        {
            return;
        }
        _gameKey = key;
        Send(new GameMessage(name, pid));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set before the pipe closes, so the engine's exit is seen as a shutdown and not
            // restarted.
            _disposed = true;
        }
        _gameTimer.Dispose();
        _saveTimer?.Dispose();
        // Saved right away, since the cancelled timer would otherwise drop a pending save.
        SaveNow();
        try
        {
            // Closing the pipe ends the engine's input; it then has two seconds to exit before it
            // is killed.
            _pipe?.Dispose();
        }
        catch
        {
        }
        try
        {
            var e = _engine;
            if (e is { HasExited: false })
            {
                if (!e.WaitForExit(2000))
                {
                    e.Kill();
                }
            }
        }
        catch
        {
        }
        _job?.Dispose();
    }
}

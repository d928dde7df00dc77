using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using SynoNia.Core;
using SynoNia.Core.Update;

namespace SynoNia.Services;

/// <summary>
/// The update service: owns checking, downloading, staging, and installing
/// app updates.
///
/// A newer eligible manifest arrives -> downloading -> staged -> installed as soon as
/// no stream and no voice call is live, or at the next launch.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly AppServices _s;
    private Timer? _timer;
    private int _busy; // interlocked
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);
    private volatile bool _waitingForStream;
    private Func<string?>? _page;

    /// <summary>Title and text for the toast shown a few seconds before the app closes
    /// to install a staged update.</summary>
    public Action<string, string>? Notify;

    public string Status { get; private set; } = "not checked yet";
    public event Action? StatusChanged;

    /// <summary>True when a downloaded update is on disk and ready to install.</summary>
    public bool HasStaged => StagedVersion.Length > 0 && File.Exists(_stagedFile);
    public string StagedVersion { get; private set; } = "";
    public event Action? StagedChanged;
    private string _stagedFile = "";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version CurrentVersion => typeof(UpdateService).Assembly
        .GetName().Version ?? new Version(0, 0, 0, 0);

    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public UpdateService(AppServices s) => _s = s;

    /// <summary>Fetches the manifest and, if an eligible update exists, downloads and
    /// stages it silently. Never prompts, never interrupts the stream.</summary>
    public async Task CheckAsync()
    {
        // Only one check or download runs at a time; a timer tick or window-open call that lands
        // while one is in flight returns at once instead of queueing.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _lastCheck = DateTimeOffset.UtcNow;
        try
        {
            SetStatus("checking…");
            string json;
            try
            {
                // A unique query so an intermediate cache can't serve a stale manifest.
                json = await _http.GetStringAsync(
                    _s.Settings.UpdateUrl + (_s.Settings.UpdateUrl.Contains('?') ? "&t=" : "?t=") + DateTime.UtcNow.Ticks);
            }
            catch (Exception ex)
            {
                SetStatus("check failed: " + ex.Message);
                _s.Log.Log("update check failed: " + ex.Message);
                return;
            }
            var m = UpdateManifest.Parse(json);
            var d = UpdateDecision.Decide(CurrentVersion, m, dryRun: false,
                autoUpdateEnabled: _s.Settings.AutoUpdate,
                streamActive: StreamIsLive(),
                currentBetaNumber: Edition.BetaNumber);
            _s.Log.Log("update check: " + d.Reason);
            switch (d.Action)
            {
                case UpdateAction.UpToDate:
                    SetStatus($"{d.Reason} · checked {DateTime.Now:HH:mm}");
                    break;
                case UpdateAction.Defer:
                    SetStatus(d.Reason);
                    _waitingForStream = true;
                    // A deferred result pushes the next check back to ten minutes, then resumes
                    // the normal five-minute cadence.
                    _timer?.Change(TimeSpan.FromMinutes(10), CheckEvery);
                    break;
                case UpdateAction.StageAndInstall:
                    await StageAsync(m!);
                    break;
            }
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void Start()
    {
        // The first check waits 12 seconds after start, then repeats every five minutes; the
        // callback discards the task, so failures surface only through Status and the log.
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(12), CheckEvery);
        _s.Stream.Changed += OnStreamChanged;
        _s.Talkie.VoiceChanged += OnStreamChanged;
        _s.Discord.Changed += OnStreamChanged;
    }

    private void OnStreamChanged()
    {
        // Stream, Talkie and Discord changes all land here; it acts only when something was
        // deferred and every one of them is now quiet.
        if (!_waitingForStream || StreamIsLive() || _s.InACall) return;
        _waitingForStream = false;
        // With nothing staged yet, the deferred check is brought forward to 20 seconds from now.
        if (HasStaged) _ = InstallWhenItSuitsAsync();
        else _timer?.Change(TimeSpan.FromSeconds(20), CheckEvery);
    }

    public void CheckWhenTheWindowOpens()
    {
        // Skips when an update already waits on disk or a check ran under a minute ago, so
        // reopening the window repeatedly doesn't refetch the manifest.
        if (HasStaged || DateTimeOffset.UtcNow - _lastCheck < TimeSpan.FromMinutes(1)) return;
        _ = CheckAsync();
    }

    private async Task StageAsync(UpdateManifest m)
    {
        string tmp = Path.Combine(_s.DataDir, "updates");
        string? target = UpdateTarget(tmp, m.File);
        string v = UpdateDecision.Short(m.Version, m.Beta);
        if (target is null)
        {
            SetStatus("download failed: the update file lies outside the updates folder");
            _s.Log.Log("update download failed: file name '" + m.File + "' lies outside the updates folder");
            return;
        }
        // A file already on disk with the right size and hash is reused, so a second check of the
        // same release skips the download.
        if (!UpdateDownloader.VerifyFile(target, m.Size, m.Sha256))
        {
            try
            {
                SetStatus($"downloading {v}…");
                using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                await new UpdateDownloader(dl).DownloadAsync(
                    m.Url, target, m.Size, m.Sha256,
                    new Progress<double>(p => SetStatus($"downloading {v} {p:P0}")), CancellationToken.None);
            }
            catch (Exception ex)
            {
                SetStatus($"download failed: {ex.Message}");
                _s.Log.Log($"update download failed: {ex.Message}");
                return;
            }
        }
        _stagedFile = target;
        StagedVersion = v;
        _s.Log.Log($"update: {v} is downloaded and ready to install ({target})");
        SetStatus($"{v} is ready · press Install update");
        // Listener exceptions are swallowed so a faulty subscriber can't stop the install that
        // follows.
        try { StagedChanged?.Invoke(); } catch { }
        // Install as soon as it's safe, between streams, never mid-stream. If the stream is
        // live right now we wait for Changed; otherwise go in a few quiet seconds from now.
        await InstallWhenItSuitsAsync();
    }

    public async Task InstallWhenItSuitsAsync()
    {
        if (!HasStaged || !_s.Settings.AutoUpdate) return;
        if (StreamIsLive() || _s.InACall)
        {
            SetStatus(StreamIsLive() ? $"{StagedVersion} is ready and waits for the stream to end"
                                     : $"{StagedVersion} is ready and waits until your voice call ends (Talkie or Discord)");
            _waitingForStream = true;
            return;
        }
        try { Notify?.Invoke("Updating to " + StagedVersion, "MELVITRA HQ closes for a few seconds and comes back on the same page."); } catch { }
        await Task.Delay(TimeSpan.FromSeconds(4));
        // Rechecked after the four-second warning; if a stream or call began meanwhile, the update
        // stays staged and this call returns without setting the waiting flag.
        if (StreamIsLive() || _s.InACall) return; // a stream started during the warning: try later
        // Reopens on the page the window reports, falling back to "talkie" when no source is set
        // or it returns null.
        await InstallStagedAsync(_page?.Invoke() ?? "talkie");
    }

    /// <summary>The main window tells us what's on screen, so the reopen after an update
    /// can put the user back there.</summary>
    public void SetPageSource(Func<string?> page) => _page = page;

    /// <summary>Checks for an update at startup and installs it behind the loading screen.
    /// Returns true if an update was installed.</summary>
    public async Task<bool> UpdateAtStartupAsync(bool showWindowAfter, Action<string, int> step)
    {
        if (!_s.Settings.AutoUpdate) return false;
        try
        {
            var manifestUrl = _s.Settings.UpdateUrl;
            // A unique query makes every start read the server's current file.
            string json;
            // The manifest fetch at startup is cut off after five seconds so a slow server can't
            // hold the loading screen.
            using (var quick = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                json = await _http.GetStringAsync(manifestUrl + (manifestUrl.Contains('?') ? "&t=" : "?t=") + DateTime.UtcNow.Ticks, quick.Token);
            _lastCheck = DateTimeOffset.UtcNow;
            var m = UpdateManifest.Parse(json);
            var d = UpdateDecision.Decide(CurrentVersion, m, dryRun: false,
                autoUpdateEnabled: _s.Settings.AutoUpdate,
                streamActive: false, // nothing runs at startup
                currentBetaNumber: Edition.BetaNumber);
            _s.Log.Log("update at start: " + d.Reason);
            if (d.Action != UpdateAction.StageAndInstall || m is null) return false;
            if (!m.StartupInstall)
            {
                _s.Log.Log("update at start: switched off on the server (startup: off), it goes in while the app runs");
                return false;
            }
            string v = UpdateDecision.Short(m.Version, m.Beta);
            // One try per version within 15 minutes, not one per boot: if the staged file
            // doesn't survive the restart, this release would otherwise endlessly update and reopen.
            string marker = Path.Combine(_s.DataDir, "updates", "tried-at-start.txt");
            try
            {
                // The marker holds the version and its write time; the same version tried under 15
                // minutes ago means the last startup install didn't take, so the app starts as it
                // is.
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == v
                    && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromMinutes(15))
                {
                    _s.Log.Log("update at start: " + v + " was tried a moment ago, the app starts as it is");
                    return false;
                }
            }
            catch { }
            // Written before the install, so a reboot loop meets the marker on the next start;
            // failures here are ignored.
            try { Directory.CreateDirectory(Path.GetDirectoryName(marker)!); File.WriteAllText(marker, v); } catch { }
            string target = UpdateTarget(Path.Combine(_s.DataDir, "updates"), m.File)
                ?? throw new InvalidDataException("the update file lies outside the updates folder");
            if (!UpdateDownloader.VerifyFile(target, m.Size, m.Sha256))
                await DownloadOnLoadingScreenAsync(m.Url, target, m.Size, m.Sha256, v, step);
            _stagedFile = target;
            StagedVersion = v;
            step("Installing " + v + "…", 90);
            _s.Log.Log("update at start: installing " + v + " before the window opens" + (showWindowAfter ? "" : " (back in the tray after)"));
            // Without a window to show, no resume page is written and the app comes back in the
            // tray.
            await InstallStagedAsync(showWindowAfter ? "home" : null);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including the path check or a capped download, leaves the current
            // version running rather than blocking startup.
            _s.Log.Log("update at start: skipped (" + ex.Message + "), the app starts as it is");
            return false;
        }
    }

    /// <summary>Startup download with live progress on the loading screen, capped at three
    /// minutes so a hung mirror can't stall a boot.</summary>
    public static async Task DownloadOnLoadingScreenAsync(string url, string target, long size, string sha256, string v, Action<string, int> step)
    {
        step("Downloading " + v + "…", 56);
        using var dlClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        using var cap = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        int shown = -1;
        await new UpdateDownloader(dlClient).DownloadAsync(url, target, size, sha256,
            new Progress<double>(p =>
            {
                // Progress p runs 0..1; the bar spans 56 to 84, so half done reads 50 % at
                // position 70.
                int pct = (int)(p * 100);
                if (pct == shown) return; // one redraw per percent, not per read
                shown = pct;
                step($"Downloading {v}… {pct} %", 56 + (int)(p * 28));
            }), cap.Token);
    }

    /// <summary>Writes the resume breadcrumb, starts the setup exe after a short delay and
    /// shuts the app down, so it reopens on the page the user was on.</summary>
    public async Task InstallStagedAsync(string? page)
    {
        if (!HasStaged) return;
        var installer = _stagedFile; var ver = StagedVersion;
        // The breadcrumb is written only when there is a page to return to; a write failure never
        // stops the install.
        if (page is not null) try { _s.Docs.Write("resume", $"{{\"page\":\"{page}\",\"at\":\"{DateTimeOffset.UtcNow:o}\"}}"); } catch { }
        _s.Log.Log("update: installing " + ver + " from " + installer);
        SetStatus("installing " + ver + "…");
        // ping -n 3 bridges the app shutting down before the installer takes over.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c ping 127.0.0.1 -n 3 >nul & \"" + installer + "\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL")
        { UseShellExecute = false, CreateNoWindow = true });
        // Shut the app down so the installer can replace the files.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Set before Shutdown so other code can tell an update exit from a normal one.
            App.IsShuttingDown = true;
            Application.Current.Shutdown();
        });
    }

    /// <summary>Reads and clears the breadcrumb: which page to reopen after an update,
    /// or null if there's none or it's too old to trust (10 minutes = a real update flow).</summary>
    public static string? PageToResume(Core.Storage.IDocs docs)
    {
        try
        {
            var json = docs.Read("resume");
            if (json is null) return null;
            // Deleted before parsing so a malformed or stale breadcrumb is consumed once and never
            // reopens a page twice.
            docs.Delete("resume");
            // Page names are limited to 1 to 20 lowercase letters and hyphens; anything else
            // yields null.
            var page = Regex.Match(json, "\"page\"\\s*:\\s*\"([a-z-]{1,20})\"");
            var t = Regex.Match(json, "\"at\"\\s*:\\s*\"([^\"]{1,40})\"").Groups[1].Value;
            if (!page.Success || !DateTimeOffset.TryParse(t, out var at)) return null;
            // Long enough to survive a setup that takes a while: the resume has to
            // survive the install, not die inside it.
            return DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(10)
                ? page.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A retrying stream counts as live so an install never lands between a drop and its reconnect.
    /// </summary>
    private bool StreamIsLive() => _s.Stream.Engine.IsBusy || _s.Stream.IsRetrying;

    /// <summary>The path of an update file inside the updates folder, or null if the
    /// name would put it anywhere else.</summary>
    private static string? UpdateTarget(string dir, string file)
    {
        string target = Path.Combine(dir, file);
        // The root ends in a separator, so a sibling such as "updates2" can't pass the prefix
        // test, and the length check rejects the folder itself.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(target);
        // Comparison ignores case, matching Windows paths; names like "..\x" resolve outside and
        // return null.
        return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? target : null;
    }

    private void SetStatus(string s) { Status = s; try { StatusChanged?.Invoke(); } catch { } }

    public void Dispose()
    {
        try { _s.Stream.Changed -= OnStreamChanged; } catch { }
        try { _s.Talkie.VoiceChanged -= OnStreamChanged; } catch { }
        try { _s.Discord.Changed -= OnStreamChanged; } catch { }
        _timer?.Dispose();
        _http.Dispose();
    }
}

using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using SynoNia.Core.Checkup;
using SynoNia.Core.Storage;
using SynoNia.Streaming;
using SynoNia.Win32;
using SynoNia.Core.Drivers;
using Microsoft.Win32;

namespace SynoNia.Services;

/// <summary>
/// Holds the Checkup's judgment and its judge together. <see cref="RefreshAsync"/>
/// gathers the facts and runs the one judge; <see cref="ApplyAsync"/> carries out a one-click
/// fix and records what stood before it so the Undo on the result has something to put back.
/// </summary>
public sealed class CheckupService
{
    /// <summary>Current-user key. Auto Game Mode lives here, a DWORD naming 1 or 0.</summary>
    private const string GameBarKey = @"Software\Microsoft\GameBar";

    private readonly AppServices _s;
    private HashSet<string>? _bootTweaks;
    private SystemFacts? _facts;
    private readonly DriverFeedClient _feedClient;
    /// <summary>Gathers the facts, given the boot tweaks known so far: this machine's, unless a
    /// source was given in their place.</summary>
    private readonly Func<HashSet<string>?, SystemFacts> _readFacts;
    public CheckupJournal Journal { get; }

    /// <summary>The answer the screen last showed, empty before any.</summary>
    public IReadOnlyList<CheckResult> Results { get; private set; } = [];
    public DateTime? CheckedAt { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// One refresh at a time: RefreshAsync holds it for the whole gather and judge.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The dot stands while something needs a hand or driver news waits, unless the
    /// pilot switched it off.</summary>
    public bool ShowDot => Journal.ShowDot &&
        (CheckupRules.NeedsAttention(Results) || CheckupRules.HasDriverNews(Results));

    /// <summary>True when something needs a hand, not just driver news.</summary>
    public bool DotIsUrgent => CheckupRules.NeedsAttention(Results);

    /// <summary>The facts the last check gathered, or null before any.</summary>
    public SystemFacts? Facts => _facts;

    public CheckupService(AppServices s, Func<HashSet<string>?, SystemFacts>? readFacts = null)
    {
        _s = s;
        _readFacts = readFacts ?? (boot => SystemFactsReader.Read(s.Topology, s.Gpu, boot) with
        {
            Drivers = ReadDrivers(),
            AmdCpu = InstalledDriversReader.IsAmdCpu()
        });
        Journal = CheckupJournal.Load(s.Docs);
        _feedClient = new DriverFeedClient(s.Docs, s.Log.Log);
    }

    /// <summary>Gather, judge, hold the answer. The bundled driver feed is read here too unless
    /// the pilot switched driver notices off.</summary>
    public async Task RefreshAsync()
    {
        await _gate.WaitAsync();
        try
        {
            DriverFeed? feed = null;
            if (Journal.DriverNotices)
            {
                // Reading the bundled feed touches the disk, so it runs off the caller's thread.
                var bundled = await Task.Run(() => DriverFeedBundleLocator.Read(_s.DataDir));
                feed = _feedClient.Current(bundled);
                // Fire and forget: the network refresh does not delay this check; this run uses
                // what Current returned.
                _ = _feedClient.Refresh();
            }
            // The boot tweaks known so far are passed in; they stay null until the helper has read
            // them.
            _facts = await Task.Run(() => _readFacts(_bootTweaks) with
            {
                Feed = feed,
                DriverNoticesOn = Journal.DriverNotices,
            });
            CheckedAt = DateTime.Now;
            // Runs inside the gate, so Results and _facts change together.
            Judge();
        }
        finally { _gate.Release(); }
    }

    /// <summary>The installed drivers, or null when they cannot be read.</summary>
    private static InstalledDrivers? ReadDrivers()
    {
        try { return InstalledDriversReader.Read(); }
        catch { return null; }   // a driver read failure just means no driver rules this time
    }

    /// <summary>The pilot switched the dot on or off.</summary>
    public void SetShowDot(bool show)
    {
        Journal.ShowDot = show;
        Save();
        Changed?.Invoke();
    }

    /// <summary>The pilot switched driver notices on or off; the check runs again at once.</summary>
    public async Task SetDriverNoticesAsync(bool on)
    {
        // An unchanged setting neither saves nor triggers a new check.
        if (Journal.DriverNotices == on) return;
        Journal.DriverNotices = on;
        Save();
        await RefreshAsync();
    }

    /// <summary>The one judge run, on the last facts with the current boot tweaks and crash
    /// horizon.</summary>
    private void Judge()
    {
        if (_facts == null) return;
        // Judging again without gathering: the last facts with the current boot tweaks and crash
        // horizon overlaid.
        var facts = _facts with
        {
            BootTweaksPresent = _bootTweaks,
            CrashesSeenUntil = Journal.CrashesSeenUntil
        };
        // The keys in Undo tell the rules which items were fixed here and can be undone.
        Results = CheckupRules.Evaluate(facts, Journal.Ignored, Journal.Undo.Keys.ToHashSet());
        Changed?.Invoke();
    }

    /// <summary>The pilot ignored an item or took that back.</summary>
    public void SetIgnored(string id, bool ignored)
    {
        // Add and Remove report whether the set changed, so a repeated click neither saves nor
        // judges again.
        if (ignored ? Journal.Ignored.Add(id) : Journal.Ignored.Remove(id))
        {
            Save();
            Judge();
        }
    }

    /// <summary>The pilot put the driver crashes behind them (or took them back); the
    /// judgment follows at once rather than on the next check.</summary>
    public void ClearCrashes(bool clear)
    {
        // Clearing sets the horizon to now; taking it back sets null so every earlier crash counts
        // again.
        Journal.CrashesSeenUntil = clear ? DateTimeOffset.Now : null;
        _s.Log.Log(clear ? "checkup: driver crash list cleared" : "checkup: earlier driver crashes count again");
        Save();
        Judge();
    }

    /// <summary>Opens a Windows tool; eventviewer:system opens the Event Viewer on its System log.
    /// The returned string is an error to show, null otherwise.</summary>
    public string? OpenTool(string tool)
    {
        try
        {
            // Any other tool name does nothing and reports no error.
            if (tool == "eventviewer:system")
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "eventvwr.exe"), "/c:System") { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private void Save()
    {
        if (AppServices.IsSnapshot) return;    // the agent's look must not touch the journal
        // A failed save is only logged; the change still holds in memory for this run.
        try { Journal.Save(_s.Docs); }
        catch (Exception ex) { _s.Log.Log("checkup: journal not saved: " + ex.Message); }
    }

    /// <summary>Runs what the Checkup proposed: a normal link, a settings page, or a one-click
    /// fix. The returned string is an error to show, null on success.</summary>
    public async Task<string?> RunActionAsync(CheckResult item)
    {
        try
        {
            switch (item.Action)
            {
                case CheckAction.OpenLink:
                    // A link failing the scheme check is dropped silently with no error.
                    if (item.LinkUri is { } link && IsSafeLink(link))
                    {
                        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                        return null;
                    }
                    return null;

                case CheckAction.AdminCheck:
                    if (item.Id == "boottweaks")
                    {
                        // Re-read and show what is set now; a change since the last check
                        // puts that right too.
                        var read = await RunHelperAsync("bcd-read", "");
                        if (!read.Ok) return read.Error;
                        // A null list from the helper becomes an empty set, meaning read and none
                        // present.
                        _bootTweaks = [.. read.Tweaks ?? []];
                        Judge();
                    }
                    return null;

                case CheckAction.Fix:
                    var error = await ApplyAsync(item.Id);
                    // Checks again even after a failed fix, so the screen reflects what actually
                    // happened.
                    await RefreshAsync();
                    return error;

                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            _s.Log.Log($"checkup: {item.Id} failed: {ex.Message}");
            return ex.Message;
        }
    }

    /// <summary>https or an OS settings or store link only, so a forged row can name no program.</summary>
    private static bool IsSafeLink(string uri) =>
        uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("ms-settings:", StringComparison.Ordinal) ||
        uri.StartsWith("ms-windows-store://", StringComparison.Ordinal) ||
        uri.StartsWith("windowsdefender://", StringComparison.Ordinal);

    private async Task<string?> ApplyAsync(string id)
    {
        switch (id)
        {
            case "gamemode":
                // Current user, no elevation.
                Remember(id, RegistryDword.Set(Registry.CurrentUser, GameBarKey, "AutoGameModeEnabled", 1));
                _s.Log.Log("checkup: Game Mode switched on");
                return null;

            case "powerplan":
                // The current plan is read first; without it there would be nothing to put back,
                // so nothing is switched.
                var (planGuid, planName) = SystemFactsReader.ReadPowerPlan();
                if (planGuid is not { } guid) return "The active power plan could not be read.";
                if (!SystemFactsReader.SetPowerPlan(CheckupRules.BalancedPlan))
                    return "Windows refused to switch the power plan.";
                Remember(id, guid.ToString());
                _s.Log.Log($"checkup: power plan \"{planName}\" -> Balanced");
                return null;

            case "hags":
                var hags = await RunHelperAsync("hags-on", "");
                if (!hags.Ok) return hags.Error;
                // "missing" records that the value did not exist before, for the helper's undo to
                // act on.
                Remember(id, hags.Previous ?? "missing");
                _s.Log.Log("checkup: GPU scheduling switched on (restart needed)");
                return null;

            case "boottweaks":
                var bcd = await RunHelperAsync("bcd-remove", "");
                if (!bcd.Ok) return bcd.Error;
                // After removal none are known present, without reading them again.
                _bootTweaks = [];
                // Undo is recorded only when something was removed; an empty list leaves nothing
                // to restore.
                if (bcd.Tweaks is { Count: > 0 }) Remember(id, string.Join(',', bcd.Tweaks));
                _s.Log.Log("checkup: removed boot timer tweaks: " + string.Join(", ", bcd.Tweaks ?? []));
                return null;

            default:
                return "This item has no fix.";
        }
    }

    /// <summary>Restores the value the last fix recorded; the Undo on the result row.</summary>
    public async Task<string?> UndoAsync(string id)
    {
        // No recorded value means nothing to undo, returned as success.
        if (!Journal.Undo.TryGetValue(id, out var before)) return null;
        try
        {
            switch (id)
            {
                case "gamemode":
                    RegistryDword.Restore(Registry.CurrentUser, GameBarKey, "AutoGameModeEnabled", before);
                    break;
                case "powerplan":
                    if (!(Guid.TryParse(before, out var guid) && SystemFactsReader.SetPowerPlan(guid)))
                        return "Windows refused to switch back to the earlier power plan.";
                    break;
                case "hags":
                    var hags = await RunHelperAsync("hags-undo", before);
                    if (!hags.Ok) return hags.Error;
                    break;
                case "boottweaks":
                    var bcd = await RunHelperAsync("bcd-restore", before);
                    if (!bcd.Ok) return bcd.Error;
                    // The recorded list was joined with commas, e.g. "a,b" becomes {a, b}.
                    _bootTweaks = [.. before.Split(',')];
                    break;
                default:
                    return null;
            }
            // The record is dropped only after a successful restore; a failure keeps it for
            // another try.
            Journal.Undo.Remove(id);
            Save();
            _s.Log.Log($"checkup: {id} put back to {before}");
            await RefreshAsync();
            return null;
        }
        catch (Exception ex)
        {
            _s.Log.Log($"checkup: undo of {id} failed: {ex.Message}");
            return ex.Message;
        }
    }

    private void Remember(string id, string previous)
    {
        // TryAdd keeps the first recorded value, so a second fix before any Undo cannot overwrite
        // the true original.
        Journal.Undo.TryAdd(id, previous);
        Save();
    }

    /// <summary>
    /// Runs the helper as administrator with --checkup &lt;job&gt;. A refused permission prompt
    /// cancels cleanly (Win32Exception 1223) and nothing was done. The helper writes its answer
    /// to a file, which is read back and deleted.
    /// </summary>
    private async Task<AdminResult> RunHelperAsync(string job, string value)
    {
        var exe = SensorHelper.AdminExe(_s.DataDir);
        if (exe == null)
            return new(false, "This build of MELVITRA HQ has no helper program.", null, null);
        var outFile = new DataLayout(_s.DataDir).CheckupResult;
        Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
        // An old answer file is removed first, so a stale one is never read as this run's result.
        try { File.Delete(outFile); } catch { }

        // Quotes are stripped and trailing backslashes trimmed so the value stays one quoted
        // argument; a backslash before the closing quote would escape it.
        var safeValue = value.Replace("\"", "").TrimEnd('\\');
        var arguments = $"--checkup {job}" + (safeValue.Length > 0 ? " \"" + safeValue + "\"" : "") +
            $" --out \"{outFile}\"";
        try
        {
            var psi = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            if (p == null) return new(false, "The helper did not start.", null, null);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Waits at most 60 seconds; the timeout ends the wait only, the helper process is not
            // stopped.
            await p.WaitForExitAsync(cts.Token);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new(false, "Cancelled: Windows' permission question was answered with No.", null, null);
        }
        catch (OperationCanceledException)
        {
            return new(false, "The helper did not answer within a minute.", null, null);
        }

        try
        {
            // No file means the helper ended without writing an answer.
            return File.Exists(outFile)
                ? AdminResult.Parse(await File.ReadAllTextAsync(outFile))
                : new AdminResult(false, "The helper gave no answer.", null, null);
        }
        finally { try { File.Delete(outFile); } catch { } }
    }
}

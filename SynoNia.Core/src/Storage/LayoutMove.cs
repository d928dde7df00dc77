using System.IO;
using System.Text.RegularExpressions;

namespace SynoNia.Core.Storage;

/// <summary>
/// Moves what an older version kept in odd places into DataLayout's places,
/// and throws out the left-overs no version wants any more.
///
/// A folder is plain data to the browser writing into it; ending the
/// browser is how it stops. A move is retried until the patience runs out;
/// what stays waits for the next start, and nothing is lost meanwhile.
///
/// Best effort throughout: a running program has its files locked, and
/// the answer to that is to do it again next start, not to fail startup.
/// </summary>
public static partial class LayoutMove
{
    /// <summary>What actually happened, for the one line the log keeps.</summary>
    public sealed record Result(int Moved, int Removed, int Waiting);

    /// <param name="dataDir">the data folder</param>
    /// <param name="current">this program's version: what it leaves behind</param>
    /// <param name="endBrowsersIn">ends browser processes running from a folder; returns how many it ended</param>
    /// <param name="log">the pinner's log line</param>
    /// <param name="patience">how long to keep retrying while something is still locked</param>
    public static Result Run(string dataDir, Version current,
        Func<string, int>? endBrowsersIn, Action<string> log, TimeSpan? patience = null)
    {
        var wait = patience ?? TimeSpan.FromSeconds(6);
        int moved = 0, removed = 0, waiting = 0;
        // A missing data folder means a first start: nothing to move or clear.
        if (!Directory.Exists(dataDir)) return new Result(0, 0, 0);

        // 1. Folders: move, or leave for the next start if something holds them.
        foreach (var (from, to) in DataLayout.Moves.Folders)
        {
            var oldPath = Path.Combine(dataDir, from);
            var newPath = Path.Combine(dataDir, to);
            if (!Directory.Exists(oldPath)) continue;
            // When both exist the new one is in use, so the old one is left alone and not counted
            // as waiting.
            if (Directory.Exists(newPath))
            {
                log($"tidy-up: {from} and {to} both exist; {to} is used, {from} stays");
                continue;
            }
            if (TryMoveFolder(oldPath, newPath, endBrowsersIn, wait, out var why))
            {
                moved++;
                log($"tidy-up: {from} -> {to}");
            }
            else
            {
                waiting++;
                log($"tidy-up: {from} stays for now ({why}); the next start moves it");
            }
        }

        // 2. Files. Where the new name already exists (the program may have written
        //    a fresh one this start), the old one is dropped.
        foreach (var (from, to) in DataLayout.Moves.Files)
        {
            var oldFile = Path.Combine(dataDir, from);
            var newFile = Path.Combine(dataDir, to);
            if (!File.Exists(oldFile)) continue;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newFile)!);
                // Deleting the old file also counts as moved, since its place is already taken.
                if (File.Exists(newFile)) File.Delete(oldFile);
                else File.Move(oldFile, newFile);
                moved++;
                log($"tidy-up: {from} -> {to}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                waiting++;
                log($"tidy-up: {from} stays for now ({ex.Message})");
            }
        }

        // 3. Things that existed once and are no longer made. A locked one
        //    stays and goes at the next start.
        foreach (var junk in DataLayout.Moves.JunkFolders)
        {
            var path = Path.Combine(dataDir, junk);
            // A linked folder belongs to somebody else; it is never emptied or removed from here.
            if (!Directory.Exists(path) || DataFolders.IsLink(path)) continue;
            // The old browser on that folder may still be running; it holds the files.
            if (junk == "studio-web-test") endBrowsersIn?.Invoke(path);
            if (TryDelete(() => Directory.Delete(path, recursive: true), log, junk)) removed++;
        }
        foreach (var junk in DataLayout.Moves.JunkFiles)
        {
            var path = Path.Combine(dataDir, junk);
            if (File.Exists(path) && TryDelete(() => File.Delete(path), log, junk)) removed++;
        }
        // Temp files left by an interrupted write, and crash dumps older than two weeks.
        foreach (var file in SafeFiles(dataDir))
        {
            var name = Path.GetFileName(file);
            bool interrupted = name.EndsWith(".json.tmp", StringComparison.OrdinalIgnoreCase);
            // For example, a dump written fifteen days ago goes, and one written thirteen days ago
            // stays.
            bool old = name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(14);
            if ((interrupted || old) && TryDelete(() => File.Delete(file), log, name)) removed++;
        }
        foreach (var file in SafeFiles(Path.Combine(dataDir, "updates")))
        {
            // Superseded installers: the ones of this version or an older one.
            var m = SetupName().Match(Path.GetFileName(file));
            // An installer for a newer version than this one is kept, as it may still be wanted; a
            // name that does not parse is kept too.
            if (m.Success && Version.TryParse(m.Groups[1].Value, out var v) && v <= current
                && TryDelete(() => File.Delete(file), log, "updates\\" + Path.GetFileName(file))) removed++;
        }
        var updates = Path.Combine(dataDir, "updates");
        // Only an empty updates folder is removed; a kept newer installer keeps it.
        try { if (Directory.Exists(updates) && !Directory.EnumerateFileSystemEntries(updates).Any()) Directory.Delete(updates); }
        catch { /* best effort */ }

        // A run that only found waiting items logs nothing here; each one already logged its own
        // line.
        if (moved + removed > 0)
            log($"tidy-up: {moved} moved, {removed} left-overs removed{(waiting > 0 ? $", {waiting} waiting for the next start" : "")}");
        return new Result(moved, removed, waiting);
    }

    private static bool TryMoveFolder(string from, string to, Func<string, int>? endBrowsersIn, TimeSpan patience, out string? why)
    {
        why = null;
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        var until = DateTime.UtcNow + patience;
        bool askedForClosing = false;
        while (true)
        {
            try { Directory.Move(from, to); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                why = ex.Message;
                // Browsers are ended once, on the first failure only; later retries just wait.
                if (!askedForClosing && endBrowsersIn != null) { askedForClosing = true; endBrowsersIn(from); }
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(300);
            }
        }
    }

    private static bool TryDelete(Action delete, Action<string> log, string what)
    {
        try { delete(); log("tidy-up: left-over removed: " + what); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"tidy-up: {what} could not be removed ({ex.Message})");
            return false;
        }
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // A missing or unreadable folder gives no files rather than an error.
        try { return Directory.GetFiles(dir); } catch { return Array.Empty<string>(); }
    }

    [GeneratedRegex(@"^MELVITRA_(?:HQ|X3D_Pinner)_Setup_(\d+\.\d+\.\d+)\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex SetupName();
}

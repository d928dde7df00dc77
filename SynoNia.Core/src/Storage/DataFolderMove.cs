using System.IO;

namespace SynoNia.Core.Storage;

/// <summary>
/// Moves the data folder as a whole, on disk only; to another drive it is
/// copied and then deleted.
///
/// A link is left at the old place wherever the caller can make one.
///
/// Any browser still running from the old folder is ended first; the
/// wait for the folder can be long because one of them may still hold it.
/// A folder that is still locked when the wait runs out is left as it is
/// and is offered again at the next start.
///
/// Best effort throughout. A folder that holds data at both places is
/// never overwritten.
/// </summary>
public static class DataFolderMove
{
    public enum Outcome
    {
        NothingToDo,
        Moved,
        /// <summary>Something in it is still running; the next start tries again.</summary>
        Waiting,
        /// <summary>Both places hold data already; nothing has been changed.</summary>
        Refused,
    }

    public sealed record Result(Outcome What, string Detail);

    /// <summary>What the helper writes into the folder on its own; it does not count as data.</summary>
    private static readonly string[] HelperFiles = { "sensors.json", "sensors.log", "sensors.log.1", "sensors.stop" };

    /// <param name="oldDir">The current data folder.</param>
    /// <param name="newDir">The chosen one, on its own.</param>
    /// <param name="endLeftovers">Ends browser processes still living in the old folder. Returns how many it ended.</param>
    /// <param name="makeLink">Creates the link at the old place after the move; it may fail (wrong permissions) without harm.</param>
    /// <param name="patience">How long to keep retrying while something is still locked.</param>
    /// <param name="log">The pinner's log line.</param>
    public static Result Run(string oldDir, string newDir, Func<string, int> endLeftovers,
        Action<string, string> makeLink, TimeSpan patience, Action<string> log)
    {
        // A link at the old place counts as a folder already moved, so a later start never moves
        // it again.
        if (!Directory.Exists(oldDir) || DataFolders.IsLink(oldDir))
            return new Result(Outcome.NothingToDo, "nothing to move");

        string? holder = null;

        // A missing new folder needs no check; the move itself creates it.
        if (Directory.Exists(newDir))
        {
            // A folder holding only what the helper writes is moved aside and its
            // files are put back after the move; anything else there counts as
            // data and stops the move.
            var held = Directory.EnumerateFileSystemEntries(newDir)
                .Select(Path.GetFileName).Where(n => !HelperFiles.Contains(n!, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (held.Count > 0)
            {
                // Only the first five names go into the log line, so a full folder cannot flood
                // it.
                log($"data folder: both {oldDir} and {newDir} hold data ({string.Join(", ", held.Take(5))}); nothing is moved");
                return new Result(Outcome.Refused, "both folders hold data");
            }
        }

        var ended = endLeftovers(oldDir);
        if (ended > 0)
            log($"data folder: ended {ended} leftover browser process(es) of the old folder");

        // A rename cannot cross drives (Directory.Move refuses different roots), so there the
        // folder is copied instead.
        var sameDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(oldDir)),
            Path.GetPathRoot(Path.GetFullPath(newDir)), StringComparison.OrdinalIgnoreCase);

        // Both deadlines use UTC, so a clock change during the wait cannot stretch or cut it.
        var giveUp = DateTime.UtcNow + patience;
        var nextEnding = DateTime.UtcNow + TimeSpan.FromSeconds(2);
        while (true)
        {
            try
            {
                // The helper's folder is set aside once only; a retry after a failed move must not
                // rename the holder again. The holder counts only once the rename has worked, so a
                // failed rename is tried again.
                if (holder == null && Directory.Exists(newDir))
                {
                    // The local time stamp keeps the aside name apart from the new folder, for
                    // example "D:\\Data.early-20250101120000".
                    var aside = newDir + ".early-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    Directory.Move(newDir, aside);
                    holder = aside;
                }
                if (sameDrive)
                    Directory.Move(oldDir, newDir);
                else
                    CopyAcross(oldDir, newDir);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Giving up puts the helper's folder back, so the next start sees the same state
                // as this one.
                if (DateTime.UtcNow > giveUp)
                {
                    if (holder != null && !Directory.Exists(newDir))
                        try { Directory.Move(holder, newDir); } catch { /* back where it was */ }
                    log($"data folder: still in use ({ex.Message}); this start keeps {oldDir}, the next one tries again");
                    return new Result(Outcome.Waiting, ex.Message);
                }
                // A browser that showed up while waiting is put down again.
                if (DateTime.UtcNow > nextEnding)
                {
                    // Leftovers are ended again at most every two seconds, while the move is tried
                    // every quarter second.
                    endLeftovers(oldDir);
                    nextEnding = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                }
                Thread.Sleep(250);
            }
        }

        // The helper's files overwrite whatever came along from the old folder, since the helper
        // wrote them more recently; subfolders of the holder are deleted with it.
        if (holder != null)
        {
            foreach (var file in Directory.EnumerateFiles(holder))
                try { File.Move(file, Path.Combine(newDir, Path.GetFileName(file)), overwrite: true); }
                catch { /* best effort */ }
            try { Directory.Delete(holder, recursive: true); } catch { /* best effort */ }
        }

        if (makeLink != null)
        {
            try { makeLink(oldDir, newDir); }
            catch (Exception ex) { log("data folder: the link at the old place could not be made: " + ex.Message); }
        }

        // The log checks the link afresh, because makeLink may have failed without throwing.
        log("data folder: moved " + oldDir + " -> " + newDir + (DataFolders.IsLink(oldDir) ? " (a link stays at the old place)" : ""));
        return new Result(Outcome.Moved, newDir);
    }

    /// <summary>
    /// Moves the folder to another drive: it is copied beside the new place, renamed into it
    /// whole, and only then deleted at the old place. A copy that failed part way (a file still
    /// held) is thrown away by the next try.
    /// </summary>
    private static void CopyAcross(string oldDir, string newDir)
    {
        var part = newDir + ".part";
        if (Directory.Exists(part)) Directory.Delete(part, recursive: true);
        Directory.CreateDirectory(part);
        foreach (var dir in Directory.EnumerateDirectories(oldDir, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(part, Path.GetRelativePath(oldDir, dir)));
        foreach (var file in Directory.EnumerateFiles(oldDir, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(part, Path.GetRelativePath(oldDir, file)));
        Directory.Move(part, newDir);
        try { Directory.Delete(oldDir, recursive: true); } catch { /* the data is whole at the new place */ }
    }
}

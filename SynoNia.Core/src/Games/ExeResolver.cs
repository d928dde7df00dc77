using System.Text;

namespace SynoNia.Core.Games;

/// <summary>One executable found in an install folder, with its rank score.</summary>
public sealed record ExeCandidate(string Path, long SizeBytes, int Score);

/// <summary>
/// Picks the process to pin out of an install folder.
/// Enumerates the folder, ranks every executable on its own strengths, and
/// reports how sure it is.
/// </summary>
public static class ExeResolver
{
    /// <summary>The process name to match in the game list - the file's own name, no guessing.</summary>
    public static string ProcessNameOf(string exePath) => Path.GetFileNameWithoutExtension(exePath);

    /// <summary>
    /// Lowercase letters and digits only. <c>"Call of Duty: Modern Warfare II"</c>
    /// → <c>"callofdutymodernwarfareii"</c>.
    /// </summary>
    public static string Squash(string text)
    {
        // Null text squashes to empty; callers treat an empty squash as "no name".
        var sb = new StringBuilder();
        foreach (var c in (text ?? "").ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Words of 3+ chars, without filler words like "the" or "x64".</summary>
    private static string[] Words(string text)
    {
        var words = new List<string>();
        var sb = new StringBuilder();
        foreach (var c in (text ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
        }
        if (sb.Length > 0) words.Add(sb.ToString());
        // Words of two letters or fewer are dropped along with the listed filler words, so "Call
        // of Duty" yields ["call", "duty"].
        return words.Where(w => w.Length > 2 && w is not ("the" or "for" or "and" or "win" or "x64" or "exe")).ToArray();
    }

    /// <summary>
    /// How much this exe's name says it IS the game <paramref name="gameName"/>.
    /// <list type="bullet">
    /// <item>exact → +220</item>
    /// <item>the exe name (5+ chars) is the game name's prefix, or starts with it → +170 / +150</item>
    /// <item>contained either way (6+ chars when the exe sits inside the game name) → +110</item>
    /// <item>otherwise words shared: +55 each</item>
    /// <item>and the initials of the game's words inside the exe, e.g. RSM for
    ///   "Red Steel Multiplayer" → +90</item>
    /// <item>the folder is named for the game → +20</item>
    /// </list>
    /// </summary>
    public static int NameScore(string gameName, string exePath)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return 0;
        var exe = Squash(Path.GetFileNameWithoutExtension(exePath));
        var folder = Squash(Path.GetFileName(Path.GetDirectoryName(exePath) ?? ""));
        var game = Squash(gameName);
        // A name made only of punctuation squashes to empty and scores nothing, instead of
        // matching every exe through an empty prefix.
        if (exe.Length == 0 || game.Length == 0) return 0;

        int s = 0;
        if (exe == game) s += 220;
        else if (game.StartsWith(exe, StringComparison.Ordinal) && exe.Length >= 5) s += 170;
        else if (exe.StartsWith(game, StringComparison.Ordinal)) s += 150;
        else if (exe.Contains(game, StringComparison.Ordinal)
                 || (game.Contains(exe, StringComparison.Ordinal) && exe.Length >= 6)) s += 110;
        else
        {
            var words = Words(gameName);
            // Word hits are only counted when none of the whole-name checks above matched, so they
            // never add to the +220..+110 scores.
            int shared = words.Count(w => exe.Contains(w, StringComparison.Ordinal));
            if (shared > 0) s += 55 * shared;
            // the game's first letter of each word, in order, inside the exe
            if (words.Length >= 2)
            {
                // Initials come from the filtered words, so for "Red Steel Multiplayer" they are
                // "rsm"; only titles with two or more kept words get this check.
                var initials = new string(words.Select(w => w[0]).ToArray());
                if (initials.Length >= 2 && exe.Contains(initials, StringComparison.Ordinal))
                    s += 90;
            }
        }
        // The folder bonus stacks with any of the name scores above; e.g. exact exe plus matching
        // folder gives 240.
        if (folder.Length > 0 && folder == game) s += 20;
        return s;
    }

    /// <summary>Deny-list: never worth pinning. Matched against the file NAME.</summary>
    private static readonly string[] Deny =
    {
        "crashreport", "crashhandler", "crashpad", "unitycrash", "webhelper",
        "setup", "redist", "vc_redist", "dxsetup", "install", "uninstall",
        "easyanticheat", "battleye", "beservice", "bootstrap", "updater", "helper", "benchmark", "sentry",
        "dotnet", "python", "node.exe", "7z", "cef"
    };

    /// <summary>Paths worth excluding before even looking - shipped runtimes next to the game.</summary>
    private static readonly string[] SkipDirs =
    {
        "_commonredist", "redist", @"engine\extras", "support", "installer",
        "prerequisites", @"thirdparty\redist"
    };

    /// <summary>Side programs that are never the game: dedicated servers, editors, tools, anti-cheat.</summary>
    private static readonly string[] SideShow =
    {
        "server", "dedicated", "editor", "tool", "config", "launch_pad", "cleanup", "diagnostic",
        "report", "eac", "anticheat", "vrsetup"
    };

    /// <summary>Files that sit next to the game exe.</summary>
    internal static readonly string[] GameNeighbours =
    {
        "steam_api64.dll", "steam_api.dll", "unityplayer.dll", "gameassembly.dll",
        "d3d12core.dll", "eossdk-win64-shipping.dll", "xgameruntime.dll"
    };

    public static IReadOnlyList<ExeCandidate> Rank(IEnumerable<(string Path, long Size)> exes, string gameName = "")
    {
        // Materialised once because the count is needed for the launcher rule and the list is
        // walked again below.
        var list = exes.ToList();
        var scored = new List<ExeCandidate>();
        // A .exe stored right next to one of the title's own libraries is game code, not a
        // launcher, a tool or a service. The folder holding each candidate is checked once.
        var neighbours = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool NextToTheGame(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (dir == null) return false;
            if (neighbours.TryGetValue(dir, out var known)) return known;
            bool has = false;
            // File access errors count as "not next to the game" and are cached like any other
            // answer for that folder.
            try { has = GameNeighbours.Any(n => File.Exists(Path.Combine(dir, n))); }
            catch { /* brokered install folder, no access */ }
            neighbours[dir] = has;
            return has;
        }

        foreach (var (path, size) in list)
        {
            var name = Path.GetFileName(path).ToLowerInvariant();
            var stem = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            var full = path.ToLowerInvariant();
            int score = 0;
            // "-win64-shipping" is an Unreal shipping build: when present it is the game.
            if (name.EndsWith("-win64-shipping.exe")) score += 100;
            else if (name.EndsWith("-shipping.exe")) score += 60;
            if (full.Contains(@"\binaries\win64\")) score += 40;          // Unreal folder convention

            // Deny matches the file name including ".exe", which is why entries like "node.exe"
            // work; -1000 puts a hit below Pick's -500 cutoff whatever else it scores.
            if (Deny.Any(d => name.Contains(d))) score -= 1000;           // crash handlers, redists, installers
            // -400 on its own still leaves a side program above -500 if it earns other points.
            if (SideShow.Any(d => stem.Contains(d))) score -= 400;        // servers, editors, tools
            if (name.Contains("launcher") && list.Count > 1) score -= 50; // store launchers; never penalise one that is the ONLY exe

            if (NextToTheGame(path)) score += 45;                         // sits with the game's own steam_api.dll / unityplayer.dll / d3d12core.dll
            // Example: a 300 KB exe gets -60 here and 0 from size below.
            if (size < 400L * 1024) score -= 60;                          // a 400 KB stub is a launcher shim, not the game
            score += NameScore(gameName, path);                           // "is this exe named like the game"
            // One point per whole MiB, capped at 200; e.g. a 150 MiB exe adds 150, a 5 GiB one
            // adds 200.
            score += (int)Math.Min(200, size / (1024 * 1024));            // size is a tie-breaker, never the reason
            scored.Add(new ExeCandidate(path, size, score));
        }
        // Equal scores fall back to the bigger file first.
        return scored.OrderByDescending(c => c.Score).ThenByDescending(c => c.SizeBytes).ToList();
    }

    /// <summary>
    /// Best candidate, plus whether the call is too close to make. A best pick named
    /// "-win64-shipping" IS the game, no review needed. A runner-up within 8 points is
    /// flagged so the user can confirm. Null only when every candidate is hard-denied.
    /// </summary>
    public static (ExeCandidate? Best, bool Ambiguous) Pick(IReadOnlyList<ExeCandidate> ranked)
    {
        // Candidates at -500 or below are dropped as hard-denied; a ranked list that is empty or
        // all denied gives (null, false).
        var viable = ranked.Where(c => c.Score > -500).ToList();
        if (viable.Count == 0) return (null, false);
        var best = viable[0];
        // The shipping check reads the file name again rather than the score, so it holds however
        // many points the exe earned.
        if (Path.GetFileName(best.Path).EndsWith("-win64-shipping.exe", StringComparison.OrdinalIgnoreCase))
            return (best, false);
        // Example: best 300, runner-up 293 is flagged; 291 is not.
        bool close = viable.Count > 1 && viable[1].Score >= best.Score - 8;
        return (best, close);
    }

    /// <summary>
    /// Recursive walk, depth 5. Returns every exe found, best first.
    /// </summary>
    public static IReadOnlyList<ExeCandidate> Scan(string installDir, string gameName = "")
    {
        var found = new List<(string Path, long Size)>();
        void Walk(string dir, int depth)
        {
            // The root is depth 0, so files up to six folder levels deep are collected.
            if (depth > 5) return;
            IEnumerable<string> files, subs;
            try { files = Directory.EnumerateFiles(dir, "*.exe"); subs = Directory.EnumerateDirectories(dir); }
            catch { return; }
            foreach (var f in files)
            {
                // A file that vanishes or cannot be read is left out rather than stopping the
                // scan.
                try { found.Add((f, new FileInfo(f).Length)); } catch { }
            }
            foreach (var d in subs)
            {
                // The path relative to installDir is matched, so a skip word in the install path
                // itself never hides the whole tree; substring matching means "support" also skips
                // "supportfiles".
                var rel = d[installDir.Length..].TrimStart('\\').ToLowerInvariant();
                if (SkipDirs.Any(s => rel.Contains(s))) continue;
                Walk(d, depth + 1);
            }
        }
        Walk(installDir, 0);
        return Rank(found, gameName);
    }
}

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// Asks every source for its installs and picks each one's exe: a game whose process is in the list
/// already is reported as such, one whose best exe is too close to call needs the user's choice, the
/// rest are new. A game found by two sources counts once, as the first found it.
/// </summary>
public static class GameScanner
{
    public static ScanResult ScanAll(IReadOnlyList<IGameSource> sources, GameEntry[] existing)
    {
        var found = new List<DiscoveredGame>();
        var errors = new List<string>();
        foreach (var source in sources)
        {
            try
            {
                foreach (var install in source.Find())
                    if (Resolve(install, source.Source) is { } game) found.Add(game);
            }
            catch (Exception ex) { errors.Add($"{source.Source}: {ex.Message}"); }
        }

        var known = existing.Select(e => e.ProcessName).Where(n => n.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<DiscoveredGame>();
        var choose = new List<DiscoveredGame>();
        var already = new List<DiscoveredGame>();
        foreach (var game in found)
        {
            if (!seen.Add(game.ProcessName!)) continue;
            if (known.Contains(game.ProcessName!)) already.Add(game);
            else if (game.Candidates.Count > 1) choose.Add(game);
            else fresh.Add(game);
        }
        return new ScanResult(fresh, choose, already, errors);
    }

    /// <summary>The install with its exe: the one the source names when it exists, else the best
    /// the folder holds. Null when nothing in it is worth pinning.</summary>
    private static DiscoveredGame? Resolve(GameInstall install, string source)
    {
        if (install.ExePath is { } named && File.Exists(named))
            return new DiscoveredGame(install.Name, named, install.SteamAppId, source, [named]);

        var ranked = ExeResolver.Scan(install.InstallDir, install.Name);
        var (best, ambiguous) = ExeResolver.Pick(ranked);
        if (best is null) return null;
        // A close call offers the picked exe and every other one that is not hard-denied.
        IReadOnlyList<string> candidates = ambiguous
            ? ranked.Where(c => c.Score > -500).Select(c => c.Path).ToList()
            : [best.Path];
        return new DiscoveredGame(install.Name, best.Path, install.SteamAppId, source, candidates);
    }
}

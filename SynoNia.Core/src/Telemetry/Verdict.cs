/*
 * Reduces a snapshot to one verdict by checks run in a fixed order: no game, every die V-Cache, no
 * die V-Cache, pinned, no counters, not in focus, then a load comparison. Because pinning is
 * checked before counter availability, a pinned game still gets its verdict without telemetry.
 * Only the final step compares loads.
 */
namespace SynoNia.Core.Telemetry;

/// <summary>Current steering state shown as one verdict line in the UI.</summary>
public sealed record VerdictResult(VerdictKind Kind, string Headline, string Detail);

public static class Verdict
{
    public const string SystemWideNote =
        "Judged from system-wide per-die load while the game is in focus; Windows exposes no per-core split for a single unpinned process.";

    /// <summary>
    /// <paramref name="preferredIsVCache"/>: true ⇒ wording for a preferred 3D V-Cache die;
    /// false ⇒ neutral wording for another preferred die.
    /// </summary>
    public static VerdictResult From(Snapshot s, bool preferredIsVCache = true)
    {
        var pref = preferredIsVCache ? "the V-Cache die" : "one die";

        if (s.Game is null)
            return new(VerdictKind.NoGame, "Game not running", "Start the game to see which die it runs on.");
        // All() is true on an empty list, so the Count guard stops a CPU without known dies from
        // matching both cases.
        if (s.Ccds.Count > 0 && s.Ccds.All(c => c.IsVCache))
            return new(VerdictKind.AllVCache,
                "Every core of this CPU has 3D V-Cache",
                "One die, like a 9800X3D or 7800X3D: whichever core Windows picks, the game has the big cache. There is no wrong die, so nothing is pinned.");
        if (s.Ccds.Count > 0 && s.Ccds.All(c => !c.IsVCache))
            return new(VerdictKind.NothingToSteer,
                "Nothing to steer on this CPU",
                "No die with 3D V-Cache was found, so the game runs wherever Windows puts it. Streaming and the statistics work as usual.");
        // pref only changes this headline's wording; the kind is the same either way.
        if (s.Game.PinnedToVCache)
            return new(VerdictKind.Pinned,
                $"100 % of game CPU time on {pref} (pinned)",
                $"Affinity 0x{s.Game.Affinity:X}: the game cannot be scheduled anywhere else.");
        if (!s.CountersAvailable)
            return new(VerdictKind.NoTelemetry, "No telemetry available", "Performance counters could not be read; pinning still works.");

        if (!s.Game.Foreground)
            return new(VerdictKind.NotForeground,
                "No verdict while the game is in the background",
                preferredIsVCache
                    ? "Alt-tab into the game. AMD's steering only applies to the focused window."
                    : "Alt-tab into the game: the load is only judged while it has the focus.");

        // Each side uses its busiest die, and DefaultIfEmpty turns an empty side into 0.
        var matchDie = s.Ccds.Where(c => c.IsVCache).Select(c => c.Load).DefaultIfEmpty(0).Max();
        var otherDie = s.Ccds.Where(c => !c.IsVCache).Select(c => c.Load).DefaultIfEmpty(0).Max();

        // A side wins only with more than twice the other's load: 50 against 20 gives OnVCache, 30
        // against 20 gives Split. When both are 0, neither test passes and the result is Split.
        if (matchDie > 2 * otherDie)
            return new(VerdictKind.OnVCache, preferredIsVCache ? "Game work is on the V-Cache die" : "Game work is on the games' die", SystemWideNote);
        if (otherDie > 2 * matchDie)
            return new(VerdictKind.OnOtherDie, preferredIsVCache ? "Game work is on the frequency die (wrong die)" : "Game work is on the other die", SystemWideNote);
        return new(VerdictKind.Split, "Load is split across both dies (not steered)", SystemWideNote);
    }
}

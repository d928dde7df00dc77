using SynoNia.Core.Games;

namespace SynoNia.Core.Pinning;

public sealed record ProcessAffinity(int Pid, string ProcessName, ulong Mask, string? Error);

public sealed record PinAction(int Pid, string ProcessName, ulong From, ulong To, bool Success, string? Error);

/// <summary>
/// Keeps the configured game processes on the V-Cache CCD.
///
/// <para>Each <see cref="Tick"/> pins every running process of an enabled game
/// whose affinity is not the V-Cache mask yet.</para>
///
/// <para>Processes that can't be read or pinned are remembered as denied and
/// skipped until they are gone. <see cref="Release"/> and
/// <see cref="ReleaseAll"/> put pinned processes back on the whole CPU.</para>
/// </summary>
public sealed class PinEngine(IProcessControl proc, ulong vcacheMask, ulong allMask)
{
    private readonly IProcessControl _proc = proc;
    /// <summary>
    /// A pid stays here only while a tick still finds it; once the process is gone its pid is
    /// dropped, so a later process reusing the number gets tried again.
    /// </summary>
    private readonly HashSet<int> _denied = [];
    private readonly object _gate = new();

    public ulong VCacheMask { get; } = vcacheMask;
    public ulong AllMask { get; } = allMask;

    /// <summary>
    /// Nothing is pinned while true.
    /// </summary>
    public bool Paused { get; set; }

    // Whether the process could not be read or pinned and is being skipped.
    public bool IsDenied(int pid) { lock (_gate) return _denied.Contains(pid); }

    public IReadOnlyList<PinAction> Tick(IEnumerable<GameEntry> games)
    {
        var actions = new List<PinAction>();
        // Checked before taking the lock, so a paused engine returns an empty list without
        // touching any process.
        if (Paused || VCacheMask == 0) return actions; // unknown topology: never guess affinity

        lock (_gate)
        {
            // Collects every pid still running for an enabled game; anything denied but not
            // collected is forgotten below.
            var seen = new HashSet<int>();
            foreach (var game in games.Where(g => g.Enabled && g.ProcessName.Length > 0))
            {
                foreach (var p in _proc.FindByName(game.ProcessName))
                {
                    seen.Add(p.Pid);
                    if (_denied.Contains(p.Pid)) continue;
                    // An unreadable process is reported once with From as 0, then skipped silently
                    // on later ticks.
                    if (p.Error != null) { _denied.Add(p.Pid); actions.Add(new(p.Pid, game.ProcessName, 0, VCacheMask, false, p.Error)); continue; }
                    if (p.Mask == VCacheMask) continue;

                    var ok = _proc.TrySetAffinity(p.Pid, VCacheMask, out var err);
                    // A failed pin is not retried every tick; the pid is skipped until it
                    // disappears.
                    if (!ok) _denied.Add(p.Pid);
                    actions.Add(new(p.Pid, game.ProcessName, p.Mask, VCacheMask, ok, err));
                }
            }

            // Runs after all games are scanned, so a pid shared by two entries is kept if either
            // still finds it.
            _denied.RemoveWhere(pid => !seen.Contains(pid));
        }

        return actions;
    }

    public IReadOnlyList<PinAction> Release(GameEntry game)
    {
        var actions = new List<PinAction>();
        if (VCacheMask == 0) return actions;

        lock (_gate)
        {
            foreach (var p in _proc.FindByName(game.ProcessName))
            {
                // Only processes sitting exactly on the V-Cache mask are released; one the user
                // set to some other mask is left alone.
                if (p.Error != null || p.Mask != VCacheMask) continue;
                var ok = _proc.TrySetAffinity(p.Pid, AllMask, out var err); // all cores = unmanaged
                actions.Add(new(p.Pid, game.ProcessName, p.Mask, AllMask, ok, err));
            }
        }

        return actions;
    }

    /// <summary>
    /// Each game is released under its own lock, so the whole batch is not atomic.
    /// </summary>
    public IReadOnlyList<PinAction> ReleaseAll(IEnumerable<GameEntry> games) =>
        games.SelectMany(Release).ToList();
}

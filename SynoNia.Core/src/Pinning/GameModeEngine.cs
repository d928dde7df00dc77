namespace SynoNia.Core.Pinning;

/// <summary>One process game mode changed: its CPUs before and after, and whether it was put in
/// Efficiency mode. Written to disk so a crash can be put right at the next start.</summary>
public sealed record GameModeChange(int Pid, long Started, string Name, ulong From, ulong To, bool Quiet);

/// <summary>
/// While one of the games runs, moves the session's other processes to the plan's background CPUs
/// and, with efficiency on, puts them in Efficiency mode. With one die (or no die games are pinned
/// to) the games themselves are moved off the background CPUs too, since nothing else pins them.
///
/// <para>A process is known by (pid, start time). One whose CPUs somebody already set (not the whole
/// system) is left alone. Every change is handed to <see cref="Saved"/>; <see cref="End"/> and
/// <see cref="Recover"/> put back only what still holds the CPUs game mode gave it.</para>
/// </summary>
public sealed class GameModeEngine(IProcessTweaks tweaks, Action<string> log)
{
    private readonly Dictionary<(int Pid, long Started), GameModeChange> _changes = new();
    // Processes that refused a change; not asked again until game mode ends.
    private readonly HashSet<(int Pid, long Started)> _refused = [];

    /// <summary>Called with every change made so far, after each tick that changed something and
    /// with an empty set once everything is put back.</summary>
    public Action<IReadOnlyCollection<GameModeChange>>? Saved { get; set; }

    /// <summary>A game is running and game mode is in force.</summary>
    public bool Active { get; private set; }

    /// <summary>What is changed now: a copy made at each change, so the window can read it while a tick runs.</summary>
    public IReadOnlyCollection<GameModeChange> Changes { get; private set; } = Array.Empty<GameModeChange>();

    public void Tick(bool playing, CpuPlan plan, IReadOnlySet<string> games, IReadOnlySet<string> leaveAlone,
        bool efficiency, bool oneCcd)
    {
        if (!playing)
        {
            if (Active) End();
            return;
        }
        if (!Active) log("game mode: on");
        Active = true;

        var running = tweaks.List();
        bool changed = false;

        // Processes that are gone no longer need putting back.
        var alive = running.Select(p => (p.Pid, p.Started)).ToHashSet();
        foreach (var key in _changes.Keys.Where(k => !alive.Contains(k)).ToList())
            changed |= _changes.Remove(key);

        foreach (var p in running)
        {
            var key = (p.Pid, p.Started);
            // Only a process still on every CPU is touched: anything else was placed on purpose.
            if (!p.Usable || p.Mask != p.SystemMask || _changes.ContainsKey(key) || _refused.Contains(key)) continue;
            var name = GameModeRules.Bare(p.Name);
            if (leaveAlone.Contains(name)) continue;

            bool isGame = games.Contains(name);
            ulong to = plan.BackgroundMask == 0 ? p.Mask
                : !isGame ? plan.BackgroundMask & p.SystemMask
                : oneCcd ? p.SystemMask & ~plan.BackgroundMask
                : p.Mask;
            if (to == 0) to = p.Mask;
            bool quiet = efficiency && !isGame;
            if (to == p.Mask && !quiet) continue;

            if (to != p.Mask && !tweaks.SetCpus(p.Pid, p.Started, to))
            {
                _refused.Add(key);
                continue;
            }
            if (quiet) quiet = tweaks.SetQuiet(p.Pid, p.Started, true);
            if (to == p.Mask && !quiet)
            {
                _refused.Add(key);
                continue;
            }
            _changes[key] = new GameModeChange(p.Pid, p.Started, p.Name, p.Mask, to, quiet);
            changed = true;
        }

        if (changed) Saved?.Invoke(Changes = _changes.Values.ToList());
    }

    /// <summary>Puts back everything game mode changed and stops.</summary>
    public void End()
    {
        int back = PutBack(_changes.Values);
        log($"game mode: off, {back} of {_changes.Count} program(s) put back");
        _changes.Clear();
        _refused.Clear();
        Active = false;
        Saved?.Invoke(Changes = Array.Empty<GameModeChange>());
    }

    /// <summary>Puts back what a run that ended without doing so left changed.</summary>
    public void Recover(List<GameModeChange> left)
    {
        if (left.Count == 0) return;
        log($"game mode: putting back {PutBack(left)} of {left.Count} program(s) left changed by the last run");
        Saved?.Invoke(Array.Empty<GameModeChange>());
    }

    /// <summary>Restores the CPUs of each process that still holds the CPUs game mode gave it, and
    /// takes Efficiency mode off again. Returns how many were touched.</summary>
    private int PutBack(IEnumerable<GameModeChange> changes)
    {
        int count = 0;
        foreach (var c in changes)
        {
            bool touched = false;
            if (c.From != c.To && tweaks.CpusOf(c.Pid, c.Started) == c.To)
                touched = tweaks.SetCpus(c.Pid, c.Started, c.From);
            if (c.Quiet)
                touched |= tweaks.SetQuiet(c.Pid, c.Started, false);
            if (touched) count++;
        }
        return count;
    }
}

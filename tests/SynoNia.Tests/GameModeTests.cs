/*
 * Checks GameModeEngine. While a game runs it moves other processes onto background CPUs from a
 * CpuPlan and can mark them quiet, then puts them back when the game stops. FakeTweaks holds
 * processes in a dictionary and applies a change only when the pid matches, and for CPUs the start
 * time too. Tick switches the mode, Changes records the moves, Saved receives the change list
 * after each save, and Recover restores from a saved list.
 */
using SynoNia.Core.Pinning;
using SynoNia.Core.Topology;

namespace SynoNia.Tests;

public class GameModeTests
{
    /// <summary>
    /// Sixteen CPU bits, matching the 16 CPUs that Plan passes to CpuTopology.Parse.
    /// </summary>
    private const ulong All = 0xFFFF;

    /// <summary>Processes kept in memory: their CPUs and Efficiency mode change as asked.</summary>
    internal sealed class FakeTweaks : IProcessTweaks
    {
        public readonly Dictionary<int, RunningProcess> Procs = new();
        public readonly HashSet<int> Quiet = [];

        /// <summary>
        /// The start time is 1000 + pid, which is why the Recover test's records use 1001 to 1003.
        /// </summary>
        public void Add(int pid, string name, ulong mask = All, bool usable = true) =>
            Procs[pid] = new RunningProcess(pid, name, 1000 + pid, mask, All, usable);

        public IReadOnlyList<RunningProcess> List() => Procs.Values.ToList();

        public bool SetCpus(int pid, long started, ulong mask)
        {
            // A different start time makes a reused pid count as another process, so the change is
            // refused.
            if (!Procs.TryGetValue(pid, out var p) || p.Started != started) return false;
            Procs[pid] = p with { Mask = mask };
            return true;
        }

        public ulong CpusOf(int pid, long started) =>
            Procs.TryGetValue(pid, out var p) && p.Started == started ? p.Mask : 0;

        public bool SetQuiet(int pid, long started, bool quiet)
        {
            if (!Procs.ContainsKey(pid)) return false;
            if (quiet) Quiet.Add(pid); else Quiet.Remove(pid);
            return true;
        }
    }

    /// <summary>
    /// Each tuple describes one die: its first CPU, core count and L3 size, passed to
    /// TopologyTests.Buffer.
    /// </summary>
    private static CpuPlan Plan(params (int FirstCpu, int Cores, int L3Mb)[] dies) =>
        CpuPlan.For(CpuTopology.Parse(TopologyTests.Buffer(dies), 16), new CpuPlanSettings());

    [Fact]
    public void Tick_MovesTheRestToTheBackground_AndEndPutsItBack()
    {
        var tweaks = new FakeTweaks();
        tweaks.Add(1, "Game.exe", mask: 0x00FF);   // pinned by the pin engine
        tweaks.Add(2, "Discord.exe");
        tweaks.Add(3, "obs64.exe");
        tweaks.Add(4, "Tool.exe", mask: 0x0F0F);   // placed by its user
        tweaks.Add(5, "protected.exe", usable: false);
        var saved = new List<int>();
        var engine = new GameModeEngine(tweaks, _ => { }) { Saved = c => saved.Add(c.Count) };
        var plan = Plan((0, 4, 96), (8, 4, 32));

        // Only Discord is moved. Game.exe matches "game" without its extension, obs64 matches the
        // second list in another case, Tool already has its own mask, and protected.exe is not
        // usable.
        engine.Tick(true, plan, GameModeRules.Names(["game"]), GameModeRules.Names(["OBS64.EXE"]), efficiency: true, oneCcd: false);

        Assert.True(engine.Active);
        var change = Assert.Single(engine.Changes);
        // Discord lands on 0xFF00, CPUs 8 to 15 on the second die, and is marked quiet.
        Assert.Equal((2, 0xFF00UL, true), (change.Pid, tweaks.Procs[2].Mask, change.Quiet));
        Assert.Equal([2], tweaks.Quiet);
        Assert.Equal((0x00FFUL, All, 0x0F0FUL), (tweaks.Procs[1].Mask, tweaks.Procs[3].Mask, tweaks.Procs[4].Mask));

        engine.Tick(false, plan, GameModeRules.Names(["game"]), GameModeRules.Names([]), true, false);

        Assert.False(engine.Active);
        Assert.Equal(All, tweaks.Procs[2].Mask);
        Assert.Empty(tweaks.Quiet);
        // Saved ran twice: once with one change on entry and once with an empty list on exit.
        Assert.Equal([1, 0], saved);
    }

    [Fact]
    public void Tick_OnOneDie_MovesTheGameOffTheBackgroundCores()
    {
        var tweaks = new FakeTweaks();
        tweaks.Add(1, "Game.exe");
        tweaks.Add(2, "Discord.exe");
        var engine = new GameModeEngine(tweaks, _ => { });

        engine.Tick(true, Plan((0, 8, 96)), GameModeRules.Names(["Game.exe"]), GameModeRules.Names([]), efficiency: false, oneCcd: true);

        // With oneCcd on a single 8-core die, the game shrinks to 0x0FFF and the rest get the top
        // four CPUs.
        Assert.Equal((0x0FFFUL, 0xF000UL), (tweaks.Procs[1].Mask, tweaks.Procs[2].Mask));
        Assert.Empty(tweaks.Quiet);
    }

    [Fact]
    public void Recover_PutsBackOnlyWhatStillHoldsTheCpusGameModeGave()
    {
        var tweaks = new FakeTweaks();
        tweaks.Add(1, "a.exe", mask: 0xFF00);
        tweaks.Add(2, "b.exe", mask: 0x0F00);     // moved again by somebody since
        var saved = -1;
        var engine = new GameModeEngine(tweaks, _ => { }) { Saved = c => saved = c.Count };

        engine.Recover(
        [
            new GameModeChange(1, 1001, "a.exe", All, 0xFF00, false),
            new GameModeChange(2, 1002, "b.exe", All, 0xFF00, false),
            new GameModeChange(3, 1003, "gone.exe", All, 0xFF00, true),
        ]);

        // a.exe still held 0xFF00, so it is restored. b.exe had been moved, so it is left alone.
        // Pid 3 is gone, and the list saved afterwards is empty.
        Assert.Equal((All, 0x0F00UL), (tweaks.Procs[1].Mask, tweaks.Procs[2].Mask));
        Assert.Equal(0, saved);
    }
}

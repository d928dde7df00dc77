/*
 * Tests PinEngine and TelemetrySampler against in-memory fakes. PinEngine sets affinity on running
 * processes named by enabled games and remembers pids that refused so they are not tried again.
 * Release gives a game's processes back the full mask. TelemetrySampler combines per-CPU counters,
 * memory, VRAM and GPU figures, and Verdict.From judges where the game's load sits relative to the
 * V-Cache die.
 */
using SynoNia.Core.Games;
using SynoNia.Core.Pinning;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;

namespace SynoNia.Tests;

/// <summary>Processes kept in memory for the pin engine and the sampler; a pid in Refuse cannot be set.</summary>
internal sealed class FakeProcesses : IProcessControl, IProcessCpuSource, IForegroundSource
{
    public readonly List<ProcessAffinity> Procs = [];
    public readonly HashSet<int> Refuse = [];
    public int Sets;
    public int Foreground;

    public IReadOnlyList<ProcessAffinity> FindByName(string processName) =>
        Procs.Where(p => p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Counts every attempt, refused or not, so a test can see whether a denied pid was retried.
    /// </summary>
    public bool TrySetAffinity(int pid, ulong mask, out string? error)
    {
        Sets++;
        error = Refuse.Contains(pid) ? "access denied" : null;
        if (error is not null) return false;
        var i = Procs.FindIndex(p => p.Pid == pid);
        Procs[i] = Procs[i] with { Mask = mask };
        return true;
    }

    public double CpuPercent(int pid) => 12.5;
    public int ForegroundPid() => Foreground;
}

public class PinningTests
{
    [Fact]
    public void PinEngine_PinsEnabledGames_SkipsRefusals_AndReleasesToAllCores()
    {
        var procs = new FakeProcesses();
        procs.Procs.AddRange([new(10, "game", 0xFFFF, null), new(11, "game", 0xFFFF, null), new(12, "off", 0xFFFF, null)]);
        procs.Refuse.Add(11);
        // 0xFFFF is the mask Release puts back, as the final assertion shows.
        var engine = new PinEngine(procs, 0x00FF, 0xFFFF);
        var game = new GameEntry { ProcessName = "game" };
        GameEntry[] games = [game, new GameEntry { ProcessName = "off", Enabled = false }];

        var first = engine.Tick(games);
        engine.Tick(games);

        Assert.Equal([(10, true), (11, false)], first.Select(a => (a.Pid, a.Success)));
        Assert.Equal(2, procs.Sets);                    // the refusal is not tried again
        Assert.True(engine.IsDenied(11));
        Assert.Equal(0xFFFFUL, procs.Procs[2].Mask);

        var released = Assert.Single(engine.Release(game));
        Assert.Equal((10, 0xFFFFUL), (released.Pid, procs.Procs[0].Mask));
    }
}

public class TelemetryTests
{
    /// <summary>Two CPUs per die: CPUs 0-1 on the V-Cache die, 2-3 on the other.</summary>
    private sealed class FakeCounters(double die0, double die1) : ICounterSource
    {
        public bool Available => true;
        /// <summary>
        /// Only CPUs 0 and 1 report a frequency, averaging to the asserted 4100, and CPU 2 is die
        /// 1's single parked CPU.
        /// </summary>
        public IReadOnlyList<CpuCounterRow> ReadCpus() =>
            [new(0, die0, false, 4000), new(1, die0, false, 4200), new(2, die1, true), new(3, die1, false)];
        public (long UsedBytes, long TotalBytes) ReadRam() => (8L << 30, 32L << 30);
        public (long? DedicatedUsedBytes, long? TotalBytes) ReadVram() => (1L << 30, null);
    }

    private sealed class FakeGpu : IGpuSource
    {
        public GpuStats? Read() => new("GPU", 60, 90, 200, 2500, 10000, null, 16L << 30, 40);
    }

    /// <summary>
    /// A heavy die 0 gives OnVCache and a heavy die 1 gives OnOtherDie. A spread load gives Split,
    /// and an unfocused game gives NotForeground unless its affinity of 0x3 makes it Pinned.
    /// </summary>
    [Theory]
    [InlineData(60, 10, 0xFFFFUL, true, VerdictKind.OnVCache)]
    [InlineData(10, 60, 0xFFFFUL, true, VerdictKind.OnOtherDie)]
    [InlineData(40, 25, 0xFFFFUL, true, VerdictKind.Split)]
    [InlineData(60, 10, 0xFFFFUL, false, VerdictKind.NotForeground)]
    [InlineData(0, 90, 0x3UL, false, VerdictKind.Pinned)]
    public void Sample_JudgesWhereTheGameRuns(double die0, double die1, ulong affinity, bool focused, VerdictKind kind)
    {
        // Die 0 owns mask 0x3 with 96 MB of L3 and is flagged as V-Cache. Die 1 owns 0xC with 32
        // MB.
        var topo = new Topology(4, [new CcdInfo(0, 0x3, 96L << 20, 1, true), new CcdInfo(1, 0xC, 32L << 20, 1, false)]);
        var procs = new FakeProcesses { Foreground = focused ? 7 : 99 };
        procs.Procs.Add(new(7, "game", affinity, null));
        var sampler = new TelemetrySampler(new FakeCounters(die0, die1), procs, procs, procs, topo, new FakeGpu());

        var s = sampler.Sample(new GameEntry { Name = "Game", ProcessName = "game" });

        Assert.Equal(kind, Verdict.From(s).Kind);
        Assert.Equal((die0, 4100.0, 1), (s.Ccds[0].Load, s.Ccds[0].EffectiveMhz, s.Ccds[1].Parked));
        Assert.Equal((1L << 30, 16L << 30), (s.VramUsedBytes, s.VramTotalBytes));
        Assert.Equal(12.5, s.Game!.CpuPercent);
    }
}

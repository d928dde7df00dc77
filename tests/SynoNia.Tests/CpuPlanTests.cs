/*
 * Checks how CpuPlan.For splits CPUs between games and the rest on one-die and two-die layouts. It
 * also checks how CPU lists are parsed into masks and written back.
 */
using SynoNia.Core.Pinning;
using SynoNia.Core.Topology;

namespace SynoNia.Tests;

public class CpuPlanTests
{
    [Theory]
    [InlineData(MelvitraCores.Automatic, 0xFFFF0000UL)]
    [InlineData(MelvitraCores.All, 0UL)]
    [InlineData(MelvitraCores.Custom, 0xF0000000UL)]
    public void For_TwoDies_SendsTheRestToTheOtherDie(MelvitraCores cores, ulong melvitra)
    {
        // Two dies make 32 CPUs, and the background mask is the second die, CPUs 16-31, which is
        // 0xFFFF0000.
        var topo = CpuTopology.Parse(TopologyTests.Buffer((0, 8, 96), (16, 8, 32)), 32);
        // The custom mask names CPUs 28-35; only 28-31 exist.
        var plan = CpuPlan.For(topo, new CpuPlanSettings(cores, 0xF_F000_0000UL));

        Assert.True(plan.CanSplit);
        Assert.Equal(0xFFFF0000UL, plan.BackgroundMask);
        Assert.Equal(melvitra, plan.MelvitraMask);
    }

    [Fact]
    public void For_OneDie_KeepsTheLastCoresForTheRest()
    {
        var topo = CpuTopology.Parse(TopologyTests.Buffer((0, 8, 96)), 16);
        // On one die, three background cores come out as CPUs 10-15, 0xFC00, taken from the top,
        // and both masks are the same.
        var plan = CpuPlan.For(topo, new CpuPlanSettings(BackgroundCores: 3));

        Assert.Equal(0xFC00UL, plan.BackgroundMask);
        Assert.Equal(0xFC00UL, plan.MelvitraMask);
    }

    /// <summary>
    /// Ranges and lists map to bits. 16, 18 and 20 give 0x150000 and are written back with one
    /// space after each comma. Empty text, a reversed range, or CPU 32 out of 32 give null.
    /// </summary>
    [Theory]
    [InlineData("24-31", 0xFF000000UL, "24-31")]
    [InlineData(" 16, 18,20 ", 0x150000UL, "16, 18, 20")]
    [InlineData("0-1, 3", 0b1011UL, "0-1, 3")]
    [InlineData("", null, null)]
    [InlineData("5-3", null, null)]
    [InlineData("32", null, null)]
    public void ParseCpus_ReadsListsAndRanges_AndCpusWritesThemBack(string text, ulong? mask, string? back)
    {
        Assert.Equal(mask, CpuPlan.ParseCpus(text, 32));
        if (mask is { } m) Assert.Equal(back, CpuPlan.Cpus(m));
    }
}

/*
 * Checks CpuTopology.Parse on processor records built by hand. For each die, Buffer lays out one
 * core record per physical core and then one cache record whose mask covers all of that die's
 * cores. Record fills the header, count and mask that both kinds share. The tests then read back
 * how many dies were found, which one has the larger L3, and whether pinning to it is offered.
 */
using System.Buffers.Binary;
using SynoNia.Core.Topology;

namespace SynoNia.Tests;

public class TopologyTests
{
    /// <summary>The processor records of a CPU with SMT: per die its first CPU, its cores and its L3.</summary>
    internal static byte[] Buffer(params (int FirstCpu, int Cores, int L3Mb)[] dies)
    {
        var records = new List<byte>();
        foreach (var (first, cores, l3) in dies)
        {
            ulong die = 0;
            for (int c = 0; c < cores; c++)
            {
                // Each core sets two adjacent bits. Core c of a die starting at CPU 16 gets bits
                // 16 + 2c and 17 + 2c, so 8 cores cover bits 16 to 31.
                ulong core = 3UL << (first + 2 * c);
                die |= core;
                records.AddRange(Record(0, 48, 32, 30, core, r => r[8] = 1));
            }
            records.AddRange(Record(2, 56, 40, 38, die, r =>
            {
                r[8] = 3;
                // Shifting left by 20 turns the L3 size in megabytes into bytes.
                BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(12), (uint)l3 << 20);
            }));
        }
        return records.ToArray();
    }

    private static byte[] Record(int relation, int size, int maskAt, int countAt, ulong mask, Action<byte[]> fill)
    {
        var r = new byte[size];
        BinaryPrimitives.WriteInt32LittleEndian(r, relation);
        BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(4), size);
        // The relation and record size go first, then a count of 1 and the mask at the given
        // offsets. fill sets the rest.
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(countAt), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(r.AsSpan(maskAt), mask);
        fill(r);
        return r;
    }

    [Fact]
    public void Parse_TwoDies_PinsToTheDieWithTheLargerL3()
    {
        // The V-Cache die second, as on some boards' numbering.
        var topo = CpuTopology.Parse(Buffer((0, 8, 32), (16, 8, 96)), 32);

        Assert.Equal(2, topo.Ccds.Count);
        Assert.Equal(8, topo.Ccds[1].PhysicalCores);
        Assert.False(topo.Ccds[0].HasVCache);
        Assert.True(topo.CanPin);
        // The second die covers CPUs 16 to 31, hence the mask 0xFFFF0000, while CPU 3 lies in die
        // 0.
        Assert.Equal(0xFFFF0000UL, topo.VCacheMask);
        Assert.Equal(0, topo.CcdOf(3));
        Assert.Equal("the V-Cache die", topo.GameDieName);
    }

    [Theory]
    [InlineData(96, true)]
    [InlineData(32, false)]
    public void Parse_OneDie_NeverPins(int l3Mb, bool vcache)
    {
        var topo = CpuTopology.Parse(Buffer((0, 8, l3Mb)), 16);

        Assert.Single(topo.Ccds);
        Assert.Equal(vcache, topo.AllCoresHaveVCache);
        // With a single die there is nothing to choose between, so pinning is off and VCacheMask
        // is 0 whatever the L3 size.
        Assert.False(topo.CanPin);
        Assert.Equal(0UL, topo.VCacheMask);
    }
}

using System.Numerics;

namespace SynoNia.Core.Streaming;

/// <summary>Affinity masks for the encoder: bit i is logical CPU i (processor group 0).</summary>
public static class CoreMask
{
    /// <summary>
    /// Where the encoder goes by default: the die the games are not pinned to when they are
    /// pinned, otherwise the upper half of the CPUs.
    /// </summary>
    public static ulong DefaultForEncoding(Topology.Topology topology)
    {
        if (topology.CanPin && (topology.AllCpusMask & ~topology.VCacheMask) is var other and not 0) return other;
        var count = Math.Min(topology.LogicalCpuCount, 64);
        return FromIndices(Enumerable.Range(count / 2, count - count / 2));
    }

    /// <summary>The mask with the given CPUs set; CPUs outside 0–63 are left out.</summary>
    public static ulong FromIndices(IEnumerable<int> cpus)
        => cpus.Where(c => c is >= 0 and < 64).Aggregate(0UL, (mask, c) => mask | 1UL << c);

    public static int Count(ulong mask) => BitOperations.PopCount(mask);
}

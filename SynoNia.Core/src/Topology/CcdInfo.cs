using System.Numerics;

namespace SynoNia.Core.Topology;

/// <summary>
/// One die (CCD): the logical CPUs that share one L3 cache, as a mask over processor group 0.
/// <paramref name="HasVCache"/> marks a die carrying 3D V-Cache.
/// </summary>
public sealed record CcdInfo(int Index, ulong Mask, long L3Bytes, int PhysicalCores, bool HasVCache)
{
    /// <summary>Lowest CPU number in the mask.</summary>
    public int FirstCpu => BitOperations.TrailingZeroCount(Mask);

    /// <summary>Highest CPU number in the mask.</summary>
    public int LastCpu => 63 - BitOperations.LeadingZeroCount(Mask);

    /// <summary>Logical CPUs (SMT threads) on this die.</summary>
    public int LogicalCpus => BitOperations.PopCount(Mask);

    public bool Contains(int cpu) => cpu is >= 0 and < 64 && (Mask & (1UL << cpu)) != 0;
}

namespace SynoNia.Core.Topology;

/// <summary>
/// The CPU's dies and where games go. Games are pinned to one die when there is more than one
/// and not every die has 3D V-Cache: the V-Cache die, or the first die when none has V-Cache.
/// Affinity masks cover processor group 0 only, so a machine with more than 64 logical CPUs is
/// never pinned.
/// </summary>
public sealed class Topology
{
    public Topology(int logicalCpuCount, IReadOnlyList<CcdInfo> ccds)
    {
        LogicalCpuCount = logicalCpuCount;
        Ccds = ccds;
        AllCpusMask = logicalCpuCount >= 64 ? ulong.MaxValue
            : logicalCpuCount <= 0 ? 0
            : (1UL << logicalCpuCount) - 1;
        AllCoresHaveVCache = ccds.Count > 0 && ccds.All(c => c.HasVCache);

        // With every die alike in cache the reason is a whole sentence shown alone; otherwise it
        // follows "Pinning unavailable: ".
        WhyCannotPin = ccds.Count == 0 ? "the processor's cache layout could not be read"
            : logicalCpuCount > 64 ? $"{logicalCpuCount} logical CPUs are more than one processor group holds"
            : AllCoresHaveVCache ? (ccds.Count == 1
                ? "One die with 3D V-Cache on every core: there is no wrong die, so nothing is pinned."
                : "Every die has 3D V-Cache: there is no wrong die, so nothing is pinned.")
            : ccds.Count == 1 ? "the CPU has one die, so there is no other die to keep games off"
            : "";
        VCacheCcd = WhyCannotPin.Length > 0 ? null : ccds.FirstOrDefault(c => c.HasVCache) ?? ccds[0];
        PreferredDieIsVCache = VCacheCcd?.HasVCache ?? ccds.Any(c => c.HasVCache);
    }

    public int LogicalCpuCount { get; }

    /// <summary>The dies in CCD order.</summary>
    public IReadOnlyList<CcdInfo> Ccds { get; }

    /// <summary>The die games are pinned to; null when nothing can be pinned.</summary>
    public CcdInfo? VCacheCcd { get; }

    public bool CanPin => VCacheCcd is not null;

    /// <summary>Why games cannot be pinned; empty when they can.</summary>
    public string WhyCannotPin { get; }

    /// <summary>The mask games are pinned to; 0 when nothing can be pinned, which the pin engine
    /// reads as "never pin".</summary>
    public ulong VCacheMask => VCacheCcd?.Mask ?? 0;

    /// <summary>Every logical CPU of processor group 0.</summary>
    public ulong AllCpusMask { get; }

    public bool AllCoresHaveVCache { get; }

    /// <summary>The die games go to has V-Cache; without pinning, some die has it.</summary>
    public bool PreferredDieIsVCache { get; }

    /// <summary>The die games go to, as a phrase: "the V-Cache die" or "CCD0".</summary>
    public string GameDieName => PreferredDieIsVCache ? "the V-Cache die"
        : VCacheCcd is { } die ? $"CCD{die.Index}"
        : "one die";

    /// <summary>The index of the die holding <paramref name="cpu"/>; -1 when no die holds it.</summary>
    public int CcdOf(int cpu) => Ccds.FirstOrDefault(c => c.Contains(cpu))?.Index ?? -1;

    public bool IsGameDie(CcdInfo ccd) => VCacheCcd is { } die && die.Index == ccd.Index;

    public bool IsVCacheDie(CcdInfo ccd) => ccd.HasVCache;
}

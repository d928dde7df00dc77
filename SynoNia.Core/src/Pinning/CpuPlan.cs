using System.Numerics;
using System.Text;
using TopologyInfo = SynoNia.Core.Topology.Topology;

namespace SynoNia.Core.Pinning;

/// <summary>
/// Where things run while a game plays. With more than one die and a die games are pinned to, the
/// rest of Windows goes to the other dies; with one die it goes to the last
/// <see cref="CpuPlanSettings.BackgroundCores"/> cores, when that leaves the game at least as many.
/// </summary>
public sealed class CpuPlan
{
    private CpuPlan(ulong backgroundMask, ulong melvitraMask, bool canSplit, string explanation)
    {
        BackgroundMask = backgroundMask;
        MelvitraMask = melvitraMask;
        CanSplit = canSplit;
        Explanation = explanation;
    }

    /// <summary>The CPUs the rest of Windows goes to while a game plays; 0 when there is no split.</summary>
    public ulong BackgroundMask { get; }

    /// <summary>The CPUs this app's own parts run on; 0 leaves them on every core.</summary>
    public ulong MelvitraMask { get; }

    /// <summary>Games and the rest of Windows can be kept apart.</summary>
    public bool CanSplit { get; }

    /// <summary>The plan in a sentence or two.</summary>
    public string Explanation { get; }

    public static CpuPlan For(TopologyInfo topology, CpuPlanSettings settings)
    {
        ulong background = 0;
        string explanation;
        if (topology.LogicalCpuCount > 64 || topology.Ccds.Count == 0)
        {
            explanation = "The CPU's layout could not be used, so everything runs on every core.";
        }
        else if (topology.CanPin)
        {
            background = topology.AllCpusMask & ~topology.VCacheMask;
            explanation = $"Games run on {topology.GameDieName} (CPUs {Cpus(topology.VCacheMask)}); while one plays, "
                          + $"the rest of Windows is moved to CPUs {Cpus(background)}.";
        }
        else
        {
            int cores = topology.Ccds.Sum(c => c.PhysicalCores);
            int threadsPerCore = cores > 0 ? Math.Max(1, topology.LogicalCpuCount / cores) : 1;
            int take = Math.Max(1, settings.BackgroundCores);
            if (cores >= 2 * take)
            {
                // The last cores, with every thread of each.
                int count = take * threadsPerCore;
                background = topology.AllCpusMask & ~(topology.AllCpusMask >> count);
                explanation = $"One die: while a game plays, the rest of Windows is kept to the last {take} "
                              + $"core{(take == 1 ? "" : "s")} (CPUs {Cpus(background)}) and the game has the others.";
            }
            else
            {
                explanation = "This CPU has too few cores to set any aside, so everything runs on every core.";
            }
        }

        ulong melvitra = settings.Melvitra switch
        {
            MelvitraCores.All => 0,
            MelvitraCores.Custom => settings.MelvitraCustomMask & topology.AllCpusMask,
            _ => background,
        };
        return new CpuPlan(background, melvitra, background != 0, explanation);
    }

    /// <summary>
    /// A CPU list as typed: numbers and ranges split by commas, like "24-31" or "16, 18, 20". Null
    /// when the text is empty, malformed, or names a CPU at or past <paramref name="count"/> (or 64).
    /// </summary>
    public static ulong? ParseCpus(string text, int count)
    {
        ulong mask = 0;
        int limit = Math.Min(count, 64);
        foreach (var part in (text ?? "").Split(','))
        {
            var range = part.Split('-');
            if (range.Length > 2) return null;
            if (!int.TryParse(range[0].Trim(), out var from)) return null;
            int to = from;
            if (range.Length == 2 && !int.TryParse(range[1].Trim(), out to)) return null;
            if (from < 0 || to < from || to >= limit) return null;
            for (int cpu = from; cpu <= to; cpu++) mask |= 1UL << cpu;
        }
        return mask == 0 ? null : mask;
    }

    /// <summary>The mask in the form <see cref="ParseCpus"/> reads: runs as ranges, like "0-7, 16, 18".</summary>
    public static string Cpus(ulong mask)
    {
        var text = new StringBuilder();
        while (mask != 0)
        {
            int from = BitOperations.TrailingZeroCount(mask);
            int to = from;
            while (to < 63 && (mask & (1UL << (to + 1))) != 0) to++;
            if (text.Length > 0) text.Append(", ");
            text.Append(from == to ? $"{from}" : $"{from}-{to}");
            mask &= to == 63 ? 0 : ~0UL << (to + 1);
        }
        return text.ToString();
    }
}

/*
 * Builds one view model per CCD whose cells are the logical CPUs that die contains, then refreshes
 * each cell's load and park state and a die summary from each telemetry snapshot passed to Apply.
 * The constructor fixes the cell set and the title once, and Apply only updates values, so cells
 * are never added or removed afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;

namespace SynoNia.ViewModels;

/// <summary>One die, its cores grouped by their L3 domain.</summary>
public partial class CcdGroupViewModel : ObservableObject
{
    public int Index { get; }
    public bool IsVCache { get; }
    public string Title { get; }
    public ObservableCollection<CpuCellViewModel> Cells { get; } = new();
    [ObservableProperty] private string summary = "";

    public CcdGroupViewModel(CcdInfo c, bool isVCache, int dieCount = 2, bool vcacheCpu = true)
    {
        Index = c.Index;
        IsVCache = isVCache;
        // L3Bytes >> 20 turns bytes into MB; for example, 100663296 gives 96. With one die, only a
        // V-Cache die gets a tag. With several dies, the tag depends on whether this is the
        // highlighted die and whether the preferred die is the V-Cache one.
        Title = $"CCD{c.Index} · {c.L3Bytes >> 20} MB L3 · CPUs {c.FirstCpu}-{c.LastCpu}" +
                (dieCount == 1
                    ? (isVCache ? "  ·  3D V-CACHE ON EVERY CORE" : "")
                    : (isVCache ? (vcacheCpu ? "  ·  V-CACHE DIE" : "  ·  GAMES ARE PINNED HERE")
                                : (vcacheCpu ? "  ·  frequency die" : "  ·  other die")));
        // Only CPU numbers 0 to 63 are probed, so cells are added in ascending CPU order.
        for (int i = 0; i < 64; i++)
            if (c.Contains(i)) Cells.Add(new CpuCellViewModel(i, isVCache));
    }

    public void Apply(Snapshot s)
    {
        foreach (var cell in Cells)
        {
            var cpu = s.Cpus.FirstOrDefault(x => x.Cpu == cell.Cpu);
            // A CPU missing from the snapshot shows as 0 load and unparked, and does not keep its
            // previous value.
            cell.Load = cpu?.Load ?? 0;
            cell.Parked = cpu?.Parked ?? false;
        }
        var summ = s.Ccds.FirstOrDefault(x => x.Index == Index);
        // The summary is cleared when the snapshot has no entry for this die's index.
        Summary = summ is null ? "" : $"{summ.Load:F0} % load · {summ.Parked}/{summ.Cpus} parked";
    }
}

public partial class CpuCellViewModel : ObservableObject
{
    public int Cpu { get; }
    public bool IsVCache { get; }
    [ObservableProperty] private double load;
    [ObservableProperty] private bool parked;

    public CpuCellViewModel(int cpu, bool isVCache)
    {
        Cpu = cpu;
        IsVCache = isVCache;
    }
}

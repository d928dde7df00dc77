/*
 * Builds one telemetry snapshot per call by reading the injected sources. Per-CPU counter rows
 * become sorted, clamped CpuSamples, which are then grouped by die through the topology to get
 * per-die load, parked count and mean clock. RAM and VRAM come from the counters, and a GPU
 * reading can override VRAM. When a game entry is given, its first matching process supplies pid,
 * affinity mask and CPU percent. The class keeps no state between calls beyond the sources passed
 * to its constructor.
 */
using SynoNia.Core.Games;
using SynoNia.Core.Pinning;
using SynoNia.Core.Topology;

namespace SynoNia.Core.Telemetry;

/// <summary>Per-CPU load row straight from the counter source.</summary>
public sealed record CpuCounterRow(int Cpu, double LoadPercent, bool Parked, double EffectiveMhz = 0);

/// <summary>
/// Combines the counter source, the foreground source and the affinity/CPU-time facades
/// into a <see cref="Snapshot"/>. Optional extras (GPU, CPU sensors) never take the
/// in-game counters down (no throw).
/// </summary>
public sealed class TelemetrySampler
{
    private readonly ICounterSource _counters;
    private readonly IForegroundSource _foreground;
    private readonly IProcessControl _proc;
    private readonly IProcessCpuSource _cpu;
    private readonly Topology.Topology _topo;
    private readonly IGpuSource? _gpu;
    private readonly ICpuSensorSource? _cpuSensors;

    public TelemetrySampler(ICounterSource counters, IForegroundSource foreground, IProcessControl proc,
        IProcessCpuSource cpu, Topology.Topology topo, IGpuSource? gpu = null, ICpuSensorSource? cpuSensors = null)
    {
        _counters = counters;
        _foreground = foreground;
        _proc = proc;
        _cpu = cpu;
        _topo = topo;
        _gpu = gpu;
        _cpuSensors = cpuSensors;
    }

    public Snapshot Sample(GameEntry? game)
    {
        // With counters unavailable the row list is empty, so every die reports load 0, overall
        // load is 0 and CountersAvailable is false. byCpu keeps each raw row so EffectiveMhz,
        // which CpuSample drops, stays reachable; each Cpu id may appear only once.
        var rows = _counters.Available ? _counters.ReadCpus() : Array.Empty<CpuCounterRow>();
        var byCpu = rows.ToDictionary(r => r.Cpu, r => r);

        // Loads are clamped to 0–100, so a reading of 103.2 becomes 100 and -1 becomes 0.
        var cpus = rows
            .Select(r => new CpuSample(r.Cpu, _topo.CcdOf(r.Cpu), Math.Clamp(r.LoadPercent, 0, 100), r.Parked))
            .OrderBy(c => c.Cpu)
            .ToList();

        var ccds = _topo.Ccds.Select(c =>
        {
            var loads = cpus.Where(x => x.Ccd == c.Index).ToList();
            // Mean effective MHz of this die's cores (0 ⇒ no positive reading)
            var mhzs = loads.Select(x => byCpu[x.Cpu].EffectiveMhz).Where(m => m > 0).ToList();
            // The die flag means "game die" when pinning is possible and "V-Cache die" otherwise.
            // Load is the plain mean of the die's CPUs (40 and 60 give 50), or 0 when the die has
            // no rows.
            return new CcdSummary(c.Index, _topo.CanPin ? _topo.IsGameDie(c) : _topo.IsVCacheDie(c),
                loads.Count == 0 ? 0 : loads.Average(x => x.Load),
                loads.Count(x => x.Parked), c.LogicalCpus, c.L3Bytes,
                mhzs.Count == 0 ? 0 : mhzs.Average());
        }).ToList();

        var (ramUsed, ramTotal) = _counters.ReadRam();
        var (vramUsed, vramTotal) = _counters.ReadVram();

        // Optional GPU source: its VRAM values win over the counters where it has them.
        GpuStats? gpu = null;
        // Exceptions are swallowed so that a failing GPU source yields null instead of losing the
        // whole sample.
        try { gpu = _gpu?.Read(); } catch { gpu = null; }
        if (gpu is not null)
        {
            // A null field from the GPU keeps the counter value.
            vramUsed = gpu.VramUsedBytes ?? vramUsed;
            vramTotal = gpu.VramTotalBytes ?? vramTotal;
        }

        // Optional CPU sensors.
        CpuSensors? sensors = null;
        try { sensors = _cpuSensors?.Read(); } catch { sensors = null; }

        GameStatus? gameStatus = null;
        if (game is not null && game.ProcessName.Length > 0)
        {
            // Only the first match supplies pid, mask and error, but focus counts if any matching
            // process is in the foreground.
            var hits = _proc.FindByName(game.ProcessName);
            var hit = hits.FirstOrDefault();
            if (hit is not null)
            {
                var fg = _foreground.ForegroundPid();
                // The mask must equal VCacheMask exactly; a wider mask that includes those CPUs
                // doesn't count as pinned.
                var pinned = hit.Error is null && _topo.CanPin && hit.Mask == _topo.VCacheMask;
                gameStatus = new GameStatus(game.Name, hit.Pid, hit.Mask, pinned,
                    hits.Any(x => x.Pid == fg), _cpu.CpuPercent(hit.Pid), hit.Error);
            }
        }

        return new Snapshot(DateTimeOffset.Now, cpus, ccds,
            cpus.Count == 0 ? 0 : cpus.Average(c => c.Load),
            ramUsed, ramTotal, vramUsed, vramTotal, gameStatus, _counters.Available && cpus.Count > 0,
            gpu, sensors);
    }
}

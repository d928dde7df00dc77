using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>
/// Performance-counter readings: per-logical-processor load and parking status from
/// "Processor Information", frequency-scaled load where the counters exist, and dedicated
/// GPU memory from "GPU Adapter Memory". There is no total counter for GPU memory; the
/// total comes from the driver's registry (ReadVramTotal), never a hardcoded number.
/// </summary>
public sealed partial class PdhCounterSource : ICounterSource, IDisposable
{
    // The game page, the CPU page and the status bar sample from their own threads at once; the
    // previous samples are read and replaced under this lock.
    private readonly object _gate = new();

    private readonly PerformanceCounterCategory? _cpu;
    private readonly PerformanceCounterCategory? _gpu;
    private long? _vramTotal;

    public bool Available { get; private set; }

    public PdhCounterSource()
    {
        try
        {
            _cpu = new PerformanceCounterCategory("Processor Information");
            // The source is usable only when both load and parking counters exist, because
            // ReadCpus reads them together.
            Available = _cpu.CounterExists("% Processor Time") && _cpu.CounterExists("Parking Status");
        }
        catch
        {
            Available = false;
        }

        try
        {
            _gpu = new PerformanceCounterCategory("GPU Adapter Memory");
            if (!_gpu.CounterExists("Dedicated Usage"))
                _gpu = null;
        }
        catch
        {
            _gpu = null;
        }
    }

    /// <summary>
    /// The previous raw samples are keyed by instance name. Rate counters need them across polls,
    /// so these dictionaries live for the whole object.
    /// </summary>
    private readonly Dictionary<string, CounterSample> _prev = new();
    private readonly Dictionary<string, CounterSample> _prevPerf = new();

    /// <summary>Matches instance names "0,N": logical processor N in processor group 0.</summary>
    [GeneratedRegex(@"^0,(\d+)$")]
    private static partial Regex Instance();

    /// <summary>One row per logical processor: load, parking state and frequency-scaled load.</summary>
    public IReadOnlyList<CpuCounterRow> ReadCpus()
    {
        lock (_gate) return ReadCpusLocked();
    }

    private IReadOnlyList<CpuCounterRow> ReadCpusLocked()
    {
        if (!Available || _cpu is null)
            return [];
        // One category read, so every counter in a poll comes from the same sample.
        InstanceDataCollectionCollection readings;
        try { readings = _cpu.ReadCategory(); }
        catch { Available = false; return []; }
        var load = readings["% Processor Time"];
        var parked = readings["Parking Status"];
        var perf = readings.Contains("% Processor Performance") ? readings["% Processor Performance"] : null;
        var freq = readings.Contains("Processor Frequency") ? readings["Processor Frequency"] : null;
        var rows = new List<CpuCounterRow>();
        if (load is null)
            return rows;
        foreach (InstanceData instance in load.Values)
        {
            // Other instances, such as totals like "_Total" or "0,_Total" and processors in groups
            // other than 0, fail the match and are skipped.
            var m = Instance().Match(instance.InstanceName);
            if (!m.Success)
                continue;
            int cpu = int.Parse(m.Groups[1].Value);
            // % Processor Time needs two samples; the first poll reads 0.
            double pct = _prev.TryGetValue(instance.InstanceName, out var before)
                ? CounterSample.Calculate(before, instance.Sample)
                : 0;
            // The sample is stored only after the calculation, so the next poll measures the
            // interval since this one.
            _prev[instance.InstanceName] = instance.Sample;

            // A missing parking instance counts as unparked.
            bool isParked = parked is not null && parked.Contains(instance.InstanceName)
                && parked[instance.InstanceName].RawValue != 0;

            // Frequency-scaled load: Processor Frequency times % Processor Performance, the
            // latter a two-sample counter with its own previous-sample dictionary.
            double effectiveMhz = 0;
            if (perf is not null && freq is not null
                && perf.Contains(instance.InstanceName) && freq.Contains(instance.InstanceName))
            {
                var perfNow = perf[instance.InstanceName].Sample;
                double performance;
                if (_prevPerf.TryGetValue(instance.InstanceName, out var perfBefore))
                    performance = CounterSample.Calculate(perfBefore, perfNow);
                else
                    performance = 0;   // first poll after start: no interval delta to read yet
                _prevPerf[instance.InstanceName] = perfNow;

                // RawValue is the frequency in MHz and performance is a percentage, so 3000 MHz at
                // 110% gives 3300. The result is in MHz, not a percentage.
                effectiveMhz = freq[instance.InstanceName].RawValue * performance / 100.0;
            }

            rows.Add(new CpuCounterRow(cpu, pct, isParked, effectiveMhz));
        }
        return rows;
    }

    /// <summary>Stops the readings: later reads report no CPU rows.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            Available = false;
            _prev.Clear();
            _prevPerf.Clear();
        }
    }

    public (long UsedBytes, long TotalBytes) ReadRam()
    {
        var memory = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        // On failure this returns (0, 0), not null, so a zero total has to be treated as unknown.
        if (!NativeMethods.GlobalMemoryStatusEx(ref memory))
            return (0, 0);
        return ((long)(memory.ullTotalPhys - memory.ullAvailPhys), (long)memory.ullTotalPhys);
    }

    /// <summary>Dedicated GPU memory in use, summed over all adapter instances, and the
    /// VRAM total, read from the driver's registry once it is found.</summary>
    public (long? DedicatedUsedBytes, long? TotalBytes) ReadVram()
    {
        long? dedicated = null;
        if (_gpu is not null)
        {
            try
            {
                var instances = _gpu.ReadCategory()["Dedicated Usage"];
                if (instances is not null)
                {
                    var sum = 0L;
                    foreach (InstanceData instance in instances.Values)
                        sum += instance.RawValue;
                    dedicated = sum;
                }
            }
            catch { dedicated = null; }
        }

        // The total is looked up once. A null result is retried on every call because ??= only
        // skips non-null values.
        _vramTotal ??= ReadVramTotal();
        return (dedicated, _vramTotal);
    }

    /// <summary>The largest display controller's adapter VRAM, from the registry the driver
    /// itself publishes.</summary>
    private static long? ReadVramTotal()
    {
        try
        {
            // This is the display-adapter device class key. Each numbered subkey is one installed
            // adapter instance.
            const string classPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(classPath);
            if (cls is null)
                return null;
            long best = 0;
            foreach (var sub in cls.GetSubKeyNames())
            {
                object? size;
                try { using var dev = cls.OpenSubKey(sub); size = dev?.GetValue("HardwareInformation.qwMemorySize"); }
                catch { continue; }   // unreadable subkeys are skipped
                long bytes = size switch
                {
                    long q => q,
                    int d => d,
                    // Some drivers publish 4 bytes little-endian, some 8.
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                    _ => 0,
                };
                if (bytes > best)
                    best = bytes;
            }
            // Zero or negative sizes from every adapter give null, not zero.
            return best > 0 ? best : null;
        }
        catch { return null; }
    }
}

using System.Runtime.InteropServices;
using System.Text;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>
/// NVIDIA ground truth via NVML, loaded from the driver at runtime — no SDK, no
/// managed package, and a clean "unavailable" on AMD/Intel or a fresh machine.
///
/// NVML structs are just memory produced by nvml.dll: `free` is bound even where unused
/// because it is a middle field and struct offsets are the ABI.
/// </summary>
public sealed class NvmlGpuSource : IGpuSource, IDisposable
{
    /// <summary>
    /// The library is resolved on the first call into it, so a missing driver shows up as
    /// DllNotFoundException inside EnsureInit, not at type load.
    /// </summary>
    private const string Lib = "nvml.dll";

    [DllImport(Lib, EntryPoint = "nvmlInit_v2")] private static extern int Init();
    [DllImport(Lib, EntryPoint = "nvmlShutdown")] private static extern int Shutdown();
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int GetHandle(uint index, out nint device);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetName")] private static extern int GetName(nint device, StringBuilder name, uint length);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetTemperature")] private static extern int GetTemperature(nint device, int sensor, out uint celsius);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetUtilizationRates")] private static extern int GetUtilization(nint device, out Utilization util);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetPowerUsage")] private static extern int GetPower(nint device, out uint milliwatts);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetClockInfo")] private static extern int GetClock(nint device, int type, out uint mhz);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetMemoryInfo")] private static extern int GetMemory(nint device, out MemoryInfo mem);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetFanSpeed")] private static extern int GetFan(nint device, out uint percent);

    [DllImport(Lib, EntryPoint = "nvmlDeviceGetEncoderUtilization")] private static extern int GetEncoderUtilization(nint device, out uint percent, out uint samplingPeriodUs);
    [DllImport(Lib, EntryPoint = "nvmlDeviceGetEncoderStats")] private static extern int GetEncoderStats(nint device, out uint sessions, out uint averageFps, out uint averageLatency);

    [DllImport(Lib, EntryPoint = "nvmlDeviceGetBAR1MemoryInfo")] private static extern int GetBar1(nint device, out Bar1Memory bar1);

    private readonly object _gate = new();
    /// <summary>
    /// _ready and _failed are read and written only under _gate, because every public entry takes
    /// the lock first.
    /// </summary>
    private bool _ready;
    private bool _failed;
    private nint _device;
    private string _name = "NVIDIA GPU";

    /// <returns>False when the driver is absent.</returns>
    private bool EnsureInit()
    {
        if (_ready) return true;
        // Failure is sticky, so later polls never retry initialization after the first miss.
        if (_failed) return false;
        try
        {
            // Only GPU index 0 is ever sampled. Extra NVIDIA cards are not read.
            if (Init() != 0 || GetHandle(0, out _device) != 0)
            {
                _failed = true;
                return false;
            }
            var name = new StringBuilder(96);
            // If the name call fails, the default "NVIDIA GPU" label is kept.
            if (GetName(_device, name, 96) == 0)
                _name = name.ToString();
            _ready = true;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // No NVIDIA driver, or an AMD/Intel box: permanent and expected, not a fault.
            _failed = true;
            return false;
        }
    }

    /// <summary>
    /// One sample. Each reading fails on its own: a card that stops reporting clocks
    /// mid-session should not take its temperature down with it.
    /// </summary>
    public GpuStats? Read()
    {
        lock (_gate)
        {
            if (!EnsureInit())
                return null;

            // Sensor 0 is the GPU core sensor. Each reading checks its own return code, so a
            // single failure nulls only that field.
            int? temp = GetTemperature(_device, 0, out uint celsius) == 0 ? (int)celsius : null;
            int? load = GetUtilization(_device, out var util) == 0 ? (int)util.Gpu : null;
            // NVML reports milliwatts, so 215000 becomes 215.0 W.
            double? watts = GetPower(_device, out uint mw) == 0 ? mw / 1000.0 : null;
            // Clock type 0 is graphics and 2 is memory. The values are in MHz.
            int? coreMhz = GetClock(_device, 0, out uint core) == 0 ? (int)core : null;
            int? memoryMhz = GetClock(_device, 2, out uint mem) == 0 ? (int)mem : null;
            long? used = null, total = null;
            if (GetMemory(_device, out var m) == 0)
            {
                used = (long)m.Used;
                total = (long)m.Total;
            }
            int? fan = GetFan(_device, out uint fanPct) == 0 ? (int)fanPct : null;
            return new GpuStats(_name, temp, load, watts, coreMhz, memoryMhz, used, total, fan);
        }
    }

    /// <summary>
    /// NVENC utilization and active session count. An old driver without the
    /// encoder exports simply yields nulls, never a failed sample.
    /// </summary>
    public (int? UtilizationPct, int? SessionCount) ReadEncoder()
    {
        lock (_gate)
        {
            if (!EnsureInit())
                return (null, null);
            try
            {
                // Only the utilization percentage is kept; the sampling period is discarded.
                var utilization = GetEncoderUtilization(_device, out uint pct, out _) == 0 ? (int)pct : (int?)null;
                var sessions = GetEncoderStats(_device, out uint count, out _, out _) == 0 ? (int)count : (int?)null;
                return (utilization, sessions);
            }
            catch (EntryPointNotFoundException)
            {
                return (null, null);
            }
        }
    }

    /// <summary>
    /// BAR1 aperture size (bytes) via NVML nvmlDeviceGetBAR1MemoryInfo.
    /// Null when NVML is unavailable or this driver build lacks the export.
    /// </summary>
    public long? ReadBar1Bytes()
    {
        lock (_gate)
        {
            if (!EnsureInit())
                return null;
            try
            {
                // A non-zero status yields null; only a missing export throws, and that is caught
                // below.
                return GetBar1(_device, out var bar1) == 0 ? (long)bar1.Total : (long?)null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Shutdown runs only after a successful Init, which keeps NVML's init and shutdown
            // calls balanced.
            if (!_ready)
                return;
            try { Shutdown(); } catch { /* best effort: the host process is going away anyway */ }
            // _failed stays false, so a Read after Dispose calls Init again.
            _ready = false;
        }
    }

    /// <summary>
    /// The field order follows NVML's utilization struct, GPU then memory.
    /// </summary>
    private struct Utilization
    {
        public uint Gpu;
        public uint Memory;
    }

    private struct MemoryInfo
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    private struct Bar1Memory
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }
}

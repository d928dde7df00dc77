namespace SynoNia.Core.Telemetry;

/// <summary>Per-CPU load, memory and GPU memory from the system's performance counters.</summary>
public interface ICounterSource
{
    /// <summary>False when the CPU counters cannot be read; the sampler then reports no CPU rows.</summary>
    bool Available { get; }

    /// <summary>One row per logical processor, each CPU number once.</summary>
    IReadOnlyList<CpuCounterRow> ReadCpus();

    /// <summary>Physical memory in use and in total; (0, 0) when unknown.</summary>
    (long UsedBytes, long TotalBytes) ReadRam();

    /// <summary>Dedicated GPU memory in use and the VRAM total; null where unknown.</summary>
    (long? DedicatedUsedBytes, long? TotalBytes) ReadVram();
}

/// <summary>Which process owns the window in focus.</summary>
public interface IForegroundSource
{
    /// <summary>The PID owning the foreground window; 0 with no foreground window.</summary>
    int ForegroundPid();
}

/// <summary>CPU use of one process.</summary>
public interface IProcessCpuSource
{
    /// <summary>CPU use since the previous read of the same pid, 0-100 as a share of all logical
    /// processors; 0 when the process cannot be read.</summary>
    double CpuPercent(int pid);
}

/// <summary>GPU sensors; optional for the sampler.</summary>
public interface IGpuSource
{
    /// <summary>One sample, or null when no GPU can be read.</summary>
    GpuStats? Read();
}

/// <summary>CPU sensors (temperature); optional for the sampler.</summary>
public interface ICpuSensorSource
{
    /// <summary>The latest reading, or null when there is none.</summary>
    CpuSensors? Read();
}

namespace SynoNia.Core.Telemetry;

/// <summary>One telemetry sample: per-CPU and per-die load, memory, the watched game, and the
/// optional GPU and CPU sensors. CPU loads are 0-100; a total of 0 bytes means no reading.</summary>
public sealed record Snapshot(
    DateTimeOffset At,
    IReadOnlyList<CpuSample> Cpus,
    IReadOnlyList<CcdSummary> Ccds,
    double CpuTotal,
    long RamUsedBytes,
    long RamTotalBytes,
    long? VramUsedBytes,
    long? VramTotalBytes,
    GameStatus? Game,
    bool CountersAvailable,
    GpuStats? Gpu,
    CpuSensors? CpuSensors);

/// <summary>One logical CPU: the index of the die it sits on, its load (0-100) and whether
/// Windows has parked it.</summary>
public sealed record CpuSample(int Cpu, int Ccd, double Load, bool Parked);

/// <summary>One die: whether it is the preferred die (the pin target, or the V-Cache die when
/// nothing can be pinned), its mean load, how many of its <paramref name="Cpus"/> logical CPUs are
/// parked, its L3 size and the mean effective clock of its cores (0 without a reading).</summary>
public sealed record CcdSummary(int Index, bool IsVCache, double Load, int Parked, int Cpus, long L3Bytes, double EffectiveMhz);

/// <summary>The watched game's first process: its affinity mask, whether that mask is exactly the
/// pin target, whether any of its processes holds the focus, its CPU use, and the affinity read
/// error (null when the read worked).</summary>
public sealed record GameStatus(string Name, int Pid, ulong Affinity, bool PinnedToVCache, bool Foreground, double CpuPercent, string? Error);

/// <summary>One GPU sample. Each reading is null when the GPU did not give it.</summary>
public sealed record GpuStats(
    string Name,
    int? TemperatureC,
    int? LoadPercent,
    double? PowerWatts,
    int? CoreMhz,
    int? MemoryMhz,
    long? VramUsedBytes,
    long? VramTotalBytes,
    int? FanPercent);

using SynoNia.Core.Drivers;

namespace SynoNia.Core.Checkup;

/// <summary>
/// What the checkup read from this computer. A null fact could not be read; the rules
/// show that as "could not be read" rather than guessing.
/// </summary>
public sealed record SystemFacts
{
    // Windows and its settings.
    public bool? GameModeOn { get; init; }
    /// <summary>0 when the build number was not read.</summary>
    public int WindowsBuild { get; init; }
    /// <summary>Null until the admin check has run; empty when it found none.</summary>
    public IReadOnlySet<string>? BootTweaksPresent { get; init; }
    public bool? MemoryIntegrityOn { get; init; }
    public bool? GameBarInstalled { get; init; }
    public Guid? PowerPlan { get; init; }
    public string PowerPlanName { get; init; } = "";
    public bool? HagsSupported { get; init; }
    public bool? HagsEnabled { get; init; }

    // Processor and drivers.
    /// <summary>A two-die processor with V-Cache on one die.</summary>
    public bool DualCcdX3d { get; init; }
    public bool? VCacheDriver { get; init; }
    public bool? PpmProvisioning { get; init; }
    public bool AmdCpu { get; init; }
    /// <summary>Null when the loaded drivers could not be read.</summary>
    public InstalledDrivers? Drivers { get; init; }
    /// <summary>Null when driver notices are off or no feed could be had.</summary>
    public DriverFeed? Feed { get; init; }
    public bool DriverNoticesOn { get; init; }

    // Graphics card.
    public bool NvidiaGpu { get; init; }
    /// <summary>The card's BAR1 window; only NVIDIA cards report it.</summary>
    public long? Bar1Bytes { get; init; }
    /// <summary>Null when the NVIDIA app is not installed.</summary>
    public Version? NvidiaAppVersion { get; init; }

    // Memory and screens; empty when they could not be read.
    public IReadOnlyList<MemoryModule> Memory { get; init; } = [];
    public IReadOnlyList<ScreenRefresh> Screens { get; init; } = [];

    // Graphics driver restarts from Windows' System log; null when the log could not be read.
    public IReadOnlyList<DriverCrash>? DriverCrashes { get; init; }
    /// <summary>Crashes up to this moment were cleared by the user.</summary>
    public DateTimeOffset? CrashesSeenUntil { get; init; }
}

/// <summary>One memory module: the speed it runs at and its maker's part number.</summary>
public sealed record MemoryModule(int ConfiguredMts, string PartNumber);

/// <summary>One screen's refresh rate now and the highest it offers.</summary>
public sealed record ScreenRefresh(string Name, int CurrentHz, int MaxHz);

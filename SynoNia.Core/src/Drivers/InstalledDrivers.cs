namespace SynoNia.Core.Drivers;

/// <summary>The graphics driver, chipset software and BIOS installed on this computer; empty strings when not read.</summary>
public sealed record InstalledDrivers
{
    public GpuVendor GpuVendor { get; init; }
    public string GpuName { get; init; } = "";
    /// <summary>Windows' dotted driver version, such as 32.0.15.6636.</summary>
    public string GpuDriverVersion { get; init; } = "";
    /// <summary>AMD's release name (Adrenalin), empty for other makers.</summary>
    public string GpuDriverName { get; init; } = "";
    /// <summary>AMD's chipset software; null when it is not installed.</summary>
    public string? ChipsetVersion { get; init; }
    public string BoardVendor { get; init; } = "";
    public string BoardProduct { get; init; } = "";
    public string BiosVersion { get; init; } = "";
    public DateOnly? BiosDate { get; init; }
}

namespace SynoNia.Core.Drivers;

/// <summary>Who made the graphics card the checkup looks at.</summary>
public enum GpuVendor { Unknown, Nvidia, Amd, Intel }

/*
 * Builds one Machine snapshot from separate sources: DXGI adapter enumeration for graphics cards,
 * a WMI query for physical cores, registry values for CPU, Windows build and Game Bar settings,
 * and GlobalMemoryStatusEx for RAM. Each source sits in its own guarded step, so an absent source
 * leaves its field empty, null or at a fallback while the rest still fill in.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static SynoNia.Core.Streaming.TwitchEnhanced;
using Vortice.DXGI;

namespace SynoNia.Win32;

/// <summary>
/// What the machine is, gathered where it lives: DXGI for graphics adapters, CIM for cores,
/// registry for OS/CPU, GlobalMemoryStatusEx for RAM, settings-store keys for Game Bar and
/// hardware-accelerated scheduling. All read-only; each fact degrades on its own rather
/// than failing the whole read.
/// </summary>
public static class MachineFacts
{
    /// <summary>PCI 1414:8c is the Microsoft Basic Render Driver, a software adapter.</summary>
    private const uint MicrosoftVendor = 0x0000_1414;
    private const uint BasicRenderDevice = 0x0000_008c;

    public static Machine Read()
    {
        var gpus = new List<Gpu>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Indices are walked from 0 until EnumAdapters1 stops succeeding, which is how DXGI
            // ends the list.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using (adapter)
                {
                    var description = adapter.Description1;
                    if (description.VendorId == MicrosoftVendor && description.DeviceId == BasicRenderDevice)
                        continue;   // software render driver, not a card

                    string? driver = null;
                    // The version is one 64-bit value of four 16-bit parts, highest first; shifts
                    // bind tighter than the mask, so 0x001F_0000_000F_1234 prints as 31.0.15.4660.
                    if (adapter.CheckInterfaceSupport<IDXGIDevice>(out var version))
                        driver = $"{version >> 48 & 0xFFFF}.{version >> 32 & 0xFFFF}.{version >> 16 & 0xFFFF}.{version & 0xFFFF}";

                    gpus.Add(new Gpu(
                        Model: description.Description,
                        VendorId: description.VendorId,
                        DeviceId: description.DeviceId,
                        DedicatedMemory: (ulong)description.DedicatedVideoMemory,
                        SharedMemory: (ulong)description.SharedSystemMemory,
                        DriverVersion: driver));
                }
            }
        }
        catch { /* no DXGI stack: machine fact just goes missing */ }

        int cores = 0;
        try
        {
            // NumberOfCores is summed over every Win32_Processor row, so each socket of a
            // multi-socket machine counts.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
            foreach (var processor in searcher.Get())
                cores += Convert.ToInt32(processor["NumberOfCores"]);
        }
        catch { /* CIM unavailable: falls back below */ }
        // A zero total, from a failed query or no rows, falls back to the logical processor count.
        if (cores == 0)
            cores = Environment.ProcessorCount;

        string? cpuName = null;
        uint? cpuMhz = null;
        // Only processor 0's key is read; a missing key leaves both name and clock null.
        using (var processor = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
        {
            cpuName = (processor?.GetValue("ProcessorNameString") as string)?.Trim();
            if (processor?.GetValue("~MHz") is int mhz)
                cpuMhz = (uint)mhz;
        }

        // Length must hold the struct size before the call.
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        GlobalMemoryStatusEx(ref memory);

        string os = "";
        string revision = "0";
        // The DisplayVersion or ReleaseId choice below uses this Environment build, because
        // CurrentBuildNumber only replaces it afterwards; build 19041 itself still reads
        // ReleaseId.
        int buildNumber = Environment.OSVersion.Version.Build;
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // Older builds publish the feature update as ReleaseId; newer ones as DisplayVersion.
            os = key?.GetValue(buildNumber > 19041 ? "DisplayVersion" : "ReleaseId") as string ?? "";
            if (key?.GetValue("UBR") is int ubr)
                revision = ubr.ToString();
            if (int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var b))
                buildNumber = b;
        }

        // A missing HwSchMode counts as 1, so hardware scheduling reads false unless the value is
        // present and not 1; a stored 2 gives true.
        return new Machine(
            PhysicalCores: cores,
            LogicalCores: Environment.ProcessorCount,
            CpuMhz: cpuMhz,
            CpuName: cpuName,
            MemoryTotal: memory.TotalPhys,
            MemoryFree: memory.AvailPhys,
            Gpus: gpus,
            OsVersion: "10.0",
            WindowsBuild: buildNumber,
            WindowsRelease: os,
            WindowsRevision: revision,
            WindowsGameBarEnabled: Dword(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled") is { } gameBar ? gameBar != 0 : null,
            GameDvrEnabled: Dword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled") is { } legacy ? legacy != 0 : null,
            AutoGameModeEnabled: Dword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled") is { } auto ? auto != 0 : null,
            HardwareGpuSchedulingEnabled: (Dword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") ?? 1) != 1);
    }

    /// <summary>
    /// Null when the key or value is missing, the value is not an int, or reading throws; callers
    /// turn null into null and any nonzero value into true.
    /// </summary>
    private static int? Dword(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch { return null; }
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// Fields follow the native MEMORYSTATUSEX order, and C# structs are sequential by default, so
    /// the offsets line up.
    /// </summary>
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
}

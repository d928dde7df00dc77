using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Topology;

namespace SynoNia.Win32;

/// <summary>
/// Reads what the checkup judges from the registry, WMI, the System event log, the power
/// scheme API and the display settings. Each fact fails on its own: one that cannot be read
/// stays null (or empty) and the rules show it as "could not be read".
/// </summary>
public static class SystemFactsReader
{
    /// <summary>Windows' "System devices" class, where AMD's V-Cache and PPM drivers sit.</summary>
    const string SystemClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e97d-e325-11ce-bfc1-08002be10318}";

    /// <summary>Display driver recoveries (4101), NVIDIA resets (153) and sudden restarts (Kernel-Power 41) of the last 30 days.</summary>
    const string CrashQuery =
        "*[System[((Provider[@Name='Display'] and EventID=4101) or (Provider[@Name='nvlddmkm'] and EventID=153)" +
        " or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41)) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

    public static SystemFacts Read(Topology topology, NvmlGpuSource gpu, HashSet<string>? bootTweaks)
    {
        var (plan, planName) = ReadPowerPlan();
        // In the WDDM 2.7 caps Hags reads, bit 0 is "supported" (its Scheduling) and bit 1
        // "enabled" (its Enabled, which also needs bit 0).
        var (hagsSupported, hagsEnabled) = Safe(Hags.Read, (null, null));
        bool dualCcdX3d = topology.Ccds.Count == 2 && topology.Ccds.Count(c => c.HasVCache) == 1;
        var (vcache, ppm) = dualCcdX3d ? Safe(ReadAmdDrivers, (null, null)) : (null, null);
        bool nvidia = Safe(() => gpu.Read() is not null, false);
        return new SystemFacts
        {
            GameModeOn = Safe(() => Dword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled") is { } on ? on != 0 : (bool?)null, null),
            WindowsBuild = Environment.OSVersion.Version.Build,
            BootTweaksPresent = bootTweaks,
            MemoryIntegrityOn = Safe(() => (bool?)(Dword(Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled") == 1), null),
            GameBarInstalled = Safe(ReadGameBar, null),
            PowerPlan = plan,
            PowerPlanName = planName,
            HagsSupported = hagsSupported,
            HagsEnabled = hagsEnabled,
            DualCcdX3d = dualCcdX3d,
            VCacheDriver = vcache,
            PpmProvisioning = ppm,
            NvidiaGpu = nvidia,
            Bar1Bytes = nvidia ? Safe(gpu.ReadBar1Bytes, null) : null,
            NvidiaAppVersion = Safe(ReadNvidiaApp, null),
            Memory = Safe(ReadMemory, []),
            Screens = Safe(ReadScreens, []),
            DriverCrashes = Safe(ReadCrashes, null),
        };
    }

    /// <summary>The active power scheme and its name; (null, "") when it cannot be read.</summary>
    public static (Guid? Plan, string Name) ReadPowerPlan()
    {
        try
        {
            if (PowerGetActiveScheme(0, out var ptr) != 0) return (null, "");
            var plan = Marshal.PtrToStructure<Guid>(ptr);
            LocalFree(ptr);
            uint size = 0;
            if (PowerReadFriendlyName(0, ref plan, 0, 0, null, ref size) != 0 || size == 0) return (plan, "");
            var buffer = new byte[size];
            PowerReadFriendlyName(0, ref plan, 0, 0, buffer, ref size);
            return (plan, Encoding.Unicode.GetString(buffer).TrimEnd('\0'));
        }
        catch { return (null, ""); }
    }

    /// <summary>Makes <paramref name="plan"/> the active power scheme; false when Windows refuses.</summary>
    public static bool SetPowerPlan(Guid plan)
    {
        try { return PowerSetActiveScheme(0, ref plan) == 0; }
        catch { return false; }
    }

    static T Safe<T>(Func<T> read, T failed)
    {
        try { return read(); }
        catch { return failed; }
    }

    static int? Dword(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name) is int value ? value : null;
    }

    /// <summary>Xbox Game Bar is a Store package; the user's package repository lists it when installed.</summary>
    static bool? ReadGameBar()
    {
        using var packages = Registry.CurrentUser.OpenSubKey(
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        return packages?.GetSubKeyNames().Any(n => n.StartsWith("Microsoft.XboxGamingOverlay_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The 3D V-Cache Performance Optimizer and the PPM Provisioning File, as installed system devices.</summary>
    static (bool? VCache, bool? Ppm) ReadAmdDrivers()
    {
        using var cls = Registry.LocalMachine.OpenSubKey(SystemClass);
        if (cls is null) return (null, null);
        bool vcache = false, ppm = false;
        foreach (var sub in cls.GetSubKeyNames())
        {
            try
            {
                using var k = cls.OpenSubKey(sub);
                var desc = k?.GetValue("DriverDesc") as string ?? "";
                vcache |= desc.Contains("3D V-Cache", StringComparison.OrdinalIgnoreCase);
                ppm |= desc.Contains("PPM Provisioning", StringComparison.OrdinalIgnoreCase);
            }
            catch { }   // an unreadable device key is skipped
        }
        return (vcache, ppm);
    }

    /// <summary>The NVIDIA app's version from its uninstall entry; null when it is not installed.</summary>
    static Version? ReadNvidiaApp()
    {
        foreach (var root in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        })
        {
            using var uninstall = Registry.LocalMachine.OpenSubKey(root);
            foreach (var sub in uninstall?.GetSubKeyNames() ?? [])
            {
                using var k = uninstall!.OpenSubKey(sub);
                if ((k?.GetValue("DisplayName") as string)?.Equals("NVIDIA app", StringComparison.OrdinalIgnoreCase) == true
                    && Version.TryParse(k?.GetValue("DisplayVersion") as string, out var v))
                    return v;
            }
        }
        return null;
    }

    /// <summary>Each memory module's configured speed (MT/s) and part number, from SMBIOS through WMI.</summary>
    static IReadOnlyList<MemoryModule> ReadMemory()
    {
        var modules = new List<MemoryModule>();
        using var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed, PartNumber FROM Win32_PhysicalMemory");
        foreach (var m in searcher.Get())
            using (m)
            {
                int mts = Convert.ToInt32(m["ConfiguredClockSpeed"] ?? 0);
                // A speed of 0 means the module did not say.
                if (mts > 0) modules.Add(new MemoryModule(mts, (m["PartNumber"] as string ?? "").Trim()));
            }
        return modules;
    }

    /// <summary>Each screen on the desktop: its refresh rate now and the highest at its current resolution.</summary>
    static IReadOnlyList<ScreenRefresh> ReadScreens()
    {
        var screens = new List<ScreenRefresh>();
        for (uint i = 0; ; i++)
        {
            var adapter = new DisplayDevice { Cb = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, i, ref adapter, 0)) break;
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var current = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref current)) continue;
            int max = current.DisplayFrequency;
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            for (int m = 0; EnumDisplaySettings(adapter.DeviceName, m, ref mode); m++)
                if (mode.PelsWidth == current.PelsWidth && mode.PelsHeight == current.PelsHeight)
                    max = Math.Max(max, mode.DisplayFrequency);
            var monitor = new DisplayDevice { Cb = Marshal.SizeOf<DisplayDevice>() };
            string name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) && monitor.DeviceString.Length > 0
                ? monitor.DeviceString
                : adapter.DeviceName.TrimStart('\\', '.');
            screens.Add(new ScreenRefresh(name, current.DisplayFrequency, max));
        }
        return screens;
    }

    /// <summary>The graphics driver crashes and sudden restarts of the last 30 days, a burst counted once.</summary>
    static IReadOnlyList<DriverCrash> ReadCrashes()
    {
        var events = new List<DriverCrash>();
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, CrashQuery));
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            using (record)
            {
                string message;
                try { message = (record.FormatDescription() ?? "").Split('\n')[0].Trim(); }
                catch (EventLogException) { message = ""; }
                events.Add(new DriverCrash(record.TimeCreated is { } t ? new DateTimeOffset(t) : DateTimeOffset.Now,
                    record.ProviderName, record.Id, message));
            }
        return CheckupRules.CollapseBursts(events, TimeSpan.FromMinutes(2));
    }

    const int AttachedToDesktop = 1;
    const int EnumCurrentSettings = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int Cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW as the display calls fill it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);

    [DllImport("powrprof.dll")]
    static extern uint PowerGetActiveScheme(nint root, out nint scheme);

    [DllImport("powrprof.dll")]
    static extern uint PowerSetActiveScheme(nint root, ref Guid scheme);

    [DllImport("powrprof.dll")]
    static extern uint PowerReadFriendlyName(nint root, ref Guid scheme, nint subgroup, nint setting, byte[]? buffer, ref uint size);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);
}

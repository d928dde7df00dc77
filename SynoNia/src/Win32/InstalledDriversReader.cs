/*
 * Gathers GPU, chipset and board/BIOS facts from registry keys into one InstalledDrivers record.
 * ReadGpu walks the numbered subkeys of the class key and keeps the best-ranked adapter.
 * ReadChipset scans both uninstall roots for the chipset package. The BIOS key supplies the board
 * and firmware values. A missing key never throws: absent strings become empty, and an absent
 * chipset version or an unparsable BIOS date becomes null.
 */
using Microsoft.Win32;
using SynoNia.Core.Drivers;

namespace SynoNia.Win32;

/// <summary>Reads installed driver facts from the registry the installers already keep.</summary>
public static class InstalledDriversReader
{
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static InstalledDrivers Read()
    {
        var (vendor, name, version, driverName) = ReadGpu();
        // If the BIOS key is absent, bios is null, and every bios?.GetValue below falls back to ""
        // or, for the date, null.
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        // BiosDate accepts only the MM/dd/yyyy form under the invariant culture; any other form,
        // or a missing value, gives null.
        return new InstalledDrivers
        {
            GpuVendor = vendor,
            GpuName = name,
            GpuDriverVersion = version,
            GpuDriverName = driverName,
            ChipsetVersion = ReadChipset(),
            BoardVendor = bios?.GetValue("BaseBoardManufacturer") as string ?? "",
            BoardProduct = (bios?.GetValue("BaseBoardProduct") as string ?? "").Trim(),
            BiosVersion = (bios?.GetValue("BIOSVersion") as string ?? "").Trim(),
            BiosDate = DateOnly.TryParseExact(bios?.GetValue("BIOSReleaseDate") as string, "MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                out var d) ? d : null,
        };
    }

    /// <summary>Whether the first CPU reports AMD as its vendor.</summary>
    public static bool IsAmdCpu()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Only processor 0 is checked; a missing key or value gives false, because null compared
        // with true is false.
        return (key?.GetValue("VendorIdentifier") as string)?.Contains("AMD", StringComparison.OrdinalIgnoreCase) == true;
    }

    static (GpuVendor vendor, string name, string version, string driver) ReadGpu()
    {
        // A machine can carry several display adapters. Entries without a
        // description or version, and Microsoft's generic driver, are skipped;
        // of the rest the best-ranked card wins.
        var cards = new List<(int rank, GpuVendor vendor, string name, string version, string driverName)>();
        using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
        foreach (var sub in cls?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            // Only four-digit subkey names such as "0000" are treated as adapter entries; all
            // other names are skipped.
            if (sub.Length != 4 || !sub.All(char.IsAsciiDigit)) continue;
            // A subkey that throws while being opened or read is skipped by the empty catch, so
            // one bad entry does not fail the whole read.
            try
            {
                using var k = cls!.OpenSubKey(sub);
                var name = k?.GetValue("DriverDesc") as string ?? "";
                var version = k?.GetValue("DriverVersion") as string ?? "";
                var provider = k?.GetValue("ProviderName") as string ?? "";
                if (name.Length == 0 || version.Length == 0 || provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Vendor checks run in order, and the first substring found in the provider name
                // wins.
                var v = provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
                    : (provider.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase) || provider.Contains("AMD", StringComparison.OrdinalIgnoreCase)) ? GpuVendor.Amd
                    : provider.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
                    : GpuVendor.Unknown;
                // Discrete cards rank first, integrated graphics last.
                var rank = v switch { GpuVendor.Nvidia => 0, GpuVendor.Amd when name.Contains("RX") => 1, GpuVendor.Intel when name.Contains("Arc") => 2, GpuVendor.Amd => 3, GpuVendor.Intel => 4, _ => 5 };
                // The fourth field comes from a vendor-specific software version value and is
                // empty when that value is absent.
                cards.Add((rank, v, name, version, k?.GetValue("RadeonSoftwareVersion") as string ?? ""));
            }
            catch { }
        }
        // When no adapter qualifies, the result is an Unknown vendor with empty strings.
        if (cards.Count == 0) return (GpuVendor.Unknown, "", "", "");
        // Lower rank wins: with cards ranked 3 and 0, the rank-0 card is chosen. OrderBy is
        // stable, so a tie keeps registry enumeration order.
        var pick = cards.OrderBy(x => x.rank).First();
        return (pick.vendor, pick.name, pick.version, pick.driverName);
    }

    static string? ReadChipset()
    {
        // Two roots on a 64-bit Windows: the native one and the WOW6432Node mirror for 32-bit installers.
        foreach (var root in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        })
        {
            // A root that does not exist leaves uninstall null, and the loop then sees no subkeys.
            using var uninstall = Registry.LocalMachine.OpenSubKey(root);
            foreach (var sub in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                try
                {
                    using var k = uninstall!.OpenSubKey(sub);
                    // The match needs the whole DisplayName to equal the package name, ignoring
                    // case. The native root is searched before the mirror, and the first hit
                    // returns.
                    if ((k?.GetValue("DisplayName") as string)?.Equals("AMD Chipset Software", StringComparison.OrdinalIgnoreCase) == true)
                        return k.GetValue("DisplayVersion") as string;
                }
                catch { }
            }
        }
        // Null means neither root lists the chipset package.
        return null;
    }
}

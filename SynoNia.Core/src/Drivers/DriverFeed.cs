using System.Globalization;

namespace SynoNia.Core.Drivers;

/// <summary>
/// The newest drivers and BIOS releases the app knows of, from the feed bundled with the app
/// or fetched later. Dates are yyyy-MM-dd text, as the feed file carries them.
/// </summary>
public sealed record DriverFeed
{
    /// <summary>The newest Game Ready driver; null when the feed has none.</summary>
    public NvidiaRelease? Nvidia { get; init; }
    /// <summary>Adrenalin releases, newest first; legacy cards have their own entries.</summary>
    public IReadOnlyList<AmdRelease> Amd { get; init; } = [];
    public IReadOnlyList<BiosRelease> Bios { get; init; } = [];

    /// <summary>Version in NVIDIA's own numbering, such as 566.36.</summary>
    public sealed record NvidiaRelease(string Version, string Released, string Url);

    /// <summary>Name is the Adrenalin release name; WindowsVersion the dotted driver version it installs.</summary>
    public sealed record AmdRelease(string Name, string WindowsVersion, string Released, string Url, bool Legacy);

    /// <summary>The newest BIOS for one board, as its maker lists it.</summary>
    public sealed record BiosRelease(string Board, string Vendor, string Version, string Released, string Url);

    /// <summary>"2025-03-05" reads "5 Mar 2025"; text that is not such a date is shown as it is.</summary>
    public static string NiceDate(string date) =>
        DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM yyyy")
            : date;
}

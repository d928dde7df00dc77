using SynoNia.Core.Drivers;

namespace SynoNia.Core.Checkup;

/// <summary>One step of the clean reinstall guide; Link is what its button opens.</summary>
public sealed record GuideStep(string Title, string Text, bool Warning, string? Link = null, string? ButtonLabel = null);

/// <summary>
/// What the guide is written for: the card, the driver installed now (as shown), the feed's
/// newest release for it and the link to that, whether Windows allows Windows Hello sign-in
/// only, and how many driver crashes Windows logged.
/// </summary>
public sealed record GuideFacts(GpuVendor Vendor, string GpuName, string DriverName, string? FeedName, string? FeedUrl, bool HelloOnly, int Crashes);

/// <summary>
/// The clean reinstall of a graphics driver, step by step. The app only opens pages and tools
/// for the user; every link a step names passes <see cref="IsAllowedLink"/>.
/// </summary>
public static class CleanInstallGuide
{
    /// <summary>The System Protection dialog, where a restore point is made.</summary>
    public const string SystemProtection = "tool:systemprotection";

    /// <summary>Display Driver Uninstaller, the usual tool for removing every trace of a driver.</summary>
    const string Ddu = "https://www.wagnardsoft.com/";

    static readonly string[] AllowedHosts = ["nvidia.com", "amd.com", "intel.com", "wagnardsoft.com"];

    public static IReadOnlyList<GuideStep> Build(GuideFacts f)
    {
        string card = f.GpuName.Length > 0 ? f.GpuName : "your graphics card";
        var (newest, download) = f.Vendor switch
        {
            GpuVendor.Nvidia => (f.FeedName is { } v ? $"NVIDIA driver {v}" : $"the newest NVIDIA driver for the {card}",
                f.FeedUrl is { } url && IsAllowedLink(url) ? url : "https://www.nvidia.com/en-us/drivers/"),
            GpuVendor.Amd => (f.FeedName is { } n ? $"AMD Adrenalin {n}" : $"the newest AMD driver for the {card}",
                "https://www.amd.com/en/support/download/drivers.html"),
            GpuVendor.Intel => ($"the newest Intel driver for the {card}",
                "https://www.intel.com/content/www/us/en/download-center/home.html"),
            _ => ($"the newest driver for {card} from its maker's site", (string?)null),
        };

        var steps = new List<GuideStep>
        {
            new("Download the new driver first",
                $"Download {newest} now, while this PC is online, and keep the installer at hand. The next steps take the PC offline.",
                false, download, download is null ? null : "Open the download page"),
            new("Make a restore point",
                "If anything goes wrong, Windows can go back to this point. In System Protection select the system drive and press Create.",
                false, SystemProtection, "Open System Protection"),
        };
        if (f.HelloOnly)
            steps.Add(new("Know your password before Safe Mode",
                "This PC allows Windows Hello sign-in only. Safe Mode may not offer your PIN or face, so make sure you know your account's password, or switch off \"only allow Windows Hello sign-in\" before you go on.",
                true, "ms-settings:signinoptions", "Open sign-in options"));
        steps.Add(new("Remove the old driver",
            $"Disconnect from the internet so Windows Update cannot slip in a driver of its own. Then start Display Driver Uninstaller in Safe Mode and choose \"Clean and restart\": it removes {f.DriverName} and every setting it left behind.",
            true, Ddu, "Open Display Driver Uninstaller's page"));
        steps.Add(new("Install the new driver",
            f.Vendor == GpuVendor.Nvidia
                ? "Run the installer you downloaded, choose Custom and tick \"Perform a clean installation\". Restart, then go online again."
                : "Run the installer you downloaded. Restart, then go online again.",
            false));
        if (f.Crashes > 0)
            steps.Add(new("If the crashes come back",
                "A driver that still crashes after a clean install points elsewhere: undo any overclock or undervolt of the card, processor and memory (EXPO/XMP included, for a test), check the card's power cables, and watch its temperature.",
                false));
        return steps;
    }

    /// <summary>
    /// The only links a step may open: the System Protection dialog, a Windows settings page, or
    /// a secure page of a driver maker or of Display Driver Uninstaller.
    /// </summary>
    public static bool IsAllowedLink(string link)
    {
        if (link == SystemProtection || link.StartsWith("ms-settings:", StringComparison.Ordinal)) return true;
        return Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            && AllowedHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }
}

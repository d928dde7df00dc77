/*
 * Builds the clean-reinstall guide from the facts the checkup service already holds. It picks a
 * driver label and an optional feed name and URL by GPU vendor, counts logged driver crashes, and
 * passes these with the Windows Hello check to CleanInstallGuide.Build. Each returned step is
 * wrapped for display, and Back calls the callback given at construction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Drivers;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public partial class CleanGuideViewModel : ObservableObject
{
    private readonly Action _back;

    public IReadOnlyList<GuideStepViewModel> Steps { get; }
    public string Intro { get; }

    public CleanGuideViewModel(AppServices s, Action backToCheckup)
    {
        _back = backToCheckup;
        var facts = s.Checkup.Facts;
        // Facts may be null, and then an empty InstalledDrivers stands in.
        var drivers = facts?.Drivers ?? new InstalledDrivers();

        // NVIDIA uses the converted Windows version plus the feed's version and URL. AMD shows the
        // driver name when it is non-empty, or the version otherwise, and uses the first feed
        // entry's name with no URL. Any other vendor gets just the version.
        var (name, feedName, feedUrl) = drivers.GpuVendor switch
        {
            GpuVendor.Nvidia => ($"NVIDIA driver {NvidiaVersion.FromWindows(drivers.GpuDriverVersion)}", facts?.Feed?.Nvidia?.Version, facts?.Feed?.Nvidia?.Url),
            GpuVendor.Amd => ($"AMD driver {(drivers.GpuDriverName.Length > 0 ? drivers.GpuDriverName : drivers.GpuDriverVersion)}", facts?.Feed?.Amd.FirstOrDefault()?.Name, null),
            _ => ($"driver {drivers.GpuDriverVersion}", null, null),
        };

        // Zero when the facts or the crash list are null.
        var crashes = facts?.DriverCrashes?.Count ?? 0;

        Steps = CleanInstallGuide.Build(new GuideFacts(
            drivers.GpuVendor, drivers.GpuName, name, feedName, feedUrl, HelloOnly(), crashes))
            .Select(x => new GuideStepViewModel(x)).ToList();

        // Singular or plural by count: 1 gives "crash", 3 gives "crashes".
        var notes = crashes > 0
            ? $"Windows logged {crashes} graphics driver crash{(crashes == 1 ? "" : "es")} in the last 30 days. "
            : "";
        Intro = notes + "A clean reinstall repairs a damaged driver install. It does not make a healthy PC faster, so only walk through this when the driver crashes, an install failed, or you switched to a card from another maker. The app opens the right pages for you; it removes nothing and installs nothing itself.";
    }

    /// <summary>True only when DevicePasswordLessBuildVersion is 2; an unreadable key
    /// counts as false.</summary>
    private static bool HelloOnly()
    {
        try
        {
            // A missing key gives null and so false; the value must be stored as an int to match.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device");
            return key?.GetValue("DevicePasswordLessBuildVersion") is int v && v == 2;
        }
        catch { return false; }
    }

    [RelayCommand]
    private void Back() => _back.Invoke();
}

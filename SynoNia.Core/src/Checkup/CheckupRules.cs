using SynoNia.Core.Drivers;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SynoNia.Core.Checkup;

/// <summary>
/// The checkup's tips, written as pure rules over <see cref="SystemFacts"/>.
/// Every figure below is measured, and most links go to a review that measured
/// it: a tip nobody can check is only as good as its author's memory.
/// </summary>
public static class CheckupRules
{
    /// <summary>First Windows build where Microsoft's fixed Ryzen scheduling ships.</summary>
    public const int Windows11_24H2 = 26100;

    // Group names, so a tip that talks about a group says what it is called there.
    public const string Windows = "Windows";
    /// <summary>
    /// These strings are the Group values on each row. HasDriverNews compares against DriversGroup,
    /// so renaming one changes which rows it counts.
    /// </summary>
    public const string AmdTwoDie = "AMD two-die processor";
    public const string Graphics = "Graphics";
    public const string MemoryScreens = "Memory and screens";
    public const string Health = "Health";
    public const string DriversGroup = "Drivers and BIOS";

    /// <summary>
    /// The tool link the driver-crash check offers: Windows' System log in Event Viewer.
    /// </summary>
    public const string EventViewerSystemLog = "eventviewer:system";

    /// <summary>True when a reminder about new drivers is actually due.</summary>
    public static bool HasDriverNews(IEnumerable<CheckResult> results) =>
        results.Any(r => r.Group == DriversGroup && r.State == CheckState.Tip && !r.Ignored
            && r.Id is "gpudriver" or "bios");

    /// <summary>true when something on this computer wants attention, not just tips.</summary>
    public static bool NeedsAttention(IEnumerable<CheckResult> results) =>
        results.Any(r => r.State == CheckState.Attention && !r.Ignored);

    /// <summary>Groups restarts into bursts: a driver recovery and the Kernel-Power 41 beside it are one event.</summary>
    public static IReadOnlyList<DriverCrash> CollapseBursts(IEnumerable<DriverCrash> events, TimeSpan window)
    {
        // lastSeen holds the time of the latest event seen, not of the latest one kept.
        var kept = new List<DriverCrash>();
        DateTimeOffset? lastSeen = null;
        // Sorting first makes the input order irrelevant: the gaps are always between neighbours
        // in time. An empty input gives an empty list.
        foreach (var e in events.OrderBy(e => e.When))
        {
            // lastSeen moves forward with every event, kept or not, so each gap is measured from
            // the previous event and not from the first one of the burst. A chain of events that
            // are each close to the one before collapses into a single row, however long the chain
            // runs. With a 2-minute window, events at 0, 1.5, 3 and 4.5 minutes keep only the one
            // at 0. An event at 0 followed by one at 3 minutes keeps both.
            if (lastSeen is null || e.When - lastSeen > window)
                kept.Add(e);
            lastSeen = e.When;
        }
        return kept;
    }

    /// <summary>
    /// Windows' Balanced power plan: AMD's own steering parks the other die only
    /// when this plan is active.
    /// </summary>
    public static readonly Guid BalancedPlan = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    /// <summary>
    /// NVIDIA app 11.0.1: game filters stay off unless switched on. Before it, Tom's Hardware
    /// measured about 6 % (up to 12 %) lower frame rates with them on.
    /// </summary>
    public static readonly Version NvidiaAppFiltersOffByDefault = new(11, 0, 1);

    /// <summary>
    /// Turns the facts into the rows the window shows, in order, with the user's
    /// ignore choices and the undoable set applied. Null facts are the normal case
    /// (a "could not be read" is shown, not skipped), so a check never throws.
    /// </summary>
    /// <param name="ignored">The ids the user chose to ignore; the same sets drive each row's
    /// Ignored flag and <see cref="HasDriverNews"/>, so set-typed on both sides (a HashSet is
    /// an implicit conversion).</param>
    /// <param name="undoable">See <paramref name="ignored"/>.</param>
    public static IReadOnlyList<CheckResult> Evaluate(SystemFacts f, IReadOnlySet<string> ignored, IReadOnlySet<string> undoable) =>
        new List<CheckResult?>
        {
            GameMode(f),
            WindowsBuild(f),
            BootTweaks(f),
            MemoryIntegrity(f),
            // Only processors with two dies have a second die to steer away from.
            f.DualCcdX3d ? GameBar(f) : null,
            f.DualCcdX3d ? VCacheDrivers(f) : null,
            f.DualCcdX3d ? PowerPlan(f) : null,
            Hags(f),
            ReBar(f),
            NvidiaApp(f),
            RamSpeed(f),
            Refresh(f),
            // Nothing at all when the loaded-driver lookup failed; "we could not check"
            // would be noise the user did not ask about.
            f.Drivers is null ? null : GpuDriver(f, f.Drivers),
            (f.Drivers is not null && f.AmdCpu) ? Chipset(f.Drivers) : null,
            f.Drivers is not null ? Bios(f, f.Drivers) : null,
            DriverCrashes(f),
        }
        .Where(r => r is not null).Select(r => r! with // "r!": else a nullable type sneaks through
        {
            // The ignore and undo sets are applied after the rows are built, so no rule has to
            // know about them. The crash row offers a guide only when there is at least one listed
            // event to guide through.
            Ignored = ignored.Contains(r!.Id),
            CanUndo = undoable.Contains(r!.Id),
            HasGuide = r!.Id == "gpudriver" || (r.Id == "drivercrashes" && r.Details.Count > 0),
        }).ToList();

    /// <summary>Game Mode keeps background work away from a running game; Windows has it on by default.</summary>
    static CheckResult GameMode(SystemFacts f) => f.GameModeOn == false
        ? new("gamemode", Windows, "Game Mode", CheckState.Tip, "Game Mode is switched off.",
            "Game Mode keeps Windows Update and background work away from a running game, and AMD's V-Cache steering depends on it. It costs nothing, so it should stay on.")
        {
            SourceUrl = "https://www.nvidia.com/en-us/geforce/guides/gfecnt/202010/system-latency-optimization-guide/",
            Action = CheckAction.Fix, ActionLabel = "Turn on",
        }
        : new("gamemode", Windows, "Game Mode", CheckState.Ok,
            f.GameModeOn == true ? "Game Mode is on." : "Game Mode is on (Windows' default).",
            "Game Mode keeps Windows Update and background work away from a running game, and AMD's V-Cache steering depends on it. It costs nothing, so it should stay on.")
        {
            SourceUrl = "https://www.nvidia.com/en-us/geforce/guides/gfecnt/202010/system-latency-optimization-guide/",
        };

    /// <summary>Windows 11 24H2 changed how Ryzen processors are scheduled (TechSpot: about 10 % more frames across 40 games).</summary>
    static CheckResult WindowsBuild(SystemFacts f)
    {
        // Each Why text is shared by every state of its row, so the explanation reads the same
        // whether the row is Ok, a tip or unknown.
        const string Why = "Windows 11 24H2 changed how Ryzen processors are handled; TechSpot measured about 10 % more frames on average across 40 games, on Zen 4 as much as on Zen 5.";
        // A build of 0 or less means the build number was not read, not an old Windows.
        if (f.WindowsBuild <= 0)
            return new("winbuild", Windows, "Windows version", CheckState.Unknown,
                "The Windows build could not be read.", Why)
            {
                SourceUrl = "https://www.techspot.com/review/2888-ryzen-9700-vs-7700-windows-24h2/",
            };
        // Any build below 26100 gets the update tip, including all of Windows 10.
        return f.WindowsBuild < Windows11_24H2
            ? new("winbuild", Windows, "Windows version", CheckState.Tip,
                $"Build {f.WindowsBuild} is older than Windows 11 24H2.", Why)
            {
                Action = CheckAction.OpenLink, ActionLabel = "Open Windows Update", LinkUri = "ms-settings:windowsupdate",
                SourceUrl = "https://www.techspot.com/review/2888-ryzen-9700-vs-7700-windows-24h2/",
            }
            : new("winbuild", Windows, "Windows version", CheckState.Ok,
                $"Build {f.WindowsBuild}: has the Ryzen improvements of 24H2.", Why)
            {
                SourceUrl = "https://www.techspot.com/review/2888-ryzen-9700-vs-7700-windows-24h2/",
            };
    }

    /// <summary>useplatformclock, useplatformtick and disabledynamictick: Microsoft's own BCDEdit page says they are for debugging only.</summary>
    static CheckResult BootTweaks(SystemFacts f)
    {
        const string Why = "Old \"latency\" guides tell people to force timers in the boot configuration (useplatformclock, useplatformtick, disabledynamictick). Microsoft says these are for debugging only, and a forced HPET timer costs games a lot of speed.";
        // Null means the check has not run (it needs admin rights). An empty set means it ran and
        // found nothing.
        if (f.BootTweaksPresent is null)
            return new("boottweaks", Windows, "Leftover timer tweaks", CheckState.Unknown,
                "Not checked yet: reading the boot configuration needs admin rights.",
                Why)
            {
                SourceUrl = "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set",
                Action = CheckAction.AdminCheck, ActionLabel = "Check", NeedsAdmin = true,
            };
        // Sorting keeps the listed names in the same order from one run to the next.
        return f.BootTweaksPresent.Count > 0
            ? new("boottweaks", Windows, "Leftover timer tweaks", CheckState.Attention,
                "Found: " + string.Join(", ", f.BootTweaksPresent.OrderBy(x => x)) + ".",
                Why)
            {
                // Removing these entries changes the boot configuration, which needs admin rights
                // and takes effect only after a reboot.
                Action = CheckAction.Fix, ActionLabel = "Remove", NeedsAdmin = true, NeedsReboot = true,
                SourceUrl = "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set",
            }
            : new("boottweaks", Windows, "Leftover timer tweaks", CheckState.Ok,
                "None found in the boot configuration.", Why)
            {
                SourceUrl = "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set",
            };
    }

    /// <summary>About 5 % on average in Tom's Hardware's 4090 tests, more in a few games; never changed from this app (Riot Vanguard/FACEIT can require it).</summary>
    static CheckResult MemoryIntegrity(SystemFacts f) => new(
        "memoryintegrity", Windows, "Memory Integrity",
        f.MemoryIntegrityOn is null ? CheckState.Unknown : CheckState.Info,
        f.MemoryIntegrityOn switch
        {
            true => "Memory Integrity is on.",
            false => "Memory Integrity is off.",
            null => "The state of Memory Integrity could not be read.",
        },
        "Memory Integrity (part of Windows' virtualization-based security) cost about 5 % on average in Tom's Hardware's tests, more in a few games. Some anti-cheat systems (Riot Vanguard, FACEIT) can require it, and it protects the PC, so this app never changes it: decide for yourself in Windows Security.")
    {
        // The action only opens Windows Security; the setting itself is never changed from this
        // row.
        Action = CheckAction.OpenLink, ActionLabel = "Open Windows Security", LinkUri = "windowsdefender://coreisolation",
        SourceUrl = "https://www.tomshardware.com/news/windows-vbs-harms-performance-rtx-4090",
    };

    /// <summary>On a two-die Ryzen, AMD's driver learns from Xbox Game Bar that a game is running.</summary>
    static CheckResult GameBar(SystemFacts f) => f.GameBarInstalled switch
    {
        true => new("gamebar", AmdTwoDie, "Xbox Game Bar", CheckState.Ok,
            "Xbox Game Bar is installed.",
            "On a processor with two dies AMD's driver learns from Xbox Game Bar that a game is running. Games in this app's list are pinned anyway; every other game depends on Game Bar being installed.")
        {
            SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
        },
        false => new("gamebar", AmdTwoDie, "Xbox Game Bar", CheckState.Tip,
            "Xbox Game Bar is not installed.",
            "On a processor with two dies AMD's driver learns from Xbox Game Bar that a game is running. Games in this app's list are pinned anyway; every other game depends on Game Bar being installed.")
        {
            Action = CheckAction.OpenLink, ActionLabel = "Open the Store page",
            LinkUri = "ms-windows-store://pdp/?ProductId=9NZKPSTSNW4P",
            SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
        },
        _ => new("gamebar", AmdTwoDie, "Xbox Game Bar", CheckState.Unknown,
            "Could not tell whether Xbox Game Bar is installed.",
            "On a processor with two dies AMD's driver learns from Xbox Game Bar that a game is running. Games in this app's list are pinned anyway; every other game depends on Game Bar being installed.")
        {
            SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
        },
    };

    /// <summary>AMD's chipset software installs the two drivers that make Windows prefer the V-Cache die.</summary>
    static CheckResult VCacheDrivers(SystemFacts f)
    {
        const string Why = "AMD's chipset software installs the \"3D V-Cache Performance Optimizer\" and the \"PPM Provisioning File\". Without them Windows does not prefer the V-Cache die; Gamers Nexus measured double-digit losses on a broken setup.";
        // If either driver could not be looked up, the row is Unknown, even when the other one was
        // found.
        if (f.VCacheDriver is null || f.PpmProvisioning is null)
            return new("vcachedrivers", AmdTwoDie, "AMD V-Cache drivers", CheckState.Unknown,
                "Could not look for AMD's V-Cache drivers.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
            };
        if (f.VCacheDriver == true && f.PpmProvisioning == true)
            return new("vcachedrivers", AmdTwoDie, "AMD V-Cache drivers", CheckState.Ok,
                "Both AMD V-Cache drivers are installed.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
            };
        // Only drivers known to be missing are named. With both missing, the text reads "the 3D
        // V-Cache Performance Optimizer and the PPM Provisioning File".
        string missing = string.Join(" and ",
            new[] { f.VCacheDriver == false ? "the 3D V-Cache Performance Optimizer" : null,
                    f.PpmProvisioning == false ? "the PPM Provisioning File" : null }
            .Where(x => x is not null));
        return new("vcachedrivers", AmdTwoDie, "AMD V-Cache drivers", CheckState.Attention,
            $"Missing: {missing}. Install AMD's chipset software.", Why)
        {
            Action = CheckAction.OpenLink, ActionLabel = "Open AMD's chipset page",
            LinkUri = "https://www.amd.com/en/support/download/drivers.html",
            SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
        };
    }

    /// <summary>AMD's own steering parks the other die only on the Balanced plan.</summary>
    static CheckResult PowerPlan(SystemFacts f)
    {
        const string Why = "AMD's own steering parks the other die only on the Balanced plan. Games in this app's list are pinned whatever the plan is; this matters for every game that is not in the list. If you chose another plan on purpose, press Ignore.";
        // The pattern both tests for null and binds the Guid, so plan is non-null below.
        if (f.PowerPlan is not { } plan)
            return new("powerplan", AmdTwoDie, "Power plan", CheckState.Unknown,
                "The active power plan could not be read.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
            };
        // The plan is compared by its Guid, which stays the same whatever language Windows is in.
        // The display name is used only in the text.
        return plan == BalancedPlan
            ? new("powerplan", AmdTwoDie, "Power plan", CheckState.Ok,
                "The Balanced plan is active.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
            }
            : new("powerplan", AmdTwoDie, "Power plan", CheckState.Tip,
                $"The active plan is \"{f.PowerPlanName}\", not Balanced.", Why)
            {
                Action = CheckAction.Fix, ActionLabel = "Switch to Balanced",
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-9-9950x-cpu-review-benchmarks-vs-7950x-9700x-14900k-more",
            };
    }

    /// <summary>NVIDIA's DLSS Frame Generation needs hardware-accelerated GPU scheduling.</summary>
    static CheckResult? Hags(SystemFacts f)
    {
        const string Why = "Hardware-accelerated GPU scheduling does not change the frame rate by itself, but NVIDIA's DLSS Frame Generation refuses to work without it.";
        // "Not supported" reads as an empty item, not a nag.
        if (f.HagsSupported == false)
            return null;
        // Support reads as false only when it is known to be false, and that case already
        // returned. So an unknown value on either fact shows as Unknown, not as Off.
        if (f.HagsSupported is null || f.HagsEnabled is null)
            return new("hags", Graphics, "GPU scheduling", CheckState.Unknown,
                "The state of hardware-accelerated GPU scheduling could not be read.", Why)
            {
                SourceUrl = "https://devblogs.microsoft.com/directx/hardware-accelerated-gpu-scheduling/",
            };
        // Turning it on writes a system setting that takes effect only after a restart, so the fix
        // needs both admin rights and a reboot.
        return f.HagsEnabled == false
            ? new("hags", Graphics, "GPU scheduling", CheckState.Tip,
                "Hardware-accelerated GPU scheduling is off.", Why)
            {
                Action = CheckAction.Fix, ActionLabel = "Turn on", NeedsAdmin = true, NeedsReboot = true,
                SourceUrl = "https://devblogs.microsoft.com/directx/hardware-accelerated-gpu-scheduling/",
            }
            : new("hags", Graphics, "GPU scheduling", CheckState.Ok,
                "Hardware-accelerated GPU scheduling is on.", Why)
            {
                SourceUrl = "https://devblogs.microsoft.com/directx/hardware-accelerated-gpu-scheduling/",
            };
    }

    /// <summary>A BAR1 window bigger than 1 GB means Resizable BAR is already active.</summary>
    static CheckResult? ReBar(SystemFacts f)
    {
        const string Why = "With Resizable BAR the processor reaches all of the card's memory at once. TechPowerUp measured 2-4 % on average in supported games, far more in a few. It is switched on in the BIOS (\"Resizable BAR\" and \"Above 4G decoding\").";
        // Only NVIDIA cards report the BAR1 size here. Other cards, or a size that was not read,
        // give no row at all.
        if (!f.NvidiaGpu || f.Bar1Bytes is null) return null;
        // 1L << 30 is 1 GiB, and the test is strictly greater, so a window of exactly 1 GiB counts
        // as off. The text shifts to whole units: 16 GiB shows as "16 GB", and 256 MiB shows as
        // "256 MB" through >> 20.
        return f.Bar1Bytes > 1L << 30
            ? new("rebar", Graphics, "Resizable BAR", CheckState.Ok,
                $"Resizable BAR is active ({f.Bar1Bytes >> 30} GB window).", Why)
            {
                SourceUrl = "https://www.techpowerup.com/review/nvidia-pci-express-resizable-bar-performance-test/27.html",
            }
            : new("rebar", Graphics, "Resizable BAR", CheckState.Tip,
                $"Resizable BAR is off ({f.Bar1Bytes >> 20} MB window). It is a BIOS setting.", Why)
            {
                SourceUrl = "https://www.techpowerup.com/review/nvidia-pci-express-resizable-bar-performance-test/27.html",
            };
    }

    /// <summary>The NVIDIA app's game filters cost frames; since 11.0.1 they are off unless switched on.</summary>
    static CheckResult? NvidiaApp(SystemFacts f)
    {
        const string Why = "Tom's Hardware measured about 6 % (up to 12 %) lower frame rates while the NVIDIA app's \"Game Filters and Photo Mode\" was switched on. Since app version 11.0.1 it is off unless you turn it on.";
        var v = f.NvidiaAppVersion;
        // No NVIDIA app: an empty item, not a nag.
        if (v is null)
            return null;
        // Version ordering puts 11.0.0.x and 10.x below 11.0.1. 11.0.1 itself and anything later
        // read Ok.
        return v < NvidiaAppFiltersOffByDefault
            ? new("nvapp", Graphics, "NVIDIA app game filters", CheckState.Tip,
                $"NVIDIA app {v} switches game filters on by default. Update the app, or turn off " +
                "\"Game Filters and Photo Mode\" in its settings.", Why)
            {
                SourceUrl = "https://www.tomshardware.com/pc-components/gpus/we-tested-nvidia-app-performance-problems-games-run-up-to-15-percent-slower-with-the-app",
            }
            : new("nvapp", Graphics, "NVIDIA app game filters", CheckState.Ok,
                $"NVIDIA app {v}: game filters are off unless you switched them on yourself.", Why)
            {
                SourceUrl = "https://www.tomshardware.com/pc-components/gpus/we-tested-nvidia-app-performance-problems-games-run-up-to-15-percent-slower-with-the-app",
            };
    }

    /// <summary>Memory runs at a safe slow speed until EXPO/XMP is switched on; the kit's rating is read from its part number.</summary>
    static CheckResult RamSpeed(SystemFacts f)
    {
        const string Why = "Memory runs at a slow safe speed until EXPO (AMD) or XMP (Intel) is switched on in the BIOS. X3D processors lose little (0-8 % in Gamers Nexus' test), others lose more. The rated speed is read from the module's part number, so treat it as a strong hint.";
        // No modules read gives Unknown; it also guards Min and Max below, which throw on an empty
        // list.
        if (f.Memory.Count == 0)
            return new("ramspeed", MemoryScreens, "Memory speed", CheckState.Unknown,
                "The memory modules could not be read.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-7-9850x3d-cpu-review-benchmarks-gaming-power-thermals-ft-ddr5-4800",
            };
        // The slowest configured module sets the speed the whole set runs at. The highest rating
        // read from any part number is the one compared against it.
        int cfg = f.Memory.Min(m => m.ConfiguredMts);
        int rated = f.Memory.Max(m => SmbiosMemory.RatedFromPartNumber(m.PartNumber));
        // RatedFromPartNumber yields 0 here only when no module's part number gave a rating. The
        // row then reports the speed without a verdict.
        if (rated == 0)
            return new("ramspeed", MemoryScreens, "Memory speed", CheckState.Info,
                $"The memory runs at {cfg} MT/s. The part number does not say what the kit is rated for.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-7-9850x3d-cpu-review-benchmarks-gaming-power-thermals-ft-ddr5-4800",
            };
        // A 100 MT/s tolerance separates "as promised" from "slow". With a kit rated 6000, 5900
        // MT/s is Ok and 5800 is Attention.
        return cfg >= rated - 100
            ? new("ramspeed", MemoryScreens, "Memory speed", CheckState.Ok,
                $"The memory runs at {cfg} MT/s, as the kit promises.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-7-9850x3d-cpu-review-benchmarks-gaming-power-thermals-ft-ddr5-4800",
            }
            : new("ramspeed", MemoryScreens, "Memory speed", CheckState.Attention,
                $"The memory runs at {cfg} MT/s, but the kit is sold as {rated}. Switch on EXPO/XMP in the BIOS.", Why)
            {
                SourceUrl = "https://gamersnexus.net/cpus/amd-ryzen-7-9850x3d-cpu-review-benchmarks-gaming-power-thermals-ft-ddr5-4800",
            };
    }

    /// <summary>Windows sometimes falls back to 60 Hz after a driver update or a new cable.</summary>
    static CheckResult Refresh(SystemFacts f)
    {
        const string Why = "Windows sometimes falls back to 60 Hz after a driver update or a new cable. A screen that can do more should run at its highest rate.";
        // With no screens read, no link is offered, since there is nothing to point at.
        if (f.Screens.Count == 0)
            return new("refresh", MemoryScreens, "Screen refresh rate", CheckState.Unknown,
                "The screens could not be read.", Why);
        // A screen counts as slow only when it is 10 Hz or more below its maximum. 60 Hz on a 144
        // Hz screen is flagged; 160 Hz on a 165 Hz screen is not.
        var slow = f.Screens.Where(s => s.MaxHz - s.CurrentHz >= 10).ToList();
        return slow.Count > 0
            ? new("refresh", MemoryScreens, "Screen refresh rate", CheckState.Tip,
                string.Join(" ", slow.Select(s => $"{s.Name} runs at {s.CurrentHz} Hz and can do {s.MaxHz} Hz.")),
                Why)
            {
                // The link opens Windows' advanced display page, where the rate is chosen per
                // screen.
                Action = CheckAction.OpenLink, ActionLabel = "Open display settings", LinkUri = "ms-settings:display-advanced",
            }
            : new("refresh", MemoryScreens, "Screen refresh rate", CheckState.Ok,
                "Every screen runs at its highest rate (" + string.Join(", ", f.Screens.Select(s => $"{s.CurrentHz} Hz")) + ").",
                Why);
    }

    /// <summary>
    /// Opens <paramref name="url"/> only when it is a secure page on the
    /// vendor's domain: a cached feed file must not be able to name an
    /// arbitrary URI that the app then opens.
    /// </summary>
    static string VendorLink(string url, string host, string fallback) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
            ? u.AbsoluteUri
            : fallback;

    /// <summary>
    /// Newest-driver check for the chip in this computer, against the update
    /// feed this app ships with.
    /// </summary>
    static CheckResult GpuDriver(SystemFacts f, InstalledDrivers d)
    {
        const string Why = "New graphics drivers bring fixes and support for new games, and now and then new problems. There is no need to take every one; if games run fine, waiting is a valid choice. The app only tells you and opens the maker's own page; it never downloads or installs a driver.";
        // The "could not be fetched" note appears only when driver notices are on. With them off,
        // a missing feed is expected and is not mentioned.
        string feedNote = f.DriverNoticesOn && f.Feed is null ? " The list of current versions could not be fetched." : "";
        // Each maker branch returns its own row; there is no shared fall-through.
        switch (d.GpuVendor)
        {
            // NVIDIA versions are compared as decimal numbers in NVIDIA's own numbering, not as
            // Windows' dotted version.
            case GpuVendor.Nvidia:
                // The Windows-style driver version is turned into NVIDIA's own numbering. When
                // that yields nothing, the raw Windows version is shown instead.
                string num = NvidiaVersion.FromWindows(d.GpuDriverVersion);
                string shown = num.Length > 0 ? num : d.GpuDriverVersion;
                // Cards NVIDIA keeps on an older driver branch are never comparable with the
                // current numbers, so they are shown without any verdict.
                if (!NvidiaVersion.IsOnCurrentBranch(d.GpuName))
                    return new("gpudriver", DriversGroup, "Graphics driver", CheckState.Info,
                        $"NVIDIA driver {shown} is installed. NVIDIA keeps the {d.GpuName.Replace("NVIDIA ", "")} on its own older driver branch, so it is not compared.", Why);
                // The branch check comes first, so a card on an older branch never gets a verdict,
                // even when a feed is present.
                var nv = f.Feed?.Nvidia;
                // Invariant culture keeps the "." in a version like 566.36 from being read as a
                // thousands separator on systems that use a comma decimal. An empty num fails to
                // parse and leads to a plain Info row.
                if (nv is null || !decimal.TryParse(num, NumberStyles.Number, CultureInfo.InvariantCulture, out var have) ||
                    !decimal.TryParse(nv.Version, NumberStyles.Number, CultureInfo.InvariantCulture, out var current))
                    return new("gpudriver", DriversGroup, "Graphics driver", CheckState.Info,
                        $"NVIDIA driver {shown} is installed." + feedNote, Why);
                return have < current
                    ? new("gpudriver", DriversGroup, "Graphics driver", CheckState.Tip,
                        $"NVIDIA driver {shown} is installed; {nv.Version} came out on {DriverFeed.NiceDate(nv.Released)}.", Why)
                    {
                        Action = CheckAction.OpenLink, ActionLabel = "Open NVIDIA's page", LinkUri = VendorLink(nv.Url, "nvidia.com", "https://www.nvidia.com/en-us/drivers/"),
                    }
                    : new("gpudriver", DriversGroup, "Graphics driver", CheckState.Ok,
                        $"NVIDIA driver {shown} is installed: the newest Game Ready driver.", Why);
            // AMD versions are compared as dotted Windows versions through Version.
            case GpuVendor.Amd:
                // The Adrenalin release name is preferred for display. Without it, the Windows
                // version string is shown.
                string amd = d.GpuDriverName.Length > 0 ? "Adrenalin " + d.GpuDriverName : d.GpuDriverVersion;
                // The comparison uses the Windows driver version (dotted numbers), not the
                // Adrenalin name. If either the feed or that version is missing, no verdict is
                // given.
                if (f.Feed is null || f.Feed.Amd.Count == 0 || !Version.TryParse(d.GpuDriverVersion, out var have2))
                    return new("gpudriver", DriversGroup, "Graphics driver", CheckState.Info,
                        $"AMD driver {amd} is installed." + feedNote, Why);
                // The legacy entries apply to legacy cards only, or a brand-new Adrenalin always
                // looks out of date. Cards numbered RX 5/6k-series, plus no number at all ("Radeon(TM) Graphics"),
                // are treated as the legacy families.
                bool legacyCard = Regex.IsMatch(d.GpuName, @"RX\s?[56]\d{3}") || d.GpuName.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase);
                // The feed is non-empty at this point, so falling back to its first entry cannot
                // throw. The first entry whose Legacy flag matches this card wins, in feed order.
                var latest = f.Feed.Amd.FirstOrDefault(e => e.Legacy == legacyCard) ?? f.Feed.Amd[0];
                return Version.TryParse(latest.WindowsVersion, out var current2) && have2 < current2
                    ? new("gpudriver", DriversGroup, "Graphics driver", CheckState.Tip,
                        $"AMD driver {amd} is installed; Adrenalin {latest.Name} came out on {DriverFeed.NiceDate(latest.Released)}.", Why)
                    {
                        Action = CheckAction.OpenLink, ActionLabel = "Open AMD's page", LinkUri = VendorLink(latest.Url, "amd.com", "https://www.amd.com/en/support/download/drivers.html"),
                    }
                    : new("gpudriver", DriversGroup, "Graphics driver", CheckState.Ok,
                        $"AMD driver {amd} is installed: the newest release.", Why);
            // Unknown makers get Unknown only when no version was read at all; otherwise the
            // version is shown as Info.
            default:
                // Other makers' versions are not compared: the app shows what is installed.
                return new("gpudriver", DriversGroup, "Graphics driver",
                    d.GpuDriverVersion.Length > 0 ? CheckState.Info : CheckState.Unknown,
                    d.GpuDriverVersion.Length > 0
                        ? $"{d.GpuName}: driver {d.GpuDriverVersion}. This maker's versions are not compared."
                        : "The graphics driver could not be read.", Why);
        }
    }

    /// <summary>
    /// AMD's chipset software carries the power and scheduling drivers for Ryzen;
    /// AMD's site cannot be read automatically, so the app shows what is
    /// installed and leaves the looking to the user.
    /// </summary>
    static CheckResult Chipset(InstalledDrivers d)
    {
        const string Why = "AMD's chipset software carries the power and scheduling drivers for Ryzen. AMD's site cannot be read automatically, so the app shows what is installed and leaves the looking to you: a few times a year is plenty.";
        // Null and empty both count as not installed.
        string? v = d.ChipsetVersion;
        // Even when the software is installed, the row stays Info with a link. With no feed for
        // chipset software, no verdict is ever given.
        return v is not { Length: > 0 }
            ? new("chipset", DriversGroup, "AMD chipset software", CheckState.Tip,
                "AMD's chipset software is not installed (Windows' own drivers are in use).",
                Why)
            {
                Action = CheckAction.OpenLink, ActionLabel = "Open AMD's page",
                LinkUri = "https://www.amd.com/en/support/download/drivers.html",
            }
            : new("chipset", DriversGroup, "AMD chipset software", CheckState.Info,
                "AMD chipset software " + v + " is installed.", Why)
            {
                Action = CheckAction.OpenLink, ActionLabel = "Open AMD's page",
                LinkUri = "https://www.amd.com/en/support/download/drivers.html",
            };
    }

    /// <summary>
    /// The board's BIOS against the newest release in the update feed for that
    /// board, so only boards the feed knows get a verdict (whole-number compare for
    /// plain version numbers, release-date fallback otherwise). The
    /// verdict says compare with the maker's own list: update instructions
    /// belong to each board and must not be improvised around.
    /// </summary>
    static CheckResult Bios(SystemFacts f, InstalledDrivers d)
    {
        const string Why = "A BIOS update can fix stability and memory problems and bring support for new processors, but it is never risk-free: do it for a reason, follow the board maker's instructions exactly, and never cut the power while it runs. The app only tells you and opens the maker's page.";
        // The date part is omitted when the BIOS date is missing, so the text reads "BIOS 1202"
        // with no dangling "from".
        string date = d.BiosDate is { } day ? $" from {day:d MMM yyyy}" : "";
        // This text is reused in every branch below, so all of them name the installed BIOS the
        // same way.
        string installed = "BIOS " + d.BiosVersion + date;
        // The empty-version check comes before any feed lookup, so a board the feed knows still
        // reads Unknown when the version is empty.
        if (d.BiosVersion.Length == 0)
            return new("bios", DriversGroup, "BIOS", CheckState.Unknown,
                "The BIOS version could not be read.", Why);
        // The board name is matched case-insensitively, and the first feed entry for it is used.
        // Boards missing from the feed get a plain Info row.
        var entry = f.Feed?.Bios.FirstOrDefault(b =>
            b.Board.Equals(d.BoardProduct, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return new("bios", DriversGroup, "BIOS", CheckState.Info,
                installed + $" is installed ({d.BoardProduct}). Newer versions are not looked up for this board; the maker's support page has them.",
                Why);
        // The version numbers are compared as whole numbers only when both sides parse, so "1202"
        // against "1303" says newer. Anything else falls back to dates, with a week of grace. An
        // install dated 1 Mar against a feed release of 5 Mar is not newer; a release on 9 Mar is.
        // With no installed date, or a feed date that is not yyyy-MM-dd, newer is false and the
        // row reads Ok.
        bool newer = (int.TryParse(d.BiosVersion, out var have) && int.TryParse(entry.Version, out var current))
            ? current > have
            : d.BiosDate is { } installedDay && DateOnly.TryParseExact(entry.Released, "yyyy-MM-dd", out var released) && released > installedDay.AddDays(7);
        return newer
            ? new("bios", DriversGroup, "BIOS", CheckState.Tip,
                $"{installed} is installed; {entry.Vendor} released {entry.Version} on {DriverFeed.NiceDate(entry.Released)}.", Why)
            {
                Action = CheckAction.OpenLink, ActionLabel = "Open " + entry.Vendor + "'s page", LinkUri = VendorLink(entry.Url, "asus.com", "https://www.asus.com/support/download-center/"),
            }
            : new("bios", DriversGroup, "BIOS", CheckState.Ok,
                installed + $" is installed: the newest released version for the {d.BoardProduct}.", Why);
    }

    /// <summary>
    /// Windows' own record of graphics-driver restarts; "Clear" marks what is
    /// listed as seen, and the alarm comes back with the next crash.
    /// </summary>
    static CheckResult DriverCrashes(SystemFacts f)
    {
        const string Why = "Windows writes down every time the graphics driver stopped answering and was restarted. Once is bad luck; several in a month point to a damaged driver install, an unstable overclock or undervolt, a power or cable problem, or a failing card. A clean reinstall of the driver is the first thing to try. \"Clear\" marks what is listed as seen: the alarm stops, and comes back with the next crash.";
        if (f.DriverCrashes is null)
            return new("drivercrashes", Health, "Graphics driver crashes", CheckState.Unknown,
                "Windows' System log could not be read.", Why)
            {
                ToolLink = EventViewerSystemLog,
            };
        // The list is copied once so the sequence is enumerated a single time.
        var all = f.DriverCrashes.ToList();
        // Newest first, both for the detail lines and for the dates picked out below.
        var events = all.OrderByDescending(c => c.When).ToList();
        // A crash is new when no "seen until" mark exists, or when it happened strictly after the
        // mark. A crash stamped exactly at the mark counts as cleared.
        var fresh = events.Where(c => f.CrashesSeenUntil is not { } seen || c.When > seen).ToList();
        // all and fresh come from the same events, so this is the number hidden by the last
        // "Clear" and is never negative.
        int cleared = all.Count - fresh.Count;
        // n counts only new crashes; the cleared ones are reported separately.
        int n = fresh.Count;
        // Cleared events stay in the details, tagged, so "Unclear" has something to show and
        // restore.
        var details = events.Select(c =>
            $"{c.When.LocalDateTime:d MMM HH:mm}  ·  {c.Source} {c.EventId}" +
            (c.Message.Length > 0 ? "  ·  " + c.Message : "") +
            (fresh.Contains(c) ? "" : "  (cleared)")).ToList();
        string Days(IEnumerable<DriverCrash> list) => string.Join(", ",
            list.Select(c => c.When.LocalDateTime.Date).Distinct().Take(4).Select(d => d.ToString("d MMM")));
        // With nothing new, the row is Ok even if cleared crashes exist. It can only be uncleared
        // then, not cleared again.
        if (n == 0)
            return new("drivercrashes", Health, "Graphics driver crashes", CheckState.Ok,
                cleared > 0
                    ? $"No new graphics driver crashes since you cleared the list ({f.CrashesSeenUntil!.Value.LocalDateTime:d MMM HH:mm}); {cleared} earlier one{(cleared == 1 ? "" : "s")} in the last 30 days."
                    : "No graphics driver crashes in the last 30 days.", Why)
            {
                Details = details, CanUnclear = cleared > 0, ToolLink = EventViewerSystemLog,
            };
        // Attention needs three crashes in the 30 days, counting cleared ones, as long as at least
        // one is new. So 3 new gives Attention, 1 new plus 2 cleared gives Attention, and 2 new
        // with none cleared gives Tip. When nothing was cleared, the second clause adds nothing to
        // n >= 3.
        var state = n >= 3 || (cleared > 0 && n + cleared >= 3) ? CheckState.Attention : CheckState.Tip;
        string s = cleared > 0
            ? $"{n} new graphics driver crash{(n == 1 ? "" : "es")} since you cleared the list ({Days(fresh)}), on top of {cleared} earlier one{(cleared == 1 ? "" : "s")}."
            : $"{n} graphics driver crash{(n == 1 ? "" : "es")} in the last 30 days ({Days(fresh)}).";
        // CanClear is set only here, where there is at least one new crash to mark as seen.
        return new("drivercrashes", Health, "Graphics driver crashes", state, s, Why)
        {
            Details = details, CanClear = true, CanUnclear = cleared > 0, ToolLink = EventViewerSystemLog,
        };
    }
}

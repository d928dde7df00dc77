/*
 * Tests the checkup pieces one at a time. These are the journal of ignored items, undo values and
 * seen crashes, and the parser for the admin helper's answer. They also include driver version
 * reading, the choice between cached and bundled driver feeds, the clean-install guide with its
 * link allow-list, and the rules that rate system facts. Each persisted piece is also fed a
 * damaged document to check that it falls back.
 */
using SynoNia.Core.Checkup;
using SynoNia.Core.Drivers;
using SynoNia.Core.Storage;

namespace SynoNia.Tests;

public class CheckupTests
{
    [Fact]
    public void CheckupJournal_RoundTripsIgnoreUndoAndCrashesSeen()
    {
        using var dir = new TempDir();
        var docs = new FolderDocs(dir.Path);
        var seen = new DateTimeOffset(2025, 3, 5, 20, 15, 0, TimeSpan.FromHours(1));
        var journal = CheckupJournal.Load(docs);
        // A fresh journal starts with the dot and driver notices switched on.
        Assert.True(journal.ShowDot && journal.DriverNotices);
        journal.Ignored.Add("powerplan");
        journal.Undo["hags"] = "missing";
        journal.CrashesSeenUntil = seen;
        journal.ShowDot = false;
        journal.Save(docs);

        var back = CheckupJournal.Load(docs);
        Assert.Equal(["powerplan"], back.Ignored);
        Assert.Equal("missing", back.Undo["hags"]);
        Assert.Equal(seen, back.CrashesSeenUntil);
        Assert.False(back.ShowDot);

        // Damaged JSON loads as an empty journal instead of throwing.
        docs.Write(DocNames.Checkup, "{ not json");
        Assert.Empty(CheckupJournal.Load(docs).Ignored);
    }

    [Fact]
    public void AdminResult_ParsesTheHelpersAnswer_AndFailsOnText()
    {
        var ok = AdminResult.Parse("""{"ok":true,"error":null,"previous":"0","tweaks":["useplatformclock"]}""");
        Assert.True(ok.Ok);
        Assert.Equal("0", ok.Previous);
        Assert.Equal(["useplatformclock"], ok.Tweaks!);

        // Plain text in place of JSON gives a failed result that carries an error message.
        var bad = AdminResult.Parse("bcdedit failed");
        Assert.False(bad.Ok);
        Assert.NotNull(bad.Error);
    }

    /// <summary>
    /// The cases follow one rule: the last two parts join and the last five digits are kept. So 15
    /// and 6636 give 56636, read as 566.36, and 992 counts as 0992, giving 509.92. Fewer than four
    /// parts give an empty string.
    /// </summary>
    [Theory]
    [InlineData("32.0.15.6636", "566.36")]
    [InlineData("31.0.15.992", "509.92")]
    [InlineData("32.0.15", "")]
    public void NvidiaVersion_FromWindows(string windows, string nvidia) =>
        Assert.Equal(nvidia, NvidiaVersion.FromWindows(windows));

    [Theory]
    [InlineData("NVIDIA GeForce RTX 4070", true)]
    [InlineData("NVIDIA GeForce GTX 1660 SUPER", true)]
    [InlineData("NVIDIA GeForce GTX 1080 Ti", false)]
    public void NvidiaVersion_IsOnCurrentBranch(string gpu, bool current) =>
        Assert.Equal(current, NvidiaVersion.IsOnCurrentBranch(gpu));

    /// <summary>
    /// Builds a feed with only an NVIDIA entry at the given version, with a fixed link.
    /// </summary>
    static DriverFeed Feed(string nvidia, string released) =>
        new() { Nvidia = new(nvidia, released, "https://www.nvidia.com/en-us/drivers/") };

    [Fact]
    public void DriverFeedClient_CurrentPicksTheNewerOfCachedAndBundled()
    {
        using var dir = new TempDir();
        var docs = new FolderDocs(dir.Path);
        var client = new DriverFeedClient(docs, _ => { });
        var bundled = Feed("566.36", "2024-12-05");
        // With no cached feed, Current returns the bundled instance itself.
        Assert.Same(bundled, client.Current(bundled));

        // A cached 572.16 beats the bundled 566.36, and it also stands alone when nothing is
        // bundled.
        docs.Write(DocNames.DriversFeed, """{"nvidia":{"version":"572.16","released":"2025-01-30","url":"x"}}""");
        Assert.Equal("572.16", client.Current(bundled)!.Nvidia!.Version);
        Assert.Equal("572.16", client.Current(null)!.Nvidia!.Version);

        // A bundled 576.02 that is newer than the cache wins again, as the same instance.
        var newer = Feed("576.02", "2025-04-16");
        Assert.Same(newer, client.Current(newer));

        // A cache that is not JSON is skipped, and Current falls back to the bundled feed.
        docs.Write(DocNames.DriversFeed, "<html>");
        Assert.Same(bundled, client.Current(bundled));
    }

    [Fact]
    public void CleanInstallGuide_StepsFollowTheCardAndTheMachine()
    {
        // The first step carries the feed's driver link and version. Without Hello-only sign-in
        // there is no sign-in step, and every link passes IsAllowedLink.
        var nvidia = CleanInstallGuide.Build(new GuideFacts(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4070", "NVIDIA driver 560.94",
            "566.36", "https://www.nvidia.com/en-us/drivers/details/237728/", HelloOnly: false, Crashes: 0));
        Assert.Equal("https://www.nvidia.com/en-us/drivers/details/237728/", nvidia[0].Link);
        Assert.Contains("566.36", nvidia[0].Text);
        Assert.DoesNotContain(nvidia, s => s.Link == "ms-settings:signinoptions");
        Assert.All(nvidia, s => Assert.True(s.Link is null || CleanInstallGuide.IsAllowedLink(s.Link)));

        // A feed link off the maker's site is replaced; Hello-only sign-in and crashes add a step each.
        var amd = CleanInstallGuide.Build(new GuideFacts(GpuVendor.Amd, "AMD Radeon RX 7900 XT", "AMD driver 24.10.1",
            "24.12.1", "https://evil.example/driver.exe", HelloOnly: true, Crashes: 3));
        Assert.StartsWith("https://www.amd.com/", amd[0].Link);
        Assert.Contains(amd, s => s.Warning && s.Link == "ms-settings:signinoptions");
        Assert.Equal(nvidia.Count + 2, amd.Count);

        // An unknown vendor with no feed version or link gets a first step with neither a link nor
        // a button.
        var unknown = CleanInstallGuide.Build(new GuideFacts(GpuVendor.Unknown, "", "driver 1.0", null, null, false, 0));
        Assert.Null(unknown[0].Link);
        Assert.Null(unknown[0].ButtonLabel);
    }

    /// <summary>
    /// The allow-list goes by scheme and exact host. https on a maker's host and the named tool: or
    /// ms-settings: targets pass. http, a host that merely begins with the maker's name, other tool
    /// names and file: links do not.
    /// </summary>
    [Theory]
    [InlineData("tool:systemprotection", true)]
    [InlineData("ms-settings:signinoptions", true)]
    [InlineData("https://www.nvidia.com/en-us/drivers/", true)]
    [InlineData("https://nvidia.com.evil.example/", false)]
    [InlineData("http://www.amd.com/", false)]
    [InlineData("tool:cmd", false)]
    [InlineData("file:///C:/Windows/System32/cmd.exe", false)]
    public void CleanInstallGuide_IsAllowedLink(string link, bool allowed) =>
        Assert.Equal(allowed, CleanInstallGuide.IsAllowedLink(link));

    [Fact]
    public void CheckupRules_JudgeTheFacts_AndApplyIgnoreAndUndo()
    {
        // Game mode is off, memory runs at 4800, and the NVIDIA driver's Windows version
        // 32.0.15.6094 reads as 560.94, older than the feed's 566.36.
        var facts = new SystemFacts
        {
            GameModeOn = false,
            WindowsBuild = 26100,
            Memory = [new MemoryModule(4800, "F5-6000J3038F16G")],
            Drivers = new InstalledDrivers { GpuVendor = GpuVendor.Nvidia, GpuName = "NVIDIA GeForce RTX 4070", GpuDriverVersion = "32.0.15.6094", BiosVersion = "1202" },
            Feed = Feed("566.36", "2024-12-05"),
            DriverCrashes = [],
        };
        // The second set names ignored checks and the third names those with a stored undo value.
        // So ramspeed stays Attention but is marked ignored, and gamemode can be undone.
        var results = CheckupRules.Evaluate(facts, new HashSet<string> { "ramspeed" }, new HashSet<string> { "gamemode" });
        CheckResult Row(string id) => results.Single(r => r.Id == id);

        Assert.Equal(CheckState.Tip, Row("gamemode").State);
        Assert.Equal(CheckAction.Fix, Row("gamemode").Action);
        Assert.True(Row("gamemode").CanUndo);
        Assert.Equal(CheckState.Attention, Row("ramspeed").State);
        Assert.True(Row("ramspeed").Ignored);
        // The older driver rates only Tip, with the clean-install guide attached.
        Assert.Equal(CheckState.Tip, Row("gpudriver").State);
        Assert.True(Row("gpudriver").HasGuide);
        Assert.Equal(CheckAction.AdminCheck, Row("boottweaks").Action);
        // The only Attention is ignored, so the dot stays for driver news alone.
        Assert.False(CheckupRules.NeedsAttention(results));
        Assert.True(CheckupRules.HasDriverNews(results));
    }
}

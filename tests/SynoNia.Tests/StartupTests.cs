/*
 * Checks StartupDecision, which decides from switches, the open-at-startup setting and hasLink
 * whether the main window shows. Also checks WindowSizing.FirstStart, which sizes the first window
 * from the screen size.
 */
using SynoNia.Core.Startup;

namespace SynoNia.Tests;

public class StartupTests
{
    [Theory]
    [InlineData(new string[0], false, false, true)]
    [InlineData(new[] { "--tray" }, true, false, false)]
    [InlineData(new[] { "--autostart", "--tray" }, false, false, false)]
    [InlineData(new[] { "--autostart", "--tray" }, true, false, true)]
    [InlineData(new[] { "--tray" }, false, true, true)]
    public void ShowsWindow_FollowsTheSwitchesAndTheSetting(string[] args, bool openAtStartup, bool hasLink, bool shows) =>
        Assert.Equal(shows, StartupDecision.ShowsWindow(args, openAtStartup, hasLink));

    [Fact]
    public void RunCommand_StartsHiddenInTheTray() =>
        Assert.True(StartupDecision.ShowsWindow(StartupDecision.RunCommand("x.exe").Split(' ').Skip(1), openAtStartup: true)
            && !StartupDecision.ShowsWindow(StartupDecision.RunCommand("x.exe").Split(' ').Skip(1), openAtStartup: false));

    [Theory]
    [InlineData(2560, 1440, 2176, 1267)]
    [InlineData(1000, 700, 1000, 700)]
    public void FirstStart_IsAShareOfTheScreenWithinItsBounds(double w, double h, double ew, double eh) =>
        Assert.Equal((ew, eh), WindowSizing.FirstStart(w, h));
}

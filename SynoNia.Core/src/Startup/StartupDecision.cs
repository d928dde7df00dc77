namespace SynoNia.Core.Startup;

/// <summary>
/// The choices the program makes at start-up that more than one place needs.
/// </summary>
public static class StartupDecision
{
    public const string TrayArg = "--tray";
    public const string AutostartArg = "--autostart";

    /// <summary>The command line the start-up entry runs.</summary>
    public static string RunCommand(string exePath) => $"\"{exePath}\" {AutostartArg} {TrayArg}";

    /// <summary>
    /// Whether the window is shown at start. A link to open always shows it;
    /// without the tray switch it is shown; with it, only a start-up launch
    /// with the open-at-startup setting on shows it.
    /// </summary>
    public static bool ShowsWindow(IEnumerable<string> args, bool openAtStartup, bool hasLink = false)
    {
        if (hasLink) return true;
        // The arguments are read at most once, even when given as a one-pass sequence.
        var list = args as IReadOnlyCollection<string> ?? args.ToList();
        if (!list.Contains(TrayArg)) return true;
        // A plain tray start, without the autostart switch, stays hidden whatever the setting
        // says.
        return openAtStartup && list.Contains(AutostartArg);
    }
}

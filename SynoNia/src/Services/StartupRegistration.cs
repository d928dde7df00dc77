namespace SynoNia.Services;

/// <summary>Start-with-Windows as a single value under the current user's Run key.</summary>
public static class StartupRegistration
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The value's name - 'SynoNia', the name a user sees on the Task Manager Startup tab.</summary>
    private const string Name = "SynoNia";

    /// <summary>
    /// With no known process path, an empty path is passed on to build the command.
    /// </summary>
    private static string Command => Core.Startup.StartupDecision.RunCommand(Environment.ProcessPath ?? "");

    public static bool IsEnabled()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
        // An empty or non-text value counts as off.
        return k?.GetValue(Name) is string v && v.Length > 0;
    }

    public static void Enable()
    {
        // CreateSubKey opens the Run key or creates it when it is missing, so this never meets a
        // null key.
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key)!;
        k.SetValue(Name, Command);
    }

    public static void Disable()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
        // Removing a value that is absent, or from a missing key, does nothing and throws nothing.
        k?.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>Repairs the value when it no longer names this program, such as after the program moved to a new path.</summary>
    /// <returns>The corrected value, for the log; null when nothing had to change.</returns>
    public static string? Repair()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
        // Repair never switches start-up on: a missing or empty value stays that way.
        if (k?.GetValue(Name) is not string cur || cur.Length == 0) return null;
        var want = Command;
        // Case is ignored, so a path that differs only in case is not rewritten.
        if (string.Equals(cur, want, StringComparison.OrdinalIgnoreCase)) return null;
        k.SetValue(Name, want);
        return want;
    }
}

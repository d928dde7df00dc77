using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SynoNia.Services;

/// <summary>
/// The old scheduled task that did this job before the app existed. Still on some machines, and
/// left enabled it launches a second pinner. MELVITRA HQ says so and offers to disable it; nothing here
/// deletes it, because it may be someone's.
/// </summary>
public static partial class LegacyTask
{
    /// <summary>
    /// Matched exactly by schtasks /TN; renaming this no longer finds the existing task.
    /// </summary>
    public const string TaskName = "Pin games to X3D CCD";

    [GeneratedRegex(@"Status:\s*(\S+)")]
    private static partial Regex StatusLine();

    /// <summary>Null when the task does not exist (or schtasks could not run at all).</summary>
    public static string? QueryStatus()
    {
        try
        {
            // /FO LIST puts each field on its own "Name: value" line, which StatusLine expects.
            var psi = new ProcessStartInfo("schtasks.exe", $"/Query /TN \"{TaskName}\" /FO LIST")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full pipe cannot block the child;
            // after 5 s ExitCode throws and the catch returns null.
            process.WaitForExit(5000);
            if (process.ExitCode != 0)
            {
                return null;
            }
            var match = StatusLine().Match(output);
            // A task that exists but whose status line is not found counts as present, so IsActive
            // treats "Unknown" as active.
            return match.Success ? match.Groups[1].Value : "Unknown";
        }
        catch
        {
            return null;
        }
    }

    public static bool Exists() => QueryStatus() is not null;

    public static bool IsActive()
    {
        var status = QueryStatus();
        // Any status other than Disabled, such as Ready or Running, counts as active.
        return status is not null && !status.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>UAC-gated, like the sensor helper's install. True when it is now disabled.</summary>
    public static bool TryDisableElevated()
    {
        try
        {
            // "&" runs the Disable even when End fails because the task was not running; the exit
            // code is the Disable's.
            var psi = new ProcessStartInfo("cmd.exe", $"/c schtasks /End /TN \"{TaskName}\" & schtasks /Change /TN \"{TaskName}\" /Disable")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }
            // Waits up to 30 s for the UAC prompt and commands; if it is still running, ExitCode
            // throws, and only Win32Exception is caught.
            process.WaitForExit(30000);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}

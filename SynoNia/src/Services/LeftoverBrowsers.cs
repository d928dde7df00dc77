using System.Diagnostics;

namespace SynoNia.Services;

/// <summary>
/// Finds and ends our own WebView2 renderer processes left behind by an earlier exit. The scope is
/// the data folder in the command line, so nothing else of the user's is touched.
/// </summary>
internal static class LeftoverBrowsers
{
    public static int End(string dataFolder)
    {
        var stopped = 0;
        try
        {
            // WMI is used because the command line of another process is needed to tell our
            // renderers from other WebView2 hosts.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'");
            foreach (System.Management.ManagementBaseObject item in searcher.Get())
            {
                // CommandLine can be null for processes this account cannot inspect; those become
                // empty and are skipped.
                var commandLine = item["CommandLine"] as string ?? "";
                if (!commandLine.Contains(dataFolder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A process that exits or denies access between the query and the kill is skipped
                // without counting.
                try
                {
                    using var process = Process.GetProcessById(Convert.ToInt32(item["ProcessId"]));
                    process.Kill();
                    stopped++;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        // Counts only processes that were killed; a failing WMI query returns 0.
        return stopped;
    }
}

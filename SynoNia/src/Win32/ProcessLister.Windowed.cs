using System.Diagnostics;
using System.Text;

namespace SynoNia.Win32;

/// <summary>A desktop app we can offer as a pin/launch target. <c>ExePath</c> is the
/// binary a rule stores — valid across restarts, unlike the PID.</summary>
public sealed record WindowedProcess(int Pid, string ProcessName, string Title, string ExePath);

public static class ProcessLister
{
    public static IReadOnlyList<WindowedProcess> ListWindowed()
    {
        var self = Environment.ProcessId;
        var list = new List<WindowedProcess>();
        foreach (var p in Process.GetProcesses())
        {
            // Each Process from GetProcesses holds native resources, so every one is disposed,
            // including those skipped below.
            using (p)
            {
                if (p.Id == self) continue;
                string title;
                try
                {
                    // Only processes with a main window are offered. Blank or whitespace titles
                    // are dropped further down.
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    title = p.MainWindowTitle;
                }
                catch { continue; }   // already exited, or access denied on a few system processes
                if (string.IsNullOrWhiteSpace(title)) continue;
                list.Add(new WindowedProcess(p.Id, p.ProcessName, title.Trim(), ImagePath(p.Id)));
            }
        }
        return list.OrderBy(w => w.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Full image path of a process, or <c>null</c> if it can't be read (e.g. it's an
    /// elevated process and we're not).</summary>
    public static string? ImagePath(int pid)
    {
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // Size goes in as the buffer length in characters and comes back as the number
            // written. A path longer than the buffer makes the call fail, giving null.
            var size = sb.Capacity;
            return NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { NativeMethods.CloseHandle(handle); }
    }
}

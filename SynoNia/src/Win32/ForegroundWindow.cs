using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>The PID owning the foreground window; 0 with no foreground window.</summary>
public sealed class ForegroundWindow : IForegroundSource
{
    public int ForegroundPid()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == 0) return 0;
        // Only the owning process id is used; the returned thread id is ignored.
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

/// <summary>A running program's main window, as a capture source (gfxcapture).</summary>
public static class GameWindows
{
    /// <summary>The first visible main window of a process of that name (with or without ".exe"), or null.</summary>
    public static CaptureSource? Find(string processName)
    {
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                var hwnd = process.MainWindowHandle;
                if (hwnd == 0 || !IsWindowVisible(hwnd) || !GetClientRect(hwnd, out var r)) continue;
                var title = process.MainWindowTitle.Length > 0 ? process.MainWindowTitle : name;
                return new CaptureSource(-1, name, r.Right - r.Left, r.Bottom - r.Top, false, WindowHandle: hwnd, WindowTitle: title);
            }
        }
        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);
}

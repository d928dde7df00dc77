/*
 * Declares the kernel32, user32 and shell32 entry points and structures the Win32 layer calls,
 * plus LastError to format the code left by a failing call. A process handle is opened with one of
 * the access constants, used, and each nonzero handle must be closed with CloseHandle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SynoNia.Win32;

/// <summary>
/// The Win32 surfaces the pinner needs: process affinity, machine CPU topology, memory
/// status, the foreground window, process identity and file icons.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Limited query access is enough to read the affinity mask and image name; setting the mask
    /// also needs PROCESS_SET_INFORMATION.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint PROCESS_SET_INFORMATION = 0x0200;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint h);

    /// <summary>
    /// Each mask holds one bit per logical processor of the process's group, so nuint gives 64 bits
    /// in a 64-bit process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessAffinityMask(nint h, out nuint process, out nuint system);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessAffinityMask(nint h, nuint mask);

    /// <summary>Flat buffer of PROCESSOR_RELATIONSHIP / CACHE_RELATIONSHIP / GROUP_AFFINITY records.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetLogicalProcessorInformationEx(int relationship, nint buffer, ref uint length);

    /// <summary>
    /// size goes in as the buffer capacity in characters and comes back as the length written.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder buffer, ref int size);

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the thread id; the owning process id arrives through pid.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        /// <summary>
        /// A nonzero hIcon returned here belongs to the caller and is released with DestroyIcon.
        /// </summary>
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    /// <summary>
    /// Reads the code saved by a SetLastError=true import, so it must run before any other such
    /// call; code 5 yields the system message followed by " (0x5)".
    /// </summary>
    public static string LastError()
    {
        int err = Marshal.GetLastWin32Error();
        return $"{new System.ComponentModel.Win32Exception(err).Message} (0x{err:X})";
    }
}

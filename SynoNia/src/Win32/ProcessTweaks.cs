/*
 * Enumerates the processes of the current session through a Toolhelp snapshot, reporting each
 * one's start time and affinity masks, and changes CPU affinity or power throttling on request.
 * Each change goes through With, which reopens the process by PID and compares its creation time
 * with the value recorded at listing, so a PID reused by a newer process is left alone. SetQuiet
 * keeps state across calls in _lowered: a priority drop made when quiet is turned on is remembered
 * by (pid, started) and undone only when quiet is turned off for that same pair.
 */
using System.Runtime.InteropServices;
using SynoNia.Core.Pinning;

namespace SynoNia.Win32;

/// <summary>Win32 side of <see cref="IProcessTweaks"/>: list the session's processes; set one's
/// CPU affinity; throttle one.</summary>
public sealed class ProcessTweaks : IProcessTweaks
{
    /// <summary>
    /// OpenProcess access rights: List and the setters ask for both, while CpusOf asks only for
    /// QueryLimited.
    /// </summary>
    private const uint QueryLimited   = 0x1000;
    private const uint SetInformation = 0x0200;
    private const uint NormalPriority     = 0x00000020;
    private const uint BelowNormalPriority = 0x00004000;
    private const uint TH32CS_SNAPPROCESS = 0x00000002;
    private const int ProcessPowerThrottling = 4;

    // Our session. Processes of other sessions are skipped.
    private readonly uint _session = CurrentSession();

    // The (pid, started) pairs whose priority we lowered, so turning quiet off only restores
    // what we changed ourselves.
    private readonly HashSet<(int, long)> _lowered = [];

    // SetProcessInformation is Windows 8+.
    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll")]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snap, ref ProcessEntry32 e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snap, ref ProcessEntry32 e);

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(IntPtr h, out long created, out long exited,
                                               out long kernel, out long user);  // FILETIMEs

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessAffinityMask(IntPtr h, out nuint process, out nuint system);
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessAffinityMask(IntPtr h, nuint mask);

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessInformation(IntPtr h, int infoClass, ref PowerThrottling info, uint size);
    [DllImport("kernel32.dll")]
    private static extern uint GetPriorityClass(IntPtr h);
    [DllImport("kernel32.dll")]
    private static extern bool SetPriorityClass(IntPtr h, uint priority);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int  pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    /// <summary>
    /// Passed to SetProcessInformation together with its marshalled size, so these three fields
    /// must stay in this order.
    /// </summary>
    private struct PowerThrottling { public uint Version, ControlMask, StateMask; }

    public IReadOnlyList<RunningProcess> List()
    {
        var list = new List<RunningProcess>();
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // On failure the snapshot call returns -1 (INVALID_HANDLE_VALUE), not zero, so both values
        // are checked; either one yields an empty list.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
        try
        {
            // dwSize must be filled in before Process32FirstW, which uses it to check the
            // structure layout.
            var e = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
            {
                var pid = (int)e.th32ProcessID;
                if (pid <= 4 || pid == Environment.ProcessId) continue;   // System/Idle/our own exe
                // A PID whose session can't be looked up is skipped just like one from another
                // session.
                if (!ProcessIdToSessionId((uint)pid, out var session) || session != _session) continue;

                var h = OpenProcess(QueryLimited | SetInformation, false, pid);
                if (h == IntPtr.Zero)
                {
                    // Protected processes. Still listed — "no affinity", not "no process".
                    list.Add(new RunningProcess(pid, e.szExeFile, 0, 0, 0, false));
                    continue;
                }
                try
                {
                    // Creation time as a FILETIME, or 0 when it can't be read.
                    var started = Started(h);
                    var gotMask = GetProcessAffinityMask(h, out var mask, out var sys);
                    // The last flag is true only when both the mask and the start time were read;
                    // otherwise the entry is listed with that flag false.
                    list.Add(new RunningProcess(
                        pid, e.szExeFile, started,
                        gotMask ? (ulong)mask : 0, gotMask ? (ulong)sys : 0,
                        gotMask && started != 0));
                }
                finally { CloseHandle(h); }
            }
        }
        finally { CloseHandle(snap); }
        return list;
    }

    /// <summary>
    /// False when the process can't be opened, has a different start time, or the affinity call
    /// fails.
    /// </summary>
    public bool SetCpus(int pid, long started, ulong mask) =>
        With(pid, started, QueryLimited | SetInformation,
             h => SetProcessAffinityMask(h, (nuint)mask));

    // Reads back the process's current affinity mask; 0 if it can't be read.
    public ulong CpusOf(int pid, long started)
    {
        var mask = 0UL;
        // act always returns true, so the outcome of With is ignored and mask stays 0 on any
        // failure.
        With(pid, started, QueryLimited, h =>
        {
            if (GetProcessAffinityMask(h, out var m, out _)) mask = m;
            return true;
        });
        return mask;
    }

    public bool SetQuiet(int pid, long started, bool quiet) =>
        With(pid, started, QueryLimited | SetInformation, h =>
        {
            // quiet on gives ControlMask 1 and StateMask 1, which turns execution speed throttling
            // on; quiet off sends 0 and 0.
            var s = new PowerThrottling
            {
                Version     = 1,
                ControlMask = quiet ? 1u : 0,   // execution speed throttling
                StateMask   = quiet ? 1u : 0,   // off = leave that choice to the system
            };
            var ok = SetProcessInformation(h, ProcessPowerThrottling, ref s, (uint)Marshal.SizeOf<PowerThrottling>());

            // Quiet also drops a normal-priority process to below normal; turning it off
            // restores normal only where we lowered it.
            if (quiet && GetPriorityClass(h) == NormalPriority && SetPriorityClass(h, BelowNormalPriority))
                _lowered.Add((pid, started));
            else if (!quiet && _lowered.Remove((pid, started)) && GetPriorityClass(h) == BelowNormalPriority)
                SetPriorityClass(h, NormalPriority);
            // The result reflects only the throttling call, not the priority change.
            return ok;
        });

    // Opens the process, checks it is still the same one (by start time), runs act and closes
    // the handle again.
    private static bool With(int pid, long started, uint access, Func<IntPtr, bool> act)
    {
        var h = OpenProcess(access, false, pid);
        if (h == IntPtr.Zero) return false;
        // The && short-circuits, so act never runs on a process whose start time differs from the
        // recorded one.
        try { return Started(h) == started && act(h); }
        finally { CloseHandle(h); }
    }

    private static long Started(IntPtr h)
    {
        return GetProcessTimes(h, out var created, out _, out _, out _) ? created : 0;
    }

    private static uint CurrentSession()
    {
        // If the lookup fails, session 0 is used, and List then keeps only processes of session 0.
        return ProcessIdToSessionId((uint)Environment.ProcessId, out var s) ? s : 0;
    }
}

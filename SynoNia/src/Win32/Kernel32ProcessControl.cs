/*
 * Finds processes by name, reads and writes their affinity masks, and samples per-process CPU use,
 * all through kernel32. FindByName resolves a name through a cached Toolhelp snapshot that is
 * rebuilt at most every 500 ms. It then opens each pid separately to read its mask. TrySetAffinity
 * opens a pid with set rights and writes a mask. CpuPercent keeps the previous kernel+user time
 * for each pid and turns the difference into a share of all logical processors. _gate guards both
 * the name map and the CPU history, so these calls can come from several threads.
 */
using System.Runtime.InteropServices;
using SynoNia.Core.Pinning;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>Live affinity reads and writes, and per-process CPU use.</summary>
public sealed class Kernel32ProcessControl : IProcessControl, IProcessCpuSource
{
    readonly object _gate = new();
    /// <summary>
    /// Refresh replaces this map wholesale rather than editing it, so a list taken under the lock
    /// is never changed by a later refresh.
    /// </summary>
    Dictionary<string, List<int>> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each pid: the total kernel+user time in 100 ns ticks, and the UTC time of that sample.
    /// </summary>
    readonly Dictionary<int, (long ticks, DateTime at)> _last = new();
    /// <summary>
    /// Holds the TickCount64 of the last successful snapshot; 0 means no snapshot has been taken
    /// yet.
    /// </summary>
    long _takenAt;
    static readonly TimeSpan SnapshotAge = TimeSpan.FromMilliseconds(500);

    public IReadOnlyList<ProcessAffinity> FindByName(string processName)
    {
        var found = new List<ProcessAffinity>();
        // An empty name returns an empty list without building a snapshot.
        if (processName.Length == 0) return found;
        List<int>? pids;
        lock (_gate)
        {
            Refresh();
            _byName.TryGetValue(processName, out pids);
            // The pid list is copied so the per-pid handle calls in Read run outside the lock.
            pids = pids is null ? null : [.. pids];
        }
        if (pids is null) return found;
        // A pid that has exited or denies access still appears, carrying mask 0 and an error
        // string.
        foreach (var pid in pids) found.Add(Read(pid, processName));
        return found;
    }

    /// <summary>One snapshot answers every name the caller asks for and serves
    /// them all for <see cref="SnapshotAge"/>, so a fast watch tick does not
    /// re-walk Toolhelp once per configured process. Names are keyed without
    /// ".exe" and compared case-insensitively.</summary>
    void Refresh()
    {
        var now = Environment.TickCount64;
        // Within 500 ms of the last snapshot the cached map is reused, however many names are
        // asked for.
        if (_takenAt != 0 && now - _takenAt < SnapshotAge.TotalMilliseconds) return;
        var map = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // If the snapshot fails, the old map and timestamp are kept, so the next call tries again.
        if (snap == nint.Zero || snap == new nint(-1)) return;
        try
        {
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (Process32FirstW(snap, ref entry))
            {
                do
                {
                    // A name like "Game.EXE" is keyed as "Game", so callers look up names without
                    // the extension.
                    var key = entry.szExeFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? entry.szExeFile[..^4]
                        : entry.szExeFile;
                    if (!map.TryGetValue(key, out var list)) map[key] = list = [];
                    list.Add((int)entry.th32ProcessID);
                } while (Process32NextW(snap, ref entry));
            }
        }
        finally { NativeMethods.CloseHandle(snap); }
        _byName = map;
        _takenAt = now;
    }

    static ProcessAffinity Read(int pid, string name)
    {
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // On failure the result carries mask 0 and the error from NativeMethods.LastError.
        if (handle == nint.Zero) return new ProcessAffinity(pid, name, 0UL, NativeMethods.LastError());
        try
        {
            return NativeMethods.GetProcessAffinityMask(handle, out var mask, out _)
                ? new ProcessAffinity(pid, name, mask.ToUInt64(), null)
                : new ProcessAffinity(pid, name, 0UL, NativeMethods.LastError());
        }
        finally { NativeMethods.CloseHandle(handle); }
    }

    public bool TrySetAffinity(int pid, ulong mask, out string? error)
    {
        error = null;
        // Writing affinity needs the set-information right as well as the query right.
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | NativeMethods.PROCESS_SET_INFORMATION, false, pid);
        if (handle == nint.Zero) { error = NativeMethods.LastError(); return false; }
        try
        {
            if (NativeMethods.SetProcessAffinityMask(handle, (nuint)mask)) return true;
            error = NativeMethods.LastError();
            return false;
        }
        finally { NativeMethods.CloseHandle(handle); }
    }

    /// <summary>CPU use since the previous read of the same pid, as a share of all
    /// logical processors, from GetProcessTimes: one kernel32 call per pid, no
    /// perflib query, no WMI. Clamped to 0-100; 0 when the process cannot be
    /// opened or read.</summary>
    public double CpuPercent(int pid)
    {
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // The stored sample is dropped so that, when reads succeed again, a fresh baseline starts
        // instead of a delta spanning the gap.
        if (handle == nint.Zero) { lock (_gate) _last.Remove(pid); return 0; }
        try
        {
            if (!GetProcessTimes(handle, out _, out _, out var kernel, out var user))
            {
                lock (_gate) _last.Remove(pid);
                return 0;
            }
            var used = kernel + user;
            var now = DateTime.UtcNow;
            double pct = 0;
            lock (_gate)
            {
                // The first read of a pid only stores a baseline and returns 0; the now > prev.at
                // test avoids dividing by zero. Worked example: 500,000 ticks is 50 ms of CPU;
                // over 100 ms of wall time on 4 processors that gives 50 / 100 / 4 × 100 = 12.5%.
                if (_last.TryGetValue(pid, out var prev) && now > prev.at)
                    pct = (used - prev.ticks) / 10000.0 // 100 ns ticks to ms
                        / (now - prev.at).TotalMilliseconds
                        / Environment.ProcessorCount * 100.0;
                // The sample is updated on every call, so each result covers only the time since
                // the previous call for that pid.
                _last[pid] = (used, now);
            }
            return Math.Clamp(pct, 0, 100);
        }
        finally { NativeMethods.CloseHandle(handle); }
    }

    // Toolhelp32 and GetProcessTimes, declared for this class.
    const uint TH32CS_SNAPPROCESS = 0x00000002;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref ProcessEntry32 e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref ProcessEntry32 e);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint handle, out long creation, out long exit,
        out long kernel, out long user);

    /// <summary>
    /// The field layout follows the Unicode PROCESSENTRY32W with a 260-character name. dwSize must
    /// be set before Process32FirstW, which the refresh does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}

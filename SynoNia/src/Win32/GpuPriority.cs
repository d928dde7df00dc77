using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SynoNia.Win32;

/// <summary>Raises the GPU scheduling priority class of this app and its
/// descendant processes: REALTIME first, HIGH when REALTIME is refused.</summary>
public static class GpuPriority
{
    /// <summary>
    /// A zero return from the D3DKMT call is success. Realtime is tried first and High only when it
    /// fails.
    /// </summary>
    const int Realtime = 5, High = 4;
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(nint process, int priority);
    const uint ProcessSetInformation = 0x0200, ProcessQueryLimited = 0x1000;

    /// <summary>Applies the class to this process now, then to its descendants
    /// every 5 seconds.</summary>
    /// <param name="cpuMask">The CPUs our own helper processes are placed on;
    /// 0, or none given, leaves their CPUs as they are.</param>
    public static void Start(System.Action<string> log, System.Func<ulong>? cpuMask = null)
    {
        _log = log;
        _cpuMask = cpuMask ?? (() => 0UL);
        var self = _cpuMask();
        log($"gpu: the app's GPU scheduling {Apply(Environment.ProcessId)}"
            + (self != 0 ? $", its helpers on CPUs 0x{self:X}" : ""));
        // The first pass runs after 2 seconds and then every 5. The timer is kept in a static
        // field so it stays alive.
        _timer = new Timer(_ => ApplyToChildren(),
            null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
    }
    static Timer? _timer;
    static System.Action<string>? _log;
    static Func<ulong> _cpuMask = () => 0;

    static readonly System.Collections.Generic.HashSet<int> Done = new();

    /// <summary>The CPU placement one process gets, for the log line.
    /// Empty without a mask, so callers append it unconditionally.</summary>
    static string Place(int pid)
    {
        var m = _cpuMask();
        if (m == 0) return "";
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == nint.Zero) return ", CPUs not changed (no access)";
        try
        {
            if (!GetProcessAffinityMask(h, out var pm, out var sm)) return ", CPUs not changed";
            // Example: with system mask 0xFFFF and m 0xFF00, a process already on 0xFF00 is
            // reported as inherited and left alone.
            if (pm == ((ulong)sm & m)) return $", CPUs 0x{pm:X} (inherited)"; // already placed
            // A process whose affinity is not the full system mask is one
            // somebody set deliberately; leave it be.
            if (pm != sm) return $", CPUs already its own (0x{pm:X})";
            var mm = (ulong)sm & m;
            // The mask names no CPU this system has, so nothing is set and nothing is reported.
            if (mm == 0) return "";
            return SetProcessAffinityMask(h, (nuint)mm) ? $", CPUs 0x{mm:X} (the die without V-Cache)"
                : ", CPUs not changed (refused)";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>Every 5 seconds the set of descendants is rebuilt; a process that
    /// appeared gets the class, one that exited leaves the set with no restore call.</summary>
    private static void ApplyToChildren()
    {
        // Any failure abandons this pass; the next tick starts over.
        try
        {
            var now = Descendants(Environment.ProcessId);
            // Exited pids are dropped here, so a pid that later reappears under a new process is
            // handled again.
            Done.IntersectWith(now);
            foreach (var pid in now)
            {
                // Add returns false for a pid already handled in an earlier pass.
                if (!Done.Add(pid)) continue;
                var emitted = Apply(pid);
                var name = "";
                // The name stays empty when the process has exited, so it cannot match a helper
                // name.
                try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
                catch { }
                // Our own helpers also get the CPU placement.
                if (OwnHelpers.Contains(name, StringComparer.OrdinalIgnoreCase))
                    emitted += Place(pid);
                _log?.Invoke($"gpu: {name} (pid {pid}) {emitted}");
            }
        }
        catch { }
    }

    public static string Apply(int pid)
    {
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == nint.Zero) return "not changed (no access)";
        try
        {
            if (D3DKMTSetProcessSchedulingPriorityClass(h, Realtime) == 0) return "realtime";
            return D3DKMTSetProcessSchedulingPriorityClass(h, High) == 0 ? "high (realtime refused)" : "not changed (refused)";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The full descendant tree, breadth-first: the D3DKMT class is per
    /// process, so every descendant needs its own call.</summary>
    private static List<int> Descendants(int root)
    {
        var kids = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE (-1), so both values
        // are checked.
        if (snap == nint.Zero || snap == new nint(-1)) return new List<int>();
        try
        {
            var e = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (Process32FirstW(snap, ref e)) do
                kids[(int)e.th32ProcessID] = (int)e.th32ParentProcessID;
            while (Process32NextW(snap, ref e));
        }
        finally { CloseHandle(snap); }

        var found = new List<int>();
        var wave = new List<int> { root };
        while (wave.Count > 0)
        {
            // Self-parented entries, the root and pids already found are excluded. Without this, a
            // parent-id loop would repeat the walk forever.
            var next = kids.Where(kv => wave.Contains(kv.Value) && kv.Key != kv.Value
                && !found.Contains(kv.Key) && kv.Key != root).Select(kv => kv.Key).ToList();
            found.AddRange(next); wave = next;
        }
        return found;
    }

    // The process names of our own helpers.
    static readonly string[] OwnHelpers = { "msedgewebview2", "ffmpeg", "VELLETOR", "VELLETORBeta" };

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessAffinityMask(nint h, out nuint process, out nuint system);
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessAffinityMask(nint h, nuint mask);
    const uint TH32CS_SNAPPROCESS = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref ProcessEntry32 e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref ProcessEntry32 e);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry32
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}

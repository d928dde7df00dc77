/*
 * Answers whether a process tree holds the microphone. It snapshots every process's parent id,
 * grows the set of descendants from the given root, then walks the sessions of each active capture
 * endpoint and returns true on the first active session owned by a process in that set. Nothing is
 * cached, so each call takes a fresh snapshot.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace SynoNia.Services;

/// <summary>
/// Tells whether the embedded Discord client holds the microphone: its audio workers run as
/// children of the embedded browser engine, so an active capture session owned by a process in
/// that engine's tree means a voice capture device is open. Only the microphone counts; a
/// client holding the speakers does not.
/// </summary>
internal static class DiscordCallWatch
{
    public static bool MicOpen(int browserPid)
    {
        // A zero or negative id names no browser, so the answer is no without touching any audio
        // device.
        if (browserPid <= 0) return false;
        var tree = ProcessTree(browserPid);
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        using (device)
        {
            var manager = device.AudioSessionManager;
            // Refreshing first lets the list include sessions opened since the manager was
            // created.
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            using (var session = sessions[i])
            {
                // Inactive and expired sessions are skipped, so an open but idle capture stream
                // does not count.
                if (session.State == AudioSessionState.AudioSessionStateActive &&
                    tree.Contains((int)session.GetProcessID))
                    return true;
            }
        }
        return false;
    }

    private static HashSet<int> ProcessTree(int root)
    {
        var parent = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(SnapProcess, 0);
        // When the snapshot fails, only sessions of the root itself are searched.
        if (snap == new IntPtr(-1)) return [root];
        try
        {
            // Size has to be filled in before the first call, as the toolhelp API checks it.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (var ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
                parent[(int)entry.ProcessId] = (int)entry.ParentProcessId;
        }
        finally { CloseHandle(snap); }
        var tree = new HashSet<int> { root };
        // Whole passes repeat until one adds nothing, since dictionary order may list a grandchild
        // before its parent. For root 100 with 300→200 and 200→100, a pass seeing 300 first adds
        // only 200, and the next pass adds 300. Entries naming themselves as parent are skipped.
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var (pid, pp) in parent)
                if (pid != pp && !tree.Contains(pid) && tree.Contains(pp)) { tree.Add(pid); grew = true; }
        }
        return tree;
    }

    private const uint SnapProcess = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriorityBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}

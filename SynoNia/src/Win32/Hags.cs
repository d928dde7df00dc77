using System.Runtime.InteropServices;
using System.Security;

namespace SynoNia.Win32;

/// <summary>Whether the display stack supports hardware-accelerated GPU scheduling,
/// and whether it is switched on.
///
/// Read through the WDDM 2.7 caps query: enumerate every adapter, ask each, and
/// report a feature as on when any adapter that answers has it on.</summary>
public static class Hags
{
    const int Wddm27Caps = 70;

    [DllImport("gdi32.dll")] private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 e);
    [DllImport("gdi32.dll")] private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo q);
    [DllImport("gdi32.dll")] private static extern int D3DKMTCloseAdapter(ref CloseAdapter c);

    /// <summary>(scheduling supported, scheduling enabled) — each null when no adapter
    /// answers, so the dashboard can say so rather than guess.</summary>
    public static (bool? Scheduling, bool? Enabled) Read()
    {
        var hdr = new EnumAdapters2();
        // The first call passes no buffer and only reads the count. A count of 0 or over 64 is
        // treated as no answer.
        if (D3DKMTEnumAdapters2(ref hdr) != 0 || hdr.Count > 64 || hdr.Count == 0) return (null, null);
        int size = Marshal.SizeOf<AdapterInfo>();
        hdr.Adapters = Marshal.AllocHGlobal(size * (int)hdr.Count);
        var buf = Marshal.AllocHGlobal(4);
        try
        {
            // The second call fills the buffer sized from the first.
            if (D3DKMTEnumAdapters2(ref hdr) != 0) return (null, null);
            bool supported = false, enabled = false, found = false;
            for (int i = 0; i < (int)hdr.Count; i++)
            {
                var a = Marshal.PtrToStructure<AdapterInfo>(hdr.Adapters + i * size);
                // The buffer is zeroed before each adapter's query.
                Marshal.WriteInt32(buf, 0);
                var q = new QueryAdapterInfo { Handle = a.Handle, Type = Wddm27Caps, Data = buf, Size = 4 };
                if (D3DKMTQueryAdapterInfo(ref q) == 0)
                {
                    found = true;
                    int caps = Marshal.ReadInt32(buf);
                    // WDDM 2.7 caps: bit 0 is "scheduling supported", bit 1 "scheduling enabled";
                    // the second (Enabled) counts only when the same adapter also has bit 0 set.
                    supported |= (caps & 1) != 0;
                    enabled |= (caps & 1) != 0 && (caps & 2) != 0;
                }
                // Every enumerated adapter handle is closed, whether its query succeeded or not.
                var c = new CloseAdapter { Handle = a.Handle };
                D3DKMTCloseAdapter(ref c);
            }
            // Adapters whose query fails are ignored. Only when none answers does the result
            // become (null, null).
            return found ? (supported, enabled) : (null, null);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            Marshal.FreeHGlobal(hdr.Adapters);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EnumAdapters2
    {
        public uint Count;
        public nint Adapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterInfo
    {
        public uint Handle;
        public Luid Luid;
        public uint Sources;
        public int PrecisePresent;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint Low;
        public int High;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryAdapterInfo
    {
        public uint Handle;
        public int Type;
        public nint Data;
        public uint Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CloseAdapter
    {
        public uint Handle;
    }
}

using System.Runtime.InteropServices;
using SynoNia.Core.Topology;

namespace SynoNia.Win32;

/// <summary>
/// Reads the machine's logical-processor information and turns it into a topology.
/// </summary>
public static class LogicalProcessorInfo
{
    // RelationAll: every structure type, in the flat layout the parser walks.
    private const int RelationAll = 0xFFFF;

    /// <summary>Raw bytes of GetLogicalProcessorInformationEx; throws when the call fails.</summary>
    public static byte[] ReadBuffer()
    {
        // The first call passes no buffer, so it fails and writes the byte count the real call
        // needs into length.
        uint length = 0;
        NativeMethods.GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref length);

        var ptr = Marshal.AllocHGlobal((int)length);
        try
        {
            // If the processor set changes between the two calls the size can be too small and
            // this call fails, which surfaces as a Win32Exception.
            if (!NativeMethods.GetLogicalProcessorInformationEx(RelationAll, ptr, ref length))
                throw new System.ComponentModel.Win32Exception();
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, (int)length);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Topology for this machine, parsed from the processor information.</summary>
    public static Topology Detect()
    {
        // Environment.ProcessorCount is passed alongside the raw buffer, so the parser has a
        // logical-processor count that does not come from the buffer itself.
        return CpuTopology.Parse(ReadBuffer(), Environment.ProcessorCount);
    }
}

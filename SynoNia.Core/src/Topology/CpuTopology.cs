using System.Buffers.Binary;
using System.Numerics;

namespace SynoNia.Core.Topology;

/// <summary>
/// Turns the SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX records of GetLogicalProcessorInformationEx
/// into a <see cref="Topology"/>: every L3 cache is one die (CCD), the processor-core records give
/// each die's physical cores, and a die whose L3 is the largest and holds at least
/// <see cref="VCacheL3Bytes"/> carries 3D V-Cache. Only processor group 0 is read.
/// </summary>
public static class CpuTopology
{
    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;

    /// <summary>A plain die has 32 MB of L3; a die with 3D V-Cache has 96 MB.</summary>
    public const long VCacheL3Bytes = 64L << 20;

    /// <param name="buffer">The records, one after another, each starting with its relationship
    /// and its size.</param>
    /// <param name="logicalCount">The machine's logical processor count.</param>
    public static Topology Parse(byte[] buffer, int logicalCount)
    {
        var l3 = new List<(ulong Mask, long Bytes)>();
        var cores = new List<ulong>();
        var span = buffer.AsSpan();

        for (int at = 0; at + 8 <= span.Length;)
        {
            int relation = BinaryPrimitives.ReadInt32LittleEndian(span[at..]);
            int size = BinaryPrimitives.ReadInt32LittleEndian(span[(at + 4)..]);
            // A record that claims no size, or more than is left, ends the walk.
            if (size < 8 || at + size > span.Length) break;
            var record = span.Slice(at, size);

            if (relation == RelationProcessorCore && size >= 48)
            {
                // PROCESSOR_RELATIONSHIP: GroupCount at 30, the GROUP_AFFINITY array at 32.
                var mask = Group0Mask(record, BinaryPrimitives.ReadUInt16LittleEndian(record[30..]), 32);
                if (mask != 0) cores.Add(mask);
            }
            else if (relation == RelationCache && size >= 56 && record[8] == 3)
            {
                // CACHE_RELATIONSHIP: Level at 8, CacheSize at 12, GroupCount at 38, masks at 40.
                long bytes = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
                var mask = Group0Mask(record, BinaryPrimitives.ReadUInt16LittleEndian(record[38..]), 40);
                if (mask != 0 && !l3.Any(c => c.Mask == mask)) l3.Add((mask, bytes));
            }
            at += size;
        }

        long largest = l3.Count == 0 ? 0 : l3.Max(c => c.Bytes);
        var ccds = l3
            .OrderBy(c => BitOperations.TrailingZeroCount(c.Mask))
            .Select((c, i) => new CcdInfo(i, c.Mask, c.Bytes,
                cores.Count(core => (core & c.Mask) != 0),
                c.Bytes == largest && c.Bytes >= VCacheL3Bytes))
            .ToList();
        return new Topology(logicalCount, ccds);
    }

    /// <summary>The union of the group-0 masks in the GROUP_AFFINITY array (16 bytes each: the
    /// mask, then the group). Older Windows writes a GroupCount of 0 and one entry.</summary>
    private static ulong Group0Mask(ReadOnlySpan<byte> record, int groupCount, int first)
    {
        ulong mask = 0;
        for (int i = 0; i < Math.Max(1, groupCount); i++)
        {
            int at = first + 16 * i;
            if (at + 16 > record.Length) break;
            if (BinaryPrimitives.ReadUInt16LittleEndian(record[(at + 8)..]) == 0)
                mask |= BinaryPrimitives.ReadUInt64LittleEndian(record[at..]);
        }
        return mask;
    }
}

/*
 * Decodes an embedded base64 blob once, in the static constructor, into a sorted table of range
 * starts with one bidi class each; Of then binary-searches for the range holding a codepoint.
 */
using System;
using App.Strings;
namespace AlnoTo.Text;
public static class BidiClassTable
{
    private static readonly int[] RangeStarts;
    private static readonly byte[] RangeClasses;
    static BidiClassTable()
    {
        byte[] data = System.Convert.FromBase64String(StringTable.CachedText001());
        int position = 0;
        // The blob holds a varint count, then that many varint start deltas, then that many
        // one-byte classes, so the deltas must be read before the classes.
        int count = ReadVarInt(data, ref position);
        RangeStarts = new int[count];
        RangeClasses = new byte[count];
        int start = 0;
        for (int i = 0; i < count; i++) {
            start += ReadVarInt(data, ref position);
            RangeStarts[i] = start;
        }
        for (int i = 0; i < count; i++) {
            RangeClasses[i] = data[position++];
        }
    }
    private static int ReadVarInt(byte[] data, ref int position)
    {
        int value = 0; int shift = 0;
        while (true) {
            byte current = data[position++];
            value |= (current & 0x7F) << shift;
            if ((current & 0x80) == 0) break;
            shift += 7;
        }
        return value;
    }
    public static BidiClass Of(int codepoint)
    {
        if (codepoint < 0 || codepoint > 0x10FFFF) return BidiClass.L;
        int low = 0; int high = RangeStarts.Length - 1;
        while (low < high) {
            // Rounding the middle up lets low always advance, and the search stops at the last
            // start not above the codepoint: with starts 0, 65 and 91, codepoint 70 ends at index
            // 1.
            int middle = (low + high + 1) >> 1;
            if (RangeStarts[middle] <= codepoint) low = middle;
            else high = middle - 1;
        }
        return (BidiClass)RangeClasses[low];
    }
}

/*
 * Decodes an embedded base64 blob once into sorted range starts, each with a 16-bit value. Both
 * accessors binary-search for the range holding a codepoint, then split that range's value into
 * two categories.
 */
using System;
using System.Runtime.CompilerServices;
using App.Strings;
namespace AlnoTo.Text;
public static class IndicCategory
{
    private static readonly int[] RangeStarts;
    private static readonly ushort[] RangeValues;
    static IndicCategory()
    {
        byte[] data = System.Convert.FromBase64String(StringTable.CachedText007());
        int position = 0;
        int count = ReadVarInt(data, ref position);
        RangeStarts = new int[count];
        RangeValues = new ushort[count];
        int start = 0;
        for (int i = 0; i < count; i++) {
            start += ReadVarInt(data, ref position);
            RangeStarts[i] = start;
        }
        for (int i = 0; i < count; i++) {
            // Each value is two bytes, high byte first, and the values follow all of the varint
            // start deltas.
            RangeValues[i] = (ushort)((data[position] << 8) | data[position + 1]);
            position += 2;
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
    private static ushort LookupEntry(int codepoint)
    {
        // Out-of-range codepoints give 0, so both accessors return their zero enum value.
        if (codepoint < 0 || codepoint > 0x10FFFF) return 0;
        int low = 0; int high = RangeStarts.Length - 1;
        while (low < high) {
            int middle = (low + high + 1) >> 1;
            if (RangeStarts[middle] <= codepoint) low = middle;
            else high = middle - 1;
        }
        return RangeValues[low];
    }
    public static IndicSyllabic Syllabic(int codepoint)
        => (IndicSyllabic)(byte)(LookupEntry(codepoint) & 0x3F);
    public static IndicPositional Positional(int codepoint)
        => (IndicPositional)(byte)(LookupEntry(codepoint) >> 6);
}

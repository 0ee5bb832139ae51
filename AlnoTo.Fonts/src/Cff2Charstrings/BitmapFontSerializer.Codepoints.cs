using System.IO;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

// The encodings table half of the PCF writer.
internal static partial class BitmapFontSerializer
{
    /// <summary>
    /// PCF encodings table in the single-row form that ParseCodepoints reads back: row 0, columns
    /// running linearly from the lowest codepoint to the highest, one glyph index per cell and
    /// 65535 for an empty cell.
    /// </summary>
    private static byte[] BuildCodepoints(BitmapFont font)
    {
        using MemoryStream ms = new();
        WriteI32(ms, 12);
        int min = int.MaxValue, max = int.MinValue;
        foreach (var g in font.Glyphs)
        {
            if (g.Codepoint < 0) continue;
            min = Math.Min(min, g.Codepoint);
            max = Math.Max(max, g.Codepoint);
        }
        if (min > max) { min = 0; max = 0; }
        int[] cells = new int[max - min + 1];
        Array.Fill(cells, 65535);
        for (int i = font.Glyphs.Count - 1; i >= 0; i--)
        {
            int cp = font.Glyphs[i].Codepoint;
            if (cp >= 0) cells[cp - min] = i;
        }
        WriteI16(ms, min);
        WriteI16(ms, max);
        WriteI16(ms, 0);
        WriteI16(ms, 0);
        // Default character: none.
        WriteI16(ms, 65535);
        foreach (int cell in cells) WriteI16(ms, cell);
        return ms.ToArray();
    }
}

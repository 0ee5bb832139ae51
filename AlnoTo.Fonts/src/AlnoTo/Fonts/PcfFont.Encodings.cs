using System.IO;

namespace AlnoTo.Fonts;

// The encodings table half of the PCF writer.
internal static partial class PcfFont
{
    /// <summary>
    /// The encodings table in the shape ReadEncodings reads: five 16-bit header values (low-byte
    /// range, high-byte range, default index) and one glyph index per cell, 0xFFFF for a hole. Code
    /// points up to 0x7FFF are written as one linear row (high-byte range 0..0), larger BMP code
    /// points as a high-byte by low-byte matrix; code points outside the BMP are not encoded.
    /// </summary>
    private static byte[] BuildEncodingsTable(BitmapFont font)
    {
        using var ms = new MemoryStream();
        WriteI32Le(ms, WriteFormat);

        var coded = new List<(int Codepoint, int Index)>();
        for (var i = 0; i < font.Glyphs.Count; i++)
        {
            var codepoint = font.Glyphs[i].Codepoint;
            if (codepoint is >= 0 and <= 0xFFFF)
            {
                coded.Add((codepoint, i));
            }
        }

        var linear = coded.TrueForAll(e => e.Codepoint <= 0x7FFF);
        int minRow = 0, maxRow = 0, minColumn = 0, maxColumn = 0;
        if (coded.Count > 0)
        {
            if (linear)
            {
                minRow = coded.Min(e => e.Codepoint);
                maxRow = coded.Max(e => e.Codepoint);
            }
            else
            {
                minRow = coded.Min(e => e.Codepoint & 0xFF);
                maxRow = coded.Max(e => e.Codepoint & 0xFF);
                minColumn = coded.Min(e => e.Codepoint >> 8);
                maxColumn = coded.Max(e => e.Codepoint >> 8);
            }
        }

        var width = maxRow - minRow + 1;
        var cells = new int[width * (maxColumn - minColumn + 1)];
        Array.Fill(cells, 0xFFFF);
        // In glyph order, so for a repeated code point the later glyph holds the cell, as the
        // lookup of BitmapFont keeps the later glyph.
        foreach (var (codepoint, index) in coded)
        {
            var cell = linear
                ? codepoint - minRow
                : ((codepoint >> 8) - minColumn) * width + ((codepoint & 0xFF) - minRow);
            cells[cell] = index;
        }

        WriteI16Be(ms, minRow);
        WriteI16Be(ms, maxRow);
        WriteI16Be(ms, minColumn);
        WriteI16Be(ms, maxColumn);
        WriteI16Be(ms, 0xFFFF);   // no default glyph
        foreach (var cell in cells)
        {
            WriteI16Be(ms, cell);
        }

        return ms.ToArray();
    }
}

/*
 * Reads BDF-style bitmap font text into a BitmapFont. Parse decodes the bytes as Latin-1 and scans
 * the lines by keyword. On STARTCHAR it hands the shared line index to ParseChar, which reads one
 * glyph's keywords and, on BITMAP, passes the same index to ParseBitmap to consume the hex rows.
 * The index is passed by ref, so each helper leaves it after the lines it consumed and the caller
 * resumes there. Numbers come from ParseIntAt, which yields 0 for any missing or bad argument.
 */
using System.Text;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

internal static class BitmapFontReader
{
    internal static BitmapFont Parse(ReadOnlySpan<byte> span)
    {
        string content = Encoding.Latin1.GetString(bytes: span);
        string[] lines = content.Split(separator: '\n');

        var fontName = string.Empty;
        var fontSize = 0;
        var fontWidth = 0;
        var fontHeight = 0;
        var glyphs = new List<BitmapGlyph>();
        var index = 0;
        var inChars = false;

        while (index < lines.Length)
        {
            string line = lines[index].Trim(trimChars: ['\r', ' ', '\t']);
            index++;

            if (line.Length == 0)
            {
                continue;
            }

            string keyword = GetKeyword(line: line);

            switch (keyword)
            {
                case "FONT":
                    fontName = GetArgument(line: line);

                    break;
                case "SIZE":
                    fontSize = ParseIntAt(line: line, offset: 0);

                    break;
                case "FONTBOUNDINGBOX":
                    fontWidth = ParseIntAt(line: line, offset: 0);

                    break;
                case "FONTHEIGHT":
                    fontHeight = ParseIntAt(line: line, offset: 0);

                    break;
                case "CHARS":
                    inChars = true;

                    break;
                case "STARTCHAR":
                    // ParseChar moves index past this glyph's ENDCHAR, so this loop never sees the
                    // glyph's inner lines.
                    glyphs.Add(item: ParseChar(lines: lines, index: ref index, glyphName: GetArgument(line: line)));

                    break;
                case "ENDFONT":
                    // Moving the index to the end stops the loop, so lines after ENDFONT are not
                    // read.
                    index = lines.Length;

                    break;
            }
        }

        // A CHARS line is required even though its count is not read; without it the data is
        // rejected.
        if (!inChars)
        {
            throw new InvalidDataException(message: "Invalid BDF: missing 'CHARS'.");
        }

        // The FONTHEIGHT value becomes the ascent, and the descent is passed as 0.
        return new BitmapFont(name: fontName, pixelSize: fontSize, ascent: fontHeight, descent: 0, glyphs: glyphs);
    }

    private static BitmapGlyph ParseChar(string[] lines, ref int index, string glyphName)
    {
        var encoding = -1;
        var advance = 0;
        var bbw = 0;
        var bbh = 0;
        var offsetX = 0;
        var offsetY = 0;
        byte[] bitmap = Array.Empty<byte>();

        while (index < lines.Length)
        {
            string line = lines[index].Trim(trimChars: ['\r', ' ', '\t']);
            index++;

            if (line.Length == 0)
            {
                continue;
            }

            string kw = GetKeyword(line: line);

            if (kw == "ENDCHAR")
            {
                break;
            }

            switch (kw)
            {
                case "ENCODING":
                    // A glyph without ENCODING keeps -1 as its codepoint.
                    encoding = ParseIntAt(line: line, offset: 0);

                    break;
                case "DWIDTH":
                    advance = ParseIntAt(line: line, offset: 0);

                    break;
                case "BBX":
                    bbw = ParseIntAt(line: line, offset: 0);
                    bbh = ParseIntAt(line: line, offset: 1);
                    offsetX = ParseIntAt(line: line, offset: 2);
                    offsetY = ParseIntAt(line: line, offset: 3);

                    break;
                case "BITMAP":
                    // ParseBitmap uses the BBX values read so far, so the BBX line must come
                    // before BITMAP for the rows to be read.
                    bitmap = ParseBitmap(lines: lines, index: ref index, bbw: bbw, bbh: bbh);

                    break;
            }
        }

        // Width and height must each lie in 0..4096; anything else throws, naming the glyph.
        if (bbw < 0 || bbh < 0 || bbw > 4096 || bbh > 4096)
        {
            throw new InvalidDataException(message: $"Invalid glyph dimension in '{glyphName}': {bbw}x{bbh}.");
        }

        // An empty glyph name is passed on as null.
        return new BitmapGlyph(Codepoint: encoding, Name: glyphName.Length == 0 ? null! : glyphName, Width: bbw, Height: bbh, OffsetX: offsetX, OffsetY: offsetY, Advance: advance, Bits: bitmap);
    }

    private static byte[] ParseBitmap(string[] lines, ref int index, int bbw, int bbh)
    {
        // For a zero or out-of-range size no lines are consumed; the hex rows then pass through
        // ParseChar as unknown keywords until ENDCHAR.
        if (bbw <= 0 || bbh <= 0 || bbw > 4096 || bbh > 4096)
        {
            return Array.Empty<byte>();
        }

        // Each row is padded to whole bytes: a width of 10 needs (10 + 7) / 8 = 2 bytes, so a
        // 10x12 glyph takes 24 bytes.
        var byteWidth = (bbw + 7) / 8;
        var result = new byte[byteWidth * bbh];

        for (var row = 0; row < bbh && index < lines.Length; row++)
        {
            string hexLine = lines[index].Trim(trimChars: ['\r', ' ', '\t']);

            // Blank lines are skipped and do not count as a row.
            if (hexLine.Length == 0)
            {
                row--;
                index++;

                continue;
            }

            // The index is left on ENDCHAR so ParseChar sees it and ends the glyph; any rows not
            // given stay zero.
            if (hexLine.StartsWith(value: "ENDCHAR", comparisonType: StringComparison.Ordinal))
            {
                break;
            }

            index++;

            // Two hex digits form one byte. A row with an odd digit count gets a '0' low nibble,
            // so "F" gives 0xF0, and digits beyond byteWidth bytes are ignored.
            for (var col = 0; col < byteWidth && col * 2 + 1 < hexLine.Length + 1; col++)
            {
                var hi = col * 2;

                if (hi + 1 >= hexLine.Length + 1 && hi >= hexLine.Length)
                {
                    break;
                }

                int a = HexNibble(c: hi < hexLine.Length ? hexLine[hi] : '0');
                int b = HexNibble(c: hi + 1 < hexLine.Length ? hexLine[hi + 1] : '0');

                // A non-hex character ends this row, and the rest of its bytes stay zero.
                if (a < 0 || b < 0)
                {
                    break;
                }

                result[(row * byteWidth) + col] = (byte)((a << 4) | b);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the value 0 to 15 of one hex digit in either case, or -1 for any other character.
    /// </summary>
    private static int HexNibble(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1
    };

    private static string GetKeyword(string line)
    {
        int spaceIdx = line.IndexOf(value: ' ');

        return spaceIdx < 0 ? line : line[..spaceIdx];
    }

    private static string GetArgument(string line)
    {
        int spaceIdx = line.IndexOf(value: ' ');

        return spaceIdx < 0 ? string.Empty : line[(spaceIdx + 1)..].Trim();
    }

    private static int ParseIntAt(string line, int offset)
    {
        string[] parts = line.Split(separator: ' ', options: StringSplitOptions.RemoveEmptyEntries);
        // offset counts arguments after the keyword: with "BBX 8 16 0 -2" and offset 3, parts[4]
        // is read, giving -2. A missing or unparsable argument gives 0.
        var absolute = offset + 1;

        return absolute >= parts.Length || !int.TryParse(s: parts[absolute], style: System.Globalization.NumberStyles.Integer, provider: System.Globalization.CultureInfo.InvariantCulture, result: out int v) ? 0 : v;
    }

}

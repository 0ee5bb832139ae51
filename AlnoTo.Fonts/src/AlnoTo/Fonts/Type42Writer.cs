using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Type-42-Schreiber: baut einen PostScript-Type-42-Text um ein TrueType-sfnt und liest
/// /CharStrings-Zuordnungen und eingebettete sfnts aus einem solchen Text wieder aus.
/// </summary>
public static class Type42Writer
{
    /// <summary>
    /// Each hex string carries at most 65534 sfnt bytes, which keeps it below the 65535-byte
    /// PostScript string limit. Strings end at table starts, and only a single table larger
    /// than this limit is cut into pieces of this size.
    /// </summary>
    private const int MaxStringBytes = 65534;

    /// <summary>
    /// Baut den PostScript-Type-42-Text fuer ein TrueType-sfnt (FontMatrix aus unitsPerEm, FontBBox aus dem Font,
    /// sfnts als Hex-Strings, CharStrings als GID-Zuordnung).
    /// </summary>
    public static byte[] Write(byte[] sfnt, string fontName)
    {
        ArgumentNullException.ThrowIfNull(sfnt);
        ArgumentException.ThrowIfNullOrWhiteSpace(fontName);
        TrueTypeFont font = TrueTypeFont.Parse(sfnt);
        // A unitsPerEm of zero or less falls back to 1000 to avoid dividing by zero. Example: 2048
        // gives a scale of 0.00048828125.
        int unitsPerEm = font.UnitsPerEm > 0 ? font.UnitsPerEm : 1000;
        double scale = 1.0 / unitsPerEm;
        (int minX, int minY, int maxX, int maxY) = font.FontBBox;

        StringBuilder sb = new();
        sb.Append("%!PS-TrueTypeFont\n");
        sb.Append("11 dict begin\n");
        sb.Append("/FontName /").Append(SanitizeName(fontName)).Append(" def\n");
        sb.Append("/PaintType 0 def\n");
        sb.Append("/FontType 42 def\n");
        sb.Append("/FontMatrix [").Append(Num(scale)).Append(" 0 0 ").Append(Num(scale)).Append(" 0 0] readonly def\n");
        sb.Append("/FontBBox [").Append(minX).Append(' ').Append(minY).Append(' ')
            .Append(maxX).Append(' ').Append(maxY).Append("] readonly def\n");
        sb.Append("/Encoding StandardEncoding def\n");
        sb.Append("/sfnts [\n");
        for (int offset = 0; offset < sfnt.Length;)
        {
            int length = ChunkLength(sfnt, offset);
            sb.Append('<');
            AppendHex(sb, sfnt, offset, length);
            sb.Append(">\n");
            offset += length;
        }
        sb.Append("] def\n");
        List<string> names = GlyphNamesFor(font);
        sb.Append("/CharStrings ").Append(names.Count).Append(" dict dup begin\n");
        // The glyph's GID is its list index, so names[0] maps to 0.
        for (int gid = 0; gid < names.Count; gid++)
        {
            sb.Append('/').Append(names[gid]).Append(' ').Append(gid).Append(" def\n");
        }
        sb.Append("end readonly def\n");
        sb.Append("currentdict end\n");
        sb.Append('/').Append(SanitizeName(fontName)).Append(" exch definefont pop\n");
        // ASCII encoding turns any non-ASCII character left in the font name into '?'.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Liest alle /CharStrings-Zuordnungen (Glyphname → GID).</summary>
    internal static Dictionary<string, int> ReadCharStringNames(string postscript)
    {
        Dictionary<string, int> names = new(StringComparer.Ordinal);
        int charStrings = postscript.IndexOf("/CharStrings ", StringComparison.Ordinal);
        if (charStrings < 0)
        {
            return names;
        }
        // This only matches the layout Write produces ("begin" on its own line, then "end readonly
        // def" on a new line). Any other layout yields an empty map.
        int start = postscript.IndexOf("begin\n", charStrings, StringComparison.Ordinal);
        int end = postscript.IndexOf("\nend readonly def", charStrings, StringComparison.Ordinal);
        if (start < 0 || end < 0)
        {
            return names;
        }
        foreach (string line in postscript[(start + "begin\n".Length)..end]
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Form: "/NAME N def" → ["NAME", "N", "def"]; das fuehrende "/" wird vom Schluessel abgezogen.
            string[] parts = line.Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines of exactly "/name N def" are taken. If a name repeats, the last GID wins.
            if (parts.Length == 3 && parts[2] == "def" &&
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int gid))
            {
                names[parts[0]] = gid;
            }
        }
        return names;
    }

    /// <summary>Liest das eingebettete sfnt aus dem /sfnts-Block. Kein /sfnts-Block → leere Folge.</summary>
    internal static byte[] ReadEmbeddedSfnt(string postscript)
    {
        int start = postscript.IndexOf("/sfnts [", StringComparison.Ordinal);
        if (start < 0)
        {
            return [];
        }
        // The first "] def" after "/sfnts [" ends the block. The hex strings cannot contain ']',
        // so it cannot end early.
        int end = postscript.IndexOf("] def", start, StringComparison.Ordinal);
        if (end < 0)
        {
            return [];
        }
        string block = postscript[(start + "/sfnts [".Length)..end];
        using MemoryStream output = new();
        int chunkStart = 0;
        while (chunkStart < block.Length)
        {
            int open = block.IndexOf('<', chunkStart);
            if (open < 0)
            {
                break;
            }
            int close = block.IndexOf('>', open);
            if (close < 0)
            {
                break;
            }
            // Convert.FromHexString throws on an odd digit count or on whitespace inside a chunk.
            byte[] chunk = Convert.FromHexString(block[(open + 1)..close]);
            output.Write(chunk);
            chunkStart = close + 1;
        }
        return output.ToArray();
    }

    private static int ChunkLength(byte[] sfnt, int offset)
    {
        // The string ends at the furthest table start within the limit, so no table is split
        // unless one table alone exceeds the limit.
        int limit = Math.Min(MaxStringBytes, sfnt.Length - offset);
        if (limit == sfnt.Length - offset || sfnt.Length < 12)
        {
            return limit;
        }
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(sfnt.AsSpan(4));
        int best = 0;
        for (int record = 12; record + 16 <= sfnt.Length && record < 12 + 16 * numTables; record += 16)
        {
            long boundary = BinaryPrimitives.ReadUInt32BigEndian(sfnt.AsSpan(record + 8)) - (long)offset;
            if (boundary > best && boundary <= limit)
            {
                best = (int)boundary;
            }
        }
        return best > 0 ? best : limit;
    }

    private static void AppendHex(StringBuilder sb, byte[] data, int offset, int length)
    {
        ReadOnlySpan<char> hex = "0123456789ABCDEF";
        for (int i = 0; i < length; i++)
        {
            byte value = data[offset + i];
            // The high nibble is written first, so 0x4F becomes "4F".
            sb.Append(hex[value >> 4]).Append(hex[value & 0x0F]);
        }
    }

    /// <summary>Zahl invariant mit bis zu zwoelf Nachkommastellen, ohne abschliessende Nullen
    /// (z. B. /FontMatrix [0.001 0 0 0.001 0 0]).</summary>
    private static string Num(double v) => v.ToString("0.############", CultureInfo.InvariantCulture);

    private static string SanitizeName(string name)
    {
        StringBuilder sb = new(name.Length);
        foreach (char c in name)
        {
            // These characters are PostScript delimiters or whitespace and would split the name
            // token.
            sb.Append(char.IsWhiteSpace(c) || c is '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}'
                ? '_' : c);
        }
        return sb.Length == 0 ? "Font" : sb.ToString();
    }

    private static List<string> GlyphNamesFor(TrueTypeFont font)
    {
        // GID 0 is always ".notdef" and the rest are "g1", "g2", and so on. A GlyphCount of zero
        // still yields one name.
        List<string> names = new(font.GlyphCount) { ".notdef" };
        for (int gid = 1; gid < font.GlyphCount; gid++)
        {
            names.Add("g" + gid.ToString(CultureInfo.InvariantCulture));
        }
        return names;
    }
}

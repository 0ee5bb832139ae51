/*
 * Rebuilds and parses the glyph-name list of a font's post table in its version 2.0 form. SetNames
 * gives every glyph its own entry in the table's string pool, writes the header and the index
 * array, then passes the new table to FontMerger.Merge. Read walks the same layout back into a map
 * from glyph index to name.
 */
using System.Buffers.Binary;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>Reads and writes the glyph names of the "post" table.</summary>
public static class FontPostNames
{
    /// <summary>Rewrites "post" as a version 2.0 table carrying the given glyph names; glyphs without a name get ".notdef" or a generated one.</summary>
    public static byte[] SetNames(TrueTypeFont font, IReadOnlyDictionary<int, string> names)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(names);
        var count = font.GlyphCount;

        var custom = new List<string>(count);
        var indices = new ushort[count];
        for (int glyphIndex = 0; glyphIndex < count; glyphIndex++)
        {
            string? name;
            // Missing names are generated: glyph 0 becomes ".notdef" and glyph 5 becomes "glyph5".
            if (!names.TryGetValue(glyphIndex, out var found))
            {
                name = glyphIndex == 0 ? ".notdef" : $"glyph{glyphIndex}";
            }
            else
            {
                name = found;
            }

            // Every glyph gets its own pool string, so its index is 258 plus its position. Indices
            // below 258 would select the standard Macintosh names, which this writer never uses.
            indices[glyphIndex] = (ushort)(258 + custom.Count);
            custom.Add(name!);
        }

        // Each pool string costs one length byte plus at most 255 ASCII bytes; this total must
        // match what the writing loop below emits.
        var customTotal = custom.Sum(name => 1 + Math.Min(255, Encoding.ASCII.GetByteCount(name)));

        // The layout is a 32-byte header, a 2-byte glyph count, two bytes per glyph index, then
        // the string pool. For example, three glyphs named ".notdef", "a" and "glyph2" take 34 + 6
        // + (8 + 2 + 7) = 57 bytes.
        var table = new byte[34 + (count * 2) + customTotal];
        // The table is written as version 2.0 in 16.16 fixed point. The italic angle, underline
        // and fixed pitch fields are copied from the existing table; the memory hints stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(0), 0x00020000);
        // Without an existing table of at least 16 bytes, those copied fields stay zero.
        if (font.TryGetTable("post", out var postOffset, out var postLength) && postOffset >= 0 && postLength >= 16)
        {
            font.Bytes.Span.Slice(postOffset + 4, 12).CopyTo(table.AsSpan(4));
        }
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(32), (ushort)count);
        for (int glyphIndex = 0; glyphIndex < count; glyphIndex++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(34 + (glyphIndex * 2)), indices[glyphIndex]);
        }

        var cursor = 34 + (count * 2);
        foreach (var name in custom)
        {
            var bytes = Encoding.ASCII.GetBytes(name);
            // Names longer than 255 bytes are cut to 255 so their length fits the single length
            // byte.
            var length = Math.Min(bytes.Length, 255);
            table[cursor] = (byte)length;
            Array.Copy(bytes, 0, table, cursor + 1, length);
            cursor += 1 + length;
        }

        return FontMerger.Merge(font, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["post"] = table });
    }

    /// <summary>Reads the custom glyph names of a version 2.0 "post" table, keyed by glyph index.</summary>
    public static IReadOnlyDictionary<int, string> Read(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new Dictionary<int, string>();
        if (!font.TryGetTable("post", out var offset, out var length) || offset < 0 || length < 34)
        {
            return result;
        }
        var span = font.Bytes.Span.Slice(offset, length);
        // Only version 2.0 carries a per-glyph index array and a string pool; any other version
        // yields an empty map.
        if (BinaryPrimitives.ReadUInt32BigEndian(span) != 0x00020000)
        {
            return result;
        }

        var count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(32));
        // The whole index array must fit inside the table before any of it is read.
        if (34 + (count * 2) > length)
        {
            return result;
        }

        var indices = new int[count];
        for (int i = 0; i < count; i++)
        {
            indices[i] = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(34 + (i * 2)));
        }

        var custom = new List<string>();
        var cursor = 34 + (count * 2);
        // Pool strings are length-prefixed and read in order to the end of the table. A string
        // whose length runs past the end stops the scan, and the strings read so far are kept.
        while (cursor < length)
        {
            var n = span[cursor];
            cursor++;
            if (cursor + n > length)
            {
                break;
            }

            custom.Add(Encoding.ASCII.GetString(span.Slice(cursor, n)));
            cursor += n;
        }

        for (int i = 0; i < count; i++)
        {
            var index = indices[i];
            // Indices below 258 refer to standard names and are left out, as are indices past the
            // parsed pool, so the map holds only custom names found in the pool.
            if (index >= 258 && index - 258 < custom.Count)
            {
                result[i] = custom[index - 258];
            }
        }

        return result;
    }
}

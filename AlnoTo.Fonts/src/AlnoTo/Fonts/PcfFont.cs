using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// The Portable Compiled Format, the binary bitmap font format of X11: read and write.
/// </summary>
internal static partial class PcfFont
{
    // The table types of the TOC (pcftypes.h).
    private const int TypeProperties = 1;
    private const int TypeMetrics = 4;
    private const int TypeBitmaps = 8;
    private const int TypeBdfEncodings = 32;
    private const int TypeGlyphNames = 128;

    // The format flags.
    private const int FormatGlyphPadMask = 3;  // the glyph padding
    private const int FormatByteMsb = 4;       // most significant byte first
    private const int FormatBitMsb = 8;        // most significant bit first
    private const int FormatScanUnitMask = 48; // the size of the scanline unit
    private const int FormatCompressedMetrics = 256; // the compact metrics table

    /// <summary>
    /// The upper bound on a glyph count read from a file, so that a crafted file cannot
    /// force arbitrarily large allocations.
    /// </summary>
    private const int MaxGlyphs = 200000;

    /// <summary>
    /// Format 12: most significant byte first, most significant bit first, glyphs padded
    /// to one byte, one-byte scanline unit.
    /// </summary>
    private const int WriteFormat = 12;

    /// <summary>
    /// Throws InvalidDataException for a short header, a table count outside 1..64, a directory
    /// past the end, or a missing metrics or bitmaps table. The optional tables degrade to empty.
    /// The font name is always empty.
    /// </summary>
    internal static BitmapFont Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 8)
        {
            throw new InvalidDataException("Die PCF-Datei ist zu kurz fuer ihren Kopf.");
        }

        // The header is little-endian whatever the tables' formats say.
        var tableCount = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        if (tableCount <= 0 || tableCount > 64)
        {
            throw new InvalidDataException($"Die PCF-Datei nennt eine unbrauchbare Tabellenzahl ({tableCount}).");
        }
        // At most 64 tables need 8 + 1024 bytes, so this sum cannot overflow. Example: 5 tables
        // need 88 bytes.
        if (bytes.Length < 8 + (tableCount * 16))
        {
            throw new InvalidDataException("Das PCF-Inhaltsverzeichnis reicht ueber das Dateiende hinaus.");
        }

        // Each entry: type, format, size, offset - the offset counted from the start of the file.
        var toc = new TocEntry[tableCount];
        for (var i = 0; i < tableCount; i++)
        {
            var at = 8 + (i * 16);
            toc[i] = new TocEntry(
                BinaryPrimitives.ReadInt32LittleEndian(bytes[at..]),
                BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 4)..]),
                BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 8)..]),
                BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 12)..]));
        }

        // Metrics come first because the bitmap reader takes each glyph's size from them.
        var metrics = ReadMetrics(bytes, Find(toc, TypeMetrics, bytes));
        var bitmaps = ReadBitmaps(bytes, Find(toc, TypeBitmaps, bytes), metrics);

        // The optional tables: glyph names, encodings and the ascent/descent properties.
        var names = ReadGlyphNames(bytes, TryFind(toc, TypeGlyphNames, bytes));
        // Encodings that name a glyph index at or past the metrics count are dropped.
        var codepoints = ReadEncodings(bytes, TryFind(toc, TypeBdfEncodings, bytes), metrics.Length);

        var (ascent, descent) = ReadAscentDescent(bytes, TryFind(toc, TypeProperties, bytes));

        var glyphs = new List<BitmapGlyph>(metrics.Length);
        for (var i = 0; i < metrics.Length; i++)
        {
            // A glyph missing from the encodings gets codepoint -1, and one past the names array
            // gets a null name. OffsetY is -Descent, so a glyph reaching 2 below the baseline has
            // OffsetY -2.
            var m = metrics[i];
            // An inverted bearing or a negative height gives an empty glyph rather than an error.
            var width = m.RightSideBearing - m.LeftSideBearing;
            var height = m.Ascent + m.Descent;
            if (width < 0)
            {
                width = 0;
            }
            if (height < 0)
            {
                height = 0;
            }

            // What is written to the file is the rectangle around the ink, not around the origin.
            glyphs.Add(new BitmapGlyph(
                codepoints.TryGetValue(i, out var codepoint) ? codepoint : -1,
                i < names.Length ? names[i] : null,
                width,
                height,
                m.LeftSideBearing,
                -m.Descent,
                m.CharacterWidth,
                i < bitmaps.Length ? bitmaps[i] : ReadOnlyMemory<byte>.Empty));
        }

        // Fallback: a font without the properties table is still measured from its glyphs.
        if (ascent == 0 && descent == 0 && glyphs.Count > 0)
        {
            // Height + OffsetY gives back each glyph's ascent and -OffsetY its descent, unless the
            // height was clamped. Example: height 7 and OffsetY -2 give ascent 5 and descent 2.
            ascent = glyphs.Max(g => g.Height + g.OffsetY);
            descent = glyphs.Max(g => -g.OffsetY);
        }

        return new BitmapFont(string.Empty, ascent + descent, ascent, descent, glyphs);
    }

    private static ReadOnlySpan<byte> Find(TocEntry[] toc, int type, ReadOnlySpan<byte> bytes)
    {
        var span = TryFind(toc, type, bytes);
        if (span.IsEmpty)
        {
            throw new InvalidDataException($"Der PCF-Datei fehlt die Pflichttabelle 0x{type:X}.");
        }

        return span;
    }

    /// <summary>Like <see cref="Find"/>, but an absent table is an empty span, not an error.</summary>
    private static ReadOnlySpan<byte> TryFind(TocEntry[] toc, int type, ReadOnlySpan<byte> bytes)
    {
        // Only the first entry of a type is used; later duplicates are ignored.
        foreach (var entry in toc)
        {
            if (entry.Type != type)
            {
                continue;
            }

            // A table too short for its own format word, or one reaching past the file,
            // is rejected.
            if (entry.Offset < 0
                || entry.Size < 4
                || (long)entry.Offset + entry.Size > bytes.Length)
            {
                throw new InvalidDataException($"Die PCF-Tabelle 0x{type:X} liegt ausserhalb der Datei.");
            }

            // The sum is taken as long so that a large offset plus size cannot wrap past the
            // check. A table returned here has at least four bytes, so an empty span always means
            // absent.
            return bytes.Slice(entry.Offset, entry.Size);
        }

        return ReadOnlySpan<byte>.Empty;
    }

    private readonly record struct TocEntry(int Type, int Format, int Size, int Offset);

    private readonly record struct Metric(int LeftSideBearing, int RightSideBearing, int CharacterWidth, int Ascent, int Descent);

    // ------------------------------------------------------------------ reading

    private static Metric[] ReadMetrics(ReadOnlySpan<byte> file, ReadOnlySpan<byte> table)
    {
        // The format word is always little-endian; the byte-order flag in it governs only the
        // numbers after it. TryFind guarantees these four bytes exist.
        var format = BinaryPrimitives.ReadInt32LittleEndian(table);
        var bigEndian = (format & FormatByteMsb) != 0;
        var at = 4;

        // The compact form has a 16-bit count, so it never exceeds 32767. The full form has a
        // 32-bit count, capped by MaxGlyphs.
        var count = (format & FormatCompressedMetrics) != 0 ? ReadInt16(table, ref at, bigEndian) : ReadInt32(table, ref at, bigEndian);
        if (count < 0 || count > MaxGlyphs)
        {
            throw new InvalidDataException($"Die PCF-Metriktabelle nennt eine unbrauchbare Zeichenzahl ({count}).");
        }

        var metrics = new Metric[count];
        for (var i = 0; i < count; i++)
        {
            if ((format & FormatCompressedMetrics) != 0)
            {
                // Five unsigned bytes per glyph (left, right, advance, ascent, descent), so a
                // stored 0x7E means -2 and 0x85 means 5.
                if (at + 5 > table.Length)
                {
                    throw new InvalidDataException("Die kompakte PCF-Metriktabelle bricht mitten im Zeichen ab.");
                }

                // The compact form stores everything with a bias of 0x80.
                metrics[i] = new Metric(table[at] - 0x80, table[at + 1] - 0x80, table[at + 2] - 0x80, table[at + 3] - 0x80, table[at + 4] - 0x80);
                at += 5;
            }
            else
            {
                // Six 16-bit words per glyph: five metrics and an attribute word. Checking all
                // twelve bytes first means the reads below never throw.
                if (at + 12 > table.Length)
                {
                    throw new InvalidDataException("Die PCF-Metriktabelle bricht mitten im Zeichen ab.");
                }

                metrics[i] = new Metric(
                    ReadInt16(table, ref at, bigEndian),
                    ReadInt16(table, ref at, bigEndian),
                    ReadInt16(table, ref at, bigEndian),
                    ReadInt16(table, ref at, bigEndian),
                    ReadInt16(table, ref at, bigEndian));
                at += 2;   // the attribute word, never needed here
            }
        }

        return metrics;
    }

    private static ReadOnlyMemory<byte>[] ReadBitmaps(ReadOnlySpan<byte> file, ReadOnlySpan<byte> table, Metric[] metrics)
    {
        var format = BinaryPrimitives.ReadInt32LittleEndian(table);
        var bigEndian = (format & FormatByteMsb) != 0;
        var bitMsb = (format & FormatBitMsb) != 0;
        var glyphPad = format & FormatGlyphPadMask;             // 0..3 -> 1,2,4,8
        // Bits 4 and 5 pick the unit: 0..3 gives 1, 2, 4 or 8 bytes.
        var scanUnit = 1 << ((format & FormatScanUnitMask) >> 4);

        var at = 4;
        var glyphCount = ReadInt32(table, ref at, bigEndian);
        if (glyphCount < 0 || glyphCount > MaxGlyphs)
        {
            throw new InvalidDataException($"Die PCF-Bildtabelle nennt eine unbrauchbare Zeichenzahl ({glyphCount}).");
        }
        // glyphCount is at most MaxGlyphs, so glyphCount * 4 cannot overflow. The extra 16 bytes
        // are the four padding sizes.
        if (at + (glyphCount * 4) + 16 > table.Length)
        {
            throw new InvalidDataException("Die PCF-Bildtabelle bricht im Verzeichnis ab.");
        }

        // The directory: the offset of every glyph, then the data sizes of the four
        // padding variants.
        var glyphOffsets = new int[glyphCount];
        for (var i = 0; i < glyphCount; i++)
        {
            glyphOffsets[i] = ReadInt32(table, ref at, bigEndian);
        }

        var sizes = new int[4];
        for (var i = 0; i < 4; i++)
        {
            sizes[i] = ReadInt32(table, ref at, bigEndian);
        }

        var dataStart = at;
        // Only the size for the padding in use matters. A negative or overlong size falls back to
        // the rest of the table instead of failing.
        var dataLength = sizes[glyphPad];
        if (dataLength < 0 || (long)dataStart + dataLength > table.Length)
        {
            dataLength = table.Length - dataStart;
        }

        var data = table.Slice(dataStart, dataLength);
        // A bitmap count that differs from the metrics count is not an error. Only glyphs present
        // in both get bits, and Parse gives the rest empty bits.
        var n = Math.Min(glyphCount, metrics.Length);
        var result = new ReadOnlyMemory<byte>[n];

        for (var i = 0; i < n; i++)
        {
            var m = metrics[i];
            var width = Math.Max(0, m.RightSideBearing - m.LeftSideBearing);
            var height = Math.Max(0, m.Ascent + m.Descent);
            if (width == 0 || height == 0)
            {
                result[i] = ReadOnlyMemory<byte>.Empty;
                continue;
            }

            var pad = 1 << glyphPad;
            // Example: width 10 with 4-byte padding gives a 4-byte stride and a 2-byte tight row,
            // so bytes 2 and 3 of each row are skipped.
            var stride = (width + (pad * 8) - 1) / (pad * 8) * pad;  // bytes per row, padded
            var tight = (width + 7) / 8;                             // bytes per row, unpadded
            var source = glyphOffsets[i];

            // The result is always tight rows, most significant bit first. BuildBitmapsTable
            // writes this same layout back.
            var bits = new byte[tight * height];
            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < tight; column++)
                {
                    var p = source + (row * stride) + SwapWithinScanUnit(column, stride, scanUnit, bigEndian);
                    // A byte outside the data stays zero, so a bad glyph offset yields a blank or
                    // partly blank glyph, not an exception.
                    if (p < 0 || p >= data.Length)
                    {
                        continue;
                    }

                    var b = data[p];
                    bits[(row * tight) + column] = bitMsb ? b : ReverseBits(b);
                }
            }

            result[i] = bits;
        }

        return result;
    }

    /// <summary>
    /// The scanline-unit step: the padded row is viewed as units of `scanUnit` bytes, and
    /// byte `j` is fetched as byte `j ^ (scanUnit - 1)` of its unit when the bytes are
    /// stored least significant first. With a scan unit of 1 the swap is a no-op.
    /// </summary>
    private static int SwapWithinScanUnit(int index, int stride, int scanUnit, bool bigEndian)
    {
        if (scanUnit <= 1 || bigEndian)
        {
            return index;
        }

        // Example: with scanUnit 4, bytes 0, 1, 2, 3 map to 3, 2, 1, 0. A swapped index at or past
        // the stride keeps the unswapped index.
        var unit = index / scanUnit;
        var within = index % scanUnit;
        var swapped = (unit * scanUnit) + (scanUnit - 1 - within);
        return swapped < stride ? swapped : index;
    }

    private static byte ReverseBits(byte value)
    {
        var reversed = 0;
        for (var i = 0; i < 8; i++)
        {
            // Example: 0x01 becomes 0x80 and 0x0F becomes 0xF0.
            reversed = (reversed << 1) | ((value >> i) & 1);
        }

        return (byte)reversed;
    }

    /// <summary>
    /// The BDF encodings table: a row-major min/max matrix of glyph indices, <c>0xFFFF</c>
    /// for a hole, returned as glyph index -> codepoint.
    /// </summary>
    private static Dictionary<int, int> ReadEncodings(ReadOnlySpan<byte> file, ReadOnlySpan<byte> table, int glyphCount)
    {
        var map = new Dictionary<int, int>();
        if (table.IsEmpty)
        {
            return map;
        }

        var format = BinaryPrimitives.ReadInt32LittleEndian(table);
        var bigEndian = (format & FormatByteMsb) != 0;
        var at = 4;
        // The header is five 16-bit values. A table too short for them is ignored rather than
        // rejected, like the other optional tables.
        if (at + 10 > table.Length)
        {
            return map;
        }

        var minRow = ReadInt16(table, ref at, bigEndian);
        var maxRow = ReadInt16(table, ref at, bigEndian);
        var minColumn = ReadInt16(table, ref at, bigEndian);
        var maxColumn = ReadInt16(table, ref at, bigEndian);
        ReadInt16(table, ref at, bigEndian);   // the default index, needed for nothing

        // An inverted range yields no encodings.
        if (maxRow < minRow || maxColumn < minColumn)
        {
            return map;
        }

        // A matrix of more than 0x20000 cells is rejected.
        var width = maxRow - minRow + 1;
        // width is the inner loop over minRow..maxRow and height the outer loop over
        // minColumn..maxColumn. Each can reach 65536, so their product is taken as long.
        var height = maxColumn - minColumn + 1;
        var cells = (long)width * height;
        if (cells <= 0 || cells > 0x20000)
        {
            return map;
        }

        for (var ro = 0; ro < height; ro++)
        {
            for (var co = 0; co < width; co++)
            {
                // A truncated matrix keeps the encodings read so far.
                if (at + 2 > table.Length)
                {
                    return map;
                }

                // The index is read unsigned so the hole marker compares as 0xFFFF, not -1.
                var index = ReadUInt16(table, ref at, bigEndian);
                if (index == 0xFFFF || index >= glyphCount)
                {
                    continue;
                }

                // A single-byte font uses the low byte alone; otherwise minColumn/maxColumn
                // give the high byte of the two-byte codepoint.
                var codepoint = minColumn == 0 && maxColumn == 0
                    ? minRow + co
                    : (((minColumn + ro) & 0xFF) << 8) | ((minRow + co) & 0xFF);

                // Two-byte example: minColumn 0x21, ro 1, minRow 0x20, co 3 give 0x2223.
                // Single-byte example: minRow 32, co 1 gives 33. When several cells name one
                // glyph, the first codepoint wins.
                map.TryAdd(index, codepoint);
            }
        }

        return map;
    }

    /// <summary>The glyph names: an offset per glyph into a pool of NUL-terminated strings.</summary>
    private static string[] ReadGlyphNames(ReadOnlySpan<byte> file, ReadOnlySpan<byte> table)
    {
        if (table.IsEmpty)
        {
            return [];
        }

        var bigEndian = (BinaryPrimitives.ReadInt32LittleEndian(table) & FormatByteMsb) != 0;
        var at = 4;
        var glyphCount = ReadInt32(table, ref at, bigEndian);
        // A bad count drops all names instead of failing. The extra four bytes cover the pool
        // size, so the reads that follow never throw.
        if (glyphCount < 0 || glyphCount > MaxGlyphs || at + (glyphCount * 4) + 4 > table.Length)
        {
            return [];
        }

        var offsets = new int[glyphCount];
        for (var i = 0; i < glyphCount; i++)
        {
            offsets[i] = ReadInt32(table, ref at, bigEndian);
        }

        var pool = ReadInt32(table, ref at, bigEndian);
        // An implausible pool size is clamped to the rest of the table.
        if (pool < 0 || (long)at + pool > table.Length)
        {
            pool = table.Length - at;
        }
        var strings = table.Slice(at, pool);

        var names = new string[glyphCount];
        for (var i = 0; i < glyphCount; i++)
        {
            var start = offsets[i];
            // A glyph whose offset lies outside the pool keeps a null name.
            if (start < 0 || start >= strings.Length)
            {
                continue;
            }

            var end = start;
            // A name without a terminating NUL runs to the end of the pool.
            while (end < strings.Length && strings[end] != 0)
            {
                end++;
            }
            names[i] = Encoding.Latin1.GetString(strings.Slice(start, end - start));
        }
        return names;
    }

    /// <summary>The FONT_ASCENT and FONT_DESCENT properties, zero where absent.</summary>
    private static (int Ascent, int Descent) ReadAscentDescent(ReadOnlySpan<byte> file, ReadOnlySpan<byte> table)
    {
        if (table.IsEmpty)
        {
            return (0, 0);
        }

        var bigEndian = (BinaryPrimitives.ReadInt32LittleEndian(table) & FormatByteMsb) != 0;
        var at = 4;
        var count = ReadInt32(table, ref at, bigEndian);
        // Because count is capped at 4096, count * 9 cannot overflow. The check also keeps the
        // isString byte read below in range.
        if (count < 0 || count > 4096 || at + (count * 9) > table.Length)
        {
            return (0, 0);
        }

        var props = new (int Name, bool IsString, int Value)[count];
        for (var i = 0; i < count; i++)
        {
            var name = ReadInt32(table, ref at, bigEndian);
            var isString = table[at] != 0;
            at++;
            var value = ReadInt32(table, ref at, bigEndian);
            props[i] = (name, isString, value);
        }

        // The string pool comes four-aligned after the nine-byte properties.
        var pad = (4 - ((count * 9) % 4)) % 4;
        // Example: 2 properties take 18 bytes and need 2 pad bytes; 4 take 36 and need none.
        at += pad;
        if (at + 4 > table.Length)
        {
            return (0, 0);
        }

        var pool = ReadInt32(table, ref at, bigEndian);
        if (pool < 0 || (long)at + pool > table.Length)
        {
            pool = table.Length - at;
        }
        var strings = table.Slice(at, pool);

        var typoAscender = 0;
        var typoDescender = 0;
        foreach (var (name, isString, value) in props)
        {
            // Only integer properties count, and a name offset outside the pool is skipped.
            if (isString || name < 0 || name >= strings.Length)
            {
                continue;
            }

            var end = name;
            while (end < strings.Length && strings[end] != 0)
            {
                end++;
            }
            var key = Encoding.Latin1.GetString(strings.Slice(name, end - name));

            // If a key occurs twice, the last value wins.
            if (key == "FONT_ASCENT")
            {
                typoAscender = value;
            }
            else if (key == "FONT_DESCENT")
            {
                typoDescender = value;
            }
        }
        // Zero for both makes Parse measure the glyphs instead; a single zero does not.
        return (typoAscender, typoDescender);
    }

    // Wrapping BinaryPrimitives, not calling it: PCF has its own byte order per table,
    // and that order holds for every number in it.

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int at, bool bigEndian)
    {
        // On a truncated number every reader throws InvalidDataException and leaves at unchanged.
        if (at + 4 > data.Length)
        {
            throw new InvalidDataException("Die PCF-Tabelle bricht mitten in einer Zahl ab.");
        }

        var value = bigEndian
            ? BinaryPrimitives.ReadInt32BigEndian(data[at..])
            : BinaryPrimitives.ReadInt32LittleEndian(data[at..]);
        at += 4;
        return value;
    }

    private static int ReadInt16(ReadOnlySpan<byte> data, ref int at, bool bigEndian)
    {
        if (at + 2 > data.Length)
        {
            throw new InvalidDataException("Die PCF-Tabelle bricht mitten in einer Zahl ab.");
        }

        var value = bigEndian
            ? BinaryPrimitives.ReadInt16BigEndian(data[at..])
            : BinaryPrimitives.ReadInt16LittleEndian(data[at..]);
        at += 2;
        return value;
    }

    private static int ReadUInt16(ReadOnlySpan<byte> data, ref int at, bool bigEndian)
    {
        if (at + 2 > data.Length)
        {
            throw new InvalidDataException("Die PCF-Tabelle bricht mitten in einer Zahl ab.");
        }

        var value = bigEndian
            ? BinaryPrimitives.ReadUInt16BigEndian(data[at..])
            : BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
        at += 2;
        return value;
    }

    // ------------------------------------------------------------------ writing

    /// <summary>
    /// A PCF with properties, metrics, one bitmap per glyph, the encodings and a
    /// glyph-name table with one name per glyph.
    /// </summary>
    internal static byte[] Write(BitmapFont font)
    {
        // Throws for a null font or one without glyphs. The tables are packed back to back in a
        // fixed order, with no padding between them.
        ArgumentNullException.ThrowIfNull(font);
        if (font.Glyphs.Count == 0)
        {
            throw new ArgumentException("Die Schrift traegt keine Zeichen.", nameof(font));
        }

        var metricsTable = BuildMetricsTable(font);
        var bitmapsTable = BuildBitmapsTable(font);
        var namesTable = BuildGlyphNamesTable(font);
        var encodingsTable = BuildEncodingsTable(font);
        var propertiesTable = BuildPropertiesTable(font);

        // PROPERTIES, METRICS, BITMAPS, ENCODINGS, GLYPH_NAMES.
        var tables = new (int Type, byte[] Content)[]
        {
            (TypeProperties, propertiesTable),
            (TypeMetrics, metricsTable),
            (TypeBitmaps, bitmapsTable),
            (TypeBdfEncodings, encodingsTable),
            (TypeGlyphNames, namesTable)
        };

        using var output = new MemoryStream();

        // Header: the magic, then the table count.
        output.WriteByte(1);
        output.WriteByte((byte)'f');
        output.WriteByte((byte)'c');
        output.WriteByte((byte)'p');
        WriteI32Le(output, tables.Length);

        // Example: five tables give an 88-byte header, so the properties table starts at 88 and
        // each later table starts where the previous one ends.
        var headerSize = 8 + (tables.Length * 16);
        var offsets = new int[tables.Length];
        var offset = headerSize;
        for (var i = 0; i < tables.Length; i++)
        {
            offsets[i] = offset;
            offset += tables[i].Content.Length;
        }

        for (var i = 0; i < tables.Length; i++)
        {
            WriteI32Le(output, tables[i].Type);
            // Format 12 sets the byte-order flag, so every number after a table's little-endian
            // format word is big-endian, as the builders write them.
            WriteI32Le(output, WriteFormat);
            WriteI32Le(output, tables[i].Content.Length);
            WriteI32Le(output, offsets[i]);
        }

        foreach (var table in tables)
        {
            output.Write(table.Content);
        }

        return output.ToArray();
    }

    private static byte[] BuildMetricsTable(BitmapFont font)
    {
        using var ms = new MemoryStream();
        WriteI32Le(ms, WriteFormat);
        // The compact-metrics flag is clear in format 12, so the count is 32 bits and each glyph
        // takes 12 bytes.
        WriteI32Be(ms, font.Glyphs.Count);

        foreach (var glyph in font.Glyphs)
        {
            // What is stored is the rectangle around the ink; the origin lies at
            // (-left, +descent) inside it.
            var left = glyph.OffsetX;
            // This is the inverse of Parse. Example: Width 5, Height 7, OffsetX 1, OffsetY -2
            // store left 1, right 6, ascent 5, descent 2.
            var right = glyph.OffsetX + glyph.Width;
            var ascent = glyph.Height + glyph.OffsetY;
            var descent = -glyph.OffsetY;

            WriteI16Be(ms, left);
            WriteI16Be(ms, right);
            WriteI16Be(ms, glyph.Advance);
            WriteI16Be(ms, ascent);
            WriteI16Be(ms, descent);
            WriteI16Be(ms, 0);  // attributes
        }

        return ms.ToArray();
    }

    private static byte[] BuildBitmapsTable(BitmapFont font)
    {
        using var ms = new MemoryStream();

        // Every glyph padded to one byte per scanline.
        WriteI32Le(ms, WriteFormat);
        WriteI32Be(ms, font.Glyphs.Count);

        var paddedRows = new List<byte[]>(font.Glyphs.Count);
        var offsets = new int[font.Glyphs.Count];
        var total = 0;

        for (var i = 0; i < font.Glyphs.Count; i++)
        {
            var g = font.Glyphs[i];
            // Bytes per row, padded to one full byte.
            var paddedRow = (g.Width + 7) / 8;
            // Bits is taken as tight rows of (Width + 7) / 8 bytes. Short data leaves the rest
            // zero and excess bytes are dropped. Example: width 10, height 3 gives 6 bytes.
            var source = g.Bits.ToArray();
            var row = new byte[paddedRow * g.Height];
            Array.Copy(source, row, Math.Min(source.Length, row.Length));

            paddedRows.Add(row);
            offsets[i] = total;
            total += row.Length;
        }

        // The sizes of the four padding variants: only the one-byte variant is filled in.
        foreach (var offset in offsets)
        {
            WriteI32Be(ms, offset);
        }
        // The first size is for padding index 0, the one format 12 selects, so the reader uses
        // total.
        WriteI32Be(ms, total);
        WriteI32Be(ms, 0);
        WriteI32Be(ms, 0);
        WriteI32Be(ms, 0);

        foreach (var row in paddedRows)
        {
            ms.Write(row);
        }

        return ms.ToArray();
    }

    private static byte[] BuildGlyphNamesTable(BitmapFont font)
    {
        using var ms = new MemoryStream();
        WriteI32Le(ms, WriteFormat);
        WriteI32Be(ms, font.Glyphs.Count);

        var pool = new List<byte>();
        var indices = new int[font.Glyphs.Count];
        for (var i = 0; i < font.Glyphs.Count; i++)
        {
            // A missing name is written as, for example, "glyph7", so every glyph has a name.
            var name = font.Glyphs[i].Name ?? $"glyph{i}";
            indices[i] = pool.Count;
            pool.AddRange(Encoding.Latin1.GetBytes(name));
            pool.Add(0);
        }

        foreach (var index in indices)
        {
            WriteI32Be(ms, index);
        }

        WriteI32Be(ms, pool.Count);
        ms.Write(pool.ToArray());
        return ms.ToArray();
    }

    /// <summary>
    /// A properties table holding FONT_ASCENT and FONT_DESCENT as integer properties.
    /// </summary>
    private static byte[] BuildPropertiesTable(BitmapFont font)
    {
        using var ms = new MemoryStream();
        WriteI32Le(ms, WriteFormat);
        WriteI32Be(ms, 2);   // the property count

        var pool = new List<byte>();
        // nameAscent is 0 and nameDescent 12: the eleven letters of FONT_ASCENT plus its NUL.
        var nameAscent = pool.Count;
        pool.AddRange(Encoding.Latin1.GetBytes("FONT_ASCENT"));
        pool.Add(0);
        var nameDescent = pool.Count;
        pool.AddRange(Encoding.Latin1.GetBytes("FONT_DESCENT"));
        pool.Add(0);

        // name offset:4  isString:1  value:4 - twice
        WriteI32Be(ms, nameAscent);
        ms.WriteByte(0);   // an integer property
        WriteI32Be(ms, font.Ascent);
        WriteI32Be(ms, nameDescent);
        ms.WriteByte(0);
        WriteI32Be(ms, font.Descent);

        // The nine-byte property records are padded to a multiple of four.
        var pad = (4 - ((2 * 9) % 4)) % 4;
        // Two records take 18 bytes, so two zero bytes bring the pool size to a four-byte
        // boundary.
        for (var i = 0; i < pad; i++)
        {
            ms.WriteByte(0);
        }

        WriteI32Be(ms, pool.Count);
        ms.Write(pool.ToArray());

        return ms.ToArray();
    }

    private static void WriteI32Le(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, value);
        s.Write(b);
    }

    private static void WriteI32Be(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        s.Write(b);
    }

    private static void WriteI16Be(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[2];
        // The cast keeps only the low 16 bits, so values outside -32768..32767 wrap.
        BinaryPrimitives.WriteInt16BigEndian(b, (short)value);
        s.Write(b);
    }
}

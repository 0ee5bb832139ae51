/*
 * Converts between a BitmapFont and a byte container that starts with a section table. Deserialize
 * reads the table, requires the metrics and bitmap sections, reads names, codepoints and
 * ASCENT/DESCENT properties when present, and joins them by glyph index into BitmapGlyph records.
 * Serialize builds five section bodies, then writes a four-byte signature, the section count, one
 * 16-byte record per section and the bodies back to back. Each section body begins with a
 * little-endian flags word whose bits choose byte order, bit order, metric size and row padding
 * for the rest of that body. BuildWidths, BuildData, BuildNames and BuildVariables all write flags
 * 12, which means big-endian with the most significant bit first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

/// <summary>
/// Reads and writes bitmap fonts in the binary 'fcp' container format.
/// </summary>
internal static partial class BitmapFontSerializer
{
    #region CONSTANTS

    /// <summary>
    /// FindSection matches section tags by equality and takes the first record that carries the
    /// requested tag.
    /// </summary>
    private const int TAG_PROPERTIES = 1;
    private const int TAG_METRICS = 4;
    private const int TAG_BITMAPS = 8;
    private const int TAG_CODEPOINT = 32;
    private const int TAG_NAME = 128;

    /// <summary>
    /// These bits are read from the first word of a section. 4 makes every later multi-byte value
    /// big-endian, 8 keeps bitmap bytes unreversed, and 256 switches metrics to five-byte records
    /// with a 16-bit count.
    /// </summary>
    private const int FLAG_BIG_ENDIAN = 4;
    private const int FLAG_MSB_FIRST = 8;
    private const int FLAG_COMPACT_METRICS = 256;

    /// <summary>
    /// The low two bits pick a row padding of 1, 2, 4 or 8 bytes, and bits 4 and 5 pick the scan
    /// unit the same way. For example, 0x20 gives (32 &gt;&gt; 4) = 2, so the scan unit is 1
    /// &lt;&lt; 2 = 4 bytes.
    /// </summary>
    private const int GLYPH_PAD_MASK = 3;
    private const int SCAN_UNIT_MASK = 48;

    private const int GLYPH_METRICS_SIZE = 12;   // 6 * int16

    /// <summary>
    /// Caps the glyph counts in the metrics, bitmap and name sections, so products such as n * 4
    /// stay far below int overflow.
    /// </summary>
    private const int MAX_GLYPHS = 200000;

    #endregion CONSTANTS

    #region IMPORT

    /// <summary>
    /// Requires the metrics and bitmap sections; the other sections are optional and fall back to
    /// empty maps, null names or zero dimensions. Bad table or section bounds throw
    /// InvalidDataException.
    /// </summary>
    internal static BitmapFont Deserialize(ReadOnlySpan<byte> data)
    {
        if (data.Length < 8) throw new InvalidDataException("sectiontable must be at least 8 bytes");

        // The first four bytes are never inspected here; the section count sits at offset 4.
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4));
        if (count <= 0 || count > 64) throw new InvalidDataException($"toc_count_cannot_be_coun_is {count}");
        // Each table record is four little-endian int32 values: tag, checksum, length, offset.
        // With 64 records the header needs 8 + 1024 bytes.
        if (data.Length < 8 + count * 16) throw new InvalidDataException("toctoo_small");

        TableRecord[] toc = new TableRecord[count];
        for (int i = 0; i < count; i++)
        {
            int e = 8 + i * 16;
            toc[i] = new TableRecord(
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(e)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(e + 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(e + 8)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(e + GLYPH_METRICS_SIZE)));
        }
        // Metrics are parsed first because bitmap decoding takes each glyph's width and height
        // from them.
        ReadOnlySpan<byte> widthSection = RequireSection(toc, TAG_METRICS, data);
        GlyphMetrics[] metrics = ParseWidths(data, widthSection);

        ReadOnlyMemory<byte>[] bitmaps =
            ParseDataWithWidths(data, RequireSection(toc, TAG_BITMAPS, data), metrics);

        // FindSection returns an empty span for an absent tag, and each of these parsers then
        // returns an empty result.
        string[] names = ParseStrings(data, FindSection(toc, TAG_NAME, data));
        Dictionary<int, int> unicodeMap = ParseCodepoints(data, FindSection(toc, TAG_CODEPOINT, data), metrics.Length);
        (int ascent, int descent) = ParseDimensions(data, FindSection(toc, TAG_PROPERTIES, data));

        List<BitmapGlyph> glyphs = new(metrics.Length);
        for (int i = 0; i < metrics.Length; i++)
        {
            GlyphMetrics m = metrics[i];
            // For stored MinX 1, MaxX 6, MinY 5, MaxY 2 this gives width 5, height 7 and OffsetY
            // -2, the inverse of what BuildWidths writes.
            int width = m.MaxX - m.MinX;
            int height = m.MinY + m.MaxY;
            if (width < 0) width = 0;
            if (height < 0) height = 0;

            int codepoint;
            unicodeMap.TryGetValue(i, out codepoint);
            glyphs.Add(new BitmapGlyph(
                unicodeMap.ContainsKey(i) ? codepoint : -1,
                i < names.Length ? names[i] : null,
                width,
                height,
                m.MinX,
                -m.MaxY,
                m.Advance,
                i < bitmaps.Length ? bitmaps[i] : ReadOnlyMemory<byte>.Empty));
        }

        // Used only when the properties section is absent or holds neither value. Ascent is the
        // highest glyph top above the baseline and descent is the deepest glyph bottom below it.
        if (ascent == 0 && descent == 0 && glyphs.Count > 0)
        {
            ascent = glyphs.Max(g => g.Height + g.OffsetY);
            descent = glyphs.Max(g => -g.OffsetY);
        }
        // Line height is ascent + descent, and the font name is left empty.
        return new BitmapFont(string.Empty, ascent + descent, ascent, descent, glyphs);
    }

    /// <summary>
    /// Returns the full content of the section for <paramref name="tag"/>
    /// </summary>
    private static ReadOnlySpan<byte> RequireSection(TableRecord[] toc, int tag, ReadOnlySpan<byte> s)
    {
        ReadOnlySpan<byte> result = FindSection(toc, tag, s);
        if (result.IsEmpty) throw new InvalidDataException($"die Section konnte nicht gefunden werden: 0x{tag:X2}");
        return result;
    }
    private static ReadOnlySpan<byte> FindSection(TableRecord[] toc, int tag, ReadOnlySpan<byte> s)
    {
        foreach (TableRecord e in toc)
        {
            if (e.Tag != tag) continue;
            // The long sum keeps a large offset plus length from wrapping past the check. The
            // 4-byte minimum ensures every parser can read its flags word.
            if (e.Offset < 0 || e.Length < 4 || (long)e.Offset + e.Length > s.Length)
                throw new InvalidDataException($"section 0x{tag:X2} corrupt");
            return s.Slice(e.Offset, e.Length);
        }
        return default;
    }

    private static GlyphMetrics[] ParseWidths(ReadOnlySpan<byte> all, ReadOnlySpan<byte> sec)
    {
        int hdr = BinaryPrimitives.ReadInt32LittleEndian(sec);
        bool be = (hdr & FLAG_BIG_ENDIAN) != 0;
        int pos = 4;
        int n;
        // Compact sections store the glyph count as int16; otherwise the count is int32, read in
        // the byte order chosen by the flags.
        if ((hdr & FLAG_COMPACT_METRICS) != 0) n = ReadI16(sec, ref pos, be);
        else n = ReadI32(sec, ref pos, be);

        if (n < 0 || n > MAX_GLYPHS) throw new InvalidDataException($"Glyphen anzahl: {n} ist falsch");
        GlyphMetrics[] result = new GlyphMetrics[n];

        for (int i = 0; i < n; i++)
        {
            if ((hdr & FLAG_COMPACT_METRICS) != 0)
            {
                // Compact records are five bytes, each biased by 128. For example, 0x85 reads as 5
                // and 0x7E reads as -2.
                if (pos + 5 > sec.Length) throw new InvalidDataException("width data corrupt");
                result[i] = new GlyphMetrics(
                    MinX: sec[pos] - 128,
                    MaxX: sec[pos + 1] - 128,
                    Advance: sec[pos + 2] - 128,
                    MinY: sec[pos + 3] - 128,
                    MaxY: sec[pos + 4] - 128);
                pos += 5;
            }
            else
            {
                // Full records are six int16 values (12 bytes). The five values are read in the
                // order MinX, MaxX, Advance, MinY, MaxY.
                if (pos + GLYPH_METRICS_SIZE > sec.Length) throw new InvalidDataException("width data corrupt");
                result[i] = new GlyphMetrics(
                    ReadI16(sec, ref pos, be),
                    ReadI16(sec, ref pos, be),
                    ReadI16(sec, ref pos, be),
                    ReadI16(sec, ref pos, be),
                    ReadI16(sec, ref pos, be));
                // Skips the sixth int16, which BuildWidths writes as zero.
                pos += 2;
            }
        }
        return result;
    }

    /// <summary>
    /// Parses the bitmap section.
    /// Each glyph is returned with (width + 7) / 8 bytes per scanline, rows concatenated. Source rows are padded as the format flags say.
    /// Bytes are bit-reversed unless the most significant bit comes first.
    /// </summary>
    private static ReadOnlyMemory<byte>[] ParseDataWithWidths(ReadOnlySpan<byte> all,
        ReadOnlySpan<byte> sec, GlyphMetrics[] metrics)
    {
        int hdr = BinaryPrimitives.ReadInt32LittleEndian(sec);
        bool be = (hdr & FLAG_BIG_ENDIAN) != 0;
        bool msbFirst = (hdr & FLAG_MSB_FIRST) != 0;

        int twoBits = hdr & GLYPH_PAD_MASK;
        // perByte is the row padding in bytes, and depth is the scan-unit size in bytes used by
        // BitmapBytePos.
        int perByte = 1 << twoBits;                 // 1/2/4/8
        int depth = 1 << ((hdr & SCAN_UNIT_MASK) >> 4);
        int pos = 4;
        int n = ReadI32(sec, ref pos, be);

        if (n < 0 || n > MAX_GLYPHS) throw new InvalidDataException("invalid glyphcount:" + n);
        // Covers n glyph offsets plus the four int32 bitmap sizes that follow them.
        if (pos + n * 4 + 16 > sec.Length) throw new InvalidDataException("dataTable corrupt");

        int[] offsets = new int[n];
        for (int i = 0; i < n; i++) offsets[i] = ReadI32(sec, ref pos, be);

        int[] hdrs = new int[4];    // bitmap size per padding
        for (int i = 0; i < 4; i++) hdrs[i] = ReadI32(sec, ref pos, be);

        int bitmapBase = pos;
        // The size that matches the section's padding selector is used. A negative size, or one
        // that overruns the section, is replaced by everything left in the section.
        int bitmapLen = hdrs[twoBits];
        if (bitmapLen < 0 || bitmapBase + bitmapLen > sec.Length) bitmapLen = sec.Length - bitmapBase;
        ReadOnlySpan<byte> bitmapBlock = sec.Slice(bitmapBase, bitmapLen);

        // Glyphs beyond the shorter of the bitmap count and the metrics count get no entry;
        // Deserialize later gives them empty bits.
        ReadOnlyMemory<byte>[] result = new ReadOnlyMemory<byte>[Math.Min(n, metrics.Length)];
        // Running budget: the sum of all glyph sizes must fit the block, no matter what the
        // per-glyph offsets say.
        long remainingBitmapBytes = bitmapBlock.Length;
        for (int i = 0; i < result.Length; i++)
        {
            GlyphMetrics gm = metrics[i];
            int w = Math.Max(0, gm.MaxX - gm.MinX);
            int h = Math.Max(0, gm.MinY + gm.MaxY);

            // body empty gliph
            if (w == 0 || h == 0)
            {
                result[i] = ReadOnlyMemory<byte>.Empty;
                continue;
            }

            // Source rows are padded to whole perByte units, while output rows are tight. For w =
            // 10 with 4-byte padding, rowStride is (10 + 31) / 32 * 4 = 4 and dataStride is 2.
            int rowStride = (w + perByte * 8 - 1) / (perByte * 8) * perByte;    // bytes per row in bitmap      
            int dataStride = (w + 7) / 8;                                       // bytes pro zeile in Ausgabe
            long glyphBytes = (long)rowStride * h;
            if (glyphBytes > remainingBitmapBytes) throw new InvalidDataException("bitmap data corrupt");
            remainingBitmapBytes -= glyphBytes;
            byte[] dataBytes = new byte[dataStride * h];

            ReadOnlySpan<byte> src = bitmapBlock;
            int charOff = offsets[i];

            for (int y = 0; y < h; y++)
            {
                for (int byteIdx = 0; byteIdx < dataStride; byteIdx++)
                {
                    int srcIdx = charOff + y * rowStride + BitmapBytePos(byteIdx, rowStride, depth, be);
                    // Bytes that fall outside the block are skipped and stay zero.
                    if (srcIdx < 0 || srcIdx >= src.Length) continue;
                    byte b = src[srcIdx];
                    // Output bytes always hold the leftmost pixel in the high bit, so LSB-first
                    // data is bit-reversed.
                    dataBytes[y * dataStride + byteIdx] = msbFirst ? b : Reverse(b);

                }
            }
            result[i] = dataBytes;
        }
        return result;
    }

    /// <summary>
    /// Byte position inside a row; for little-endian data with a scan unit of more than one byte
    /// the bytes inside each unit of <paramref name="unit"/> bytes are swapped.
    /// </summary>
    private static int BitmapBytePos(int index, int rowStride, int unit, bool bigEndian)
    {
        // For a little-endian 4-byte unit, index 1 maps to 0 * 4 + 3 - 1 = 2. A swapped position
        // at or past rowStride falls back to the unswapped index.
        if (unit <= 1 | bigEndian) return index;
        int word = index / unit;                      // Wortindex
        int inWord = index % unit;                    // byte in einem wort
        int swapped = word * unit + unit - 1 - inWord;
        return swapped < rowStride ? swapped : index;
    }

    private static byte Reverse(byte value)
    {
        int result = 0;
        // Reverses bit order, for example 0x06 (00000110) becomes 0x60 (01100000).
        for (int bit = 0; bit < 8; bit++) result = (result << 1) | ((value >> bit) & 1);
        return (byte)result;
    }

    private static Dictionary<int, int> ParseCodepoints(ReadOnlySpan<byte> all, ReadOnlySpan<byte> sec, int glyphCount)
    {
        Dictionary<int, int> map = new Dictionary<int, int>();
        if (sec.IsEmpty) return map;
        bool be = (BinaryPrimitives.ReadInt32LittleEndian(sec) & FLAG_BIG_ENDIAN) != 0;
        int pos = 4;
        // Needs ten bytes for minCol, maxCol, minRow, maxRow and a fifth int16 that is read and
        // ignored. A short or inverted header yields an empty map rather than an error.
        if (pos + 10 > sec.Length) return map;
        int minCol = ReadI16(sec, ref pos, be), maxCol = ReadI16(sec, ref pos, be), minRow = ReadI16(sec, ref pos, be), maxRow = ReadI16(sec, ref pos, be);
        ReadI16(sec, ref pos, be);
        if (maxCol < minCol || maxRow < minRow) return map;
        int cols = (maxCol - minCol) + 1, rows = (maxRow - minRow) + 1;
        long total = (long)cols * rows;
        // The grid is capped at 131072 cells. A truncated grid returns the entries read so far.
        if (total <= 0L || total > 131072L) return map;
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < cols; col++)
            {
                if (pos + 2 > sec.Length) return map;
                int glyph = ReadU16(sec, ref pos, be);
                // Cells holding 65535, or an index that is not a parsed glyph, are skipped.
                if (glyph != 65535 && glyph < glyphCount)
                {
                    // When both row bounds are 0 the codepoint is minCol + col. Otherwise the row
                    // and column bytes combine, for example row 0x01 and column 0x21 give 0x0121.
                    int codepoint = (minRow == 0 && maxRow == 0) ? minCol + col : ((((minRow + row) & 255) << 8) | ((minCol + col) & 255));
                    // TryAdd keeps the first codepoint found for a glyph when several cells point
                    // to it.
                    map.TryAdd(glyph, codepoint);
                }
            }
        return map;
    }

    private static string[] ParseStrings(ReadOnlySpan<byte> all, ReadOnlySpan<byte> sec)
    {
        if (sec.IsEmpty) return Array.Empty<string>();
        bool be = (BinaryPrimitives.ReadInt32LittleEndian(sec) & FLAG_BIG_ENDIAN) != 0;
        int pos = 4;
        int count = ReadI32(sec, ref pos, be);
        // Needs room for the offsets and the pool size; otherwise no names are returned.
        if (count < 0 || count > MAX_GLYPHS || pos + count * 4 + 4 > sec.Length) return Array.Empty<string>();
        int[] offsets = new int[count];
        for (int i = 0; i < count; i++) offsets[i] = ReadI32(sec, ref pos, be);
        int poolSize = ReadI32(sec, ref pos, be);
        if (poolSize < 0 || pos + poolSize > sec.Length) poolSize = sec.Length - pos;
        ReadOnlySpan<byte> pool = sec.Slice(pos, poolSize);
        string[] names = new string[count];
        for (int i = 0; i < count; i++)
        {
            int start = offsets[i];
            // Names run to a NUL or to the pool end. An offset outside the pool leaves that entry
            // null.
            if (start >= 0 && start < pool.Length)
            {
                int end = start;
                while (end < pool.Length && pool[end] != 0) end++;
                names[i] = Encoding.Latin1.GetString(pool.Slice(start, end - start));
            }
        }
        return names;
    }

    private static (int, int) ParseDimensions(ReadOnlySpan<byte> all, ReadOnlySpan<byte> sec)
    {
        if (sec.IsEmpty) return (0, 0);
        bool be = (BinaryPrimitives.ReadInt32LittleEndian(sec) & FLAG_BIG_ENDIAN) != 0;
        int pos = 4;
        int count = ReadI32(sec, ref pos, be);
        // Each property is 9 bytes: int32 name offset, one string-flag byte, int32 value.
        if (count < 0 || count > 4096 || pos + count * 9 > sec.Length) return (0, 0);
        (int nameOffset, bool isString, int value)[] props = new (int, bool, int)[count];
        for (int i = 0; i < count; i++)
        {
            int nameOffset = ReadI32(sec, ref pos, be);
            bool isString = sec[pos] != 0;
            pos++;
            int value = ReadI32(sec, ref pos, be);
            props[i] = (nameOffset, isString, value);
        }
        // Pads the property list to a multiple of four. For 2 properties, 18 % 4 = 2, so 2 bytes
        // are skipped, which matches BuildVariables.
        int padding = (4 - count * 9 % 4) % 4;
        pos += padding;
        if (pos + 4 > sec.Length) return (0, 0);
        int poolSize = ReadI32(sec, ref pos, be);
        if (poolSize < 0 || pos + poolSize > sec.Length) poolSize = sec.Length - pos;
        ReadOnlySpan<byte> pool = sec.Slice(pos, poolSize);
        int ascent = 0, descent = 0;
        foreach ((int idx, bool isStringValue, int propValue) in props)
        {
            // Only non-string properties named ASCENT or DESCENT are used; if a name repeats, the
            // later value wins.
            if (isStringValue || idx < 0 || idx >= pool.Length) continue;
            int end = idx;
            while (end < pool.Length && pool[end] != 0) end++;
            string name = Encoding.Latin1.GetString(pool.Slice(idx, end - idx));
            if (name == "ASCENT") ascent = propValue;
            else if (name == "DESCENT") descent = propValue;
        }
        return (ascent, descent);
    }

    private static int ReadI32(ReadOnlySpan<byte> data, ref int pos, bool bigEndian)
    {
        // Every reader checks bounds, advances pos by the value's size and throws
        // InvalidDataException on truncation.
        if (pos + 4 > data.Length) throw new InvalidDataException("unexpected end");
        ReadOnlySpan<byte> span = data.Slice(pos);
        pos = pos + 4;
        if (!bigEndian) return BinaryPrimitives.ReadInt32LittleEndian(span);
        return BinaryPrimitives.ReadInt32BigEndian(span);
    }
    private static int ReadI16(ReadOnlySpan<byte> data, ref int pos, bool bigEndian)
    {
        if (pos + 2 > data.Length) throw new InvalidDataException("unexpected end");
        ReadOnlySpan<byte> span = data.Slice(pos);
        pos = pos + 2;
        if (!bigEndian) return BinaryPrimitives.ReadInt16LittleEndian(span);
        return BinaryPrimitives.ReadInt16BigEndian(span);
    }
    private static int ReadU16(ReadOnlySpan<byte> data, ref int pos, bool bigEndian)
    {
        if (pos + 2 > data.Length) throw new InvalidDataException("unexpected end");
        ReadOnlySpan<byte> span = data.Slice(pos);
        pos = pos + 2;
        if (!bigEndian) return BinaryPrimitives.ReadUInt16LittleEndian(span);
        return BinaryPrimitives.ReadUInt16BigEndian(span);
    }

    #endregion IMPORT

    #region EXPORT

    /// <summary>
    /// Throws on a null font or a font with no glyphs. Sections are laid out in the order of the
    /// array below, with offsets computed from body lengths before anything is written.
    /// </summary>
    internal static byte[] Serialize(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font, $"font");
        if (font.Glyphs.Count == 0) throw new ArgumentException("there are no gliphs inside the font!", nameof(font));

        byte[] width = BuildWidths(font);
        byte[] data = BuildData(font);
        byte[] names = BuildNames(font);
        byte[] vars = BuildVariables(font);
        byte[] cps = BuildCodepoints(font);

        (int tag, byte[] body)[] sections =
        {
            (TAG_PROPERTIES, vars),
            (TAG_METRICS, width),
            (TAG_BITMAPS, data),
            (TAG_CODEPOINT, cps),
            (TAG_NAME, names),
        };

        using MemoryStream r = new();
        // A four-byte signature that Deserialize skips.
        r.WriteByte(1);
        r.WriteByte((byte)'f');
        r.WriteByte((byte)'c');
        r.WriteByte((byte)'p');

        WriteI32(r, sections.Length);

        // Bodies start right after the header and the 16-byte records: 8 + 5 * 16 = 88 for the
        // first one.
        int offset = 8 + sections.Length * 16;
        int[] offsets = new int[sections.Length];
        int pos = offset;
        for (int i = 0; i < sections.Length; i++)
        {
            offsets[i] = pos;
            pos += sections[i].body.Length;
        }

        for (int i = 0; i < sections.Length; i++)
        {
            WriteI32(r, sections[i].tag);
            // This is the field Deserialize reads as Checksum; it is not validated on import.
            WriteI32(r, 12);
            WriteI32(r, sections[i].body.Length);
            WriteI32(r, offsets[i]);
        }
        foreach ((int, byte[]) x in sections) r.Write(x.Item2);

        return r.ToArray();
    }

    private static byte[] BuildWidths(BitmapFont font)
    {
        using MemoryStream sm = new();
        // The flags word is little-endian as the reader expects, and 12 sets the big-endian and
        // MSB-first bits, so the values after it are written big-endian.
        WriteI32(sm, 12);
        WriteInt32Be(sm, font.Glyphs.Count);

        foreach (BitmapGlyph g in font.Glyphs)
        {
            // Writes MinX = OffsetX, MaxX = OffsetX + Width, MinY = Height + OffsetY and MaxY =
            // -OffsetY, so Deserialize's width and height formulas recover Width and Height.
            int w = g.OffsetX;
            int x = g.OffsetX + g.Width;
            int y = g.Height + g.OffsetY;
            int z = -g.OffsetY;

            WriteI16(sm, w);
            WriteI16(sm, x);
            WriteI16(sm, g.Advance);
            WriteI16(sm, y);
            WriteI16(sm, z);
            // Sixth int16 fills the 12-byte full record.
            WriteI16(sm, 0);
        }
        return sm.ToArray();
    }


    private static byte[] BuildData(BitmapFont f)
    {
        using MemoryStream sm = new();
        WriteI32(sm, 12);
        WriteInt32Be(sm, f.Glyphs.Count);

        List<byte[]> rows = new(f.Glyphs.Count);
        int cursor = 0;
        int[] offsets = new int[f.Glyphs.Count];

        for (int i = 0; i < f.Glyphs.Count; i++)
        {
            BitmapGlyph g = f.Glyphs[i];
            // Flags 12 give 1-byte padding, so the stored stride matches the reader's rowStride.
            // Bits longer than stride * Height are cut, and shorter bits are zero-filled.
            int stride = (g.Width + 7) / 8;
            byte[] row = g.Bits.ToArray();
            byte[] buf = new byte[stride * g.Height];
            Array.Copy(row, buf, Math.Min(row.Length, buf.Length));

            rows.Add(buf);
            // Offsets are relative to the start of the bitmap block, not the section.
            offsets[i] = cursor;
            cursor += buf.Length;
        }

        foreach (int off in offsets) WriteInt32Be(sm, off);
        // The first of the four sizes is the one used for padding selector 0; the others are zero.
        WriteInt32Be(sm, cursor);
        WriteInt32Be(sm, 0);
        WriteInt32Be(sm, 0);
        WriteInt32Be(sm, 0);
        foreach (byte[] row in rows) sm.Write(row);

        return sm.ToArray();
    }

    private static byte[] BuildNames(BitmapFont font)
    {
        using MemoryStream ms = new();
        WriteI32(ms, 12);
        WriteInt32Be(ms, font.Glyphs.Count);
        List<byte> pool = new();
        int[] offs = new int[font.Glyphs.Count];
        for (int i = 0; i < font.Glyphs.Count; i++)
        {
            // An unnamed glyph gets its decimal index, for example glyph 65 becomes "U+65".
            string name = font.Glyphs[i].Name ?? $"U+{i}";
            offs[i] = pool.Count;
            pool.AddRange(Encoding.Latin1.GetBytes(name));
            pool.Add(0);
        }
        foreach (int o in offs) WriteInt32Be(ms, o);
        WriteInt32Be(ms, pool.Count);
        ms.Write(pool.ToArray());
        return ms.ToArray();
    }


    private static byte[] BuildVariables(BitmapFont font)
    {
        using MemoryStream ms = new();
        WriteI32(ms, 12);
        // Two properties are written, with ASCENT at pool offset 0 and DESCENT at offset 7.
        WriteInt32Be(ms, 2);

        List<byte> pool = new();
        int asc = pool.Count;
        pool.AddRange(Encoding.Latin1.GetBytes("ASCENT"));
        pool.Add(0);
        int desc = pool.Count;
        pool.AddRange(Encoding.Latin1.GetBytes("DESCENT"));
        pool.Add(0);

        WriteInt32Be(ms, asc);
        ms.WriteByte(0);
        WriteInt32Be(ms, font.Ascent);
        WriteInt32Be(ms, desc);
        ms.WriteByte(0);
        WriteInt32Be(ms, font.Descent);
        // Two zero bytes pad the 18 bytes of properties to 20, matching the padding rule in
        // ParseDimensions.
        const int Padding = 2;
        for (int i = 0; i < Padding; i++) ms.WriteByte(0);

        WriteInt32Be(ms, pool.Count);
        ms.Write(pool.ToArray());
        return ms.ToArray();
    }

    private static void WriteI32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        stream.Write(buffer);
    }
    private static void WriteInt32Be(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }
    /// <summary>
    /// The value is written big-endian after a cast to short, so values outside the int16 range
    /// keep only their low 16 bits in the default unchecked context.
    /// </summary>
    private static void WriteI16(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteInt16BigEndian(buffer, (short)value);
        stream.Write(buffer);
    }

    #endregion EXPORT

    #region TYPES

    /// <summary>
    /// One 16-byte section-table entry, with fields in the on-disk order.
    /// </summary>
    private readonly record struct TableRecord(int Tag, int Checksum, int Length, int Offset);

    /// <summary>
    /// Metric fields keep the on-disk order. Height is MinY + MaxY and OffsetY is -MaxY.
    /// </summary>
    private readonly record struct GlyphMetrics(int MinX, int MaxX, int Advance, int MinY, int MaxY);

    #endregion TYPES
}

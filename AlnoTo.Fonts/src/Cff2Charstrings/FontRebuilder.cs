/*
 * Reads metric words and table offsets from a source font once, serves per-glyph advance widths,
 * side bearings and outlines from its bytes, and writes a new font in which three tables are
 * replaced. BuildFont joins the caller's glyph byte arrays with even padding, derives the offset
 * table and its entry size from the total length, and rebuilds the metrics table. It then copies
 * the remaining source tables, leaving out a fixed set and patching two header words. The tables
 * are sorted by tag and passed to AssembleFont, which writes the directory, the 4-byte-aligned
 * data and the checksums. Each array given to BuildFont needs at least GlyphCount entries.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cff2Charstrings;

/// <summary>
/// Reads glyph outlines and horizontal metrics from a TrueType font and writes a new
/// SFNT blob in which the glyf, loca and hmtx tables are rebuilt from replacement data.
/// Other tables are copied as they are, except for a fixed set that is dropped.
/// </summary>
internal sealed class FontRebuilder {
    private readonly AlnoTo.Fonts.TrueTypeFont _font;
    /// <summary>
    /// Offsets into the source bytes are read once and reused by every lookup; the getters return 0
    /// rather than read when an offset is below zero.
    /// </summary>
    private readonly int _glyfOffset;
    private readonly int _locaOffset;
    private readonly int _hmtxOffset;
    private readonly int _numberOfHMetrics;
    private readonly bool _locaLong;
    private readonly int _numGlyphs;

    public int GlyphCount => _numGlyphs;

    public FontRebuilder(AlnoTo.Fonts.TrueTypeFont font) {
        _font = font;
        ReadOnlySpan<byte> data = font.Bytes.Span;
        int length;
        font.TryGetTable(Resources.Messages.hW(), out _glyfOffset, out length);
        font.TryGetTable(Resources.Messages.hw(), out _locaOffset, out length);
        font.TryGetTable(Resources.Messages.Bz(), out _hmtxOffset, out length);
        font.TryGetTable(Resources.Messages.BY(), out int headOffset, out length);
        font.TryGetTable(Resources.Messages.By(), out int hheaOffset, out length);
        font.TryGetTable(Resources.Messages.BZ(), out int maxpOffset, out length);
        // A word of 1 at byte 50 of this table selects 32-bit offset entries; any other value, or
        // a negative offset, selects 16-bit entries that store half the byte offset.
        _locaLong = headOffset >= 0 && ReadUInt16(data, headOffset + 50) == 1;
        // The count at byte 34 bounds the full metric records; zero makes GetAdvanceWidth return 0
        // for every glyph.
        _numberOfHMetrics = hheaOffset < 0 ? 0 : ReadUInt16(data, hheaOffset + 34);
        // This count becomes GlyphCount, which sets the loop lengths and array sizes in BuildFont
        // and BuildHmtx.
        _numGlyphs = maxpOffset < 0 ? 0 : ReadUInt16(data, maxpOffset + 4);
    }

    public int GetAdvanceWidth(int glyphId) {
        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (_hmtxOffset < 0 || _numberOfHMetrics == 0) {
            return 0;
        }
        // Glyphs past the last full record reuse its advance: with 3 records, glyph 5 reads record
        // 2 at byte 8.
        int index = glyphId < _numberOfHMetrics ? glyphId : _numberOfHMetrics - 1;
        return ReadUInt16(data, _hmtxOffset + index * 4);
    }

    public int GetLeftSideBearing(int glyphId) {
        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (_hmtxOffset < 0) {
            return 0;
        }
        // Past the full records the table holds bare 2-byte bearings: with 3 records, glyph 5
        // reads at byte 12 + (5 - 3) * 2 = 16.
        if (glyphId >= _numberOfHMetrics) {
            return (short)ReadUInt16(data, _hmtxOffset + _numberOfHMetrics * 4 + (glyphId - _numberOfHMetrics) * 2);
        }
        // Inside a full record the bearing follows the 2-byte advance and is read as signed.
        return (short)ReadUInt16(data, _hmtxOffset + glyphId * 4 + 2);
    }

    /// <summary>
    /// Returns offsets relative to the outline table, taken from this glyph's entry and the next,
    /// so the offset table holds one more entry than there are glyphs.
    /// </summary>
    private (int Start, int End) GetGlyphRange(int glyphId) {
        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (_locaLong) {
            return ((int)ReadUInt32(data, _locaOffset + glyphId * 4), (int)ReadUInt32(data, _locaOffset + (glyphId + 1) * 4));
        }
        // Short entries store half the offset: stored values 500 and 520 give bytes 1000 to 1040.
        return (ReadUInt16(data, _locaOffset + glyphId * 2) * 2, ReadUInt16(data, _locaOffset + (glyphId + 1) * 2) * 2);
    }

    public Glyph GetGlyph(int glyphId) {
        (int start, int end) = GetGlyphRange(glyphId);
        // An empty or inverted range has no outline bytes, so only the advance width is passed on.
        if (end <= start) {
            return Glyph.CreateUniform(GetAdvanceWidth(glyphId));
        }
        return Glyph.Parse(_font.Bytes.Span, _glyfOffset + start, GetAdvanceWidth(glyphId), GetLeftSideBearing(glyphId));
    }

    public byte[] BuildFont(byte[][] glyphs, int[] advanceWidths, int[] leftSideBearings) {
        ReadOnlySpan<byte> source = _font.Bytes.Span;
        using (MemoryStream glyfStream = new MemoryStream()) {
            // The extra slot holds the end offset of the last glyph, which the offset table needs
            // as its closing entry.
            int[] offsets = new int[GlyphCount + 1];
            for (int i = 0; i < GlyphCount; i++) {
                offsets[i] = (int)glyfStream.Length;
                glyfStream.Write(glyphs[i]);
                // Padding each glyph to an even length keeps every offset even, so halving it for
                // short entries loses nothing.
                if ((glyfStream.Length & 1L) != 0L) {
                    glyfStream.WriteByte(0);
                }
            }
            offsets[GlyphCount] = (int)glyfStream.Length;
            byte[] glyfData = glyfStream.ToArray();
            // Short entries reach at most 65535 * 2 = 131070; the total is even, so anything above
            // 131071 is at least 131072 and needs 32-bit entries.
            bool longLoca = offsets[GlyphCount] > 131071;
            byte[] locaData = BuildLoca(offsets, longLoca);
            byte[] hmtxData = BuildHmtx(advanceWidths, leftSideBearings);

            HashSet<string> droppedTables = new HashSet<string>(StringComparer.Ordinal) {
                Resources.Messages.RY(), Resources.Messages.RZ(), Resources.Messages.Bs(), Resources.Messages.SA(),
                Resources.Messages.Sa(), Resources.Messages.rk(), Resources.Messages.SB()
            };
            ushort numTables = ReadUInt16(source, 4);
            List<(string, byte[])> tables = new List<(string, byte[])>();
            for (int i = 0; i < numTables; i++) {
                // Directory records follow the 12-byte header and are 16 bytes each: tag,
                // checksum, offset, length.
                int entry = 12 + i * 16;
                string tag = Encoding.ASCII.GetString(source.Slice(entry, 4));
                if (droppedTables.Contains(tag)) {
                    continue;
                }
                int offset = (int)ReadUInt32(source, entry + 8);
                int length = (int)ReadUInt32(source, entry + 12);
                byte[] table;
                if (tag == Resources.Messages.hW()) {
                    table = glyfData;
                } else if (tag == Resources.Messages.hw()) {
                    table = locaData;
                } else if (tag == Resources.Messages.Bz()) {
                    table = hmtxData;
                } else {
                    table = source.Slice(offset, length).ToArray();
                }
                // The word at byte 50 is set to match the entry size BuildLoca used, so the
                // rebuilt offset table is read correctly.
                if (tag == Resources.Messages.BY()) {
                    table = (byte[])table.Clone();
                    BinaryPrimitives.WriteInt16BigEndian(table.AsSpan(50), (short)(longLoca ? 1 : 0));
                } else if (tag == Resources.Messages.By()) {
                    table = (byte[])table.Clone();
                    BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(34), (ushort)GlyphCount);
                }
                tables.Add((tag, table));
            }
            // Ordinal comparison gives the directory ascending tag order by character code.
            tables.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
            return AssembleFont(source, tables);
        }
    }

    /// <summary>
    /// Writes one 4-byte record per glyph; advances are clamped to 0..65535, so 70000 becomes
    /// 65535, while bearings are cut to 16 bits by the cast.
    /// </summary>
    private byte[] BuildHmtx(int[] advanceWidths, int[] leftSideBearings) {
        using (MemoryStream stream = new MemoryStream()) {
            for (int i = 0; i < GlyphCount; i++) {
                WriteUInt16(stream, (ushort)Math.Clamp(advanceWidths[i], 0, 65535));
                WriteInt16(stream, (short)leftSideBearings[i]);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Long entries store the byte offset unchanged; short ones store it halved, so 1040 becomes
    /// 520.
    /// </summary>
    private static byte[] BuildLoca(int[] offsets, bool longFormat) {
        if (longFormat) {
            byte[] longData = new byte[offsets.Length * 4];
            for (int i = 0; i < offsets.Length; i++) {
                BinaryPrimitives.WriteUInt32BigEndian(longData.AsSpan(i * 4), (uint)offsets[i]);
            }
            return longData;
        }
        byte[] shortData = new byte[offsets.Length * 2];
        for (int i = 0; i < offsets.Length; i++) {
            BinaryPrimitives.WriteUInt16BigEndian(shortData.AsSpan(i * 2), (ushort)(offsets[i] / 2));
        }
        return shortData;
    }

    /// <summary>
    /// Reuses the source's leading version word, then writes the directory and the table data in
    /// list order, each table starting on a 4-byte boundary.
    /// </summary>
    private static byte[] AssembleFont(ReadOnlySpan<byte> source, List<(string, byte[])> tables) {
        uint sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(source);
        int numTables = tables.Count;
        int headerSize = 12 + numTables * 16;
        long totalSize = headerSize;
        foreach ((string, byte[]) table in tables) {
            // Each table is rounded up to a multiple of 4, so length 10 takes 12 bytes; the
            // zero-filled array supplies the padding.
            totalSize += (table.Item2.Length + 3) & -4;
        }
        byte[] result = new byte[totalSize];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0), sfntVersion);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(4), (ushort)numTables);
        int entrySelector = 0;
        int power = 1;
        // Finds the largest power of two not above the table count: for 13 tables power is 8 and
        // entrySelector 3, so searchRange is 128 and rangeShift 208 - 128 = 80.
        while (power * 2 <= numTables) {
            power *= 2;
            entrySelector++;
        }
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(6), (ushort)(power * 16));
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(10), (ushort)(numTables * 16 - power * 16));
        int dataOffset = headerSize;
        for (int i = 0; i < numTables; i++) {
            (string tag, byte[] data) = tables[i];
            data.CopyTo(result.AsSpan(dataOffset));
            int entry = 12 + i * 16;
            for (int c = 0; c < 4; c++) {
                // Tags shorter than four characters are padded with spaces.
                result[entry + c] = c < tag.Length ? (byte)tag[c] : (byte)32;
            }
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(entry + 4), CalculateChecksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(entry + 8), (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(entry + 12), (uint)data.Length);
            dataOffset += (data.Length + 3) & -4;
        }
        return result;
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wrapping addition; a trailing partial word is filled with
    /// zero bytes, so 5 bytes give two words, the second holding the last byte in its top position.
    /// </summary>
    private static uint CalculateChecksum(byte[] data) {
        uint sum = 0u;
        for (int i = 0; i < data.Length; i += 4) {
            uint word = 0u;
            for (int j = 0; j < 4; j++) {
                word = (word << 8) | (i + j < data.Length ? data[i + j] : 0u);
            }
            sum += word;
        }
        return sum;
    }

    /// <summary>
    /// High byte first, matching the big-endian reads used everywhere else.
    /// </summary>
    private static void WriteInt16(MemoryStream stream, short value) {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteUInt16(MemoryStream stream, ushort value) {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) {
        return BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) {
        return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));
    }
}

/*
 * Parses an OpenType/TrueType font held in memory into a read-only object. Parse first unpacks the
 * input if it is packed. It then reads the table directory into a tag-to-(offset, length) map,
 * takes a few header metrics, and builds a codepoint-to-glyph map from the best-scoring cmap
 * subtable. Later queries read straight from the kept bytes through those table offsets. Parse
 * throws InvalidDataException on malformed headers, while the per-glyph and per-table queries
 * mostly return 0, false, null or an empty list. Kerning and ligature data are built on first use
 * and cached, including a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Buffers.Binary;
using System.Text;
using Messages = Resources.Messages;
namespace AlnoTo.Fonts;

/// <summary>
/// Minimal reader for the 'glyf' outline format: enough to subset a font for
/// embedding.
/// </summary>
public sealed class TrueTypeFont
{
    /// <summary>
    /// Upper bound on the codepoints each cmap format reader visits. The counter also includes
    /// codepoints whose glyph is 0 and that are not stored. Once it passes this bound, that reader
    /// stops.
    /// </summary>
    const int MaxMappings = 262144;

    /// <summary>
    /// Table directory as read by Parse: four-character tag, compared ordinally, mapped to the
    /// table's byte offset and length within bytes. A tag repeated in the directory keeps its last
    /// record.
    /// </summary>
    readonly Dictionary<string, (int Offset, int Length)> tables;

    /// <summary>
    /// Built once by ReadCmap during Parse. Formats 0, 4 and 6 store no entry whose glyph is 0, so
    /// for them a missing key and .notdef look the same through GidForCodepoint.
    /// </summary>
    readonly IReadOnlyDictionary<int, int> cmap;

    /// <summary>
    /// The font bytes after any unpacking in Parse. Every offset in tables refers to this buffer,
    /// not to the data originally passed in.
    /// </summary>
    readonly ReadOnlyMemory<byte> bytes;

    readonly int unitsPerEm;

    readonly int glyphCount;

    readonly int numberOfHMetrics;

    readonly int ascent;

    readonly int descent;

    readonly int indexToLocFormat;

    /// <summary>
    /// Raw bounding box values from the header, in font units; their order is not checked.
    /// </summary>
    readonly (int xMin, int yMin, int xMax, int yMax) fontBBox;

    /// <summary>
    /// Kerning source, created on first access of KerningData. It may stay null when the font has
    /// none, which is why kerningDataLoaded records the attempt separately.
    /// </summary>
    Cff2Charstrings.CharMap kerningData;

    bool kerningDataLoaded;

    /// <summary>
    /// Cached standard ligature substitution. As with kerningData, null is a valid cached result,
    /// so standardLigaturesLoaded marks that GlyphSubstitution.Build has already run.
    /// </summary>
    GlyphSubstitution standardLigatures;

    bool standardLigaturesLoaded;

    GlyphSubstitution discretionaryLigatures;

    bool discretionaryLigaturesLoaded;

    /// <summary>
    /// Only Parse calls this. It stores the values Parse read and the cmap it built, with no
    /// further checks.
    /// </summary>
    TrueTypeFont(ReadOnlyMemory<byte> bytes, Dictionary<string, (int Offset, int Length)> tables, int unitsPerEm, int glyphCount, int numberOfHMetrics, int ascent, int descent, int indexToLocFormat, (int xMin, int yMin, int xMax, int yMax) fontBBox, Dictionary<int, int> cmap)
    {
        this.bytes = bytes;
        this.tables = tables;
        this.unitsPerEm = unitsPerEm;
        this.glyphCount = glyphCount;
        this.numberOfHMetrics = numberOfHMetrics;
        this.ascent = ascent;
        this.descent = descent;
        this.indexToLocFormat = indexToLocFormat;
        this.fontBBox = fontBBox;
        this.cmap = cmap;
    }

    /// <summary>The raw bytes, e.g. for diagnostics.</summary>
    public ReadOnlyMemory<byte> Bytes => bytes;

    /// <summary>
    /// Never zero, because Parse throws on a zero value; MeasureText divides by it.
    /// </summary>
    public int UnitsPerEm => unitsPerEm;

    public int GlyphCount => glyphCount;

    /// <summary>How many glyphs have an entry in 'hmtx' proper; the rest share the last advance.</summary>
    public int NumberOfHMetrics => numberOfHMetrics;

    public int Ascent => ascent;

    public int Descent => descent;

    /// <summary>
    /// Raw header value. 0 selects 16-bit loca entries stored halved; any other value selects
    /// 32-bit entries, as TryGlyphLocation reads them.
    /// </summary>
    public int IndexToLocFormat => indexToLocFormat;

    public (int xMin, int yMin, int xMax, int yMax) FontBBox => fontBBox;

    /// <summary>
    /// Height of lowercase 'x' in font units, from the OS/2 sxHeight field; 0 if
    /// absent (OS/2 version &lt; 2).
    /// </summary>
    public int XHeight => ReadOs2Field(86);

    /// <summary>Height of uppercase letters in font units, from the OS/2 sCapHeight field; 0 if absent.</summary>
    public int CapHeight => ReadOs2Field(88);

    /// <summary>
    /// Reads a signed 16-bit field fieldOffset bytes into the table looked up by Messages.bB().
    /// Returns 0 when the table is missing, its leading 16-bit version is below 2, or the field
    /// would lie past the buffer or past the table's recorded length. For fieldOffset 86 the table
    /// must be at least 88 bytes long.
    /// </summary>
    int ReadOs2Field(int fieldOffset)
    {
        if (!TryGetTable(Messages.bB(), out var tableOffset, out var tableLength) || tableOffset < 0)
        {
            return 0;
        }

        ReadOnlySpan<byte> span = Bytes.Span;
        // The version is the first two bytes of the table; the first check keeps that read inside
        // the buffer before the value is compared with 2.
        if (tableOffset + 2 > span.Length || BinaryPrimitives.ReadUInt16BigEndian(span.Slice(tableOffset)) < 2)
        {
            return 0;
        }

        int position = tableOffset + fieldOffset;
        // Both limits apply: position against the whole buffer, and fieldOffset against the
        // table's own length, so a short table cannot yield bytes of the table after it.
        if (position < 0 || position + 2 > span.Length || fieldOffset + 2 > tableLength)
        {
            return 0;
        }

        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(position));
    }

    /// <summary>
    /// Whether the glyf table is absent but a CFF table is present: the font
    /// has PostScript outlines.
    /// </summary>
    public bool HasCffOutlines
    {
        get
        {
            // True only when the table from Messages.BX() is present and the one from
            // Messages.hW() is absent; a font carrying both counts as not having CFF outlines
            // here.
            if (!TryGetTable(Messages.BX(), out var _, out var _))
            {
                return false;
            }

            return !TryGetTable(Messages.hW(), out var _, out var _);
        }
    }

    /// <summary>True when the font carries a CFF2 charstring table (variable fonts).</summary>
    public bool HasCff2Outlines => TryGetTable(Messages.BR(), out var _, out var _);

    /// <summary>
    /// Whether the CFF table is CID-keyed: detected from the Top DICT ROS
    /// operator without parsing the charsets.
    /// </summary>
    public bool IsCidKeyedCff
    {
        get
        {
            if (!TryGetTable(Messages.BX(), out var tableOffset, out var tableLength))
            {
                return false;
            }

            if (tableOffset < 0)
            {
                return false;
            }

            ReadOnlySpan<byte> span = Bytes.Span;
            // The scan end is clipped to the buffer, so a recorded length that overruns the data
            // cannot push the helpers past it.
            int end = Math.Min(tableOffset + tableLength, span.Length);
            if (tableOffset + 4 > end)
            {
                return false;
            }

            // Byte 2 of the CFF header gives the header size. The Name INDEX starts right after
            // the header and the Top DICT INDEX after that. Example: header size 4 at table offset
            // 1000 puts the Name INDEX at 1004.
            byte headerSize = span[tableOffset + 2];
            int position = tableOffset + headerSize;
            // SkipIndex moves past the Name INDEX; then only the first Top DICT is scanned for
            // ROS. Any failure along the way yields false.
            return SkipIndex(span, ref position, end) && TryGetFirstIndexEntry(span, position, end, out var topDictStart, out var topDictEnd) && ContainsRosOperator(span, topDictStart, topDictEnd);
        }
    }

    /// <summary>
    /// CID for each glyph of a CID-keyed (ROS) CFF, index = GID, 0 if unmapped;
    /// null for other outline flavours.
    /// </summary>
    public IReadOnlyList<int> CidKeyedGidToCid() => CffSubsetter.TryReadGidToCid(this);

    /// <summary>
    /// The ROS Registry-Ordering-Supplement of a CID-keyed CFF. Null for other
    /// outline flavours.
    /// </summary>
    public (string Registry, string Ordering, int Supplement)? CidSystemInfo() => CffSubsetter.TryReadCidSystemInfo(this);

    #region helpers
    /// <summary>
    /// Reads an unsigned big-endian integer of 1 to 4 bytes; size 2 over 0x01 0x2C gives 300.
    /// Returns -1 when the size is out of range or the bytes pass end. A 4-byte value with the top
    /// bit set comes out negative, so callers also treat it as failure.
    /// </summary>
    static int ReadOffset(ReadOnlySpan<byte> d, int position, int size, int end)
    {
        if (position < 0 || size < 1 || size > 4 || position + size > end)
        {
            return -1;
        }

        int value = 0;
        for (int i = 0; i < size; i++)
        {
            value = (value << 8) | d[position + i];
        }

        return value;
    }

    /// <summary>
    /// Advances position past a CFF INDEX: a 16-bit count, a one-byte offset size, count+1 offsets,
    /// then the data. An empty INDEX is only the two count bytes. Returns false when any part lies
    /// past end.
    /// </summary>
    static bool SkipIndex(ReadOnlySpan<byte> d, ref int position, int end)
    {
        if (position < 0 || position + 2 > end)
        {
            return false;
        }

        int count = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(position));
        position += 2;
        if (count == 0)
        {
            return true;
        }

        if (position + 1 > end)
        {
            return false;
        }

        // offSize is not range-checked here. ReadOffset returns -1 for sizes outside 1 to 4, which
        // ends the skip with false.
        int offSize = d[position];
        position++;
        int offsetArray = position;
        // Offsets are 1-based, so the data starts one byte after dataBase. Example: count 1,
        // offSize 1 and offsets at 10 give dataBase 11; offsets 1 and 5 cover bytes 12 to 15, and
        // the last offset puts position at 16.
        int dataBase = offsetArray + (count + 1) * offSize - 1;
        // The last offset marks the end of the data, so it alone locates the byte after the INDEX.
        int lastOffset = ReadOffset(d, offsetArray + count * offSize, offSize, end);
        if (lastOffset < 0)
        {
            return false;
        }

        position = dataBase + lastOffset;
        return position >= 0 && position <= end;
    }

    /// <summary>
    /// Gives the byte range of entry 0 of the CFF INDEX at position, using the same 1-based
    /// arithmetic as SkipIndex. Returns false for an empty INDEX, unreadable offsets, a second
    /// offset below the first, or a range past end.
    /// </summary>
    static bool TryGetFirstIndexEntry(ReadOnlySpan<byte> d, int position, int end, out int start, out int stop)
    {
        start = 0;
        stop = 0;
        if (position < 0 || position + 2 > end)
        {
            return false;
        }

        int count = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(position));
        position += 2;
        if (count == 0 || position + 1 > end)
        {
            return false;
        }

        int offSize = d[position];
        position++;
        int offsetArray = position;
        int dataBase = offsetArray + (count + 1) * offSize - 1;
        int firstOffset = ReadOffset(d, offsetArray, offSize, end);
        int secondOffset = ReadOffset(d, offsetArray + offSize, offSize, end);
        if (firstOffset < 0 || secondOffset < 0 || secondOffset < firstOffset)
        {
            return false;
        }

        start = dataBase + firstOffset;
        stop = dataBase + secondOffset;
        return start >= 0 && stop <= end && start <= stop;
    }

    /// <summary>
    /// Linear scan of a DICT for the ROS operator (12 30).
    /// </summary>
    static bool ContainsRosOperator(ReadOnlySpan<byte> d, int start, int end)
    {
        // Operands are stepped over by their encoded sizes, so an operand byte that happens to
        // equal 12 is not mistaken for an escape.
        int position = start;
        while (position >= 0 && position < end)
        {
            byte b = d[position];
            // 12 introduces a two-byte operator. The pair 12 30 is ROS; any other escape pair is
            // skipped whole.
            if (b == 12)
            {
                if (position + 1 < end && d[position + 1] == 30)
                {
                    return true;
                }

                position += 2;
            }
            else if (b <= 21)
            {
                // Remaining values up to 21 are one-byte operators.
                position++;
            }
            else if (b == 28)
            {
                // 28 starts a 16-bit integer operand: the prefix plus two bytes.
                position += 3;
            }
            else if (b == 29)
            {
                // 29 starts a 32-bit integer operand: the prefix plus four bytes.
                position += 5;
            }
            else if (b == 30)
            {
                // 30 starts a real number packed in nibbles. Bytes are consumed up to and
                // including the one holding a nibble of 15, the end marker.
                position++;
                while (position < end)
                {
                    byte nibbles = d[position++];
                    if ((nibbles & 0xF) == 15 || (nibbles >> 4) == 15)
                    {
                        break;
                    }
                }
            }
            else if (b >= 32 && b <= 246)
            {
                // 32 to 246 encode a small integer in the byte itself.
                position++;
            }
            else if (b >= 247 && b <= 254)
            {
                // 247 to 254 take one more byte.
                position += 2;
            }
            else
            {
                // The remaining values (22 to 27, 31 and 255) are stepped over one byte at a time.
                position++;
            }
        }

        return false;
    }

    /// <summary>
    /// Bounds-checked big-endian reads. They throw InvalidDataException instead of returning 0, so
    /// inside Parse a short table fails the whole parse, while ReadNameRecord catches the
    /// exception.
    /// </summary>
    static ushort ReadUInt16(ReadOnlySpan<byte> d, int position)
    {
        if (position < 0 || position + 2 > d.Length)
        {
            throw new InvalidDataException(Messages.oo());
        }

        return BinaryPrimitives.ReadUInt16BigEndian(d.Slice(position));
    }

    static short ReadInt16(ReadOnlySpan<byte> d, int position)
    {
        if (position < 0 || position + 2 > d.Length)
        {
            throw new InvalidDataException(Messages.oo());
        }

        return BinaryPrimitives.ReadInt16BigEndian(d.Slice(position));
    }

    static uint ReadUInt32(ReadOnlySpan<byte> d, int position)
    {
        if (position < 0 || position + 4 > d.Length)
        {
            throw new InvalidDataException(Messages.oo());
        }

        return BinaryPrimitives.ReadUInt32BigEndian(d.Slice(position));
    }
    #endregion
    /// <summary>
    /// Throws InvalidDataException in these cases: the data is shorter than the 12-byte header; a
    /// directory record runs past the data; an offset or length does not fit an int; a required
    /// table is missing; units-per-em is zero; or a cmap subtable read fails.
    /// </summary>
    public static TrueTypeFont Parse(ReadOnlyMemory<byte> data)
    {
        // Packed input is replaced by its unpacked form before anything is read. The unpacked
        // memory, not the argument, becomes Bytes.
        if (Cff2Charstrings.BlockPacker.IsValidHeader(data.Span))
        {
            data = Cff2Charstrings.BlockPacker.Unpack(data.Span);
        }
        else if (Cff2Charstrings.FontPackageReader.HasSignature(data.Span))
        {
            data = Cff2Charstrings.FontPackageReader.Unpack(data.Span);
        }
        Dictionary<string, (int Offset, int Length)> tables = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 12)
        {
            throw new InvalidDataException(Messages.oP());
        }

        // numTables sits at offset 4. The 16-byte directory records start at 12 and hold tag,
        // checksum (not read), offset and length.
        ushort numTables = ReadUInt16(span, 4);
        int record = 12;
        for (int i = 0; i < numTables; i++)
        {
            if (record + 16 > span.Length)
            {
                throw new InvalidDataException(Messages.op());
            }

            string key = Encoding.ASCII.GetString(span.Slice(record, 4));
            // Offsets and lengths are unsigned 32-bit. A value above int.MaxValue turns negative
            // in the cast and is rejected just below.
            int tableOffset = (int)ReadUInt32(span, record + 8);
            int tableLength = (int)ReadUInt32(span, record + 12);
            if (tableOffset < 0 || tableLength < 0)
            {
                throw new InvalidDataException(Messages.oQ() + key + Messages.oq());
            }

            // Indexer assignment, so a repeated tag replaces the earlier record without error.
            tables[key] = (tableOffset, tableLength);
            record += 16;
        }

        // These three tables are required, and RequireTable throws when one is absent. The reads
        // below sit at fixed offsets inside them, so a table cut short by the end of the buffer
        // throws.
        int headOffset = RequireTable(Messages.BY());
        int hheaOffset = RequireTable(Messages.By());
        int maxpOffset = RequireTable(Messages.BZ());
        ushort unitsPerEm = ReadUInt16(span, headOffset + 18);
        short xMin = ReadInt16(span, headOffset + 36);
        short yMin = ReadInt16(span, headOffset + 38);
        short xMax = ReadInt16(span, headOffset + 40);
        short yMax = ReadInt16(span, headOffset + 42);
        short indexToLocFormat = ReadInt16(span, headOffset + 50);
        short ascent = ReadInt16(span, hheaOffset + 4);
        short descent = ReadInt16(span, hheaOffset + 6);
        ushort numberOfHMetrics = ReadUInt16(span, hheaOffset + 34);
        ushort glyphCount = ReadUInt16(span, maxpOffset + 4);
        if (unitsPerEm == 0)
        {
            throw new InvalidDataException(Messages.oR());
        }

        // -1 marks a missing cmap. ReadCmap treats it, like an offset of 0, as no mapping and
        // returns an empty map.
        int cmapOffset = tables.TryGetValue(Messages.bA(), out var cmapTable) ? cmapTable.Offset : -1;
        var cmap = ReadCmap(span, cmapOffset);

        return new TrueTypeFont(data, tables, unitsPerEm, glyphCount, numberOfHMetrics, ascent, descent, indexToLocFormat, (xMin, yMin, xMax, yMax), cmap);

        // Local function over the tables map built above. It returns a table's offset and throws
        // when the tag is missing or the offset is negative.
        int RequireTable(string tag)
        {
            if (!tables.TryGetValue(tag, out (int Offset, int Length) value) || value.Offset < 0)
            {
                throw new InvalidDataException(Messages.kQ() + tag + Messages.kq());
            }

            return value.Offset;
        }
    }

    /// <summary>
    /// Advance width of a glyph in font units. Glyphs beyond NumberOfHMetrics
    /// reuse the last full metric, per the hmtx spec.
    /// </summary>
    public int AdvanceWidth(int glyphId)
    {
        // Returns 0 for ids outside 0 to GlyphCount-1 or when the table is missing. Otherwise
        // reads the uint16 advance at the start of a 4-byte metric record. Example:
        // NumberOfHMetrics 3 and glyph 7 use record 2 at table offset + 8.
        if (glyphId < 0 || glyphId >= GlyphCount || !TryGetTable(Messages.Bz(), out var tableOffset, out var _))
        {
            return 0;
        }

        int metricIndex = ((glyphId < NumberOfHMetrics) ? glyphId : (NumberOfHMetrics - 1));
        int position = tableOffset + metricIndex * 4;
        ReadOnlySpan<byte> span = Bytes.Span;
        if (position < 0 || position + 2 > span.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(position));
    }

    /// <summary>
    /// True when the font has the per-glyph vertical metrics (vhea + vmtx tables)
    /// vertical mode needs.
    /// </summary>
    public bool HasVerticalMetrics => TryGetTable(Messages.KI(), out var _, out var _) && TryGetTable(Messages.Ki(), out var _, out var _);

    /// <summary>
    /// Vertical advance height of a glyph in font units (vmtx long vertical
    /// metric); glyphs beyond numOfLongVerMetrics reuse the last height, per
    /// the vmtx spec. 0 when the font has no vertical metrics.
    /// </summary>
    public int VerticalAdvance(int glyphId)
    {
        // Needs both tables from Messages.KI() and Messages.Ki(). The long-metric count is the
        // uint16 at byte 34 of the first, which is why 36 bytes are required.
        if (glyphId < 0 || glyphId >= GlyphCount || !TryGetTable(Messages.KI(), out var vheaOffset, out var _) || !TryGetTable(Messages.Ki(), out var vmtxOffset, out var _))
        {
            return 0;
        }

        ReadOnlySpan<byte> span = Bytes.Span;
        if (vheaOffset < 0 || vheaOffset + 36 > span.Length)
        {
            return 0;
        }

        int longMetricCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(vheaOffset + 34));
        // A zero count leaves no record to clamp to, so the result is 0.
        if (longMetricCount <= 0)
        {
            return 0;
        }

        // Same clamping as AdvanceWidth: with 5 long metrics, glyph 9 reads record 4 at vmtx
        // offset + 16.
        int metricIndex = ((glyphId < longMetricCount) ? glyphId : (longMetricCount - 1));
        int position = vmtxOffset + metricIndex * 4;
        if (position < 0 || position + 2 > span.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(position));
    }

    /// <summary>
    /// Horizontal kerning between two glyphs. Returns 0 when there is no pair.
    /// </summary>
    public int Kerning(int leftGlyph, int rightGlyph) => this.KerningData?.Lookup(leftGlyph, rightGlyph) ?? 0;

    /// <summary>Whether the font carries any kerning.</summary>
    public bool HasKerning => this.KerningData is not null;

    /// <summary>Every kerning pair the font carries; empty when there is none.</summary>
    public IReadOnlyDictionary<(int Left, int Right), int> KerningPairs => this.KerningData?.FlatMappings ?? EmptyKerningPairs;

    /// <summary>
    /// Lazy getter: Cff2Charstrings.CharMap.Create runs on first use by Kerning, HasKerning or
    /// KerningPairs. Later reads return the cached result, including a null one.
    /// </summary>
    Cff2Charstrings.CharMap KerningData {
        get
        {
            if (!kerningDataLoaded)
            {
                kerningData = Cff2Charstrings.CharMap.Create(this);
                kerningDataLoaded = true;
            }

            return kerningData;
        }
    }

    /// <summary>
    /// Whether the font has standard ligatures. Discretionary ligatures
    /// are opt-in via ApplyLigatures(..., discretionary: true) and the
    /// HasDiscretionaryLigatures query.
    /// </summary>
    public bool HasLigatures => this.StandardLigatures is not null;

    /// <summary>
    /// Maps glyph ids to the glyph runs the font's standard ligatures make of
    /// them. Without ligatures every id comes back as a singleton run.
    /// </summary>
    public IReadOnlyList<GlyphSubstitution.Run> ApplyLigatures(IReadOnlyList<int> glyphIds) => ApplyLigatures(glyphIds, discretionary: false);

    /// <summary>
    /// As the overload above, using the font's discretionary ligatures instead
    /// when <paramref name="discretionary"/> is set.
    /// </summary>
    public IReadOnlyList<GlyphSubstitution.Run> ApplyLigatures(IReadOnlyList<int> glyphIds, bool discretionary)
    {
        // The flag only picks which cached substitution to use. When that one is null, the ids
        // come back as singleton runs rather than an error.
        var gs = discretionary ? this.DiscretionaryLigatures : this.StandardLigatures;
        return gs == null ? Singletons(glyphIds) : gs.Apply(glyphIds);
    }

    /// <summary>Whether the font has discretionary ligatures.</summary>
    public bool HasDiscretionaryLigatures => this.DiscretionaryLigatures is not null;

    /// <summary>
    /// Each id becomes a run built from the id, its index in the input and 1. The output therefore
    /// has exactly one run per input id.
    /// </summary>
    static IReadOnlyList<GlyphSubstitution.Run> Singletons(IReadOnlyList<int> glyphIds)
    {
        var array = new GlyphSubstitution.Run[glyphIds.Count];
        for (int i = 0; i < glyphIds.Count; i++)
        {
            array[i] = new GlyphSubstitution.Run(glyphIds[i], i, 1);
        }

        return array;
    }

    GlyphSubstitution StandardLigatures {
        get
        {
            if (!standardLigaturesLoaded)
            {
                // The standard set is built from an empty string array. The discretionary getter
                // below passes two strings from Messages.Ma() and Messages.@or().
                standardLigatures = GlyphSubstitution.Build(this, Array.Empty<string>());
                standardLigaturesLoaded = true;
            }

            return standardLigatures;
        }
    }

    GlyphSubstitution DiscretionaryLigatures {
        get
        {
            if (!discretionaryLigaturesLoaded)
            {
                discretionaryLigatures = GlyphSubstitution.Build(this, new[] { Messages.Ma(), Messages.@or() });
                discretionaryLigaturesLoaded = true;
            }

            return discretionaryLigatures;
        }
    }

    /// <summary>
    /// Left side bearing of a glyph in font units. Per the hmtx spec, glyphs
    /// beyond NumberOfHMetrics store their lsb in the int16 array that
    /// follows the metric pairs.
    /// </summary>
    public short LeftSideBearing(int glyphId)
    {
        // Returns 0 for ids outside the glyph range and for a missing or negative-offset table.
        if (glyphId < 0 || glyphId >= GlyphCount || !TryGetTable(Messages.Bz(), out var tableOffset, out var tableLength) || tableOffset < 0)
        {
            return 0;
        }

        // advance(uint16) + lsb(int16) pairs, then an int16 lsb array.
        int position;
        if (NumberOfHMetrics > 0 && glyphId < NumberOfHMetrics)
        {
            // Ids inside the metric pairs read the second half of their 4-byte pair; glyph 1 reads
            // at table offset + 6.
            position = tableOffset + glyphId * 4 + 2;
        }
        else if (NumberOfHMetrics >= 0 && glyphId >= NumberOfHMetrics)
        {
            // Later ids index the int16 array after the pairs. Example: NumberOfHMetrics 3 and
            // glyph 5 read at table offset + 12 + 4, that is + 16.
            position = tableOffset + NumberOfHMetrics * 4 + (glyphId - NumberOfHMetrics) * 2;
        }
        else
        {
            return 0;
        }

        ReadOnlySpan<byte> span = Bytes.Span;
        int tableEnd = tableOffset + tableLength;
        // Unlike AdvanceWidth, this also checks the table's own length, so a short table gives 0
        // rather than bytes from a neighbouring table.
        if (position < tableOffset || position + 2 > tableEnd || position + 2 > span.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(position));
    }

    /// <summary>
    /// Directory lookup. When the tag is absent, offset and length are set to 0 and it returns
    /// false.
    /// </summary>
    public bool TryGetTable(string tag, out int offset, out int length)
    {
        if (tables.TryGetValue(tag, out var value))
        {
            offset = value.Offset;
            length = value.Length;
            return true;
        }

        offset = 0;
        length = 0;
        return false;
    }

    public string PostScriptName => ReadNameRecord(6);

    /// <summary>
    /// Prefers name 16 and falls back to name 1 when ReadNameRecord finds nothing usable;
    /// SubfamilyName does the same with 17 and 2.
    /// </summary>
    public string FamilyName => ReadNameRecord(16) ?? ReadNameRecord(1);

    public string SubfamilyName => ReadNameRecord(17) ?? ReadNameRecord(2);

    /// <summary>
    /// Picks one string for nameId from the table looked up by Messages.ba(), by rank. Returns null
    /// when the table is missing, no record gives usable text, or a read runs past the buffer.
    /// </summary>
    public string ReadNameRecord(int nameId)
    {
        if (!tables.TryGetValue(Messages.ba(), out var entry) || entry.Offset < 0)
        {
            return null;
        }

        try
        {
            ReadOnlySpan<byte> span = Bytes.Span;
            int tableOffset = entry.Offset;
            // Header layout: the record count is at +2 and the string storage offset at +4. The
            // 12-byte records start at +6.
            ushort count = ReadUInt16(span, tableOffset + 2);
            int stringBase = tableOffset + ReadUInt16(span, tableOffset + 4);
            string best = null;
            int bestRank = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int recordOffset = tableOffset + 6 + i * 12;
                if (ReadUInt16(span, recordOffset + 6) != nameId)
                {
                    continue;
                }
                ushort platformId = ReadUInt16(span, recordOffset);
                ushort languageId = ReadUInt16(span, recordOffset + 4);
                // Platforms 3, 0 and 1 rank in that order; records on any other platform are
                // skipped.
                int platformRank = platformId switch
                {
                    3 => 0,
                    0 => 1,
                    1 => 2,
                    _ => int.MaxValue,
                };
                if (platformRank == int.MaxValue)
                {
                    continue;
                }

                // rank is platformRank*2, plus 1 for a non-preferred language. Platform 3 with
                // language 1033 gives 0 and with another language 1. Platform 0 always counts as
                // preferred and gives 2. Platform 1 with language 0 gives 4.
                bool preferredLanguage = (platformId == 3 && languageId == 1033) || (platformId == 1 && languageId == 0) || platformId == 0;
                int rank = platformRank * 2 + (preferredLanguage ? 0 : 1);
                // Only a strictly better rank replaces the current choice, so among equal ranks
                // the earliest record with usable text wins.
                if (rank >= bestRank)
                {
                    continue;
                }

                ushort byteLength = ReadUInt16(span, recordOffset + 8);
                int stringOffset = stringBase + ReadUInt16(span, recordOffset + 10);
                // Zero-length or out-of-buffer strings are skipped without updating bestRank, so a
                // later record of the same rank can still be taken.
                if (byteLength != 0 && stringOffset >= 0 && stringOffset + byteLength <= span.Length)
                {
                    // Platform 1 strings decode as Latin-1, all others as UTF-16 big-endian.
                    // Surrounding whitespace and then NUL characters are trimmed, and text left
                    // empty is ignored.
                    string text = ((platformId == 1) ? Encoding.Latin1.GetString(span.Slice(stringOffset, byteLength)) : Encoding.BigEndianUnicode.GetString(span.Slice(stringOffset, byteLength)));
                    text = text.Trim().Trim('\0');
                    if (text.Length > 0)
                    {
                        best = text;
                        bestRank = rank;
                    }
                }
            }

            return best;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Length in bytes of a glyph's outline data (0 for empty glyphs and
    /// undefined ids).
    /// </summary>
    public int GlyphLength(int glyphId)
    {
        // A failed lookup and an empty glyph both give 0.
        if (!TryGlyphLocation(glyphId, out _, out int length))
        {
            return 0;
        }
        return length;
    }

    /// <summary>
    /// File offset and byte length of a glyph's outline data inside the
    /// font data; false when the glyph id is out of range or the glyf/loca
    /// tables are absent.
    /// </summary>
    public bool TryGlyphLocation(int glyphId, out int fileOffset, out int length)
    {
        fileOffset = 0;
        length = 0;
        // Needs the tables from Messages.hW() and Messages.hw(). Entry glyphId+1 is read too,
        // because a glyph ends where the next one starts.
        if (glyphId < 0 || glyphId >= GlyphCount || !TryGetTable(Messages.hW(), out var glyfOffset, out var tableLength))
        {
            return false;
        }

        if (!TryGetTable(Messages.hw(), out var locaOffset, out tableLength) || glyfOffset < 0 || locaOffset < 0)
        {
            return false;
        }

        ReadOnlySpan<byte> span = Bytes.Span;
        // Example: short-format entries 10 and 25 give start 20, end 50 and length 30. Equal
        // entries give length 0, an empty glyph, and still return true.
        int start = ReadLocaEntry(span, glyphId);
        int end = ReadLocaEntry(span, glyphId + 1);
        if (start < 0 || end < 0 || end < start)
        {
            return false;
        }

        fileOffset = glyfOffset + start;
        length = end - start;
        // This rejects a range past the buffer, but not one past the glyph table's recorded
        // length.
        return fileOffset >= 0 && length >= 0 && fileOffset + length <= span.Length;

        // Returns -1 when the entry lies outside the buffer. A long-format value above
        // int.MaxValue turns negative in the cast and is rejected by the caller.
        int ReadLocaEntry(ReadOnlySpan<byte> d, int index)
        {
            if (IndexToLocFormat == 0)
            {
                int shortPosition = locaOffset + index * 2;
                if (shortPosition < 0 || shortPosition + 2 > d.Length)
                {
                    return -1;
                }
                return BinaryPrimitives.ReadUInt16BigEndian(d.Slice(shortPosition)) * 2;
            }
            else
            {
                int longPosition = locaOffset + index * 4;
                if (longPosition < 0 || longPosition + 4 > d.Length)
                {
                    return -1;
                }
                return (int)BinaryPrimitives.ReadUInt32BigEndian(d.Slice(longPosition));
            }
        }
    }

    /// <summary>
    /// gids of a composite glyph's components, in the order their outlines
    /// draw. Empty for single-outline glyphs and for composites a malformed
    /// table left without a single component.
    /// </summary>
    public IReadOnlyList<int> CompositeComponents(int glyphId)
    {
        var list = new List<int>();
        // Keeps only each part's glyph id, in the same order, wrapped in Cff2Charstrings.ListView.
        list.AddRange(CompositeParts(glyphId).Select((GlyphComponent p) => p.GlyphId));
        return new Cff2Charstrings.ListView<int>(list);
    }
    /// <summary>
    /// The composite's components in draw order, with the same bounds as
    /// CompositeComponents; empty for single-outline glyphs and for composites
    /// a malformed table left without a single component.
    /// </summary>
    public IReadOnlyList<GlyphComponent> CompositeParts(int glyphId)
    {
        // Returns an empty list for a failed lookup, a glyph shorter than its 10-byte header, or a
        // non-negative first int16 (contour count), which marks a simple glyph.
        var list = new List<GlyphComponent>();
        if (!TryGlyphLocation(glyphId, out var fileOffset, out var length) || length < 10)
        {
            return list;
        }

        ReadOnlySpan<byte> span = Bytes.Span;
        if (BinaryPrimitives.ReadInt16BigEndian(span.Slice(fileOffset)) >= 0)
        {
            return list;
        }

        // Components follow the 10-byte header. Each needs at least 4 bytes for flags and glyph
        // id.
        int position = fileOffset + 10;
        int end = fileOffset + length;
        int componentCount = 0;
        bool hasPointMatching = false;
        // At most 64 components are read: the count rises on each loop test, so the 65th test ends
        // the loop. A record cut short before its arguments or transform also stops parsing,
        // keeping the components read so far.
        while (position + 4 <= end && ++componentCount <= 64)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(position));
            ushort componentGlyphId = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(position + 2));
            position += 4;
            int dx = 0;
            int dy = 0;
            // Flag value 1: the two arguments are int16 rather than signed bytes. Flag value 2:
            // they are x/y offsets rather than point numbers.
            bool wordArgs = (flags & 1) != 0;
            bool argsAreXy = (flags & 2) != 0;
            int argsSize = (wordArgs ? 4 : 2);
            if (position + argsSize > end)
            {
                break;
            }

            if (argsAreXy)
            {
                // Byte arguments are sign-extended through sbyte, so 0xFF reads as -1.
                dx = (wordArgs ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(position)) : ((sbyte)span[position]));
                dy = (wordArgs ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(position + 2)) : ((sbyte)span[position + 1]));
            }
            else
            {
                // Point-number arguments leave dx and dy at 0 here; they are filled in after the
                // loop.
                hasPointMatching = true;
            }

            position += argsSize;
            double sx = 1.0;
            double m = 0.0;
            double n = 0.0;
            double sy = 1.0;
            // Flag 8 reads one F2Dot14 into both sx and sy. 0x40 reads two, into sx and sy. 0x80
            // reads four, in the order sx, m, n, sy. Without any of these the starting values
            // above remain.
            if ((flags & 8) != 0)
            {
                if (position + 2 > end)
                {
                    break;
                }

                sx = (sy = ReadF2Dot14(span, position));
                position += 2;
            }
            else if ((flags & 0x40) != 0)
            {
                if (position + 4 > end)
                {
                    break;
                }

                sx = ReadF2Dot14(span, position);
                sy = ReadF2Dot14(span, position + 2);
                position += 4;
            }
            else if ((flags & 0x80) != 0)
            {
                if (position + 8 > end)
                {
                    break;
                }

                sx = ReadF2Dot14(span, position);
                m = ReadF2Dot14(span, position + 2);
                n = ReadF2Dot14(span, position + 4);
                sy = ReadF2Dot14(span, position + 6);
                position += 8;
            }

            list.Add(new GlyphComponent(componentGlyphId, dx, dy, sx, m, n, sy));
            // Flag 0x20 means another component follows; without it the loop ends after this one.
            if ((flags & 0x20) == 0)
            {
                break;
            }
        }

        // For point-matched components the offsets come from GlyphBoundsReader's result for the
        // same glyph. Item6 and Item7 become Dx and Dy, rounded away from zero (2.5 gives 3, -2.5
        // gives -3). This happens only when both lists have the same count; otherwise those
        // offsets stay 0.
        if (hasPointMatching)
        {
            var placed = GlyphBoundsReader.Create(this).GetComponents(glyphId);
            if (placed.Count == list.Count)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    list[i] = list[i] with { Dx = (int)Math.Round(placed[i].Item6, MidpointRounding.AwayFromZero), Dy = (int)Math.Round(placed[i].Item7, MidpointRounding.AwayFromZero) };
                }
            }
        }

        return list;
    }
    // F2Dot14: a signed fixed-point value with 14 fraction bits.
    static double ReadF2Dot14(ReadOnlySpan<byte> d, int position)
    {
        // Divides the signed 16-bit value by 2^14: 0x4000 gives 1.0, 0xC000 gives -1.0 and 0x2000
        // gives 0.5. There is no bounds check here; callers check the remaining length first.
        return BinaryPrimitives.ReadInt16BigEndian(d.Slice(position)) / 16384.0;
    }

    /// <summary>
    /// Keys of the directory map, exposed directly rather than copied.
    /// </summary>
    internal IReadOnlyCollection<string> TableTags => tables.Keys;

    /// <summary>
    /// Glyph id for a Unicode codepoint via the font's cmap; 0 (.notdef) when
    /// the font has no glyph for it. Handles cmap formats 4, 12, 0, 6 and 2.
    /// </summary>
    public int GidForCodepoint(int codepoint)
    {
        // A pure lookup in the map built by Parse; no cmap bytes are read here.
        if (!cmap.TryGetValue(codepoint, out var value))
        {
            return 0;
        }

        return value;
    }

    /// <summary>
    /// Unicode codepoint to glyph id map read from the chosen cmap subtable.
    /// </summary>
    public IReadOnlyDictionary<int, int> CmapEntries => cmap;

    /// <summary>
    /// Glyph id per Unicode codepoint of <paramref name="text"/> (surrogate
    /// pairs combined); 0 for codepoints the font's cmap leaves unmapped.
    /// One entry per codepoint.
    /// </summary>
    public IReadOnlyList<int> GlyphIdsForText(string text)
    {
        // text.Length is an upper bound on the count, since a surrogate pair yields one entry. An
        // unpaired surrogate is looked up as its own code unit.
        var list = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            int codepoint = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                codepoint = char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            list.Add(GidForCodepoint(codepoint));
        }
        return list;
    }

    /// <summary>
    /// Total advance width of <paramref name="text"/> rendered at
    /// <paramref name="fontSize"/>, kern-adjusted: advance sum in font units
    /// scaled by fontSize / UnitsPerEm.
    /// </summary>
    public double MeasureText(string text, double fontSize)
    {
        // Sums integer font units and scales once at the end. Example: UnitsPerEm 1000, advances
        // 500 and 600, kerning -50 between them and fontSize 12 give 1050 / 1000 * 12 = 12.6.
        int width = 0;
        int prev = -1;
        foreach (int gid in GlyphIdsForText(text))
        {
            // prev starts at -1, so no kerning is added before the first glyph.
            if (prev >= 0)
                width += Kerning(prev, gid);
            width += AdvanceWidth(gid);
            prev = gid;
        }
        return (double)width / UnitsPerEm * fontSize;
    }

    /// <summary>
    /// Chooses one subtable by score and reads it in full. Returns an empty map when the cmap
    /// offset is missing or not positive, no record points inside the buffer, or the format is not
    /// 0, 2, 4, 6 or 12.
    /// </summary>
    static Dictionary<int, int> ReadCmap(ReadOnlySpan<byte> d, int cmapOffset)
    {
        var map = new Dictionary<int, int>();
        if (cmapOffset <= 0 || cmapOffset + 4 > d.Length)
        {
            return map;
        }

        ushort numTables = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(cmapOffset + 2));
        int subtableOffset = -1;
        int bestScore = -1;
        for (int i = 0; i < numTables; i++)
        {
            // Each 8-byte encoding record holds platform, encoding and an offset counted from the
            // start of the cmap.
            int record = cmapOffset + 4 + i * 8;
            if (record + 8 > d.Length)
            {
                break;
            }

            ushort platformId = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(record));
            ushort encodingId = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(record + 2));
            int offset = cmapOffset + (int)BinaryPrimitives.ReadUInt32BigEndian(d.Slice(record + 4));
            // Scores: platform 3 encoding 10 gives 3, platform 3 encoding 1 gives 2, platform 0
            // gives 1, anything else 0. Because bestScore starts at -1, even a score-0 record is
            // taken when nothing better exists; strict > keeps the first of equal scores.
            int score = platformId switch
            {
                0 => 1,
                3 when encodingId == 10 => 3,
                3 when encodingId == 1 => 2,
                _ => 0,
            };
            if (score > bestScore && offset > 0 && offset < d.Length)
            {
                bestScore = score;
                subtableOffset = offset;
            }
        }

        if (subtableOffset < 0)
        {
            return map;
        }

        // The first uint16 of a subtable is its format. Exceptions from the readers below
        // propagate out of Parse and fail the whole font.
        switch (ReadUInt16(d, subtableOffset))
        {
            case 4:
                ReadCmapFormat4(d, subtableOffset, map);
                break;
            case 12:
                ReadCmapFormat12(d, subtableOffset, map);
                break;
            case 0:
                ReadCmapFormat0(d, subtableOffset, map);
                break;
            case 6:
                ReadCmapFormat6(d, subtableOffset, map);
                break;
            case 2:
                ReadCmapFormat2(d, subtableOffset, map);
                break;
        }

        return map;
    }

    // cmap format 4: segmented mapping for BMP codepoints.
    static void ReadCmapFormat4(ReadOnlySpan<byte> d, int offset, Dictionary<int, int> map)
    {
        // After the 14-byte header come the endCode array, a 2-byte pad, then the startCode,
        // idDelta and idRangeOffset arrays, each segCountX2 bytes long.
        ushort segCountX2 = ReadUInt16(d, offset + 6);
        int segCount = segCountX2 / 2;
        int endCodes = offset + 14;
        int startCodes = endCodes + segCountX2 + 2;
        int idDeltas = startCodes + segCountX2;
        int idRangeOffsets = idDeltas + segCountX2;
        int produced = 0;
        for (int i = 0; i < segCount; i++)
        {
            ushort endCode = ReadUInt16(d, endCodes + i * 2);
            ushort startCode = ReadUInt16(d, startCodes + i * 2);
            short idDelta = ReadInt16(d, idDeltas + i * 2);
            ushort idRangeOffset = ReadUInt16(d, idRangeOffsets + i * 2);
            // Codepoint 65535 is never mapped. Every visited codepoint counts toward MaxMappings,
            // mapped or not, and reaching the cap ends the whole read.
            for (int codepoint = startCode; codepoint <= endCode && codepoint != 65535; codepoint++)
            {
                if (++produced > MaxMappings)
                {
                    return;
                }

                int glyphId;
                if (idRangeOffset == 0)
                {
                    // Wraps modulo 65536: codepoint 65 with idDelta -29 gives 36, and codepoint 10
                    // with idDelta -20 gives 65526.
                    glyphId = (codepoint + idDelta) & 0xFFFF;
                }
                else
                {
                    // idRangeOffset counts bytes from its own slot, so the glyph index sits at
                    // that slot, plus idRangeOffset, plus two bytes per codepoint past startCode.
                    // Example: slot 500, idRangeOffset 8 and codepoint startCode+3 read at 514.
                    int glyphIndexPosition = idRangeOffsets + i * 2 + idRangeOffset + (codepoint - startCode) * 2;
                    if (glyphIndexPosition + 2 > d.Length)
                    {
                        // A position past the buffer skips only this codepoint, not the rest of
                        // the segment.
                        continue;
                    }

                    ushort raw = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(glyphIndexPosition));
                    // A raw 0 stays unmapped; any other raw value gets idDelta added modulo 65536.
                    glyphId = ((raw == 0) ? 0 : ((raw + idDelta) & 0xFFFF));
                }

                if (glyphId != 0)
                {
                    map[codepoint] = glyphId;
                }
            }
        }
    }

    // cmap format 6: trimmed table mapping (a dense 16-bit glyph id run).
    static void ReadCmapFormat6(ReadOnlySpan<byte> d, int offset, Dictionary<int, int> map)
    {
        // firstCode is at +6, entryCount at +8, and uint16 glyph ids follow from +10. Entry i maps
        // firstCode+i, and zero ids are left out.
        ushort firstCode = ReadUInt16(d, offset + 6);
        ushort entryCount = ReadUInt16(d, offset + 8);
        int glyphArray = offset + 10;
        int produced = 0;
        for (int i = 0; i < entryCount; i++)
        {
            if (++produced > MaxMappings)
            {
                break;
            }

            ushort glyphId = ReadUInt16(d, glyphArray + i * 2);
            if (glyphId != 0)
            {
                map[firstCode + i] = glyphId;
            }
        }
    }

    // cmap format 0: byte encoding table (codepoints 0..255 direct).
    static void ReadCmapFormat0(ReadOnlySpan<byte> d, int offset, Dictionary<int, int> map)
    {
        // 256 single-byte glyph ids follow the 6-byte header, so ids here never exceed 255. A
        // table too short for them throws.
        int glyphIdArray = offset + 6;
        if (glyphIdArray < 0 || glyphIdArray + 256 > d.Length)
        {
            throw new InvalidDataException(Messages.oS());
        }

        ReadOnlySpan<byte> glyphIds = d.Slice(glyphIdArray, 256);
        for (int i = 0; i < 256; i++)
        {
            byte glyphId = glyphIds[i];
            if (glyphId != 0)
            {
                map[i] = glyphId;
            }
        }
    }

    // cmap format 2: mixed 8/16-bit encodings.
    static void ReadCmapFormat2(ReadOnlySpan<byte> d, int offset, Dictionary<int, int> map)
    {
        // 256 keys sit at +6, each a byte offset into the 8-byte subheader array that starts at
        // +518, so dividing by 8 gives the subheader index.
        int subHeaderKeys = offset + 6;
        int subHeaders = subHeaderKeys + 512;
        int produced = 0;
        for (int i = 0; i < 256; i++)
        {
            int subHeaderIndex = ReadUInt16(d, subHeaderKeys + i * 2) / 8;
            int subHeader = subHeaders + subHeaderIndex * 8;
            ushort firstCode = ReadUInt16(d, subHeader);
            ushort entryCount = ReadUInt16(d, subHeader + 2);
            short idDelta = ReadInt16(d, subHeader + 4);
            ushort idRangeOffset = ReadUInt16(d, subHeader + 6);
            // idRangeOffset counts from its own field at subHeader + 6.
            int glyphArray = subHeader + 6 + idRangeOffset;
            // Subheader 0 marks single-byte codes: byte i is itself the codepoint when it falls
            // within firstCode to firstCode+entryCount-1.
            if (subHeaderIndex == 0)
            {
                if (i >= firstCode && i < firstCode + entryCount)
                {
                    if (++produced > MaxMappings)
                    {
                        return;
                    }

                    ushort glyphId = ReadUInt16(d, glyphArray + (i - firstCode) * 2);
                    if (glyphId != 0)
                    {
                        map[i] = (glyphId + idDelta) & 0xFFFF;
                    }
                }

                continue;
            }

            // Other subheaders cover two-byte codes whose first byte is i. Example: i 0x81,
            // firstCode 0x40 and j 2 give 0x8142. Non-zero raw ids get idDelta added modulo 65536.
            for (int j = 0; j < entryCount; j++)
            {
                if (++produced > MaxMappings)
                {
                    return;
                }

                ushort glyphId = ReadUInt16(d, glyphArray + j * 2);
                if (glyphId != 0)
                {
                    int codepoint = i * 256 + firstCode + j;
                    map[codepoint] = (glyphId + idDelta) & 0xFFFF;
                }
            }
        }
    }

    // cmap format 12: full Unicode groups; resolves codepoints above the BMP.
    static void ReadCmapFormat12(ReadOnlySpan<byte> d, int offset, Dictionary<int, int> map)
    {
        // numGroups is a uint32 at +12, held in a long. 12-byte groups of start code, end code and
        // start glyph follow from +16. A group past the buffer ends the loop rather than throwing.
        long numGroups = ReadUInt32(d, offset + 12);
        int groupOffset = offset + 16;
        int produced = 0;
        long group = 0L;
        while (group < numGroups)
        {
            if (groupOffset + 12 > d.Length)
            {
                break;
            }

            long startCode = ReadUInt32(d, groupOffset);
            long endCode = ReadUInt32(d, groupOffset + 4);
            int startGlyph = (int)ReadUInt32(d, groupOffset + 8);
            // Ends above 0x10FFFF, the highest Unicode codepoint, are clamped to it.
            if (endCode > 1114111)
            {
                endCode = 1114111L;
            }

            for (long codepoint = startCode; codepoint <= endCode; codepoint++)
            {
                if (++produced > MaxMappings)
                {
                    return;
                }

                // Consecutive codepoints map to consecutive glyphs: a group 0x1F600 to 0x1F602
                // with start glyph 400 gives 400, 401 and 402. Unlike formats 0, 4 and 6, glyph 0
                // is stored here too.
                map[(int)codepoint] = startGlyph + (int)(codepoint - startCode);
            }

            group++;
            groupOffset += 12;
        }
    }

    /// <summary>
    /// A single static dictionary shared by every instance. KerningPairs returns it when the font
    /// has no kerning.
    /// </summary>
    static readonly Dictionary<(int, int), int> EmptyKerningPairs = new Dictionary<(int, int), int>();
}

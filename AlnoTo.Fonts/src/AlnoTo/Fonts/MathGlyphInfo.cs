/*
 * Reads the glyph-info part of an OpenType MATH table and answers per-glyph queries for italics
 * correction, top accent attachment, extended shape and corner kerning. Read takes four 16-bit
 * offsets from the subtable header and passes each to a parser that builds a coverage table plus a
 * parallel array, or a null coverage and an empty array when the offset is zero. Each query maps a
 * glyph ID to its coverage index, then reads the array at that index. An instance is never changed
 * after it is built.
 */
using System;
using System.Collections.Generic;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Gets per-glyph math layout information: italics correction, accent attachment, extended-shape flag, and kerning.
/// </summary>
public sealed class MathGlyphInfo
{
    /// <summary>
    /// Each coverage/array pair is parallel: the coverage index of a glyph is its position in the
    /// matching array.
    /// </summary>
    private readonly CoverageTable _italicsCoverage;
    private readonly IReadOnlyList<MathValueRecord> _italicsValues;
    private readonly CoverageTable _topAccentCoverage;
    private readonly IReadOnlyList<MathValueRecord> _topAccentValues;
    private readonly CoverageTable _extendedCoverage;
    private readonly CoverageTable _kernCoverage;
    /// <summary>
    /// Each element holds four corner tables, and a slot is null when that corner's offset was
    /// zero.
    /// </summary>
    private readonly IReadOnlyList<MathKernTable[]> _kernRecords;

    /// <summary>
    /// Coverage arguments may be null even though their types are not nullable, because Read and
    /// Empty pass null with the null-forgiving operator.
    /// </summary>
    private MathGlyphInfo(
        CoverageTable italicsCoverage,
        IReadOnlyList<MathValueRecord> italicsValues,
        CoverageTable topAccentCoverage,
        IReadOnlyList<MathValueRecord> topAccentValues,
        CoverageTable extendedCoverage,
        CoverageTable kernCoverage,
        IReadOnlyList<MathKernTable[]> kernRecords)
    {
        _italicsCoverage = italicsCoverage;
        _italicsValues = italicsValues;
        _topAccentCoverage = topAccentCoverage;
        _topAccentValues = topAccentValues;
        _extendedCoverage = extendedCoverage;
        _kernCoverage = kernCoverage;
        _kernRecords = kernRecords;
    }

    /// <summary>Gets the italics correction value for the specified glyph, or <see langword="null"/> if none is defined.</summary>
    public MathValueRecord? ItalicsCorrection(int glyphId) => Lookup(_italicsCoverage, _italicsValues, glyphId);

    /// <summary>Gets the top accent attachment value for the specified glyph, or <see langword="null"/> if none is defined.</summary>
    public MathValueRecord? TopAccentAttachment(int glyphId) => Lookup(_topAccentCoverage, _topAccentValues, glyphId);

    /// <summary>Gets a value indicating whether the glyph is designated as an extended shape (stretchy).</summary>
    public bool IsExtendedShape(int glyphId)
    {
        // Only membership matters here, so the coverage index is discarded; a null coverage makes
        // every glyph non-extended.
        return _extendedCoverage is not null && _extendedCoverage.TryGetGlyphIndex(glyphId, out _);
    }

    /// <summary>Gets the kern table for the specified corner, or <see langword="null"/> if the glyph has no kerning.</summary>
    public MathKernTable? Kerning(int glyphId, MathKernCorner corner)
    {
        // The index bounds check covers a coverage table that lists more glyphs than there are
        // kern records.
        if (_kernCoverage is null || !_kernCoverage.TryGetGlyphIndex(glyphId, out var i) || i < 0 || i >= _kernRecords.Count)
        {
            return null;
        }

        // The corner's integer value picks one of the four slots, so a covered glyph can still
        // yield null for a corner that has no kern table.
        return _kernRecords[i][(int)corner];
    }

    private static MathValueRecord? Lookup(CoverageTable? coverage, IReadOnlyList<MathValueRecord> values, int glyphId)
    {
        // A glyph gets null when the coverage is absent, the glyph is not covered, or its index
        // falls outside the value array.
        if (coverage is null || !coverage.TryGetGlyphIndex(glyphId, out var i) || i < 0 || i >= values.Count)
        {
            return null;
        }

        return values[i];
    }

    /// <summary>
    /// The offset is relative to the start of the reader's slice, and zero means the font has no
    /// glyph-info subtable.
    /// </summary>
    internal static MathGlyphInfo Read(ByteReader reader, int offset)
    {
        if (offset == 0)
        {
            return Empty();
        }

        var tableStart = reader.CheckOffset(offset);
        // The four header offsets are relative to tableStart; for example, an italics offset of 8
        // puts that info table at tableStart + 8.
        var italicsCoverageOffset = reader.ReadUInt16(tableStart);
        var topAccentCoverageOffset = reader.ReadUInt16(tableStart + 2);
        var extendedCoverageOffset = reader.ReadUInt16(tableStart + 4);
        var kernCoverageOffset = reader.ReadUInt16(tableStart + 6);

        var (italicsCoverage, italicsValues) = ParseValueRecords(reader, tableStart, italicsCoverageOffset);
        var (topAccentCoverage, topAccentValues) = ParseValueRecords(reader, tableStart, topAccentCoverageOffset);
        // The extended-shape list is only a coverage table with no value array.
        var extendedCoverage = extendedCoverageOffset == 0 ? null : CoverageTable.Read(reader, tableStart + extendedCoverageOffset);
        var (kernCoverage, kernRecords) = ParseKerning(reader, tableStart, kernCoverageOffset);

        return new MathGlyphInfo(
            italicsCoverage!,
            italicsValues,
            topAccentCoverage!,
            topAccentValues,
            extendedCoverage!,
            kernCoverage!,
            kernRecords);
    }

    /// <summary>
    /// Null coverages make every query on this instance return null or false.
    /// </summary>
    private static MathGlyphInfo Empty()
    {
        return new MathGlyphInfo(null!, Array.Empty<MathValueRecord>(), null!, Array.Empty<MathValueRecord>(), null!, null!, Array.Empty<MathKernTable[]>());
    }

    // ItalicsCorrectionInfo / MathTopAccentAttachment: a coverage table plus an equal-count array of MathValueRecords.
    private static (CoverageTable? Coverage, IReadOnlyList<MathValueRecord> Values) ParseValueRecords(ByteReader reader, int tableStart, int coverageOffset)
    {
        if (coverageOffset == 0)
        {
            return (null, Array.Empty<MathValueRecord>());
        }

        var infoStart = reader.CheckOffset(tableStart + coverageOffset);
        // This nested coverage offset is relative to infoStart, not tableStart.
        var coverageOffsetField = reader.ReadUInt16(infoStart);
        // Each value record takes 4 bytes (a signed value, then an unsigned device offset), so a
        // count of 3 needs 12 bytes from infoStart + 4.
        var valueCount = reader.CheckCount(infoStart + 4, reader.ReadUInt16(infoStart + 2), 4);
        var values = new MathValueRecord[valueCount];
        for (var i = 0; i < valueCount; i++)
        {
            values[i] = reader.ReadValueRecord(infoStart + 4 + i * 4);
        }

        return (coverageOffsetField == 0 ? null : CoverageTable.Read(reader, infoStart + coverageOffsetField), values);
    }

    // MathKernInfo: a coverage table plus per-glyph sets of four corner MathKern offsets (a zero offset means no kerning for that corner).
    private static (CoverageTable? Coverage, IReadOnlyList<MathKernTable[]> Records) ParseKerning(ByteReader reader, int tableStart, int kernCoverageOffset)
    {
        if (kernCoverageOffset == 0)
        {
            return (null, Array.Empty<MathKernTable[]>());
        }

        var kernInfoStart = reader.CheckOffset(tableStart + kernCoverageOffset);
        var coverageOffset = reader.ReadUInt16(kernInfoStart);
        // Each kern record is four 16-bit corner offsets, which is 8 bytes.
        var kernCount = reader.CheckCount(kernInfoStart + 4, reader.ReadUInt16(kernInfoStart + 2), 8);
        var records = new MathKernTable[kernCount][];
        for (var i = 0; i < kernCount; i++)
        {
            // For example, i = 2 puts the record at kernInfoStart + 20.
            var recordStart = kernInfoStart + 4 + i * 8;
            var corners = new MathKernTable[4];
            for (var j = 0; j < 4; j++)
            {
                var cornerOffset = reader.ReadUInt16(recordStart + j * 2);
                // Corner offsets are relative to kernInfoStart, the start of the kern info table.
                corners[j] = cornerOffset == 0 ? null! : MathKernTable.Read(reader, kernInfoStart + cornerOffset);
            }

            records[i] = corners;
        }

        return (coverageOffset == 0 ? null : CoverageTable.Read(reader, kernInfoStart + coverageOffset), records);
    }
}

/*
 * Reads the MATH glyph-info sub-table and answers per-glyph queries from it. Read takes four
 * offsets from the header, each relative to the glyph-info start, and builds from them two
 * coverage-plus-value lists, an extended-shape coverage and a kerning coverage with corner tables.
 * Any absent part leaves a null coverage and an empty list, so every query then returns null or
 * false. Each query maps the glyph through its coverage and then range-checks the resulting index
 * against the parallel list.
 */
namespace AlnoTo.Fonts;


/// <summary>
/// MathGlyphInfo: per-glyph italics corrections, top accent attachments, the
/// extended-shape coverage and the four script kerning tables.
/// </summary>
public sealed class MathGlyphInfo
{
    private readonly MathCoverage? _italicsCoverage;
    private readonly IReadOnlyList<MathValueRecord> _italicsValues;
    private readonly MathCoverage? _topAccentCoverage;
    private readonly IReadOnlyList<MathValueRecord> _topAccentValues;
    private readonly MathCoverage? _extendedShapeCoverage;
    private readonly MathCoverage? _kernCoverage;
    /// <summary>
    /// Each entry holds exactly four tables, indexed by casting a MathKernCorner to int. An entry
    /// may be null where the font assigns no table for that corner.
    /// </summary>
    private readonly IReadOnlyList<MathKernTable?[]> _kernRecords;

    private MathGlyphInfo(
        MathCoverage? italicsCoverage,
        IReadOnlyList<MathValueRecord> italicsValues,
        MathCoverage? topAccentCoverage,
        IReadOnlyList<MathValueRecord> topAccentValues,
        MathCoverage? extendedShapeCoverage,
        MathCoverage? kernCoverage,
        IReadOnlyList<MathKernTable?[]> kernRecords)
    {
        _italicsCoverage = italicsCoverage;
        _italicsValues = italicsValues;
        _topAccentCoverage = topAccentCoverage;
        _topAccentValues = topAccentValues;
        _extendedShapeCoverage = extendedShapeCoverage;
        _kernCoverage = kernCoverage;
        _kernRecords = kernRecords;
    }

    public MathValueRecord? ItalicsCorrection(int glyphId) =>
        Lookup(_italicsCoverage, _italicsValues, glyphId);

    public MathValueRecord? TopAccentAttachment(int glyphId) =>
        Lookup(_topAccentCoverage, _topAccentValues, glyphId);

    public bool IsExtendedShape(int glyphId) =>
        _extendedShapeCoverage is not null && _extendedShapeCoverage.TryGetIndex(glyphId, out _);

    /// <summary>
    /// The kerning table for one attachment corner, or null when none is assigned.
    /// </summary>
    public MathKernTable? Kerning(int glyphId, MathKernCorner corner) =>
        _kernCoverage is not null && _kernCoverage.TryGetIndex(glyphId, out var kernIndex)
            && kernIndex >= 0 && kernIndex < _kernRecords.Count
                ? _kernRecords[kernIndex][(int)corner]
                : null;

    /// <summary>
    /// Returns null when the coverage is absent, the glyph is not covered, or the index falls
    /// outside the value list. A coverage that is longer than the value list therefore cannot cause
    /// an out-of-range read.
    /// </summary>
    private static MathValueRecord? Lookup(
        MathCoverage? coverage, IReadOnlyList<MathValueRecord> values, int glyphId) =>
        coverage is not null && coverage.TryGetIndex(glyphId, out var index)
            && index >= 0 && index < values.Count ? values[index] : null;

    internal static MathGlyphInfo Read(MathReader r, int offset)
    {
        // A zero offset means the MATH header gives no glyph-info sub-table.
        if (offset == 0)
        {
            return Empty();
        }

        // The four 16-bit offsets at the start of the header are relative to this position, and
        // zero marks a part as absent.
        var at = r.Require(offset);
        var italicsOffset = r.U16(at);
        var topAccentOffset = r.U16(at + 2);
        var extendedShapeOffset = r.U16(at + 4);
        var kernInfoOffset = r.U16(at + 6);

        var (italicsCoverage, italicsValues) = ReadValueList(r, at, italicsOffset);
        var (topAccentCoverage, topAccentValues) = ReadValueList(r, at, topAccentOffset);
        var extendedShapeCoverage = extendedShapeOffset == 0
            ? null
            : MathCoverage.Read(r, at + extendedShapeOffset);
        var (kernCoverage, kernRecords) = ReadKernInfo(r, at, kernInfoOffset);

        return new MathGlyphInfo(
            italicsCoverage, italicsValues,
            topAccentCoverage, topAccentValues,
            extendedShapeCoverage,
            kernCoverage, kernRecords);
    }

    private static MathGlyphInfo Empty() =>
        new(null, Array.Empty<MathValueRecord>(), null, Array.Empty<MathValueRecord>(),
            null, null, Array.Empty<MathKernTable?[]>());

    /// <summary>
    /// The sub-table is laid out as a coverage offset, a count, then count four-byte value records.
    /// The coverage offset here is relative to this sub-table, not to the glyph-info header.
    /// </summary>
    private static (MathCoverage? Coverage, IReadOnlyList<MathValueRecord> Values) ReadValueList(
        MathReader r, int glyphInfoAt, int relativeOffset)
    {
        if (relativeOffset == 0)
        {
            return (null, Array.Empty<MathValueRecord>());
        }

        var at = r.Require(glyphInfoAt + relativeOffset);
        var coverageOffset = r.U16(at);
        // The count is checked against the remaining table bytes before the array is allocated.
        var count = r.RequireCount(at + 4, r.U16(at + 2), 4);
        var values = new MathValueRecord[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = r.ValueRecord(at + 4 + (i * 4));
        }

        var coverage = coverageOffset == 0 ? null : MathCoverage.Read(r, at + coverageOffset);
        return (coverage, values);
    }

    /// <summary>
    /// Each kern-info record is eight bytes, holding four 16-bit table offsets, one per corner in
    /// the order they are stored. Those offsets, like the coverage offset, are relative to the
    /// kern-info start.
    /// </summary>
    private static (MathCoverage? Coverage, IReadOnlyList<MathKernTable?[]> Records) ReadKernInfo(
        MathReader r, int glyphInfoAt, int relativeOffset)
    {
        if (relativeOffset == 0)
        {
            return (null, Array.Empty<MathKernTable?[]>());
        }

        var at = r.Require(glyphInfoAt + relativeOffset);
        var coverageOffset = r.U16(at);
        var count = r.RequireCount(at + 4, r.U16(at + 2), 8);
        var records = new MathKernTable?[count][];
        for (var item = 0; item < count; item++)
        {
            var record = at + 4 + (item * 8);
            var tables = new MathKernTable?[4];
            for (var corner = 0; corner < 4; corner++)
            {
                var tableOffset = r.U16(record + (corner * 2));
                // Every non-zero corner offset is parsed eagerly, so a malformed kern table fails
                // the whole Read.
                tables[corner] = tableOffset == 0 ? null : MathKernTable.Read(r, at + tableOffset);
            }

            records[item] = tables;
        }

        var coverage = coverageOffset == 0 ? null : MathCoverage.Read(r, at + coverageOffset);
        return (coverage, records);
    }
}

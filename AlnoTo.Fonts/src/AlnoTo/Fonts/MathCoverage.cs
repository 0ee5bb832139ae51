/*
 * Parses an OpenType Coverage sub-table from the MATH table into a map from glyph id to coverage
 * index. Other MATH readers then use that index to pick an entry in their own parallel arrays.
 * Format 1 lists glyphs one by one. Format 2 lists ranges of glyphs, and the total number of
 * glyphs those ranges expand to is capped.
 */
namespace AlnoTo.Fonts;

using System.IO;

internal sealed class MathCoverage
{
    /// <summary>
    /// Limits the total number of glyphs that format 2 ranges may expand to, summed over every
    /// range in one coverage.
    /// </summary>
    private const int MaxCoverageWork = 131_072;
    private readonly Dictionary<int, int> _indexByGlyph;

    private MathCoverage(Dictionary<int, int> indexByGlyph) =>
        _indexByGlyph = indexByGlyph;

    internal int Count => _indexByGlyph.Count;
    internal IEnumerable<int> Glyphs => _indexByGlyph.Keys;

    internal bool TryGetIndex(int glyphId, out int index) =>
        _indexByGlyph.TryGetValue(glyphId, out index);

    /// <summary>
    /// The offset is absolute within the MATH table slice, and the format word is read at that
    /// offset.
    /// </summary>
    internal static MathCoverage Read(MathReader r, int offset)
    {
        var at = r.Require(offset);
        ushort format = r.U16(at);
        var map = new Dictionary<int, int>();

        if (format == 1)
        {
            // Format 1 is laid out as format, count, then count two-byte glyph ids. Each glyph's
            // coverage index is its position in that list.
            var count = r.RequireCount(at + 4, r.U16(at + 2), 2);
            for (var i = 0; i < count; i++)
            {
                // If a glyph id repeats, its later position overwrites the earlier one.
                map[r.U16(at + 4 + i * 2)] = i;
            }

            return new MathCoverage(map);
        }

        if (format == 2)
        {
            // Format 2 records are six bytes each: start glyph, end glyph, and the coverage index
            // of the start glyph.
            var count = r.RequireCount(at + 4, r.U16(at + 2), 6);
            var work = 0;
            for (var i = 0; i < count; i++)
            {
                var record = at + 4 + i * 6;
                int start = r.U16(record);
                int end = r.U16(record + 2);
                int coverageIndex = r.U16(record + 4);
                if (end < start)
                {
                    throw new InvalidDataException("MATH: Coverage-Bereich mit end < start.");
                }

                for (var glyph = start; glyph <= end; glyph++)
                {
                    // The counter keeps running across all ranges, so many small ranges are capped
                    // just like one huge range.
                    if (++work > MaxCoverageWork)
                    {
                        throw new InvalidDataException("MATH: Coverage-Bereiche ueberschreiten das Iterationsbudget.");
                    }
                    // For example, range 10..12 with a start index of 5 maps glyph 10 to 5, glyph
                    // 11 to 6 and glyph 12 to 7.
                    map[glyph] = coverageIndex + (glyph - start);
                }
            }

            return new MathCoverage(map);
        }

        // Any format other than 1 or 2 is rejected.
        throw new InvalidDataException($"MATH: unbekanntes Coverage-Format {format}.");
    }
}

/*
 * Parses a glyph coverage table into a dictionary from glyph id to coverage index, which Read
 * builds once and the count, key and lookup methods then query. Format 1 lists glyph ids, and each
 * one's position in the list is its index. Format 2 lists glyph ranges whose indices count up from
 * a stored start value. Any other format throws InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;

namespace Cff2Charstrings;

/// <summary>
/// Coverage table: maps glyph ids to their coverage indices.
/// </summary>
internal sealed class CoverageTable {
    /// <summary>
    /// Caps the total number of glyphs that format 2 ranges may expand to, summed across all
    /// ranges; going past it throws.
    /// </summary>
    private const int MaxMappings = 131072;
    private readonly Dictionary<int, int> map;

    /// <summary>
    /// Constructor
    /// </summary>
    private CoverageTable(Dictionary<int, int> s) {
        this.map = s;
    }

    /// <summary> Number of covered glyphs. </summary>
    internal int GetCount() => map.Count;

    internal IEnumerable<int> GetKeys() => this.map.Keys;

    internal bool TryGetGlyphIndex(int glyphId, out int coverageIndex) => map.TryGetValue(glyphId, out coverageIndex);

    internal static CoverageTable Read(ByteReader reader, int offset) {
        int start = reader.CheckOffset(offset);

        // Read in the header
        ushort format = reader.ReadUInt16(start);

        Dictionary<int, int> result = new();

        if (format == 1) {
            int count = reader.CheckCount(start + 4, reader.ReadUInt16(start + 2), 2);
            for (int index = 0; index < count; index++) {
                // If a glyph id appears twice, it keeps the later index because the indexer
                // overwrites the earlier entry.
                result[reader.ReadUInt16(start + 4 + index * 2)] = index;
            }
            return new(result);
        } else if (format == 2) {
            int rangeCount = reader.CheckCount(start + 4, reader.ReadUInt16(start + 2), 6);
            int total = 0;

            for (int index = 0; index < rangeCount; index++) {
                int record = start + 4 + index * 6;

                int startGlyph = reader.ReadUInt16(record);
                int endGlyph = reader.ReadUInt16(record + 2);
                int startCoverageIndex = reader.ReadUInt16(record + 4);

                if (endGlyph < startGlyph) {
                    throw new InvalidDataException(Resources.Messages.Mr());
                }

                for (int glyph = startGlyph; glyph <= endGlyph; glyph++) {
                    if (++total > MaxMappings) {
                        throw new InvalidDataException(Resources.Messages.MS());
                    }
                    // For example, a range starting at glyph 10, ending at 12 with start index 5
                    // maps 10→5, 11→6 and 12→7. Overlapping ranges overwrite earlier entries but
                    // still count toward the cap.
                    result[glyph] = startCoverageIndex + (glyph - startGlyph);
                }
            }
            return new(result);
        } else {
            throw new InvalidDataException(Resources.Messages.Ms() + format + Resources.Messages.bg());
        }
    }
}

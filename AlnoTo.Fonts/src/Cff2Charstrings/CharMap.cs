/*
 * Reads horizontal advance adjustments for ordered glyph pairs from a font's binary tables and
 * answers queries for a given pair. Create first parses the positioning table named by
 * Resources.Messages.LN(), following only the features tagged Resources.Messages.Kj() to their
 * pair-adjustment lookups. It then parses the legacy table named by Resources.Messages.Kj().
 * Explicit glyph pairs go into a nested dictionary, and class-based subtables become matrices.
 * Lookup checks the explicit pairs first and then the matrices in the order they were parsed. A
 * caught parse error stops reading but keeps whatever was already collected.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;

namespace Cff2Charstrings
{
    /// <summary>Pair adjustments of a font: the x-advance adjustment for ordered glyph pairs,
    /// read from pair-adjustment lookups (formats 1 and 2) and from a legacy format-0 pair
    /// table.</summary>
    internal sealed class CharMap
    {

        /// <summary>
        /// Explicit pair values keyed by first glyph, then by second glyph; only non-zero values
        /// are stored.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, int>> _pairs;
        /// <summary>
        /// Class-based subtables in the order they were decoded; Lookup scans them in this order.
        /// </summary>
        private readonly List<CmapSubtable> _classPairMatrices;
        /// <summary>
        /// Built lazily by FlatMappings on first access and reused afterwards, since neither source
        /// collection changes after construction.
        /// </summary>
        private Dictionary<(int, int), int>? m_CachedPairs;

        /// <summary>
        /// The constructor is private, so instances come only from Create, which fills both
        /// collections before calling it.
        /// </summary>
        private CharMap(Dictionary<int, Dictionary<int, int>> pairs,
                          List<CmapSubtable> matrices)
        {
            _pairs = pairs;
            _classPairMatrices = matrices;
        }

        public bool HasEntries => _pairs.Count > 0 || _classPairMatrices.Count > 0;

        /// <summary>Every (firstGlyph, secondGlyph) pair with a non-zero x-advance
        /// adjustment, for cheap count/iteration.</summary>
        public IReadOnlyDictionary<(int First, int Second), int> FlatMappings =>
            m_CachedPairs ??= _pairs
                .SelectMany(static s => s.Value.Select(p => (key: (s.Key, p.Key), value: p.Value)))
                .ToDictionary(static s => s.key, static s => s.value);

        /// <summary>Lookup the x-advance adjustment for the ordered glyph pair
        /// (<paramref name="first"/>, <paramref name="second"/>); 0 when the pair is not
        /// adjusted.</summary>
        public int Lookup(int first, int second)
        {
            // Explicit pairs take priority over every class matrix, even when a matrix also covers
            // the same pair.
            if (_pairs.TryGetValue(first, out var inner) && inner.TryGetValue(second, out var v))
                return v;

            // A zero cell does not end the search; the scan moves on to the next matrix, so a
            // later subtable can supply a value for a pair that an earlier one leaves at zero.
            foreach (var matrix in _classPairMatrices)
            {
                // The first glyph must be in the subtable's coverage. Otherwise, glyphs without a
                // class would all fall into class 0 and pick up class-0 values they were never
                // meant to have.
                if (matrix.GlyphSet.Contains(first))
                {
                    // Glyphs absent from a class map are in class 0, because ReadClassDefMap never
                    // stores class 0. For example, a first glyph with class 3 and a second glyph
                    // missing from ColumnMap reads Values[3][0].
                    var class1 = matrix.RowMap.TryGetValue(first, out var c) ? c : 0;
                    var class2 = matrix.ColumnMap.TryGetValue(second, out var d) ? d : 0;
                    // Class values in the font can exceed the declared counts, so both indices are
                    // checked before indexing the matrix.
                    if (class1 < matrix.RowCount && class2 < matrix.ColumnCount && matrix.Values[class1][class2] != 0)
                        return matrix.Values[class1][class2];
                }
            }

            return 0;
        }

        /// <summary>Read the pair adjustments of <paramref name="font"/>. Returns
        /// <c>null</c> when the font holds no pair adjustment.</summary>
        public static CharMap? Create(TrueTypeFont font)
        {
            // Both collections are filled by the parsers below and then handed to the single
            // CharMap instance.
            var pairs = new Dictionary<int, Dictionary<int, int>>();
            var classPairMatrices = new List<CmapSubtable>();

            ReadOnlySpan<byte> data = font.Bytes.Span;

            // Any caught exception leaves the collections as they were at that moment. If the
            // first table throws, the second table is never read.
            try
            {
                // The positioning table is parsed before the legacy table, which matters because
                // the legacy parser uses TryAdd. A value already set from positioning lookups is
                // therefore kept, and the legacy value for that pair is ignored.
                if (font.TryGetTable(Resources.Messages.LN(), out int off, out int len) && off >= 0)
                    ParsePositioningTable(data, off, len, pairs, classPairMatrices);

                if (font.TryGetTable(Resources.Messages.Kj(), out int kOff, out int kLen) && kOff >= 0)
                    ParseKerningTable(data, kOff, kLen, pairs);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or
                                       InvalidOperationException)
            {
            }

            // The result is null when nothing was collected, including when parsing failed before
            // anything was added.
            var result = new CharMap(pairs, classPairMatrices);
            return result.HasEntries ? result : null;
        }

        // ── binary readers (big-endian) ────

        private static ushort ReadU16(ReadOnlySpan<byte> d, int p) => BinaryPrimitives.ReadUInt16BigEndian(d[p..]);
        /// <summary>
        /// Adjustment values are signed 16-bit numbers, while glyph IDs, counts and offsets use
        /// ReadU16.
        /// </summary>
        private static short ReadI16(ReadOnlySpan<byte> d, int p) => BinaryPrimitives.ReadInt16BigEndian(d[p..]);

        /// <summary>
        /// Reads the feature list offset at +6 and the lookup list offset at +8 from the table
        /// header. It gathers the lookup indices from every matching feature and decodes each
        /// pair-adjustment subtable those lookups reference.
        /// </summary>
        private static void ParsePositioningTable(ReadOnlySpan<byte> d, int table, int tableLen, Dictionary<int, Dictionary<int, int>> pairs, List<CmapSubtable> classPairMatrices)
        {
            int featureListOff = table + ReadU16(d, table + 6);
            int lookupListOff = table + ReadU16(d, table + 8);

            // A HashSet is used so that a lookup shared by several matching features is decoded
            // only once.
            var lookupIndices = new HashSet<int>();
            ushort featureCount = ReadU16(d, featureListOff);
            for (int i = 0; i < featureCount; i++)
            {
                // Each feature record is 6 bytes: a 4-byte ASCII tag followed by a 16-bit offset
                // from the start of the feature list.
                int rec = featureListOff + 2 + i * 6;
                if (Encoding.ASCII.GetString(d.Slice(rec, 4)) != Resources.Messages.Kj())
                    continue;

                int featureOff = featureListOff + ReadU16(d, rec + 4);
                // The feature table starts with a 2-byte parameters offset, so the index count
                // sits at +2 and the indices begin at +4.
                ushort lookupIndexCount = ReadU16(d, featureOff + 2);
                for (int k = 0; k < lookupIndexCount; k++)
                    lookupIndices.Add(ReadU16(d, featureOff + 4 + k * 2));
            }

            ushort lookupCount = ReadU16(d, lookupListOff);
            foreach (int li in lookupIndices)
            {
                // Indices beyond the lookup list's count are skipped rather than read from outside
                // the list.
                if (li >= lookupCount)
                    continue;

                // Lookup offsets are relative to the lookup list. In each lookup, the type is at
                // +0, the subtable count at +4 and the subtable offsets from +6.
                int lookupOff = lookupListOff + ReadU16(d, lookupListOff + 2 + li * 2);
                if (ReadU16(d, lookupOff) != 2)   // pair adjustment lookups only
                    continue;

                ushort subCount = ReadU16(d, lookupOff + 4);
                for (int s = 0; s < subCount; s++)
                {
                    int pos = lookupOff + ReadU16(d, lookupOff + 6 + s * 2);
                    DecodePairAdjustment(d, pos, pairs, classPairMatrices);
                }
            }
        }

        /// <summary>Read the horizontal format-0 subtables of a legacy pair table; the first
        /// value found for a pair is kept.</summary>
        private static void ParseKerningTable(ReadOnlySpan<byte> d, int table, int tableLen, Dictionary<int, Dictionary<int, int>> pairs)
        {
            // The header is a 2-byte version and a 2-byte subtable count, so the first subtable
            // starts at +4.
            ushort subtableCount = ReadU16(d, table + 2);
            int subOff = table + 4;
            for (int i = 0; i < subtableCount; i++)
            {
                ushort length = ReadU16(d, subOff + 2);
                ushort coverage = ReadU16(d, subOff + 4);
                // The format is in the coverage word's high byte, and bit 0 marks horizontal data.
                // Only horizontal format-0 subtables are read.
                int format = coverage >> 8;
                if ((coverage & 1) != 0 && format == 0)
                {
                    ushort pairCount = ReadU16(d, subOff + 6);
                    for (int p = 0; p < pairCount; p++)
                    {
                        // Pair records start 14 bytes into the subtable, after its 6-byte header
                        // and the 8 bytes holding the pair count and three search fields. Each
                        // record is 6 bytes.
                        int rec = subOff + 14 + p * 6;
                        int left = ReadU16(d, rec);
                        int right = ReadU16(d, rec + 2);
                        int value = ReadI16(d, rec + 4);
                        if (value != 0)
                        {
                            if (!pairs.TryGetValue(left, out var inner))
                                pairs[left] = inner = [];
                            inner.TryAdd(right, value);
                        }
                    }
                }
                // A zero length would leave subOff unchanged and make the next iteration reread
                // the same subtable, so it is advanced by 6 instead.
                subOff += length > 0 ? length : 6;
            }
        }

        /// <summary>
        /// Each set bit of the value format adds one 2-byte field to a value record. For example,
        /// 0x0005 has two bits set, so the record is 4 bytes.
        /// </summary>
        private static int GetValueSize(int valueFormat)
        {
            return System.Numerics.BitOperations.PopCount((uint)(valueFormat & 0xFFFF)) * 2;
        }

        /// <summary>
        /// Bit 0x04 marks xAdvance, and it is preceded only by the fields for bits 0x01 and 0x02.
        /// For example, 0x0005 gives an offset of 2, 0x0007 gives 4, and 0x0003 gives -1.
        /// </summary>
        private static int GetXAdvanceOffsetInRecord(int valueFormat)
        {
            if ((valueFormat & 0x04) == 0) return -1;
            int bits = valueFormat & 0x03;
            return System.Numerics.BitOperations.PopCount((uint)bits) * 2;
        }

        /// <summary>
        /// Expands a glyph list of format 1, or glyph ranges of format 2, into glyph IDs in table
        /// order. Format-1 DecodePairAdjustment depends on this order to match entry i with pair
        /// set i. Any other format yields an empty list.
        /// </summary>
        private static List<int> ReadClassValues(ReadOnlySpan<byte> d, int offset)
        {
            var values = new List<int>();
            ushort format = ReadU16(d, offset);
            if (format == 0x0001)
            {
                ushort glyphCount = ReadU16(d, offset + 2);
                for (int i = 0; i < glyphCount; i++)
                    values.Add(ReadU16(d, offset + 4 + i * 2));
            }
            else if (format == 0x0002)
            {
                ushort rangeCount = ReadU16(d, offset + 2);
                for (int i = 0; i < rangeCount; i++)
                {
                    int rangeOff = offset + 4 + i * 6;
                    ushort startGlyph = ReadU16(d, rangeOff);
                    ushort endGlyph = ReadU16(d, rangeOff + 2);
                    // Ranges are inclusive. A range with start 5 and end 7 adds 5, 6 and 7, and a
                    // start above the end adds nothing.
                    for (int g = startGlyph; g <= endGlyph; g++)
                        values.Add(g);
                }
            }
            return values;
        }

        private static HashSet<int> ReadCoverageGlyphs(ReadOnlySpan<byte> d, int offset)
        {
            var glyphs = new HashSet<int>();
            foreach (int g in ReadClassValues(d, offset))
                glyphs.Add(g);
            return glyphs;
        }

        /// <summary>
        /// Maps glyph IDs to class values from format 1 (a start glyph plus consecutive classes) or
        /// format 2 (ranges that each carry a class). Entries with class 0 are not stored, which is
        /// how Lookup's default of 0 stands for them.
        /// </summary>
        private static Dictionary<int, int> ReadClassDefMap(ReadOnlySpan<byte> d, int offset)
        {
            var classMap = new Dictionary<int, int>();
            ushort format = ReadU16(d, offset);
            if (format == 0x0001)
            {
                int startGlyph = ReadU16(d, offset + 2);
                ushort glyphCount = ReadU16(d, offset + 4);
                for (int i = 0; i < glyphCount; i++)
                {
                    int cls = ReadU16(d, offset + 6 + i * 2);
                    if (cls != 0)
                        classMap[startGlyph + i] = cls;
                }
            }
            else if (format == 0x0002)
            {
                ushort rangeCount = ReadU16(d, offset + 2);
                for (int i = 0; i < rangeCount; i++)
                {
                    int rangeOff = offset + 4 + i * 6;
                    int startGlyph = ReadU16(d, rangeOff);
                    int endGlyph = ReadU16(d, rangeOff + 2);
                    int cls = ReadU16(d, rangeOff + 4);
                    if (cls != 0)
                    {
                        for (int g = startGlyph; g <= endGlyph; g++)
                            classMap[g] = cls;
                    }
                }
            }
            return classMap;
        }

        /// <summary>Decode a pair adjustment subtable at <paramref name="posOff"/>. Format 1
        /// records glyph pairs into <paramref name="pairs"/>; format 2 adds a class-pair
        /// matrix to <paramref name="matricesList"/>. Only the <c>xAdvance</c> of the first
        /// value record contributes.</summary>
        private static void DecodePairAdjustment(ReadOnlySpan<byte> d, int posOff,
                                                  Dictionary<int, Dictionary<int, int>> pairs,
                                                  List<CmapSubtable> matricesList)
        {
            ushort format = ReadU16(d, posOff);
            // Coverage, pair-set and class-definition offsets are all relative to the subtable
            // start.
            int coverageOff = posOff + ReadU16(d, posOff + 2);
            ushort valueFormat1 = ReadU16(d, posOff + 4);
            ushort valueFormat2 = ReadU16(d, posOff + 6);

            int valueSize1 = GetValueSize(valueFormat1);
            int valueSize2 = GetValueSize(valueFormat2);
            // Only the first record's value format is used to locate xAdvance. The second record's
            // size matters only for stepping past it.
            int xAdvanceOffset = GetXAdvanceOffsetInRecord(valueFormat1);

            if (format == 1)
            {
                List<int> coverage = ReadClassValues(d, coverageOff);
                ushort pairSetCount = ReadU16(d, posOff + 8);
                for (int i = 0; i < pairSetCount && i < coverage.Count; i++)
                {
                    int firstGlyph = coverage[i];
                    int pairSetOff = posOff + ReadU16(d, posOff + 10 + i * 2);
                    ushort pairValueCount = ReadU16(d, pairSetOff);
                    // With valueFormat1 = 0x0004 and valueFormat2 = 0, a record is 2 + 2 + 0 = 4
                    // bytes, and xAdvance is read at recordOff + 2.
                    int pairRecordSize = 2 + valueSize1 + valueSize2;

                    for (int j = 0; j < pairValueCount; j++)
                    {
                        int recordOff = pairSetOff + 2 + j * pairRecordSize;
                        ushort secondGlyph = ReadU16(d, recordOff);
                        int xAdvance = xAdvanceOffset >= 0
                            ? ReadI16(d, recordOff + 2 + xAdvanceOffset)
                            : 0;
                        if (xAdvance != 0)
                        {
                            if (!pairs.TryGetValue(firstGlyph, out var inner))
                                pairs[firstGlyph] = inner = [];
                            // Unlike the legacy parser, this assignment overwrites, so a later
                            // subtable replaces an earlier value for the same pair.
                            inner[secondGlyph] = xAdvance;
                        }
                    }
                }
                return;
            }

            if (format != 2)
                return;

            // Format 2 stores two class-definition offsets, the class counts, and then a row-major
            // matrix of value-record pairs starting at +16.
            int classDef1Off = posOff + ReadU16(d, posOff + 8);
            int classDef2Off = posOff + ReadU16(d, posOff + 10);
            ushort class1Count = ReadU16(d, posOff + 12);
            ushort class2Count = ReadU16(d, posOff + 14);
            int pairValueSize = valueSize1 + valueSize2;

            var matrix = new int[class1Count][];
            int matrixBaseOff = posOff + 16;

            if (xAdvanceOffset < 0)
            {
                // No xAdvance in the records: every row holds only zeros.
                Array.Fill(matrix, new int[class2Count]);
            }
            else
            {
                // The product is computed in long so that large counts cannot overflow. The thrown
                // ArgumentOutOfRangeException is an ArgumentException, so Create's filter catches
                // it and the subtable is not added.
                if (matrixBaseOff + (long)class1Count * class2Count * pairValueSize > d.Length)
                    throw new ArgumentOutOfRangeException(nameof(posOff));

                for (int c1 = 0; c1 < class1Count; c1++)
                {
                    matrix[c1] = new int[class2Count];
                    for (int c2 = 0; c2 < class2Count; c2++)
                    {
                        // The cell (c1, c2) is at index c1 * class2Count + c2. For example, with 3
                        // columns and 4-byte records, cell (1, 2) lies 20 bytes past the matrix
                        // base.
                        int recordOff = matrixBaseOff + (c1 * class2Count + c2) * pairValueSize;
                        matrix[c1][c2] = ReadI16(d, recordOff + xAdvanceOffset);
                    }
                }
            }

            matricesList.Add(new CmapSubtable(
                ReadCoverageGlyphs(d, coverageOff),
                ReadClassDefMap(d, classDef1Off),
                ReadClassDefMap(d, classDef2Off),
                class1Count,
                class2Count,
                matrix
            ));
        }

        /// <summary>
        /// Holds one class-based subtable: the covered first glyphs, the class maps for first and
        /// second glyphs, the declared class counts, and the xAdvance values indexed as
        /// Values[firstClass][secondClass].
        /// </summary>
        private sealed record CmapSubtable(
            HashSet<int> GlyphSet,
            Dictionary<int, int> RowMap,
            Dictionary<int, int> ColumnMap,
            int RowCount,
            int ColumnCount,
            int[][] Values
        );
    }
}

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Fonts
{
    /// <summary>
    /// Pair kerning from a <see cref="TrueTypeFont"/>: the pair-position lookups (type 2) listed by
    /// the GPOS <c>kern</c> feature, and the legacy <c>kern</c> table's horizontal format-0 subtables.
    /// </summary>
    internal sealed class GlyphKerning
    {
        private readonly Dictionary<int, Dictionary<int, int>> _pairs;
        private readonly List<ClassPairs> _classPairs;    // GPOS class-based (format-2) subtables
        private Dictionary<(int First, int Second), int>? _explicitPairs;

        private GlyphKerning(Dictionary<int, Dictionary<int, int>> pairs, List<ClassPairs> classPairs)
        {
            _pairs = pairs;
            _classPairs = classPairs;
        }

        /// <summary>True when there's any kerning worth consulting.</summary>
        public bool HasAny => _pairs.Count > 0 || _classPairs.Count > 0;

        /// <summary>The explicit (glyph, glyph) pairs, flattened into one map. Class-based kerning
        /// has no per-pair entries and isn't included.</summary>
        public IReadOnlyDictionary<(int First, int Second), int> ExplicitPairs
        {
            get
            {
                // The map is built on first use and reused afterwards; _pairs never changes after
                // construction, so the cache stays valid.
                if (_explicitPairs != null)
                    return _explicitPairs;
                var map = new Dictionary<(int, int), int>();
                foreach (var (first, dict) in _pairs)
                    foreach (var (second, adj) in dict)
                        map[(first, second)] = adj;
                _explicitPairs = map;
                return map;
            }
        }

        /// <summary>The horizontal adjustment for the pair (<paramref name="left"/>, <paramref name="right"/>),
        /// or 0 when there's none — an explicit pair first, then class-based subtables.</summary>
        public int Between(int left, int right)
        {
            if (_pairs.TryGetValue(left, out var dict) && dict.TryGetValue(right, out int adj))
                return adj;
            foreach (var cp in _classPairs)
            {
                // Coverage is tested on the left glyph only; an uncovered left glyph never kerns
                // in this subtable.
                if (!cp.Coverage.Contains(left))
                    continue;
                int c1 = cp.Class1.TryGetValue(left, out int a) ? a : 0;   // absent glyphs are class 0
                int c2 = cp.Class2.TryGetValue(right, out int b) ? b : 0;
                // The class values come from the font and can exceed the declared counts, so
                // out-of-range classes are skipped. A zero cell counts as no kerning, so the
                // search goes on to the next subtable.
                if (c1 < cp.Class1Count && c2 < cp.Class2Count && cp.Values[c1][c2] != 0)
                    return cp.Values[c1][c2];   // first subtable that speaks kerns the pair; none → 0
            }
            return 0;
        }

        /// <summary>A format-2 (class-based) pair-kerning subtable, fully resolved: the left coverage
        /// set, both class assignments, and the value matrix.</summary>
        private sealed record ClassPairs(HashSet<int> Coverage,
            Dictionary<int, int> Class1, Dictionary<int, int> Class2,
            int Class1Count, int Class2Count, int[][] Values);

        /// <summary>Parse the font's kerning straight off its bytes. Lenient: an unknown format is
        /// skipped and malformed offsets stop parsing; whatever parsed is kept. Null when the font
        /// has no kerning.</summary>
        public static GlyphKerning? Build(TrueTypeFont font)
        {
            var pairs = new Dictionary<int, Dictionary<int, int>>();
            var classPairs = new List<ClassPairs>();
            var d = font.Bytes.Span;
            try
            {
                if (font.TryGetTable("GPOS", out int gpos, out int glen) && gpos >= 0)
                    ReadGpos(d, gpos, glen, pairs, classPairs);
                // GPOS is read first, and the legacy table only adds pairs that are missing, so
                // GPOS explicit pairs take precedence over kern entries.
                if (font.TryGetTable("kern", out int kern, out int klen) && kern >= 0)
                    ReadLegacyKern(d, kern, klen, pairs);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                // malformed offsets: keep what we have
            }

            var result = new GlyphKerning(pairs, classPairs);
            // A font whose parse failed before any pair was stored also gets null.
            return result.HasAny ? result : null;
        }

        // ---- byte-order I/O ----

        private static ushort U16(ReadOnlySpan<byte> s, int at) =>
            BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

        private static short S16(ReadOnlySpan<byte> s, int at) =>
            BinaryPrimitives.ReadInt16BigEndian(s[at..]);

        // ---- GPOS ----

        private static void ReadGpos(ReadOnlySpan<byte> d, int gpos, int len,
            Dictionary<int, Dictionary<int, int>> pairs, List<ClassPairs> classPairs)
        {
            // The offsets are relative to the start of GPOS. The header is a 4-byte version, then
            // the script list, feature list and lookup list offsets.
            int featureListOffset = gpos + U16(d, gpos + 6);
            int lookupListOffset = gpos + U16(d, gpos + 8);

            // union of the lookups every 'kern' feature record lists
            var kernLookups = new HashSet<int>();
            ushort featureCount = U16(d, featureListOffset);
            for (int i = 0; i < featureCount; i++)
            {
                int s = featureListOffset + 2 + i * 6;
                // A feature record is a 4-byte tag plus a 2-byte offset, which is why the stride
                // is 6.
                if (Encoding.ASCII.GetString(d.Slice(s, 4)) != "kern")
                    continue;
                int fo = featureListOffset + U16(d, s + 4);   // Feature table
                // The Feature table holds featureParams at +0, the lookup count at +2, and then
                // the lookup indices.
                ushort lookupCount = U16(d, fo + 2);          // Feature: featureParams, count, list
                for (int j = 0; j < lookupCount; j++)
                    kernLookups.Add(U16(d, fo + 4 + j * 2));
            }

            ushort listCount = U16(d, lookupListOffset);
            foreach (int lookupIndex in kernLookups)
            {
                // Indices past the lookup list are ignored rather than read as offsets.
                if (lookupIndex >= listCount)
                    continue;
                int lookup = lookupListOffset + U16(d, lookupListOffset + 2 + lookupIndex * 2);
                // The lookup type is at +0, the flag at +2 and the subtable count at +4.
                int lookupType = U16(d, lookup);
                // only pair-position lookups carry horizontal kerning, directly (2) or via extension (9)
                if (lookupType != 2 && lookupType != 9)
                    continue;
                ushort subCount = U16(d, lookup + 4);
                for (int i = 0; i < subCount; i++)
                {
                    int sub = lookup + U16(d, lookup + 6 + i * 2);
                    if (lookupType == 9)
                    {
                        // Extension subtable: format, wrapped lookup type, then a 32-bit offset.
                        if (U16(d, sub + 2) != 2)
                            continue;
                        sub += (int)BinaryPrimitives.ReadUInt32BigEndian(d[(sub + 4)..]);
                    }
                    ReadPairPos(d, sub, pairs, classPairs);
                }
            }
        }

        private static void ReadPairPos(ReadOnlySpan<byte> d, int sub,
            Dictionary<int, Dictionary<int, int>> pairs, List<ClassPairs> classPairs)
        {
            ushort format = U16(d, sub);
            int coverage = sub + U16(d, sub + 2);
            int vf1 = U16(d, sub + 4), vf2 = U16(d, sub + 6);
            // This is the combined byte size of value1 and value2. For example, vf1 = 0x5
            // (x-placement and x-advance) and vf2 = 0 give 4 + 0 = 4, and then xoff = 2.
            int rec = ValueSize(vf1) + ValueSize(vf2);
            int xoff = XAdvanceOffset(vf1); // value1's x-advance
            if (format == 1)
            {
                var firsts = ReadCoverageList(d, coverage);
                ushort pairSetCount = U16(d, sub + 8);
                // Pair set i belongs to coverage glyph i, so any pair sets beyond the coverage
                // count are ignored.
                for (int i = 0; i < pairSetCount && i < firsts.Count; i++)
                {
                    int set = sub + U16(d, sub + 10 + i * 2);
                    ushort n = U16(d, set);
                    // Each record is the second glyph id (2 bytes) followed by value1 and value2.
                    int p = set + 2, step = 2 + rec;
                    for (int j = 0; j < n; j++, p += step)
                    {
                        int second = U16(d, p);
                        // Only value1's x-advance is kept; value2 is sized for skipping but never
                        // read.
                        int adj = xoff >= 0 ? S16(d, p + 2 + xoff) : 0;
                        // Zero adjustments are not stored, so Between moves on to the class
                        // subtables for such a pair.
                        if (adj != 0)
                        {
                            if (!pairs.TryGetValue(firsts[i], out var dict))
                                pairs[firsts[i]] = dict = new Dictionary<int, int>();
                            dict.TryAdd(second, adj);  // the first subtable that lists the pair wins
                        }
                    }
                }
            }
            else if (format == 2)
            {
                int classDef1 = sub + U16(d, sub + 8), classDef2 = sub + U16(d, sub + 10);
                ushort classes1 = U16(d, sub + 12), classes2 = U16(d, sub + 14);
                int matrix = sub + 16, cellRec = ValueSize(vf1) + ValueSize(vf2);
                // The product is computed in long so a large class count cannot overflow int and
                // slip past the check. For example, 100 × 100 classes with 4-byte cells need
                // 40,000 bytes. The exception derives from ArgumentException, so Build catches it,
                // and this subtable is dropped while earlier ones stay.
                if (xoff >= 0 && matrix + (long)classes1 * classes2 * cellRec > d.Length)
                    throw new ArgumentOutOfRangeException(nameof(sub), "Class matrix runs past the end of the font data.");
                var values = new int[classes1][];
                // All rows share this one array when there is no x-advance, so no row may ever be
                // written to.
                int[]? zeroRow = xoff >= 0 ? null : new int[classes2];   // no x-advance: every cell is 0
                for (int c1 = 0; c1 < classes1; c1++)
                {
                    if (zeroRow != null)
                    {
                        values[c1] = zeroRow;
                        continue;
                    }
                    values[c1] = new int[classes2];
                    for (int c2 = 0; c2 < classes2; c2++)
                    {
                        // The matrix is row-major. For example, c1 = 2, c2 = 3, classes2 = 5 and
                        // cellRec = 2 give matrix + 13 × 2 = matrix + 26.
                        int p = matrix + (c1 * classes2 + c2) * cellRec;
                        values[c1][c2] = xoff >= 0 ? S16(d, p + xoff) : 0;
                    }
                }
                classPairs.Add(new ClassPairs(ReadCoverageSet(d, coverage),
                    ReadClassDef(d, classDef1), ReadClassDef(d, classDef2),
                    classes1, classes2, values));
            }
        }

        /// <summary>Byte size of a GPOS ValueRecord for the given valueFormat (2 bytes per set bit).</summary>
        private static int ValueSize(int valueFormat) =>
            System.Numerics.BitOperations.PopCount((uint)(valueFormat & 0xFFFF)) * 2;

        /// <summary>Byte offset of the x-advance field inside a ValueRecord (0 when it comes first),
        /// or -1 when it's absent.</summary>
        private static int XAdvanceOffset(int valueFormat) =>
            (valueFormat & 0x4) != 0
                ? System.Numerics.BitOperations.PopCount((uint)(valueFormat & 0x3)) * 2
                : -1;

        /// <summary>
        /// Entries keep coverage-index order, which format 1 pair sets depend on. An unknown format
        /// yields an empty list.
        /// </summary>
        private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
        {
            var list = new List<int>();
            ushort format = U16(d, at);
            if (format == 1)
            {
                ushort count = U16(d, at + 2);
                for (int i = 0; i < count; i++)
                    list.Add(U16(d, at + 4 + i * 2));
            }
            else if (format == 2)
            {
                ushort rangeCount = U16(d, at + 2);
                for (int i = 0; i < rangeCount; i++)
                {
                    int r = at + 4 + i * 6;
                    ushort start = U16(d, r);
                    ushort end = U16(d, r + 2);
                    // The loop variable is int, so a range ending at 65535 still stops instead of
                    // wrapping around.
                    for (int g = start; g <= end; g++)
                        list.Add(g);
                }
            }
            return list;
        }

        private static HashSet<int> ReadCoverageSet(ReadOnlySpan<byte> d, int at)
        {
            var set = new HashSet<int>();
            foreach (int glyph in ReadCoverageList(d, at))
                set.Add(glyph);
            return set;
        }

        /// <summary>Class assignments for a ClassDef table: only non-zero classes are stored; glyphs
        /// not listed are class 0.</summary>
        private static Dictionary<int, int> ReadClassDef(ReadOnlySpan<byte> d, int at)
        {
            var classes = new Dictionary<int, int>();
            ushort format = U16(d, at);
            if (format == 1)
            {
                // Format 1 is a start glyph, a count, then one class per consecutive glyph.
                int start = U16(d, at + 2);
                ushort count = U16(d, at + 4);
                for (int i = 0; i < count; i++)
                {
                    int cls = U16(d, at + 6 + i * 2);
                    if (cls != 0)
                        classes[start + i] = cls;
                }
            }
            else if (format == 2)
            {
                ushort ranges = U16(d, at + 2);
                for (int i = 0; i < ranges; i++)
                {
                    int r = at + 4 + i * 6;
                    int start = U16(d, r);
                    int end = U16(d, r + 2);
                    int cls = U16(d, r + 4);
                    if (cls == 0)
                        continue;   // everything else is class 0 by default
                    // This is an int for the same reason: an end of 65535 must not wrap.
                    for (int g = start; g <= end; g++)
                        classes[g] = cls;
                }
            }
            return classes;
        }

        // ---- legacy kern table ----

        private static void ReadLegacyKern(ReadOnlySpan<byte> d, int kern, int len,
            Dictionary<int, Dictionary<int, int>> pairs)
        {
            ushort nTables = U16(d, kern + 2);
            // Subtables follow a 4-byte header of version and table count.
            int p = kern + 4;
            for (int i = 0; i < nTables; i++)
            {
                ushort subLen = U16(d, p + 2);
                ushort coverage = U16(d, p + 4);
                // The format is in the high byte of coverage; bit 0 marks horizontal kerning.
                int format = coverage >> 8;
                bool horizontal = (coverage & 0x1) != 0;
                if (horizontal && format == 0)
                {
                    ushort n = U16(d, p + 6);
                    for (int j = 0; j < n; j++)
                    {
                        // Pairs start after the subtable's 6-byte header, the pair count and three
                        // 2-byte search fields, giving 14 bytes. Each pair is 6 bytes.
                        int e = p + 14 + j * 6;
                        int first = U16(d, e), second = U16(d, e + 2);
                        int adj = S16(d, e + 4);
                        if (adj != 0)
                        {
                            if (!pairs.TryGetValue(first, out var dict))
                                pairs[first] = dict = new Dictionary<int, int>();
                            dict.TryAdd(second, adj);  // an existing entry wins
                        }
                    }
                }
                p += subLen > 0 ? subLen : 6;  // guard a zero subtable length
            }
        }
    }
}

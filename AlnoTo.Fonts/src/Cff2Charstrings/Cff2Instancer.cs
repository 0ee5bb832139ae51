/*
 * Reads a CFF2 table into absolute byte ranges and variation data without decoding any charstring.
 * VariationStore.Parse walks the header and top DICT, pulls each INDEX through ReadIndex, follows
 * every FDArray font DICT to its Private DICT for local subroutines, and maps glyphs to font DICTs
 * through FDSelect. When the top DICT has a vstore offset, Parse hands that position to
 * VariationRegionSet.ReadVariationRegions. ComputeScalars on the resulting set later turns
 * normalized axis coordinates into one scalar per region for each ItemVariationData. Every range
 * is an offset into the byte array given to Parse, so callers slice that same array.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

/// <summary>
/// A parsed CFF2 table: charstring and subroutine INDEX ranges, the per-glyph FD index,
/// and the variation regions.
/// </summary>
internal sealed class VariationStore
{
    /// <summary>
    /// One entry per glyph, in glyph order, with offsets absolute within the table bytes given to
    /// Parse; the entry count is what Parse takes as the glyph count.
    /// </summary>
    public required IReadOnlyList<(int Offset, int Length)> CharStringRanges { get; init; }

    /// <summary>
    /// Read from the INDEX that starts right after the top DICT.
    /// </summary>
    public required IReadOnlyList<(int Offset, int Length)> GlobalSubrRanges { get; init; }

    /// <summary>
    /// One list per FDArray entry in FDArray order, so a GlyphFontIndices value selects its list
    /// directly; a font DICT with no Private DICT, a zero-size Private DICT or no Subrs operator
    /// yields an empty list.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<(int Offset, int Length)>> LocalSubrRanges { get; init; }

    /// <summary>
    /// Per-glyph FD index into LocalSubrRanges. Populated from the CFF2
    /// FDSelect table when present (format 0 direct list, format 3 range
    /// list); zero-filled when the font has no FDSelect offset.
    /// </summary>
    public required int[] GlyphFontIndices { get; init; }

    /// <summary>
    /// Built from the vstore operator's offset, or an empty set holding one empty index list when
    /// the top DICT has no vstore.
    /// </summary>
    public required VariationRegionSet VariationRegions { get; init; }

    /// <summary>
    /// Throws InvalidDataException on a bad version, a missing CharStrings or FDArray operator, or
    /// an INDEX, Private DICT or FDSelect value outside the table; truncation inside a DICT or
    /// FDSelect body is tolerated by dropping what cannot be read.
    /// </summary>
    public static VariationStore Parse(byte[] table)
    {
        ReadOnlySpan<byte> span = table;
        // The header is major version, minor version, header size and a big-endian uint16 top DICT
        // length; only major version 2 is accepted.
        if (span.Length < 5 || span[0] != 2)
        {
            throw new InvalidDataException("CFF2 table too short or invalid version");
        }
        int headerSize = span[2];
        int topDictLength = Cff2Instancer.ReadUInt16(span, 3);
        if (headerSize + topDictLength > span.Length)
        {
            throw new InvalidDataException("CFF2 TopDICT length exceeds table");
        }

        List<DictEntry> topDict = ParseDictEntries(span.Slice(headerSize, topDictLength));
        // Operator 17 is CharStrings, 12 36 FDArray, 12 37 FDSelect and 24 vstore; each holds its
        // offset from the table start as its last operand, and -1 marks it absent.
        int charStringsOffset = GetOffset(topDict, 17, defaultValue: -1);
        int fdArrayOffset = GetOffset(topDict, (12, 36), defaultValue: -1);
        int fdSelectOffset = GetOffset(topDict, (12, 37), defaultValue: -1);
        int varStoreOffset = GetOffset(topDict, 24, defaultValue: -1);
        if (charStringsOffset < 0 || fdArrayOffset < 0)
        {
            throw new InvalidDataException("CFF2 CharStrings or FDArray missing");
        }

        (var globalSubroutines, _) = ReadIndex(span, headerSize + topDictLength);
        (var charStrings, _) = ReadIndex(span, charStringsOffset);
        // The CharStrings count fixes the glyph count that sizes the FD index array.
        int glyphCount = charStrings.Count;

        VariationRegionSet variation = varStoreOffset >= 0 ? VariationRegionSet.ReadVariationRegions(span, varStoreOffset) : VariationRegionSet.CreateEmpty();

        (var fontDicts, _) = ReadIndex(span, fdArrayOffset);
        List<IReadOnlyList<(int Offset, int Length)>> fdSubrs = new();
        foreach ((int start, int length) in fontDicts)
        {
            (int Size, int Offset)? privateDict = GetSize(ParseDictEntries(span.Slice(start, length)), 18);
            List<(int Offset, int Length)> localSubroutines = new();
            // Private (operator 18) carries size then offset; a missing entry or zero size leaves
            // this font DICT without local subroutines.
            if (privateDict is { } info && info.Size > 0)
            {
                // Written as Offset > Length - Size so the bound check cannot overflow, since Size
                // is already known to be positive.
                if (info.Offset < 0 || info.Offset > span.Length - info.Size)
                {
                    throw new InvalidDataException("CFF2 Private DICT out of range");
                }
                // The Subrs operand is relative to the Private DICT's own start, hence the sum
                // when reading the INDEX.
                int subrPosition = GetOffset(ParseDictEntries(span.Slice(info.Offset, info.Size)), 19, defaultValue: -1);
                if (subrPosition >= 0)
                {
                    (var subrs, _) = ReadIndex(span, info.Offset + subrPosition);
                    localSubroutines.AddRange(subrs);
                }
            }
            // Added even when empty so list positions stay aligned with FDArray indices.
            fdSubrs.Add(localSubroutines);
        }

        // Without FDSelect every glyph maps to font DICT 0.
        int[] fdSelectMap = fdSelectOffset >= 0
            ? ParseCff2FdSelect(span, fdSelectOffset, glyphCount)
            : new int[glyphCount];
        // Only an FDSelect read from the font is checked against the FDArray size; the zero-filled
        // default is not checked.
        if (fdSelectOffset >= 0)
        {
            foreach (int fd in fdSelectMap)
            {
                if (fd >= fdSubrs.Count)
                {
                    throw new InvalidDataException("CFF2 FDSelect index exceeds FDArray");
                }
            }
        }
        return new VariationStore { CharStringRanges = charStrings, GlobalSubrRanges = globalSubroutines, LocalSubrRanges = fdSubrs, GlyphFontIndices = fdSelectMap, VariationRegions = variation };
    }

    /// <summary>
    /// Decode a DICT into operator entries with their operands. Real-number operands
    /// are skipped and read as 0.
    /// </summary>
    private static List<DictEntry> ParseDictEntries(ReadOnlySpan<byte> data)
    {
        List<DictEntry> entries = new();
        List<double> operands = new();
        int pos = 0;
        while (pos < data.Length)
        {
            byte b0 = data[pos];
            // Bytes 0 to 27 are operators; the operands collected so far belong to this operator.
            if (b0 <= 27)
            {
                object key = (int)b0;
                pos++;
                // Operator 12 is an escape: the next byte completes a two-byte key stored as the
                // tuple (12, n), which GetOffset matches by value equality; a trailing 12 with
                // nothing after it ends parsing.
                if (b0 == 12)
                {
                    if (pos >= data.Length)
                    {
                        break;
                    }
                    key = (12, (int)data[pos]);
                    pos++;
                }
                // ToList copies the operands because the shared list is cleared right after.
                entries.Add(new DictEntry(key, operands.ToList()));
                operands.Clear();
            }
            else if (b0 == 28)
            {
                // A truncated operand ends parsing, discarding any operands not yet followed by an
                // operator.
                if (pos + 3 > data.Length)
                {
                    break;
                }
                // 28 is followed by a signed big-endian 16-bit value; for example 28 FF FE gives
                // -2.
                operands.Add((short)(data[pos + 1] << 8 | data[pos + 2]));
                pos += 3;
            }
            else if (b0 == 29)
            {
                if (pos + 5 > data.Length)
                {
                    break;
                }
                // 29 is followed by a big-endian 32-bit integer.
                operands.Add(data[pos + 1] << 24 | data[pos + 2] << 16 | data[pos + 3] << 8 | data[pos + 4]);
                pos += 5;
            }
            else if (b0 == 30)
            {
                // 30 starts a packed real; bytes are skipped through the first one holding an end
                // nibble (15) in either half.
                pos++;
                while (pos < data.Length)
                {
                    byte nibbles = data[pos];
                    pos++;
                    if ((nibbles & 15) == 15 || nibbles >> 4 == 15)
                    {
                        break;
                    }
                }
                operands.Add(0d);
            }
            else if (b0 >= 32 && b0 <= 246)
            {
                // One-byte integers: 139 reads as 0, 32 as -107 and 246 as 107.
                operands.Add(b0 - 139);
                pos++;
            }
            else if (b0 >= 247 && b0 <= 250)
            {
                if (pos + 2 > data.Length)
                {
                    break;
                }
                // Positive two-byte form covering 108 to 1131; for example 247 0 gives 108, and
                // 250 255 gives 3*256+255+108 = 1131.
                operands.Add((b0 - 247) * 256 + data[pos + 1] + 108);
                pos += 2;
            }
            else if (b0 >= 251 && b0 <= 254)
            {
                if (pos + 2 > data.Length)
                {
                    break;
                }
                // Negative mirror of the form above: 251 0 gives -108 and 254 255 gives -1131.
                operands.Add(-(b0 - 251) * 256 - data[pos + 1] - 108);
                pos += 2;
            }
            else
            {
                // Bytes 31 and 255 match no form and are skipped one at a time.
                pos++;
            }
        }
        return entries;
    }

    /// <summary>
    /// Returns the last operand of the first entry with this key, truncated to int; entries with no
    /// operands are passed over.
    /// </summary>
    private static int GetOffset(List<DictEntry> entries, object key, int defaultValue)
    {
        foreach (DictEntry entry in entries)
        {
            if (entry.Key.Equals(key) && entry.Operands.Count > 0)
            {
                List<double> operands = entry.Operands;
                return (int)operands[operands.Count - 1];
            }
        }
        return defaultValue;
    }

    /// <summary>
    /// Returns the first two operands of the first matching entry that has at least two, which for
    /// Private are size then offset.
    /// </summary>
    private static (int Size, int Offset)? GetSize(List<DictEntry> entries, int key)
    {
        foreach (DictEntry entry in entries)
        {
            if (entry.Key.Equals(key) && entry.Operands.Count >= 2)
            {
                return ((int)entry.Operands[0], (int)entry.Operands[1]);
            }
        }
        return null;
    }

    /// <summary>
    /// Read a CFF2 INDEX (uint32 count) at <paramref name="offset"/>. Returns the absolute
    /// (offset, length) of every element and the position just past the INDEX.
    /// </summary>
    internal static (List<(int Offset, int Length)> Ranges, int End) ReadIndex(ReadOnlySpan<byte> data, int offset)
    {
        // The uint32 count needs four bytes at offset.
        if (offset < 0 || offset > data.Length - 4)
        {
            throw new InvalidDataException("CFF2 INDEX count truncated");
        }
        int count = (int)Cff2Instancer.ReadUInt32(data, offset);
        offset += 4;
        // Each element needs at least one offset byte, so a count larger than the remaining bytes
        // cannot fit.
        if (count < 0 || count > data.Length - offset)
        {
            throw new InvalidDataException("CFF2 INDEX count exceeds data");
        }
        List<(int Offset, int Length)> ranges = new(count);
        // An empty INDEX has no offSize or offset array and ends right after the count.
        if (count == 0)
        {
            return (ranges, offset);
        }
        if (offset >= data.Length)
        {
            throw new InvalidDataException("CFF2 INDEX offSize missing");
        }
        int offSize = data[offset];
        offset++;
        if (offSize < 1 || offSize > 4)
        {
            throw new InvalidDataException("CFF2 INDEX offSize out of range");
        }
        // count + 1 offsets are read, because the last one marks the end of the final element.
        int[] offsets = new int[count + 1];
        for (int i = 0; i <= count; i++)
        {
            if (offset + offSize > data.Length)
            {
                throw new InvalidDataException("CFF2 INDEX offsets truncated");
            }
            int value = 0;
            for (int b = 0; b < offSize; b++)
            {
                // Offsets are big-endian and offSize bytes wide.
                value = value << 8 | data[offset + b];
            }
            offsets[i] = value;
            offset += offSize;
        }
        // Offsets are 1-based from the byte before the data. Example: an INDEX at 0 with count 2,
        // offSize 1 and offsets 1, 4, 6 at positions 5 to 7 puts the data at 8 and dataBase at 7,
        // giving ranges (8,3) and (11,2) and End 13.
        int dataBase = offset - 1;
        for (int i = 0; i < count; i++)
        {
            int start = dataBase + offsets[i];
            int end = dataBase + offsets[i + 1];
            // Each offset must be at least 1 and no smaller than the one before, and the following
            // offset must stay within the data.
            if (offsets[i] < 1 || offsets[i + 1] < offsets[i] || offsets[i + 1] > data.Length - dataBase)
            {
                throw new InvalidDataException("CFF2 INDEX offsets invalid");
            }
            ranges.Add((start, end - start));
        }
        return (ranges, dataBase + offsets[count]);
    }

    /// <summary>
    /// Parse a CFF2 FDSelect, format 0 (one byte per glyph; byte IS
    /// the FDArray index) or format 3 (nRanges uint16 entries of glyph
    /// ranges, terminated by a sentinel glyph index).
    /// Returns a per-glyph FD index array of length <paramref name="glyphCount"/>;
    /// entries beyond the parsed range are zero.
    /// </summary>
    private static int[] ParseCff2FdSelect(ReadOnlySpan<byte> table, int fdSelKvOffset, int glyphCount)
    {
        // Glyphs not covered by the parsed data keep FD 0.
        int[] result = new int[glyphCount];
        // An offset past the table yields the all-zero map rather than an error.
        if (fdSelKvOffset >= table.Length)
        {
            return result;
        }
        // Formats other than 0 and 3 fall through and return the all-zero map.
        int format = table[fdSelKvOffset];
        if (format == 0)
        {
            // Format 0 copies one byte per glyph, stopping early if the table ends first.
            int n = Math.Min(glyphCount, table.Length - (fdSelKvOffset + 1));
            for (int i = 0; i < n; i++)
            {
                result[i] = table[fdSelKvOffset + 1 + i];
            }
        }
        else if (format == 3)
        {
            // Format 3 needs the format byte plus the uint16 range count.
            if (fdSelKvOffset > table.Length - 3)
            {
                return result;
            }
            ushort nRanges = Cff2Instancer.ReadUInt16(table, fdSelKvOffset + 1);
            int p = fdSelKvOffset + 3;
            for (int r = 0; r < nRanges; r++)
            {
                // Each step reads a 3-byte range (first glyph, FD byte) plus the next uint16,
                // which is the following range's first glyph or the sentinel, so 5 bytes must
                // remain; otherwise the remaining ranges are dropped.
                if (p > table.Length - 5)
                {
                    break;
                }
                ushort first = Cff2Instancer.ReadUInt16(table, p);
                byte fd = table[p + 2];
                ushort next = Cff2Instancer.ReadUInt16(table, p + 3);
                // Glyphs from first up to but not including next get this FD. Example: ranges (0,
                // FD 0) and (5, FD 1) with sentinel 10 map glyphs 0 to 4 to FD 0 and glyphs 5 to 9
                // to FD 1; glyph indices at or past glyphCount are ignored.
                for (ushort g = first; g < next && g < glyphCount; g++)
                {
                    result[g] = fd;
                }
                // Advances by one range record only, so the next iteration's first is this
                // iteration's next.
                p += 3;
            }
        }
        return result;
    }

    /// <summary>
    /// Key is a boxed int for one-byte operators or a (12, n) tuple for escaped ones.
    /// </summary>
    private readonly record struct DictEntry(object Key, List<double> Operands);
}

/// <summary>
/// A parsed Item Variation Store (CFF2 flavour): the variation regions and, per
/// ItemVariationData, the indices of the regions it uses.
/// </summary>
internal sealed class VariationRegionSet
{
    /// <summary>
    /// One array per region in region-list order, with one (start, peak, end) entry per axis.
    /// </summary>
    private readonly List<(double Start, double Peak, double End)[]> regions;
    /// <summary>
    /// One array per ItemVariationData in store order, each holding indices into regions; both
    /// factory methods leave at least one entry.
    /// </summary>
    private readonly List<int[]> regionIndices;

    private VariationRegionSet(List<(double Start, double Peak, double End)[]> regions, List<int[]> regionIndices)
    {
        this.regions = regions;
        this.regionIndices = regionIndices;
    }

    /// <summary>
    /// Gives no regions and one empty index set, so ComputeScalars returns a single empty array,
    /// the same shape ReadVariationRegions gives a store with no ItemVariationData.
    /// </summary>
    public static VariationRegionSet CreateEmpty()
    {
        List<(double Start, double Peak, double End)[]> regions = new();
        int s = 1;
        List<int[]> indices = new(s);
        // SetCount grows the list to one slot without adding items, and the next line fills that
        // slot with an empty array.
        CollectionsMarshal.SetCount(indices, s);
        CollectionsMarshal.AsSpan(indices)[0] = Array.Empty<int>();
        return new VariationRegionSet(regions, indices);
    }

    /// <summary>
    /// Returns the peak tuples of all regions with duplicates removed, in first-seen order; start
    /// and end values are ignored.
    /// </summary>
    public IReadOnlyList<double[]> GetDistinctRegions()
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<double[]> tuples = new();
        foreach (var region in this.regions)
        {
            double[] tuple = [.. region.Select(r => r.Peak)];
            // The key rounds each peak to six decimals in the invariant culture, so peaks that
            // differ only past that point, such as 1 and 1.0000001, count as one.
            string key = string.Join(',', tuple.Select(v => v.ToString("F6", CultureInfo.InvariantCulture)));
            if (seen.Add(key))
            {
                tuples.Add(tuple);
            }
        }
        return tuples;
    }

    /// <summary>
    /// Parse an Item Variation Store at <paramref name="o"/>: VariationRegion list (per region,
    /// per axis: start/peak/end 2.14 coordinates) and the region index list of every ItemVariationData.
    /// </summary>
    public static VariationRegionSet ReadVariationRegions(ReadOnlySpan<byte> s, int o)
    {
        // Ten bytes cover the vstore uint16 length, the format, the uint32 region list offset and
        // the uint16 data count.
        if (o < 0 || o > s.Length - 10)
        {
            throw new InvalidDataException("FastFnt: variation regions truncated");
        }
        // Skips the length field; offsets inside the store are relative to this point.
        int store = o + 2; // length
        ushort format = Cff2Instancer.ReadUInt16(s, store);
        if (format != 1)
        {
            throw new InvalidDataException($"FastFnt: unsupported variation regions format {format}");
        }
        // long keeps a large uint32 offset from overflowing before the range check.
        long regionListStart = store + (long)Cff2Instancer.ReadUInt32(s, store + 2);
        ushort dataCount = Cff2Instancer.ReadUInt16(s, store + 6);
        // dataCount uint32 offsets follow the 8-byte store header, and the region list must have
        // room for its two uint16 counts.
        if (store + 8 + dataCount * 4 > s.Length || regionListStart > s.Length - 4)
        {
            throw new InvalidDataException("FastFnt: variation regions truncated");
        }
        int regionListPos = (int)regionListStart;
        int[] dataOffsets = new int[dataCount];
        for (int i = 0; i < dataCount; i++)
        {
            long dataStart = store + (long)Cff2Instancer.ReadUInt32(s, store + 8 + i * 4);
            // Each ItemVariationData needs six header bytes, and its region index count is the
            // uint16 at byte 4.
            if (dataStart > s.Length - 6)
            {
                throw new InvalidDataException("FastFnt: variation data out of range");
            }
            dataOffsets[i] = (int)dataStart;
        }
        ushort axisCount = Cff2Instancer.ReadUInt16(s, regionListPos);
        ushort regionCount = Cff2Instancer.ReadUInt16(s, regionListPos + 2);
        // Each region stores three F2Dot14 values per axis, 6 bytes in all, and long stops the
        // product from overflowing; for example, 3 regions over 2 axes need 36 bytes after the
        // counts.
        if ((long)regionCount * axisCount * 6 > s.Length - (regionListPos + 4))
        {
            throw new InvalidDataException("FastFnt: variation region list truncated");
        }
        List<(double Start, double Peak, double End)[]> regions = new(regionCount);
        int pos = regionListPos + 4;
        for (int r = 0; r < regionCount; r++)
        {
            var axes = new (double, double, double)[axisCount];
            for (int a = 0; a < axisCount; a++)
            {
                // F2Dot14 values lie in [-2, 2) and are stored in the order start, peak, end.
                axes[a] = (Cff2Instancer.ReadF2Dot14(s, pos), Cff2Instancer.ReadF2Dot14(s, pos + 2), Cff2Instancer.ReadF2Dot14(s, pos + 4));
                pos += 6;
            }
            regions.Add(axes);
        }
        List<int[]> indexSets = new(dataCount);
        foreach (int set in dataOffsets)
        {
            ushort regionIndexCount = Cff2Instancer.ReadUInt16(s, set + 4);
            // Each region index is a uint16, so the list needs 2 bytes per index after the 6-byte
            // header.
            if (regionIndexCount * 2 > s.Length - (set + 6))
            {
                throw new InvalidDataException("FastFnt: variation data region indices truncated");
            }
            int[] indices = new int[regionIndexCount];
            for (int a = 0; a < regionIndexCount; a++)
            {
                indices[a] = Cff2Instancer.ReadUInt16(s, set + 6 + a * 2);
            }
            indexSets.Add(indices);
        }
        // A store with no ItemVariationData still gets one empty index set, matching CreateEmpty.
        if (indexSets.Count == 0)
        {
            indexSets.Add(Array.Empty<int>());
        }
        return new VariationRegionSet(regions, indexSets);
    }

    /// <summary>
    /// For every ItemVariationData, the scalar of each of its regions at the given normalized
    /// axis coordinates; a region index outside the region list reads as 0.
    /// </summary>
    public IReadOnlyList<double[]> ComputeScalars(double[] coordinates)
    {
        // Output runs parallel to regionIndices, and scalars[i] belongs to the i-th index of that
        // set; a set [2, 0] yields [scalar of region 2, scalar of region 0].
        List<double[]> result = new(regionIndices.Count);
        foreach (int[] indices in regionIndices)
        {
            double[] scalars = new double[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                scalars[i] = indices[i] < regions.Count ? RegionScalar(regions[indices[i]], coordinates) : 0d;
            }
            result.Add(scalars);
        }
        return result;
    }

    /// <summary>
    /// Scalar of a region (missing trailing axes read as 0): the product over axes of the
    /// standard ramp (1 at peak, 0 outside [start,end]).
    /// </summary>
    private static double RegionScalar((double Start, double Peak, double End)[] region, double[] coordinates)
    {
        // Axes that do not restrict the region multiply by 1, while any axis outside its range
        // zeroes the whole scalar.
        double scalar = 1d;
        // Coordinates beyond the region's axis count are ignored because the loop runs over the
        // region's axes.
        for (int a = 0; a < region.Length; a++)
        {
            (double start, double peak, double end) = region[a];
            // A zero peak, or a start, peak and end that are out of order, leaves the axis out of
            // the product.
            if (peak == 0d || start > peak || peak > end)
            {
                continue;
            }
            // A range spanning zero is also left out, so such an axis contributes 1.
            if (start < 0d && end > 0d)
            {
                continue;
            }
            double c = a < coordinates.Length ? coordinates[a] : 0d;
            // This test runs before the bounds test, so when peak equals end, as in (0, 1, 1) at c
            // = 1, the axis gives 1 instead of failing end <= c.
            if (c == peak)
            {
                continue;
            }
            if (c <= start || end <= c)
            {
                return 0d;
            }
            // Linear ramp: for (0, 0.5, 1), c = 0.25 gives 0.25 / 0.5 = 0.5, and c = 0.75 gives (1
            // - 0.75) / (1 - 0.5) = 0.5.
            scalar *= c < peak ? (c - start) / (peak - start) : (end - c) / (end - peak);
        }
        return scalar;
    }
}

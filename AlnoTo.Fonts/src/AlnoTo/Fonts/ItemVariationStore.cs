/*
 * Parses a variation store's regions, delta tables and optional index map eagerly into readonly
 * fields, then answers Delta queries without touching the font bytes again. Delta resolves a
 * variation index to an outer/inner pair, picks one delta row and adds each column's delta scaled
 * by how strongly its region applies at the given normalized coordinates. Unresolvable indexes
 * yield 0, while an unknown store format or an oversized map throws InvalidDataException during
 * Parse.
 */
using System.IO;

namespace AlnoTo.Fonts;

/// <summary>
/// OpenType-ItemVariationStore mit optionaler DeltaSetIndexMap: liefert den Delta-Wert eines
/// Variations-Index an normalisierten Achsen-Koordinaten.
/// </summary>
internal sealed class ItemVariationStore
{
    /// <summary>
    /// Indexed [region][axis]; each tuple is that axis's start, peak and end.
    /// </summary>
    private readonly (double Start, double Peak, double End)[][] _regions;
    private readonly ItemVariationData[] _ivds;
    /// <summary>
    /// Null when no map offset was given; Delta then splits the variation index itself into 16-bit
    /// halves.
    /// </summary>
    private readonly (int Outer, int Inner)[]? _map;

    /// <summary>
    /// Sentinel index that Delta answers with 0 before any lookup.
    /// </summary>
    public const long NoVariation = 0xFFFFFFFFL;

    private ItemVariationStore((double Start, double Peak, double End)[][] regions, ItemVariationData[] ivds,
                               (int Outer, int Inner)[]? map)
    {
        _regions = regions;
        _ivds = ivds;
        _map = map;
    }

    public static ItemVariationStore Parse(ReadOnlySpan<byte> d, int ivsOffset, int deltaSetIndexMapOffset)
    {
        ushort format = Cff2Instancer.U16(d, ivsOffset);
        if (format != 1)
        {
            throw new InvalidDataException($"ItemVariationStore: unbekanntes Format {format}.");
        }

        int regionList = ivsOffset + (int)Cff2Instancer.U32(d, ivsOffset + 2);
        ushort dataCount = Cff2Instancer.U16(d, ivsOffset + 6);
        int[] dataOffsets = new int[dataCount];
        for (int i = 0; i < dataCount; i++)
        {
            dataOffsets[i] = ivsOffset + (int)Cff2Instancer.U32(d, ivsOffset + 8 + i * 4);
        }

        ushort axisCount = Cff2Instancer.U16(d, regionList);
        ushort regionCount = Cff2Instancer.U16(d, regionList + 2);
        (double Start, double Peak, double End)[][] regions = new (double Start, double Peak, double End)[regionCount][];
        int pos = regionList + 4;
        for (int r = 0; r < regionCount; r++)
        {
            (double Start, double Peak, double End)[] axes = new (double Start, double Peak, double End)[axisCount];
            for (int a = 0; a < axisCount; a++)
            {
                // Each region axis takes 6 bytes, so regions are packed with stride axisCount × 6.
                axes[a] = (Cff2Instancer.F2Dot14(d, pos), Cff2Instancer.F2Dot14(d, pos + 2), Cff2Instancer.F2Dot14(d, pos + 4));
                pos += 6;
            }
            regions[r] = axes;
        }

        ItemVariationData[] ivds = new ItemVariationData[dataCount];
        for (int i = 0; i < dataCount; i++)
        {
            ivds[i] = ReadItemVariationData(d, dataOffsets[i]);
        }

        (int Outer, int Inner)[]? map = deltaSetIndexMapOffset > 0
            ? ReadDeltaSetIndexMap(d, deltaSetIndexMapOffset)
            : null;
        return new ItemVariationStore(regions, ivds, map);
    }

    private static ItemVariationData ReadItemVariationData(ReadOnlySpan<byte> d, int at)
    {
        ushort itemCount = Cff2Instancer.U16(d, at);
        ushort wordDeltaCount = Cff2Instancer.U16(d, at + 2);
        ushort regionIndexCount = Cff2Instancer.U16(d, at + 4);
        int[] regionIndexes = new int[regionIndexCount];
        int pos = at + 6;
        for (int i = 0; i < regionIndexCount; i++)
        {
            regionIndexes[i] = Cff2Instancer.U16(d, pos);
            pos += 2;
        }

        // Bit 15: lange Deltas (32/16 statt 16/8 Bit); die unteren Bits zählen die breiten Spalten.
        bool longWords = (wordDeltaCount & 0x8000) != 0;
        // Example: 0x8002 means 32-bit deltas for the first two columns and 16-bit for the rest;
        // 0x0003 means 16-bit for three columns and 8-bit after. All values are sign-extended.
        int wordCount = wordDeltaCount & 0x7FFF;
        int wordSize = longWords ? 4 : 2;
        int shortSize = longWords ? 2 : 1;
        long[][] deltas = new long[itemCount][];
        for (int item = 0; item < itemCount; item++)
        {
            long[] row = new long[regionIndexCount];
            for (int r = 0; r < regionIndexCount; r++)
            {
                if (r < wordCount)
                {
                    row[r] = longWords ? (int)Cff2Instancer.U32(d, pos) : (short)Cff2Instancer.U16(d, pos);
                    pos += wordSize;
                }
                else
                {
                    row[r] = longWords ? (short)Cff2Instancer.U16(d, pos) : (sbyte)d[pos];
                    pos += shortSize;
                }
            }
            deltas[item] = row;
        }

        return new ItemVariationData(regionIndexes, deltas);
    }

    private static (int Outer, int Inner)[] ReadDeltaSetIndexMap(ReadOnlySpan<byte> d, int at)
    {
        byte format = d[at];
        int entryFormat = d[at + 1];
        int mapCount;
        int pos;
        if (format == 0)
        {
            mapCount = Cff2Instancer.U16(d, at + 2);
            pos = at + 4;
        }
        else
        {
            // Any format other than 0 uses a 32-bit count with entries from offset 6.
            mapCount = (int)Cff2Instancer.U32(d, at + 2);
            pos = at + 6;
        }

        // Example: entryFormat 0x13 gives 4 inner bits and 2-byte entries; bytes 0x01 0x25 form
        // 0x125, split into outer 18 and inner 5.
        int innerBits = (entryFormat & 0x0F) + 1;
        int entrySize = ((entryFormat & 0x30) >> 4) + 1;
        // mapCount is negative when the 32-bit count exceeds int range; the length check runs
        // before the array is allocated.
        if (mapCount < 0 || (long)mapCount * entrySize > d.Length - pos)
        {
            throw new InvalidDataException($"DeltaSetIndexMap: Eintragsanzahl {mapCount} überschreitet die Tabellendaten.");
        }
        int innerMask = (1 << innerBits) - 1;
        (int Outer, int Inner)[] map = new (int Outer, int Inner)[mapCount];
        for (int i = 0; i < mapCount; i++)
        {
            int entry = 0;
            for (int b = 0; b < entrySize; b++)
            {
                entry = entry << 8 | d[pos + b];
            }
            pos += entrySize;
            map[i] = (entry >> innerBits, entry & innerMask);
        }

        return map;
    }

    public double Delta(long varIndex, double[] coords)
    {
        if (varIndex == NoVariation)
        {
            return 0.0;
        }

        int outer;
        int inner;
        if (_map != null)
        {
            // Indizes hinter dem Map-Ende verwenden den letzten Eintrag.
            int mapIndex = varIndex < _map.Length ? (int)varIndex : _map.Length - 1;
            // Negative only for an empty map or a negative varIndex.
            if (mapIndex < 0)
            {
                return 0.0;
            }
            (outer, inner) = _map[mapIndex];
        }
        else
        {
            // Example: 0x00020005 selects outer 2, inner 5.
            outer = (int)(varIndex >> 16);
            inner = (int)(varIndex & 0xFFFF);
        }

        // Indexes outside the data arrays give 0 instead of throwing.
        if (outer < 0 || outer >= _ivds.Length)
        {
            return 0.0;
        }

        ItemVariationData data = _ivds[outer];
        if (inner < 0 || inner >= data.Deltas.Length)
        {
            return 0.0;
        }

        long[] row = data.Deltas[inner];
        // Each column adds delta × scalar, e.g. delta 100 at scalar 0.5 adds 50; regions beyond
        // the region list are skipped and the sum is not rounded.
        double sum = 0.0;
        for (int r = 0; r < row.Length; r++)
        {
            int region = data.RegionIndexes[r];
            if (region < _regions.Length)
            {
                sum += row[r] * SupportScalar(_regions[region], coords);
            }
        }

        return sum;
    }

    /// <summary>
    /// Multiplies one factor per axis: 1 for axes that do not constrain the region, 0 once a
    /// coordinate leaves an axis's open range, otherwise a linear ramp toward the peak. Missing
    /// coordinates count as 0.
    /// </summary>
    private static double SupportScalar((double Start, double Peak, double End)[] region, double[] coords)
    {
        double scalar = 1.0;
        for (int axis = 0; axis < region.Length; axis++)
        {
            (double start, double peak, double end) = region[axis];
            if (peak == 0.0 || start > peak || peak > end)
            {
                continue;
            }

            // Ranges reaching both sides of zero are treated as unconstrained.
            if (start < 0.0 && end > 0.0)
            {
                continue;
            }

            double coord = axis < coords.Length ? coords[axis] : 0.0;
            // Tested before the bounds so a peak equal to its end, such as 0..1..1 at coordinate
            // 1, scores 1 instead of being excluded by end <= coord.
            if (coord == peak)
            {
                continue;
            }

            if (coord <= start || end <= coord)
            {
                return 0.0;
            }

            // Example: start 0, peak 1, end 1 at coordinate 0.5 gives (0.5 − 0) / (1 − 0) = 0.5;
            // coordinate 0 already returned 0 above.
            scalar *= coord < peak ? (coord - start) / (peak - start) : (end - coord) / (end - peak);
        }

        return scalar;
    }

    private sealed record ItemVariationData(int[] RegionIndexes, long[][] Deltas);
}

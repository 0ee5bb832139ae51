/*
 * Holds the variation regions and per-vsindex region lists of a CFF2 variation store and evaluates
 * them at a normalized coordinate. Parse reads the store's region list and, for each
 * ItemVariationData, the region indexes it uses. ComputeScalars then gives, per vsindex, one
 * scalar per listed region by running SupportScalar on each. Peaks lists the distinct peak vectors
 * of the regions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// VarStore / ItemVariationStore (OpenType §OpenTypeLayout) fuer CFF2-Deltas. Regionen liegen
/// im normalisierten Raum [-1, 1] (f2dot14). Bietet die moeglichen Peak-Faktoren je Region
/// (<see cref="Peaks"/>, Eingabe der Bereichs-Loesung) und die Skalare fuer einen
/// Koordinatenvektor (<see cref="ComputeScalars"/>).
/// </summary>
internal sealed class Cff2VarStore
{
    /// <summary>
    /// Per region, one (start, peak, end) triple per axis.
    /// </summary>
    private readonly List<(double Start, double Peak, double End)[]> _regions;
    /// <summary>
    /// Position in the list is the vsindex. There is always at least one entry, so vsindex 0
    /// resolves.
    /// </summary>
    private readonly List<int[]> _regionIndexesByVsindex;

    private Cff2VarStore(List<(double, double, double)[]> regions, List<int[]> regionIndexesByVsindex)
    {
        _regions = regions;
        _regionIndexesByVsindex = regionIndexesByVsindex;
    }

    public static Cff2VarStore Empty() => new(new List<(double, double, double)[]>(), new List<int[]> { System.Array.Empty<int>() });

    /// <summary>Alle verschiedenen Regionen (dedupliziert) als Peak-Vektoren.</summary>
    public IReadOnlyList<double[]> Peaks()
    {
        // Vectors are keyed by their round-trip "R" text, so identical peaks from regions that
        // differ only in start or end appear once, in first-seen order.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var list = new List<double[]>();
        foreach (var region in _regions)
        {
            var peaks = region.Select(r => r.Peak).ToArray();
            string key = string.Join(',', peaks.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            if (seen.Add(key)) list.Add(peaks);
        }

        return list;
    }

    /// <summary>
    /// Offsets inside the store are relative to q, two bytes past at, after the length field.
    /// </summary>
    public static Cff2VarStore Parse(ReadOnlySpan<byte> d, int at)
    {
        // uint16-Laenge, danach der ItemVariationStore; dessen Offsets sind relativ zu seinem Beginn
        int q = at + 2;
        ushort format = Cff2Instancer.U16(d, q);
        if (format != 1) throw new InvalidDataException($"CFF2: unbekanntes ItemVariationStore-Format {format}.");
        int ofsToRegionList = q + (int)Cff2Instancer.U32(d, q + 2);
        ushort itemVarDataCount = Cff2Instancer.U16(d, q + 6);
        var itemVarDataOffsets = new int[itemVarDataCount];
        for (int i = 0; i < itemVarDataCount; i++) itemVarDataOffsets[i] = q + (int)Cff2Instancer.U32(d, q + 8 + i * 4);

        // RegionList
        ushort axisCount = Cff2Instancer.U16(d, ofsToRegionList);
        // Each region record is axisCount triples of F2Dot14 values, 6 bytes per axis.
        ushort regionCount = Cff2Instancer.U16(d, ofsToRegionList + 2);
        var regions = new List<(double, double, double)[]>(regionCount);
        int rp = ofsToRegionList + 4;
        for (int r = 0; r < regionCount; r++)
        {
            var axes = new (double Start, double Peak, double End)[axisCount];
            for (int a = 0; a < axisCount; a++)
            {
                double startCoord = Cff2Instancer.F2Dot14(d, rp);
                double peakCoord = Cff2Instancer.F2Dot14(d, rp + 2);
                double endCoord = Cff2Instancer.F2Dot14(d, rp + 4);
                axes[a] = (startCoord, peakCoord, endCoord);
                rp += 6;
            }

            regions.Add(axes);
        }

        // ItemVariationData(n) -> vsindex -> regionIndexesByVsindex
        var regionIndexesByVsindex = new List<int[]>(itemVarDataCount);
        foreach (int o in itemVarDataOffsets)
        {
            // ItemVariationData starts with itemCount and wordDeltaCount, so the region index
            // count is at offset 4 and the 16-bit indexes follow at 6.
            ushort regionCountForVar = Cff2Instancer.U16(d, o + 4);
            var regionIndexes = new int[regionCountForVar];
            for (int i = 0; i < regionCountForVar; i++) regionIndexes[i] = Cff2Instancer.U16(d, o + 6 + i * 2);
            regionIndexesByVsindex.Add(regionIndexes);
        }

        if (regionIndexesByVsindex.Count == 0) regionIndexesByVsindex.Add(System.Array.Empty<int>());
        return new Cff2VarStore(regions, regionIndexesByVsindex);
    }

    /// <summary>
    /// Skalare: fuer jeden Vsindex, fuer jede Region der VarData den Skalar; Ergebnis[vsindex][i]
    /// ist der Skalar der i-ten Region der VarData.
    /// </summary>
    public IReadOnlyList<double[]> ComputeScalars(double[] coords)
    {
        var result = new List<double[]>(_regionIndexesByVsindex.Count);
        foreach (var regionIndexes in _regionIndexesByVsindex)
        {
            var factors = new double[regionIndexes.Length];
            for (int i = 0; i < regionIndexes.Length; i++)
                factors[i] = regionIndexes[i] < _regions.Count ? SupportScalar(_regions[regionIndexes[i]], coords) : 0;
            result.Add(factors);
        }

        return result;
    }

    /// <summary>
    /// Multiplies one factor per axis. An axis with peak 0 or an out-of-order triple counts as 1,
    /// and so does a coordinate at the peak. A coordinate at or outside start or end makes the
    /// whole scalar 0; between them the factor falls linearly. Example: start 0, peak 0.5, end 1 at
    /// coordinate 0.75 gives (1 − 0.75)/(1 − 0.5) = 0.5. Missing coordinates are taken as 0.
    /// </summary>
    private static double SupportScalar((double Start, double Peak, double End)[] region, double[] coords)
    {
        double scalar = 1;
        for (int i = 0; i < region.Length; i++)
        {
            (double start, double peaked, double end) = region[i];
            if (peaked == 0 || start > peaked || peaked > end) continue;
            if (start < 0 && end > 0) continue; // Achse mit 0 mitten im Bereich wird ignoriert
            double v = i < coords.Length ? coords[i] : 0;
            if (v != peaked)
            {
                if (v <= start || v >= end) return 0;
                scalar *= v < peaked ? (v - start) / (peaked - start) : (end - v) / (end - peaked);
            }
        }

        return scalar;
    }
}

/*
 * Computes variation regions for master locations in normalized axis coordinates, with the default
 * at 0 on every axis. Order sorts the non-default locations so that single-axis masters come
 * first. Supports takes that order and gives each location a start and end per axis, first
 * spanning from 0 to the furthest master in its direction. It then narrows each region against
 * locations placed earlier that lie inside it, so results depend on the order passed in. Scalar
 * measures how strongly a region applies at given coordinates.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// Variationsmodell nach dem fontTools-Vorbild: Support-Bereiche je Achse vom Default (0) bis
/// zum Achsen-Extremum, danach die Bereichs-Korrektur gegen die zuvor eingeordneten Locations.
/// </summary>
internal static class VariationModel
{
    /// <summary>Supports je Location, Achsen in Reihenfolge (Start, End). Die Korrektur
    /// iteriert immer von der zuerst hinzugefuegt zur zuletzt hinzugefuegt — Order gibt die
    /// Reihenfolge vor.</summary>
    public static (double[] Start, double[] End)[] Supports(
        int axisCount, double[][] locations, int[] order)
    {
        // Both bounds start at 0, so axisMin never exceeds 0 and axisMax never falls below it,
        // even when all masters lie on one side.
        var axisMin = new double[axisCount];
        var axisMax = new double[axisCount];
        foreach (double[] loc in locations)
            for (int i = 0; i < axisCount; i++)
            {
                axisMin[i] = Math.Min(axisMin[i], loc[i]);
                axisMax[i] = Math.Max(axisMax[i], loc[i]);
            }

        var supports = new (double[] Start, double[] End)[locations.Length];
        for (int m = 0; m < locations.Length; m++)
        {
            supports[m] = (new double[axisCount], new double[axisCount]);
            for (int i = 0; i < axisCount; i++)
            {
                double v = locations[m][i];
                switch (v)
                {
                    case > 0:
                        supports[m].Start[i] = 0;
                        supports[m].End[i] = axisMax[i];
                        break;
                    case < 0:
                        supports[m].Start[i] = axisMin[i];
                        supports[m].End[i] = 0;
                        break;
                    default:
                        supports[m].Start[i] = 0;
                        supports[m].End[i] = 0;
                        break;
                }
            }
        }

        // Each location b is compared with every location placed before it in order. Only
        // locations with the same set of nonzero axes can narrow b's region.
        for (int x = 0; x < order.Length; x++)
        {
            int bi = order[x];
            double[] bLoc = locations[bi];
            for (int y = 0; y < x; y++)
            {
                double[] aLoc = locations[order[y]];
                if (!SameAxes(bLoc, aLoc))
                    continue;
                // a counts as inside when, on every active axis of b where the two differ, it lies
                // strictly between b's current start and end.
                bool inside = true;
                for (int i = 0; i < axisCount && inside; i++)
                    if (bLoc[i] != 0 && aLoc[i] != bLoc[i]
                        && !(supports[bi].Start[i] < aLoc[i] && aLoc[i] < supports[bi].End[i]))
                        inside = false;
                if (!inside)
                    continue;

                // Extreme Pfadendpunkte markieren, die die Korrektur treffen.
                double ratioMax = -1;
                var extremes = new List<(int Axis, double Start, double End)>();
                for (int i = 0; i < axisCount; i++)
                {
                    if (bLoc[i] == 0 || aLoc[i] == bLoc[i])
                        continue;
                    double pathStart = supports[bi].Start[i], pathEnd = supports[bi].End[i];
                    double newStart = pathStart, newEnd = pathEnd;
                    double ratio;
                    // ratio is the distance from b to a divided by the distance from b to the
                    // region edge on a's side, so it lies between 0 and 1. The axes with the
                    // largest ratio are cut at a's coordinate, and ties cut several axes. Example:
                    // masters 0.5 then 1.0 on one axis both start as (0, 1); for b = 1.0, a = 0.5
                    // gives ratio 0.5 and b becomes (0.5, 1).
                    if (aLoc[i] < bLoc[i])
                    {
                        ratio = (aLoc[i] - bLoc[i]) / (pathStart - bLoc[i]);
                        newStart = aLoc[i];
                    }
                    else
                    {
                        ratio = (aLoc[i] - bLoc[i]) / (pathEnd - bLoc[i]);
                        newEnd = aLoc[i];
                    }

                    if (ratio > ratioMax)
                    {
                        extremes.Clear();
                        ratioMax = ratio;
                    }

                    if (ratio == ratioMax)
                        extremes.Add((i, newStart, newEnd));
                }

                foreach (var (pi, newStart, newEnd) in extremes)
                {
                    supports[bi].Start[pi] = newStart;
                    supports[bi].End[pi] = newEnd;
                }
            }
        }

        return supports;
    }

    /// <summary>
    /// Compares only which axes are zero, not the values themselves.
    /// </summary>
    private static bool SameAxes(double[] x, double[] y)
    {
        for (int i = 0; i < x.Length; i++)
        {
            if ((x[i] == 0) != (y[i] == 0))
                return false;
        }

        return true;
    }

    /// <summary>Reihenfolge der Pfadkorrektur (fontTools model.py Order): ein-Achse-Positionen
    /// sortiert nach Koordinate, danach die Kombinations-Locations.</summary>
    public static int[] Order(double[][] locations, int defaultIndex)
    {
        // The axis count comes from the first location, so an empty list yields an empty order.
        int axisCount = locations.Length == 0 ? 0 : locations[0].Length;
        var axisPoints = new HashSet<double>[axisCount];
        for (int i = 0; i < axisCount; i++)
            axisPoints[i] = [0];
        foreach (double[] loc in locations)
        {
            int[] active = [.. Enumerable.Range(0, axisCount).Where(a => loc[a] != 0)];
            if (active.Length == 1)
                axisPoints[active[0]].Add(loc[active[0]]);
        }

        // The key is the count of active axes, then minus the number of active coordinates also
        // used by single-axis masters, then the active axis indices, their signs and their
        // magnitudes. Example with two axes: (1,0) keys 1,-1,0,1,1 and (-1,0) keys 1,-1,0,-1,1, so
        // (-1,0) comes first. (1,1) starts with 2 and follows every single-axis location.
        double[] SortKey(int m)
        {
            int[] active = [.. Enumerable.Range(0, axisCount).Where(a => locations[m][a] != 0)];
            return
            [
                active.Length,
                -active.Count(a => axisPoints[a].Contains(locations[m][a])),
                .. active.Select(a => (double)a),
                .. active.Select(a => (double)Math.Sign(locations[m][a])),
                .. active.Select(a => Math.Abs(locations[m][a])),
            ];
        }

        // defaultIndex is excluded from the result, and equal keys keep ascending index order.
        return [.. Enumerable.Range(0, locations.Length)
            .Where(m => m != defaultIndex)
            .Select(m => (Index: m, Key: SortKey(m)))
            .OrderBy(x => x.Key, Comparer<double[]>.Create(Lexikografisch))
            .ThenBy(x => x.Index).Select(x => x.Index)];
    }

    /// <summary>
    /// Compares element by element; when one key is a prefix of the other, the shorter one sorts
    /// first.
    /// </summary>
    private static int Lexikografisch(double[] x, double[] y)
    {
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            int c = x[i].CompareTo(y[i]);
            if (c != 0)
                return c;
        }

        return x.Length.CompareTo(y.Length);
    }

    /// <summary>Scalar-Formel mit Null-Nenner-Sonderfaellen; 0 ausserhalb
    /// des Bereichs.</summary>
    public static double Scalar(
        double[] coords, double[] peak, double[] start, double[] end)
    {
        // Each axis with a nonzero peak multiplies in a factor: 1 at the peak, rising linearly
        // from start and falling toward end. Axes with peak 0 are ignored, so an all-zero peak
        // scores 1 everywhere. Example: peak 1, start 0, end 1 at 0.25 gives 0.25, and two such
        // axes at 0.5 give 0.25. coords needs at least peak.Length entries.
        double scalar = 1.0;
        for (int i = 0; i < peak.Length; i++)
        {
            double p = peak[i];
            if (p == 0)
                continue;
            double c = coords[i];
            if (c == p)
                continue;
            if (c < start[i] || c > end[i])
                return 0; // Ausserhalb des Bereichs.

            scalar *= c < p
                ? (p == start[i] ? 0 : (c - start[i]) / (p - start[i]))
                : (p == end[i] ? 0 : (end[i] - c) / (end[i] - p));
        }

        return scalar;
    }
}

namespace AlnoTo.Imaging;

/// <summary>
/// Ein Abschnittspunkt eines Codeblock-Datenstroms: Stand nach Abschluss
/// eines Durchlaufs (Passes).
/// </summary>
/// <param name="Passes">Kumulierte Durchläufe</param>
/// <param name="Length">Datenlänge in Bytes</param>
/// <param name="Distortion">Verbleibende Verzerrung nach diesen Durchläufen</param>
public readonly record struct Jpeg2000TruncationPoint(int Passes, int Length, double Distortion);

/// <summary>
/// Auswahl der Abschnittspunkte: konvexe Hülle der Rate-Verzerrung-Punkte je
/// Codeblock und Lagrange-Suche nach der Schwelle, die ein Bitbudget einhält.
/// </summary>
public static class Jpeg2000RateControl
{
    /// <summary>
    /// Konvexe Hülle der Rate-Verzerrung-Punkte: ausgehend vom ersten Punkt wird
    /// jeweils der Nachfolger mit der steilsten Verzerrungsabnahme je Byte angehängt;
    /// Punkte ohne Längenzuwachs oder ohne Verzerrungsabnahme entfallen.
    /// </summary>
    public static IReadOnlyList<Jpeg2000TruncationPoint> ConvexHull(
        IReadOnlyList<Jpeg2000TruncationPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // For non-empty input the first point always starts the hull, whatever its length.
        if (points.Count == 0) return [];
        var hull = new List<Jpeg2000TruncationPoint> { points[0] };
        int last = 0;
        while (true)
        {
            // Nachfolger mit der steilsten Steigung; bei Gleichstand gewinnt der frühere.
            int best = -1;
            // Starting at 0 with a strict comparison admits only strictly positive slopes.
            double bestSlope = 0;
            for (int i = last + 1; i < points.Count; i++)
            {
                // Deltas are taken against the last hull point, not the previous raw point, so
                // skipped points drop out.
                int dLen = points[i].Length - points[last].Length;
                if (dLen <= 0) continue;
                double dDist = points[last].Distortion - points[i].Distortion;
                if (dDist <= 0) continue; // dominierter Punkt

                double slope = dDist / dLen;
                if (slope > bestSlope)
                {
                    bestSlope = slope;
                    best = i;
                }
            }
            // `last` only grows, so the loop ends after at most points.Count steps.
            if (best < 0) return hull;
            hull.Add(points[best]);
            last = best;
        }
    }

    /// <summary>
    /// Wählt je Codeblock die Zahl der Durchläufe so, dass die Gesamtlänge das
    /// <paramref name="budget"/> nicht übersteigt.
    /// </summary>
    public static int[] SelectPasses(IReadOnlyList<IReadOnlyList<Jpeg2000TruncationPoint>> blocks, int budget)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        // Hülle je Block und größte vorkommende Steigung als obere Schranke für λ.
        var hulls = new IReadOnlyList<Jpeg2000TruncationPoint>[blocks.Count];
        double upperBound = 0;
        for (int b = 0; b < blocks.Count; b++)
        {
            // A null block is treated like a block without points.
            hulls[b] = ConvexHull(blocks[b] ?? []);
            for (int i = 1; i < hulls[b].Count; i++)
            {
                int dLen = hulls[b][i].Length - hulls[b][i - 1].Length;
                double dDist = hulls[b][i - 1].Distortion - hulls[b][i].Distortion;
                // Hull points always have a positive length delta, so this division never divides
                // by zero.
                upperBound = Math.Max(upperBound, dDist / dLen);
            }
        }

        if (budget <= 0 || upperBound <= 0)
        {
            // With λ = double.MaxValue no slope qualifies, so every block gets 0 passes.
            return TakePointsAbove(hulls, double.MaxValue, out _); // keine Durchläufe
        }

        // Binärsuche: kleinstes λ, bei dem die Summe der gewählten Längen
        // noch ins Budget passt.
        double lo = 0, hi = upperBound * 2;
        // `hi` exceeds every hull slope, so this selection takes no points and totals 0. It is the
        // fallback result.
        var best = TakePointsAbove(hulls, hi, out long minTotal);
        if (minTotal > budget) return best; // selbst an der oberen Schranke passt es nicht

        // Invariant: the selection at `hi` always fits the budget. A smaller λ takes more points,
        // so the total grows monotonically as λ falls.
        for (int iter = 0; iter < 60; iter++)
        {
            double mid = (lo + hi) / 2;
            var sel = TakePointsAbove(hulls, mid, out long total);
            // The total is a long because summing int lengths over many blocks can exceed int.
            if (total <= budget)
            {
                best = sel;
                hi = mid;
            }
            else
            {
                lo = mid;
            }
        }
        return best;
    }

    /// <summary>
    /// Nimmt je Block die Hüllpunkte, solange deren Steigung ΔD/ΔL mindestens λ beträgt,
    /// und liefert die Pass-Zahl des letzten genommenen Punkts.
    /// Die Summe der Längen kommt in <paramref name="totalLength"/> zurück.
    /// </summary>
    private static int[] TakePointsAbove(IReadOnlyList<Jpeg2000TruncationPoint>[] hulls,
                                         double lambda, out long totalLength)
    {
        var sel = new int[hulls.Length];
        totalLength = 0;
        for (int b = 0; b < hulls.Length; b++)
        {
            var hull = hulls[b];
            // Lengths are cumulative, so the block length is the Length of the last point taken,
            // not a sum of deltas.
            int cumLen = 0;
            // If no segment qualifies, the block contributes 0 passes and 0 bytes, even when
            // hull[0] itself has passes or length.
            int bestPasses = 0;
            for (int i = 1; i < hull.Count; i++)
            {
                int dLen = hull[i].Length - hull[i - 1].Length;
                if (dLen <= 0) continue;
                double dDist = hull[i - 1].Distortion - hull[i].Distortion;
                // A slope exactly equal to λ is still taken.
                if (dDist / dLen < lambda) break; // Steigungen der Hülle fallen monoton
                bestPasses = hull[i].Passes;
                cumLen = hull[i].Length;
            }
            sel[b] = bestPasses;
            totalLength += cumLen;
        }
        return sel;
    }
}

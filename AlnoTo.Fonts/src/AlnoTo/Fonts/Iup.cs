/*
 * Fills in deltas for untouched outline points from the touched ones, one contour at a time.
 * Interpolate splits the points into contours at the inclusive indices in EndPoints.
 * InterpolateContour then rewrites dx and dy in place for untouched points and only reads touched.
 * Segment handles each coordinate axis separately.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// Interpolation of Untouched Points: fehlende Deltas je Outline-Kontur aus den beruehrten
/// Nachbarpunkten ableiten.
/// </summary>
internal static class Iup
{
    /// <summary>Weist <paramref name="dx"/>/<paramref name="dy"/> (mutierbar, Markierungs-Flags aus
    /// <paramref name="touched"/> sind vorausgesetzt) die iup-interpolierten Deltas zu.</summary>
    public static void Interpolate(MutableGlyph glyph, double[] dx, double[] dy, bool[] touched)
    {
        int[] endPts = glyph.EndPoints;
        int start = 0;
        foreach (int end in endPts)
        {
            InterpolateContour(glyph.X, glyph.Y, dx, dy, touched, start, end);
            start = end + 1;
        }
    }

    internal static void InterpolateContour(
        int[] xs, int[] ys, double[] dx, double[] dy, bool[] touched, int start, int end)
    {
        int n = end - start + 1;
        if (n <= 0)
            return;
        var touchedPts = new System.Collections.Generic.List<int>();
        for (int i = start; i <= end; i++)
        {
            if (touched[i])
                touchedPts.Add(i);
        }

        if (touchedPts.Count == 0)
            return;
        // With a single touched point, every other point copies its delta, so the whole contour
        // shifts rigidly.
        if (touchedPts.Count == 1)
        {
            int only = touchedPts[0];
            for (int i = start; i <= end; i++)
            {
                if (!touched[i])
                {
                    dx[i] = dx[only];
                    dy[i] = dy[only];
                }
            }

            return;
        }

        int tc = touchedPts.Count;
        // Each touched point is paired with the next one, and the last with the first. The
        // untouched points between them are walked forward, wrapping past the contour end.
        // Example: contour 10–14 touched at 11 and 13 fills 12 from (11, 13), then 14 and 10 from
        // (13, 11).
        for (int t = 0; t < tc; t++)
        {
            int p1 = touchedPts[t], p2 = touchedPts[(t + 1) % tc];
            for (int i = (p1 - start + 1) % n + start; i != p2; i = (i - start + 1) % n + start)
            {
                dx[i] = Segment(xs[i], xs[p1], dx[p1], xs[p2], dx[p2]);
                dy[i] = Segment(ys[i], ys[p1], dy[p1], ys[p2], dy[p2]);
            }
        }
    }

    private static double Segment(int coord, int c1, double d1, int c2, double d2)
    {
        if (c1 == c2)
            return d1 == d2 ? d1 : 0; // Degenerierte Kontur — sollte ausgeschlossen sein.
        // After swapping so that c1 < c2, points outside the span take the nearer reference's
        // delta and points inside are interpolated linearly. Example: c1 100 with delta 10 and c2
        // 200 with delta 30 give 20 at 150 and 30 at 250.
        if (c1 > c2)
            (c1, c2, d1, d2) = (c2, c1, d2, d1);
        if (coord <= c1)
            return d1;
        if (coord >= c2)
            return d2;
        return d1 + (d2 - d1) * (coord - c1) / (c2 - c1);
    }
}

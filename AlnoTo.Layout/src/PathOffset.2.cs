namespace AlnoTo.Layout;

/// <summary>
/// Parallele eines Pfades im Abstand distance — die Seite folgt bei geschlossenen Vielecken der Umlaufrichtung.
///
/// An jeder Ecke liegt der neue Punkt auf der Winkelhalbierenden der Kantennormalen; bei zu spitzen Ecken
/// wird die Gehrung auf das Vierfache des Abstands begrenzt.
/// </summary>
public static class PathOffset
{
    private const double MaxMiter = 4.0;

    public static IReadOnlyList<(double X, double Y)> Offset(IReadOnlyList<(double X, double Y)> points, bool closed, double distance)
    {
        var pts = Deduplicate(points, closed);
        // This returns the cleaned copy, with non-finite points and repeats removed, not the
        // input.
        if (pts.Count < 2 || !double.IsFinite(distance) || distance == 0) return pts;

        // Umlaufrichtung (geschlossene Vielecke): Kreuzprodukt-Vorzeichen der Shoelace-Formel.
        var sign = 1.0;
        if (closed && pts.Count >= 3)
        {
            var area = 0.0;
            for (var i = 0; i < pts.Count; i++)
            {
                var (ax, ay) = pts[i]; var (bx, by) = pts[(i + 1) % pts.Count];
                area += ax * by - bx * ay;
            }
            // With this sign, a positive distance moves a closed ring outward and a negative one
            // inward, whatever its winding. Zero area counts as positive. Open paths keep sign 1
            // and shift toward (dy, -dx) of each edge direction.
            sign = area >= 0 ? 1 : -1;
        }

        var n = pts.Count;
        var result = new (double, double)[n];
        for (var i = 0; i < n; i++)
        {
            var inSeg = (closed || i > 0) ? Normal(pts[(i - 1 + n) % n], pts[i], sign) : ((double X, double Y)?)null;
            var outSeg = (closed || i < n - 1) ? Normal(pts[i], pts[(i + 1) % n], sign) : ((double X, double Y)?)null;
            // At the ends of an open path one normal is missing, so the other stands in for both
            // and the factor is 1.
            var nIn = inSeg ?? outSeg!.Value;
            var nOut = outSeg ?? inSeg!.Value;
            var dx = nIn.X + nOut.X; var dy = nIn.Y + nOut.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                result[i] = (pts[i].X + nIn.X * distance, pts[i].Y + nIn.Y * distance); // Umkehrpunkt: Normale der einlaufenden Kante
                continue;
            }
            dx /= len; dy /= len;
            var cos = dx * nIn.X + dy * nIn.Y;                       // Kosinus zwischen Winkelhalbierender und Kantennormale
            // Using 1/cos keeps the point at the full distance from both edges: a right angle
            // gives cos ≈ 0.707 and factor ≈ 1.414. At cos ≤ 0.25 the factor stays 4.
            var factor = cos > 1 / MaxMiter ? 1 / cos : MaxMiter;    // zu spitz → Gehrung begrenzen
            result[i] = (pts[i].X + dx * factor * distance, pts[i].Y + dy * factor * distance);
        }
        return result;
    }

    private static List<(double X, double Y)> Deduplicate(IReadOnlyList<(double X, double Y)> points, bool closed)
    {
        var result = new List<(double, double)>(points.Count);
        foreach (var (x, y) in points)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y)) continue;
            if (result.Count > 0 && Math.Abs(result[^1].Item1 - x) <= 1e-9 && Math.Abs(result[^1].Item2 - y) <= 1e-9) continue;
            result.Add((x, y));
        }
        if (closed && result.Count > 2 && Math.Abs(result[0].Item1 - result[^1].Item1) < 1e-9 && Math.Abs(result[0].Item2 - result[^1].Item2) < 1e-9)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    private static (double X, double Y) Normal((double X, double Y) a, (double X, double Y) b, double sign)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        return len <= 0 ? (0, 0) : (sign * dy / len, -dx * sign / len);
    }
}

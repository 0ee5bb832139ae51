namespace AlnoTo.Layout;

/// <summary>Ein Schritt einer benutzerdefinierten Shape-Geometrie in Punkt-Koordinaten der Zeichenfläche (y abwärts).</summary>
/// <param name="Operation">Bewegen, Linie, Kurve oder Schließen.</param>
/// <param name="X">X-Koordinate in Punkt.</param>
/// <param name="Y">Y-Koordinate in Punkt.</param>
/// <param name="C1X">X-Kontrollpunkt 1 einer <see cref="ShapePathOperation.CurveTo"/> in Punkt.</param>
/// <param name="C1Y">Y-Kontrollpunkt 1.</param>
/// <param name="C2X">X-Kontrollpunkt 2.</param>
/// <param name="C2Y">Y-Kontrollpunkt 2.</param>
public readonly record struct ShapePathSegment(
    ShapePathOperation Operation,
    double X,
    double Y,
    double C1X = 0,
    double C1Y = 0,
    double C2X = 0,
    double C2Y = 0)
{
    /// <summary>True wenn alle Koordinaten endlich sind.</summary>
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(C1X) && double.IsFinite(C1Y) && double.IsFinite(C2X) && double.IsFinite(C2Y);

    /// <summary>Erzeugt ein kubisches Bézier-Segment (Kontrollpunkt 1, Kontrollpunkt 2, Ziel).</summary>
    public static ShapePathSegment Curve(double c1X, double c1Y, double c2X, double c2Y, double x, double y)
        => new(ShapePathOperation.CurveTo, x, y, c1X, c1Y, c2X, c2Y);
}

/// <summary>Unterteilt Segmente und kubische Kurven deterministisch in offene oder geschlossene Polylinien-Teilpfade.</summary>
public static class ShapePathGeometry
{
    /// <summary>Feste Anzahl der Kurvenschritte je kubischer Bézierkurve.</summary>
    private const int Kurvenschritte = 16;

    /// <summary>Zerlegt die `segmente` (Punkt-Koordinaten der Zeichenfläche, y abwärts) in Polylinien-Teilpfade.</summary>
    public static List<(IReadOnlyList<(double X, double Y)> Points, bool Closed)> Flatten(IReadOnlyList<ShapePathSegment> segmente)
    {
        var ergebnis = new List<(IReadOnlyList<(double X, double Y)> Points, bool Closed)>();
        List<(double X, double Y)>? aktuell = null;

        void Abschliessen(bool geschlossen)
        {
            // Subpaths with fewer than two points are dropped, so a lone MoveTo, or a Close right
            // after one, yields nothing.
            if (aktuell is { Count: >= 2 })
            {
                ergebnis.Add((aktuell, geschlossen));
            }
            aktuell = null;
        }

        foreach (var segment in segmente)
        {
            // Non-finite segments are skipped as if absent. A skipped MoveTo lets the lines that
            // follow extend the previous subpath.
            if (!segment.IsFinite)
            {
                continue;
            }
            switch (segment.Operation)
            {
                case ShapePathOperation.MoveTo:
                    Abschliessen(false);
                    aktuell = [(segment.X, segment.Y)];
                    break;
                case ShapePathOperation.LineTo:
                    // Lines before any MoveTo, or after a Close, are ignored because aktuell is
                    // null.
                    aktuell?.Add((segment.X, segment.Y));
                    break;
                case ShapePathOperation.CurveTo:
                    if (aktuell is { Count: > 0 })
                    {
                        var (startX, startY) = aktuell[^1];
                        // Starting at step 1 avoids repeating the current point. Step 16 gives t =
                        // 1 and lands exactly on the end point, so each curve adds 16 points.
                        for (var schritt = 1; schritt <= Kurvenschritte; schritt++)
                        {
                            var t = (double)schritt / Kurvenschritte;
                            var u = 1 - t;
                            aktuell.Add((
                                (u * u * u * startX) + (3 * u * u * t * segment.C1X) + (3 * u * t * t * segment.C2X) + (t * t * t * segment.X),
                                (u * u * u * startY) + (3 * u * u * t * segment.C1Y) + (3 * u * t * t * segment.C2Y) + (t * t * t * segment.Y)));
                        }
                    }
                    break;
                case ShapePathOperation.Close:
                    // Close does not append the first point again; only the Closed flag marks the
                    // closure.
                    Abschliessen(true);
                    break;
            }
        }
        // A trailing subpath without a Close is returned as open.
        Abschliessen(false);
        return ergebnis;
    }
}

/*
 * Turns path segments into point lists. Each list is a subpath that starts with a move and ends
 * with a close, a new move or the end of input, and each cubic curve is replaced by fixed-step
 * points.
 */
namespace AlnoTo.Layout;

/// <summary>Flattening der Pfad-Segmente: konstante Teilungsanzahl pro Bezier,
/// Ergebnis offene bzw. geschlossene Teilpolygone.</summary>
public static class ShapePathGeometry
{
    // 16 Schritte je Bezierbogen — bewusst konstant statt adaptiv,
    // damit die Ausgabe reproduzierbar bleibt.
    private const int SubdivisionsProBezier = 16;

    public static List<(IReadOnlyList<(double X, double Y)> Punkte, bool Geschlossen)> Flatten(
        IReadOnlyList<ShapePathSegment> segmente)
    {
        var ergebnis = new List<(IReadOnlyList<(double, double)>, bool)>();
        List<(double X, double Y)>? aktuell = null;
        void Beenden(bool geschlossen)
        {
            // Subpaths with fewer than two points are dropped.
            if (aktuell is { Count: >= 2 }) ergebnis.Add((aktuell, geschlossen));
            aktuell = null;
        }
        foreach (var s in segmente)
        {
            // Segments with any NaN or infinite coordinate are skipped entirely.
            if (!s.IsFinite) continue;
            switch (s.Operation)
            {
                case ShapePathOperation.MoveTo:
                    Beenden(false);
                    aktuell = [(s.X, s.Y)];
                    break;
                case ShapePathOperation.LineTo:
                    // Lines before the first MoveTo, or after a Close, are ignored because no
                    // subpath is open.
                    aktuell?.Add((s.X, s.Y));
                    break;
                case ShapePathOperation.CurveTo:
                {
                    if (aktuell is not { Count: > 0 } polygon) break;
                    var (sx, sy) = polygon[^1];
                    // The samples run from t = 1/16 to 1, so the start point is not repeated and
                    // the last sample is exactly the end point.
                    for (var i = 1; i <= SubdivisionsProBezier; i++)
                    {
                        var t = i / (double)SubdivisionsProBezier;
                        var u = 1 - t;
                        polygon.Add((
                            u * u * u * sx + 3 * u * u * t * s.C1X + 3 * u * t * t * s.C2X + t * t * t * s.X,
                            u * u * u * sy + 3 * u * u * t * s.C1Y + 3 * u * t * t * s.C2Y + t * t * t * s.Y));
                    }
                    break;
                }
                case ShapePathOperation.Close:
                    // Close does not add the first point again; it only marks the list as closed.
                    Beenden(true);
                    break;
            }
        }
        // A trailing subpath without a Close is kept as open.
        Beenden(false);
        return ergebnis;
    }
}

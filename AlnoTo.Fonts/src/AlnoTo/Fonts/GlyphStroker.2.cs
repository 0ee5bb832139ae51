namespace AlnoTo.Fonts;

/// <summary>
/// Verbreitert die Mittellinie eines Pfads zu einem gefuellten Strich: je Glied ein Viereck, je Ecke eine
/// Verbindung und an freien Enden eine Kappe. Die Stuecke werden danach mit
/// <see cref="GlyphOverlapRemover.RemoveOverlaps"/> zu einer Form vereinigt; gelingt das nicht, bleiben sie
/// unvereinigt stehen.
/// </summary>
public static class GlyphStroker
{
    /// <summary>
    /// Die hoechste Zahl ausgegebener Konturen; ist sie ueberschritten, werden keine weiteren Umlaeufe gestrichen.
    /// </summary>
    public const int MaxStuecke = 50_000;

    /// <summary>Der Kontrollpunktabstand eines Viertelkreises als Kubikkurve, bezogen auf den Radius.</summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>
    /// Verbreitert die Mittellinie <paramref name="mittellinie"/> zum Strich der Breite <paramref name="breite"/>.
    /// </summary>
    /// <param name="mittellinie">Der zu verbreiternde Pfad; Kurven werden in Geradenstuecke zerlegt.</param>
    /// <param name="breite">Die Strichbreite.</param>
    /// <param name="geschlossen">Je Umlauf, in derselben Reihenfolge wie <paramref name="mittellinie"/>, ob er geschlossen ist.</param>
    /// <param name="join">Die Form der Ecken.</param>
    /// <param name="cap">Die Form freier Enden: ohne Kappe (<see cref="GlyphStrokeCap.Butt"/>), um die halbe Breite
    /// verlaengert (<see cref="GlyphStrokeCap.Square"/>) oder mit einem Kreis (<see cref="GlyphStrokeCap.Round"/>).</param>
    /// <param name="miterLimit">Die Obergrenze fuer die Laenge gehrungsgespitzter Ecken im Verhaeltnis zur Strichbreite;
    /// darueber wird die Ecke abgeschnitten.</param>
    /// <exception cref="ArgumentNullException"><paramref name="mittellinie"/> oder <paramref name="geschlossen"/> fehlt.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="breite"/> ist nicht endlich oder nicht positiv.</exception>
    public static GlyphPath Stroke(
        GlyphPath mittellinie,
        double breite,
        IReadOnlyList<bool> geschlossen,
        GlyphStrokeJoin join = GlyphStrokeJoin.Miter,
        GlyphStrokeCap cap = GlyphStrokeCap.Butt,
        double miterLimit = 10d)
    {
        ArgumentNullException.ThrowIfNull(mittellinie);
        ArgumentNullException.ThrowIfNull(geschlossen);
        if (!double.IsFinite(breite) || breite <= 0d)
            throw new ArgumentOutOfRangeException(nameof(breite), "Die Linienbreite muss positiv und endlich sein.");
        // A non-finite limit, or one below 1, falls back to the default 10.
        if (!double.IsFinite(miterLimit) || miterLimit < 1.0)
            miterLimit = 10d;

        double halb = breite / 2d;
        var pfad = new GlyphPath();

        for (int i = 0; i < mittellinie.Contours.Count; i++)
        {
            var umlauf = mittellinie.Contours[i];
            // When geschlossen is shorter than the contour list, the remaining contours are
            // treated as open.
            bool zu = i < geschlossen.Count && geschlossen[i];
            Kontur(Zerlege(umlauf, breite), zu, halb, join, cap, miterLimit, pfad);
            // The limit is checked after each whole contour, so the output can exceed MaxStuecke
            // by the pieces of the last contour.
            if (pfad.Contours.Count > MaxStuecke) break;
        }

        if (pfad.IsEmpty) return pfad;
        // The merge is kept only if it left no unclosed chains. Otherwise, or on
        // NotSupportedException, the overlapping pieces are returned unmerged. Any other exception
        // propagates.
        try
        {
            var vereinigt = GlyphOverlapRemover.RemoveOverlaps(pfad, GlyphContourDirection.CounterClockwise);
            return vereinigt.UnclosedChains == 0 ? vereinigt.Path : pfad;
        }
        catch (NotSupportedException)
        {
            return pfad;
        }
    }

    /// <summary>
    /// Legt die Strichstuecke eines Umlaufs in <paramref name="ziel"/>: je Glied ein Viereck, je Ecke eine Verbindung
    /// und bei offenen Umlaeufen an beiden Enden eine Kappe. Ein einzelner Punkt wird bei runder oder eckiger Kappe
    /// zu einem Kreis oder Quadrat.
    /// </summary>
    private static void Kontur(
        List<GlyphPoint> punkte, bool geschlossen, double halb,
        GlyphStrokeJoin join, GlyphStrokeCap cap, double grenze, GlyphPath ziel)
    {
        // Ein wiederholter Endpunkt eines geschlossenen Umlaufs ist kein eigenes Glied.
        if (geschlossen && punkte.Count > 2 && Gleich(punkte[0], punkte[^1])) punkte.RemoveAt(punkte.Count - 1);
        // A contour that collapsed to one point draws only a cap: a circle of radius halb for
        // Round, a square of side breite for Square, and nothing for Butt or for closed contours.
        if (punkte.Count == 1 || (punkte.Count == 2 && Gleich(punkte[0], punkte[1])))
        {
            if (!geschlossen && cap == GlyphStrokeCap.Round)
            {
                ziel.Contours.Add(Kreis(punkte[0], halb));
                return;
            }
            if (!geschlossen && cap == GlyphStrokeCap.Square)
                ziel.Contours.Add(Vieleck([
                    new GlyphPoint(punkte[0].X - halb, punkte[0].Y - halb),
                    new GlyphPoint(punkte[0].X + halb, punkte[0].Y - halb),
                    new GlyphPoint(punkte[0].X + halb, punkte[0].Y + halb),
                    new GlyphPoint(punkte[0].X - halb, punkte[0].Y + halb),
                ]));
            return;
        }

        int n = punkte.Count;

        // Je Glied des Umlaufs ein Viereck
        int gliedZahl = geschlossen ? n : n - 1;
        for (int g = 0; g < gliedZahl; g++)
        {
            var a = punkte[g];
            var b = punkte[(g + 1) % n];
            var (nx, ny) = Normale(a, b);
            ziel.Contours.Add(Vieleck([
                new GlyphPoint(a.X + nx * halb, a.Y + ny * halb),
                new GlyphPoint(b.X + nx * halb, b.Y + ny * halb),
                new GlyphPoint(b.X - nx * halb, b.Y - ny * halb),
                new GlyphPoint(a.X - nx * halb, a.Y - ny * halb),
            ]));
        }

        // Je innere Ecke eine Verbindung; ein offener Umlauf hat an Anfang und Ende keine
        int eckenErste = geschlossen ? 0 : 1;
        // An open contour has no join at its first and last point. With 4 points, joins sit at
        // points 1 and 2.
        int eckenLetzte = geschlossen ? n - 1 : n - 2;
        for (int j = eckenErste; j <= eckenLetzte; j++)
            Ecke(punkte[(j - 1 + n) % n], punkte[j], punkte[(j + 1) % n], halb, join, grenze, ziel);

        if (geschlossen) return;

        // The direction runs from the neighbour toward the end, so each cap extends outward.
        Kappe(punkte[1], punkte[0], halb, cap, ziel);
        Kappe(punkte[n - 2], punkte[n - 1], halb, cap, ziel);
    }

    /// <summary>
    /// Die Verbindung an der Ecke <paramref name="v"/> auf ihrer Aussenseite: ein Kreis bei runden Ecken, eine
    /// Gehrungsspitze, solange sie die Grenze einhaelt, sonst ein abgeschnittenes Dreieck. Gerade Durchlaeufe
    /// brauchen keine Verbindung.
    /// </summary>
    private static void Ecke(GlyphPoint vor, GlyphPoint v, GlyphPoint nach, double halb,
        GlyphStrokeJoin join, double grenze, GlyphPath ziel)
    {
        var (ax, ay) = Normale(vor, v);
        var (bx, by) = Normale(v, nach);
        double kreuz = ax * by - ay * bx;
        // kreuz is the sine of the turn. A straight continuation needs no join. A 180° reversal
        // also has a near-zero cross product, but the dot product test lets it through.
        if (Math.Abs(kreuz) < 1e-12 && ax * bx + ay * by > 0d) return;

        if (join == GlyphStrokeJoin.Round)
        {
            // A full circle is drawn at the vertex. Its inner half lies under the segment quads.
            ziel.Contours.Add(Kreis(v, halb));
            return;
        }

        // die Aussenseite der Ecke: rechts bei einer Linkskurve, links bei einer Rechtskurve
        double seite = kreuz > 0d ? -1d : 1d;
        var erste = new GlyphPoint(v.X + seite * ax * halb, v.Y + seite * ay * halb);
        var zweite = new GlyphPoint(v.X + seite * bx * halb, v.Y + seite * by * halb);

        if (join == GlyphStrokeJoin.Miter)
        {
            double sx = ax + bx, sy = ay + by;
            // sx, sy is the sum of the two unit normals, whose length is 2*cos(φ/2) for a turn
            // angle φ. At 90° this gives 2/4 = 0.5. A full reversal gives 0 and falls back to the
            // bevel.
            double cosQuadrat = (sx * sx + sy * sy) / 4d;
            if (cosQuadrat > 1e-12)
            {
                // This is the distance from the vertex to the miter tip, halb / cos(φ/2).
                double spitze = halb / Math.Sqrt(cosQuadrat);
                // The miter is kept while its corner-to-corner length, 2*spitze, stays within
                // grenze times the stroke width. At a 90° turn spitze is about 1.414*halb, well
                // inside the default 10. The default is exceeded once the turn passes about
                // 168.5°.
                if (spitze * 2d <= grenze * halb * 2d)
                {
                    double laenge = Math.Sqrt(sx * sx + sy * sy);
                    var gehrung = new GlyphPoint(v.X + seite * sx / laenge * spitze, v.Y + seite * sy / laenge * spitze);
                    ziel.Contours.Add(Vieleck(v, erste, gehrung, zweite));
                    return;
                }
            }
        }

        // The bevel is the triangle between the vertex and both outer quad corners, which fills
        // the gap. It is used for Bevel joins and for miters over the limit.
        ziel.Contours.Add(Vieleck(v, erste, zweite));
    }

    /// <summary>Die Kappe an einem freien Ende: ein Kreis bei runden Enden, eine um die halbe Breite in die
    /// Richtung verlaengerte Kante bei eckigen Enden, keine bei stumpfen.</summary>
    private static void Kappe(GlyphPoint zweit, GlyphPoint ende, double halb, GlyphStrokeCap cap, GlyphPath ziel)
    {
        switch (cap)
        {
            case GlyphStrokeCap.Round:
                ziel.Contours.Add(Kreis(ende, halb));
                return;
            case GlyphStrokeCap.Square:
            {
                double dx = ende.X - zweit.X, dy = ende.Y - zweit.Y;
                double laenge = Math.Sqrt(dx * dx + dy * dy);
                // Without a direction the square cap cannot be oriented, so it is skipped.
                if (laenge < 1e-12) return;
                double vx = dx / laenge, vy = dy / laenge;
                double nx = -vy, ny = vx;
                // mitte is the end point moved halb further along the segment direction.
                var mitte = new GlyphPoint(ende.X + vx * halb, ende.Y + vy * halb);
                ziel.Contours.Add(Vieleck([
                    new GlyphPoint(ende.X + nx * halb, ende.Y + ny * halb),
                    new GlyphPoint(mitte.X + nx * halb, mitte.Y + ny * halb),
                    new GlyphPoint(mitte.X - nx * halb, mitte.Y - ny * halb),
                    new GlyphPoint(ende.X - nx * halb, ende.Y - ny * halb),
                ]));
                return;
            }
        }
    }

    /// <summary>
    /// Zerlegt einen Umlauf in eine Polylinie: Quadrat- und Kubikstuecke werden in 4 bis 256 Glieder geteilt,
    /// etwa eines je Viertel der Strichbreite. Doppelt gefuehrte Punkte werden einmal genommen.
    /// </summary>
    private static List<GlyphPoint> Zerlege(GlyphContour k, double breite)
    {
        var roh = new List<GlyphPoint> { k.Start };
        var anfang = k.Start;
        foreach (var segment in k.Segments)
        {
            switch (segment.Kind)
            {
                case GlyphSegmentKind.Quadratic:
                {
                    double haenge = Abstand(anfang, segment.Control1) + Abstand(segment.Control1, segment.End);
                    // The control polygon length is never shorter than the curve, and it is cut
                    // into pieces of about a quarter of the width, clamped to 4..256. With width
                    // 40, a hull of 300 gives 30 pieces, a hull of 10 gives 4, and a hull of 5000
                    // gives 256.
                    int glieder = Math.Clamp((int)Math.Ceiling(haenge / Math.Max(breite / 4d, haenge / 256d)), 4, 256);
                    for (int i = 1; i <= glieder; i++)
                    {
                        double t = i / (double)glieder, u = 1 - t;
                        roh.Add(new GlyphPoint(
                            u * u * anfang.X + 2 * u * t * segment.Control1.X + t * t * segment.End.X,
                            u * u * anfang.Y + 2 * u * t * segment.Control1.Y + t * t * segment.End.Y));
                    }
                    break;
                }
                case GlyphSegmentKind.Cubic:
                {
                    double haenge = Abstand(anfang, segment.Control1) + Abstand(segment.Control1, segment.Control2)
                                   + Abstand(segment.Control2, segment.End);
                    int glieder = Math.Clamp((int)Math.Ceiling(haenge / Math.Max(breite / 4d, haenge / 256d)), 4, 256);
                    for (int i = 1; i <= glieder; i++)
                    {
                        double t = i / (double)glieder, u = 1 - t;
                        roh.Add(new GlyphPoint(
                            u * u * u * anfang.X + 3 * u * u * t * segment.Control1.X
                            + 3 * u * t * t * segment.Control2.X + t * t * t * segment.End.X,
                            u * u * u * anfang.Y + 3 * u * u * t * segment.Control1.Y
                            + 3 * u * t * t * segment.Control2.Y + t * t * t * segment.End.Y));
                    }
                    break;
                }
                default:
                    // A line adds only its end point, because its start is already in the list.
                    roh.Add(segment.End);
                    break;
            }

            anfang = segment.End;
        }

        // mehrfach gefuehrte Punkte einmal nehmen
        var punkte = new List<GlyphPoint>(roh.Count) { roh[0] };
        foreach (var p in roh.Skip(1))
            if (!Gleich(p, punkte[^1])) punkte.Add(p);
        return punkte;
    }

    /// <summary>Die linke Einheitsnormale der Richtung <paramref name="v"/>→<paramref name="w"/>; null bei gleichen Punkten.</summary>
    private static (double X, double Y) Normale(GlyphPoint v, GlyphPoint w)
    {
        double dx = w.X - v.X, dy = w.Y - v.Y;
        double laenge = Math.Sqrt(dx * dx + dy * dy);
        return laenge < 1e-12 ? (0d, 0d) : (-dy / laenge, dx / laenge);
    }

    /// <summary>Ein geschlossenes Vieleck aus Geraden, stets gegen den Uhrzeigersinn umlaufend.</summary>
    private static GlyphContour Vieleck(params GlyphPoint[] punkte)
    {
        double flaeche = 0d;
        for (int i = 0; i < punkte.Length; i++)
        {
            var naechster = punkte[(i + 1) % punkte.Length];
            flaeche += punkte[i].X * naechster.Y - naechster.X * punkte[i].Y;
        }
        // This sum is twice the signed area. A negative sum means clockwise, so every piece is
        // turned counterclockwise before merging.
        if (flaeche < 0d) Array.Reverse(punkte);

        var kontur = new GlyphContour(punkte[0]);
        foreach (var p in punkte.Skip(1))
            kontur.Segments.Add(GlyphSegment.Line(p));
        kontur.Segments.Add(GlyphSegment.Line(punkte[0]));
        return kontur;
    }

    /// <summary>Ein Kreis um <paramref name="m"/> mit dem Radius <paramref name="r"/> aus vier Kubikstuecken.</summary>
    private static GlyphContour Kreis(GlyphPoint m, double r)
    {
        double k = r * Kappa;
        // The circle starts at the rightmost point and runs counterclockwise through the top, the
        // same winding that Vieleck produces.
        return new GlyphContour(new GlyphPoint(m.X + r, m.Y))
        {
            Segments =
            {
                GlyphSegment.Cubic(new GlyphPoint(m.X + r, m.Y + k), new GlyphPoint(m.X + k, m.Y + r), new GlyphPoint(m.X, m.Y + r)),
                GlyphSegment.Cubic(new GlyphPoint(m.X - k, m.Y + r), new GlyphPoint(m.X - r, m.Y + k), new GlyphPoint(m.X - r, m.Y)),
                GlyphSegment.Cubic(new GlyphPoint(m.X - r, m.Y - k), new GlyphPoint(m.X - k, m.Y - r), new GlyphPoint(m.X, m.Y - r)),
                GlyphSegment.Cubic(new GlyphPoint(m.X + k, m.Y - r), new GlyphPoint(m.X + r, m.Y - k), new GlyphPoint(m.X + r, m.Y)),
            },
        };
    }

    private static double Abstand(GlyphPoint a, GlyphPoint b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static bool Gleich(GlyphPoint a, GlyphPoint b) =>
        Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;
}

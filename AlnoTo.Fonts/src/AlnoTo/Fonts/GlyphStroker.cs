/*
 * Turns centerlines into filled outlines. Stroke flattens each contour of the input path into a
 * point list with Polygon. Formiere then appends separate filled pieces to one shared output path:
 * a four-point polygon per segment, a join piece per corner from Gelenk and, on open lines, end
 * pieces from Enden. Kreis supplies circles for round joins and caps, and Rechteck turns every
 * polygonal piece counterclockwise. The overlapping pieces are finally merged by the overlap
 * remover. If merging leaves unclosed chains or throws NotSupportedException, the unmerged pieces
 * are returned instead.
 */
namespace AlnoTo.Fonts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Resources;

    /// <summary>
    /// Wandelt eine Mittellinie mit einer Strichstärke in eine Füllkontur um.
    /// Die Kurven werden durch Linien angenähert.
    /// </summary>
    public static class GlyphStroker
    {
        /// <summary>
        /// Soft limit on the number of pieces. Stroke checks it only after a whole contour is done,
        /// so the result can exceed it by that contour's pieces, and the remaining contours are
        /// skipped.
        /// </summary>
        public const Int32 MaxStuecke = 50_000;

        /// <summary>
        /// The standard cubic Bézier constant 4/3·(√2−1) for a quarter circle. Control points at
        /// this fraction of the radius keep the curve close to the true circle.
        /// </summary>
        private const Double Kappa = 0.5522847498307936;

        /// <summary>
        /// Left-hand unit normal of the direction a→b, i.e. the direction turned 90°
        /// counterclockwise; a=(0,0), b=(3,4) gives (−0.8, 0.6). Points closer than 1e-12 return
        /// (0,0), so callers get zero offsets instead of NaN from dividing by zero.
        /// </summary>
        private static (Double X, Double Y) Normale(GlyphPoint a, GlyphPoint b)
        {
            Double dx = b.X - a.X;
            Double dy = b.Y - a.Y;
            Double laenge = Math.Sqrt(dx * dx + dy * dy);
            return laenge < 1e-12 ?
                (0.0, 0.0) : ( - dy / laenge, dx / laenge );
        }

        /// <summary>
        /// Builds a closed polygon of straight lines from three or four points, despite the name.
        /// The shoelace sum is twice the signed area; if it is negative the array is reversed in
        /// place, so every piece runs counterclockwise like the direction requested in Stroke.
        /// Example: (0,0),(1,0),(1,1),(0,1) sums to 2 and is kept as given.
        /// </summary>
        private static GlyphContour Rechteck(
            params GlyphPoint[] p)
        {
            // Gegen den Uhrzeigersinn ausrichten (positive Fläche)
            Double fläche = 0.0;
            for (Int32 i = 0; i < p.Length; i++)
            {
                GlyphPoint naechster = p[(i + 1) % p.Length];
                fläche += p[i].X * naechster.Y - naechster.X * p[i].Y;
            }
            if (fläche < 0.0) Array.Reverse(p);

            GlyphContour kontur = new GlyphContour(p[0]);
            foreach (GlyphPoint punkt in p.Skip(1))
            {
                kontur.Segments.Add(GlyphSegment.Line(punkt));
            }
            // The closing line back to the start point is added explicitly.
            kontur.Segments.Add(GlyphSegment.Line(p[0]));
            return kontur;
        }

        /// <summary>
        /// Ein Kreis um <paramref name="zentrum"/> aus vier kubischen 
        /// Kurven (Konstante 0.55 ist die Näherung an einen Viertelkreis):
        /// für die Rundungen von Gelenken und Enden.
        /// </summary>
        private static GlyphContour Kreis(
            GlyphPoint zentrum, Double halbBreite)
        {
            // h is the control-point offset. The contour starts at the rightmost point and runs
            // counterclockwise through top, left and bottom back to the start.
            Double h = halbBreite * Kappa;
            return new GlyphContour(new GlyphPoint(zentrum.X + halbBreite, zentrum.Y))
            {
                Segments =
                {
                    GlyphSegment.Cubic(
                        new GlyphPoint(zentrum.X + halbBreite, zentrum.Y + h),
                        new GlyphPoint(zentrum.X + h, zentrum.Y + halbBreite),
                        new GlyphPoint(zentrum.X, zentrum.Y + halbBreite)),
                    GlyphSegment.Cubic(
                        new GlyphPoint(zentrum.X - h, zentrum.Y + halbBreite),
                        new GlyphPoint(zentrum.X - halbBreite, zentrum.Y + h),
                        new GlyphPoint(zentrum.X - halbBreite, zentrum.Y)),
                    GlyphSegment.Cubic(
                        new GlyphPoint(zentrum.X - halbBreite, zentrum.Y - h),
                        new GlyphPoint(zentrum.X - h, zentrum.Y - halbBreite),
                        new GlyphPoint(zentrum.X, zentrum.Y - halbBreite)),
                    GlyphSegment.Cubic(
                        new GlyphPoint(zentrum.X + h, zentrum.Y - halbBreite),
                        new GlyphPoint(zentrum.X + halbBreite, zentrum.Y - h),
                        new GlyphPoint(zentrum.X + halbBreite, zentrum.Y)),
                }
            };
        }

        private static Double Abstand(GlyphPoint a, GlyphPoint b)
        {
            Double dx = b.X - a.X;
            Double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Equality with an absolute tolerance of 1e-9 per coordinate, used to drop repeated points
        /// that would give segments without a direction.
        /// </summary>
        private static Boolean Gleich(GlyphPoint a, GlyphPoint b)
        {
            return Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;
        }

        /// <summary>
        /// Formt eine Figur aus der Mittellinie und der vollen Strichstärke 
        /// um. Offene Mittellinien erhalten Enden; geschlossene haben die 
        /// Strichstärke auf beiden Seiten der Kontur.
        /// </summary>
        public static GlyphPath Stroke(
            GlyphPath mittellinie,
            Double breite,
            IReadOnlyList<Boolean> geschlossen,
            GlyphStrokeJoin join = GlyphStrokeJoin.Miter,
            GlyphStrokeCap cap = GlyphStrokeCap.Butt,
            Double miterLimit = 10.0)
        {
            ArgumentNullException.ThrowIfNull(mittellinie);
            ArgumentNullException.ThrowIfNull(geschlossen);
            if (!Double.IsFinite(breite) || breite <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(breite), Messages.StrokeWidthInvalid);
            }

            // An invalid limit does not throw; it falls back to the default 10.
            if (!Double.IsFinite(miterLimit) || miterLimit < 1.0)
            {
                miterLimit = 10.0;
            }
            Double halb = breite / 2.0;
            GlyphPath formung = new GlyphPath();
            for (Int32 ix = 0; ix < mittellinie.Contours.Count; ix++)
            {
                // Contours without an entry in geschlossen are treated as open.
                Boolean closed = ix < geschlossen.Count && geschlossen[ix];
                Formiere(
                    Polygon(mittellinie.Contours[ix], breite),
                    closed, halb, join, cap, miterLimit, formung
                );
                if (formung.Contours.Count > MaxStuecke) break;
            }
            // Empty, for example when every contour collapsed to a point with butt caps; returned
            // without merging.
            if (formung.IsEmpty)
            {
                return formung;
            }
            try
            {
                // Die einzelnen Stücke überlappen sich und werden vereinigt;
                // bleiben offene Ketten übrig, gilt die unvereinigte Form
                GlyphOverlapResult ergebnis = GlyphOverlapRemover.RemoveOverlaps(
                    formung, GlyphContourDirection.CounterClockwise
                    );
                // Since every piece is counterclockwise, a nonzero-winding fill of the raw pieces
                // covers the same area as their union. This is why they serve as the fallback when
                // merging stays incomplete.
                return ergebnis.UnclosedChains == 0 ?
                    ergebnis.Path : formung;
            }
            catch (NotSupportedException)
            {
                return formung;
            }
        }

        /// <summary>
        /// Appends the pieces for one flattened contour to out_formung and changes v. A closing
        /// point equal to the start is removed only when more than two points remain, so the
        /// wrap-around segment is not produced twice.
        /// </summary>
        private static void Formiere(
            List<GlyphPoint> v, Boolean geschlossen, Double halb,
            GlyphStrokeJoin join, GlyphStrokeCap cap, Double miterLimit,
            GlyphPath out_formung)
        {
            // Bei geschlossenen Linien den doppelten Endpunkt entfernen
            if (geschlossen && v.Count > 2 && Gleich(v[0], v[^1]))
            {
                v.RemoveAt(v.Count - 1);
            }
            // A contour that collapsed to one point has no direction. Only an open line with a
            // round or square cap gives a dot: a circle of radius halb, or an axis-aligned square
            // of side 2·halb. Butt caps and closed contours give nothing.
            if (v.Count == 1 || (v.Count == 2 && Gleich(v[0], v[1])))
            {
                if (!geschlossen && cap == GlyphStrokeCap.Round)
                {
                    out_formung.Contours.Add(Kreis(v[0], halb));
                }
                else if (!geschlossen && cap == GlyphStrokeCap.Square)
                {
                    out_formung.Contours.Add(Rechteck(
                        new GlyphPoint(v[0].X - halb, v[0].Y - halb),
                        new GlyphPoint(v[0].X + halb, v[0].Y - halb),
                        new GlyphPoint(v[0].X + halb, v[0].Y + halb),
                        new GlyphPoint(v[0].X - halb, v[0].Y + halb)));
                }
                return;
            }

            Int32 n = v.Count;
            // A closed contour has n segments, including the wrap from v[n−1] to v[0]; an open one
            // has n−1. Each segment becomes a band offset by halb to both sides along its normal.
            Int32 segmente = geschlossen ? n : n - 1;
            for (Int32 i = 0; i < segmente; i++)
            {
                GlyphPoint p = v[i];
                GlyphPoint q = v[(i + 1) % n];
                (Double nx, Double ny) = Normale(p, q);
                out_formung.Contours.Add(Rechteck(
                    new GlyphPoint(p.X + nx * halb, p.Y + ny * halb),
                    new GlyphPoint(q.X + nx * halb, q.Y + ny * halb),
                    new GlyphPoint(q.X - nx * halb, q.Y - ny * halb),
                    new GlyphPoint(p.X - nx * halb, p.Y - ny * halb)));
            }

            // A closed contour needs a join at every vertex, with neighbours taken modulo n. An
            // open one needs joins only at the interior vertices 1..n−2, so none for two points.
            Int32 von = geschlossen ? 0 : 1;
            Int32 bis = geschlossen ? n - 1 : n - 2;
            for (Int32 i = von; i <= bis; i++)
            {
                Gelenk(v[(i - 1 + n) % n], v[i], v[(i + 1) % n], halb, join, miterLimit, out_formung);
            }

            if (!geschlossen)
            {
                // The first cap uses the direction from v[1] to v[0]. A square cap therefore
                // extends outward beyond the start instead of back over the line.
                Enden(v[1], v[0], halb, cap, out_formung);
                Enden(v[n - 2], v[n - 1], halb, cap, out_formung);
            }
        }

        /// <summary>
        /// Füllt das Gelenk zwischen zwei Segmenten: rund, spitz oder
        /// abgeschrägt.
        /// </summary>
        private static void Gelenk(
            GlyphPoint a, GlyphPoint b, GlyphPoint c,
            Double halb,
            GlyphStrokeJoin join, Double miterLimit,
            GlyphPath out_formung)
        {
            (Double ux, Double uy) = Normale(a, b);
            (Double vx, Double vy) = Normale(b, c);
            // Cross product of the two normals, which has the sign of the turn (positive for a
            // left turn). Zero with a positive dot product means the line continues straight, so
            // the bands already meet and no join is added. A reversal (negative dot product) still
            // gets one.
            Double kreuz = ux * vy - uy * vx;
            if (Math.Abs(kreuz) < 1e-12 && ux * vx + uy * vy > 0.0)
            {
                return; // fast geradeaus
            }

            if (join == GlyphStrokeJoin.Round)
            {
                out_formung.Contours.Add(Kreis(b, halb));
                return;
            }

            // o selects the outer side of the bend: for a left turn the gap opens on the right, so
            // the normals are negated. av and cv are the outer corners of the two bands at b.
            Double o = kreuz > 0.0 ? -1.0 : 1.0;
            GlyphPoint av = new GlyphPoint(b.X + o * ux * halb, b.Y + o * uy * halb);
            GlyphPoint cv = new GlyphPoint(b.X + o * vx * halb, b.Y + o * vy * halb);

            if (join == GlyphStrokeJoin.Miter)
            {
                // Abstand der Spitze: halb / cos(α/2), begrenzt durch miterLimit
                Double rx = ux + vx;
                Double ry = uy + vy;
                // With r the sum of the unit normals, |r|²/4 equals cos²(θ/2), θ being the angle
                // between the normals. So s = halb/cos(θ/2) is the distance from b to the tip, and
                // the check amounts to s/halb ≤ miterLimit. Example: a=(0,0), b=(10,0), c=(10,10)
                // gives a left turn, s ≈ 1.414·halb and tip (10+halb, −halb).
                Double hälfte = (rx * rx + ry * ry) / 4.0;
                // Near zero only for an almost complete reversal, where the tip would lie at
                // infinity; that case falls through to the bevel triangle.
                if (hälfte > 1e-12)
                {
                    Double s = halb / Math.Sqrt(hälfte);
                    if (s * 2.0 <= miterLimit * halb * 2.0)
                    {
                        Double m = Math.Sqrt(rx * rx + ry * ry);
                        GlyphPoint spitze = new GlyphPoint(
                            b.X + o * rx / m * s, b.Y + o * ry / m * s);
                        out_formung.Contours.Add(Rechteck(b, av, spitze, cv));
                        return;
                    }
                }
            }
            // Abgeschrägt – auch für spitze Gelenke über dem Limit
            out_formung.Contours.Add(Rechteck(b, av, cv));
        }

        /// <summary>
        /// Die Enden einer offenen Mittellinie: stumpf, abgeflacht oder rund.
        /// </summary>
        private static void Enden(
            GlyphPoint a, GlyphPoint b,
            Double halb,
            GlyphStrokeCap cap, GlyphPath out_formung)
        {
            // b is the endpoint and a its neighbour, so the direction a→b points out of the line.
            switch (cap)
            {
                case GlyphStrokeCap.Round:
                    out_formung.Contours.Add(Kreis(b, halb));
                    break;
                case GlyphStrokeCap.Square:
                    // The square cap is a rectangle of depth halb beyond b and width 2·halb. It is
                    // built from the unit direction e and its left normal f; a zero-length
                    // direction adds nothing.
                    Double x = b.X - a.X;
                    Double y = b.Y - a.Y;
                    Double laenge = Math.Sqrt(x * x + y * y);
                    if (laenge < 1e-12) return;
                    Double exx = x / laenge;
                    Double eyy = y / laenge;
                    Double fx = -eyy;
                    Double fy = exx;
                    GlyphPoint vorne = new GlyphPoint(
                        b.X + exx * halb, b.Y + eyy * halb);
                    out_formung.Contours.Add(Rechteck(
                        new GlyphPoint(b.X + fx * halb, b.Y + fy * halb),
                        new GlyphPoint(vorne.X + fx * halb, vorne.Y + fy * halb),
                        new GlyphPoint(vorne.X - fx * halb, vorne.Y - fy * halb),
                        new GlyphPoint(b.X - fx * halb, b.Y - fy * halb)));
                    break;
                    // Stumpf: nichts
            }
        }

        /// <summary>
        /// Die Mittellinie als Polygon: Kurven um Linien angenähert. Die Zahl 
        /// der Stücke folgt der Länge des Kontrollpolygons derart, dass kein
        /// Stück länger als ein Viertel der Strichstärke wird (mindestens 4,
        /// höchstens 256).
        /// </summary>
        private static List<GlyphPoint> Polygon(GlyphContour kontur, Double breite)
        {
            // The start point is added once. Each segment then adds only points after its start,
            // so shared endpoints are not repeated.
            List<GlyphPoint> polygon = new List<GlyphPoint> { kontur.Start };
            GlyphPoint aktuell = kontur.Start;
            foreach (GlyphSegment segment in kontur.Segments)
            {
                switch (segment.Kind)
                {
                    case GlyphSegmentKind.Quadratic:
                        Double ql = Abstand(aktuell, segment.Control1)
                            + Abstand(segment.Control1, segment.End);
                        // The piece count is the control-polygon length divided by the larger of
                        // breite/4 and length/256, rounded up and clamped to 4..256. Length 100
                        // with breite 20 gives 100/5 = 20 pieces; length 0 gives 0, raised to 4. A
                        // positive breite keeps the divisor above zero.
                        Int32 qn = Math.Clamp(
                            (Int32)Math.Ceiling(ql / Math.Max(breite / 4.0, ql / 256.0)), 4, 256);
                        for (Int32 i = 1; i <= qn; i++)
                        {
                            // Quadratic Bézier in Bernstein form at t = i/qn. i starts at 1
                            // because t = 0 is the current point, which is already in the list.
                            Double t = (Double)i / qn;
                            Double s = 1.0 - t;
                            polygon.Add(new GlyphPoint(
                                s * s * aktuell.X + 2.0 * s * t * segment.Control1.X + t * t * segment.End.X,
                                s * s * aktuell.Y + 2.0 * s * t * segment.Control1.Y + t * t * segment.End.Y));
                        }
                        break;

                    case GlyphSegmentKind.Cubic:
                        Double cl = Abstand(aktuell, segment.Control1)
                            + Abstand(segment.Control1, segment.Control2)
                            + Abstand(segment.Control2, segment.End);
                        // The same rule for cubics, using the three-leg control polygon.
                        Int32 cn = Math.Clamp(
                            (Int32)Math.Ceiling(cl / Math.Max(breite / 4.0, cl / 256.0)), 4, 256);
                        for (Int32 i = 1; i <= cn; i++)
                        {
                            Double t = (Double)i / cn;
                            Double s = 1.0 - t;
                            polygon.Add(new GlyphPoint(
                                s * s * s * aktuell.X + 3.0 * s * s * t * segment.Control1.X + 3.0 * s * t * t * segment.Control2.X + t * t * t * segment.End.X,
                                s * s * s * aktuell.Y + 3.0 * s * s * t * segment.Control1.Y + 3.0 * s * t * t * segment.Control2.Y + t * t * t * segment.End.Y));
                        }
                        break;

                    default:
                        // Lines, and any other segment kind, add only their end point.
                        polygon.Add(segment.End);
                        break;
                }
                aktuell = segment.End;
            }

            // Aufeinanderfolgende doppelte Punkte entfernen; sie ergäben 
            // Segmente ohne Richtung
            List<GlyphPoint> säubere = new List<GlyphPoint>(polygon.Count) { polygon[0] };
            // Only neighbours are compared, so a closing point equal to the start survives here.
            // Formiere removes it for closed contours.
            foreach (GlyphPoint punkt in polygon.Skip(1))
            {
                if (!Gleich(punkt, säubere[säubere.Count - 1]))
                {
                    säubere.Add(punkt);
                }
            }
            return säubere;
        }
    }
}

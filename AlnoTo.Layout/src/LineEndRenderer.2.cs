namespace AlnoTo.Layout;

/// <summary>Zeichnet <see cref="LineEnd"/>-Symbole in eine Zeichenfläche.</summary>
/// <remarks>
/// Die Form wird von <see cref="LineEnd"/> bestimmt, die Richtung von der Geometrie: Spitze auf <c>tip</c>, aus
/// <c>from</c> kommend.
/// </remarks>
public static class LineEndRenderer
{
    /// <summary>Das Kreisviertel-Approximat auf einer Zeichenfläche, in Einheiten des Radius.</summary>
    private const double Kappa = 0.5522847498307933;

    /// <summary>
    /// Wie weit die Linie vor einem Ende zurückbleibt, in Punkten.
    /// </summary>
    /// <remarks>
    /// Darum reicht die Linie nicht bis an die Spitze, und bevor ihre Enden in die Zeichenfläche gelegt werden,
    /// gehen sie um diese Wegstrecke zurück.
    /// </remarks>
    public static double Retreat(LineEnd end)
    {
        // An invisible end (None, a non-finite size or a width of zero or less) leaves the line at
        // its full length.
        if (!end.IsVisible)
            return 0;
        // Negative sizes count as zero, so a bad size can never lengthen the line past its end
        // point.
        var l = Math.Max(0, end.Length);
        var w = Math.Max(0, end.Width);
        // The retreat ends the line where the symbol's outline meets it. For ZeroOrMany with the
        // default sizes (l 9.3, w 4.85) that is 9.3 + 2.07 × 4.85 ≈ 19.34. This matches the far
        // edge of the circle that Draw places at -l - 1.1w with radius 0.97w. Kinds with 0 let the
        // line run to the tip.
        return end.Kind switch
        {
            LineEndKind.FilledArrow or LineEndKind.DoubleFilledArrow => l * 0.5,
            LineEndKind.HollowArrow            => l,
            LineEndKind.FilledStealth
              or LineEndKind.HollowStealth     => l * 0.7,
            LineEndKind.HollowDiamond          => l,
            LineEndKind.FilledCircle
              or LineEndKind.HollowCircle      => 2 * w,
            LineEndKind.HollowCircleCentered
              or LineEndKind.HollowSquareCentered => w,
            LineEndKind.ZeroOrMany             => l + 2.07 * w,
            LineEndKind.ZeroOrOne              => l + 2.74 * w,
            _                                  => 0,
        };
    }

    /// <summary>
    /// Kürzt die Endpunkte einer Linie so weit ein, wie eine Linie mit diesen Enden gekürzt zu werden hat.
    /// </summary>
    /// <remarks>
    /// Der erste und der letzte Punkt rücken je um <see cref="Retreat"/> ihres Endes auf den Nachbarpunkt zu;
    /// die übrigen Punkte bleiben, wo sie sind.
    /// </remarks>
    public static IReadOnlyList<(double X, double Y)> Shorten(IReadOnlyList<(double X, double Y)> points,
        LineEnd? start, LineEnd? end)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
            return points;
        // Works on a copy, so the caller's list is never changed. Lists with fewer than two points
        // have no neighbour to move towards and come back as they are.
        var p = points.ToList();
        // The end moves before the start. On a two-point line the start then measures against the
        // already shortened end. For example, with points 10 apart and retreats of 8 each, the end
        // moves to 2 from the start, and the start stops on it. The two ends can meet but never
        // cross.
        if (end is { } e)
        {
            var r = Retreat(e);
            if (r > 0)
                p[^1] = Kuerze(p[^1], p[^2], r);
        }
        if (start is { } s)
        {
            var r = Retreat(s);
            if (r > 0)
                p[0] = Kuerze(p[0], p[1], r);
        }
        return p;
    }

    /// <summary>Rückt <paramref name="ende"/> um <paramref name="um"/> auf der Strecke zu <paramref name="nachbar"/> ein.</summary>
    private static (double X, double Y) Kuerze((double X, double Y) ende, (double X, double Y) nachbar, double um)
    {
        var dx = ende.X - nachbar.X;
        var dy = ende.Y - nachbar.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Coincident or non-finite points give no direction, so the end stays put instead of
        // dividing by zero.
        if (!double.IsFinite(len) || len < 1e-9)
            return ende;
        // The retreat is clamped to this one segment: a retreat longer than it leaves the end on
        // the neighbour and never walks into earlier segments.
        var f = Math.Min(um, len) / len;
        return (ende.X - dx * f, ende.Y - dy * f);
    }

    /// <summary>Zeichnet das Ende an der Spitze <paramref name="tip"/>, die aus <paramref name="from"/> kommt.</summary>
    /// <param name="canvas">Die Zeichenfläche.</param>
    /// <param name="tip">Der Endpunkt der Linie, an dem die Spitze steht.</param>
    /// <param name="from">Ein Punkt der Linie vor dem Ende; die Richtung ist von ihm nach <paramref name="tip"/>.</param>
    /// <param name="end">Das Ende.</param>
    /// <param name="color">Die Farbe, in 0…1 (<see cref="Farben.Schwarz"/> zum Beispiel).</param>
    /// <param name="lineWidth">Die Breite der Striche des Symbols.</param>
    public static void Draw(IZeichenflaeche canvas, (double X, double Y) tip, (double X, double Y) from,
        LineEnd end, IReadOnlyList<double> color, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(color);
        if (!end.IsVisible || !double.IsFinite(tip.X) || !double.IsFinite(tip.Y))
            return;
        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // The direction from `from` to `tip` is also checked here, so a non-finite `from` is
        // caught as well.
        if (!double.IsFinite(len) || len < 1e-9)
            return;            // ein Symbol ohne Richtung hat keine Ausrichtung

        // A non-finite line width falls back to 1, and any width below 0.1 is raised to 0.1.
        var z = new Zeichner(canvas, tip, dx / len, dy / len, color,
            double.IsFinite(lineWidth) ? Math.Max(0.1, lineWidth) : 1);
        var l = Math.Max(0, end.Length);
        var w = Math.Max(0, end.Width);

        // Vorbereiten changes stroke colour, fill colour and width on the canvas. Restore in the
        // finally hands the caller's state back even when a drawing call throws.
        canvas.Save();
        try
        {
            z.Vorbereiten();
            switch (end.Kind)
            {
                case LineEndKind.OpenArrow:
                    z.Zug((-l, w), (0, 0), (-l, -w));
                    break;
                case LineEndKind.FilledArrow:
                    z.Flaeche(true, (0, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.HollowArrow:
                    z.Flaeche(false, (0, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.FilledStealth:
                    // The notch sits at 0.7 l, the same point at which Retreat ends the line, so
                    // the line meets the notch.
                    z.Flaeche(true, (0, 0), (-l, w), (-0.7 * l, 0), (-l, -w));
                    break;
                case LineEndKind.HollowStealth:
                    z.Flaeche(false, (0, 0), (-l, w), (-0.7 * l, 0), (-l, -w));
                    break;
                case LineEndKind.DoubleFilledArrow:
                    // Two triangles of half length each. The line stops at -l/2, under the rear
                    // triangle's tip.
                    z.Flaeche(true, (0, 0), (-l / 2, w), (-l / 2, -w));
                    z.Flaeche(true, (-l / 2, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.Slash:
                    // Slash uses only the width and crosses the tip itself; its default length is
                    // 0.
                    z.Zug((-w, -w), (w, w));
                    break;
                case LineEndKind.BackSlash:
                    z.Zug((-(l + w), w), (-(l - w), -w));
                    break;
                case LineEndKind.FilledCircleCentered:
                    z.Kreis(true, 0, w);
                    break;
                case LineEndKind.HollowCircleCentered:
                    z.Kreis(false, 0, w);
                    break;
                case LineEndKind.FilledSquareCentered:
                    z.Flaeche(true, (-w, -w), (w, -w), (w, w), (-w, w));
                    break;
                case LineEndKind.HollowSquareCentered:
                    z.Flaeche(false, (-w, -w), (w, -w), (w, w), (-w, w));
                    break;
                case LineEndKind.FilledCircle:
                    // The centre sits at -w, so the circle's front touches the tip. Retreat 2w
                    // ends the line at its back.
                    z.Kreis(true, -w, w);
                    break;
                case LineEndKind.HollowCircle:
                    z.Kreis(false, -w, w);
                    break;
                case LineEndKind.HollowDiamond:
                    z.Flaeche(false, (0, 0), (-l / 2, w), (-l, 0), (-l / 2, -w));
                    break;
                case LineEndKind.One:
                    z.Zug((-l, w), (-l, -w));
                    break;
                case LineEndKind.OnlyOne:
                    z.Zug((-l, w), (-l, -w));
                    // The second bar stands at 0.54 l, which with the default length 10.1 is about
                    // 5.45 from the tip.
                    z.Zug((-0.54 * l, w), (-0.54 * l, -w));
                    break;
                case LineEndKind.Many:
                    z.Kraehenfuss(l, w);
                    break;
                case LineEndKind.OneOrMany:
                    z.Kraehenfuss(l, w);
                    z.Zug((-l - 0.19 * w, w), (-l - 0.19 * w, -w));
                    break;
                case LineEndKind.ZeroOrMany:
                    // The circle's near edge lies at -l - 0.13w, just behind the crow's foot. The
                    // connecting stroke runs from there to the tip, because Retreat ended the line
                    // behind the circle.
                    var e = 0.97 * w;
                    var m = -l - 1.1 * w;
                    z.Kreis(false, m, e);
                    z.Zug((m + e, 0), (0, 0));
                    z.Kraehenfuss(l, w);
                    break;
                case LineEndKind.ZeroOrOne:
                    var rz = 0.93 * w;
                    // The near edge lies at -l - 0.88w, behind the bar at -l. The stroke to the
                    // tip replaces the line that Retreat removed.
                    var cz = -l - 1.81 * w;
                    z.Kreis(false, cz, rz);
                    z.Zug((cz + rz, 0), (0, 0));
                    z.Zug((-l, w), (-l, -w));
                    break;
                case LineEndKind.BarAndFilledCircle:
                    z.Zug((-l, w), (-l, -w));
                    z.Kreis(true, -w, w);
                    break;
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>Zeichnet in das am Endpunkt ausgerichtete System; <c>(-d, 0)</c> ist entlang der Linie, <c>+y</c> links davon.</summary>
    private readonly struct Zeichner(IZeichenflaeche c, (double X, double Y) tip,
        double ux, double uy, IReadOnlyList<double> farbe, double breite)
    {
        /// <summary>
        /// Fill is set as well as stroke, because filled shapes use the line colour as their fill.
        /// </summary>
        public void Vorbereiten()
        {
            c.SetStrokeColor(farbe);
            c.SetFillColor(farbe);
            c.SetLineWidth(breite);
        }

        /// <summary>Ein Punkt des Symbols in die Zeichenfläche.</summary>
        private (double X, double Y) P((double X, double Y) p) => (tip.X + p.X * ux - p.Y * uy, tip.Y + p.X * uy + p.Y * ux);

        public void Zug(params (double X, double Y)[] punkte)
        {
            // At least one point is required; an empty array would throw here.
            var a = P(punkte[0]);
            c.MoveTo(a.X, a.Y);
            for (var i = 1; i < punkte.Length; i++)
            {
                var b = P(punkte[i]);
                c.LineTo(b.X, b.Y);
            }
            c.StrokePath();
        }

        /// <summary>Der Krähenfuss: zwei Strahlen von der Spitze schräg zurück auf die Linie und die Linie bis zur Spitze.</summary>
        public void Kraehenfuss(double l, double w)
        {
            // The spine from the apex to the tip is a separate stroke, since the rays' path ends
            // at (0, -w).
            Zug((0, w), (-l, 0), (0, -w));
            Zug((-l, 0), (0, 0));
        }

        /// <summary>
        /// Ein Vieleck als Fläche. Gefüllt mit der Linienfarbe; nicht gefüllt weiss ausgefüllt und mit der
        /// Linienfarbe umrandet.
        /// </summary>
        public void Flaeche(bool gefuellt, params (double X, double Y)[] punkte)
        {
            var a = P(punkte[0]);
            c.MoveTo(a.X, a.Y);
            for (var i = 1; i < punkte.Length; i++)
            {
                var b = P(punkte[i]);
                c.LineTo(b.X, b.Y);
            }
            c.ClosePath();
            if (gefuellt)
            {
                c.FillPath();
                return;
            }
            // Hollow shapes are filled white, so whatever lies beneath does not show through their
            // outline.
            c.SetFillColor(new[] { 1.0, 1.0, 1.0 });
            c.FillThenStrokePath();
            c.SetFillColor(farbe);     // die nächste Form erbt die Farbe, die sie meint
        }

        /// <summary>
        /// Ein Kreis als vier Kubikbögen mit dem Kreisviertel-Approximat.
        /// </summary>
        public void Kreis(bool gefuellt, double mitte, double r)
        {
            // With the default circle radius of 4.75 the control points sit about 2.62 from the
            // axis points.
            var k = Kappa * r;
            // Im Gegenzeigersinn: rechts, oben, links, unten, zurück nach rechts.
            var start = P((mitte + r, 0));
            c.MoveTo(start.X, start.Y);
            Viertel((mitte + r, k), (mitte + k, r), (mitte, r));   // rechts → oben
            Viertel((mitte - k, r), (mitte - r, k), (mitte - r, 0));   // oben → links
            Viertel((mitte - r, -k), (mitte - k, -r), (mitte, -r));   // links → unten
            Viertel((mitte + k, -r), (mitte + r, -k), (mitte + r, 0));   // unten → rechts
            c.ClosePath();
            if (gefuellt)
            {
                c.FillPath();
            }
            else
            {
                c.SetFillColor(new[] { 1.0, 1.0, 1.0 });
                c.FillThenStrokePath();
                c.SetFillColor(farbe);
            }
        }

        private void Viertel((double X, double Y) a, (double X, double Y) b, (double X, double Y) z)
        {
            var pa = P(a);
            var pb = P(b);
            var pz = P(z);
            c.CurveTo(pa.X, pa.Y, pb.X, pb.Y, pz.X, pz.Y);
        }
    }
}

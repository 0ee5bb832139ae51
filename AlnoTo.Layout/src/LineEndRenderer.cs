/*
 * Shortens polylines and draws decorations at their ends. Retreat gives the distance a line should
 * stop short of its tip for each kind. Shorten pulls the first and last points back by that
 * distance. Draw paints the decoration with its tip at a given point, pointing away from an
 * earlier point. Shapes are defined in a local frame where the tip is the origin and negative x
 * runs back along the line; the nested struct maps those points to canvas space and issues the
 * path calls.
 */
namespace AlnoTo.Layout;

public static class LineEndRenderer
{
    /// <summary>
    /// Factor applied to the radius to place cubic Bezier control points so that four curves
    /// approximate a circle.
    /// </summary>
    private const double Kappa = 0.5522847498307933;

    /// <summary>
    /// Returns 0 for invisible ends and unlisted kinds, such as OpenArrow and the bar kinds.
    /// Example: FilledArrow with length 8.2 retreats 4.1; ZeroOrMany with defaults 9.3 and 4.85
    /// retreats 9.3 + 2.07·4.85 ≈ 19.34.
    /// </summary>
    public static double Retreat(LineEnd end)
    {
        if (!end.IsVisible)
        {
            return 0;
        }

        // A negative length counts as 0 here.
        var l = Math.Max(0.0, end.Length);
        var w = Math.Max(0.0, end.Width);
        // The retreats match the drawn shapes. The off-tip circles span x from -2w to 0, the
        // centered circle and square reach back w, and the ZeroOr kinds' circles end at l + 2.07w
        // and l + 2.74w behind the tip.
        return end.Kind switch
        {
            LineEndKind.HollowArrow => l,
            LineEndKind.FilledArrow => l * 0.5,
            LineEndKind.FilledStealth or LineEndKind.HollowStealth => l * 0.7,
            LineEndKind.DoubleFilledArrow => l * 0.5,
            LineEndKind.HollowDiamond => l,
            LineEndKind.FilledCircle or LineEndKind.HollowCircle => 2 * w,
            LineEndKind.HollowCircleCentered => w,
            LineEndKind.HollowSquareCentered => w,
            LineEndKind.ZeroOrMany => l + 2.07 * w,
            LineEndKind.ZeroOrOne => l + 2.74 * w,
            _ => 0.0
        };
    }

    /// <summary>
    /// Fewer than two points returns the input list itself; otherwise a copy with only the first
    /// and last points moved. With exactly two points the end moves first, and the start is then
    /// pulled toward that already moved end.
    /// </summary>
    public static IReadOnlyList<(double, double)> Shorten(IReadOnlyList<(double, double)> points, LineEnd? start, LineEnd? end)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            return points;
        }

        var result = points.ToList();
        if (end is { } e)
        {
            var r = Retreat(e);
            if (r > 0)
            {
                result[^1] = Shift(result[^1], result[^2], r);
            }
        }

        if (start is { } s)
        {
            var r = Retreat(s);
            if (r > 0)
            {
                result[0] = Shift(result[0], result[1], r);
            }
        }

        return result;
    }

    /// <summary>
    /// Moves ende toward nachbar by dist, capped at the segment length so it stops at the neighbor.
    /// Coincident or non-finite points return ende unchanged. Example: ende (10,0), nachbar (0,0),
    /// dist 4 gives factor 0.4 and (6,0).
    /// </summary>
    private static (double, double) Shift((double, double) ende, (double, double) nachbar, double dist)
    {
        var dx = ende.Item1 - nachbar.Item1;
        var dy = ende.Item2 - nachbar.Item2;
        var len = Math.Sqrt((dx * dx) + (dy * dy));
        if (!double.IsFinite(len) || len < 1e-9)
        {
            return ende;
        }

        var factor = Math.Min(dist, len) / len;
        return (ende.Item1 - dx * factor, ende.Item2 - dy * factor);
    }

    /// <summary>
    /// Nothing is drawn for an invisible end, a non-finite tip, or a from point on the tip, since
    /// no direction exists. A non-finite line width becomes 1, and smaller values are raised to
    /// 0.1.
    /// </summary>
    public static void Draw(IZeichenflaeche canvas, (double X, double Y) tip, (double X, double Y) from, LineEnd end, IReadOnlyList<double> color, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(color);
        if (!end.IsVisible || !double.IsFinite(tip.X) || !double.IsFinite(tip.Y))
        {
            return;
        }

        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var len = Math.Sqrt((dx * dx) + (dy * dy));
        if (!double.IsFinite(len) || len < 1e-9)
        {
            return;
        }

        var ux = dx / len;
        var uy = dy / len;

        var koordinaten = new Koordinaten(canvas, tip, ux, uy, color, double.IsFinite(lineWidth) ? Math.Max(0.1, lineWidth) : 1.0);
        var l = Math.Max(0.0, end.Length);
        var w = Math.Max(0.0, end.Width);

        // Restore runs in finally so it pairs with Save even when a drawing call throws.
        canvas.Save();
        try
        {
            koordinaten.Vorbereiten();
            switch (end.Kind)
            {
                case LineEndKind.OpenArrow:
                    koordinaten.Linie((-l, w), (0, 0), (-l, -w));
                    break;
                case LineEndKind.FilledArrow:
                    koordinaten.Polygon(true, (0, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.HollowArrow:
                    koordinaten.Polygon(false, (0, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.FilledStealth:
                    // The notch at 0.7·l matches the 0.7·l retreat, so the line ends at the notch.
                    koordinaten.Polygon(true, (0, 0), (-l, w), (-0.7 * l, 0), (-l, -w));
                    break;
                case LineEndKind.HollowStealth:
                    koordinaten.Polygon(false, (0, 0), (-l, w), (-0.7 * l, 0), (-l, -w));
                    break;
                case LineEndKind.DoubleFilledArrow:
                    // Two half-length triangles, the second starting at -l/2, where the first
                    // one's base lies.
                    koordinaten.Polygon(true, (0, 0), (-l / 2, w), (-l / 2, -w));
                    koordinaten.Polygon(true, (-l / 2, 0), (-l, w), (-l, -w));
                    break;
                case LineEndKind.Slash:
                    // Slash is a diagonal through the tip with half-extent w and ignores length.
                    koordinaten.Linie((-w, -w), (w, w));
                    break;
                case LineEndKind.BackSlash:
                    // A diagonal centered l behind the tip, leaning opposite to Slash; with
                    // defaults its center sits 11.3 back.
                    koordinaten.Linie((-l - w, w), (-l + w, -w));
                    break;
                case LineEndKind.FilledCircleCentered:
                    koordinaten.Kreisring(true, 0, w);
                    break;
                case LineEndKind.HollowCircleCentered:
                    koordinaten.Kreisring(false, 0, w);
                    break;
                case LineEndKind.FilledSquareCentered:
                    koordinaten.Polygon(true, (-w, -w), (w, -w), (w, w), (-w, w));
                    break;
                case LineEndKind.HollowSquareCentered:
                    koordinaten.Polygon(false, (-w, -w), (w, -w), (w, w), (-w, w));
                    break;
                case LineEndKind.FilledCircle:
                    // The center at -w makes the circle's front edge touch the tip.
                    koordinaten.Kreisring(true, -w, w);
                    break;
                case LineEndKind.HollowCircle:
                    koordinaten.Kreisring(false, -w, w);
                    break;
                case LineEndKind.HollowDiamond:
                    // Diamond from the tip back to -l, widest at -l/2.
                    koordinaten.Polygon(false, (0, 0), (-l / 2, w), (-l, 0), (-l / 2, -w));
                    break;
                case LineEndKind.One:
                    koordinaten.Linie((-l, w), (-l, -w));
                    break;
                case LineEndKind.OnlyOne:
                    koordinaten.Linie((-l, w), (-l, -w));
                    // The second bar sits at 0.54·l; with default 10.1 the bars are 10.1 and about
                    // 5.45 back.
                    koordinaten.Linie((-0.54 * l, w), (-0.54 * l, -w));
                    break;
                case LineEndKind.Many:
                    koordinaten.Gabel(l, w);
                    break;
                case LineEndKind.OneOrMany:
                    koordinaten.Gabel(l, w);
                    // A bar just behind the fork apex at l + 0.19w, which is about 10.22 with
                    // defaults.
                    koordinaten.Linie((-l - 0.19 * w, w), (-l - 0.19 * w, -w));
                    break;
                case LineEndKind.ZeroOrMany:
                    // Circle centered l + 1.10w back with radius 0.97w, so its front edge is at l
                    // + 0.13w, joined by a stroke to the tip. With defaults that gives center ≈
                    // 14.64 and radius ≈ 4.70.
                    var r1 = 0.97 * w;
                    var x1 = -l - 1.10 * w;
                    koordinaten.Kreisring(false, x1, r1);
                    koordinaten.Linie((x1 + r1, 0), (0, 0));
                    koordinaten.Gabel(l, w);
                    break;
                case LineEndKind.ZeroOrOne:
                    // With defaults 4.3 and 4.85, the circle center is ≈ 13.08 back, the radius is
                    // ≈ 4.51, and the bar is at 4.3.
                    var r2 = 0.93 * w;
                    var x2 = -l - 1.81 * w;
                    koordinaten.Kreisring(false, x2, r2);
                    koordinaten.Linie((x2 + r2, 0), (0, 0));
                    koordinaten.Linie((-l, w), (-l, -w));
                    break;
                case LineEndKind.BarAndFilledCircle:
                    // A bar 12.4 back with defaults, plus a circle spanning from the tip to 2w
                    // behind it.
                    koordinaten.Linie((-l, w), (-l, -w));
                    koordinaten.Kreisring(true, -w, w);
                    break;
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Created for each Draw call, so shape helpers can take local points and share the canvas,
    /// tip, unit direction, color and width.
    /// </summary>
    private readonly struct Koordinaten
    {
        private readonly IZeichenflaeche canvas;
        private readonly (double X, double Y) tip;
        private readonly double ux;
        private readonly double uy;
        private readonly IReadOnlyList<double> color;
        private readonly double lineWidth;

        public Koordinaten(IZeichenflaeche canvas, (double X, double Y) tip, double ux, double uy, IReadOnlyList<double> color, double lineWidth)
        {
            this.canvas = canvas;
            this.tip = tip;
            this.ux = ux;
            this.uy = uy;
            this.color = color;
            this.lineWidth = lineWidth;
        }

        /// <summary>
        /// Sets stroke and fill to the same color. Filled shapes use this fill, and hollow shapes
        /// restore it after their white fill.
        /// </summary>
        public void Vorbereiten()
        {
            canvas.SetStrokeColor(color);
            canvas.SetFillColor(color);
            canvas.SetLineWidth(lineWidth);
        }

        /// <summary>
        /// Rotates by the unit direction (ux, uy), then adds tip. Example: tip (100,50), direction
        /// (0,1), local (-10,5) maps to (95,40).
        /// </summary>
        private (double X, double Y) Welt((double X, double Y) p) => (tip.X + (p.X * ux) - (p.Y * uy), tip.Y + (p.X * uy) + (p.Y * ux));

        /// <summary>
        /// Strokes an open polyline through the points in order; the first point starts the path.
        /// </summary>
        public void Linie(params (double X, double Y)[] punkte)
        {
            var ers = Welt(punkte[0]);
            canvas.MoveTo(ers.X, ers.Y);
            for (var i = 1; i < punkte.Length; i++)
            {
                var p = Welt(punkte[i]);
                canvas.LineTo(p.X, p.Y);
            }

            canvas.StrokePath();
        }

        /// <summary>
        /// Crow's foot: prongs from (0, ±w) meet at -l on the axis, plus a center stroke from that
        /// apex to the tip.
        /// </summary>
        public void Gabel(double l, double w)
        {
            Linie((0, w), (-l, 0), (0, -w));
            Linie((-l, 0), (0, 0));
        }

        /// <summary>
        /// Closes the path. A hollow shape is filled white before stroking, so whatever lies
        /// beneath is painted over. The fill color is then reset for later shapes.
        /// </summary>
        public void Polygon(bool filled, params (double X, double Y)[] punkte)
        {
            var ers = Welt(punkte[0]);
            canvas.MoveTo(ers.X, ers.Y);
            for (var i = 1; i < punkte.Length; i++)
            {
                var p = Welt(punkte[i]);
                canvas.LineTo(p.X, p.Y);
            }

            canvas.ClosePath();
            if (filled)
            {
                canvas.FillPath();
            }
            else
            {
                canvas.SetFillColor(new[] { 1.0, 1.0, 1.0 });
                canvas.FillThenStrokePath();
                canvas.SetFillColor(color);
            }
        }

        /// <summary>
        /// Four cubic Bezier quarter arcs around (cx, 0), each control point offset Kappa·r along
        /// the tangent; fill handling matches Polygon.
        /// </summary>
        public void Kreisring(bool filled, double cx, double r)
        {
            var k = Kappa * r;
            var anfang = Welt((cx + r, 0));
            canvas.MoveTo(anfang.X, anfang.Y);
            Bezier((cx + r, k), (cx + k, r), (cx, r));
            Bezier((cx - k, r), (cx - r, k), (cx - r, 0));
            Bezier((cx - r, -k), (cx - k, -r), (cx, -r));
            Bezier((cx + k, -r), (cx + r, -k), (cx + r, 0));
            canvas.ClosePath();
            if (filled)
            {
                canvas.FillPath();
            }
            else
            {
                canvas.SetFillColor(new[] { 1.0, 1.0, 1.0 });
                canvas.FillThenStrokePath();
                canvas.SetFillColor(color);
            }
        }

        /// <summary>
        /// The curve starts from the current point left by the previous call.
        /// </summary>
        private void Bezier((double X, double Y) a, (double X, double Y) b, (double X, double Y) z)
        {
            var pa = Welt(a);
            var pb = Welt(b);
            var pz = Welt(z);
            canvas.CurveTo(pa.X, pa.Y, pb.X, pb.Y, pz.X, pz.Y);
        }
    }
}

/*
 * Fills a rectangle with parallel hatch lines, one family per angle, optionally over a solid
 * background. Draw clamps the opacities, paints the background, and sets the line color and width
 * once. It then hands each angle to ZeichneWinkel, which finds the range of line offsets that
 * cover the rectangle and clips each long line to it with Kuerze. Every canvas state change sits
 * between Save and Restore, so opacity, colors and width do not carry over to later drawing. The
 * constructor copies the angle, color and background lists, so later changes to the caller's lists
 * have no effect.
 */
namespace AlnoTo.Layout;

public sealed class ShapeHatch
{
    public IReadOnlyList<double> Angles { get; }
    public double Spacing { get; }
    public IReadOnlyList<double> LineColor { get; }
    public IReadOnlyList<double>? Background { get; }
    public double LineWidth { get; }
    /// <summary>Deckkraft der Schraffurlinien (0–1).</summary>
    public double LineOpacity { get; init; } = 1.0;
    /// <summary>Deckkraft des Hintergrunds (0–1, nur bei <see cref="Background"/>).</summary>
    public double BackgroundOpacity { get; init; } = 1.0;

    public ShapeHatch(
        IReadOnlyList<double> angles,
        double spacing,
        IReadOnlyList<double> lineColor,
        IReadOnlyList<double>? background = null,
        double lineWidth = 0.1)
    {
        ArgumentNullException.ThrowIfNull(angles);
        ArgumentNullException.ThrowIfNull(lineColor);
        // Rejects an empty list and any NaN or infinite angle.
        if (angles.Count == 0 || angles.Any(a => !double.IsFinite(a)))
            throw new ArgumentException("Winkelliste muss mindestens einen Wert haben.", nameof(angles));
        if (!double.IsFinite(spacing) || spacing <= 0)
            throw new ArgumentException("Abstand muss endlich positiv sein.", nameof(spacing));
        if (!double.IsFinite(lineWidth) || lineWidth <= 0)
            throw new ArgumentException("Liniendicke muss endlich positiv sein.", nameof(lineWidth));
        Angles = [.. angles];
        Spacing = spacing;
        LineColor = [.. lineColor];
        Background = background is null ? null : [.. background];
        LineWidth = lineWidth;
    }

    /// <summary>Maximale Linienanzahl pro Winkel — schützt gegen sehr kleine Abstände.</summary>
    public const int MaxLines = 10_000;

    /// <summary>Zeichnet die Schraffur im angegebenen Rechteck (PDF-Koordinaten, y nach oben).</summary>
    public void Draw(IZeichenflaeche canvas, double x, double y, double width, double height, double opacity = 1d)
    {
        // Invalid or empty rectangles return before Save, so the canvas state is never touched.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            return;
        var o = Knappe(opacity);
        // Remembers the opacity the background left active, so line opacity is set again only if
        // it differs. For example, with opacity 0.5 and both own opacities at 1, bg and lo are
        // both 0.5, and SetOpacity is called once.
        var baseOpacity = 1d;
        canvas.Save();
        try
        {
            // A background whose combined opacity clamps to 0 is skipped entirely and does not
            // change baseOpacity.
            if (Background is not null && Knappe(BackgroundOpacity) * o is var bg && bg > 0)
            {
                if (bg < 1) { canvas.SetOpacity(bg); baseOpacity = bg; }
                canvas.SetFillColor(Background);
                canvas.DrawRectangle(x, y, width, height, true, false);
            }

            var lo = Knappe(LineOpacity) * o;
            // This return sits inside try, so Restore still runs.
            if (lo <= 0) return;
            if (lo != baseOpacity) canvas.SetOpacity(lo);
            canvas.SetStrokeColor(LineColor);
            canvas.SetLineWidth(LineWidth);
            foreach (var angle in Angles)
                ZeichneWinkel(canvas, angle, x, y, width, height);
        }
        finally
        {
            // Restore verwirft auch die temporär gesetzte Linien-Deckkraft.
            canvas.Restore();
        }
    }

    private void ZeichneWinkel(IZeichenflaeche c, double angleDegrees, double x, double y, double w, double h)
    {
        var theta = angleDegrees * Math.PI / 180.0;
        var dirX = Math.Cos(theta);
        var dirY = Math.Sin(theta);
        var ortX = -Math.Sin(theta); // Normale der Linienschar
        var ortY = Math.Cos(theta);
        // The top-left corner (y points up) is the origin for every line offset, so the hatch
        // pattern stays aligned to that corner whatever the rectangle's size.
        var cx = x; var cy = y + h;

        // Distanzen aller vier Ecken auf die Normale; dazwischen deckt die Schar das Rechteck ab.
        double minP = double.PositiveInfinity, maxP = double.NegativeInfinity;
        foreach (var (px, py) in new[] { (x, y), (x + w, y), (x, y + h), (x + w, y + h) })
        {
            var p = (px - cx) * ortX + (py - cy) * ortY;
            minP = Math.Min(minP, p);
            maxP = Math.Max(maxP, p);
        }

        // Only multiples of Spacing inside [minP, maxP] give lines that can cross the rectangle.
        // Example: angle 0, h 10, Spacing 3 gives minP -10 and maxP 0, so i0 is -3 and i1 is 0,
        // which gives four lines at 9, 6, 3 and 0 below the top edge.
        var i0 = (long)Math.Ceiling(minP / Spacing);
        var i1 = (long)Math.Floor(maxP / Spacing);
        // The cap keeps the first MaxLines offsets counted from i0, so with a tiny Spacing only
        // part of the rectangle is hatched.
        if (i1 - i0 + 1 > MaxLines) i1 = i0 + MaxLines - 1;
        // w + h is at least the diagonal, so each half-line reaches past every corner before
        // clipping.
        var halfLength = w + h; // längenfüllend — gekürzt wird exakt
        for (var i = i0; i <= i1; i++)
        {
            var px = cx + ortX * i * Spacing;
            var py = cy + ortY * i * Spacing;
            // Lines that only touch a corner or miss the rectangle come back null and are not
            // drawn.
            if (Kuerze(px - dirX * halfLength, py - dirY * halfLength,
                       px + dirX * halfLength, py + dirY * halfLength,
                       x, y, w, h) is var (lx0, ly0, lx1, ly1))
                c.DrawLine(lx0, ly0, lx1, ly1);
        }
    }

    /// <summary>Schneidet die Linie mit dem Rechteck (clamp-to-boundary).</summary>
    public static (double X0, double Y0, double X1, double Y1)? Kuerze(
        double x0, double y0, double x1, double y1, double rx, double ry, double rw, double rh)
    {
        // The clip works on a parameter t from 0 to 1 along the segment. Each edge gives a pair
        // p/q: negative p means entering and raises t0, while positive p means leaving and lowers
        // t1. Example: (-5,5) to (15,5) against the rectangle (0,0,10,10) gives t0 0.25 and t1
        // 0.75, which yields (0,5) to (10,5).
        var dx = x1 - x0; var dy = y1 - y0;
        double t0 = 0, t1 = 1;
        double[] p = [-dx, dx, -dy, dy];
        double[] q = [x0 - rx, rx + rw - x0, y0 - ry, ry + rh - y0];
        for (var i = 0; i < 4; i++)
        {
            // A near-zero p means the line runs parallel to that edge, and a negative q puts it
            // wholly outside.
            if (Math.Abs(p[i]) < 1e-12)
            { if (q[i] < 0) return null; } // parallel und außerhalb
            else
            {
                var t = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            }
        }
        // An empty or zero-length remaining interval means no visible part.
        if (t0 >= t1 - 1e-12) return null; // degeneriert
        return (x0 + t0 * dx, y0 + t0 * dy, x0 + t1 * dx, y0 + t1 * dy);
    }

    /// <summary>
    /// Clamps into [0, 1], and treats NaN and infinities as fully opaque.
    /// </summary>
    private static double Knappe(double v)
        => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 1;
}

/*
 * Fills a rectangle with one or more families of parallel lines and an optional solid background,
 * drawn onto an IZeichenflaeche. The constructor validates and copies its inputs. Draw sets the
 * background, opacity and stroke state, then calls ZieheLinien once per angle. ZieheLinien works
 * out which evenly spaced lines cross the rectangle, makes each line long enough to span it, and
 * trims it with Kuerze. Drawing state changes are wrapped in Save/Restore so that they do not
 * reach the caller.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Bildbasierte Schraffur für ein Rechteck.
/// Diese Klasse strahlt Linien über das Rechteck hinaus und kürzt jede per
/// Liang-Barsky gegen das Rechteck.
/// </summary>
public sealed class ShapeHatch
{
    /// <summary>Harte Obergrenze der Linien je Winkel (Schutz gegen Speicherproblem).</summary>
    public const int MaxLines = 10_000;

    /// <summary>
    /// Initialisiert eine Schraffur.
    /// </summary>
    /// <param name="angles">Winkel der Linien in <strong>Grad</strong>.</param>
    /// <param name="spacing">Linienabstand senkrecht zur Schraffurrichtung, in Punkt.</param>
    public ShapeHatch(
        IReadOnlyList<double> angles,
        double spacing,
        IReadOnlyList<double> lineColor,
        IReadOnlyList<double>? background = null,
        double lineWidth = 0.1)
    {
        ArgumentNullException.ThrowIfNull(angles);
        ArgumentNullException.ThrowIfNull(lineColor);
        if (angles.Count == 0 || angles.Any(a => !double.IsFinite(a)))
        {
            throw new ArgumentException("Eine Schraffur braucht mindestens einen endlichen Winkel.", nameof(angles));
        }
        if (!double.IsFinite(spacing) || spacing <= 0)
        {
            throw new ArgumentException("Der Linienabstand muss endlich und positiv sein.", nameof(spacing));
        }
        if (!double.IsFinite(lineWidth) || lineWidth <= 0)
        {
            throw new ArgumentException("Die Linienbreite muss endlich und positiv sein.", nameof(lineWidth));
        }
        // The lists are copied, so later changes to the caller's lists do not affect the hatch.
        Angles = [.. angles];
        Spacing = spacing;
        LineColor = [.. lineColor];
        Background = background is null ? null : [.. background];
        LineWidth = lineWidth;
    }

    /// <summary>Deckkraft der Linien, unabhängig von der Hintergrundfläche.</summary>
    public double LineOpacity { get; init; } = 1.0;

    /// <summary>Deckkraft der Rasterfläche, unabhängig von den Linien.</summary>
    public double BackgroundOpacity { get; init; } = 1.0;

    public IReadOnlyList<double> Angles { get; }
    public double Spacing { get; }
    public IReadOnlyList<double> LineColor { get; }
    public IReadOnlyList<double>? Background { get; }
    public double LineWidth { get; }

    /// <summary>Zeichnet die Schraffur in das angegebene Rechteck.</summary>
    public void Draw(IZeichenflaeche canvas, double x, double y, double width, double height, double opacity = 1.0)
    {
        // IsFinite also rejects NaN, so an empty, inverted or undefined rectangle draws nothing
        // and leaves the canvas state untouched.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            return;
        }
        var einplusung = Deckkraft(opacity);
        // Holds the opacity last set within this call, starting at 1, so the line pass can skip a
        // SetOpacity that would change nothing.
        var aktuellerWert = Deckkraft(1.0);
        // The finally block restores the saved state on every path, including the early return
        // when the lines are fully transparent.
        canvas.Save();
        try
        {
            if (Background is { } rasterfarbe)
            {
                var rasterflaeche = Deckkraft(BackgroundOpacity) * einplusung;
                if (rasterflaeche > 0)
                {
                    // Opacity is set only below 1; at exactly 1 the fill is drawn without a
                    // SetOpacity call.
                    if (rasterflaeche < 1)
                    {
                        canvas.SetOpacity(rasterflaeche);
                        aktuellerWert = rasterflaeche;
                    }
                    canvas.SetFillColor(rasterfarbe);
                    canvas.DrawRectangle(x, y, width, height, fill: true, stroke: false);
                }
            }
            var liniedeckkraft = Deckkraft(LineOpacity) * einplusung;
            if (liniedeckkraft <= 0)
            {
                return;
            }
            // For example, with background and line opacity both 0.5, the value set for the
            // background is reused and no second call is made.
            if (liniedeckkraft != aktuellerWert)
            {
                canvas.SetOpacity(liniedeckkraft);
            }
            canvas.SetStrokeColor(LineColor);
            canvas.SetLineWidth(LineWidth);
            foreach (var angle in Angles)
            {
                ZieheLinien(canvas, angle, x, y, width, height);
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    private void ZieheLinien(IZeichenflaeche canvas, double winkel, double x, double y, double width, double height)
    {
        var theta = winkel * Math.PI / 180.0;
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);
        var dx = cos;              // Richtung der Linie
        var dy = sin;
        var nx = -sin;             // Normale zur Linie
        var ny = cos;

        // Der Normalenabstand der Ecken ergibt die Indexspanne der abzudeckenden Gitterlinien.
        var originX = x;
        // With y pointing down, the origin is the bottom-left corner, and every grid line lies at
        // a whole multiple of Spacing from it along the normal.
        var originY = y + height;
        var minProjektion = double.PositiveInfinity;
        var maxProjektion = double.NegativeInfinity;
        (double X, double Y)[] corners =
        [
            (x, y), (x + width, y), (x, y + height), (x + width, y + height)
        ];
        foreach (var (cx, cy) in corners)
        {
            var projektion = ((cx - originX) * nx) + ((cy - originY) * ny);
            minProjektion = Math.Min(minProjektion, projektion);
            maxProjektion = Math.Max(maxProjektion, projektion);
        }
        // For example, at angle 0 the normal is (0,1), so the corner projections are -height and
        // 0; with height 10 and Spacing 2, n runs from -5 to 0, giving six horizontal lines.
        var nMin = (long)Math.Ceiling(minProjektion / Spacing);
        var nMax = (long)Math.Floor(maxProjektion / Spacing);
        // Lines beyond the cap are dropped from the high-n end; the lowest MaxLines indices are
        // kept.
        if (nMax - nMin + 1 > MaxLines)
        {
            nMax = nMin + MaxLines - 1;
        }
        // Any rectangle point P on line n satisfies (P-base)·d = (P-origin)·d, because the normal
        // is perpendicular to d. Its distance from the base point is therefore at most the
        // diagonal, which is at most width+height, so the extended segment covers the rectangle.
        var longSpan = width + height;
        for (var n = nMin; n <= nMax; n++)
        {
            var baseX = originX + (nx * n * Spacing);
            var baseY = originY + (ny * n * Spacing);
            var segment = Kuerze(
                baseX - (dx * longSpan),
                baseY - (dy * longSpan),
                baseX + (dx * longSpan),
                baseY + (dy * longSpan),
                x, y, width, height);
            if (segment is { } clipped)
            {
                canvas.DrawLine(clipped.X0, clipped.Y0, clipped.X1, clipped.Y1);
            }
        }
    }

    /// <summary>
    /// Kürzt ein Segment Punkt↔Punkt gegen ein Rechteck (Liang–Barsky).
    /// Parallel außerhalb des Rechtecks liegende Segmente ergeben kein Ergebnis.
    /// </summary>
    public static (double X0, double Y0, double X1, double Y1)? Kuerze(
        double x0, double y0, double x1, double y1, double rx, double ry, double rw, double rh)
    {
        var deltaX = x1 - x0;
        var deltaY = y1 - y0;
        double t0 = 0, t1 = 1;
        // Pairs (p,q) stand for the left, right, top and bottom edges; a point is inside when t·p
        // ≤ q for all four.
        double[] p = [-deltaX, deltaX, -deltaY, deltaY];
        double[] q = [x0 - rx, (rx + rw) - x0, y0 - ry, (ry + rh) - y0];
        for (var i = 0; i < 4; i++)
        {
            // A near-zero p means the segment runs parallel to that edge; it can only stay if it
            // already lies on the inner side (q ≥ 0).
            if (Math.Abs(p[i]) < 1e-12)
            {
                if (q[i] < 0)
                {
                    return null; // parallel außerhalb
                }
                continue;
            }
            var r = q[i] / p[i];
            // Where p < 0 the segment enters across the edge, which raises t0; otherwise it
            // leaves, which lowers t1. For example, (-5,5)→(15,5) against (0,0,10,10) gives
            // t0=0.25 and t1=0.75, and so the result is (0,5)→(10,5).
            if (p[i] < 0)
            {
                t0 = Math.Max(t0, r);
            }
            else
            {
                t1 = Math.Min(t1, r);
            }
        }
        // The 1e-12 tolerance also discards segments that would shrink to a single point on a
        // corner or edge.
        if (t0 >= t1 - 1e-12)
        {
            return null; // Segment berührt das Rechteck höchstens im Punkt
        }
        return (x0 + (t0 * deltaX), y0 + (t0 * deltaY), x0 + (t1 * deltaX), y0 + (t1 * deltaY));
    }

    /// <summary>
    /// Values are clamped to [0,1]; NaN and infinities fall back to full opacity.
    /// </summary>
    private static double Deckkraft(double wert) => double.IsFinite(wert) ? Math.Clamp(wert, 0.0, 1.0) : 1.0;
}

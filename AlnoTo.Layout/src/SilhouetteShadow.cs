using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Shadows of any outline shape. Without blur the shifted shape itself is filled; with blur it is
/// rasterized into a <see cref="SilhouetteRaster"/> coverage mask, the mask is blurred, and the
/// blurred mask is drawn as a color plus alpha image.
/// </summary>
public static class SilhouetteShadow
{
    /// <summary>
    /// Draws the shadow of the given contours shifted by <paramref name="dx"/> and <paramref name="dy"/>,
    /// filled with the shape's fill rule, in the given color and with the given opacity, clamped to
    /// 0..1 (0 paints nothing). Contours with fewer than three points or non-finite points are skipped.
    /// </summary>
    public static void Draw(IZeichenflaeche canvas, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, bool evenOdd, double dx, double dy, IReadOnlyList<double> color, double opacity, double blur)
    {
        // A NaN or infinite opacity counts as zero and paints nothing.
        double alpha = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0;
        if (alpha <= 0 || !double.IsFinite(dx) || !double.IsFinite(dy))
            return;

        // The contours are copied while shifted; the caller's lists are left unchanged.
        var shifted = contours.Where(k => k.Count >= 3 && k.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
            .Select(k => (IReadOnlyList<(double X, double Y)>)k.Select(p => (p.X + dx, p.Y + dy)).ToList()).ToList();
        if (shifted.Count == 0)
            return;

        // Without blur the shadow is the shifted shape itself, filled with the shape's fill rule.
        if (!(blur > 0) || !double.IsFinite(blur))
        {
            // Save and Restore keep the opacity and fill color from reaching later drawing.
            canvas.Save();
            if (alpha < 1)
                canvas.SetOpacity(alpha);
            canvas.SetFillColor(color);
            foreach (var k in shifted)
            {
                canvas.MoveTo(k[0].X, k[0].Y);
                for (int i = 1; i < k.Count; i++)
                    canvas.LineTo(k[i].X, k[i].Y);
                canvas.ClosePath();
            }

            if (evenOdd)
                canvas.FillPathEvenOdd();
            else
                canvas.FillPath();
            canvas.Restore();
            return;
        }

        double left = shifted.Min(k => k.Min(p => p.X)), right = shifted.Max(k => k.Max(p => p.X));
        double bottom = shifted.Min(k => k.Min(p => p.Y)), top = shifted.Max(k => k.Max(p => p.Y));
        // Example: a blur of 4 points gives a margin of 7 points on each side.
        double margin = blur * 1.5 + 1;

        // A margin of one and a half blur widths plus one point on every side, so the blurred
        // coverage fades out inside the raster area; three samples per point.
        if (SilhouetteRaster.Rasterize(shifted, evenOdd, left - margin, bottom - margin, right - left + 2 * margin, top - bottom + 2 * margin, 3) is not { } mask)
            return;

        // The blur works in place, so it runs on a copy and the mask keeps its rasterized
        // coverage.
        var coverage = (float[])mask.Coverage.Clone();
        // Half the blur width serves as the deviation.
        SilhouetteRaster.GaussBlur(coverage, mask.Width, mask.Height, blur / 2, mask.Resolution);

        // Clamp the coverage to 0..1, then scale it by the opacity.
        for (int i = 0; i < coverage.Length; i++)
            coverage[i] = (float)(Math.Clamp(coverage[i], 0, 1) * alpha);

        mask.DrawColor(canvas, coverage, AlsRgb(color));
    }

    /// <summary>The RGB components the shadow is drawn with: a gray value replicated to all three, CMYK converted, the first three components of any other color with at least three, otherwise black.</summary>
    public static IReadOnlyList<double> AlsRgb(IReadOnlyList<double> farbe) => farbe.Count switch
    {
        1 => [farbe[0], farbe[0], farbe[0]],
        4 => [(1 - farbe[0]) * (1 - farbe[3]), (1 - farbe[1]) * (1 - farbe[3]), (1 - farbe[2]) * (1 - farbe[3])],
        >= 3 => [farbe[0], farbe[1], farbe[2]],
        _ => [0, 0, 0]
    };
}

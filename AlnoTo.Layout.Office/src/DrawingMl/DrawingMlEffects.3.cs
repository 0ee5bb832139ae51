using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// The <c>a:effectLst</c> effect list (ECMA-376 21.1.2.3.5): outer and inner shadows, glow, soft edge, reflection and the
/// 3-D effects (<c>a:sp3d</c> bevels, extrusion and contour). <see cref="None"/> is the list without any effect.
/// </summary>
public sealed record DrawingMlEffects(
    DrawingMlShadow? OuterShadow = null,
    DrawingMlShadow? InnerShadow = null,
    DrawingMlGlow? Glow = null,
    double SoftEdgePt = 0,
    DrawingMlReflection? Reflection = null,
    DrawingMlShape3D? Shape3D = null)
{
    public static DrawingMlEffects None { get; } = new();
}

/// <summary>
/// Renders the graphic effects of a drawing entity. The shape is tessellated into device silhouettes; extrusion, contour,
/// glow and outer shadow are drawn underneath the fill, bevel and inner shadow over it, and the soft edge is applied as a mask.
///
/// <para>The glow and the soft edge fall off along the normal distribution function of the distance to the silhouette;
/// the shadows are blurred by a Gaussian of half their blur radius.</para>
/// </summary>
public static class DrawingMlEffectPainter
{
    /// <summary>The glow centre as a fraction of its radius, and its spread.</summary>
    private const double GlowCenter = 0.43;
    private const double GlowSigma = 0.152;

    /// <summary>The standard deviation of the soft edge's Gaussian, as a fraction of its radius.</summary>
    private const double SoftEdgeSigma = 0.35;

    /// <summary>Draws the effects underneath the <paramref name="contours">silhouette</paramref>.</summary>
    public static void DrawBehind(
        IZeichenflaeche canvas, DrawingMlShapeProperties properties, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        var effects = properties.Effects;
        if (contours.Count == 0)
            return;

        if (effects.OuterShadow is { } outer)
            DrawOuterShadow(canvas, outer, contours, rotationDeg);
        if (effects.Shape3D is { } shape3D)
        {
            // These are painted in this order, so each later effect covers the earlier ones where
            // they overlap.
            DrawExtrusion(canvas, properties, shape3D, contours);
            DrawContour(canvas, properties, shape3D, contours);
        }
        if (effects.Glow is { RadiusPt: > 0d } glow)
            DrawGlow(canvas, glow, contours);
    }

    /// <summary>Draws the effects over the fill and in front of it.</summary>
    public static void DrawFront(
        IZeichenflaeche canvas, DrawingMlShapeProperties properties, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        if (contours.Count == 0)
            return;

        // The bevel is shaded from the fill colour, so without an RGB fill there is no bevel.
        if (properties.Effects.Shape3D?.TopBevel is { WidthPt: > 0d } bevel
            && DrawingMlColors.ToRgb(properties.FillHex) is { } fill)
            DrawBevel(canvas, bevel, fill, contours);
        if (properties.Effects.InnerShadow is { } inner)
            DrawInnerShadow(canvas, inner, contours, rotationDeg);
    }

    /// <summary>
    /// The luminosity mask of a soft edge: opaque deep inside the silhouette, fading out towards its boundary over the radius.
    /// </summary>
    /// <param name="contours">The silhouette.</param>
    /// <param name="radius">The soft edge's radius in points.</param>
    /// <param name="width">The masked drawing's width in points.</param>
    /// <param name="height">The masked drawing's height.</param>
    public static SoftMask? SoftEdgeMask(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double radius, double width, double height)
    {
        // Null means no mask: nothing to mask, or no radius or area.
        if (contours.Count == 0 || radius <= 0d || width <= 0d || height <= 0d)
            return null;

        // The silhouette is rasterized at one pixel per point; each row is written as runs of equal gray.
        var raster = SilhouetteRaster.Rasterize(contours, false, -1, -1, width + 2, height + 2, 1);
        if (raster is null)
            return null;
        var inside = raster.Distance(true);
        double sigma = SoftEdgeSigma * radius;
        return SoftMask.Luminosity(width, height, cell =>
        {
            for (int row = 0; row < raster.Height; row++)
            {
                int start = 0;
                int last = Shade(0, row);
                for (int px = 1; px <= raster.Width; px++)
                {
                    // The -1 at px == Width never matches a shade, so the last run of every row is
                    // flushed.
                    int value = px < raster.Width ? Shade(px, row) : -1;
                    if (value != last)
                    {
                        // Runs of shade 0 are not painted, so those pixels stay masked out.
                        if (last > 0)
                        {
                            // Rows count down from the raster's top, so a row's upper edge is
                            // HeightPoints - row / Resolution above OriginY. The rectangle spans
                            // one pixel below that edge.
                            double bottomY = raster.OriginY + raster.HeightPoints - row / raster.Resolution;
                            cell.SetFillGray(last / 32d).Rectangle(raster.OriginX + start / raster.Resolution, bottomY - 1d / raster.Resolution, (px - start) / raster.Resolution, 1d / raster.Resolution).Fill();
                        }
                        start = px;
                        last = value;
                    }
                }
            }

            // Quantized to thirty-two grays, so neighbouring pixels of equal shade merge into one rectangle.
            int Shade(int px, int row)
            {
                int i = row * raster.Width + px;
                // Pixels less than half covered stay black, so the mask hides them. Covered pixels
                // get Phi((inside - radius) / sigma) in 32 steps. At exactly the radius that gives
                // 16. With radius 10 (sigma 3.5), a pixel 13.5 points deep gives Phi(1) ≈ 0.84,
                // which is shade 27. A boundary pixel gives Phi(-2.86) ≈ 0.002, which is shade 0.
                return raster.Coverage[i] < 0.5f ? 0 : (int)Math.Round(Phi((inside[i] - radius) / sigma) * 32);
            }
        });
    }

    /// <summary>
    /// The luminosity mask of a reflection: from the bottom up, the start alpha up to the start position, the end alpha from
    /// the end position on, and linear in between.
    /// </summary>
    public static SoftMask ReflectionMask(DrawingMlReflection reflection, double width, double height)
    {
        double start = Math.Clamp(reflection.StartPosition, 0d, 1d);
        // The end is never below the start. When they are equal, every t falls into a constant
        // branch of ReflectionAlpha, so the interpolation never divides by zero.
        double end = Math.Clamp(Math.Max(reflection.EndPosition, start), 0d, 1d);
        return SoftMask.Luminosity(width, height, cell =>
        {
            const int steps = 48;
            for (int i = 0; i < steps; i++)
            {
                // Each of the 48 bands is sampled at its centre. Band 0 uses t ≈ 0.0104.
                double t = (i + 0.5) / steps;
                double alpha = ReflectionAlpha(reflection, start, end, t);
                // Bands that are almost fully transparent produce no rectangle.
                if (alpha <= 0.002d)
                    continue;
                cell.SetFillGray(alpha).Rectangle(0d, height * (1 - (i + 1) / (double)steps), width, height / steps).Fill();
            }
        });
    }

    /// <summary>The standard normal cumulative distribution function, in a polynomial approximation.</summary>
    public static double Phi(double z)
    {
        // Infinities give 0 or 1. NaN fails z > 0 and returns 0.
        if (!double.IsFinite(z))
            return z > 0d ? 1d : 0d;
        // The polynomial gives erf(|z| / √2) for the magnitude only. Negative z is mirrored
        // through Phi(-z) = 1 - Phi(z), so Phi(0) is 0.5.
        double x = Math.Abs(z) / Math.Sqrt(2);
        double t = 1 / (1 + 0.3275911 * x);
        double p = 1 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t) * Math.Exp(-x * x);
        return z >= 0 ? 0.5 * (1 + p) : 0.5 * (1 - p);
    }

    public static double ReflectionAlpha(DrawingMlReflection reflection, double start, double end, double t)
    {
        return Math.Clamp(t <= start ? reflection.StartAlpha
            : t >= end ? reflection.EndAlpha
            : reflection.StartAlpha + (reflection.EndAlpha - reflection.StartAlpha) * (t - start) / (end - start), 0d, 1d);
    }

    /// <summary>
    /// The glow around the silhouette: outside it, the opacity falls off along the normal distribution function of the
    /// distance to the silhouette, centred at a fraction of the radius.
    /// </summary>
    private static void DrawGlow(
        IZeichenflaeche canvas, DrawingMlGlow glow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        double radius = glow.RadiusPt;
        var (left, bottom, right, top) = Bounds(contours);
        // The pad of 1.2 radii holds the whole falloff, which is near zero at one radius.
        double pad = radius * 1.2;
        var raster = SilhouetteRaster.Rasterize(contours, false, left - pad, bottom - pad, right - left + 2 * pad, top - bottom + 2 * pad, 3);
        if (raster is null)
            return;
        var distance = raster.Distance(false);
        var alpha = new float[distance.Length];
        for (int i = 0; i < alpha.Length; i++)
        {
            // Pixels covered by the silhouette glow fully.
            double spread = raster.Coverage[i] >= 0.5f ? 1d : Phi((GlowCenter * radius - distance[i]) / (GlowSigma * radius));
            alpha[i] = (float)(spread * glow.Alpha);
        }
        raster.DrawColor(canvas, alpha, DrawingMlColors.ToRgb(glow.ColorHex) ?? new double[] { 0d, 0d, 0d });
    }

    /// <summary>
    /// The outer shadow is the shape, offset by its direction and distance, scaled towards its alignment anchor, blurred by
    /// a Gaussian of half its blur radius and drawn under the shape.
    /// </summary>
    private static void DrawOuterShadow(
        IZeichenflaeche canvas, DrawingMlShadow shadow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        var (left, bottom, right, top) = Bounds(contours);
        var (anchorX, anchorY) = Anchor(shadow.Alignment, left, bottom, right, top);
        var (dx, dy) = Offset(shadow, rotationDeg);
        var scaled = contours.Select(c =>
        {
            var points = new List<(double X, double Y)>();
            // Each point is scaled about the anchor and then offset, so at scale 1 the shadow is
            // just the shape moved by the offset.
            points.AddRange(c.Select(p => (
                anchorX + (p.X - anchorX) * shadow.ScaleX + dx,
                anchorY + (p.Y - anchorY) * shadow.ScaleY + dy)));
            return (IReadOnlyList<(double X, double Y)>)points;
        }).ToList();

        // The blur's kernel reaches three sigma, so the raster includes it or the blurred shadow clips.
        var (sl, sb, sr, st) = Bounds(scaled);
        // The sigma is half the blur radius, so three sigma is 1.5 times the blur, plus one point.
        // A blur of 8 gives a pad of 13.
        double pad = shadow.BlurPt * 1.5 + 1;
        var raster = SilhouetteRaster.Rasterize(scaled, false, sl - pad, sb - pad, sr - sl + 2 * pad, st - sb + 2 * pad, 3);
        if (raster is null)
            return;
        // GaussBlur writes into the array it gets, so it is given a copy.
        var alpha = (float[])raster.Coverage.Clone();
        SilhouetteRaster.GaussBlur(alpha, raster.Width, raster.Height, shadow.BlurPt / 2, raster.Resolution);
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = (float)(Math.Clamp(alpha[i], 0f, 1f) * shadow.Alpha);
        raster.DrawColor(canvas, alpha, DrawingMlColors.ToRgb(shadow.ColorHex) ?? new double[] { 0d, 0d, 0d });
    }

    /// <summary>
    /// The inner shadow darkens the shape wherever the shape, translated by its offset and blurred by the same Gaussian,
    /// does not cover it.
    /// </summary>
    private static void DrawInnerShadow(
        IZeichenflaeche canvas, DrawingMlShadow shadow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        var (left, bottom, right, top) = Bounds(contours);
        var (dx, dy) = Offset(shadow, rotationDeg);
        // The shape's coverage and the coverage of the translated shape, both on the same grid.
        var coverage = SilhouetteRaster.Rasterize(contours, false, left - 1, bottom - 1, right - left + 2, top - bottom + 2, 3);
        var shifted = SilhouetteRaster.Rasterize(
            contours.Select(c => (IReadOnlyList<(double X, double Y)>)c.Select(p => (p.X + dx, p.Y + dy)).ToList()).ToList(),
            false, left - 1, bottom - 1, right - left + 2, top - bottom + 2, 3);
        if (coverage is null || shifted is null)
            return;
        var blurred = (float[])shifted.Coverage.Clone();
        SilhouetteRaster.GaussBlur(blurred, coverage.Width, coverage.Height, shadow.BlurPt / 2, coverage.Resolution);
        var alpha = new float[blurred.Length];
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = (float)(Math.Clamp(coverage.Coverage[i], 0f, 1f) * (1 - Math.Clamp(blurred[i], 0f, 1f)) * shadow.Alpha);
        coverage.DrawColor(canvas, alpha, DrawingMlColors.ToRgb(shadow.ColorHex) ?? new double[] { 0d, 0d, 0d });
    }

    /// <summary>
    /// The top bevel shades the band of its width inside the silhouette's boundary: each pixel's surface normal follows the
    /// bevel's slope across the boundary, is lit by a fixed directional light relative to the flat top, and parts facing the
    /// light more directly than the top are lightened towards white.
    /// </summary>
    private static void DrawBevel(
        IZeichenflaeche canvas, DrawingMlBevel bevel, IReadOnlyList<double> baseColor, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        var (left, bottom, right, top) = Bounds(contours);
        // The distance of each inside pixel to the silhouette's boundary.
        var raster = SilhouetteRaster.Rasterize(contours, false, left - 1, bottom - 1, right - left + 2, top - bottom + 2, 3);
        if (raster is null)
            return;
        var distance = raster.Distance(true);
        int w = raster.Width, h = raster.Height;
        var pixels = new byte[w * h * 3];
        var alpha = new byte[w * h];
        // The light direction is normalized, so lz ≈ 0.88.
        var (lx, ly, lz) = Normalize(-0.2, 0.5, 1d);
        for (int row = 0; row < h; row++)
        {
            for (int px = 0; px < w; px++)
            {
                int i = row * w + px;
                float d = distance[i];
                // Uncovered pixels and those deeper than the bevel width keep alpha 0, so the fill
                // shows through.
                if (raster.Coverage[i] < 0.02f || d >= bevel.WidthPt)
                    continue;
                // Central differences of the distance field, clamped at the raster's edges.
                // Distance grows inwards, so the negated gradient points outwards.
                float gx = distance[row * w + Math.Min(w - 1, px + 1)] - distance[row * w + Math.Max(0, px - 1)];
                // The subtraction is reversed because row indices grow downwards while y grows
                // upwards.
                float gy = distance[Math.Max(0, row - 1) * w + px] - distance[Math.Min(h - 1, row + 1) * w + px];
                double length = Math.Sqrt(gx * gx + gy * gy);
                // A flat distance gives no direction, so such pixels are left transparent.
                if (length < 1e-9)
                    continue;
                double nx = -gx / length, ny = -gy / length;
                double slope = Slope(bevel, d);
                var (snx, sny, snz) = Normalize(slope * nx, slope * ny, 1d);
                // Dividing by lz makes the flat top (normal 0, 0, 1) score exactly 1, so the flat
                // top keeps the base colour.
                double dot = Math.Max(0d, snx * lx + sny * ly + snz * lz) / lz;

                // Surfaces lit more strongly than the flat top are pulled towards white.
                double hemisphere = Math.Clamp((dot - 1d) * 2, 0d, 1d);
                for (int c = 0; c < 3; c++)
                {
                    double lit = Math.Min(1d, baseColor[c] * Math.Min(dot, 1d));
                    lit += (1d - lit) * hemisphere;
                    pixels[i * 3 + c] = (byte)Math.Round(Math.Clamp(lit, 0d, 1d) * 255);
                }
                alpha[i] = (byte)Math.Round(Math.Clamp(raster.Coverage[i], 0f, 1f) * 255);
            }
        }
        raster.DrawRgba(canvas, pixels, alpha);
    }

    private static double Slope(DrawingMlBevel bevel, double distance)
    {
        double w = bevel.WidthPt, h = bevel.HeightPt;
        if (bevel.Preset == "angle")
            return h / w;

        // Other presets rise like a quarter ellipse of width w and height h, steepest at the boundary.
        double x = Math.Clamp(1 - distance / w, 0d, 0.995);
        return h * x / (w * Math.Sqrt(1 - x * x));
    }

    /// <summary>
    /// The contour is a stroke along the outline, width twice the declared one since half of it lies outside the silhouette.
    /// </summary>
    private static void DrawContour(
        IZeichenflaeche canvas, DrawingMlShapeProperties properties, DrawingMlShape3D shape3D,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        // The negated comparison also returns on NaN.
        if (!(shape3D.ContourPt > 0))
            return;
        var color = DrawingMlColors.ToRgb(shape3D.ContourHex ?? properties.StrokeHex) ?? new double[] { 0d, 0d, 0d };
        // Save and Restore keep the stroke settings from reaching later drawing.
        canvas.Save();
        // The stroke is centred on the outline and drawn before the fill, so the fill covers its
        // inner half.
        canvas.SetStrokeColor(color).SetLineWidth(shape3D.ContourPt * 2).SetLineJoin(LineJoin.Round);
        AppendPath(canvas, contours, 0, 0);
        canvas.StrokePath();
        canvas.Restore();
    }

    /// <summary>
    /// The extrusion copies the silhouette away from the camera, farthest first so the extruded outline shows.
    /// </summary>
    private static void DrawExtrusion(
        IZeichenflaeche canvas, DrawingMlShapeProperties properties, DrawingMlShape3D shape3D,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        // The negated comparison also returns on NaN.
        if (!(shape3D.ExtrusionPt > 0) || ObliqueDirection(shape3D.Camera) is not (double lx, double ly))
            return;
        var fill = DrawingMlColors.ToRgb(shape3D.ExtrusionHex ?? properties.FillHex) ?? new double[] { 0.5, 0.5, 0.5 };
        // Without its own colour, the extrusion uses the fill darkened to 70%.
        var color = shape3D.ExtrusionHex is null ? fill.Select(c => c * 0.7).ToArray() : fill.ToArray();

        // The silhouette is repeated every half point along the direction, up to half the extrusion depth, at most 400 times.
        double depth = shape3D.ExtrusionPt * 0.5;
        // ExtrusionPt 12 gives a depth of 6 and 12 copies half a point apart. Past 200 points of
        // depth the 400-copy cap spreads the copies wider.
        int steps = Math.Clamp((int)Math.Ceiling(depth * 2), 1, 400);
        canvas.Save();
        canvas.SetFillColor(color);
        // Farthest first, so nearer copies paint over farther ones.
        for (double i = steps; i >= 1; i--)
        {
            double shift = depth * i / steps;
            AppendPath(canvas, contours, lx * shift, ly * shift);
            canvas.FillPath();
        }
        canvas.Restore();
    }

    /// <summary>
    /// The direction an oblique or isometric camera extrudes towards, as a unit vector in drawing space with y upwards, or
    /// null for any other camera.
    /// </summary>
    public static (double X, double Y)? ObliqueDirection(string camera)
    {
        if (!camera.StartsWith("oblique", StringComparison.Ordinal) && !camera.StartsWith("isometric", StringComparison.Ordinal))
            return null;
        double x = camera.Contains("Right", StringComparison.Ordinal) ? 1d : camera.Contains("Left", StringComparison.Ordinal) ? -1d : 0d;
        double y = camera.Contains("Top", StringComparison.Ordinal) ? 1d : camera.Contains("Bottom", StringComparison.Ordinal) ? -1d : 0d;
        if (x == 0 && y == 0)
            return null;
        // A diagonal is normalized: (1, 1) becomes about (0.707, 0.707).
        double d = Math.Sqrt(x * x + y * y);
        return (x / d, y / d);
    }

    private static void AppendPath(
        IZeichenflaeche canvas, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double dx, double dy)
    {
        foreach (var contour in contours)
        {
            // Fewer than three points enclose no area.
            if (contour.Count < 3)
                continue;
            canvas.MoveTo(contour[0].X + dx, contour[0].Y + dy);
            for (int i = 1; i < contour.Count; i++)
                canvas.LineTo(contour[i].X + dx, contour[i].Y + dy);
            canvas.ClosePath();
        }
    }

    private static (double X, double Y) Offset(DrawingMlShadow shadow, double rotationDeg)
    {
        // When the shadow does not rotate with the shape, the shape's rotation is subtracted, so
        // the shadow keeps its direction on the page.
        double direction = (shadow.DirectionDeg - (shadow.RotatesWithShape ? 0 : rotationDeg)) * Math.PI / 180;
        // The y is negated because drawing space points up, so angles turn clockwise. Direction
        // 90° at distance 5 gives (0, -5), straight down.
        return (shadow.DistancePt * Math.Cos(direction), -shadow.DistancePt * Math.Sin(direction));
    }

    private static (double X, double Y) Anchor(string alignment, double left, double bottom, double right, double top)
    {
        // The string "ctr" contains an 'r' but means centre, so it is excluded from the right-hand
        // case. "br" gives the right edge and "l" gives the left.
        double x = alignment.Contains('l', StringComparison.Ordinal) ? left : alignment.Contains('r', StringComparison.Ordinal) && alignment != "ctr" ? right : (left + right) / 2;
        // Only the first character picks top or bottom. Anything else is centred vertically.
        double y = alignment.StartsWith('t') ? top : alignment.StartsWith('b') ? bottom : (bottom + top) / 2;
        return (x, y);
    }

    private static (double Left, double Bottom, double Right, double Top) Bounds(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        double l = double.MaxValue, b = double.MaxValue, r = double.MinValue, t = double.MinValue;
        foreach (var (x, y) in contours.SelectMany(c => c))
        {
            l = Math.Min(l, x); b = Math.Min(b, y); r = Math.Max(r, x); t = Math.Max(t, y);
        }
        // With no points the bounds collapse to the origin.
        return l <= r ? (l, b, r, t) : (0, 0, 0, 0);
    }

    private static (double X, double Y, double Z) Normalize(double x, double y, double z)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        return (x / length, y / length, z / length);
    }
}

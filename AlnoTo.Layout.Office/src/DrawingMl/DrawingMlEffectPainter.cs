/*
 * Paints shape effects behind and over a silhouette given as polygon contours, issuing every
 * drawing call through IZeichenflaeche. The caller uses DrawBehind before the fill and DrawFront
 * after it. Glow, outer and inner shadow, and bevel rasterize the contours' bounding box plus a
 * margin with SilhouetteRaster. They turn distance fields or Gaussian blur into per-cell coverage
 * and let the raster paint it. Extrusion and contour are drawn as vector paths between Save and
 * Restore. SoftEdgeMask and ReflectionMask build luminosity masks on their own, and Phi shapes
 * every soft falloff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Zeichnet die Formeffekte einer Silhouette, ausschliesslich ueber <see cref="IZeichenflaeche"/>.
/// Hinter der Fuellung liegen Extrusion, Kontur, Leuchten und aeusserer Schatten; ueber der Fuellung
/// liegen Abschraegung und innerer Schatten. Dazu kommen die Masken fuer weichen Rand und Spiegelung.
/// </summary>
public static class DrawingMlEffectPainter
{
    /// <summary>
    /// Phi is 0.5 at zero, so the glow reaches half strength 0.43 × radius outside the edge, and
    /// GlowSoftness sets the falloff width; for radius 10, half strength lies at 4.3 pt and Phi(-1)
    /// ≈ 0.16 at 5.82 pt.
    /// </summary>
    private const double GlowReach = 0.43;
    private const double GlowSoftness = 0.152;
    /// <summary>
    /// With radius r the soft edge is centred at distance r from the border with width 0.35 × r;
    /// for r = 10, cells 10 pt inside get gray 0.5.
    /// </summary>
    private const double SoftEdgeWidth = 0.35;

    /// <summary>Zeichnet die hinter der Fuellung liegenden Effekte: Extrusion, Kontur, Leuchten und aeusseren Schatten.</summary>
    public static void DrawBehind(
        IZeichenflaeche canvas,
        DrawingMlShapeProperties properties,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours,
        double rotationDeg)
    {
        var effects = properties.Effects;
        if (contours.Count == 0) return;
        var outerShadow = effects.OuterShadow;
        // The outer shadow is painted first, so extrusion, contour and glow end up on top of it.
        if (outerShadow != null) DrawShadow(canvas, outerShadow, contours, rotationDeg);

        var shape3d = effects.Shape3D;
        if (shape3d != null)
        {
            DrawExtrusionShadow(canvas, properties, shape3d, contours);
            DrawContour(canvas, properties, shape3d, contours);
        }

        var glow = effects.Glow;
        // A zero radius is skipped because the glow margin and the falloff divisor GlowSoftness ×
        // radius would both be zero.
        if (glow != null && glow.RadiusPt > 0) DrawGlow(canvas, glow, contours);
    }

    /// <summary>
    /// Zeichnet die ueber der Fuellung liegenden Effekte: die Abschraegung als beleuchteten Randstreifen
    /// und den inneren Schatten.
    /// </summary>
    public static void DrawFront(
        IZeichenflaeche canvas,
        DrawingMlShapeProperties properties,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours,
        double rotationDeg)
    {
        if (contours.Count == 0) return;
        var bevel = properties.Effects.Shape3D?.TopBevel;
        // WidthPt must be positive because BevelSlope divides by it.
        if (bevel != null && bevel.WidthPt > 0)
        {
            var fill = DrawingMlColors.ToRgb(properties.FillHex);
            // The bevel shades the fill colour, so an unparsable fill hex means no bevel is drawn.
            if (fill != null) DrawBevel(canvas, bevel, fill, contours);
        }

        var innerShadow = properties.Effects.InnerShadow;
        if (innerShadow != null) DrawInnerShadow(canvas, innerShadow, contours, rotationDeg);
    }

    /// <summary>
    /// Luminanzmaske fuer den weichen Rand: innerhalb der Silhouette nach Phi((d - r) / (0.35 * r)) mit d dem
    /// Abstand zum Rand, ausserhalb schwarz. Ohne Flaeche oder Radius null.
    /// </summary>
    public static SoftMask? SoftEdgeMask(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours,
        double radius,
        double width,
        double height)
    {
        if (contours.Count == 0 || radius <= 0 || width <= 0 || height <= 0) return null;
        // The raster starts at (-1, -1) and is two units larger than the mask, leaving a frame of
        // outside cells around a silhouette that touches the mask border; resolution 1 gives one
        // cell per unit.
        var raster = SilhouetteRaster.Rasterize(contours, underFill: false, -1, -1, width + 2, height + 2, 1);
        if (raster == null) return null;
        var distance = raster.Distance(inside: true);
        var edge = SoftEdgeWidth * radius;
        // Each row is scanned for runs of equal quantized gray (33 levels, 0 to 32), and each run
        // becomes one rectangle instead of one per cell.
        return SoftMask.Luminosity(width, height, cell =>
        {
            for (var y = 0; y < raster.Height; y++)
            {
                var runStart = 0;
                var gray = GrayAt(0);
                // Running x up to Width with the sentinel gray -1 forces the last run of every row
                // to be flushed.
                for (var x = 1; x <= raster.Width; x++)
                {
                    var g = x < raster.Width ? GrayAt(x) : -1;
                    if (g != gray)
                    {
                        // Runs with gray 0 are not painted, leaving the mask black there.
                        if (gray > 0)
                        {
                            // Rows count downward from the raster top while mask y grows upward;
                            // with resolution 1, OriginY -1 and height 100, row 0 gives bottom 101
                            // and a rectangle spanning y 100 to 101.
                            var bottom = raster.OriginY + raster.HeightPoints - y / raster.Resolution;
                            cell.SetFillGray(gray / 32.0)
                                .Rectangle(raster.OriginX + runStart / raster.Resolution,
                                    bottom - 1 / raster.Resolution, (x - runStart) / raster.Resolution, 1 / raster.Resolution)
                                .Fill();
                        }

                        runStart = x;
                        gray = g;
                    }
                }

                int GrayAt(int column)
                {
                    var i = y * raster.Width + column;
                    if (raster.Coverage[i] < 0.5f) return 0; // ausserhalb der Silhouette
                    // With radius 10 the edge is 3.5: d = 10 gives Phi(0) = 0.5 and gray 16, d = 3
                    // gives Phi(-2) ≈ 0.023 and gray 1, and d = 17 gives gray 31.
                    return (int)Math.Round(Phi((distance[i] - radius) / edge) * 32.0);
                }
            }
        });
    }

    /// <summary>
    /// Luminanzmaske der Spiegelung in 48 waagrechten Streifen; die Deckung je Streifen folgt
    /// <see cref="ReflectionAlpha"/> zwischen <see cref="DrawingMlReflection.StartPosition"/> und
    /// <see cref="DrawingMlReflection.EndPosition"/>.
    /// </summary>
    public static SoftMask? ReflectionMask(DrawingMlReflection reflection, double width, double height)
    {
        var start = Math.Clamp(reflection.StartPosition, 0, 1);
        // End is raised to at least start, so ReflectionAlpha never sees an inverted range.
        var end = Math.Clamp(Math.Max(reflection.EndPosition, start), 0, 1);
        return SoftMask.Luminosity(width, height, cell =>
        {
            // Strip i spans heights i/48 to (i+1)/48 of t but is placed at y = height × (1 −
            // (i+1)/48), so strip 0 sits at the highest y values of the mask.
            for (var i = 0; i < 48; i++)
            {
                var aboveS = i / 48.0;
                var belowS = (i + 1) / 48.0;
                // Each strip is sampled at its centre, e.g. t = 1/96 for strip 0.
                var gray = ReflectionAlpha(reflection, start, end, (aboveS + belowS) / 2);
                if (gray <= 0.002) continue; // fast durchsichtige Streifen entfallen
                cell.SetFillGray(gray)
                    .Rectangle(0, height * (1 - belowS), width, height / 48.0)
                    .Fill();
            }
        });
    }

    /// <summary>Deckung der Spiegelung an der relativen Hoehe <paramref name="t"/>: vor dem Start die Start-, nach dem Ende
    /// die Enddeckung, dazwischen linear.</summary>
    public static double ReflectionAlpha(DrawingMlReflection reflection, double start, double end, double t)
    {
        // Example start 0, end 0.5, StartAlpha 0.5, EndAlpha 0: t = 0.25 gives 0.25. When start
        // equals end, every t falls into one of the first two branches, so the division never sees
        // zero.
        return Math.Clamp(t <= start ? reflection.StartAlpha
            : t >= end ? reflection.EndAlpha
            : reflection.StartAlpha + (reflection.EndAlpha - reflection.StartAlpha) * (t - start) / (end - start), 0, 1);
    }

    private static void DrawGlow(IZeichenflaeche canvas, DrawingMlGlow glow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        var radius = glow.RadiusPt;
        var (minX, minY, maxX, maxY) = Bounds(contours);
        // A margin of 1.2 × radius lies about five softness widths beyond the 0.43 × radius
        // midpoint, where Phi is below one millionth, so the glow fades out inside the raster.
        var margin = radius * 1.2;
        var raster = SilhouetteRaster.Rasterize(contours, underFill: false,
            minX - margin, minY - margin, maxX - minX + 2 * margin, maxY - minY + 2 * margin, 3);
        if (raster == null) return;
        // Outside distances are needed here because the glow spreads outward from the edge.
        var distance = raster.Distance(inside: false);
        var coverage = new float[distance.Length];
        for (var i = 0; i < coverage.Length; i++)
        {
            // Innen voll, aussen faellt das Leuchten mit dem Abstand zum Rand ab.
            var point = raster.Coverage[i] >= 0.5f ? 1.0 : Phi((GlowReach * radius - distance[i]) / (GlowSoftness * radius));
            // Coverage is scaled by the glow alpha, so the interior is painted at exactly
            // glow.Alpha.
            coverage[i] = (float)(point * glow.Alpha);
        }

        // An unparsable colour falls back to black.
        raster.DrawColor(canvas, coverage, DrawingMlColors.ToRgb(glow.ColorHex) ?? [0d, 0d, 0d]);
    }

    private static void DrawShadow(IZeichenflaeche canvas, DrawingMlShadow shadow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        var (minX, minY, maxX, maxY) = Bounds(contours);

        // Verschiebung der Projektion: Distanz in Richtung, y ist im Seitensystem nach unten.
        var offset = Offset(shadow, rotationDeg);

        // Skalierung um den Drehpunkt aus der Ausrichtung, danach der Versatz.
        var pivot = PivotFromBounding(shadow.Alignment, minX, minY, maxX, maxY);
        // Each point is scaled about the pivot by ScaleX and ScaleY and then shifted; with pivot
        // (0, 0), ScaleY -1 and offset (3, 0), point (2, 5) becomes (5, -5).
        var projected = contours.Select(c => (IReadOnlyList<(double X, double Y)>)c.Select(
            p => (pivot.X + (p.X - pivot.X) * shadow.ScaleX + offset.X, pivot.Y + (p.Y - pivot.Y) * shadow.ScaleY + offset.Y)).ToList()).ToList();
        var (qMinX, qMinY, qMaxX, qMaxY) = Bounds(projected);

        // Rand fuer die Unschaerfe.
        var margin = shadow.BlurPt * 1.5 + 1;
        // The blur sigma is BlurPt / 2, so a margin of 1.5 × BlurPt + 1 covers three sigmas plus
        // one unit; BlurPt 8 gives sigma 4 and margin 13.
        var raster = SilhouetteRaster.Rasterize(projected, underFill: false, qMinX - margin, qMinY - margin,
            qMaxX - qMinX + 2 * margin, qMaxY - qMinY + 2 * margin, 3);
        if (raster == null) return;
        // The blur works on a copy so the raster's own coverage stays unchanged.
        var coverage = (float[])raster.Coverage.Clone();
        SilhouetteRaster.GaussBlur(coverage, raster.Width, raster.Height, shadow.BlurPt / 2, raster.Resolution);
        for (var i = 0; i < coverage.Length; i++) coverage[i] = (float)(Math.Clamp(coverage[i], 0f, 1f) * shadow.Alpha);

        raster.DrawColor(canvas, coverage, DrawingMlColors.ToRgb(shadow.ColorHex) ?? [0d, 0d, 0d]);
    }

    private static void DrawInnerShadow(IZeichenflaeche canvas, DrawingMlShadow shadow, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double rotationDeg)
    {
        var (minX, minY, maxX, maxY) = Bounds(contours);
        var offset = Offset(shadow, rotationDeg);

        // Der Schatten liegt innerhalb der Silhouette, wo die verschobene, weichgezeichnete Silhouette sie nicht deckt.
        var raster = SilhouetteRaster.Rasterize(contours, underFill: false, minX - 1, minY - 1, maxX - minX + 2, maxY - minY + 2, 3);
        // The shifted silhouette is rasterized on exactly the same grid as the plain one, so equal
        // indices address the same cell when both are combined below.
        var cavity = SilhouetteRaster.Rasterize(contours.Select(c => (IReadOnlyList<(double X, double Y)>)c.Select(
            p => (p.X + offset.X, p.Y + offset.Y)).ToList()).ToList(), underFill: false, minX - 1, minY - 1, maxX - minX + 2, maxY - minY + 2, 3);
        if (raster == null || cavity == null) return;
        var blurred = (float[])cavity.Coverage.Clone();
        SilhouetteRaster.GaussBlur(blurred, raster.Width, raster.Height, shadow.BlurPt / 2, raster.Resolution);
        var coverage = new float[blurred.Length];
        // Coverage = inside × (1 − shifted blurred coverage) × alpha; an inside cell where the
        // shifted shape covers 0.25 gets 0.75 × alpha.
        for (var i = 0; i < coverage.Length; i++) coverage[i] = (float)(Math.Clamp(raster.Coverage[i], 0f, 1f) * (1f - Math.Clamp(blurred[i], 0f, 1f)) * shadow.Alpha);

        raster.DrawColor(canvas, coverage, DrawingMlColors.ToRgb(shadow.ColorHex) ?? [0d, 0d, 0d]);
    }

    private static void DrawBevel(
        IZeichenflaeche canvas, DrawingMlBevel bevel, IReadOnlyList<double> fill, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        var (minX, minY, maxX, maxY) = Bounds(contours);
        var raster = SilhouetteRaster.Rasterize(contours, underFill: false, minX - 1, minY - 1, maxX - minX + 2, maxY - minY + 2, 3);
        if (raster == null) return;
        var distance = raster.Distance(inside: true);
        var width = raster.Width;
        var height = raster.Height;
        // Cells outside the bevel band keep alpha 0 and stay transparent.
        var buffer = new byte[width * height * 3];
        var alphas = new byte[width * height];

        // Licht von oben links.
        var light = Normalize(-0.2, 0.5, 1);
        for (var yPixel = 0; yPixel < height; yPixel++)
        for (var xPixel = 0; xPixel < width; xPixel++)
        {
            var index = yPixel * width + xPixel;
            var d = distance[index];
            // Only cells inside the silhouette and closer to the edge than the bevel width are
            // lit.
            if (raster.Coverage[index] < 0.02f || d >= bevel.WidthPt) continue; // Licht nur im Streifen
            // Gradient des Randabstands; x nach rechts, y nach oben.
            var gx = distance[yPixel * width + Math.Min(width - 1, xPixel + 1)] - distance[yPixel * width + Math.Max(0, xPixel - 1)];
            var gy = distance[Math.Max(0, yPixel - 1) * width + xPixel] - distance[Math.Min(height - 1, yPixel + 1) * width + xPixel];
            var norm = Math.Sqrt(gx * gx + gy * gy);
            // Where the distance field is flat, as on a ridge, there is no normal direction and
            // the cell stays transparent.
            if (norm < 1e-9) continue;
            // The inside distance grows inward, so the negated gradient points outward and tilts
            // the surface normal toward the edge.
            var nx = -gx / norm;
            var ny = -gy / norm;
            var slope = BevelSlope(bevel, d);
            var (hx, hy, hz) = Normalize(slope * nx, slope * ny, 1);
            // Dividing by light.Z makes a flat surface, normal (0, 0, 1), give exactly 1; tilts
            // toward the light exceed 1.
            var cosine = Math.Max(0, hx * light.X + hy * light.Y + hz * light.Z) / light.Z; // relativ zur flachen Flaeche
            // Brightening starts above 1 and reaches full white at 1.5.
            var bright = Math.Clamp((cosine - 1) * 2, 0, 1); // Aufhellung der dem Licht zugewandten Seite
            for (var k = 0; k < 3; k++)
            {
                // Faces turned away darken the fill by the cosine; lit faces keep the fill and
                // blend toward white: fill 0.4 at cosine 1.25 gives 0.4 + 0.6 × 0.5 = 0.7.
                var lifted = Math.Min(1, fill[k] * Math.Min(cosine, 1));
                lifted += (1 - lifted) * bright;
                buffer[index * 3 + k] = (byte)Math.Round(Math.Clamp(lifted, 0, 1) * 255);
            }

            alphas[index] = (byte)Math.Round(Math.Clamp(raster.Coverage[index], 0f, 1f) * 255f); // Aussenrand weich
        }

        raster.DrawRgba(canvas, buffer, alphas);
    }

    /// <summary>
    /// Steigung der Abschraegung an <paramref name="position"/> (Abstand vom Rand) nach <see cref="DrawingMlBevel.Preset"/>:
    /// linear oder als Kreisbogen ueber die Breite.
    /// </summary>
    private static double BevelSlope(DrawingMlBevel bevel, double position)
    {
        var width = bevel.WidthPt;
        var height = bevel.HeightPt;
        // For this preset the slope is constant, height / width, across the whole band.
        if (bevel.Preset == StringTable.Oz()) return height / width;

        // Otherwise the profile is a circular arc: s runs from 1 at the edge to 0 at the band's
        // inner end; the 0.995 cap keeps the root nonzero, so the edge slope is about 9.96 ×
        // height / width, half way it is 0.577 × height / width, and at the inner end it is flat.
        var s = Math.Clamp(1 - position / width, 0, 0.995);
        return height * s / (width * Math.Sqrt(1 - s * s));
    }

    /// <summary>Zeichnet die Kontur der Form als Strich mit doppelter Konturbreite.</summary>
    private static void DrawContour(IZeichenflaeche canvas, DrawingMlShapeProperties properties, DrawingMlShape3D shape3d, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        if (shape3d.ContourPt <= 0) return;
        // The colour falls back from the contour hex to the stroke hex and then to black.
        var color = DrawingMlColors.ToRgb(shape3d.ContourHex ?? properties.StrokeHex) ?? [0d, 0d, 0d];
        canvas.Save();
        // The stroke is centred on the outline, so the doubled width leaves ContourPt on each
        // side.
        canvas.SetStrokeColor(color).SetLineWidth(shape3d.ContourPt * 2).SetLineJoin(LineJoin.Round);
        FillContours(canvas, contours, 0, 0);
        canvas.StrokePath();
        canvas.Restore();
    }

    /// <summary>Zeichnet die Extrusion als geschichtete, in Kamerarichtung verschobene Silhouetten.</summary>
    private static void DrawExtrusionShadow(IZeichenflaeche canvas, DrawingMlShapeProperties properties, DrawingMlShape3D shape3d, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        if (shape3d.ExtrusionPt <= 0) return;
        var direction = ObliqueDirection(shape3d.Camera);
        // Only cameras recognised by ObliqueDirection produce an extrusion.
        if (direction == null) return;
        var color = DrawingMlColors.ToRgb(shape3d.ExtrusionHex ?? properties.FillHex) ?? [0.5, 0.5, 0.5];
        // Without its own extrusion colour, the fill colour is darkened to 70 %.
        var shade = shape3d.ExtrusionHex == null ? color.Select(x => x * 0.7).ToArray() : color.ToArray(); // ohne eigene Farbe abgedunkelt
        var depth = shape3d.ExtrusionPt * 0.5;
        // Two layers per unit of depth, clamped to 1 to 400; ExtrusionPt 10 gives depth 5 and 10
        // layers 0.5 apart.
        var layers = Math.Clamp((int)Math.Ceiling(depth * 2), 1, 400);

        canvas.Save();
        canvas.SetFillColor(shade);
        // Layers go from the farthest offset (depth) to the nearest (depth / layers), each filled
        // as its own path.
        for (var i = layers; i >= 1; i--)
        {
            var d = depth * i / layers;
            FillContours(canvas, contours, direction.Value.X * d, direction.Value.Y * d);
            canvas.FillPath();
        }
        canvas.Restore();
    }

    /// <summary>Richtung der schraegen Projektion aus dem Kameranamen; null fuer andere Kameras.</summary>
    public static (double X, double Y)? ObliqueDirection(string camera)
    {
        // Only camera names starting with one of the two table prefixes give a direction.
        if (!camera.StartsWith(StringTable.oA(), StringComparison.Ordinal) && !camera.StartsWith(StringTable.oa(), StringComparison.Ordinal)) return null;
        // The x and y components are each +1, -1 or 0 depending on which table token the name
        // contains.
        var dx = camera.Contains(StringTable.oB(), StringComparison.Ordinal) ? 1.0 : camera.Contains(StringTable.ob(), StringComparison.Ordinal) ? -1.0 : 0.0;
        var dy = camera.Contains(StringTable.oC(), StringComparison.Ordinal) ? 1.0 : camera.Contains(StringTable.oc(), StringComparison.Ordinal) ? -1.0 : 0.0;
        if (dx == 0 && dy == 0) return null;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Diagonal directions are normalized, e.g. (1, 1) becomes (0.7071, 0.7071).
        return (dx / length, dy / length);
    }

    private static void FillContours(IZeichenflaeche canvas, IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double offsetX, double offsetY)
    {
        foreach (var contour in contours)
        {
            // Contours with fewer than three points enclose no area and are skipped; the caller
            // fills or strokes the built path.
            if (contour.Count < 3) continue;
            canvas.MoveTo(contour[0].X + offsetX, contour[0].Y + offsetY);
            for (var i = 1; i < contour.Count; i++) canvas.LineTo(contour[i].X + offsetX, contour[i].Y + offsetY);
            canvas.ClosePath();
        }
    }

    private static (double X, double Y) Offset(DrawingMlShadow shadow, double rotationDeg)
    {
        // Unless the shadow rotates with the shape, the shape rotation is subtracted; direction
        // 45°, distance 4 and rotation 0 give (2.83, -2.83).
        var direction = (shadow.DirectionDeg - (shadow.RotatesWithShape ? 0 : rotationDeg)) * Math.PI / 180;
        return (shadow.DistancePt * Math.Cos(direction), -shadow.DistancePt * Math.Sin(direction));
    }

    private static (double X, double Y) PivotFromBounding(string alignment, double minX, double minY, double maxX, double maxY)
    {
        // An alignment containing 'l' pins the left edge; one containing 'r', except the excluded
        // table value, pins the right; anything else uses the centre.
        var x = alignment.Contains('l', StringComparison.Ordinal) ? minX : alignment.Contains('r', StringComparison.Ordinal) && alignment != StringTable.io() ? maxX : (minX + maxX) / 2;
        // A leading 't' maps to maxY and a leading 'b' to minY, so an alignment starting with 't'
        // and containing 'l' gives (minX, maxY).
        var y = alignment.StartsWith('t') ? maxY : alignment.StartsWith('b') ? minY : (minY + maxY) / 2;
        return (x, y);
    }

    private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var p in contours.SelectMany(c => c))
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        // Empty contours leave the minimum above the maximum and yield a zero box.
        return minX <= maxX ? (minX, minY, maxX, maxY) : (0, 0, 0, 0);
    }

    private static (double X, double Y, double Z) Normalize(double x, double y, double z)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        // The callers here pass z = 1, so the length is never zero.
        return (x / length, y / length, z / length);
    }

    /// <summary>Verteilungsfunktion der Standardnormalverteilung: 0,5*(1+erf(z/sqrt(2))), erf als Polynomnaeherung
    /// (Fehler &lt;= 1,5*10⁻⁷).</summary>
    public static double Phi(double z)
    {
        // Infinite z maps to 1 or 0; NaN also yields 0 because the comparison is false.
        if (!double.IsFinite(z)) return z > 0 ? 1 : 0;
        var x = Math.Abs(z) / Math.Sqrt(2);
        var t = 1 / (1 + 0.3275911 * x);
        var erf = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
        // erf is evaluated for |z| and the sign is restored by symmetry; Phi(0) gives t = 1,
        // coefficients summing to about 1, erf ≈ 0 and 0.5.
        return z >= 0 ? 0.5 * (1 + erf) : 0.5 * (1 - erf);
    }
}

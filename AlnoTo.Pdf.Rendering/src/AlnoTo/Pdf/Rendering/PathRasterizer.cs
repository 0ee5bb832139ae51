/*
 * Turns a page display list into an RGBA raster. RenderCore sizes the canvas from the media box
 * and scale, then walks the operations in order and hands paths, text, images and shadings to
 * Render overloads that all draw onto the same canvas. Geometry is mapped from PDF space (y up)
 * into device pixels (y down from the media top), flattened into polygons, turned into
 * top-to-bottom edges and filled by a scanline rasterizer with 4×4 supersampling. Soft masks are
 * rendered recursively through RenderCore and multiplied per operation with coverage masks of
 * non-rectangular clip paths, while every clip path also narrows a bounding rectangle. The
 * internal helpers expose the same fill and stroke machinery to callers that want raw RGBA byte
 * arrays.
 */
using GlyphMasking;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Rastert eine Anzeigeliste (Pfade, Text, Bilder, Farbverläufe) samt Schnittwegen und
/// Transparenzmasken in eine RGBA-Zeichenfläche.
/// </summary>
public static class PathRasterizer
{
    /// <summary>
    /// Each pixel row is sampled on this many sub-scanlines and each sub-scanline on this many
    /// sub-columns, so a pixel has 16 samples and full coverage means 16 hits.
    /// </summary>
    public const int SuperSampling = 4;
    /// <summary>
    /// Obergrenze der Ausgabekanten in Pixeln; größere Seiten werden herunterskaliert.
    /// </summary>
    public const int MaxDimension = 6000;

    // Höchster Abstand der Kontrollpunkte zur Sehne, ab dem eine Bézierkurve als flach gilt.
    private const double FlatnessPoint = 0.25;
    // Vorschübe unterhalb dieses Werts werden durch die Glyphbreite ersetzt.
    private const double GlyphStepUnits = 0.0001;

    /// <summary>
    /// Rastert <paramref name="list"/> ohne Dokumentkontext (nur Pfade); ein Punkt
    /// entspricht <paramref name="scale"/> Ausgabepixeln.
    /// </summary>
    public static RasterCanvas Render(DisplayList list, double scale = 1, bool transparentBackground = false)
    {
        // Without a document the font, image and shading arguments are null, so text, image and
        // shading operations match no case in RenderCore and are skipped.
        ArgumentNullException.ThrowIfNull(list);
        return RenderCore(list, null, null, null, scale, transparentBackground);
    }

    /// <summary>
    /// Rastert <paramref name="list"/> inklusive Text, Bildern und Farbverläufen, soweit
    /// <paramref name="document"/> die nötigen Ressourcen liefert. Nicht auflösbare
    /// Ressourcen lassen genau die betroffenen Operationen aus.
    /// </summary>
    public static RasterCanvas Render(DisplayList list, PdfDocument document, double scale = 1,
        bool transparentBackground = false)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(document);
        // Each resource set is loaded in its own try block so a failure only turns off that
        // category: a null dictionary or cache makes the matching case guard in RenderCore false.
        // OutOfMemoryException and StackOverflowException are not caught.
        Dictionary<string, PdfFont>? fonts = null;
        try
        {
            fonts = PageFonts.LoadPageFonts(document, list.PageIndex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                        and not StackOverflowException)
        {
            fonts = null;
        }

        // Same pattern as the fonts: a failed image cache stays null and image operations are
        // skipped.
        PageImageCache? images = null;
        try
        {
            images = PageImageCache.Create(document, list.PageIndex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                        and not StackOverflowException)
        {
            images = null;
        }

        // A failed shading lookup stays null and shading operations are skipped.
        ShadingResources? shadings = null;
        try
        {
            shadings = ShadingResources.Create(document, list.PageIndex);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                        and not StackOverflowException)
        {
            shadings = null;
        }

        return RenderCore(list, fonts, images, shadings, scale, transparentBackground);
    }

    /// <summary>
    /// Entry with no resources and a transparent background, so only path operations can draw.
    /// </summary>
    internal static RasterCanvas RenderToCanvas(DisplayList list, double scale) =>
        RenderCore(list, null, null, null, scale, true);

    private static RasterCanvas RenderCore(DisplayList list,
        IReadOnlyDictionary<string, PdfFont>? fonts,
        PageImageCache? images,
        ShadingResources? shadings,
        double scale,
        bool transparentBackground = false)
    {
        // Media box extents in points. A zero, negative or non-finite extent gives a 1×1 canvas
        // instead of an exception.
        double widthPt = list.MediaX1 - list.MediaX0;
        double heightPt = list.MediaY1 - list.MediaY0;
        if (widthPt <= 0 || heightPt <= 0 || !double.IsFinite(widthPt) || !double.IsFinite(heightPt))
        {
            return new RasterCanvas(1, 1, transparentBackground);
        }

        // A non-positive, NaN or infinite scale falls back to one pixel per point.
        if (scale <= 0 || !double.IsFinite(scale))
        {
            scale = 1;
        }
        double s = scale;
        // The longer side is capped. For example, 612×792 pt at scale 10 would give 7920 px, so s
        // becomes 6000/792 ≈ 7.576 and the canvas is 4636×6000. The clamps below still guard
        // against rounding.
        if (Math.Max(widthPt, heightPt) * s > MaxDimension)
        {
            s = MaxDimension / Math.Max(widthPt, heightPt);
        }

        int width = Math.Clamp((int)Math.Round(widthPt * s), 1, MaxDimension);
        int height = Math.Clamp((int)Math.Round(heightPt * s), 1, MaxDimension);
        var canvas = new RasterCanvas(width, height, transparentBackground);

        // Soft-mask rasters are cached per DisplaySoftMask object, so operations sharing a mask
        // render it once. The clip cache keeps only the last composed clip mask.
        var maskCache = new Dictionary<DisplaySoftMask, float[]?>();
        ClipMaskCache clipMask = new();
        foreach (DisplayOp op in list.Operations)
        {
            // For each operation the soft mask is taken first and non-rectangular clip coverage is
            // multiplied into it. A null result means no per-pixel masking.
            float[]? softMask = SoftMaskData(op.State.SoftMask, width, height, s, maskCache);
            softMask = clipMask.ApplyClip(op.State.Clip, softMask, width, height,
                list.MediaX0, list.MediaY1, s);
            // Operations are drawn in list order, later ones blending over earlier ones. Kinds
            // without a case, or whose resources are missing, fall through without drawing.
            switch (op)
            {
                case PathDisplayOp path:
                    Render(canvas, path, list.MediaX0, list.MediaY1, s, softMask);
                    break;
                case TextDisplayOp text
                    when fonts is not null:
                    Render(canvas, text, fonts, list.MediaX0, list.MediaY1, s, softMask);
                    break;
                case ImageDisplayOp image when images is not null:
                    Render(canvas, image, images, list.MediaX0, list.MediaY1, s, softMask);
                    break;
                case ShadingDisplayOp shading when shadings is not null:
                    Render(canvas, shading, shadings, list.MediaX0, list.MediaY1, s, softMask);
                    break;
            }
        }

        return canvas;
    }

    /// <summary>
    /// Verrechnet alle nicht achsparallelen Schnittwege als Abdeckungsmaske mit
    /// <paramref name="softMask"/>; <c>null</c> bei Fehlern oder ohne wirksamen Schnittweg.
    /// </summary>
    private static float[]? ClipMaskData(IReadOnlyList<DisplayClipPath> clip, float[]? softMask, int width,
        int height, double originX, double top, double scale)
    {
        // The soft mask is cloned, not changed in place, so the array kept in the mask cache stays
        // intact. A mask of the wrong length is ignored and coverage starts from scratch.
        try
        {
            float[]? mask = softMask is { } existing && existing.Length == width * height
                                ? (float[])existing.Clone()
                                : null;
            foreach (DisplayClipPath clipPath in clip)
            {
                // Rectangles are skipped here because Clip already limits drawing to their
                // bounding box.
                if (IsAxisAlignedRectangle(clipPath))
                {
                    continue;
                }

                var polygons = new List<IReadOnlyList<(double X, double Y)>>();
                foreach (DisplaySubpath subpath in clipPath.Subpaths)
                {
                    // Subpaths that fail to flatten, or have fewer than 3 points, enclose no area
                    // and are dropped.
                    List<(double X, double Y)>? points = Flatten(subpath, originX, top, scale);
                    if (points is { Count: >= 3 })
                    {
                        polygons.Add(points);
                    }
                }

                // Coverage is drawn as opaque white on a transparent canvas, so the alpha byte of
                // each pixel holds this clip path's antialiased coverage under its own fill rule.
                byte[] coverage = FillPolygonsToRgba(polygons, clipPath.EvenOdd, (255, 255, 255), 1, width,
                    height, true);
                // The mask is created lazily at 1 so several clip paths multiply: a pixel half
                // covered by each of two paths ends at 0.25.
                mask ??= Enumerable.Repeat(1f, width * height).ToArray();
                for (int i = 0; i < mask.Length; i++)
                {
                    mask[i] *= coverage[i * 4 + 3] / 255f;
                }
            }

            // Null when every path was a rectangle and no usable soft mask was given; any
            // exception also yields null.
            return mask;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                        and not StackOverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Achsparallele Rechteck-Schnittwege deckt bereits das Schnittrechteck ab; sie brauchen keine Maske.
    /// </summary>
    private static bool IsAxisAlignedRectangle(DisplayClipPath clipPath)
    {
        // Only a single subpath made only of straight lines can qualify; a curve or a second
        // subpath needs a mask.
        if (clipPath.Subpaths.Count != 1)
        {
            return false;
        }

        DisplaySubpath subpath = clipPath.Subpaths[0];
        var points = new List<(double X, double Y)> { (subpath.StartX, subpath.StartY) };
        foreach (DisplaySegment segment in subpath.Segments)
        {
            if (segment is not LineSegment line)
            {
                return false;
            }

            points.Add((line.X, line.Y));
        }

        // A repeated start point (explicit closing) is removed, so a rectangle written as 5 points
        // counts as 4.
        if (points.Count > 1)
        {
            (double X, double Y) last = points[points.Count - 1];
            (double X, double Y) first = points[0];
            if (last.X == first.X && last.Y == first.Y)
            {
                points.RemoveAt(points.Count - 1);
            }
        }

        if (points.Count != 4)
        {
            return false;
        }

        // Each of the four edges, including the wrap from the last corner to the first, must be
        // horizontal or vertical within 1e-6. An edge rejects only when both its dx and dy exceed
        // that.
        for (int i = 0; i < 4; i++)
        {
            (double X, double Y) a = points[i];
            (double X, double Y) b = points[(i + 1) % 4];
            if (Math.Abs(a.X - b.X) > 1e-6 && Math.Abs(a.Y - b.Y) > 1e-6)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Failed renders are cached as null too, so a mask that cannot be rendered is tried only once
    /// per page.
    /// </summary>
    private static float[]? SoftMaskData(DisplaySoftMask? softMask, int width, int height, double scale,
        Dictionary<DisplaySoftMask, float[]?> cache)
    {
        if (softMask is null)
        {
            return null;
        }

        if (cache.TryGetValue(softMask, out float[]? cached))
        {
            return cached;
        }

        float[]? data = RenderSoftMask(softMask, width, height, scale);
        cache[softMask] = data;
        return data;
    }

    /// <summary>
    /// Rastert die Maskenliste; Luminanzmasken liefern Helligkeit mal Alpha, sonst Alpha.
    /// Abweichende Größe oder Fehler liefern <c>null</c>.
    /// </summary>
    private static float[]? RenderSoftMask(DisplaySoftMask softMask, int width, int height, double scale)
    {
        try
        {
            // The mask list is rendered at the same scale on a transparent canvas. Its size must
            // match the page canvas exactly, because the mask is indexed as y*width+x.
            RasterCanvas canvas = RenderCore(softMask.MaskList, null, null, null, scale, true);
            if (canvas.Width != width || canvas.Height != height)
            {
                return null;
            }

            ReadOnlySpan<byte> rgba = canvas.Rgba;
            var mask = new float[width * height];
            for (int n = 0; n < mask.Length; n++)
            {
                float alpha = rgba[n * 4 + 3] / 255f;
                if (softMask.Luminosity)
                {
                    // Luminosity weights R, G and B by 0.3, 0.59 and 0.11. For example, pure red
                    // at full alpha gives 0.3.
                    float luminance = (0.3f * rgba[n * 4] + 0.59f * rgba[n * 4 + 1] + 0.11f * rgba[n * 4 + 2]) / 255f;
                    mask[n] = luminance * alpha;
                }
                else
                {
                    mask[n] = alpha;
                }
            }

            return mask;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                        and not StackOverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fills pixel-space polygons with one colour on a fresh canvas of the given size and returns a
    /// copy of its RGBA bytes, 4 per pixel, row by row.
    /// </summary>
    internal static byte[] FillPolygonsToRgba(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons, bool evenOdd,
        (byte R, byte G, byte B) color, double alpha, int width, int height,
        bool transparentBackground) =>
        FillPolygonsToRgbaClipped(polygons, evenOdd, color, alpha, width, height, transparentBackground, null);

    /// <summary>
    /// Polygons with fewer than 2 points are dropped, and BuildEdges closes every polygon because
    /// treatOpenAsClosed is true.
    /// </summary>
    internal static byte[] FillPolygonsToRgbaClipped(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons, bool evenOdd,
        (byte R, byte G, byte B) color, double alpha, int width, int height,
        bool transparentBackground, (int X, int Y, int Width, int Height)? clipRect)
    {
        var canvas = new RasterCanvas(width, height, transparentBackground);
        var polylines = new List<Contour>(polygons.Count);
        foreach (IReadOnlyList<(double X, double Y)> polygon in polygons)
        {
            var points = new List<(double X, double Y)>(polygon.Count);
            foreach ((double X, double Y) point in polygon)
            {
                points.Add(point);
            }

            if (points.Count >= 2)
            {
                polylines.Add(new Contour(points, true));
            }
        }

        List<EdgeSegment> edges = BuildEdges(polylines, true);
        // A clip rectangle given as x, y, width and height becomes min and max edges. Without one,
        // the whole canvas is the limit.
        ClipRect clip = clipRect is { } rect
            ? new ClipRect(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height)
            : new ClipRect(0, 0, width, height);
        Rasterize(canvas, edges, evenOdd, color, alpha, clip);
        return canvas.Rgba.ToArray();
    }

    /// <summary>
    /// Zerlegt Linienzüge in ausgefüllte Strichflächen der Breite <paramref name="width"/>;
    /// <paramref name="closed"/> schließt jeden Linienzug.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<(double X, double Y)>> OutlineStrokes(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polylines, bool closed, double width,
        DisplayLineCap lineCap)
    {
        // Single points are kept (count ≥ 1) so StrokeOutlines can turn them into cap discs.
        var lines = new List<Contour>(polylines.Count);
        foreach (IReadOnlyList<(double X, double Y)> polyline in polylines)
        {
            var points = new List<(double X, double Y)>(polyline.Count);
            foreach ((double X, double Y) point in polyline)
            {
                points.Add(point);
            }

            if (points.Count >= 1)
            {
                lines.Add(new Contour(points, closed));
            }
        }

        // The returned point lists are the segment quads and 12-gon discs, one list per shape.
        List<Contour> polygons = StrokeOutlines(lines, width, lineCap);
        var result = new List<IReadOnlyList<(double X, double Y)>>(polygons.Count);
        foreach (Contour polygon in polygons)
        {
            result.Add(polygon.Points);
        }

        return result;
    }

    /// <summary>
    /// Strokes are drawn in two steps: OutlineStrokes builds the stroke shapes, then they are
    /// filled with the nonzero rule.
    /// </summary>
    internal static byte[] StrokePolylinesToRgba(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polylines, bool closed, double lineWidth,
        DisplayLineCap lineCap, (byte R, byte G, byte B) color, double alpha, int width, int height,
        bool transparentBackground, (int X, int Y, int Width, int Height)? clipRect) =>
        FillPolygonsToRgbaClipped(OutlineStrokes(polylines, closed, lineWidth, lineCap), false, color, alpha,
            width, height, transparentBackground, clipRect);

    /// <summary>
    /// Füllt Polygone mit einem Farbverlauf; <paramref name="matrix"/> bildet Pixelmitten
    /// (a b c d e f) auf den Verlaufsraum ab.
    /// </summary>
    internal static byte[] FillPolygonsWithShading(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> polygons, bool evenOdd,
        IRgbConverter shading, double[] matrix, double alpha, int width, int height,
        bool transparentBackground, (int X, int Y, int Width, int Height)? clipRect)
    {
        // Polygons are prepared the same way as in FillPolygonsToRgbaClipped.
        var canvas = new RasterCanvas(width, height, transparentBackground);
        var polylines = new List<Contour>(polygons.Count);
        foreach (IReadOnlyList<(double X, double Y)> polygon in polygons)
        {
            var points = new List<(double X, double Y)>(polygon.Count);
            foreach ((double X, double Y) point in polygon)
            {
                points.Add(point);
            }

            if (points.Count >= 2)
            {
                polylines.Add(new Contour(points, true));
            }
        }

        List<EdgeSegment> edges = BuildEdges(polylines, true);
        ClipRect clip = clipRect is { } rect
            ? new ClipRect(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height)
            : new ClipRect(0, 0, width, height);
        // Matrix entries are read by index, so an array shorter than 6 throws
        // IndexOutOfRangeException. With (1,0,0,1,0,0), pixel (3,4) samples shading point
        // (3.5,4.5).
        double uScaleX = matrix[0];
        double vScaleX = matrix[1];
        double uScaleY = matrix[2];
        double vScaleY = matrix[3];
        double uOffset = matrix[4];
        double vOffset = matrix[5];
        // No blend mode, overprint or soft mask is used here. Pixels where ConvertToRgb fails stay
        // untouched.
        Rasterize(canvas, edges, evenOdd, ColorAt, alpha, clip, null, false, null);
        return canvas.Rgba.ToArray();

        (byte R, byte G, byte B)? ColorAt(int px, int py)
        {
            double u = uScaleX * (px + 0.5) + uScaleY * (py + 0.5) + uOffset;
            double v = vScaleX * (px + 0.5) + vScaleY * (py + 0.5) + vOffset;
            if (!shading.ConvertToRgb(u, v, out (byte R, byte G, byte B) rgb))
            {
                return null;
            }

            return rgb;
        }
    }

    private static void Render(RasterCanvas canvas, PathDisplayOp op, double originX, double top, double scale,
        float[]? softMask)
    {
        // Subpaths that fail to flatten (a non-finite coordinate) are dropped. Single points are
        // kept so a stroke can draw them as dots.
        var polylines = new List<Contour>(op.Subpaths.Count);
        foreach (DisplaySubpath subpath in op.Subpaths)
        {
            List<(double X, double Y)>? points = Flatten(subpath, originX, top, scale);
            if (points is { Count: >= 1 })
            {
                polylines.Add(new Contour(points, subpath.Closed));
            }
        }

        if (polylines.Count == 0)
        {
            return;
        }

        // The clip bounding rectangle is computed once and shared by fill and stroke.
        ClipRect clip = Clip(op.State.Clip, originX, top, scale, canvas.Width, canvas.Height);

        PathPaint paint = op.Paint;
        string? blendMode = op.State.BlendMode;
        // Fill comes before stroke, so the stroke paints over the edge of the fill. Pattern
        // colours resolve to null, and that part is skipped.
        if (paint is PathPaint.Fill or PathPaint.FillStroke
            or PathPaint.FillEvenOdd or PathPaint.FillStrokeEvenOdd)
        {
            (byte R, byte G, byte B)? fill = ResolveRgb(op.State.FillColor);
            if (fill is { } fillRgb)
            {
                bool evenOdd = paint == PathPaint.FillEvenOdd ||
                               paint == PathPaint.FillStrokeEvenOdd;
                // Fill edges always close open subpaths.
                List<EdgeSegment> edges = BuildEdges(polylines, true);
                Rasterize(canvas, edges, evenOdd, fillRgb, op.State.FillAlpha, clip, blendMode,
                    OverprintFill(op.State), softMask);
            }
        }

        if (paint is PathPaint.Stroke or PathPaint.FillStroke
            or PathPaint.FillStrokeEvenOdd)
        {
            (byte R, byte G, byte B)? stroke = ResolveRgb(op.State.StrokeColor);
            if (stroke is { } strokeRgb)
            {
                // Stroke width in device pixels, never below 1.
                double strokeWidth = DeviceLineWidth(op.State, scale);
                IReadOnlyList<double>? dash = op.State.DashArray;
                // Dash lengths use the same CTM-and-page factor as the width: a dash of 3 units
                // under a uniform 2× CTM at scale 1 becomes 6 pixels.
                List<Contour> strokePolylines = dash is { Count: > 0 }
                                                     ? ApplyDash(polylines, dash, op.State.DashPhase, StrokeScale(op.State, scale))
                                                     : polylines;
                // The stroke shapes are filled with the nonzero rule, whatever fill rule the paint
                // uses.
                List<Contour> strokeStripes = StrokeOutlines(strokePolylines, strokeWidth, op.State.LineCap);
                List<EdgeSegment> edges = BuildEdges(strokeStripes, true);
                Rasterize(canvas, edges, false, strokeRgb, op.State.StrokeAlpha, clip, blendMode,
                    StrokeOverprint(op.State), softMask);
            }
        }
    }

    /// <summary>
    /// Rastert einen Textlauf: jede Glyphkontur wird über die Textmatrix abgebildet und
    /// nullzeichnend in Textfüllfarbe gefüllt.
    /// </summary>
    private static void Render(RasterCanvas canvas, TextDisplayOp op, IReadOnlyDictionary<string, PdfFont> fonts,
        double originX, double top, double scale, float[]? softMask)
    {
        // Modus 3 (unsichtbar) und 7 (nur Schnittweg) zeichnen nichts.
        int renderMode = op.State.TextRenderMode;
        if (renderMode == 3 || renderMode == 7)
        {
            return;
        }

        // A missing font, or a fill colour that cannot be resolved (pattern), skips the whole run.
        if (!PageFonts.TryGetFont(fonts, op.XObjectPath, op.FontResource, out PdfFont font) ||
            ResolveRgb(op.State.FillColor) is not { } fillRgb)
        {
            return;
        }
        double fillAlpha = op.State.FillAlpha;
        // The negated comparison also rejects NaN alpha.
        if (!(fillAlpha > 0))
        {
            return;
        }

        ClipRect clip = Clip(op.State.Clip, originX, top, scale, canvas.Width, canvas.Height);
        byte[] codes = op.Codes;
        int codeWidth = font.BytesPerCode;
        double size = op.FontSize;
        double extra = 0;
        // Codes are read in fixed chunks of BytesPerCode, so trailing bytes that do not fill a
        // chunk are ignored. extra is the running horizontal position in glyph-space units and
        // starts at 0.
        for (int offset = 0; offset + codeWidth <= codes.Length; offset += codeWidth)
        {
            ReadOnlySpan<byte> raw = codes.AsSpan(offset, codeWidth);
            double advance = font.MeasureWidth(raw);
            // Wortabstand gilt nur für das Einzelbyte-Leerzeichen.
            double wordSpacing = codeWidth == 1 && codes[offset] == 32
                                     ? op.WordSpacing
                                     : 0;
            // Ohne verwertbaren Vorschub wird die Breite der gezeichneten Glyphe genommen.
            if (font.TryGetGlyphId(raw, out int glyph) &&
                Render(canvas, font, glyph, op.RenderMatrix, extra, originX, top, scale, fillRgb,
                    fillAlpha, clip, op.State.BlendMode, OverprintFill(op.State), softMask)
                && Math.Abs(advance) < GlyphStepUnits)
            {
                // The glyph is drawn inside the condition. The glyph width replaces the measured
                // advance only when a glyph id was found, its outline was rendered and the
                // measured advance was below GlyphStepUnits.
                advance = font.GetGlyphWidth(glyph);
            }

            // Character and word spacing are divided by the font size to match the units of
            // advance. For example, advance 0.5, CharSpacing 1 and size 10 give a step of 0.6. A
            // size of 0 adds the bare advance and avoids dividing by zero.
            double step = size == 0
                              ? advance
                              : advance + (op.CharSpacing + wordSpacing) / size;
            extra += step;
        }
    }

    /// <summary>
    /// Rastert eine Glyphkontur mit der Textmatrix an der Textposition <paramref name="extra"/>;
    /// <c>false</c>, wenn die Glyphe keine verwertbare Kontur hat.
    /// </summary>
    private static bool Render(RasterCanvas canvas, PdfFont font, int glyph, TextMatrix textMatrix,
        double extra, double originX, double top, double scale,
        (byte R, byte G, byte B) color, double alpha, ClipRect clip, string? blendMode,
        bool overprint, float[]? softMask)
    {
        // An empty outline returns false so the caller keeps the measured advance.
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours = font.GetGlyphContours(glyph);
        if (contours.Count == 0)
        {
            return false;
        }

        // Outline points are divided by units per em and shifted by extra along x before the text
        // matrix maps them to page space.
        double unit = 1d / font.GetUnitsPerEm();
        var polylines = new List<Contour>(contours.Count);
        foreach (IReadOnlyList<(double X, double Y)> contour in contours)
        {
            var points = new List<(double X, double Y)>(contour.Count);
            bool valid = true;
            foreach ((double X, double Y) in contour)
            {
                double fx = extra + X * unit;
                double fy = Y * unit;
                (double X, double Y) text = textMatrix.Apply(fx, fy);
                double x = text.X;
                double y = text.Y;
                // A non-finite point discards only this contour; the other contours of the glyph
                // still draw.
                if (!double.IsFinite(x) || !double.IsFinite(y))
                {
                    valid = false;
                    break;
                }

                // Page to device: x is measured from the left media edge and y is flipped from the
                // media top.
                points.Add(((x - originX) * scale, (top - y) * scale));
            }

            if (valid && points.Count >= 2)
            {
                polylines.Add(new Contour(points, true));
            }
        }

        if (polylines.Count == 0)
        {
            return false;
        }

        List<EdgeSegment> edges = BuildEdges(polylines, true);
        Rasterize(canvas, edges, false, color, alpha, clip, blendMode, overprint, softMask);
        return true;
    }

    /// <summary>
    /// Rastert ein Bild: Die Gerätematrix bildet das Einheitsquadrat auf die Seite ab;
    /// jeder Zielpixel tastet über die Umkehrmatrix das nächste Quellpixel ab.
    /// </summary>
    private static void Render(RasterCanvas canvas, ImageDisplayOp op, PageImageCache images,
        double originX, double top, double scale, float[]? softMask)
    {
        string? name = op.ResourceName;
        GlyphRunKey? image = name is null ? null : images.FindImage(op.XObjectPath, name);
        // GetPrimary is the row length and GetSecondary the row count of the payload in the
        // sampling below, so a non-positive value of either means there is nothing to draw.
        if (image is null || image.GetPrimary() <= 0 || image.GetSecondary() <= 0)
        {
            return;
        }
        double alpha = op.State.FillAlpha;
        if (!(alpha > 0))
        {
            return;
        }
        ClipRect clip = Clip(op.State.Clip, originX, top, scale, canvas.Width, canvas.Height);

        TextMatrix device = op.DeviceMatrix;
        // A singular or non-finite matrix cannot be inverted, so nothing is drawn.
        double determinant = device.A * device.D - device.C * device.B;
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
        {
            return;
        }
        // Umkehrmatrix: Seitenpunkte zurück in den Einheitsraum des Bildes.
        double inverseA = device.D / determinant;
        // Only the 2×2 part is inverted. The translation E,F is subtracted from the media point
        // before this inverse is applied.
        double inverseB = -device.B / determinant;
        double inverseC = -device.C / determinant;
        double inverseD = device.A / determinant;

        // The bounding box of the transformed unit square gives the pixels to visit. It is then
        // cut to the clip rectangle and the canvas.
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach ((double X, double Y) corner in new[] { (0d, 0d), (1d, 0d), (1d, 1d), (0d, 1d) })
        {
            (double X, double Y) media = device.Apply(corner.X, corner.Y);
            double rasterX = (media.X - originX) * scale;
            double rasterY = (top - media.Y) * scale;
            minX = Math.Min(minX, rasterX);
            maxX = Math.Max(maxX, rasterX);
            minY = Math.Min(minY, rasterY);
            maxY = Math.Max(maxY, rasterY);
        }
        if (!double.IsFinite(minX) || !double.IsFinite(minY))
        {
            return;
        }

        int left = Math.Max((int)Math.Floor(Math.Max(minX, clip.MinX)), 0);
        int right = Math.Min((int)Math.Ceiling(Math.Min(maxX, clip.MaxX)), canvas.Width);
        int top2 = Math.Max((int)Math.Floor(Math.Max(minY, clip.MinY)), 0);
        int bottom = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.MaxY)), canvas.Height);

        // Pixel centres are converted back to media points.
        for (int py = top2; py < bottom; py++)
        {
            double mediaY = top - (py + 0.5) / scale - device.F;
            for (int px = left; px < right; px++)
            {
                double mediaX = originX + (px + 0.5) / scale - device.E;
                double u = mediaX * inverseA + mediaY * inverseC;
                double v = mediaX * inverseB + mediaY * inverseD;
                // Points outside [0,1) on either axis lie outside the image.
                if (u < 0 || u >= 1 || v < 0 || v >= 1)
                {
                    continue;
                }
                int sampleX = (int)(u * image.GetPrimary());
                // v grows upward in the unit square while payload rows run downward, hence 1-v.
                // With 8 rows, v=0.75 gives row 2, and v=0 gives 8, which is clamped to row 7.
                int sampleY = (int)((1 - v) * image.GetSecondary());
                if ((uint)sampleX >= (uint)image.GetPrimary())
                {
                    sampleX = image.GetPrimary() - 1;
                }
                if ((uint)sampleY >= (uint)image.GetSecondary())
                {
                    sampleY = image.GetSecondary() - 1;
                }
                // Four bytes per source pixel. The alpha byte times fill alpha times the mask
                // gives the coverage. Sampling is nearest-neighbour with no filtering.
                int offset = (sampleY * image.GetPrimary() + sampleX) * 4;
                double coverage = image.GetPayload()[offset + 3] / 255d * alpha * MaskSample(softMask, px, py, canvas.Width);
                if (!(coverage > 0))
                {
                    continue;
                }
                canvas.BlendPixel(px, py, image.GetPayload()[offset], image.GetPayload()[offset + 1],
                    image.GetPayload()[offset + 2], coverage, op.State.BlendMode, OverprintFill(op.State));
            }
        }
    }

    /// <summary>
    /// Rastert einen Farbverlauf je Ausgabepixel über die Umkehrmatrix: bei Mustern begrenzt die
    /// Füllfläche die Zeichenfläche, sonst das Schnittrechteck.
    /// </summary>
    private static void Render(RasterCanvas canvas, ShadingDisplayOp op, ShadingResources shadings,
        double originX, double top, double scale, float[]? softMask)
    {
        double alpha = op.State.FillAlpha;
        if (!(alpha > 0))
        {
            return;
        }
        TextMatrix device;
        IRgbConverter function;
        // A pattern shading uses the pattern's own matrix; a direct shading uses the current
        // transformation matrix.
        if (op.FromPattern)
        {
            ShadingPattern? pattern = shadings.GetPattern(op.ResourceName);
            if (pattern is null)
            {
                return;
            }
            function = pattern.Shading;
            device = pattern.Matrix;
        }
        else
        {
            IRgbConverter? shading = shadings.GetShading(op.ResourceName);
            if (shading is null)
            {
                return;
            }
            function = shading;
            device = op.Ctm;
        }
        double determinant = device.A * device.D - device.C * device.B;
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
        {
            return;
        }
        // Here the full affine inverse is built, translation included, because ToShading maps
        // media points directly.
        double inverseA = device.D / determinant;
        double inverseB = -device.B / determinant;
        double inverseC = -device.C / determinant;
        double inverseD = device.A / determinant;
        double inverseE = (device.C * device.F - device.D * device.E) / determinant;
        double inverseF = (device.B * device.E - device.A * device.F) / determinant;
        ClipRect clip = Clip(op.State.Clip, originX, top, scale, canvas.Width, canvas.Height);
        string? blendMode = op.State.BlendMode;
        bool overprint = OverprintFill(op.State);

        // A pattern with a fill region rasterizes the region's outline with the operation's fill
        // rule and takes each pixel's colour from ColorAt. A pattern without a region falls
        // through to the rectangle fill below.
        if (op.FromPattern)
        {
            IReadOnlyList<DisplaySubpath>? region = op.FillRegion;
            if (region is not null)
            {
                var outline = new List<Contour>(region.Count);
                foreach (DisplaySubpath subpath in region)
                {
                    List<(double X, double Y)>? points = Flatten(subpath, originX, top, scale);
                    if (points is { Count: >= 2 })
                    {
                        outline.Add(new Contour(points, subpath.Closed));
                    }
                }

                if (outline.Count == 0)
                {
                    return;
                }

                List<EdgeSegment> edges = BuildEdges(outline, true);
                Rasterize(canvas, edges, op.FillEvenOdd, ColorAt, alpha, clip, blendMode,
                    overprint, softMask);
                return;
            }
        }

        // Without a region, every pixel of the clip rectangle is painted, weighted only by alpha
        // and mask, with no edge antialiasing.
        int left = Math.Max((int)Math.Floor(clip.MinX), 0);
        int right = Math.Min((int)Math.Ceiling(clip.MaxX), canvas.Width);
        int top2 = Math.Max((int)Math.Floor(clip.MinY), 0);
        int bottom = Math.Min((int)Math.Ceiling(clip.MaxY), canvas.Height);
        for (int py = top2; py < bottom; py++)
        {
            for (int px = left; px < right; px++)
            {
                (byte R, byte G, byte B)? rgb = ColorAt(px, py);
                if (rgb is not { } value)
                {
                    continue;
                }
                canvas.BlendPixel(px, py, value.R, value.G, value.B, alpha * MaskSample(softMask, px, py, canvas.Width),
                    blendMode, overprint);
            }
        }

        (double X, double Y) ToShading(double x, double y) =>
            (x * inverseA + y * inverseC + inverseE, x * inverseB + y * inverseD + inverseF);

        (byte R, byte G, byte B)? ColorAt(int px, int py)
        {
            (double X, double Y) point = ToShading(originX + (px + 0.5) / scale, top - (py + 0.5) / scale);
            // The pixel centre goes to a media point, then into shading space. A failed conversion
            // leaves the pixel untouched.
            if (!function.ConvertToRgb(point.X, point.Y, out (byte R, byte G, byte B) rgb))
            {
                return null;
            }

            return rgb;
        }
    }

    /// <summary>Rastert Kanten mit einer Farbe je Pixel; Pixel ohne Farbe bleiben unberührt.</summary>
    private static void Rasterize(RasterCanvas canvas, List<EdgeSegment> edges, bool evenOdd,
        Func<int, int, (byte R, byte G, byte B)?> colorAt, double alpha, ClipRect clip, string? blendMode,
        bool overprint = false, float[]? softMask = null)
    {
        // Same scanline method as the single-colour overload, but the colour is looked up for each
        // covered pixel; null leaves the pixel unchanged. Nothing is drawn without edges or with
        // alpha that is not positive (NaN included).
        if (edges.Count == 0 || !(alpha > 0))
        {
            return;
        }
        int width = canvas.Width;

        // AddEdge guarantees StartY < EndY, so these give the vertical extent. The rows drawn are
        // then limited to the clip rectangle and the canvas.
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        foreach (EdgeSegment edge in edges)
        {
            minY = Math.Min(minY, edge.StartY);
            maxY = Math.Max(maxY, edge.EndY);
        }

        int first = Math.Max((int)Math.Floor(Math.Max(minY, clip.MinY)), 0);
        int last = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.MaxY)), canvas.Height);
        if (first >= last)
        {
            return;
        }
        double clampLeft = Math.Max(clip.MinX, 0);
        double clampRight = Math.Min(clip.MaxX, width);
        if (clampLeft >= clampRight)
        {
            return;
        }

        const int sub = SuperSampling;
        var coverage = new int[width];
        var crossings = new List<(double X, int Direction)>();

        for (int py = first; py < last; py++)
        {
            Array.Clear(coverage);

            for (int o = 0; o < sub; o++)
            {
                // Sub-scanlines lie at py+0.125, 0.375, 0.625 and 0.875.
                double scanY = py + (o + 0.5) / sub;
                crossings.Clear();
                foreach (EdgeSegment edge in edges)
                {
                    // The half-open range [StartY, EndY) counts a vertex shared by two edges only
                    // once.
                    if (scanY < edge.StartY || scanY >= edge.EndY)
                    {
                        continue;
                    }

                    double x = edge.StartX + (scanY - edge.StartY) / (edge.EndY - edge.StartY) *
                               (edge.EndX - edge.StartX);
                    crossings.Add((x, edge.Direction));
                }

                if (crossings.Count < 2)
                {
                    continue;
                }

                // Sorted crossings taken in pairs bound the spans of this sub-scanline.
                crossings.Sort(static (l, r) => l.X.CompareTo(r.X));
                int winding = 0;
                for (int i = 0; i + 1 < crossings.Count; i++)
                {
                    bool inside;
                    if (evenOdd)
                    {
                        // Even-odd: the span from crossing i to i+1 is inside when i is even, that
                        // is when an odd number of crossings lie to its left.
                        inside = (i + 1 & 1) == 1;
                    }
                    else
                    {
                        // Nonzero: a running sum of the directions of the crossings at or left of
                        // the span, where downward edges count +1 and upward edges -1.
                        winding += crossings[i].Direction;
                        inside = winding != 0;
                    }

                    if (inside)
                    {
                        double start = Math.Max(crossings[i].X, clampLeft);
                        double end = Math.Min(crossings[i + 1].X, clampRight);
                        // The span is clamped to the clip rectangle before its sub-columns are
                        // counted.
                        AccumulateSpan(coverage, start, end, superSample: SuperSampling, width: width);
                    }
                }
            }

            // Hits are out of 16: 12 hits at alpha 1 give 0.75 before the mask is applied.
            const int denominator = SuperSampling * SuperSampling;
            for (int px = Math.Max((int)clampLeft, 0); px < clampRight; px++)
            {
                int hits = coverage[px];
                if (hits <= 0)
                {
                    continue;
                }

                (byte R, byte G, byte B)? color = colorAt(px, py);
                if (color is not { } rgb)
                {
                    continue;
                }

                double alphaHere = alpha * hits / denominator * MaskSample(softMask, px, py, width);
                canvas.BlendPixel(px, py, rgb.R, rgb.G, rgb.B, alphaHere, blendMode, overprint);
            }
        }
    }

    /// <summary>
    /// Returns device-space points: the start, then line ends and flattened curve points. It
    /// returns null as soon as any point is not finite.
    /// </summary>
    private static List<(double X, double Y)>? Flatten(DisplaySubpath subpath, double originX, double top,
        double scale)
    {
        (double X, double Y) start = ToDevice(subpath.StartX, subpath.StartY);
        if (!IsFinite(start))
        {
            return null;
        }

        var points = new List<(double X, double Y)> { start };
        (double X, double Y) previous = start;
        foreach (DisplaySegment segment in subpath.Segments)
        {
            (double X, double Y) end = ToDevice(segment.EndX, segment.EndY);
            if (!IsFinite(end))
            {
                return null;
            }

            if (segment is CurveSegment curve)
            {
                (double X, double Y) control1 = ToDevice(curve.C1X, curve.C1Y);
                (double X, double Y) control2 = ToDevice(curve.C2X, curve.C2Y);
                if (!IsFinite(control1) || !IsFinite(control2))
                {
                    return null;
                }

                // The previous end point is the start of the curve. Only the later points are
                // appended.
                FlattenCurve(points, previous, control1, control2, end, 0);
            }
            else
            {
                points.Add(end);
            }

            previous = end;
        }

        return points;

        (double X, double Y) ToDevice(double x, double y) => ((x - originX) * scale, (top - y) * scale);
    }

    private static void FlattenCurve(List<(double X, double Y)> output, (double X, double Y) p0,
        (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, int depth)
    {
        // Halves the curve at t=0.5 (de Casteljau). It stops when both control points lie within
        // 0.25 px of the chord, or at depth 24, and appends only the end point of each piece.
        if (depth >= 24 || IsFlat(p0, p1, p2, p3))
        {
            output.Add(p3);
            return;
        }

        (double X, double Y) p01 = Midpoint(p0, p1);
        (double X, double Y) p12 = Midpoint(p1, p2);
        (double X, double Y) p23 = Midpoint(p2, p3);
        (double X, double Y) p012 = Midpoint(p01, p12);
        (double X, double Y) p123 = Midpoint(p12, p23);
        (double X, double Y) middle = Midpoint(p012, p123);
        FlattenCurve(output, p0, p01, p012, middle, depth + 1);
        FlattenCurve(output, middle, p123, p23, p3, depth + 1);
    }

    private static bool IsFlat((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2,
        (double X, double Y) p3)
    {
        double distance1 = DistanceToLine(p1, p0, p3);
        double distance2 = DistanceToLine(p2, p0, p3);
        return distance1 <= FlatnessPoint && distance2 <= FlatnessPoint;
    }

    private static double DistanceToLine((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        // When the chord has almost no length, the distance to its start point is used instead.
        if (lengthSquared <= 1e-12)
        {
            return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        }

        // The cross product divided by the chord length gives the perpendicular distance.
        return Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / Math.Sqrt(lengthSquared);
    }

    private static (double X, double Y) Midpoint((double X, double Y) a, (double X, double Y) b) =>
        ((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    private static bool IsFinite((double X, double Y) point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Zerlegt jeden Linienzug in Vierecke entlang der Segmente mit zwölfeckigen Scheiben an den
    /// Knickpunkten; offene Enden und Einzelpunkte erhalten Scheiben, außer bei stumpfem Linienende.
    /// </summary>
    private static List<Contour> StrokeOutlines(List<Contour> contours, double width, DisplayLineCap lineCap)
    {
        // width is the full stroke width, so each side is offset by half.
        double half = width / 2;
        var outlines = new List<Contour>();
        foreach (Contour contour in contours)
        {
            List<(double X, double Y)> points = contour.Points;
            int count = points.Count;
            // A single point becomes a dot disc unless the cap is Butt.
            if (count == 1)
            {
                if (lineCap != DisplayLineCap.Butt)
                {
                    outlines.Add(Disc(points[0], half));
                }

                continue;
            }

            // A closed contour adds the segment from the last point back to the first.
            int segments = contour.IsClosed ? count : count - 1;
            for (int i = 0; i < segments; i++)
            {
                AddSegmentQuad(outlines, points[i], points[(i + 1) % count], half);
            }

            // Discs sit on the interior vertices of open contours and on every vertex of closed
            // ones, so joins are rounded.
            int firstJoint = !contour.IsClosed ? 1 : 0;
            int jointEnd = contour.IsClosed ? count : count - 1;
            for (int i = firstJoint; i < jointEnd; i++)
            {
                outlines.Add(Disc(points[i], half));
            }

            // End discs act as caps: any cap other than Butt is drawn round.
            if (!contour.IsClosed && lineCap != DisplayLineCap.Butt)
            {
                outlines.Add(Disc(points[0], half));
                outlines.Add(Disc(points[points.Count - 1], half));
            }
        }

        return outlines;
    }

    private static bool AddSegmentQuad(List<Contour> output, (double X, double Y) a, (double X, double Y) b,
        double halfWidth)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A segment of almost no length yields no quad.
        if (length <= 1e-9)
        {
            return false;
        }

        // n is the left normal scaled to half the width. For segment (0,0)-(10,0) with half width
        // 2, n is (0,2) and the corners are (0,2), (10,2), (10,-2) and (0,-2).
        double nx = -dy / length * halfWidth;
        double ny = dx / length * halfWidth;
        var points = new List<(double X, double Y)>
        {
            (a.X + nx, a.Y + ny),
            (b.X + nx, b.Y + ny),
            (b.X - nx, b.Y - ny),
            (a.X - nx, a.Y - ny),
        };
        output.Add(new Contour(points, true));
        return true;
    }

    private static Contour Disc((double X, double Y) center, double radius)
    {
        var points = new List<(double X, double Y)>(12);
        // Twelve vertices at 30° steps on the radius, so the flat sides lie slightly inside the
        // circle.
        for (int i = 0; i < 12; i++)
        {
            double angle = 2 * Math.PI * i / 12;
            points.Add((center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
        }

        return new Contour(points, true);
    }

    /// <summary>Maßstab von PDF-Medienpunkten auf Gerätepixel unter der aktuellen Transformationsmatrix.</summary>
    private static double StrokeScale(DisplayGraphicsState state, double scale)
    {
        AlnoTo.Pdf.Content.TextMatrix m = state.Ctm;
        // The square root of |det| is the mean axis scale. A CTM that scales x by 2 and y by 8 has
        // det 16 and gives 4. A zero or invalid result falls back to 1.
        double effectiveScale = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
        if (!double.IsFinite(effectiveScale) || effectiveScale <= 0)
        {
            effectiveScale = 1;
        }

        return effectiveScale * scale;
    }

    /// <summary>
    /// Strichmuster: Strich- und Lückenlängen folgen abwechselnd dem Muster (mit
    /// <paramref name="scale"/> skaliert), beginnend bei der Musterphase; geschlossene Züge
    /// werden dazu am Startpunkt geöffnet.
    /// </summary>
    private static List<Contour> ApplyDash(List<Contour> polylines, IReadOnlyList<double> dash,
        double phase, double scale)
    {
        // An odd-length pattern is repeated once, so [3] becomes [3,3] and [2,1,3] becomes
        // [2,1,3,2,1,3]. Even indices are then always dashes and odd ones gaps.
        double[] pattern = new double[dash.Count % 2 == 0 ? dash.Count : dash.Count * 2];
        for (int i = 0; i < pattern.Length; i++)
        {
            double value = dash[i % dash.Count];
            // Non-finite or non-positive entries become 0 after scaling.
            pattern[i] = double.IsFinite(value) && value > 0 ? value * scale : 0;
        }

        double total = pattern.Sum();
        // A pattern totalling 0.05 px or less returns the input undashed.
        if (total <= 0.05 || !double.IsFinite(total))
        {
            return polylines;
        }

        var result = new List<Contour>();
        foreach (Contour polyline in polylines)
        {
            List<(double X, double Y)> points = polyline.Points;
            // A closed contour is reopened with its start appended, so the closing segment is
            // dashed too. All dash pieces are open.
            if (polyline.IsClosed && points.Count >= 2)
            {
                points = new List<(double X, double Y)>(points.Count + 1);
                points.AddRange(polyline.Points);
                points.Add(polyline.Points[0]);
            }

            // The phase is reduced modulo the pattern. For [3] with phase 4 at scale 1, the loop
            // skips the first dash of 3 and stops at gap index 1 with remaining 1, so leaf is 2
            // and the line starts with 2 units of gap.
            double remaining = (double.IsFinite(phase) ? phase * scale : 0) % total;
            if (remaining < 0)
            {
                remaining += total;
            }

            int index = 0;
            while (remaining >= pattern[index])
            {
                remaining -= pattern[index];
                index = (index + 1) % pattern.Length;
            }

            double leaf = pattern[index] - remaining;
            // leaf is the length left in the current entry. current holds the points of the open
            // dash and is null during a gap.
            List<(double X, double Y)>? current = index % 2 == 0 ? new List<(double X, double Y)>(1) { points[0] } : null;
            for (int j = 1; j < points.Count; j++)
            {
                (double X, double Y) from = points[j - 1];
                double fromX = from.X;
                double fromY = from.Y;
                (double X, double Y) to = points[j];
                double toX = to.X;
                double toY = to.Y;
                double segment = Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY));
                double at = 0;
                // The comparison is strict, so an entry that ends exactly at a vertex carries on
                // into the next segment.
                while (segment - at > leaf)
                {
                    at += leaf;
                    double f = at / segment;
                    (double X, double Y) cut =
                        new(fromX + (toX - fromX) * f, fromY + (toY - fromY) * f);
                    if (current is not null)
                    {
                        current.Add(cut);
                        result.Add(new Contour(current, false));
                        current = null;
                    }
                    else
                    {
                        current = new List<(double X, double Y)>(1) { cut };
                    }

                    // Past 200000 pieces, dashing is abandoned for the whole input and the
                    // undashed polylines are returned.
                    if (result.Count > 200000)
                    {
                        return polylines;
                    }

                    index = (index + 1) % pattern.Length;
                    leaf = pattern[index];
                }

                // The rest of the segment is taken from leaf. Within a dash the vertex is kept so
                // the dash follows corners.
                leaf -= segment - at;
                current?.Add((toX, toY));
            }

            // A trailing dash needs at least two points; a single-point remainder is dropped.
            if (current is not null && current.Count >= 2)
            {
                result.Add(new Contour(current, false));
            }
        }

        return result;
    }

    private static double DeviceLineWidth(DisplayGraphicsState state, double scale)
    {
        AlnoTo.Pdf.Content.TextMatrix m = state.Ctm;
        // Same mean axis scale as StrokeScale, with the same fallback to 1.
        double effectiveScale = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
        if (!double.IsFinite(effectiveScale) || effectiveScale <= 0)
        {
            effectiveScale = 1;
        }

        double width = state.LineWidth;
        if (!double.IsFinite(width) || width < 0)
        {
            width = 1;
        }

        // Width is scaled by the CTM and the page scale and kept at least 1 px. For example, 0.5
        // under identity at scale 1 gives 1, and 2 at scale 3 gives 6. A zero width also ends at 1
        // px.
        return Math.Max(width * effectiveScale * scale, 1);
    }

    private static List<EdgeSegment> BuildEdges(List<Contour> polylines, bool treatOpenAsClosed)
    {
        var edges = new List<EdgeSegment>();
        foreach (Contour polyline in polylines)
        {
            List<(double X, double Y)> points = polyline.Points;
            int count = points.Count;
            if (count < 2)
            {
                continue;
            }

            // With treatOpenAsClosed, which every call in this class passes as true, the edge from
            // the last point back to the first is added as well.
            int segments = treatOpenAsClosed || polyline.IsClosed ? count : count - 1;
            for (int i = 0; i < segments; i++)
            {
                (double X, double Y) a = points[i];
                (double X, double Y) b = points[(i + 1) % count];
                AddEdge(edges, a, b);
            }
        }

        return edges;
    }

    private static void AddEdge(List<EdgeSegment> edges, (double X, double Y) a, (double X, double Y) b)
    {
        // Horizontal edges are dropped because no sub-scanline can cross them.
        if (Math.Abs(a.Y - b.Y) < 1e-12)
        {
            return;
        }

        // Edges are stored top to bottom. Direction is +1 when the original edge ran downward in
        // device y and -1 when it ran upward.
        if (a.Y < b.Y)
        {
            edges.Add(new EdgeSegment(a.X, a.Y, b.X, b.Y, +1));
        }
        else
        {
            edges.Add(new EdgeSegment(b.X, b.Y, a.X, a.Y, -1));
        }
    }

    /// <summary>Rastert Kanten in einer Farbe mit 4×4-Supersampling (gerade-ungerade oder nullzeichnend).</summary>
    private static void Rasterize(RasterCanvas canvas, List<EdgeSegment> edges, bool evenOdd,
        (byte R, byte G, byte B) color, double alpha, ClipRect clip, string? blendMode = null,
        bool overprint = false, float[]? softMask = null)
    {
        // Single-colour twin of the per-pixel-colour rasterizer above, with the same row range,
        // sub-scanline crossings and fill rules.
        if (edges.Count == 0 || !(alpha > 0))
        {
            return;
        }
        int width = canvas.Width;

        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        foreach (EdgeSegment edge in edges)
        {
            minY = Math.Min(minY, edge.StartY);
            maxY = Math.Max(maxY, edge.EndY);
        }

        int first = Math.Max((int)Math.Floor(Math.Max(minY, clip.MinY)), 0);
        int last = Math.Min((int)Math.Ceiling(Math.Min(maxY, clip.MaxY)), canvas.Height);
        if (first >= last)
        {
            return;
        }
        double clampLeft = Math.Max(clip.MinX, 0);
        double clampRight = Math.Min(clip.MaxX, width);
        if (clampLeft >= clampRight)
        {
            return;
        }

        const int sub = SuperSampling;
        // Per-pixel sample counts for one row, cleared every row; each entry reaches at most 16.
        var coverage = new int[width];
        var crossings = new List<(double X, int Direction)>();

        for (int py = first; py < last; py++)
        {
            Array.Clear(coverage);

            for (int o = 0; o < sub; o++)
            {
                double scanY = py + (o + 0.5) / sub;
                crossings.Clear();
                foreach (EdgeSegment edge in edges)
                {
                    if (scanY < edge.StartY || scanY >= edge.EndY)
                    {
                        continue;
                    }

                    double x = edge.StartX + (scanY - edge.StartY) / (edge.EndY - edge.StartY) *
                               (edge.EndX - edge.StartX);
                    crossings.Add((x, edge.Direction));
                }

                if (crossings.Count < 2)
                {
                    continue;
                }

                crossings.Sort(static (l, r) => l.X.CompareTo(r.X));
                int winding = 0;
                for (int i = 0; i + 1 < crossings.Count; i++)
                {
                    bool inside;
                    if (evenOdd)
                    {
                        inside = (i + 1 & 1) == 1;
                    }
                    else
                    {
                        winding += crossings[i].Direction;
                        inside = winding != 0;
                    }

                    if (inside)
                    {
                        double start = Math.Max(crossings[i].X, clampLeft);
                        double end = Math.Min(crossings[i + 1].X, clampRight);
                        AccumulateSpan(coverage, start, end, superSample: SuperSampling, width: width);
                    }
                }
            }

            const int denominator = SuperSampling * SuperSampling;
            // The loop runs up to clampRight as a double, so a partly clipped last pixel is still
            // visited.
            for (int px = (int)clampLeft; px < clampRight; px++)
            {
                int hits = coverage[px];
                if (hits == 0)
                {
                    continue;
                }

                double alphaHere = alpha * hits / denominator * MaskSample(softMask, px, py, width);
                canvas.BlendPixel(px, py, color.R, color.G, color.B, alphaHere, blendMode, overprint);
            }
        }
    }

    private static void AccumulateSpan(int[] coverage, double start, double end, int superSample, int width)
    {
        if (end <= start)
        {
            return;
        }

        // Sub-columns are centred at (k+0.5)/superSample, and those in [start, end) are counted.
        // For start 1.3 and end 2.1, first is 5 and last is 7, so pixel 1 gains three hits.
        int first = (int)Math.Ceiling(start * superSample - 0.5);
        int last = (int)Math.Ceiling(end * superSample - 0.5) - 1;
        int from = Math.Max(first, 0);
        // Clamped so x/superSample stays below width.
        last = Math.Min(last, width * superSample - 1);
        for (int x = from; x <= last; x++)
        {
            coverage[x / superSample]++;
        }
    }

    /// <summary>
    /// Schnittrechteck in Gerätepixeln: Schnittmenge der Seitenfläche mit den Begrenzungsrahmen
    /// aller Schnittwege.
    /// </summary>
    private static ClipRect Clip(IReadOnlyList<DisplayClipPath> clip, double originX, double top, double scale,
        int width, int height)
    {
        // Starts from the full canvas and intersects the device bounding box of each clip path.
        // Curve control points are included, so the box encloses the curve.
        double minX = 0;
        double minY = 0;
        double maxX = width;
        double maxY = height;
        foreach (DisplayClipPath clipPath in clip)
        {
            double pathMinX = double.PositiveInfinity;
            double pathMinY = double.PositiveInfinity;
            double pathMaxX = double.NegativeInfinity;
            double pathMaxY = double.NegativeInfinity;
            foreach (DisplaySubpath subpath in clipPath.Subpaths)
            {
                Include(subpath.StartX, subpath.StartY);
                foreach (DisplaySegment segment in subpath.Segments)
                {
                    Include(segment.EndX, segment.EndY);
                    if (segment is CurveSegment curve)
                    {
                        Include(curve.C1X, curve.C1Y);
                        Include(curve.C2X, curve.C2Y);
                    }
                }
            }

            // A clip path with no points leaves the rectangle unchanged. Boxes that do not overlap
            // give Min > Max, and Rasterize then draws nothing.
            if (double.IsFinite(pathMinX))
            {
                minX = Math.Max(minX, pathMinX);
                minY = Math.Max(minY, pathMinY);
                maxX = Math.Min(maxX, pathMaxX);
                maxY = Math.Min(maxY, pathMaxY);
            }

            void Include(double x, double y)
            {
                double deviceX = (x - originX) * scale;
                double deviceY = (top - y) * scale;
                pathMinX = Math.Min(pathMinX, deviceX);
                pathMinY = Math.Min(pathMinY, deviceY);
                pathMaxX = Math.Max(pathMaxX, deviceX);
                pathMaxY = Math.Max(pathMaxY, deviceY);
            }
        }

        return new ClipRect(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Overprint applies only with overprint mode 1.
    /// </summary>
    private static bool OverprintFill(DisplayGraphicsState state) =>
        state.OverprintFill && state.OverprintMode == 1;

    private static bool StrokeOverprint(DisplayGraphicsState state) =>
        state.OverprintStroke && state.OverprintMode == 1;

    /// <summary>
    /// No mask means full weight 1. An index outside the mask gives 0.
    /// </summary>
    private static double MaskSample(float[]? mask, int x, int y, int width)
    {
        if (mask is null)
        {
            return 1;
        }

        int index = y * width + x;
        if ((uint)index >= (uint)mask.Length)
        {
            return 0;
        }

        return mask[index];
    }

    /// <summary>
    /// Public entry to the colour conversion; returns null for pattern colours.
    /// </summary>
    public static (byte R, byte G, byte B)? ResolveRgb(DisplayColor color) => ToRgb(color);

    private static (byte R, byte G, byte B)? ToRgb(DisplayColor color)
    {
        IReadOnlyList<double> components = color.Components;
        switch (color.Kind)
        {
            // Missing components give black for gray, RGB and CMYK.
            case DisplayColorSpaceKind.DeviceGray:
                return Gray(components.Count > 0 ? components[0] : 0);
            case DisplayColorSpaceKind.DeviceRgb:
                return components.Count >= 3 ? Rgb(components[0], components[1], components[2]) : Gray(0);
            case DisplayColorSpaceKind.DeviceCmyk:
                return components.Count >= 4
                           ? Cmyk(components[0], components[1], components[2], components[3])
                           : Gray(0);
            case DisplayColorSpaceKind.Pattern:
                return null;
            // Tint is inverted into gray: 0 is white and 1 is black. For example, 0.25 gives gray
            // 0.75, which is byte 191.
            case DisplayColorSpaceKind.SeparationTint:
                if (components.Count >= 1)
                {
                    double tint = Math.Clamp(components[0], 0, 1);
                    return Gray(1 - tint);
                }

                return Gray(0);
            default:
                // Other kinds are guessed from the component count: 1 is gray, 3 RGB, 4 CMYK, and
                // anything else black.
                return components.Count switch
                {
                    1 => Gray(components[0]),
                    3 => Rgb(components[0], components[1], components[2]),
                    4 => Cmyk(components[0], components[1], components[2], components[3]),
                    _ => Gray(0),
                };
        }
    }

    private static (byte R, byte G, byte B) Gray(double value)
    {
        byte level = ToByte(value);
        return (level, level, level);
    }

    private static (byte R, byte G, byte B) Rgb(double r, double g, double b) => (ToByte(r), ToByte(g), ToByte(b));

    private static (byte R, byte G, byte B) Cmyk(double c, double m, double y, double k)
    {
        c = Clamp01(c);
        m = Clamp01(m);
        y = Clamp01(y);
        k = Clamp01(k);
        // Each channel is (1-ink)·(1-k). For example, c 0, m 0.5, y 1, k 0.2 gives (204, 102, 0).
        return (ToByte((1 - c) * (1 - k)), ToByte((1 - m) * (1 - k)), ToByte((1 - y) * (1 - k)));
    }

    /// <summary>
    /// NaN and infinity become 0. Math.Round rounds halves to even, so 0.5 → 127.5 → 128.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(Clamp01(value) * 255), 0, 255);

    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>Merkt sich die zuletzt verrechnete Schnittmaske für aufeinanderfolgende Operationen.</summary>
    private sealed class ClipMaskCache
    {
        /// <summary>
        /// The clip list and soft-mask array last used, compared by reference, and the mask
        /// composed from them.
        /// </summary>
        private IReadOnlyList<DisplayClipPath>? inputClip;
        private float[]? inputClipData;
        private float[]? cachedComposed;

        public float[]? ApplyClip(IReadOnlyList<DisplayClipPath> clip, float[]? softMask, int width, int height,
            double originX, double top, double scale)
        {
            // An empty clip or an all-rectangle clip returns the soft mask unchanged and leaves
            // the cache as it is.
            if (clip.Count == 0 || clip.All(IsAxisAlignedRectangle))
            {
                return softMask;
            }

            // The mask is recomposed only when the clip list object or the soft-mask array
            // differs, so consecutive operations sharing both reuse it.
            if (!ReferenceEquals(clip, inputClip) || softMask != inputClipData)
            {
                inputClip = clip;
                inputClipData = softMask;
                cachedComposed = ClipMaskData(clip, softMask, width, height, originX, top, scale);
            }

            // A failed composition (null) falls back to the soft mask alone.
            return cachedComposed ?? softMask;
        }
    }

    /// <summary>
    /// AddEdge guarantees StartY &lt; EndY. Direction is +1 or -1 for the nonzero winding sum.
    /// </summary>
    private readonly record struct EdgeSegment(double StartX, double StartY, double EndX, double EndY, int Direction);

    /// <summary>
    /// Device-pixel bounds. They may be inverted or reach past the canvas; the rasterizers clamp
    /// them.
    /// </summary>
    private readonly record struct ClipRect(double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>
    /// Device-space points plus a flag for whether the last point connects back to the first.
    /// </summary>
    private sealed record Contour(List<(double X, double Y)> Points, bool IsClosed);
}

/*
 * Turns SVG bytes, or a single element subtree, into an RGBA float bitmap by walking the element
 * tree recursively from RenderElement, which dispatches containers, use references, text and
 * shapes. Fills are flattened to polygons in pixel space, turned into anti-aliased coverage by
 * GlyphRasterizer.Fill, and composited with a flat colour or a gradient sampled per pixel. Strokes
 * are first built as overlapping strips and disks in user space. A RasterContext carries the
 * limits, id index, stylesheet and viewport, and two weak tables keyed by that context hold a
 * drawn-element counter and the set of use targets being rendered. All compositing ends in one
 * straight-alpha source-over blend.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Html.Css;
using AlnoTo.Imaging;
using SysMath = System.Math;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Rasterisiert ein SVG-Dokument in einen <see cref="RgbaBitmap"/>: Formen über <see cref="SvgShapes"/>,
/// die Abdeckung anti-aliased über <see cref="GlyphRasterizer"/> und mit Nicht-Null- oder
/// Gerade/Ungerade-Regel gefüllt. <c>viewBox</c> skaliert in die Pixelgröße; <c>transform</c>,
/// Farbverläufe und Gruppen-Opazität werden berücksichtigt.
/// Umrandung wird als Kontur-Polygon (Mittellinie ±halbe Breite, Kappen/Verbindungen) gefüllt.
/// </summary>
public static class SvgRasterizer
{
    /// <summary>
    /// Use targets currently being expanded, one set per context, compared by reference. An element
    /// is in the set only while its use is rendering, which is what stops cyclic references.
    /// </summary>
    private static readonly ConditionalWeakTable<RasterContext, HashSet<SvgElement>> ActiveUses = new();
    /// <summary>
    /// Running count of elements entered by RenderElement for a context, boxed so it can be
    /// incremented in place. The entry lives as long as its context and is never reset, so the
    /// count accumulates over every call that shares the same context.
    /// </summary>
    private static readonly ConditionalWeakTable<RasterContext, StrongBox<int>> DrawnElements = new();
    /// <summary>
    /// Rasterisiert ein SVG-Dokument in einen RGBA-Bitmap der angegebenen Pixelgröße.
    /// </summary>
    /// <param name="svgBytes">Die Bytes des SVG-Dokuments.</param>
    /// <param name="pixelWidth">Breite der Zielfläche in Pixeln.</param>
    /// <param name="pixelHeight">Höhe der Zielfläche in Pixeln.</param>
    public static RgbaBitmap RasterizeDocument(ReadOnlyMemory<byte> svgBytes, int pixelWidth, int pixelHeight)
    {
        // A zero or negative value in either dimension throws before any parsing.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "Die Zielgroesse muss positiv sein.");
        }

        SvgLimits limits = new SvgLimits();
        // The same limits object is later put into the context, so parsing and rendering are
        // checked against one set of bounds.
        SvgElement root = SvgXmlLoader.Load(svgBytes, limits);
        Dictionary<string, SvgElement> byId = new Dictionary<string, SvgElement>(StringComparer.Ordinal);
        IndexById(root, byId);
        // All style elements are gathered before rendering so that the root style and every
        // inherited style see the complete rule set.
        CssStylesheet stylesheet = CollectStylesheet(root);
        (double vx, double vy, double vw, double vh) = ViewBox(root, pixelWidth, pixelHeight);
        // Maps user units to pixels by scaling each axis separately and shifting the viewBox
        // origin to pixel 0, so the aspect ratio follows the pixel size. Example: viewBox 10 20 50
        // 50 on 100×100 pixels gives scale 2 and offset (−20, −40), so user (10, 20) lands on
        // pixel (0, 0) and (60, 70) on (100, 100).
        SvgMatrix matrix = new SvgMatrix(pixelWidth / vw, 0, 0, pixelHeight / vh, -vx * (pixelWidth / vw), -vy * (pixelHeight / vh));
        // No font resolver is given here, so text elements draw nothing when a whole document is
        // rasterized through this method.
        RasterContext context = new RasterContext(limits, byId, stylesheet, vw, vh);
        RgbaBitmap target = new RgbaBitmap(pixelWidth, pixelHeight);
        // The root style is derived from the initial style for the root element and the collected
        // stylesheet; children inherit from it step by step.
        SvgStyle rootStyle = SvgStyle.Initial.Inherit(root, stylesheet);
        // Depth starts at 0 and grows by one per container child or use hop.
        RenderElement(context, target, root, rootStyle, matrix, depth: 0);
        return target;
    }

    /// <summary>
    /// Rasterisiert ein einzelnes Element samt Unterbaum in eine eigene Pixelfläche der angegebenen Größe,
    /// mit der übergebenen Nutzer-zu-Pixel-Matrix.
    /// </summary>
    public static RgbaBitmap RasterizeSubtree(
        SvgElement element, SvgStyle style, SvgMatrix userToPixel, int pixelWidth, int pixelHeight, RasterContext context)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(context);
        // Negative sizes are clamped to zero rather than throwing. Rendering uses the caller's
        // context, so that context's drawn-element count and use guard carry over between calls.
        RgbaBitmap target = new RgbaBitmap(SysMath.Max(0, pixelWidth), SysMath.Max(0, pixelHeight));
        RenderElement(context, target, element, style, userToPixel, 0);
        return target;
    }

    /// <summary>
    /// Every recursive path, container children and use targets alike, comes back through here, so
    /// the depth, visibility, display and budget checks apply at each level before the element's
    /// transform is combined and it is dispatched by name.
    /// </summary>
    private static void RenderElement(
        RasterContext ctx, RgbaBitmap target, SvgElement element, SvgStyle style, SvgMatrix matrix, int depth)
    {
        // Depth is compared with >, so an element at exactly MaxDepth is still drawn and one at
        // MaxDepth + 1 is not.
        if (depth > ctx.Limits.MaxDepth || !style.Visible || IsDisplayNone(element))
        {
            return;
        }

        // Copies made by nested use references count too; past MaxDrawnElements nothing more is drawn.
        if (++DrawnElements.GetValue(ctx, _ => new StrongBox<int>()).Value > ctx.Limits.MaxDrawnElements)
        {
            return;
        }

        // The counter was already incremented above, so an element dropped below for a non-finite
        // matrix still counts toward the limit.
        SvgMatrix local = SvgTransformParser.Parse(element.Attribute("transform"));
        SvgMatrix elementMatrix = matrix.Concat(local);
        // A transform that yields NaN or infinity skips the element together with its whole
        // subtree.
        if (!elementMatrix.IsFinite)
        {
            return;
        }

        // Containers are tested first; any name that is not a container, use or text falls through
        // to RenderShape, which returns when SvgShapes.Build yields no shape.
        if (IsContainer(element.Name))
        {
            RenderContainer(ctx, target, element, style, elementMatrix, depth);
            return;
        }

        if (element.Name == "use")
        {
            RenderUse(ctx, target, element, style, elementMatrix, depth);
            return;
        }

        if (element.Name == "text")
        {
            RenderTextRaster(ctx, target, element, style, elementMatrix);
            return;
        }

        RenderShape(ctx, target, element, style, elementMatrix);
    }

    /// <summary>
    /// Draws text glyph by glyph along one baseline using the font from the context's resolver;
    /// only solid colour fills are drawn, so gradient fills, strokes and unresolved fonts produce
    /// no output.
    /// </summary>
    private static void RenderTextRaster(
        RasterContext ctx, RgbaBitmap target, SvgElement element, SvgStyle style, SvgMatrix matrix)
    {
        // A null resolver and a family it cannot resolve both end here with nothing drawn.
        TrueTypeFont? font = ctx.EmbeddedFontResolver?.Invoke(style.FontFamily);
        if (font == null)
        {
            return;
        }

        SvgPaint paint = style.ResolvedFill;
        double effectiveAlpha = style.EffectiveFillAlpha;
        if (effectiveAlpha <= 0 || paint.Kind != SvgPaintKind.Color)
        {
            return;
        }

        string text = CollectText(element);
        if (text.Length == 0)
        {
            return;
        }

        double size = style.FontSize;
        // A font reporting zero or negative units per em falls back to 1000 so the advance
        // divisions stay finite.
        int unitsPerEm = font.UnitsPerEm <= 0 ? 1000 : font.UnitsPerEm;
        double baselineX = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        double baselineY = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);

        // The total advance is measured first because text-anchor needs it before the first glyph
        // is placed. Example: advance 500 in a 1000-unit font at size 16 adds 8 user units per
        // glyph.
        double width = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            int gid = font.GidForCodepoint(rune.Value);
            width += font.AdvanceWidth(gid) / (double)unitsPerEm * size;
        }

        // Example: x = 100 and a total width of 60 start the pen at 70 for middle and at 40 for
        // end.
        double pen = style.TextAnchor switch
        {
            SvgTextAnchor.Middle => baselineX - width / 2,
            SvgTextAnchor.End => baselineX - width,
            _ => baselineX,
        };

        // Effektive Pixelgröße der Glyphen aus dem linearen Matrixteil.
        double scale = System.Math.Sqrt(System.Math.Abs((matrix.A * matrix.D) - (matrix.B * matrix.C)));
        // Example: scale(2, 3) gives a determinant of 6 and a factor of √6 ≈ 2.45, so size 10
        // becomes about 24.5 pixels. Text under half a pixel is skipped.
        double effectiveSize = size * scale;
        if (effectiveSize < 0.5)
        {
            return;
        }

        foreach (Rune rune in text.EnumerateRunes())
        {
            // Only the pen position passes through the matrix; the glyph bitmap is rasterized at
            // the scaled size alone and placed axis-aligned, so rotation or skew moves glyph
            // origins but does not turn the glyphs.
            int gid = font.GidForCodepoint(rune.Value);
            (double originX, double originY) = matrix.Apply(pen, baselineY);
            GlyphBitmap glyph = GlyphRasterizer.Rasterize(font, gid, effectiveSize, hinting: false);
            CompositeGlyph(
                target, glyph, originX, originY, (float)paint.Red, (float)paint.Green, (float)paint.Blue,
                (float)effectiveAlpha);
            // The pen advances in user units, matching the width measured above, and is mapped to
            // pixels on the next iteration.
            pen += font.AdvanceWidth(gid) / (double)unitsPerEm * size;
        }
    }

    /// <summary>
    /// Copies a glyph coverage bitmap onto the target at a rounded pixel origin, skipping rows and
    /// columns that fall outside the target.
    /// </summary>
    private static void CompositeGlyph(
        RgbaBitmap target, GlyphBitmap glyph, double originX, double originY,
        float r, float g, float b, float alpha)
    {
        // Left is added to and Top subtracted from the rounded origin to get the bitmap's top-left
        // pixel; rounding snaps each glyph to whole pixels.
        int glyphLeft = (int)SysMath.Round(originX) + glyph.Left;
        int glyphTop = (int)SysMath.Round(originY) - glyph.Top;
        float[] px = target.Pixels;
        for (int y = 0; y < glyph.Height; y++)
        {
            int targetY = glyphTop + y;
            if (targetY < 0 || targetY >= target.Height)
            {
                continue;
            }

            for (int x = 0; x < glyph.Width; x++)
            {
                int targetX = glyphLeft + x;
                if (targetX < 0 || targetX >= target.Width)
                {
                    continue;
                }

                // Coverage 0–255 becomes a fraction scaled by the fill alpha; for example 128 at
                // alpha 0.5 gives about 0.25.
                float cov = glyph.Coverage[(y * glyph.Width) + x] / 255f * alpha;
                if (cov <= 0)
                {
                    continue;
                }

                // Each pixel occupies four consecutive floats in row-major order, hence the index
                // times four.
                BlendOver(px, ((targetY * target.Width) + targetX) * 4, r, g, b, cov);
            }
        }
    }

    /// <summary>
    /// Sammelt den Textinhalt des Elements samt verschachtelter <c>tspan</c>-Elemente; deren Positionsangaben
    /// werden nicht berücksichtigt, alle Glyphen teilen eine Grundlinie.
    /// </summary>
    /// <param name="element">Existing SVG element to inspect.</param>
    /// <returns>The string produced by this operation.</returns>
    private static string CollectText(SvgElement element)
    {
        StringBuilder sb = new StringBuilder();

        void Collect(SvgElement el)
        {
            foreach (SvgElement child in el.Children)
            {
                // Direct text nodes and tspan contents are concatenated in document order; any
                // other child element, and the text inside it, is left out.
                if (child.Name == "#text")
                {
                    sb.Append(child.Text);
                }
                else if (child.Name == "tspan")
                {
                    Collect(child);
                }
            }
        }

        Collect(element);
        return sb.ToString();
    }

    /// <summary>
    /// Renders each non-text child with its own inherited style at depth + 1. Below opacity 1, the
    /// children go into a fresh transparent buffer of the target's size, which is blended over the
    /// target once at that opacity, so overlapping children do not show through one another. At
    /// opacity 1 or more they draw straight into the target.
    /// </summary>
    private static void RenderContainer(
        RasterContext ctx, RgbaBitmap target, SvgElement element, SvgStyle style, SvgMatrix matrix, int depth)
    {
        double opacity = style.Opacity;
        RgbaBitmap composite = opacity < 1 ? new RgbaBitmap(target.Width, target.Height) : target;
        foreach (SvgElement child in element.Children)
        {
            if (child.Name == "#text")
            {
                continue;
            }

            RenderElement(ctx, composite, child, style.Inherit(child, ctx.Stylesheet), matrix, depth + 1);
        }

        if (opacity < 1)
        {
            BlendBufferOver(target, composite, (float)opacity);
        }
    }

    /// <summary>
    /// Draws the element named by href, or xlink:href, in place of the use element, shifted by the
    /// use's x and y.
    /// </summary>
    private static void RenderUse(
        RasterContext ctx, RgbaBitmap target, SvgElement element, SvgStyle style, SvgMatrix matrix, int depth)
    {
        string? href = element.Attribute("href") ?? element.Attribute("xlink:href");
        // Only references of the form #id with a non-empty id are followed; anything else, or an
        // id not in the index, draws nothing.
        if (href == null || href.Length <= 1 || !href.StartsWith('#') ||
            !ctx.ById.TryGetValue(href.Substring(1), out SvgElement? referenced))
        {
            return;
        }

        double x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        double y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
        // x and y default to 0, leaving the referenced element at its own position.
        SvgMatrix translate = SvgMatrix.Translate(x, y);
        SvgMatrix local = matrix.Concat(translate);
        HashSet<SvgElement> active = ActiveUses.GetValue(ctx, _ => new HashSet<SvgElement>(ReferenceEqualityComparer.Instance));
        // A target already on the current use chain, such as one whose content uses it again, is
        // skipped; this breaks reference cycles.
        if (!active.Add(referenced))
        {
            return;
        }

        try
        {
            // The referenced element takes its style from the use element's style, not from its
            // own place in the tree.
            RenderElement(ctx, target, referenced, style.Inherit(referenced, ctx.Stylesheet),
                local, depth + 1);
        }
        finally
        {
            // Removed in finally so that later, non-nested uses of the same element still render
            // even if rendering threw.
            active.Remove(referenced);
        }
    }

    /// <summary>
    /// Fill is drawn before stroke so the stroke paints over it; shapes whose Fillable flag is
    /// false get only a stroke.
    /// </summary>
    private static void RenderShape(
        RasterContext ctx, RgbaBitmap target, SvgElement element, SvgStyle style, SvgMatrix matrix)
    {
        if (SvgShapes.Build(element, ctx.Limits) is not { } shape)
        {
            return;
        }

        if (shape.Fillable)
        {
            FillShape(ctx, target, shape, style, matrix);
        }

        StrokeShape(ctx, target, shape, style, matrix);
    }

    private static void FillShape(RasterContext ctx, RgbaBitmap target, SvgShape shape,
        SvgStyle style, SvgMatrix matrix)
    {
        SvgPaint paint = style.ResolvedFill;
        double effectiveAlpha = style.EffectiveFillAlpha;
        // Only colour and reference paints continue; zero alpha or any other paint kind draws
        // nothing.
        if (effectiveAlpha <= 0 || (paint.Kind != SvgPaintKind.Color && paint.Kind != SvgPaintKind.Reference))
        {
            return;
        }

        // The contours are already in pixel space, so coverage is computed directly on the target
        // grid.
        List<(double X, double Y)[]> contours = FlattenShape(shape, matrix);
        if (contours.Count == 0)
        {
            return;
        }

        // Anti-aliased Abdeckung nach Füllregel in Pixelkoordinaten.
        byte[] coverage = GlyphRasterizer.Fill(
            contours, target.Width, target.Height, 0, 0, style.FillEvenOdd);
        // A reference paint that resolves to a gradient is sampled per pixel; a reference that is
        // not a usable gradient reaches the colour check below and draws nothing.
        if (TryResolveGradient(ctx, paint, shape, matrix, out SvgGradientSampler? sampler, out SvgMatrix pixelToUser))
        {
            CompositeGradient(target, coverage, sampler!, pixelToUser, (float)effectiveAlpha);
            return;
        }

        if (paint.Kind != SvgPaintKind.Color)
        {
            return;
        }

        CompositeFill(target, coverage, (float)paint.Red, (float)paint.Green, (float)paint.Blue,
            (float)effectiveAlpha);
    }

    /// <summary>
    /// Löst eine Paint-Referenz auf einen linearen oder radialen Farbverlauf auf und liefert den Sampler
    /// zur Bounding-Box der Form sowie die Pixel-zu-Nutzer-Matrix; sonst <see langword="false"/>.
    /// </summary>
    private static bool TryResolveGradient(
        RasterContext ctx, SvgPaint paint, SvgShape shape, SvgMatrix matrix,
        out SvgGradientSampler? sampler, out SvgMatrix pixelToUser)
    {
        sampler = null;
        pixelToUser = default;
        // Fails when the paint is not a reference, the id is unknown or not a gradient element,
        // the shape has no bounding box, or the matrix cannot be inverted; the inverse is needed
        // to map each pixel centre back into user space.
        if (paint.Kind != SvgPaintKind.Reference || paint.ReferenceId is not { } id ||
            !ctx.ById.TryGetValue(id, out SvgElement? node) ||
            (node.Name != "linearGradient" && node.Name != "radialGradient") ||
            SvgBoundingBox.Of(shape) is not { } userBounds || !matrix.TryInvert(out pixelToUser))
        {
            return false;
        }

        // The gradient is built with the viewport size and the shape's user-space bounds; a null
        // sampler also reports failure.
        sampler = SvgGradient.Resolve(node, ctx.ById)
            .BuildSampler(ctx.ViewportWidth, ctx.ViewportHeight, userBounds);
        return sampler != null;
    }

    /// <summary>
    /// Blendet je abgedecktem Pixel die Verlaufsfarbe am Pixelmittelpunkt über, gewichtet mit Abdeckung,
    /// Deckkraft und Alpha des Verlaufs.
    /// </summary>
    private static void CompositeGradient(
        RgbaBitmap target, byte[] coverage, SvgGradientSampler sampler, SvgMatrix pixelToUser, float alpha)
    {
        float[] px = target.Pixels;
        int width = target.Width;
        // Coverage holds one byte per target pixel in row-major order.
        for (int i = 0; i < coverage.Length; i++)
        {
            float cov = coverage[i] / 255f;
            if (cov <= 0)
            {
                continue;
            }

            // Example: width 100 and index 250 give pixel (50, 2), sampled at its centre (50.5,
            // 2.5) after mapping back to user space.
            int x = i % width;
            int y = i / width;
            (double nx, double ny) = pixelToUser.Apply(x + 0.5, y + 0.5);
            (float r, float g, float b, float a) = sampler.At(nx, ny);
            // The gradient's own alpha multiplies coverage and paint opacity, so fully transparent
            // stops leave the pixel untouched.
            float sourceAlpha = cov * alpha * a;
            if (sourceAlpha > 0)
            {
                BlendOver(px, i * 4, r, g, b, sourceAlpha);
            }
        }
    }

    private static void StrokeShape(RasterContext ctx, RgbaBitmap target, SvgShape shape,
        SvgStyle style, SvgMatrix matrix)
    {
        SvgPaint paint = style.ResolvedStroke;
        double effectiveAlpha = style.EffectiveStrokeAlpha;
        double strokeWidth = style.StrokeWidth;
        // A zero or negative width, zero alpha, or a paint that is neither colour nor reference
        // draws no stroke.
        if (effectiveAlpha <= 0 || strokeWidth <= 0
            || (paint.Kind != SvgPaintKind.Color && paint.Kind != SvgPaintKind.Reference))
        {
            return;
        }

        // Die Streckenzüge in Nutzerkoordinaten werden um die halbe Strichbreite seitlich versetzt,
        // mit Kreisscheiben an den Verbindungen und Kappen an offenen Enden.
        IReadOnlyList<(List<(double X, double Y)> Raw, bool Closed)> polt = FlattenShapeUser(shape);
        if (polt.Count == 0)
        {
            return;
        }

        // Each piece extends half the stroke width to both sides of the centreline.
        double half = strokeWidth / 2;
        List<(double X, double Y)[]> pieces = new List<(double X, double Y)[]>();
        foreach ((List<(double X, double Y)> raw, bool closed) in polt)
        {
            BuildStrokePieces(raw, closed, half, style.LineCap, pieces);
        }

        if (pieces.Count == 0)
        {
            return;
        }

        List<(double X, double Y)[]> pixelContours = new List<(double X, double Y)[]>(pieces.Count);
        foreach ((double X, double Y)[] user in pieces)
        {
            (double X, double Y)[] pixel = new (double X, double Y)[user.Length];
            for (int i = 0; i < user.Length; i++)
            {
                pixel[i] = matrix.Apply(user[i].X, user[i].Y);
            }

            // Orientation is normalised after mapping to pixels because a mirroring transform,
            // such as a y flip, reverses every piece; overlapping pieces of opposite winding could
            // otherwise cancel under the non-zero rule and leave holes.
            EnsureCounterClockwise(pixel);
            pixelContours.Add(pixel);
        }

        // Non-zero is always used here, so the overlapping pieces merge into one outline whatever
        // the element's fill rule is.
        byte[] coverage = GlyphRasterizer.Fill(
            pixelContours, target.Width, target.Height, 0, 0, evenOdd: false);
        // A gradient stroke is sampled over the bounding box of the shape geometry, not of the
        // wider stroke outline.
        if (TryResolveGradient(ctx, paint, shape, matrix, out SvgGradientSampler? sampler, out SvgMatrix pixelToUser))
        {
            CompositeGradient(target, coverage, sampler!, pixelToUser, (float)effectiveAlpha);
            return;
        }

        if (paint.Kind != SvgPaintKind.Color)
        {
            return;
        }

        CompositeFill(target, coverage, (float)paint.Red, (float)paint.Green, (float)paint.Blue, (float)effectiveAlpha);
    }

    /// <summary>
    /// Zerlegt einen geflätteten Streckenzug in Nutzerkoordinaten in Rechteckstreifen je Segment,
    /// Kreisscheiben an den Verbindungen und, je nach Kappe, Kreisscheiben oder verlängerte Enden.
    /// </summary>
    /// <param name="raw">Punkte des Streckenzugs in Nutzerkoordinaten.</param>
    /// <param name="closed">Whether the SVG subpath is closed.</param>
    /// <param name="half">Halbe Strichbreite.</param>
    /// <param name="cap">Art der Linienkappe.</param>
    /// <param name="pieces">Liste, die die erzeugten Teilkonturen aufnimmt.</param>
    private static void BuildStrokePieces(
        List<(double X, double Y)> raw, bool closed, double half, LineCap cap,
        List<(double X, double Y)[]> pieces)
    {
        // Consecutive points closer than 1e-6 (squared distance 1e-12) are merged so repeated
        // points do not produce degenerate strips.
        List<(double X, double Y)> loe = new List<(double X, double Y)>();
        foreach ((double X, double Y) p in raw)
        {
            if (loe.Count == 0 || Dist2(loe[^1], p) > 1e-12)
            {
                loe.Add(p);
            }
        }

        // A closed ring that repeats its start point at the end drops the repeat, since the
        // wrap-around segment closes it.
        if (closed && loe.Count > 1 && Dist2(loe[0], loe[^1]) <= 1e-12)
        {
            loe.RemoveAt(loe.Count - 1);
        }

        if (loe.Count == 0)
        {
            return;
        }

        // A lone point gets a mark only with round caps; other caps draw nothing for it.
        if (loe.Count == 1)
        {
            if (cap == LineCap.Round)
            {
                pieces.Add(Disk(loe[0], half));
            }

            return;
        }

        // A closed ring of n points has n segments, including the wrap back to the first point; an
        // open path has n − 1.
        int segments = closed ? loe.Count : loe.Count - 1;
        for (int s = 0; s < segments; s++)
        {
            (double X, double Y) a = loe[s];
            (double X, double Y) b = loe[(s + 1) % loe.Count];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = SysMath.Sqrt((dx * dx) + (dy * dy));
            if (len < 1e-9)
            {
                continue;
            }

            double ux = dx / len;
            double uy = dy / len;
            // (nx, ny) is the left-hand normal scaled to half the width; for a segment along +x
            // with half = 2 it is (0, 2).
            double nx = -uy * half;
            double ny = ux * half;
            // Square caps lengthen only the first segment backward and the last segment forward by
            // half the width, and only on open paths.
            if (!closed && cap == LineCap.Square)
            {
                if (s == 0)
                {
                    a = (a.X - (ux * half), a.Y - (uy * half));
                }

                if (s == segments - 1)
                {
                    b = (b.X + (ux * half), b.Y + (uy * half));
                }
            }

            // The four corners run along one side and back along the other, forming the strip as a
            // quadrilateral.
            pieces.Add(
            [
                (a.X + nx, a.Y + ny),
                (b.X + nx, b.Y + ny),
                (b.X - nx, b.Y - ny),
                (a.X - nx, a.Y - ny)
            ]);
        }

        // Disks fill the gaps at corners as round joins: at every vertex of a closed ring, but
        // only at interior vertices of an open path. Example: an open path of three points gets
        // two strips and one join disk, plus two end disks with round caps.
        int firstJoin = closed ? 0 : 1;
        int lastJoin = closed ? loe.Count - 1 : loe.Count - 2;
        for (int j = firstJoin; j <= lastJoin; j++)
        {
            pieces.Add(Disk(loe[j], half));
        }

        if (!closed && cap == LineCap.Round)
        {
            pieces.Add(Disk(loe[0], half));
            pieces.Add(Disk(loe[^1], half));
        }
    }

    /// <summary>
    /// Regelmäßiges 16-Eck um den Mittelpunkt als Näherung einer Kreisscheibe.
    /// </summary>
    /// <param name="centre">Mittelpunkt der Scheibe.</param>
    /// <param name="r">Radius der Scheibe.</param>
    /// <returns>Die Eckpunkte des Vielecks.</returns>
    private static (double X, double Y)[] Disk((double X, double Y) centre, double r)
    {
        const int ArcSteps = 16;
        (double X, double Y)[] disk = new (double X, double Y)[ArcSteps];
        for (int i = 0; i < ArcSteps; i++)
        {
            // Vertices lie exactly on the circle at 22.5° steps, so the edges dip slightly inside
            // it, by about 2% of the radius at mid-edge.
            double angle = 2 * SysMath.PI * i / ArcSteps;
            disk[i] = (centre.X + (r * SysMath.Cos(angle)), centre.Y + (r * SysMath.Sin(angle)));
        }

        return disk;
    }

    /// <summary>
    /// Quadrierter Abstand zweier Punkte.
    /// </summary>
    /// <param name="a">Existing a value.</param>
    /// <param name="b">Existing b value.</param>
    /// <returns>Das Quadrat des Abstands.</returns>
    private static double Dist2((double X, double Y) a, (double X, double Y) b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return (dx * dx) + (dy * dy);
    }

    /// <summary>
    /// Kehrt die Kontur um, wenn ihre vorzeichenbehaftete Fläche negativ ist, damit alle Teilstücke
    /// unter der Nicht-Null-Regel gleich orientiert sind.
    /// </summary>
    /// <param name="contour">Die zu prüfende Kontur.</param>
    private static void EnsureCounterClockwise((double X, double Y)[] contour)
    {
        double shell = 0;
        for (int i = 0; i < contour.Length; i++)
        {
            (double X, double Y) p = contour[i];
            (double X, double Y) q = contour[(i + 1) % contour.Length];
            // Shoelace sum, twice the signed area. Example: (0,0), (1,0), (1,1), (0,1) sums to 2
            // and is kept; the same square listed in reverse sums to −2 and is reversed, so every
            // piece ends with one sign.
            shell += (p.X * q.Y) - (q.X * p.Y);
        }

        if (shell < 0)
        {
            Array.Reverse(contour);
        }
    }

    /// <summary>
    /// Flättet die Form in Nutzerkoordinaten zu Streckenzügen samt Angabe, ob sie geschlossen sind.
    /// Rechtecke ergeben einen geschlossenen Zug, kubische Kurven werden abgetastet.
    /// </summary>
    /// <param name="shape">Existing shape value.</param>
    /// <returns>Die Streckenzüge der Form.</returns>
    private static List<(List<(double X, double Y)> Raw, bool Closed)> FlattenShapeUser(SvgShape shape)
    {
        List<(List<(double X, double Y)> Raw, bool Closed)> result = new List<(List<(double X, double Y)> Raw, bool Closed)>();
        // A rectangle shape yields one closed four-corner ring, and its Segments are not read.
        if (shape.Rectangle is { } rect)
        {
            (double X, double Y, double W, double H) = rect;
            result.Add(([(X, Y), (X + W, Y), (X + W, Y + H), (X, Y + H)], true));
            return result;
        }

        List<(double X, double Y)> current = new List<(double X, double Y)>();

        void Flush(bool closed)
        {
            // Single-point subpaths are kept here, unlike in FlattenShape, so a round cap can
            // still draw a dot for them.
            if (current.Count >= 1)
            {
                result.Add((current, closed));
            }

            current = new List<(double X, double Y)>();
        }

        double cx = 0;
        double cy = 0;
        double sx = 0;
        double sy = 0;
        foreach (SvgPathSegment seg in shape.Segments)
        {
            switch (seg.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    // A MoveTo ends any subpath in progress as open.
                    if (current.Count > 0)
                    {
                        Flush(false);
                    }

                    cx = seg.X;
                    cy = seg.Y;
                    sx = cx;
                    sy = cy;
                    current.Add((cx, cy));
                    break;
                case SvgSegmentKind.LineTo:
                    cx = seg.X;
                    cy = seg.Y;
                    current.Add((cx, cy));
                    break;
                // The curve starts at the current point, which is already in the list, so sampling
                // adds only the points after it.
                case SvgSegmentKind.CurveTo:
                    SampleCubicUser(current, cx, cy, seg.X1, seg.Y1, seg.X2, seg.Y2, seg.X, seg.Y);
                    cx = seg.X;
                    cy = seg.Y;
                    break;
                // Close returns the current point to the subpath start and marks the subpath
                // closed without appending the start again; BuildStrokePieces adds the wrap-around
                // segment itself.
                case SvgSegmentKind.Close:
                    cx = sx;
                    cy = sy;
                    Flush(closed: true);
                    break;
            }
        }

        // A trailing subpath with no Close is kept as open.
        if (current.Count > 0)
        {
            Flush(false);
        }

        return result;
    }

    private static void SampleCubicUser(
        List<(double X, double Y)> into, double x0, double y0, double x1, double y1,
        double x2, double y2, double x3, double y3)
    {
        // Twenty-four evenly spaced steps from t = 1/24 to 1 in Bernstein form; at t = 1 only the
        // last weight is nonzero, so the final sample lands exactly on the end point.
        const int CubicSamples = 24;
        for (int k = 1; k <= CubicSamples; k++)
        {
            double t = (double)k / CubicSamples;
            double u = 1 - t;
            double a = u * u * u;
            double b = 3 * u * u * t;
            double c = 3 * u * t * t;
            double d = t * t * t;
            into.Add((a * x0 + b * x1 + c * x2 + d * x3, a * y0 + b * y1 + c * y2 + d * y3));
        }
    }

    /// <summary>
    /// Flättet die Form in Pixelkoordinaten zu Konturen für die Füllung; Teilpfade mit weniger als
    /// zwei Punkten entfallen.
    /// </summary>
    /// <param name="shape">Existing shape value.</param>
    /// <param name="matrix">Existing affine matrix value.</param>
    /// <returns>Die Konturen der Form in Pixelkoordinaten.</returns>
    private static List<(double X, double Y)[]> FlattenShape(SvgShape shape, SvgMatrix matrix)
    {
        List<(double X, double Y)[]> contours = new List<(double X, double Y)[]>();
        // Rectangle corners are mapped one by one, so a rotated or skewed rectangle becomes the
        // matching quadrilateral in pixels.
        if (shape.Rectangle is { } rect)
        {
            (double X, double Y, double W, double H) = rect;
            contours.Add(
            [
                matrix.Apply(X, Y), matrix.Apply(X + W, Y), matrix.Apply(X + W, Y + H),
                matrix.Apply(X, Y + H)
            ]);
            return contours;
        }

        List<(double X, double Y)> current = new List<(double X, double Y)>();

        void Flush()
        {
            // Subpaths with fewer than two points are dropped and contribute no area.
            if (current.Count >= 2)
            {
                contours.Add(current.ToArray());
            }

            current = new List<(double X, double Y)>();
        }

        double cx = 0;
        double cy = 0;
        double sx = 0;
        double sy = 0;
        foreach (SvgPathSegment seg in shape.Segments)
        {
            switch (seg.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    // Flush runs unconditionally; an empty or single-point list is simply
                    // discarded.
                    Flush();
                    cx = seg.X;
                    cy = seg.Y;
                    sx = cx;
                    sy = cy;
                    current.Add(matrix.Apply(cx, cy));
                    break;
                case SvgSegmentKind.LineTo:
                    cx = seg.X;
                    cy = seg.Y;
                    current.Add(matrix.Apply(cx, cy));
                    break;
                case SvgSegmentKind.CurveTo:
                    SampleCubic(current, matrix, cx, cy, seg.X1, seg.Y1, seg.X2, seg.Y2, seg.X, seg.Y);
                    cx = seg.X;
                    cy = seg.Y;
                    break;
                case SvgSegmentKind.Close:
                    cx = sx;
                    cy = sy;
                    Flush();
                    break;
            }
        }

        // Picks up a final subpath that has no Close.
        Flush();
        return contours;
    }

    private static void SampleCubic(
        List<(double X, double Y)> into, SvgMatrix matrix, double x0, double y0,
        double x1, double y1, double x2, double y2, double x3, double y3)
    {
        const int CubicSamples = 24;
        for (int k = 1; k <= CubicSamples; k++)
        {
            double t = (double)k / CubicSamples;
            double u = 1 - t;
            double a = u * u * u;
            double b = 3 * u * u * t;
            double c = 3 * u * t * t;
            double d = t * t * t;
            // Points are computed in user space and mapped afterwards, which for an affine matrix
            // gives the same curve as mapping the control points first.
            double ux = (a * x0) + (b * x1) + (c * x2) + (d * x3);
            double uy = (a * y0) + (b * y1) + (c * y2) + (d * y3);
            into.Add(matrix.Apply(ux, uy));
        }
    }

    private static void CompositeFill(RgbaBitmap target, byte[] coverage, float r, float g, float b, float alpha)
    {
        float[] px = target.Pixels;
        for (int i = 0; i < coverage.Length; i++)
        {
            float cov = coverage[i] / 255f;
            if (cov <= 0)
            {
                continue;
            }

            // Per-pixel source alpha is coverage times paint opacity; uncovered pixels were
            // skipped above.
            float a = cov * alpha;
            int j = i * 4;
            BlendOver(px, j, r, g, b, a);
        }
    }

    /// <summary>
    /// Source-over-Komposition einer Zwischenfläche über die Zielfläche, jedes Pixel mit der Gruppen-Opazität gewichtet.
    /// </summary>
    /// <param name="target">Existing target bitmap to composite the raster output onto.</param>
    /// <param name="src">Die zu überblendende Zwischenfläche.</param>
    /// <param name="opacity">Opazität der Gruppe.</param>
    private static void BlendBufferOver(RgbaBitmap target, RgbaBitmap src, float opacity)
    {
        float[] px = target.Pixels;
        float[] sp = src.Pixels;
        for (int i = 0; i < px.Length; i += 4)
        {
            // The buffer's own alpha scaled by the group opacity becomes the source alpha; the
            // colour channels are used as stored because the buffer holds straight, not
            // premultiplied, colour.
            float sa = sp[i + 3] * opacity;
            if (sa <= 0)
            {
                continue;
            }

            BlendOver(px, i, sp[i], sp[i + 1], sp[i + 2], sa);
        }
    }

    /// <summary>
    /// Straight-alpha source-over: the new colour is the alpha-weighted mix divided by the new
    /// alpha, so stored colours stay non-premultiplied. Example: red at alpha 0.5 over opaque white
    /// gives alpha 1 and colour (1, 0.5, 0.5).
    /// </summary>
    private static void BlendOver(float[] px, int j, float r, float g, float b, float srcA)
    {
        float dstA = px[j + 3];
        float outA = srcA + (dstA * (1 - srcA));
        // With both alphas zero the division would fail, so the pixel is left unchanged.
        if (outA <= 0)
        {
            return;
        }

        px[j] = ((r * srcA) + (px[j] * dstA * (1 - srcA))) / outA;
        px[j + 1] = ((g * srcA) + (px[j + 1] * dstA * (1 - srcA))) / outA;
        px[j + 2] = ((b * srcA) + (px[j + 2] * dstA * (1 - srcA))) / outA;
        px[j + 3] = outA;
    }

    /// <summary>
    /// Nested svg elements are walked as plain groups here, without applying a viewBox of their
    /// own.
    /// </summary>
    private static bool IsContainer(string name) => name is "g" or "svg" or "a";

    /// <summary>
    /// Only the display attribute is compared, ignoring case.
    /// </summary>
    private static bool IsDisplayNone(SvgElement element) =>
        string.Equals(element.Attribute("display"), "none", StringComparison.OrdinalIgnoreCase);

    private static void IndexById(SvgElement element, Dictionary<string, SvgElement> byId)
    {
        string? id = element.Attribute("id");
        if (id != null && id.Length > 0)
        {
            // TryAdd keeps the first element with a given id in pre-order, so later duplicates are
            // never reached through href or paint references; empty ids are not indexed.
            byId.TryAdd(id, element);
        }

        foreach (SvgElement child in element.Children)
        {
            if (child.Name != "#text")
            {
                IndexById(child, byId);
            }
        }
    }

    /// <summary>
    /// Sammelt den Inhalt aller <c>style</c>-Elemente und parst ihn zu einem gemeinsamen Stylesheet;
    /// ohne <c>style</c>-Elemente das leere Stylesheet.
    /// </summary>
    /// <param name="root">Das Wurzelelement des Dokuments.</param>
    /// <returns>Das gesammelte Stylesheet.</returns>
    private static CssStylesheet CollectStylesheet(SvgElement root)
    {
        void Collect(SvgElement element, List<string> blocks)
        {
            // Style elements are found at any depth, and their text is collected in document
            // order, so later blocks appear later in the joined sheet.
            if (element.Name == "style")
            {
                blocks.Add(element.Text);
            }

            foreach (SvgElement child in element.Children)
            {
                if (child.Name != "#text")
                {
                    Collect(child, blocks);
                }
            }
        }

        List<string> blocks = new List<string>();
        Collect(root, blocks);
        // All blocks are parsed as one sheet under the default CSS limits; with none found, the
        // empty sheet is returned without parsing.
        return blocks.Count == 0 ? CssStylesheet.Empty : CssParser.Parse(string.Join("\n", blocks), CssLimits.Default);
    }

    /// <summary>
    /// Bestimmt das Nutzerkoordinatenfeld aus <c>viewBox</c> oder sonst aus <c>width</c>/<c>height</c>
    /// des Wurzelelements, ersatzweise aus der Pixelgröße.
    /// </summary>
    /// <param name="root">Das Wurzelelement des Dokuments.</param>
    /// <returns>Ursprung und Größe des Nutzerkoordinatenfelds.</returns>
    private static (double OriginX, double OriginY, double Width, double Height) ViewBox(
        SvgElement root, int pixelWidth, int pixelHeight)
    {
        string? viewBox = root.Attribute("viewBox");
        // A viewBox is used only if it yields four numbers with positive width and height;
        // otherwise the root's width and height are used, and the pixel size wherever either is
        // not positive.
        if (!string.IsNullOrWhiteSpace(viewBox))
        {
            SvgNumberScanner scanner = new SvgNumberScanner(viewBox.AsSpan());
            if (scanner.TryReadNumber(out double x) && scanner.TryReadNumber(out double y) &&
                scanner.TryReadNumber(out double w) && scanner.TryReadNumber(out double h) &&
                w > 0 && h > 0)
            {
                return (x, y, w, h);
            }
        }

        double rootWidth = SvgLength.ParseUserUnitsOrDefault(root.Attribute("width"), 0, pixelWidth);
        double rootHeight = SvgLength.ParseUserUnitsOrDefault(root.Attribute("height"), 0, pixelHeight);
        return (0, 0, rootWidth > 0 ? rootWidth : pixelWidth, rootHeight > 0 ? rootHeight : pixelHeight);
    }

    /// <summary>
    /// Raster-Kontext: die Grenzen, die Element-Lookup-Tabelle (<c>use</c>, Farbverläufe), das gesammelte Stylesheet
    /// und die Größe des Ansichtsfelds (Nutzereinheiten).
    /// </summary>
    /// <param name="Limits">Resource limit enforcement for SVG parsing, rendering, and measurement.</param>
    /// <param name="ById">Elemente des Dokuments nach ihrer id.</param>
    /// <param name="Stylesheet">Existing stylesheet value.</param>
    /// <param name="ViewportWidth">Breite des Ansichtsfelds in Nutzereinheiten.</param>
    /// <param name="ViewportHeight">Höhe des Ansichtsfelds in Nutzereinheiten.</param>
    /// <param name="EmbeddedFontResolver">Liefert zu einer Schriftfamilie die eingebettete Schrift für Text oder null.</param>
    public sealed record RasterContext(
        SvgLimits Limits,
        IReadOnlyDictionary<string, SvgElement> ById,
        CssStylesheet Stylesheet,
        double ViewportWidth = 0,
        double ViewportHeight = 0,
        Func<string, TrueTypeFont?>? EmbeddedFontResolver = null);
}

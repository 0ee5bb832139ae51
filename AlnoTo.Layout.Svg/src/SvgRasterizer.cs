/*
 * Renders SVG markup, or an already-parsed SVG subtree, into an RgbaBitmap of float RGBA pixels.
 * RasterizeDocument loads the XML, indexes every id, and joins all style elements into one
 * stylesheet. It then maps the viewBox onto the pixel grid and passes a shared RasterContext down
 * a recursive DrawElement walk. That walk sends containers, use references, text and other shapes
 * each to their own drawing path. Shapes are flattened to polygons in pixel space, filled into a
 * full-canvas byte coverage mask by GlyphRasterizer.Fill, and blended with a flat color or a
 * gradient sampler. The one state shared between calls is a per-context element counter, which
 * caps how much any run over the same RasterContext instance may draw.
 */
namespace AlnoTo.Layout.Svg
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using AlnoTo.Fonts;
    using AlnoTo.Grafik;
    using AlnoTo.Html.Css;

    // SVG static renderer.
    public static class SvgRasterizer
    {
        /// <summary>
        /// Element counter kept per RasterContext instance. ConditionalWeakTable keys on object
        /// identity, so the count lasts as long as the context object does. Every DrawElement call
        /// given that context shares it, including separate RasterizeSubtree calls that reuse the
        /// context. StrongBox lets the int be incremented in place.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RasterContext, System.Runtime.CompilerServices.StrongBox<int>> DrawnElements = new();

        public static RgbaBitmap RasterizeDocument(System.ReadOnlyMemory<byte> svgBytes, int pixelWidth, int pixelHeight)
        {
            // Both sizes must be positive; the check runs before any parsing, so bad sizes never
            // reach the loader.
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pixelWidth));
            }

            // A fresh SvgLimits per call; the loader, SvgShapes.Build and the depth and element
            // caps in DrawElement all read this same instance.
            SvgLimits limits = new();
            SvgElement root = SvgXmlLoader.Load(svgBytes, limits);

            // Ordinal comparison makes ids case-sensitive. IndexIds uses TryAdd, so the first
            // element with a given id in document order wins.
            Dictionary<string, SvgElement> byId = new(StringComparer.Ordinal);
            IndexIds(root, byId);

            // The stylesheet must exist before the root style is built, since SvgStyle.Inherit
            // takes it to resolve the root and every descendant.
            CssStylesheet stylesheet = CollectStylesheet(root);
            (double vbX, double vbY, double vbW, double vbH) = ResolveViewport(root, pixelWidth, pixelHeight);

            // viewBox → pixel space mapping.
            double scaleX = pixelWidth / vbW;
            // Each axis is scaled on its own, so aspect ratio is not preserved. For example,
            // viewBox 0 0 100 50 on a 200x200 bitmap gives scaleX 2 and scaleY 4. ResolveViewport
            // only returns positive widths and heights, so neither division is by zero.
            double scaleY = pixelHeight / vbH;
            // The translation moves the viewBox origin to pixel (0,0). For example, viewBox -10
            // -10 20 20 at 100x100 gives scale 5 and offset (50,50), so user point (-10,-10) lands
            // on pixel (0,0).
            SvgMatrix toPixel = new(scaleX, 0, 0, scaleY, -vbX * scaleX, -vbY * scaleY);

            // The viewport size is kept in user units for gradient resolution. No font resolver is
            // passed, so text elements draw nothing on this path.
            RasterContext ctx = new(limits, byId, stylesheet, vbW, vbH);
            RgbaBitmap bitmap = new(pixelWidth, pixelHeight);
            SvgStyle rootStyle = SvgStyle.Initial.Inherit(root, stylesheet);
            // The root starts at depth 0; each container child and each use reference adds one
            // level.
            DrawElement(ctx, bitmap, root, rootStyle, toPixel, depth: 0);
            return bitmap;
        }

        /// <summary>
        /// The caller supplies the style, the matrix and the context. Negative sizes are clamped to
        /// an empty bitmap. The draw counter continues from any earlier calls made with the same
        /// context.
        /// </summary>
        public static RgbaBitmap RasterizeSubtree(SvgElement element, SvgStyle style, SvgMatrix userToPixel, int pixelWidth, int pixelHeight, RasterContext context)
        {
            ArgumentNullException.ThrowIfNull(element);
            ArgumentNullException.ThrowIfNull(context);
            RgbaBitmap bitmap = new(Math.Max(0, pixelWidth), Math.Max(0, pixelHeight));
            DrawElement(context, bitmap, element, style, userToPixel, depth: 0);
            return bitmap;
        }

        static void DrawElement(RasterContext ctx, RgbaBitmap canvas, SvgElement element, SvgStyle style, SvgMatrix userToPixel, int depth)
        {
            // The comparison is strict, so an element exactly at MaxDepth is still drawn and only
            // deeper ones are skipped.
            if (depth > ctx.Limits.MaxDepth)
            {
                // Depth limit exceeded — skip the subtree.
                return;
            }

            // Copies made by nested use references count too; past MaxDrawnElements nothing more is drawn.
            if (++DrawnElements.GetValue(ctx, _ => new()).Value > ctx.Limits.MaxDrawnElements)
            {
                return;
            }

            // The counter above is bumped before this check, so hidden and display:none elements
            // still use up the MaxDrawnElements budget.
            if (!style.Visible || IsNonRendering(element))
            {
                // display:none / invisible elements render nothing.
                return;
            }

            // The element's own transform is combined with the incoming matrix. The result is
            // handed to children and use targets, so nested transforms accumulate down the tree.
            SvgMatrix ownTransform = SvgTransformParser.Parse(element.Attribute("transform"));
            SvgMatrix toPixel = userToPixel.Concat(ownTransform);
            // A non-finite matrix, such as one holding NaN or infinity from a degenerate
            // transform, drops the element and its whole subtree.
            if (!toPixel.IsFinite)
            {
                return;
            }

            // Containers are tested before the switch, so svg, g and a never reach the use, text
            // or geometry paths.
            if (IsContainer(element.Name))
            {
                DrawContainer(ctx, canvas, element, style, toPixel, depth);
                return;
            }

            switch (element.Name)
            {
                case "use":
                    DrawUse(ctx, canvas, element, style, toPixel, depth);
                    break;
                case "text":
                    DrawText(ctx, canvas, element, style, toPixel);
                    break;
                // Any other name goes to geometry, which draws only when SvgShapes.Build yields a
                // shape for it.
                default:
                    DrawGeometry(ctx, canvas, element, style, toPixel);
                    break;
            }
        }

        static void DrawContainer(RasterContext ctx, RgbaBitmap canvas, SvgElement element, SvgStyle style, SvgMatrix toPixel, int depth)
        {
            double opacity = style.Opacity;
            // Below full opacity, children are drawn into an offscreen layer at full strength, and
            // the layer is blended into the canvas once. Overlapping children therefore do not
            // show through each other. At opacity 1 they draw straight onto the canvas.
            RgbaBitmap target = opacity < 1 ? new RgbaBitmap(canvas.Width, canvas.Height) : canvas;
            foreach (SvgElement child in element.Children)
            {
                // Children of defs are not drawn in place. Their ids were already indexed, so use
                // references and paint references can still reach them.
                if (child.Name == "defs")
                {
                    continue;
                }
                // Each child inherits from this container's style and is drawn one level deeper
                // with the container's accumulated matrix.
                DrawElement(ctx, target, child, style.Inherit(child, ctx.Stylesheet), toPixel, depth + 1);
            }

            if (opacity < 1)
            {
                // At opacity 0, every layer pixel is skipped inside CompositeInto, so the group
                // leaves the canvas unchanged.
                CompositeInto(canvas, target, (float)opacity);
            }
        }

        static void DrawUse(RasterContext ctx, RgbaBitmap canvas, SvgElement element, SvgStyle style, SvgMatrix toPixel, int depth)
        {
            // A plain href attribute takes precedence over xlink:href when both are present.
            string? reference = element.Attribute("href") ?? element.Attribute("xlink:href");
            // Only local references are followed: a '#' plus at least one character naming an
            // indexed id. For example, "#a" looks up "a". A missing id or an external reference
            // draws nothing.
            if (reference == null || reference.Length <= 1 || !reference.StartsWith('#') || !ctx.ById.TryGetValue(reference[1..], out SvgElement? target))
            {
                return;
            }

            // Omitted x and y default to 0, which makes the translation below an identity.
            double x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
            double y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
            // toPixel already holds the use element's own transform, so the x/y offset is applied
            // inside it.
            SvgMatrix toPixelTarget = toPixel.Concat(SvgMatrix.Translate(x, y));
            // The target inherits from the use element's style rather than its own parent's, and
            // its own transform is applied again by DrawElement. Self-referencing chains end when
            // MaxDepth or MaxDrawnElements is reached.
            DrawElement(ctx, canvas, target, style.Inherit(target, ctx.Stylesheet), toPixelTarget, depth + 1);
        }

        static void DrawText(RasterContext ctx, RgbaBitmap canvas, SvgElement element, SvgStyle style, SvgMatrix toPixel)
        {
            // Fonts come only from the context's resolver, keyed by the font-family value. A
            // missing resolver or an unmapped family means the text is not drawn.
            TrueTypeFont? font = ctx.EmbeddedFontResolver?.Invoke(style.FontFamily);
            if (font is null)
            {
                return; // no resolver or unmapped family
            }

            SvgPaint paint = style.ResolvedFill;
            double fillAlpha = style.EffectiveFillAlpha;
            if (fillAlpha <= 0 || paint.Kind != SvgPaintKind.Color)
            {
                return; // only flat color fills are drawn for text
            }

            string text = FlattenText(element);
            if (text.Length == 0)
            {
                return;
            }

            double fontSize = style.FontSize;
            // A non-positive UnitsPerEm falls back to 1000, so the advance divisions below never
            // divide by zero.
            int unitsPerEm = font.UnitsPerEm <= 0 ? 1000 : font.UnitsPerEm;
            double x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
            double y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);

            // The whole run's width in user units is needed before drawing, to place the anchor.
            // For example, three glyphs of advance 500 at 1000 units per em and font size 20 give
            // 30. A middle anchor at x=100 then starts the pen at 85.
            double totalAdvance = 0;
            foreach (Rune rune in text.EnumerateRunes())
            {
                totalAdvance += font.AdvanceWidth(font.GidForCodepoint(rune.Value)) / (double)unitsPerEm * fontSize;
            }

            double penX = style.TextAnchor switch
            {
                SvgTextAnchor.Middle => x - (totalAdvance / 2),
                SvgTextAnchor.End => x - totalAdvance,
                _ => x,
            };

            // The square root of the absolute determinant is the geometric-mean scale of the
            // matrix. For example, a scale of 2 in x and 8 in y gives a determinant of 16 and 4
            // pixels per unit. Glyphs are rasterized upright at that size, and rotation or skew
            // only moves the pen positions.
            double pixelsPerUnit = Math.Sqrt(Math.Abs((toPixel.M11 * toPixel.M22) - (toPixel.M12 * toPixel.M21)));
            double pixelSize = fontSize * pixelsPerUnit;
            // Text that would be smaller than half a pixel is skipped entirely.
            if (pixelSize < 0.5)
            {
                return;
            }

            foreach (Rune rune in text.EnumerateRunes())
            {
                int gid = font.GidForCodepoint(rune.Value);
                (double px, double py) = toPixel.Apply(penX, y);
                GlyphBitmap glyphBitmap = GlyphRasterizer.Rasterize(font, gid, pixelSize, flipY: false);
                DrawGlyphBitmap(canvas, glyphBitmap, px, py, (float)paint.Red, (float)paint.Green, (float)paint.Blue, (float)fillAlpha);
                // The pen advances in user units, using the same formula as the totalAdvance pass,
                // so anchoring and placement agree.
                penX += font.AdvanceWidth(gid) / (double)unitsPerEm * fontSize;
            }
        }

        static void DrawGlyphBitmap(RgbaBitmap canvas, GlyphBitmap glyphBitmap, double originX, double originY, float red, float green, float blue, float opacity)
        {
            // The origin is rounded to whole pixels. Left shifts right from it, and Top is
            // measured upward from the baseline, hence the subtraction. For example, origin (10.4,
            // 50.6) with Left 1 and Top 12 gives a top-left of (11, 39).
            int destinationX0 = (int)Math.Round(originX) + glyphBitmap.Left;
            int destinationY0 = (int)Math.Round(originY) - glyphBitmap.Top;
            float[] canvasPixels = canvas.Pixels;
            for (int glyphRow = 0; glyphRow < glyphBitmap.Height; glyphRow++)
            {
                int row = destinationY0 + glyphRow;
                // Clipping is done per row and per column, so glyphs partly off the canvas still
                // draw their visible part.
                if (row < 0 || row >= canvas.Height)
                {
                    continue;
                }

                for (int column = 0; column < glyphBitmap.Width; column++)
                {
                    int x = destinationX0 + column;
                    if (x < 0 || x >= canvas.Width)
                    {
                        continue;
                    }

                    // Coverage is one byte per glyph pixel in row-major order. It is scaled to
                    // 0..1 and then by the fill alpha.
                    float coverage = glyphBitmap.Coverage[(glyphRow * glyphBitmap.Width) + column] / 255f * opacity;
                    if (coverage <= 0)
                    {
                        continue;
                    }

                    // Each canvas pixel holds four consecutive floats, so the pixel index is
                    // multiplied by 4.
                    PremultipliedSourceOver(canvasPixels, ((row * canvas.Width) + x) * 4, red, green, blue, coverage);
                }
            }
        }

        static string FlattenText(SvgElement element)
        {
            TextBuilder holder;
            // The holder struct is passed by ref into the recursion, and every level appends to
            // this one StringBuilder.
            holder.Builder = new StringBuilder();
            // Text nodes are taken, and tspan descendants are walked.
            AppendText(element, ref holder);
            return holder.Builder.ToString();
        }

        static void AppendText(SvgElement element, ref TextBuilder holder)
        {
            foreach (SvgElement child in element.Children)
            {
                // Text nodes directly under the element or under any depth of nested tspan are
                // appended as-is, with no whitespace changes. Content inside any other child
                // element is left out.
                if (child.Name == SvgElement.TextNodeName)
                {
                    holder.Builder.Append(child.Text);
                }
                else if (child.Name == "tspan")
                {
                    AppendText(child, ref holder);
                }
            }
        }

        static void DrawGeometry(RasterContext ctx, RgbaBitmap canvas, SvgElement element, SvgStyle style, SvgMatrix toPixel)
        {
            // A null result means there is nothing to draw, and neither fill nor stroke runs.
            SvgShape? shape = SvgShapes.Build(element, ctx.Limits);
            if (shape is not { } buildShape)
            {
                return;
            }

            // The fill is drawn before the stroke, so the stroke lands on top. Shapes marked
            // non-fillable get only a stroke.
            if (buildShape.Fillable)
            {
                DrawFill(ctx, canvas, buildShape, style, toPixel);
            }

            DrawStroke(ctx, canvas, buildShape, style, toPixel);
        }

        static void DrawFill(RasterContext ctx, RgbaBitmap canvas, SvgShape shape, SvgStyle style, SvgMatrix toPixel)
        {
            SvgPaint paint = style.ResolvedFill;
            double fillAlpha = style.EffectiveFillAlpha;
            // Only flat colors and references pass; any other paint kind, or a zero effective
            // alpha, draws no fill.
            if (fillAlpha <= 0 || (paint.Kind != SvgPaintKind.Color && paint.Kind != SvgPaintKind.Reference))
            {
                return;
            }

            // These contours are already in pixel space, unlike the stroke path, which builds its
            // outline in user space first.
            List<(double X, double Y)[]> contours = FillContours(shape, toPixel);
            if (contours.Count == 0)
            {
                return;
            }

            // The mask covers the full canvas with one byte per pixel. It is computed once and
            // then used by the gradient or flat-color compositing below. The last argument picks
            // even-odd or nonzero filling.
            byte[] coverage = GlyphRasterizer.Fill(contours, canvas.Width, canvas.Height, 0, 0, style.FillEvenOdd);

            // Gradient fill: the shape's bounding box is the object basis. Falls through to the flat
            // color below when inapplicable.
            if (TryResolveGradientFill(ctx, paint, shape, toPixel, out SvgGradientSampler? sampler, out SvgMatrix toObject))
            {
                CompositeGradientCoverage(canvas, coverage, sampler!, toObject, (float)fillAlpha);
                return;
            }

            // A reference that did not resolve to a usable gradient stops here, so such a fill
            // draws nothing rather than falling back to a color.
            if (paint.Kind != SvgPaintKind.Color)
            {
                return;
            }

            CompositeCoverage(canvas, coverage, (float)paint.Red, (float)paint.Green, (float)paint.Blue, (float)fillAlpha);
        }

        /// <summary>
        /// Every failed step returns false with sampler null, so callers must check the result
        /// before using the outputs.
        /// </summary>
        static bool TryResolveGradientFill(RasterContext ctx, SvgPaint paint, SvgShape shape, SvgMatrix toPixel, out SvgGradientSampler? sampler, out SvgMatrix toObject)
        {
            sampler = null;
            toObject = default;
            if (paint.Kind != SvgPaintKind.Reference)
            {
                return false;
            }

            // The paint's reference id is looked up in the same id index that use elements rely
            // on.
            if (paint.ReferenceId is not string id || !ctx.ById.TryGetValue(id, out SvgElement? reference))
            {
                return false;
            }

            // Only the two gradient element names are accepted; any other referenced element is
            // treated as unusable.
            if (reference.Name != "linearGradient" && reference.Name != "radialGradient")
            {
                return false;
            }

            // The bounding box is taken in the shape's user coordinates, before any transform; a
            // null box rejects the gradient.
            if (SvgBoundingBox.ComputeBounds(shape) is not (double left, double top, double width, double height))
            {
                return false;
            }

            // The inverse matrix carries pixel centers back to the shape's user space; a matrix
            // that cannot be inverted rejects the gradient.
            if (!toPixel.TryInvert(out toObject))
            {
                return false;
            }

            // Resolve receives the id index so gradients can draw on other indexed elements. The
            // sampler is given the viewport size and the bounding box, and a null sampler still
            // counts as failure.
            sampler = SvgGradient.Resolve(reference, ctx.ById).BuildSampler(ctx.ViewportWidth, ctx.ViewportHeight, (left, top, width, height));
            return sampler != null;
        }

        static void CompositeGradientCoverage(RgbaBitmap canvas, byte[] coverage, SvgGradientSampler sampler, SvgMatrix toObject, float alpha)
        {
            float[] pixels = canvas.Pixels;
            int width = canvas.Width;
            for (int index = 0; index < coverage.Length; index++)
            {
                // The coverage array is the same size and order as the canvas, so index alone
                // identifies the pixel.
                float cover = coverage[index] / 255f;
                if (cover <= 0)
                {
                    continue;
                }

                // bitmap is full-canvas (x,y) → pixel (x+0.5, y+0.5) → object space → color.
                int pixelX = index % width;
                // For example, with width 100, index 250 is pixel (50, 2). It is sampled at its
                // center (50.5, 2.5) after mapping back through toObject.
                int pixelY = index / width;
                (double objectX, double objectY) = toObject.Apply(pixelX + 0.5, pixelY + 0.5);
                (float red, float green, float blue, float gradientAlpha) = sampler.ColorAt(objectX, objectY);
                // Mask coverage, paint alpha and the gradient's own alpha multiply together; a
                // product of zero or less skips the pixel.
                float effective = cover * alpha * gradientAlpha;
                if (effective <= 0)
                {
                    continue;
                }

                PremultipliedSourceOver(pixels, index * 4, red, green, blue, effective);
            }
        }

        static void DrawStroke(RasterContext ctx, RgbaBitmap canvas, SvgShape shape, SvgStyle style, SvgMatrix toPixel)
        {
            SvgPaint paint = style.ResolvedStroke;
            double strokeAlpha = style.EffectiveStrokeAlpha;
            // Stroke width is in user units. The outline is built before the transform, so a
            // non-uniform scale stretches the stroke along with the shape.
            double lineWidth = style.StrokeWidth;
            if (strokeAlpha <= 0 || lineWidth <= 0 || (paint.Kind != SvgPaintKind.Color && paint.Kind != SvgPaintKind.Reference))
            {
                return;
            }

            // Stroke contours stay in user space so their offsets use the untransformed width.
            List<(List<(double X, double Y)> Points, bool Closed)> contours = FlattenForStroke(shape);
            if (contours.Count == 0)
            {
                return;
            }

            double halfWidth = lineWidth / 2;
            List<(double X, double Y)[]> pieces = [];
            foreach ((List<(double X, double Y)> raw, bool closed) in contours)
            {
                // Pieces from every subpath go into one list and are filled together as a single
                // mask.
                BuildStrokePieces(raw, closed, halfWidth, style.LineCap, pieces);
            }

            if (pieces.Count == 0)
            {
                return;
            }

            List<(double X, double Y)[]> transformed = new(pieces.Count);
            foreach ((double X, double Y)[] piece in pieces)
            {
                (double X, double Y)[] t = new (double X, double Y)[piece.Length];
                for (int index = 0; index < piece.Length; index++)
                {
                    t[index] = toPixel.Apply(piece[index].X, piece[index].Y);
                }

                // A transform with a negative determinant flips winding. Making every piece the
                // same orientation lets overlapping rectangles and joins add up under the nonzero
                // fill below instead of cancelling to holes.
                EnsureCounterClockwise(t);
                transformed.Add(t);
            }

            // Nonzero filling (false) merges all the overlapping pieces into one solid stroke
            // shape.
            byte[] coverage = GlyphRasterizer.Fill(transformed, canvas.Width, canvas.Height, 0, 0, false);

            // Gradient stroke: strokes share the object bounding box basis. Falls through to the flat
            // color below when inapplicable.
            if (TryResolveGradientFill(ctx, paint, shape, toPixel, out SvgGradientSampler? sampler, out SvgMatrix toObject))
            {
                CompositeGradientCoverage(canvas, coverage, sampler!, toObject, (float)strokeAlpha);
                return;
            }

            if (paint.Kind != SvgPaintKind.Color)
            {
                return;
            }

            CompositeCoverage(canvas, coverage, (float)paint.Red, (float)paint.Green, (float)paint.Blue, (float)strokeAlpha);
        }

        /// <summary>
        /// The stroke is built as a union of simple polygons: one rectangle per segment, and a
        /// 16-sided disk at each join and at round caps. Square caps lengthen the end segments
        /// instead. Every join is therefore drawn round.
        /// </summary>
        static void BuildStrokePieces(List<(double X, double Y)> raw, bool closed, double halfWidth, LineCap lineCap, List<(double X, double Y)[]> pieces)
        {
            List<(double X, double Y)> p = new();
            foreach ((double X, double Y) point in raw)
            {
                // Consecutive points closer than 1e-6 (squared distance 1e-12) are merged, so no
                // segment has a near-zero direction.
                if (p.Count == 0 || Distance2(p[^1], point) > 1e-12)
                {
                    p.Add(point);
                }
            }

            // A closed contour that repeats its start point at the end loses that copy, so the
            // wrap-around edge added below is not zero length.
            if (closed && p.Count > 1 && Distance2(p[0], p[^1]) <= 1e-12)
            {
                p.RemoveAt(p.Count - 1);
            }

            if (p.Count == 0)
            {
                return;
            }

            // A lone point draws a dot only with round caps; butt and square caps draw nothing.
            if (p.Count == 1)
            {
                if (lineCap == LineCap.Round)
                {
                    pieces.Add(Polygon(p[0], halfWidth));
                }

                return;
            }

            // Segment rectangles.
            int lastEdge = closed ? p.Count : p.Count - 1;
            for (int edge = 0; edge < lastEdge; edge++)
            {
                (double X, double Y) a = p[edge];
                (double X, double Y) b = p[(edge + 1) % p.Count];
                double deltaX = b.X - a.X;
                double deltaY = b.Y - a.Y;
                double length = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
                if (length < 1e-9)
                {
                    continue; // zero-length segment contributes nothing
                }

                // normalX and normalY are the unit direction; the offset is that direction turned
                // 90 degrees and scaled to half the width. For example, segment (0,0) to (10,0)
                // with halfWidth 2 gives offset (0,2) and corners (0,2), (10,2), (10,-2), (0,-2).
                double normalX = deltaX / length;
                double normalY = deltaY / length;
                double offsetX = -normalY * halfWidth;
                double offsetY = normalX * halfWidth;

                // Square caps push the first segment's start back and the last segment's end
                // forward by halfWidth. In the example above the ends move to x=-2 and x=12. A
                // single-segment path gets both extensions.
                if (!closed && lineCap == LineCap.Square)
                {
                    if (edge == 0)
                    {
                        a = (a.X - (normalX * halfWidth), a.Y - (normalY * halfWidth));
                    }

                    if (edge == lastEdge - 1)
                    {
                        b = (b.X + (normalX * halfWidth), b.Y + (normalY * halfWidth));
                    }
                }

                pieces.Add(new (double X, double Y)[]
                {
                    (a.X + offsetX, a.Y + offsetY),
                    (b.X + offsetX, b.Y + offsetY),
                    (b.X - offsetX, b.Y - offsetY),
                    (a.X - offsetX, a.Y - offsetY),
                });
            }

            // Joins: regular polygons at each interior vertex.
            int joinStart = closed ? 0 : 1;
            int joinEnd = closed ? p.Count - 1 : p.Count - 2;
            for (int joint = joinStart; joint <= joinEnd; joint++)
            {
                pieces.Add(Polygon(p[joint], halfWidth));
            }

            // Round caps put a full disk on both open ends, and the rectangles cover the other
            // half of each disk.
            if (!closed && lineCap == LineCap.Round)
            {
                pieces.Add(Polygon(p[0], halfWidth));
                pieces.Add(Polygon(p[^1], halfWidth));
            }
        }

        /// <summary>
        /// The 16 vertices are spaced every 22.5 degrees at increasing angle, so each disk is wound
        /// the same way. They lie on the circle, so the polygon sits slightly inside the true round
        /// shape.
        /// </summary>
        static (double X, double Y)[] Polygon((double X, double Y) center, double radius)
        {
            const int Segments = 16;
            (double X, double Y)[] polygon = new (double X, double Y)[Segments];
            for (int index = 0; index < Segments; index++)
            {
                double angle = 2 * Math.PI * index / Segments;
                polygon[index] = (center.X + (radius * Math.Cos(angle)), center.Y + (radius * Math.Sin(angle)));
            }

            return polygon;
        }

        /// <summary>
        /// The squared distance avoids a square root; callers compare it against squared
        /// thresholds.
        /// </summary>
        static double Distance2((double X, double Y) a, (double X, double Y) b)
        {
            double deltaX = a.X - b.X;
            double deltaY = a.Y - b.Y;
            return (deltaX * deltaX) + (deltaY * deltaY);
        }

        static void EnsureCounterClockwise((double X, double Y)[] contour)
        {
            double signedArea = 0;
            for (int index = 0; index < contour.Length; index++)
            {
                (double X, double Y) a = contour[index];
                (double X, double Y) b = contour[(index + 1) % contour.Length];
                // The shoelace sum gives twice the signed area. A negative total means the
                // opposite winding, and reversing the array makes every piece positive.
                signedArea += (a.X * b.Y) - (b.X * a.Y);
            }

            if (signedArea < 0)
            {
                Array.Reverse(contour);
            }
        }

        static List<(List<(double X, double Y)> Points, bool Closed)> FlattenForStroke(SvgShape shape)
        {
            StrokeBuilder holder = default;
            holder.Strokes = [];
            // A rectangle shape skips segment walking and becomes one closed contour of its four
            // corners, in user space.
            if (shape.Rectangle is var rectangle and not null)
            {
                (double left, double top, double width, double height) = rectangle.Value;
                List<(double X, double Y)> corners = [(left, top), (left + width, top), (left + width, top + height), (left, top + height)];
                holder.Strokes.Add((corners, true));
                return holder.Strokes;
            }

            holder.CurrentPoints = [];
            double currentX = 0, currentY = 0, subpathStartX = 0, subpathStartY = 0;
            foreach (SvgPathSegment segment in shape.Segments)
            {
                switch (segment.Kind)
                {
                    case SvgSegmentKind.MoveTo:
                        // A new MoveTo ends the current subpath as open before starting the next
                        // one from the new point.
                        if (holder.CurrentPoints.Count > 0)
                        {
                            Flush(false, ref holder);
                        }
                        currentX = subpathStartX = segment.X;
                        currentY = subpathStartY = segment.Y;
                        holder.CurrentPoints.Add((currentX, currentY));
                        break;
                    case SvgSegmentKind.LineTo:
                        currentX = segment.X;
                        currentY = segment.Y;
                        holder.CurrentPoints.Add((currentX, currentY));
                        break;
                    case SvgSegmentKind.Cubic:
                        // The curve starts at the current point; its flattened points go straight
                        // into the open contour, and the current point moves to the curve's end.
                        FlattenBezier(holder.CurrentPoints, currentX, currentY, segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                        currentX = segment.X;
                        currentY = segment.Y;
                        break;
                    // CloseTo adds no point back to the start. The contour is flushed as closed,
                    // and BuildStrokePieces adds the wrap-around edge.
                    case SvgSegmentKind.CloseTo:
                        currentX = subpathStartX;
                        currentY = subpathStartY;
                        Flush(true, ref holder);
                        break;
                }
            }

            // A trailing subpath without CloseTo is stroked as open.
            if (holder.CurrentPoints.Count > 0)
            {
                Flush(false, ref holder);
            }
            return holder.Strokes;
        }

        static void Flush(bool closed, ref StrokeBuilder holder)
        {
            // Contours with even one point are kept, so an isolated MoveTo can still become a
            // round-cap dot.
            if (holder.CurrentPoints.Count >= 1)
            {
                holder.Strokes.Add((holder.CurrentPoints, closed));
            }

            // A new list is assigned rather than cleared, so the list just handed to Strokes is
            // not changed afterwards.
            holder.CurrentPoints = [];
        }

        static void FlattenBezier(List<(double X, double Y)> into, double p0x, double p0y, double p1x, double p1y, double p2x, double p2y, double p3x, double p3y)
        {
            const int Steps = 24;
            for (int step = 1; step <= Steps; step++)
            {
                // t runs from 1/24 to 1, so the start point is never repeated and t=1 lands
                // exactly on the end point. For example, at t=0.5 the four weights are 1/8, 3/8,
                // 3/8 and 1/8.
                double t = (double)step / Steps;
                double inverse = 1 - t;
                double a = inverse * inverse * inverse;
                double b = 3 * inverse * inverse * t;
                double c = 3 * inverse * t * t;
                double d = t * t * t;
                into.Add((
                    (a * p0x) + (b * p1x) + (c * p2x) + (d * p3x),
                    (a * p0y) + (b * p1y) + (c * p2y) + (d * p3y)));
            }
        }

        /// <summary>
        /// Unlike FlattenForStroke, every point here is mapped to pixels as it is produced. Each
        /// subpath becomes one polygon, and CloseTo adds no point back to the start.
        /// </summary>
        static List<(double X, double Y)[]> FillContours(SvgShape shape, SvgMatrix toPixel)
        {
            PolygonBuilder holder = default;
            holder.Polygons = [];
            if (shape.Rectangle is var rectangle and not null)
            {
                (double left, double top, double width, double height) = rectangle.Value;
                holder.Polygons.Add([
                    toPixel.Apply(left, top),
                    toPixel.Apply(left + width, top),
                    toPixel.Apply(left + width, top + height),
                    toPixel.Apply(left, top + height),
                ]);
                return holder.Polygons;
            }

            holder.Points = [];
            double currentX = 0, currentY = 0, subpathStartX = 0, subpathStartY = 0;
            foreach (SvgPathSegment segment in shape.Segments)
            {
                switch (segment.Kind)
                {
                    case SvgSegmentKind.MoveTo:
                        // Flush drops lists with fewer than two points, so a MoveTo on an empty
                        // builder adds nothing.
                        Flush(ref holder);
                        currentX = segment.X;
                        currentY = segment.Y;
                        subpathStartX = currentX;
                        subpathStartY = currentY;
                        holder.Points.Add(toPixel.Apply(currentX, currentY));
                        break;
                    case SvgSegmentKind.LineTo:
                        currentX = segment.X;
                        currentY = segment.Y;
                        holder.Points.Add(toPixel.Apply(currentX, currentY));
                        break;
                    case SvgSegmentKind.Cubic:
                        FlattenBezier(holder.Points, toPixel, currentX, currentY, segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                        currentX = segment.X;
                        currentY = segment.Y;
                        break;
                    case SvgSegmentKind.CloseTo:
                        currentX = subpathStartX;
                        currentY = subpathStartY;
                        Flush(ref holder);
                        break;
                }
            }

            Flush(ref holder);
            return holder.Polygons;
        }

        static void Flush(ref PolygonBuilder holder)
        {
            // Subpaths with fewer than two points enclose no area and are left out of the fill.
            if (holder.Points.Count >= 2)
            {
                holder.Polygons.Add(holder.Points.ToArray());
            }

            holder.Points = [];
        }

        static void FlattenBezier(List<(double X, double Y)> into, SvgMatrix toPixel, double p0x, double p0y, double p1x, double p1y, double p2x, double p2y, double p3x, double p3y)
        {
            const int Steps = 24;
            for (int step = 1; step <= Steps; step++)
            {
                // Same Bernstein sampling as the stroke variant, but each point is passed through
                // toPixel before it is stored.
                double t = (double)step / Steps;
                double inverse = 1 - t;
                double a = inverse * inverse * inverse;
                double b = 3 * inverse * inverse * t;
                double c = 3 * inverse * t * t;
                double d = t * t * t;
                double x = (a * p0x) + (b * p1x) + (c * p2x) + (d * p3x);
                double y = (a * p0y) + (b * p1y) + (c * p2y) + (d * p3y);
                into.Add(toPixel.Apply(x, y));
            }
        }

        static void CompositeCoverage(RgbaBitmap target, byte[] coverage, float red, float green, float blue, float alpha)
        {
            float[] pixels = target.Pixels;
            for (int index = 0; index < coverage.Length; index++)
            {
                // The mask and the target share width and height, so index is both the mask
                // position and the pixel number.
                float cover = coverage[index] / 255f * alpha;
                if (cover <= 0)
                {
                    continue;
                }

                int off = index * 4;
                PremultipliedSourceOver(pixels, off, red, green, blue, cover);
            }
        }

        static void CompositeInto(RgbaBitmap target, RgbaBitmap source, float opacity)
        {
            float[] dest = target.Pixels;
            float[] src = source.Pixels;
            // The offscreen layer has the same size as the target, so both arrays are walked in
            // step, four floats at a time.
            for (int off = 0; off < dest.Length; off += 4)
            {
                // Container opacity composites the offscreen group, scaling its alpha.
                float srcAlpha = src[off + 3] * opacity;
                // Pixels the group never touched, or any pixel at opacity 0, are left unchanged.
                if (srcAlpha <= 0)
                {
                    continue;
                }

                PremultipliedSourceOver(dest, off, src[off], src[off + 1], src[off + 2], srcAlpha);
            }
        }

        static void PremultipliedSourceOver(float[] pixels, int off, float red, float green, float blue, float srcAlpha)
        {
            float dstAlpha = pixels[off + 3];
            // Standard source-over alpha. For example, source alpha 0.5 over destination alpha 1
            // gives 1.
            float outAlpha = srcAlpha + (dstAlpha * (1 - srcAlpha));
            if (outAlpha <= 0)
            {
                return;
            }

            // Each color channel is the alpha-weighted blend divided by the output alpha, so
            // stored channels are straight, not multiplied by alpha. For example, red at alpha 0.5
            // over opaque blue gives (0.5, 0, 0.5).
            pixels[off] = ((red * srcAlpha) + (pixels[off] * dstAlpha * (1 - srcAlpha))) / outAlpha;
            pixels[off + 1] = ((green * srcAlpha) + (pixels[off + 1] * dstAlpha * (1 - srcAlpha))) / outAlpha;
            pixels[off + 2] = ((blue * srcAlpha) + (pixels[off + 2] * dstAlpha * (1 - srcAlpha))) / outAlpha;
            pixels[off + 3] = outAlpha;
        }

        static bool IsContainer(string name)
        {
            // Only these three names have their children walked; any other element is drawn as a
            // use, text or geometry element.
            return name is "svg" or "g" or "a";
        }

        static bool IsNonRendering(SvgElement element)
        {
            // Only the display attribute is read here, compared without regard to case.
            return string.Equals(element.Attribute("display"), "none", StringComparison.OrdinalIgnoreCase);
        }

        static void IndexIds(SvgElement element, Dictionary<string, SvgElement> byId)
        {
            // Empty ids are ignored, and TryAdd keeps the first element that claimed an id in
            // preorder.
            if (element.Attribute("id") is string id && id.Length > 0)
            {
                byId.TryAdd(id, element);
            }

            // Subtrees under defs are indexed too: gradients and use targets usually sit there.
            foreach (SvgElement child in element.Children)
            {
                IndexIds(child, byId);
            }
        }

        static CssStylesheet CollectStylesheet(SvgElement root)
        {
            List<string> styleTexts = new();
            CollectStyleText(root, styleTexts);
            if (styleTexts.Count != 0)
            {
                // All style elements, those in defs included, are joined in document order and parsed once.
                return CssParser.Parse(string.Join("\n", styleTexts), CssLimits.Default, null, null);
            }

            // With no style elements the shared empty stylesheet is used and no parsing happens.
            return CssStylesheet.Empty;
        }

        static (double X, double Y, double Width, double Height) ResolveViewport(SvgElement root, int pixelWidth, int pixelHeight)
        {
            string? viewBox = root.Attribute("viewBox");
            if (!string.IsNullOrWhiteSpace(viewBox))
            {
                SvgNumberScanner scanner = new(viewBox.AsSpan());
                // All four numbers must parse and the size must be positive; otherwise the width
                // and height attributes are used instead.
                if (scanner.TryReadNumber(out double x) && scanner.TryReadNumber(out double y)
                    && scanner.TryReadNumber(out double width) && scanner.TryReadNumber(out double height)
                    && width > 0 && height > 0)
                {
                    return (x, y, width, height);
                }
            }

            double attributeWidth = SvgLength.ParseUserUnitsOrDefault(root.Attribute("width"), 0, pixelWidth);
            double attributeHeight = SvgLength.ParseUserUnitsOrDefault(root.Attribute("height"), 0, pixelHeight);
            // Missing or non-positive sizes fall back to the pixel size, which gives a scale of
            // exactly 1 on that axis.
            return (0, 0, attributeWidth > 0 ? attributeWidth : pixelWidth, attributeHeight > 0 ? attributeHeight : pixelHeight);
        }

        internal static void CollectStyleText(SvgElement element, List<string> styleTexts)
        {
            if (element.Name == "style")
            {
                // Style text is gathered in preorder wherever the style element sits, which keeps
                // document order for the later join.
                styleTexts.Add(element.Text);
            }

            foreach (SvgElement child in element.Children)
            {
                CollectStyleText(child, styleTexts);
            }
        }

        /// <summary>
        /// Shared, read-only state for one rasterization: limits, id index, stylesheet, viewport
        /// size and an optional font resolver. The explicit init properties let with-expressions
        /// replace those four values. RasterizeDocument never sets a resolver, so text draws only
        /// when a caller builds a context with one.
        /// </summary>
        public sealed record RasterContext(SvgLimits Limits, IReadOnlyDictionary<string, SvgElement> ById, CssStylesheet Stylesheet, double ViewportWidth = 0d, double ViewportHeight = 0d, Func<string, TrueTypeFont?>? EmbeddedFontResolver = null)
        {
            public CssStylesheet Stylesheet { get; init; } = Stylesheet;

            public double ViewportWidth { get; init; } = ViewportWidth;

            public double ViewportHeight { get; init; } = ViewportHeight;

            public Func<string, TrueTypeFont?>? EmbeddedFontResolver { get; init; } = EmbeddedFontResolver;
        }
        /// <summary>
        /// Mutable struct passed by ref to Flush, so that reassigning Points inside Flush is seen
        /// by FillContours.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct PolygonBuilder
        {
            public List<(double X, double Y)> Points;
            public List<(double X, double Y)[]> Polygons;
        }
        /// <summary>
        /// Passed by ref for the same reason: Flush swaps in a fresh CurrentPoints list that the
        /// caller must go on appending to.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct StrokeBuilder
        {
            public List<(double X, double Y)> CurrentPoints;
            public List<(List<(double X, double Y)> Points, bool Closed)> Strokes;
        }
        /// <summary>
        /// Single-field holder passed by ref through the recursive AppendText calls so that every
        /// level writes to one builder.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        struct TextBuilder
        {
            public StringBuilder Builder;
        }
    }
}

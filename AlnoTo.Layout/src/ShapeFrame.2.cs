using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout
{
    /// <summary>
    /// A primitive vector shape (<see cref="ShapeKind"/>) with a fill and/or stroke colour. Its
    /// <see cref="LayoutObject.FrameSize"/> sets the geometry extent, and it lays out at exactly
    /// that size.
    /// </summary>
    public sealed class ShapeFrame : LayoutObject
    {
        /// <summary>Stroke width in PDF points.</summary>
        public double LineWidth { get; set; } = 1.0;

        /// <summary>Whether a <see cref="ShapeKind.Polygon"/> is closed (and can be filled).</summary>
        public bool Closed { get; set; } = true;

        /// <summary>
        /// Creates a shape of the given <paramref name="kind"/>.
        /// </summary>
        public ShapeFrame(ShapeKind kind) => Kind = kind;

        /// <summary>What primitive this is — see <see cref="ShapeKind"/>.</summary>
        public ShapeKind Kind { get; }

        /// <summary>
        /// RGB fill in [0,1], or null for no fill.
        /// </summary>
        public IReadOnlyList<double>? FillColor { get; set; }

        /// <summary>
        /// RGB stroke in [0,1], or null for no stroke — the colour of the outline (set the width
        /// with <see cref="LineWidth"/>, the dash with <see cref="Dash"/>, the joins
        /// with <see cref="LineJoin"/> and the cap ends with <see cref="LineCap"/>). A shape with
        /// no fill is stroked in the default colour when this is null.
        /// </summary>
        public IReadOnlyList<double>? StrokeColor { get; set; }

        /// <summary>
        /// Painting colour space of <see cref="FillColor"/>. Null uses the RGB
        /// <see cref="FillColor"/>.
        /// </summary>
        public Farbraum? FillColorSpace { get; set; }

        /// <summary>Tint components paired with <see cref="FillColorSpace"/>.</summary>
        public IReadOnlyList<double>? FillTints { get; set; }

        /// <summary>
        /// A fill gradient, clipped to this shape. Null keeps solid or no fill.
        /// </summary>
        public FrameGradient? FillGradient { get; set; }

        /// <summary>Painting colour space of <see cref="StrokeColor"/>. Null uses RGB stroke.</summary>
        public Farbraum? StrokeColorSpace { get; set; }

        /// <summary>Tint components paired with <see cref="StrokeColorSpace"/>.</summary>
        public IReadOnlyList<double>? StrokeTints { get; set; }

        /// <summary>Whether the fill overprints. Off by default.</summary>
        public bool FillOverprint { get; set; }

        /// <summary>Whether the stroke overprints. Off by default.</summary>
        public bool StrokeOverprint { get; set; }

        /// <summary>The vertices of a <see cref="ShapeKind.Polygon"/>. Each is a (dx, dy) offset
        /// in PDF points from the shape's bottom-left corner (x right, y up).</summary>
        public IReadOnlyList<(double dx, double dy)>? Points { get; set; }

        /// <summary>
        /// The closed rings of a <see cref="ShapeKind.CompoundPath"/>, each like
        /// <see cref="Points"/>. Together they fill with the even–odd rule, so an inner ring is a hole.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<(double dx, double dy)>>? Contours { get; set; }

        /// <summary>
        /// The segments of a <see cref="ShapeKind.Path"/>.
        /// </summary>
        public IReadOnlyList<ShapePathSegment>? PathSegments { get; set; }

        /// <summary>
        /// Whether <see cref="ShapeKind.Path"/> fills use the even-odd inside test. It also
        /// applies to the clip of hatch and gradient fills and to an outline shadow.
        /// </summary>
        public bool EvenOdd { get; set; }

        /// <summary>Opacity of the fill (1 = opaque, 0 = fully clear). Below 1 the fill and
        /// stroke are painted in separate passes.</summary>
        public double FillOpacity { get; set; } = 1.0;

        /// <summary>Opacity of the stroke.</summary>
        public double StrokeOpacity { get; set; } = 1.0;

        /// <summary>An explicit dash override as on/off lengths in multiples of the stroke
        /// width. Null or empty uses <see cref="Dash"/>.</summary>
        public IReadOnlyList<double>? DashLengths { get; set; }

        /// <summary>Variable stroke bands: each strokes the outline offset by its position, at
        /// its width. Null draws the one uniform width.</summary>
        public IReadOnlyList<(double position, double width)>? StrokeBands { get; set; }

        /// <summary>A tiling pattern fill.</summary>
        public TilingPattern? FillPattern { get; set; }

        /// <summary>A mesh shading fill.</summary>
        public MeshShadingFill? FillMeshShading { get; set; }

        /// <summary>An image painted into the shape outline.</summary>
        public ShapeImageFill? FillImage { get; set; }

        /// <summary>A hatch painted into the shape outline.</summary>
        public ShapeHatch? FillHatch { get; set; }

        /// <summary>An optional clip shape applied to the whole object.</summary>
        public ClipShape? ClipPathShape { get; set; }

        /// <summary>
        /// Cast the drop shadow from the shape's outline rather than its rectangular box.
        /// </summary>
        public bool DropShadowFollowsOutline { get; set; }

        /// <summary>
        /// Terminator at the start of a <see cref="ShapeKind.Line"/>, an open
        /// <see cref="ShapeKind.Polygon"/> or an open single path.
        /// Null draws nothing; see <see cref="LineEndRenderer"/>.
        /// </summary>
        public LineEnd? StartLineEnd { get; set; }

        /// <summary>
        /// Terminator at the end of the open stroke.
        /// </summary>
        public LineEnd? EndLineEnd { get; set; }

        /// <summary>
        /// Terminators only apply where the stroke has two free ends: a line, an open polygon, or
        /// an open single path. A visible end set on a closed shape is ignored.
        /// </summary>
        private bool HasLineEnds =>
            ((StartLineEnd is { IsVisible: true }) || (EndLineEnd is { IsVisible: true }))
            && (this.Kind == ShapeKind.Line
                || (this.Kind == ShapeKind.Polygon && !this.Closed)
                || IsOpenSinglePath);

        /// <summary>
        /// An open single path has at least two segments, starts with a move-to, has exactly one
        /// move-to and has no close. MoveTo, LineTo, CurveTo qualifies. A second MoveTo makes two
        /// subpaths and rules it out.
        /// </summary>
        private bool IsOpenSinglePath => this.Kind == ShapeKind.Path
            && this.PathSegments is { Count: >= 2 } segments
            && segments[0].Operation == ShapePathOperation.MoveTo
            && segments.Count(s => s.Operation == ShapePathOperation.MoveTo) == 1
            && segments.All(s => s.Operation != ShapePathOperation.Close);

        /// <summary>
        /// This single-component list is the stroke colour used whenever StrokeColor is null.
        /// </summary>
        private static readonly IReadOnlyList<double> DefaultStrokeColor = new double[] { 0 };

        /// <summary>How the outline is dashed (<see cref="TableLineDash"/>); the dash lengths
        /// scale with <see cref="LineWidth"/>.</summary>
        public TableLineDash Dash { get; set; }

        /// <summary>The dash lengths in PDF points for <see cref="Dash"/> at
        /// <see cref="LineWidth"/>.</summary>
        public IReadOnlyList<double> DashPattern() =>
            new TableLineStyle(this.LineWidth, null, this.Dash).DashPattern();

        /// <summary>Stroke cap (<see cref="LineCap"/>) — how an open end of the outline
        /// is drawn: butt, round, or projecting square.</summary>
        public LineCap LineCap { get; set; }

        /// <summary>Stroke join (<see cref="LineJoin"/>) — how the corners of a
        /// <see cref="ShapeKind.Polygon"/> / <see cref="ShapeKind.CompoundPath"/> /
        /// <see cref="ShapeKind.Path"/> / rectangle outline are drawn: mitre, round, or bevel.</summary>
        public LineJoin LineJoin { get; set; }

        /// <summary>
        /// This drawn shape, copied — its kind, its fill/stroke, the vector effects, each point of a
        /// <see cref="ShapeKind.Polygon"/> and each ring of a
        /// <see cref="ShapeKind.CompoundPath"/>.
        /// </summary>
        public override LayoutObject Clone()
        {
            // Every settable property must be listed here, or the clone silently drops it. The
            // lists are assigned rather than copied, so both shapes share the same list instances.
            var clone = new ShapeFrame(this.Kind)
            {
                FillColor = this.FillColor,
                StrokeColor = this.StrokeColor,
                LineWidth = this.LineWidth,
                Dash = this.Dash,
                LineCap = this.LineCap,
                LineJoin = this.LineJoin,
                FillColorSpace = this.FillColorSpace,
                FillTints = this.FillTints,
                FillGradient = this.FillGradient,
                StrokeColorSpace = this.StrokeColorSpace,
                StrokeTints = this.StrokeTints,
                FillOverprint = this.FillOverprint,
                StrokeOverprint = this.StrokeOverprint,  
                Points = this.Points,
                Closed = this.Closed,
                Contours = this.Contours,
                PathSegments = this.PathSegments,
                EvenOdd = this.EvenOdd,
                FillOpacity = this.FillOpacity,
                StrokeOpacity = this.StrokeOpacity,
                DashLengths = this.DashLengths,
                StrokeBands = this.StrokeBands,
                FillPattern = this.FillPattern,
                FillMeshShading = this.FillMeshShading,
                FillImage = this.FillImage,
                FillHatch = this.FillHatch,
                ClipPathShape = this.ClipPathShape,
                DropShadowFollowsOutline = this.DropShadowFollowsOutline,
                StartLineEnd = this.StartLineEnd,
                EndLineEnd = this.EndLineEnd,
            };
            // Base-class state is copied separately, after the shape's own properties.
            this.CopyBaseTo(clone);
            return clone;
        }

        /// <summary>The shape at its <see cref="LayoutObject.FrameSize"/>, with nothing left over.</summary>
        public override LayoutResult Layout(Size available) =>
            new(this.FrameSize, this.FrameSize, Remainder: null);

        /// <summary>
        /// Lines, bands, terminators and default outlines all take this fallback, so a missing
        /// stroke colour still paints.
        /// </summary>
        private IReadOnlyList<double> EffectiveStrokeColor => StrokeColor ?? DefaultStrokeColor;

        /// <summary>
        /// Draws the shape with its bottom-left at <c>(<paramref name="originX"/>,
        /// <paramref name="originY"/>)</c>, the shape itself made of vector paths: a rectangle, an
        /// ellipse, a closed polygon, a path through its vertices, or — for a
        /// <see cref="ShapeKind.CompoundPath"/> — each contour as its own subpath with the
        /// even–odd fill rule (so an inner ring is a hole). Fills with <see cref="FillColor"/>
        /// and / or strokes with <see cref="StrokeColor"/> — when both are set, the closed
        /// shapes fill and stroke together in one paint operator.
        /// </summary>
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            var absX = originX + this.X;
            var absY = originY + this.Y;  
            // A non-finite position, size or line width skips the whole shape, so no NaN or
            // infinity reaches the canvas.
            if (!double.IsFinite(absX) 
                || !double.IsFinite(absY)
                || !double.IsFinite(FrameSize.Width)
                || !double.IsFinite(FrameSize.Height)
                || !double.IsFinite(LineWidth)) return;
            // A non-finite rotation counts as 0 and a non-finite opacity as 1, so neither forces a
            // state save.
            var rotation = double.IsFinite(this.Rotation) ? this.Rotation : 0;
            var opacity = double.IsFinite(this.Opacity) ? this.Opacity : 1;
            // A clip on a frame of zero or negative size is not applied.
            var hasClip = ClipPathShape != null && FrameSize.Width > 0 && FrameSize.Height > 0;
            // The graphics state is saved only when an object-level effect changes it. Otherwise
            // no Save/Restore pair is emitted.
            var transform = rotation != 0 || opacity != 1 || BlendMode != null || DropShadow != null
                   || hasClip || FlipH || FlipV;
            if (transform)
            {
                // This Save is balanced by the Restore at the end of Draw. An early return between
                // the two would leave the canvas state unbalanced.
                canvas.Save();
                // Rotation and flips pivot about the frame centre. A 100 × 40 frame at (10, 20)
                // turns about (60, 40).
                var midX = absX + (FrameSize.Width / 2);
                var midY = absY + (FrameSize.Height / 2);
                this.ApplyObjectTransform(canvas, rotation, midX, midY);
                if (opacity != 1)
                {
                    canvas.SetOpacity(opacity);
                }
                if (BlendMode != null)
                {
                    canvas.SetBlendMode(BlendMode);
                }
                // Object clip applies after its rotation,
                // clipping the shape and all of its effects.
                if (hasClip)
                {
                    ClipShapeRenderer.Apply(canvas, ClipPathShape, absX, absY, FrameSize.Width, FrameSize.Height);
                }
            }
            // A line has no area and so casts the rectangular shadow. Compound and even-odd
            // outlines cast an even-odd silhouette, so their holes stay clear.
            if (DropShadowFollowsOutline && DropShadow is { } outlineShadow && Kind != ShapeKind.Line)
            {
                SilhouetteShadow.Draw(canvas, AbsoluteOutline(absX, absY), Kind == ShapeKind.CompoundPath || EvenOdd,
                    outlineShadow.OffsetX, outlineShadow.OffsetY, outlineShadow.Color, outlineShadow.Opacity, outlineShadow.Blur);
            }
            else
            {
                this.DrawDropShadow(canvas, absX, absY, FrameSize.Width, FrameSize.Height);
            }
            // The order is back to front: shadow, glow, the shape itself, then front effects.
            // Reordering these calls changes what covers what.
            this.DrawGlowBehind(canvas, absX, absY, FrameSize.Width, FrameSize.Height);
            // DrawFeathered chooses the corner to draw at, and DrawShape must use those
            // coordinates rather than absX and absY.
            this.DrawFeathered(canvas, absX, absY, FrameSize.Width, FrameSize.Height, (x, y) => this.DrawShape(canvas, x, y));
            this.DrawFrontEffects(canvas, absX, absY, FrameSize.Width, FrameSize.Height);
            if (transform)
            {
                canvas.Restore();
            }
        }

        /// <summary>
        /// Paints the shape at the given corner: in separate fill and stroke passes when needed,
        /// otherwise in one pass, with the stroke state saved and restored around it when set.
        /// </summary>
        private void DrawShape(IZeichenflaeche canvas, double absX, double absY)
        {
            if (NeedsSplitPasses)
                DrawSplit(canvas, absX, absY);
            else
            {
                bool needWarp = NeedsStateWrap;
                if (needWarp) canvas.Save();
                ApplyStrokeState(canvas);
                DrawGeometry(canvas, absX, absY, fillPass: true, strokePass: true);
                if (needWarp == true) canvas.Restore();
            }
        }
        
        /// <summary>
        /// This must stay at least as broad as every test in ApplyStrokeState. If a changed dash,
        /// cap, join or overprint were set without the Save/Restore pair in DrawShape, it would
        /// carry over into whatever is drawn after this shape.
        /// </summary>
        bool NeedsStateWrap => Dash != TableLineDash.Solid || DashLengths?.Count > 0 || LineCap != LineCap.Butt
                            || LineJoin != LineJoin.Miter || FillOverprint || StrokeOverprint; 

        /// <summary>True when the fill and the stroke are painted in separate passes: a partly
        /// transparent fill or stroke, variable stroke bands, an image or hatch fill, or a
        /// gradient that needs painting.</summary>
        private bool NeedsSplitPasses =>
            FillOpacity < 1 || StrokeOpacity < 1 || StrokeBands?.Count > 0
            || FillImage != null || FillHatch != null
            || FillGradient is { NeedsPaint: true } gradient && HasUsableGradient;

        private void DrawSplit(IZeichenflaeche canvas, double absX, double absY)
        {
            // A non-finite opacity counts as opaque, and the rest is clamped to [0, 1]. For
            // example, 1.5 becomes 1, and −0.2 becomes 0, which skips the pass.
            var fillOpacity = double.IsFinite(this.FillOpacity) ? Math.Clamp(this.FillOpacity, 0, 1) : 1;
            var strokeOpacity = double.IsFinite(this.StrokeOpacity) ? Math.Clamp(this.StrokeOpacity, 0, 1) : 1;
            // Fill and stroke each get their own Save/Restore. The fill opacity then cannot reach
            // the stroke, and the stroke paints on top of the fill.
            if (fillOpacity > 0 && Kind != ShapeKind.Line)
            {
                canvas.Save();
                if (fillOpacity < 1) canvas.SetOpacity(fillOpacity);

                // Only one fill source is painted, in this order: image, hatch, gradient, then
                // colour, pattern or mesh.
                if (FillImage is { } fillImage)
                {
                    DrawImageFill(canvas, absX, absY, fillImage);
                }
                else if (FillHatch is { } hatch)
                {
                    // The hatch receives the clamped fill opacity as well as the opacity already
                    // set on the canvas.
                    DrawHatchFill(canvas, absX, absY, hatch, fillOpacity);
                }
                else if (FillGradient is { NeedsPaint: true } gradient && HasUsableGradient)
                    DrawGradientFill(canvas, absX, absY, gradient);
                else
                {
                    // Stroke state is applied in the fill pass too, for the fill overprint flag it
                    // sets.
                    ApplyStrokeState(canvas);
                    DrawGeometry(canvas, absX, absY, fillPass: true, strokePass: false);
                }
                canvas.Restore();
            }

            if (strokeOpacity > 0)
            {
                canvas.Save();
                if (strokeOpacity < 1) canvas.SetOpacity(strokeOpacity);
                ApplyStrokeState(canvas);
                if (StrokeBands is { Count: > 0 } bands)
                {
                    DrawStrokeBands(canvas, absX, absY, bands);
                }
                else DrawGeometry(canvas, absX, absY, fillPass: false, strokePass: true);
                canvas.Restore();
            }
        }

        private void DrawImageFill(IZeichenflaeche canvas, double absX, double absY, ShapeImageFill image)
        {
            var contours = OutlineContours();
            // An empty outline or a frame of zero size paints no image.
            if (contours.Count == 0 || FrameSize.Width <= 0 || FrameSize.Height <= 0) return;
            canvas.Save();
            // Every contour is closed for the clip, including open polygons and paths, so the clip
            // encloses an area.
            AppendContours(canvas, absX, absY, contours, closeAll: true);
            if (Kind == ShapeKind.CompoundPath || EvenOdd) canvas.ClipPathEvenOdd();
            else canvas.ClipPath();
            image.Draw(canvas, absX, absY, FrameSize.Width, FrameSize.Height);
            canvas.Restore();
        }

        private void DrawHatchFill(IZeichenflaeche canvas, double absX, double absY, ShapeHatch hatch, double opacity)
        {
            var contours = OutlineContours();
            if (contours.Count == 0 || FrameSize.Width <= 0 || FrameSize.Height <= 0) return;
            canvas.Save();
            AppendContours(canvas, absX, absY, contours, closeAll: true);
            // Like the image clip, the hatch clip also honours EvenOdd.
            if (Kind == ShapeKind.CompoundPath || EvenOdd) canvas.ClipPathEvenOdd();
            else canvas.ClipPath();
            hatch.Draw(canvas, absX, absY, FrameSize.Width, FrameSize.Height, opacity);
            canvas.Restore();
        }

        private void DrawGradientFill(IZeichenflaeche canvas, double absX, double absY, FrameGradient gradient)
        {
            var contours = AbsoluteOutline(absX, absY);
            if (contours.Count == 0) return;
            canvas.Save();
            // The outline is already shifted to absolute coordinates, so it is appended at origin
            // (0, 0). The same points are handed to the gradient.
            AppendContours(canvas, 0, 0, contours
                .Select(static c => (c, true)).ToArray(), closeAll: true);
            if (Kind == ShapeKind.CompoundPath || EvenOdd) canvas.ClipPathEvenOdd();
            else canvas.ClipPath();
            gradient.Paint(canvas, absX, absY, FrameSize.Width, FrameSize.Height, contours);
            canvas.Restore();
        }

        /// <summary>
        /// Contours with fewer than two points are dropped, each point is shifted by the corner,
        /// and the closed flag is discarded.
        /// </summary>
        private List<IReadOnlyList<(double x, double y)>> AbsoluteOutline(double absX, double absY) =>
            OutlineContours().Where(static k => k.Item1.Count >= 2)
                .Select(k => (IReadOnlyList<(double x, double y)>)k.Item1.Select(p => (p.x + absX, p.y + absY)).ToList()).ToList();

        private void DrawStrokeBands(IZeichenflaeche canvas, double absX, double absY,
            IReadOnlyList<(double position, double width)> bands)
        {
            var filled = FillColor != null
                || FillColorSpace != null
                || HasUsableGradient
                || FillPattern != null
                || FillMeshShading != null || FillImage != null || FillHatch != null;
            // A filled shape with no stroke colour gets no bands. An unfilled shape with no stroke
            // colour is banded in the default colour, matching the single-stroke rule.
            if (StrokeColor == null && StrokeColorSpace == null && filled) return;
            ApplyStrokeColor(canvas);
            var contours = OutlineContours();

            foreach (var (position, width) in bands)
            {
                // A band with a non-finite position or width, or a width of zero or less, is
                // skipped.
                if (!double.IsFinite(position) || !double.IsFinite(width) || width <= 0) continue;
                canvas.SetLineWidth(width);
                // Dash lengths scale with each band's own width: {3, 2} at width 4 becomes {12,
                // 8}. Without DashLengths, the dash from ApplyStrokeState stays in effect, sized
                // to LineWidth.
                if (DashLengths?.Count > 0)
                    canvas.SetDashPattern(DashLengths.Select(d => d * width).ToArray(), 0);
                var offsetContours = new List<(IReadOnlyList<(double x, double y)> points, bool closed)>(contours.Count);
                foreach (var (points, closed) in contours)
                    offsetContours.Add((PathOffset.Offset(points, closed, position), closed));
                // Contours are not force-closed here, so open outlines stay open under each band.
                AppendContours(canvas, absX, absY, offsetContours, closeAll: false);
                // Each band is stroked on its own, because the line width is set per band.
                canvas.StrokePath();
            }
        }

        private static void AppendContours(IZeichenflaeche canvas, double absX, double absY,
            IReadOnlyList<(IReadOnlyList<(double x, double y)> points, bool closed)> contours, bool closeAll)
        {
            foreach (var (points, closed) in contours)
            {
                // A contour with fewer than two points has no segment and is skipped. closeAll
                // closes open contours as well, which clipping needs.
                if (points.Count < 2) continue;
                canvas.MoveTo(absX + points[0].x, absY + points[0].y);
                for (var i = 1; i < points.Count; i++)
                    canvas.LineTo(absX + points[i].x, absY + points[i].y);
                if (closed || closeAll) canvas.ClosePath();
            }
        }

        /// <summary>The shape's outline as contours relative to its bottom-left corner, each with
        /// whether it is closed.</summary>
        public IReadOnlyList<(IReadOnlyList<(double x, double y)> points, bool closed)> OutlineContours()
        {
            var w = FrameSize.Width;
            var h = FrameSize.Height;
            var contours = new List<(IReadOnlyList<(double x, double y)>, bool)>();
            switch (Kind)
            {
                case ShapeKind.Rectangle:
                    contours.Add((new[] { (0.0, 0.0), (w, 0.0), (w, h), (0.0, h) }, true));
                    break;
                case ShapeKind.Ellipse:
                    // The ellipse is approximated by 64 points, counter-clockwise from its
                    // rightmost point. With w = 100 and h = 40, k = 16 gives angle π/2 and the
                    // point (50, 40).
                    var circle = new (double, double)[64];
                    for (var k = 0; k < 64; k++)
                    {
                        var a = 2 * Math.PI * k / 64;
                        circle[k] = (w / 2 + (w / 2) * Math.Cos(a), h / 2 + (h / 2) * Math.Sin(a));
                    }
                    contours.Add((circle, true));
                    break;
                case ShapeKind.Line:
                    // A line runs from the bottom-left corner to (w, h), so a negative size flips
                    // its direction.
                    contours.Add((new[] { (0.0, 0.0), (w, h) }, false));
                    break;
                case ShapeKind.Polygon:
                    if (Points is { Count: >= 2 } polygon) contours.Add((polygon, Closed));
                    break;
                case ShapeKind.CompoundPath:
                    if (Contours is { Count: > 0 } rings)
                        foreach (var ring in rings) if (ring.Count >= 2) contours.Add((ring, true));
                    break;
                case ShapeKind.Path:
                    if (PathSegments is { Count: > 0 } segments)
                        contours.AddRange(ShapePathGeometry.Flatten(segments));
                    break;
            }
            return contours;
        }

        /// <summary>Sets the dash, cap, join and overprint state; defaults are left untouched.</summary>
        private void ApplyStrokeState(IZeichenflaeche canvas)
        {
            // DashLengths wins over Dash only while LineWidth is positive. {3, 2} at LineWidth 0.5
            // gives {1.5, 1}. At width zero, Dash is used instead.
            if (DashLengths is { Count: > 0 } lengths && LineWidth > 0)
            {
                canvas.SetDashPattern(lengths.Select(d => d * LineWidth).ToArray(), 0);
            }
            else if (Dash != TableLineDash.Solid)
            {
                canvas.SetDashPattern(DashPattern(), 0);
            }
            if (LineCap != LineCap.Butt)
            {
                canvas.SetLineCap(LineCap);
            }
            if (LineJoin != LineJoin.Miter)
            {
                canvas.SetLineJoin(LineJoin);
            }
            if (FillOverprint || StrokeOverprint)
            {
                canvas.SetOverprint(FillOverprint, StrokeOverprint, 1);
            }
        }

        private void ApplyStrokeColor(IZeichenflaeche canvas)
        {
            // A stroke colour space takes precedence over RGB. Missing tints default to the single
            // component 1.0.
            if (StrokeColorSpace is { } space)
            {
                canvas.SetStrokeColor(space, (StrokeTints ?? new double[] { 1.0 }).ToArray());
                return;
            }
            canvas.SetStrokeColor(EffectiveStrokeColor);
        }

        private bool HasUsableGradient => FillGradient != null && FrameSize.Width > 0 && FrameSize.Height > 0;

        private void ApplyFillColor(IZeichenflaeche canvas, double absX, double absY)
        {
            // Fill sources are tried in this order: gradient, pattern, mesh, colour space, RGB.
            // The first one found is used.
            if (FillGradient?.ForBox(absX, absY, FrameSize.Width, FrameSize.Height) is { } shading)
            {
                canvas.SetFillShading(shading);
                return;
            }
            if (FillPattern is { } pattern)
            {
                canvas.SetFillPattern(pattern);
                return;
            }
            if (FillMeshShading is { } mesh)
            {
                canvas.SetFillShading(mesh.BuildShading());
                return;
            }
            if (FillColorSpace is { } space)
            {
                canvas.SetFillColor(space, (FillTints ?? new double[] { 1.0 }).ToArray());
                return;
            }
            canvas.SetFillColor(FillColor);
        }

        /// <summary>
        /// Strokes the open polyline <paramref name="punkte"/> (absolute points) with the
        /// start/end LineEnds (<see cref="LineEndRenderer"/>) at the terminal points, undashed.
        /// </summary>
        private void DrawOpenPathWithEnds(IZeichenflaeche canvas,
            IReadOnlyList<(double x, double y)> punkte)
        {
            // The line is shortened at each end so the terminators cover its ends.
            IReadOnlyList<(double x, double y)> shortened = LineEndRenderer.Shorten(punkte, StartLineEnd, EndLineEnd);
            // Callers always pass at least two points, which the terminator direction lookups
            // below index.
            canvas.MoveTo(shortened[0].x, shortened[0].y);
            for (var i = 1; i < shortened.Count; i++)
            {
                canvas.LineTo(shortened[i].x, shortened[i].y);
            }
            canvas.StrokePath();
            // The terminators are drawn undashed.
            canvas.Save();
            // The dash is cleared inside a Save, so the path's own dash returns afterwards.
            canvas.SetDashPattern(Array.Empty<double>(), 0);
            var strokeColor = this.EffectiveStrokeColor;
            var end = this.EndLineEnd;
            if (end is { } eEnd)
            {
                // Terminators sit on the original, unshortened endpoints, each aimed from its
                // neighbouring point.
                LineEndRenderer.Draw(canvas, punkte[^1], punkte[^2], eEnd, strokeColor, this.LineWidth);
            }
            var start = this.StartLineEnd;
            if (start is { } sEnd)
            {
                LineEndRenderer.Draw(canvas, punkte[0], punkte[1], sEnd, strokeColor, this.LineWidth);
            }
            canvas.Restore();
        }

        /// <summary>Emits the shape's geometry and paints it with the fill pass and/or the
        /// stroke pass — called twice (fill, then stroke) when the passes are split.</summary>
        private void DrawGeometry(IZeichenflaeche canvas, double absX, double absY, bool fillPass, bool strokePass)
        {
            if (Kind == ShapeKind.Line)
            {
                // A line has no fill, so the fill pass draws nothing for it.
                if (!strokePass) return;
                // A line is stroke-only.
                ApplyStrokeColor(canvas);
                canvas.SetLineWidth(LineWidth);
                // With LineEnds the polyline runs between the endpoints (drawn there, below).
                if (this.HasLineEnds)
                {
                    this.DrawOpenPathWithEnds(canvas,
                        new[] { (absX, absY), (absX + this.FrameSize.Width, absY + this.FrameSize.Height) });
                    return;
                }
                canvas.DrawLine(absX, absY, absX + (this.FrameSize.Width), absY + (this.FrameSize.Height));
                return;
            }
            // Image and hatch fills are left out here because DrawSplit paints them through a
            // clip. This method only paints colour, gradient, pattern and mesh fills.
            var fill = this.FillColor != null
                || this.FillColorSpace != null
                || HasUsableGradient
                || this.FillPattern != null || this.FillMeshShading != null;
            // The stroke is on when a stroke colour is set, or when nothing else paints the shape.
            // A shape with no fill at all is outlined in the default colour. A shape whose only
            // fill is an image or hatch gets no stroke.
            var stroke = this.StrokeColor != null 
                || this.StrokeColorSpace != null 
                || (!fill && this.FillImage == null && this.FillHatch == null);
            // Each flag is masked by its pass. In the fill pass the stroke is off, and in the
            // stroke pass the fill is off, so neither is painted twice.
            fill &= fillPass;
            stroke &= strokePass;
            if (!fill && !stroke) return;
            // An open polyline (Closed = false) has no area to fill — just stroke it.
            if (this.Kind == ShapeKind.Polygon && !this.Closed && !stroke) return;
            if (fill) this.ApplyFillColor(canvas, absX, absY);
            if (stroke) { ApplyStrokeColor(canvas); }
            // The line width is set in the fill pass too. It is harmless there, and any stroke
            // state then matches.
            canvas.SetLineWidth(LineWidth);
            switch (this.Kind)
            {
                case ShapeKind.Rectangle:
                    canvas.DrawRectangle(absX, absY, this.FrameSize.Width, this.FrameSize.Height,
                        fill: fill, stroke: stroke);
                    break;
                case ShapeKind.Ellipse:
                    canvas.DrawEllipse(absX, absY, this.FrameSize.Width, this.FrameSize.Height,
                        fill: fill, stroke: stroke);
                    break;
                // This case must stay ahead of the general polygon case below. Both match an open
                // polygon with two or more points, and only this one draws the terminators.
                case ShapeKind.Polygon when this.Points is { Count: >= 2 } && !this.Closed && this.HasLineEnds:
                    this.DrawOpenPathWithEnds(
                        canvas, this.Points.Select(p => (absX + p.Item1, absY + p.Item2)).ToList());
                    break;
                case ShapeKind.Polygon when this.Points != null && this.Points.Count >= 2:
                    {
                        canvas.MoveTo(absX + this.Points[0].Item1, absY + this.Points[0].Item2);
                        for (var i = 1; i < this.Points.Count; i++)
                        {
                            canvas.LineTo(absX + this.Points[i].Item1, absY + this.Points[i].Item2);
                        }
                        if (!this.Closed)
                        {
                            // An open polygon is only stroked, even when a fill source is set.
                            canvas.StrokePath();
                        }
                        else
                        {
                            canvas.ClosePath();
                            if (fill && stroke) canvas.FillThenStrokePath();
                            else if (fill) canvas.FillPath();
                            else canvas.StrokePath();
                        }
                        break;
                    }
                case ShapeKind.CompoundPath when Contours is { Count: > 0 } rings:
                    foreach (var ring in rings)
                    {
                        if (ring.Count < 2) continue;
                        canvas.MoveTo(absX + ring[0].Item1, absY + ring[0].Item2);
                        for (var i = 1; i < ring.Count; i++)
                            canvas.LineTo(absX + ring[i].Item1, absY + ring[i].Item2);
                        canvas.ClosePath();
                    }
                    // Rings always use the even-odd rule, so an inner ring is a hole. A
                    // stroke-only pass needs no fill rule.
                    if (fill && stroke) canvas.FillThenStrokePathEvenOdd();
                    else if (fill) canvas.FillPathEvenOdd();
                    else canvas.StrokePath();
                    break;
                case ShapeKind.Path:
                    if (PathSegments is { Count: > 0 } path)
                    {
                        this.DrawPath(canvas, absX, absY, path, fill, stroke);
                    }
                    break;
            }
        }

        private void DrawPath(IZeichenflaeche canvas, double absX, double absY, IReadOnlyList<ShapePathSegment> segs,
            bool hasFill, bool hasStroke)
        {
            var strokeColor = this.EffectiveStrokeColor;
            // Drawing commands before the first move-to are skipped.
            var started = false;
            foreach (var seg in segs)
            {
                // A non-finite segment is dropped whole, and the path continues from the previous
                // point.
                if (!seg.IsFinite) continue;
                switch (seg.Operation)
                {
                    case ShapePathOperation.MoveTo:
                        canvas.MoveTo(absX + seg.X, absY + seg.Y);
                        started = true;
                        break;
                    case ShapePathOperation.LineTo when started:
                        canvas.LineTo(absX + seg.X, absY + seg.Y);
                        break;
                    case ShapePathOperation.CurveTo when started:
                        canvas.CurveTo(absX + seg.C1X, absY + seg.C1Y, absX + seg.C2X, absY + seg.C2Y,
                            absX + seg.X, absY + seg.Y);
                        break;
                    case ShapePathOperation.Close when started:
                        canvas.ClosePath();
                        break;
                    default:
                        // A drawing command before any moveto: there is no current point to draw from.
                        break;
                }
            }
            // With no move-to nothing was added to the path, so no paint operator is issued.
            if (!started) return;
            if (hasFill & hasStroke)
            {
                if (EvenOdd) canvas.FillThenStrokePathEvenOdd();
                else canvas.FillThenStrokePath();
            }
            else if (hasFill)
            {
                if (EvenOdd) canvas.FillPathEvenOdd();
                else canvas.FillPath();
            }
            else
            {
                canvas.StrokePath();
            }
            // A stroked open path carries its LineEnds at its end points, each aimed along the
            // neighbouring point or control point.
            if (hasStroke && HasLineEnds)
            {
                // Directions come only from finite segments, matching the loop above, which
                // skipped the others.
                var pts = segs.Where(q => q.IsFinite).ToList();
                if (pts.Count >= 2)
                {
                    var last = pts[^1];
                    // The end terminator aims from the last point back toward the last curve's
                    // second control point, or toward the previous segment's end point after a
                    // line. This keeps the terminator tangent to the path.
                    var (toX, toY) = last.Operation == ShapePathOperation.CurveTo
                        ? (last.C2X, last.C2Y) : (pts[^2].X, pts[^2].Y);
                    // The start terminator aims toward the second segment's first control point,
                    // or toward its end point. For example, MoveTo(0,0) then CurveTo with C1 =
                    // (10,0) aims the start terminator along the x axis.
                    var second = pts[1];
                    var (fromX, fromY) = second.Operation == ShapePathOperation.CurveTo
                        ? (second.C1X, second.C1Y) : (second.X, second.Y);
                    canvas.Save();
                    canvas.SetDashPattern(Array.Empty<double>(), 0);
                    var eEnd = EndLineEnd;
                    if (eEnd is { } b)
                    {
                        LineEndRenderer.Draw(canvas, (absX + last.X, absY + last.Y),
                            (absX + toX, absY + toY), b, strokeColor, LineWidth);
                    }

                    var sEnd = StartLineEnd;
                    if (sEnd is { } a)
                    {
                        LineEndRenderer.Draw(canvas, (absX + pts[0].X, absY + pts[0].Y),
                            (absX + fromX, absY + fromY), a, strokeColor, LineWidth);
                    }

                    canvas.Restore();
                }
            }
        }
    }
}

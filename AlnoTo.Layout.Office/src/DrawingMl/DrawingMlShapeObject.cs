/*
 * Draws a DrawingML shape and its text body into a fixed frame: Layout only reports FrameSize, and
 * all the work happens in Draw. Draw may first make the frame taller for grow-to-fit text
 * (ContentHeight) and rotates the canvas around the frame centre when a rotation is set. It then
 * builds and styles the geometry frames and paints them either directly or through the effect
 * painter, in the order behind effects, optional soft-edge mask, front effects, text, reflection.
 * Text goes through LayoutParagraphs, which rewrites stacked text, then Measure, which turns
 * paragraphs into a stack of line records with heights, then DrawContent, which places that stack
 * in the ContentBox by anchor, wrapping and shrink-to-fit. The y axis grows upward: the origin is
 * the frame's lower-left corner, and text anchored at the top gets the highest y.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// DrawingML shape (geometry, effects and text body), drawn within the
/// frame size of the layout object.
/// </summary>
public sealed class DrawingMlShapeObject : LayoutObject
{
    /// <summary>
    /// Upper limit on how much ContentHeight may grow the frame; an overshoot of this size or more
    /// leaves the height unchanged.
    /// </summary>
    private const double unbounded = 1e6;
    /// <summary>
    /// LayoutParagraphs inserts this between characters of stacked text, so each character lands on
    /// its own line.
    /// </summary>
    private const string LineSeparatorText = "\n";

    private readonly DrawingMlShapeProperties properties;
    private readonly IReadOnlyList<StyledRun> textRuns;
    private readonly TextStyle paragraphStyle;
    private readonly DrawingMlBodyProperties body;
    private readonly double rotationDeg;
    private readonly double defaultStrokeWidth = 0.75;
    /// <summary>
    /// Null unless set through the Paragraphs init accessor; HasOwnParagraphs and Clone read this
    /// field rather than the derived property.
    /// </summary>
    private readonly IReadOnlyList<DrawingMlTextParagraph>? paragraphs;
    private readonly bool outerParagraphSpacing;
    private readonly bool flipH;
    private readonly bool flipV;

    public DrawingMlShapeObject(
        DrawingMlShapeProperties properties,
        double width,
        double height,
        IReadOnlyList<StyledRun>? textRuns = null,
        TextStyle? paragraphStyle = null,
        DrawingMlBodyProperties? body = null,
        DrawingMlTransform? transform = null)
    {
        ArgumentNullException.ThrowIfNull(properties);
        this.properties = properties;
        this.textRuns = textRuns ?? [];
        // Used when no style is given: Helvetica 12 pt, left aligned. Its font size is the base
        // that ParagraphStyleFor scales.
        this.paragraphStyle = paragraphStyle ?? new TextStyle(
            StandardFont.Helvetica, 12, null, TextAlignment.Left);
        this.body = body ?? DrawingMlBodyProperties.Default;
        rotationDeg = transform?.RotationDeg ?? 0.0;
        flipH = transform?.FlipH ?? false;
        flipV = transform?.FlipV ?? false;
        // Non-finite or non-positive sizes become 0, so later arithmetic never sees NaN or a
        // negative frame.
        FrameSize = new Size(
            double.IsFinite(width) && width > 0 ? width : 0,
            double.IsFinite(height) && height > 0 ? height : 0);
    }

    public DrawingMlShapeProperties Properties => properties;
    public IReadOnlyList<StyledRun> TextRuns => textRuns;
    public TextStyle ParagraphStyle => paragraphStyle;
    public DrawingMlBodyProperties Body => body;
    public double RotationDeg => rotationDeg;

    /// <summary>
    /// Breite einer Linie ohne <c>a:ln/@w</c> in Punkt — je nach Quelle
    /// (DOCX/XLSX/ODF) unterschiedlich; Default PowerPoint (0,75 pt).
    /// </summary>
    public double DefaultStrokeWidth
    {
        get => defaultStrokeWidth;
        init => defaultStrokeWidth = value;
    }

    /// <summary>Paragraphs of the text body; without an explicit paragraph
    /// model a single paragraph of the text runs with the alignment of the
    /// paragraph style.</summary>
    public IReadOnlyList<DrawingMlTextParagraph> Paragraphs
    {
        // Computed on each read, so without an explicit model the single paragraph always reflects
        // the current TextRuns and alignment; empty runs give no paragraphs at all.
        get => paragraphs ?? (TextRuns.Count == 0
            ? []
            : [new DrawingMlTextParagraph(TextRuns, ParagraphStyle.Alignment)]);
        init => paragraphs = value;
    }

    /// <summary>Whether an explicit paragraph model owns the text body.</summary>
    public bool HasOwnParagraphs => paragraphs is not null;
    public bool OuterParagraphSpacing { get => outerParagraphSpacing; init => outerParagraphSpacing = value; }
    public bool FlipH => flipH;
    public bool FlipV => flipV;

    public override LayoutObject Clone()
    {
        // Passes the paragraphs field, not the Paragraphs property, so the copy of a shape without
        // an explicit model still derives its paragraph from TextRuns and HasOwnParagraphs keeps
        // its value. The transform is rebuilt at position 0,0 from the size, rotation and flips.
        var copy = new DrawingMlShapeObject(
            Properties, FrameSize.Width, FrameSize.Height, TextRuns,
            ParagraphStyle, Body,
            new DrawingMlTransform(0, 0, FrameSize.Width, FrameSize.Height, RotationDeg, FlipH, FlipV))
        {
            DefaultStrokeWidth = DefaultStrokeWidth,
            Paragraphs = paragraphs,
            OuterParagraphSpacing = OuterParagraphSpacing
        };
        CopyBaseTo(copy);
        return copy;
    }

    /// <summary>
    /// The size is fixed at construction and the available size is ignored; any growth for auto-fit
    /// text happens only while drawing.
    /// </summary>
    public override LayoutResult Layout(Size available)
        => new(FrameSize, FrameSize);

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double left = originX + X;
        double top = originY + Y;
        double w = FrameSize.Width;
        double h = FrameSize.Height;
        // A frame with only one zero side is still drawn.
        if (!double.IsFinite(left) || !double.IsFinite(top) || (w <= 0 && h <= 0))
            return;

        // Grow-to-fit text can make the frame taller. Lowering top by the growth keeps the upper
        // edge fixed and extends the shape downward. Example: h 100 with 15 pt of overflow gives
        // contentHeight 115, and top moves down by 15.
        double contentHeight = ContentHeight(w, h);
        top -= contentHeight - h;
        h = contentHeight;

        // Rotation turns the whole shape, text included, around the centre of the possibly grown
        // frame. The restore in finally undoes it even if drawing throws.
        bool rotate = double.IsFinite(RotationDeg) && RotationDeg != 0;
        if (rotate)
        {
            canvas.Save();
            canvas.RotateAround(-RotationDeg, left + w / 2, top + h / 2);
        }
        try
        {
            var fx = Properties.Effects ?? DrawingMlEffects.None;
            var prepared = new List<(ShapeFrame Frame,
                IReadOnlyList<DrawingMlLineEnds.Head> Heads)>();
            // Before anything is painted, each frame is styled and loses its plain drop shadow
            // when an outer shadow effect will paint one. It then gets its line-end heads and is
            // laid out at the content size, so both paint paths below work from the same prepared
            // list.
            foreach (var frame in DrawingMlGeometry.CreateFrames(
                Properties, w, h, flipH, flipV, DefaultStrokeWidth))
            {
                DrawingMlShapeStyle.Apply(
                    frame, Properties, RotationDeg, canvas.Size.HeightPoints);
                // outerShdw wird als DrawingMlEffects.OuterShadow gezeichnet —
                // nicht zusaetzlich der einfache ShapeFrame.DropShadow, das
                // wuerde ihn doppelt zeichnen
                if (fx.OuterShadow is not null) frame.DropShadow = null;
                var heads = DrawingMlLineEnds.Prepare(frame, Properties);
                frame.Layout(new Size(w, h));
                prepared.Add((frame, heads));
            }

            // Without effects, shapes and text are painted directly at the absolute origin.
            if (fx == DrawingMlEffects.None)
            {
                DrawShapes(canvas, prepared, left, top);
                DrawContent(canvas, left, top, w, h);
            }
            else
            {
                // regions stay relative to the shape origin, for the mask and front effects drawn
                // under a translated canvas; fillContours are the same outlines shifted to
                // absolute positions.
                var regions = RegionsOf(prepared);
                var fillContours = regions
                    .Select(c => (IReadOnlyList<(double X, double Y)>)
                        c.Select(p => (p.X + left, p.Y + top)).ToList())
                    .ToList();
                DrawingMlEffectPainter.DrawBehind(
                    canvas, Properties, fillContours, RotationDeg);
                // A soft edge applies only if the painter returns a mask. The canvas is then
                // translated to the shape origin so the relative regions line up with the mask,
                // and shapes and front effects are drawn at 0,0. Text is drawn after the mask is
                // cleared, so it never fades with the edge.
                if (fx.SoftEdgePt > 0
                    && DrawingMlEffectPainter.SoftEdgeMask(
                        regions, fx.SoftEdgePt, w, h) is { } softMask)
                {
                    canvas.Save();
                    canvas.Translate(left, top);
                    canvas.SetSoftMask(softMask);
                    DrawShapes(canvas, prepared, 0, 0);
                    DrawingMlEffectPainter.DrawFront(
                        canvas, Properties, regions, RotationDeg);
                    canvas.ClearSoftMask();
                    canvas.Restore();
                }
                else
                {
                    // Without a soft edge, the front effects use the absolute contours, matching
                    // the untranslated canvas.
                    DrawShapes(canvas, prepared, left, top);
                    DrawingMlEffectPainter.DrawFront(
                        canvas, Properties, fillContours, RotationDeg);
                }
                DrawContent(canvas, left, top, w, h);
                // The reflection repaints shapes and text mirrored below the shape, after the
                // original has been drawn.
                if (fx.Reflection is { } reflection)
                    DrawReflection(canvas, prepared, reflection,
                        left, top, w, h);
            }
        }
        finally
        {
            if (rotate) canvas.Restore();
        }
    }

    /// <summary>Prepared shapes (line ends already appended): fill + solid
    /// stroke + heads, post-mask or as the reflection source.</summary>
    private void DrawShapes(
        IZeichenflaeche d,
        List<(ShapeFrame Frame,
              IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames,
        double x,
        double y)
    {
        // Heads are drawn after their frame, at the same offset. They use the frame's stroke
        // colour, or the one-value array [0] when it has none, together with the shape's stroke
        // alpha.
        foreach (var (frame, heads) in frames)
        {
            frame.Draw(d, x, y);
            if (heads.Count > 0)
                DrawingMlLineEnds.Draw(d, heads,
                    frame.StrokeColor ?? [0d], properties.StrokeAlpha, x, y);
        }
    }

    /// <summary>Fill outlines of the prepared shapes, relative to the shape
    /// origin, for region effects (glow/shadow/soft edge/reflection).</summary>
    private static List<IReadOnlyList<(double X, double Y)>> RegionsOf(
        List<(ShapeFrame Frame,
              IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames)
    {
        var result = new List<IReadOnlyList<(double X, double Y)>>();
        foreach (var (frame, _) in frames)
        {
            // Lines enclose no area and are skipped. Of the other frames, only fill contours with
            // at least three points count, each shifted by the frame's own position within the
            // shape.
            if (frame.Kind == ShapeKind.Line) continue;
            foreach (var (contour, isFill) in frame.OutlineContours())
            {
                if (!isFill || contour.Count < 3) continue;
                result.Add(contour
                    .Select(p => (p.x + frame.X, p.y + frame.Y)).ToList());
            }
        }
        return result;
    }

    /// <summary>Spiegelung der Form, um die Distanz versetzt und ueber die
    /// Reflexionsmaske auslaufend.</summary>
    private void DrawReflection(
        IZeichenflaeche d,
        List<(ShapeFrame Frame,
              IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames,
        DrawingMlReflection reflection,
        double left, double top, double w, double h)
    {
        // The mirror maps y to 2*top - dist - y, placing the shape upside down directly below
        // itself with a gap of dist. Example: top 100, h 50 and dist 10 map the span 100..150 onto
        // 40..90, whose lower edge is baseline 40.
        double dist = reflection.DistancePt;
        double baseline = top - dist - h;
        d.Save();
        // The mask is set while the origin sits at the reflection box's lower-left corner; that
        // translation is undone before the mirror transform is applied.
        d.Translate(left, baseline);
        d.SetSoftMask(DrawingMlEffectPainter.ReflectionMask(reflection, w, h));
        d.Translate(-left, -baseline);
        d.Translate(0, 2 * top - dist);
        d.Scale(1, -1);
        DrawShapes(d, frames, left, top);
        DrawContent(d, left, top, w, h);
        d.ClearSoftMask();
        d.Restore();
    }

    private double ContentHeight(double w, double h)
    {
        // Only grow-to-fit bodies with visible text can enlarge the frame; every other case keeps
        // h.
        if (body.AutoFit != DrawingMlAutoFit.GrowShape || !HasText(Paragraphs))
            return h;

        var (_, availableW, availableH) = ContentBox(w, h);
        if (availableW <= 1)
            return h;
        // Measured at full scale with no line-spacing reduction. Unwrapped text is measured
        // against a 1e6 pt width, so it never breaks.
        double needed = Measure(LayoutParagraphs(), body.Wrap ? availableW : 1e6, 1, 0).Height;
        // Vertical and 270° text is never grown.
        if (body.Vertical is DrawingMlTextVertical.Vertical or DrawingMlTextVertical.Vertical270)
            return h;
        // The frame grows by exactly the overshoot. Example: availableH 80 and needed 95 give h +
        // 15.
        return needed > availableH && needed - availableH < unbounded
            ? h + needed - availableH
            : h;
    }

    private IReadOnlyList<DrawingMlTextParagraph> LayoutParagraphs()
    {
        IReadOnlyList<DrawingMlTextParagraph> paragraphs = Paragraphs;
        // Only stacked text is rewritten; every other mode gets the paragraphs unchanged.
        if (body.Vertical != DrawingMlTextVertical.Stacked)
            return paragraphs;

        // Stacked text: each character on a line of its own, centred;
        // blocks are kept as they are.
        var stacked = new List<DrawingMlTextParagraph>();
        foreach (var p in paragraphs)
        {
            if (p.Block is not null) { stacked.Add(p); continue; }
            var runs = new List<StyledRun>();
            // The separator check counts runs collected so far across the whole paragraph. So no
            // break comes before the first character, but each later one, including the first of a
            // following run, gets one. A space adds only the separator, leaving an empty line.
            // Example: "ab c" becomes a, break, b, break, break, c.
            foreach (var run in p.Runs)
            {
                // Inline runs are kept whole and get no separator of their own.
                if (run.Inline is not null) { runs.Add(run); continue; }
                string text = run.Text;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (runs.Count > 0)
                        runs.Add(run with { Text = LineSeparatorText });
                    if (c != ' ') runs.Add(run with { Text = c.ToString() });
                }
            }
            // Bullets are dropped and every line is centred, so the one-character column sits in
            // the middle.
            stacked.Add(p with
            {
                Runs = runs,
                Alignment = TextAlignment.Center,
                Bullet = null
            });
        }
        return stacked;
    }

    private void DrawContent(IZeichenflaeche d, double left, double top,
        double w, double h)
    {
        // Bodies whose runs hold only whitespace draw nothing.
        if (!HasText(Paragraphs)) return;
        var (rect, availableW, availableH) = ContentBox(w, h);
        // Text needs more than 1 pt of width and some positive height; otherwise nothing is drawn.
        if (!double.IsFinite(availableW) || !double.IsFinite(availableH)
            || availableW <= 1 || availableH <= 0)
            return;

        IReadOnlyList<DrawingMlTextParagraph> paragraphs = LayoutParagraphs();

        double scale = 1.0;
        double reduction = body.LineSpacingReduction;
        // An explicit FontScale wins. Otherwise FitScale searches for a scale and may raise
        // reduction, which every later Measure call here then uses.
        if (body.AutoFit == DrawingMlAutoFit.ShrinkText)
        {
            scale = body.FontScale ?? FitScale(paragraphs,
                body.Wrap ? availableW : 1e6, availableH, ref reduction);
        }

        double textW = availableW;
        double originX = 0;
        var stack = Measure(paragraphs, body.Wrap ? textW : 1e6, scale, reduction);
        if (!body.Wrap)
        {
            textW = Math.Max(availableW, stack.MaxWidth);
            originX = paragraphs.Count > 0 ? paragraphs[0].Alignment switch
            {
                TextAlignment.Center => (availableW - textW) / 2,
                TextAlignment.Right => availableW - textW,
                _ => 0
            } : 0;
            stack = Measure(paragraphs, textW, scale, reduction);
        }
        else if (body.AnchorCenter)
        {
            // Wrapped text anchored at the centre is narrowed to its widest line (at least 1 pt),
            // centred, then remeasured at that width.
            textW = Math.Min(availableW, Math.Max(1, stack.MaxWidth));
            originX = (availableW - textW) / 2;
            stack = Measure(paragraphs, textW, scale, reduction);
        }
        // Text taller than the box is clipped to availableH. Bottom anchoring puts it at y 0, any
        // other non-centre anchor at the box's upper edge.
        double textH = Math.Min(stack.Height, availableH);
        double originY = body.Anchor switch
        {
            DrawingMlTextAnchor.Center => (availableH - textH) / 2,
            DrawingMlTextAnchor.Bottom => 0,
            _ => availableH - textH
        };

        d.Save();
        try
        {
            // Body rotation turns around the centre of the content rectangle, before the
            // translation to the text origin.
            double ccx = left + (rect.Left + rect.Right) / 2;
            double ccy = top + (rect.Top + rect.Bottom) / 2;
            if (double.IsFinite(body.RotationDeg) && body.RotationDeg != 0)
                d.RotateAround(-body.RotationDeg, ccx, ccy);
            switch (body.Vertical)
            {
                // For vertical text the origin moves to a corner of the rectangle and the canvas
                // turns 90° one way or the other, so the width and height swapped by ContentBox
                // line up with the text direction.
                case DrawingMlTextVertical.Vertical:
                    d.Translate(left + rect.Left, top + rect.Bottom);
                    d.Rotate(-90);
                    break;
                case DrawingMlTextVertical.Vertical270:
                    d.Translate(left + rect.Right, top + rect.Top);
                    d.Rotate(90);
                    break;
                default:
                    d.Translate(left + rect.Left, top + rect.Top);
                    break;
            }
            // Lines are placed downward from the upper edge of the text block; line.Top is the
            // distance from that edge.
            double bottom = originY + textH;
            foreach (var line in stack.Lines)
            {
                double start = bottom - line.Top;
                // Stops once a line would start at or below the lower edge; the last partly
                // visible text line is cut to the space left.
                if (start <= originY + 0.01) break;
                double visibleHeight = Math.Min(line.Height, start - originY);
                LayoutObject? model = line.Block;
                // A block that does not fit entirely ends all drawing; the return still runs the
                // restore in finally.
                if (model is not null && visibleHeight + 0.01 < line.Height)
                    return; // no room left to place the whole block
                TextFrame? text = line.Text;
                TextFrame? bullet = line.BulletFrame;
                if (model is not null)
                {
                    double width = Math.Min(
                        model.FrameSize.Width, textW);
                    double ox = line.Alignment switch
                    {
                        TextAlignment.Center => (textW - width) / 2,
                        TextAlignment.Right => textW - width,
                        _ => 0
                    };
                    // The block's own X and Y are zeroed while drawing so only the computed origin
                    // counts, then put back so the model's position is left as it was.
                    double modelX = model.X, modelY = model.Y;
                    model.X = 0;
                    model.Y = 0;
                    model.Draw(d, originX + ox, start - line.Height);
                    model.X = modelX;
                    model.Y = modelY;
                    continue;
                }
                if (text is not null)
                {
                    // Text and bullet frames are resized to the visible height before layout, so a
                    // clipped last line is cut off rather than overflowing.
                    text.FrameSize = new Size(textW, visibleHeight);
                    text.Layout(new Size(textW, visibleHeight));
                    text.Draw(d, originX, start - visibleHeight);
                }
                if (bullet is not null)
                {
                    bullet.FrameSize = new Size(
                        textW, visibleHeight);
                    bullet.Layout(new Size(textW, visibleHeight));
                    bullet.Draw(d, originX, start - visibleHeight);
                }
            }
        }
        finally
        {
            d.Restore();
        }
    }

    /// <summary>
    /// Top is the distance from the stack's upper edge to the line's upper edge; Height excludes
    /// paragraph spacing.
    /// </summary>
    private sealed record Line(
        double Top,
        double Height,
        TextFrame? Text,
        TextFrame? BulletFrame,
        LayoutObject? Block,
        TextAlignment Alignment);

    /// <summary>
    /// Height is the total including paragraph spacing; MaxWidth is the widest unwrapped paragraph
    /// or block.
    /// </summary>
    private sealed record Stack(
        IReadOnlyList<Line> Lines,
        double Height,
        double MaxWidth);

    private Stack Measure(IReadOnlyList<DrawingMlTextParagraph> paragraphs, double width,
        double scale, double reduction)
    {
        var lines = new List<Line>();
        double top = 0, maxW = 0;
        // SpcFirstLastPara greift, wenn der Text-Body das Flag traegt
        // oder der Shape es setzt: dann auch Abstand vor dem ersten und
        // nach dem letzten Paragraphen.
        bool spacePara = body.SpaceFirstLastParagraph || OuterParagraphSpacing;
        var widthContext = StyleFontResolver.RunMeasureFor(null);
        for (int paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
        {
            var paragraph = paragraphs[paragraphIndex];
            // Space before is skipped for the first paragraph and space after for the last, unless
            // outer spacing applies. Both scale with the font, and negative values count as 0.
            // Example: three paragraphs with 6 pt after each add 12 pt without outer spacing and
            // 18 pt with it.
            if (paragraphIndex > 0 || spacePara)
                top += Math.Max(0, paragraph.SpaceBeforePt) * scale;
            if (paragraph.Block is { } block)
            {
                // Blocks are laid out at the stack width with unlimited height. A non-positive
                // needed size keeps the block's current dimension, and the width never exceeds the
                // stack width.
                var needed = block.Layout(new Size(width, 1e6)).NeededSize;
                block.FrameSize = new Size(Math.Min(needed.Width > 0 ? needed.Width
                    : block.FrameSize.Width, width), needed.Height > 0
                    ? needed.Height : block.FrameSize.Height);
                lines.Add(new Line(top, block.FrameSize.Height, null, null,
                    block, paragraph.Alignment));
                maxW = Math.Max(maxW, block.FrameSize.Width);
                top += block.FrameSize.Height;
            }
            else
            {
                TextStyle paragraphStyle = ParagraphStyleFor(paragraph, scale, reduction);
                var runs = ScaledRuns(paragraph.Runs, scale);
                bool hasText = runs.Any(r => r.Inline is not null || r.Text.Length > 0);
                double heightPt;
                TextFrame? text = null;
                if (hasText)
                {
                    // Fixed sizing with a 1e6 pt height lets Layout report the full needed height;
                    // the frame is then switched to auto size for drawing.
                    text = new TextFrame(runs, paragraphStyle)
                    {
                        FrameSize = new Size(width, 1e6),
                        Sizing = SizingMode.Fixed
                    };
                    heightPt = text.Layout(new Size(width, 1e6)).NeededSize.Height;
                    text.Sizing = SizingMode.AutoSize;
                    // Width is measured separately and unwrapped, so non-wrapping and centred
                    // layouts know the widest line.
                    maxW = Math.Max(maxW, MeasureWidth(runs, paragraphStyle, widthContext));
                }
                else
                {
                    // A paragraph with no text still takes one line; 12 pt type with no line
                    // height gives 14.4 pt.
                    heightPt = paragraphStyle.LineHeight > 0
                        ? paragraphStyle.LineHeight
                        : paragraphStyle.FontSize * 1.2;
                }

                TextFrame? bullet = null;
                // A bullet appears only on paragraphs with text and uses the style of the first
                // non-inline run. Its left indent is the paragraph indent plus the first-line
                // indent, clamped at 0.
                if (!string.IsNullOrEmpty(paragraph.Bullet) && hasText)
                {
                    var c = runs.FirstOrDefault(r => r.Inline is null)?.Style
                        ?? paragraphStyle;
                    bullet = new TextFrame(
                        [new StyledRun(paragraph.Bullet!, c)],
                        paragraphStyle with
                        {
                            Alignment = TextAlignment.Left,
                            LeftIndent = Math.Max(0, paragraph.LeftIndentPt
                                + paragraph.FirstLineIndentPt),
                            TextIndent = 0,
                            RightIndent = 0
                        });
                }
                lines.Add(new Line(top, heightPt, text, bullet, null, paragraph.Alignment));
                top += heightPt;
            }
            if (paragraphIndex < paragraphs.Count - 1 || spacePara)
                top += Math.Max(0, paragraph.SpaceAfterPt) * scale;
        }
        return new Stack(lines, top, maxW);
    }

    private TextStyle ParagraphStyleFor(DrawingMlTextParagraph paragraph, double scale,
        double reduction)
    {
        // Font size comes from the shape's paragraph style, not the runs; only the line-height
        // estimate looks at the largest run.
        double fontSize = paragraphStyle.FontSize * scale;
        double autoSize = paragraph.Runs.Where(r => r.Inline is null && r.Style is not null)
            .Select(r => r.Style!.FontSize * scale).DefaultIfEmpty(fontSize).Max();
        double lineHeight = 0;
        // An exact spacing shrinks by the reduction. A spacing factor other than 1, or any
        // reduction, gives the largest run size × 1.2 × (factor − reduction, at least 0.1).
        // Example: 20 pt runs at scale 0.9, factor 1 and reduction 0.1 give 18 × 1.2 × 0.9 = 19.44
        // pt. Otherwise lineHeight stays 0.
        if (paragraph.LineSpacingPt > 0)
            lineHeight = paragraph.LineSpacingPt * (1 - reduction);
        else if (Math.Abs(paragraph.LineSpacingFactor - 1) > 1e-9 || reduction > 0)
            lineHeight = autoSize * 1.2 * Math.Max(0.1, paragraph.LineSpacingFactor - reduction);

        // With a bullet the first-line indent is left out here, because the bullet frame applies
        // it as its left indent.
        return paragraphStyle with
        {
            FontSize = fontSize,
            Alignment = paragraph.Alignment,
            LineHeight = lineHeight,
            LeftIndent = Math.Max(0, paragraph.LeftIndentPt),
            RightIndent = Math.Max(0, paragraph.RightIndentPt),
            TextIndent = string.IsNullOrEmpty(paragraph.Bullet) ? paragraph.FirstLineIndentPt : 0
        };
    }

    private static List<StyledRun> ScaledRuns(IReadOnlyList<StyledRun> runs, double scale)
    {
        // At scale 1 the list is only copied; inline runs and runs without a style keep their size
        // at any scale.
        if (Math.Abs(scale - 1) < 1e-9) return runs.ToList();
        return runs.Select(r => r.Inline is null && r.Style is not null
            ? r with { Style = r.Style with { FontSize = r.Style.FontSize * scale } }
            : r).ToList();
    }

    private static double MeasureWidth(IReadOnlyList<StyledRun> runs, TextStyle style,
        Func<TextStyle, string, double> measure)
    {
        // Lays the runs out on a 1e6 pt line, left aligned and with a negative first-line indent
        // clamped to 0. It takes the rightmost piece end plus the right indent and ignores
        // non-finite ends.
        var result = TextLayout.LayoutRuns(runs, 0, 0, 1e6, 1e6,
            style with { Alignment = TextAlignment.Left, TextIndent = Math.Max(0, style.TextIndent) },
            measure);
        double width = 0;
        foreach (var run in result.Pieces)
        {
            double right = run.X + (run.Inline?.Width ?? measure(run.Style, run.Text));
            if (double.IsFinite(right)) width = Math.Max(width, right);
        }
        return width + Math.Max(0, style.RightIndent);
    }

    private double FitScale(IReadOnlyList<DrawingMlTextParagraph> paragraphs,
        double width, double height, ref double reduction)
    {
        // Tries 31 steps from scale 1 down to 0.25 in steps of 0.025. From step 1, the
        // line-spacing reduction rises by the same amount up to 0.2, never below the incoming
        // value. Example: step 4 tests scale 0.9 with reduction max(r, 0.1). The first step that
        // fits, within 0.01 pt, wins.
        for (int step = 0; step <= 30; step++)
        {
            double scale = 1.0 - step * 0.025;
            double actualReduction = Math.Max(reduction, Math.Min(0.2, step * 0.025));
            if (Measure(paragraphs, width, scale, step == 0 ? reduction : actualReduction).Height
                <= height + 0.01)
            {
                reduction = step == 0 ? reduction : actualReduction;
                return scale;
            }
        }
        // If nothing fits, the smallest scale is used with a reduction of at least 0.2.
        reduction = Math.Max(reduction, 0.2);
        return 0.25;
    }

    /// <summary>
    /// Blocks and inline runs count as content; runs holding only whitespace do not.
    /// </summary>
    private static bool HasText(IReadOnlyList<DrawingMlTextParagraph> paragraphs)
        => paragraphs.Any(p => p.Block is not null
            || p.Runs.Any(r => r.Inline is not null
                || !string.IsNullOrWhiteSpace(r.Text)));

    private ((double Left, double Top, double Right, double Bottom) Rect, double Width, double Height)
        ContentBox(double width, double height)
    {
        DrawingMlTextRect r = DrawingMlGeometry.TextRectangle(properties, width, height);
        double left = r.Left, right = r.Right, top = r.Top, bottom = r.Bottom;
        // Flips mirror the geometry's text rectangle within the frame. The tuple built next
        // applies the insets and measures Top and Bottom from the frame's bottom, so its Top holds
        // the lower edge, matching the upward y used by DrawContent.
        if (flipH) (left, right) = (width - right, width - left);
        if (flipV) (top, bottom) = (height - bottom, height - top);

        (double Left, double Top, double Right, double Bottom) rect = (
            left + body.LeftInsetPt, height - bottom + body.BottomInsetPt,
            right - body.RightInsetPt, height - top - body.TopInsetPt);
        double originalWidth = rect.Right - rect.Left;
        double originalHeight = rect.Bottom - rect.Top;
        // For vertical text the measuring width and height are swapped, while Rect keeps the
        // unrotated edges that DrawContent translates to.
        bool vertical = body.Vertical is DrawingMlTextVertical.Vertical or DrawingMlTextVertical.Vertical270;
        return (rect,
            vertical ? originalHeight : originalWidth,
            vertical ? originalWidth : originalHeight);
    }
}

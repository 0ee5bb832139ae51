/*
 * Draws one vector shape with its text. The constructor stores the shape data, the frame size, the
 * rotation and the flips. Draw builds the shape's frames from the geometry and draws them. When
 * the shape has effects, it also draws the effects around the filled outline. It then sets the
 * paragraphs into the text box, and a reflection comes last. The text path runs from
 * PrepareParagraphs to MeasureBlock, which builds one TextFrame per paragraph, then to DrawText,
 * which stacks the frames from the top. Text coordinates grow upward: y is the bottom edge of the
 * shape, and the text box is measured from that bottom.
 */
namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Die gezeichnete Form mit ihrem Text. Die Gestalt bestimmt die Geometrie; der Text wird in die
/// Textbox aus <see cref="DrawingMlBodyProperties"/> gesetzt.
/// </summary>
public sealed class DrawingMlShapeObject : LayoutObject
{
    // Eine praktisch unbegrenzte Höhe beim Messen, ohne Umbruch auch als Breite verwendet.
    private const double UnboundedHeight = 1_000_000d;

    // Die eigenen Absätze; ohne sie steht der Text als ein Absatz.
    private readonly IReadOnlyList<DrawingMlTextParagraph>? _paragraphs;

    /// <summary>Eine Form mit Geometrie, Abmessungen, Text und Lage.</summary>
    public DrawingMlShapeObject(
        DrawingMlShapeProperties properties,
        double width, double height,
        IReadOnlyList<StyledRun>? textRuns = null, TextStyle? paragraphStyle = null,
        DrawingMlBodyProperties? body = null, DrawingMlTransform? transform = null)
    {
        ArgumentNullException.ThrowIfNull(properties);
        Properties = properties;
        TextRuns = textRuns ?? [];
        ParagraphStyle = paragraphStyle ?? new TextStyle();
        Body = body ?? DrawingMlBodyProperties.Default;
        // Only the rotation and the flips are taken from the transform; its position and size
        // values are not read.
        RotationDeg = transform?.RotationDeg ?? 0;
        FlipH = transform?.FlipH ?? false;
        FlipV = transform?.FlipV ?? false;
        // A non-finite or non-positive width or height becomes 0. Draw skips the shape only when
        // both sides are 0.
        FrameSize = new Size(double.IsFinite(width) && width > 0 ? width : 0d,
            double.IsFinite(height) && height > 0 ? height : 0d);
    }

    /// <summary>Die Zeichnungsdaten: Geometrie, Füllung, Linie und Effekte.</summary>
    public DrawingMlShapeProperties Properties { get; }

    /// <summary>Der Text in Inline-Reihenfolge; leerer Text bei einer Form ohne Text.</summary>
    public IReadOnlyList<StyledRun> TextRuns { get; }

    /// <summary>
    /// Der Stil des Textes, wenn er keine eigenen Absätze trägt.
    /// </summary>
    public TextStyle ParagraphStyle { get; }

    /// <summary>Die Eigenschaften der Textbox: Ränder, Verankerung, Umbruch und Anpassung.</summary>
    public DrawingMlBodyProperties Body { get; }

    /// <summary>
    /// Die Drehung der Form in Grad.
    /// </summary>
    public double RotationDeg { get; }

    /// <summary>Die Strichbreite in Punkt für Formen ohne eigene Angabe.</summary>
    public double DefaultStrokeWidth {
        // The property is init-only and the constructor does not take it, so Clone has to copy it
        // explicitly.
        get;
        init;
    } = 0.75;

    /// <summary>
    /// Die Absätze des Textes. Ohne eigene Absätze steht der Text als ein Absatz in der Ausrichtung des Absatzstils.
    /// </summary>
    public IReadOnlyList<DrawingMlTextParagraph> Paragraphs
    {
        // Without own paragraphs, the getter builds a new single paragraph from TextRuns on every
        // read. With no runs it returns an empty list, which HasText treats as "no text".
        get => this._paragraphs ?? (this.TextRuns.Count == 0
               ? []
               : [new DrawingMlTextParagraph(this.TextRuns, this.ParagraphStyle.Alignment)]);
        init => this._paragraphs = value;
    }

    /// <summary>
    /// <c>true</c>, wenn die Form eigene Absätze trägt.
    /// </summary>
    public bool HasOwnParagraphs => this._paragraphs is not null;

    /// <summary>
    /// Ob der Abstand vor dem ersten und nach dem letzten Absatz gilt.
    /// </summary>
    public bool OuterParagraphSpacing {
        // MeasureBlock applies the space before the first paragraph and after the last one when
        // either this flag or Body.SpaceFirstLastParagraph is set.
        get;
        init;
    }

    /// <summary>Die Spiegelung der Gestalt an der senkrechten Achse.</summary>
    public bool FlipH { get; }

    /// <summary>Die Spiegelung der Gestalt an der waagrechten Achse.</summary>
    public bool FlipV { get; }

    // Die Kopie mit denselben Daten, Absätzen und Grundeigenschaften.
    public override LayoutObject Clone()
    {
        // The transform is rebuilt at position 0,0 because the constructor reads only its rotation
        // and flips. Passing the field with the null-forgiving operator keeps a null field null,
        // so the copy also reports HasOwnParagraphs as false and builds its paragraph from
        // TextRuns.
        DrawingMlShapeObject copy = new DrawingMlShapeObject(
            this.Properties, this.FrameSize.Width, this.FrameSize.Height, this.TextRuns,
            this.ParagraphStyle, this.Body,
            new DrawingMlTransform(0, 0, this.FrameSize.Width, this.FrameSize.Height, this.RotationDeg,
                this.FlipH, this.FlipV))
        {
            DefaultStrokeWidth = this.DefaultStrokeWidth,
            Paragraphs = this._paragraphs!,
            OuterParagraphSpacing = this.OuterParagraphSpacing,
        };
        // CopyBaseTo carries over the LayoutObject state, including the position that Draw adds to
        // the origin.
        this.CopyBaseTo(copy);
        return copy;
    }

    /// <summary>Die Form behält ihre Abmessungen.</summary>
    public override LayoutResult Layout(Size available) =>
        new(this.FrameSize, this.FrameSize);

    /// <summary>Zeichnet Form, Effekte, Text und Spiegelung auf die Zeichenfläche.</summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double x = originX + this.X;
        double y = originY + this.Y;
        double w = this.FrameSize.Width;
        double h = this.FrameSize.Height;
        // The shape is skipped for a non-finite position, or when both the width and the height
        // are 0.
        if (!double.IsFinite(x) || !double.IsFinite(y) || (w <= 0 && h <= 0))
        {
            return;
        }

        // Die Textbox wächst um das, was der umgebrochene Text beim Messen mehr braucht als ihre
        // Rohhöhe; der Bezugspunkt verschiebt sich um diesen Zuwachs.
        h = this.DrawnHeight(w, h);
        // Lowering y by the growth keeps the top edge fixed. For example, with a height of 50
        // grown to 70, y drops by 20 and y + 70 equals the old y + 50.
        y -= h - this.FrameSize.Height;
        bool rotated = double.IsFinite(this.RotationDeg) && this.RotationDeg != 0d;

        if (rotated)
        {
            canvas.Save();
            // The rotation is negated and turns around the centre of the grown frame. The matching
            // Restore happens in the finally block.
            canvas.RotateAround(-this.RotationDeg, x + (w / 2d), y + (h / 2d));
        }

        try
        {
            // Jedes Teil der Gestalt wird gestaltet, mit seinen Linienenden vorbereitet und gemessen.
            DrawingMlEffects effect = this.Properties.Effects ?? DrawingMlEffects.None;
            List<(ShapeFrame Shape, IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames = [];
            foreach (ShapeFrame shape in DrawingMlGeometry.CreateFrames(
                this.Properties, w, h, this.FlipH, this.FlipV, this.DefaultStrokeWidth))
            {
                // Only a frame's own drop shadow is cleared when the effects carry an outer
                // shadow, so the frames do not draw one themselves.
                DrawingMlShapeStyle.Apply(shape, this.Properties, this.RotationDeg, canvas.Size.HeightPoints);
                if (effect.OuterShadow is not null)
                {
                    shape.DropShadow = null;
                }

                // The line-end heads are prepared before the frame is laid out, and are kept next
                // to the frame for DrawFrames.
                IReadOnlyList<DrawingMlLineEnds.Head> heads = DrawingMlLineEnds.Prepare(shape, this.Properties);
                shape.Layout(new Size(w, h));
                frames.Add((shape, heads));
            }

            if (effect == DrawingMlEffects.None)
            {
                // The path without effects draws the frames and then the text, and no reflection.
                DrawFrames(canvas, frames, x, y);
                this.DrawText(canvas, x, y, w, h);
                return;
            }

            // Die Effekte folgen der Silhouette der gefüllten Umrisse.
            List<IReadOnlyList<(double, double)>> silhouette = Silhouette(frames);
            // Silhouette returns coordinates local to the shape. This copy moves them onto the
            // sheet for the drawing calls that work in sheet coordinates.
            List<IReadOnlyList<(double, double)>> silhouetteOnSheet = silhouette.Select(c =>
            {
                List<(double, double)> moved = [];
                moved.AddRange(c.Select(p => (p.Item1 + x, p.Item2 + y)));
                return (IReadOnlyList<(double, double)>)moved;
            }).ToList();

            DrawingMlEffectPainter.DrawBehind(canvas, this.Properties, silhouetteOnSheet, this.RotationDeg);
            if (effect.SoftEdgePt > 0)
            {
                // The soft-edge mask is built in local coordinates of size w by h. Because of
                // that, the block below translates to x,y and draws the frames at 0,0 with the
                // local silhouette.
                SoftMask? mask = DrawingMlEffectPainter.SoftEdgeMask(
                    silhouette, effect.SoftEdgePt, w, h);
                if (mask is not null)
                {
                    canvas.Save();
                    canvas.Translate(x, y);
                    canvas.SetSoftMask(mask);
                    DrawFrames(canvas, frames, 0, 0);
                    DrawingMlEffectPainter.DrawFront(canvas, this.Properties, silhouette, this.RotationDeg);
                    canvas.ClearSoftMask();
                    canvas.Restore();
                }
                else
                {
                    // Without a mask, the frames and the front effects are drawn as in the branch
                    // without a soft edge.
                    DrawFrames(canvas, frames, x, y);
                    DrawingMlEffectPainter.DrawFront(canvas, this.Properties, silhouetteOnSheet, this.RotationDeg);
                }
            }
            else
            {
                DrawFrames(canvas, frames, x, y);
                DrawingMlEffectPainter.DrawFront(canvas, this.Properties, silhouetteOnSheet, this.RotationDeg);
            }

            // The text is drawn after the soft mask has been cleared, so the soft edge does not
            // fade it.
            this.DrawText(canvas, x, y, w, h);

            if (effect.Reflection is { } reflection)
            {
                this.DrawReflection(canvas, frames, reflection, x, y, w, h);
            }
        }
        finally
        {
            if (rotated)
            {
                canvas.Restore();
            }
        }
    }

    // Zeichnet die Teile der Gestalt mit ihren Linienenden.
    private void DrawFrames(
        IZeichenflaeche canvas, IReadOnlyList<(ShapeFrame Shape, IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames, double x, double y)
    {
        // The frames are drawn in the order CreateFrames produced them, each followed by its own
        // line ends.
        foreach ((ShapeFrame shape, IReadOnlyList<DrawingMlLineEnds.Head> heads) in frames)
        {
            shape.Draw(canvas, x, y);
            if (heads.Count > 0)
            {
                // Die Linienenden tragen die Farbe des Strichs.
                DrawingMlLineEnds.Draw(canvas, heads,
                    shape.StrokeColor ?? [0d], this.Properties.StrokeAlpha, x, y);
            }
        }
    }

    // Die gefüllten Umrisse aller Teile außer den Textboxen, auf die Form verschoben.
    private static List<IReadOnlyList<(double, double)>> Silhouette(
        IReadOnlyList<(ShapeFrame Shape, IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames)
    {
        List<IReadOnlyList<(double, double)>> result = [];
        foreach ((ShapeFrame shape, IReadOnlyList<DrawingMlLineEnds.Head> _) in frames)
        {
            // Text box parts add no outline, so the effects follow only the drawn geometry.
            if (shape.Kind == ShapeKind.Textbox)
            {
                continue;
            }

            foreach ((IReadOnlyList<(double, double)> points, bool fill) in shape.OutlineContours())
            {
                // Unfilled contours and contours with fewer than three points enclose no area and
                // are skipped.
                if (!fill || points.Count < 3)
                {
                    continue;
                }

                List<(double, double)> moved = [];
                // Each contour is offset by its frame's own position, so all contours share the
                // shape's local space.
                moved.AddRange(points.Select(p => (p.Item1 + shape.X, p.Item2 + shape.Y)));
                result.Add(moved);
            }
        }

        return result;
    }

    // Die Spiegelung unterhalb der Form, mit der Maske der Reflexion ausgeblendet.
    private void DrawReflection(
        IZeichenflaeche canvas, IReadOnlyList<(ShapeFrame Shape, IReadOnlyList<DrawingMlLineEnds.Head> Heads)> frames, DrawingMlReflection reflection, double x, double y, double w, double h)
    {
        double distance = reflection.DistancePt;
        // The bottom is the lower edge of the mirrored image, one gap and one shape height below
        // y.
        double bottom = y - distance - h;
        canvas.Save();
        canvas.Translate(x, bottom);
        // The mask is placed in a space translated to x,bottom, and that translation is then
        // undone before mirroring.
        canvas.SetSoftMask(DrawingMlEffectPainter.ReflectionMask(reflection, w, h));
        canvas.Translate(-x, -bottom);
        canvas.Translate(0, 2 * y - distance);
        // Translating by 2y − distance and scaling y by −1 maps a point y′ to 2y − distance − y′.
        // With y = 100, h = 40 and distance = 5, the shape's bottom 100 lands at 95 and its top
        // 140 lands at 55, which is the bottom value. The image therefore sits directly under the
        // shape, 5 points apart.
        canvas.Scale(1, -1);
        DrawFrames(canvas, frames, x, y);
        // The text is mirrored together with the frames and uses the same mask.
        this.DrawText(canvas, x, y, w, h);
        canvas.ClearSoftMask();
        canvas.Restore();
    }

    // Die Höhe der Form nach dem Text, wenn sie mit dem Text wächst.
    private double DrawnHeight(double w, double h)
    {
        // Only GrowShape with visible text can change the height; every other case keeps h.
        if (this.Body.AutoFit != DrawingMlAutoFit.GrowShape || !HasText(this.Paragraphs))
        {
            return h;
        }

        (_, double layoutW, double layoutH) = this.TextBox(w, h);
        if (layoutW <= 1)
        {
            return h;
        }

        // Measured at unshrunk size and without reduction, at layoutW only when the text wraps.
        double needed = MeasureBlock(this.PrepareParagraphs(), this.Body.Wrap ? layoutW : UnboundedHeight, 1, 0).Height;
        bool vertical = this.Body.Vertical is DrawingMlTextVertical.Vertical or DrawingMlTextVertical.Vertical270;
        // Vertical text never grows the shape. Growth also needs the needed height to fit within
        // UnboundedHeight of the box height. With layoutH = 30 and needed = 42, the height becomes
        // h + 12.
        return !vertical && needed > layoutH && needed - layoutH < UnboundedHeight ? h + (needed - layoutH) : h;
    }

    // Hat der Text sichtbaren Inhalt?
    private static bool HasText(IReadOnlyList<DrawingMlTextParagraph> paragraphs)
        => paragraphs.Any(p => p.Block is not null ||
                               p.Runs.Any(r => r.Inline is not null || !string.IsNullOrWhiteSpace(r.Text)));

    /// <summary>
    /// Der Innenraum der Textbox und seine Abmessungen in Schreibrichtung, nach Spiegelung und Innenrändern.
    /// </summary>
    private (System.ValueTuple<double, double, double, double> Box, double LayoutW, double LayoutH) TextBox(double w, double h)
    {
        DrawingMlTextRect baseRect = DrawingMlGeometry.TextRectangle(this.Properties, w, h);
        double left = baseRect.Left;
        double right = baseRect.Right;
        double top = baseRect.Top;
        double bottom = baseRect.Bottom;
        if (this.FlipH)
        {
            (left, right) = (w - right, w - left);
        }

        if (this.FlipV)
        {
            (top, bottom) = (h - bottom, h - top);
        }

        (double, double, double, double) box = (left + this.Body.LeftInsetPt, h - bottom + this.Body.BottomInsetPt,
            right - this.Body.RightInsetPt, h - top - this.Body.TopInsetPt);
        double boxW = box.Item3 - box.Item1;
        double boxH = box.Item4 - box.Item2;
        bool vertical = this.Body.Vertical is DrawingMlTextVertical.Vertical or DrawingMlTextVertical.Vertical270;
        // For vertical text, the measured width runs along the box height, so the two sizes are
        // swapped.
        return (box, vertical ? boxH : boxW, vertical ? boxW : boxH);
    }

    // Setzt den Text in die Textbox: Schrift anpassen, messen, verankern und die Absätze von oben nach unten zeichnen.
    private void DrawText(IZeichenflaeche canvas, double x, double y,
        double w, double h)
    {
        if (!HasText(this.Paragraphs))
        {
            return;
        }

        (System.ValueTuple<double, double, double, double> box, double layoutW, double layoutH) = this.TextBox(w, h);

        // Bei zu kleinen oder nicht endlichen Boxen wird kein Text gezeichnet.
        if (!double.IsFinite(layoutW) || !double.IsFinite(layoutH) || layoutW <= 1d || layoutH <= 0)
        {
            return;
        }

        IReadOnlyList<DrawingMlTextParagraph> paragraphs = this.PrepareParagraphs();
        double scale = 1d;
        double reduction = this.Body.LineSpacingReduction;
        if (this.Body.AutoFit == DrawingMlAutoFit.ShrinkText)
        {
            // A stored FontScale is used as given and leaves the reduction at the Body value.
            // Otherwise FindFontScale searches for a scale and may raise the reduction through the
            // ref parameter.
            scale = this.Body.FontScale ?? FindFontScale(paragraphs, this.Body.Wrap ? layoutW : UnboundedHeight, layoutH, ref reduction);
        }

        MeasuredBlock measured = MeasureBlock(
            paragraphs, this.Body.Wrap ? layoutW : UnboundedHeight, scale, reduction);
        double drawWidth = layoutW;
        double textX = 0;
        if (!this.Body.Wrap)
        {
            // Without wrapping, the block is at least as wide as its longest line. The first
            // paragraph's alignment shifts it: with layoutW = 100 and a natural width of 160,
            // centred text starts at textX = −30.
            drawWidth = Math.Max(layoutW, measured.NaturalWidth);
            textX = paragraphs.Count > 0 ? paragraphs[0].Alignment switch
            {
                TextAlignment.Center => (layoutW - drawWidth) / 2d,
                TextAlignment.Right => layoutW - drawWidth,
                _ => 0d,
            } : 0d;
            measured = MeasureBlock(paragraphs, drawWidth, scale, reduction);
        }
        else if (this.Body.AnchorCenter)
        {
            // With a centred anchor, the block narrows to its natural width, limited to the range
            // from 1 to layoutW, and is centred. For example, layoutW = 200 and a natural width of
            // 120 give textX = 40. The block is then measured again at that width.
            drawWidth = Math.Min(layoutW, Math.Max(1, measured.NaturalWidth));
            textX = (layoutW - drawWidth) / 2d;
            measured = MeasureBlock(paragraphs, drawWidth, scale, reduction);
        }

        // Text taller than the box is limited to the box height, and the items below that height
        // are cut off in the loop.
        double textH = Math.Min(measured.Height, layoutH);
        // The values are distances from the box bottom. Bottom anchoring puts the text at 0, and
        // the default, top, puts it at layoutH − textH.
        double textY = this.Body.Anchor switch
        {
            DrawingMlTextAnchor.Center => (layoutH - textH) / 2d,
            DrawingMlTextAnchor.Bottom => 0d,
            _ => layoutH - textH,
        };
        canvas.Save();
        try
        {
            double centerX = x + ((box.Item1 + box.Item3) / 2d);
            // The centre is taken in sheet coordinates before the translation below, so the text
            // rotation turns around the middle of the box.
            double centerY = y + ((box.Item2 + box.Item4) / 2d);
            if (double.IsFinite(this.Body.RotationDeg) && this.Body.RotationDeg != 0d)
            {
                canvas.RotateAround(-this.Body.RotationDeg, centerX, centerY);
            }

            switch (this.Body.Vertical)
            {
                case DrawingMlTextVertical.Vertical:
                    // Text rotated by −90 starts at the top-left corner of the box; text rotated
                    // by 90 starts at the bottom-right corner.
                    canvas.Translate(x + box.Item1, y + box.Item4);
                    canvas.Rotate(-90);
                    break;
                case DrawingMlTextVertical.Vertical270:
                    canvas.Translate(x + box.Item3, y + box.Item2);
                    canvas.Rotate(90);
                    break;
                default:
                    canvas.Translate(x + box.Item1, y + box.Item2);
                    break;
            }

            // The cursor starts at the top of the text. Each item's offset counts downward from
            // there, and paragraphY is that item's top edge.
            double cursorY = textY + textH;
            foreach (BlockItem item in measured.Items)
            {
                double paragraphY = cursorY - item.Offset;
                double paragraphBottom = paragraphY - item.Height;
                // An item whose top reaches the bottom of the visible text ends drawing, and so
                // does every item after it.
                if (paragraphY <= textY + 0.01d)
                {
                    break;
                }

                // The visible height cuts a partly visible paragraph at the bottom of the text
                // area.
                double visibleH = Math.Min(item.Height, paragraphY - textY);

                if (item.Block is { } graphic)
                {
                    // Ein eingebetteter Block wird nur ganz gezeichnet.
                    if (visibleH + 0.01d < item.Height)
                    {
                        break;
                    }

                    // A graphic wider than the text width is clamped, and it is placed by its own
                    // paragraph's alignment.
                    double graphicW = Math.Min(graphic.FrameSize.Width, drawWidth);
                    double graphicX = item.Alignment switch
                    {
                        TextAlignment.Center => (drawWidth - graphicW) / 2d,
                        TextAlignment.Right => drawWidth - graphicW,
                        _ => 0d,
                    };
                    // Der Block wird ohne seine eigene Lage gezeichnet und behält sie danach.
                    double gx = graphic.X;
                    double gy = graphic.Y;
                    // Draw adds the object's own position to the origin, so the position is set to
                    // zero for this call and restored afterwards.
                    graphic.X = 0;
                    graphic.Y = 0;
                    graphic.Draw(canvas, textX + graphicX, paragraphBottom);
                    graphic.X = gx;
                    graphic.Y = gy;
                    continue;
                }

                if (item.Frame is { } frame)
                {
                    double frameH = visibleH;
                    // The frame is resized and laid out again at the visible height, then drawn
                    // with its bottom edge at the bottom of the visible part.
                    frame.FrameSize = new Size(drawWidth, frameH);
                    frame.Layout(new Size(drawWidth, frameH));
                    frame.Draw(canvas, textX, paragraphY - frameH);
                }

                if (item.Bullet is { } bullet)
                {
                    // The bullet frame covers the same area as the text frame. Its own left indent
                    // places the bullet character.
                    bullet.FrameSize = new Size(drawWidth, visibleH);
                    bullet.Layout(new Size(drawWidth, visibleH));
                    bullet.Draw(canvas, textX, paragraphY - visibleH);
                }
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    // Die Absätze für das Messen. Gestapelter Text steht mit einem Zeichen je Zeile, zentriert und ohne Aufzählungszeichen.
    private IReadOnlyList<DrawingMlTextParagraph> PrepareParagraphs()
    {
        IReadOnlyList<DrawingMlTextParagraph> paragraphs = this.Paragraphs;
        // Text that is not Stacked is measured as is.
        if (this.Body.Vertical is not DrawingMlTextVertical.Stacked)
        {
            return paragraphs;
        }

        // Der Zeilenumbruch kommt nur zwischen die Zeichen, nicht vor das erste.
        List<DrawingMlTextParagraph> characters = [];
        foreach (DrawingMlTextParagraph paragraph in paragraphs)
        {
            if (paragraph.Block is not null)
            {
                characters.Add(paragraph);
                continue;
            }

            List<StyledRun> runs = [];
            foreach (StyledRun run in paragraph.Runs)
            {
                if (run.Inline is not null)
                {
                    runs.Add(run);
                    continue;
                }

                string text = run.Text;
                for (int c = 0; c < text.Length; c++)
                {
                    char ch = text[c];
                    // The line break comes before each character except the first. Because a space
                    // still adds the break but no character, "A B" becomes A, break, break, B, so
                    // the space leaves an empty line. The runs list is not reset between runs, so
                    // the breaks continue across run boundaries.
                    if (runs.Count > 0)
                    {
                        runs.Add(run with { Text = "\n" });
                    }

                    if (ch != ' ')
                    {
                        runs.Add(run with { Text = ch.ToString() });
                    }
                }
            }

            characters.Add(paragraph with { Runs = runs, Alignment = TextAlignment.Center, Bullet = null });
        }

        return characters;
    }

    // Misst die Absätze in der gegebenen Breite: Lage, Höhe und natürliche Breite jedes Schrittes.
    private MeasuredBlock MeasureBlock(
        IReadOnlyList<DrawingMlTextParagraph> paragraphs, double width, double scale, double reduction)
    {
        List<BlockItem> items = [];
        double offset = 0;
        double naturalWidth = 0;
        // Space before the first paragraph and after the last one is added only when outer spacing
        // is on. Spacing between paragraphs is always added, scaled, with negative values treated
        // as 0.
        bool boundary = this.Body.SpaceFirstLastParagraph || this.OuterParagraphSpacing;
        Func<TextStyle, string, double> measure = StyleFontResolver.RunMeasureFor(null);
        for (int p = 0; p < paragraphs.Count; p++)
        {
            DrawingMlTextParagraph paragraph = paragraphs[p];
            if (p > 0 || boundary)
            {
                offset += Math.Max(0d, paragraph.SpaceBeforePt) * scale;
            }

            // Ein eingebetteter Block misst sich in der Breite der Textbox.
            if (paragraph.Block is { } graphic)
            {
                // A block is laid out at the text width. A non-positive needed size falls back to
                // its current frame size, and its width is never more than the text width.
                Size needed = graphic.Layout(new Size(width, UnboundedHeight)).NeededSize;
                graphic.FrameSize = new Size(
                    Math.Min(needed.Width > 0 ? needed.Width : graphic.FrameSize.Width, width),
                    needed.Height > 0 ? needed.Height : graphic.FrameSize.Height);
                items.Add(new BlockItem(
                    offset, graphic.FrameSize.Height, null, null, graphic, paragraph.Alignment));
                naturalWidth = Math.Max(naturalWidth, graphic.FrameSize.Width);
                offset += graphic.FrameSize.Height;
            }
            else
            {
                TextStyle style = this.ParagraphTextStyle(paragraph, scale, reduction);
                List<StyledRun> runs = Scaled(paragraph.Runs, scale);
                bool hasText = runs.Any(r => r.Inline is not null || r.Text.Length > 0);
                double height;
                TextFrame? frame = null;
                if (hasText)
                {
                    // The frame is measured at a fixed size with an open height and then switched
                    // to Auto sizing, so that its later layout in DrawText follows the size set
                    // there.
                    frame = new TextFrame(runs, style)
                    {
                        FrameSize = new Size(width, UnboundedHeight),
                        Sizing = SizingMode.Fixed,
                    };
                    height = frame.Layout(new Size(width, UnboundedHeight)).NeededSize.Height;
                    frame.Sizing = SizingMode.Auto;
                    naturalWidth = Math.Max(naturalWidth, NaturalWidth(runs, style, measure));
                }
                else
                {
                    // An empty paragraph still takes one line: its style's line height, or 1.2
                    // times the font size, so 12 pt gives 14.4.
                    height = style.LineHeight > 0 ? style.LineHeight : style.FontSize * 1.2d;
                }

                TextFrame? bullet = null;
                // A bullet appears only on paragraphs with text. It uses the style of the first
                // non-inline run, and its indent is the left indent plus the first-line indent,
                // never below 0.
                if (!string.IsNullOrEmpty(paragraph.Bullet) && hasText)
                {
                    TextStyle bulletStyle = runs.FirstOrDefault(r => r.Inline is null)?.Style ?? style;
                    bullet = new TextFrame(
                        [new StyledRun(paragraph.Bullet, bulletStyle)],
                        style with
                        {
                            Alignment = TextAlignment.Left,
                            LeftIndent = Math.Max(0d, paragraph.LeftIndentPt + paragraph.FirstLineIndentPt),
                            TextIndent = 0d,
                            RightIndent = 0d,
                        });
                }

                // The offset is the distance from the top of the block to the top of this item.
                // The final offset is the height of the whole block.
                items.Add(new BlockItem(offset, height, frame, bullet, null, paragraph.Alignment));
                offset += height;
            }

            if (p < paragraphs.Count - 1 || boundary)
            {
                offset += Math.Max(0d, paragraph.SpaceAfterPt) * scale;
            }
        }

        return new MeasuredBlock(items, offset, naturalWidth);
    }

    // Der Stil eines Absatzes mit skalierter Schrift, reduziertem Zeilenabstand und seinen Einzügen.
    private TextStyle ParagraphTextStyle(DrawingMlTextParagraph p, double scale, double reduction)
    {
        double fontSize = this.ParagraphStyle.FontSize * scale;
        // The largest scaled run size sets the line height. The paragraph font size is used when
        // no styled run exists.
        double runSize = p.Runs.Where(r => r.Inline is null && r.Style is not null)
            .Select(r => r.Style!.FontSize * scale).DefaultIfEmpty(fontSize).Max();
        double lineHeight = 0d;
        if (p.LineSpacingPt > 0)
        {
            // A fixed line spacing is reduced as a fraction: 20 pt with a reduction of 0.1 gives
            // 18 pt.
            lineHeight = p.LineSpacingPt * (1d - reduction);
        }
        else if (Math.Abs(p.LineSpacingFactor - 1d) > 1e-9 || reduction > 0)
        {
            // A relative spacing has the reduction subtracted from its factor and is never below
            // 0.1. For example, 10 pt, factor 1 and reduction 0.1 give 10 × 1.2 × 0.9 = 10.8. With
            // factor 1 and no reduction, the line height stays 0.
            lineHeight = runSize * 1.2d * Math.Max(0.1d, p.LineSpacingFactor - reduction);
        }

        return this.ParagraphStyle with
        {
            FontSize = fontSize,
            Alignment = p.Alignment,
            LineHeight = lineHeight,
            // Mit Aufzählungszeichen trägt das Zeichen den Erstzeileneinzug, nicht der Text.
            LeftIndent = Math.Max(0d, p.LeftIndentPt),
            RightIndent = Math.Max(0d, p.RightIndentPt),
            TextIndent = string.IsNullOrEmpty(p.Bullet) ? p.FirstLineIndentPt : 0d,
        };
    }

    private static List<StyledRun> Scaled(IReadOnlyList<StyledRun> runs, double scale)
    {
        // At scale 1 the runs are only copied into a new list.
        if (Math.Abs(scale - 1) < 1e-9)
        {
            return runs.ToList();
        }

        // Inline runs and runs without a style keep their size; only styled text runs are scaled.
        return runs.Select(r => r.Inline is null && r.Style is not null
            ? r with { Style = r.Style with { FontSize = r.Style.FontSize * scale } }
            : r).ToList();
    }

    // Die Breite des Textes ohne Umbruch.
    private static double NaturalWidth(
        IReadOnlyList<StyledRun> runs, TextStyle style, Func<TextStyle, string, double> measure)
    {
        // The runs are laid out on one line of practically unlimited width, left-aligned. A
        // negative first-line indent is treated as 0.
        RunLayoutResult line = TextLayout.LayoutRuns(
            runs, 0d, 0d, UnboundedHeight, UnboundedHeight,
            style with { Alignment = TextAlignment.Left, TextIndent = Math.Max(0d, style.TextIndent) }, measure);
        double width = 0d;
        foreach (PositionedRun position in line.Pieces)
        {
            // The width is the furthest right end of any piece: its start plus the inline width or
            // the measured text width. Non-finite ends are ignored.
            double end = position.X + (position.Inline?.Width ?? measure(position.Style, position.Text));
            if (double.IsFinite(end))
            {
                width = Math.Max(width, end);
            }
        }

        return width + Math.Max(0d, style.RightIndent);
    }

    // Verkleinert die Schrift in Schritten von 2,5 %, bis der Text in die Textbox passt; die Reduktion des
    // Zeilenabstands steigt dabei bis 20 %. Passt nichts, bleibt ein Viertel der Schriftgröße.
    private double FindFontScale(IReadOnlyList<DrawingMlTextParagraph> paragraphs, double layoutW, double layoutH, ref double reduction)
    {
        for (int step = 0; step <= 30; step++)
        {
            // Step 0 measures at full size with the reduction unchanged. Each later step removes
            // 2.5 % of the size, and at step 30 the scale reaches 0.25. The reduction grows by the
            // same 2.5 % per step up to 0.2, reached at step 8, and never falls below its value on
            // entry. If the text fits at step 4, the result is a scale of 0.9 with a reduction of
            // at least 0.1.
            double scale = 1d - (step * 0.025d);
            double candidate = Math.Max(reduction, Math.Min(0.2d, step * 0.025d));
            if (MeasureBlock(paragraphs, layoutW, scale, step == 0 ? reduction : candidate).Height <= layoutH + 0.01d)
            {
                reduction = step == 0 ? reduction : candidate;
                return scale;
            }
        }

        // If no step fits, the result is the same as step 30 even though the text still overflows;
        // DrawText then cuts it at the box.
        reduction = Math.Max(reduction, 0.2d);
        return 0.25d;
    }

    // Ein Schritt des Blockes: Lage, Höhe und Inhalt.
    private sealed record BlockItem(double Offset, double Height, TextFrame? Frame, TextFrame? Bullet,
        LayoutObject? Block, TextAlignment Alignment);

    // Der gemessene Block mit seinen Schritten, seiner Höhe und der natürlichen Breite des Textes.
    private sealed record MeasuredBlock(IReadOnlyList<BlockItem> Items, double Height, double NaturalWidth);
}

using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Paints text on a projected surface as <b>real glyph outlines</b>, each contour flattened and mapped
/// through the <see cref="BoxProjection"/> individually, with the parts behind the viewer clipped away.
///
/// <para>Inline boxes in a run are drawn under an affine map fitted to their projected corners, and an
/// invisible selectable text layer is placed over the visible outlines at their projected positions.</para>
///
/// <para>When outlines are not available for a font, or the frame uses a layout this painter does not
/// handle, it declines and the caller keeps the ordinary render.</para>
/// </summary>
public static class ProjectedTextPainter
{
    /// <summary>
    /// Draws the whole frame as projected outlines when it is eligible and every glyph resolves, placing
    /// the invisible selectable text on top through the same projection; <c>false</c> — without drawing
    /// anything — when the frame is not eligible or a run has no outline font.
    /// </summary>
    /// <param name="left">Left edge of the border box, absolute page coordinates.</param>
    /// <param name="bottom">Bottom of the border box (PDF space, Y up).</param>
    /// <param name="width">Border-box width.</param>
    /// <param name="height">Border-box height.</param>
    /// <param name="projective">The ambient projection.</param>
    /// <param name="cx">Viewport centre X.</param>
    /// <param name="cy">Viewport centre Y.</param>
    /// <param name="percentWidth">Resolved <c>width</c> of the enclosing element block, or NaN.</param>
    /// <param name="percentHeight">Resolved <c>height</c> of the enclosing element block, or NaN.</param>
    public static bool TryDrawExact(
        IZeichenflaeche canvas, TextFrame textFrame, double left, double bottom, double width, double height,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        if (textFrame.VerticalAlignment != VerticalAlignment.Top)
        {
            // Only top-aligned frames are placed here; the ordinary path handles the others.
            return false;
        }

        double innerWidthPt = width - textFrame.Padding.Left - textFrame.Padding.Right;
        double innerHeightPt = height - textFrame.Padding.Top - textFrame.Padding.Bottom;
        if (!(innerWidthPt > 0) || !(innerHeightPt > 0))
        {
            // No room for text: decline and leave it to the ordinary path.
            return false;
        }

        double textX = left + textFrame.Padding.Left;
        double textY = bottom + textFrame.Padding.Bottom;
        FontLibrary library = canvas.FontLibraryForProjection;
        TextStyle style = textFrame.EffectiveStyle;

        // A frame with styled runs goes through run layout; otherwise the plain text is laid out
        // with the frame's single style.
        if (textFrame.Runs.Count > 0)
        {
            return TryDrawRuns(canvas, textFrame.EffectiveRuns, style, textX, textY, innerWidthPt, innerHeightPt,
                library, projective, cx, cy, percentWidth, percentHeight);
        }

        return TryDrawUniform(canvas, textFrame.EffectiveText, style, textX, textY, innerWidthPt, innerHeightPt,
            library, projective, cx, cy, percentWidth, percentHeight);
    }

    private static bool TryDrawUniform(
        IZeichenflaeche canvas, string text, TextStyle style, double textX, double textY,
        double textWidth, double textHeight, FontLibrary library, BoxProjection projective,
        double cx, double cy, double percentWidth, double percentHeight)
    {
        if (!IsSimpleStyle(style))
        {
            return false;
        }

        TrueTypeFont? outlineFont = ResolveOutlineFont(style, library);
        if (outlineFont is null)
        {
            return false;   // no outlines — keep the ordinary render
        }

        System.Func<string, double> measure = StyleFontResolver.MeasureFor(style, library);
        TextLayoutResult layout = TextLayout.Layout(text, textX, textY, textWidth, textHeight, style, measure);

        // Visible outlines first, then the invisible selectable layer over them.
        foreach (PositionedWord word in layout.Words)
        {
            DrawGlyphRun(canvas, word.Text, word.X, word.Baseline, style, outlineFont,
                projective, cx, cy, percentWidth, percentHeight);
        }

        // The invisible pass runs only after every outline is drawn, so the selectable text sits
        // above all of them.
        foreach (PositionedWord word in layout.Words)
        {
            DrawInvisibleLayer(canvas, word.Text, word.X, word.Baseline, style, library,
                projective, cx, cy, percentWidth, percentHeight);
        }

        return true;
    }

    private static bool TryDrawRuns(
        IZeichenflaeche canvas, System.Collections.Generic.IReadOnlyList<StyledRun> runs, TextStyle paragraphStyle,
        double textX, double textY, double textWidth, double textHeight, FontLibrary library,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        // The paragraph style must qualify on its own before layout, even when the runs carry
        // their own styles.
        if (!IsSimpleStyle(paragraphStyle) || ResolveOutlineFont(paragraphStyle, library) is null)
        {
            return false;
        }

        System.Func<TextStyle, string, double> measure = StyleFontResolver.RunMeasureFor(library);
        RunLayoutResult layout = TextLayout.LayoutRuns(runs, textX, textY, textWidth, textHeight,
            paragraphStyle, measure);

        // An inline box has no outline and resolves through no font, so it never makes the frame
        // decline: it is drawn through its own Draw under a transform fitted to its projected corners.
        // Every text run still needs an outline font or the whole frame is declined.
        foreach (PositionedRun run in layout.Pieces)
        {
            // Every text run is checked before anything is drawn, so declining never leaves a
            // half-drawn frame behind.
            if (run.Inline is null && !(IsSimpleStyle(run.Style) && ResolveOutlineFont(run.Style, library) is not null))
            {
                return false;
            }
        }

        foreach (PositionedRun run in layout.Pieces)
        {
            if (run.Inline is { } inline)
            {
                DrawInlineExact(canvas, inline, run.X, run.Baseline, projective, cx, cy, percentWidth, percentHeight);
            }
            else
            {
                DrawGlyphRun(canvas, run.Text, run.X, run.Baseline, run.Style, ResolveOutlineFont(run.Style, library)!,
                    projective, cx, cy, percentWidth, percentHeight);
            }
        }

        // Inline boxes have no text to select, so only text runs get an invisible layer.
        foreach (PositionedRun run in layout.Pieces)
        {
            if (run.Inline is null)
            {
                DrawInvisibleLayer(canvas, run.Text, run.X, run.Baseline, run.Style, library,
                    projective, cx, cy, percentWidth, percentHeight);
            }
        }

        return true;
    }

    /// <summary>
    /// Only plainly filled text is drawn as outlines; any other <see cref="TextRenderMode"/> keeps the
    /// ordinary path.
    /// </summary>
    private static bool IsSimpleStyle(TextStyle style) => style.RenderMode == TextRenderMode.Fill;

    /// <summary>
    /// The parsed outline font for <paramref name="style"/>: the catalogue's embedded program, the style's
    /// embedded font, or a standard face with a known outline source. Null when none is available.
    /// </summary>
    private static TrueTypeFont? ResolveOutlineFont(TextStyle style, FontLibrary? library)
    {
        if (style.FontName is { } catalogName && library is not null)
        {
            PhysicalFont primary = StyleFontResolver.ResolveCatalogFont(catalogName, library).Primary;
            return primary.Kind == PhysicalFontKind.Embedded
                ? primary.Program!
                : StandardFontOutlineSource.TryGet(primary.StandardFont);
        }

        if (style.EmbeddedFont is { Kind: PhysicalFontKind.Embedded } embedded)
        {
            return embedded.Program;
        }

        return StandardFontOutlineSource.TryGet(style.Font);
    }

    /// <summary>
    /// Walks the run's glyphs, applying kerning between neighbours, and draws each glyph's filled contours
    /// mapped through the projection.
    ///
    /// <para>Advances are the font's advance widths scaled to the font size, plus character spacing, with
    /// horizontal scaling applied to the pen position.</para>
    /// </summary>
    private static void DrawGlyphRun(
        IZeichenflaeche canvas, string text, double startX, double baselineY, TextStyle style, TrueTypeFont font,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        // Empty text returns before the fill colour is set, so the canvas state is left untouched.
        if (text.Length == 0)
        {
            return;
        }

        // The outlines are filled, so the fill colour is set explicitly; black when the style has none.
        canvas.SetFillColor(style.Color ?? [0.0]);

        GlyphBoundsReader reader = GlyphBoundsReader.Create(font);
        // Font units become points here. A 12 pt font with 2048 units per em gives about 0.00586
        // pt per unit, so a 1024-unit advance is 6 pt.
        double emScale = style.FontSize / font.UnitsPerEm;
        // HorizontalScaling is a percentage, so 80 becomes 0.8. A non-finite value falls back to
        // 100%.
        double horizontal = double.IsFinite(style.HorizontalScaling) ? style.HorizontalScaling / 100.0 : 1.0;
        double rise = double.IsFinite(style.Rise) ? style.Rise : 0.0;
        double charSpacing = double.IsFinite(style.CharacterSpacing) ? style.CharacterSpacing : 0.0;

        double advance = 0.0;
        int previous = -1;
        foreach (int glyphId in font.GlyphIdsForText(text))
        {
            if (previous >= 0)
            {
                // Kerning moves the current glyph relative to the previous one. The first glyph
                // (previous = -1) gets none.
                advance += font.Kerning(previous, glyphId) * emScale;
            }

            // The advance is kept unscaled and the horizontal scale is applied to the pen
            // position, so character spacing is scaled too. An advance of 10 pt at 0.8 puts the
            // pen 8 pt right of startX.
            double penX = startX + advance * horizontal;
            GlyphPath outline = GlyphOutlineEditor.ReadOutline(font, reader, glyphId);
            // Rise lifts only this run's baseline. Horizontal scaling goes to the glyph's X axis
            // only; the Y axis keeps the plain em scale.
            DrawGlyph(canvas, outline, penX, baselineY + rise, emScale * horizontal, emScale, projective, cx, cy, percentWidth, percentHeight);

            advance += font.AdvanceWidth(glyphId) * emScale + charSpacing;
            previous = glyphId;
        }
    }

    /// <summary>
    /// Draws an inline box laid onto the projected plane: its bottom-left, bottom-right and top-left
    /// corners, projected through <see cref="BoxProjection.ProjectHomogeneous"/>, define an affine map
    /// under which the box draws itself.
    /// </summary>
    /// <remarks>
    /// The invisible selectable-text layer skips inline runs, so this is the only place the box is drawn.
    /// </remarks>
    private static void DrawInlineExact(
        IZeichenflaeche canvas, IInlineBox inline, double x, double baseline,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        double width = inline.Width, height = inline.Ascent + inline.Descent;
        if (!(width > 0) || !(height > 0))
        {
            return;
        }

        // The box extends Descent below the baseline and Ascent above it, so its bottom edge sits
        // below the baseline.
        double bottom = baseline - inline.Descent;
        (double X, double Y)? origin = ProjectPoint(x, bottom, cx, cy, projective, percentWidth, percentHeight);
        (double X, double Y)? right = ProjectPoint(x + width, bottom, cx, cy, projective, percentWidth, percentHeight);
        (double X, double Y)? top = ProjectPoint(x, bottom + height, cx, cy, projective, percentWidth, percentHeight);
        // If any of the three corners is behind the viewer, no affine map can be fitted, so the
        // whole box is skipped.
        if (origin is not { } o || right is not { } r || top is not { } t)
        {
            return;
        }

        // These are the projected images of one point along the box's width and height. A 20 pt
        // box whose right corner projects 16 right and 2 up gives u = (0.8, 0.1).
        double uX = (r.X - o.X) / width, uY = (r.Y - o.Y) / width;
        double vX = (t.X - o.X) / height, vY = (t.Y - o.Y) / height;
        // The offset makes the unprojected point (x, bottom) map onto the projected origin, so the
        // box can draw in its own ordinary coordinates.
        double offsetX = o.X - uX * x - vX * bottom;
        double offsetY = o.Y - uY * x - vY * bottom;
        if (!double.IsFinite(uX) || !double.IsFinite(uY) || !double.IsFinite(vX) || !double.IsFinite(vY)
            || !double.IsFinite(offsetX) || !double.IsFinite(offsetY))
        {
            return;
        }

        canvas.Save();
        canvas.ConcatMatrix(uX, uY, vX, vY, offsetX, offsetY);
        inline.Draw(canvas, x, baseline);
        canvas.Restore();
    }

    /// <summary>
    /// Draws the run as invisible text (<see cref="TextRenderMode.Invisible"/>) at the projected start of
    /// its baseline, so selection, search and copying find it over the visible outlines. Nothing is drawn
    /// when that point lies behind the viewer.
    /// </summary>
    private static void DrawInvisibleLayer(
        IZeichenflaeche canvas, string text, double startX, double baselineY, TextStyle style, FontLibrary? library,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        if (text.Length == 0)
        {
            return;
        }

        double rise = double.IsFinite(style.Rise) ? style.Rise : 0.0;
        // Only the start of the baseline is projected. The invisible text keeps its normal size
        // and direction at that point.
        if (ProjectPoint(startX, baselineY + rise, cx, cy, projective, percentWidth, percentHeight) is not { } start)
        {
            return;
        }

        double x = start.X, y = start.Y;

        // Save and Restore confine the invisible render mode to this run.
        canvas.Save();
        canvas.SetTextRenderMode(TextRenderMode.Invisible);

        // Fonts are looked up in the same order as ResolveOutlineFont: catalogue name, then
        // embedded font, then standard face.
        if (style.FontName is { } catalogName && library is not null)
        {
            canvas.DrawText(text, x, y, StyleFontResolver.ResolveCatalogFont(catalogName, library), style.FontSize, style.Color);
        }
        else if (style.EmbeddedFont is { } one)
        {
            canvas.DrawText(text, x, y, one, style.FontSize, style.Color);
        }
        else
        {
            canvas.DrawText(text, x, y, style.Font, style.FontSize, style.Color);
        }

        canvas.Restore();
    }

    /// <summary>Projects <paramref name="absX"/> / <paramref name="absY"/> (absolute page coordinates, Y up)
    /// through the ambient projection; <c>null</c> when the point lies behind the viewer.</summary>
    private static (double X, double Y)? ProjectPoint(double absX, double absY, double cx, double cy, BoxProjection projective, double percentWidth, double percentHeight)
    {
        (double hX, double hY, double hZ) = projective.ProjectHomogeneous(absX - cx, -(absY - cy), percentWidth, percentHeight);
        if (!double.IsFinite(hX) || !double.IsFinite(hY) || !(hZ > 1e-6))
        {
            return null;
        }

        return (cx + hX / hZ, cy - hY / hZ);
    }

    /// <summary>
    /// Draws one glyph's filled contours. Each contour is flattened through the projection — a quadratic
    /// segment is degree-elevated to a cubic first — then projected and clipped against the viewer's
    /// plane; contours with fewer than three remaining points are dropped. All contours are filled once.
    /// </summary>
    private static void DrawGlyph(
        IZeichenflaeche canvas, GlyphPath outline, double penX, double baselineY, double scale, double verticalScale,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        // A glyph without contours, such as a space, draws nothing, but the caller still advances
        // the pen past it.
        if (outline.Contours.Count == 0)
        {
            return;
        }

        // An outline point relative to the viewport centre, Y pointing down.
        (double X, double Y) Absolute(GlyphPoint p) =>
            (penX + p.X * scale - cx, -(baselineY + p.Y * verticalScale - cy));

        bool any = false;
        foreach (GlyphContour contour in outline.Contours)
        {
            if (contour.Segments.Count == 0)
            {
                continue;
            }

            // Each curve is flattened starting from the last point already in the list, so
            // consecutive segments join without a gap.
            List<(double X, double Y)> flattened = new() { Absolute(contour.Start) };
            GlyphPoint current = contour.Start;
            foreach (GlyphSegment segment in contour.Segments)
            {
                if (segment.Kind == GlyphSegmentKind.QuadraticBezier)
                {
                    (double X, double Y) p0 = Absolute(current);
                    (double X, double Y) control = Absolute(segment.Control1);
                    (double X, double Y) end = Absolute(segment.End);

                    // Degree elevation: the cubic of the same curve, control points at two-thirds of the
                    // way from each end point to the quadratic control point.
                    const double twoThirds = 2.0 / 3.0;
                    (double X, double Y) c1 = (p0.X + twoThirds * (control.X - p0.X), p0.Y + twoThirds * (control.Y - p0.Y));
                    (double X, double Y) c2 = (end.X + twoThirds * (control.X - end.X), end.Y + twoThirds * (control.Y - end.Y));

                    flattened.AddRange(projective.FlattenCubicForProjection(flattened[^1], c1, c2, end, percentWidth, percentHeight));
                }
                else if (segment.Kind == GlyphSegmentKind.CubicBezier)
                {
                    (double X, double Y) c1 = Absolute(segment.Control1);
                    (double X, double Y) c2 = Absolute(segment.Control2);

                    flattened.AddRange(projective.FlattenCubicForProjection(flattened[^1], c1, c2, Absolute(segment.End), percentWidth, percentHeight));
                }
                else
                {
                    flattened.Add(Absolute(segment.End));
                }

                current = segment.End;
            }

            // Clipping runs once on the whole flattened contour, so a contour that crosses the
            // viewer's plane keeps a closed outline.
            List<(double X, double Y)>? clipped = projective.ProjectClippedPolygon(flattened, percentWidth, percentHeight);
            // Fewer than three points enclose no area.
            if (clipped is null || clipped.Count < 3)
            {
                continue;
            }

            any = true;
            canvas.MoveTo(cx + clipped[0].X, cy - clipped[0].Y);
            for (int index = 1; index < clipped.Count; index++)
            {
                canvas.LineTo(cx + clipped[index].X, cy - clipped[index].Y);
            }

            canvas.ClosePath();
        }

        // If no contour survived, FillPath is not called on an empty path.
        if (!any)
        {
            return;
        }

        canvas.FillPath();
    }
}

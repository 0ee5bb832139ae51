using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Exact projected text: glyph outlines of TrueType or standard fonts are flattened,
/// clipped and projected through the box projection, and the contours of each glyph are filled
/// together. An invisible text layer at the projected baseline keeps the text extractable.</summary>
public static class ProjectedTextPainter
{
    /// <summary>
    /// Tolerance and depth passed to curve flattening; finer than the image limits, since glyph
    /// edges are small and sharp.
    /// </summary>
    private const double GlyphFlatness = 0.1;
    private const int GlyphSubdivisionDepth = 10;

    /// <summary>Paints the text of a frame through the projection. Returns false, leaving the
    /// caller's fallback decision, when the text cannot be drawn exactly.</summary>
    public static bool TryDrawExact(IZeichenflaeche canvas, TextFrame textFrame, double left, double bottom, double width, double height, BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        // Only top-aligned text is drawn exactly; other alignments stay on the fallback path.
        if (textFrame.VerticalAlignment != VerticalAlignment.Top) return false;
        double contentWidth = width - textFrame.Padding.Left - textFrame.Padding.Right;
        double contentHeight = height - textFrame.Padding.Top - textFrame.Padding.Bottom;
        // The negated tests also reject NaN sizes.
        if (!(contentWidth > 0) || !(contentHeight > 0)) return false;
        double originX = left + textFrame.Padding.Left, originY = bottom + textFrame.Padding.Bottom;
        var library = canvas.FontLibraryForProjection; var style = textFrame.EffectiveStyle;
        // Any runs select the run layout; otherwise the plain text is laid out as words.
        return textFrame.Runs.Count > 0 ? DrawRuns(canvas, textFrame.EffectiveRuns, style, originX, originY, contentWidth, contentHeight, library, projective, cx, cy, percentWidth, percentHeight)
                                        : DrawWords(canvas, textFrame.EffectiveText, style, originX, originY, contentWidth, contentHeight, library, projective, cx, cy, percentWidth, percentHeight);
    }

    private static bool DrawWords(IZeichenflaeche b, string c, TextStyle d, double e, double f, double g, double h, FontLibrary library, BoxProjection i, double j, double k, double l, double m)
    {
        // Other render modes such as stroke or clip cannot be shown as filled outlines, so they go
        // to the fallback.
        if (!RepresentableAsMappedGlyphs(d))
            return false;
        TrueTypeFont? a = Font(d, library); if (a is null) return false;
        Func<string, double> m0 = StyleFontResolver.MeasureFor(d, library);
        var n = TextLayout.Layout(c, e, f, g, h, d, m0);
        // All outlines are drawn before any invisible text.
        foreach (var w in n.Words) Outline(b, w.Text, w.X, w.Baseline, d, a, i, j, k, l, m);
        foreach (var w in n.Words) InvisibleText(b, w.Text, w.X, w.Baseline, d, library, i, j, k, l, m);
        return true;
    }

    private static bool DrawRuns(IZeichenflaeche b, IReadOnlyList<StyledRun> c, TextStyle d, double e, double f, double g, double h, FontLibrary library, BoxProjection i, double j, double k, double l, double m)
    {
        // The frame style is checked before layout; each piece's style is checked below.
        if (!RepresentableAsMappedGlyphs(d) || Font(d, library) is null) return false;
        Func<TextStyle, string, double> n0 = StyleFontResolver.RunMeasureFor(library);
        var n = TextLayout.LayoutRuns(c, e, f, g, h, d, n0);
        // Every text run must be drawable exactly; otherwise the whole frame uses the caller's fallback.
        foreach (var p in n.Pieces) if (p.Inline is null && (!RepresentableAsMappedGlyphs(p.Style) || Font(p.Style, library) is null)) return false;
        // Every text piece passed the check above before anything was drawn. So a false return
        // leaves the canvas untouched, and the Font lookup here is expected to succeed.
        foreach (var p in n.Pieces) { if (p.Inline is { } inline) InlineBox(b, inline, p.X, p.Baseline, i, j, k, l, m); else Outline(b, p.Text, p.X, p.Baseline, p.Style, Font(p.Style, library)!, i, j, k, l, m); }
        foreach (var p in n.Pieces) if (p.Inline is null) InvisibleText(b, p.Text, p.X, p.Baseline, p.Style, library, i, j, k, l, m);
        return true;
    }

    /// <summary>Only ordinary filled text can be drawn as projected glyph outlines.</summary>
    private static bool RepresentableAsMappedGlyphs(TextStyle style) => style.RenderMode == TextRenderMode.Fill;

    /// <summary>Outline source for a style: the TrueType program of the resolved or embedded font,
    /// otherwise the outline source of the standard font; null when there is none.</summary>
    private static TrueTypeFont? Font(TextStyle style, FontLibrary? library)
    {
        // A catalog font name takes priority over an embedded font. A resolved font that is not
        // TrueType falls back to its standard-font outlines.
        if (style.FontName is {} catalogName && library is not null)
        {
                var primary = StyleFontResolver.ResolveCatalogFont(catalogName, library).Primary;
            return primary.Kind == PhysicalFontKind.Embedded ? primary.Program : StandardFontOutlineSource.TryGet(primary.StandardFont);
        }
        // A non-TrueType embedded font is ignored here, and the style's standard font supplies the
        // outlines.
        PhysicalFont? fontUsed = style.EmbeddedFont;
        if (fontUsed is not null && fontUsed.Kind == PhysicalFontKind.Embedded) return fontUsed.Program;
        return StandardFontOutlineSource.TryGet(style.Font);
    }

    /// <summary>Draws the glyph outlines of one text piece, applying kerning, character spacing,
    /// horizontal scaling and rise.</summary>
    private static void Outline(IZeichenflaeche b, string text, double x, double baseline, TextStyle style, TrueTypeFont font, BoxProjection p, double originX, double originY, double percentWidth, double percentHeight)
    {
        if (text.Length == 0) return;
        // Without a color, a single component of 0 is used.
        b.SetFillColor(style.Color ?? [0d]);
        var reader = GlyphBoundsReader.Create(font);
        // Font units to text units: 12-point text in a 2048-unit em gives about 0.00586, so a
        // 1000-unit advance is about 5.86.
        double scale = style.FontSize / font.UnitsPerEm;
        // HorizontalScaling is a percentage: 100 gives 1.0. A non-finite value falls back to
        // unscaled text.
        double horizontalScaling = double.IsFinite(style.HorizontalScaling) ? style.HorizontalScaling / 100.0 : 1.0;
        double rise = double.IsFinite(style.Rise) ? style.Rise : 0.0;
        double charSpacing = double.IsFinite(style.CharacterSpacing) ? style.CharacterSpacing : 0.0;
        double kernOffset = 0; int previousGlyph = -1;
        foreach (int glyph in font.GlyphIdsForText(text))
        {
            // Kerning of the pair ending at this glyph moves this glyph, not the next one.
            if (previousGlyph >= 0) kernOffset += font.Kerning(previousGlyph, glyph) * scale;
            // The running offset, including character spacing, is stretched by horizontal scaling.
            double gx = x + kernOffset * horizontalScaling;
            Outline(b, GlyphOutlineEditor.ReadOutline(font, reader, glyph), gx, baseline + rise, scale * horizontalScaling, scale, p, originX, originY, percentWidth, percentHeight);
            kernOffset += font.AdvanceWidth(glyph) * scale + charSpacing;
            previousGlyph = glyph;
        }
    }

    /// <summary>Draws an inline box under the affine matrix that maps its rectangle onto the
    /// projected corners; nothing is drawn when a corner cannot be projected.</summary>
    private static void InlineBox(IZeichenflaeche b, IInlineBox box, double x, double baseline, BoxProjection p, double originX, double originY, double percentWidth, double percentHeight)
    {
        // Depth is the full box height from descent to ascent.
        double width = box.Width, depth = box.Ascent + box.Descent;
        if (!(width > 0) || !(depth > 0)) return;
        double canvasBottom = baseline - box.Descent;
        // Three projected corners give an affine map, so the box is drawn straight even where the
        // projection would bend it.
        var m0 = Project(x, canvasBottom, originX, originY, p, percentWidth, percentHeight); var mx = Project(x + width, canvasBottom, originX, originY, p, percentWidth, percentHeight); var my = Project(x, canvasBottom + depth, originX, originY, p, percentWidth, percentHeight);
        if (!m0.HasValue || !mx.HasValue || !my.HasValue) return;
        double a = (mx.Value.X - m0.Value.X) / width, bb = (mx.Value.Y - m0.Value.Y) / width, c = (my.Value.X - m0.Value.X) / depth, d = (my.Value.Y - m0.Value.Y) / depth;
        // The translation makes (x, canvasBottom) land on m0, (x + width, canvasBottom) on mx and
        // (x, canvasBottom + depth) on my.
        double e = m0.Value.X - a * x - c * canvasBottom, f = m0.Value.Y - bb * x - d * canvasBottom;
        if (!double.IsFinite(a) || !double.IsFinite(bb) || !double.IsFinite(c) || !double.IsFinite(d) || !double.IsFinite(e) || !double.IsFinite(f)) return;
        b.Save(); b.ConcatMatrix(a, bb, c, d, e, f); box.Draw(b, x, baseline); b.Restore();
    }

    /// <summary>Writes the text invisibly at the projected baseline start so that it stays
    /// extractable; nothing is written when that point cannot be projected.</summary>
    private static void InvisibleText(IZeichenflaeche b, string text, double x, double baseline, TextStyle s, FontLibrary? library, BoxProjection p, double originX, double originY, double percentWidth, double percentHeight)
    {
        if (text.Length == 0) return;
        var m0 = Project(x, baseline + (double.IsFinite(s.Rise) ? s.Rise : 0), originX, originY, p, percentWidth, percentHeight);
        if (!m0.HasValue) return;
        // Save and Restore limit the invisible render mode to this text.
        b.Save(); b.SetTextRenderMode(TextRenderMode.Invisible);
        // Font choice follows the same order as Font: catalog name, then embedded font, then
        // standard font.
        if (s.FontName is { } catalogName && library is not null) b.DrawText(text, m0.Value.X, m0.Value.Y, StyleFontResolver.ResolveCatalogFont(catalogName, library), s.FontSize, s.Color);
        else if (s.EmbeddedFont is { } e) b.DrawText(text, m0.Value.X, m0.Value.Y, e, s.FontSize, s.Color);
        else b.DrawText(text, m0.Value.X, m0.Value.Y, s.Font, s.FontSize, s.Color);
        b.Restore();
    }

    private static (double X,double Y)? Project(double x,double baselineY,double originX,double originY,BoxProjection projection,double percentWidth,double percentHeight)
    {
        // Page y increases upward; local projection space has y pointing down.
        double localX=x-originX, localY=-(baselineY-originY);
        // Points at or behind the viewer (pw not above 1e-6) have no projection.
        var (px,py,pw)=projection.ProjectHomogeneous(localX,localY,percentWidth,percentHeight); if(!double.IsFinite(px)||!double.IsFinite(py)||!(pw>1e-6)) return null; return (originX+px/pw,originY-py/pw);
    }

    /// <summary>
    /// Flattens each contour in local space, then clips and projects it. All contours of the glyph
    /// go into one path with a single fill, so holes follow the fill rule.
    /// </summary>
    private static void Outline(IZeichenflaeche b, GlyphPath path, double x, double baseline, double scale, double yScale, BoxProjection projection, double originX, double originY, double percentWidth, double percentHeight)
    {
        (double X,double Y) Local(GlyphPoint point)=>(x+point.X*scale-originX,-(baseline+point.Y*yScale-originY));
        if (path.Contours.Count == 0) return; bool visible=false;
        // control holds the end of the previous segment, which starts a quadratic segment.
        foreach(var contour in path.Contours) {if(contour.Segments.Count==0)continue;var points=new List<(double X,double Y)>{Local(contour.Start)};var control=contour.Start;
            foreach(var segment in contour.Segments){if(segment.Kind==GlyphSegmentKind.Cubic)points.AddRange(projection.FlattenCubicForProjection(points[points.Count-1],Local(segment.Control1),Local(segment.Control2),Local(segment.End),percentWidth,percentHeight,GlyphFlatness,GlyphSubdivisionDepth));
                else if(segment.Kind==GlyphSegmentKind.Quadratic){var p0=Local(control);var q1=Local(segment.Control1);var p2=Local(segment.End);points.AddRange(projection.FlattenCubicForProjection(points[points.Count-1],(p0.X+2.0/3.0*(q1.X-p0.X),p0.Y+2.0/3.0*(q1.Y-p0.Y)),(p2.X+2.0/3.0*(q1.X-p2.X),p2.Y+2.0/3.0*(q1.Y-p2.Y)),p2,percentWidth,percentHeight,GlyphFlatness,GlyphSubdivisionDepth));}
                else points.Add(Local(segment.End)); control=segment.End;}
            // A contour clipped below three points is skipped. Polygon points are relative to the
            // origin with y down, so y is flipped back for the page.
            var polygon=projection.ProjectClippedPolygon(points,percentWidth,percentHeight);if(polygon==null||polygon.Count<3)continue;visible=true;b.MoveTo(originX+polygon[0].Item1,originY-polygon[0].Item2);for(int i=1;i<polygon.Count;i++)b.LineTo(originX+polygon[i].Item1,originY-polygon[i].Item2);b.ClosePath();}
        // No fill is issued when every contour was clipped away.
        if(visible)b.FillPath();
    }
}

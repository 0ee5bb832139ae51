using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Music;
public static class MusicPdf
{
    private const double SmallTextSize = 8d;
    private const double NoteheadTiltRadians = 0.3490658503988659;

    /// <summary>
    /// The font has four outcomes. If suppressed, there is none. If a non-empty font is given and
    /// loads, that font is used. If the font is null, the bundled font is used. If a font is given
    /// but is empty or fails to load, there is no font and a warning is reported after engraving.
    /// Without a font, only lines, beams, curves, dots and vector noteheads are drawn.
    /// </summary>
    public static MusicPdfResult Render(Score score, MusicPdfOptions options = null)
    {
        System.ArgumentNullException.ThrowIfNull(score);
        MusicPdfOptions opts = options ?? new MusicPdfOptions();
        SmuflMusicFont musicFont = null;
        if (!opts.SuppressMusicFont && opts.MusicFont is { IsEmpty: false } value && SmuflMusicFont.TryLoad(value, out var font))
        {
            musicFont = font;
        }
        else if (!opts.SuppressMusicFont && opts.MusicFont == null)
        {
            musicFont = BundledMusicFont.Font;
        }
        // The height is reserved here so the page height passed to the engraver leaves room for
        // the block that DrawTitleBlock draws later.
        double titelblockHoehe = (opts.DrawTitle ? TitleBlockHeight(score) : 0d);
        EngravingRules engravingRules = opts.Rules;
        // The indent is measured with the rules as passed in. A zero or negative width or height
        // counts as unset and is derived here. For example, a page 595 pt wide with a 36 pt margin
        // and a 20 pt indent gives a line width of 595 − 72 − 20 = 503 pt. Max keeps both values
        // at least 1 pt.
        double indentPoints = ScoreAssembly.Indent(score.Parts, engravingRules);
        if (engravingRules.LineWidthPoints <= 0)
        {
            engravingRules = engravingRules with
            {
                LineWidthPoints = System.Math.Max(1d, opts.PageSize.WidthPoints - 2d * opts.MarginPoints - indentPoints)
            };
        }
        if (engravingRules.PageHeightPoints <= 0)
        {
            engravingRules = engravingRules with
            {
                PageHeightPoints = System.Math.Max(1d, opts.PageSize.HeightPoints - 2d * opts.MarginPoints - titelblockHoehe)
            };
        }
        EngravedScore engravedScore = ScoreEngraver.Engrave(score, engravingRules, musicFont);
        // Reported only after Engrave, because the report belongs to the engraved score.
        if (!opts.SuppressMusicFont && opts.MusicFont.HasValue && musicFont == null)
        {
            engravedScore.Report.Add("MUSIK_NOTENSCHRIFT_FEHLT", "Die uebergebene Notenschrift liess sich nicht lesen — nur die Vektoranteile werden gesetzt.");
        }
        PdfDocumentBuilder pdfDocumentBuilder = new PdfDocumentBuilder();
        // In SMuFL a font's em equals four staff spaces, so a 5 pt space gives 20 pt glyphs.
        double glyphSize = engravingRules.StaffSpacePoints * 4d;
        int pageCount = System.Math.Max(1, engravedScore.Pages.Count);
        for (int i = 0; i < pageCount; i++)
        {
            PageCanvas pageCanvas = pdfDocumentBuilder.AddPage(opts.PageSize);
            PdfFont pdfMusicFont = ((musicFont != null) ? pdfDocumentBuilder.EmbedFont(musicFont.Program) : null);
            double left = opts.MarginPoints;
            // PDF y grows upward, so the content top is the page height minus the margin.
            double top = opts.PageSize.HeightPoints - opts.MarginPoints;
            if (i == 0 && opts.DrawTitle)
            {
                // DrawTitleBlock returns the height it used, and the music starts below it.
                top -= DrawTitleBlock(pageCanvas, score, left, top, engravedScore.Report);
            }
            if (i == 0 && score.Copyright.Length > 0)
            {
                pageCanvas.DrawText(Darstellbar(score.Copyright, engravedScore.Report), left, opts.MarginPoints / 2d, StandardFont.Helvetica, SmallTextSize);
            }
            if (i < engravedScore.Pages.Count)
            {
                DrawPage(pageCanvas, engravedScore.Pages[i], left, top, pdfMusicFont, glyphSize, engravingRules, engravedScore.Report);
                DrawFootnotes(pageCanvas, engravedScore.Pages[i], left, opts.MarginPoints, i == 0 && score.Copyright.Length > 0, engravedScore.Report);
            }
        }
        return new MusicPdfResult(pdfDocumentBuilder.Build(), engravedScore.Report);
    }

    /// <summary>
    /// The steps must match those in DrawTitleBlock. For example, a title plus a composer gives 30
    /// + 22 = 52 pt.
    /// </summary>
    private static double TitleBlockHeight(Score score)
    {
        double height = 0d;
        if (score.Dedication.Length > 0) height += 18d;
        if (score.Title.Length > 0) height += 30d;
        if (score.Composer.Length > 0 || score.Lyricist.Length > 0) height += 22d;
        if (score.Arranger.Length > 0) height += 16d;
        return height;
    }

    /// <summary>
    /// Each line's baseline is set one font size below the running y. Then y steps down by a fixed
    /// amount, so the result equals TitleBlockHeight for the same score.
    /// </summary>
    private static double DrawTitleBlock(IZeichenflaeche canvas, Score score, double left, double top, EngravingReport report)
    {
        double y = top;
        if (score.Dedication.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Dedication, report), left, y - 10d, StandardFont.TimesItalic, 10d);
            y -= 18d;
        }
        if (score.Title.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Title, report), left, y - 16d, StandardFont.HelveticaBold, 16d);
            y -= 30d;
        }
        if (score.Composer.Length > 0 || score.Lyricist.Length > 0)
        {
            if (score.Lyricist.Length > 0)
            {
                canvas.DrawText(Darstellbar(score.Lyricist, report), left, y - 11d, StandardFont.Helvetica, 11d);
            }
            if (score.Composer.Length > 0)
            {
                // With a lyricist present, the composer is placed 24 pt after the lyricist's
                // measured Helvetica width, on the same line.
                double x = ((score.Lyricist.Length > 0) ? (left + Standard14Fonts.Measure(StandardFont.Helvetica, score.Lyricist, 11d) + 24d) : left);
                canvas.DrawText(Darstellbar(score.Composer, report), x, y - 11d, StandardFont.Helvetica, 11d);
            }
            y -= 22d;
        }
        if (score.Arranger.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Arranger, report), left, y - 9d, StandardFont.Helvetica, 9d);
            y -= 16d;
        }
        return top - y;
    }

    private static void DrawFootnotes(IZeichenflaeche canvas, EngravedPage page, double left, double margin, bool mitCopyright, EngravingReport report)
    {
        if (page.Footnotes.Count <= 0)
        {
            return;
        }
        double y = margin + (mitCopyright ? 12d : 0d);
        for (int index = page.Footnotes.Count - 1; index >= 0; index--)
        {
            canvas.DrawText(Darstellbar(page.Footnotes[index], report), left, y, StandardFont.TimesRoman, SmallTextSize);
            y += 10d;
        }
    }

    /// <summary>
    /// The text is returned unchanged when it is empty or fully encodable. Otherwise each character
    /// that WinAnsi cannot encode is dropped, and one report entry is added per call, so a page
    /// with several such labels adds several entries.
    /// </summary>
    private static string Darstellbar(string text, EngravingReport report)
    {
        if (text.Length == 0 || WinAnsiEncoding.IsRepresentable(text))
        {
            return text;
        }
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (WinAnsiEncoding.TryEncode(c, out var _))
            {
                stringBuilder.Append(c);
            }
        }
        report.Add("MUSIK_TEXT_NICHT_DARSTELLBAR", "Der Klartext enthaelt Zeichen, die keine der vierzehn Standardschriften kennt — sie wurden weggelassen. Fuer sie braucht es eine eingebettete Schrift.");
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Each system is drawn first, in its own saved state, offset by the page indent and its top.
    /// The page-level lines, braces and labels come after, without the indent. A single 0 color
    /// component is black as a gray value.
    /// </summary>
    public static void DrawPage(IZeichenflaeche canvas, EngravedPage page, double left, double top, PdfFont font, double glyphSize, EngravingRules rules, EngravingReport report)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        System.ArgumentNullException.ThrowIfNull(page);
        System.ArgumentNullException.ThrowIfNull(rules);
        System.ArgumentNullException.ThrowIfNull(report);
        foreach (EngravedPlacedSystem system in page.Systems)
        {
            DrawSystem(canvas, system.System, left + page.Indent, top - system.Top, font, glyphSize, rules, report);
        }
        canvas.Save();
        canvas.SetStrokeColor([0.0]);
        canvas.SetFillColor([0.0]);
        foreach (EngravedLine line in page.Lines)
        {
            canvas.SetLineWidth(line.Thickness);
            canvas.DrawLine(left + line.X1, top - line.Y1, left + line.X2, top - line.Y2);
        }
        foreach (EngravedBrace brace in page.Braces)
        {
            DrawBrace(canvas, brace, left, top);
        }
        foreach (EngravedLabel label in page.Labels)
        {
            canvas.DrawText(Darstellbar(label.Text, report), left + label.X, top - label.Y, StandardFont.Helvetica, label.Size);
        }
        canvas.Restore();
    }

    /// <summary>
    /// The brace is filled as a crescent made of four Bézier curves. The outer edge runs from top
    /// to bottom, bulging left by four times the thickness and narrowing toward x − 0.15·bulge at
    /// the middle. The inner edge returns upward, one thickness further right. For example,
    /// thickness 2 gives bulge 8, so the outer middle point is at x − 1.2 and the inner one at x +
    /// 0.8.
    /// </summary>
    private static void DrawBrace(IZeichenflaeche canvas, EngravedBrace brace, double left, double top)
    {
        double x = left + brace.X;
        double yTop = top - brace.Top;
        double yBottom = top - brace.Bottom;
        double yMid = (yTop + yBottom) / 2d;
        double quarter = (yTop - yBottom) / 4d;
        double bulge = brace.Thickness * 4d;
        double thickness = brace.Thickness;
        canvas.MoveTo(x, yTop).CurveTo(x - bulge, yTop - quarter * 0.6, x - bulge * 0.35, yMid + quarter * 0.7, x - bulge * 0.15, yMid)
            .CurveTo(x - bulge * 0.35, yMid - quarter * 0.7, x - bulge, yBottom + quarter * 0.6, x, yBottom)
            .CurveTo(x - bulge * 0.55, yBottom + quarter * 0.75, x - bulge * 0.15 + thickness, yMid - quarter * 0.55, x - bulge * 0.15 + thickness, yMid)
            .CurveTo(x - bulge * 0.15 + thickness, yMid + quarter * 0.55, x - bulge * 0.55, yTop - quarter * 0.75, x, yTop)
            .ClosePath()
            .FillPath();
    }

    /// <summary>
    /// The rules and report may be null. A null rules value falls back to default EngravingRules
    /// for the notehead width. A null report means text warnings go into a throwaway report.
    /// </summary>
    public static void DrawSystem(IZeichenflaeche canvas, EngravedSystem system, double x, double staffTopY, PdfFont font, double glyphSize, EngravingRules rules = null, EngravingReport report = null)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        System.ArgumentNullException.ThrowIfNull(system);
        canvas.Save();
        canvas.SetStrokeColor([0.0]);
        foreach (EngravedLine line in system.Lines)
        {
            canvas.SetLineWidth(line.Thickness);
            double[] dashPattern = DashPatternFor(line);
            // After each dashed line the pattern is reset to solid, so the next line is not drawn
            // dashed.
            if (dashPattern.Length != 0)
            {
                canvas.SetDashPattern(dashPattern, 0);
            }
            canvas.DrawLine(x + line.X1, staffTopY - line.Y1, x + line.X2, staffTopY - line.Y2);
            if (dashPattern.Length != 0)
            {
                canvas.SetDashPattern([], 0);
            }
        }
        foreach (EngravedDot dot in system.Dots)
        {
            canvas.SetFillColor([0.0]);
            // Dots are circles: equal radii with no tilt.
            DrawTiltedEllipse(canvas, x + dot.X, staffTopY - dot.Y, dot.Radius, dot.Radius, 0d);
            canvas.FillPath();
        }
        foreach (EngravedCurve curve in system.Curves)
        {
            canvas.SetLineWidth(curve.Thickness);
            canvas.MoveTo(x + curve.X1, staffTopY - curve.Y1).CurveTo(x + curve.CX1, staffTopY - curve.CY1, x + curve.CX2, staffTopY - curve.CY2, x + curve.X2, staffTopY - curve.Y2).StrokePath();
        }
        foreach (EngravedBeam beam in system.Beams)
        {
            // A beam is a parallelogram whose top edge runs from (X1,Y1) to (X2,Y2). The bottom
            // edge lies one thickness lower on the page.
            canvas.MoveTo(x + beam.X1, staffTopY - beam.Y1).LineTo(x + beam.X2, staffTopY - beam.Y2).LineTo(x + beam.X2, staffTopY - beam.Y2 - beam.Thickness).LineTo(x + beam.X1, staffTopY - beam.Y1 - beam.Thickness)
                .ClosePath()
                .FillPath();
        }
        if (font != null)
        {
            foreach (EngravedGlyph glyph in system.Glyphs)
            {
                // Glyph names with no SMuFL codepoint are skipped without any report entry.
                if (SmuflGlyphs.TryCodepoint(glyph.GlyphName, out var codepoint))
                {
                    canvas.DrawText(char.ConvertFromUtf32(codepoint), x + glyph.X, staffTopY - glyph.Y, font, glyphSize * glyph.Scale);
                }
            }
        }
        else
        {
            // Without a font, only glyphs that SmuflGlyphs knows as noteheads get drawn. Clefs,
            // rests and other glyphs are left out.
            DrawNoteheadsAsVectors(canvas, system, x, staffTopY, glyphSize, rules ?? new EngravingRules());
        }
        DrawTexts(canvas, system, x, staffTopY, report);
        canvas.Restore();
    }

    private static void DrawTexts(IZeichenflaeche canvas, EngravedSystem system, double x, double staffTopY, EngravingReport report)
    {
        if (system.Texts.Count == 0)
        {
            return;
        }
        EngravingReport effectiveReport = report ?? new EngravingReport();
        foreach (EngravedText text in system.Texts)
        {
            canvas.DrawText(Darstellbar(text.Text, effectiveReport), x + text.X, staffTopY - text.Y, FontFor(text.Role), text.Size);
        }
    }

    private static double[] DashPatternFor(EngravedLine line)
    {
        return line.Kind switch
        {
            EngravedLineKind.Ottava => [line.Thickness * 12d, line.Thickness * 8d],
            EngravedLineKind.BarlineDashed => [line.Thickness * 3d, line.Thickness * 1.5],
            EngravedLineKind.BarlineDotted => [line.Thickness, line.Thickness * 1.5],
            _ => System.Array.Empty<double>(),
        };
    }

    /// <summary>
    /// Any role not listed, including future ones, is set in Times Roman.
    /// </summary>
    private static StandardFont FontFor(EngravedTextRole role)
    {
        return role switch
        {
            EngravedTextRole.Dynamics => StandardFont.TimesBoldItalic,
            EngravedTextRole.Tempo => StandardFont.HelveticaBold,
            EngravedTextRole.Expression => StandardFont.TimesItalic,
            EngravedTextRole.Ottava => StandardFont.TimesItalic,
            EngravedTextRole.ChordSymbol => StandardFont.HelveticaBold,
            EngravedTextRole.Fingering => StandardFont.Helvetica,
            EngravedTextRole.MultiRestCount => StandardFont.HelveticaBold,
            EngravedTextRole.Volta => StandardFont.TimesBold,
            EngravedTextRole.Rehearsal => StandardFont.HelveticaBold,
            EngravedTextRole.Jump => StandardFont.TimesBoldItalic,
            EngravedTextRole.RepeatTimes => StandardFont.TimesItalic,
            EngravedTextRole.TabFret => StandardFont.Helvetica,
            EngravedTextRole.TabClef => StandardFont.HelveticaBold,
            EngravedTextRole.ChordDiagram => StandardFont.Helvetica,
            _ => StandardFont.TimesRoman,
        };
    }

    private static void DrawNoteheadsAsVectors(IZeichenflaeche canvas, EngravedSystem system, double x, double staffTopY, double glyphSize, EngravingRules rules)
    {
        // staffSpace is one staff space. The notehead is NoteheadWidth spaces wide and one space tall, so
        // a 5 pt space with width 1.2 gives 6 × 5 pt.
        double staffSpace = glyphSize / 4d;
        foreach (EngravedGlyph glyph in system.Glyphs)
        {
            if (!SmuflGlyphs.TryNotehead(glyph.GlyphName, out var shape, out var filled))
            {
                continue;
            }
            double width = rules.NoteheadWidth * staffSpace * glyph.Scale;
            double height = staffSpace * glyph.Scale;
            double cx = x + glyph.X + width / 2d;
            double cy = staffTopY - glyph.Y;
            // A whole note is drawn 15% wider than the rule width.
            double rx = (((glyph.GlyphName == "noteheadWhole") ? (width * 1.15) : width) / 2d);
            double ry = height / 2d;
            switch (shape)
            {
            // The cross is two diagonals through the corners of the notehead box. It is always
            // stroked, whatever the filled flag says.
            case NoteheadShape.Cross:
                canvas.MoveTo(cx - rx, cy - ry);
                canvas.LineTo(cx + rx, cy + ry);
                canvas.MoveTo(cx - rx, cy + ry);
                canvas.LineTo(cx + rx, cy - ry);
                canvas.StrokePath();
                break;
            case NoteheadShape.Diamond:
                Viereck(canvas, (cx, cy - ry), (cx + rx, cy), (cx, cy + ry), (cx - rx, cy));
                if (!filled)
                {
                    canvas.StrokePath();
                }
                else
                {
                    canvas.FillPath();
                }
                break;
            // With the shift equal to rx, the shape is a parallelogram. Its bottom edge runs from
            // the center to the right edge and its top edge from the left edge to the center, so
            // the shape leans right.
            case NoteheadShape.Slash:
            {
                double shift = rx;
                Viereck(canvas, (cx - rx, cy + ry), (cx - rx + shift, cy - ry), (cx + rx, cy - ry), (cx + rx - shift, cy + ry));
                if (!filled)
                {
                    canvas.StrokePath();
                }
                else
                {
                    canvas.FillPath();
                }
                break;
            }
            default:
                DrawTiltedEllipse(canvas, cx, cy, rx, ry, NoteheadTiltRadians);
                if (!filled)
                {
                    canvas.StrokePath();
                }
                else
                {
                    canvas.FillPath();
                }
                break;
            }
        }
    }

    /// <summary>
    /// The path for the four points is built and closed but not painted. The caller decides whether
    /// to fill it or stroke it.
    /// </summary>
    private static void Viereck(IZeichenflaeche canvas, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        canvas.MoveTo(a.X, a.Y);
        canvas.LineTo(b.X, b.Y);
        canvas.LineTo(c.X, c.Y);
        canvas.LineTo(d.X, d.Y);
        canvas.ClosePath();
    }

    /// <summary>
    /// The ellipse is built as four cubic Bézier quarter arcs in a local frame, running from (rx,0)
    /// counterclockwise through (0,ry), (−rx,0) and (0,−ry). K rotates each local point by tilt and
    /// moves it to the center. The path is left unpainted for the caller.
    /// </summary>
    private static void DrawTiltedEllipse(IZeichenflaeche canvas, double cx, double cy, double rx, double ry, double tilt)
    {
        double cos = System.Math.Cos(tilt);
        double sin = System.Math.Sin(tilt);
        (double x, double y) start = K(rx, 0d);
        canvas.MoveTo(start.x, start.y);
        (double x, double y)[] ends = new (double x, double y)[4]
        {
            (0d, ry),
            (0d - rx, 0d),
            (0d, 0d - ry),
            (rx, 0d)
        };
        (double x, double y)[] starts = new (double x, double y)[4]
        {
            (rx, 0d),
            (0d, ry),
            (0d - rx, 0d),
            (0d, 0d - ry)
        };
        // Each arc's control points lie at p0 + k·p3 and p3 + k·p0. Here k is the usual factor for
        // fitting a quarter circle with one cubic. For the first arc this gives (rx, k·ry) and
        // (k·rx, ry).
        for (int i = 0; i < 4; i++)
        {
            (double x, double y) p0 = starts[i];
            (double x, double y) p3 = ends[i];
            (double x, double y) c1 = K(p0.x + 0.5522847498307936 * p3.x, p0.y + 0.5522847498307936 * p3.y);
            (double x, double y) c2 = K(p3.x + 0.5522847498307936 * p0.x, p3.y + 0.5522847498307936 * p0.y);
            (double x, double y) end = K(p3.x, p3.y);
            canvas.CurveTo(c1.x, c1.y, c2.x, c2.y, end.x, end.y);
        }
        canvas.ClosePath();
        (double x, double y) K(double xRelativ, double yRelativ)
        {
            return (cx + xRelativ * cos - yRelativ * sin, cy + xRelativ * sin + yRelativ * cos);
        }
    }
}

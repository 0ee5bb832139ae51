using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Music;
public static class MusicPdf
{
    private const double SmallTextSize = 8d;
    private const double NoteheadTiltRadians = 0.3490658503988659;

    public static MusicPdfResult Render(Score score, MusicPdfOptions options = null)
    {
        System.ArgumentNullException.ThrowIfNull(score);
        MusicPdfOptions options2 = options ?? new MusicPdfOptions();
        SmuflMusicFont musicFont = null;
        // SuppressMusicFont overrides everything. A non-empty font that loads is used, no font at
        // all falls back to the bundled one, and an empty or unreadable font leaves none.
        if (!options2.SuppressMusicFont && options2.MusicFont is { IsEmpty: false } value && SmuflMusicFont.TryLoad(value, out var font))
        {
            musicFont = font;
        }
        else if (!options2.SuppressMusicFont && options2.MusicFont == null)
        {
            musicFont = BundledMusicFont.Font;
        }
        // The engraver takes one page height, so the title height is subtracted from every page's
        // budget even though the title is drawn only on page one.
        double titelblockHoehe = (options2.DrawTitle ? TitleBlockHeight(score) : 0d);
        EngravingRules engravingRules = options2.Rules;
        double indentPoints = ScoreAssembly.Indent(score.Parts, engravingRules);
        // Zero or less means the width is derived from the page. With a 595 pt page, 36 pt margins
        // and a 20 pt indent, that is 595 − 72 − 20 = 503. Max(1) keeps it positive when margins
        // swallow the page.
        if (engravingRules.LineWidthPoints <= 0)
        {
            engravingRules = engravingRules with
            {
                LineWidthPoints = System.Math.Max(1d, options2.PageSize.WidthPoints - 2d * options2.MarginPoints - indentPoints)
            };
        }
        if (engravingRules.PageHeightPoints <= 0)
        {
            engravingRules = engravingRules with
            {
                PageHeightPoints = System.Math.Max(1d, options2.PageSize.HeightPoints - 2d * options2.MarginPoints - titelblockHoehe)
            };
        }
        EngravedScore engravedScore = ScoreEngraver.Engrave(score, engravingRules, musicFont);
        // A passed font that is empty or fails to load leaves musicFont null, so only the vector
        // noteheads are drawn; this warning records that.
        if (!options2.SuppressMusicFont && options2.MusicFont.HasValue && musicFont == null)
        {
            engravedScore.Report.Add("MUSIK_NOTENSCHRIFT_FEHLT", "Die uebergebene Notenschrift liess sich nicht lesen — nur die Vektoranteile werden gesetzt.");
        }
        PdfDocumentBuilder pdfDocumentBuilder = new PdfDocumentBuilder();
        // SMuFL sizes a font so one em spans the four-space staff height. A 5 pt staff space gives
        // 20 pt glyphs.
        double glyphSize = engravingRules.StaffSpacePoints * 4d;
        // At least one page is emitted even when engraving yields none. The index check below
        // skips drawing on that empty page.
        int num = System.Math.Max(1, engravedScore.Pages.Count);
        for (int i = 0; i < num; i++)
        {
            PageCanvas pageCanvas = pdfDocumentBuilder.AddPage(options2.PageSize);
            PdfFont font2 = ((musicFont != null) ? pdfDocumentBuilder.EmbedFont(musicFont.Program) : null);
            double left = options2.MarginPoints;
            // PDF y grows upward, so this is the top of the content area and engraved y values are
            // subtracted from it.
            double num2 = options2.PageSize.HeightPoints - options2.MarginPoints;
            if (i == 0 && options2.DrawTitle)
            {
                num2 -= DrawTitleBlock(pageCanvas, score, left, num2, engravedScore.Report);
            }
            if (i == 0 && score.Copyright.Length > 0)
            {
                pageCanvas.DrawText(Darstellbar(score.Copyright, engravedScore.Report), left, options2.MarginPoints / 2d, StandardFont.Helvetica, SmallTextSize);
            }
            if (i < engravedScore.Pages.Count)
            {
                DrawPage(pageCanvas, engravedScore.Pages[i], left, num2, font2, glyphSize, engravingRules, engravedScore.Report);
                DrawFootnotes(pageCanvas, engravedScore.Pages[i], left, options2.MarginPoints, i == 0 && score.Copyright.Length > 0, engravedScore.Report);
            }
        }
        return new MusicPdfResult(pdfDocumentBuilder.Build(), engravedScore.Report);
    }

    /// <summary>
    /// Each increment must equal the matching step in DrawTitleBlock. The engraver gets this height
    /// for its page budget, while DrawTitleBlock's return value moves the first page's content
    /// down.
    /// </summary>
    private static double TitleBlockHeight(Score score)
    {
        double num = 0d;
        if (score.Dedication.Length > 0) num += 18d;
        if (score.Title.Length > 0) num += 30d;
        if (score.Composer.Length > 0 || score.Lyricist.Length > 0) num += 22d;
        if (score.Arranger.Length > 0) num += 16d;
        return num;
    }

    private static double DrawTitleBlock(IZeichenflaeche canvas, Score score, double left, double top, EngravingReport report)
    {
        double num = top;
        if (score.Dedication.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Dedication, report), left, num - 10d, StandardFont.TimesItalic, 10d);
            num -= 18d;
        }
        if (score.Title.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Title, report), left, num - 16d, StandardFont.HelveticaBold, 16d);
            num -= 30d;
        }
        if (score.Composer.Length > 0 || score.Lyricist.Length > 0)
        {
            if (score.Lyricist.Length > 0)
            {
                canvas.DrawText(Darstellbar(score.Lyricist, report), left, num - 11d, StandardFont.Helvetica, 11d);
            }
            if (score.Composer.Length > 0)
            {
                double x = ((score.Lyricist.Length > 0) ? (left + Standard14Fonts.Measure(StandardFont.Helvetica, score.Lyricist, 11d) + 24d) : left);
                canvas.DrawText(Darstellbar(score.Composer, report), x, num - 11d, StandardFont.Helvetica, 11d);
            }
            num -= 22d;
        }
        if (score.Arranger.Length > 0)
        {
            canvas.DrawText(Darstellbar(score.Arranger, report), left, num - 9d, StandardFont.Helvetica, 9d);
            num -= 16d;
        }
        return top - num;
    }

    private static void DrawFootnotes(IZeichenflaeche canvas, EngravedPage page, double left, double margin, bool mitCopyright, EngravingReport report)
    {
        if (page.Footnotes.Count <= 0)
        {
            return;
        }
        double num = margin + (mitCopyright ? 12d : 0d);
        for (int num2 = page.Footnotes.Count - 1; num2 >= 0; num2--)
        {
            canvas.DrawText(Darstellbar(page.Footnotes[num2], report), left, num, StandardFont.TimesRoman, SmallTextSize);
            num += 10d;
        }
    }

    private static string Darstellbar(string text, EngravingReport report)
    {
        // Empty or fully WinAnsi-encodable text is returned unchanged with no warning. Otherwise
        // unencodable characters are dropped, and each affected string adds one report entry.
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

    public static void DrawPage(IZeichenflaeche canvas, EngravedPage page, double left, double top, PdfFont font, double glyphSize, EngravingRules rules, EngravingReport report)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        System.ArgumentNullException.ThrowIfNull(page);
        System.ArgumentNullException.ThrowIfNull(rules);
        System.ArgumentNullException.ThrowIfNull(report);
        foreach (EngravedPlacedSystem system in page.Systems)
        {
            // Systems are offset by page.Indent. Page lines, braces and labels are drawn
            // afterwards without it, on top of the systems.
            DrawSystem(canvas, system.System, left + page.Indent, top - system.Top, font, glyphSize, rules, report);
        }
        canvas.Save();
        // A single component sets black.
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

    private static void DrawBrace(IZeichenflaeche canvas, EngravedBrace brace, double left, double top)
    {
        double num = left + brace.X;
        double num2 = top - brace.Top;
        double num3 = top - brace.Bottom;
        double num4 = (num2 + num3) / 2d;
        // The brace is a filled crescent. The outer edge bulges left by four thicknesses to a tip
        // at mid-height, and the inner edge returns one thickness to the right of that tip. With
        // top 100 and bottom 20, mid is 60 and the quarter height is 20.
        double num5 = (num2 - num3) / 4d;
        double num6 = brace.Thickness * 4d;
        double num7 = brace.Thickness;
        canvas.MoveTo(num, num2).CurveTo(num - num6, num2 - num5 * 0.6, num - num6 * 0.35, num4 + num5 * 0.7, num - num6 * 0.15, num4)
            .CurveTo(num - num6 * 0.35, num4 - num5 * 0.7, num - num6, num3 + num5 * 0.6, num, num3)
            .CurveTo(num - num6 * 0.55, num3 + num5 * 0.75, num - num6 * 0.15 + num7, num4 - num5 * 0.55, num - num6 * 0.15 + num7, num4)
            .CurveTo(num - num6 * 0.15 + num7, num4 + num5 * 0.55, num - num6 * 0.55, num2 - num5 * 0.75, num, num2)
            .ClosePath()
            .FillPath();
    }

    public static void DrawSystem(IZeichenflaeche canvas, EngravedSystem system, double x, double staffTopY, PdfFont font, double glyphSize, EngravingRules rules = null, EngravingReport report = null)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);
        System.ArgumentNullException.ThrowIfNull(system);
        canvas.Save();
        canvas.SetStrokeColor([0.0]);
        foreach (EngravedLine line in system.Lines)
        {
            canvas.SetLineWidth(line.Thickness);
            // The dash pattern is cleared after each dashed line so the following solid lines are
            // not dashed. An ottava line of thickness 0.5 gives 6 on, 4 off.
            double[] array = DashPatternFor(line);
            if (array.Length != 0)
            {
                canvas.SetDashPattern(array, 0);
            }
            canvas.DrawLine(x + line.X1, staffTopY - line.Y1, x + line.X2, staffTopY - line.Y2);
            if (array.Length != 0)
            {
                canvas.SetDashPattern([], 0);
            }
        }
        foreach (EngravedDot dot in system.Dots)
        {
            canvas.SetFillColor([0.0]);
            // Equal radii and no tilt draw a circle.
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
            // Y1/Y2 is the beam's upper edge, and the thickness extends downward on the page.
            canvas.MoveTo(x + beam.X1, staffTopY - beam.Y1).LineTo(x + beam.X2, staffTopY - beam.Y2).LineTo(x + beam.X2, staffTopY - beam.Y2 - beam.Thickness).LineTo(x + beam.X1, staffTopY - beam.Y1 - beam.Thickness)
                .ClosePath()
                .FillPath();
        }
        if (font != null)
        {
            foreach (EngravedGlyph glyph in system.Glyphs)
            {
                // Glyph names with no SMuFL codepoint are skipped without a report entry.
                if (SmuflGlyphs.TryCodepoint(glyph.GlyphName, out var codepoint))
                {
                    // ConvertFromUtf32 also covers codepoints beyond the BMP by producing a
                    // surrogate pair.
                    canvas.DrawText(char.ConvertFromUtf32(codepoint), x + glyph.X, staffTopY - glyph.Y, font, glyphSize * glyph.Scale);
                }
            }
        }
        else
        {
            // Without a font, only glyphs that TryNotehead recognises are drawn. Clefs, rests and
            // other symbols are left out.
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
        // With no report passed, warnings go to a throwaway report and are lost.
        EngravingReport report2 = report ?? new EngravingReport();
        foreach (EngravedText text in system.Texts)
        {
            canvas.DrawText(Darstellbar(text.Text, report2), x + text.X, staffTopY - text.Y, FontFor(text.Role), text.Size);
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
        // num is one staff space. The notehead is NoteheadWidth spaces wide and one space tall, so
        // a 5 pt space with width 1.2 gives 6 × 5 pt.
        double num = glyphSize / 4d;
        foreach (EngravedGlyph glyph in system.Glyphs)
        {
            if (!SmuflGlyphs.TryNotehead(glyph.GlyphName, out var shape, out var filled))
            {
                continue;
            }
            double num2 = rules.NoteheadWidth * num * glyph.Scale;
            double num3 = num * glyph.Scale;
            // glyph.X is the notehead's left edge, and the shapes are drawn around its centre.
            double num4 = x + glyph.X + num2 / 2d;
            double num5 = staffTopY - glyph.Y;
            // Whole noteheads are drawn 15 % wider than other noteheads.
            double num6 = (((glyph.GlyphName == "noteheadWhole") ? (num2 * 1.15) : num2) / 2d);
            double num7 = num3 / 2d;
            switch (shape)
            {
            // Crosses are always stroked, whatever filled says, using the last line width set in
            // this system.
            case NoteheadShape.Cross:
                canvas.MoveTo(num4 - num6, num5 - num7);
                canvas.LineTo(num4 + num6, num5 + num7);
                canvas.MoveTo(num4 - num6, num5 + num7);
                canvas.LineTo(num4 + num6, num5 - num7);
                canvas.StrokePath();
                break;
            case NoteheadShape.Diamond:
                // The vertices are taken bottom, right, top, left around the centre.
                Viereck(canvas, (num4, num5 - num7), (num4 + num6, num5), (num4, num5 + num7), (num4 - num6, num5));
                if (!filled)
                {
                    canvas.StrokePath();
                }
                else
                {
                    canvas.FillPath();
                }
                break;
            case NoteheadShape.Slash:
            {
                // Shifting by the half width slants the slash into a parallelogram.
                double num8 = num6;
                Viereck(canvas, (num4 - num6, num5 + num7), (num4 - num6 + num8, num5 - num7), (num4 + num6, num5 - num7), (num4 + num6 - num8, num5 + num7));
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
                DrawTiltedEllipse(canvas, num4, num5, num6, num7, NoteheadTiltRadians);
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

    private static void Viereck(IZeichenflaeche canvas, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        canvas.MoveTo(a.X, a.Y);
        canvas.LineTo(b.X, b.Y);
        canvas.LineTo(c.X, c.Y);
        canvas.LineTo(d.X, d.Y);
        canvas.ClosePath();
    }

    /// <summary>
    /// The ellipse is built from four cubic Béziers, one per quadrant, starting at (rx, 0). Control
    /// points sit 0.5522847498307936 of the radius along the tangent, which is the usual
    /// quarter-circle factor. K then rotates each point by tilt about (cx, cy).
    /// </summary>
    private static void DrawTiltedEllipse(IZeichenflaeche canvas, double cx, double cy, double rx, double ry, double tilt)
    {
        double cos = System.Math.Cos(tilt);
        double sin = System.Math.Sin(tilt);
        (double x, double y) tuple = K(rx, 0d);
        canvas.MoveTo(tuple.x, tuple.y);
        (double x, double y)[] array = new (double x, double y)[4]
        {
            (0d, ry),
            (0d - rx, 0d),
            (0d, 0d - ry),
            (rx, 0d)
        };
        (double x, double y)[] array2 = new (double x, double y)[4]
        {
            (rx, 0d),
            (0d, ry),
            (0d - rx, 0d),
            (0d, 0d - ry)
        };
        for (int i = 0; i < 4; i++)
        {
            (double x, double y) tuple2 = array2[i];
            (double x, double y) tuple3 = array[i];
            (double x, double y) tuple4 = K(tuple2.x + 0.5522847498307936 * tuple3.x, tuple2.y + 0.5522847498307936 * tuple3.y);
            (double x, double y) tuple5 = K(tuple3.x + 0.5522847498307936 * tuple2.x, tuple3.y + 0.5522847498307936 * tuple2.y);
            (double x, double y) tuple6 = K(tuple3.x, tuple3.y);
            canvas.CurveTo(tuple4.x, tuple4.y, tuple5.x, tuple5.y, tuple6.x, tuple6.y);
        }
        canvas.ClosePath();
        (double x, double y) K(double xRelativ, double yRelativ)
        {
            return (cx + xRelativ * cos - yRelativ * sin, cy + xRelativ * sin + yRelativ * cos);
        }
    }
}

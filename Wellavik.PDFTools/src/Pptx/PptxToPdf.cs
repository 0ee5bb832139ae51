/*
 * Converts PPTX bytes into a PDF. It reads the presentation, then adds one page per slide, all
 * sized to the presentation's slide size, and draws each shape according to its kind. PPTX
 * positions are measured down from the top edge, so each draw method converts them to a PDF bottom
 * edge with slideHeight − Y − Height. Text is laid out roughly: one line per paragraph, an
 * estimated average glyph width, a fixed line spacing factor and the standard Helvetica fonts,
 * with characters outside WinAnsi removed. Parts that cannot be rendered are reported through the
 * notes list. Read or format failures produce an empty A4 document, while picture, table and
 * geometry failures leave only that shape empty.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Layout.Office.Pptx;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Pptx;

/// <summary>Deterministischer Fallback: PPTX -&gt; PDF ohne LibreOffice</summary>
public static class PptxToPdf
{
    /// <summary>sehr grobe Mittel-Zeichenbreite eines lateinischen Glyphs in Punkt bei einer Run-Groesse von 1 pt (PptxToPdf braucht keine flaechentreue Breitenabfrage)</summary>
    private const double AverageGlyphEm = 0.5;

    /// <summary>Zeilenabstand als Vielfaches der Schriftgroesse (PptxToPdf braucht keine flaechentreue Geometrie)</summary>
    private const double LineSpacing = 1.2;

    /// <summary>Default-Tabulatorabstand: 1 Zoll = 72 pt — wird nur genutzt, wenn der Absatz keine expliziten <c>tabLst</c> hat</summary>
    private const double DefaultTabPt = 72.0;

    /// <summary>konvertiert PPTX in PDF</summary>
    public static byte[] Convert(ReadOnlyMemory<byte> pptx) => Convert(pptx, out _);

    /// <summary>konvertiert PPTX in PDF</summary>
    public static byte[] Convert(ReadOnlyMemory<byte> pptx, out IReadOnlyList<string> notes)
    {
        // The out parameter is bound to the list before the try, so the caller gets the same list
        // on the fallback path too, with whatever notes were added before the failure.
        var collected = new List<string>();
        notes = collected;
        try
        {
            var presentation = PptxReader.Read(pptx);
            // A presentation without slides becomes an empty A4 flow document rather than a
            // zero-page builder output.
            if (presentation.Slides.Count == 0)
            {
                return FlowDocumentPdf.Build(new FlowDocument(PageSize.A4));
            }

            var builder = new PdfDocumentBuilder();
            // Every page uses the same presentation-wide slide size; slides carry no per-slide
            // size here.
            var slideSize = new PageSize(presentation.SlideWidthPt, presentation.SlideHeightPt);
            var slideIndex = 0;
            foreach (var slide in presentation.Slides)
            {
                // Incremented before use, so the slide numbers in the notes start at 1.
                slideIndex++;
                var page = builder.AddPage(slideSize);
                foreach (var shape in slide.Shapes)
                {
                    // Shapes are drawn in list order, so a later shape paints over an earlier one
                    // where they overlap.
                    DrawShape(page, presentation.SlideHeightPt, shape);
                    // Only top-level shapes are checked for SmartArt notes. DrawShape recurses
                    // into groups, but this loop does not, so SmartArt inside a group is drawn
                    // without a note.
                    if (shape.Kind == PptxShapeKind.SmartArt)
                    {
                        collected.Add(shape.Paragraphs.Count > 0
                            ? $"PPTX_SMARTART_TEXT_ONLY (Folie {slideIndex})"
                            : $"PPTX_SMARTART_NOT_RENDERED (Folie {slideIndex})");
                    }
                }
                // Transitions and timing are only detected by the presence of their XML and
                // reported; nothing of them affects the output.
                if (slide.TransitionXml != null)
                {
                    collected.Add($"PPTX_TRANSITION_NOT_RENDERED (Folie {slideIndex})");
                }
                if (slide.TimingXml != null)
                {
                    collected.Add($"PPTX_ANIMATION_NOT_RENDERED (Folie {slideIndex})");
                }
            }
            return builder.Build();
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            // Only these four exception types lead to the empty A4 fallback; any other exception
            // propagates to the caller.
            return FlowDocumentPdf.Build(new FlowDocument(PageSize.A4));
        }
    }

    /// <summary>zeichnet eine einzelne Shape in den Slide-Canvas</summary>
    /// <param name="page">Slide-Canvas</param>
    /// <param name="slideHeightPt">Slide-Hoehe in Punkt (fuer die BottomLeft-Position)</param>
    /// <param name="shape">zu zeichnende Shape</param>
    private static void DrawShape(PageCanvas page, double slideHeightPt, PptxShape shape)
    {
        // Kinds not listed in this switch are skipped without a note.
        switch (shape.Kind)
        {
            case PptxShapeKind.Picture:
                // A null or zero-length image payload skips the picture entirely.
                if (shape.ImageBytes is { Length: > 0 } picture)
                {
                    DrawPicture(page, slideHeightPt, shape, picture);
                }
                break;
            case PptxShapeKind.Table:
                if (shape.Table is { } table)
                {
                    DrawTable(page, slideHeightPt, shape, table);
                }
                break;
            case PptxShapeKind.Text:
                if (shape.Geometry is { } geometry)
                {
                    // The geometry is drawn before the text so that the text lands on top of the
                    // shape's fill.
                    DrawGeometry(page, slideHeightPt, shape, geometry);
                }
                DrawTextShape(page, slideHeightPt, shape);
                break;
            case PptxShapeKind.Chart:
                if (shape.Chart != null)
                {
                    DrawChart(page, slideHeightPt, shape);
                }
                break;
            case PptxShapeKind.SmartArt:
                // SmartArt is rendered only as its plain text; without paragraphs nothing is drawn
                // and the caller notes it as not rendered.
                if (shape.Paragraphs.Count > 0)
                {
                    DrawTextShape(page, slideHeightPt, shape);
                }
                break;
            case PptxShapeKind.Group:
                // Children are drawn with their own coordinates against the slide height; the
                // group's own rotation and flips are not applied to them here.
                foreach (var child in shape.Children)
                {
                    DrawShape(page, slideHeightPt, child);
                }
                break;
        }
    }

    /// <summary>Drehung der Shape im PDF-Canvas-Koordinatensystem — das spiegelt den Winkelsinn
    /// (Bildschirm im Uhrzeigersinn vs. PDF gegen den Uhrzeigersinn).</summary>
    private static double CanvasRotation(PptxShape shape) => -shape.RotationDeg;

    /// <summary>zeichnet ein Bild</summary>
    private static void DrawPicture(PageCanvas page, double slideHeightPt, PptxShape shape, byte[] bytes)
    {
        // Example: slide height 540, Y 100 and height 200 give a bottom of 240 and a vertical
        // centre cy of 340.
        var bottom = slideHeightPt - shape.YPt - shape.HeightPt;
        var cx = shape.XPt + shape.WidthPt / 2;
        var cy = bottom + shape.HeightPt / 2;
        // The graphics state is saved only when a rotation or flip changes the matrix; the finally
        // block restores it under the same condition, so Save and Restore stay paired.
        var needsFrame = shape.RotationDeg != 0 || shape.FlipH || shape.FlipV;
        try
        {
            if (needsFrame)
            {
                page.Save();
                if (shape.RotationDeg != 0)
                {
                    page.RotateAround(CanvasRotation(shape), cx, cy);
                }
                // The flip is concatenated after the rotation, so it acts in the shape's local
                // frame first, and the rotation then maps the result onto the page; both use the
                // same centre.
                ApplyFlip(page, shape.FlipH, shape.FlipV, cx, cy);
            }
            // Any positive crop selects the clipped path; zero or negative crop values fall
            // through to a plain stretch into the frame.
            if (shape.CropLeft > 0 || shape.CropTop > 0 || shape.CropRight > 0 || shape.CropBottom > 0)
            {
                DrawCroppedImage(page, bytes, shape.XPt, bottom, shape.WidthPt, shape.HeightPt,
                    shape.CropLeft, shape.CropTop, shape.CropRight, shape.CropBottom);
            }
            else
            {
                page.DrawImageInFrame(bytes, shape.XPt, bottom, shape.WidthPt, shape.HeightPt, ImageFit.Stretch);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // nicht darstellbares Bild: die Shape bleibt einfach leer
        }
        finally
        {
            // Restoring in finally keeps the graphics state balanced even when drawing threw one
            // of the exceptions caught above.
            if (needsFrame)
            {
                page.Restore();
            }
        }
    }

    /// <summary>zeichnet ein beschnittenes Bild: die gesamte Quelldarstellung wird so platziert, dass der
    /// sichtbare Ausschnitt genau im Shape-Rechteck liegt, und auf dieses Rechteck geklippt</summary>
    private static void DrawCroppedImage(PageCanvas page, byte[] bytes, double x, double yBottom, double w, double h,
        double cropLeft, double cropTop, double cropRight, double cropBottom)
    {
        // Crop values are fractions of the image. For example, cropLeft 0.1 and cropRight 0.2
        // leave a visible width fraction of 0.7.
        double visibleW = 1.0 - cropLeft - cropRight;
        double visibleH = 1.0 - cropTop - cropBottom;
        // If the crops add up to the whole image or more, nothing would be visible, so the image
        // is stretched uncropped instead.
        if (visibleW <= 0 || visibleH <= 0)
        {
            page.DrawImageInFrame(bytes, x, yBottom, w, h, ImageFit.Stretch);
            return;
        }
        // gesamte Quelldarstellung proportional zum sichtbaren Ausschnitt skaliert und auf das
        // Shape-Rechteck geklippt
        double totalW = w / visibleW;
        // Example: w 140 with visibleW 0.7 gives a full width totalW of 200, and imageLeft is then
        // x − 0.1·200 = x − 20.
        double totalH = h / visibleH;
        // The image's top edge sits cropTop·totalH above the rectangle's top. Example: h 100,
        // cropTop 0.1 and cropBottom 0.3 give totalH ≈ 166.7 and bottom = yBottom − 50, which is
        // exactly cropBottom·totalH below the rectangle.
        double bottom = yBottom + h + cropTop * totalH - totalH;
        double imageLeft = x - cropLeft * totalW;
        // Save and Restore scope the clip to this image, so later shapes are not clipped.
        page.Save();
        try
        {
            page.ClipRectangle(x, yBottom, w, h);
            page.DrawImage(bytes, imageLeft, bottom, totalW, totalH);
        }
        finally
        {
            page.Restore();
        }
    }

    /// <summary>spiegelt die aktuelle Canvas-Matrix horizontal und/oder vertikal um den Punkt (cx, cy)</summary>
    private static void ApplyFlip(PageCanvas page, bool flipH, bool flipV, double cx, double cy)
    {
        double sx = flipH ? -1.0 : 1.0;
        double sy = flipV ? -1.0 : 1.0;
        // Without any flip the matrix would be the identity, so nothing is concatenated.
        if (sx == 1.0 && sy == 1.0)
        {
            return;
        }
        // p' = cx + sx*(p - cx) = sx*p + (cx - sx*cx)
        double e = cx - sx * cx;
        // Example: cx 100 with flipH gives sx −1 and e 200, so x 150 maps to −150 + 200 = 50,
        // mirrored about 100.
        double f = cy - sy * cy;
        page.ConcatMatrix(sx, 0.0, 0.0, sy, e, f);
    }

    /// <summary>zeichnet ein natives Chart ueber den Chart-Renderer des Layouts (flaechentreu,
    /// keine Rasterisierung)</summary>
    private static void DrawChart(PageCanvas page, double slideHeightPt, PptxShape shape)
    {
        // The caller only dispatches here when Chart is non-null.
        var chart = shape.Chart!;
        // die vorhandene Frame-Fassung des Diagramms uebernehmen, sonst eine Standardanordnung aufbauen
        var frame = chart.Frame?.Clone() as ChartFrame ?? new ChartFrame(chart.Kind);
        frame.FrameSize = new Size(shape.WidthPt, shape.HeightPt);
        // The frame's own position is zeroed because the shape position is passed to Draw below.
        frame.X = 0;
        frame.Y = 0;
        // ein vorhandener Frame bringt seine Reihen bereits mit — nur ohne Frame werden sie ergaenzt
        if (chart.Frame == null)
        {
            foreach (var series in chart.Series)
            {
                frame.AddSeries(series.Name, series.Values);
            }
            foreach (var category in chart.Categories)
            {
                frame.Categories.Add(category);
            }
        }
        var bottom = slideHeightPt - shape.YPt - shape.HeightPt;
        frame.Draw(page, shape.XPt, bottom);
    }

    /// <summary>zeichnet einen Textframe</summary>
    private static void DrawTextShape(PageCanvas page, double slideHeightPt, PptxShape shape)
    {
        // Text shapes honour only rotation; FlipH and FlipV are not applied to text.
        var needsFrame = shape.RotationDeg != 0;
        if (needsFrame)
        {
            // Despite its name, this is the shape's PDF bottom edge; adding half the height gives
            // the rotation centre at the middle of the shape.
            var topDown = slideHeightPt - shape.YPt - shape.HeightPt;
            page.Save();
            page.RotateAround(CanvasRotation(shape), shape.XPt + shape.WidthPt / 2, topDown + shape.HeightPt / 2);
        }
        DrawTextShapeCore(page, slideHeightPt, shape);
        if (needsFrame)
        {
            page.Restore();
        }
    }

    /// <summary>Absatz-/Zeilenaufteilung des eigentlichen Textframes — im gedrehten Koordinatenrahmen, wenn
    /// die Shape gedreht ist</summary>
    private static void DrawTextShapeCore(PageCanvas page, double slideHeightPt, PptxShape shape)
    {
        // Accumulated distance from the shape's top edge down to the top of the current paragraph
        // line.
        var topDownY = 0.0;
        // The counter spans the whole shape and only increments on numbered paragraphs. Numbered,
        // plain, numbered paragraphs are therefore labelled 1 and 2.
        var autoNumber = 0;
        foreach (var paragraph in shape.Paragraphs)
        {
            // The line height is the largest run size, where runs without a size count as 18 pt. A
            // paragraph with no runs gets 0 here and then 18 below.
            var lineSize = paragraph.Runs.Count == 0 ? 0.0 : paragraph.Runs.Max(r => r.FontSizePt > 0 ? r.FontSizePt : 18.0);
            if (lineSize <= 0)
            {
                lineSize = 18.0;
            }
            if (paragraph.Bullet == PptxBulletKind.AutoNumber)
            {
                autoNumber++;
            }
            // Each paragraph is one line without wrapping, and its baseline sits one lineSize
            // below its top. Example: slide 540, Y 100, topDownY 0 and lineSize 20 give a baseline
            // of 420.
            var baseline = slideHeightPt - shape.YPt - topDownY - lineSize; // einzeiliger Zeilenrahmen
            DrawParagraph(page, shape, paragraph, lineSize, baseline, autoNumber);
            // prozentualer Zeilenabstand des Absatzes als Multiplikator
            var lineMultiplier = paragraph.LineSpacingPercent > 0 ? paragraph.LineSpacingPercent / 100.0 : 1.0;
            // Example: 20 pt with 150 % spacing advances 20 · 1.2 · 1.5 = 36 pt. Text is not
            // clipped to the shape's height.
            topDownY += lineSize * LineSpacing * lineMultiplier;
        }
    }

    /// <summary>zeichnet einen einzelnen Absatz</summary>
    private static void DrawParagraph(PageCanvas page, PptxShape shape, PptxParagraph paragraph, double lineSize, double baseline, int autoNumber)
    {
        var markerText = paragraph.Bullet switch
        {
            PptxBulletKind.Char => (paragraph.BulletChar ?? "•") + " ",
            PptxBulletKind.AutoNumber => autoNumber.ToString(CultureInfo.InvariantCulture) + ". ",
            _ => string.Empty,
        };

        // Estimated from the character count. Example: "• " at 20 pt is 2 · 20 · 0.5 = 20 pt.
        var markerWidth = markerText.Length * lineSize * AverageGlyphEm;
        var contentX = shape.XPt + paragraph.MarginLeftPt;
        var contentWidth = markerWidth + paragraph.Runs.Sum(MeasureRun);
        // Centre and right offsets are clamped at zero, so overflowing text starts at the left
        // margin. Example: width 300, margin 10 and content 100 give a centre offset of 95.
        var x = paragraph.Align switch
        {
            PptxAlign.Center => contentX + Math.Max(0, (shape.WidthPt - paragraph.MarginLeftPt - contentWidth) / 2),
            PptxAlign.Right => contentX + Math.Max(0, shape.WidthPt - paragraph.MarginLeftPt - contentWidth),
            _ => contentX,
        };

        if (markerText.Length > 0)
        {
            // The marker always uses plain Helvetica at line size in the current fill colour,
            // regardless of the runs' formatting.
            page.DrawText(Safe(markerText), x, baseline, StandardFont.Helvetica, lineSize);
            x += markerWidth;
        }

        foreach (var run in paragraph.Runs)
        {
            // Runs without a size inherit the paragraph's line size for drawing and advancing.
            var size = run.FontSizePt > 0 ? run.FontSizePt : lineSize;
            var font = FontFor(run.Bold, run.Italic);
            var color = ParseColor(run.ColorHex);

            // ein TAB-Zeichen springt zur naechsten Tabulatorposition des Absatzes
            var segments = run.Text.Split('\t');
            for (var segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
            {
                if (segmentIndex > 0)
                {
                    // Every segment after the first starts at the next tab stop, even when the
                    // segment is empty after filtering.
                    x = NextTabStop(x, shape.XPt, paragraph.TabStopsPt);
                }
                var segment = Safe(segments[segmentIndex]);
                // Safe can strip a segment down to nothing; such segments draw nothing and do not
                // advance x.
                if (segment.Length == 0)
                {
                    continue;
                }
                if (color != null)
                {
                    // The run colour is set inside its own Save/Restore so it does not carry over
                    // to later runs or to the marker.
                    page.Save();
                    page.SetFillColor(color);
                    page.DrawText(segment, x, baseline, font, size);
                    page.Restore();
                }
                else
                {
                    page.DrawText(segment, x, baseline, font, size);
                }
                // The advance is estimated from the filtered length, so stripped characters take
                // no space.
                x += segment.Length * size * AverageGlyphEm;
            }
        }
    }

    /// <summary>naechste Tabulatorposition rechts von <paramref name="x"/>: die Absatz-eigenen
    /// <c>tabLst</c>-Werte (gemessen ab der linken Shape-Kante) oder das Default-Raster</summary>
    private static double NextTabStop(double x, double frameLeftPt, IReadOnlyList<double>? tabStopsPt)
    {
        // Tab stops are measured from the shape's left edge, not from the paragraph margin.
        var localX = x - frameLeftPt;
        if (tabStopsPt != null && tabStopsPt.Count > 0)
        {
            // Stops are sorted on each call. The 0.001 tolerance makes a position exactly on a
            // stop move on to the next one.
            foreach (var stop in tabStopsPt.Order())
            {
                if (stop > localX + 0.001)
                {
                    return frameLeftPt + stop;
                }
            }
        }
        // This grid is also used when explicit stops exist but none lies right of x. Example:
        // localX 50 gives 72, and localX 72 gives 144.
        var defaultLocalStop = (Math.Floor(localX / DefaultTabPt) + 1) * DefaultTabPt;
        return frameLeftPt + defaultLocalStop;
    }

    /// <summary>zeichnet eine Tabelle in die Folie</summary>
    private static void DrawTable(PageCanvas page, double slideHeightPt, PptxShape shape, PptxTable table)
    {
        try
        {
            var pdfTable = new TableFrame(table.ColumnWidthsPt);
            foreach (var pptxRow in table.Rows)
            {
                // Every row gets exactly one cell per column, so missing cells become empty and
                // extra cells in a row are dropped.
                var cells = new TableCell[table.ColumnWidthsPt.Count];
                for (var columnIndex = 0; columnIndex < cells.Length; columnIndex++)
                {
                    var text = columnIndex < pptxRow.Count ? CellText(pptxRow[columnIndex]) : string.Empty;
                    // Only the cell's plain text is kept; run formatting is not carried into the
                    // table.
                    cells[columnIndex] = new TableCell(new TextFrame(text));
                }
                pdfTable.AddRow(cells);
            }
            var tableWidth = table.ColumnWidthsPt.Sum();
            // The layout width is the sum of the column widths and the height is unbounded, so the
            // shape's height does not limit the table.
            pdfTable.Layout(new Size(tableWidth, double.PositiveInfinity));
            var bottom = slideHeightPt - shape.YPt - shape.HeightPt;
            pdfTable.Draw(page, shape.XPt, bottom);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // ein Layoutfehler bleibt auf diese Tabelle begrenzt
        }
    }

    /// <summary>Klartext einer Zelle</summary>
    private static string CellText(PptxTableCell cell) =>
        string.Join("\n", cell.Paragraphs.Select(p => string.Concat(p.Runs.Select(r => r.Text))));

    /// <summary>zeichnet die Geometrie einer AutoShape</summary>
    private static void DrawGeometry(PageCanvas page, double slideHeightPt, PptxShape shape, PptxShapeGeometry geometry)
    {
        // Explicit DrawingML properties take precedence; only without them is the simple preset
        // mapping used.
        var props = geometry.DrawingMl ?? ToDrawingMl(geometry);
        var bottom = slideHeightPt - shape.YPt - shape.HeightPt;
        try
        {
            var figure = new DrawingMlShapeObject(props, shape.WidthPt, shape.HeightPt)
            {
                DefaultStrokeWidth = 1.0,
            };
            figure.Draw(page, shape.XPt, bottom);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // eine degenerierte Geometrie (z.B. Breite 0) bleibt lokal begrenzt
        }
    }

    /// <summary>bildet eine vordefinierte PPTX-Geometrie auf DrawingML-Shape-Properties ab; unbekannte
    /// Formen werden zu einer benutzerdefinierten Geometrie</summary>
    private static DrawingMlShapeProperties ToDrawingMl(PptxShapeGeometry geometry) =>
        new()
        {
            Preset = geometry.Preset switch
            {
                PptxPresetGeometry.Rectangle => DrawingMlPreset.Rectangle,
                PptxPresetGeometry.RoundRect => DrawingMlPreset.RoundRect,
                PptxPresetGeometry.Ellipse => DrawingMlPreset.Ellipse,
                PptxPresetGeometry.RightArrow => DrawingMlPreset.RightArrow,
                _ => DrawingMlPreset.Custom,
            },
            FillHex = geometry.FillHex,
            StrokeHex = geometry.StrokeHex,
            StrokeWidthPt = geometry.StrokeWidthPt,
            GradientStartHex = geometry.GradientStartHex,
            GradientEndHex = geometry.GradientEndHex,
            HasShadow = geometry.HasShadow,
        };

    /// <summary>geschaetzte Breite eines Runs (Mittel-Glyphbreite — PptxToPdf braucht keine flaechentreue Breitenabfrage)</summary>
    private static double MeasureRun(PptxRun run)
    {
        // Example: 10 characters at the 18 pt default give 10 · 18 · 0.5 = 90 pt.
        var size = run.FontSizePt > 0 ? run.FontSizePt : 18.0;
        return run.Text.Length * size * AverageGlyphEm;
    }

    /// <summary>Fett/Kursiv -&gt; Standardschrift</summary>
    private static StandardFont FontFor(bool bold, bool italic) =>
        (bold, italic) switch
        {
            (true, true) => StandardFont.HelveticaBoldOblique,
            (true, false) => StandardFont.HelveticaBold,
            (false, true) => StandardFont.HelveticaOblique,
            _ => StandardFont.Helvetica,
        };

    /// <summary>Hex-Farbangabe -&gt; RGB-Tripel im Bereich 0..1; <c>null</c> bei fehlender oder ungueltiger Angabe</summary>
    private static double[]? ParseColor(string? hex)
    {
        // Only exactly six hex digits are accepted. A leading '#' or a three-digit form yields
        // null, so the run keeps the current fill colour.
        if (hex == null || hex.Length != 6)
        {
            return null;
        }
        try
        {
            // Example: "FF8000" gives the components 1.0, about 0.502 and 0.0.
            var r = System.Convert.ToInt32(hex[..2], 16) / 255.0;
            var g = System.Convert.ToInt32(hex[2..4], 16) / 255.0;
            var b = System.Convert.ToInt32(hex[4..6], 16) / 255.0;
            return new[] { r, g, b };
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException)
        {
            // Non-hex digits make the base-16 conversion throw, and that is mapped to no colour.
            return null;
        }
    }

    /// <summary>entfernt Zeichen, die in WinAnsi nicht darstellbar sind</summary>
    private static string Safe(string text)
    {
        // A string that is representable as a whole is returned unchanged without building a copy.
        if (WinAnsiEncoding.IsRepresentable(text))
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Each UTF-16 char is checked on its own, and chars that fail the check are dropped
            // rather than replaced.
            if (WinAnsiEncoding.IsRepresentable(ch.ToString()))
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }
}

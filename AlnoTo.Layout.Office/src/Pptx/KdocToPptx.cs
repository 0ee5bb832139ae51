/*
 * Converts a layout document into .pptx bytes by building one slide per page from shapes that
 * AddObject produces, dispatching on each object's runtime type and recursing into groups with
 * accumulated offsets. Top-down page positions are flipped to a bottom-up origin by subtracting
 * the top and the height from the page height. Slide metadata, theme, sections, layout
 * placeholders and layouts are copied into writer records, and PptxPresentationWriter.Write
 * serializes the result. Names of objects that could not be converted go into one deduplicated
 * list shared by all AddObject calls, which is then merged with the writer's own report.
 */
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Wandelt ein <see cref="LayoutDocument"/> (.kdoc) in eine .pptx um — die Seiten werden zu Folien,
/// Text-/Form-/Bild-/Tabellen-/Diagramm-Objekte zu Textfeldern, Rechtecken/Ellipsen, Bildern, Tabellen bzw. Diagrammen.
/// Nicht umsetzbare Objekttypen liefert <see cref="Convert(LayoutDocument, out IReadOnlyList{string})"/> im
/// Parameter <c>unsupported</c>.
/// </summary>
public static class KdocToPptx
{
    /// <summary>Wandelt ein .kdoc-Layoutdokument in ein PowerPoint-Dokument (.pptx, Anzahl Seiten = Anzahl Folien).</summary>
    public static byte[] Convert(LayoutDocument document)
        => Convert(document, out _);

    /// <summary>Wie <see cref="Convert(LayoutDocument)"/>, liefert aber zusätzlich die Namen nicht umsetzbarer Objektklassen.</summary>
    public static byte[] Convert(LayoutDocument document, out IReadOnlyList<string> unsupported)
    {
        // The null check runs before any list is allocated, so a null document fails immediately
        // with no partial work.
        ArgumentNullException.ThrowIfNull(document);

        // This single list is passed down through every recursive AddObject call, and
        // TrackUnsupported keeps it free of duplicates.
        var unsupportedNames = new List<string>();

        List<PptxSlide> slides = new List<PptxSlide>(document.Pages.Count);
        foreach (LayoutPage page in document.Pages)
        {
            List<PptxShape> shapes = new List<PptxShape>();
            // Top-level objects start with zero group offsets, and each page's own height is used
            // to flip that page's shapes.
            foreach (LayoutObject o in page.Objects) AddObject(shapes, o, page.Size.HeightPoints, unsupportedNames, 0, 0);

            PptxSlideInfo? info = page.PptxInfo;
            // The list is built only when there is at least one comment; otherwise null is passed
            // rather than an empty list.
            IReadOnlyList<PptxComment>? comments = info != null && info.Comments.Count > 0
                ? new List<PptxComment>(info.Comments.Select(c => new PptxComment(c.Author, c.Text))).AsReadOnly()
                : null;
            // A page without PptxInfo gets no notes, transition, timing or background, is not
            // hidden, and uses layout index 0.
            slides.Add(new PptxSlide(shapes, info?.Notes, info?.TransitionXml, info?.TimingXml, comments, info?.Hidden ?? false,
                info?.BackgroundFillHex, info?.LayoutIndex ?? 0));
        }

        // Slide size comes from the first page only. An empty document falls back to 960×540
        // points, a 16:9 format.
        double widthPt = document.Pages.Count > 0 ? document.Pages[0].Size.WidthPoints : 960;
        double heightPt = document.Pages.Count > 0 ? document.Pages[0].Size.HeightPoints : 540;

        // The theme is rebuilt field by field as writer records, and stays null when the document
        // has no theme.
        PptxTheme? theme = document.PptxTheme is { } t ? new PptxTheme(
            new PptxThemeColors(t.Colors.Dark1, t.Colors.Light1, t.Colors.Dark2, t.Colors.Light2,
                t.Colors.Accent1, t.Colors.Accent2, t.Colors.Accent3, t.Colors.Accent4, t.Colors.Accent5, t.Colors.Accent6),
            new PptxThemeFonts(t.MajorLatin, t.MinorLatin)) : null;

        // Sections, like the placeholder and layout lists below, become null rather than empty
        // when the source has none.
        IReadOnlyList<PptxSection>? sections = document.PptxSections.Count != 0
            ? new List<PptxSection>(document.PptxSections.Select(s => new PptxSection(s.Name, s.SlideIndices))).AsReadOnly()
            : null;

        IReadOnlyList<PptxPlaceholder>? platzhalter = document.PptxLayoutPlaceholders.Count != 0
            ? new List<PptxPlaceholder>(document.PptxLayoutPlaceholders.Select(p => new PptxPlaceholder(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt))).AsReadOnly()
            : null;

        // Each layout's placeholders are also copied into new PptxPlaceholder records, so the
        // layouts do not share lists with the source document.
        IReadOnlyList<PptxLayout>? layouts = document.PptxLayouts.Count != 0
            ? new List<PptxLayout>(document.PptxLayouts.Select(l => new PptxLayout(l.Name, new List<PptxPlaceholder>(l.Placeholders.Select(p => new PptxPlaceholder(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt))).AsReadOnly(), l.LayoutType))).AsReadOnly()
            : null;

        var presentation = new PptxPresentation(slides, widthPt, heightPt, theme, platzhalter, sections, layouts);
        // Original parts are forwarded only when their format matches Pptx by ordinal comparison
        // and at least one part exists. The format string itself is still passed even when the
        // parts are null.
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? originalParts =
            string.Equals(document.OriginalPartsFormat, PresentationFormats.Pptx, StringComparison.Ordinal) && document.OriginalParts.Count > 0
                ? document.OriginalParts.ToDictionary(kv => kv.Key, kv => kv.Value)
                : null;
        byte[] data = PptxPresentationWriter.Write(presentation, out PptxPresentationWriter.Report report, document.OriginalPartsFormat, originalParts);

        // The converter's names come first, then the writer's. Concat does not deduplicate across
        // the two lists, so one name can appear twice.
        unsupported = unsupportedNames.Concat(report.Unsupported).ToArray();
        return data;
    }

    /// <summary>
    /// Positions are the object's own offset plus the summed offsets of its enclosing groups. For
    /// example, a child at (5,5) inside a group at (10,20) lands at (15,25).
    /// </summary>
    private static void AddObject(List<PptxShape> shapes, LayoutObject o, double pageHeightPt, List<string> unsupported, double groupOffsetX, double groupOffsetY)
    {
        double x = o.X + groupOffsetX;
        double y = o.Y + groupOffsetY;
        // A group carrying a placeholder type is reported but still converted; the resulting group
        // shape gets no placeholder metadata.
        if (o.PptxInfo != null && o.PptxInfo.PlaceholderType is { Length: > 0 } && o is ObjectGroup) TrackUnsupported(unsupported, "Gruppe mit Platzhalterform");
        // The first matching case wins. A ShapeFrame of any other kind, or an ImageFrame with
        // empty bytes, falls through to default and is reported by its type name.
        switch (o)
        {
            case DrawingMlShapeObject dm: shapes.Add(WithPlaceholder(DrawingMlShape(dm, pageHeightPt, x, y), o)); break;
            case TextFrame tf: shapes.Add(WithPlaceholder(TextShape(tf, pageHeightPt, x, y), o)); break;
            case ShapeFrame sf when sf.Kind is ShapeKind.Rectangle or ShapeKind.Ellipse: shapes.Add(WithPlaceholder(ShapeShape(sf, pageHeightPt, x, y), o)); break;
            case ImageFrame imf when !imf.ImageBytes.IsEmpty: shapes.Add(WithPlaceholder(new PptxShape(PptxShapeKind.Picture, x, pageHeightPt - y - imf.FrameSize.Height, imf.FrameSize.Width, imf.FrameSize.Height, Array.Empty<PptxParagraph>(), imf.ImageBytes.ToArray(), RotationDeg: imf.Rotation),
                o)); break;
            case TableFrame tb: shapes.Add(WithPlaceholder(TableShape(tb, pageHeightPt, x, y), o)); break;
            case ChartFrame ch: shapes.Add(WithPlaceholder(ChartShape(ch, pageHeightPt, x, y), o)); break;
            case ObjectGroup grp:
                var gchildren = new List<PptxShape>();
                foreach (LayoutObject child in grp.Items) AddObject(gchildren, child, pageHeightPt, unsupported, x, y);
                // A group whose children all failed to convert is dropped without being reported
                // itself.
                if (gchildren.Count > 0)
                {
                    // The bounding box is measured in flipped coordinates. For children at y 100
                    // with height 50 and at y 200 with height 20, bottom is 100, top is 220 and
                    // the height is 120; the children keep their absolute coordinates.
                    double left = gchildren.Min(s => s.XPt), bottom = gchildren.Min(s => s.YPt);
                    double right = gchildren.Max(s => s.XPt + s.WidthPt), top = gchildren.Max(s => s.YPt + s.HeightPt);
                    shapes.Add(new PptxShape(PptxShapeKind.Group, left, bottom, right - left, top - bottom, Array.Empty<PptxParagraph>(), Children: gchildren));
                }
                break;
            default: TrackUnsupported(unsupported, o.GetType().Name); break;
        }
    }

    private static PptxShape WithPlaceholder(PptxShape shape, LayoutObject o)
    {
        // The shape is returned as it is when there is no placeholder type or the type is empty.
        if (o.PptxInfo?.PlaceholderType is not { Length: > 0 } type) return shape;
        var withPh = shape.WithMetadata();
        withPh.PlaceholderType = type;
        withPh.PlaceholderIndex = o.PptxInfo!.PlaceholderIndex;
        withPh.InheritsFrame = o.PptxInfo.InheritsFrame;
        return withPh;
    }

    private static void TrackUnsupported(List<string> unsupported, string name)
    {
        // The linear Contains check keeps the names in first-seen order.
        if (!unsupported.Contains(name)) unsupported.Add(name);
    }

    private static PptxShape DrawingMlShape(DrawingMlShapeObject o, double pageHeightPt, double x, double yTop)
    {
        var d = o.Properties;
        // A geometry is attached only when something differs from a plain rectangle: a preset,
        // fill, stroke, shadow or gradient start. A gradient end alone does not trigger it.
        // Otherwise the shape is a bare text box.
        var geometry = d.Preset != AlnoTo.Layout.Office.DrawingMl.DrawingMlPreset.Rectangle || d.FillHex != null || d.StrokeHex != null || d.HasShadow || d.GradientStartHex != null
            ? new PptxShapeGeometry(MapDmlPreset(d.Preset), d.FillHex, d.StrokeHex, d.StrokeWidthPt, d.GradientStartHex, d.GradientEndHex, d.HasShadow) { DrawingMl = d }
            : null;
        double yPdf = pageHeightPt - yTop - o.FrameSize.Height;
        return new PptxShape(PptxShapeKind.Text, x, yPdf, o.FrameSize.Width, o.FrameSize.Height, MapDmlParagraphs(o.Paragraphs), Geometry: geometry, RotationDeg: o.RotationDeg, FlipH: o.FlipH, FlipV: o.FlipV);
    }

    private static PptxShape TextShape(TextFrame o, double pageHeightPt, double x, double yTop)
    {
        double yPdf = pageHeightPt - yTop - o.FrameSize.Height;
        // Any alignment other than Center or Right maps to Left.
        PptxAlign align = o.Style.Alignment switch { TextAlignment.Center => PptxAlign.Center, TextAlignment.Right => PptxAlign.Right, _ => PptxAlign.Left };
        var paragraphs = new List<PptxParagraph>();
        // Styled runs take precedence and always form a single paragraph. Plain text is split on
        // '\n' instead, so "a\n\nb" yields three paragraphs, the middle one with no runs, and null
        // text yields one empty paragraph.
        if (o.Runs.Count > 0)
        {
            paragraphs.Add(new PptxParagraph(MapStyledRuns(o.Runs, o.Style), align));
        }
        else
        {
            string[] lines = (o.Text ?? string.Empty).Split('\n');
            for (int l = 0; l < lines.Length; l++)
                paragraphs.Add(new PptxParagraph(lines[l].Length == 0 ? Array.Empty<PptxRun>() : new[] { MapTextRun(lines[l], o.Style) }, align));
        }

        return new PptxShape(PptxShapeKind.Text, x, yPdf, o.FrameSize.Width, o.FrameSize.Height, paragraphs, RotationDeg: o.Rotation);
    }

    private static PptxRun MapTextRun(string text, TextStyle style)
    {
        // Bold and italic are inferred from the font's ToString by case-sensitive substring
        // search, so "Oblique" also counts as italic.
        string face = style.Font.ToString();
        bool bold = face.Contains("Bold", StringComparison.Ordinal);
        bool italic = face.Contains("Italic", StringComparison.Ordinal) || face.Contains("Oblique", StringComparison.Ordinal);
        return new PptxRun(text, bold, italic, style.FontSize, RgbToHex(style.Color));
    }

    /// <summary>Übernimmt formatierte Runs als PPTX-Runs; Runs ohne eigenen Stil erben den Rahmenstil, Runs mit Inline-Objekten werden übersprungen.</summary>
    private static IReadOnlyList<PptxRun> MapStyledRuns(IReadOnlyList<StyledRun> runs, TextStyle fallback)
    {
        var mapped = new List<PptxRun>(runs.Count);
        foreach (var r in runs)
            if (r.Inline == null)
            {
                // A run without its own style inherits the frame style in full, including size and
                // color.
                TextStyle style = r.Style ?? fallback;
                string face = style.Font.ToString();
                mapped.Add(new PptxRun(r.Text, face.Contains("Bold", StringComparison.Ordinal), face.Contains("Italic", StringComparison.Ordinal) || face.Contains("Oblique", StringComparison.Ordinal), style.FontSize, RgbToHex(style.Color), r.ColorSchemeRef));
            }
        return mapped;
    }

    /// <summary>Bildet DrawingML-Absätze auf PPTX-Absätze ab (Ausrichtung, Aufzählungszeichen, Einzug, Zeilenabstand).</summary>
    private static IReadOnlyList<PptxParagraph> MapDmlParagraphs(IReadOnlyList<AlnoTo.Layout.Office.DrawingMl.DrawingMlTextParagraph> paragraphs)
    {
        if (paragraphs.Count == 0) return Array.Empty<PptxParagraph>();
        var mapped = new List<PptxParagraph>(paragraphs.Count);
        foreach (var p in paragraphs)
        {
            PptxAlign align = p.Alignment switch { TextAlignment.Center => PptxAlign.Center, TextAlignment.Right => PptxAlign.Right, _ => PptxAlign.Left };
            // A bullet is set only for a non-empty bullet string. A line-spacing factor of 1.5
            // becomes 150 percent, while zero or a negative factor gives 100.
            mapped.Add(new PptxParagraph(MapDmlRuns(p.Runs), align, p.Bullet is { Length: > 0 } ? PptxBulletKind.Char : PptxBulletKind.None, BulletChar: p.Bullet, MarginLeftPt: p.LeftIndentPt, LineSpacingPercent: p.LineSpacingFactor > 0 ? p.LineSpacingFactor * 100.0 : 100.0));
        }
        return mapped;
    }

    /// <summary>Übernimmt Text-Runs als PPTX-Runs; Runs mit Inline-Objekten werden übersprungen.</summary>
    private static IReadOnlyList<PptxRun> MapDmlRuns(IReadOnlyList<StyledRun> runs)
    {
        if (runs.Count == 0) return Array.Empty<PptxRun>();
        var mapped = new List<PptxRun>(runs.Count);
        foreach (var r in runs)
            if (r.Inline == null)
            {
                // Unlike MapStyledRuns, there is no fallback style here: a run without a style
                // gets size 0, a null color and neither bold nor italic.
                var style = r.Style;
                string face = style?.Font.ToString() ?? string.Empty;
                mapped.Add(new PptxRun(r.Text, face.Contains("Bold", StringComparison.Ordinal), face.Contains("Italic", StringComparison.Ordinal) || face.Contains("Oblique", StringComparison.Ordinal), style?.FontSize ?? 0, RgbToHex(style?.Color), r.ColorSchemeRef));
            }
        return mapped;
    }

    /// <summary>
    /// Fewer than three components gives null, and extra components are ignored. For example, [1,
    /// 0.5, 0] gives FF, then 127.5 rounded to even as 128 gives 80, then 00, so the result is
    /// "FF8000".
    /// </summary>
    private static string? RgbToHex(IReadOnlyList<double>? rgb)
        => rgb == null || rgb.Count < 3 ? null : $"{ToByte(rgb[0]):X2}{ToByte(rgb[1]):X2}{ToByte(rgb[2]):X2}";

    private static PptxShape ShapeShape(ShapeFrame o, double pageHeightPt, double x, double yTop)
    {
        double yPdf = pageHeightPt - yTop - o.FrameSize.Height;
        // Basic shapes carry only fill, stroke and line width; no gradient, shadow or text is set.
        var geometry = new PptxShapeGeometry(o.Kind == ShapeKind.Ellipse ? PptxPresetGeometry.Ellipse : PptxPresetGeometry.Rectangle, RgbToHex(o.FillColor), RgbToHex(o.StrokeColor), o.LineWidth, null, null, false);
        return new PptxShape(PptxShapeKind.Text, x, yPdf, o.FrameSize.Width, o.FrameSize.Height, Array.Empty<PptxParagraph>(), Geometry: geometry, RotationDeg: o.Rotation);
    }

    private static PptxShape ChartShape(ChartFrame o, double pageHeightPt, double x, double yTop)
    {
        double yPdf = pageHeightPt - yTop - o.FrameSize.Height;
        // Series names and values pass through unchanged, and the whole source frame is kept on
        // the chart data for the writer.
        var series = o.Series.Select(s => new PptxChartSeries(s.Name, s.Values)).ToList();
        var categories = o.Categories.ToList();
        var data = new PptxChartData(o.Kind, series, categories) { Frame = o };
        return new PptxShape(PptxShapeKind.Chart, x, yPdf, o.FrameSize.Width, o.FrameSize.Height, Array.Empty<PptxParagraph>(), Chart: data);
    }

    /// <summary>
    /// Any preset not listed here maps to Other.
    /// </summary>
    private static PptxPresetGeometry MapDmlPreset(Layout.Office.DrawingMl.DrawingMlPreset preset) => preset switch
    {
        Layout.Office.DrawingMl.DrawingMlPreset.Rectangle => PptxPresetGeometry.Rectangle,
        Layout.Office.DrawingMl.DrawingMlPreset.RoundRect => PptxPresetGeometry.RoundRect,
        Layout.Office.DrawingMl.DrawingMlPreset.Ellipse => PptxPresetGeometry.Ellipse,
        Layout.Office.DrawingMl.DrawingMlPreset.RightArrow => PptxPresetGeometry.RightArrow,
        Layout.Office.DrawingMl.DrawingMlPreset.LeftArrow => PptxPresetGeometry.LeftArrow,
        Layout.Office.DrawingMl.DrawingMlPreset.UpArrow => PptxPresetGeometry.UpArrow,
        Layout.Office.DrawingMl.DrawingMlPreset.DownArrow => PptxPresetGeometry.DownArrow,
        Layout.Office.DrawingMl.DrawingMlPreset.Star5 => PptxPresetGeometry.Star5,
        Layout.Office.DrawingMl.DrawingMlPreset.Callout => PptxPresetGeometry.Callout,
        _ => PptxPresetGeometry.Other,
    };

    private static PptxShape TableShape(TableFrame o, double pageHeightPt, double x, double yTop)
    {
        IReadOnlyList<double> colWidths = o.ColumnWidths;
        var rows = new List<IReadOnlyList<PptxTableCell>>();
        // Each row takes as many cells as o.Row returns; this count is not checked against the
        // column widths.
        for (int r = 0; r < o.RowCount; r++)
        {
            var cells = new List<PptxTableCell>();
            foreach (var layoutCell in o.Row(r))
            {
                // Cell text is the plain concatenation of all text frames in the cell, with no
                // separators and no styling. Other object types are ignored, and a null Text
                // contributes nothing.
                string text = string.Concat(layoutCell.Objects.OfType<TextFrame>().Select(tf => tf.Runs.Count > 0 ? string.Concat(tf.Runs.Select(run => run.Text)) : tf.Text));
                // Empty cells get no paragraphs. Non-empty cells get one left-aligned run with
                // size 0 and an empty color string.
                cells.Add(new PptxTableCell(text.Length == 0 ? Array.Empty<PptxParagraph>() : new[] { new PptxParagraph(new[] { new PptxRun(text, false, false, 0, string.Empty) }, PptxAlign.Left) }));
            }

            rows.Add(cells);
        }

        double yPdf = pageHeightPt - yTop - o.FrameSize.Height;
        return new PptxShape(PptxShapeKind.Table, x, yPdf, o.FrameSize.Width, o.FrameSize.Height, Array.Empty<PptxParagraph>(), Table: new PptxTable(colWidths, rows));
    }

    /// <summary>
    /// Values are scaled from 0–1 and clamped, so -0.2 becomes 0 and 1.2, which gives 306, becomes
    /// 255.
    /// </summary>
    internal static int ToByte(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
}

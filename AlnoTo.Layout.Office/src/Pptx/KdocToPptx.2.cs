/*
 * Converts a layout document into a PPTX package. Each page becomes a slide: its objects are
 * turned into PPTX shapes, and its slide info is copied over (notes, transition, timing, comments,
 * hidden flag, background, layout index). Document-wide theme, sections, layout placeholders,
 * layouts and any original pptx parts are then passed to PptxPresentationWriter. AppendShape picks
 * a converter for each object kind and recurses into groups, carrying the accumulated origin
 * offset. Every converter mirrors the vertical position against the page height. Unsupported
 * objects go once each into a shared skipped list, which is then merged with the writer's own
 * report.
 */
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Wandelt ein <see cref="LayoutDocument"/> in ein PPTX-Praesentationspaket um.
///
/// Das Seitenformat wird aus der ersten Dokumentseite uebernommen; jede Seite
/// wird zu einer Folie. Folien-, Layout- und Theme-Infos werden aus dem Dokument
/// uebernommen, sofern vorhanden.
///</summary>
public static class KdocToPptx
{
    /// <summary>Erzeugt das .pptx-Paket — alle Verluste werden stillschweigend uebersprungen.</summary>
    public static byte[] Convert(LayoutDocument document)
        => Convert(document, out _);

    /// <summary>
    /// Erzeugt das .pptx-Paket und meldet Verluste.
    ///</summary>
    public static byte[] Convert(LayoutDocument document, out IReadOnlyList<string> unsupported)
    {
        // Fails before any slide is built, so a null document never yields a partial package.
        ArgumentNullException.ThrowIfNull(document);
        List<string> skipped = new();
        // Capacity is the page count because exactly one slide is added per page.
        List<PptxSlide> slides = new(document.Pages.Count);
        foreach (LayoutPage page in document.Pages)
        {
            List<PptxShape> shapes = new();
            foreach (LayoutObject obj in page.Objects)
                AppendShape(shapes, obj, page.Size.HeightPoints, skipped, 0, 0);
            PptxSlideInfo? info = page.PptxInfo;
            // Absent info gives no notes, transition, timing or background, a visible slide and
            // layout index 0. The comment array is null rather than empty when there are no
            // comments.
            slides.Add(new PptxSlide(
                shapes,
                info?.Notes,
                info?.TransitionXml,
                info?.TimingXml,
                info is { Comments.Count: > 0 }
                    ? Enumerable.Select(info.Comments, c => new PptxComment(c.Author, c.Text)).ToArray()
                    : null,
                info?.Hidden ?? false,
                info?.BackgroundFillHex,
                info?.LayoutIndex ?? 0));
        }
        // Slide size comes only from the first page; later pages with other sizes are not
        // reflected. An empty document falls back to 960 x 540 points, a 16:9 ratio.
        double width = document.Pages.Count > 0 ? document.Pages[0].Size.WidthPoints : 960;
        double height = document.Pages.Count > 0 ? document.Pages[0].Size.HeightPoints : 540;
        PptxThemeInfo? src = document.PptxTheme;
        // The ten theme colour slots and the major/minor Latin fonts are copied field by field.
        // Without source theme info, null is passed to the writer.
        PptxTheme? theme = src is not null
            ? new PptxTheme(
                new PptxThemeColors(
                    src.Colors.Dark1, src.Colors.Light1, src.Colors.Dark2, src.Colors.Light2,
                    src.Colors.Accent1, src.Colors.Accent2, src.Colors.Accent3, src.Colors.Accent4,
                    src.Colors.Accent5, src.Colors.Accent6),
                new PptxThemeFonts(src.MajorLatin, src.MinorLatin))
            : null;
        // Sections, layout placeholders and layouts all become null rather than empty arrays when
        // the document has none.
        IReadOnlyList<PptxSection>? sections = document.PptxSections.Count > 0
            ? Enumerable.Select(document.PptxSections, s => new PptxSection(s.Name, s.SlideIndices)).ToArray()
            : null;
        // Layout-Platzhalter des Dokuments.
        IReadOnlyList<PptxPlaceholder>? layoutPlaceholders = document.PptxLayoutPlaceholders.Count > 0
            ? Enumerable.Select(document.PptxLayoutPlaceholders,
                p => new PptxPlaceholder(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt)).ToArray()
            : null;
        // Eigene Layout-Teile — jeder traegt seine Platzhalter.
        IReadOnlyList<PptxLayout>? layouts = document.PptxLayouts.Count > 0
            ? Enumerable.Select(document.PptxLayouts,
                l => new PptxLayout(
                    l.Name,
                    Enumerable.Select(l.Placeholders,
                        p => new PptxPlaceholder(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt)).ToArray(),
                    l.LayoutType)).ToArray()
            : null;
        // Slide indices inside sections are copied unchanged, so they must already match the slide
        // order built above.
        var presentation = new PptxPresentation(slides, width, height, theme, layoutPlaceholders, sections, layouts);
        // Aus einer .pptx geladen: die Originalteile werden an den Writer weitergereicht.
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? originalParts =
            string.Equals(document.OriginalPartsFormat, "pptx", StringComparison.Ordinal)
                && document.OriginalParts.Count > 0
            ? document.OriginalParts.ToDictionary(kv => kv.Key, kv => kv.Value)
            : null;
        // The format string is passed even when originalParts is null, for example when the parts
        // came from another format or the dictionary is empty.
        byte[] result = PptxPresentationWriter.Write(presentation, out PptxPresentationWriter.Report report,
            document.OriginalPartsFormat, originalParts);
        // Converter losses come first, then the writer's. Entries appearing in both lists are not
        // merged.
        unsupported = [.. skipped, .. report.Unsupported];
        return result;
    }

    // Ein Wrapper verschiebt den Inhalt um seinen eigenen Ursprung — hier bleibt
    // er weg, also rechnet der Aufrufer beim Absteigen den Ursprungsversatz hinzu.
    private static void AppendShape(List<PptxShape> shapes, LayoutObject obj, double pageHeightPt,
        List<string> skipped, double offsetX, double offsetY)
    {
        // For a nested object the offset is the parent group's absolute position, so nesting depth
        // adds up, e.g. group at 10 inside group at 20 puts a child at X 5 at 35.
        double x = obj.X + offsetX;
        double y = obj.Y + offsetY;
        // Platzhalter-Bezug an einer Gruppe wird als Verlust gemeldet.
        if (obj.PptxInfo is { PlaceholderType: { Length: > 0 } } && obj is ObjectGroup)
            Note(skipped, "Platzhalter-Bezug an einer Gruppe (eine Gruppe fuellt keinen Platzhalter)");
        // Case order matters. ShapeFrames other than Rect or Ellipse and ImageFrames with empty
        // bytes match no case, fall to default and are reported by type name.
        switch (obj)
        {
            case DrawingMlShapeObject drawing:
                shapes.Add(WithPlaceholder(ToShape(drawing, pageHeightPt, x, y), obj));
                break;
            case TextFrame text:
                shapes.Add(WithPlaceholder(ToShape(text, pageHeightPt, x, y), obj));
                break;
            case ShapeFrame shape when shape.Kind is ShapeKind.Rect or ShapeKind.Ellipse:
                shapes.Add(WithPlaceholder(ToShape(shape, pageHeightPt, x, y), obj));
                break;
            // The picture bytes are copied into a new array. The shape uses the image's own
            // rotation and carries no text paragraphs.
            case ImageFrame image when !image.ImageBytes.IsEmpty:
                shapes.Add(WithPlaceholder(new PptxShape(
                    PptxShapeKind.Picture,
                    x,
                    pageHeightPt - y - image.FrameSize.Height,
                    image.FrameSize.Width,
                    image.FrameSize.Height,
                    Array.Empty<PptxParagraph>(),
                    image.ImageBytes.ToArray(),
                    null,
                    null,
                    image.Rotation), obj));
                break;
            case TableFrame table:
                shapes.Add(WithPlaceholder(ToTableShape(table, pageHeightPt, x, y), obj));
                break;
            case ChartFrame chart:
                shapes.Add(WithPlaceholder(ToChartShape(chart, pageHeightPt, x, y), obj));
                break;
            // Groups get no placeholder wrapping; a placeholder reference on a group is only
            // reported above.
            case ObjectGroup group:
                // Der Gruppenrahmen umfasst die Rahmen aller Kinder.
                List<PptxShape> children = new();
                // Children are collected into their own list with the group's absolute x and y as
                // offset, so their coordinates are already page-absolute.
                foreach (LayoutObject child in group.Items)
                    AppendShape(children, child, pageHeightPt, skipped, x, y);
                // A group whose children were all skipped produces no shape at all. Nothing extra
                // is reported for it beyond the children's own entries.
                if (children.Count > 0)
                {
                    // Bounding box of the converted children, e.g. children at (10,20,w30,h10) and
                    // (50,5,w10,h10) give left 10, bottom 5, right 60, top 30, so the group is 50
                    // x 25.
                    double left = children.Min(c => c.XPt);
                    double bottom = children.Min(c => c.YPt);
                    double right = children.Max(c => c.XPt + c.WidthPt);
                    double top = children.Max(c => c.YPt + c.HeightPt);
                    shapes.Add(new PptxShape(PptxShapeKind.Group, left, bottom, right - left, top - bottom,
                        Array.Empty<PptxParagraph>(), null, null, null, 0, children: children));
                }
                break;
            default:
                // Only the type name is recorded, so many objects of one unsupported type yield a
                // single entry.
                Note(skipped, obj.GetType().Name);
                break;
        }
    }

    // Macht aus einer Form einen Platzhalter auf der Folie, wenn das Objekt einen
    // Platzhalter-Bezug traegt.
    private static PptxShape WithPlaceholder(PptxShape shape, LayoutObject obj)
        => obj.PptxInfo is { PlaceholderType: { Length: > 0 } } info
            ? shape with { PlaceholderType = info.PlaceholderType, PlaceholderIndex = info.PlaceholderIndex, InheritsFrame = info.InheritsFrame }
            : shape;

    /// <summary>
    /// Keeps each loss text once. The check is a linear search, which is fine for the few distinct
    /// entries expected.
    /// </summary>
    private static void Note(List<string> skipped, string what)
    {
        if (!skipped.Contains(what))
            skipped.Add(what);
    }

    // DrawingML-Form → PptxShapeGeometry. Preset + Fuell-/Liniensatz + Rotation
    // als reine Daten — KEIN Bild-PNG.
    private static PptxShape ToShape(DrawingMlShapeObject drawing, double pageHeightPt, double x, double y)
    {
        // A shape with no preset, fill, stroke, shadow or gradient start gets null geometry and is
        // written as a plain text box.
        DrawingMlShapeProperties p = drawing.Properties;
        // Ohne Preset, Fuellung, Linie, Schatten und Verlauf bleibt die Geometrie leer.
        bool hasVector = p.Preset != DrawingMlPreset.None || p.FillHex is not null
            || p.StrokeHex is not null || p.HasShadow || p.GradientStartHex is not null;
        // The full DrawingML properties travel along with the simplified geometry, so the writer
        // can use more than the preset and colours.
        PptxShapeGeometry? geometry = hasVector
            ? new PptxShapeGeometry(PresetFrom(p.Preset), p.FillHex, p.StrokeHex,
                p.StrokeWidthPt, p.GradientStartHex, p.GradientEndHex, p.HasShadow)
            { DrawingMl = p }
            : null;
        // Vertical mirror against the page height: page 540, y 100, height 50 gives 390.
        double top = pageHeightPt - y - drawing.FrameSize.Height;
        return new PptxShape(PptxShapeKind.Text, x, top, drawing.FrameSize.Width,
            drawing.FrameSize.Height, ToParagraphs(drawing.Paragraphs), null, null, geometry,
            drawing.RotationDeg, flipH: drawing.FlipH, flipV: drawing.FlipV);
    }

    // TextFrame ohne Vektor-Geometrie.
    private static PptxShape ToShape(TextFrame text, double pageHeightPt, double x, double y)
    {
        double top = pageHeightPt - y - text.FrameSize.Height;
        // Any alignment other than Center or Right, including justified, becomes Left.
        PptxAlign alignment = text.Style.Alignment switch
        {
            TextAlignment.Center => PptxAlign.Center,
            TextAlignment.Right => PptxAlign.Right,
            _ => PptxAlign.Left,
        };
        // Run-Folge → EIN Absatz der zusammengesetzten Runs;
        // sonst je LF-Zeile ein Text-Absatz.
        List<PptxParagraph> paragraphs;
        // With runs, all runs form a single paragraph, so line breaks inside run text do not start
        // new paragraphs.
        if (text.Runs.Count > 0)
        {
            paragraphs = [new PptxParagraph(ToRunsFlat(text.Runs, text.Style), alignment)];
        }
        else
        {
            paragraphs = new List<PptxParagraph>();
            // Null text yields one empty paragraph. "a\n\nb" yields three paragraphs, the middle
            // one without runs. A carriage return before \n stays in the line text.
            foreach (string line in (text.Text ?? string.Empty).Split('\n'))
                paragraphs.Add(new PptxParagraph(
                    line.Length > 0 ? new[] { ToRunFrom(line, text.Style) } : Array.Empty<PptxRun>(),
                    alignment));
        }
        return new PptxShape(PptxShapeKind.Text, x, top, text.FrameSize.Width, text.FrameSize.Height, paragraphs, null, null, null,
            text.Rotation);
    }

    private static PptxRun ToRunFrom(string text, TextStyle style)
    {
        // Bold and italic are guessed from the font's string form by case-sensitive substring, so
        // a font named "Helvetica-BoldOblique" is both.
        string font = style.Font.ToString();
        bool bold = font.Contains("Bold", StringComparison.Ordinal);
        bool italic = font.Contains("Oblique", StringComparison.Ordinal) || font.Contains("Italic", StringComparison.Ordinal);
        return new PptxRun(text, bold, italic, style.FontSize, HexOf(style.Color));
    }

    // Run-Folge → flache PptxRun-Liste, je Run im EIGENEN Stil (sonst der Rahmenstil);
    // Inline-Objekte werden uebersprungen.
    private static IReadOnlyList<PptxRun> ToRunsFlat(IReadOnlyList<StyledRun> runs, TextStyle frameStyle)
    {
        List<PptxRun> flat = new(runs.Count);
        foreach (StyledRun run in runs)
        {
            // Inline objects inside text are dropped without being reported.
            if (run.Inline is not null)
                continue;
            // A run without its own style inherits the frame style, unlike ToRuns below.
            TextStyle style = run.Style ?? frameStyle;
            string font = style.Font.ToString();
            bool bold = font.Contains("Bold", StringComparison.Ordinal);
            bool italic = font.Contains("Oblique", StringComparison.Ordinal) || font.Contains("Italic", StringComparison.Ordinal);
            flat.Add(new PptxRun(run.Text, bold, italic, style.FontSize, HexOf(style.Color), run.ColorSchemeRef));
        }
        return flat;
    }

    // Rechteck/Ellipse → Vektorgeometrie (Rect/Ellipse, Fuellung/Strich).
    private static PptxShape ToShape(ShapeFrame shape, double pageHeightPt, double x, double y)
    {
        double top = pageHeightPt - y - shape.FrameSize.Height;
        // Missing fill or stroke colours arrive here as null from HexOf.
        PptxShapeGeometry geom = new(
            shape.Kind == ShapeKind.Ellipse ? PptxPresetGeometry.Ellipse : PptxPresetGeometry.Rectangle,
            HexOf(shape.FillColor),
            HexOf(shape.StrokeColor),
            shape.LineWidth);
        return new PptxShape(PptxShapeKind.Text, x, top, shape.FrameSize.Width,
            shape.FrameSize.Height, Array.Empty<PptxParagraph>(), null, null, geom, shape.Rotation);
    }

    // Diagramm → Kind/Serien/Kategorien als reine Daten (nicht gerastert).
    private static PptxShape ToChartShape(ChartFrame chart, double pageHeightPt, double x, double y)
    {
        double top = pageHeightPt - y - chart.FrameSize.Height;
        // The original chart frame is attached next to the plain series and category data.
        PptxChartData data = new(chart.Kind,
            Enumerable.Select(chart.Series, s => new PptxChartSeries(s.Name, s.Values)).ToList(),
            chart.Categories.ToList())
        { Frame = chart };
        return new PptxShape(PptxShapeKind.Chart, x, top, chart.FrameSize.Width, chart.FrameSize.Height,
            Array.Empty<PptxParagraph>(), null, null, null, 0, chart: data);
    }

    /// <summary>
    /// Presets without a direct counterpart, and None, map to Other.
    /// </summary>
    private static PptxPresetGeometry PresetFrom(DrawingMlPreset preset) => preset switch
    {
        DrawingMlPreset.Rectangle => PptxPresetGeometry.Rectangle,
        DrawingMlPreset.RoundRect => PptxPresetGeometry.RoundRect,
        DrawingMlPreset.Ellipse => PptxPresetGeometry.Ellipse,
        DrawingMlPreset.RightArrow => PptxPresetGeometry.RightArrow,
        DrawingMlPreset.LeftArrow => PptxPresetGeometry.LeftArrow,
        DrawingMlPreset.UpArrow => PptxPresetGeometry.UpArrow,
        DrawingMlPreset.DownArrow => PptxPresetGeometry.DownArrow,
        DrawingMlPreset.Star5 => PptxPresetGeometry.Star5,
        DrawingMlPreset.Callout => PptxPresetGeometry.Callout,
        _ => PptxPresetGeometry.Other,
    };

    // Absatz-Grundeigenschaften (Ausrichtung, Aufzaehlung, Einzug, Zeilenabstand)
    // und Run-Folge je Absatz.
    private static IReadOnlyList<PptxParagraph> ToParagraphs(IReadOnlyList<DrawingMlTextParagraph> paragraphs)
    {
        // Returns a shared empty array instead of allocating a list.
        if (paragraphs.Count == 0)
            return Array.Empty<PptxParagraph>();
        List<PptxParagraph> list = new(paragraphs.Count);
        foreach (DrawingMlTextParagraph paragraph in paragraphs)
        {
            PptxAlign alignment = paragraph.Alignment switch
            {
                TextAlignment.Center => PptxAlign.Center,
                TextAlignment.Right => PptxAlign.Right,
                _ => PptxAlign.Left,
            };
            // Any non-empty bullet string makes a character bullet. A spacing factor of 1.5 gives
            // 150 percent, while 0 or a negative factor falls back to 100.
            list.Add(new PptxParagraph(
                ToRuns(paragraph.Runs),
                alignment,
                paragraph.Bullet is { Length: > 0 } ? PptxBulletKind.Char : PptxBulletKind.None,
                paragraph.Bullet,
                LeftIndentPt: paragraph.LeftIndentPt,
                LineSpacingPercent: paragraph.LineSpacingFactor > 0
                    ? paragraph.LineSpacingFactor * 100
                    : 100));
        }
        return list;
    }

    // Run-Folge → PptxRun, je Run im EIGENEN Stil; Inline-Objekte werden uebersprungen.
    private static IReadOnlyList<PptxRun> ToRuns(IReadOnlyList<StyledRun> runs)
    {
        if (runs.Count == 0)
            return Array.Empty<PptxRun>();
        List<PptxRun> list = new(runs.Count);
        foreach (StyledRun run in runs)
        {
            if (run.Inline is not null)
                continue;
            // With no style the run is neither bold nor italic, has size 0 and no colour. There is
            // no frame style to fall back on here.
            TextStyle? style = run.Style;
            string font = style?.Font.ToString() ?? string.Empty;
            bool bold = font.Contains("Bold", StringComparison.Ordinal);
            bool italic = font.Contains("Oblique", StringComparison.Ordinal) || font.Contains("Italic", StringComparison.Ordinal);
            list.Add(new PptxRun(run.Text, bold, italic, style?.FontSize ?? 0, HexOf(style?.Color), run.ColorSchemeRef));
        }
        return list;
    }

    // Farbe (RGB-Anteile 0..1) → "RRGGBB".
    private static string? HexOf(IReadOnlyList<double>? color)
    {
        // Components are scaled by 255, rounded and clamped, e.g. [1, 0.5, 0] gives 255, 128, 0,
        // which is "FF8000". Values outside 0..1 are clamped to 00 or FF.
        static int To255(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
        // Fewer than three components give null; components after the third are ignored.
        if (color is null || color.Count < 3)
            return null;
        return $"{To255(color[0]):X2}{To255(color[1]):X2}{To255(color[2]):X2}";
    }

    // Tabelle → native PPTX-Tabelle (Spaltenbreiten + pro Zelle ein Text-Absatz).
    private static PptxShape ToTableShape(TableFrame table, double pageHeightPt, double x, double y)
    {
        IReadOnlyList<double> widths = table.ColumnWidths;
        List<IReadOnlyList<PptxTableCell>> rows = new();
        for (int r = 0; r < table.RowCount; r++)
        {
            List<PptxTableCell> cells = new();
            foreach (TableCell cell in table.Row(r))
            {
                // A cell's text is the concatenation of all its text frames. Their styles are
                // lost, and non-text objects in the cell are ignored.
                string cellText = string.Concat(Enumerable.OfType<TextFrame>(cell.Objects)
                    .Select(t => t.Runs.Count > 0 ? string.Concat(t.Runs.Select(run => run.Text)) : t.Text));
                cells.Add(new PptxTableCell(
                    cellText.Length > 0
                        ? new[] { new PptxParagraph(new[] { new PptxRun(cellText) }, PptxAlign.Left) }
                        : Array.Empty<PptxParagraph>()));
            }
            rows.Add(cells);
        }
        // Row heights are not passed, only the total frame height and the column widths.
        double top = pageHeightPt - y - table.FrameSize.Height;
        return new PptxShape(PptxShapeKind.Table, x, top, table.FrameSize.Width,
            table.FrameSize.Height, Array.Empty<PptxParagraph>(), null, new PptxTable(widths, rows));
    }
}

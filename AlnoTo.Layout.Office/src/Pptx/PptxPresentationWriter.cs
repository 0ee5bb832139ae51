/*
 * Turns an in-memory presentation model into the bytes of a PowerPoint .pptx package, which is a
 * ZIP of XML parts. The public Write overloads walk every slide's shapes and build each slide's
 * shape-tree XML as text. Pictures and charts are handed to the nested Assembler while that slide
 * is being built, so they are filed under the slide that AddSlide registers next. Once all slides
 * are added, sections and theme are set and Assemble writes the package parts with matching
 * relationship IDs and content types. Anything that could only be written in simplified form or
 * not at all is collected as a message in the returned Report.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>Schreibt eine <see cref="PptxPresentation"/> als .pptx-Bytes. Folien, Layouts, Theme und Formen (inkl. Text, Formgeometrie und Bilder).</summary>
public static class PptxPresentationWriter
{
    /// <summary>
    /// Points to English Metric Units: 1 pt is 12700 EMU, so 72 pt becomes 914400 EMU.
    /// </summary>
    private const double PointToEmu = 12700.0;
    private const string ChartNamespace = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    /// <summary>
    /// Every chart uses the same two fixed axis IDs, so the plot's axId entries and each axis's
    /// crossAx can refer to each other without a counter.
    /// </summary>
    private const string CategoryAxisId = "111111111";
    private const string ValueAxisId = "222222222";

    /// <summary>Elemente, die nicht oder nur vereinfacht geschrieben wurden.</summary>
    public sealed record Report(IReadOnlyList<string> Unsupported);

    /// <summary>Serialisiert die Präsentation.</summary>
    public static byte[] Write(PptxPresentation presentation) => Write(presentation, out _);

    /// <summary>Serialisiert die Präsentation; ergänzt <paramref name="report"/> um nicht geschriebene Elemente.</summary>
    public static byte[] Write(PptxPresentation presentation, out Report report) =>
        Write(presentation, out report, null, null);

    /// <summary>Variante mit Originalteilen: <paramref name="originalParts"/> stammen aus einer geladenen Datei; passt das Format, wird das Originalpaket unverändert mitgeschrieben.</summary>
    public static byte[] Write(
        PptxPresentation presentation,
        out Report report,
        string? originalPartsFormat,
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? originalParts)
    {
        // Validates the input, then creates one Assembler for the whole presentation. Shapes of a
        // slide must be serialized before that slide's AddSlide call, because AddImage and
        // AddChart assign media to the slide number after the last one added.
        ArgumentNullException.ThrowIfNull(presentation);
        var unsupported = new List<string>();
        // Collects report messages without duplicates and keeps them in first-seen order, so a
        // message raised by many shapes or charts shows up once.
        void Ignored(string what)
        {
            if (!unsupported.Contains(what))
                unsupported.Add(what);
        }
        // A null or empty layout list is replaced inside the Assembler by a single blank layout,
        // so every slide can always point to layout 1.
        var assembler = new Assembler(presentation.Layouts);
        // The original package bytes are only embedded when parts were passed in; SetOriginalParts
        // then checks the format string as well.
        if (originalParts != null && originalParts.Count > 0)
            assembler.SetOriginalParts(originalPartsFormat, originalParts);
        foreach (var slide in presentation.Slides)
        {
            var sb = new StringBuilder();
            // IDs start at 2 on every slide because the fixed shape-tree header already uses id 1;
            // AppendShape raises the counter for each shape it writes.
            int shapeId = 2;
            foreach (var shape in slide.Shapes)
                AppendShape(sb, shape, ref shapeId, assembler, Ignored);
            // Registers the slide after its shapes have been written. Any image or chart added
            // above belongs to this slide because the Assembler counts slides.Count + 1 while the
            // body is built.
            assembler.AddSlide(sb.ToString(), slide.Notes, slide.TransitionXml, slide.TimingXml,
                slide.Comments, slide.Hidden, slide.BackgroundFillHex, slide.LayoutIndex);
        }

        // Sections and theme are only read by Assemble, so setting them after the slides is
        // enough.
        assembler.SetSections(presentation.Sections);
        assembler.SetTheme(presentation.Theme);
        report = new Report(unsupported);
        // Slide size is converted from points to EMU here; Assemble puts it unchanged into the
        // presentation part.
        return assembler.Assemble(Emu(presentation.SlideWidthPt), Emu(presentation.SlideHeightPt));
    }

    /// <summary>
    /// Writes one shape by kind and advances nextId only for shapes it actually emits. Pictures
    /// without bytes, empty groups, charts or tables without data, and SmartArt without text
    /// produce no XML and use no ID.
    /// </summary>
    private static void AppendShape(StringBuilder sb, PptxShape shape, ref int nextId, Assembler assembler, Action<string> ignored)
    {
        switch (shape.Kind)
        {
            case PptxShapeKind.Text:
                AppendTextShape(sb, shape, nextId++);
                break;
            case PptxShapeKind.Picture:
                if (shape.ImageBytes is { Length: > 0 })
                    AppendImageShape(sb, shape, nextId++, assembler);
                break;
            case PptxShapeKind.Group:
                if (shape.Children.Count > 0)
                {
                    // The group takes its ID before its children, so a group always has a lower ID
                    // than anything nested in it.
                    var groupId = nextId++;
                    // Children are written into a separate buffer first, because the group's
                    // opening elements have to come before them but the recursion has to run to
                    // advance nextId.
                    var children = new StringBuilder();
                    foreach (var child in shape.Children)
                        AppendShape(children, child, ref nextId, assembler, ignored);
                    var (x, y, cx, cy) = Frame(shape);
                    sb.Append("<p:grpSp><p:nvGrpSpPr>");
                    sb.Append($"<p:cNvPr id=\"{groupId}\" name=\"Group {groupId}\"/>");
                    sb.Append("<p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr>");
                    sb.Append("<p:grpSpPr><a:xfrm>");
                    sb.Append($"<a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/>");
                    // Child offset and extent equal the group's own offset and extent, so child
                    // coordinates are interpreted 1:1 as slide coordinates. For a group at x = 10
                    // pt, a child at x = 20 pt stays at 20 pt on the slide.
                    sb.Append($"<a:chOff x=\"{x}\" y=\"{y}\"/><a:chExt cx=\"{cx}\" cy=\"{cy}\"/>");
                    sb.Append("</a:xfrm></p:grpSpPr>");
                    sb.Append(children);
                    sb.Append("</p:grpSp>");
                }
                break;
            case PptxShapeKind.Chart:
                if (shape.Chart is { } chart)
                    AppendChartShape(sb, shape, chart, nextId++, assembler, ignored);
                break;
            case PptxShapeKind.Table:
                if (shape.Table is { } table)
                    AppendTableShape(sb, shape, table, nextId++);
                break;
            // SmartArt is not written as a diagram; shapes with paragraphs become a plain text
            // shape and a report message says so.
            case PptxShapeKind.SmartArt:
                if (shape.Paragraphs.Count > 0)
                {
                    ignored("SmartArt wird als Textform geschrieben");
                    AppendTextShape(sb, shape, nextId++);
                }
                else
                    ignored("SmartArt ohne Text wird nicht geschrieben");
                break;
        }
    }

    /// <summary>
    /// Writes a text shape: non-visual properties with an optional placeholder reference, then
    /// frame and geometry, then the text body. The shape name is just its numeric ID.
    /// </summary>
    private static void AppendTextShape(StringBuilder sb, PptxShape shape, int id)
    {
        sb.Append("<p:sp><p:nvSpPr><p:cNvPr id=\"").Append(id)
          .Append("\" name=\"").Append(id).Append("\"/>")
          .Append("<p:cNvSpPr/><p:nvPr>");
        sb.Append(PlaceholderPr(shape));

        sb.Append("</p:nvPr></p:nvSpPr><p:spPr>");
        AppendShapeXfrm(sb, shape);
        AppendGeometry(sb, shape.Geometry);
        sb.Append("</p:spPr>");

        sb.Append("<p:txBody><a:bodyPr/><a:lstStyle/>");
        // A text body needs at least one paragraph, so an empty shape gets one empty paragraph.
        if (shape.Paragraphs.Count == 0)
            sb.Append("<a:p/>");
        foreach (var paragraph in shape.Paragraphs)
            AppendParagraph(sb, paragraph);
        sb.Append("</p:txBody></p:sp>");
    }

    /// <summary>
    /// Returns the placeholder element, or an empty string when the shape has no placeholder type.
    /// Index 0 is left out instead of written as idx="0".
    /// </summary>
    private static string PlaceholderPr(PptxShape shape)
    {
        var ph = shape.PlaceholderType;
        if (string.IsNullOrEmpty(ph)) return string.Empty;
        var idx = shape.PlaceholderIndex != 0
            ? $" idx=\"{shape.PlaceholderIndex.ToString(CultureInfo.InvariantCulture)}\""
            : string.Empty;
        return $"<p:ph type=\"{Escape(ph)}\"{idx}/>";
    }

    private static void AppendShapeXfrm(StringBuilder sb, PptxShape shape)
    {
        // A placeholder that inherits its frame writes no xfrm, so its position and size come from
        // the matching layout placeholder. A non-placeholder shape always writes its frame even
        // when InheritsFrame is set.
        if (shape.InheritsFrame && !string.IsNullOrEmpty(shape.PlaceholderType))
            return;
        var (x, y, cx, cy) = Frame(shape);
        sb.Append($"<a:xfrm{RotationAttribute(shape)}>");
        sb.Append($"<a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/>");
        sb.Append("</a:xfrm>");
    }

    /// <summary>
    /// Builds a color element: a scheme color wins over hex. Modifiers become child elements, with
    /// a val attribute only when they carry a value. A hex value is used only if it has exactly six
    /// characters, otherwise null is returned and callers write no fill.
    /// </summary>
    private static string? ColorElement(string? schemeRef, string? hex, IReadOnlyList<Layout.Office.DrawingMl.DrawingMlColorModifier>? modifiers = null)
    {
        if (!string.IsNullOrEmpty(schemeRef))
        {
            if (modifiers == null || modifiers.Count == 0)
                return $"<a:schemeClr val=\"{Escape(schemeRef)}\"/>";
            var scheme = new StringBuilder($"<a:schemeClr val=\"{Escape(schemeRef)}\">");
            foreach (var modifier in modifiers)
                scheme.Append(string.IsNullOrEmpty(modifier.Value)
                    ? $"<a:{Escape(modifier.Name)}/>"
                    : $"<a:{Escape(modifier.Name)} val=\"{Escape(modifier.Value)}\"/>");
            return scheme.Append("</a:schemeClr>").ToString();
        }
        return !string.IsNullOrEmpty(hex) && hex!.Length == 6
            ? $"<a:srgbClr val=\"{hex}\"/>" : null;
    }

    /// <summary>
    /// Maps the preset enum to its DrawingML preset name; any value not listed falls back to a
    /// plain rectangle.
    /// </summary>
    private static string PresetGeometryName(PptxPresetGeometry preset) => preset switch
    {
        PptxPresetGeometry.RoundRect => "roundRect",
        PptxPresetGeometry.Ellipse => "ellipse",
        PptxPresetGeometry.RightArrow => "rightArrow",
        PptxPresetGeometry.LeftArrow => "leftArrow",
        PptxPresetGeometry.UpArrow => "upArrow",
        PptxPresetGeometry.DownArrow => "downArrow",
        PptxPresetGeometry.Star5 => "star5",
        PptxPresetGeometry.Callout => "wedgeRectCallout",
        _ => "rect",
    };

    /// <summary>
    /// Writes geometry, then fill, outline and shadow in that order inside spPr. A custom path
    /// takes precedence over the preset; without any geometry object the shape is a rectangle with
    /// no fill, outline or effect.
    /// </summary>
    private static void AppendGeometry(StringBuilder sb, PptxShapeGeometry? geometry)
    {
        var customPath = geometry?.DrawingMl?.CustomPath;
        if (customPath != null)
            AppendCustomGeometry(sb, customPath);
        else
        {
            var presetName = geometry == null ? "rect" : PresetGeometryName(geometry.Preset);
            sb.Append($"<a:prstGeom prst=\"{presetName}\"><a:avLst/></a:prstGeom>");
        }

        if (geometry == null)
            return;
        var start = geometry.GradientStartHex;
        var end = geometry.GradientEndHex;
        // A gradient is written only when both ends are six-character hex values; otherwise the
        // solid fill from the scheme or hex color is tried.
        if (!string.IsNullOrEmpty(start) && start.Length == 6 &&
            !string.IsNullOrEmpty(end) && end.Length == 6)
        {
            // A two-stop linear gradient from start at position 0 to end at position 100000, which
            // is 100 percent, with angle 0.
            sb.Append("<a:gradFill rotWithShape=\"1\"><a:gsLst>")
                .Append($"<a:gs pos=\"0\"><a:srgbClr val=\"{start}\"/></a:gs>")
                .Append($"<a:gs pos=\"100000\"><a:srgbClr val=\"{end}\"/></a:gs>")
                .Append("</a:gsLst><a:lin ang=\"0\" scaled=\"0\"/></a:gradFill>");
        }
        else if (ColorElement(geometry.DrawingMl?.FillSchemeColor, geometry.FillHex, geometry.DrawingMl?.FillSchemeModifiers) is { } fill)
            sb.Append($"<a:solidFill>{fill}</a:solidFill>");

        if (ColorElement(geometry.DrawingMl?.StrokeSchemeColor, geometry.StrokeHex, geometry.DrawingMl?.StrokeSchemeModifiers) is { } stroke)
        {
            // The outline width attribute is only written for a positive width; 2 pt becomes
            // w="25400". Without it the line keeps the default width.
            var width = geometry.StrokeWidthPt > 0 ? $" w=\"{Emu(geometry.StrokeWidthPt)}\"" : string.Empty;
            sb.Append($"<a:ln{width}><a:solidFill>{stroke}</a:solidFill></a:ln>");
        }

        // The shadow uses fixed values; only whether it is present comes from the model.
        if (geometry.HasShadow)
        {
            sb.Append("<a:effectLst>")
                .Append("<a:outerShdw blurRad=\"40000\" dist=\"20000\" dir=\"5400000\" algn=\"ctr\">")
                .Append("<a:srgbClr val=\"000000\"><a:alpha val=\"15000\"/></a:srgbClr></a:outerShdw>")
                .Append("</a:effectLst>");
        }
    }

    /// <summary>
    /// Writes each non-empty subpath as one path of 100000 by 100000 units. The first point is a
    /// moveTo, every other point a straight lineTo, and an explicit close follows for closed
    /// subpaths.
    /// </summary>
    private static void AppendCustomGeometry(StringBuilder sb, Layout.Office.DrawingMl.DrawingMlPath path)
    {
        sb.Append("<a:custGeom><a:avLst/><a:gdLst/><a:ahLst/><a:cxnLst/><a:rect l=\"0\" t=\"0\" r=\"0\" b=\"0\"/><a:pathLst>");
        foreach (var subpath in path.Subpaths)
        {
            // Subpaths without points are skipped completely instead of producing an empty path
            // element.
            if (subpath.Points.Count == 0)
                continue;

            // Fill and stroke attributes are only written when switched off, because filled and
            // stroked are the defaults.
            var filled = subpath.Filled ? string.Empty : " fill=\"none\"";
            var stroked = subpath.Stroked ? string.Empty : " stroke=\"0\"";
            sb.Append($"<a:path w=\"{100_000}\" h=\"{100_000}\"{filled}{stroked}>");
            for (var i = 0; i < subpath.Points.Count; i++)
            {
                var tag = i == 0 ? "a:moveTo" : "a:lnTo";
                sb.Append($"<{tag}><a:pt x=\"{FormatCustomCoordinate(subpath.Points[i].Item1)}\" y=\"{FormatCustomCoordinate(subpath.Points[i].Item2)}\"/></{tag}>");
            }
            if (subpath.Closed)
                sb.Append("<a:close/>");
            sb.Append("</a:path>");
        }
        sb.Append("</a:pathLst></a:custGeom>");
    }

    /// <summary>
    /// Writes a paragraph: alignment, level and left margin as attributes, then line spacing,
    /// bullet and tab stops as child elements, then the runs. Left alignment and justification have
    /// no attribute and fall back to the default.
    /// </summary>
    private static void AppendParagraph(StringBuilder sb, PptxParagraph paragraph)
    {
        var algn = paragraph.Align switch
        {
            PptxAlign.Center => " algn=\"ctr\"",
            PptxAlign.Right => " algn=\"r\"",
            _ => string.Empty,
        };
        var lvl = paragraph.IndentLevel > 0
            ? $" lvl=\"{paragraph.IndentLevel.ToString(CultureInfo.InvariantCulture)}\""
            : string.Empty;
        var marL = paragraph.MarginLeftPt > 0 ? $" marL=\"{Emu(paragraph.MarginLeftPt)}\"" : string.Empty;
        var pPrContent = new StringBuilder();
        // Line spacing is written only if positive and not 100 percent. The value is in
        // thousandths of a percent, so 150 percent becomes spcPct val="150000".
        if (paragraph.LineSpacingPercent > 0 && Math.Abs(paragraph.LineSpacingPercent - 100) > 0.001)
        {
            var pct = (long)Math.Round(paragraph.LineSpacingPercent * 1000);
            pPrContent.Append($"<a:lnSpc><a:spcPct val=\"{pct}\"/></a:lnSpc>");
        }
        switch (paragraph.Bullet)
        {
            case PptxBulletKind.Char:
                // A character bullet with no character given falls back to a round bullet.
                pPrContent.Append($"<a:buChar char=\"{Escape(paragraph.BulletChar ?? "•")}\"/>");
                break;
            case PptxBulletKind.AutoNumber:
                pPrContent.Append("<a:buAutoNum type=\"arabicPeriod\"/>");
                break;
        }

        var tabs = paragraph.TabStopsPt;
        // Every tab stop is converted from points to EMU and left-aligned, whatever its alignment
        // in the source.
        if (tabs is { Count: > 0 })
        {
            pPrContent.Append("<a:tabLst>");
            foreach (var stopPt in tabs)
                pPrContent.Append($"<a:tab pos=\"{Emu(stopPt)}\" algn=\"l\"/>");
            pPrContent.Append("</a:tabLst>");
        }

        sb.Append($"<a:p><a:pPr{algn}{lvl}{marL}");
        // The pPr element is self-closing when no child elements were collected, and opened and
        // closed around them otherwise.
        if (pPrContent.Length == 0)
            sb.Append("/>");
        else
            sb.Append('>').Append(pPrContent).Append("</a:pPr>");
        foreach (var run in paragraph.Runs)
            AppendRun(sb, run);
        sb.Append("</a:p>");
    }

    /// <summary>
    /// Writes one text run. Font size is in hundredths of a point, so 12.5 pt becomes sz="1250";
    /// size 0 or below writes no size. A scheme color wins over hex, and hex is used only with
    /// exactly six characters.
    /// </summary>
    private static void AppendRun(StringBuilder sb, PptxRun run)
    {
        var b = run.Bold ? " b=\"1\"" : string.Empty;
        var i = run.Italic ? " i=\"1\"" : string.Empty;
        var sz = run.FontSizePt > 0 ? $" sz=\"{(int)Math.Round(run.FontSizePt * 100)}\"" : string.Empty;
        string fill;
        if (!string.IsNullOrEmpty(run.ColorSchemeRef))
            fill = $"<a:solidFill><a:schemeClr val=\"{Escape(run.ColorSchemeRef!)}\"/></a:solidFill>";
        else
        {
            var hex = run.ColorHex;
            fill = hex != null && hex.Length == 6 ? $"<a:solidFill><a:srgbClr val=\"{hex}\"/></a:solidFill>" : string.Empty;
        }
        // Every run carries the same fixed language tag and dirty="0"; bold and italic are only
        // written when set.
        sb.Append($"<a:r><a:rPr{b}{i}{sz} lang=\"de-DE\" dirty=\"0\">")
          .Append(fill)
          .Append($"</a:rPr><a:t>{Escape(run.Text)}</a:t></a:r>");
    }

    /// <summary>
    /// Registers the image bytes with the Assembler first, because the relationship ID it returns
    /// is needed in the blip reference. The image is stretched to fill the frame.
    /// </summary>
    private static void AppendImageShape(StringBuilder sb, PptxShape shape, int id, Assembler assembler)
    {
        var relId = assembler.AddImage(shape.ImageBytes).RelId;
        sb.Append("<p:pic><p:nvPicPr><p:cNvPr id=\"").Append(id)
          .Append("\" name=\"").Append(id).Append("\"/>")
          .Append("<p:cNvPicPr/><p:nvPr>").Append(PlaceholderPr(shape)).Append("</p:nvPr></p:nvPicPr>")
          .Append($"<p:blipFill><a:blip r:embed=\"{relId}\"/>");
        // A source crop is only written if at least one edge is cropped. Fractions become
        // thousandths of a percent, so 0.25 becomes 25000.
        if (shape.CropLeft > 0 || shape.CropTop > 0 || shape.CropRight > 0 || shape.CropBottom > 0)
        {
            sb.Append($"<a:srcRect l=\"{Crop(shape.CropLeft)}\" t=\"{Crop(shape.CropTop)}\" r=\"{Crop(shape.CropRight)}\" b=\"{Crop(shape.CropBottom)}\"/>");
        }
        sb.Append("<a:stretch><a:fillRect/></a:stretch></p:blipFill>");
        sb.Append("<p:spPr>");
        AppendShapeXfrm(sb, shape);
        sb.Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>");
    }

    /// <summary>
    /// Builds the chart part XML and registers it before writing the graphic frame, which needs the
    /// returned relationship ID. Report messages from chart building go through the same callback
    /// as the shape messages.
    /// </summary>
    private static void AppendChartShape(StringBuilder sb, PptxShape shape, PptxChartData chart, int id, Assembler assembler, Action<string> ignored)
    {
        var (x, y, cx, cy) = Frame(shape);
        var relId = assembler.AddChart(ChartXml(chart, ignored));
        sb.Append("<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"").Append(id)
          .Append("\" name=\"Chart ").Append(id).Append("\"/>")
          .Append("<p:cNvGraphicFramePr/><p:nvPr>").Append(PlaceholderPr(shape)).Append("</p:nvPr></p:nvGraphicFramePr>");
        sb.Append($"<p:xfrm><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></p:xfrm>");
        sb.Append($"<a:graphic><a:graphicData uri=\"{ChartNamespace}\">");
        sb.Append($"<c:chart xmlns:c=\"{ChartNamespace}\" r:id=\"{relId}\"/>");
        sb.Append("</a:graphicData></a:graphic></p:graphicFrame>");
    }

    /// <summary>
    /// Writes a table as a graphic frame. Column widths come from ColumnWidthsPt, while the frame
    /// height is spread evenly over all rows.
    /// </summary>
    private static void AppendTableShape(StringBuilder sb, PptxShape shape, PptxTable table, int id)
    {
        var (x, y, cx, cy) = Frame(shape);
        // Integer division in EMU: a height of 1000000 EMU over 3 rows gives 333333 per row, and
        // the remainder is dropped. Without rows the whole height is used but no row is written.
        var rowHeight = table.Rows.Count > 0 ? cy / table.Rows.Count : cy;
        sb.Append("<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"").Append(id)
          .Append("\" name=\"Table ").Append(id).Append("\"/>")
          .Append("<p:cNvGraphicFramePr/><p:nvPr>").Append(PlaceholderPr(shape)).Append("</p:nvPr></p:nvGraphicFramePr>");
        sb.Append($"<p:xfrm><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></p:xfrm>");
        sb.Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/table\"><a:tbl>");
        sb.Append("<a:tblGrid>");
        foreach (var width in table.ColumnWidthsPt)
            sb.Append($"<a:gridCol w=\"{Emu(width)}\"/>");
        sb.Append("</a:tblGrid>");
        foreach (var rowCells in table.Rows)
        {
            sb.Append($"<a:tr h=\"{rowHeight}\">");
            foreach (var cell in rowCells)
            {
                sb.Append("<a:tc><a:txBody><a:bodyPr/><a:lstStyle/>");
                // Every cell needs at least one paragraph, so an empty cell gets an empty one.
                if (cell.Paragraphs.Count == 0)
                    sb.Append("<a:p/>");
                else
                    foreach (var paragraph in cell.Paragraphs)
                        AppendParagraph(sb, paragraph);
                sb.Append("</a:txBody><a:tcPr/></a:tc>");
            }
            sb.Append("</a:tr>");
        }
        sb.Append("</a:tbl></a:graphicData></a:graphic></p:graphicFrame>");
    }

    /// <summary>
    /// Maps the chart kind to its plot element name; any kind not listed is written as a bar chart.
    /// </summary>
    private static string ChartKindElement(ChartKind kind) => kind switch
    {
        ChartKind.Bar => "barChart",
        ChartKind.Line => "lineChart",
        ChartKind.Area => "areaChart",
        ChartKind.Scatter => "scatterChart",
        ChartKind.Pie => "pieChart",
        ChartKind.Doughnut => "doughnutChart",
        ChartKind.Radar => "radarChart",
        ChartKind.Bubble => "bubbleChart",
        ChartKind.Stock => "stockChart",
        _ => "barChart",
    };

    /// <summary>
    /// Stacked and percent-stacked are written as they are; the default becomes clustered for bar
    /// charts and standard for line and area charts.
    /// </summary>
    private static string ChartGroupingValue(ChartGrouping grouping, bool isBar) => grouping switch
    {
        ChartGrouping.Stacked => "stacked",
        ChartGrouping.PercentStacked => "percentStacked",
        _ => isBar ? "clustered" : "standard",
    };

    /// <summary>
    /// Builds the complete chart part as one XML string: title, optional 3D view, one plot with its
    /// series, labels and axis IDs, then the axes, legend and display flags. Elements are appended
    /// in the order the chart schema expects, so moving a step changes that order in the output.
    /// </summary>
    private static string ChartXml(PptxChartData chart, Action<string> ignored)
    {
        var element = ChartKindElement(chart.Kind);
        var frame = chart.Frame;
        var groupMode = frame?.Grouping ?? default;
        var sourceElement = chart.SourcePlotElement;
        // If the source plot type differs from what is written, the report says how it was
        // simplified: 3D plots fall back to their 2D form, and any other type is named together
        // with the type it is written as.
        if (!string.IsNullOrEmpty(sourceElement) && sourceElement != element)
            ignored(sourceElement == "stockChart"
                ? "Chart-Plot 'stockChart' braucht zusätzliche Wertemetadaten und wird als klassischer Open-High-Low-Close-Plot geschrieben"
                : sourceElement.Contains("3D", StringComparison.Ordinal)
                    ? $"Chart-Plot '{sourceElement}' wird in seiner 2D-Basisform geschrieben"
                    : $"Chart-Plot '{sourceElement}' ohne vollständige Roundtrip-Daten wird als '{element}' geschrieben");
        var xml = new StringBuilder();
        xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        xml.Append($"<c:chartSpace xmlns:c=\"{ChartNamespace}\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">");
        xml.Append("<c:chart>");
        var chartTitle = ChartTitleText(frame);
        // A non-empty title is written as rich text and automatic titles stay on. Without a title,
        // autoTitleDeleted is set to 1 so no title is generated.
        if (!string.IsNullOrEmpty(chartTitle))
        {
            xml.Append($"<c:title>{RichText(chartTitle!)}<c:overlay val=\"0\"/></c:title>");
            xml.Append("<c:autoTitleDeleted val=\"0\"/>");
        }
        else
            xml.Append("<c:autoTitleDeleted val=\"1\"/>");

        var view3d = frame?.View3D;
        if (view3d != null)
        {
            // X rotation is written unclamped, Y rotation is clamped to 0 to 360 and depth to 20
            // to 2000 percent, and all are rounded to whole numbers.
            xml.Append("<c:view3D>");
            xml.Append($"<c:rotX val=\"{ChartNumber(view3d.RotationX)}\"/>");
            xml.Append($"<c:rotY val=\"{ChartNumber(Math.Clamp(view3d.RotationY, 0, 360))}\"/>");
            xml.Append($"<c:depthPercent val=\"{ChartNumber(Math.Clamp(view3d.DepthPercent, 20, 2000))}\"/>");
            xml.Append("</c:view3D>");
        }
        xml.Append($"<c:plotArea><c:layout/><c:{element}>");
        switch (chart.Kind)
        {
            case ChartKind.Bar:
                // Only an explicit Bar direction gives horizontal bars; any other value or a
                // missing frame gives columns.
                var barDirection = frame?.BarDirection == ChartBarDirection.Bar ? "bar" : "col";
                xml.Append($"<c:barDir val=\"{barDirection}\"/><c:grouping val=\"{ChartGroupingValue(groupMode, true)}\"/>");
                break;
            case ChartKind.Line:
            case ChartKind.Area:
                xml.Append($"<c:grouping val=\"{ChartGroupingValue(groupMode, false)}\"/>");
                break;
            case ChartKind.Radar:
                var radarStyle = frame?.RadarStyle switch
                {
                    ChartRadarStyle.Filled => "filled",
                    ChartRadarStyle.Marker => "marker",
                    _ => "standard",
                };
                xml.Append($"<c:radarStyle val=\"{radarStyle}\"/>");
                break;
            case ChartKind.Scatter:
                xml.Append("<c:scatterStyle val=\"lineMarker\"/>");
                break;
        }
        // Every kind except stock charts writes varyColors, and it is on only when the frame asks
        // for it.
        if (chart.Kind != ChartKind.Stock)
            xml.Append($"<c:varyColors val=\"{((frame?.VaryColors ?? false) ? 1 : 0)}\"/>");

        // Stock charts with fewer than 3 or more than 4 series are still written, but the report
        // notes the series count.
        if (chart.Kind == ChartKind.Stock && chart.Series.Count is < 3 or > 4)
            ignored($"Kursdiagramm mit {chart.Series.Count.ToString(CultureInfo.InvariantCulture)} Reihen, erwartet werden 3-4");

        for (var seriesIndex = 0; seriesIndex < chart.Series.Count; seriesIndex++)
            AppendSeries(xml, chart, seriesIndex, frame, ignored);

        // Plot-wide data labels go after all series and before the kind-specific settings below.
        AppendDataLabels(xml, frame?.DataLabels);

        switch (chart.Kind)
        {
            case ChartKind.Bar:
                // Gap width is clamped to 0 to 500 and overlap to -100 to 100, and each is written
                // only if the frame sets it.
                if (frame?.GapWidth is { } gapWidth)
                    xml.Append($"<c:gapWidth val=\"{ChartNumber(Math.Clamp(gapWidth, 0, 500))}\"/>");
                if (frame?.Overlap is { } overlap)
                    xml.Append($"<c:overlap val=\"{ChartNumber(Math.Clamp(overlap, -100, 100))}\"/>");
                break;
            case ChartKind.Line:
                xml.Append("<c:marker val=\"1\"/>");
                break;
            case ChartKind.Pie:
                // The first slice angle defaults to 0 and is clamped to 0 to 360; a doughnut also
                // gets a hole size that defaults to 50 and is clamped to 10 to 90.
                xml.Append($"<c:firstSliceAng val=\"{ChartNumber(Math.Clamp(frame?.FirstSliceAngle ?? 0, 0, 360))}\"/>");
                break;
            case ChartKind.Doughnut:
                xml.Append($"<c:firstSliceAng val=\"{ChartNumber(Math.Clamp(frame?.FirstSliceAngle ?? 0, 0, 360))}\"/>");
                xml.Append($"<c:holeSize val=\"{ChartNumber(Math.Clamp(frame?.HoleSize ?? 50, 10, 90))}\"/>");
                break;
            case ChartKind.Bubble:
                xml.Append($"<c:bubbleScale val=\"{ChartNumber(Math.Clamp(frame?.BubbleScale ?? 100, 0, 300))}\"/>");
                break;
        }
        // Pie and doughnut plots have no axes, so they get no axis IDs here and AppendAxes writes
        // nothing for them.
        if (chart.Kind is not ChartKind.Pie and not ChartKind.Doughnut)
            xml.Append($"<c:axId val=\"{CategoryAxisId}\"/><c:axId val=\"{ValueAxisId}\"/>");
        xml.Append($"</c:{element}>");
        AppendAxes(xml, chart.Kind, frame);
        xml.Append("</c:plotArea>");

        // A legend is only written when the frame sets a position; positions not listed fall back
        // to the right side.
        if (frame?.Legend is { } legendPosition)
        {
            var legend = legendPosition switch
            {
                ChartLegendPosition.Left => "l",
                ChartLegendPosition.Top => "t",
                ChartLegendPosition.Bottom => "b",
                ChartLegendPosition.TopRight => "tr",
                _ => "r",
            };
            xml.Append($"<c:legend><c:legendPos val=\"{legend}\"/><c:overlay val=\"0\"/></c:legend>");
        }
        // Only visible cells are plotted, and blank values are shown as gaps.
        xml.Append("<c:plotVisOnly val=\"1\"/><c:dispBlanksAs val=\"gap\"/>");
        xml.Append("</c:chart></c:chartSpace>");
        return xml.ToString();
    }

    /// <summary>
    /// Title runs, when present, are joined and trimmed and win over the plain Title; runs " Sales"
    /// and " 2" give "Sales 2". A frame without runs uses Title, which may be null.
    /// </summary>
    private static string? ChartTitleText(ChartFrame? frame)
    {
        var runs = frame?.TitleRuns;
        return runs is { Count: > 0 } ? string.Concat(runs.Select(run => run.Text)).Trim() : frame?.Title;
    }

    private static string RichText(string text) =>
        "<c:tx><c:rich><a:bodyPr/><a:p><a:r><a:t>" + Escape(text) + "</a:t></a:r></a:p></c:rich></c:tx>";

    /// <summary>
    /// Rounds to a whole number for integer attributes. NaN and infinities become 0, and 2.5 rounds
    /// to 2 by banker's rounding.
    /// </summary>
    private static string ChartNumber(double value) =>
        ((long)Math.Round(double.IsFinite(value) ? value : 0)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes finite values without exponent and with up to 16 decimals, dropping trailing zeros,
    /// so 0.5 stays "0.5" and 10.0 becomes "10". Non-finite values become 0.
    /// </summary>
    private static string FormatDouble(double value) =>
        (double.IsFinite(value) ? value : 0).ToString("0.################", CultureInfo.InvariantCulture);

    private static void AppendDataLabels(StringBuilder xml, ChartDataLabels? labels)
    {
        // Nothing is written when there are no labels or none of their parts is shown.
        if (labels is null || !labels.ShowsAnything)
            return;
        xml.Append("<c:dLbls>");
        if (!string.IsNullOrEmpty(labels.NumberFormat))
            xml.Append($"<c:numFmt formatCode=\"{Escape(labels.NumberFormat!)}\" sourceLinked=\"0\"/>");
        if (DataLabelPosition(labels.Position) is { } position)
            xml.Append($"<c:dLblPos val=\"{position}\"/>");
        // The legend key and bubble size are always switched off; the other flags come from the
        // label settings.
        xml.Append($"<c:showLegendKey val=\"0\"/><c:showVal val=\"{(labels.ShowValue ? 1 : 0)}\"/>");
        xml.Append($"<c:showCatName val=\"{(labels.ShowCategory ? 1 : 0)}\"/><c:showSerName val=\"{(labels.ShowSeriesName ? 1 : 0)}\"/>");
        xml.Append($"<c:showPercent val=\"{(labels.ShowPercent ? 1 : 0)}\"/>");
        xml.Append("<c:showBubbleSize val=\"0\"/>");
        xml.Append("</c:dLbls>");
    }
    /// <summary>
    /// Returns the label position code, or null for any other value, in which case no position
    /// element is written.
    /// </summary>
    private static string? DataLabelPosition(ChartLabelPosition position) => position switch
    {
        ChartLabelPosition.Center => "ctr",
        ChartLabelPosition.InsideEnd => "inEnd",
        ChartLabelPosition.InsideBase => "inBase",
        ChartLabelPosition.OutsideEnd => "outEnd",
        ChartLabelPosition.Left => "l",
        ChartLabelPosition.Right => "r",
        ChartLabelPosition.Above => "t",
        ChartLabelPosition.Below => "b",
        _ => null,
    };

    /// <summary>
    /// Writes a category axis at the bottom and a value axis on the left, each crossing the other
    /// via the fixed IDs. Scatter and bubble charts use two value axes because both coordinates are
    /// numbers.
    /// </summary>
    private static void AppendAxes(StringBuilder xml, ChartKind kind, ChartFrame? frame)
    {
        if (kind is ChartKind.Pie or ChartKind.Doughnut)
            return;
        var categoryName = kind is ChartKind.Scatter or ChartKind.Bubble ? "valAx" : "catAx";
        AppendAxis(xml, categoryName, CategoryAxisId, ValueAxisId, "b", frame?.CategoryAxis);
        AppendAxis(xml, "valAx", ValueAxisId, CategoryAxisId, "l", frame?.ValueAxis);
    }

    /// <summary>
    /// Writes one axis in schema order: scaling, delete and position, gridlines, title, number
    /// format, tick marks, line, crossing and, for value axes, crossBetween and units. Without axis
    /// settings it writes a visible, ascending axis crossing at zero.
    /// </summary>
    private static void AppendAxis(
        StringBuilder xml,
        string axisName,
        string id,
        string crossId,
        string position,
        ChartAxis? axis)
    {
        xml.Append($"<c:{axisName}><c:axId val=\"{id}\"/><c:scaling>");
        // A log base is only accepted when finite and between 2 and 1000; other values leave the
        // axis linear.
        if (axis?.LogBase is { } logBase && double.IsFinite(logBase) && logBase is >= 2 and <= 1000)
            xml.Append($"<c:logBase val=\"{FormatDouble(logBase)}\"/>");
        xml.Append($"<c:orientation val=\"{(axis?.Reversed == true ? "maxMin" : "minMax")}\"/>");
        if (axis?.Max is { } maxValue && double.IsFinite(maxValue))
            xml.Append($"<c:max val=\"{FormatDouble(maxValue)}\"/>");
        if (axis?.Min is { } minValue && double.IsFinite(minValue))
            xml.Append($"<c:min val=\"{FormatDouble(minValue)}\"/>");
        xml.Append("</c:scaling>");
        xml.Append($"<c:delete val=\"{((axis?.Deleted ?? false) ? 1 : 0)}\"/><c:axPos val=\"{position}\"/>");
        if (axis?.MajorGridlines == true)
            xml.Append("<c:majorGridlines/>");
        if (axis?.MinorGridlines == true)
            xml.Append("<c:minorGridlines/>");
        var axisTitle = axis?.Title;
        if (!string.IsNullOrEmpty(axisTitle))
            xml.Append($"<c:title>{RichText(axisTitle!)}<c:overlay val=\"0\"/></c:title>");
        // Without a custom format the axis uses General and stays linked to the source format.
        xml.Append(!string.IsNullOrEmpty(axis?.NumberFormat)
            ? $"<c:numFmt formatCode=\"{Escape(axis!.NumberFormat!)}\" sourceLinked=\"0\"/>"
            : "<c:numFmt formatCode=\"General\" sourceLinked=\"1\"/>");
        // Outer tick marks default to none; inner minor tick marks are always none.
        var tickMark = axis?.MajorTickMark switch
        {
            ChartTickMark.Inside => "in",
            ChartTickMark.Outside => "out",
            ChartTickMark.Cross => "cross",
            _ => "none",
        };
        xml.Append($"<c:majorTickMark val=\"{tickMark}\"/><c:minorTickMark val=\"none\"/>");
        // A deleted axis also hides its labels.
        xml.Append($"<c:tickLblPos val=\"{(axis?.Deleted == true ? "none" : "nextTo")}\"/>");
        // Only an explicit false hides the axis line; a null value keeps the default line.
        if (axis is { LineVisible: false })
            xml.Append("<c:spPr><a:ln><a:noFill/></a:ln></c:spPr>");
        xml.Append($"<c:crossAx val=\"{crossId}\"/>");
        // A finite crossing value wins over the crossing mode; the mode defaults to crossing at
        // zero.
        if (axis?.CrossesAt is { } crossAt && double.IsFinite(crossAt))
            xml.Append($"<c:crossesAt val=\"{FormatDouble(crossAt)}\"/>");
        else
            xml.Append($"<c:crosses val=\"{axis?.Crosses switch { ChartAxisCrosses.Min => "min", ChartAxisCrosses.Max => "max", _ => "autoZero" }}\"/>");
        if (axisName == "valAx")
        {
            // Only an explicit false gives midCat; null or true writes between.
            xml.Append($"<c:crossBetween val=\"{(axis?.BetweenCategories == false ? "midCat" : "between")}\"/>");
            if (axis?.MajorUnit is { } majorUnit && double.IsFinite(majorUnit) && majorUnit > 0)
                xml.Append($"<c:majorUnit val=\"{FormatDouble(majorUnit)}\"/>");
            if (axis?.MinorUnit is { } minorUnit && double.IsFinite(minorUnit) && minorUnit > 0)
                xml.Append($"<c:minorUnit val=\"{FormatDouble(minorUnit)}\"/>");
        }
        xml.Append($"</c:{axisName}>");
    }

    /// <summary>
    /// Writes one series: index and order equal its position, its name as a one-point string cache,
    /// then formatting from the frame's series style at the same index if there is one. Scatter and
    /// bubble series write x and y values; all others write the shared category list and their
    /// values.
    /// </summary>
    private static void AppendSeries(StringBuilder xml, PptxChartData chart, int seriesIndex, ChartFrame? frame, Action<string> ignored)
    {
        var value = chart.Series[seriesIndex];
        var indexValue = seriesIndex.ToString(CultureInfo.InvariantCulture);
        var style = frame != null && seriesIndex < frame.Series.Count ? frame.Series[seriesIndex] : null;
        xml.Append($"<c:ser><c:idx val=\"{indexValue}\"/><c:order val=\"{indexValue}\"/>");
        xml.Append("<c:tx><c:strRef><c:f></c:f><c:strCache>");
        xml.Append($"<c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>{Escape(value.Name)}</c:v></c:pt>");
        xml.Append("</c:strCache></c:strRef></c:tx>");
        AppendSeriesFill(xml, chart.Kind, style);
        // Explosion applies only to pie and doughnut series and only when positive; it is clamped
        // to 400.
        if (chart.Kind is ChartKind.Pie or ChartKind.Doughnut && style != null && style.Explosion > 0)
            xml.Append($"<c:explosion val=\"{ChartNumber(Math.Clamp(style.Explosion, 0, 400))}\"/>");
        // Line, scatter, radar and stock series always get a marker element, which hides markers
        // when no marker is given.
        if (chart.Kind is ChartKind.Line or ChartKind.Scatter or ChartKind.Radar or ChartKind.Stock)
            AppendMarker(xml, style?.Marker);
        AppendDataPoints(xml, style);
        AppendDataLabels(xml, style?.DataLabels);
        if (chart.Kind is ChartKind.Scatter or ChartKind.Bubble)
        {
            // Without x values the points are numbered from 1: three y values get x values 1, 2
            // and 3.
            var xValues = style?.XValues ?? Enumerable.Range(1, value.Values.Count).Select(i => (double)i).ToList();
            AppendDoubleRef(xml, "c:xVal", "Folie!$A:$A", xValues);
            AppendDoubleRef(xml, "c:yVal", string.Empty, value.Values);
            if (chart.Kind == ChartKind.Bubble)
            {
                var sizes = style?.BubbleSizes;
                // A bubble series without sizes gets a size of 1.0 for every point so the chart
                // stays complete, and the report notes the substitute size.
                if (sizes is null or { Count: 0 })
                {
                    ignored("Blasengröße nicht vorhanden, Chart verwendet konstante Platzhaltergröße");
                    sizes = value.Values.Select(_ => 1.0).ToList();
                }
                AppendDoubleRef(xml, "c:bubbleSize", "Folie!$C:$C", sizes);
            }
            AppendSeriesSmooth(xml, chart.Kind, style);
            xml.Append("</c:ser>");
            return;
        }
        // Every category series repeats the chart's whole category list, so all series share the
        // same categories.
        xml.Append("<c:cat><c:strRef><c:f></c:f><c:strCache>");
        xml.Append("<c:ptCount val=\"" + chart.Categories.Count.ToString(CultureInfo.InvariantCulture) + "\"/>");
        for (var i = 0; i < chart.Categories.Count; i++)
            xml.Append($"<c:pt idx=\"{i.ToString(CultureInfo.InvariantCulture)}\"><c:v>{Escape(chart.Categories[i])}</c:v></c:pt>");
        xml.Append("</c:strCache></c:strRef></c:cat>");
        AppendDoubleRef(xml, "c:val", string.Empty, value.Values);
        AppendSeriesSmooth(xml, chart.Kind, style);
        xml.Append("</c:ser>");
    }

    /// <summary>
    /// Only line, scatter and stock series write smoothing, and it is off unless the style turns it
    /// on.
    /// </summary>
    private static void AppendSeriesSmooth(StringBuilder xml, ChartKind kind, ChartSeries? series)
    {
        if (kind is ChartKind.Line or ChartKind.Scatter or ChartKind.Stock)
            xml.Append($"<c:smooth val=\"{((series?.Smooth ?? false) ? 1 : 0)}\"/>");
    }

    /// <summary>
    /// Writes series shape properties, or nothing at all when there is no style, no color, no line
    /// width, no outline color and the line is not switched off. Line-like kinds put the series
    /// color on the line; other kinds use it as area fill and use a separate outline color.
    /// </summary>
    private static void AppendSeriesFill(StringBuilder xml, ChartKind kind, ChartSeries? series)
    {
        if (series is null)
            return;
        var fill = Layout.Office.DrawingMl.DrawingMlColors.HexFor(series.Color);
        var useFillOnLine = kind is ChartKind.Line or ChartKind.Scatter or ChartKind.Radar or ChartKind.Stock;
        if (fill is null && !series.NoLine && series.LineWidth is null && series.OutlineColor is null)
            return;
        xml.Append("<c:spPr>");
        if (!useFillOnLine && fill != null)
            xml.Append($"<a:solidFill><a:srgbClr val=\"{fill}\"/></a:solidFill>");
        // A switched-off line wins over any color or width.
        if (series.NoLine)
            xml.Append("<a:ln><a:noFill/></a:ln>");
        else if (useFillOnLine || series.OutlineColor != null)
        {
            var lineColor = useFillOnLine ? fill : Layout.Office.DrawingMl.DrawingMlColors.HexFor(series.OutlineColor);
            // The width is converted from points to EMU and rounded, so 1.5 pt becomes w="19050";
            // zero, negative or non-finite widths write no width.
            var lineWidth = series.LineWidth is { } width && double.IsFinite(width) && width > 0
                ? $" w=\"{ChartNumber(width * PointToEmu)}\""
                : string.Empty;
            xml.Append(lineColor != null
                ? $"<a:ln{lineWidth}><a:solidFill><a:srgbClr val=\"{lineColor}\"/></a:solidFill></a:ln>"
                : $"<a:ln{lineWidth}/>");
        }
        xml.Append("</c:spPr>");
    }

    /// <summary>
    /// Without a marker the symbol is written as none so no default markers appear. Unknown symbols
    /// also become none, and size and colors are only written for a visible symbol.
    /// </summary>
    private static void AppendMarker(StringBuilder xml, ChartMarker? marker)
    {
        if (marker is null)
        {
            xml.Append("<c:marker><c:symbol val=\"none\"/></c:marker>");
            return;
        }
        var symbol = marker.Symbol switch
        {
            ChartMarkerSymbol.Circle => "circle",
            ChartMarkerSymbol.Square => "square",
            ChartMarkerSymbol.Diamond => "diamond",
            ChartMarkerSymbol.Triangle => "triangle",
            ChartMarkerSymbol.X => "x",
            ChartMarkerSymbol.Plus => "plus",
            ChartMarkerSymbol.Star => "star",
            ChartMarkerSymbol.Dash => "dash",
            ChartMarkerSymbol.Dot => "dot",
            _ => "none",
        };
        xml.Append($"<c:marker><c:symbol val=\"{symbol}\"/>");
        if (symbol != "none")
        {
            // Marker size is clamped to 2 to 72 and rounded.
            xml.Append($"<c:size val=\"{ChartNumber(Math.Clamp(marker.Size, 2, 72))}\"/>");
            var fill = Layout.Office.DrawingMl.DrawingMlColors.HexFor(marker.Fill);
            var stroke = Layout.Office.DrawingMl.DrawingMlColors.HexFor(marker.Stroke);
            if (fill != null || stroke != null)
            {
                xml.Append("<c:spPr>");
                if (fill != null)
                    xml.Append($"<a:solidFill><a:srgbClr val=\"{fill}\"/></a:solidFill>");
                if (stroke != null)
                    xml.Append($"<a:ln><a:solidFill><a:srgbClr val=\"{stroke}\"/></a:solidFill></a:ln>");
                xml.Append("</c:spPr>");
            }
        }
        xml.Append("</c:marker>");
    }

    /// <summary>
    /// Writes one dPt per point index found in the point colors or point explosions, in ascending
    /// order with each index once. Colors {3} and explosions {1, 3} give entries for 1 and 3, where
    /// 3 carries both.
    /// </summary>
    private static void AppendDataPoints(StringBuilder xml, ChartSeries? series)
    {
        if (series is null)
            return;
        var indices = new SortedSet<int>();
        var colors = series.PointColors;
        if (colors is not null && colors.Count > 0)
            foreach (var index in colors.Keys)
                indices.Add(index);
        var explosions = series.PointExplosions;
        if (explosions is not null && explosions.Count > 0)
            foreach (var index in explosions.Keys)
                indices.Add(index);

        foreach (var index in indices)
        {
            xml.Append("<c:dPt>")
                .Append($"<c:idx val=\"{index.ToString(CultureInfo.InvariantCulture)}\"/>");
            if (explosions != null && explosions.TryGetValue(index, out var explosion))
                xml.Append($"<c:explosion val=\"{ChartNumber(Math.Clamp(explosion, 0, 400))}\"/>");
            if (colors != null && colors.TryGetValue(index, out var fill))
            {
                var fillHex = Layout.Office.DrawingMl.DrawingMlColors.HexFor(fill);
                // A point color that yields no hex value writes the index without shape
                // properties.
                if (fillHex != null)
                    xml.Append($"<c:spPr><a:solidFill><a:srgbClr val=\"{fillHex}\"/></a:solidFill></c:spPr>");
            }
            xml.Append("</c:dPt>");
        }
    }

    /// <summary>
    /// Writes a numeric reference with the given formula and a cached copy of every value in
    /// General format, indexed from 0.
    /// </summary>
    private static void AppendDoubleRef(StringBuilder xml, string name, string formula, IReadOnlyList<double> values)
    {
        xml.Append($"<{name}><c:numRef><c:f>{formula}</c:f><c:numCache><c:formatCode>General</c:formatCode>");
        xml.Append($"<c:ptCount val=\"{values.Count.ToString(CultureInfo.InvariantCulture)}\"/>");
        for (var i = 0; i < values.Count; i++)
        {
            // Values are written invariantly with up to 16 decimals, so the decimal separator is
            // always a dot.
            var valueText = values[i].ToString("0.################", CultureInfo.InvariantCulture);
            xml.Append($"<c:pt idx=\"{i.ToString(CultureInfo.InvariantCulture)}\"><c:v>{valueText}</c:v></c:pt>");
        }
        xml.Append($"</c:numCache></c:numRef></{name}>");
    }

    /// <summary>
    /// Returns rotation and flip attributes for xfrm. Rotation is in 60000ths of a degree, so 90
    /// degrees becomes rot="5400000"; no attribute is written for zero rotation or no flip.
    /// </summary>
    private static string RotationAttribute(PptxShape shape)
    {
        var sb = new StringBuilder();
        if (shape.RotationDeg != 0)
            sb.Append(System.FormattableString.Invariant($" rot=\"{(long)Math.Round(shape.RotationDeg * 60_000.0)}\""));
        if (shape.FlipH)
            sb.Append(" flipH=\"1\"");
        if (shape.FlipV)
            sb.Append(" flipV=\"1\"");
        return sb.ToString();
    }

    /// <summary>
    /// Converts a shape's position and size from points to EMU in one step.
    /// </summary>
    private static (long X, long Y, long Cx, long Cy) Frame(PptxShape shape) =>
        (Emu(shape.XPt), Emu(shape.YPt), Emu(shape.WidthPt), Emu(shape.HeightPt));

    private static long Emu(double points) => (long)Math.Round(points * PointToEmu);
    /// <summary>
    /// Converts a crop fraction to thousandths of a percent: 0.1 becomes 10000.
    /// </summary>
    private static long Crop(double cropFraction) => (long)Math.Round(cropFraction * 100_000.0);

    /// <summary>
    /// Replaces the five characters that are special in XML with their entities, so text can go
    /// into element content as well as quoted attributes.
    /// </summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => c.ToString(),
            });
        return sb.ToString();
    }

    /// <summary>
    /// Clamps a path coordinate to -10..10 and scales it to the 100000-unit path size, so 0.5
    /// becomes 50000 and 12 is cut to 1000000.
    /// </summary>
    internal static string FormatCustomCoordinate(double value) =>
        ((long)Math.Round(Math.Clamp(value, -10, 10) * 100_000.0)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Collects slides, images, charts, sections, theme and the optional original package, then
    /// writes the whole ZIP in Assemble. Relationship IDs, part names and content types are built
    /// from the same lists and counters, so they stay consistent across parts.
    /// </summary>
    private sealed class Assembler
    {
        private const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Rel = "http://schemas.openxmlformats.org/";
        private const string Dml = "http://schemas.openxmlformats.org/drawingml/2006";
        private const string Pml = "http://schemas.openxmlformats.org/presentationml/2006";
        private const string Ct = "application/vnd.openxmlformats-officedocument.presentationml.";
        /// <summary>
        /// Fixed first element of every shape tree, using id 1; that is why shape IDs elsewhere
        /// start at 2.
        /// </summary>
        private const string SpTreeHeader = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

        private readonly IReadOnlyList<PptxLayout> layouts;
        /// <summary>
        /// One entry per slide in call order; the list position plus one is the slide number used
        /// in part names and media lookups.
        /// </summary>
        private readonly List<(string Body, string? Notes, string? Transition, string? Timing, IReadOnlyList<PptxComment> Comments, bool Hidden, string? BackgroundHex, int LayoutIndex)> slides = new();
        private IReadOnlyList<PptxSection> sections = Array.Empty<PptxSection>();
        /// <summary>
        /// Images and charts record the 1-based number of the slide they belong to, which SlideRels
        /// uses to filter them.
        /// </summary>
        private readonly List<(int Slide, string RelId, string FileName, byte[] Bytes)> media = new();
        private readonly List<(int Slide, string RelId, int ChartIndex, string Xml)> charts = new();
        /// <summary>
        /// Counters run across the whole presentation, so image file names, chart part names and
        /// their relationship IDs are unique over all slides.
        /// </summary>
        private int nextMedia;
        private int nextChart;
        private PptxTheme? theme;
        private byte[]? originalPartsBytes;

        public Assembler(IReadOnlyList<PptxLayout>? layouts)
        {
            // An empty or null list is replaced by one blank layout, so index 0 always exists and
            // slides can always fall back to it.
            this.layouts = layouts is { Count: > 0 }
                ? layouts
                : [new PptxLayout("Blank", Array.Empty<PptxPlaceholder>(), "blank")];
        }

        public void SetOriginalParts(string? format, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> parts)
        {
            // The original package is only kept when the format matches exactly, with case taken
            // into account; otherwise the parts are ignored.
            if (!string.Equals(format, PptxPresentationPipeline.PreservationFormat, StringComparison.Ordinal))
                return;
            // The bytes are copied to an array so the package no longer depends on the caller's
            // memory.
            if (parts.TryGetValue(PptxOriginalParts.BytesKey, out var bytes) && bytes.Length > 0)
                originalPartsBytes = bytes.ToArray();
        }

        public void AddSlide(
            string body,
            string? notes,
            string? transition,
            string? timing,
            IReadOnlyList<PptxComment> comments,
            bool hidden = false,
            string? backgroundHex = null,
            int layoutIndex = 0)
        {
            // A layout index outside the available layouts is replaced by 0 instead of failing.
            slides.Add((body, notes, transition, timing, comments, hidden, backgroundHex,
                layoutIndex >= 0 && layoutIndex < layouts.Count ? layoutIndex : 0));
        }

        public void SetSections(IReadOnlyList<PptxSection> value) => sections = value;

        public void SetTheme(PptxTheme? value) => theme = value;

        public (string RelId, string FileName) AddImage(ReadOnlyMemory<byte> bytes)
        {
            // The image belongs to the slide that will be added next: after two AddSlide calls, an
            // image is filed under slide 3.
            var slideNumber = slides.Count + 1;
            var extension = ImageExtension(bytes.Span);
            // The first image overall gets rIdM1 and a file name such as image1.png, with the
            // extension taken from the first bytes.
            var relId = "rIdM" + (++nextMedia);
            var fileName = "image" + nextMedia + extension;
            media.Add((slideNumber, relId, fileName, bytes.ToArray()));
            return (relId, fileName);
        }

        public string AddChart(string xml)
        {
            // Like AddImage, the chart is filed under the next slide; the first chart overall gets
            // rIdC1 and part chart1.xml.
            var slideNumber = slides.Count + 1;
            var relId = "rIdC" + (++nextChart).ToString(CultureInfo.InvariantCulture);
            charts.Add((slideNumber, relId, nextChart, xml));
            return relId;
        }

        /// <summary>
        /// Writes every part into an in-memory ZIP and returns its bytes. The archive must be
        /// disposed before ToArray, because only then is the ZIP directory written; leaveOpen keeps
        /// the stream usable after that.
        /// </summary>
        public byte[] Assemble(long widthEmu, long heightEmu)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                Part(zip, "[Content_Types].xml", ContentTypes());
                Part(zip, "_rels/.rels", RootRels());
                Part(zip, "ppt/presentation.xml", PresentationXml(widthEmu, heightEmu));
                Part(zip, "ppt/_rels/presentation.xml.rels", PresentationRels());
                Part(zip, "ppt/theme/theme1.xml", ThemeXml());
                Part(zip, "ppt/slideMasters/slideMaster1.xml", MasterXml());
                Part(zip, "ppt/slideMasters/_rels/slideMaster1.xml.rels", MasterRels());
                for (var i = 0; i < layouts.Count; i++)
                {
                    Part(zip, $"ppt/slideLayouts/slideLayout{i + 1}.xml", LayoutXml(layouts[i]));
                    Part(zip, $"ppt/slideLayouts/_rels/slideLayout{i + 1}.xml.rels", LayoutRels());
                }
                // The original package bytes are stored under their key without compression
                // settings and linked from the root relationships.
                if (originalPartsBytes != null)
                {
                    using var original = zip.CreateEntry(PptxOriginalParts.BytesKey).Open();
                    original.Write(originalPartsBytes);
                }
                // The comment authors part exists only when at least one slide has comments,
                // matching the checks in ContentTypes and PresentationRels.
                if (slides.Any(slide => slide.Comments.Count > 0))
                    Part(zip, "ppt/commentAuthors.xml", CommentAuthorsXml());
                for (var i = 0; i < slides.Count; i++)
                {
                    var slide = slides[i];
                    Part(zip, $"ppt/slides/slide{i + 1}.xml", SlideXml(slide.Body, slide.Transition, slide.Timing, slide.Hidden, slide.BackgroundHex));
                    Part(zip, $"ppt/slides/_rels/slide{i + 1}.xml.rels", SlideRels(i + 1, slide.Notes != null, slide.Comments.Count > 0, slide.LayoutIndex));
                    // Notes and comment parts use the slide's number, so slide 2's notes are
                    // notesSlide2.xml.
                    if (slide.Notes is { } notes)
                    {
                        Part(zip, $"ppt/notesSlides/notesSlide{i + 1}.xml", NotesXml(notes));
                        Part(zip, $"ppt/notesSlides/_rels/notesSlide{i + 1}.xml.rels", NotesRels(i + 1));
                    }
                    if (slide.Comments.Count > 0)
                        Part(zip, $"ppt/comments/comment{i + 1}.xml", CommentsXml(slide.Comments));
                }
                foreach (var item in media)
                    Part(zip, "ppt/media/" + item.FileName, item.Bytes);
                foreach (var item in charts)
                    Part(zip, "ppt/charts/chart" + item.ChartIndex.ToString(CultureInfo.InvariantCulture) + ".xml", item.Xml);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Lists defaults for the image extensions ImageExtension can produce and an override for
        /// every part Assemble writes. The same conditions as in Assemble decide which overrides
        /// appear, so both have to change together.
        /// </summary>
        private string ContentTypes()
        {
            var sb = new StringBuilder();
            sb.Append(Xml);
            sb.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
            sb.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
            sb.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            sb.Append("<Default Extension=\"png\" ContentType=\"image/png\"/>");
            sb.Append("<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>");
            sb.Append("<Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>");
            sb.Append($"<Override PartName=\"/ppt/presentation.xml\" ContentType=\"{Ct}presentation.main+xml\"/>");
            sb.Append($"<Override PartName=\"/ppt/slideMasters/slideMaster1.xml\" ContentType=\"{Ct}slideMaster+xml\"/>");
            sb.Append("<Override PartName=\"/ppt/theme/theme1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.theme+xml\"/>");
            for (var i = 0; i < layouts.Count; i++)
                sb.Append($"<Override PartName=\"/ppt/slideLayouts/slideLayout{i + 1}.xml\" ContentType=\"{Ct}slideLayout+xml\"/>");
            sb.Append("<Default Extension=\"gif\" ContentType=\"image/gif\"/>");
            if (originalPartsBytes != null)
                sb.Append($"<Override PartName=\"/{PptxOriginalParts.BytesKey}\" ContentType=\"application/vnd.openai.original+xml\"/>");
            if (slides.Any(slide => slide.Comments.Count > 0))
                sb.Append($"<Override PartName=\"/ppt/commentAuthors.xml\" ContentType=\"{Ct}commentAuthors+xml\"/>");
            for (var i = 0; i < slides.Count; i++)
            {
                sb.Append($"<Override PartName=\"/ppt/slides/slide{i + 1}.xml\" ContentType=\"{Ct}slide+xml\"/>");
                if (slides[i].Notes != null)
                    sb.Append($"<Override PartName=\"/ppt/notesSlides/notesSlide{i + 1}.xml\" ContentType=\"{Ct}notesSlide+xml\"/>");
                if (slides[i].Comments.Count > 0)
                    sb.Append($"<Override PartName=\"/ppt/comments/comment{i + 1}.xml\" ContentType=\"{Ct}comments+xml\"/>");
            }
            foreach (var chart in charts)
                sb.Append($"<Override PartName=\"/ppt/charts/chart{chart.ChartIndex.ToString(CultureInfo.InvariantCulture)}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawingml.chart+xml\"/>");
            sb.Append("</Types>");
            return sb.ToString();
        }

        /// <summary>
        /// The root relationships point to the presentation part and, when original bytes are kept,
        /// to that extra part.
        /// </summary>
        private string RootRels() => Xml +
            $"<Relationships xmlns=\"{Rel}package/2006/relationships\">" +
            $"<Relationship Id=\"rId1\" Type=\"{R}/officeDocument\" Target=\"ppt/presentation.xml\"/>" +
            (originalPartsBytes != null
                ? $"<Relationship Id=\"rIdOriginal\" Type=\"{R}/originalParts\" Target=\"{PptxOriginalParts.BytesKey}\"/>"
                : string.Empty) +
            "</Relationships>";

        /// <summary>
        /// Writes the presentation part: master list, slide list, slide size, a fixed notes size
        /// and optional sections. Slide IDs are 256 plus the zero-based slide index, and each r:id
        /// matches rIdSlide{n} in PresentationRels.
        /// </summary>
        private string PresentationXml(long widthEmu, long heightEmu)
        {
            var sb = new StringBuilder();
            sb.Append(Xml);
            sb.Append($"<p:presentation xmlns:a=\"{Dml}/main\" xmlns:r=\"{R}\" xmlns:p=\"{Pml}/main\">");
            sb.Append("<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rIdMaster\"/></p:sldMasterIdLst>");
            sb.Append("<p:sldIdLst>");
            for (var i = 0; i < slides.Count; i++)
                sb.Append($"<p:sldId id=\"{256 + i}\" r:id=\"rIdSlide" + (i + 1) + "\"/>");
            sb.Append("</p:sldIdLst>");
            sb.Append($"<p:sldSz cx=\"{widthEmu}\" cy=\"{heightEmu}\"/>");
            sb.Append("<p:notesSz cx=\"6858000\" cy=\"9144000\"/>");
            // Sections are only written when there are any. They repeat the same 256 + index slide
            // IDs and skip indices outside the slide list, so a section may end up with no slides.
            if (sections.Count > 0)
            {
                sb.Append("<p:extLst>");
                sb.Append("<p:ext uri=\"{521415D9-36F7-43E2-AB2F-B90AF26B5E84}\"><p14:sectionLst xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\">");
                foreach (var section in sections)
                {
                    sb.Append($"<p14:section name=\"{Escape(section.Name)}\">");
                    sb.Append("<p14:sldIdLst>");
                    foreach (var slideIndex in section.SlideIndices)
                    {
                        if (slideIndex >= 0 && slideIndex < slides.Count)
                            sb.Append($"<p14:sldId id=\"{256 + slideIndex}\"/>");
                    }
                    sb.Append("</p14:sldIdLst></p14:section>");
                }
                sb.Append("</p14:sectionLst></p:ext></p:extLst>");
            }
            sb.Append("</p:presentation>");
            return sb.ToString();
        }

        /// <summary>
        /// Relationships for master, theme, optional comment authors and each slide; the IDs must
        /// match those used in PresentationXml.
        /// </summary>
        private string PresentationRels()
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append(
                $"<Relationships xmlns=\"{Rel}package/2006/relationships\">" +
                $"<Relationship Id=\"rIdMaster\" Type=\"{R}/slideMaster\" Target=\"slideMasters/slideMaster1.xml\"/>");
            sb.Append($"<Relationship Id=\"rIdTheme\" Type=\"{R}/theme\" Target=\"theme/theme1.xml\"/>");
            if (slides.Any(slide => slide.Comments.Count > 0))
                sb.Append($"<Relationship Id=\"rIdCommentAuthors\" Type=\"{R}/commentAuthors\" Target=\"commentAuthors.xml\"/>");
            for (var i = 0; i < slides.Count; i++)
                sb.Append($"<Relationship Id=\"rIdSlide{i + 1}\" Type=\"{R}/slide\" Target=\"slides/slide{i + 1}.xml\"/>");
            sb.Append("</Relationships>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one slide: hidden slides get show="0", a background only for a six-character hex
        /// value, then the shape tree with the fixed header and the shape XML. Transition and
        /// timing XML are inserted as they are after the color map.
        /// </summary>
        private static string SlideXml(string body, string? transition, string? timing, bool hidden = false, string? backgroundHex = null)
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:sld xmlns:a=\"{Dml}/main\" xmlns:r=\"{R}\" xmlns:p=\"{Pml}/main\"");
            if (hidden)
                sb.Append(" show=\"0\"");
            sb.Append("><p:cSld>");
            if (backgroundHex is { Length: 6 } hex)
                sb.Append($"<p:bg><p:bgPr><a:solidFill><a:srgbClr val=\"{hex}\"/></a:solidFill><a:effectLst/></p:bgPr></p:bg>");
            sb.Append("<p:spTree>")
              .Append(SpTreeHeader)
              .Append(body)
              .Append("</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr>");
            sb.Append(transition ?? string.Empty);
            sb.Append(timing ?? string.Empty);
            sb.Append("</p:sld>");
            return sb.ToString();
        }

        /// <summary>
        /// Layout is always rId1 and points to the slide's checked layout index plus one. Notes and
        /// comments use fixed IDs, and images and charts are picked by this slide's number, so
        /// their IDs match those written into the shapes.
        /// </summary>
        private string SlideRels(int number, bool hasNotes, bool hasComments, int layoutIndex)
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append(
                $"<Relationships xmlns=\"{Rel}package/2006/relationships\">" +
                $"<Relationship Id=\"rId1\" Type=\"{R}/slideLayout\" Target=\"../slideLayouts/slideLayout{layoutIndex + 1}.xml\"/>");
            if (hasNotes)
                sb.Append($"<Relationship Id=\"rId2001\" Type=\"{R}/notesSlide\" Target=\"../notesSlides/notesSlide{number}.xml\"/>");
            if (hasComments)
                sb.Append($"<Relationship Id=\"rId1000\" Type=\"{R}/comments\" Target=\"../comments/comment{number}.xml\"/>");
            foreach (var image in media.Where(m => m.Slide == number))
                sb.Append($"<Relationship Id=\"{image.RelId}\" Type=\"{R}/image\" Target=\"../media/{image.FileName}\"/>");
            foreach (var chart in charts.Where(c => c.Slide == number))
                sb.Append($"<Relationship Id=\"{chart.RelId}\" Type=\"{R}/chart\" Target=\"../charts/chart{chart.ChartIndex.ToString(CultureInfo.InvariantCulture)}.xml\"/>");
            sb.Append("</Relationships>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes a notes page with one body placeholder at a fixed position; each line split at
        /// '\n' becomes its own paragraph, so "a\nb" gives two paragraphs.
        /// </summary>
        private static string NotesXml(string notes)
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:notes xmlns:a=\"{Dml}/main\" xmlns:r=\"{R}\" xmlns:p=\"{Pml}/main\"><p:cSld><p:spTree>");
            sb.Append(SpTreeHeader);
            sb.Append("<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Notes Placeholder\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr><p:ph type=\"body\"/></p:nvPr></p:nvSpPr>");
            sb.Append("<p:spPr><a:xfrm><a:off x=\"457200\" y=\"457200\"/><a:ext cx=\"5943600\" cy=\"4511040\"/></a:xfrm></p:spPr>");
            sb.Append("<p:txBody><a:bodyPr><a:normAutofit/></a:bodyPr>");
            foreach (var line in notes.Split('\n'))
                sb.Append("<a:p><a:r><a:t>").Append(Escape(line)).Append("</a:t></a:r></a:p>");
            sb.Append("</p:txBody></p:sp>");
            sb.Append("</p:spTree></p:cSld></p:notes>");
            return sb.ToString();
        }

        /// <summary>
        /// Notes point back to their slide, using the same number as the notes part.
        /// </summary>
        private static string NotesRels(int slideNumber)
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append(
                $"<Relationships xmlns=\"{Rel}package/2006/relationships\">" +
                $"<Relationship Id=\"rId2\" Type=\"{R}/slide\" Target=\"../slides/slide{slideNumber}.xml\"/></Relationships>");
            return sb.ToString();
        }

        /// <summary>
        /// All comments get author 0, the single author in CommentAuthorsXml, with indices numbered
        /// from 1 in list order and one fixed position on the slide.
        /// </summary>
        private static string CommentsXml(IReadOnlyList<PptxComment> comments)
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:cmLst xmlns:a=\"{Dml}/main\" xmlns:p=\"{Pml}/main\">");
            var index = 1;
            foreach (var comment in comments)
            {
                sb.Append($"<p:cm authorId=\"0\" dt=\"1970-01-01T00:00:00Z\" idx=\"{index++}\">");
                sb.Append("<p:pos x=\"" + 100000 + "\" y=\"" + 100000 + "\"/><p:text>")
                    .Append(Escape(comment.Text)).Append("</p:text></p:cm>");
            }
            sb.Append("</p:cmLst>");
            return sb.ToString();
        }

        /// <summary>
        /// A single fixed author with id 0 serves every comment in the package.
        /// </summary>
        private static string CommentAuthorsXml()
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:cmAuthorLst xmlns:p=\"{Pml}/main\"><p:cmAuthor id=\"0\" initials=\"P\" lastIdx=\"1\" name=\"Presenter\"/></p:cmAuthorLst>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the one master with a scheme background, an empty shape tree, an identity color
        /// map and a list of all layouts. Layout entry i uses id 2147483649 + i and rId{i+1}, which
        /// MasterRels resolves to slideLayout{i+1}.
        /// </summary>
        private string MasterXml()
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:sldMaster xmlns:a=\"{Dml}/main\" xmlns:r=\"{R}\" xmlns:p=\"{Pml}/main\">");
            sb.Append("<p:cSld><p:bg><p:bgRef idx=\"1001\"><a:schemeClr val=\"bg1\"/></p:bgRef></p:bg>");
            sb.Append("<p:spTree>");
            sb.Append(SpTreeHeader);
            sb.Append("</p:spTree></p:cSld>");
            sb.Append("<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>");
            sb.Append("<p:sldLayoutIdLst>");
            for (var i = 0; i < layouts.Count; i++)
                sb.Append($"<p:sldLayoutId id=\"{(2147483649L + i).ToString(CultureInfo.InvariantCulture)}\" r:id=\"rId{(i + 1).ToString(CultureInfo.InvariantCulture)}\"/>");
            sb.Append("</p:sldLayoutIdLst>");
            // Fixed default text styles: bold 44 pt titles, 28 pt body and 18 pt other text, given
            // in hundredths of a point.
            sb.Append("<p:txStyles><p:titleStyle><a:lvl1pPr><a:defRPr b=\"1\" sz=\"4400\"/></a:lvl1pPr></p:titleStyle><p:bodyStyle><a:lvl1pPr><a:defRPr sz=\"2800\"/></a:lvl1pPr></p:bodyStyle><p:otherStyle><a:lvl1pPr><a:defRPr sz=\"1800\"/></a:lvl1pPr></p:otherStyle></p:txStyles></p:sldMaster>");
            return sb.ToString();
        }

        /// <summary>
        /// Layout relationships are numbered rId1 upward in layout order, matching MasterXml, and
        /// the theme uses its own named ID.
        /// </summary>
        private string MasterRels()
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<Relationships xmlns=\"{Rel}package/2006/relationships\">");
            for (var i = 0; i < layouts.Count; i++)
                sb.Append($"<Relationship Id=\"rId{(i + 1).ToString(CultureInfo.InvariantCulture)}\" Type=\"{R}/slideLayout\" Target=\"../slideLayouts/slideLayout{(i + 1).ToString(CultureInfo.InvariantCulture)}.xml\"/>");
            sb.Append($"<Relationship Id=\"rIdTheme\" Type=\"{R}/theme\" Target=\"../theme/theme1.xml\"/>");
            return sb.Append("</Relationships>").ToString();
        }

        /// <summary>
        /// Builds the theme from twelve scheme colors and two fonts. Without theme colors a fixed
        /// default palette is used; with them, the last two link colors stay fixed. The first two
        /// entries are written as system colors that keep the palette value as their last color.
        /// </summary>
        private string ThemeXml()
        {
            var colors = theme?.Colors;
            var paletteKeys = new[]
            {
                "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3",
                "accent4", "accent5", "accent6", "hlink", "folHlink",
            };
            var palette = colors is null
                ? new[] { "000000", "FFFFFF", "1F1F1F", "E7E7E7", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "0563C1", "954F72" }
                : new[]
                {
                    colors.Dark1, colors.Light1, colors.Dark2, colors.Light2,
                    colors.Accent1, colors.Accent2, colors.Accent3, colors.Accent4, colors.Accent5, colors.Accent6,
                    "0563C1", "954F72",
                };

            var sb = new StringBuilder();
            for (var i = 0; i < paletteKeys.Length; i++)
            {
                // Index 0 (dk1) becomes the window text system color and index 1 (lt1) the window
                // system color; all others are plain RGB values.
                var schemeLine = i <= 1
                    ? $"<a:{paletteKeys[i]}><a:sysClr val=\"{(i == 0 ? "windowText" : "window")}\" lastClr=\"{palette[i]}\"/></a:{paletteKeys[i]}>"
                    : $"<a:{paletteKeys[i]}><a:srgbClr val=\"{palette[i]}\"/></a:{paletteKeys[i]}>";
                sb.Append(schemeLine);
            }

            // Empty or missing font names fall back to fixed default typefaces.
            var majorFont = theme?.Fonts.MajorLatin is { Length: > 0 } major ? major : "Calibri Light";
            var minorFont = theme?.Fonts.MinorLatin is { Length: > 0 } minor ? minor : "Calibri";

            var xml = new StringBuilder();
            xml.Append(Xml);
            xml.Append($"<a:theme xmlns:a=\"{Dml}/main\" name=\"Office\"><a:themeElements><a:clrScheme name=\"Office\">")
                .Append(sb)
                .Append("</a:clrScheme><a:fontScheme name=\"Office\">")
                .Append($"<a:majorFont><a:latin typeface=\"{Escape(majorFont)}\"/></a:majorFont>")
                .Append($"<a:minorFont><a:latin typeface=\"{Escape(minorFont)}\"/></a:minorFont>")
                .Append("</a:fontScheme>");
            // A minimal format scheme with one fill, one line, one empty effect and one background
            // style, each using the placeholder color.
            xml.Append(
                "<a:fmtScheme name=\"Office\"><a:fillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:fillStyleLst>" +
                "<a:lnStyleLst><a:ln w=\"9525\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln></a:lnStyleLst>" +
                "<a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst>" +
                "<a:bgFillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:bgFillStyleLst></a:fmtScheme>");
            xml.Append("</a:themeElements></a:theme>");
            return xml.ToString();
        }

        /// <summary>
        /// Writes one layout with its type and name, defaulting to blank, and a shape for each of
        /// its placeholders.
        /// </summary>
        private static string LayoutXml(PptxLayout layout)
        {
            var layoutType = string.IsNullOrEmpty(layout.LayoutType) ? "blank" : layout.LayoutType;
            var layoutName = string.IsNullOrEmpty(layout.Name) ? "Blank" : layout.Name;
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<p:sldLayout xmlns:a=\"{Dml}/main\" xmlns:r=\"{R}\" xmlns:p=\"{Pml}/main\" type=\"{Escape(layoutType)}\" preserve=\"1\"><p:cSld name=\"{Escape(layoutName)}\"><p:spTree>");
            sb.Append(SpTreeHeader);
            sb.Append(LayoutPlaceholders(layout.Placeholders));
            sb.Append("</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            return sb.ToString();
        }

        /// <summary>
        /// Every layout points to the single master.
        /// </summary>
        private static string LayoutRels()
        {
            var sb = new StringBuilder();
            sb.Append(Xml).Append($"<Relationships xmlns=\"{Rel}package/2006/relationships\">");
            sb.Append($"<Relationship Id=\"rId1\" Type=\"{R}/slideMaster\" Target=\"../slideMasters/slideMaster1.xml\"/></Relationships>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes each placeholder as an empty text shape with its frame in EMU. IDs start at 2
        /// below the fixed header, and index 0 is left out instead of written.
        /// </summary>
        private static string LayoutPlaceholders(IReadOnlyList<PptxPlaceholder> placeholders)
        {
            var sb = new StringBuilder();
            var id = 2;
            foreach (var placeholder in placeholders)
            {
                var idx = placeholder.Idx != 0
                    ? $" idx=\"{placeholder.Idx.ToString(CultureInfo.InvariantCulture)}\""
                    : string.Empty;
                sb.Append("<p:sp><p:nvSpPr>");
                sb.Append($"<p:cNvPr id=\"{id.ToString(CultureInfo.InvariantCulture)}\" name=\"{id.ToString(CultureInfo.InvariantCulture)}\"/>");
                id++;
                sb.Append("<p:cNvSpPr/>");
                sb.Append($"<p:nvPr><p:ph type=\"{Escape(placeholder.Type)}\"{idx}/></p:nvPr></p:nvSpPr>");
                sb.Append("<p:spPr><a:xfrm>");
                sb.Append($"<a:off x=\"{Emu(placeholder.XPt)}\" y=\"{Emu(placeholder.YPt)}\"/>");
                sb.Append($"<a:ext cx=\"{Emu(placeholder.WidthPt)}\" cy=\"{Emu(placeholder.HeightPt)}\"/>");
                sb.Append("</a:xfrm></p:spPr>");
                sb.Append("<p:txBody><a:bodyPr/><a:lstStyle/><a:p/></p:txBody></p:sp>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Text parts are written as UTF-8.
        /// </summary>
        private static void Part(ZipArchive zip, string path, string xml) => Part(zip, path, Encoding.UTF8.GetBytes(xml));

        /// <summary>
        /// Each entry is compressed with the optimal level; disposing the entry stream finishes
        /// that entry before the next one is created.
        /// </summary>
        private static void Part(ZipArchive zip, string path, byte[] bytes)
        {
            using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
            stream.Write(bytes);
        }

        /// <summary>
        /// Looks only at the first bytes: FF D8 FF gives .jpeg and the letters GIF give .gif.
        /// Anything else, including data that is too short, is named .png.
        /// </summary>
        private static string ImageExtension(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return ".jpeg";
            }

            if (bytes.Length >= 4 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
            {
                return ".gif";
            }

            return ".png";
        }
    }
}

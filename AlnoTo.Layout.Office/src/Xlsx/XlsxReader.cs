using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.Xlsx;

// Reads a .xlsx (Office Open XML Spreadsheet) package into an XlsxWorkbook: a zip of XML parts, reached through the
// relationship graph (xl/workbook.xml maps relationship ids to part paths; each worksheet part holds its own cells).
// A malformed package yields an empty workbook rather than an exception. XML parts are read with DTD processing
// prohibited and no resolver.
public static class XlsxReader
{
    // Upper bound on how many columns a single <col min max> span is expanded into.
    private const int MaxColumnSpan = 1024;

    /// <summary>
    /// A numFmtId in this set makes its xf a date in ReadDateStyles even when &lt;numFmts&gt; also
    /// defines that id.
    /// </summary>
    private static readonly HashSet<int> BuiltinDateFormatIds = new() { 14, 15, 16, 17, 18, 19, 20, 21, 22, 45, 46, 47 };
    /// <summary>
    /// Serial 0 maps to this instant; FormatSerialDate adds the serial as days.
    /// </summary>
    private static readonly DateTime ExcelEpoch = new(1899, 12, 30, 0, 0, 0, DateTimeKind.Unspecified);
    private static readonly (string Name, XlsxChartType Type)[] ChartPlotNames =
    [
        ("barChart", XlsxChartType.Bar),
        ("lineChart", XlsxChartType.Line),
        ("pieChart", XlsxChartType.Pie),
        ("areaChart", XlsxChartType.Area),
        ("scatterChart", XlsxChartType.Scatter),
        ("doughnutChart", XlsxChartType.Doughnut)
    ];

    /// <summary>
    /// Only the exception types listed in the filter become XlsxWorkbook.Empty; any other exception
    /// reaches the caller. A failure in any one part discards every sheet already read, because
    /// nothing is returned until all sheets are built.
    /// </summary>
    public static XlsxWorkbook Read(ReadOnlyMemory<byte> xlsx)
    {
        try
        {
            // ToArray copies the caller's bytes, so the archive reads from its own read-only
            // buffer.
            using var stream = new MemoryStream(xlsx.ToArray(), writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Shared strings and both style lists are built before any sheet because cells hold
            // only indexes into them. styles.xml is parsed by both ReadDateStyles and
            // ReadCellFormats, and workbook.xml by ReadSheets, ReadPivotCaches and
            // ReadDefinedNames, each through its own LoadXml call.
            var sharedStrings = ReadSharedStrings(archive);
            var dateStyles = ReadDateStyles(archive);
            var cellFormats = ReadCellFormats(archive);
            var relationships = ReadRelationships(archive);
            var pivotCaches = ReadPivotCaches(archive);
            return new XlsxWorkbook(
                ReadSheets(archive, relationships, sharedStrings, dateStyles, cellFormats, pivotCaches),
                ReadDefinedNames(archive));
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException
            or XmlException or FormatException or OverflowException or IOException)
        {
            return XlsxWorkbook.Empty;
        }
    }

    // xl/sharedStrings.xml is a list of rich-text items; the cell's plain text is the concatenation of every <t> in the
    // item (an item may carry several runs). Missing part (all values inline/numeric) → an empty list.
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var strings = new List<string>();
        var document = LoadXml(archive, "xl/sharedStrings.xml");
        if (document?.Root is null) return strings;
        foreach (var item in document.Root.Elements().Where(e => e.Name.LocalName == "si"))
        {
            // Descendants rather than Elements, so the <t> inside each <r> run is included:
            // <r><t>Hel</t></r><r><t>lo</t></r> → "Hello".
            var text = string.Concat(item.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
            // Every <si> adds exactly one entry, empty or not, so the list position equals the
            // index a t="s" cell stores.
            strings.Add(text);
        }
        return strings;
    }

    /// <summary>
    /// Every property defaults to null or false, which is what a sheet without &lt;headerFooter&gt;
    /// gets.
    /// </summary>
    private sealed record XlsxHeaderFooter
    {
        public string? OddHeader { get; init; }
        public string? OddFooter { get; init; }
        public string? EvenHeader { get; init; }
        public string? EvenFooter { get; init; }
        public string? FirstHeader { get; init; }
        public string? FirstFooter { get; init; }
        public bool DifferentOddEven { get; init; }
        public bool DifferentFirst { get; init; }
    }

    // Resolved styling of one cellXfs entry.
    private readonly record struct CellFormat(
        IReadOnlyList<double>? Fill, bool Bold, IReadOnlyList<double>? TextColor,
        XlsxCellBorder? BorderLeft = null, XlsxCellBorder? BorderRight = null,
        XlsxCellBorder? BorderTop = null, XlsxCellBorder? BorderBottom = null,
        XlsxHorizontalAlign? HorizontalAlign = null, XlsxVerticalAlign? VerticalAlign = null,
        string? NumberFormat = null);

    // xl/styles.xml xf list: one entry per cellXfs index, returning whether that cell's number format is a date — the
    // built-in date ids plus the stylesheet's custom <numFmt formatCode> entries. Missing part → an empty list (every
    // cell falls back to "no date styling").
    private static List<bool> ReadDateStyles(ZipArchive archive)
    {
        var styles = new List<bool>();
        var document = LoadXml(archive, "xl/styles.xml");
        if (document?.Root is null) return styles;
        var customFormats = ReadCustomNumberFormats(document.Root);
        var cellXfs = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "cellXfs");
        if (cellXfs is null) return styles;
        foreach (var xf in cellXfs.Elements().Where(e => e.Name.LocalName == "xf"))
        {
            var isDate = false;
            // A missing or unparsable numFmtId leaves the xf non-date.
            if (TryInt(Attr(xf, "numFmtId"), out int formatId))
            {
                // A built-in format id 0 is "General"; 1..163 is a fixed table, 164+ is the custom <numFmt>. Most 1..163
                // ids are number formats but a narrow set are dates (14, 15-22, 45, 46, 47).
                isDate = BuiltinDateFormatIds.Contains(formatId) || customFormats.TryGetValue(formatId, out var code) && FormatIsDate(code);
            }
            // One entry per <xf>, even when numFmtId is missing, so dateStyles[s] lines up with
            // cellFormats[s] and with each cell's s attribute.
            styles.Add(isDate);
        }
        return styles;
    }

    // xl/styles.xml → one CellFormat per cellXfs entry: <fills>/<fonts>/<borders> are first collected by index, then
    // each xf's fillId/fontId/borderId/numFmtId and <alignment> are resolved into its fill color, bold flag, text
    // color, border sides, alignment and number format. Ids that do not resolve leave the matching part unset.
    // Colors: RGB "AARRGGBB" → double[]{ r/255, g/255, b/255 }; malformed hex → null.
    private static List<CellFormat> ReadCellFormats(ZipArchive archive)
    {
        var formats = new List<CellFormat>();
        var document = LoadXml(archive, "xl/styles.xml");
        if (document?.Root is null) return formats;
        var fills = new List<IReadOnlyList<double>?>();
        var fillsElement = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "fills");
        if (fillsElement is not null)
        {
            foreach (var fill in fillsElement.Elements().Where(e => e.Name.LocalName == "fill"))
            {
                fills.Add(ReadSolidFill(fill));
            }
        }
        var fonts = new List<(bool Bold, IReadOnlyList<double>? Color)>();
        var fontsElement = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "fonts");
        if (fontsElement is not null)
        {
            foreach (var font in fontsElement.Elements().Where(e => e.Name.LocalName == "font"))
            {
                // The presence of a <b> child alone sets bold; its attributes are not read.
                var bold = font.Elements().Any(e => e.Name.LocalName == "b");
                var colorElement = font.Elements().FirstOrDefault(e => e.Name.LocalName == "color");
                // Only the rgb attribute is read; a color given any other way yields a null text
                // color.
                var color = colorElement is null ? null : ParseRgb(Attr(colorElement, "rgb"));
                fonts.Add((bold, color));
            }
        }
        var borders = new List<(XlsxCellBorder? Left, XlsxCellBorder? Right, XlsxCellBorder? Top, XlsxCellBorder? Bottom)>();
        var bordersElement = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "borders");
        if (bordersElement is not null)
        {
            foreach (var border in bordersElement.Elements().Where(e => e.Name.LocalName == "border"))
            {
                borders.Add((ReadBorderSide(border, "left"), ReadBorderSide(border, "right"), ReadBorderSide(border, "top"), ReadBorderSide(border, "bottom")));
            }
        }
        var customFormats = ReadCustomNumberFormats(document.Root);
        var cellXfs = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "cellXfs");
        if (cellXfs is null) return formats;
        foreach (var xf in cellXfs.Elements().Where(e => e.Name.LocalName == "xf"))
        {
            IReadOnlyList<double>? fill = null;
            var bold = false;
            IReadOnlyList<double>? textColor = null;
            XlsxCellBorder? borderLeft = null, borderRight = null, borderTop = null, borderBottom = null;
            // TryInt accepts a sign, so the >= 0 test is needed alongside the upper bound. An
            // out-of-range id leaves the fill unset instead of throwing.
            if (TryInt(Attr(xf, "fillId"), out var fillId) && fillId >= 0 && fillId < fills.Count)
            {
                fill = fills[fillId];
            }
            // A resolved fill may be null (no solid pattern); the font below can still style the cell.
            if (TryInt(Attr(xf, "fontId"), out var fontId) && fontId >= 0 && fontId < fonts.Count)
            {
                (bold, textColor) = fonts[fontId];
            }
            if (TryInt(Attr(xf, "borderId"), out var borderId) && borderId >= 0 && borderId < borders.Count)
            {
                (borderLeft, borderRight, borderTop, borderBottom) = borders[borderId];
            }
            string? numberFormat = null;
            // Id 0 and a missing or unparsable id leave NumberFormat null.
            if (TryInt(Attr(xf, "numFmtId"), out var formatId) && formatId != 0)
            {
                // A custom code wins over the built-in table for the same id. An empty custom code
                // falls through to BuiltinNumberFormat, which may still return null. Example:
                // numFmtId 14 with no <numFmt> → "mm-dd-yy".
                numberFormat = customFormats.TryGetValue(formatId, out var code) && code.Length > 0 ? code : BuiltinNumberFormat(formatId);
            }
            var alignment = xf.Elements().FirstOrDefault(e => e.Name.LocalName == "alignment");
            var horizontalAlign = ParseHorizontalAlign(alignment is null ? null : Attr(alignment, "horizontal"));
            var verticalAlign = ParseVerticalAlign(alignment is null ? null : Attr(alignment, "vertical"));
            // Appended for every xf, resolved or not, so the list index stays aligned with the
            // cell's s attribute and with dateStyles.
            formats.Add(new CellFormat(fill, bold, textColor, borderLeft, borderRight, borderTop, borderBottom, horizontalAlign, verticalAlign, numberFormat));
        }
        return formats;
    }

    // One <border> element's <left>/<right>/<top>/<bottom> side: the OOXML style tokens collapse to one of three
    // weights — "medium" and its dashed/dash-dot variants → Medium, "thick" → Thick, everything else → Thin — paired with
    // the side's color. A missing side (no element, or style="none") → null; a malformed RGB or missing color child →
    // a null color paired with that style (the edge is drawn at its weight, not dropped).
    private static XlsxCellBorder? ReadBorderSide(XElement border, string sideName)
    {
        var side = border.Elements().FirstOrDefault(e => e.Name.LocalName == sideName);
        var style = side is null ? null : Attr(side, "style");
        if (string.IsNullOrEmpty(style) || style == "none") return null;
        XlsxBorderStyle kind = style switch
        {
            "medium" or "mediumDashed" or "mediumDashDot" or "mediumDashDotDot" => XlsxBorderStyle.Medium,
            "thick" => XlsxBorderStyle.Thick,
            _ => XlsxBorderStyle.Thin
        };
        // side cannot be null here, because a non-empty style was only found on an existing side
        // element.
        var colorElement = side!.Elements().FirstOrDefault(e => e.Name.LocalName == "color");
        IReadOnlyList<double>? color = colorElement is null ? null : ParseRgb(Attr(colorElement, "rgb"));
        return new XlsxCellBorder(kind, color);
    }

    // 'left'/'center'/'centerContinuous'/'right' map onto XlsxHorizontalAlign; 'general'/'fill'/'justify'/'distributed'
    // and anything else → null (no override).
    private static XlsxHorizontalAlign? ParseHorizontalAlign(string? value)
    {
        return value switch
        {
            "left" => XlsxHorizontalAlign.Left,
            "center" or "centerContinuous" => XlsxHorizontalAlign.Center,
            "right" => XlsxHorizontalAlign.Right,
            _ => null
        };
    }

    private static XlsxVerticalAlign? ParseVerticalAlign(string? value)
    {
        return value switch
        {
            "top" => XlsxVerticalAlign.Top,
            "center" => XlsxVerticalAlign.Center,
            "bottom" => XlsxVerticalAlign.Bottom,
            _ => null
        };
    }

    // <fill> → solid-pattern fg color? else null: only <patternFill patternType="solid"> carries a fill color.
    private static IReadOnlyList<double>? ReadSolidFill(XElement fill)
    {
        var pattern = fill.Elements().FirstOrDefault(e => e.Name.LocalName == "patternFill");
        if (pattern is null || Attr(pattern, "patternType") != "solid") return null;
        var fg = pattern.Elements().FirstOrDefault(e => e.Name.LocalName == "fgColor");
        return fg is null ? null : ParseRgb(Attr(fg, "rgb"));
    }

    // "AARRGGBB" or "RRGGBB" → double[]{ r/255, g/255, b/255 }? else null: the alpha byte (first two chars) is dropped.
    private static IReadOnlyList<double>? ParseRgb(string? rgb)
    {
        if (rgb is null) return null;
        var hex = rgb.Trim();
        // Example: "FF4472C4" → "4472C4" → { 68/255, 114/255, 196/255 }. Input is trimmed first,
        // and a six-digit value is taken as is.
        if (hex.Length == 8) hex = hex[2..]; // drop AA
        if (hex.Length != 6 || !int.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            || !int.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            || !int.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return null;
        return [r / 255.0, g / 255.0, b / 255.0];
    }

    // <numFmts> → { id: formatCode }: the custom (164+/user-added) additions; the built-ins resolve through
    // BuiltinNumberFormat below.
    private static Dictionary<int, string> ReadCustomNumberFormats(XElement styleSheetRoot)
    {
        var result = new Dictionary<int, string>();
        var numFmts = styleSheetRoot.Elements().FirstOrDefault(e => e.Name.LocalName == "numFmts");
        if (numFmts is null) return result;
        foreach (var numFmt in numFmts.Elements().Where(e => e.Name.LocalName == "numFmt"))
        {
            if (TryInt(Attr(numFmt, "numFmtId"), out var id))
            {
                // A repeated numFmtId keeps the last entry. A missing formatCode is stored as
                // empty, which FormatIsDate reads as not a date and ReadCellFormats reads as
                // absent.
                result[id] = Attr(numFmt, "formatCode") ?? string.Empty;
            }
        }
        return result;
    }

    // A subset of the fixed OOXML built-in number-format table (numbers, percentages, fractions, dates, times, text).
    // Unknown ids → null.
    private static string? BuiltinNumberFormat(int id)
    {
        return id switch
        {
            1 => "0",
            2 => "0.00",
            3 => "#,##0",
            4 => "#,##0.00",
            9 => "0%",
            10 => "0.00%",
            11 => "0.00E+00",
            12 => "# ?/?",
            13 => "# ??/??",
            14 => "mm-dd-yy",
            15 => "d-mmm-yy",
            16 => "d-mmm",
            17 => "mmm-yy",
            18 => "h:mm AM/PM",
            19 => "h:mm:ss AM/PM",
            20 => "h:mm",
            21 => "h:mm:ss",
            22 => "m/d/yy h:mm",
            37 => "#,##0 ;(#,##0)",
            38 => "#,##0 ;[Red](#,##0)",
            39 => "#,##0.00;(#,##0.00)",
            40 => "#,##0.00;[Red](#,##0.00)",
            45 => "mm:ss",
            46 => "[h]:mm:ss",
            47 => "mmss.0",
            48 => "##0.0E+0",
            49 => "@",
            _ => null
        };
    }

    // Whether a format-code string displays as a date/time (vs a number or text): scans for a y/d/h/s code letter outside
    // double-quoted literals ("..."), backslash escapes (\x), and bracket directives ([hh], [Red], [$-409]).
    private static bool FormatIsDate(string formatCode)
    {
        if (string.IsNullOrEmpty(formatCode)) return false;
        var builder = new StringBuilder(formatCode.Length);
        var inQuote = false;
        var inBracket = false;
        for (var i = 0; i < formatCode.Length; i++)
        {
            var c = formatCode[i];
            // The quote test runs before the bracket test, so a '[' inside quotes opens no
            // directive and a '"' inside brackets opens no literal.
            if (inQuote) { if (c == '"') inQuote = false; continue; }
            if (inBracket) { if (c == ']') inBracket = false; continue; }
            if (c == '"') { inQuote = true; continue; }
            if (c == '[') { inBracket = true; continue; }
            // A backslash skips itself and the character after it; a trailing backslash simply
            // ends the loop.
            if (c == '\\') { i++; continue; }
            builder.Append(char.ToLowerInvariant(c));
        }
        var lower = builder.ToString();
        // Example: "[$-409]d-mmm-yy" → "d-mmm-yy" → date; 0.00"h" → "0.00" → not a date; "General"
        // contains none of the four letters. 'm' is not tested, so a code whose only code letters
        // are m's is not a date.
        return lower.Contains('y') || lower.Contains('d') || lower.Contains('h') || lower.Contains('s');
    }

    // xl/_rels/workbook.xml.rels: relationship id → resolved part path.
    private static Dictionary<string, string> ReadRelationships(ZipArchive archive)
    {
        // Grouping first lets a repeated Id keep its last entry; ToDictionary alone would throw on
        // the duplicate key.
        return OpcPaket.LiesBeziehungen(archive, "xl/_rels/workbook.xml.rels")
            .GroupBy(b => b.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().AufgeloestIn("xl"), StringComparer.Ordinal);
    }

    // xl/workbook.xml <sheets> ordered list → worksheet per <sheet>. Each worksheet gets its own cells, any merge ranges
    // found on the same part (mergeCells/mergeCell ref), and any data-validation dropdowns / conditional-fill rules.
    private static List<XlsxSheet> ReadSheets(ZipArchive archive, Dictionary<string, string> relationships, List<string> sharedStrings, List<bool> dateStyles, List<CellFormat> cellFormats, Dictionary<int, string> pivotCaches)
    {
        var sheets = new List<XlsxSheet>();
        var document = LoadXml(archive, "xl/workbook.xml");
        if (document?.Root is null) return sheets;
        var sheetsElement = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "sheets");
        if (sheetsElement is null) return sheets;
        foreach (var sheet in sheetsElement.Elements().Where(e => e.Name.LocalName == "sheet"))
        {
            var name = Attr(sheet, "name") ?? string.Empty;
            // Matched by local name only, so the relationship id is found whatever prefix its
            // namespace uses.
            var relId = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (relId is null || !relationships.TryGetValue(relId, out var entryName))
            {
                // A sheet whose relationship does not resolve is still added, empty, so the list
                // keeps the order and count of <sheets>.
                sheets.Add(new XlsxSheet(name, Array.Empty<XlsxCell>(), Array.Empty<XlsxMergedRange>(), null, null));
                continue;
            }
            sheets.Add(ReadSheet(archive, entryName, name, sharedStrings, dateStyles, cellFormats, relationships, pivotCaches));
        }
        return sheets;
    }

    /// <summary>
    /// One worksheet part → XlsxSheet. A missing or unparsable part gives an empty sheet under the
    /// given name rather than failing. Cells, merges and rule lists each skip their own malformed
    /// entries.
    /// </summary>
    private static XlsxSheet ReadSheet(ZipArchive archive, string entryName, string name, List<string> sharedStrings, List<bool> dateStyles, List<CellFormat> cellFormats, Dictionary<string, string> workbookRelationships, Dictionary<int, string> pivotCaches)
    {
        var document = LoadXml(archive, entryName);
        if (document?.Root is null) return new XlsxSheet(name, Array.Empty<XlsxCell>(), Array.Empty<XlsxMergedRange>(), null, null);
        var cells = new List<XlsxCell>();
        var rowHeights = new Dictionary<int, double>();
        var sheetData = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "sheetData");
        if (sheetData is not null)
        {
            var currentRow = 0;
            foreach (var row in sheetData.Elements().Where(e => e.Name.LocalName == "row"))
            {
                // A row without a usable r continues from the previous one: r=3, then two rows
                // without r → 3, 4, 5. A first row without r becomes 1.
                currentRow = TryInt(Attr(row, "r"), out int r) ? r : currentRow + 1;
                var customHeight = Attr(row, "customHeight") is "1" or "true";
                // Heights are kept only for customHeight rows with a positive ht; other rows get
                // no entry.
                if (customHeight && double.TryParse(Attr(row, "ht"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ht) && ht > 0)
                {
                    rowHeights[currentRow] = ht;
                }
                foreach (var c in row.Elements().Where(e => e.Name.LocalName == "c"))
                {
                    // currentRow is passed only as a fallback for cells whose own reference
                    // carries no row.
                    var cell = ReadCell(c, currentRow, sharedStrings, dateStyles, cellFormats);
                    if (cell is not null) cells.Add(cell);
                }
            }
        }
        var merges = new List<XlsxMergedRange>();
        var mergeCells = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "mergeCells");
        if (mergeCells is not null)
        {
            foreach (var mergeCell in mergeCells.Elements().Where(e => e.Name.LocalName == "mergeCell"))
            {
                var range = ParseMergeRange(Attr(mergeCell, "ref"));
                if (range is not null) merges.Add(range);
            }
        }
        var validations = ReadDataValidations(document.Root);
        var conditionalRules = ReadConditionalRules(document.Root);
        var (frozenRows, frozenColumns) = ReadFrozenPane(document.Root);
        var autoFilterElement = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "autoFilter");
        var autoFilterRange = autoFilterElement is null ? null : Attr(autoFilterElement, "ref");
        var headerFooter = ReadHeaderFooter(document.Root);
        var protection = ReadSheetProtection(document.Root);
        // Protected is derived from the presence of <sheetProtection>, so Protected and Protection
        // always agree.
        return new XlsxSheet(name, cells, merges, validations, conditionalRules)
        {
            ColumnWidths = ReadColumnWidths(document.Root),
            RowHeights = rowHeights,
            Protected = protection is not null,
            Protection = protection,
            OddHeader = headerFooter.OddHeader,
            OddFooter = headerFooter.OddFooter,
            EvenHeader = headerFooter.EvenHeader,
            EvenFooter = headerFooter.EvenFooter,
            FirstHeader = headerFooter.FirstHeader,
            FirstFooter = headerFooter.FirstFooter,
            DifferentOddEven = headerFooter.DifferentOddEven,
            DifferentFirst = headerFooter.DifferentFirst,
            FrozenRows = frozenRows,
            FrozenColumns = frozenColumns,
            AutoFilterRange = string.IsNullOrEmpty(autoFilterRange) ? null : autoFilterRange,
            Images = ReadImages(archive, entryName, document.Root),
            Charts = ReadCharts(archive, entryName, document.Root),
            PivotTables = ReadPivotTables(archive, entryName, workbookRelationships, pivotCaches),
            ColorScaleRules = ReadColorScaleRules(document.Root),
            DataBarRules = ReadDataBarRules(document.Root),
            IconSetRules = ReadIconSetRules(document.Root)
        };
    }

    // <cols><col min max width customWidth="1"/></cols> → one Dictionary entry per included column (span limited by
    // MaxColumnSpan): a sheet with no <cols> → an empty dictionary (callers fall back to their own default), this is
    // purely an override map. width is in Excel's character units; only columns with customWidth="1" count as an
    // explicit override.
    private static Dictionary<int, double> ReadColumnWidths(XElement worksheet)
    {
        var widths = new Dictionary<int, double>();
        var cols = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "cols");
        if (cols is null) return widths;
        foreach (var col in cols.Elements().Where(e => e.Name.LocalName == "col"))
        {
            if (Attr(col, "customWidth") is "1" or "true"
                && double.TryParse(Attr(col, "width"), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width > 0
                && TryInt(Attr(col, "min"), out int min))
            {
                // A missing max makes the element cover the single column min.
                int max = TryInt(Attr(col, "max"), out int maxValue) ? maxValue : min;
                // The span is capped at min + MaxColumnSpan inclusive: min=1, max=16384 → columns
                // 1..1025. A min below 1 starts at 1, and a max below min adds nothing. A later
                // <col> overwrites an earlier one for the same column.
                for (int c = Math.Max(1, min); c <= Math.Min(max, min + MaxColumnSpan); c++)
                {
                    widths[c] = width;
                }
            }
        }
        return widths;
    }

    // worksheet <headerFooter> element: oddHeader/oddFooter/evenHeader/evenFooter/firstHeader/firstFooter as raw code
    // strings (the source's own "&C..." token text, not decoded), plus the two Different*-flag attributes. A sheet
    // without the element → a record with every field null/false.
    private static XlsxHeaderFooter ReadHeaderFooter(XElement worksheet)
    {
        var hf = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "headerFooter");
        if (hf is null) return new XlsxHeaderFooter();
        // Empty element text becomes null, the same as an absent element.
        string? Child(string name) => hf.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value is { Length: > 0 } v ? v : null;
        var diffOddEven = Attr(hf, "differentOddEven");
        var diffFirst = Attr(hf, "differentFirst");
        return new XlsxHeaderFooter
        {
            OddHeader = Child("oddHeader"),
            OddFooter = Child("oddFooter"),
            EvenHeader = Child("evenHeader"),
            EvenFooter = Child("evenFooter"),
            FirstHeader = Child("firstHeader"),
            FirstFooter = Child("firstFooter"),
            DifferentOddEven = diffOddEven is "1" or "true",
            DifferentFirst = diffFirst is "1" or "true"
        };
    }

    // worksheet <sheetProtection> element: every attribute name → value; a sheet without the element → null
    // (Protected = false). The password hash is kept as written, not decoded.
    private static IReadOnlyDictionary<string, string>? ReadSheetProtection(XElement worksheet)
    {
        var protection = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "sheetProtection");
        if (protection is null) return null;
        var attrs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var attr in protection.Attributes())
        {
            // Namespace declarations are skipped and keys are local names, so two attributes
            // sharing a local name in different namespaces collapse to the last one.
            if (!attr.IsNamespaceDeclaration) attrs[attr.Name.LocalName] = attr.Value;
        }
        return attrs;
    }

    // xl/workbook.xml <pivotCaches>: cacheId → relationship id whose Target is the pivotCacheDefinition part (resolved
    // through workbookRelationships). Missing list → an empty dictionary (no pivot table resolves).
    private static Dictionary<int, string> ReadPivotCaches(ZipArchive archive)
    {
        var caches = new Dictionary<int, string>();
        var document = LoadXml(archive, "xl/workbook.xml");
        var list = document?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "pivotCaches");
        if (list is null) return caches;
        foreach (var entry in list.Elements().Where(e => e.Name.LocalName == "pivotCache"))
        {
            // Matched by local name so the relationship id is found whatever its prefix; a
            // repeated cacheId keeps the last entry.
            var rid = entry.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (TryInt(Attr(entry, "cacheId"), out int cacheId) && rid is { Length: > 0 })
            {
                caches[cacheId] = rid;
            }
        }
        return caches;
    }

    // All pivot tables anchored to a worksheet: the worksheet part's relationships whose target names a pivotTable part,
    // parsed through the chained pivot cache for the source range/columns, rows/cols field lists, and data-field
    // aggregates. An unresolvable/malformed definition or a cache without a worksheetSource is skipped.
    private static List<XlsxPivotTable> ReadPivotTables(ZipArchive archive, string sheetEntry, Dictionary<string, string> workbookRelationships, Dictionary<int, string> pivotCaches)
    {
        var tables = new List<XlsxPivotTable>();
        var partRels = ReadPartRelationships(archive, sheetEntry);
        foreach (var (_, target) in partRels)
        {
            // Ordinal, case-sensitive substring match on the raw target; the sheet's other
            // relationships are passed over.
            if (!target.Contains("pivotTable", StringComparison.Ordinal)) continue;
            var partPath = ResolveRelative(sheetEntry, target);
            var document = LoadXml(archive, partPath);
            if (document?.Root is null) continue;
            var pivot = ParsePivotTable(archive, document.Root, workbookRelationships, pivotCaches);
            if (pivot is not null) tables.Add(pivot);
        }
        return tables;
    }

    // One pivot table definition: follows <pivotTableDefinition cacheId="...">'s cacheId through the workbook's
    // <pivotCaches> + workbookRelationships to the cacheDefinition part (cacheFields' names + worksheetSource ref/sheet),
    // then reads rowFields/colFields (each <field x="N"/> indexing into cacheFields) and dataFields (fld index +
    // subtotal aggregate). A missing cache link, a cacheDefinition with no worksheetSource, or an empty cacheField list
    // → null.
    private static XlsxPivotTable? ParsePivotTable(ZipArchive archive, XElement pivotTableDefinition, Dictionary<string, string> workbookRelationships, Dictionary<int, string> pivotCaches)
    {
        if (!TryInt(Attr(pivotTableDefinition, "cacheId"), out int cacheId)
            || !pivotCaches.TryGetValue(cacheId, out var cacheRid)
            || !workbookRelationships.TryGetValue(cacheRid, out var cacheEntry))
        {
            return null;
        }
        var cacheDocument = LoadXml(archive, cacheEntry);
        if (cacheDocument?.Root is null) return null;
        // Searched at any depth below the root, not only among its direct children.
        var worksheetSource = cacheDocument.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "worksheetSource");
        var range = worksheetSource is null ? null : Attr(worksheetSource, "ref");
        var sheetName = worksheetSource is null ? null : Attr(worksheetSource, "sheet");
        // Both ref and sheet are required; a source lacking either yields no pivot table.
        if (range is not { Length: > 0 } || sheetName is not { Length: > 0 }) return null;
        var cacheFields = cacheDocument.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "cacheFields");
        // A cacheField without a name keeps its slot as an empty string, so the x and fld indexes
        // below still point at the right field.
        List<string> fieldNames = cacheFields is null
            ? new List<string>()
            : cacheFields.Elements().Where(e => e.Name.LocalName == "cacheField").Select(e => Attr(e, "name") ?? string.Empty).ToList();
        if (fieldNames.Count == 0) return null;
        var rowFields = ReadPivotFieldNames(pivotTableDefinition, "rowFields", fieldNames);
        var columnFields = ReadPivotFieldNames(pivotTableDefinition, "colFields", fieldNames);
        var dataFields = ReadPivotDataFields(pivotTableDefinition, fieldNames);
        var location = pivotTableDefinition.Elements().FirstOrDefault(e => e.Name.LocalName == "location");
        var locationRef = location is null ? null : Attr(location, "ref");
        return new XlsxPivotTable(range, sheetName, rowFields, columnFields, dataFields)
        {
            Location = locationRef is { Length: > 0 } ? locationRef : null
        };
    }

    // rowFields/colFields container → the cacheField names each <field x="N"/> resolves to (negative or out-of-range
    // indexes, such as the data-axis sentinel, name no source column and are skipped).
    private static List<string> ReadPivotFieldNames(XElement pivotTableDefinition, string containerName, List<string> fieldNames)
    {
        var container = pivotTableDefinition.Elements().FirstOrDefault(e => e.Name.LocalName == containerName);
        if (container is null) return new List<string>();
        var names = new List<string>();
        foreach (var field in container.Elements().Where(e => e.Name.LocalName == "field"))
        {
            if (TryInt(Attr(field, "x"), out int x) && x >= 0 && x < fieldNames.Count)
            {
                names.Add(fieldNames[x]);
            }
        }
        return names;
    }

    // <dataFields> → (source field name, aggregate kind): each <dataField fld="N" subtotal="..."> indexes cacheFields; the
    // subtotal token collapses to sum/count/average, anything else falls back to sum.
    private static List<XlsxPivotDataField> ReadPivotDataFields(XElement pivotTableDefinition, List<string> fieldNames)
    {
        var dataFields = pivotTableDefinition.Elements().FirstOrDefault(e => e.Name.LocalName == "dataFields");
        if (dataFields is null) return new List<XlsxPivotDataField>();
        var fields = new List<XlsxPivotDataField>();
        foreach (var dataField in dataFields.Elements().Where(e => e.Name.LocalName == "dataField"))
        {
            if (!TryInt(Attr(dataField, "fld"), out int fld) || fld < 0 || fld >= fieldNames.Count) continue;
            // An absent subtotal also maps to "sum", as do tokens such as "max" or "min".
            var subtotal = Attr(dataField, "subtotal") switch
            {
                "sum" => "sum",
                "count" or "countNums" => "count",
                "average" => "average",
                _ => "sum"
            };
            fields.Add(new XlsxPivotDataField(fieldNames[fld], subtotal));
        }
        return fields;
    }

    // Every chart anchored to a worksheet: the sheet's <drawing r:id> → its drawing part's chart references (each r:id a
    // chart relationship) → each chart part (c:chartSpace) parsed for its plot type, series values, and categories.
    // A chart part that is missing or fails to parse is skipped.
    private static List<XlsxChart> ReadCharts(ZipArchive archive, string sheetEntry, XElement worksheet)
    {
        var charts = new List<XlsxChart>();
        string? drawingRid = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "drawing")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
        if (drawingRid is null) return charts;
        var partRelationships = ReadPartRelationships(archive, sheetEntry);
        if (!partRelationships.TryGetValue(drawingRid, out var drawingTarget)) return charts;
        var drawingPath = ResolveRelative(sheetEntry, drawingTarget);
        var drawingDocument = LoadXml(archive, drawingPath);
        if (drawingDocument?.Root is null) return charts;
        var drawingRelationships = ReadPartRelationships(archive, drawingPath);
        foreach (var frame in drawingDocument.Root.Descendants().Where(e => e.Name.LocalName == "chart"))
        {
            var chartRid = frame.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (chartRid is null || !drawingRelationships.TryGetValue(chartRid, out var chartTarget)) continue;
            var chartPath = ResolveRelative(drawingPath, chartTarget);
            var chartDocument = LoadXml(archive, chartPath);
            if (chartDocument?.Root is null) continue;
            var parsed = ParseChart(chartDocument.Root);
            if (parsed is not null) charts.Add(parsed);
        }
        return charts;
    }

    // One c:chartSpace → its recognized plot element (bar/line/pie/area/scatter/doughnut) and series. Category charts
    // take the first series' categories; scatter series use c:xVal/c:yVal, the first series' x values becoming the
    // categories. Each series keeps its source formula references. No recognized plot element → null.
    private static XlsxChart? ParseChart(XElement chartSpace)
    {
        XElement root = chartSpace;
        var plotNames = new List<string>();
        plotNames.AddRange(ChartPlotNames.Select(p => p.Name));
        var drawing = DrawingMlChartReader.Read(root, plotNames);
        if (drawing is null) return null;
        // First throws if the reader's PlotElement is not one of the names passed in. plotNames is
        // built from ChartPlotNames, so every name in that table must map to an XlsxChartType
        // here.
        var plot = ChartPlotNames.First(p => p.Name == drawing.PlotElement);
        var series = new List<XlsxChartSeries>();
        var categories = new List<string>();
        string? sourceCategories = null;
        foreach (var drawingSeries in drawing.Series)
        {
            if (plot.Type == XlsxChartType.Scatter)
            {
                series.Add(new XlsxChartSeries(drawingSeries.Name, ParseNumbers(drawingSeries.YValues)) { NameRef = QuellBezug(drawingSeries.Element, "tx"), ValuesRef = QuellBezug(drawingSeries.Element, "yVal") });
                // ??= keeps the first non-null reference, so a later series supplies it only when
                // earlier ones had none. The category list is filled independently, from the first
                // series whose values yield any.
                sourceCategories ??= QuellBezug(drawingSeries.Element, "xVal");
                if (categories.Count == 0)
                {
                    // "R" gives round-trip text independent of culture, so 0.1 → "0.1".
                    categories.AddRange(ParseNumbers(drawingSeries.XValues).Select(v => v.ToString("R", CultureInfo.InvariantCulture))!);
                }
                continue;
            }
            series.Add(new XlsxChartSeries(drawingSeries.Name, ParseNumbers(drawingSeries.Values))
            {
                NameRef = QuellBezug(drawingSeries.Element, "tx"),
                ValuesRef = QuellBezug(drawingSeries.Element, "val")
            });
            sourceCategories ??= QuellBezug(drawingSeries.Element, "cat");
            // Categories come from the first series that has any; later series' categories are
            // ignored.
            if (categories.Count == 0) categories.AddRange(drawingSeries.Categories);
        }
        return new XlsxChart(plot.Type, series, categories)
        {
            CategoriesRef = sourceCategories,
            Frame = DrawingMlChartBuilder.Build(chartSpace, DrawingMlTheme.Office).Chart
        };
    }

    // The named child (c:tx/c:cat/c:val/c:xVal/c:yVal) of a series element: the first c:f formula text among its
    // descendants; absent child or empty formula → null.
    private static string? QuellBezug(XElement? ser, string child)
    {
        var element = ser?.Elements().FirstOrDefault(e => e.Name.LocalName == child);
        var formula = element?.Descendants().FirstOrDefault(e => e.Name.LocalName == "f")?.Value;
        return string.IsNullOrWhiteSpace(formula) ? null : formula;
    }

    // Text values → doubles; values that do not parse are dropped.
    private static List<double> ParseNumbers(IReadOnlyList<string> raw)
    {
        // Positions are not kept: "1", "x", "3" → [1, 3], so a series can come out shorter than
        // its categories.
        return raw.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new double?(d) : null)
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
    }

    // A drawing part's xdr:pic images: the sheet's <drawing r:id> → the drawing part → each <pic>'s <a:blip r:embed> →
    // that image part bytes → the anchor's column/row (xdr:twoCellAnchor/xdr:oneCellAnchor → xdr:from col/row, 0-based).
    private static List<XlsxImage> ReadImages(ZipArchive archive, string sheetEntry, XElement worksheet)
    {
        var images = new List<XlsxImage>();
        string? drawingRid = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "drawing")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
        if (drawingRid is null) return images;
        var partRelationships = ReadPartRelationships(archive, sheetEntry);
        if (!partRelationships.TryGetValue(drawingRid, out var drawingTarget)) return images;
        var drawingPath = ResolveRelative(sheetEntry, drawingTarget);
        var drawingDocument = LoadXml(archive, drawingPath);
        if (drawingDocument?.Root is null) return images;
        var drawingRelationships = ReadPartRelationships(archive, drawingPath);
        foreach (var pic in drawingDocument.Root.Descendants().Where(e => e.Name.LocalName == "pic"))
        {
            var blip = pic.Descendants().FirstOrDefault(e => e.Name.LocalName == "blip");
            var embedRid = blip?.Attributes().FirstOrDefault(a => a.Name.LocalName == "embed")?.Value;
            if (embedRid is null || !drawingRelationships.TryGetValue(embedRid, out var mediaTarget)) continue;
            // A missing or unreadable image part drops only this picture.
            var bytes = ReadBytes(archive, ResolveRelative(drawingPath, mediaTarget));
            if (bytes is null) continue;
            // An absoluteAnchor has no <from>, so its image lands at row 0, column 0. The same
            // happens with any anchor whose col or row text does not parse.
            var anchor = pic.Ancestors().FirstOrDefault(e => e.Name.LocalName is "twoCellAnchor" or "oneCellAnchor" or "absoluteAnchor");
            var from = anchor?.Elements().FirstOrDefault(e => e.Name.LocalName == "from");
            int column = TryInt(from?.Elements().FirstOrDefault(e => e.Name.LocalName == "col")?.Value, out int c) ? c : 0;
            int row = TryInt(from?.Elements().FirstOrDefault(e => e.Name.LocalName == "row")?.Value, out int r) ? r : 0;
            // XlsxImage takes row before column.
            images.Add(new XlsxImage(bytes, row, column));
        }
        return images;
    }

    // xl/worksheets/_rels/sheetN.xml.rels (or drawings/_rels/drawingN.xml.rels) → relationship id → raw target path, as
    // written (not pre-resolved — the caller calls ResolveRelative once it knows its own base directory).
    private static Dictionary<string, string> ReadPartRelationships(ZipArchive archive, string partPath)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        int slash = partPath.LastIndexOf('/');
        string dir = slash >= 0 ? partPath[..slash] : string.Empty;
        string name = slash >= 0 ? partPath[(slash + 1)..] : partPath;
        // Example: "xl/worksheets/sheet1.xml" → "xl/worksheets/_rels/sheet1.xml.rels"; a path
        // without '/' → "_rels/<name>.rels".
        string relsPath = (dir.Length > 0 ? dir + "/" : string.Empty) + "_rels/" + name + ".rels";
        var document = LoadXml(archive, relsPath);
        if (document?.Root is null) return result;
        foreach (var relationship in document.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
        {
            var id = Attr(relationship, "Id");
            var target = Attr(relationship, "Target");
            if (id is { Length: > 0 } && target is { Length: > 0 })
            {
                // A repeated Id keeps the last target; entries lacking Id or Target are ignored.
                result[id] = target;
            }
        }
        return result;
    }

    // OPC relative-reference resolution: a leading '/' makes the target root-relative (stripped, base ignored);
    // otherwise resolve against partPath's own directory — '..' pops a segment, '.' and empty segments are skipped
    // (a '..' that would go above the root is discarded).
    private static string ResolveRelative(string partPath, string target)
    {
        if (target.StartsWith('/'))
        {
            // Example: "/xl/media/image1.png" → "xl/media/image1.png", whatever the base part.
            return target.TrimStart('/');
        }
        int slash = partPath.LastIndexOf('/');
        string dir = slash >= 0 ? partPath[..slash] : string.Empty;
        var segments = new List<string>(dir.Length > 0 ? dir.Split('/') : Array.Empty<string>());
        foreach (var part in target.Split('/'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..")
            {
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(part);
        }
        // Example: base "xl/worksheets/sheet1.xml", target "../drawings/drawing1.xml" →
        // "xl/drawings/drawing1.xml".
        return string.Join('/', segments);
    }

    private static byte[]? ReadBytes(ZipArchive archive, string entryName)
    {
        var entry = archive.GetEntry(entryName);
        if (entry is null) return null;
        // The whole entry is copied into memory. A read or decompression failure returns null, so
        // the caller skips the image rather than failing the workbook.
        try { using var stream = entry.Open(); using var ms = new MemoryStream(); stream.CopyTo(ms); return ms.ToArray(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException) { return null; }
    }

    // xl/workbook.xml's <definedNames>: every <definedName> with a name and non-blank formula → (name, trimmed formula
    // text), in document order.
    private static List<XlsxDefinedName> ReadDefinedNames(ZipArchive archive)
    {
        var names = new List<XlsxDefinedName>();
        var document = LoadXml(archive, "xl/workbook.xml");
        var definedNames = document?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "definedNames");
        if (definedNames is null) return names;
        foreach (var definedName in definedNames.Elements().Where(e => e.Name.LocalName == "definedName"))
        {
            // Value concatenates all text below the element. Only name and formula are read, so
            // one name defined at two scopes yields two entries.
            var formula = definedName.Value;
            if (Attr(definedName, "name") is { Length: > 0 } name && !string.IsNullOrWhiteSpace(formula))
            {
                names.Add(new XlsxDefinedName(name, formula.Trim()));
            }
        }
        return names;
    }

    // The first <sheetView>'s <pane>: state="frozen"/"frozenSplit"'s ySplit (frozen rows count) / xSplit (frozen columns
    // count). Anything else (a non-frozen window layout, or no pane element at all) → (0, 0).
    private static (int Rows, int Columns) ReadFrozenPane(XElement worksheet)
    {
        var sheetViews = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "sheetViews");
        var view = sheetViews?.Elements().FirstOrDefault(e => e.Name.LocalName == "sheetView");
        var pane = view?.Elements().FirstOrDefault(e => e.Name.LocalName == "pane");
        if (pane is null) return (0, 0);
        var state = Attr(pane, "state");
        if (state != "frozen" && state != "frozenSplit") return (0, 0);
        var rows = TryInt(Attr(pane, "ySplit"), out int y) ? y : 0;
        var columns = TryInt(Attr(pane, "xSplit"), out int x) ? x : 0;
        // Negative splits clamp to 0; a fractional or missing split fails TryInt and also gives 0.
        return (Math.Max(0, rows), Math.Max(0, columns));
    }

    // worksheet <dataValidations> → one XlsxDataValidation per usable <dataValidation> element: type="list" carries its
    // allowed values in formula1 as a comma-list (surrounding quotes are stripped); type="whole"/"decimal"/"date"/
    // "textLength" carries its bounds in formula1/formula2 and the comparison operator in its own attribute (missing or
    // unknown → Between); anything else, or a bounds rule without formula1, is skipped. Formula text is read from the
    // <formula1>/<formula2> child elements.
    private static List<XlsxDataValidation> ReadDataValidations(XElement worksheet)
    {
        var validations = new List<XlsxDataValidation>();
        var container = worksheet.Elements().FirstOrDefault(e => e.Name.LocalName == "dataValidations");
        if (container is null) return validations;
        foreach (var dv in container.Elements().Where(e => e.Name.LocalName == "dataValidation"))
        {
            var sqref = Attr(dv, "sqref");
            // A validation without sqref has no target cells and is dropped.
            if (sqref is null || sqref.Length == 0) continue;
            var typeName = Attr(dv, "type");
            if (typeName == "list")
            {
                var formula = (ValidationFormula(dv, "formula1") ?? string.Empty).Trim();
                if (formula.Length >= 2 && formula[0] == '"' && formula[^1] == '"')
                {
                    formula = formula[1..^1];
                }
                // Example: formula1 "Yes,No, Maybe", quotes included → ["Yes", "No", "Maybe"]. An
                // unquoted formula, such as a range reference, is split as it stands. An empty
                // formula still adds a list validation with no values.
                List<string> allowed = formula.Length == 0 ? new() : formula.Split(',').Select(v => v.Trim()).ToList();
                // List validations carry no bounds; Between is only a placeholder operator.
                validations.Add(new XlsxDataValidation(sqref, allowed, XlsxValidationType.List, XlsxConditionalOperator.Between, null, null));
                continue;
            }
            // A missing type, or one such as "custom" or "time", is not recognized by
            // TryValidationType and the element is skipped.
            if (!TryValidationType(typeName, out XlsxValidationType type)) continue;
            var formula1 = ValidationFormula(dv, "formula1");
            if (string.IsNullOrEmpty(formula1)) continue;
            var formula2 = ValidationFormula(dv, "formula2");
            var op = TryConditionalOperator(Attr(dv, "operator"), out XlsxConditionalOperator o) ? o : XlsxConditionalOperator.Between;
            validations.Add(new XlsxDataValidation(sqref, Array.Empty<string>(), type, op, formula1, string.IsNullOrEmpty(formula2) ? null : formula2));
        }
        return validations;
    }

    // <dataValidation>'s <formula1>/<formula2> child element (direct child, else any descendant) → its text, else null
    // when absent.
    private static string? ValidationFormula(XElement dv, string name)
    {
        var formulaElement = dv.Elements().FirstOrDefault(e => e.Name.LocalName == name)
            ?? dv.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        return formulaElement?.Value;
    }

    private static bool TryValidationType(string? name, out XlsxValidationType type)
    {
        type = name switch
        {
            "whole" => XlsxValidationType.Whole,
            "decimal" => XlsxValidationType.Decimal,
            "date" => XlsxValidationType.Date,
            "textLength" => XlsxValidationType.TextLength,
            _ => (XlsxValidationType)(-1)
        };
        // (-1) marks "not recognized"; the test holds only while no XlsxValidationType member is
        // negative.
        return (int)type >= 0;
    }

    // worksheet <conditionalFormatting sqref="..."> → one XlsxConditionalRule per cfRule with type="cellIs" and a
    // recognized operator (greaterThan/lessThan/equal/...) whose formula children carry a usable numeric threshold:
    // between pairs formula[0]/formula[1] as inclusive min/max; every other operator uses formula[0] alone.
    private static List<XlsxConditionalRule> ReadConditionalRules(XElement worksheet)
    {
        var rules = new List<XlsxConditionalRule>();
        foreach (var cf in worksheet.Elements().Where(e => e.Name.LocalName == "conditionalFormatting"))
        {
            var sqref = Attr(cf, "sqref");
            if (sqref is null || sqref.Length == 0) continue;
            foreach (var rule in cf.Elements().Where(e => e.Name.LocalName == "cfRule"))
            {
                if (Attr(rule, "type") != "cellIs") continue;
                if (!TryConditionalOperator(Attr(rule, "operator"), out XlsxConditionalOperator op)) continue;
                List<XElement> formulas = rule.Elements().Where(e => e.Name.LocalName == "formula").ToList();
                // The threshold must parse as a plain number; a formula holding a cell reference
                // or an expression drops the rule.
                if (formulas.Count == 0 || !double.TryParse(formulas[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lowerBound)) continue;
                double? upperBound = null;
                // Between without a second parseable formula keeps a null upper bound; other
                // operators ignore any second formula.
                if (op == XlsxConditionalOperator.Between && formulas.Count >= 2 && double.TryParse(formulas[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double upper))
                {
                    upperBound = upper;
                }
                rules.Add(new XlsxConditionalRule(sqref, op, lowerBound, upperBound));
            }
        }
        return rules;
    }

    private static bool TryConditionalOperator(string? name, out XlsxConditionalOperator op)
    {
        op = name switch
        {
            "greaterThan" => XlsxConditionalOperator.GreaterThan,
            "lessThan" => XlsxConditionalOperator.LessThan,
            "equal" => XlsxConditionalOperator.Equal,
            "notEqual" => XlsxConditionalOperator.NotEqual,
            "greaterThanOrEqual" => XlsxConditionalOperator.GreaterThanOrEqual,
            "lessThanOrEqual" => XlsxConditionalOperator.LessThanOrEqual,
            "between" => XlsxConditionalOperator.Between,
            _ => (XlsxConditionalOperator)(-1)
        };
        // (-1) marks "not recognized"; the test holds only while no XlsxConditionalOperator member
        // is negative.
        return (int)op >= 0;
    }

    // worksheet <conditionalFormatting sqref="..."> holding a cfRule type="colorScale" (two- or three-color gradient):
    // each cfRule → one XlsxColorScaleRule with its RGB anchors. A rule with fewer than two resolvable colors (or no
    // colorScale element at all) is skipped.
    private static List<XlsxColorScaleRule> ReadColorScaleRules(XElement worksheet)
    {
        var rules = new List<XlsxColorScaleRule>();
        foreach (var cf in worksheet.Elements().Where(e => e.Name.LocalName == "conditionalFormatting"))
        {
            var sqref = Attr(cf, "sqref");
            if (sqref is null || sqref.Length == 0) continue;
            foreach (var rule in cf.Elements().Where(e => e.Name.LocalName == "cfRule" && Attr(e, "type") == "colorScale"))
            {
                var scale = rule.Elements().FirstOrDefault(e => e.Name.LocalName == "colorScale");
                var colors = scale is null
                    ? null
                    : scale.Elements()
                        .Where(e => e.Name.LocalName == "color")
                        .Select(e => ParseArgb(Attr(e, "rgb")))
                        .Where(c => c is not null)
                        .Select(c => c!)
                        .ToList();
                // No <colorScale> child gives an empty list, so neither count branch matches and
                // the rule is skipped.
                if (colors is null) colors = new List<IReadOnlyList<double>>();
                if (colors.Count == 2)
                {
                    // The constructor takes (min, max, mid); a two-color scale passes null for
                    // mid.
                    rules.Add(new XlsxColorScaleRule(sqref, colors[0], colors[1], null));
                }
                else if (colors.Count >= 3)
                {
                    // Three-color: colors[0]=min, colors[1]=mid, colors[2]=max; only the RGB anchors are kept, not the
                    // cfvo breakpoints.
                    rules.Add(new XlsxColorScaleRule(sqref, colors[0], colors[2], colors[1]));
                }
            }
        }
        return rules;
    }

    // worksheet <conditionalFormatting sqref="..."> holding a cfRule type="dataBar": each cfRule → one XlsxDataBarRule
    // carrying its single <color rgb> (solid bar fill); a rule without a usable color is skipped.
    private static List<XlsxDataBarRule> ReadDataBarRules(XElement worksheet)
    {
        var rules = new List<XlsxDataBarRule>();
        foreach (var cf in worksheet.Elements().Where(e => e.Name.LocalName == "conditionalFormatting"))
        {
            var sqref = Attr(cf, "sqref");
            if (sqref is null || sqref.Length == 0) continue;
            foreach (var rule in cf.Elements().Where(e => e.Name.LocalName == "cfRule" && Attr(e, "type") == "dataBar"))
            {
                var dataBar = rule.Elements().FirstOrDefault(e => e.Name.LocalName == "dataBar");
                var color = dataBar?.Elements().FirstOrDefault(e => e.Name.LocalName == "color");
                var bar = color is null ? null : ParseArgb(Attr(color, "rgb"));
                if (bar is not null)
                {
                    rules.Add(new XlsxDataBarRule(sqref, bar));
                }
            }
        }
        return rules;
    }

    // worksheet <conditionalFormatting sqref="..."> holding a cfRule type="iconSet": each cfRule → one XlsxIconSetRule
    // carrying its <iconSet iconSet="3Arrows"|"3TrafficLights1"|...> token, stored verbatim; a missing token is skipped.
    private static List<XlsxIconSetRule> ReadIconSetRules(XElement worksheet)
    {
        var rules = new List<XlsxIconSetRule>();
        foreach (var cf in worksheet.Elements().Where(e => e.Name.LocalName == "conditionalFormatting"))
        {
            var sqref = Attr(cf, "sqref");
            if (sqref is null || sqref.Length == 0) continue;
            foreach (var rule in cf.Elements().Where(e => e.Name.LocalName == "cfRule" && Attr(e, "type") == "iconSet"))
            {
                var iconSet = rule.Elements().FirstOrDefault(e => e.Name.LocalName == "iconSet");
                var token = iconSet is null ? null : Attr(iconSet, "iconSet");
                if (!string.IsNullOrEmpty(token))
                {
                    rules.Add(new XlsxIconSetRule(sqref, token));
                }
            }
        }
        return rules;
    }

    // Conditional-formatting color "AARRGGBB", e.g. "FFC6EFCE" → { 198/255, 239/255, 206/255 }? else null: exactly eight
    // hex digits are required and the alpha byte is dropped.
    private static IReadOnlyList<double>? ParseArgb(string? hex)
    {
        // No trimming and no six-digit form: anything but exactly eight characters is rejected.
        if (hex is null || hex.Length != 8
            || !int.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r)
            || !int.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g)
            || !int.TryParse(hex.AsSpan(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
        {
            return null;
        }
        return [r / 255.0, g / 255.0, b / 255.0];
    }

    // <c> cell XML → XlsxCell: r="A1" ref; optional style index s="N" → cellXfs index; t type ("s" shared-string index,
    // "inlineStr" <is> text, "str"/"n" plain value, "e" error text, "b" "1"/"0" boolean, "d" explicit date text, absent = "n"); a <f>
    // formula element's own text → XlsxCell.Formula (not evaluated).
    private static XlsxCell? ReadCell(XElement c, int fallbackRow, List<string> sharedStrings, List<bool> dateStyles, List<CellFormat> cellFormats)
    {
        var cell = ReadCellCore(c, fallbackRow, sharedStrings, dateStyles);
        if (cell is null) return null;
        // An <f> with empty text leaves Formula unset.
        var formula = c.Elements().FirstOrDefault(e => e.Name.LocalName == "f")?.Value;
        if (!string.IsNullOrEmpty(formula))
        {
            cell = cell with { Formula = formula };
        }
        // An s outside cellFormats leaves the cell unstyled. A resolved format sets every styling
        // property, null values included.
        if (TryInt(Attr(c, "s"), out var styleIndex) && styleIndex >= 0 && styleIndex < cellFormats.Count)
        {
            var format = cellFormats[styleIndex];
            return cell with
            {
                Background = format.Fill,
                Bold = format.Bold,
                TextColor = format.TextColor,
                BorderLeft = format.BorderLeft,
                BorderRight = format.BorderRight,
                BorderTop = format.BorderTop,
                BorderBottom = format.BorderBottom,
                HorizontalAlign = format.HorizontalAlign,
                VerticalAlign = format.VerticalAlign,
                NumberFormat = format.NumberFormat
            };
        }
        return cell;
    }

    // <c r="A1" t="..." s="..."> <v>|<is><t> → XlsxCell (raw, unstyled — ReadCell adds the resolved CellFormat
    // afterwards).
    private static XlsxCell? ReadCellCore(XElement c, int fallbackRow, List<string> sharedStrings, List<bool> dateStyles)
    {
        if (!TryParseCellRef(Attr(c, "r"), out int row, out int column)) return null;
        // A ref with letters but no digits (r="C") parses with row 0, and such a cell takes its
        // row from the enclosing <row>.
        if (row <= 0) row = fallbackRow;
        var type = Attr(c, "t") ?? "n";
        var value = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value;
        switch (type)
        {
            case "s":
                // A missing, non-numeric or out-of-range shared-string index drops the cell
                // entirely.
                return value is not null && TryInt(value, out int index) && index >= 0 && index < sharedStrings.Count
                    ? new XlsxCell(row, column, sharedStrings[index], XlsxCellType.Text)
                    : null;
            case "inlineStr":
                var inline = c.Elements().FirstOrDefault(e => e.Name.LocalName == "is");
                var text = inline is null ? string.Empty : string.Concat(inline.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
                // Without an <is> child the cell is still kept, with empty text.
                return new XlsxCell(row, column, text, XlsxCellType.Text);
            case "str":
            case "e":
                // An error value such as #DIV/0! is kept as its text.
                return new XlsxCell(row, column, value ?? string.Empty, XlsxCellType.Text);
            case "b":
                // Only "1" reads as true; any other value, absence included, yields "false".
                var boolish = value == "1" ? "true" : "false";
                return new XlsxCell(row, column, boolish, XlsxCellType.Bool);
            case "d":
                // An empty t="d" value drops the cell. Other text is kept verbatim, not
                // reformatted like serial dates.
                return value is null || value.Length == 0 ? null : new XlsxCell(row, column, value, XlsxCellType.Date);
            default:
                // "n" (or absent) — numeric; if the cell's style resolves to a date-display number format and the raw
                // value is a plain serial double, the cell holds a date (serial + style format is the date's encoding).
                // A formula without a cached value is kept as an empty cell that carries it.
                if (value is null || value.Length == 0)
                    return c.Elements().Any(e => e.Name.LocalName == "f" && e.Value.Length > 0) ? new XlsxCell(row, column, string.Empty, XlsxCellType.Empty) : null;
                // A date-styled value that does not parse as a double stays a Number cell with its
                // raw text.
                if (IsDateStyled(c, dateStyles) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial))
                {
                    return new XlsxCell(row, column, FormatSerialDate(serial), XlsxCellType.Date);
                }
                return new XlsxCell(row, column, value, XlsxCellType.Number);
        }
    }

    private static bool IsDateStyled(XElement c, List<bool> dateStyles)
    {
        // Reads the same s index as ReadCell; an absent or out-of-range s means not a date.
        return TryInt(Attr(c, "s"), out int index) && index >= 0 && index < dateStyles.Count && dateStyles[index];
    }

    // Excel's serial date counted from Dec 30 1899 (serial 0) — the fractional part carries the time of day, so
    // "yyyy-MM-dd" when exactly midnight, "yyyy-MM-dd HH:mm:ss" otherwise.
    private static string FormatSerialDate(double serial)
    {
        // A serial outside the range DateTime can hold makes AddDays throw
        // ArgumentOutOfRangeException. That is an ArgumentException, so Read's filter catches it
        // and the whole workbook comes back empty, not just this cell. Serial 1 → "1899-12-31";
        // serial 1.5 → "1899-12-31 12:00:00".
        var date = ExcelEpoch.AddDays(serial);
        return date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    // "B2:D4" → XlsxMergedRange { FirstRow 2, LastRow 4, FirstColumn 2, LastColumn 4 }; null on any malformed ref.
    private static XlsxMergedRange? ParseMergeRange(string? reference)
    {
        if (reference is null || reference.Length == 0) return null;
        var parts = reference.Split(':');
        if (parts.Length != 2 || !TryParseCellRef(parts[0], out int row1, out int column1) || !TryParseCellRef(parts[1], out int row2, out int column2) || row1 <= 0 || row2 <= 0 || column1 <= 0 || column2 <= 0) return null;
        // Corners are normalized, so "D4:B2" gives the same range as "B2:D4". Arguments go as
        // first row, first column, last row, last column.
        return new XlsxMergedRange(Math.Min(row1, row2), Math.Min(column1, column2), Math.Max(row1, row2), Math.Max(column1, column2));
    }

    // "A1"-style cell ref → 1-based column (Excel letter scheme base-26: AA=27) and 1-based row: letters first (case-folded
    // from then on), then a digit run; an absolute-ref '$' prefix is skipped at either position (r="$B$2" is valid).
    private static bool TryParseCellRef(string? reference, out int row, out int column)
    {
        row = 0; column = 0;
        if (reference is null || reference.Length == 0) return false;
        int i = 0;
        if (reference[i] == '$') i++;
        int letterStart = i;
        while (i < reference.Length && char.IsAsciiLetter(reference[i]))
        {
            // Example: "AB12" → column 1*26 + 2 = 28, row 12.
            column = column * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }
        if (i == letterStart) return false; // no column letters at all
        if (i < reference.Length && reference[i] == '$') i++;
        int digitStart = i;
        while (i < reference.Length && char.IsAsciiDigit(reference[i]))
        {
            row = row * 10 + (reference[i] - '0');
            i++;
        }
        // A ref with no digits is accepted with row 0. When digits are present they must give a
        // row above 0, so "A0" fails. Any character after the digit run fails too, as in "A1:B2".
        return i == reference.Length && (digitStart == i || row > 0);
    }

    // Loads one zip entry into an XDocument, or null on missing entry/malformed XML. DTD processing is prohibited, no
    // resolver is set, and entity expansion is capped via explicit XmlReaderSettings.
    private static XDocument? LoadXml(ZipArchive archive, string entryName)
    {
        var entry = archive.GetEntry(entryName);
        if (entry is null) return null;
        // MaxCharactersFromEntities caps how much text entity references may expand to. CloseInput
        // makes disposing the reader close the entry stream too.
        var settings = new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit, MaxCharactersFromEntities = 1024L, CloseInput = true };
        // A parse or read failure returns null, so to every caller a malformed part looks the same
        // as a missing one.
        try { using var stream = entry.Open(); using var reader = XmlReader.Create(stream, settings); return XDocument.Load(reader); }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or InvalidDataException or IOException or NotSupportedException) { return null; }
    }

    private static string? Attr(XElement element, string localName)
    {
        // Matches by local name in any namespace and returns the first such attribute.
        return element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
    }

    private static bool TryInt(string? text, out int value)
    {
        // NumberStyles.Integer accepts a sign and surrounding white space, so "-1" parses; callers
        // that index lists test for >= 0 themselves.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}

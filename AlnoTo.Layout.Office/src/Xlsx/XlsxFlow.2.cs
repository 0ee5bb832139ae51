/*
 * Turns a parsed workbook into a paginated flow document, writing the sheets one after another
 * with a page break between them. For each sheet it adds a heading, then either a placeholder
 * paragraph or a table built cell by cell, then the sheet's images, its charts floated to the
 * bottom, and any pivot tables it can recompute from source cells. Table building first indexes
 * cells by (row, column). The conditional-format helpers read that index to precompute
 * per-position highlight flags, color-scale fills, data bars and icon colors, and the cell builder
 * merges these with each cell's own styling. A single A1 reference parser serves both pivot source
 * ranges and conditional-format ranges.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Chart;
using AlnoTo.Layout.Shapes;
using AlnoTo.Layout.Table;
using AlnoTo.Layout.Text;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Converts an <see cref="XlsxWorkbook"/> into a paginated <see cref="FlowDocument"/>: a heading and one table per
/// sheet, with a page break between sheets. Cell merges, borders, alignment, images, chart objects, pivot tables
/// and conditional formatting are carried over.
/// </summary>
public static class XlsxFlow
{
    /// <summary>
    /// Point size used for every sheet cell and every pivot cell, headers included.
    /// </summary>
    private const double CellFontSize = 9;

    /// <summary>Horizontal page margins subtracted from the page width when sizing table columns.</summary>
    private const double HorizontalMargins = 112;

    /// <summary>Size of the per-cell colored icon marker drawn for <c>iconSet</c> conditional formatting.</summary>
    private const double IconDiameter = 6;

    /// <summary>Conditional-formatting highlight fill (light red), drawn over a cell whose rule matched.</summary>
    private static readonly double[] ConditionalHighlight = [1.0, 0.7803921568627451, 0.807843137254902];

    /// <summary>Colored icon fills, one per third of the icon set's value range.</summary>
    private static readonly double[] IconRed = [0.86, 0.15, 0.15], IconYellow = [0.93, 0.75, 0.13], IconGreen = [0.20, 0.65, 0.25];

    /// <summary>
    /// Builds a landscape A4 <see cref="FlowDocument"/> rendering <paramref name="workbook"/>'s sheets,
    /// optionally restricted to only the sheets named by <paramref name="sheets"/>.
    /// </summary>
    public static FlowDocument BuildFlow(XlsxWorkbook workbook, IReadOnlyList<string>? sheets = null)
    {
        // The same landscape page size is handed down to table sizing, so every column width is
        // derived from this width.
        var page = PageSize.A4.Landscape();
        var document = new FlowDocument(page);
        bool firstSheet = true;
        // Sheets come out in workbook order, even when the caller names them in a different order.
        foreach (var sheet in SelectSheets(workbook, sheets))
        {
            // The page break goes only between sheets, so the document never starts or ends with
            // an empty page.
            if (!firstSheet)
            {
                document.PageBreak();
            }

            firstSheet = false;
            AppendSheet(document, sheet, page, workbook);
        }

        return document;
    }

    /// <summary>
    /// Yields every sheet when no filter is given; otherwise it yields only the sheets whose names
    /// appear in the filter.
    /// </summary>
    private static IEnumerable<XlsxSheet> SelectSheets(XlsxWorkbook workbook, IReadOnlyList<string>? sheets)
    {
        if (sheets is null)
        {
            return workbook.Sheets;
        }

        // Matching is ordinal and case-sensitive. Requested names that match no sheet are ignored,
        // and a name listed twice collapses to one entry.
        var wanted = new HashSet<string>(sheets, StringComparer.Ordinal);
        return workbook.Sheets.Where(s => wanted.Contains(s.Name));
    }

    private static void AppendSheet(FlowDocument document, XlsxSheet sheet, PageSize page, XlsxWorkbook workbook)
    {
        // An unnamed sheet gets the literal heading "Tabelle" at level 2.
        document.Heading(sheet.Name.Length > 0 ? sheet.Name : "Tabelle", 2);

        // A sheet with no rows or no columns gets the "(leeres Blatt)" paragraph instead of a
        // table. This also keeps BuildTable from dividing the width by zero columns.
        if (sheet.RowCount == 0 || sheet.ColumnCount == 0)
        {
            document.Paragraph("(leeres Blatt)");
        }
        else
        {
            var table = BuildTable(sheet, page);
            document.Table(table);
        }

        foreach (var image in sheet.Images)
        {
            try
            {
                // Each image is placed in a fixed 150 by 150 box fitted to width, whatever the
                // source image's size.
                document.Image(image.Bytes, 150, 150, ImageFit.Width);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException)
            {
                // Unsupported image format (EMF, SVG, …) or a corrupt/empty payload skipped from the flow.
            }
        }

        // Charts are emitted after the table and images, so they float below the sheet's content.
        foreach (var chart in sheet.Charts)
        {
            // A chart parsed with its own frame is cloned; otherwise a frame is built from the parsed
            // series and categories. Either way it is floated to the bottom at a fixed size.
            ChartFrame frame = chart.Frame?.Clone() as ChartFrame
                ?? new ChartFrame(MapChartKind(chart.Type));
            // Every chart frame is forced to 320 by 200, replacing any size carried by a cloned
            // frame.
            frame.FrameSize = new Size(320, 200);
            // Series and categories are copied only into a freshly built frame; a cloned frame
            // keeps whatever data it already had.
            if (chart.Frame == null)
            {
                foreach (var series in chart.Series)
                {
                    frame.AddSeries(series.Name ?? string.Empty, series.Values);
                }

                foreach (var category in chart.Categories)
                {
                    frame.Categories.Add(category);
                }
            }

            // A chart ends up with no series when its parsed series list was empty, or when a
            // cloned frame carried none. Such a chart is dropped rather than floated.
            if (frame.Series.Count > 0)
            {
                document.FloatToBottom(frame);
            }
        }

        // Pivot tables come last and are rebuilt from source cells, not from any cached pivot
        // output.
        foreach (var pivot in sheet.PivotTables)
        {
            AppendPivotTable(document, workbook, sheet, pivot, page);
        }
    }

    /// <summary>
    /// Rebuilds a pivot table from its source range. It uses only the first row field and the first
    /// column field, plus every data field whose header exists in the range's first row. It returns
    /// early, adding nothing, when the range is unparsable, no fields resolve, or no data rows
    /// carry a row label.
    /// </summary>
    private static void AppendPivotTable(
        FlowDocument document,
        XlsxWorkbook workbook,
        XlsxSheet fallbackSheet,
        XlsxPivotTable pivot,
        PageSize page)
    {
        if (pivot.DataFields.Count == 0 || !TryParseRange(pivot.SourceRange, out int row1, out int col1, out int row2, out int col2))
        {
            return;
        }

        // The source sheet is matched by exact name. When no sheet matches, the pivot's own sheet
        // is used as the source.
        var source = workbook.Sheets.FirstOrDefault(s => s.Name == pivot.SourceSheet) ?? fallbackSheet;
        var byPosition = new Dictionary<(int, int), XlsxCell>();
        foreach (var cell in source.Cells)
        {
            byPosition[(cell.Row, cell.Column)] = cell;
        }

        // The first row of the source range is the header row. When two header cells share a text,
        // the later column wins.
        var headerToColumn = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int c = col1; c <= col2; c++)
        {
            if (byPosition.TryGetValue((row1, c), out var headerCell))
            {
                headerToColumn[headerCell.Value] = c;
            }
        }

        string? rowField = pivot.RowFields.FirstOrDefault();
        if (rowField is null || !headerToColumn.TryGetValue(rowField, out int rowCol))
        {
            return;
        }

        string? columnField = pivot.ColumnFields.FirstOrDefault();
        // A column field that is absent, or whose name matches no header, leaves colCol null, and
        // all data falls into one column group.
        int? colCol = columnField is not null && headerToColumn.TryGetValue(columnField, out int cc) ? cc : null;

        // Data fields whose names match no header are dropped. The rest keep the order in which
        // the pivot declares them.
        var dataSpecs = new List<(string Name, string Agg, int Col)>();
        foreach (var df in pivot.DataFields)
        {
            if (headerToColumn.TryGetValue(df.FieldName, out int dc))
            {
                dataSpecs.Add((df.FieldName, df.Aggregation, dc));
            }
        }

        if (dataSpecs.Count == 0)
        {
            return;
        }

        var rowLabels = new List<string>();
        var colLabels = new List<string>();
        var sums = new Dictionary<(string Row, string Col, string Field), double>();
        var counts = new Dictionary<(string Row, string Col, string Field), int>();
        // Data rows start right after the header row. A row with no cell in the row-field column
        // is skipped entirely.
        for (int r = row1 + 1; r <= row2; r++)
        {
            if (!byPosition.TryGetValue((r, rowCol), out var rowCell))
            {
                continue;
            }

            string key = rowCell.Value;
            // Labels are kept in order of first appearance, which becomes the output row order;
            // Contains gives the de-duplication.
            if (!rowLabels.Contains(key))
            {
                rowLabels.Add(key);
            }

            // "Werte" is the group key used when there is no column field. It is also used for a
            // row whose column-field cell is missing.
            string colKey = "Werte";
            if (colCol.HasValue)
            {
                if (byPosition.TryGetValue((r, colCol.Value), out var colCell))
                {
                    colKey = colCell.Value;
                }

                if (!colLabels.Contains(colKey))
                {
                    colLabels.Add(colKey);
                }
            }

            // Each value is parsed with invariant culture, and text that does not parse is
            // ignored. Example: a row label A with values 10 and 5 gives sum 15 and count 2.
            foreach (var (name, _, dc) in dataSpecs)
            {
                if (byPosition.TryGetValue((r, dc), out var v) && double.TryParse(v.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x))
                {
                    var cell = (key, colKey, name);
                    sums[cell] = sums.GetValueOrDefault(cell) + x;
                    counts[cell] = counts.GetValueOrDefault(cell) + 1;
                }
            }
        }

        if (rowLabels.Count == 0)
        {
            return;
        }

        // Without a column field, colLabels is still empty here, so a single "Werte" group is
        // added to produce one output column per data field.
        if (colCol is null)
        {
            colLabels.Add("Werte");
        }

        // Output columns are grouped by column label and then by data field. Two labels and three
        // fields give six value columns.
        var columns = new List<(string ColKey, string Field, string Agg)>();
        foreach (var colKey in colLabels)
        {
            foreach (var (name, agg, _) in dataSpecs)
            {
                columns.Add((colKey, name, agg));
            }
        }

        document.Heading("Pivot: " + rowField, 3);

        // The extra first column holds the row labels. Page width minus margins is split evenly
        // over all columns.
        int width = 1 + columns.Count;
        double cellWidth = Math.Max(1, page.WidthPoints - HorizontalMargins) / width;
        var pivotTable = new TableFrame([.. Enumerable.Repeat(cellWidth, width)])
        {
            BorderWidth = 0.5,
            HasHeader = true,
            HeaderBackground = [0.9],
        };

        var headerCells = new TableCell[width];
        headerCells[0] = TableCell.Text(rowField, new TextStyle(font: StandardFont.HelveticaBold, fontSize: CellFontSize));
        for (int i = 0; i < columns.Count; i++)
        {
            var (colKey, field, _) = columns[i];
            // With a column field, the header reads like "East · Sales", built from the group
            // label and the field name; without one, only the field name is shown.
            string label = colCol is null ? field : colKey + " · " + field;
            headerCells[i + 1] = TableCell.Text(label, new TextStyle(font: StandardFont.HelveticaBold, fontSize: CellFontSize));
        }

        pivotTable.AddRow(headerCells);

        foreach (var rowKey in rowLabels)
        {
            var row = new TableCell[width];
            row[0] = TableCell.Text(rowKey, new TextStyle(fontSize: CellFontSize));
            for (int i = 0; i < columns.Count; i++)
            {
                var (colKey, field, agg) = columns[i];
                var cell = (rowKey, colKey, field);
                string text = string.Empty;
                // A combination that never received a parsed number stays blank instead of showing
                // 0.
                if (sums.TryGetValue(cell, out double sum) && counts.TryGetValue(cell, out int count))
                {
                    // Any aggregation other than "average" or "count" is treated as a sum.
                    // Continuing the example above: average gives 7.5 and count gives 2.
                    double value = agg switch
                    {
                        "average" => sum / count,
                        "count" => count,
                        _ => sum,
                    };
                    // Format "0.##" keeps at most two decimals and drops trailing zeros, so 7.5
                    // prints as "7.5" and 15 as "15".
                    text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                }

                row[i + 1] = TableCell.Text(text, new TextStyle(fontSize: CellFontSize, alignment: TextAlignment.Right));
            }

            pivotTable.AddRow(row);
        }

        document.Table(pivotTable);
    }

    /// <summary>
    /// Parses an "A1:B2"-style range into 1-based corners, normalized so that row1 ≤ row2 and col1
    /// ≤ col2. Thus "C5:A1" gives rows 1 to 5 and columns 1 to 3. A single reference without a
    /// colon fails.
    /// </summary>
    private static bool TryParseRange(string range, out int row1, out int col1, out int row2, out int col2)
    {
        row1 = col1 = row2 = col2 = 0;
        var split = range.Split(':');
        if (split.Length != 2 || !TryCellRef(split[0], out row1, out col1) || !TryCellRef(split[1], out row2, out col2))
        {
            return false;
        }

        (row1, row2) = (Math.Min(row1, row2), Math.Max(row1, row2));
        (col1, col2) = (Math.Min(col1, col2), Math.Max(col1, col2));
        return true;
    }

    /// <summary>
    /// The chart kinds are narrowed to three: area and scatter draw as line charts, doughnut draws
    /// as pie, and any other type falls back to bar.
    /// </summary>
    private static ChartKind MapChartKind(XlsxChartType type) => type switch
    {
        XlsxChartType.Line => ChartKind.Line,
        XlsxChartType.Pie or XlsxChartType.Doughnut => ChartKind.Pie,
        XlsxChartType.Area => ChartKind.Line,
        XlsxChartType.Scatter => ChartKind.Line,
        _ => ChartKind.Bar,
    };

    /// <summary>
    /// Builds one table row for every sheet row from 1 to RowCount, and one column for every sheet
    /// column from 1 to ColumnCount. Positions with no parsed cell become empty cells. Merges are
    /// applied last, so they act on the complete grid.
    /// </summary>
    private static TableFrame BuildTable(XlsxSheet sheet, PageSize page)
    {
        int columns = sheet.ColumnCount;
        // With four columns, each one gets a quarter of the page width minus 112 points. Math.Max
        // keeps the width positive on very narrow pages.
        double cellWidth = Math.Max(1, page.WidthPoints - HorizontalMargins) / columns;
        var table = new TableFrame([.. Enumerable.Repeat(cellWidth, columns)])
        {
            BorderWidth = 0.5,
            HasHeader = sheet.RowCount > 1,
            HeaderBackground = [0.9],
        };

        var byPosition = new Dictionary<(int, int), XlsxCell>();
        foreach (var cell in sheet.Cells)
        {
            byPosition[(cell.Row, cell.Column)] = cell;
        }

        // All four conditional-format maps are computed once per sheet, before any cell is built.
        var highlights = EvaluateConditionalHighlights(sheet, byPosition);
        var colorScaleColors = ComputeColorScaleColors(sheet, byPosition);
        var dataBars = ComputeDataBars(sheet, byPosition);
        var iconColors = ComputeIconColors(sheet, byPosition);

        for (int r = 1; r <= sheet.RowCount; r++)
        {
            var row = new TableCell[columns];
            for (int c = 1; c <= columns; c++)
            {
                if (!byPosition.TryGetValue((r, c), out var cell))
                {
                    row[c - 1] = TableCell.Empty();
                    continue;
                }

                var position = (r, c);
                colorScaleColors.TryGetValue(position, out var scaleColor);
                dataBars.TryGetValue(position, out var dataBar);
                iconColors.TryGetValue(position, out var iconColor);
                row[c - 1] = BuildCell(cell, highlights.Contains(position), scaleColor, dataBar, iconColor);
            }

            table.AddRow(row);
        }

        ApplyMerges(table, sheet);
        return table;
    }

    /// <summary>
    /// Combines a cell's own formatting with the precomputed conditional-format results. A matched
    /// compare rule's highlight takes precedence over a color-scale fill, and that fill takes
    /// precedence over the cell's own background. An icon, when present, is placed before the text
    /// as a small filled circle.
    /// </summary>
    private static TableCell BuildCell(
        XlsxCell cell,
        bool highlighted = false,
        IReadOnlyList<double>? colorScale = null,
        (double Fraction, IReadOnlyList<double> Color) dataBar = default,
        IReadOnlyList<double>? iconColor = null)
    {
        TextAlignment alignment;
        if (cell.HorizontalAlign is { } explicitAlign)
        {
            alignment = MapHorizontalAlign(explicitAlign);
        }
        else
        {
            // No explicit alignment: spreadsheet convention puts numbers and dates right, text left.
            alignment = cell.Type is XlsxCellType.Number or XlsxCellType.Date
                ? TextAlignment.Right
                : TextAlignment.Left;
        }

        var style = new TextStyle(
            fontSize: CellFontSize,
            color: cell.TextColor,
            alignment: alignment,
            font: cell.Bold ? StandardFont.HelveticaBold : StandardFont.Helvetica);

        var label = new TextFrame(cell.Value, style);
        List<LayoutObject> content = [];
        if (iconColor is not null)
        {
            content.Add(new ShapeFrame(ShapeKind.Ellipse)
            {
                FrameSize = new Size(IconDiameter, IconDiameter),
                FillColor = iconColor
            });
        }

        content.Add(label);
        var tableCell = new TableCell([.. content])
        {
            Background = highlighted ? ConditionalHighlight : (colorScale ?? cell.Background),
        };
        // A default tuple has a null color, so only cells that a data-bar rule produced get a
        // gradient.
        if (dataBar.Color is { Count: > 0 })
        {
            tableCell.BackgroundGradient = BuildDataBarGradient(dataBar.Fraction, dataBar.Color);
        }
        tableCell.BorderLeft = ToLineStyle(cell.BorderLeft);
        tableCell.BorderRight = ToLineStyle(cell.BorderRight);
        tableCell.BorderTop = ToLineStyle(cell.BorderTop);
        tableCell.BorderBottom = ToLineStyle(cell.BorderBottom);
        if (cell.VerticalAlign is { } align)
        {
            tableCell.VerticalAlignment = align switch
            {
                XlsxVerticalAlign.Center => VerticalAlignment.Middle,
                XlsxVerticalAlign.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top,
            };
        }

        return tableCell;
    }

    private static TextAlignment MapHorizontalAlign(XlsxHorizontalAlign align) => align switch
    {
        XlsxHorizontalAlign.Center => TextAlignment.Center,
        XlsxHorizontalAlign.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>
    /// A missing border yields null. Medium maps to 1 point and thick to 2; every other style, thin
    /// or dashed for instance, is drawn at 0.5.
    /// </summary>
    private static TableLineStyle? ToLineStyle(XlsxCellBorder? border)
    {
        if (border is null)
        {
            return null;
        }

        double width = border.Style switch
        {
            XlsxBorderStyle.Medium => 1,
            XlsxBorderStyle.Thick => 2,
            _ => 0.5,
        };
        return new TableLineStyle(width, border.Color);
    }

    /// <summary>
    /// Builds a "bar fill" effect for a conditional-formatting data bar: the <paramref name="fraction"/> of the
    /// cell's width carries the bar color from the left edge, then a hard color stop switches to white for the
    /// remaining width — approximating the classic Excel in-cell bar look.
    /// </summary>
    private static FrameGradient BuildDataBarGradient(double fraction, IReadOnlyList<double> color)
    {
        // A fraction of 0.25 puts the two middle stops at 0.25, so the first quarter is colored
        // and the rest is white.
        double t = Math.Clamp(fraction, 0, 1);
        double[] white = [1, 1, 1];
        var stops = new List<ColorStop>
        {
            new ColorStop(0, color),
            new ColorStop(t, color),
            new ColorStop(t, white),
            new ColorStop(1, white),
        };
        // The gradient runs horizontally, from (0,0) to (1,0), in RGB.
        return FrameGradient.Linear(0, 0, 1, 0, Farbraum.Rgb, stops);
    }

    /// <summary>
    /// For every <c>colorScale</c> conditional-formatting rule, interpolates a fill color per numeric cell in the
    /// rule's range between the rule's endpoint (and optional midpoint) colors, normalized over that range's
    /// min…max value. Cells without a rule, or non-numeric cells, aren't included.
    /// </summary>
    private static Dictionary<(int Row, int Column), double[]> ComputeColorScaleColors(XlsxSheet sheet, Dictionary<(int, int), XlsxCell> byPosition)
    {
        var result = new Dictionary<(int, int), double[]>();
        foreach (var rule in sheet.ColorScaleRules)
        {
            // Only cells of number type whose text parses are counted. A rule whose range holds
            // none of them is skipped.
            var values = NumericValuesInRange(rule.SqRef, byPosition);
            if (values.Count == 0)
            {
                continue;
            }

            double min = values.Min(v => v.Value);
            // This value is the span (max minus min), not the maximum. For values 10, 20 and 30 it
            // is 20, so 20 maps to t = 0.5.
            double max = values.Max(v => v.Value) - min;
            foreach (var (position, value) in values)
            {
                // When all values are equal the span is 0, and every cell takes the minimum color.
                double t = max > 0 ? (value - min) / max : 0;
                // With a midpoint color, each half of the range is rescaled to 0 to 1. Thus t =
                // 0.5 gives exactly the midpoint color, and t = 0.75 lies halfway between the
                // midpoint and maximum colors. A later rule overwrites the color an earlier rule
                // gave the same cell.
                result[position] = (rule.MidColor != null)
                    ? (t <= 0.5 ? LerpColor(rule.MinColor, rule.MidColor, t * 2) : LerpColor(rule.MidColor, rule.MaxColor, (t - 0.5) * 2))
                    : LerpColor(rule.MinColor, rule.MaxColor, t);
            }
        }

        return result;
    }

    /// <summary>
    /// For every <c>dataBar</c> conditional-formatting rule, records each numeric cell's width fraction (its value
    /// over the range's max absolute value) together with the rule's bar color.
    /// </summary>
    private static Dictionary<(int Row, int Column), (double Fraction, IReadOnlyList<double> Color)> ComputeDataBars(XlsxSheet sheet, Dictionary<(int, int), XlsxCell> byPosition)
    {
        var result = new Dictionary<(int, int), (double, IReadOnlyList<double>)>();
        foreach (var rule in sheet.DataBarRules)
        {
            var values = NumericValuesInRange(rule.SqRef, byPosition);
            if (values.Count == 0)
            {
                continue;
            }

            // Scaling uses absolute values, so negative numbers draw as positive-length bars. For
            // values -4 and 2 the fractions are 1 and 0.5.
            double max = values.Max(v => Math.Abs(v.Value));
            // A range made only of zeros gets no bars at all.
            if (max <= 0)
            {
                continue;
            }

            foreach (var (position, value) in values)
            {
                result[position] = (Math.Clamp(Math.Abs(value) / max, 0, 1), rule.Color);
            }
        }

        return result;
    }

    /// <summary>
    /// For every <c>iconSet</c> conditional-formatting rule, classifies each numeric cell in the rule's range into
    /// one of three color bins relative to the range's min…max (red for the low third, yellow in the middle, green
    /// for the top third) — approximating an icon set without rendering actual glyphs.
    /// </summary>
    private static Dictionary<(int Row, int Column), double[]> ComputeIconColors(XlsxSheet sheet, Dictionary<(int, int), XlsxCell> byPosition)
    {
        var result = new Dictionary<(int, int), double[]>();
        foreach (var rule in sheet.IconSetRules)
        {
            var values = NumericValuesInRange(rule.SqRef, byPosition);
            if (values.Count == 0)
            {
                continue;
            }

            double min = values.Min(v => v.Value);
            double max = values.Max(v => v.Value) - min;
            foreach (var (position, value) in values)
            {
                double t = max > 0 ? (value - min) / max : 0;
                // Each third of the span maps to one color. For values 10, 20 and 30, the value 10
                // (t = 0) is red, 20 (t = 0.5) is yellow, and 30 (t = 1) is green. Equal values
                // all become red.
                result[position] = t < 1.0 / 3 ? IconRed : t < 2.0 / 3 ? IconYellow : IconGreen;
            }
        }

        return result;
    }

    /// <summary>Gathers every numeric cell whose position falls inside <paramref name="sqRef"/>'s range(s).</summary>
    private static List<((int Row, int Column) Position, double Value)> NumericValuesInRange(string sqRef, Dictionary<(int, int), XlsxCell> byPosition)
    {
        var result = new List<((int, int), double)>();
        // A position covered by two ranges in the list appears twice in the result.
        foreach (var position in ExpandSqRef(sqRef))
        {
            if (byPosition.TryGetValue(position, out var cell) && cell.Type == XlsxCellType.Number && double.TryParse(cell.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                result.Add((position, value));
            }
        }

        return result;
    }

    /// <summary>
    /// Interpolates componentwise and always returns three components. A component missing from
    /// either color counts as 0, and t is clamped, so out-of-range t gives an endpoint color.
    /// </summary>
    private static double[] LerpColor(IReadOnlyList<double> a, IReadOnlyList<double> b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        double C(int i) => a.Count > i ? a[i] : 0;
        double D(int i) => b.Count > i ? b[i] : 0;
        return [C(0) + (D(0) - C(0)) * t, C(1) + (D(1) - C(1)) * t, C(2) + (D(2) - C(2)) * t];
    }

    /// <summary>
    /// Returns the set of cell positions whose numeric value satisfies one of <paramref name="sheet"/>'s
    /// cell-compare conditional-formatting rules. Range-based rules (<c>colorScale</c>, <c>dataBar</c>,
    /// <c>iconSet</c>) are skipped here — see <see cref="ComputeColorScaleColors"/>, <see cref="ComputeDataBars"/>
    /// and <see cref="ComputeIconColors"/> instead.
    /// </summary>
    private static HashSet<(int Row, int Column)> EvaluateConditionalHighlights(XlsxSheet sheet, Dictionary<(int, int), XlsxCell> byPosition)
    {
        var highlights = new HashSet<(int, int)>();
        // A cell counts as highlighted if any rule matches. Since the result is a set, several
        // matching rules have the same effect as one.
        foreach (var rule in sheet.ConditionalRules)
        {
            foreach (var position in ExpandSqRef(rule.SqRef))
            {
                if (!byPosition.TryGetValue(position, out var cell))
                {
                    continue;
                }

                // Text, dates and unparsable values never match a compare rule, even when the
                // rule's range covers them.
                if (cell.Type != XlsxCellType.Number || !double.TryParse(cell.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                {
                    continue;
                }

                if (Matches(rule, value))
                {
                    highlights.Add(position);
                }
            }
        }

        return highlights;
    }

    private static bool Matches(XlsxConditionalRule rule, double value) => rule.Operator switch
    {
        XlsxConditionalOperator.GreaterThan => value > rule.Value,
        XlsxConditionalOperator.LessThan => value < rule.Value,
        XlsxConditionalOperator.Equal => value == rule.Value,
        XlsxConditionalOperator.NotEqual => value != rule.Value,
        XlsxConditionalOperator.GreaterThanOrEqual => value >= rule.Value,
        XlsxConditionalOperator.LessThanOrEqual => value <= rule.Value,
        XlsxConditionalOperator.Between => value >= Math.Min(rule.Value, rule.Value2 ?? rule.Value)
            && value <= Math.Max(rule.Value, rule.Value2 ?? rule.Value),
        _ => false,
    };

    /// <summary>Expands a space-separated list of <c>A1</c> ranges into every cell position they cover.</summary>
    private static IEnumerable<(int Row, int Column)> ExpandSqRef(string sqRef)
    {
        if (string.IsNullOrWhiteSpace(sqRef))
        {
            yield break;
        }

        // Each part may be a single cell like "B3" or a range like "B3:D9". Parts that fail to
        // parse are skipped without affecting the others.
        foreach (var part in sqRef.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.Split(':');
            if (!TryCellRef(split[0], out int row1, out int col1))
            {
                continue;
            }

            int row2 = row1, col2 = col1;
            // A part with three or more colon-separated pieces is read from its first two and the
            // rest is ignored.
            if (split.Length == 2 && !TryCellRef(split[1], out row2, out col2))
            {
                continue;
            }

            int minR = Math.Min(row1, row2), maxR = Math.Max(row1, row2);
            int minC = Math.Min(col1, col2), maxC = Math.Max(col1, col2);

            // Bound the expansion: a single huge range (e.g. "A1:XFD1048576") shouldn't be able
            // to enumerate millions of cells worth of conditional-formatting lookups.
            if ((long)(maxR - minR + 1) * (maxC - minC + 1) > 100_000)
            {
                continue;
            }

            for (int r = minR; r <= maxR; r++)
            {
                for (int c = minC; c <= maxC; c++)
                {
                    yield return (r, c);
                }
            }
        }
    }

    /// <summary>
    /// Reads letters as a base-26 column where A = 1, then digits as the row. "B3" gives column 2
    /// and row 3, and "AA10" gives column 27 and row 10. Letters are case-insensitive. Dollar
    /// signs, a trailing letter after the digits, or a missing row or column make the parse fail.
    /// </summary>
    private static bool TryCellRef(string reference, out int row, out int col)
    {
        row = col = 0;
        int i = 0;
        while (i < reference.Length && char.IsLetter(reference[i]))
        {
            col = col * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }

        while (i < reference.Length && char.IsDigit(reference[i]))
        {
            row = row * 10 + (reference[i] - '0');
            i++;
        }

        return i == reference.Length && row > 0 && col > 0;
    }

    private static void ApplyMerges(TableFrame table, XlsxSheet sheet)
    {
        foreach (var merge in sheet.MergedRanges)
        {
            // Merge coordinates are 1-based like the sheet, while table indices are 0-based.
            int top = merge.Row1 - 1;
            int left = merge.Column1 - 1;
            int bottom = merge.Row2 - 1;
            int right = merge.Column2 - 1;
            if (top < 0 || left < 0 || bottom >= table.RowCount || right >= table.ColumnWidths.Count)
            {
                continue; // range fell outside the grid built from the sheet's cells
            }

            try
            {
                table.MergeCells(top, left, bottom, right);
            }
            catch (ArgumentException)
            {
                // Invalid merge region for this grid (e.g. overlapping another merge): left unmerged.
            }
        }
    }
}

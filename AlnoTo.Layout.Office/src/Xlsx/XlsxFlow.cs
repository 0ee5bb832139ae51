/*
 * Converts a parsed workbook into a flow document in which each selected sheet becomes a heading
 * plus either a grid table or an empty-sheet note, followed by its images, charts and pivot
 * summaries. BuildFlow walks the sheets and hands each one to AddSheet, which calls BuildTable for
 * the grid and AddPivot once per pivot table. BuildTable indexes the cells by (row, column) once
 * and shares that index with the conditional-format helpers. Those helpers expand reference
 * strings through ResolveRange and TryParseReference and return per-address lookups that BuildCell
 * applies to each cell. Merged ranges are applied last, after every row exists in the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using Texte = AlnoTo.Layout.Office.Xlsx.XlsxFlowTexte;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Wandelt eine gelesene XLSX-Arbeitsmappe in ein <see cref="FlowDocument"/> - eine
/// tabellarische Ansicht der Daten samt bedingter Formatierung, Bildern,
/// Diagrammen und PivotTables.
/// </summary>
public static class XlsxFlow
{
    /// <summary>
    /// Subtracted from the page width before the remaining width is split evenly among columns,
    /// both in the sheet grid and in pivot tables.
    /// </summary>
    private const double SeitenRand = 112;
    private const double Schriftgroesse = 9;
    private const double IconGroesse = 6;
    /// <summary>
    /// Upper bound on the cells one space-separated part of a range may expand to; ResolveRange
    /// skips any larger part entirely.
    /// </summary>
    private const long MaxRangeCells = 100000;

    /// <summary>
    /// Fill for cells matched by a comparison rule; in BuildCell it wins over both a color-scale
    /// fill and the cell's own background.
    /// </summary>
    private static readonly double[] HighlightColor = new double[] { 1, 0.7803921568627451, 0.807843137254902 };

    /// <summary>
    /// Erstellt ein Flow-Dokument mit den Tabellenblaettern der Mappe. Jedes Blatt
    /// erhaelt eine Ueberschrift; vor jedem weiteren Blatt wird ein
    /// Seitenumbruch gesetzt. Die Spalten werden gleich breit verteilt, als
    /// Seitenformat dient A4 quer.
    /// </summary>
    /// <param name="workbook">Die gelesene Arbeitsmappe.</param>
    /// <param name="sheets">Nur diese Blattnamen darstellen; <c>null</c> stellt alle dar.</param>
    public static FlowDocument BuildFlow(XlsxWorkbook workbook, IReadOnlyList<string>? sheets = null)
    {
        // Tabellenseiten liegen quer.
        PageSize page = PageSize.A4.Landscape();
        // Every sheet shares this one page format, so AddSheet and BuildTable receive the same
        // page to size their columns.
        FlowDocument document = new FlowDocument(page);
        bool first = true;
        foreach (XlsxSheet sheet in Sheets(workbook, sheets))
        {
            // The break goes before every sheet except the first, so no blank page leads or trails
            // the document.
            if (!first)
            {
                document.PageBreak();
            }
            first = false;
            AddSheet(document, sheet, page, workbook);
        }

        return document;
    }

    /// <summary>Die darzustellenden Blaetter; ein <c>null</c>-Filter stellt alle dar.</summary>
    private static IEnumerable<XlsxSheet> Sheets(XlsxWorkbook workbook,
        IReadOnlyList<string>? sheets)
    {
        // A null filter keeps every sheet in workbook order; names in the filter that match no
        // sheet are silently ignored.
        if (sheets is null)
        {
            return workbook.Sheets;
        }

        // Filter als HashSet, damit jedes Blatt schnell abgeglichen wird.
        HashSet<string> onlyNamed = new HashSet<string>(sheets, StringComparer.Ordinal);
        // Matching is ordinal and therefore case-sensitive, and the output keeps the workbook
        // order rather than the filter order; duplicate filter names have no effect.
        return workbook.Sheets.Where(sheet => onlyNamed.Contains(sheet.Name));
    }

    /// <summary>Schreibt das Blatt als Ueberschrift und Tabelle, gefolgt von Bildern, Diagrammen und PivotTables.</summary>
    private static void AddSheet(FlowDocument document, XlsxSheet sheet, PageSize page,
        XlsxWorkbook workbook)
    {
        // A sheet with an empty name gets the placeholder heading text instead, so the heading is
        // never blank.
        document.Heading(sheet.Name.Length > 0
            ? sheet.Name
            : Texte.BlattOhneName, 2);
        // BuildTable divides the page width by the column count, so an empty sheet must never
        // reach it; it gets a note paragraph instead.
        if (sheet.RowCount == 0 || sheet.ColumnCount == 0)
        {
            document.Paragraph(Texte.LeeresBlatt);
        }
        else
        {
            document.Table(BuildTable(sheet, page));
        }

        foreach (XlsxImage image in sheet.Images)
        {
            // Only these three exception types are swallowed; any other failure from the image
            // call still propagates out of BuildFlow.
            try
            {
                document.Image(image.Bytes, 150, 150);
            }
            catch (Exception caught) when (caught is ArgumentException or
                                                    InvalidDataException or
                                                    NotSupportedException)
            {
                // Bild in nicht unterstuetztem Format wird uebersprungen.
            }
        }

        foreach (XlsxChart chart in sheet.Charts)
        {
            // If the embedded frame's clone is not a ChartFrame, a fresh frame of the mapped kind
            // is created; because the frame then exists but chart.Frame is not null, no series are
            // copied and the frame is skipped by the series check below.
            ChartFrame frame = chart.Frame?.Clone() as ChartFrame
                ?? new ChartFrame(MapChartKind(chart.Type));
            // The size is forced to 320 by 200 regardless of what an embedded frame carried.
            frame.FrameSize = new Size(320, 200);
            // Ohne eingebetteten Rahmen werden Reihen und Kategorien aus den
            // Diagrammdaten uebernommen.
            if (chart.Frame is null)
            {
                foreach (XlsxChartSeries series in chart.Series)
                {
                    // A series without a name is added with an empty name rather than being
                    // dropped.
                    frame.AddSeries(series.Name ?? string.Empty, series.Values);
                }

                foreach (string category in chart.Categories)
                {
                    frame.Categories.Add(category);
                }
            }

            // Charts without any series are not placed at all.
            if (frame.Series.Count > 0)
            {
                // Diagramm an den unteren Seitenrand setzen.
                document.FloatToBottom(frame);
            }
        }

        // PivotTables als eigene Tabellen unter dem Blatt.
        foreach (XlsxPivotTable pivot in sheet.PivotTables)
        {
            // Pivots run after images and charts, so their tables follow them in the document.
            AddPivot(document, workbook, sheet, pivot, page);
        }
    }

    /// <summary>
    /// Baut eine PivotTable im Home-Sheet auf. Wenn die Quelle ein anderes
    /// Sheet ist, nutzt der Helfer das passende Arbeitsblatt als Datenquelle.
    /// </summary>
    private static void AddPivot(FlowDocument document, XlsxWorkbook workbook, XlsxSheet homeSheet,
        XlsxPivotTable pivot, PageSize page)
    {
        // Without data fields or with a source range that is not exactly one "A1:B2"-style pair,
        // nothing is written for this pivot.
        if (pivot.DataFields.Count == 0 ||
            !TryParseRange(pivot.SourceRange, out int srcR0, out int srcC0, out int srcR1, out int srcC1))
        {
            return;
        }

        // The source sheet is looked up by exact name; when none matches, the pivot's own sheet
        // serves as the data source.
        XlsxSheet? sourceSheet = workbook.Sheets
            .FirstOrDefault(s => s.Name == pivot.SourceSheet) ?? homeSheet;

        // Positionsindex der Quelle.
        Dictionary<(int Row, int Column), XlsxCell> byPosition = new();
        foreach (XlsxCell cell in sourceSheet.Cells)
        {
            byPosition[(cell.Row, cell.Column)] = cell;
        }

        // Spalten der Feldnamen aus der ersten Zeile.
        Dictionary<string, int> byName = new(StringComparer.Ordinal);
        // The first row of the source range holds the field names; if two header cells share a
        // text, ordering by column makes the rightmost one win in byName.
        IEnumerable<XlsxCell> headerCells = byPosition.Values
            .Where(cell => cell.Row == srcR0 && cell.Column >= srcC0 && cell.Column <= srcC1)
            .OrderBy(cell => cell.Column);
        foreach (XlsxCell headerCell in headerCells)
        {
            byName[headerCell.Value] = headerCell.Column;
        }

        string? rowField = pivot.RowFields.FirstOrDefault();
        // Only the first row field is used; if it is missing or its name is not a header of the
        // source range, the pivot is skipped.
        if (rowField is null || !byName.TryGetValue(rowField, out int rowColumn))
        {
            return;
        }

        string? columnField = pivot.ColumnFields.FirstOrDefault();
        // Only the first column field is used, and it is optional; null here means all values go
        // into a single total column.
        int? columnColumn = columnField is not null && byName.TryGetValue(columnField, out int found)
            ? found
            : null;

        // Wertfelder, die tatsaechlich in der Quelle liegen.
        List<(string Name, string Aggregation, int Column)> dataFields = new();
        foreach (XlsxPivotDataField data in pivot.DataFields)
        {
            if (byName.TryGetValue(data.FieldName, out int column))
            {
                dataFields.Add((data.FieldName, data.Aggregation, column));
            }
        }

        // Data fields whose names are not found among the headers are dropped; if none remain, the
        // pivot is skipped.
        if (dataFields.Count == 0)
        {
            return;
        }

        // Werte je Zeile, Spalte und Wertfeld sammeln; ohne Spaltenfeld fallen
        // alle Werte in eine Gesamtspalte.
        List<string> rowKeys = new();
        List<string> columnKeys = new();
        // Sums and counts share one key of row value, column value and data-field name, so the
        // averaging branch below can divide one by the other.
        Dictionary<(string Row, string Column, string Name), double> accumulators = new();
        Dictionary<(string Row, string Column, string Name), int> counts = new();

        // Nur Zeilen, die in der Quelle tatsaechlich Zellen haben, in aufsteigender Folge.
        int[] sourceRows = byPosition.Keys
            .Select(position => position.Row)
            .Where(row => row > srcR0 && row <= srcR1)
            .Distinct()
            .Order()
            .ToArray();
        // Rows below the header are chosen if any cell in that sheet row exists, even outside the
        // range's columns; such rows are then filtered by the row-field lookup.
        foreach (int r in sourceRows)
        {
            // A source row with no cell under the row field contributes nothing, not even a row
            // key.
            if (!byPosition.TryGetValue((r, rowColumn), out XlsxCell? rowCell))
            {
                continue;
            }

            string rowKey = rowCell.Value;
            // Row keys keep the order in which they first appear, so the output rows follow the
            // source order rather than being sorted.
            if (!rowKeys.Contains(rowKey))
            {
                rowKeys.Add(rowKey);
            }

            string columnKey = Texte.Gesamt;
            if (columnColumn is { } c2
                && byPosition.TryGetValue((r, c2), out XlsxCell? columnCell))
            {
                // Each distinct value of the column field becomes its own column key, again in
                // order of first appearance.
                columnKey = columnCell.Value;
                if (!columnKeys.Contains(columnKey))
                {
                    columnKeys.Add(columnKey);
                }
            }
            else if (columnColumn is not null && !columnKeys.Contains(columnKey))
            {
                // With a column field present but no cell for it in this row, the row's values
                // fall under the total key, which then appears as one more column key.
                columnKeys.Add(columnKey);
            }

            foreach (var (name, _, column) in dataFields)
            {
                if (!byPosition.TryGetValue((r, column), out XlsxCell? dataCell))
                {
                    continue;
                }

                // Werte im invarianten Zahlenformat.
                if (!double.TryParse(dataCell.Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double number))
                {
                    continue;
                }

                var key = (rowKey, columnKey, name);
                // Example: rows North 10, South 5, North 20 give North a sum of 30 with count 2
                // and South a sum of 5 with count 1.
                accumulators[key] = accumulators.GetValueOrDefault(key) + number;
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }

        if (rowKeys.Count == 0)
        {
            return;
        }

        // Without a column field every value was stored under the total key, so that key is the
        // single column added here.
        if (columnColumn is null )
        {
            columnKeys.Add(Texte.Gesamt);
        }

        // Spaltenkombinationen fuer die Tabelle.
        List<(string ColumnKey, string Name, string Aggregation)> columnSets = new();
        foreach (string columnKey in columnKeys)
        {
            foreach (var (name, aggregation, _) in dataFields)
            {
                columnSets.Add((columnKey, name, aggregation));
            }
        }

        // Ueberschrift der PivotTable.
        document.Heading(Texte.PivotTitel + rowField, 3);

        // One leading column for the row keys plus one per column-key and data-field combination;
        // two column values and three data fields give seven columns.
        int columnCount = 1 + columnSets.Count;
        // The width is split evenly; with a page width of 842 points and five columns each column
        // gets 146 points.
        double columnWidth = Math.Max(1, page.WidthPoints - SeitenRand) / columnCount;
        double[] headers = new double[columnCount];
        Array.Fill(headers, columnWidth);
        TableFrame table = new TableFrame(headers)
        {
            BorderWidth = 0.5,
            HasHeader = true,
            HeaderBackground = new double[] { 0.9 }
        };
        TableCell[] header = new TableCell[columnCount];
        header[0] = TableCell.Text(rowField, new TextStyle(StandardFont.HelveticaBold,
            Schriftgroesse));
        for (int i = 0; i < columnSets.Count; i++)
        {
            var (columnKey, name, _) = columnSets[i];
            // Header text is just the field name without a column field, otherwise the column
            // value and field name joined by the separator text.
            string headerText = columnColumn is null
                ? name
                : columnKey + Texte.Trenner + name;
            header[i + 1] = TableCell.Text(headerText, new TextStyle(StandardFont.HelveticaBold,
                Schriftgroesse));
        }

        table.AddRow(header);

        foreach (string rowKey in rowKeys)
        {
            TableCell[] row = new TableCell[columnCount];
            row[0] = TableCell.Text(rowKey, new TextStyle(StandardFont.Helvetica, Schriftgroesse));
            for (int i = 0; i < columnSets.Count; i++)
            {
                var (columnKey, name, aggregation) = columnSets[i];
                var key = (rowKey, columnKey, name);
                string value = string.Empty;
                // A combination that received no numeric value stays an empty cell rather than
                // showing zero.
                if (accumulators.TryGetValue(key, out double sum)
                    && counts.TryGetValue(key, out int cnt))
                {
                    // The average aggregation divides the sum by the count (North above gives 15),
                    // the count aggregation shows the count, and every other aggregation shows the
                    // plain sum.
                    double result = aggregation == Texte.Mittelwert ? sum / cnt
                        : aggregation == Texte.Anzahl ? cnt
                        : sum;
                    // The invariant culture keeps the decimal separator independent of the
                    // machine's locale.
                    value = result.ToString(Texte.Zahlformat, CultureInfo.InvariantCulture);
                }

                row[i + 1] = TableCell.Text(value, new TextStyle(
                    StandardFont.Helvetica, Schriftgroesse, null, TextAlignment.Right));
            }

            table.AddRow(row);
        }

        document.Table(table);
    }

    /// <summary>
    /// Both references must parse for success; the result is normalized so that "C5:A1" yields
    /// r0=1, c0=1, r1=5, c1=3.
    /// </summary>
    private static bool TryParseRange(string range, out int r0, out int c0, out int r1, out int c1)
    {
        // Outputs are zeroed first so they hold defined values on every failure path.
        r1 = c1 = r0 = c0 = 0;
        string[] parts = range.Split(':');
        if (parts.Length != 2 || !TryParseReference(parts[0], out r0, out c0)
            || !TryParseReference(parts[1], out r1, out c1))
        {
            return false;
        }

        // Reihenfolge normalisieren.
        int tmpR0 = Math.Min(r0, r1);
        int tmpR1 = Math.Max(r0, r1);
        r0 = tmpR0;
        r1 = tmpR1;

        int tmpC0 = Math.Min(c0, c1);
        int tmpC1 = Math.Max(c0, c1);
        c0 = tmpC0;
        c1 = tmpC1;

        return true;
    }

    private static ChartKind MapChartKind(XlsxChartType type)
    {
        // Area and scatter charts fall back to lines, doughnuts to pies, and every type not listed
        // to bars.
        switch (type)
        {
            case XlsxChartType.Line:
                return ChartKind.Line;
            case XlsxChartType.Pie:
            case XlsxChartType.Doughnut:
                return ChartKind.Pie;
            case XlsxChartType.Area:
            case XlsxChartType.Scatter:
                return ChartKind.Line;
            default:
                return ChartKind.Bar;
        }
    }

    private static TableFrame BuildTable(XlsxSheet sheet, PageSize page)
    {
        // The caller ensures at least one column, so the width division below cannot divide by
        // zero.
        int columns = sheet.ColumnCount;
        double columnWidth = Math.Max(1, page.WidthPoints - SeitenRand) / columns;
        double[] headers = new double[columns];
        Array.Fill(headers, columnWidth);
        // The first row is styled as a header only when at least one data row follows it.
        TableFrame table = new TableFrame(headers)
        {
            BorderWidth = 0.5,
            HasHeader = sheet.RowCount > 1,
            HeaderBackground = new double[] { 0.9 }
        };

        // Index Koordinate zu Zelle fuer schnellen Zugriff pro Zelle.
        Dictionary<(int, int), XlsxCell> byPosition = new();
        foreach (XlsxCell cell in sheet.Cells)
        {
            byPosition[(cell.Row, cell.Column)] = cell;
        }

        // Bedingte Formatierung je Zelle vorberechnen.
        HashSet<(int Row, int Column)> matched = MatchedCells(sheet, byPosition);
        Dictionary<(int Row, int Column), double[]> colorScales = BuildColorScales(sheet, byPosition);
        Dictionary<(int Row, int Column), (double Fraction, IReadOnlyList<double> Color)> dataBars =
            BuildDataBars(sheet, byPosition);
        Dictionary<(int Row, int Column), double[]> iconCells = BuildIconCells(sheet, byPosition);

        // Rows and columns are 1-based as in the sheet; cells outside RowCount or ColumnCount are
        // not rendered.
        for (int r = 1; r <= sheet.RowCount; r++)
        {
            TableCell[] cells = new TableCell[columns];
            for (int c = 1; c <= columns; c++)
            {
                if (!byPosition.TryGetValue((r, c), out XlsxCell? cell))
                {
                    // Missing cells become empty table cells, so every row has exactly the
                    // declared number of columns, which MergeSpans relies on.
                    cells[c - 1] = TableCell.Empty();
                    continue;
                }

                (int, int) address = (r, c);
                // Each lookup leaves its value at null or default when the cell has no matching
                // rule, which BuildCell treats as absent.
                colorScales.TryGetValue(address, out double[]? colorScale);
                dataBars.TryGetValue(address, out var dataBar);
                iconCells.TryGetValue(address, out double[]? icon);

                cells[c - 1] = BuildCell(cell,
                    matched.Contains(address) ? true : false,
                    colorScale, dataBar, icon);
            }

            table.AddRow(cells);
        }

        // Merging must follow the row loop, because its bounds check uses the table's row count.
        MergeSpans(table, sheet);
        return table;
    }

    /// <summary>Baut eine Layout-Zelle aus einer XLSX-Zelle, samt Ausrichtung, Fett, Farben und Rahmen.</summary>
    private static TableCell BuildCell(XlsxCell cell, bool highlighted = false,
        IReadOnlyList<double>? colorScale = null,
        (double Fraction, IReadOnlyList<double>? Color) dataBar = default,
        IReadOnlyList<double>? iconColor = null)
    {
        // Ausrichtung: ausdrueckliche Vorgabe, sonst nach Zellentyp.
        TextAlignment alignment = cell.HorizontalAlign is { } h
            ? MapAlignment(h)
            : cell.Type == XlsxCellType.Number || cell.Type == XlsxCellType.Date
                ? TextAlignment.Right
                : TextAlignment.Left;
        TextStyle style = new TextStyle(
            cell.Bold ? StandardFont.HelveticaBold : StandardFont.Helvetica,
            Schriftgroesse,
            cell.TextColor,
            alignment);
        // Icon-Kaestchen vor dem Text.
        List<LayoutObject> cellObjects = new();
        // The square icon is placed before the text frame so it is drawn to the left of the value.
        if (iconColor is not null)
        {
            cellObjects.Add(new ShapeFrame(ShapeKind.Rectangle)
            {
                FrameSize = new Size(IconGroesse, IconGroesse), FillColor = iconColor
            });
        }

        cellObjects.Add(new TextFrame(cell.Value, style));
        TableCell result = new TableCell(cellObjects.ToArray())
        {
            Background = highlighted ? HighlightColor : colorScale ?? cell.Background
        };

        // Datenbalken als Hintergrundverlauf der Zelle.
        if (dataBar.Color is { Count: > 0 })
        {
            result.BackgroundGradient = BuildDataBarGradient(dataBar.Fraction, dataBar.Color);
        }

        result.BorderLeft = MapBorder(cell.BorderLeft);
        result.BorderRight = MapBorder(cell.BorderRight);
        result.BorderTop = MapBorder(cell.BorderTop);
        result.BorderBottom = MapBorder(cell.BorderBottom);
        if (cell.VerticalAlign is { } v)
        {
            // Any vertical alignment other than center or bottom maps to top.
            result.VerticalAlignment = v switch
            {
                XlsxVerticalAlign.Center => VerticalAlignment.Middle,
                XlsxVerticalAlign.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };
        }

        return result;
    }

    /// <summary>Arbeitsblatt-Ausrichtung auf die Layout-Text-Ausrichtung abgebildet.</summary>
    private static TextAlignment MapAlignment(XlsxHorizontalAlign align)
    {
        return align switch
        {
            XlsxHorizontalAlign.Center => TextAlignment.Center,
            XlsxHorizontalAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
    }

    /// <summary>Arbeitsblatt-Rahmenlinie auf die Layout-Rahmenlinie (als pt) abgebildet.</summary>
    private static TableLineStyle? MapBorder(XlsxCellBorder? border)
    {
        // A side without a border returns null, leaving that table cell side without an own line
        // style.
        if (border is null)
        {
            return null;
        }

        // Sichtbare Strichstaerke je nach Rahmenart.
        double width = border.Style switch
        {
            XlsxBorderStyle.Medium => 1,
            XlsxBorderStyle.Thick => 2,
            _ => 0.5
        };
        return new TableLineStyle(width, border.Color);
    }

    /// <summary>
    /// Datenbalken-Verlauf: ein von links bis zum Anteil gefuellter Streifen
    /// (<paramref name="color"/>), danach weiss.
    /// </summary>
    private static FrameGradient? BuildDataBarGradient(double fraction,
        IReadOnlyList<double> color)
    {
        // Two stops at the same split position give a hard edge: a fraction of 0.3 fills the first
        // 30 percent with the bar color and the rest white.
        double split = Math.Clamp(fraction, 0, 1);
        double[] white = new double[] { 1, 1, 1 };
        List<ColorStop> stops = new List<ColorStop>
        {
            new ColorStop(0, color),
            new ColorStop(split, color),
            new ColorStop(split, white),
            new ColorStop(1, white)
        };
        return FrameGradient.Linear(0, 0, 1, 0, Farbraum.Rgb, stops, true, true);
    }

    /// <summary>Farbskala je Zelle (zwei oder drei Farben), normiert auf Minimum und Maximum des Bereichs.</summary>
    private static Dictionary<(int Row, int Column), double[]> BuildColorScales(XlsxSheet sheet,
        Dictionary<(int, int), XlsxCell> byPosition)
    {
        Dictionary<(int Row, int Column), double[]> result = new Dictionary<(int, int), double[]>();
        foreach (XlsxColorScaleRule rule in sheet.ColorScaleRules)
        {
            List<((int Row, int Column) Address, double Value)> values =
                NumericValues(rule.SqRef, byPosition);
            // Rules whose range holds no numeric cell are skipped, so those cells keep their own
            // background.
            if (values.Count == 0)
            {
                continue;
            }

            double minValue = values.Min(v => v.Value);
            double maxValue = values.Max(v => v.Value);
            double range = maxValue - minValue;
            foreach ((var address, double value) in values)
            {
                // A range of zero (all values equal) gives fraction 0, so every cell gets the
                // minimum color.
                double fraction = range > 0 ? (value - minValue) / range : 0;
                // With values 10, 20 and 30 and a mid color, 20 has fraction 0.5 and gets exactly
                // the mid color, while 25 has 0.75 and lies halfway between mid and maximum; a
                // later rule overwrites an earlier one for the same cell.
                result[address] = rule.MidColor is null ? Mix3(rule.MinColor, rule.MaxColor, fraction)
                    : fraction <= 0.5
                        ? Mix3(rule.MinColor, rule.MidColor, fraction * 2)
                        : Mix3(rule.MidColor, rule.MaxColor, (fraction - 0.5) * 2);
            }
        }

        return result;
    }

    /// <summary>Datenbalken je Zelle, normiert auf den hoechsten Absolutwert im Bereich.</summary>
    private static Dictionary<(int Row, int Column), (double Fraction, IReadOnlyList<double> Color)>
        BuildDataBars(XlsxSheet sheet, Dictionary<(int, int), XlsxCell> byPosition)
    {
        Dictionary<(int Row, int Column), (double, IReadOnlyList<double>)> result =
            new Dictionary<(int, int), (double, IReadOnlyList<double>)>();
        foreach (XlsxDataBarRule rule in sheet.DataBarRules)
        {
            List<((int Row, int Column) Address, double Value)> values =
                NumericValues(rule.SqRef, byPosition);
            // Scaling uses the largest absolute value, so values -4, 2 and 8 give bar fractions
            // 0.5, 0.25 and 1.
            double maxMagnitude = values.Count == 0 ? 0 : values.Max(v => Math.Abs(v.Value));
            // When all values are zero or the range has none, the rule is skipped instead of
            // dividing by zero.
            if (maxMagnitude <= 0)
            {
                continue;
            }

            foreach ((var address, double value) in values)
            {
                result[address] = (Math.Clamp(Math.Abs(value) / maxMagnitude, 0, 1), rule.Color);
            }
        }

        return result;
    }

    /// <summary>Icon-Marker-Farbe je Zelle (rot/gelb/gruen), nach Drittel der Spannweite.</summary>
    private static Dictionary<(int Row, int Column), double[]> BuildIconCells(XlsxSheet sheet,
        Dictionary<(int, int), XlsxCell> byPosition)
    {
        double[] red = new double[] { 0.86, 0.15, 0.15 };
        double[] yellow = new double[] { 0.93, 0.75, 0.13 };
        double[] green = new double[] { 0.2, 0.65, 0.25 };
        Dictionary<(int Row, int Column), double[]> result = new Dictionary<(int, int), double[]>();
        foreach (XlsxIconSetRule rule in sheet.IconSetRules)
        {
            List<((int Row, int Column) Address, double Value)> values =
                NumericValues(rule.SqRef, byPosition);
            if (values.Count == 0)
            {
                continue;
            }

            // As with color scales, the fraction is relative to the minimum and maximum of the
            // rule's own range.
            double minValue = values.Min(v => v.Value);
            double maxValue = values.Max(v => v.Value);
            double range = maxValue - minValue;
            foreach ((var address, double value) in values)
            {
                double fraction = range > 0 ? (value - minValue) / range : 0;
                // Values 0, 5 and 10 give fractions 0, 0.5 and 1 and thus red, yellow and green;
                // equal values all give red.
                result[address] = fraction < 1.0 / 3.0 ? red : fraction < 2.0 / 3.0 ? yellow : green;
            }
        }

        return result;
    }

    /// <summary>Die numerischen Zellenwerte des Bereichs (Adresse und Wert).</summary>
    private static List<((int Row, int Column) Address, double Value)> NumericValues(string range,
        Dictionary<(int Row, int Column), XlsxCell> byPosition)
    {
        List<((int, int), double)> values = new List<((int, int), double)>();
        foreach (var address in ResolveRange(range))
        {
            // Only cells typed as numbers whose text parses in the invariant culture count; text
            // cells are left out even if they look numeric.
            if (byPosition.TryGetValue(address, out XlsxCell? cell)
                && cell.Type == XlsxCellType.Number
                && double.TryParse(cell.Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double number))
            {
                values.Add((address, number));
            }
        }

        return values;
    }

    /// <summary>Interpoliert linear zwischen zwei Farben (je drei Komponenten).</summary>
    private static double[] Mix3(IReadOnlyList<double> a, IReadOnlyList<double> b, double fraction)
    {
        // Clamping guards callers that pass fractions slightly outside 0 to 1.
        fraction = Math.Clamp(fraction, 0, 1);
        return new double[]
        {
            Component(0),
            Component(1),
            Component(2)
        };

        double Component(int i)
        {
            // A color with fewer than three components reads the missing ones as 0 instead of
            // failing.
            double x = a.Count > i ? a[i] : 0;
            double y = b.Count > i ? b[i] : 0;
            return x + ((y - x) * fraction);
        }
    }

    /// <summary>Die Zellen, auf die eine bedingte Formatierung trifft.</summary>
    private static HashSet<(int Row, int Column)> MatchedCells(XlsxSheet sheet,
        Dictionary<(int, int), XlsxCell> byPosition)
    {
        HashSet<(int, int)> result = new HashSet<(int, int)>();
        foreach (XlsxConditionalRule rule in sheet.ConditionalRules)
        {
            foreach ((int row, int column) in ResolveRange(rule.SqRef))
            {
                if (!byPosition.TryGetValue((row, column), out XlsxCell? cell)
                    || cell.Type != XlsxCellType.Number
                    || !double.TryParse(cell.Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double number))
                {
                    continue;
                }

                // The second value defaults to the first, so a between rule without a second bound
                // matches only that exact value.
                double compareTo = rule.Value2.GetValueOrDefault(rule.Value);
                bool match = rule.Operator switch
                {
                    XlsxConditionalOperator.GreaterThan => number > rule.Value,
                    XlsxConditionalOperator.GreaterThanOrEqual => number >= rule.Value,
                    XlsxConditionalOperator.LessThan => number < rule.Value,
                    XlsxConditionalOperator.LessThanOrEqual => number <= rule.Value,
                    XlsxConditionalOperator.Equal => number == rule.Value,
                    XlsxConditionalOperator.NotEqual => number != rule.Value,
                    XlsxConditionalOperator.Between => number >= Math.Min(rule.Value, compareTo)
                        && number <= Math.Max(rule.Value, compareTo),
                    _ => false
                };
                if (match)
                {
                    result.Add((row, column));
                }
            }
        }

        return result;
    }

    /// <summary>Alle (Zeile, Spalte)-Adressen eines Bereichs (z.&#160;B. <c>A1:B3 C5</c>).</summary>
    private static IEnumerable<(int Row, int Column)> ResolveRange(string range)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            yield break;
        }

        // Parts are separated by spaces; "A1:B2 D4" yields (1,1), (1,2), (2,1), (2,2) and then
        // (4,4).
        foreach (string part in range.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] ends = part.Split(':');
            // A part whose start does not parse is skipped; the remaining parts are still
            // expanded.
            if (!TryParseReference(ends[0], out int r1, out int c1))
            {
                continue;
            }

            int r2 = r1, c2 = c1;
            if (ends.Length == 2 && !TryParseReference(ends[1], out r2, out c2))
            {
                continue;
            }

            int rowStart = Math.Min(r1, r2), rowEnd = Math.Max(r1, r2);
            int colStart = Math.Min(c1, c2), colEnd = Math.Max(c1, c2);
            // The product is computed as a long so that huge references cannot overflow before
            // being compared with the limit.
            if ((long)(rowEnd - rowStart + 1) * (colEnd - colStart + 1) > MaxRangeCells)
            {
                continue; // unplausibel groß
            }

            for (int row = rowStart; row <= rowEnd; row++)
            {
                for (int column = colStart; column <= colEnd; column++)
                {
                    yield return (row, column);
                }
            }
        }
    }

    /// <summary>
    /// Liest eine Zellenkoordinate (z.&#160;B. <c>B3</c>) in 1-basiertes
    /// (Zeile, Spalte). Spalten in Buchstaben (<c>A</c>..<c>Z</c>, <c>AA</c>..);
    /// <c>false</c>, wenn die Referenz nicht passt.
    /// </summary>
    private static bool TryParseReference(string reference, out int row, out int column)
    {
        row = 0;
        column = 0;
        int i = 0;
        while (i < reference.Length && char.IsLetter(reference[i]))
        {
            // Letters form a base-26 column number: "B3" gives column 2 and row 3, and "AA10"
            // gives column 27 and row 10.
            column = (column * 26) + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }
        while (i < reference.Length && char.IsDigit(reference[i]))
        {
            row = (row * 10) + (reference[i] - '0');
            i++;
        }

        // Any other character, such as a dollar sign, stops the loops early, so "$A$1" or "1A" is
        // rejected; a missing row or column also fails.
        return i == reference.Length && row > 0 && column > 0;
    }

    /// <summary>Registriert die verbundenen Zellen des Blatts im Tabellen-Frame.</summary>
    private static void MergeSpans(TableFrame table, XlsxSheet sheet)
    {
        foreach (XlsxMergedRange range in sheet.MergedRanges)
        {
            // Sheet ranges are 1-based while the table is 0-based, so all four bounds are shifted
            // down by one.
            int top = range.Row1 - 1;
            int left = range.Column1 - 1;
            int bottom = range.Row2 - 1;
            int right = range.Column2 - 1;
            // Ranges that start before the first cell or reach past the rendered rows or columns
            // are skipped rather than clipped.
            if (top < 0 || left < 0 || bottom >= table.RowCount || right >= table.ColumnWidths.Count)
            {
                continue;
            }

            // Verbundene Zellen im Tabellen-Frame zusammenfassen.
            try
            {
                // A rejected merge is ignored, so one invalid merge does not stop the remaining
                // merges or the table.
                table.MergeCells(top, left, bottom, right);
            }
            catch (ArgumentException)
            {
                // Bereich verlaesst das Tabellenraster.
            }
        }
    }
}

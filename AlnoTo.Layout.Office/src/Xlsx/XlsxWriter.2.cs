/*
 * Turns an in-memory workbook model into the bytes of a ZIP-packaged SpreadsheetML workbook. Write
 * first fixes the sheet list, numbers the drawings and pivot tables, and renders every worksheet
 * to a string. While it does so, a shared string table and a cell style table collect the strings,
 * number formats, fonts, fills, borders and differential formats the sheets use. Only after all
 * sheets are rendered does it open the archive and write the package parts, so styles.xml and
 * sharedStrings.xml contain every entry the sheets registered. Several methods derive part names
 * and relationship ids from the same counters (drawing numbers, global chart numbers, pivot
 * numbers), so these counters must stay in step.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Schreibt die modellneutrale Arbeitsmappe als OOXML-Einheit (ECMA-376).
/// </summary>
public static class XlsxWriter
{
    /// <summary>Namensraum der Tabellenkalkulation.</summary>
    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>Beziehungsnamensraum der Einheit.</summary>
    private const string RNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>Namensraum der Beziehungsdeklarationen.</summary>
    private const string RelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Namensraum der Typdeklarationen.</summary>
    private const string CtNs = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>Excel-Epoche für die Datumsserien (Schaltjahrfehler inklusive).</summary>
    private static readonly DateTime ExcelEpoch = new(1899, 12, 30, 0, 0, 0, DateTimeKind.Unspecified);

    /// <summary>Namensraum des Zeichnungs-Hauptmodells (Achsen, Serienfarben).</summary>
    private const string ANs = "http://schemas.openxmlformats.org/drawingml/2006/main";

    /// <summary>Namensraum der Tabellenkalkulations-Zeichnung.</summary>
    private const string XdrNs = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    /// <summary>Namensraum der Diagrammbeschreibung.</summary>
    private const string CNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";

    /// <summary>Bildschirm-Stilkennung für Datumswerte.</summary>
    private const int DateFormatId = 14;

    /// <summary>Feste Achsenkennung der Kategorieachse.</summary>
    private const string CategoryAxisId = "111111111";

    /// <summary>Feste Achsenkennung der Werteachse.</summary>
    private const string ValueAxisId = "222222222";

    /// <summary>Teil mit den benutzerdefinierten Dokumenteigenschaften.</summary>
    public const string CustomPropertiesPart = "docProps/custom.xml";

    /// <summary>
    /// Convenience overload that passes no template parts, so no custom properties part is carried
    /// over.
    /// </summary>
    public static byte[] Write(XlsxWriteWorkbook workbook) => Write(workbook, null, null);

    /// <summary>
    /// Schreibt die Arbeitsmappe als OOXML-Einheit. Teile, die aus der gelesenen
    /// Vorlage stammen (Dokumentzusatzeigenschaften), werden übernommen; alles
    /// andere modelliert der Writer neu.
    /// </summary>
    public static byte[] Write(XlsxWriteWorkbook workbook, string? originalPartsFormat, IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? originalParts)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        // The custom properties part from a read template is copied byte for byte, but only when
        // the template format is exactly "xlsx" (ordinal comparison), the dictionary holds that
        // part and it is non-empty; otherwise the part, its root relationship and its content type
        // override are all left out.
        byte[]? customProperties = string.Equals(originalPartsFormat, "xlsx", StringComparison.Ordinal)
            && originalParts is not null
            && originalParts.TryGetValue(CustomPropertiesPart, out ReadOnlyMemory<byte> customPartsMemory)
            && customPartsMemory.Length > 0
                ? customPartsMemory.ToArray()
                : null;
        // A package needs at least one sheet, so an empty workbook gets a single blank sheet named
        // "Tabelle 1".
        List<XlsxWriteSheet> sheets = workbook.Sheets.Count > 0
            ? workbook.Sheets
            : [new XlsxWriteSheet("Tabelle 1")];
        // Names are sanitized and deduplicated once here; list positions stay aligned with the
        // sheets list, which WorkbookXml relies on for sheet ids.
        List<string> names = UniqueSheetNames(sheets);
        // Only sheets with at least one chart or image get a drawing, and its 1-based number names
        // the drawing part in WriteDrawingParts, WriteSheetRelationships and ContentTypes.
        // Example: charts on sheets 0 and 2 give drawings 1 and 2, while sheet 1 stays null.
        int?[] drawingIndexBySheet = new int?[sheets.Count];
        int drawingCount = 0;
        for (int s = 0; s < sheets.Count; s++)
        {
            if (sheets[s].Charts.Count > 0 || sheets[s].Images.Count > 0)
            {
                drawingIndexBySheet[s] = ++drawingCount;   // Zählung 1, 2, 3 …
            }
        }

        // Writable pivot tables paired with the index of their owning sheet; a table's list
        // position plus one becomes its pivot number in part names, cache ids and relationship
        // ids.
        List<(int SheetIndex, XlsxPivotTeile Teile)> pivotParts = [];
        for (int s = 0; s < sheets.Count; s++)
        {
            foreach (XlsxWritePivotTable table in sheets[s].PivotTables)
            {
                // Tables the support check rejects are skipped silently and use up no number.
                if (!XlsxPivotWriteSupport.IstSchreibbar(table, out _))
                {
                    continue;
                }

                // The number comes from the count of tables already accepted, so if the builder
                // returns null the next table reuses it and the numbering stays contiguous.
                int index = pivotParts.Count + 1;
                XlsxPivotTeile? teile = XlsxPivotPartBuilder.Baue(
                    table, workbook, index, "PivotTabelle" + index.ToString(CultureInfo.InvariantCulture));
                if (teile is not null)
                {
                    pivotParts.Add((s, teile));
                }
            }
        }

        // Both tables are filled as a side effect of BuildSheet and AppendConditionalFormatting,
        // so they are shared across all sheets and serialized only after this loop has finished.
        SharedStringTable sharedStrings = new();
        CellStyleTable styles = new();
        List<string> worksheetXmls = new(sheets.Count);
        for (int i = 0; i < sheets.Count; i++)
        {
            worksheetXmls.Add(BuildSheet(sheets[i], sharedStrings, drawingIndexBySheet[i], styles));
        }

        using MemoryStream stream = new();
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposal writes
        // the ZIP central directory, which is why ToArray runs only after this block ends.
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The content types are computed from the same inputs as the parts written below, so
            // each override matches an entry that is actually written.
            WriteEntry(archive, "[Content_Types].xml", ContentTypes(sheets.Count, sheets, drawingIndexBySheet, customProperties is not null, pivotParts.Count));
            WriteEntry(archive, "_rels/.rels", RootRels(customProperties is not null));
            if (customProperties is not null)
            {
                using Stream entry = archive.CreateEntry(CustomPropertiesPart, CompressionLevel.Optimal).Open();
                entry.Write(customProperties, 0, customProperties.Length);
            }
            // The workbook's pivot cache references use rIdPivotN ids, which WorkbookRels declares
            // with the same numbers.
            WriteEntry(archive, "xl/workbook.xml", WorkbookXml(names, workbook.DefinedNames, pivotParts.Count));
            WriteEntry(archive, "xl/_rels/workbook.xml.rels", WorkbookRels(sheets.Count, pivotParts.Count));
            // Styles and shared strings are serialized here because every worksheet string already
            // exists, so every index the sheets referenced is present.
            WriteEntry(archive, "xl/styles.xml", styles.ToXml());
            WriteEntry(archive, "xl/sharedStrings.xml", sharedStrings.ToXml());
            for (int i = 0; i < worksheetXmls.Count; i++)
            {
                // Worksheet part numbers are the 1-based sheet positions, matching rIdN in
                // WorkbookRels and the overrides in ContentTypes.
                WriteEntry(archive, $"xl/worksheets/sheet{i + 1}.xml", worksheetXmls[i]);
            }

            WriteDrawingParts(archive, sheets, drawingIndexBySheet);
            WritePivotParts(archive, pivotParts);
            WriteSheetRelationships(archive, sheets.Count, drawingIndexBySheet, pivotParts);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Legt je zeichnungstragendem Blatt die Zeichnung mit allen Diagramm-fähigen
    /// Inhalten an, ergänzt Rels, Bilder, Inhaltstypen und die Blattbeziehung.
    /// </summary>
    private static void WriteDrawingParts(
        ZipArchive archive,
        IReadOnlyList<XlsxWriteSheet> sheets,
        int?[] drawingIndexBySheet)
    {
        // Chart and image numbers run across the whole workbook rather than per sheet, so part
        // names stay unique; ContentTypes repeats the same chart counting order.
        int chartCounter = 1;
        int imageCounter = 1;
        for (int i = 0; i < sheets.Count; i++)
        {
            int? drawingIndex = drawingIndexBySheet[i];
            if (!drawingIndex.HasValue)
            {
                continue;
            }

            XlsxWriteSheet sheet = sheets[i];
            // Holds the global chart numbers of this sheet's charts, indexed by chart position on
            // the sheet.
            int[] chartIndex = new int[sheet.Charts.Count];   // globale Diagrammnummern

            StringBuilder drawing = new();
            drawing.Append(Declaration())
                .Append($"<xdr:wsDr xmlns:xdr=\"{XdrNs}\" xmlns:a=\"{ANs}\" xmlns:r=\"{RNs}\">");
            StringBuilder rels = new();
            rels.Append(Declaration())
                .Append($"<Relationships xmlns=\"{RelNs}\">");

            // Each chart sits in a fixed box six columns wide and fifteen rows high, and the
            // charts are placed side by side from row 0. Example: the second chart (c = 1) spans
            // columns 6 to 12. Its relationship id rId{c+1} is local to this drawing's rels part,
            // and shape ids start at 2.
            for (int c = 0; c < sheet.Charts.Count; c++)
            {
                int global = chartCounter++;
                chartIndex[c] = global;
                string rid = $"rId{c + 1}";
                int offset = 6 * c;
                drawing.Append("<xdr:twoCellAnchor>")
                    .Append($"<xdr:from><xdr:col>{offset}</xdr:col><xdr:colOff>0</xdr:colOff>")
                    .Append($"<xdr:row>0</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>")
                    .Append($"<xdr:to><xdr:col>{offset + 6}</xdr:col><xdr:colOff>0</xdr:colOff>")
                    .Append($"<xdr:row>15</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>")
                    .Append("<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr>")
                    .Append($"<xdr:cNvPr id=\"{c + 2}\" name=\"Diagramm {c + 1}\"/>")
                    .Append("<xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>")
                    .Append("<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"5000000\" cy=\"3000000\"/></xdr:xfrm>")
                    .Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">")
                    .Append($"<c:chart xmlns:c=\"{CNs}\" r:id=\"{rid}\"/></a:graphicData></a:graphic>")
                    .Append("</xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor>");

                // The relationship target leads from xl/drawings to xl/charts using the global
                // number, and the chart part below is written under that same number.
                rels.Append($"<Relationship Id=\"{rid}\" Type=\"{RNs}/chart\" "
                    + $"Target=\"../charts/chart{global}.xml\"/>");
                WriteEntry(archive, $"xl/charts/chart{global}.xml", BuildChartXml(sheet.Charts[c]));
            }

            // Image relationship ids and shape ids continue after those of the charts. Example:
            // with two charts, the first image gets rId3 and shape id 4.
            for (int m = 0; m < sheet.Images.Count; m++)
            {
                XlsxWriteImage image = sheet.Images[m];
                int global = imageCounter++;
                string rid = $"rId{sheet.Charts.Count + m + 1}";
                // Negative anchor positions are raised to 0; the values are then written directly
                // into xdr:from.
                int fromRow = Math.Max(0, image.AnchorRow);
                int fromCol = Math.Max(0, image.AnchorColumn);
                // A width or height that is not positive falls back to 609600 EMU on that axis.
                int cx = image.WidthEmu > 0 ? image.WidthEmu : 609600;
                int cy = image.HeightEmu > 0 ? image.HeightEmu : 609600;
                int shapeId = sheet.Charts.Count + m + 2;

                drawing.Append("<xdr:oneCellAnchor>")
                    .Append($"<xdr:from><xdr:col>{fromCol}</xdr:col><xdr:colOff>0</xdr:colOff>"
                        + $"<xdr:row>{fromRow}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>")
                    .Append($"<xdr:ext cx=\"{cx}\" cy=\"{cy}\"/>")
                    .Append($"<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"{shapeId}\" name=\"Bild {m + 1}\"/>"
                        + "<xdr:cNvPicPr/></xdr:nvPicPr>")
                    .Append($"<xdr:blipFill><a:blip r:embed=\"{rid}\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>")
                    .Append($"<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>"
                        + $"<a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>"
                        + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic>")
                    .Append("<xdr:clientData/></xdr:oneCellAnchor>");

                rels.Append($"<Relationship Id=\"{rid}\" Type=\"{RNs}/image\" "
                    + $"Target=\"../media/image{global}.png\"/>");
                // Each image is stored as a PNG part; the png Default in ContentTypes covers it,
                // so no override is needed.
                WriteBinaryEntry(archive, $"xl/media/image{global}.png", image.PngBytes);
            }

            drawing.Append("</xdr:wsDr>");
            rels.Append("</Relationships>");
            // The drawing and its rels part are named by the sheet's drawing number; the worksheet
            // reaches them through rId1, which WriteSheetRelationships writes.
            WriteEntry(archive, $"xl/drawings/drawing{drawingIndex.Value}.xml", drawing.ToString());
            WriteEntry(archive, $"xl/drawings/_rels/drawing{drawingIndex.Value}.xml.rels", rels.ToString());
        }
    }

    /// <summary>Baut ein eigenständiges Diagramm-Teil-XML.</summary>
    private static string BuildChartXml(XlsxWriteChart chart)
    {
        // Maps the chart type to the name of the plot element; any other type value is written as
        // barChart.
        string typeName = chart.Type switch
        {
            XlsxChartType.Line => "lineChart",
            XlsxChartType.Pie => "pieChart",           // Pie + Doughnut teilen die Anlage unten
            XlsxChartType.Area => "areaChart",
            XlsxChartType.Scatter => "scatterChart",
            XlsxChartType.Doughnut => "doughnutChart",
            _ => "barChart"
        };

        // EffectiveSeries supplies the series; missing categories count as an empty list, which
        // gives ptCount 0.
        IReadOnlyList<XlsxWriteSeries> series = chart.EffectiveSeries;
        IReadOnlyList<string> categories = chart.Categories ?? [];
        StringBuilder xml = new();
        xml.Append(Declaration())
            .Append($"<c:chartSpace xmlns:c=\"{CNs}\" xmlns:a=\"{ANs}\" xmlns:r=\"{RNs}\">");
        xml.Append("<c:chart><c:plotArea>");
        xml.Append($"<c:{typeName}>");
        // Only the setting each plot element needs first is written here; pie and doughnut charts
        // get none.
        if (typeName == "barChart")
        {
            xml.Append("<c:barDir val=\"col\"/>");
        }
        else if (typeName == "lineChart")
        {
            xml.Append("<c:grouping val=\"standard\"/>");
        }
        else if (typeName == "scatterChart")
        {
            xml.Append("<c:scatterStyle val=\"lineMarker\"/>");
        }
        // Series index and order both equal the list position, so series are drawn in list order.
        for (int s = 0; s < series.Count; s++)
        {
            XlsxWriteSeries entry = series[s];
            string idx = s.ToString(CultureInfo.InvariantCulture);
            xml.Append($"<c:ser><c:idx val=\"{idx}\"/><c:order val=\"{idx}\"/>");
            // NameRef is the formula reference of the series name and defaults to "Reihe"; the
            // cached name is written with it, so a reader can show the name without recalculating.
            xml.Append("<c:tx><c:strRef><c:f>" + Escape(entry.NameRef ?? "Reihe") + "</c:f>"
                + "<c:strCache><c:ptCount val=\"1\"/><c:pt idx=\"0\"><c:v>" + Escape(entry.Name ?? string.Empty)
                + "</c:v></c:pt></c:strCache></c:strRef></c:tx>");

            // For scatter charts the category texts are parsed as invariant-culture numbers to
            // form the X values. A text that does not parse becomes 0, so "1.5" and "abc" give the
            // points 1.5 and 0.
            if (chart.Type == XlsxChartType.Scatter)
            {
                // Streudiagramm verwendet numerische Kategorieserie.
                xml.Append($"<c:xVal><c:numRef><c:f>{Escape(chart.CategoriesRef ?? "X")}</c:f><c:numCache>");
                xml.Append($"<c:ptCount val=\"{categories.Count}\"/>");
                for (int c = 0; c < categories.Count; c++)
                {
                    double value = double.TryParse(categories[c], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                        ? parsed
                        : 0;
                    xml.Append($"<c:pt idx=\"{c}\"><c:v>{value.ToString("R", CultureInfo.InvariantCulture)}</c:v></c:pt>");
                }
                xml.Append("</c:numCache></c:numRef></c:xVal>");
                xml.Append($"<c:yVal><c:numRef><c:f>{Escape(entry.ValuesRef ?? "Y")}</c:f><c:numCache>");
                AppendNumPoints(xml, entry.Values);
                xml.Append("</c:numCache></c:numRef></c:yVal>");
            }
            else
            {
                // Other chart types keep the categories as a text cache and the values as a number
                // cache; the same category list is repeated in every series.
                xml.Append("<c:cat><c:strRef><c:f>" + Escape(chart.CategoriesRef ?? "Kategorien")
                    + "</c:f><c:strCache>");
                xml.Append($"<c:ptCount val=\"{categories.Count}\"/>");
                for (int c = 0; c < categories.Count; c++)
                {
                    xml.Append($"<c:pt idx=\"{c}\"><c:v>{Escape(categories[c])}</c:v></c:pt>");
                }
                xml.Append("</c:strCache></c:strRef></c:cat>");
                xml.Append($"<c:val><c:numRef><c:f>{Escape(entry.ValuesRef ?? "Werte")}</c:f><c:numCache>");
                AppendNumPoints(xml, entry.Values);
                xml.Append("</c:numCache></c:numRef></c:val>");
            }

            xml.Append("</c:ser>");
        }

        // Pie and doughnut charts have no axes; every other type references the two fixed axis ids
        // inside the plot element and then defines both axes after it.
        bool radial = chart.Type == XlsxChartType.Pie || chart.Type == XlsxChartType.Doughnut;
        if (!radial)
        {
            xml.Append("<c:axId val=\"" + CategoryAxisId + "\"/><c:axId val=\"" + ValueAxisId + "\"/>");
        }

        xml.Append("</c:" + typeName + ">");
        if (!radial)
        {
            // Scatter charts also need a value axis for X, so the first axis is valAx instead of
            // catAx but keeps the category axis id; each axis names the other one as crossAx.
            string axisName = chart.Type == XlsxChartType.Scatter ? "valAx" : "catAx";
            xml.Append($"<c:{axisName}><c:axId val=\"{CategoryAxisId}\"/>");
            xml.Append("<c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/>");
            xml.Append($"<c:axPos val=\"b\"/><c:crossAx val=\"{ValueAxisId}\"/></c:{axisName}>");
            xml.Append("<c:valAx><c:axId val=\"" + ValueAxisId + "\"/>");
            xml.Append("<c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/>");
            xml.Append("<c:axPos val=\"l\"/><c:crossAx val=\"" + CategoryAxisId + "\"/></c:valAx>");
        }

        xml.Append("</c:plotArea></c:chart></c:chartSpace>");
        return xml.ToString();
    }

    /// <summary>Schreibt eine zahlenbasierte Punktereihe mit Punktanzahl.</summary>
    private static void AppendNumPoints(StringBuilder xml, IReadOnlyList<double> values)
    {
        // Values use the round-trip format in invariant culture, so no precision is lost and the
        // decimal separator is always a dot.
        xml.Append($"<c:ptCount val=\"{values.Count}\"/>");
        for (int p = 0; p < values.Count; p++)
        {
            xml.Append($"<c:pt idx=\"{p}\"><c:v>"
                + values[p].ToString("R", CultureInfo.InvariantCulture) + "</c:v></c:pt>");
        }
    }

    /// <summary>
    /// Renders one worksheet part. Cells are grouped into sorted rows and columns because sheetData
    /// must list rows and cells in ascending order; the other elements are appended in the sequence
    /// the SpreadsheetML worksheet schema prescribes.
    /// </summary>
    private static string BuildSheet(
        XlsxWriteSheet sheet,
        SharedStringTable sharedStrings,
        int? drawingIndex,
        CellStyleTable styles)
    {
        SortedDictionary<int, SortedDictionary<int, XlsxWriteCell>> rows = [];
        int maxRow = 0;
        int maxCol = 0;
        foreach (XlsxWriteCell cell in sheet.Cells)
        {
            // Cells with a row or column below 1, and empty cells, produce nothing and do not
            // enlarge the dimension.
            if (cell.Row < 1 || cell.Column < 1 || cell.Type == XlsxCellType.Empty)
            {
                continue;
            }

            if (!rows.TryGetValue(cell.Row, out SortedDictionary<int, XlsxWriteCell>? rowCells))
            {
                rowCells = [];
                rows[cell.Row] = rowCells;
            }
            // When two cells share a coordinate, the later one in sheet.Cells replaces the earlier
            // one.
            rowCells[cell.Column] = cell;
            maxRow = Math.Max(maxRow, cell.Row);
            maxCol = Math.Max(maxCol, cell.Column);
        }

        StringBuilder xml = new();
        xml.Append(Declaration())
            .Append($"<worksheet xmlns=\"{MainNs}\" xmlns:r=\"{RNs}\">");
        // The dimension always starts at A1 and reaches the largest used column and row; for
        // example, max column 28 and max row 10 give A1:AB10. A sheet without written cells gets
        // no dimension.
        if (maxRow > 0 && maxCol > 0)
        {
            xml.Append($"<dimension ref=\"A1:{ColumnLetter(maxCol)}{maxRow}\"/>");
        }

        AppendSheetViews(xml, sheet);
        AppendColumns(xml, sheet, maxCol);
        xml.Append("<sheetData>");
        foreach ((int rowIndex, SortedDictionary<int, XlsxWriteCell> rowCells) in rows)
        {
            // A custom height is written, with at most three decimals, only when the row has a
            // positive entry; since only rows that contain cells are emitted, a height for a row
            // without cells has no element to go on.
            string rowAttributes = sheet.RowHeights.TryGetValue(rowIndex, out double height)
                && height > 0 ? $" ht=\"{height.ToString("0.###", CultureInfo.InvariantCulture)}\" customHeight=\"1\"" : string.Empty;
            xml.Append($"<row r=\"{rowIndex}\"{rowAttributes}>");
            foreach ((int columnIndex, XlsxWriteCell cell) in rowCells)
            {
                AppendCell(xml, rowIndex, columnIndex, cell, sharedStrings, styles);
            }
            xml.Append("</row>");
        }
        xml.Append("</sheetData>");
        // Explicit protection options take precedence over the Protected flag and are written as
        // attributes in ordinal key order, so the output is deterministic; the flag alone yields
        // sheet, objects and scenarios protection.
        if (sheet.Protection is { Count: > 0 } protectionOptions)
        {
            xml.Append("<sheetProtection");
            foreach ((string name, string value) in protectionOptions.OrderBy(option => option.Key, StringComparer.Ordinal))
            {
                xml.Append($" {name}=\"{EscapeAttr(value)}\"");
            }
            xml.Append("/>");
        }
        else if (sheet.Protected)
        {
            xml.Append("<sheetProtection sheet=\"1\" objects=\"1\" scenarios=\"1\"/>");
        }

        AppendAutoFilter(xml, sheet);
        AppendMerges(xml, sheet);
        AppendConditionalFormatting(xml, sheet, styles);
        AppendDataValidations(xml, sheet);
        AppendHeaderFooter(xml, sheet);
        if (drawingIndex.HasValue)
        {
            // rId1 here must match the drawing relationship id that WriteSheetRelationships
            // writes.
            xml.Append("<drawing r:id=\"rId1\"/>");
        }
        xml.Append("</worksheet>");
        return xml.ToString();
    }

    private static void AppendHeaderFooter(StringBuilder xml, XlsxWriteSheet sheet)
    {
        string[] values = [sheet.OddHeader, sheet.OddFooter, sheet.EvenHeader, sheet.EvenFooter, sheet.FirstHeader, sheet.FirstFooter];
        // The block is written only if at least one of the six texts is non-empty; empty texts are
        // then omitted one by one.
        if (values.All(v => !(v is { Length: > 0 })))
        {
            return;
        }

        xml.Append("<headerFooter");
        if (sheet.DifferentOddEven)
        {
            xml.Append(" differentOddEven=\"1\"");
        }
        if (sheet.DifferentFirst)
        {
            xml.Append(" differentFirst=\"1\"");
        }
        xml.Append('>');
        // The tag order must stay aligned with the values array above, because the two are matched
        // by position.
        string[] tags = ["oddHeader", "oddFooter", "evenHeader", "evenFooter", "firstHeader", "firstFooter"];
        for (int i = 0; i < tags.Length; i++)
        {
            string? value = values[i];
            if (value is { Length: > 0 })
            {
                xml.Append('<').Append(tags[i]).Append('>').Append(Escape(value)).Append("</").Append(tags[i]).Append('>');
            }
        }
        xml.Append("</headerFooter>");
    }

    private static void AppendConditionalFormatting(StringBuilder xml, XlsxWriteSheet sheet, CellStyleTable styles)
    {
        // One priority counter covers all rule kinds on the sheet, so rules are ranked in the
        // order the groups are written here: comparisons, format rules, color scales, data bars,
        // icon sets. Example: two comparisons and one color scale get priorities 1, 2 and 3.
        int priority = 1;
        // Rules without a target range are skipped, and every simple comparison rule shares the
        // one highlight dxf from the style table.
        foreach (XlsxConditionalRule rule in sheet.ConditionalRules.Where(r => !string.IsNullOrWhiteSpace(r.SqRef)).ToList())
        {
            xml.Append($"<conditionalFormatting sqref=\"{EscapeAttr(rule.SqRef)}\">");
            xml.Append($"<cfRule type=\"cellIs\" dxfId=\"{styles.Hervorhebung()}\" priority=\"{priority++}\" ");
            xml.Append($"operator=\"{ConditionalOperatorName(rule.Operator)}\">");
            xml.Append($"<formula>{rule.Value.ToString("R", CultureInfo.InvariantCulture)}</formula>");
            // Between needs a second formula; when Value2 is missing the first value is repeated,
            // which gives a range of one value.
            if (rule.Operator == XlsxConditionalOperator.Between)
            {
                double second = rule.Value2 ?? rule.Value;
                xml.Append($"<formula>{second.ToString("R", CultureInfo.InvariantCulture)}</formula>");
            }
            xml.Append("</cfRule></conditionalFormatting>");
        }
        foreach (XlsxFormatRule rule in sheet.FormatRules.Where(r => !string.IsNullOrWhiteSpace(r.SqRef)))
        {
            // An expression rule without a formula would be empty, so it is dropped before
            // anything is written.
            if (rule.Type == XlsxFormatRuleType.Expression && string.IsNullOrWhiteSpace(rule.Formula))
            {
                continue;
            }
            xml.Append($"<conditionalFormatting sqref=\"{EscapeAttr(rule.SqRef)}\">");
            // Each format rule gets its own differential format, and the style table deduplicates
            // these by their XML text.
            xml.Append($"<cfRule type=\"{FormatRuleTypeName(rule.Type)}\" dxfId=\"{styles.Dxf(rule.Format)}\" priority=\"{priority++}\"");
            if (rule.StopIfTrue)
            {
                xml.Append(" stopIfTrue=\"1\"");
            }
            switch (rule.Type)
            {
                case XlsxFormatRuleType.Top10:
                    // The rank is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000.
                    xml.Append(CultureInfo.InvariantCulture, $" rank=\"{Math.Clamp(rule.Rank, 1, 1000)}\"");
                    if (rule.Percent) { xml.Append(" percent=\"1\""); }
                    if (rule.Bottom) { xml.Append(" bottom=\"1\""); }
                    break;
                case XlsxFormatRuleType.AboveAverage:
                    // Only values that differ from the defaults are written: aboveAverage="0" for
                    // below-average rules and equalAverage="1" when equal values count.
                    if (rule.BelowAverage) { xml.Append(" aboveAverage=\"0\""); }
                    if (rule.EqualAverage) { xml.Append(" equalAverage=\"1\""); }
                    break;
            }
            xml.Append('>');
            if (rule.Type == XlsxFormatRuleType.Expression)
            {
                // Leading equals signs and spaces are stripped because the formula element holds
                // the formula without a leading '=', so "= A1>5" becomes "A1>5".
                xml.Append("<formula>").Append(Escape(rule.Formula!.TrimStart('=', ' '))).Append("</formula>");
            }
            xml.Append("</cfRule></conditionalFormatting>");
        }
        foreach (XlsxColorScaleRule rule in sheet.ColorScaleRules.Where(r => !string.IsNullOrWhiteSpace(r.SqRef)))
        {
            xml.Append($"<conditionalFormatting sqref=\"{EscapeAttr(rule.SqRef)}\">");
            xml.Append($"<cfRule type=\"colorScale\" priority=\"{priority++}\"><colorScale>");
            // A middle color switches to a three-stop scale with its midpoint at the 50th
            // percentile; otherwise the scale has two stops, from minimum to maximum.
            if (rule.MidColor is { })
            {
                xml.Append("<cfvo type=\"min\"/><cfvo type=\"percentile\" val=\"50\"/><cfvo type=\"max\"/>");
                xml.Append($"<color rgb=\"{ToArgbHex(rule.MinColor)}\"/>");
                xml.Append($"<color rgb=\"{ToArgbHex(rule.MidColor)}\"/>");
                xml.Append($"<color rgb=\"{ToArgbHex(rule.MaxColor)}\"/>");
            }
            else
            {
                xml.Append("<cfvo type=\"min\"/><cfvo type=\"max\"/>");
                xml.Append($"<color rgb=\"{ToArgbHex(rule.MinColor)}\"/>");
                xml.Append($"<color rgb=\"{ToArgbHex(rule.MaxColor)}\"/>");
            }
            xml.Append("</colorScale></cfRule></conditionalFormatting>");
        }
        foreach (XlsxDataBarRule rule in sheet.DataBarRules.Where(r => !string.IsNullOrWhiteSpace(r.SqRef)))
        {
            xml.Append($"<conditionalFormatting sqref=\"{EscapeAttr(rule.SqRef)}\">");
            xml.Append($"<cfRule type=\"dataBar\" priority=\"{priority++}\"><dataBar>");
            xml.Append("<cfvo type=\"min\"/><cfvo type=\"max\"/>");
            xml.Append($"<color rgb=\"{ToArgbHex(rule.Color)}\"/>");
            xml.Append("</dataBar></cfRule></conditionalFormatting>");
        }
        // Icon set rules need both a range and an icon set name; the name is passed through
        // unchanged.
        foreach (XlsxIconSetRule rule in sheet.IconSetRules.Where(r => !string.IsNullOrWhiteSpace(r.SqRef) && !string.IsNullOrWhiteSpace(r.IconSetName)))
        {
            xml.Append($"<conditionalFormatting sqref=\"{EscapeAttr(rule.SqRef)}\">");
            xml.Append($"<cfRule type=\"iconSet\" priority=\"{priority++}\">");
            xml.Append($"<iconSet iconSet=\"{EscapeAttr(rule.IconSetName!)}\">");
            // Feste Schwellen bei 0, 33 und 67 Prozent.
            xml.Append("<cfvo type=\"percent\" val=\"0\"/>"
                + "<cfvo type=\"percent\" val=\"33\"/>"
                + "<cfvo type=\"percent\" val=\"67\"/>");
            xml.Append("</iconSet></cfRule></conditionalFormatting>");
        }
    }

    /// <summary>Typbezeichnung der Formatregel.</summary>
    private static string FormatRuleTypeName(XlsxFormatRuleType type) => type switch
    {
        XlsxFormatRuleType.Top10 => "top10",
        XlsxFormatRuleType.AboveAverage => "aboveAverage",
        XlsxFormatRuleType.DuplicateValues => "duplicateValues",
        XlsxFormatRuleType.UniqueValues => "uniqueValues",
        _ => "expression"
    };

    /// <summary>Farbe als AARRGGBB-Textteil (Zahlen 0…1 eines Kanals).</summary>
    private static string ToArgbHex(IReadOnlyList<double> rgb)
    {
        // Each channel is clamped to 0..1, scaled to 0..255 and rounded away from zero, a missing
        // channel counts as 0, and the alpha is always FF. Example: [1, 0.5, 0] gives 255, 128 and
        // 0, so "FFFF8000".
        int Channel(IReadOnlyList<double> color, int i)
        {
            double value = i < color.Count ? color[i] : 0;
            return (int)Math.Round(Math.Clamp(value, 0, 1) * 255, MidpointRounding.AwayFromZero);
        }
        return $"FF{Channel(rgb, 0):X2}{Channel(rgb, 1):X2}{Channel(rgb, 2):X2}";
    }

    private static void AppendDataValidations(StringBuilder xml, XlsxWriteSheet sheet)
    {
        // List validations need at least one option and all other types need a Formula1; entries
        // that fail these checks are skipped and are not counted.
        List<XlsxDataValidation> lists = sheet.DataValidations
            .Where(v => v.ValidationType == XlsxValidationType.List && !string.IsNullOrWhiteSpace(v.SqRef) && v.Options.Count > 0)
            .ToList();
        List<XlsxDataValidation> others = sheet.DataValidations
            .Where(v => v.ValidationType != XlsxValidationType.List && !string.IsNullOrWhiteSpace(v.SqRef) && !string.IsNullOrWhiteSpace(v.Formula1))
            .ToList();
        // The count attribute must equal the number of dataValidation elements written below.
        int count = lists.Count + others.Count;
        if (count == 0)
        {
            return;
        }

        xml.Append($"<dataValidations count=\"{count}\">");
        foreach (XlsxDataValidation validation in lists)
        {
            // Null options and options containing a comma or a double quote are dropped, because
            // the list is written as one quoted, comma-separated literal; the options Ja, Nein and
            // a,b yield the literal Ja,Nein in quotes.
            List<string> options = validation.Options.Where(o => o is not null && !o.Contains(',') && !o.Contains('"')).ToList();
            string value = string.Join(",", options);
            xml.Append("<dataValidation type=\"list\" allowBlank=\"1\" showInputMessage=\"1\" ");
            xml.Append($"showErrorMessage=\"1\" sqref=\"{EscapeAttr(validation.SqRef)}\">");
            xml.Append($"<formula1>{Escape("\"" + value + "\"")}</formula1>");
            xml.Append("</dataValidation>");
        }
        foreach (XlsxDataValidation validation in others)
        {
            xml.Append($"<dataValidation type=\"{ValidationTypeName(validation.ValidationType)}\" ");
            xml.Append($"operator=\"{ConditionalOperatorName(validation.Operator)}\" allowBlank=\"1\" ");
            xml.Append($"showInputMessage=\"1\" showErrorMessage=\"1\" sqref=\"{EscapeAttr(validation.SqRef)}\">");
            xml.Append($"<formula1>{Escape(validation.Formula1!)}</formula1>");
            // formula2 is written only for Between, and only when the second formula is not blank.
            if (validation.Operator == XlsxConditionalOperator.Between && !string.IsNullOrWhiteSpace(validation.Formula2))
            {
                xml.Append($"<formula2>{Escape(validation.Formula2!)}</formula2>");
            }
            xml.Append("</dataValidation>");
        }
        xml.Append("</dataValidations>");
    }

    /// <summary>
    /// Any type not listed here, List included, maps to "list".
    /// </summary>
    private static string ValidationTypeName(XlsxValidationType type) => type switch
    {
        XlsxValidationType.Whole => "whole",
        XlsxValidationType.Decimal => "decimal",
        XlsxValidationType.Date => "date",
        XlsxValidationType.TextLength => "textLength",
        _ => "list"
    };

    /// <summary>
    /// Operator values that are not listed fall back to greaterThan.
    /// </summary>
    private static string ConditionalOperatorName(XlsxConditionalOperator op) => op switch
    {
        XlsxConditionalOperator.GreaterThan => "greaterThan",
        XlsxConditionalOperator.LessThan => "lessThan",
        XlsxConditionalOperator.Equal => "equal",
        XlsxConditionalOperator.NotEqual => "notEqual",
        XlsxConditionalOperator.GreaterThanOrEqual => "greaterThanOrEqual",
        XlsxConditionalOperator.LessThanOrEqual => "lessThanOrEqual",
        XlsxConditionalOperator.Between => "between",
        _ => "greaterThan"
    };

    private static void AppendSheetViews(StringBuilder xml, XlsxWriteSheet sheet)
    {
        // Negative freeze counts are treated as 0; when neither rows nor columns are frozen, no
        // sheetViews element is written.
        int frozenRows = Math.Max(0, sheet.FrozenRows);
        int frozenColumns = Math.Max(0, sheet.FrozenColumns);
        if (frozenRows == 0 && frozenColumns == 0)
        {
            return;
        }

        // The first unfrozen cell and the active pane follow from which splits exist. Example: 2
        // frozen rows and 1 frozen column give topLeftCell B3 and bottomRight; 1 frozen row alone
        // gives A2 and bottomLeft; frozen columns alone give topRight.
        string topLeft = $"{ColumnLetter(frozenColumns + 1)}{frozenRows + 1}";
        string activePane = frozenRows > 0
            ? (frozenColumns > 0 ? "bottomRight" : "bottomLeft")
            : "topRight";
        xml.Append("<sheetViews><sheetView workbookViewId=\"0\">");
        xml.Append("<pane");
        if (frozenColumns > 0)
        {
            xml.Append($" xSplit=\"{frozenColumns}\"");
        }
        if (frozenRows > 0)
        {
            xml.Append($" ySplit=\"{frozenRows}\"");
        }
        xml.Append($" topLeftCell=\"{topLeft}\" activePane=\"{activePane}\" state=\"frozen\"/>");
        xml.Append("</sheetView></sheetViews>");
    }

    private static void AppendAutoFilter(StringBuilder xml, XlsxWriteSheet sheet)
    {
        if (!string.IsNullOrWhiteSpace(sheet.AutoFilterRange))
        {
            xml.Append($"<autoFilter ref=\"{EscapeAttr(sheet.AutoFilterRange)}\"/>");
        }
    }

    private static void AppendColumns(StringBuilder xml, XlsxWriteSheet sheet, int maxCol)
    {
        List<double>? widths = sheet.ColumnWidths;
        if (widths is null || widths.Count == 0 || maxCol == 0)
        {
            return;
        }

        xml.Append("<cols>");
        // Widths are indexed by zero-based column and written only up to the last used column; a
        // width that is not positive becomes 10. Each column gets its own col element with min
        // equal to max.
        for (int column = 0; column < widths.Count && column < maxCol; column++)
        {
            double width = widths[column] > 0 ? widths[column] : 10;
            string widthText = width.ToString("0.########", CultureInfo.InvariantCulture);
            xml.Append($"<col min=\"{column + 1}\" max=\"{column + 1}\" width=\"{widthText}\" customWidth=\"1\"/>");
        }
        xml.Append("</cols>");
    }

    private static void AppendCell(
        StringBuilder xml,
        int row,
        int column,
        XlsxWriteCell cell,
        SharedStringTable sharedStrings,
        CellStyleTable styles)
    {
        string reference = $"{ColumnLetter(column)}{row}";
        // A formula takes precedence over the cell type; a cached value is added only if Value
        // parses as an invariant number, otherwise the formula element stands alone.
        if (!string.IsNullOrEmpty(cell.Formula))
        {
            string value = double.TryParse(
                cell.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double number)
                    ? $"<v>{number.ToString("R", CultureInfo.InvariantCulture)}</v>"
                    : string.Empty;
            xml.Append($"<c r=\"{reference}\"{styles.Attribute(cell, false)}>"
                + "<f>" + Escape(cell.Formula!) + "</f>" + value + "</c>");
            return;
        }
        switch (cell.Type)
        {
            // A number or date cell whose value does not parse falls through to the default branch
            // and is stored as shared text instead.
            case XlsxCellType.Number when double.TryParse(
                cell.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double number):
                xml.Append($"<c r=\"{reference}\"{styles.Attribute(cell, false)}><v>{number.ToString("R", CultureInfo.InvariantCulture)}</v></c>");
                break;
            // Date cells pass the date flag, so the style table chooses the date number format
            // when no explicit format is set.
            case XlsxCellType.Date when TryParseDate(cell.Value, out double serial):
                xml.Append($"<c r=\"{reference}\"{styles.Attribute(cell, true)}><v>{serial.ToString("R", CultureInfo.InvariantCulture)}</v></c>");
                break;
            case XlsxCellType.Bool:
                // After trimming, only "1" or "true" in any letter case count as true; every other
                // text becomes 0.
                string boolText = cell.Value.Trim();
                bool condition = boolText == "1" || boolText.Equals("true", StringComparison.OrdinalIgnoreCase);
                xml.Append($"<c r=\"{reference}\" t=\"b\"{styles.Attribute(cell, false)}><v>{(condition ? "1" : "0")}</v></c>");
                break;
            default:
                // Text, and every type not handled above, goes through the shared string table;
                // the cell stores only the returned index.
                int sharedStringIndex = sharedStrings.Intern(cell.Value);
                xml.Append($"<c r=\"{reference}\" t=\"s\"{styles.Attribute(cell, false)}><v>{sharedStringIndex}</v></c>");
                break;
        }
    }

    private static void AppendMerges(StringBuilder xml, XlsxWriteSheet sheet)
    {
        // Only ranges with positive start coordinates, ordered corners and at least two cells are
        // kept, so single-cell and reversed ranges are dropped; the count attribute equals the
        // number kept.
        List<XlsxMergedRange> merges = sheet.MergedRanges
            .Where(m => m.Row1 >= 1 && m.Column1 >= 1 && m.Row2 >= m.Row1 && m.Column2 >= m.Column1 && (m.Row2 > m.Row1 || m.Column2 > m.Column1))
            .ToList();
        if (merges.Count == 0)
        {
            return;
        }

        xml.Append($"<mergeCells count=\"{merges.Count}\">");
        foreach (XlsxMergedRange merge in merges)
        {
            string range = $"{ColumnLetter(merge.Column1)}{merge.Row1}:{ColumnLetter(merge.Column2)}{merge.Row2}";
            xml.Append($"<mergeCell ref=\"{range}\"/>");
        }
        xml.Append("</mergeCells>");
    }

    private static string WorkbookXml(IReadOnlyList<string> names, IReadOnlyList<XlsxDefinedName> definedNames, int pivotCount = 0)
    {
        StringBuilder xml = new();
        xml.Append(Declaration())
            .Append($"<workbook xmlns=\"{MainNs}\" xmlns:r=\"{RNs}\"><sheets>");
        // sheetId and r:id both use the 1-based position, which matches the worksheet
        // relationships that WorkbookRels writes.
        for (int i = 0; i < names.Count; i++)
        {
            int sheetId = i + 1;
            xml.Append($"<sheet name=\"{EscapeAttr(names[i])}\" sheetId=\"{sheetId}\" r:id=\"rId{sheetId}\"/>");
        }
        xml.Append("</sheets>");
        // Defined names without a name or a reference are left out.
        List<XlsxDefinedName> usable = definedNames
            .Where(d => !string.IsNullOrWhiteSpace(d.Name) && !string.IsNullOrWhiteSpace(d.Reference))
            .ToList();
        if (usable.Count > 0)
        {
            xml.Append("<definedNames>");
            foreach (XlsxDefinedName definedName in usable)
            {
                xml.Append($"<definedName name=\"{EscapeAttr(definedName.Name)}\">{Escape(definedName.Reference)}</definedName>");
            }
            xml.Append("</definedNames>");
        }

        if (pivotCount > 0)
        {
            // The cache ids are the pivot numbers assigned in Write, the same numbers that were
            // passed to XlsxPivotPartBuilder.Baue.
            xml.Append("<pivotCaches>");
            for (int p = 1; p <= pivotCount; p++)
            {
                string cacheId = p.ToString(CultureInfo.InvariantCulture);
                xml.Append($"<pivotCache cacheId=\"{cacheId}\" r:id=\"rIdPivot{cacheId}\"/>");
            }
            xml.Append("</pivotCaches>");
        }
        xml.Append("</workbook>");
        return xml.ToString();
    }

    private static string WorkbookRels(int sheetCount, int pivotCount = 0)
    {
        StringBuilder xml = new();
        xml.Append(Declaration())
            .Append($"<Relationships xmlns=\"{RelNs}\">");
        for (int i = 0; i < sheetCount; i++)
        {
            xml.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"{RNs}/worksheet\" "
                + $"Target=\"worksheets/sheet{i + 1}.xml\"/>");
        }
        // Styles and shared strings take the two ids after the sheets. Example: 3 sheets use rId1
        // to rId3, styles rId4 and shared strings rId5. Pivot caches use a separate rIdPivotN
        // prefix, so they cannot collide with these numbers.
        int stylesRelationshipIndex = sheetCount + 1;
        xml.Append($"<Relationship Id=\"rId{stylesRelationshipIndex}\" Type=\"{RNs}/styles\" Target=\"styles.xml\"/>");
        xml.Append($"<Relationship Id=\"rId{stylesRelationshipIndex + 1}\" Type=\"{RNs}/sharedStrings\" "
            + "Target=\"sharedStrings.xml\"/>");
        for (int p = 1; p <= pivotCount; p++)
        {
            string index = p.ToString(CultureInfo.InvariantCulture);
            xml.Append($"<Relationship Id=\"rIdPivot{index}\" Type=\"{RNs}/pivotCacheDefinition\" "
                + $"Target=\"pivotCache/pivotCacheDefinition{index}.xml\"/>");
        }
        xml.Append("</Relationships>");
        return xml.ToString();
    }

    private static void WritePivotParts(
        ZipArchive archive,
        IReadOnlyList<(int SheetIndex, XlsxPivotTeile Teile)> pivotParts)
    {
        // For pivot number N this writes cache definition N with a rels part pointing to records
        // N, then the records, then table N with a rels part pointing back to definition N; N is
        // the list position plus one, matching WorkbookXml, WorkbookRels and ContentTypes.
        for (int i = 0; i < pivotParts.Count; i++)
        {
            string index = (i + 1).ToString(CultureInfo.InvariantCulture);
            WriteEntry(archive, "xl/pivotCache/pivotCacheDefinition" + index + ".xml", pivotParts[i].Teile.CacheDefinition);
            WriteEntry(archive, "xl/pivotCache/_rels/pivotCacheDefinition" + index + ".xml.rels",
                Declaration() + "<Relationships xmlns=\"" + RelNs + "\"><Relationship Id=\"rId1\" Type=\"" + RNs +
                "/pivotCacheRecords\" Target=\"pivotCacheRecords" + index + ".xml\"/></Relationships>");
            WriteEntry(archive, "xl/pivotCache/pivotCacheRecords" + index + ".xml", pivotParts[i].Teile.CacheRecords);
            WriteEntry(archive, "xl/pivotTables/pivotTable" + index + ".xml", pivotParts[i].Teile.TableDefinition);
            WriteEntry(archive, "xl/pivotTables/_rels/pivotTable" + index + ".xml.rels",
                Declaration() + "<Relationships xmlns=\"" + RelNs + "\"><Relationship Id=\"rId1\" Type=\"" + RNs +
                "/pivotCacheDefinition\" Target=\"../pivotCache/pivotCacheDefinition" + index + ".xml\"/></Relationships>");
        }
    }

    private static void WriteSheetRelationships(
        ZipArchive archive,
        int sheetCount,
        int?[] drawingIndexBySheet,
        IReadOnlyList<(int SheetIndex, XlsxPivotTeile Teile)> pivotParts)
    {
        for (int s = 0; s < sheetCount; s++)
        {
            int? drawingIndex = drawingIndexBySheet[s];
            // Collects the pivot numbers owned by this sheet, in pivot order.
            List<int> ownedPivots = new();
            for (int p = 0; p < pivotParts.Count; p++)
            {
                if (pivotParts[p].SheetIndex == s)
                {
                    ownedPivots.Add(p + 1);
                }
            }
            // A sheet with neither a drawing nor a pivot table gets no rels part.
            if (!drawingIndex.HasValue && ownedPivots.Count == 0)
            {
                continue;
            }

            StringBuilder rels = new();
            rels.Append(Declaration()).Append($"<Relationships xmlns=\"{RelNs}\">");
            if (drawingIndex.HasValue)
            {
                rels.Append($"<Relationship Id=\"rId1\" Type=\"{RNs}/drawing\" "
                    + $"Target=\"../drawings/drawing{drawingIndex}.xml\"/>");
            }
            // Pivot relationships start at rId2 whether or not a drawing uses rId1, so the drawing
            // id the worksheet refers to stays fixed at rId1.
            int relationshipId = 2;
            foreach (int pivotNumber in ownedPivots)
            {
                rels.Append("<Relationship Id=\"rId" + relationshipId.ToString(CultureInfo.InvariantCulture) + "\" "
                    + "Type=\"" + RNs + "/pivotTable\" Target=\"../pivotTables/pivotTable"
                    + pivotNumber.ToString(CultureInfo.InvariantCulture) + ".xml\"/>");
                relationshipId++;
            }
            rels.Append("</Relationships>");
            WriteEntry(archive, $"xl/worksheets/_rels/sheet{s + 1}.xml.rels", rels.ToString());
        }
    }

    private static string ContentTypes(
        int sheetCount,
        IReadOnlyList<XlsxWriteSheet>? sheets = null,
        int?[]? drawingIndexBySheet = null,
        bool hasCustomProperties = false,
        int pivotCount = 0)
    {
        StringBuilder xml = new();
        xml.Append(Declaration())
            .Append($"<Types xmlns=\"{CtNs}\">");
        // Default entries cover every .rels, plain .xml and .png part; parts with a specific type
        // get an Override by name.
        xml.Append("<Default Extension=\"rels\" ContentType=\""
            + "application/vnd.openxmlformats-package.relationships+xml\"/>");
        xml.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
        xml.Append("<Default Extension=\"png\" ContentType=\"image/png\"/>");
        xml.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\""
            + "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
        for (int i = 0; i < sheetCount; i++)
        {
            xml.Append($"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" "
                + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        }
        xml.Append("<Override PartName=\"/xl/styles.xml\" ContentType=\""
            + "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        xml.Append("<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\""
            + "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/>");
        if (hasCustomProperties)
        {
            xml.Append("<Override PartName=\"/" + CustomPropertiesPart + "\" "
                + "ContentType=\"application/vnd.openxmlformats-officedocument.custom-properties+xml\"/>");
        }
        // Chart numbers are counted here in the same sheet and chart order as in
        // WriteDrawingParts, so each override names a chart part that is actually written.
        if (sheets is not null && drawingIndexBySheet is not null)
        {
            int chartCounter = 1;
            for (int s = 0; s < sheets.Count; s++)
            {
                int? drawingIndex = drawingIndexBySheet[s];
                if (!drawingIndex.HasValue)
                {
                    continue;
                }

                xml.Append($"<Override PartName=\"/xl/drawings/drawing{drawingIndex}.xml\" "
                    + "ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
                foreach (XlsxWriteChart _ in sheets[s].Charts)
                {
                    xml.Append($"<Override PartName=\"/xl/charts/chart{chartCounter}.xml\" "
                        + "ContentType=\"application/vnd.openxmlformats-officedocument.drawingml.chart+xml\"/>");
                    chartCounter++;
                }
            }
        }
        for (int p = 1; p <= pivotCount; p++)
        {
            string index = p.ToString(CultureInfo.InvariantCulture);
            xml.Append("<Override PartName=\"/xl/pivotCache/pivotCacheDefinition" + index + ".xml\" "
                + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.pivotCacheDefinition+xml\"/>");
            xml.Append("<Override PartName=\"/xl/pivotCache/pivotCacheRecords" + index + ".xml\" "
                + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.pivotCacheRecords+xml\"/>");
            xml.Append("<Override PartName=\"/xl/pivotTables/pivotTable" + index + ".xml\" "
                + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.pivotTable+xml\"/>");
        }
        xml.Append("</Types>");
        return xml.ToString();
    }

    private static string RootRels(bool hasCustomProperties = false)
    {
        // The custom properties relationship is added only when the part itself is written.
        return Declaration()
            + $"<Relationships xmlns=\"{RelNs}\">"
            + $"<Relationship Id=\"rId1\" Type=\"{RNs}/officeDocument\" "
            + "Target=\"xl/workbook.xml\"/>"
            + (hasCustomProperties
                ? $"<Relationship Id=\"rIdCustom\" Type=\"{RNs}/custom-properties\" Target=\"{CustomPropertiesPart}\"/>"
                : string.Empty)
            + "</Relationships>";
    }

    private static bool TryParseDate(string value, out double serial)
    {
        serial = 0;
        // Only these three exact invariant formats are accepted. The serial is the number of days
        // since ExcelEpoch, with the time of day as a fraction, so 12:00 adds 0.5; a negative
        // serial is rejected and the cell is stored as text.
        string[] formats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"];
        if (!DateTime.TryParseExact(
            value.Trim(),
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime date))
        {
            return false;
        }
        serial = (date - ExcelEpoch).TotalDays;
        return serial >= 0;
    }

    /// <summary>Spaltenkennung für eine 1-basierte Spalte (Excel-Alphabet A…Z, AA…).</summary>
    private static string ColumnLetter(int column)
    {
        StringBuilder name = new();
        while (column > 0)
        {
            // This is bijective base 26: subtracting 1 before each step makes Z follow Y and AA
            // follow Z. Example: 28 gives remainder 1 (B), then 27 / 26 = 1 gives remainder 0 (A),
            // so the result is AB. A value of 0 or less yields A.
            int remainder = (column - 1) % 26;
            name.Insert(0, (char)('A' + remainder));
            column = (column - 1) / 26;
        }
        return name.Length == 0 ? "A" : name.ToString();
    }

    /// <summary>Bereinigt und dedupliziert Blattnamen nach den OOXML-Grenzen.</summary>
    private static List<string> UniqueSheetNames(IReadOnlyList<XlsxWriteSheet> sheets)
    {
        List<string> names = new(sheets.Count);
        // The comparison ignores case, because sheet names that differ only in case count as equal
        // within a workbook.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sheets.Count; i++)
        {
            string candidate = SanitizeSheetName(sheets[i].Name);
            // A name that is empty after sanitizing gets the positional default, so the third
            // sheet becomes "Tabelle 3".
            if (candidate.Length == 0)
            {
                candidate = $"Tabelle {i + 1}";
            }
            string unique = candidate;
            int serial = 2;
            // On a collision a suffix " (2)", " (3)" and so on is appended, and the base is cut so
            // the result stays within 31 characters; a 31-character name that collides once keeps
            // its first 27 characters plus " (2)". The suffix always goes onto the sanitized
            // candidate, not onto the previous attempt.
            while (!used.Add(unique))
            {
                string suffix = $" ({serial++})";
                unique = (candidate.Length + suffix.Length > 31
                    ? candidate[..(31 - suffix.Length)]
                    : candidate) + suffix;
            }
            names.Add(unique);
        }
        return names;
    }

    /// <summary>Tabellenblattnamen: 31 Zeichen, ohne : \ / ? * [ ].</summary>
    private static string SanitizeSheetName(string name)
    {
        StringBuilder builder = new(name.Length);
        foreach (char c in name)
        {
            // Forbidden characters become spaces rather than being removed; the result is trimmed,
            // cut to 31 characters and trimmed again, so it can end up shorter than 31.
            builder.Append(c is ':' or '\\' or '/' or '?' or '*' or '[' or ']' ? ' ' : c);
        }
        string value = builder.ToString().Trim();
        return value.Length == 0 ? string.Empty : (value.Length > 31 ? value[..31].Trim() : value);
    }

    private static void WriteBinaryEntry(ZipArchive archive, string path, ReadOnlyMemory<byte> bytes)
    {
        using Stream entry = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        entry.Write(bytes.Span);
    }

    private static void WriteEntry(ZipArchive archive, string path, string content)
    {
        using Stream entry = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        // Encoding.UTF8.GetBytes emits no byte order mark, so the part starts directly with the
        // XML declaration.
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        entry.Write(bytes);
    }

    private static string Declaration() => "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

    /// <summary>Maskiert XML-Text und entfernt unzulässige Steuerzeichen.</summary>
    public static string Escape(string text)
    {
        // Only &, < and > are escaped, which is enough for element text; quotes stay as they are,
        // so attribute values go through EscapeAttr instead.
        StringBuilder builder = new(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '&':
                    builder.Append("&amp;");
                    continue;
                case '<':
                    builder.Append("&lt;");
                    continue;
                case '>':
                    builder.Append("&gt;");
                    continue;
            }
            // Control characters below space, other than tab, line feed and carriage return, are
            // dropped because XML 1.0 does not allow them; a text of a, U+0001 and b becomes "ab".
            if (c >= ' ' || c is '\t' or '\n' or '\r')
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time. Unlike Escape, this method leaves control characters in place.
    /// </summary>
    private static string EscapeAttr(string value) => value
        .Replace("&", "&amp;")
        .Replace("\"", "&quot;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;");

    /// <summary>Maskiert Text für XML-Attribute.</summary>
    public static string EscapeAttribut(string value) => EscapeAttr(value);

    /// <summary>Persistente Zellstile mit Kombination aus Format, Stil und Füllung.</summary>
    private sealed class CellStyleTable
    {
        /// <summary>
        /// Custom number formats are numbered upward from this id in order of first use, while
        /// lower ids are built-in formats.
        /// </summary>
        private const int FirstCustomFormatId = 164;

        /// <summary>
        /// The first four cell formats are preseeded with the combinations of bold and date, so
        /// index 0 is the plain default that needs no s attribute. Styles compare by value, so an
        /// identical combination reuses its index.
        /// </summary>
        private readonly List<Stil> _styles =
        [
            new(false, false, null, null, null, 0, null, null),
            new(true, false, null, null, null, 0, null, null),
            new(false, true, null, null, null, 0, null, null),
            new(true, true, null, null, null, 0, null, null)
        ];

        /// <summary>
        /// Custom format codes in order of first use; position i becomes numFmtId 164 + i.
        /// </summary>
        private readonly List<string> _formats = [];

        /// <summary>Differentialformate für bedingte Formatierungen (Hervorhebung etc.).</summary>
        private readonly List<string> _dxfs = [];

        /// <summary>
        /// Cached dxf index of the highlight format, or -1 until it is first requested.
        /// </summary>
        private int _hervorhebung = -1;

        // Daten der Schrift- und Flächen-/Rahmensätze.
        private readonly List<(bool Bold, string? FontColor)> _fonts = [new(false, null), new(true, null)];

        /// <summary>
        /// Solid fill colors as six-digit hex in order of first use; fill ids 0 and 1 are reserved
        /// for the required none and gray125 fills, so position i becomes fillId i + 2.
        /// </summary>
        private readonly List<string> _fills = [];

        /// <summary>
        /// Border set 0 is the empty default, and BorderIdFor returns it for a cell without edges.
        /// </summary>
        private readonly List<Rahmen> _borders = [default];

        /// <summary>Persistenter Stil für bedingte Formatierungen (Dunkelrot auf Hellrot).</summary>
        public int Hervorhebung()
        {
            // The highlight dxf is registered on first use only, so a sheet set without simple
            // comparison rules adds nothing for it to styles.xml.
            if (_hervorhebung < 0)
            {
                _hervorhebung = DxfKennung(
                    "<dxf><font><color rgb=\"FF9C0006\"/></font>"
                    + "<fill><patternFill><bgColor rgb=\"FFFFC7CE\"/></patternFill></fill></dxf>");
            }
            return _hervorhebung;
        }

        /// <summary>Persistiert ein Differenzformat für eine Format-Regel.</summary>
        public int Dxf(XlsxDifferentialFormat format)
        {
            StringBuilder xml = new("<dxf>");
            // A font element is written only if at least one font property is set; a property set
            // to false is written explicitly with val="0" rather than being omitted.
            if (format.Bold is not null || format.Italic is not null || format.Strike is not null
                || format.FontColor is not null)
            {
                xml.Append("<font>");
                if (format.Bold is { } bold) xml.Append(bold ? "<b/>" : "<b val=\"0\"/>");
                if (format.Italic is { } italic) xml.Append(italic ? "<i/>" : "<i val=\"0\"/>");
                if (format.Strike is { } strike) xml.Append(strike ? "<strike/>" : "<strike val=\"0\"/>");
                if (format.FontColor is { } color) xml.Append($"<color rgb=\"{ToArgbHex(color)}\"/>");
                xml.Append("</font>");
            }
            if (format.FillColor is { } fill)
            {
                xml.Append($"<fill><patternFill><bgColor rgb=\"{ToArgbHex(fill)}\"/></patternFill></fill>");
            }
            // Rules with the same format produce the same XML and therefore share one dxf index.
            return DxfKennung(xml.Append("</dxf>").ToString());
        }

        /// <summary>Findet oder legt einen Differentialformat-Satz an.</summary>
        private int DxfKennung(string xml)
        {
            // Entries are deduplicated by exact XML text; a new entry gets the next index, which
            // matches its position in the dxfs element that ToXml writes.
            int vorhanden = _dxfs.IndexOf(xml);
            if (vorhanden >= 0)
            {
                return vorhanden;
            }
            _dxfs.Add(xml);
            return _dxfs.Count - 1;
        }

        public string Attribute(XlsxWriteCell cell, bool date)
        {
            // Builds the complete style key for a cell; the edges are turned into a border id
            // first, which may register a new border set.
            Rahmen border = new(cell.BorderLeft, cell.BorderRight, cell.BorderTop, cell.BorderBottom);
            Stil style = new(
                cell.Bold,
                date,
                string.IsNullOrEmpty(cell.NumberFormat) ? null : cell.NumberFormat,
                Normiert(cell.TextColorHex),
                Normiert(cell.BackgroundHex),
                BorderIdFor(border),
                cell.HorizontalAlign,
                cell.VerticalAlign);
            int index = IndexFor(style);
            // The default style 0 emits no s attribute; any other style references its cellXfs
            // position.
            return index == 0 ? string.Empty : $" s=\"{index}\"";
        }

        public string ToXml()
        {
            StringBuilder xml = new();
            xml.Append(Declaration())
                .Append($"<styleSheet xmlns=\"{MainNs}\">");
            // Must be called after all cells and rules are registered, because every list here
            // only grows while the sheets are rendered.
            if (_formats.Count > 0)
            {
                xml.Append($"<numFmts count=\"{_formats.Count}\">");
                for (int i = 0; i < _formats.Count; i++)
                {
                    xml.Append($"<numFmt numFmtId=\"{FirstCustomFormatId + i}\" "
                        + $"formatCode=\"{EscapeAttr(_formats[i])}\"/>");
                }
                xml.Append("</numFmts>");
            }
            xml.Append($"<fonts count=\"{_fonts.Count}\">");
            // The font list always begins with regular and bold without color; fontId in cellXfs
            // is the position of a style's (bold, color) pair in this list.
            foreach ((bool Bold, string? FontColor) font in _fonts)
            {
                bool bold = font.Bold;
                string? fontColor = font.FontColor;
                xml.Append("<font>").Append(bold ? "<b/>" : string.Empty)
                    .Append("<sz val=\"11\"/>")
                    .Append(fontColor is null ? string.Empty : "<color rgb=\"FF" + fontColor + "\"/>")
                    .Append("<name val=\"Calibri\"/></font>");
            }
            xml.Append("</fonts>");
            // With no custom fills only the none fill is written, which is enough because every
            // style then has fillId 0.
            if (_fills.Count == 0)
            {
                xml.Append("<fills count=\"1\"><fill><patternFill "
                    + "patternType=\"none\"/></fill></fills>");
            }
            else
            {
                // The count includes the two reserved fills written ahead of the custom ones.
                xml.Append($"<fills count=\"{_fills.Count + 2}\">")
                    .Append("<fill><patternFill patternType=\"none\"/></fill>")
                    .Append("<fill><patternFill patternType=\"gray125\"/></fill>");
                foreach (string fill in _fills)
                {
                    xml.Append("<fill><patternFill patternType=\"solid\">")
                        .Append($"<fgColor rgb=\"FF{fill}\"/><bgColor indexed=\"64\"/>")
                        .Append("</patternFill></fill>");
                }
                xml.Append("</fills>");
            }
            xml.Append($"<borders count=\"{_borders.Count}\">");
            foreach (Rahmen rahmen in _borders)
            {
                xml.Append("<border>")
                    .Append(KanteXml("left", rahmen.Left))
                    .Append(KanteXml("right", rahmen.Right))
                    .Append(KanteXml("top", rahmen.Top))
                    .Append(KanteXml("bottom", rahmen.Bottom))
                    .Append("<diagonal/></border>");
            }
            xml.Append("</borders>")
                .Append("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\""
                    + " borderId=\"0\"/></cellStyleXfs>")
                .Append($"<cellXfs count=\"{_styles.Count}\">");
            foreach (Stil style in _styles)
            {
                // A custom format wins; otherwise date styles use DateFormatId and all others use
                // the general format 0.
                int numFmtId = style.Format is null
                    ? (style.Date ? DateFormatId : 0)
                    : FirstCustomFormatId + _formats.IndexOf(style.Format);
                int fontId = _fonts.IndexOf((style.Bold, style.FontColor));
                // The +2 offset skips the reserved none and gray125 fills, matching the order
                // written above.
                int fillId = style.Fill is null ? 0 : _fills.IndexOf(style.Fill) + 2;
                xml.Append($"<xf numFmtId=\"{numFmtId}\" fontId=\"{fontId}\" fillId=\"{fillId}\" "
                    + $"borderId=\"{style.BorderId}\" xfId=\"0\"");
                // Apply flags are set only for the parts that differ from the default.
                if (numFmtId != 0) xml.Append(" applyNumberFormat=\"1\"");
                if (style.Bold || style.FontColor is not null) xml.Append(" applyFont=\"1\"");
                if (fillId != 0) xml.Append(" applyFill=\"1\"");
                if (style.BorderId != 0) xml.Append(" applyBorder=\"1\"");
                if (style.HAlign is not null || style.VAlign is not null)
                {
                    xml.Append(" applyAlignment=\"1\"><alignment"
                        + (style.HAlign is { } h ? " horizontal=\"" + Waagerecht(h) + "\"" : string.Empty)
                        + (style.VAlign is { } v ? " vertical=\"" + Senkrecht(v) + "\"" : string.Empty)
                        + "/></xf>");
                }
                else
                {
                    xml.Append("/>");
                }
            }
            xml.Append("</cellXfs>")
                .Append("<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" "
                    + "builtinId=\"0\"/></cellStyles>");
            if (_dxfs.Count > 0)
            {
                xml.Append(CultureInfo.InvariantCulture, $"<dxfs count=\"{_dxfs.Count}\">");
                foreach (string dxf in _dxfs)
                {
                    xml.Append(dxf);
                }
                xml.Append("</dxfs>");
            }
            xml.Append("</styleSheet>");
            return xml.ToString();
        }

        private static string Waagerecht(XlsxHorizontalAlign align) => align switch
        {
            XlsxHorizontalAlign.Center => "center",
            XlsxHorizontalAlign.Right => "right",
            _ => "left"
        };

        private static string Senkrecht(XlsxVerticalAlign align) => align switch
        {
            XlsxVerticalAlign.Top => "top",
            XlsxVerticalAlign.Center => "center",
            _ => "bottom"
        };

        private static string StilName(XlsxBorderStyle style) => style switch
        {
            XlsxBorderStyle.Medium => "medium",
            XlsxBorderStyle.Thick => "thick",
            _ => "thin"
        };

        /// <summary>
        /// An absent edge writes an empty element; a color is included only when it has exactly six
        /// characters, and it is prefixed with the FF alpha.
        /// </summary>
        private static string KanteXml(string name, XlsxWriteBorder? kante)
        {
            return kante is { } border
                ? $"<{name} style=\"{StilName(border.Style)}\">"
                    + ((border.ColorHex is { Length: 6 } c) ? $"<color rgb=\"FF{c}\"/>" : string.Empty)
                    + "</" + name + ">"
                : "<" + name + "/>";
        }

        /// <summary>
        /// Accepts exactly six characters and upper-cases them, so ff0000 becomes FF0000, while a
        /// value with a leading # has seven characters and yields null.
        /// </summary>
        private static string? Normiert(string? hex) =>
            hex is { Length: 6 } ? hex.ToUpperInvariant() : null;

        private int BorderIdFor(Rahmen rahmen)
        {
            // A record struct with all edges null equals default, so cells without borders map to
            // the preseeded set 0.
            if (rahmen == default)
            {
                return 0;
            }
            int vorhanden = _borders.IndexOf(rahmen);
            if (vorhanden >= 0)
            {
                return vorhanden;
            }
            _borders.Add(rahmen);
            return _borders.Count - 1;
        }

        private int IndexFor(Stil style)
        {
            // The format, font and fill a style needs are registered before the style itself is
            // looked up, so ToXml can resolve every id with IndexOf.
            if (style.Format is not null && !_formats.Contains(style.Format))
            {
                _formats.Add(style.Format);
            }
            if (!_fonts.Contains((style.Bold, style.FontColor)))
            {
                _fonts.Add((style.Bold, style.FontColor));
            }
            if (style.Fill is not null && !_fills.Contains(style.Fill))
            {
                _fills.Add(style.Fill);
            }
            // Value equality of the record struct lets cells with the same formatting share one
            // cellXfs entry.
            int vorhanden = _styles.IndexOf(style);
            if (vorhanden >= 0)
            {
                return vorhanden;
            }
            _styles.Add(style);
            return _styles.Count - 1;
        }

        /// <summary>
        /// Style key: every field takes part in equality, including the border id and both
        /// alignments.
        /// </summary>
        private readonly record struct Stil(
            bool Bold,
            bool Date,
            string? Format,
            string? FontColor,
            string? Fill,
            int BorderId,
            XlsxHorizontalAlign? HAlign,
            XlsxVerticalAlign? VAlign);

        /// <summary>Rahmenkanten einer Zelle (null = keine Kante).</summary>
        private readonly record struct Rahmen(
            XlsxWriteBorder? Left,
            XlsxWriteBorder? Right,
            XlsxWriteBorder? Top,
            XlsxWriteBorder? Bottom);

    }

    /// <summary>Gemeinsam genutzte Zeichenketten mit stabiler Indexvergabe.</summary>
    private sealed class SharedStringTable
    {
        /// <summary>
        /// The comparison is ordinal, so strings that differ only in case get separate entries.
        /// </summary>
        private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
        private readonly List<string> _strings = [];
        /// <summary>
        /// Counts every Intern call, repeats included; it is written as count next to uniqueCount.
        /// </summary>
        private int _totalReferences;

        public int Intern(string value)
        {
            // Example: interning A, B and A returns 0, 1 and 0, and leaves count at 3 and
            // uniqueCount at 2.
            _totalReferences++;
            if (_index.TryGetValue(value, out int existing))
            {
                return existing;
            }

            int index = _strings.Count;
            _index[value] = index;
            _strings.Add(value);
            return index;
        }

        public string ToXml()
        {
            StringBuilder xml = new();
            xml.Append(Declaration())
                .Append($"<sst xmlns=\"{MainNs}\" count=\"{_totalReferences}\" "
                    + $"uniqueCount=\"{_strings.Count}\">");
            foreach (string value in _strings)
            {
                // xml:space="preserve" keeps the leading and trailing spaces of the text.
                xml.Append("<si><t xml:space=\"preserve\">").Append(Escape(value)).Append("</t></si>");
            }
            xml.Append("</sst>");
            return xml.ToString();
        }
    }
}

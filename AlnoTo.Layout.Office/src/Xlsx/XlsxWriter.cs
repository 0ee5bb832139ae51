/*
 * Turns an in-memory workbook description into a complete .xlsx zip package held in a byte array.
 * Write first numbers the drawings and pivot tables per sheet. It then renders the XML of every
 * sheet while one StylesheetBuilder and one SharedStringTableBuilder collect the styles and
 * strings those cells use. Only after that does it write all parts into the archive, so styles.xml
 * and sharedStrings.xml hold everything the sheets referenced. The numbering of sheets, drawings,
 * charts, images and pivot caches is computed once and reused by the content-types, relationship
 * and part writers, so all of them must walk sheets and items in the same order. Optionally an
 * original workbook part is copied byte for byte into the package next to the generated parts.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Collections.Generic;
namespace AlnoTo.Layout.Office.Xlsx
{
    /// <summary>
    /// Minimaler, OOXML-konformer Writer für .xlsx. Schreibt aus einem
    /// XlsxWriteWorkbook (unseren eigenen Rohdaten) reines SpreadsheetML — ohne
    /// Microsoft-SDK und ohne fremde Bibliotheken.
    /// </summary>
    public static partial class XlsxWriter
    {
        /// <summary>
        /// Namespace URIs for SpreadsheetML, officeDocument relationships, package relationships,
        /// content types and DrawingML, appended into the generated XML.
        /// </summary>
        private const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string DrawingMain = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        private const string ChartNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private const int customPropertyCount = 14;
        private const string PivotTableId = "111111111";
        private const string PivotCacheId = "222222222";
        public const string CustomPropertiesPart = "docProps/custom.xml";
        /// <summary>
        /// Origin for date serials: a date is stored as the number of days, including fractions,
        /// elapsed since this moment.
        /// </summary>
        private static readonly DateTime excelEpoch = new(1899, 12, 30, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary>Erzeugt ein gültiges .xlsx-Paket aus einem Rohpaket.</summary>
        public static byte[] Write(XlsxWriteWorkbook workbook) => Write(workbook, null, null);
        /// <summary>Schreibt eine frische neue Excel-Datei oder übernimmt ein unverändertes Original vollständig.</summary>
        public static byte[] Write(XlsxWriteWorkbook workbook, string originalPartsFormat, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> originalParts)
        {
            // A null workbook throws at once, before any part is built.
            ArgumentNullException.ThrowIfNull(workbook);
            // The original workbook bytes are kept only when the format tag equals
            // XlsxWorkbookArchiv.Format, the dictionary is present, it has an entry under
            // XlsxWorkbookArchiv.WorkbookPart, and that entry is not empty. Whether this is null
            // is the single switch for the extra content-type override, the extra root
            // relationship and the extra zip entry further down.
            byte[] originalWorkbookBytes = originalPartsFormat == XlsxWorkbookArchiv.Format
                && originalParts is not null
                && originalParts.TryGetValue(XlsxWorkbookArchiv.WorkbookPart, out ReadOnlyMemory<byte> originalWorkbook)
                && originalWorkbook.Length > 0
                    ? originalWorkbook.ToArray()
                    : null;
            // A workbook without sheets still gets one sheet named Tabelle1, so the package always
            // has at least one worksheet.
            List<XlsxWriteSheet> sheets = workbook.Sheets.Count > 0 ? workbook.Sheets : [new XlsxWriteSheet("Tabelle1")];
            // Names are sanitized and made unique here; their list order is the sheet order that
            // every sheet{k} part and rId{k} relationship relies on.
            List<string> sheetNames = Sheetbezeichner(sheets);
            // Drawing numbers go only to sheets that have at least one chart or image, counting up
            // from 1 in sheet order. For sheets [charts, nothing, one image] the array becomes [1,
            // null, 2].
            int?[] drawingIndexBySheet = new int?[sheets.Count];
            int drawingIndex = 1;
            for (int index = 0; index < sheets.Count; index++)
                if (sheets[index].Charts.Count > 0 || sheets[index].Images.Count > 0) drawingIndexBySheet[index] = drawingIndex++;
            // Pivot tables are collected in sheet order, and their list position + 1 becomes the
            // shared id of the cache definition, cache records and table parts.
            var orderedPivotParts = new List<(int SheetIndex, XlsxPivotTeile Teile)>();
            for (int sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
                foreach (XlsxWritePivotTable pivot in sheets[sheetIndex].PivotTables)
                    if (XlsxPivotWriteSupport.IstSchreibbar(pivot, out _))
                    {
                        // The id is taken from the count before adding. If Baue returns null,
                        // nothing is added and the next writable pivot reuses the same id, so ids
                        // stay gapless 1..N.
                        int id = orderedPivotParts.Count + 1;
                        XlsxPivotTeile teile = XlsxPivotPartBuilder.Baue(pivot, workbook, id, "PivotTable" + id.ToString(CultureInfo.InvariantCulture));
                        if (teile is not null) orderedPivotParts.Add((sheetIndex, teile));
                    }
            // One style builder and one string table serve all sheets, so identical styles and
            // texts are stored once for the whole workbook.
            var styleBuilder = new StylesheetBuilder();
            var sharedStrings = new SharedStringTableBuilder();
            // All sheet XML is rendered before the archive is opened. Rendering fills the style
            // and string builders, which are serialized afterwards.
            List<string> sheetXmls = new(sheets.Count);
            for (int index = 0; index < sheets.Count; index++)
                sheetXmls.Add(SheetXml(sheets[index], sharedStrings, drawingIndexBySheet[index], styleBuilder));

            // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed. Disposing
            // the archive at the end of the block writes the zip central directory, so ToArray
            // must come after the block.
            using var ms = new MemoryStream();
            using (var arch = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The content-types part receives the same sheet, drawing and pivot counts that
                // the part writers below use, so every written part has a matching override.
                Write(arch, "[Content_Types].xml", ContentTypesXml(sheets.Count, sheets, drawingIndexBySheet, originalWorkbookBytes is not null, orderedPivotParts.Count));
                // The root relationships gain an extra entry only when the original workbook part
                // is kept.
                Write(arch, "_rels/.rels", RootRelationshipsXml(originalWorkbookBytes is not null));
                if (originalWorkbookBytes is not null)
                {
                    using Stream entry = arch.CreateEntry(XlsxWorkbookArchiv.WorkbookPart, CompressionLevel.Optimal).Open();
                    // The original workbook part is stored unchanged under its own part name.
                    entry.Write(originalWorkbookBytes, 0, originalWorkbookBytes.Length);
                }
                // The pivot cache count lets workbook.xml list caches 1..N that match the pivot
                // parts written below.
                Write(arch, "xl/workbook.xml", WorkbookXml(sheetNames, workbook.DefinedNames, orderedPivotParts.Count));
                // Relationship ids follow a fixed scheme: rId1..rIdN for the sheets, then styles
                // and shared strings, then the pivot caches.
                Write(arch, "xl/_rels/workbook.xml.rels", WorkbookRelationshipsXml(sheets.Count, orderedPivotParts.Count));
                // Styles are serialized only now, after every sheet has registered its cells,
                // conditional formats and borders.
                Write(arch, "xl/styles.xml", styleBuilder.Xml());
                Write(arch, "xl/sharedStrings.xml", sharedStrings.Xml());
                // Sheet parts are numbered from 1 in list order, matching the workbook
                // relationships.
                for (int i = 0; i < sheetXmls.Count; i++) Write(arch, $"{SheetPartBasis}{i + 1}.xml", sheetXmls[i]);
                // Charts, images and drawings are written per sheet, using the drawing numbers
                // assigned above.
                WriteChartAndImageParts(arch, sheets, drawingIndexBySheet);
                WritePivotParts(arch, orderedPivotParts);
                // Sheet relationship parts are written last and exist only for sheets that have a
                // drawing or pivot tables.
                WriteRelationshipParts(arch, sheets.Count, drawingIndexBySheet, orderedPivotParts);
            }
            // The finished package is copied out of the stream once the archive has been closed.
            return ms.ToArray();
        }

        /// <summary>
        /// Writes for each sheet that has a drawing number its drawing part, the drawing's
        /// relationships, one chart part per chart and one PNG media part per image.
        /// </summary>
        private static void WriteChartAndImageParts(ZipArchive archive, IReadOnlyList<XlsxWriteSheet> sheets, int?[] drawingIndexBySheet)
        {
            // Chart and image numbers run across the whole workbook in sheet order.
            // ContentTypesXml counts charts in the same order, so both sides produce the same
            // chart numbers.
            int globalChart = 1, globalImage = 1;
            for (int sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
            {
                // Sheets without charts or images have no drawing number and produce no drawing
                // parts.
                if (drawingIndexBySheet[sheetIndex] is not int drawing) continue;
                var sheet = sheets[sheetIndex];
                int[] chartIds = new int[sheet.Charts.Count];
                // The drawing XML and its relationship XML are built side by side, so every r:id
                // used in the drawing has a matching relationship entry.
                var drawingRelationships = new StringBuilder();
                drawingRelationships.Append(XmlHeader()).Append(DrawingRelationshipsPart);
                var drawingXml = new StringBuilder();
                drawingXml.Append(XmlHeader()).Append(DrawingPart);
                for (int chartIndex = 0; chartIndex < sheet.Charts.Count; chartIndex++)
                {
                    int chartId = globalChart++; chartIds[chartIndex] = chartId;
                    // Relationship ids are local to one drawing: charts get rIdChart1..n by their
                    // position on the sheet.
                    string relationshipId = $"rIdChart{chartIndex + 1}";
                    // Charts are placed side by side in bands six columns wide. Chart 0 spans
                    // columns 0 to 6 and chart 1 spans columns 6 to 12; the rows come from the
                    // fixed anchor fragments.
                    int fromColumn = 6 * chartIndex;
                    drawingXml.Append("<xdr:twoCellAnchor editAs=\"oneCell\">");
                    drawingXml.Append("<xdr:from><xdr:col>").Append(fromColumn).Append("</xdr:col><xdr:colOff>0</xdr:colOff>").Append(ChartAnchorFromRow);
                    drawingXml.Append("<xdr:to><xdr:col>").Append(fromColumn + 6).Append("</xdr:col><xdr:colOff>0</xdr:colOff>").Append(ChartAnchorToRow);
                    // Shape ids in the drawing start at 2 (chart index + 2), and images continue
                    // after the charts, so no two shapes in one drawing share an id.
                    drawingXml.Append("<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"").Append(chartIndex + 2).Append("\" name=\"Diagramm ").Append(chartIndex + 1).Append("\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>")
                        .Append("<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm><a:graphic><a:graphicData uri=\"").Append(ChartNs).Append("\"><c:chart xmlns:c=\"").Append(ChartNs).Append("\" xmlns:r=\"").Append(Rel).Append("\" r:id=\"").Append(relationshipId).Append("\"/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor>");
                    // The relationship target uses the global chart number, not the per-sheet
                    // index, so two sheets never point at the same chart part.
                    drawingRelationships.Append(RelationshipIdPart).Append(relationshipId).Append(RelationshipTypePart).Append(Rel).Append(ChartRelationshipTypePart).Append(ChartTargetPart).Append(chartId).Append(RelationshipTargetEnd);
                    // Each chart part is written as soon as its anchor is added, under the same
                    // global number used in the relationship.
                    Write(archive, $"{ChartPartBasis}{chartId}.xml", ChartXml(sheet.Charts[chartIndex]));
                }
                for (int imageIndex = 0; imageIndex < sheet.Images.Count; imageIndex++)
                {
                    var image = sheet.Images[imageIndex];
                    // Image numbers are global as well, so media files from different sheets do
                    // not collide.
                    int imageId = globalImage++;
                    // Image relationship ids continue after the charts. With two charts the first
                    // image is rIdChart3.
                    string relationshipId = $"rIdChart{sheet.Charts.Count + imageIndex + 1}";
                    // Negative anchor positions are clamped to row or column 0.
                    int row = Math.Max(0, image.AnchorRow), column = Math.Max(0, image.AnchorColumn);
                    // A width or height of zero or less falls back to a fixed default size in EMU;
                    // the same cx/cy go into both the anchor extent and the picture transform.
                    long cx = image.WidthEmu > 0 ? image.WidthEmu : 609600, cy = image.HeightEmu > 0 ? image.HeightEmu : 609600;
                    int shapeId = sheet.Charts.Count + imageIndex + 2;
                    // Images use a one-cell anchor: a top-left cell plus an absolute size, so they
                    // keep their size regardless of column widths.
                    drawingXml.Append("<xdr:oneCellAnchor><xdr:from><xdr:col>").Append(column).Append("</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>").Append(row).Append("</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:ext cx=\"").Append(cx).Append("\" cy=\"").Append(cy).Append("\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"").Append(shapeId).Append("\" name=\"Bild ").Append(imageIndex + 1).Append("\"/><xdr:cNvPicPr/></xdr:nvPicPr><xdr:blipFill><a:blip xmlns:r=\"").Append(Rel).Append("\" r:embed=\"").Append(relationshipId).Append("\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill><xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"").Append(cx).Append("\" cy=\"").Append(cy).Append("\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData/></xdr:oneCellAnchor>");
                    // The image relationship points at the media file named after the global image
                    // number, always with a .png extension.
                    drawingRelationships.Append("<Relationship Id=\"").Append(relationshipId).Append("\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image").Append(imageId).Append(".png\"/>");
                    // The PNG bytes are stored as given.
                    Write(archive, $"{ImagePartBasis}{imageId}.png", image.PngBytes);
                }
                // Both documents are closed only after all charts and images of the sheet have
                // been appended.
                drawingXml.Append(DrawingTrailer);
                drawingRelationships.Append(DrawingRelationshipsTrailer);
                // The drawing and its relationships share the drawing number, which is also what
                // the sheet's own relationship part points at.
                Write(archive, DrawingPathFor(drawing), drawingXml.ToString());
                Write(archive, DrawingRelationshipPathFor(drawing), drawingRelationships.ToString());
            }
        }

        /// <summary>Baut den Chart-Part. Achsen nur für Diagramme außer Kreis und Ring.</summary>
        private static string ChartXml(XlsxWriteChart chart)
        {
            // Maps the chart type to its chart element name; any type not listed, including bar,
            // falls back to a bar chart.
            string chartElement = chart.Type switch { XlsxChartType.Line => "lineChart", XlsxChartType.Pie => "pieChart", XlsxChartType.Area => "areaChart", XlsxChartType.Scatter => "scatterChart", XlsxChartType.Doughnut => "doughnutChart", _ => "barChart" };
            var series = chart.EffectiveSeries;
            // Null categories count as an empty list, which gives an empty point cache but still a
            // valid series.
            var categories = chart.Categories ?? [];
            var sb = new StringBuilder();
            sb.Append(XmlHeader()).Append(ChartPart);
            sb.Append("<c:chart><c:plotArea><c:").Append(chartElement).Append('>');
            // Each chart family gets its own leading settings: the bar fragment, standard grouping
            // for line, lineMarker style for scatter; pie, area and doughnut get none.
            if (chartElement == "barChart") sb.Append(BarChartPart);
            else if (chartElement == "lineChart") sb.Append("<c:grouping val=\"standard\"/>");
            else if (chartElement == "scatterChart") sb.Append("<c:scatterStyle val=\"lineMarker\"/>");
            // Series index and order both come from the loop position, so series are numbered 0,
            // 1, 2 in list order.
            for (int seriesIndex = 0; seriesIndex < series.Count; seriesIndex++)
            {
                var chartSeries = series[seriesIndex]; string idText = seriesIndex.ToString(CultureInfo.InvariantCulture);
                sb.Append(ChartSeriesPart).Append(idText).Append(ChartSeriesPart2).Append(idText).Append(EmptyElementEnd);
                // The series title uses NameRef as its formula or a fixed fallback, and caches
                // Name (empty when null) as the displayed text.
                sb.Append(SeriesTitlePart + Escape(chartSeries.NameRef ?? EmptyChartSeriesTitle) + EmptyChartSeriesTitle2 + Escape(chartSeries.Name ?? string.Empty) + SeriesTitleEnd);
                // Scatter series need numeric x values, so the categories are written as a number
                // cache rather than a string cache.
                if (chart.Type == XlsxChartType.Scatter)
                {
                    sb.Append(ScatterChartSeriesPart).Append(Escape(chart.CategoriesRef ?? EmptyChartSeriesValues)).Append(NumberRefChartSeriesPart);
                    sb.Append(NumberRefChartSeriesPart2).Append(categories.Count).Append(EmptyElementEnd);
                    for (int categoryIndex = 0; categoryIndex < categories.Count; categoryIndex++)
                    {
                        // Each category string is parsed with invariant culture; text that does
                        // not parse becomes 0. For ["1.5", "x"] the cached x values are 1.5 and 0.
                        double number = double.TryParse(categories[categoryIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
                        sb.Append(NumberRefChartSeriesPart3).Append(categoryIndex).Append(NumberRefChartSeriesPart4).Append(number.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(NumberRefChartSeriesPart5);
                    }
                    sb.Append(NumberRefChartSeriesPart6);
                    // The y values follow the x values and are written through AppendNumbers.
                    sb.Append(ScatterValuesPart).Append(Escape(chartSeries.ValuesRef ?? EmptyValueChartSeriesValues)).Append(NumberRefChartSeriesPart);
                    AppendNumbers(sb, chartSeries.Values); sb.Append(ScatterChartSeriesPart2);
                }
                else
                {
                    // Non-scatter charts cache the categories as strings, each XML-escaped.
                    sb.Append(StringRefChartSeriesPart + Escape(chart.CategoriesRef ?? EmptyValueShowCommaKeyCategories) + StringRefChartSeriesPart2);
                    sb.Append(NumberRefChartSeriesPart2).Append(categories.Count).Append(EmptyElementEnd);
                    for (int categoryIndex = 0; categoryIndex < categories.Count; categoryIndex++)
                        sb.Append(NumberRefChartSeriesPart3).Append(categoryIndex).Append(NumberRefChartSeriesPart4).Append(Escape(categories[categoryIndex])).Append(NumberRefChartSeriesPart5);
                    sb.Append(StringCacheEnd);
                    // The values reference falls back to a fixed text when ValuesRef is null; the
                    // cached numbers follow.
                    sb.Append(NumberRefChartSeries2Part).Append(Escape(chartSeries.ValuesRef ?? EmptyValueSeriesValues)).Append(NumberRefChartSeriesPart);
                    AppendNumbers(sb, chartSeries.Values); sb.Append(NumberRefChartSeries2Part2);
                }
                sb.Append(ChartSeries2Part2);
            }
            // Pie and doughnut charts have no axes; every other type gets axis ids inside the
            // chart element and axis definitions after it.
            bool plainAxes = chart.Type is not XlsxChartType.Pie and not XlsxChartType.Doughnut;
            if (plainAxes) sb.Append(ChartSeries3Part);
            sb.Append(ChartSeriesPart3).Append(chartElement).Append('>');
            if (plainAxes)
            {
                // Scatter charts use a different axis element than the other axis types, chosen
                // here and used both as the element name and in its closing tag.
                string valueAxis = chart.Type == XlsxChartType.Scatter ? ScatterCategoriesPart : ValueSeriesKeyPart;
                sb.Append("<c:").Append(valueAxis).Append(ChartSeriesPart4).Append(ChartSeriesPart5).Append(EmptyElementEnd);
                sb.Append(CategoryChartTitlePart);
                sb.Append(CategoryChartTitlePart2).Append(ValueSeriesPart).Append(CategoryChartTitlePart3).Append(valueAxis).Append('>');
                sb.Append(ValueAxisPart);
                sb.Append(CategoryChartTitlePart);
                sb.Append(ChartSeriesPart6);
            }
            // The closing fragment is appended whether or not axes were written.
            sb.Append(ChartSeries2Part3);
            return sb.ToString();
        }
        /// <summary>
        /// Writes the point count followed by one indexed point per value, using round-trip
        /// formatting in invariant culture so the numbers read back exactly.
        /// </summary>
        private static void AppendNumbers(StringBuilder sb, IReadOnlyList<double> values)
        {
            sb.Append(NumberRefChartSeriesPart2).Append(values.Count).Append(EmptyElementEnd);
            for (int valueIndex = 0; valueIndex < values.Count; valueIndex++) sb.Append(NumberRefChartSeriesPart3).Append(valueIndex).Append(NumberRefChartSeriesPart4).Append(values[valueIndex].ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(NumberRefChartSeriesPart5);
        }

        /// <summary>
        /// Builds one worksheet part. Cells are sorted by row and then column, the sheet dimension
        /// is computed from the largest coordinates, and the child elements are appended in the
        /// order the SpreadsheetML worksheet schema requires.
        /// </summary>
        private static string SheetXml(XlsxWriteSheet sheet, SharedStringTableBuilder sharedStrings, int? drawingIndex, StylesheetBuilder styleBuilder)
        {
            // Nested sorted dictionaries give rows in ascending order and, inside each row,
            // columns in ascending order, which is the order SpreadsheetML expects cells to appear
            // in.
            var protectedByCoordinate = new SortedDictionary<int, SortedDictionary<int, XlsxWriteCell>>();
            int maxRow = 0, maxColumn = 0;
            foreach (XlsxWriteCell sourceCell in sheet.Cells)
            {
                // Cells with a row or column below 1, and cells of type Empty, are dropped and do
                // not affect the dimension.
                if (sourceCell.Row < 1 || sourceCell.Column < 1 || sourceCell.Type == XlsxCellType.Empty) continue;
                if (!protectedByCoordinate.TryGetValue(sourceCell.Row, out SortedDictionary<int, XlsxWriteCell> protectedRow)) protectedByCoordinate[sourceCell.Row] = protectedRow = new SortedDictionary<int, XlsxWriteCell>();
                // When two cells share a coordinate, the later one in the list overwrites the
                // earlier one.
                protectedRow[sourceCell.Column] = sourceCell;
                maxRow = Math.Max(maxRow, sourceCell.Row); maxColumn = Math.Max(maxColumn, sourceCell.Column);
            }
            var sb = new StringBuilder();
            sb.Append(XmlHeader()).Append(WorksheetStart);
            // The dimension runs from A1 to the largest column and row used; with column 28 and
            // row 10 the end cell is AB10. A sheet without cells gets no dimension element.
            if (maxRow > 0 && maxColumn > 0) sb.Append(DimensionSheetStart).Append(ColumnName(maxColumn)).Append(maxRow).Append(EmptyElementEnd);
            // Sheet views, column widths, sheet data, protection, auto filter, merges, conditional
            // formatting, data validation, header/footer and drawing follow in this order;
            // reordering them breaks schema order.
            AppendViews(sb, sheet);
            AppendCols(sb, sheet, maxColumn);
            sb.Append(SheetDataSheetStart);
            foreach (KeyValuePair<int, SortedDictionary<int, XlsxWriteCell>> protectedRow in protectedByCoordinate)
            {
                (int row, SortedDictionary<int, XlsxWriteCell> rowValues) = protectedRow;
                // A row gets an explicit height only when RowHeights has an entry for it and that
                // height is positive. Rows that have a height but no cells are not written at all.
                string heightAttribute = sheet.RowHeights.TryGetValue(row, out double height) && height > 0 ? DeckendesVorgangszertifikatP + height.ToString(RowHeightFormat, CultureInfo.InvariantCulture) + DeckendesVorgangszertifikatP2 : string.Empty;
                sb.Append(RowSheetStart).Append(row).Append('"').Append(heightAttribute).Append('>');
                foreach (KeyValuePair<int, XlsxWriteCell> rowProtection in rowValues)
                {
                    (int column, XlsxWriteCell cell) = rowProtection;
                    AppendCell(sb, row, column, cell, sharedStrings, styleBuilder);
                }
                sb.Append(Category);
            }
            sb.Append(SheetData2);
            IReadOnlyDictionary<string, string> sheetProtection = sheet.Protection;
            // A non-empty protection dictionary takes precedence over the Protected flag. Its
            // pairs are written as attributes sorted by key (ordinal), so the output does not
            // depend on dictionary order.
            if (sheetProtection is not null && sheetProtection.Count > 0)
            {
                sb.Append(SheetProtectionIncomingPart);
                // Keys are written as they are; only the values are attribute-escaped.
                foreach ((string key, string value) in sheetProtection.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
                    sb.Append(' ').Append(key).Append("=\"").Append(EscapeAttribute(value)).Append('"');
                sb.Append(EmptyProtected);
            }
            else if (sheet.Protected)
                sb.Append(SheetProtectionIncomingPart2);
            AppendAutoFilter(sb, sheet);
            AppendMerged(sb, sheet);
            AppendConditionalFormatting(sb, sheet, styleBuilder);
            AppendDataValidation(sb, sheet);
            AppendHeaderFooter(sb, sheet);
            // A drawing reference is written only for sheets that received a drawing number; the
            // sheet's relationship part supplies the target.
            if (drawingIndex.HasValue) sb.Append(SheetData2StartPart);
            sb.Append(TheSheetXmlParts);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the page header/footer block only when at least one of the six texts is
        /// non-empty.
        /// </summary>
        private static void AppendHeaderFooter(StringBuilder sb, XlsxWriteSheet sheet)
        {
            // The order of this array must match the element names below index by index: odd
            // header, odd footer, even header, even footer, first header, first footer.
            string[] parts = [sheet.OddHeader, sheet.OddFooter, sheet.EvenHeader, sheet.EvenFooter, sheet.FirstHeader, sheet.FirstFooter];
            if (parts.All(static text => string.IsNullOrEmpty(text))) return;
            sb.Append(HeaderFooterSheetDataPart);
            // The different-odd-even and different-first flags become attributes of the opening
            // element before it is closed.
            if (sheet.DifferentOddEven) sb.Append(ExpectedPartEnd);
            if (sheet.DifferentFirst) sb.Append(TheSheetXmlPartsEnd);
            sb.Append('>');
            string[] elements = [OddHeader, OddHeader2, OddHeader3, OddHeader4, OddHeader5, OddHeader6];
            // Empty texts are skipped, so only the headers and footers that are set appear.
            for (int i = 0; i < elements.Length; i++)
                if (!string.IsNullOrEmpty(parts[i])) sb.Append('<').Append(elements[i]).Append('>').Append(Escape(parts[i])).Append(TablePartEnd).Append(elements[i]).Append('>');
            sb.Append(HeaderFooterSheetDataPart2);
        }

        /// <summary>
        /// Writes all conditional formatting kinds of a sheet, each rule in its own block. Rules
        /// with a blank range are skipped.
        /// </summary>
        private static void AppendConditionalFormatting(StringBuilder sb, XlsxWriteSheet sheet, StylesheetBuilder styles)
        {
            // One priority counter runs across all rule kinds, so priorities are unique and follow
            // the write order: simple value rules, format rules, color scales, data bars, icon
            // sets. Two value rules and one color scale get priorities 1, 2 and 3.
            int priority = 1;
            foreach (var rule in sheet.ConditionalRules.Where(static rule => !string.IsNullOrWhiteSpace(rule.SqRef)).ToList())
            {
                sb.Append(ConditionalFormattingPart).Append(EscapeAttribute(rule.SqRef)).Append(AttributeEnd);
                // All simple value rules share one default differential format, which the style
                // builder creates the first time it is asked for.
                sb.Append(ConditionalFormattingRule3Part).Append(styles.DefaultDifferentialFormat()).Append(ConditionalFormattingRule3Part2).Append(priority++).Append(AttributeSeparator);
                sb.Append(OperatorAttribute).Append(ConditionalOperator(rule.Operator)).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part4).Append(rule.Value.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(ConditionalFormattingRule3Part5);
                // Between needs two bounds; a missing Value2 repeats Value, so the range collapses
                // to a single number.
                if (rule.Operator == XlsxConditionalOperator.Between) { double value2 = rule.Value2 ?? rule.Value; sb.Append(ConditionalFormattingRule3Part4).Append(value2.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(ConditionalFormattingRule3Part5); }
                sb.Append(ConditionalFormattingRule3Part6);
            }
            foreach (var rule in sheet.FormatRules.Where(static rule => !string.IsNullOrWhiteSpace(rule.SqRef)))
            {
                // Expression rules without a formula are skipped before the priority counter
                // moves, so they leave no gap in the numbering.
                if (rule.Type == XlsxFormatRuleType.Expression && string.IsNullOrWhiteSpace(rule.Formula)) continue;
                sb.Append(ConditionalFormattingPart).Append(EscapeAttribute(rule.SqRef)).Append(AttributeEnd);
                // Each format rule registers its own differential format; identical formats share
                // one index through the builder's deduplication.
                sb.Append(ConditionalFormattingRule3Part7).Append(FormatType(rule.Type)).Append(ConditionalFormattingRule3Part8).Append(styles.AddDifferentialFormat(rule.Format)).Append(ConditionalFormattingRule3Part2).Append(priority++).Append('"');
                if (rule.StopIfTrue) sb.Append(ConditionalFormattingRule3Part11);
                switch (rule.Type)
                {
                    case XlsxFormatRuleType.Top10:
                        // The rank is clamped to 1..1000, so a rank of 0 is written as 1.
                        sb.Append(ConditionalFormattingRule3Part12).Append(Math.Clamp(rule.Rank, 1, 1000).ToString(CultureInfo.InvariantCulture)).Append('"');
                        if (rule.Percent) sb.Append(ConditionalFormattingRule3Part14);
                        if (rule.Bottom) sb.Append(ConditionalFormattingRule3Part15);
                        break;
                    case XlsxFormatRuleType.AboveAverage:
                        if (rule.BelowAverage) sb.Append(ConditionalFormattingRule3Part16);
                        if (rule.EqualAverage) sb.Append(ConditionalFormattingRule3Part17);
                        break;
                }
                sb.Append('>');
                // Leading '=' signs and spaces are trimmed from the expression before it is
                // written, so "= A1>5" is stored as "A1>5".
                if (rule.Type == XlsxFormatRuleType.Expression) sb.Append(ConditionalFormattingRule3Part4).Append(Escape(rule.Formula.TrimStart('=', ' '))).Append(ConditionalFormattingRule3Part5);
                sb.Append(ConditionalFormattingRule3Part6);
            }
            foreach (var rule in sheet.ColorScaleRules.Where(static rule => !string.IsNullOrWhiteSpace(rule.SqRef)))
            {
                sb.Append(ConditionalFormattingPart).Append(EscapeAttribute(rule.SqRef)).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part18).Append(priority++).Append(ConditionalFormattingRule3Part19);
                // Without a middle color the scale has two stops (min and max); with one it has
                // three, and the colors are written in min, mid, max order.
                if (rule.MidColor is null)
                {
                    sb.Append(ConditionalFormattingRule3Part20); sb.Append(ColorRgbPart).Append(HexColor(rule.MinColor)).Append(EmptyElementEnd); sb.Append(ColorRgbPart).Append(HexColor(rule.MaxColor)).Append(EmptyElementEnd);
                }
                else { sb.Append(ConditionalFormattingRule3Part23); sb.Append(ColorRgbPart).Append(HexColor(rule.MinColor)).Append(EmptyElementEnd); sb.Append(ColorRgbPart).Append(HexColor(rule.MidColor)).Append(EmptyElementEnd); sb.Append(ColorRgbPart).Append(HexColor(rule.MaxColor)).Append(EmptyElementEnd); }
                sb.Append(ConditionalFormattingRule3Part24);
            }
            foreach (var rule in sheet.DataBarRules.Where(static rule => !string.IsNullOrWhiteSpace(rule.SqRef)))
            {
                sb.Append(ConditionalFormattingPart).Append(EscapeAttribute(rule.SqRef)).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part25).Append(priority++).Append(ConditionalFormattingRule3Part26);
                // A data bar reuses the same two-stop opening as a two-color scale and then gets
                // its single bar color.
                sb.Append(ConditionalFormattingRule3Part20);
                sb.Append(ColorRgbPart).Append(HexColor(rule.Color)).Append(EmptyElementEnd);
                sb.Append(ConditionalFormattingRule3Part27);
            }
            // Icon set rules also need a non-blank icon set name; the name is attribute-escaped as
            // given.
            foreach (var rule in sheet.IconSetRules.Where(static rule => !string.IsNullOrWhiteSpace(rule.SqRef) && !string.IsNullOrWhiteSpace(rule.IconSetName)))
            {
                sb.Append(ConditionalFormattingPart).Append(EscapeAttribute(rule.SqRef)).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part28).Append(priority++).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part30).Append(EscapeAttribute(rule.IconSetName)).Append(AttributeEnd);
                sb.Append(ConditionalFormattingRule3Part31);
                sb.Append(IconSetRuleEnd);
            }
        }
        /// <summary>
        /// Maps a format rule type to its rule type text; any type not listed falls back to the
        /// last branch.
        /// </summary>
        private static string FormatType(XlsxFormatRuleType type) => type switch { XlsxFormatRuleType.Top10 => ConditionalFormattingRule3Part32, XlsxFormatRuleType.AboveAverage => ConditionalFormattingRule3Part33, XlsxFormatRuleType.DuplicateValues => ConditionalFormattingRule3Part34, XlsxFormatRuleType.UniqueValues => ConditionalFormattingRule3Part35, _ => ConditionalFormattingRule3Part36 };

        /// <summary>
        /// Builds an opaque ARGB hex string, with alpha fixed at FF. For [1, 0.5, 0]: 255 → FF,
        /// 127.5 rounds away from zero to 128 → 80, 0 → 00, giving "FFFF8000".
        /// </summary>
        private static string HexColor(IReadOnlyList<double> rgb) => "FF" + Channel(rgb, 0).ToString("X2", CultureInfo.InvariantCulture) + Channel(rgb, 1).ToString("X2", CultureInfo.InvariantCulture) + Channel(rgb, 2).ToString("X2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Takes a 0..1 channel value, where a missing entry counts as 0 and values outside the
        /// range are clamped, then scales it to 0..255 with midpoint rounding away from zero.
        /// </summary>
        internal static int Channel(IReadOnlyList<double> rgb, int channel) => (int)Math.Round(Math.Clamp(rgb.Count > channel ? rgb[channel] : 0, 0, 1) * 255, MidpointRounding.AwayFromZero);

        private static void AppendDataValidation(StringBuilder sb, XlsxWriteSheet sheet)
        {
            // List validations need a range and at least one option; all other validations need a
            // range and a first formula. Entries failing these checks are dropped.
            var lists = sheet.DataValidations.Where(static validation => validation.ValidationType == XlsxValidationType.List && !string.IsNullOrWhiteSpace(validation.SqRef) && validation.Options.Count > 0).ToList();
            var numeric = sheet.DataValidations.Where(static validation => validation.ValidationType != XlsxValidationType.List && !string.IsNullOrWhiteSpace(validation.SqRef) && !string.IsNullOrWhiteSpace(validation.Formula1)).ToList();
            // The count attribute must equal the number of validations actually written, so it is
            // computed from the two filtered lists, and nothing is written when both are empty.
            int count = lists.Count + numeric.Count; if (count == 0) return;
            sb.Append(DataValidationsPart).Append(count).Append(AttributeEnd);
            foreach (var item in lists)
            {
                // Options that are null or contain a comma or a double quote are removed, because
                // the list is written as one quoted, comma-separated literal; the rest are joined
                // with the separator constant.
                var options = item.Options.Where(static option => option is not null && !option.Contains(',') && !option.Contains('"')).ToList(); string list = string.Join(TheKeyAndSource, options);
                sb.Append(DataValidationPart).Append(DataValidationListPart).Append(EscapeAttribute(item.SqRef)).Append(AttributeEnd);
                // The quoted list is escaped as element text inside the first formula.
                sb.Append(Formula1).Append(Escape("\"" + list + "\"")).Append(Formula1Part2);
                sb.Append(TablePart7);
            }
            foreach (var item in numeric)
            {
                // Non-list validations combine the type text, the operator text and the range in
                // their opening element.
                sb.Append(DataValidationPart2)
                  .Append(ValidationType(item.ValidationType))
                  .Append(AttributeSeparator)
                  .Append(OperatorAttribute)
                  .Append(ConditionalOperator(item.Operator))
                  .Append(DataValidationPart3)
                  .Append(DataValidationPart4)
                  .Append(EscapeAttribute(item.SqRef))
                  .Append(AttributeEnd);
                sb.Append(Formula1).Append(Escape(item.Formula1)).Append(Formula1Part2);
                // The second formula is written only for Between and only when it is not blank;
                // with other operators it is ignored.
                if (item.Operator == XlsxConditionalOperator.Between && !string.IsNullOrWhiteSpace(item.Formula2))
                    sb.Append(ChartSeriesFormula2Part).Append(Escape(item.Formula2)).Append(ChartSeriesFormula2Part2);
                sb.Append(TablePart7);
            }
            sb.Append(DataValidationsPart2);
        }
        /// <summary>
        /// Maps the validation type to its attribute text; types not listed use the last branch.
        /// </summary>
        private static string ValidationType(XlsxValidationType type) => type switch { XlsxValidationType.Whole => DataValidationPart5, XlsxValidationType.Decimal => DataValidationPart6, XlsxValidationType.Date => DataValidationPart7, XlsxValidationType.TextLength => DataValidationPart8, _ => DataValidationPart9, };
        /// <summary>
        /// Maps a comparison operator to its attribute text; an unknown operator is written the
        /// same way as GreaterThan. Both conditional formatting and data validation use this
        /// mapping.
        /// </summary>
        private static string ConditionalOperator(XlsxConditionalOperator op) => op switch { XlsxConditionalOperator.GreaterThan => DataValidationPart10, XlsxConditionalOperator.LessThan => DataValidationPart11, XlsxConditionalOperator.Equal => ChartSeriesCategoriesPart, XlsxConditionalOperator.NotEqual => DataValidationPart12, XlsxConditionalOperator.GreaterThanOrEqual => DataValidationPart13, XlsxConditionalOperator.LessThanOrEqual => DataValidationPart14, XlsxConditionalOperator.Between => DataValidationPart15, _ => DataValidationPart10 };

        /// <summary>
        /// Writes a frozen pane view only when at least one row or column is frozen.
        /// </summary>
        private static void AppendViews(StringBuilder sb, XlsxWriteSheet sheet)
        {
            // Negative counts are treated as 0.
            int frozenRows = Math.Max(0, sheet.FrozenRows), frozenColumns = Math.Max(0, sheet.FrozenColumns);
            if (frozenRows == 0 && frozenColumns == 0) return;
            // The first scrollable cell lies just past the frozen area. With 1 frozen row and no
            // frozen columns it is A2; with 2 frozen columns and no rows it is C1.
            string topLeftCell = $"{ColumnName(frozenColumns + 1)}{frozenRows + 1}";
            // The active pane follows from which parts are frozen: rows and columns give
            // bottomRight, rows only give bottomLeft, columns only give topRight.
            string activePane = frozenRows > 0 ? (frozenColumns > 0 ? "bottomRight" : "bottomLeft") : "topRight";
            sb.Append(SheetViewsSheetDataPart);
            sb.Append(SheetViewSheetDataPart);
            // The horizontal and vertical split attributes are written only for the directions
            // that are frozen.
            if (frozenColumns > 0) sb.Append(RowSheet2Start).Append(frozenColumns).Append('"');
            if (frozenRows > 0) sb.Append(RowSheet2Start2).Append(frozenRows).Append('"');
            sb.Append(RowSheet2Part3).Append(topLeftCell).Append(RowSheet2Part4).Append(activePane).Append(RowSheet2Part5);
            sb.Append(SheetViews);
        }

        /// <summary>
        /// Writes an auto filter only for a non-blank range, escaped as an attribute value.
        /// </summary>
        private static void AppendAutoFilter(StringBuilder sb, XlsxWriteSheet sheet)
        {
            if (!string.IsNullOrWhiteSpace(sheet.AutoFilterRange))
                sb.Append(RowSheetAutoFilterStart).Append(EscapeAttribute(sheet.AutoFilterRange)).Append(EmptyElementEnd);
        }

        /// <summary>
        /// Writes one column width element per column, each covering a single column (min and max
        /// are the same), and stops at the last column holding a cell.
        /// </summary>
        private static void AppendCols(StringBuilder sb, XlsxWriteSheet sheet, int maxColumn)
        {
            IReadOnlyList<double> widths = sheet.ColumnWidths;
            // Nothing is written when no widths are given or the sheet has no cells.
            if (widths is null || widths.Count == 0 || maxColumn <= 0) return;
            sb.Append(ColsSheetStart);
            // Widths beyond the last used column are ignored. With five widths and cells only up
            // to column 3, columns 1 to 3 are written.
            for (int index = 0; index < widths.Count && index < maxColumn; index++)
            {
                // A width of zero or less becomes 10, then is formatted with one decimal in
                // invariant culture.
                double width = widths[index] > 0 ? widths[index] : 10;
                string value = width.ToString(XlsxNumberFormats.OneDecimal, CultureInfo.InvariantCulture);
                sb.Append(Spaltenmaxbreite)
                  .Append(index + 1)
                  .Append(RowSheetActive)
                  .Append(index + 1)
                  .Append(RowSheet3Start)
                  .Append(value)
                  .Append(RowSheet3Part7);
            }
            sb.Append(ColsSheet2Part);
        }

        /// <summary>
        /// Writes one cell element, choosing its value form from the formula or the cell type.
        /// Every branch registers the cell's style, and the default style adds no attribute.
        /// </summary>
        private static void AppendCell(StringBuilder sb, int row, int column, XlsxWriteCell cell,
            SharedStringTableBuilder sharedStrings, StylesheetBuilder styles)
        {
            // The reference joins the column letters and the row number, so column 28 in row 10
            // gives AB10.
            string reference = $"{ColumnName(column)}{row}";
            // A formula takes priority over the cell type. The formula text is escaped, and a
            // cached result is written only when Value parses as a number; otherwise the formula
            // has no cached value.
            if (!string.IsNullOrEmpty(cell.Formula))
            {
                string cached = double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                    ? TheRow + number.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture) + TheSheetDataPart
                    : string.Empty;
                sb.Append(ListSheetData).Append(reference).Append('"').Append(styles.RegisterCell(cell)).Append('>');
                sb.Append(Formula).Append(Escape(cell.Formula)).Append(TheSheetDataPart2).Append(cached).Append(TheSheetDataPart3);
                return;
            }
            switch (cell.Type)
            {
                // Numbers that fail to parse do not match this case and fall through to the
                // default, where they are stored as shared text.
                case XlsxCellType.Number when double.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number):
                    sb.Append(ListSheetData).Append(reference).Append('"').Append(styles.RegisterCell(cell)).Append('>');
                    sb.Append(TheRow).Append(number.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(ListSheetData2);
                    break;
                // Dates are stored as serial numbers and registered with the date flag so they get
                // a date number format. A value that does not parse, or lies before the epoch,
                // falls through to shared text.
                case XlsxCellType.Date when TryParseExcelDate(cell.Value, out double serial):
                    sb.Append(ListSheetData).Append(reference).Append('"').Append(styles.RegisterCell(cell, date: true)).Append('>');
                    sb.Append(TheRow).Append(serial.ToString(XlsxNumberFormats.RoundTripFloat, CultureInfo.InvariantCulture)).Append(ListSheetData2);
                    break;
                case XlsxCellType.Bool:
                    string boolValue = cell.Value.Trim();
                    // After trimming, only "1" or TrueText (any casing) count as true; every other
                    // value, "yes" included, becomes 0.
                    bool value = boolValue == XlsxNumberFormats.One || boolValue.Equals(TrueText, StringComparison.OrdinalIgnoreCase);
                    sb.Append(ListSheetData).Append(reference).Append(RowSheet10Indifferent).Append(styles.RegisterCell(cell)).Append('>');
                    sb.Append(TheRow).Append(value ? XlsxNumberFormats.One : XlsxNumberFormats.Zero).Append(ListSheetData2);
                    break;
                default:
                    // Text and unmatched values go into the shared string table, and the cell
                    // stores only the index it gets back.
                    int index = sharedStrings.Register(cell.Value);
                    sb.Append(ListSheetData).Append(reference).Append(RowSheet10Boolean).Append(styles.RegisterCell(cell)).Append('>');
                    sb.Append(TheRow).Append(index).Append(ListSheetData2);
                    break;
            }
        }

        private static void AppendMerged(StringBuilder sb, XlsxWriteSheet sheet)
        {
            // Keeps only ranges that start at row and column 1 or later, are not inverted and
            // cover more than one cell. B2:B2 is dropped, and so is a range whose end lies before
            // its start.
            List<XlsxMergedRange> merges = sheet.MergedRanges.Where(static range =>
                range.Row1 >= 1 && range.Column1 >= 1 && range.Row2 >= range.Row1 &&
                range.Column2 >= range.Column1 && (range.Row2 > range.Row1 || range.Column2 > range.Column1)).ToList();
            if (merges.Count == 0) return;
            // The count attribute uses the filtered list, so it matches the merge elements
            // written.
            sb.Append(ListSheet10StartPart).Append(merges.Count).Append(AttributeEnd);
            foreach (XlsxMergedRange merge in merges)
            {
                // The reference is start cell, separator, end cell, for example B2 to D4.
                string reference = $"{ColumnName(merge.Column1)}{merge.Row1}{ChartSeriesValues2Part}{ColumnName(merge.Column2)}{merge.Row2}";
                sb.Append(TablePart4).Append(reference).Append(EmptyElementEnd);
            }
            sb.Append(ListSheet10EndPart);
        }

        /// <summary>Baut den Part xl/workbook.xml.</summary>
        private static string WorkbookXml(IReadOnlyList<string> names, IReadOnlyList<XlsxDefinedName> definierte_Namen, int pivotCacheCount = 0)
        {
            // Sheets are listed in order; sheet i+1 gets sheetId i+1 and the relationship id with
            // the same number, matching WorkbookRelationshipsXml.
            var sb = new StringBuilder();
            sb.Append(XmlHeader()).Append(WorkbookPart);
            for (int i = 0; i < names.Count; i++)
                sb.Append(WorkbookPart2).Append(EscapeAttribute(names[i])).Append(TheIDPart).Append(i + 1).Append(SheetRelationshipIdPart).Append(i + 1).Append(EmptyElementEnd);
            sb.Append(WorkbookPart3);
            // Defined names need both a name and a reference; the name is attribute-escaped and
            // the reference is escaped as element text.
            var validateName = definierte_Namen.Where(static n => !string.IsNullOrWhiteSpace(n.Name) && !string.IsNullOrWhiteSpace(n.Reference)).ToList();
            if (validateName.Count > 0)
            {
                sb.Append(WorkbookPart4);
                foreach (XlsxDefinedName name in validateName)
                    sb.Append(WorkbookPart5).Append(EscapeAttribute(name.Name)).Append(AttributeEnd).Append(Escape(name.Reference)).Append(WorkbookPart6);
                sb.Append(WorkbookPart7);
            }
            // Pivot caches are numbered 1..N, and each cache id is paired with the relationship of
            // the same number, matching the pivot cache relationships and parts.
            if (pivotCacheCount > 0)
            {
                sb.Append(WorkbookPart8);
                for (int index = 1; index <= pivotCacheCount; index++)
                {
                    string cacheId = index.ToString(CultureInfo.InvariantCulture);
                    sb.Append(WorkbookPart9).Append(cacheId).Append(WorkbookPart10).Append(cacheId).Append(EmptyElementEnd);
                }
                sb.Append(WorkbookPart11);
            }
            sb.Append(WorkbookXmlPart2);
            return sb.ToString();
        }

        private static string WorkbookRelationshipsXml(int sheetCount, int pivotCacheCount = 0)
        {
            var sb = new StringBuilder();
            sb.Append(XmlHeader()).Append(WorkbookRelationshipsPart);
            // Workbook-Rels weisen die Sheets per fester Reihenfolge ihren Dateien zu
            // (rId(k) == sheet{k}.xml).
            for (int i = 0; i < sheetCount; i++)
                sb.Append(WorkbookRelationshipsPart2).Append(i + 1).Append(RelationshipTypePart).Append(Rel).Append(WorksheetRelationshipPart).Append(WorksheetTargetPart).Append(i + 1).Append(RelationshipTargetEnd);
            // Styles take the first relationship id after the sheets and shared strings the next
            // one, so with three sheets they are rId4 and rId5.
            int stylesId = sheetCount + 1;
            sb.Append(WorkbookRelationshipsPart2).Append(stylesId).Append(RelationshipTypePart).Append(Rel).Append(StylesRelationshipPart);
            sb.Append(WorkbookRelationshipsPart2).Append(stylesId + 1).Append(RelationshipTypePart).Append(Rel).Append(SharedStringsRelationshipPart).Append(SharedStringsRelationshipPart2);
            // Pivot cache relationships use their own id prefix with numbers 1..N, so they cannot
            // clash with the numeric sheet ids.
            for (int i = 1; i <= pivotCacheCount; i++)
            {
                string id = i.ToString(CultureInfo.InvariantCulture);
                sb.Append(PivotCacheRelationshipIdPart).Append(id).Append(RelationshipTypePart).Append(Rel).Append(PivotCacheRelationshipPart).Append(PivotCacheTargetPart).Append(id).Append(RelationshipTargetEnd);
            }
            sb.Append(RelationshipsEnd);
            return sb.ToString();
        }

        /// <summary>
        /// Lists the content type of every generated part. Its numbering must follow the same rules
        /// as the part writers: sheets 1..N, drawings by their assigned number, charts counted
        /// across sheets in sheet order, pivot parts 1..N.
        /// </summary>
        private static string ContentTypesXml(int sheetCount, IReadOnlyList<XlsxWriteSheet> sheets = null, int?[] drawingIndexBySheet = null, bool keepOriginalWorkbook = false, int pivotCacheCount = 0)
        {
            var sb = new StringBuilder();
            sb.Append(XmlHeader());
            sb.Append(ContentTypesPart);
            sb.Append(ContentTypesDefaultPart);
            sb.Append(ContentTypesDefaultPart2);
            sb.Append(ContentTypesDefaultPart3);
            sb.Append(ContentTypesWorkbookPart);
            // One override per sheet part, numbered from 1.
            for (int i = 0; i < sheetCount; i++)
                sb.Append(ContentTypesPart2).Append(i + 1).Append(ContentTypesPart3).Append(ContentTypesSheetType);
            sb.Append(ContentTypesPart4);
            sb.Append(ContentTypesStylesPart);
            // The kept original workbook part gets its own override only when it is actually
            // written.
            if (keepOriginalWorkbook) sb.Append(OriginalWorkbookOverride);
            // Drawings and charts are listed only when the sheets and the drawing numbers are both
            // given.
            if (sheets is not null && drawingIndexBySheet is not null)
            {
                int chartIndex = 1;
                for (int sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
                {
                    if (drawingIndexBySheet[sheetIndex] is not int drawing) continue;
                    sb.Append(DrawingOverridePart).Append(drawing).Append(ContentTypesPart3).Append(DrawingContentType);
                    // Charts are counted with the same running counter and order as
                    // WriteChartAndImageParts, so chart k here is chart part k there.
                    foreach (XlsxWriteChart ignored in sheets[sheetIndex].Charts) { sb.Append(ChartOverridePart).Append(chartIndex).Append(ContentTypesPart3).Append(ChartContentType); chartIndex++; }
                }
            }
            // Each pivot id brings three overrides: cache definition, cache records and pivot
            // table.
            for (int index = 1; index <= pivotCacheCount; index++)
            {
                string id = index.ToString(CultureInfo.InvariantCulture);
                sb.Append(PivotCacheDefinitionOverride + id + ContentTypesPart10);
                sb.Append(PivotCacheRecordsOverride + id + ContentTypesPart11);
                sb.Append(PivotTableOverride + id + ContentTypesPart12);
            }
            sb.Append(ContentTypesPart13);
            return sb.ToString();
        }

        /// <summary>
        /// The package-level relationships, with the relationship to the original package part
        /// inserted only when that part is kept.
        /// </summary>
        private static string RootRelationshipsXml(bool keepOriginalWorkbook = false)
        {
            return XmlHeader() + RootRelationshipsPart + (keepOriginalWorkbook ? XlsxWorkbookArchiv.OriginalPackageRelationship : string.Empty) + EmptyButtonPart;
        }

        // ---------- Helfer ----------

        private static void WritePivotParts(ZipArchive archive, IReadOnlyList<(int SheetIndex, XlsxPivotTeile Teile)> pivotParts)
        {
            // Each pivot gets the id of its list position + 1, the same id used in workbook.xml,
            // the workbook relationships and the content types. Five parts are written per id: the
            // cache definition with its relationships, the records, and the table with its
            // relationships.
            for (int index = 0; index < pivotParts.Count; index++)
            {
                string id = (index + 1).ToString(CultureInfo.InvariantCulture);
                Write(archive, PivotCacheDefinitionBasis + id + XmlPart, pivotParts[index].Teile.CacheDefinition);
                Write(archive, PivotCacheDefinitionRelationshipBasis + id + WorkbookXmlRelsPart, XmlHeader() + PivotCacheDefinitionRelationshipPart + id + XlsxPackagePart);
                Write(archive, PivotCacheRecordBasis + id + XmlPart, pivotParts[index].Teile.CacheRecords);
                Write(archive, PivotTableBasis + id + XmlPart, pivotParts[index].Teile.TableDefinition);
                Write(archive, PivotTableRelBasis + id + WorkbookXmlRelsPart, XmlHeader() + PivotTableRelPart + id + XlsxPackagePart);
            }
        }

        /// <summary>
        /// Writes the relationship part of each sheet that has a drawing or pivot tables; other
        /// sheets get none.
        /// </summary>
        private static void WriteRelationshipParts(ZipArchive archive, int sheetCount, int?[] drawingIndexBySheet, IReadOnlyList<(int SheetIndex, XlsxPivotTeile Teile)> pivotParts)
        {
            for (int sheetIndex = 0; sheetIndex < sheetCount; sheetIndex++)
            {
                int? drawing = drawingIndexBySheet[sheetIndex];
                var pivotIds = new List<int>();
                // A pivot's id is its position in the collected list + 1, the same id under which
                // WritePivotParts stored its table.
                for (int index = 0; index < pivotParts.Count; index++)
                    if (pivotParts[index].SheetIndex == sheetIndex) pivotIds.Add(index + 1);
                if (!drawing.HasValue && pivotIds.Count == 0) continue;
                var relationships = new StringBuilder();
                relationships.Append(XmlHeader()).Append(WorkbookRelationshipsPart);
                if (drawing.HasValue) relationships.Append(DrawingRelationshipIdPart).Append(Rel).Append(DrawingRelationshipTypePart).Append(DrawingTargetPart).Append(drawing.Value).Append(RelationshipTargetEnd);
                // Pivot table relationships are numbered from 2 upward whether or not the sheet
                // has a drawing.
                int relationshipId = 2;
                foreach (int pivotId in pivotIds)
                    relationships.Append(WorkbookRelationshipsPart2).Append(relationshipId++.ToString(CultureInfo.InvariantCulture)).Append(AttributeSeparator).Append(PivotTableRelationshipTypePart).Append(Rel).Append(PivotSheetTableRelPart).Append(pivotId.ToString(CultureInfo.InvariantCulture)).Append(RelationshipTargetEnd);
                relationships.Append(RelationshipsEnd);
                Write(archive, $"{XlSheetsRelsBasis}{sheetIndex + 1}{WorkbookXmlRelsPart}", relationships.ToString());
            }
        }

        /// <summary>
        /// Writes raw bytes into a new entry; the entry stream is closed before the next entry is
        /// created.
        /// </summary>
        private static void Write(ZipArchive archive, string name, ReadOnlyMemory<byte> bytes)
        {
            using Stream entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
            entry.Write(bytes.Span);
        }

        private static void Write(ZipArchive archive, string name, string content)
        {
            using Stream entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
            // Text parts are encoded as UTF-8; Encoding.UTF8.GetBytes adds no byte order mark.
            byte[] data = Encoding.UTF8.GetBytes(content);
            entry.Write(data);
        }

        /// <summary>
        /// Converts a date string to a day serial. Only the three exact formats are accepted,
        /// parsed with invariant culture.
        /// </summary>
        private static bool TryParseExcelDate(string value, out double serial)
        {
            serial = 0;
            string[] formats = [XlsxNumberFormats.RoundTripDate, XlsxNumberFormats.RoundTripDateTime, LayoutOfficeFormat];
            if (!DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)) return false;
            // The serial is the number of days since the epoch, with the time of day as the
            // fraction: 1900-01-01 gives 2, and noon that day gives 2.5.
            serial = (parsed - excelEpoch).TotalDays;
            // Dates before the epoch give a negative serial and are rejected, so such cells are
            // written as text.
            return serial >= 0;
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26.
        /// </summary>
        private static string ColumnName(int column)
        {
            var sb = new StringBuilder();
            while (column > 0)
            {
                // Subtracting 1 first makes the digits run A..Z with no zero digit. For 28: (27 %
                // 26) = 1 gives B, then 27 / 26 = 1 gives A, so the result is AB. For 26: Z and
                // then 0, so the result is Z.
                int modulo = (column - 1) % 26;
                sb.Insert(0, (char)('A' + modulo));
                column = (column - 1) / 26;
            }
            // A column of 0 or less yields no letters and returns the fallback constant.
            return sb.Length == 0 ? LayoutOfficeString : sb.ToString();
        }

        /// <summary>
        /// Gives every sheet a name that is valid and unique ignoring case, keeping the sheet
        /// order.
        /// </summary>
        private static List<string> Sheetbezeichner(IReadOnlyList<XlsxWriteSheet> sheets)
        {
            var result = new List<string>(sheets.Count);
            // Names are compared ignoring case, so "Data" and "data" count as duplicates.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < sheets.Count; index++)
            {
                string baseName = WorksheetName(sheets[index].Name);
                // A name that is empty after cleaning becomes Tabelle plus the 1-based sheet
                // position, for example Tabelle3 for the third sheet.
                if (baseName.Length == 0) baseName = "Tabelle" + (index + 1).ToString(CultureInfo.InvariantCulture);
                string unique = baseName;
                int number = 2;
                // Duplicates get numbered suffixes starting at 2; the loop tries 2, 3 and so on
                // until the case-insensitive set accepts the name.
                while (!used.Add(unique))
                {
                    string suffix = $"{SheetNameSuffixStart}{number++}{SheetNameSuffixEnd}";
                    // The base is shortened so that base plus suffix fit in 31 characters: a
                    // 31-character base with a four-character suffix keeps 27 characters.
                    unique = (baseName.Length + suffix.Length > 31 ? baseName[..(31 - suffix.Length)] : baseName) + suffix;
                }
                result.Add(unique);
            }
            return result;
        }

        /// <summary>
        /// Replaces each of the seven forbidden characters with a space, trims, and limits the
        /// result to 31 characters.
        /// </summary>
        private static string WorksheetName(string name)
        {
            var invalid = new[] { '\\', '/', '?', '*', '[', ']', ':' };
            var sb = new StringBuilder(name.Length);
            // Replacing rather than removing keeps word boundaries, so "Q1/Q2" becomes "Q1 Q2".
            foreach (char character in name) sb.Append(Array.IndexOf(invalid, character) >= 0 ? ' ' : character);
            string trimmed = sb.ToString().Trim();
            // After cutting to 31 characters the result is trimmed again, so it cannot end in a
            // space left by the cut.
            return trimmed.Length <= 31 ? trimmed : trimmed[..31].Trim();
        }

        /// <summary>XML-Escaping für Text-Inhalte.</summary>
        public static string Escape(string text)
        {
            // Escapes &, < and > for element text; double quotes are left alone, so attribute
            // values go through EscapeAttribute instead.
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Characters below 0x20 other than tab, line feed and carriage return are dropped,
                // not escaped.
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    default:
                        // XML 1.0 kennt kein Steuerzeichen außer Tab, Zeilenumbruch, CR.
                        if (c >= 0x20 || c == '\t' || c == '\n' || c == '\r') sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drawing and drawing-relationship paths share the drawing number, which ties each drawing
        /// to its .rels part.
        /// </summary>
        private static string DrawingPathFor(int drawingIndex) => $"{XlDrawingDrawingBasis}{drawingIndex}.xml";
        private static string DrawingRelationshipPathFor(int drawingIndex) => $"{XlDrawingsRelDrawingBasis}{drawingIndex}.xml.rels";
        private static string XmlHeader() => XlSheetsStart;

        /// <summary>Hilfsschritt für Attribut-Werte in doppelten Anführungszeichen.</summary>
        private static string EscapeAttribute(string value) => value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Public entry point to the same attribute escaping used internally.
        /// </summary>
        public static string EscapeAttribut(string value) => EscapeAttribute(value);

        /// <summary>
        /// Sammelt alle eindeutigen Zellstile aus Zahlen-, Rahmen- und Füllformat.
        /// </summary>
        private sealed class StylesheetBuilder
        {
            /// <summary>
            /// Custom number formats get ids from 164 upward in the order they were first
            /// registered.
            /// </summary>
            private const int FirstCustomNumberFormatId = 164;
            /// <summary>
            /// Cell formats in index order; a cell's style attribute is its position here, and
            /// position 0 is the default style.
            /// </summary>
            private readonly List<CellStyle> cellFormats;
            /// <summary>
            /// Custom number format codes, deduplicated; list position + 164 is the format id.
            /// </summary>
            private readonly List<string> numberFormats;
            /// <summary>
            /// Differential format XML snippets, deduplicated by exact text; list position is the
            /// dxf id used by conditional formatting.
            /// </summary>
            private readonly List<string> differentialFormats;
            /// <summary>
            /// Index of the shared default differential format, or -1 until it is first requested.
            /// </summary>
            private int defaultDifferentialFormat;
            /// <summary>
            /// Fonts as bold/color pairs; a font's id is its list position, looked up again when
            /// the cell formats are written.
            /// </summary>
            private readonly List<(bool Bold, string Color)> fonts;
            /// <summary>
            /// Fill colors only. The two mandatory leading fills are written separately, so the
            /// fill id is list position + 2.
            /// </summary>
            private readonly List<string> fills;
            /// <summary>
            /// Border combinations, where position 0 is the all-empty border set.
            /// </summary>
            private readonly List<BorderSet> borders;

            public StylesheetBuilder()
            {
                // Four fixed formats are seeded: plain, bold, date, and bold with date. Because
                // the default format sits at index 0, cells without styling need no style
                // attribute.
                cellFormats =
                [
                    new CellStyle(false, false, null, null, null, 0, null, null),
                    new CellStyle(true, false, null, null, null, 0, null, null),
                    new CellStyle(false, true, null, null, null, 0, null, null),
                    new CellStyle(true, true, null, null, null, 0, null, null),
                ];
                numberFormats = [];
                differentialFormats = [];
                defaultDifferentialFormat = -1;
                // The two seeded fonts, normal and bold, cover the seeded cell formats.
                fonts = [(false, null), (true, null)];
                // Fills start empty; while it stays empty, Xml writes the default fill list.
                fills = [];
                // Border 0 is the empty set, which RegisterBorder returns for cells without
                // borders.
                borders = [default];
            }

            public int DefaultDifferentialFormat()
            {
                // The default differential format is created on first use and cached, so every
                // simple conditional rule shares one dxf index.
                if (defaultDifferentialFormat < 0) return defaultDifferentialFormat = AddDifferentialXml(DefaultDifferentialFormatXml);
                return defaultDifferentialFormat;
            }

            public int AddDifferentialFormat(XlsxDifferentialFormat format)
            {
                // Builds a differential format from only the properties that are set. Font
                // settings go into one font element, written only when at least one of them is
                // present.
                var sb = new StringBuilder(DifferentialFormatStart);
                if (format.Bold.HasValue || format.Italic.HasValue || format.Strike.HasValue || format.FontColor != null)
                {
                    sb.Append(FontStart);
                    // True and false map to explicit on and off elements, and null leaves the
                    // property out, so a rule can switch bold off as well as on.
                    if (format.Bold is bool bold) sb.Append(bold ? BoldOn : BoldOff);
                    if (format.Italic is bool italic) sb.Append(italic ? ItalicOn : ItalicOff);
                    if (format.Strike is bool strike) sb.Append(strike ? StrikeOn : StrikeOff);
                    if (format.FontColor is { } fontColor) sb.Append(ColorRgbPart).Append(HexColor(fontColor)).Append(EmptyElementEnd);
                    sb.Append(DifferentialFontEnd);
                }
                // A fill color adds a fill element with the color as ARGB.
                if (format.FillColor is { } fillColor) sb.Append(DifferentialFillStart).Append(HexColor(fillColor)).Append(DifferentialFillEnd);
                return AddDifferentialXml(sb.Append(DifferentialFormatEnd).ToString());
            }

            private int AddDifferentialXml(string xml)
            {
                // Identical snippets map to the same index, so two rules with the same format
                // share one dxf entry.
                int index = differentialFormats.IndexOf(xml);
                if (index >= 0) return index;
                differentialFormats.Add(xml);
                return differentialFormats.Count - 1;
            }

            public string RegisterCell(XlsxWriteCell cell, bool date = false)
            {
                var border = new BorderSet(cell.BorderLeft, cell.BorderRight, cell.BorderTop, cell.BorderBottom);
                // Builds a style key from the cell's appearance. Colors are kept only when they
                // are exactly six characters and are upper-cased, so "ff0000" and "FF0000" share a
                // style. The border set is registered first so the key can carry its index.
                var style = new CellStyle(cell.Bold, date, string.IsNullOrEmpty(cell.NumberFormat) ? null : cell.NumberFormat, NormalizeColor(cell.TextColorHex), NormalizeColor(cell.BackgroundHex), RegisterBorder(border), cell.HorizontalAlign, cell.VerticalAlign);
                int index = RegisterStyle(style);
                // Index 0 yields an empty string, so default-styled cells get no style attribute
                // at all.
                return index != 0 ? $"{StyleAttribute}{index}\"" : string.Empty;
            }

            /// <summary>
            /// Serializes every collected format. Ids are not stored on the styles; they are found
            /// again by list position, which is correct only because RegisterStyle added each
            /// referenced number format, font and fill before the style itself.
            /// </summary>
            public string Xml()
            {
                var sb = new StringBuilder();
                sb.Append(XmlHeader()).Append(StyleSheetStart);
                // The number format list is written only when at least one custom format was
                // registered.
                if (numberFormats.Count > 0)
                {
                    sb.Append(NumberFormatsStart).Append(numberFormats.Count).Append(AttributeEnd);
                    for (int index = 0; index < numberFormats.Count; index++)
                        sb.Append(NumberFormatStart).Append(FirstCustomNumberFormatId + index).Append(AttributeSeparator).Append(FormatCodePart).Append(EscapeAttribute(numberFormats[index])).Append(EmptyElementEnd);
                    sb.Append(NumberFormatsEnd);
                }
                sb.Append(FontsStart).Append(fonts.Count).Append(AttributeEnd);
                foreach ((bool bold, string color) in fonts)
                    sb.Append(FontStart).Append(bold ? BoldOn : string.Empty).Append(FontBody).Append(color == null ? string.Empty : RgbColorPart + color + EmptyElementEnd).Append(FontEnd);
                sb.Append(FontsEnd);
                // With no custom fills the fixed default fill list is used; otherwise the two
                // mandatory fills come first and the count includes them.
                if (fills.Count == 0) sb.Append(DefaultFills);
                else
                {
                    sb.Append(FillsStart).Append(fills.Count + 2).Append(AttributeEnd).Append(FillNone).Append(FillGray125);
                    foreach (string fill in fills)
                        sb.Append(FillStart).Append(PatternFillStart).Append(fill).Append(PatternFillEnd).Append(FillEnd);
                    sb.Append(FillsEnd);
                }
                sb.Append(BordersStart).Append(borders.Count).Append(AttributeEnd);
                foreach (BorderSet border in borders)
                    sb.Append(BorderStart).Append(BorderXml(LeftText, border.Left)).Append(BorderXml(RightText, border.Right)).Append(BorderXml(TopText, border.Top)).Append(BorderXml(BottomText, border.Bottom)).Append(BorderEnd);
                sb.Append(BordersEnd).Append(CellStyleFormats);
                sb.Append(CellFormatsStart).Append(cellFormats.Count).Append(AttributeEnd);
                foreach (CellStyle style in cellFormats)
                {
                    // Without a custom code a date cell gets built-in format 14 and any other cell
                    // format 0; custom codes map to 164 + list position.
                    int numberFormatId = style.NumberFormat == null ? (style.Date ? 14 : 0) : FirstCustomNumberFormatId + numberFormats.IndexOf(style.NumberFormat);
                    // The bold/color pair is always present in fonts, because RegisterStyle added
                    // it.
                    int fontId = fonts.IndexOf((style.Bold, style.FontColor));
                    // No fill color means fill 0; otherwise the position is shifted by the two
                    // leading fills, so the first custom fill is id 2.
                    int fillId = style.FillColor == null ? 0 : fills.IndexOf(style.FillColor) + 2;
                    sb.Append(CellFormatStart).Append(numberFormatId).Append(CellFormatFontPart).Append(fontId).Append(CellFormatFillPart).Append(fillId).Append(AttributeSeparator).Append(CellFormatBorderPart).Append(style.BorderId).Append(CellFormatAttributesEnd);
                    // The apply flags are set only for the parts that differ from the defaults.
                    if (numberFormatId != 0) sb.Append(ApplyNumberFormat);
                    if (style.Bold || style.FontColor != null) sb.Append(ApplyFont);
                    if (fillId != 0) sb.Append(ApplyFill);
                    if (style.BorderId != 0) sb.Append(ApplyBorder);
                    // An alignment element is written only when a horizontal or vertical alignment
                    // is set; otherwise the format element is closed empty.
                    if (style.Horizontal.HasValue || style.Vertical.HasValue)
                        sb.Append(AlignmentStart)
                          .Append(style.Horizontal is XlsxHorizontalAlign horizontal ? HorizontalPart + AlignmentText(horizontal) + "\"" : string.Empty)
                          .Append(style.Vertical is XlsxVerticalAlign vertical ? VerticalPart + AlignmentText(vertical) + "\"" : string.Empty)
                          .Append(AlignmentEnd);
                    else
                        sb.Append(EmptyProtected);
                }
                sb.Append(CellFormatsEnd).Append(CellStylesPart);
                // The differential format list is written only when conditional formatting
                // registered at least one entry.
                if (differentialFormats.Count > 0)
                {
                    sb.Append(CultureInfo.InvariantCulture, $"{DifferentialFormatsStart}{differentialFormats.Count}{AttributeEnd}");
                    foreach (string xml in differentialFormats) sb.Append(xml);
                    sb.Append(DifferentialFormatsEnd);
                }
                sb.Append(StyleSheetEnd);
                return sb.ToString();
            }

            private static string AlignmentText(XlsxHorizontalAlign align) => align switch { XlsxHorizontalAlign.Center => CenterText, XlsxHorizontalAlign.Right => RightText, _ => LeftText };
            private static string AlignmentText(XlsxVerticalAlign align) => align switch { XlsxVerticalAlign.Top => TopText, XlsxVerticalAlign.Center => CenterText, _ => BottomText };
            private static string BorderStyleText(XlsxBorderStyle style) => style switch { XlsxBorderStyle.Medium => MediumText, XlsxBorderStyle.Thick => ThickText, _ => ThinText };

            private static string BorderXml(string side, XlsxWriteBorder kante)
            {
                // A side with a border writes its style and, only for a six-character hex color, a
                // color element; a null side becomes an empty element.
                if (kante is not null)
                {
                    string color = kante.ColorHex;
                    return string.Concat(
                        "<" + side + BorderStylePart + BorderStyleText(kante.Style) + AttributeEnd,
                        color != null && color.Length == 6 ? RgbColorPart + color + EmptyElementEnd : string.Empty,
                        TablePartEnd,
                        side,
                        ">");
                }
                return "<" + side + EmptyProtected;
            }

            /// <summary>
            /// Only six-character strings count as colors; anything else, including null, means no
            /// color.
            /// </summary>
            private static string NormalizeColor(string hex)
            {
                if (hex == null || hex.Length != 6) return null;
                return hex.ToUpperInvariant();
            }

            private int RegisterBorder(BorderSet border)
            {
                // A border set with all four sides null is the default and always maps to index 0
                // without being stored.
                if (border == default) return 0;
                int index = borders.IndexOf(border);
                if (index >= 0) return index;
                borders.Add(border);
                return borders.Count - 1;
            }

            private int RegisterStyle(CellStyle style)
            {
                // Registers the number format, font and fill before the style itself, so Xml can
                // later find each of them by position.
                if (style.NumberFormat != null && !numberFormats.Contains(style.NumberFormat)) numberFormats.Add(style.NumberFormat);
                if (!fonts.Contains((style.Bold, style.FontColor))) fonts.Add((style.Bold, style.FontColor));
                if (style.FillColor != null && !fills.Contains(style.FillColor)) fills.Add(style.FillColor);
                // Record structs compare by value, so an identical appearance returns the existing
                // index and adds no new cell format.
                int index = cellFormats.IndexOf(style);
                if (index >= 0) return index;
                cellFormats.Add(style);
                return cellFormats.Count - 1;
            }

            /// <summary>
            /// Key for one cell format. Value equality over all eight fields decides when two cells
            /// share a style.
            /// </summary>
            private readonly record struct CellStyle(bool Bold, bool Date, string NumberFormat, string FontColor, string FillColor, int BorderId, XlsxHorizontalAlign? Horizontal, XlsxVerticalAlign? Vertical);

            /// <summary>
            /// The four border sides as one value, compared by the equality of each side.
            /// </summary>
            private readonly record struct BorderSet(XlsxWriteBorder Left, XlsxWriteBorder Right, XlsxWriteBorder Top, XlsxWriteBorder Bottom);
        }

        /// <summary>
        /// Collects cell texts into the shared string table, storing each distinct text once and
        /// handing out its index.
        /// </summary>
        private sealed class SharedStringTableBuilder
        {
            /// <summary>
            /// Counts every registration, repeats included; it becomes the table's count attribute,
            /// while uniqueCount is the number of distinct texts.
            /// </summary>
            private int totalCount;
            private readonly Dictionary<string, int> indexByText = new(StringComparer.Ordinal);
            private readonly List<string> texts = new();

            /// <summary>
            /// For "a", "b", "a" the indexes returned are 0, 1, 0; the count ends at 3 and the
            /// unique count at 2.
            /// </summary>
            public int Register(string text)
            {
                totalCount++;
                // Lookup is ordinal, so texts differing only in case get separate entries.
                if (indexByText.TryGetValue(text, out int existing)) return existing;
                int index = texts.Count;
                indexByText[text] = index;
                texts.Add(text);
                return index;
            }

            public string Xml()
            {
                var sb = new StringBuilder();
                sb.Append(XmlHeader());
                // Texts are written in first-registration order, so each item's position equals
                // the index stored in the cells.
                sb.Append(SharedStringsStart).Append(MainNamespace).Append(SharedStringsCountPart).Append(totalCount).Append(AttributeSeparator).Append(SharedStringsUniqueCountPart).Append(texts.Count).Append(AttributeEnd);
                foreach (string text in texts)
                    sb.Append(SharedStringItemStart).Append(Escape(text)).Append(SharedStringItemEnd);
                sb.Append(SharedStringsEnd);
                return sb.ToString();
            }
        }
    }
}

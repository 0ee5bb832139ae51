/*
 * Converts a spreadsheet workbook description into JSON and back. On the write side,
 * WriteXlsxSheet walks one XlsxSheetInfo and emits its cells, images, pivots, charts, sizes,
 * merges and rules through a Utf8JsonWriter, and WriteXlsxCell, WriteXlsxBorder, SchreibeMasse and
 * SchreibePivotFelder handle the nested pieces. Optional values are written only when they differ
 * from the default that the reader supplies, so a missing key and a default value read back the
 * same. On the read side, ReadXlsxDocument builds an XlsxWorkbookInfo from a KdocJson tree. Every
 * list passes through GedeckeltXlsx to cap its length, and every enum passes through
 * LiesAufzaehlung, so bad input is reported on the node and replaced by a default rather than
 * stopping the read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc
{
    /// <summary>Leitung 94: maschinenlesbarer Dokumentteil. Der Text der reproduzierbaren Quelle ist UTF-8-JSON.</summary>
    public static partial class KdocPartJson
    {
        private static readonly JsonWriterOptions WriterOptions = new()
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>Alle bekannten, unmittelbaren Inhaltsknotentypen.</summary>
        private static readonly string[] NeutralTypeNames =
        {
            "text", "shape", "image", "pageNumber", "table", "list", "group", "box", "flex", "grid",
            "dropCap", "partial", "conditional", "columns", "rotatedText", "chart", "textPath",
            "connector", "floatClear"
        };

        /// <summary>
        /// Writes one sheet as a JSON object, in a fixed key order. Each optional block is written
        /// only when it is non-empty or differs from its default, and ReadXlsxSheet gives the same
        /// default back for any key that is absent.
        /// </summary>
        private static void WriteXlsxSheet(Utf8JsonWriter writer, XlsxSheetInfo blatt)
        {
            writer.WriteStartObject();
            writer.WriteString("name", blatt.Name);
            // Zero and negative counts are both left out, and the reader clamps them to at least
            // 0, so they read back as 0.
            if (blatt.FrozenRows > 0) writer.WriteNumber("frozenRows", blatt.FrozenRows);
            if (blatt.FrozenColumns > 0) writer.WriteNumber("frozenColumns", blatt.FrozenColumns);
            if (!string.IsNullOrEmpty(blatt.AutoFilterRange)) writer.WriteString("autoFilter", blatt.AutoFilterRange);
            // When a sheet has no cells, the whole "cells" key is left out and the reader finds no
            // entries.
            if (blatt.Cells.Count > 0)
            {
                writer.WriteStartArray("cells");
                foreach (var zelle in blatt.Cells) WriteXlsxCell(writer, zelle);
                writer.WriteEndArray();
            }
            if (blatt.Images.Count > 0)
            {
                writer.WriteStartArray("images");
                foreach (var bild in blatt.Images)
                {
                    writer.WriteStartObject();
                    // The anchor row and column are always written. The reader defaults them to 0
                    // and does not check their range.
                    writer.WriteString("source", bild.SourcePath);
                    writer.WriteNumber("row", bild.AnchorRow);
                    writer.WriteNumber("col", bild.AnchorColumn);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (!string.IsNullOrEmpty(blatt.EvenHeader)) writer.WriteString("evenHeader", blatt.EvenHeader);
            if (!string.IsNullOrEmpty(blatt.EvenFooter)) writer.WriteString("evenFooter", blatt.EvenFooter);
            if (!string.IsNullOrEmpty(blatt.FirstHeader)) writer.WriteString("firstHeader", blatt.FirstHeader);
            if (!string.IsNullOrEmpty(blatt.FirstFooter)) writer.WriteString("firstFooter", blatt.FirstFooter);
            if (blatt.DifferentOddEven) writer.WriteBoolean("differentOddEven", true);
            if (blatt.DifferentFirst) writer.WriteBoolean("differentFirst", true);
            // The pattern also rejects a null dictionary, so a null protection and an empty one
            // are both left out. LiesSchutz turns both cases back into null.
            if (blatt.Protection is { Count: > 0 })
            {
                writer.WriteStartObject("protection");
                // Sorting keys with an ordinal comparison makes the output independent of the
                // dictionary's order, so the same protection always gives the same text.
                foreach (var (key, value) in blatt.Protection.OrderBy(a => a.Key, StringComparer.Ordinal))
                    writer.WriteString(key, value);
                writer.WriteEndObject();
            }
            if (blatt.PivotTables.Count > 0)
            {
                writer.WriteStartArray("pivots");
                foreach (var pivot in blatt.PivotTables)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sourceSheet", pivot.SourceSheet);
                    writer.WriteString("sourceRange", pivot.SourceRange);
                    writer.WriteNumber("row", pivot.TargetRow);
                    writer.WriteNumber("col", pivot.TargetColumn);
                    // Empty row or column field lists are left out entirely.
                    SchreibePivotFelder(writer, "rowFields", pivot.RowFields);
                    SchreibePivotFelder(writer, "columnFields", pivot.ColumnFields);
                    // Unlike rowFields and columnFields, "dataFields" is always written, even as
                    // an empty array. Missing aggregations read back as "sum".
                    writer.WriteStartArray("dataFields");
                    foreach (var data in pivot.DataFields)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("field", data.FieldName);
                        writer.WriteString("aggregation", data.Aggregation);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (blatt.Charts.Count > 0)
            {
                writer.WriteStartArray("charts");
                foreach (var diagramm in blatt.Charts)
                {
                    writer.WriteStartObject();
                    // The type is always written. A reader that finds no type falls back to "Bar".
                    writer.WriteString("type", diagramm.Type);
                    if (!string.IsNullOrEmpty(diagramm.SeriesName)) writer.WriteString("seriesName", diagramm.SeriesName);
                    // "values" is always present, even when empty. The reader turns a missing
                    // array into an empty one.
                    writer.WriteStartArray("values");
                    foreach (var wert in diagramm.Values) writer.WriteNumberValue(wert);
                    writer.WriteEndArray();
                    if (diagramm.Categories.Count > 0)
                    {
                        writer.WriteStartArray("categories");
                        foreach (var kategorie in diagramm.Categories) writer.WriteStringValue(kategorie);
                        writer.WriteEndArray();
                    }
                    // Leitung 130: jede weitere Reihe. Einer einzigen Reihe folgt der knappe
                    // Vordruck; "series" entsteht erst ab zweien.
                    if (diagramm.EffectiveSeries.Count > 1)
                    {
                        writer.WriteStartArray("series");
                        // Every entry of EffectiveSeries is written, including the first, each
                        // with its own values array. The name, nameRef and valuesRef keys appear
                        // only when non-empty.
                        foreach (var weitere in diagramm.EffectiveSeries)
                        {
                            writer.WriteStartObject();
                            if (!string.IsNullOrEmpty(weitere.Name)) writer.WriteString("name", weitere.Name);
                            writer.WriteStartArray("values");
                            foreach (var wert in weitere.Values) writer.WriteNumberValue(wert);
                            writer.WriteEndArray();
                            if (!string.IsNullOrEmpty(weitere.NameRef)) writer.WriteString("nameRef", weitere.NameRef);
                            if (!string.IsNullOrEmpty(weitere.ValuesRef)) writer.WriteString("valuesRef", weitere.ValuesRef);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                    }
                    // These source references sit at the chart level and are written whether or
                    // not a "series" array was written.
                    if (!string.IsNullOrEmpty(diagramm.NameRef)) writer.WriteString("nameRef", diagramm.NameRef);
                    if (!string.IsNullOrEmpty(diagramm.ValuesRef)) writer.WriteString("valuesRef", diagramm.ValuesRef);
                    if (!string.IsNullOrEmpty(diagramm.CategoriesRef)) writer.WriteString("categoriesRef", diagramm.CategoriesRef);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // Column widths and row heights are written as index/value pairs sorted by index. An
            // empty map writes nothing.
            SchreibeMasse(writer, "columnWidths", blatt.ColumnWidths);
            SchreibeMasse(writer, "rowHeights", blatt.RowHeights);
            // Boolean flags are written only when true, and the reader defaults them to false.
            if (blatt.Protected) writer.WriteBoolean("protected", true);
            if (!string.IsNullOrEmpty(blatt.OddHeader)) writer.WriteString("oddHeader", blatt.OddHeader);
            if (!string.IsNullOrEmpty(blatt.OddFooter)) writer.WriteString("oddFooter", blatt.OddFooter);
            if (blatt.MergedRanges.Count > 0)
            {
                writer.WriteStartArray("merges");
                foreach (var zusammen in blatt.MergedRanges)
                {
                    writer.WriteStartObject();
                    // All four corners are always written. The reader defaults any missing corner
                    // to 1.
                    writer.WriteNumber("row1", zusammen.Row1);
                    writer.WriteNumber("col1", zusammen.Column1);
                    writer.WriteNumber("row2", zusammen.Row2);
                    writer.WriteNumber("col2", zusammen.Column2);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // Leitung 86: Datenpruefungen und bedingte Formatierung.
            if (blatt.Validations.Count > 0)
            {
                writer.WriteStartArray("validations");
                foreach (var pruefung in blatt.Validations)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sqRef", pruefung.SqRef);
                    // The validation type and comparison are always written by their enum names.
                    // On reading, LiesAufzaehlung maps a missing or unknown name to List and
                    // GreaterThan.
                    writer.WriteString("kind", pruefung.ValidationType.ToString());
                    writer.WriteString("compare", pruefung.Compare.ToString());
                    if (pruefung.Options.Count > 0)
                    {
                        writer.WriteStartArray("options");
                        foreach (var option in pruefung.Options) writer.WriteStringValue(option);
                        writer.WriteEndArray();
                    }
                    WriteOptionalString(writer, "formula1", pruefung.Formula1);
                    WriteOptionalString(writer, "formula2", pruefung.Formula2);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (blatt.ConditionalRules.Count > 0)
            {
                writer.WriteStartArray("conditionalRules");
                foreach (var regel in blatt.ConditionalRules)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sqRef", regel.SqRef);
                    writer.WriteString("compare", regel.Compare.ToString());
                    // "value" is always written, and "value2" only when Value2 has a value. The
                    // reader uses Has("value2") to tell null apart from a present number, so a
                    // rule with one bound stays a one-bound rule.
                    writer.WriteNumber("value", Endlich(regel.Value));
                    if (regel.Value2 is double zwei) writer.WriteNumber("value2", Endlich(zwei));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (blatt.ColorScaleRules.Count > 0)
            {
                writer.WriteStartArray("colorScales");
                foreach (var skala in blatt.ColorScaleRules)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sqRef", skala.SqRef);
                    writer.WriteString("min", skala.MinHex);
                    writer.WriteString("max", skala.MaxHex);
                    // The middle colour is optional, and a scale without it reads back with MidHex
                    // null.
                    WriteOptionalString(writer, "mid", skala.MidHex);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (blatt.DataBarRules.Count > 0)
            {
                // Each data bar stores only its range and colour. A missing colour reads back as
                // "638EC6".
                writer.WriteStartArray("dataBars");
                foreach (var balken in blatt.DataBarRules)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sqRef", balken.SqRef);
                    writer.WriteString("color", balken.ColorHex);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (blatt.IconSetRules.Count > 0)
            {
                // A missing icon set name reads back as "3TrafficLights1".
                writer.WriteStartArray("iconSets");
                foreach (var symbole in blatt.IconSetRules)
                {
                    writer.WriteStartObject();
                    writer.WriteString("sqRef", symbole.SqRef);
                    writer.WriteString("iconSet", symbole.IconSetName);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes one cell. Row, column, value and type are always written. Formula, number format,
        /// colours, borders, bold and alignment are written only when set, and ReadXlsxSheet
        /// restores each of them to its default when absent.
        /// </summary>
        private static void WriteXlsxCell(Utf8JsonWriter writer, XlsxCellInfo zelle)
        {
            writer.WriteStartObject();
            writer.WriteNumber("row", zelle.Row);
            writer.WriteNumber("col", zelle.Column);
            // The value is written as a string whatever the cell type, and the type is written
            // beside it so the reader can parse it back with LiesAufzaehlung, falling back to
            // Text.
            writer.WriteString("value", zelle.Value);
            writer.WriteString("type", zelle.Type.ToString());
            WriteOptionalString(writer, "formula", zelle.Formula);
            WriteOptionalString(writer, "numberFormat", zelle.NumberFormat);
            if (zelle.Bold) writer.WriteBoolean("bold", true);
            WriteOptionalString(writer, "background", zelle.BackgroundHex);
            WriteOptionalString(writer, "textColor", zelle.TextColorHex);
            // Each side is a separate optional object, and a null border writes no key at all.
            WriteXlsxBorder(writer, "borderLeft", zelle.BorderLeft);
            WriteXlsxBorder(writer, "borderRight", zelle.BorderRight);
            WriteXlsxBorder(writer, "borderTop", zelle.BorderTop);
            WriteXlsxBorder(writer, "borderBottom", zelle.BorderBottom);
            // Default alignment is left out, and reading falls back to Unset.
            if (zelle.HorizontalAlign != XlsxAlignInfo.Unset) writer.WriteString("hAlign", zelle.HorizontalAlign.ToString());
            if (zelle.VerticalAlign != XlsxAlignInfo.Unset) writer.WriteString("vAlign", zelle.VerticalAlign.ToString());
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes one border side as a named object holding its style name and an optional colour.
        /// A null border returns before anything is written, so the key is missing and
        /// ReadXlsxBorder gives null back.
        /// </summary>
        private static void WriteXlsxBorder(Utf8JsonWriter writer, string name, XlsxBorderInfo? border)
        {
            if (border == null) return;
            writer.WriteStartObject(name);
            writer.WriteString("style", border.Style.ToString());
            WriteOptionalString(writer, "color", border.ColorHex);
            writer.WriteEndObject();
        }

        private static void ReadXlsxDocument(KdocJson node, KdocDocumentPart part)
        {
            // Without an "xlsxWorkbook" key the part is left as it is, and nothing is assigned.
            if (!node.Has("xlsxWorkbook")) return;
            var workbookNode = node.Child("xlsxWorkbook");
            var arbeitsmappe = new XlsxWorkbookInfo();
            // Sheets are added in the order the JSON lists them, up to the GedeckeltXlsx limit.
            foreach (var blattNode in GedeckeltXlsx(workbookNode, "sheets"))
                arbeitsmappe.Sheets.Add(ReadXlsxSheet(blattNode));
            foreach (var nameNode in GedeckeltXlsx(workbookNode, "definedNames"))
            {
                // A defined name is kept only when both its name and its reference are non-empty.
                // Other entries are dropped without an error message.
                var name = nameNode.String("name", null);
                var reference = nameNode.String("reference", null);
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(reference))
                    arbeitsmappe.DefinedNames.Add(new XlsxDefinedNameInfo(name, reference));
            }
            // A workbook that reads as empty is stored as null, so an empty "xlsxWorkbook" object
            // behaves like a missing one.
            part.XlsxWorkbook = arbeitsmappe.IsEmpty ? null : arbeitsmappe;
        }

        /// <summary>
        /// Rebuilds one sheet from its JSON object, the reverse of WriteXlsxSheet. Each missing key
        /// takes the default the writer leaves out, numbers are cast to int (so 2.9 becomes 2), and
        /// invalid cells or enum names are reported on the node instead of stopping the read.
        /// </summary>
        private static XlsxSheetInfo ReadXlsxSheet(KdocJson node)
        {
            // A sheet without a name gets an empty name. Frozen counts are clamped, so -3 becomes
            // 0.
            var blatt = new XlsxSheetInfo(node.String("name", null) ?? string.Empty)
            {
                FrozenRows = Math.Max(0, (int)node.Number("frozenRows", 0)),
                FrozenColumns = Math.Max(0, (int)node.Number("frozenColumns", 0)),
                AutoFilterRange = node.String("autoFilter", null)
            };
            foreach (var zelleNode in GedeckeltXlsx(node, "cells"))
            {
                // A missing row or column reads as 0, which the next check rejects.
                var row = (int)zelleNode.Number("row", 0);
                var column = (int)zelleNode.Number("col", 0);
                // Row and column are 1-based. A cell at row 0 or column 0, including one with
                // "row" missing or a fractional 0.5 cut down to 0, is reported on that node and
                // skipped, and the loop goes on with the next cell.
                if (row < 1 || column < 1) { zelleNode.Error("Eine Zelle braucht eine 1-basierte Zeile und Spalte; der Eintrag wurde uebergangen."); continue; }
                blatt.Cells.Add(new XlsxCellInfo(row, column, zelleNode.String("value", null) ?? string.Empty,
                    LiesAufzaehlung(zelleNode, "type", XlsxCellTypeInfo.Text))
                {
                    Formula = zelleNode.String("formula", null),
                    NumberFormat = zelleNode.String("numberFormat", null),
                    Bold = zelleNode.Boolean("bold", false),
                    BackgroundHex = zelleNode.String("background", null),
                    TextColorHex = zelleNode.String("textColor", null),
                    BorderLeft = ReadXlsxBorder(zelleNode, "borderLeft"),
                    BorderRight = ReadXlsxBorder(zelleNode, "borderRight"),
                    BorderTop = ReadXlsxBorder(zelleNode, "borderTop"),
                    BorderBottom = ReadXlsxBorder(zelleNode, "borderBottom"),
                    HorizontalAlign = LiesAufzaehlung(zelleNode, "hAlign", XlsxAlignInfo.Unset),
                    VerticalAlign = LiesAufzaehlung(zelleNode, "vAlign", XlsxAlignInfo.Unset)
                });
            }
            // Image anchors are not range-checked, and missing ones read as 0.
            foreach (var bildNode in GedeckeltXlsx(node, "images"))
                blatt.Images.Add(new XlsxImageInfo(default, (int)bildNode.Number("row", 0), (int)bildNode.Number("col", 0))
                    { SourcePath = bildNode.String("source", null) ?? string.Empty });
            foreach (var pivotNode in GedeckeltXlsx(node, "pivots"))
            {
                var daten = new List<XlsxPivotDataFieldInfo>();
                // Data fields without a name keep an empty field name, and a missing aggregation
                // becomes "sum".
                foreach (var datenNode in GedeckeltXlsx(pivotNode, "dataFields"))
                    daten.Add(new XlsxPivotDataFieldInfo(datenNode.String("field", null) ?? string.Empty, datenNode.String("aggregation", null) ?? "sum"));
                // Pivot target row and column default to 1 here, not 0 as they do for images.
                blatt.PivotTables.Add(new XlsxPivotInfo(pivotNode.String("sourceSheet", null) ?? string.Empty,
                    pivotNode.String("sourceRange", null) ?? string.Empty,
                    pivotNode.Strings("rowFields"), pivotNode.Strings("columnFields"), daten,
                    (int)pivotNode.Number("row", 1), (int)pivotNode.Number("col", 1)));
            }
            foreach (var diagrammNode in GedeckeltXlsx(node, "charts"))
            {
                // Leitung 130: die weiteren Reihen einer gruppierten Säule oder der Linien
                // eines Liniendiagramms.
                var folgen = new List<XlsxChartSeriesInfo>();
                // Only the "series" array fills this list. A chart written with fewer than two
                // effective series has no such array, so the list stays empty.
                foreach (var reiheNode in GedeckeltXlsx(diagrammNode, "series"))
                    folgen.Add(new XlsxChartSeriesInfo(reiheNode.String("name", null), reiheNode.Numbers("values") ?? Array.Empty<double>(),
                        reiheNode.String("nameRef", null), reiheNode.String("valuesRef", null)));
                // The top-level values, categories and source references are read whether or not
                // series entries exist. A missing type becomes "Bar".
                blatt.Charts.Add(new XlsxChartInfo(diagrammNode.String("type", null) ?? "Bar", diagrammNode.String("seriesName", null),
                    diagrammNode.Numbers("values") ?? Array.Empty<double>(), diagrammNode.Strings("categories"),
                    // Leitung 166: ältere Dokumente ohne die Quellenangaben, unverändert wie vor.
                    diagrammNode.String("nameRef", null), diagrammNode.String("valuesRef", null), diagrammNode.String("categoriesRef", null))
                { Series = folgen.Count > 0 ? folgen : null });
            }
            // LiesMasse fills the sheet's own dictionaries in place, rather than replacing them.
            LiesMasse(node, "columnWidths", blatt.ColumnWidths);
            LiesMasse(node, "rowHeights", blatt.RowHeights);
            // Header and footer texts stay null when absent, which matches the writer leaving out
            // empty strings.
            blatt.Protected = node.Boolean("protected", false);
            blatt.OddHeader = node.String("oddHeader", null);
            blatt.OddFooter = node.String("oddFooter", null);
            blatt.EvenHeader = node.String("evenHeader", null);
            blatt.EvenFooter = node.String("evenFooter", null);
            blatt.FirstHeader = node.String("firstHeader", null);
            blatt.FirstFooter = node.String("firstFooter", null);
            blatt.DifferentOddEven = node.Boolean("differentOddEven", false);
            blatt.DifferentFirst = node.Boolean("differentFirst", false);
            // Protection is null when the JSON has no protection entries.
            blatt.Protection = LiesSchutz(node);
            // Missing merge corners default to 1, so a merge entry with no keys reads as the
            // single cell at 1,1.
            foreach (var zusammenNode in GedeckeltXlsx(node, "merges"))
                blatt.MergedRanges.Add(new XlsxMergeInfo((int)zusammenNode.Number("row1", 1), (int)zusammenNode.Number("col1", 1),
                    (int)zusammenNode.Number("row2", 1), (int)zusammenNode.Number("col2", 1)));
            // A missing "kind" reads as List and a missing "compare" as GreaterThan, the same
            // defaults as for the other enums read through LiesAufzaehlung.
            foreach (var pruefungNode in GedeckeltXlsx(node, "validations"))
                blatt.Validations.Add(new XlsxValidationInfo(pruefungNode.String("sqRef", null) ?? string.Empty,
                    pruefungNode.Strings("options"),
                    LiesAufzaehlung(pruefungNode, "kind", XlsxValidationTypeInfo.List),
                    LiesAufzaehlung(pruefungNode, "compare", XlsxCompareInfo.GreaterThan),
                    pruefungNode.String("formula1", null),
                    pruefungNode.String("formula2", null)));
            // Value2 becomes null unless the "value2" key exists, which mirrors the writer's
            // conditional write.
            foreach (var regelNode in GedeckeltXlsx(node, "conditionalRules"))
                blatt.ConditionalRules.Add(new XlsxConditionalInfo(regelNode.String("sqRef", null) ?? string.Empty,
                    LiesAufzaehlung(regelNode, "compare", XlsxCompareInfo.GreaterThan),
                    Endlich(regelNode.Number("value", 0.0)),
                    regelNode.Has("value2") ? Endlich(regelNode.Number("value2", 0.0)) : null));
            // A missing min or max colour falls back to FFFFFF and 000000 in turn, and a missing
            // mid stays null.
            foreach (var skalaNode in GedeckeltXlsx(node, "colorScales"))
                blatt.ColorScaleRules.Add(new XlsxColorScaleInfo(skalaNode.String("sqRef", null) ?? string.Empty,
                    skalaNode.String("min", null) ?? "FFFFFF",
                    skalaNode.String("max", null) ?? "000000",
                    skalaNode.String("mid", null)));
            foreach (var balkenNode in GedeckeltXlsx(node, "dataBars"))
                blatt.DataBarRules.Add(new XlsxDataBarInfo(balkenNode.String("sqRef", null) ?? string.Empty,
                    balkenNode.String("color", null) ?? "638EC6"));
            foreach (var symboleNode in GedeckeltXlsx(node, "iconSets"))
                blatt.IconSetRules.Add(new XlsxIconSetInfo(symboleNode.String("sqRef", null) ?? string.Empty,
                    symboleNode.String("iconSet", null) ?? "3TrafficLights1"));
            // The sheet is returned even if cells or other entries were skipped. Those problems
            // are only reported through the node's Error calls.
            return blatt;
        }

        /// <summary>
        /// Returns null for a missing border key. This lets a border left out by WriteXlsxBorder
        /// read back as no border.
        /// </summary>
        private static XlsxBorderInfo? ReadXlsxBorder(KdocJson node, string name)
        {
            // Only a present key creates a border object, so an empty object {} still gives a Thin
            // border with no colour.
            if (!node.Has(name)) return null;
            var rand = node.Child(name);
            // A border object whose style is missing or unknown reads as Thin.
            return new XlsxBorderInfo(LiesAufzaehlung(rand, "style", XlsxBorderStyleInfo.Thin), rand.String("color", null));
        }

        /// <summary>Liest eine Auflistung tolerant: ein unbekannter Name fällt auf den vorgegebenen Wert.</summary>
        public static TEnum LiesAufzaehlung<TEnum>(KdocJson node, string name, TEnum vorgabe) where TEnum : struct, Enum
        {
            // A missing or empty name gives back the default without any error message.
            var text = node.String(name, null);
            if (string.IsNullOrEmpty(text)) return vorgabe;
            // Matching is case-sensitive, so "thin" does not match Thin. Enum.TryParse also
            // accepts numeric text such as "7", and IsDefined rejects a number that names no
            // member, so that text falls back to the default as well.
            if (Enum.TryParse<TEnum>(text, ignoreCase: false, out var wert) && Enum.IsDefined(wert)) return wert;
            // The message names the rejected text, the enum type and the default used, and is
            // attached to this node and key.
            node.Error(name, string.Format(CultureInfo.InvariantCulture, "'{0}' ist kein bekannter Wert von {1}; es gilt '{2}'.", text, typeof(TEnum).Name, vorgabe));
            return vorgabe;
        }

        /// <summary>Liefert die Einträge einer Liste, höchstens <see cref="MaxXlsxItems"/>; der Rest wird
        /// mit einer Fehlermeldung übergangen.</summary>
        private static IEnumerable<KdocJson> GedeckeltXlsx(KdocJson node, string name)
        {
            // The count is held per call. Each list gets its own limit.
            var gezaehlt = 0;
            // The iterator is lazy, so the limit check and the error message happen while the
            // caller loops, not when this method is called.
            foreach (var eintrag in node.Items(name))
            {
                // The counter is raised before the check. The entry numbered MaxXlsxItems + 1
                // triggers the error, so exactly MaxXlsxItems entries are yielded.
                if (++gezaehlt > MaxXlsxItems)
                {
                    // The error is reported once per list, and then the loop stops, so none of the
                    // further entries are read.
                    node.Error(name, $"Die Liste '{name}' hat mehr als {MaxXlsxItems} Eintraege; der Rest wurde uebergangen.");
                    break;
                }
                yield return eintrag;
            }
        }

        /// <summary>
        /// Writes an index-to-size map as an array of {index, value} objects, sorted by index so
        /// the output does not depend on insertion order. An empty map writes no key.
        /// </summary>
        private static void SchreibeMasse(Utf8JsonWriter writer, string name, IDictionary<int, double> masse)
        {
            if (masse.Count == 0) return;
            writer.WriteStartArray(name);
            // OrderBy uses the default int ordering. For example, the keys 5, 2 and 9 are written
            // as 2, 5, 9.
            foreach (var (index, wert) in masse.OrderBy(a => a.Key))
            {
                writer.WriteStartObject();
                writer.WriteNumber("index", index);
                writer.WriteNumber("value", wert);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Reads index/value pairs into the target dictionary. Each entry overwrites any earlier
        /// one with the same index.
        /// </summary>
        private static void LiesMasse(KdocJson node, string name, IDictionary<int, double> ziel)
        {
            foreach (var eintrag in GedeckeltXlsx(node, name))
            {
                // Entries without an index or a value read as 0, and the check below drops them.
                var index = (int)eintrag.Number("index", 0);
                var wert = eintrag.Number("value", 0);
                // Only positive indexes and sizes are kept. For example, {index 3, value 12}
                // followed by {index 3, value 15} leaves 3 → 15, and {index 0, value 8} is
                // dropped.
                if (index > 0 && wert > 0) ziel[index] = wert;
            }
        }

        /// <summary>
        /// Writes a list of field names as a string array, and writes nothing for an empty list.
        /// </summary>
        private static void SchreibePivotFelder(Utf8JsonWriter writer, string name, IReadOnlyList<string> felder)
        {
            if (felder.Count == 0) return;
            writer.WriteStartArray(name);
            foreach (var feld in felder) writer.WriteStringValue(feld);
            writer.WriteEndArray();
        }

        /// <summary>
        /// Copies the "protection" string properties into a dictionary with an ordinal comparer. It
        /// returns null when there are none, which matches WriteXlsxSheet leaving out both null and
        /// empty protection.
        /// </summary>
        private static IDictionary<string, string>? LiesSchutz(KdocJson node)
        {
            var roh = node.StringProperties("protection");
            // Null rather than an empty dictionary keeps the sheet's Protection in the same state
            // as before it was written.
            if (roh.Count == 0) return null;
            var ergebnis = new Dictionary<string, string>(StringComparer.Ordinal);
            // Assigning through the indexer means a key that appears twice keeps its last value
            // instead of throwing.
            foreach (var (key, value) in roh) ergebnis[key] = value;
            return ergebnis;
        }
    }
}

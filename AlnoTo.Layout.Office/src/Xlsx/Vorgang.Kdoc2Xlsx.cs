/*
 * Converts the workbook settings held on a LayoutDocument into an XlsxWriteWorkbook model and
 * serializes it with XlsxWriter.Write. Convert first copies the defined names and then walks every
 * sheet in order. For each sheet it carries over the view and print settings, pivot tables,
 * charts, cells, merged ranges, images, validations and the conditional rules. Small mapping
 * helpers translate the info enums and hex colour strings into writer types, falling back to a
 * default when a value is unknown. The report receives a finding only on the early path where
 * there are no sheets.
 */
using System.Linq;
using System.Buffers.Binary;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;

namespace AlnoTo.Layout.Office.Xlsx
{
    /// <summary>
    /// Ergebnis der Umwandlung einer Layout-Datenmenge in eine Arbeitsmappe.
    /// </summary>
    /// <param name="Xlsx">Erzeugte Arbeitsmappe als Bytes.</param>
    /// <param name="Report">Bericht mit den Befunden der Umwandlung.</param>
    public sealed record KdocToXlsxResult(byte[] Xlsx, XlsxKdocReport Report);

    /// <summary>
    /// Wandelt ein <see cref="LayoutDocument"/> mit Arbeitsmappen-Vorgaben (Tabellenblaetter, Zellen,
    /// verbundene Bereiche, Regeln, Diagramme, Bilder, Pruefungen, Originalteile) ueber den
    /// <see cref="XlsxWriter"/> zurueck in eine Arbeitsmappe – die Gegenrichtung zu <see cref="XlsxToKdoc"/>.
    /// </summary>
    public static class KdocToXlsx
    {
        /// <summary>Erzeugt aus den Arbeitsmappen-Vorgaben des Dokuments die Arbeitsmappe; ohne Vorgaben
        /// eine leere Arbeitsmappe mit einer Warnung im Bericht.</summary>
        public static KdocToXlsxResult Convert(LayoutDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);
            var report = new XlsxKdocReport();
            var datei = new XlsxWriteWorkbook();

            var workbook = document.XlsxWorkbook;
            // A null workbook and a workbook with zero sheets take the same path: an empty
            // workbook is written, and the document's original parts are not passed to the writer
            // here.
            if (workbook == null || workbook.Sheets.Count == 0)
            {
                report.Add(XlsxKdocFindingSeverity.Warning, "workbook", "Keine Tabellenblatt-Vorgaben vorhanden. Es wurde eine leere Arbeitsmappe erzeugt.");
                return new KdocToXlsxResult(XlsxWriter.Write(datei), report);
            }

            // Defined names are copied unchanged, with no check that their references point at
            // sheets created below.
            foreach (var dn in workbook.DefinedNames)
            {
                datei.DefinedNames.Add(new XlsxDefinedName(dn.Name, dn.Reference));
            }

            foreach (var si in workbook.Sheets)
            {
                // Sheets are added in the order of the source list, and each gets its own settings
                // copied field by field.
                var datenblatt = datei.AddSheet(si.Name);
                datenblatt.FrozenRows = si.FrozenRows;
                datenblatt.FrozenColumns = si.FrozenColumns;
                datenblatt.AutoFilterRange = si.AutoFilterRange;
                datenblatt.Protected = si.Protected;
                datenblatt.OddHeader = si.OddHeader; datenblatt.OddFooter = si.OddFooter;
                datenblatt.EvenHeader = si.EvenHeader; datenblatt.EvenFooter = si.EvenFooter;
                datenblatt.FirstHeader = si.FirstHeader; datenblatt.FirstFooter = si.FirstFooter;
                datenblatt.DifferentOddEven = si.DifferentOddEven;
                datenblatt.DifferentFirst = si.DifferentFirst;
                // A null or empty protection map becomes null. Otherwise the writer receives a
                // fresh ordinal-keyed copy rather than the source dictionary.
                datenblatt.Protection = si.Protection != null && si.Protection.Count > 0 ? new Dictionary<string, string>(si.Protection, StringComparer.Ordinal) : null;
                foreach (var (Row, Height) in si.RowHeights)
                    datenblatt.RowHeights[Row] = Height;
                // Column widths are keyed by 1-based column number in the source, but the writer
                // takes a dense list whose index 0 is column 1. Gaps are filled with 0. For
                // example, {2: 12.5, 4: 8} gives maxSpalte 4 and the list [0, 12.5, 0, 8]. Keys
                // below 1 fall outside the loop and are not carried.
                if (si.ColumnWidths.Count > 0)
                {
                    var maxSpalte = si.ColumnWidths.Keys.Max();
                    var feld = new List<double>(maxSpalte);
                    for (var spalte = 1; spalte <= maxSpalte; spalte++)
                        feld.Add(si.ColumnWidths.TryGetValue(spalte, out var breite) ? breite : 0d);
                    datenblatt.ColumnWidths = feld;
                }

                foreach (var pivot in si.PivotTables)
                {
                    // Pivot tables are turned back into their write form by a conversion method on
                    // the opposite-direction class.
                    datenblatt.PivotTables.Add(XlsxToKdoc.ZuSchreibsicht(pivot));
                }

                foreach (var chart in si.Charts)
                {
                    // The chart type string is parsed by ZuDiagrammtyp, which falls back to a bar
                    // chart. Series is set only when there are at least two series. With zero or
                    // one series it stays null, and the chart is described by SeriesName and
                    // Values alone.
                    datenblatt.Charts.Add(new XlsxWriteChart(ZuDiagrammtyp(chart.Type), chart.SeriesName, chart.Values, chart.Categories)
                    {
                        NameRef = chart.NameRef,
                        ValuesRef = chart.ValuesRef,
                        CategoriesRef = chart.CategoriesRef,
                        Series = chart.Series == null || chart.Series.Count <= 1
                            ? null
                            : [.. chart.Series.Select(s => new XlsxWriteSeries(s.Name, s.Values, s.NameRef, s.ValuesRef))]
                    });
                }

                foreach (var zelle in si.Cells)
                {
                    // Each cell keeps its row and column as given. Type, borders and alignments go
                    // through the mapping helpers, while formula, number format and colours pass
                    // through as strings.
                    datenblatt.Cells.Add(new XlsxWriteCell(zelle.Row, zelle.Column, zelle.Value, ZuZelltyp(zelle.Type), zelle.Bold)
                    {
                        Formula = zelle.Formula,
                        NumberFormat = zelle.NumberFormat,
                        BackgroundHex = zelle.BackgroundHex,
                        TextColorHex = zelle.TextColorHex,
                        BorderLeft = ZuRahmen(zelle.BorderLeft),
                        BorderRight = ZuRahmen(zelle.BorderRight),
                        BorderTop = ZuRahmen(zelle.BorderTop),
                        BorderBottom = ZuRahmen(zelle.BorderBottom),
                        HorizontalAlign = ZuHorizontal(zelle.HorizontalAlign),
                        VerticalAlign = ZuVertikal(zelle.VerticalAlign)
                    });
                }

                foreach (var bereich in si.MergedRanges)
                {
                    datenblatt.MergedRanges.Add(new XlsxMergedRange(bereich.Row1, bereich.Column1, bereich.Row2, bereich.Column2));
                }

                foreach (var bild in si.Images)
                {
                    // Images with no bytes are skipped. The rest get their bytes copied to an
                    // array and the same fixed extent value for width and height, whatever the
                    // source picture's size.
                    if (!bild.Bytes.IsEmpty)
                    {
                        datenblatt.Images.Add(new XlsxWriteImage(bild.Bytes.ToArray(), bild.AnchorRow, bild.AnchorColumn, 609600, 609600));
                    }
                }

                foreach (var pruefung in si.Validations)
                {
                    // The list options are copied into a new array. The type and operator are
                    // mapped with the fallbacks List and Between.
                    datenblatt.DataValidations.Add(new XlsxDataValidation(pruefung.SqRef, [.. pruefung.Options], ZuPruefungstyp(pruefung.ValidationType), ZuOperator(pruefung.Compare), pruefung.Formula1, pruefung.Formula2));
                }

                foreach (var regel in si.ConditionalRules)
                {
                    datenblatt.ConditionalRules.Add(new XlsxConditionalRule(regel.SqRef, ZuOperator(regel.Compare), regel.Value, regel.Value2));
                }

                foreach (var skala in si.ColorScaleRules)
                {
                    // An unparsable or missing minimum colour defaults to [1, 1, 1] and a maximum
                    // to [0, 0, 0]. The midpoint colour has no default and stays null, giving a
                    // two-colour scale.
                    datenblatt.ColorScaleRules.Add(new XlsxColorScaleRule(skala.SqRef, ZuFarbe(skala.MinHex) ?? [1, 1, 1], ZuFarbe(skala.MaxHex) ?? [0, 0, 0], ZuFarbe(skala.MidHex)));
                }

                foreach (var balken in si.DataBarRules)
                {
                    // If the bar colour is missing or invalid, the fixed RGB fractions [0.39,
                    // 0.56, 0.78] are used.
                    datenblatt.DataBarRules.Add(new XlsxDataBarRule(balken.SqRef, ZuFarbe(balken.ColorHex) ?? [0.39, 0.56, 0.78]));
                }

                foreach (var symbole in si.IconSetRules)
                {
                    datenblatt.IconSetRules.Add(new XlsxIconSetRule(symbole.SqRef, symbole.IconSetName));
                }
            }
            // The writer receives the original parts format and an ordinal-keyed copy of the
            // original parts, so they can be handed on with the generated sheets.
            return new KdocToXlsxResult(XlsxWriter.Write(datei, document.OriginalPartsFormat, new Dictionary<string, ReadOnlyMemory<byte>>(document.OriginalParts, StringComparer.Ordinal)), report);
        }

        /// <summary>
        /// Any value not listed, including new enum members, is written as Text.
        /// </summary>
        private static XlsxCellType ZuZelltyp(XlsxCellTypeInfo value) => value switch
        {
            XlsxCellTypeInfo.Empty => XlsxCellType.Empty,
            XlsxCellTypeInfo.Number => XlsxCellType.Number,
            XlsxCellTypeInfo.Date => XlsxCellType.Date,
            XlsxCellTypeInfo.Bool => XlsxCellType.Bool,
            _ => XlsxCellType.Text
        };

        /// <summary>
        /// Every comparison not listed, including Between itself, maps to Between.
        /// </summary>
        private static XlsxConditionalOperator ZuOperator(XlsxCompareInfo value) => value switch
        {
            XlsxCompareInfo.GreaterThan => XlsxConditionalOperator.GreaterThan,
            XlsxCompareInfo.LessThan => XlsxConditionalOperator.LessThan,
            XlsxCompareInfo.Equal => XlsxConditionalOperator.Equal,
            XlsxCompareInfo.NotEqual => XlsxConditionalOperator.NotEqual,
            XlsxCompareInfo.GreaterThanOrEqual => XlsxConditionalOperator.GreaterThanOrEqual,
            XlsxCompareInfo.LessThanOrEqual => XlsxConditionalOperator.LessThanOrEqual,
            _ => XlsxConditionalOperator.Between
        };

        /// <summary>
        /// Unlisted validation types, List among them, map to List.
        /// </summary>
        private static XlsxValidationType ZuPruefungstyp(XlsxValidationTypeInfo value) => value switch
        {
            XlsxValidationTypeInfo.Whole => XlsxValidationType.Whole,
            XlsxValidationTypeInfo.Decimal => XlsxValidationType.Decimal,
            XlsxValidationTypeInfo.Date => XlsxValidationType.Date,
            XlsxValidationTypeInfo.TextLength => XlsxValidationType.TextLength,
            _ => XlsxValidationType.List
        };

        /// <summary>
        /// Parses a six-digit RRGGBB hex string into three fractions between 0 and 1. For example,
        /// "FF8000" gives [255/255, 128/255, 0] = [1, 0.502, 0]. Null, any other length (such as a
        /// leading '#', making seven characters) or non-hex characters yield null, so callers can
        /// apply their own default.
        /// </summary>
        private static double[]? ZuFarbe(string? value)
        {
            if (value == null || value.Length != 6)
            {
                return null;
            }
            try
            {
                // Convert.ToInt32 with base 16 throws FormatException on characters that are not
                // hex digits, and the catch below turns that into null.
                return [System.Convert.ToInt32(value.Substring(0, 2), 16) / 255d, System.Convert.ToInt32(value.Substring(2, 2), 16) / 255d, System.Convert.ToInt32(value.Substring(4, 2), 16) / 255d];
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Thick and Medium are kept, and every other style becomes Thin. The colour string passes
        /// through unchecked, and a null border stays null.
        /// </summary>
        private static XlsxWriteBorder? ZuRahmen(XlsxBorderInfo? value) => value == null ? null : new XlsxWriteBorder((value.Style == XlsxBorderStyleInfo.Thick ? XlsxBorderStyle.Thick : value.Style == XlsxBorderStyleInfo.Medium ? XlsxBorderStyle.Medium : XlsxBorderStyle.Thin), value.ColorHex);

        /// <summary>
        /// Start, Center and End map to the matching side. Any other value returns null, which
        /// leaves the alignment unset on the cell.
        /// </summary>
        private static XlsxHorizontalAlign? ZuHorizontal(XlsxAlignInfo value) => value switch { XlsxAlignInfo.Start => XlsxHorizontalAlign.Left, XlsxAlignInfo.Center => XlsxHorizontalAlign.Center, XlsxAlignInfo.End => XlsxHorizontalAlign.Right, _ => null };
        private static XlsxVerticalAlign? ZuVertikal(XlsxAlignInfo value) => value switch { XlsxAlignInfo.Start => XlsxVerticalAlign.Top, XlsxAlignInfo.Center => XlsxVerticalAlign.Center, XlsxAlignInfo.End => XlsxVerticalAlign.Bottom, _ => null };
        /// <summary>
        /// Parsing ignores case, and Enum.TryParse also accepts a numeric string. A null or
        /// unrecognized name falls back to Bar.
        /// </summary>
        private static XlsxChartType ZuDiagrammtyp(string? value) => Enum.TryParse<XlsxChartType>(value, true, out var type) ? type : XlsxChartType.Bar;
    }
}

/*
 * Converts a parsed workbook into the cacheable XlsxWorkbookInfo structure, sheet by sheet,
 * copying each sheet's content into new info objects. Small mapping helpers translate parser enums
 * into info enums, each with a fallback for unlisted values. Color component lists become RRGGBB
 * hex strings. Each pivot table is stored as info, then converted back into its write form so
 * writability can be checked; failures are recorded in the caller's report. A separate helper
 * reads one media entry from the raw archive bytes and returns an empty sequence on archive
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Baut eine zwischenspeicherbare, layout-unabhaengige
/// <see cref="XlsxWorkbookInfo"/> aus der vorhandenen Parse-Ausgabe
/// (<see cref="XlsxWorkbook"/>).
/// </summary>
/// <remarks>
/// Die Bilder kommen aus <c>xl/media</c> (ueber <see cref="XlsxMedia"/>) und bleiben
/// als <see cref="ReadOnlyMemory{T}"/> erhalten. Versagt der Container-Zugriff, gibt es ein
/// leeres Ergebnis statt eines Ausnahmefehlers — Bilder sind eine
/// Darstellungs-Zugabe, kein Grund, den ganzen Import platzen zu lassen.
/// </remarks>
public static class XlsxToKdoc
{
    /// <summary>Der <c>xl/media</c>-Part (fuer den Bild-Katalog dieses Imports).</summary>
    private static IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Gather(ReadOnlyMemory<byte> xlsx)
    {
        // Only the four listed exception types are caught; any other exception still propagates to
        // the caller.
        try
        {
            // Ein einziger Zugriff fuer den gesamten Bild-Katalog, keine Schleife.
            using var ms = new MemoryStream(xlsx.ToArray(), writable: false);
            // The archive is opened read-only over a copy of the input bytes, so the caller's
            // memory is never written.
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            // Looks up the single entry named by XlsxMedia.MediaEntry; if it is absent, control
            // falls through to the empty result at the end.
            if (zip.GetEntry(XlsxMedia.MediaEntry) is var entry and not null)
            {
                // The entry stream is copied into a growable buffer because its length is not
                // needed up front.
                using var fs = entry.Open();
                using var buffer = new MemoryStream();
                fs.CopyTo(buffer);
                // An empty entry yields an empty sequence rather than a pair with zero bytes;
                // otherwise exactly one pair is returned, named after the entry.
                return buffer.Length > 0 ? [(XlsxMedia.MediaEntry, (ReadOnlyMemory<byte>)buffer.ToArray())] : [];
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Kein oder unlesbares Archiv: leerer Katalog. Der Import an sich bleibt
            // gueltig, weil Inhalt und Formatierung weiterhin stehen.
        }
        // Reached when the entry is missing or a caught archive error occurred.
        return [];
    }

    /// <summary>
    /// Uebersetzt das geparste Arbeitsblatt in die zwischenspeicherbare Arbeitsstruktur.
    /// </summary>
    /// <param name="workbook">Das geparste Arbeitsblatt.</param>
    /// <param name="report">
    /// Der Import-Report: hier landen Pivot-Tabellen, die die Schreibstrecke nicht
    /// erzeugen kann, als sichtbare Warnung statt verschluckt zu werden.
    /// </param>
    public static XlsxWorkbookInfo ToWorkbookInfo(XlsxWorkbook workbook, XlsxKdocReport report)
    {
        // Builds a fresh info object on each call; the parsed workbook is only read, never
        // modified.
        var info = new XlsxWorkbookInfo();

        foreach (var name in workbook.DefinedNames)
            info.DefinedNames.Add(new XlsxDefinedNameInfo(name.Name, name.Reference));

        foreach (var sheet in workbook.Sheets)
        {
            var si = new XlsxSheetInfo(sheet.Name)
            {
                FrozenRows = sheet.FrozenRows,
                FrozenColumns = sheet.FrozenColumns,
                AutoFilterRange = sheet.AutoFilterRange,
            };
            // Blattschutz: eine leere Attributmenge wird zu null, damit der Schreiber
            // keinen Schutz ohne Attributwerte setzt.
            var protection = sheet.Protection;
            // A non-empty protection map is copied into a new dictionary with ordinal key
            // comparison, so later changes to the parsed sheet do not leak into the cached info.
            si.Protection = protection is { Count: > 0 }
                ? new Dictionary<string, string>(protection, StringComparer.Ordinal)
                : null;

            foreach (var cell in sheet.Cells)
                si.Cells.Add(ToCellInfo(cell));

            foreach (var merge in sheet.MergedRanges)
                si.MergedRanges.Add(new XlsxMergeInfo(merge.Row1, merge.Column1, merge.Row2, merge.Column2));

            // Validation options are copied into a new collection, and type and operator go
            // through the fallback mappers, so unknown values become List and Between.
            foreach (var validation in sheet.DataValidations)
                si.Validations.Add(new XlsxValidationInfo(
                    validation.SqRef,
                    [.. validation.Options],
                    ToValidationInfo(validation.ValidationType),
                    ToCompareInfo(validation.Operator),
                    validation.Formula1,
                    validation.Formula2));

            foreach (var rule in sheet.ConditionalRules)
                si.ConditionalRules.Add(new XlsxConditionalInfo(
                    rule.SqRef, ToCompareInfo(rule.Operator), rule.Value, rule.Value2));

            // Min and max colors fall back to fixed hex values when missing or shorter than three
            // components; the mid color has no fallback and may stay null.
            foreach (var rule in sheet.ColorScaleRules)
                si.ColorScaleRules.Add(new XlsxColorScaleInfo(rule.SqRef,
                    ToHex(rule.MinColor) ?? "F8696B", ToHex(rule.MaxColor) ?? "63BE7B", ToHex(rule.MidColor)));

            // Same fallback rule as above: a missing or too-short bar color gets a fixed default.
            foreach (var rule in sheet.DataBarRules)
                si.DataBarRules.Add(new XlsxDataBarInfo(rule.SqRef, ToHex(rule.Color) ?? "638EC6"));

            foreach (var rule in sheet.IconSetRules)
                si.IconSetRules.Add(new XlsxIconSetInfo(rule.SqRef, rule.IconSetName));

            // Der Quellpfad wird aus den Bildbytes selbst abgeleitet.
            foreach (var image in sheet.Images)
                si.Images.Add(new XlsxImageInfo(image.Bytes, image.AnchorRow, image.AnchorColumn)
                {
                    SourcePath = ImageSourcePath(image.Bytes),
                });

            foreach (var chart in sheet.Charts)
            {
                // Only the first series fills the flat chart fields; with zero series the name and
                // refs are null and values become an empty list.
                var chartInfo = chart.Series.Count > 0 ? chart.Series[0] : null;
                si.Charts.Add(new XlsxChartInfo(
                    chart.Type.ToString(),
                    chartInfo?.Name,
                    chartInfo?.Values ?? [],
                    chart.Categories,
                    chartInfo?.NameRef,
                    chartInfo?.ValuesRef,
                    chart.CategoriesRef)
                {
                    // null bei hoechstens einer Reihe, sonst alle Datenreihen in ihrer
                    // Reihenfolge — Position 0 entspricht den Einzelfeldern oben.
                    Series = chart.Series.Count <= 1
                        ? null
                        : [.. chart.Series.Select(s => new XlsxChartSeriesInfo(s.Name, s.Values, s.NameRef, s.ValuesRef))],
                });
            }

            // Widths and heights are written through the indexer, so each key from the parsed
            // sheet is set to the parsed value.
            foreach (var (column, width) in sheet.ColumnWidths)
                si.ColumnWidths[column] = width;

            foreach (var (row, height) in sheet.RowHeights)
                si.RowHeights[row] = height;

            // These page-setup and header/footer values are copied as-is without conversion.
            si.Protected = sheet.Protected;
            si.OddHeader = sheet.OddHeader;
            si.OddFooter = sheet.OddFooter;
            si.EvenHeader = sheet.EvenHeader;
            si.EvenFooter = sheet.EvenFooter;
            si.FirstHeader = sheet.FirstHeader;
            si.FirstFooter = sheet.FirstFooter;
            si.DifferentOddEven = sheet.DifferentOddEven;
            si.DifferentFirst = sheet.DifferentFirst;

            foreach (var pivot in sheet.PivotTables)
            {
                // The pivot is stored even when it turns out not to be writable, so the cached
                // info keeps it and only a warning is added.
                var pivotInfo = ToPivotInfo(pivot);
                si.PivotTables.Add(pivotInfo);

                // Nicht schreibbare Pivot-Tabellen: eine sichtbare Warnung statt
                // undokumentiertem Datenverlust.
                if (!XlsxPivotWriteSupport.IstSchreibbar(ZuSchreibsicht(pivotInfo), out var reason))
                    report.Add(XlsxKdocFindingSeverity.Warning, "PIVOT001",
                        $"Blatt „{sheet.Name}“ enthaelt eine Pivot-Tabelle, deren Schreibstrecke noch nicht unterstuetzt ist: {reason}");
            }

            info.Sheets.Add(si);
        }

        return info;
    }

    /// <summary>
    /// Zwischenspeicherbare Pivot-Tabelle: die Lage aus dem Import-Blatt
    /// (<see cref="XlsxPivotTable.Location"/>, A1-Format) wird in die Arbeitsblattkoordinaten
    /// (1-basiert) zurueckuebersetzt.
    /// </summary>
    private static XlsxPivotInfo ToPivotInfo(XlsxPivotTable pivot)
    {
        // Default target is row 1, column 1 when the location is empty or cannot be parsed.
        var targetRow = 1;
        var targetColumn = 1;

        string? location = pivot.Location;
        // Only the first two outputs of the range parse are used as the target position; the end
        // coordinates are discarded.
        if (location is { Length: > 0 } && XlsxPivotPartBuilder.TryParseRange(location, out var r1, out var c1, out _, out _))
        {
            targetRow = r1;
            targetColumn = c1;
        }

        return new XlsxPivotInfo(
            pivot.SourceSheet,
            pivot.SourceRange,
            [.. pivot.RowFields],
            [.. pivot.ColumnFields],
            [.. pivot.DataFields.Select(d => new XlsxPivotDataFieldInfo(d.FieldName, d.Aggregation))],
            targetRow,
            targetColumn);
    }

    /// <summary>
    /// Schreibform einer zwischengespeicherten Pivot-Tabelle
    /// (<see cref="XlsxWritePivotTable"/>).
    /// </summary>
    public static XlsxWritePivotTable ZuSchreibsicht(XlsxPivotInfo info)
    {
        // Rebuilds the write form from cached info; ToWorkbookInfo uses it for the writability
        // check.
        var sourceSheet = info.SourceSheet;
        var sourceRange = info.SourceRange;
        // Row fields are copied into a new array so the write form does not share the info's list.
        var rowFields = new List<string>(info.RowFields).ToArray();

        var dataFields = new List<XlsxPivotDataField>();
        dataFields.AddRange([.. info.DataFields.Select(d => new XlsxPivotDataField(d.FieldName, d.Aggregation))]);
        var targetRow = info.TargetRow;
        var targetColumn = info.TargetColumn;
        // An empty column field list becomes null instead of an empty array.
        IReadOnlyList<string>? columnFields = info.ColumnFields.Count > 0
            ? new List<string>(info.ColumnFields).ToArray()
            : null;

        return new XlsxWritePivotTable(sourceSheet, sourceRange, rowFields, dataFields, targetRow, targetColumn, columnFields);
    }

    /// <summary>Bildname mit der aus den Bytes erkannten Endung.</summary>
    private static string ImageSourcePath(ReadOnlyMemory<byte> bytes)
        => KdocFormat.ImplicitImageName(bytes.Span) ?? string.Empty;

    /// <summary>
    /// Colors go through ToHex, so a missing or too-short color list yields null hex strings.
    /// Unlisted alignments map to Default, and Center is shared by both axes.
    /// </summary>
    private static XlsxCellInfo ToCellInfo(XlsxCell cell) => new XlsxCellInfo(cell.Row, cell.Column, cell.Value, ToTypeInfo(cell.Type))
    {
        Formula = cell.Formula,
        NumberFormat = cell.NumberFormat,
        Bold = cell.Bold,
        BackgroundHex = ToHex(cell.Background),
        TextColorHex = ToHex(cell.TextColor),
        BorderLeft = ToBorderInfo(cell.BorderLeft),
        BorderRight = ToBorderInfo(cell.BorderRight),
        BorderTop = ToBorderInfo(cell.BorderTop),
        BorderBottom = ToBorderInfo(cell.BorderBottom),
        HorizontalAlign = cell.HorizontalAlign switch
        {
            XlsxHorizontalAlign.Left => XlsxAlignInfo.Left,
            XlsxHorizontalAlign.Center => XlsxAlignInfo.Center,
            XlsxHorizontalAlign.Right => XlsxAlignInfo.Right,
            _ => XlsxAlignInfo.Default,
        },
        VerticalAlign = cell.VerticalAlign switch
        {
            XlsxVerticalAlign.Top => XlsxAlignInfo.Top,
            XlsxVerticalAlign.Center => XlsxAlignInfo.Center,
            XlsxVerticalAlign.Bottom => XlsxAlignInfo.Bottom,
            _ => XlsxAlignInfo.Default,
        },
    };

    /// <summary>
    /// A null border stays null; every style other than Medium and Thick becomes Thin.
    /// </summary>
    private static XlsxBorderInfo? ToBorderInfo(XlsxCellBorder? border) => border is null
        ? null
        : new XlsxBorderInfo(border.Style switch
        {
            XlsxBorderStyle.Medium => XlsxBorderStyleInfo.Medium,
            XlsxBorderStyle.Thick => XlsxBorderStyleInfo.Thick,
            _ => XlsxBorderStyleInfo.Thin,
        }, ToHex(border.Color));

    /// <summary>
    /// Every type not listed, including unknown values, maps to String.
    /// </summary>
    public static XlsxCellTypeInfo ToTypeInfo(XlsxCellType type) => type switch
    {
        XlsxCellType.Empty => XlsxCellTypeInfo.Blank,
        XlsxCellType.Number => XlsxCellTypeInfo.Number,
        XlsxCellType.Date => XlsxCellTypeInfo.Date,
        XlsxCellType.Bool => XlsxCellTypeInfo.Bool,
        _ => XlsxCellTypeInfo.String,
    };

    /// <summary>
    /// Any operator not listed maps to Between, for example a between or not-between operator.
    /// </summary>
    public static XlsxCompareInfo ToCompareInfo(XlsxConditionalOperator op) => op switch
    {
        XlsxConditionalOperator.GreaterThan => XlsxCompareInfo.GreaterThan,
        XlsxConditionalOperator.LessThan => XlsxCompareInfo.LessThan,
        XlsxConditionalOperator.Equal => XlsxCompareInfo.Equal,
        XlsxConditionalOperator.NotEqual => XlsxCompareInfo.NotEqual,
        XlsxConditionalOperator.GreaterThanOrEqual => XlsxCompareInfo.GreaterOrEqual,
        XlsxConditionalOperator.LessThanOrEqual => XlsxCompareInfo.LessOrEqual,
        _ => XlsxCompareInfo.Between,
    };

    /// <summary>
    /// Any validation type not listed maps to List.
    /// </summary>
    public static XlsxValidationTypeInfo ToValidationInfo(XlsxValidationType type) => type switch
    {
        XlsxValidationType.Whole => XlsxValidationTypeInfo.Whole,
        XlsxValidationType.Decimal => XlsxValidationTypeInfo.Decimal,
        XlsxValidationType.Date => XlsxValidationTypeInfo.Date,
        XlsxValidationType.TextLength => XlsxValidationTypeInfo.TextLength,
        _ => XlsxValidationTypeInfo.List,
    };

    /// <summary>
    /// Die drei Farb-Slots (R,G,B jeweils 0.0–1.0) wieder in einen <c>RRGGBB</c>-Wert
    /// zurueckuebersetzen.
    /// </summary>
    private static string? ToHex(IReadOnlyList<double>? rgb)
    {
        // Fewer than three components gives null; components beyond the third are ignored.
        if (rgb is null || rgb.Count < 3)
        {
            return null;
        }

        // Example: {1.0, 0.0, 0.5} becomes "FF" + "00" + "80" = "FF0080".
        return ToHex(rgb[0]) + ToHex(rgb[1]) + ToHex(rgb[2]);
    }

    internal static string ToHex(double component)
    {
        // Non-finite values such as NaN or infinity become 0, and the rest are clamped to the
        // range 0 to 1, so 1.2 gives 1 and -0.3 gives 0.
        var clamped = Math.Clamp(double.IsFinite(component) ? component : 0, 0, 1);
        // Math.Round defaults to rounding half to even: 0.5 × 255 = 127.5 rounds to 128, which is
        // "80"; the result is always two uppercase hex digits.
        return ((int)Math.Round(clamped * 255)).ToString("X2", CultureInfo.InvariantCulture);
    }
}

using AlnoTo.Layout.Office.Xlsx;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// One worksheet within an xlsx workbook. Carries terminal metadata: name,
/// sparse cell list, merged ranges, optional freeze panes / autofilter,
/// data validation, conditional formatting, images, charts and pivot tables.
/// xldo's xlsx reader flattens shared / inline strings into inline string
/// values so the DataModel can serve them without touching the xlsx
/// side-table layer; formulas pass through with prefix &quot;=&quot; preserved.
/// The appendix collections (image, chart, pivot) are read by xldo and
/// exposed as opaque metadata so XLSX round-trips losslessly even when xldo
/// doesn't render them.
/// </summary>
public sealed class XlsxSheet
{
    /// <summary>
    /// Name, cells and merged ranges are required and throw on null; the two rule lists may be left
    /// out.
    /// </summary>
    public XlsxSheet(
        string name,
        IReadOnlyList<XlsxCell> cells,
        IReadOnlyList<XlsxMergedRange> mergedRanges,
        IReadOnlyList<XlsxDataValidation>? dataValidations = null,
        IReadOnlyList<XlsxConditionalRule>? conditionalRules = null)
    {
        System.ArgumentNullException.ThrowIfNull(name, nameof(name));
        System.ArgumentNullException.ThrowIfNull(cells, nameof(cells));
        System.ArgumentNullException.ThrowIfNull(mergedRanges, nameof(mergedRanges));
        this.Name = name;
        Cells = cells;
        MergedRanges = mergedRanges;
        // Null rule lists become empty arrays, so every list property on a sheet is non-null, like
        // the init defaults below.
        DataValidations = dataValidations ?? Array.Empty<XlsxDataValidation>();
        ConditionalRules = conditionalRules ?? Array.Empty<XlsxConditionalRule>();
        // RowCount and ColumnCount are the largest row and column found in any cell, because cells
        // are sparse and can arrive in any order. Cells at (3,2) and (1,5) give 3 rows and 5
        // columns, and an empty cell list gives 0 and 0. Merged ranges, images and charts are not
        // counted, so they can reach past these bounds.
        foreach (XlsxCell cell in cells)
        {
            if (cell.Row > RowCount)
            {
                RowCount = cell.Row;
            }

            if (cell.Column > ColumnCount)
            {
                ColumnCount = cell.Column;
            }
        }
    }

    public string Name { get; }

    public IReadOnlyList<XlsxCell> Cells { get; }

    public IReadOnlyList<XlsxMergedRange> MergedRanges { get; }

    /// <summary>
    /// Cell-range constraints extracted from <c>&lt;dataValidation&gt;</c>
    /// elements. See <see cref="XlsxDataValidation"/>.
    /// </summary>
    public IReadOnlyList<XlsxDataValidation> DataValidations { get; }

    /// <summary>
    /// <c>&lt;conditionalFormatting&gt;</c> rules with an inline dxf gradient.
    /// </summary>
    public IReadOnlyList<XlsxConditionalRule> ConditionalRules { get; }

    /// <summary>
    /// 3-stop color-scale rules from <c>&lt;conditionalFormatting&gt;</c>
    /// blocks (MIN→MID→MAX typography gradient).
    /// </summary>
    public IReadOnlyList<XlsxColorScaleRule> ColorScaleRules { get; init; } = Array.Empty<XlsxColorScaleRule>();

    /// <summary>
    /// Data-bar rules — in-cell bars proportional to the value.
    /// </summary>
    public IReadOnlyList<XlsxDataBarRule> DataBarRules { get; init; } = Array.Empty<XlsxDataBarRule>();

    /// <summary>
    /// Icon-set rules — colored marker over the cell value.
    /// </summary>
    public IReadOnlyList<XlsxIconSetRule> IconSetRules { get; init; } = Array.Empty<XlsxIconSetRule>();

    // i-l8e.5 — top-row/left-col freeze. 0 = no freeze.
    public int FrozenRows { get; init; }
    public int FrozenColumns { get; init; }

    // i-l8e.11 — AutoFilter range string, e.g. "A1:D12". Null = no filter.
    public string? AutoFilterRange { get; init; }

    // i-l8e.8 — embedded images anchored to this sheet. Opaque metadata.
    public IReadOnlyList<XlsxImage> Images { get; init; } = Array.Empty<XlsxImage>();

    // i-l8e.8 — embedded charts with cached series data.
    public IReadOnlyList<XlsxChart> Charts { get; init; } = Array.Empty<XlsxChart>();

    // i-l8e.8 — pivot tables defined on this sheet.
    public IReadOnlyList<XlsxPivotTable> PivotTables { get; init; } = Array.Empty<XlsxPivotTable>();

    // i-zw8 — per-column display widths in CSS px, keyed by 1-based column
    // index. Excel's units (characters of the default font) get converted to
    // pixels at write time using Excel's standard 7-px char + 5-px padding
    // heuristic. Reader populates from <c>&lt;cols&gt;&lt;col&gt;</c> entries.
    public IReadOnlyDictionary<int, double> ColumnWidths { get; init; } = new Dictionary<int, double>();

    // i-zw8 — per-row display heights in CSS px, keyed by 1-based row index.
    public IReadOnlyDictionary<int, double> RowHeights { get; init; } = new Dictionary<int, double>();

    // i-tuf — sheet protection. Mostly cosmetic for xldo's in-app use; we
    // round-trip the flags so a workbook protected in Excel stays protected
    // after xldo's save. `Protected` covers <c>&lt;sheetProtection&gt;</c>.
    public bool Protected { get; init; }
    /// <summary>
    /// Unlike the list properties this has no empty default, so it can be null even when Protected
    /// is true.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Protection { get; init; }

    // i-rxi — page header/footer strings. Excel's tokens (&C, &P, &D, &F,
    // &L, &R, &11, &B, &"font,weight") are preserved verbatim; consumers
    // handle rendering. odd* applies to all pages unless differentEven is
    // true. first* applies to the first page when differentFirst is true.
    public string? OddHeader { get; init; }
    public string? OddFooter { get; init; }
    public string? EvenHeader { get; init; }
    public string? EvenFooter { get; init; }
    public string? FirstHeader { get; init; }
    public string? FirstFooter { get; init; }
    public bool DifferentOddEven { get; init; }
    public bool DifferentFirst { get; init; }

    /// <summary>
    /// Fixed once in the constructor from the cells passed in; setting any init property later
    /// leaves it unchanged.
    /// </summary>
    public int RowCount { get; }

    public int ColumnCount { get; }
}

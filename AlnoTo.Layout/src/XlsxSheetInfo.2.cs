/*
 * Mutable model of one worksheet: cells, merges, images, formatting rules, charts, pivots, sizing,
 * freeze counts and header and footer text. Every collection starts empty and is get-only, so
 * callers add to it rather than replace it.
 */
namespace AlnoTo.Layout;

public sealed class XlsxSheetInfo
{
    public XlsxSheetInfo(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
    }

    public string Name { get; set; }
    public IList<XlsxCellInfo> Cells { get; } = [];
    public IList<XlsxMergeInfo> MergedRanges { get; } = [];
    public IList<XlsxImageInfo> Images { get; } = [];
    public int FrozenRows { get; set; }
    public int FrozenColumns { get; set; }
    public string? AutoFilterRange { get; set; }
    public bool Protected { get; set; }
    public IList<XlsxValidationInfo> Validations { get; } = [];
    public IList<XlsxConditionalInfo> ConditionalRules { get; } = [];
    public IList<XlsxColorScaleInfo> ColorScaleRules { get; } = [];
    public IList<XlsxDataBarInfo> DataBarRules { get; } = [];
    public IList<XlsxIconSetInfo> IconSetRules { get; } = [];
    public IList<XlsxChartInfo> Charts { get; } = [];
    /// <summary>
    /// Keyed by column index with no range check here; columns without an entry have no width set.
    /// </summary>
    public IDictionary<int, double> ColumnWidths { get; } = new Dictionary<int, double>();
    /// <summary>
    /// Keyed by row index the same way as ColumnWidths.
    /// </summary>
    public IDictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();
    public IList<XlsxPivotInfo> PivotTables { get; } = [];
    public string? OddHeader { get; set; }
    public string? OddFooter { get; set; }
    public string? EvenHeader { get; set; }
    public string? EvenFooter { get; set; }
    public string? FirstHeader { get; set; }
    public string? FirstFooter { get; set; }
    public bool DifferentOddEven { get; set; }
    public bool DifferentFirst { get; set; }
    /// <summary>
    /// Unlike the collections, Protection starts null and can be reassigned, so readers must handle
    /// null.
    /// </summary>
    public IDictionary<string, string>? Protection { get; set; }
}

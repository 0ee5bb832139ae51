using AlnoTo.Layout.Office.Xlsx;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// One pivot-table definition read from an xlsx worksheet. xldo preserves
/// the metadata (source data range, sheet, layout) so a round trip writes
/// the table back rather than dropping it as decoration.
/// <para>
/// xldo does not rebuild the pivot's cached values — that's Excel's job when
/// it next opens the file. What xldo DOES preserve is everything that defines
/// what to show: which source range feeds it (so Excel re-aggregates), which
/// sheet it lives on, the row &amp; column axes, the value fields.
/// </para>
/// </summary>
public sealed record XlsxPivotTable(
    string SourceRange,
    string SourceSheet,
    IReadOnlyList<string> RowFields,
    IReadOnlyList<string> ColumnFields,
    IReadOnlyList<XlsxPivotDataField> DataFields)
{
    /// <summary>
    /// Cell range on the sheet where the pivot is rendered (e.g.
    /// <c>"A50"</c> for top-left or <c>"A3:F20"</c> for the full box).
    /// </summary>
    public string? Location { get; init; }
}

using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>One aggregation of a value column over a cache field.</summary>
/// <param name="FieldName">The cache field (source-data column header) to aggregate.</param>
/// <param name="Aggregation">The label of the aggregation (e.g. "sum").</param>
public sealed record XlsxPivotDataField(
    string FieldName,
    string Aggregation);

/// <summary>One pivot table to emit on a worksheet: a source range on a source sheet, the
/// row/column fields and the aggregations.
/// <para><see cref="SourceRange"/> is an A1 range (e.g. <c>B1:G8</c>).
/// <see cref="RowFields"/>/<see cref="ColumnFields"/>/<see cref="DataFields"/> name cache fields
/// by their source-data headers.</para></summary>
public sealed record XlsxPivotTable(
    string SourceRange,
    string SourceSheet,
    IReadOnlyList<string> RowFields,
    IReadOnlyList<string> ColumnFields,
    IReadOnlyList<XlsxPivotDataField> DataFields)
{
    /// <summary>The anchor cell of the pivot (top-left of the rendered table), or null.</summary>
    public string? Location { get; init; }
}

/*
 * Describes a pivot table: source sheet and range, its row, column and data fields, and a target
 * cell that defaults to 1, 1.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record XlsxPivotInfo(
    string SourceSheet,
    string SourceRange,
    IReadOnlyList<string> RowFields,
    IReadOnlyList<string> ColumnFields,
    IReadOnlyList<XlsxPivotDataFieldInfo> DataFields,
    int TargetRow = 1,
    int TargetColumn = 1);

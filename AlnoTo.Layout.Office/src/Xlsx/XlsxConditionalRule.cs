namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// An Excel conditional formatting rule applied to a cell range.
/// </summary>
/// <param name="SqRef">The cell range the rule applies to, e.g. <c>B3:E4</c>.</param>
/// <param name="Operator">The comparison operator (e.g. <see cref="XlsxConditionalOperator.Between"/>).</param>
/// <param name="Value">The threshold value; for <see cref="XlsxConditionalOperator.Between"/> the lower bound.</param>
/// <param name="Value2">The upper bound for <see cref="XlsxConditionalOperator.Between"/>.</param>
public sealed record XlsxConditionalRule(
    string SqRef,
    XlsxConditionalOperator Operator,
    double Value,
    double? Value2 = null);

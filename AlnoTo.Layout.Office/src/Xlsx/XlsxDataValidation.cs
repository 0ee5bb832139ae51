using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// An Excel data validation applied to a cell range.
/// </summary>
/// <param name="SqRef">The cell range the validation applies to, e.g. <c>B5</c> or <c>B5:B10</c>.</param>
/// <param name="Options">Allowed values for a list validation, or <c>null</c>.</param>
/// <param name="ValidationType">Validation type; <see cref="XlsxValidationType.List"/> by default.</param>
/// <param name="Operator">Comparison operator of the validation.</param>
/// <param name="Formula1">The first formula or threshold, or <c>null</c>.</param>
/// <param name="Formula2">The second formula or threshold (e.g. the upper bound for
/// <see cref="XlsxConditionalOperator.Between"/>), or <c>null</c>.</param>
public sealed record XlsxDataValidation(
    string SqRef,
    IReadOnlyList<string>? Options,
    XlsxValidationType ValidationType = XlsxValidationType.List,
    XlsxConditionalOperator Operator = XlsxConditionalOperator.Between,
    string? Formula1 = null,
    string? Formula2 = null);

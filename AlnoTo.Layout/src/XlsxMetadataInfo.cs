/*
 * Immutable records describing sheet validation rules, conditional formatting rules and workbook
 * defined names; each rule record keeps its SqRef string as the first field.
 */
namespace AlnoTo.Layout;

public sealed record XlsxValidationInfo(
    string SqRef,
    IReadOnlyList<string> Options,
    XlsxValidationTypeInfo ValidationType,
    XlsxCompareInfo Compare,
    string Formula1,
    string Formula2);

/// <summary>
/// Value2 is nullable, so a comparison rule may carry one bound or two.
/// </summary>
public sealed record XlsxConditionalInfo(string SqRef, XlsxCompareInfo Compare, double Value, double? Value2);
public sealed record XlsxColorScaleInfo(string SqRef, string MinHex, string MaxHex, string MidHex);
public sealed record XlsxDataBarInfo(string SqRef, string ColorHex);
public sealed record XlsxIconSetInfo(string SqRef, string IconSetName);
public sealed record XlsxDefinedNameInfo(string Name, string Reference);

/*
 * Immutable records describing spreadsheet cells, merged ranges, validations and conditional
 * rules; the global using lets every file in the project name NumberStyles members without
 * qualifying them.
 */
global using static System.Globalization.NumberStyles;

namespace AlnoTo.Layout;

/// <summary>
/// The positional members must be given at construction, while the styling properties are optional
/// init-only values that stay at their type's default when omitted.
/// </summary>
public sealed record XlsxCellInfo(int Row, int Column, string Value, XlsxCellTypeInfo Type)
{
	public string Formula { get; init; }
	public string NumberFormat { get; init; }
	public bool Bold { get; init; }
	public string BackgroundHex { get; init; }
	public string TextColorHex { get; init; }
	public XlsxBorderInfo BorderLeft { get; init; }
	public XlsxBorderInfo BorderRight { get; init; }
	public XlsxBorderInfo BorderTop { get; init; }
	public XlsxBorderInfo BorderBottom { get; init; }
	public XlsxAlignInfo HorizontalAlign { get; init; }
	public XlsxAlignInfo VerticalAlign { get; init; }
}
public sealed record XlsxMergeInfo(int Row1, int Column1, int Row2, int Column2);
/// <summary>
/// Record equality compares Options by list reference, not by its items.
/// </summary>
public sealed record XlsxValidationInfo(string SqRef, IReadOnlyList<string> Options, XlsxValidationTypeInfo ValidationType, XlsxCompareInfo Compare, string Formula1, string Formula2);
public sealed record XlsxConditionalInfo(string SqRef, XlsxCompareInfo Compare, double Value, double? Value2);

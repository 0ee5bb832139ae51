/*
 * Pairs a pivot data field name with its aggregation, both plain strings.
 */
namespace AlnoTo.Layout;

public sealed record XlsxPivotDataFieldInfo(string FieldName, string Aggregation);

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Campo de valor em uma pivot cache.
/// </summary>
/// <param name="FieldName">Nome do campo agregado.</param>
/// <param name="Aggregation">Tipo de agregação.</param>
public sealed record XlsxPivotDataField(string FieldName, string Aggregation);

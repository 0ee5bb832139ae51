namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Definição de nome com escopo de workbook (range nomeado).
/// </summary>
/// <param name="Name">Identificador do nome.</param>
/// <param name="Reference">Referência (ex.: <c>Sheet1!$A$1:$D$10</c>).</param>
public sealed record XlsxDefinedName(string Name, string Reference);

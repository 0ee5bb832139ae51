namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Befund der KDOC-Analyse eines XLSX-Blatts mit Schweregrad, Code und Meldung.
/// </summary>
public sealed record XlsxKdocFinding(
    XlsxKdocFindingSeverity Severity,
    string Code,
    string Message);

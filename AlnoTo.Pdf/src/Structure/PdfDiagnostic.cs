namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Eine Meldung beim Laden eines Dokuments.
/// </summary>
/// <param name="Severity">Der Schweregrad.</param>
/// <param name="Code">Der Meldungscode.</param>
/// <param name="Message">Der Meldungstext.</param>
public sealed record PdfDiagnostic(
    PdfDiagnosticSeverity Severity,
    string Code,
    string Message);

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Ergebnis von <see cref="PdfDocument.Load"/>.
/// </summary>
/// <param name="Document">Das geladene Dokument oder <see langword="null"/>.</param>
/// <param name="Status">Wie das Dokument geladen wurde.</param>
/// <param name="Diagnostics">Die Meldungen beim Laden.</param>
public sealed record PdfLoadResult(
    PdfDocument? Document,
    PdfLoadStatus Status,
    IReadOnlyList<PdfDiagnostic> Diagnostics);

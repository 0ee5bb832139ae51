using AlnoTo.Pdf;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Extraction;

/// <summary>Das Ergebnis der PDF/A-Pruefung: die Befunde, die Seitenzahl, wie das Dokument geladen wurde, und die Teil-/Konformitaetsangabe aus dem XMP.</summary>
public sealed record PdfAComplianceResult(IReadOnlyList<PreflightIssue> Issues, int PageCount, PdfLoadStatus LoadStatus, string? DetectedPart, string? DetectedConformance)
{
    /// <summary>Das Dokument liess sich laden und kein Befund ist ein Fehler; eine leere Liste allein heisst nicht konform.</summary>
    public bool IsCompliant => LoadStatus is PdfLoadStatus.Success or PdfLoadStatus.Repaired
        && !Issues.Any(i => i.Severity == PreflightSeverity.Error);
}

/// <summary>Das Ergebnis der PDF/UA-Pruefung: die Befunde, die Seitenzahl, wie das Dokument geladen wurde, und die Teilangabe aus dem XMP.</summary>
public sealed record PdfUaComplianceResult(IReadOnlyList<PreflightIssue> Issues, int PageCount, PdfLoadStatus LoadStatus, string? DetectedPart);

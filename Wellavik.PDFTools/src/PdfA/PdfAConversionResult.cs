using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.PdfA;

/// <summary>
/// Das Ergebnis der PDF/A-Wandlung: das PDF (null bei Abbruch), ob die Wandlung durchlief, der
/// Grund eines Abbruchs, die vorgenommenen Korrekturen, die Befunde der Nachpruefung und ob sie
/// konform ausfiel.
/// </summary>
public sealed record PdfAConversionResult(
    byte[]? Pdf,
    bool Success,
    string? Error,
    IReadOnlyList<string> Fixups,
    IReadOnlyList<PreflightIssue> Issues,
    bool IsCompliant);

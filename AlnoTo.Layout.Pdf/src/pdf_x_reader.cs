namespace AlnoTo.Layout.Pdf;

/// <summary>Diagnostic entries reported by a PDF/X check.</summary>
public readonly record struct PdfXViolation(string Code, string Message, string? ResourceName);
/// <summary>
/// It has the same fields as PdfXViolation, but as a separate type it keeps hints and violations
/// apart.
/// </summary>
public readonly record struct PdfXHint(string Code, string Message, string? ResourceName);

namespace Wellavik.PDFTools.Editing;

/// <summary>Das Ergebnis einer Bildbearbeitung: das PDF, ob es geaendert wurde, und warum nicht.</summary>
public sealed record PdfImageEditResult(byte[] Pdf, bool Changed, string? Message = null);

namespace Wellavik.PDFTools.Editing;

/// <summary>Das Ergebnis der Farbumrechnung: das PDF, die Zahl der umgerechneten Stellen, der Status und die Zahl der umgerechneten Bilder.</summary>
public sealed record PdfColorConversionResult(byte[] Pdf, int Converted, PdfColorConversionStatus Status, int Images);

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Ergebnis der Textersetzung: das (ggf. unveränderte) PDF, die Zahl der Ersetzungen, die Zahl der
/// eingebetteten Substitut-Schriften, ob das Dokument bearbeitbar geöffnet wurde, und die Hinweise.
/// </summary>
public sealed record PdfTextEditResult(byte[] Pdf, int Replacements, int EmbeddedFonts, bool Opened, IReadOnlyList<string> Notes);

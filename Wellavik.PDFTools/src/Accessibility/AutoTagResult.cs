namespace Wellavik.PDFTools.Accessibility;

/// <summary>Das Ergebnis der automatischen Verschlagwortung: das PDF, ob Tags gesetzt wurden, die Zahl der Ueberschriften, Absaetze und Abbildungen und die Hinweise.</summary>
public sealed record AutoTagResult(byte[] Pdf, bool Tagged, int HeadingCount, int ParagraphCount, int FigureCount, IReadOnlyList<string> Notes);

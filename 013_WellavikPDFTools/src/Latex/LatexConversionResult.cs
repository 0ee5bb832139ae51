namespace Wellavik.PDFTools.Latex;

/// <summary>Was die LaTeX-Umsetzung vorfand: Dokumentklasse, Pakete, nicht umgesetzte Befehle und wie viele Absaetze optimal umbrochen wurden.</summary>
public sealed record LatexConversionReport(string? DocumentClass, IReadOnlyList<string> Packages, IReadOnlyList<string> Unsupported, int OptimalParagraphs, int OptimalRunParagraphs);

/// <summary>Das Ergebnis der LaTeX-Umsetzung: das PDF und der Bericht.</summary>
public sealed record LatexConversionResult(byte[] Pdf, LatexConversionReport Report);

/// <summary>Das Ergebnis eines BibTeX-Stillaufs: ob er durchlief, der erzeugte .bbl-Text, Warnungen und nicht umgesetzte Befehle.</summary>
public sealed record BstRunResult(bool Ok, string Bbl, IReadOnlyList<string> Warnings, IReadOnlyList<string> Unsupported);

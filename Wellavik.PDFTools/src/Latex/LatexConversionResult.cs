namespace Wellavik.PDFTools.Latex;

/// <summary>Was die LaTeX-Umsetzung vorfand: Dokumentklasse, Pakete, nicht umgesetzte Befehle und wie viele Absaetze optimal umbrochen wurden.</summary>
public sealed record LatexConversionReport(string? DocumentClass, IReadOnlyList<string> Packages, IReadOnlyList<string> Unsupported, int OptimalParagraphs, int OptimalRunParagraphs);

/// <summary>Das Ergebnis der LaTeX-Umsetzung: das PDF und der Bericht.</summary>
public sealed record LatexConversionResult(byte[] Pdf, LatexConversionReport Report);

/// <summary>Das Ergebnis eines BibTeX-Stillaufs: ob er durchlief, der erzeugte .bbl-Text, Warnungen und nicht umgesetzte Befehle.</summary>
public sealed record BstRunResult(bool Ok, string Bbl, IReadOnlyList<string> Warnings, IReadOnlyList<string> Unsupported);

/// <summary>Einstellungen der LaTeX-Umsetzung: Basisordner fuer \input und .bib/.bst-Dateien, erlaubte Schriftordner fuer fontspec und eine eigene Mathematikschrift.</summary>
public sealed class LatexConversionOptions
{
    /// <summary>Ordner, aus dem eingebundene Dateien gelesen werden; ohne ihn wird nichts nachgeladen.</summary>
    public string? BaseDirectory { get; init; }

    /// <summary>Ordner, in denen fontspec Schriften suchen darf; ohne sie bleibt es bei den Standard-14-Schriften.</summary>
    public IReadOnlyList<string>? FontDirectories { get; init; }

    /// <summary>Eine OpenType-Mathematikschrift, die der mitgelieferten vorgeht.</summary>
    public ReadOnlyMemory<byte>? MathFont { get; init; }
}

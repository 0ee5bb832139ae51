namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>Ein Eintrag der Symboltabelle eines ar-Archivs: das Symbol und das Mitglied, das es bereitstellt.</summary>
public sealed record ArSymbol(string Name, string Mitglied);

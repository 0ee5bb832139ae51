using System.IO.Compression;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>Liest strukturierte Projektions-Texte aus DOCX-Dateien.</summary>
public static partial class DocxReader
{
}

/// <summary>Bewertung eines DOCX-Strukturbefundes.</summary>
/// <param name="Severity">Schweregrad.</param>
/// <param name="Code">Maschinenlesbarer Code.</param>
/// <param name="Message">Menschenlesbare Meldung.</param>
public sealed record DocxFinding(DocxFindingSeverity Severity, string Code, string Message);

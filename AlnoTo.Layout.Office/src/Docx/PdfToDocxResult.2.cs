using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer PDF-&gt;.docx-Konvertierung: die OOXML-Bytes, die Anzahl
/// konvertierter Seiten sowie die übersprungenen Teile.
/// </summary>
public sealed record PdfToDocxResult(byte[] Docx, int PageCount,
    IReadOnlyList<string> Skipped);

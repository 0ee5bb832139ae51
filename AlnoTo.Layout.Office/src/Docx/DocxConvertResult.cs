namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer DOCX-zu-PDF-Wandlung: PDF-Bytes und Diagnostikbericht.
/// </summary>
/// <param name="Pdf">Die erzeugten PDF-Daten.</param>
/// <param name="Report">Der Bericht des Lesevorgangs.</param>
/// <example>Ergebnis zerlegen:
/// <code>
/// var (pdf, report) = result;
/// </code>
/// </example>
public sealed record DocxConvertResult(
	byte[] Pdf,
	DocxReadReport Report);

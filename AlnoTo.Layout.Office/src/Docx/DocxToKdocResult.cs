using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer DOCX-zu-KDOC-Umwandlung: das KDOC-Dokument und der
/// Diagnostikbericht.
/// </summary>
/// <param name="Kdoc">Das entstandene KDOC-Dokument.</param>
/// <param name="Report">Der Bericht des Lesevorgangs.</param>
/// <example>Ergebnis zerlegen:
/// <code>
/// var (kdoc, report) = result;
/// </code>
/// </example>
public sealed record DocxToKdocResult(
	KdocDocument Kdoc,
	DocxReadReport Report);

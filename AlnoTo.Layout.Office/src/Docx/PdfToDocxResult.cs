namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer PDF-zu-DOCX-Wandlung: die DOCX-Bytes, die Seitenzahl und
/// Hinweise zu uebersprungenen Teilen.
/// </summary>
/// <param name="Docx">Die erzeugten DOCX-Bytes.</param>
/// <param name="PageCount">Die Seitenzahl der Quelle.</param>
/// <param name="Skipped">Hinweise zu uebersprungenen Teilen.</param>
/// <example>Ergebnis zerlegen:
/// <code>
/// var (bytes, pages, skipped) = result;
/// </code>
/// </example>
public sealed record PdfToDocxResult(
	byte[] Docx,
	int PageCount,
	IReadOnlyList<string> Skipped);

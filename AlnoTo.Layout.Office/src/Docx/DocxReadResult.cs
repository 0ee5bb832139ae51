namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer DOCX-Lesung: Dokumentmodell, Bericht und Nebenteile.
/// </summary>
/// <param name="Document">Das semantische Dokumentmodell.</param>
/// <param name="Report">Der Diagnostikbericht der Lesung.</param>
/// <remarks>
/// Die Nebenteile sind optional und standardmaessig leer.
/// </remarks>
/// <example>Ergebnis zerlegen:
/// <code>
/// var (document, report) = result;
/// </code>
/// </example>
public sealed record DocxReadResult(
	FlowDocument Document,
	DocxReadReport Report)
{
	/// <summary>
	/// Liefert, ob das Dokument Fussnoten enthielt.
	/// </summary>
	public bool HasFootnotes { get; init; }

	/// <summary>
	/// Liefert, ob das Dokument Endnoten enthielt.
	/// </summary>
	public bool HasEndnotes { get; init; }

	/// <summary>
	/// Liefert die gelesenen Kommentare.
	/// </summary>
	public IReadOnlyList<DocxComment> Comments { get; init; } = Array.Empty<DocxComment>();

	/// <summary>
	/// Liefert den Kopftext, falls einer vorhanden war.
	/// </summary>
	public string? HeaderText { get; init; }

	/// <summary>
	/// Liefert den Fusstext, falls einer vorhanden war.
	/// </summary>
	public string? FooterText { get; init; }

	/// <summary>
	/// Liefert die Originalteile des Pakets als Rohdaten.
	/// </summary>
	public IReadOnlyDictionary<string, System.ReadOnlyMemory<byte>> OriginalParts { get; init; } =
		new Dictionary<string, System.ReadOnlyMemory<byte>>(0, StringComparer.Ordinal);
}

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Diagnostikbericht einer DOCX-Lesung.
/// </summary>
/// <remarks>
/// Erfasst, welche OOXML-Elemente nicht, unvollstaendig oder in
/// vereinfachter Form uebernommen wurden. So ist eine verlustbehaftete
/// Konvertierung nachvollziehbar, statt sie stillschweigend zu verfaelschen.
/// </remarks>
public sealed class DocxReadReport
{
	private readonly List<DocxFinding> findings = [];
	/// <summary>
	/// Signatures of every pair already added, compared ordinally; only used for duplicate checks.
	/// </summary>
	private readonly HashSet<string> signatures = new(StringComparer.Ordinal);

	/// <summary>
	/// Liefert alle Befunde in der Reihenfolge ihrer Entstehung.
	/// </summary>
	public IReadOnlyList<DocxFinding> Findings
	{
		get
		{
			// Returns the live list, so findings added later appear in it.
			return findings;
		}
	}

	/// <summary>
	/// Liefert, ob mindestens ein Warnung-Befund vorliegt.
	/// </summary>
	public bool HasUnsupportedContent
	{
		get
		{
			return findings.Any(b => b.Severity == DocxFindingSeverity.Warning);
		}
	}

	/// <summary>
	/// Prueft, ob ein Befund mit dem angegebenen Code vorliegt.
	/// </summary>
	/// <param name="code">Der zu suchende Code.</param>
	/// <returns>
	/// <c>true</c>, wenn ein Befund mit diesem Code enthalten ist.
	/// </returns>
	public bool Contains(string code)
	{
		// Ordinal comparison, so code matching is case-sensitive.
		return findings.Any(b => string.Equals(b.Code, code, StringComparison.Ordinal));
	}

	/// <summary>
	/// Erfasst einen Befund ohne Duplikate.
	/// </summary>
	/// <param name="severity">Der Schweregrad.</param>
	/// <param name="code">Der stabile Sammel-Code.</param>
	/// <param name="message">Die konkrete Meldung.</param>
	/// <remarks>
	/// Identische Code/Meldung-Paare werden nur einmal aufgenommen, damit
	/// eine Datei mit vielen gleichartigen Stellen den Bericht nicht flutet.
	/// </remarks>
	public void Add(DocxFindingSeverity severity, string code, string message)
	{
		// The control character keeps code and message apart, so ("ab", "c") and ("a", "bc") give
		// different signatures. Severity is not part of it: a repeat with another severity is
		// dropped and the first severity stays.
		string signature = code + '\u0001' + message;

		if (signatures.Add(signature))
		{
			findings.Add(new DocxFinding(severity, code, message));
		}
	}

	/// <summary>
	/// Liefert eine lesbare Zusammenfassung.
	/// </summary>
	/// <returns>Eine zeilenweise Auflistung aller Befunde.</returns>
	public override string ToString()
	{
		if (findings.Count == 0)
		{
			return "Keine Befunde.";
		}

		var builder = new System.Text.StringBuilder();

		foreach (DocxFinding finding in findings)
		{
			builder.Append('[').Append(finding.Severity).Append("] ")
				.Append(finding.Code).Append(": ")
				.AppendLine(finding.Message);
		}

		return builder.ToString();
	}
}

/*
 * Holds the settings for an HTML-to-PDF conversion and builds a report of what the conversion lost
 * or changed. The options type only carries defaults and values set at creation. The report is
 * built from a collector through From. It keeps the findings list it is given and can still append
 * to it. Its two text methods turn findings and missing resources into German summary lines.
 */
using AlnoTo.Fonts;
using AlnoTo.Html;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf;
using Wellavik.PDFTools.Net;

namespace Wellavik.PDFTools.Html;

public sealed class HtmlConversionOptions
{
	public PageSize PageSize { get; init; } = PageSize.A4;

	public DocumentStyle Style { get; init; } = new DocumentStyle(56d, 56d, 56d, 56d, default(StandardFont), 11d, 0d, 6d);

	public bool GenerateOutline { get; init; } = true;

	/// <summary>
	/// The default of zero picks the start of any animation. AnimationEnd gives callers a value
	/// they can assign here to ask for the end instead.
	/// </summary>
	public TimeSpan AnimationTime { get; init; } = TimeSpan.Zero;

	public static TimeSpan AnimationEnd => TimeSpan.MaxValue;

	/// <summary>
	/// Ignoriert Papiermaß-Angaben (@page size) ausdruecklich.
	/// </summary>
	public bool IgnoreCssPageSize { get; init; }

	/// <summary>
	/// Ignoriert Seitenrand-Angaben (@page margin) ausdruecklich.
	/// </summary>
	public bool IgnoreCssPageMargins { get; init; }

	public StyleCatalog? Styles { get; init; }

	/// <summary>
	/// Abbruch bei der ersten Konversionsabweichung.
	/// </summary>
	public bool Strict { get; init; }

	/// <summary>
	/// BCP-47-Sprachkuerzel des Dokumentes (etwa <c>de</c>, <c>en</c>, <c>de-AT</c>).
	/// </summary>
	public string? TaggingLanguage { get; init; }

	/// <summary>
	/// Maps a string key to raw font bytes held as read-only memory.
	/// </summary>
	public IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? Fonts { get; init; }

	public IFontProvider? FontProvider { get; init; }

	public IRemoteResourceLoader? RemoteResources { get; init; }

	public double? ReferenceWidth { get; init; }
	public ReadOnlyMemory<byte>? MathFont { get; init; }
}

public sealed class HtmlConversionReport
{
	/// <summary>
	/// This is the same list passed to the constructor, not a copy. AddFinding and Findings
	/// therefore both work on the caller's list.
	/// </summary>
	private readonly List<HtmlFinding> _findings;
	private readonly IReadOnlyList<HtmlMissingResource> _missingResources;

	internal string ConvertedText { get; set; } = string.Empty;

	internal HtmlConversionReport(List<HtmlFinding> findings, IReadOnlyList<HtmlMissingResource>? missingResources = null)
	{
		_findings = findings;
		// A null argument becomes an empty list. Count checks and loops below then never need a
		// null test.
		_missingResources = missingResources ?? [];
	}

	public IReadOnlyList<StyleOverrideReport> StyleOverrides { get; internal set; } = [];

	internal void AddFinding(HtmlFinding finding) => _findings.Add(finding);

	public IReadOnlyList<HtmlFinding> Findings => _findings;

	public IReadOnlyList<HtmlMissingResource> MissingResources => _missingResources;

	public string MissingResourcesText()
	{
		// With nothing missing, the method returns a single fixed sentence instead of the header
		// plus a list.
		if (_missingResources.Count == 0)
		{
			return "Keine fehlenden Ressourcen — alle referenzierten Dateien und Schriften waren verfuegbar.";
		}

		// The header states the count. One line per resource follows, so three resources give four
		// lines.
		List<string> zeilen = new()
		{
			$"Fehlende Ressourcen ({_missingResources.Count}) — lege sie ins Dokumentverzeichnis " +
			"(Schriften ueber HtmlConversionOptions.Fonts oder @font-face) und generiere neu:"
		};
		foreach (HtmlMissingResource ressource in _missingResources)
		{
			// Any Kind value not matched here falls back to the generic word, and the method does
			// not throw.
			string art = ressource.Kind switch
			{
				HtmlResourceKind.Image => "Bild",
				HtmlResourceKind.StyleSheet => "Stilbogen",
				HtmlResourceKind.Font => "Schrift",
				_ => "Ressource"
			};
			// Reasons not matched here fall back to a generic phrase, just like the kind switch.
			string grund = ressource.Reason switch
			{
				HtmlMissingReason.NotFound => "nicht gefunden",
				HtmlMissingReason.Remote => "liegt unter einer URL (es wird nie ins Netz gegangen)",
				HtmlMissingReason.OutsideDocument => "liegt ausserhalb des Dokumentverzeichnisses",
				HtmlMissingReason.TooLarge => "ueberschreitet die Groessengrenze",
				HtmlMissingReason.UnsupportedFormat => "liegt in einem nicht lesbaren Format vor",
				_ => "nicht verfuegbar"
			};
			zeilen.Add($"- [{art}] {ressource.Reference} — {grund}");
		}
		return string.Join(Environment.NewLine, zeilen);
	}

	/// <summary>Mindestens ein Inhalt fehlt sichtbar.</summary>
	public bool HasMissingContent => _findings.Any(finding => finding.Severity == HtmlFindingSeverity.Missing);

	/// <summary>Mindestens eine Abweichung beeinflusst das Aussehen.</summary>
	public bool HasVisibleDeviation => _findings.Any(finding => finding.Severity != HtmlFindingSeverity.Info);

	/// <summary>Laenge des sichtbaren Textes im HTML-Eingangsdokument (ohne Markup).</summary>
	public int SourceTextLength { get; internal set; }

	/// <summary>Laenge des sichtbaren Textes im PDF.</summary>
	public int ConvertedTextLength { get; internal set; }

	public override string ToString()
	{
		List<string> zeilen = new()
		{
			$"HTML-Umsetzung: {SourceTextLength} Zeichen sichtbarer Text in der Quelle, {ConvertedTextLength} davon im PDF."
		};
		// With no findings, the output is the summary line plus one fixed line.
		if (_findings.Count == 0)
		{
			zeilen.Add("Keine Befunde.");
			return string.Join(Environment.NewLine, zeilen);
		}

		// Findings sort by the numeric severity value, highest first. Equal severities sort by
		// Code with an ordinal comparison, so casing and culture do not affect the order.
		foreach (HtmlFinding finding in _findings.OrderByDescending(f => f.Severity).ThenBy(f => f.Code, StringComparer.Ordinal))
		{
			// The Missing label ends in padding so that all three labels line up at the same
			// width.
			string stufe = finding.Severity switch
			{
				HtmlFindingSeverity.Missing => "FEHLT  ",
				HtmlFindingSeverity.Warning => "ABWEICH",
				_ => "HINWEIS"
			};
			zeilen.Add($"[{stufe}] {finding.Code} ({finding.Count}x): {finding.Message}");
		}
		return string.Join(Environment.NewLine, zeilen);
	}

	/// <summary>
	/// Builds a report from the collector's findings and missing resources. A null list of missing
	/// resources turns into an empty one in the constructor.
	/// </summary>
	internal static HtmlConversionReport From(HtmlFindingCollector collector) =>
		new(collector.Findings(), collector.MissingResources);
}

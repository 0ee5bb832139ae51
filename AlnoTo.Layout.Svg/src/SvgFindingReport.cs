namespace AlnoTo.Layout.Svg;

/// <summary>Describes an SVG element or attribute that the conversion could not handle
/// as given.</summary>
/// <param name="Severity">Severity of the finding.</param>
/// <param name="Code">Identifies the element or attribute concerned.</param>
/// <param name="Message">Description of what was unsupported or ignored.</param>
/// <param name="Count">How often the same finding occurred.</param>
public sealed record SvgFinding(
	SvgFindingSeverity Severity,
	string Code,
	string Message,
	int Count);

/// <summary>Summary of a vector conversion: the findings it collected.</summary>
/// <param name="findings">Collected findings.</param>
public sealed class SvgConversionReport(List<SvgFinding> findings)
{
	/// <summary>Collected findings, as supplied by the conversion.</summary>
	public IReadOnlyList<SvgFinding> Findings { get; } = findings;

	/// <summary>True when at least one of the <see cref="Findings"/> has
	/// <see cref="SvgFindingSeverity.Warning"/> severity.</summary>
	public bool HasVisibleDeviation => Findings.Any(b => b.Severity == SvgFindingSeverity.Warning);
}

using AlnoTo.Layout;

namespace AlnoTo.Layout.Svg;

/// <summary>Turns an embedded <c>Svg</c> body into a display list.</summary>
public static class SvgAnzeige
{
	/// <summary>Draws the vector document of <see cref="AnzeigeSvg"/> onto a recording surface,
	/// plays the recorded scene and merges the conversion findings into the scene's tallies.</summary>
	/// <param name="svg">Vector document to draw; must not be null.</param>
	/// <returns>The played drawing, its <c>Funde</c> holding the scene's tallies plus one entry per
	/// <see cref="SvgConversionReport"/> finding (equal keys are summed).</returns>
	/// <exception cref="ArgumentNullException"><paramref name="svg"/> is null.</exception>
	public static Anzeigeliste Inhalt(AnzeigeSvg svg)
	{
		ArgumentNullException.ThrowIfNull(svg);
		var surface = new AufzeichnendeZeichenflaeche();
		var report = SvgZeichnung.Zeichne(svg.Bytes, surface, svg.X, svg.Y, svg.Breite, svg.Hoehe, svg.Einpassen);
		var played = SzenenAbspieler.Spiele(surface.Szene);
		// Ordinal sorted keys give the tallies a stable order that does not depend on culture.
		var merged = new SortedDictionary<string, int>(StringComparer.Ordinal);
		foreach (var (name, count) in played.Funde)
		{
			merged[name] = count;
		}
		foreach (SvgFinding finding in report.Findings)
		{
			// Only the message forms the key. Findings that share a message but differ in code or
			// severity are summed, and an equal scene tally is added to rather than replaced.
			var key = "Svg." + finding.Message;
			merged[key] = (merged.GetValueOrDefault(key)) + finding.Count;
		}
		return played with { Funde = merged };
	}
}

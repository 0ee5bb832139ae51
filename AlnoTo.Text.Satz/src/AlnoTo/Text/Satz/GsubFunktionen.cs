using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using FontShaping2;

namespace AlnoTo.Text.Satz;

/// <summary>
/// Einstiegspunkt für OpenType-Merkmale aus der GSUB-Tabelle.
/// </summary>
public static class GsubFunktionen
{
	/// <summary>Prüft, ob eine Schriftart eine nutzbare GSUB-Tabelle besitzt.</summary>
	public static bool HasGsub(TrueTypeFont font)
	{
		// The first call for a font on a given thread parses GSUB; later calls reuse the cached
		// result.
		return LayoutCache.GetSubstituter(font) != null;
	}

	/// <summary>
	/// Wendet die angegebenen GSUB-Funktionen auf eine Glyphsequenz an.
	/// </summary>
	/// <param name="font">Quelle.</param>
	/// <param name="glyphIds">Eingabeglyphen.</param>
	/// <param name="featureTags">OpenType-Funktion Tags (z.B. <c>"liga"</c>, <c>"ss01"</c>).</param>
	public static IReadOnlyList<int> ApplyGsubFeatures(
		TrueTypeFont font,
		IReadOnlyList<int> glyphIds,
		IReadOnlyList<string> featureTags)
	{
		// A null font is rejected later, inside LayoutCache.
		ArgumentNullException.ThrowIfNull(glyphIds, nameof(glyphIds));
		ArgumentNullException.ThrowIfNull(featureTags, nameof(featureTags));

		var substitutor = LayoutCache.GetSubstituter(font);
		// Without a usable table or without tags, the input list itself is returned rather than a
		// copy; otherwise the result is a new list.
		return substitutor == null || featureTags.Count == 0
			? glyphIds
			: substitutor.Substitute(glyphIds, [.. featureTags]);
	}
}

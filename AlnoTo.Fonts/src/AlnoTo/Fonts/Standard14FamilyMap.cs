namespace AlnoTo.Fonts;

/// <summary>
/// Maps a general font family name (and generic CSS keyword) to the closest of
/// the fourteen standard PDF fonts.
/// </summary>
public static class Standard14FamilyMap
{
	/// <summary>
	/// Maps a family name, a CSS generic keyword ("serif", "sans-serif",
	/// "monospace") and the bold/italic flags to a standard font.
	/// </summary>
	/// <param name="familyName">The family name (e.g. "Helvetica", "Times New Roman").</param>
	/// <param name="bold">Whether bold weight is required.</param>
	/// <param name="italic">Whether italic style is required.</param>
	/// <param name="generic">An optional generic family keyword ("serif", "sans-serif", "monospace").</param>
	/// <returns>The matching standard font.</returns>
	public static StandardFont Map(string? familyName, bool bold, bool italic, string? generic = null) =>
		Compose(FamilyOf(familyName, generic), bold, italic);

	/// <summary>
	/// The plain serif/sans/mono family of a font, ignoring weight and style.
	/// </summary>
	/// <param name="familyName">The family name, or <see langword="null"/>.</param>
	/// <param name="generic">An optional generic family keyword.</param>
	/// <returns>The plain serif, sans or mono family of the font.</returns>
	public static StandardFont FamilyOf(string? familyName, string? generic = null)
	{
		// The generic keyword is checked before the family name and wins when it matches. Case and
		// surrounding whitespace are ignored.
		var g = generic?.Trim().ToLowerInvariant();
		switch (g)
		{
			case "serif":
			case "roman":
				return StandardFont.TimesRoman;
			case "monospace":
				return StandardFont.Courier;
			case "sans-serif":
				return StandardFont.Helvetica;
		}

		// A generic keyword matching none of these falls through to the family name.
		if (g is not null)
		{
			if (g == Resources.Messages.Nz() || g == Resources.Messages.nB())
				return StandardFont.TimesRoman;
			if (g == Resources.Messages.nc() || g == Resources.Messages.nA())
				return StandardFont.Helvetica;
			if (g == Resources.Messages.nd() || g == Resources.Messages.na() || g == Resources.Messages.nb())
				return StandardFont.Courier;
		}

		// A null, empty or whitespace-only family maps to Helvetica.
		var family = familyName?.Trim().ToLowerInvariant() ?? string.Empty;
		if (family.Length == 0)
			return StandardFont.Helvetica;

		// Monospace keywords are tested before the serif list, so "Noto Serif Mono" maps to
		// Courier, not Times. These are substring matches, so any family containing "mono" lands
		// here.
		if (family.Contains("courier", StringComparison.Ordinal)
			|| family.Contains("mono", StringComparison.Ordinal)
			|| family.Contains("consolas", StringComparison.Ordinal)
			|| family.Contains("menlo", StringComparison.Ordinal)
			|| family.Contains("monaco", StringComparison.Ordinal)
			|| family.Contains("inconsolata", StringComparison.Ordinal))
			return StandardFont.Courier;

		// This is tested before the serif list, so a family containing both this keyword and a
		// serif keyword maps to Helvetica.
		if (family.Contains(Resources.Messages.nc(), StringComparison.Ordinal))
			return StandardFont.Helvetica;

		// Substring matching means any family containing "serif", including one that spells out
		// sans-serif, maps to Times unless an earlier check caught it. "Times New Roman" matches
		// both "times" and "roman".
		foreach (var keyword in new[]
		{
			"times", "serif", "roman",
			Resources.Messages.nh(), Resources.Messages.nI(), Resources.Messages.ni(),
			Resources.Messages.nJ(), Resources.Messages.nj(), Resources.Messages.nK(),
			Resources.Messages.nk(), Resources.Messages.nL(), Resources.Messages.nl(),
			Resources.Messages.nM(), Resources.Messages.nm(), Resources.Messages.nN(),
			Resources.Messages.nn(),
		})
		{
			if (family.Contains(keyword, StringComparison.Ordinal))
				return StandardFont.TimesRoman;
		}

		// Any family matching no keyword maps to Helvetica.
		return StandardFont.Helvetica;
	}

	/// <summary>
	/// Composes a plain serif/Helvetica/Courier family with bold and italic.
	/// </summary>
	/// <param name="family">The plain serif, Helvetica or Courier family.</param>
	/// <param name="bold">Whether bold weight is required.</param>
	/// <param name="italic">Whether italic style is required.</param>
	/// <returns>The variant for the requested weight and style.</returns>
	public static StandardFont Compose(StandardFont family, bool bold, bool italic)
	{
		// Any variant is first reduced to its plain base, so the flags replace its existing style
		// rather than adding to it. Example: Compose(TimesBold, false, false) returns TimesRoman.
		// A value not listed here falls to the Helvetica family.
		var baseFont = family switch
		{
			StandardFont.TimesRoman or StandardFont.TimesBold
				or StandardFont.TimesItalic or StandardFont.TimesBoldItalic
				=> StandardFont.TimesRoman,

			StandardFont.Courier or StandardFont.CourierBold
				or StandardFont.CourierOblique or StandardFont.CourierBoldOblique
				=> StandardFont.Courier,

			_ => StandardFont.Helvetica,
		};

		// For Helvetica and Courier, the italic flag selects the Oblique variant.
		return baseFont switch
		{
			StandardFont.TimesRoman => bold
				? (italic ? StandardFont.TimesBoldItalic : StandardFont.TimesBold)
				: (italic ? StandardFont.TimesItalic : StandardFont.TimesRoman),

			StandardFont.Courier => bold
				? (italic ? StandardFont.CourierBoldOblique : StandardFont.CourierBold)
				: (italic ? StandardFont.CourierOblique : StandardFont.Courier),

			_ => bold
				? (italic ? StandardFont.HelveticaBoldOblique : StandardFont.HelveticaBold)
				: (italic ? StandardFont.HelveticaOblique : StandardFont.Helvetica),
		};
	}

	/// <summary>
	/// Whether the given standard font is a bold variant.
	/// </summary>
	/// <param name="font">The standard font to test.</param>
	/// <returns><see langword="true"/> when the font is a bold variant.</returns>
	public static bool IsBold(StandardFont font) => font is
		StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique
		or StandardFont.TimesBold or StandardFont.TimesBoldItalic
		or StandardFont.CourierBold or StandardFont.CourierBoldOblique;

	/// <summary>
	/// Whether the given standard font is an italic (or oblique) variant.
	/// </summary>
	/// <param name="font">The standard font to test.</param>
	/// <returns><see langword="true"/> when the font is an italic variant.</returns>
	public static bool IsItalic(StandardFont font) => font is
		StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique
		or StandardFont.TimesItalic or StandardFont.TimesBoldItalic
		or StandardFont.CourierOblique or StandardFont.CourierBoldOblique;
}

using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Brücke zwischen <see cref="TextStyle"/> und der <see cref="FontLibrary"/>: liefert
/// eine Breiten-Messfunktion bzw. die primäre Schrift pro Stil.</summary>
public static class StyleFontResolver
{
	/// <summary>Breiten-Messfunktion für <paramref name="style"/>:
	/// <list type="bullet">
	///   <item><see cref="TextStyle.FontName"/> gesetzt → die daraus aufgelöste Katalog-Schrift.</item>
	///   <item>Eingebettete Schrift gesetzt → diese.</item>
	///   <item>sonst die Standard-14-Schrift (<see cref="Standard14Fonts"/>).</item>
	/// </list></summary>
	/// <param name="library">Wird nur für <see cref="TextStyle.FontName"/> benötigt; darf sonst
	/// <c>null</c> sein.</param>
	public static Func<string, double> MeasureFor(TextStyle style, FontLibrary? library)
	{
		ArgumentNullException.ThrowIfNull(style);
		// FontName is checked first, so a catalog name wins even when an embedded font is also
		// set.
		if (style.FontName is { } catalog)
		{
			// Resolved once, outside the returned delegate, so a missing library throws here
			// rather than on the first measurement.
			var resolved = ResolveCatalogFont(catalog, library);
			return text => resolved.Measure(text, style.FontSize);
		}
		if (style.EmbeddedFont is { } primary)
		{
			return text => primary.Measure(text, style.FontSize);
		}
		// The width is taken of the text after WinAnsi substitution, not of the raw string.
		return text => Standard14Fonts.Measure(
			style.Font, WinAnsiEncoding.Substitute(text), style.FontSize);
	}

	/// <summary>Breiten-Messfunktion pro Stil, mit Zwischenspeicher je <see cref="TextStyle"/>.</summary>
	public static Func<TextStyle, string, double> RunMeasureFor(FontLibrary? library)
	{
		// Each returned delegate owns its own cache, keyed by TextStyle equality, so a style
		// resolves its measuring function at most once per delegate.
		var cache = new Dictionary<TextStyle, Func<string, double>>();
		return (style, text) =>
		{
			if (!cache.TryGetValue(style, out var fn))
			{
				fn = MeasureFor(style, library);
				cache[style] = fn;
			}
			return fn(text);
		};
	}

	/// <summary>Primäre Schrift eines Stils für die vertikale Maßbasis
	/// (<see cref="PhysicalFont.Ascent"/> ff.); <c>null</c> bei direkt eingebetteter Schrift.</summary>
	public static PhysicalFont? PrimaryFontFor(TextStyle style, FontLibrary? library)
	{
		ArgumentNullException.ThrowIfNull(style);
		if (style.FontName is { } catalog)
		{
			return ResolveCatalogFont(catalog, library).Primary;
		}

		return style.EmbeddedFont is not null ? null : PhysicalFont.Standard(style.Font);
	}

	public static ResolvedFont ResolveCatalogFont(string fontName, FontLibrary? library) =>
		(library ?? throw new InvalidOperationException(
			"Kein FontLibrary zugewiesen (siehe PdfDocumentBuilder.UseFonts).")).Resolve(fontName);
}

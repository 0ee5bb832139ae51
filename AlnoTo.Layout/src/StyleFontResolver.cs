using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public static class StyleFontResolver
{
    /// <summary>
    /// Measures text using the font program for that style: named fonts are resolved through the
    /// font catalog, embedded fonts measure themselves, and everything else uses Standard-14 metrics.
    /// </summary>
    public static Func<string, double> MeasureFor(TextStyle style, FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(style, nameof(style));

        // A font name takes precedence over an embedded font, which takes precedence over the
        // Standard-14 fallback.
        string? resourceName = style.FontName;
        if (resourceName is not null)
        {
            ResolvedFont resolved = ResolveCatalogFont(resourceName, library);
            // The catalog lookup happens once, here; the returned delegate only measures.
            return measured => resolved.Measure(measured, style.FontSize);
        }

        PhysicalFont? embedded = style.EmbeddedFont;
        if (embedded is not null)
        {
            return measured => embedded.Measure(measured, style.FontSize);
        }

        // Text goes through WinAnsi substitution first, so the substituted characters are what get
        // measured.
        return measured => Standard14Fonts.Measure(style.Font,
            WinAnsiEncoding.Substitute(measured), style.FontSize);
    }

    /// <summary>
    /// A run measurer keyed by style: a measurer is resolved once per distinct style and cached
    /// rather than per call.
    /// </summary>
    public static Func<TextStyle, string, double> RunMeasureFor(FontLibrary? library)
    {
        // Holds one entry per distinct style for the life of the returned delegate and never
        // evicts.
        Dictionary<TextStyle, Func<string, double>> measurers = [];
        return (style, text) =>
        {
            if (!measurers.TryGetValue(style, out Func<string, double>? measure))
            {
                // A null library fails only here, on first use of a style with a font name, when
                // ResolveCatalogFont throws.
                measure = MeasureFor(style, library!);
                measurers[style] = measure;
            }

            return measure(text);
        };
    }

    /// <summary>The physical font for style. An embedded font returns null.</summary>
    public static PhysicalFont? PrimaryFontFor(TextStyle style, FontLibrary library)
    {
        ArgumentNullException.ThrowIfNull(style, nameof(style));

        string? resourceName = style.FontName;
        if (resourceName is not null)
        {
            return ResolveCatalogFont(resourceName, library).Primary;
        }

        if (style.EmbeddedFont is not null)
        {
            return null;
        }

        return PhysicalFont.Standard(style.Font);
    }

    /// <summary>
    /// Resolves a font by name through the font catalog; throws when no catalog is given.
    /// </summary>
    public static ResolvedFont ResolveCatalogFont(string fontName, FontLibrary library)
    {
        FontLibrary resolvedLibrary = library ?? throw new InvalidOperationException(
            "A SystemType font catalog (document-<resource-manifest> FontLibrary.FromDirectory) is required to measure fonts by name.");
        return resolvedLibrary.Resolve(fontName);
    }
}

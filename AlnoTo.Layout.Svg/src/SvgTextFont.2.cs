using AlnoTo.Fonts;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Generic-family font matching for SVG text, mirroring the HTML layer's
/// StyleResolver without depending on it (Svg sits above Html). The 14
/// standard fonts are the only faces a baked container guarantees.
/// </summary>
public static class SvgTextFont
{
    public const double DefaultFontSize = 16;

    /// <summary>
    /// Picks the standard base-14 face for the first recognized generic family
    /// in the declaration's comma-separated list; anything unrecognized falls
    /// through to sans-serif.
    /// </summary>
    public static StandardFont Resolve(string? familyList, bool bold, bool italic, out string? matchedFamily)
    {
        matchedFamily = null;
        // The first recognized name wins. For example, "Foo, Georgia, Arial" picks Georgia and
        // therefore Times. matchedFamily stays null when no name is recognized.
        foreach (string name in Split(familyList))
        {
            var generic = Classify(name);
            if (generic is null) continue;
            matchedFamily = name;
            return Pick(generic.Value, bold, italic);
        }
        // A null, blank or wholly unrecognized list gets the Helvetica faces.
        return Pick(SvgGenericFamily.SansSerif, bold, italic);
    }

    /// <summary>The declaration's layout-parser family tokens (unquoted),
    /// for composing an asset font stack to prepend to the embedded one.</summary>
    public static IEnumerable<string> SplitFamilies(string? familyList) => Split(familyList);

    private static IEnumerable<string> Split(string? familyList)
    {
        if (string.IsNullOrWhiteSpace(familyList)) yield break;
        foreach (string raw in familyList.Split(','))
        {
            // Surrounding quotes and spaces are stripped, so "'Times New Roman'" matches. Empty
            // items, as in "a,,b", are skipped.
            string name = raw.Trim().Trim('"', '\'').Trim();
            if (name.Length > 0) yield return name;
        }
    }

    // Widely available names only. Semantic aliases (ui-monospace, system-ui,
    // ...) are deliberately left to sans-serif so a target host that ships no
    // such font name gets a family it is guaranteed to have.
    private static SvgGenericFamily? Classify(string name)
    {
        // Matching ignores case: "Arial" and "ARIAL" both map to sans-serif.
        switch (name.ToLowerInvariant())
        {
            case "serif":
            case "times": case "times new roman": case "georgia": case "cambria": case "garamond":
            case "palatino": case "book antiqua": case "dejavu serif": case "nimbus roman":
            case "palatino linotype": case "constantia": case "liberation serif":
                return SvgGenericFamily.Serif;
            case "sans-serif":
            case "helvetica": case "arial": case "verdana": case "arial narrow": case "calibri":
            case "segoe ui": case "trebuchet ms": case "open sans": case "noto sans":
            case "helvetica neue": case "tahoma": case "roboto": case "lato":
            case "dejavu sans": case "nimbus sans": case "liberation sans":
                return SvgGenericFamily.SansSerif;
            case "monospace":
            case "courier": case "courier new": case "lucida console": case "monaco": case "consolas":
            case "source code pro": case "dejavu sans mono": case "nimbus mono ps":
            case "liberation mono": case "menlo":
                return SvgGenericFamily.Monospace;
            default:
                return null;
        }
    }

    /// <summary>
    /// Italic selects the Oblique faces for Helvetica and Courier, and the Italic faces for Times.
    /// </summary>
    private static StandardFont Pick(SvgGenericFamily family, bool bold, bool italic) => family switch
    {
        SvgGenericFamily.Serif => bold
            ? (italic ? StandardFont.TimesBoldItalic : StandardFont.TimesBold)
            : (italic ? StandardFont.TimesItalic : StandardFont.TimesRoman),
        SvgGenericFamily.Monospace => bold
            ? (italic ? StandardFont.CourierBoldOblique : StandardFont.CourierBold)
            : (italic ? StandardFont.CourierOblique : StandardFont.Courier),
        _ => bold
            ? (italic ? StandardFont.HelveticaBoldOblique : StandardFont.HelveticaBold)
            : (italic ? StandardFont.HelveticaOblique : StandardFont.Helvetica)
    };

    private enum SvgGenericFamily { Serif, SansSerif, Monospace }
}

/*
 * Maps a comma-separated font-family list plus bold and italic flags onto one of twelve standard
 * fonts. Resolve walks the names that SplitFamilies yields, in order. It takes the first name that
 * Classify recognizes as serif, sans-serif or monospace, and Select then picks the matching weight
 * and style variant. The recognized name comes back through the out parameter. When no name is
 * recognized, or the list is null or blank, the sans-serif variant is returned and the out value
 * stays null.
 */
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Svg;

public static class SvgTextFont
{
    public const double DefaultFontSize = 16.0;

    public static StandardFont Resolve(
        string? familyList, bool bold, bool italic, out string? matchedFamily)
    {
        // Stays null unless a listed name is recognized, so callers can tell a real match from the
        // sans-serif fallback.
        matchedFamily = null;
        foreach (string family in SplitFamilies(familyList))
        {
            // Unrecognized names are skipped rather than rejected: "Foo, serif" resolves to the
            // serif set with matchedFamily "serif".
            FontFamilyKind? generic = Classify(family);
            if (generic is { } resolved)
            {
                matchedFamily = family;
                return Select(resolved, bold, italic);
            }
        }
        return Select(FontFamilyKind.SansSerif, bold, italic);
    }

    /// <summary>
    /// Lazy iterator. Commas always split, even inside quotes, and entries that are empty after
    /// trimming are dropped, so " 'A B' , ,serif" yields "A B" and "serif".
    /// </summary>
    public static IEnumerable<string> SplitFamilies(string? familyList)
    {
        if (string.IsNullOrWhiteSpace(familyList))
        {
            yield break;
        }
        foreach (string token in familyList.Split(','))
        {
            // Trim('\'', '"') strips every leading and trailing quote character. The final Trim
            // removes spaces that sat inside the quotes, so "' A '" becomes "A".
            string name = token.Trim().Trim('\'', '"').Trim();
            if (name.Length > 0)
            {
                yield return name;
            }
        }
    }

    private static FontFamilyKind? Classify(string name)
    {
        // Lower-casing makes the match case-insensitive. Generic keywords and concrete family
        // names share each case.
        switch (name.ToLowerInvariant())
        {
            case "sans-serif" or "arial" or "helvetica" or "helvetica neue" or
                "verdana" or "tahoma" or "trebuchet ms" or "segoe ui" or "noto sans" or
                "liberation sans" or "dejavu sans":
                return FontFamilyKind.SansSerif;
            case "serif" or "times" or "times new roman" or
                "georgia" or "palatino" or "palatino linotype" or "book antiqua" or
                "cambria" or "dejavu serif" or "liberation serif":
                return FontFamilyKind.Serif;
            case "monospace" or "courier" or "courier new" or
                "consolas" or "lucida console" or "monaco" or "dejavu sans mono" or
                "liberation mono" or "noto sans mono" or
                "menlo" or "source code pro":
                return FontFamilyKind.Monospace;
            default:
                return null;
        }
    }

    /// <summary>
    /// Any kind other than serif or monospace, sans-serif included, takes the default arm.
    /// </summary>
    private static StandardFont Select(FontFamilyKind family, bool bold, bool italic)
    {
        return family switch
        {
            FontFamilyKind.Serif => (bold, italic) switch
            {
                (true, true) => StandardFont.TimesBoldItalic,
                (true, false) => StandardFont.TimesBold,
                (false, true) => StandardFont.TimesItalic,
                (false, false) => StandardFont.TimesRoman,
            },
            FontFamilyKind.Monospace => (bold, italic) switch
            {
                (true, true) => StandardFont.CourierBoldOblique,
                (true, false) => StandardFont.CourierBold,
                (false, true) => StandardFont.CourierOblique,
                (false, false) => StandardFont.Courier,
            },
            _ => (bold, italic) switch
            {
                (true, true) => StandardFont.HelveticaBoldOblique,
                (true, false) => StandardFont.HelveticaBold,
                (false, true) => StandardFont.HelveticaOblique,
                (false, false) => StandardFont.Helvetica,
            },
        };
    }

    private enum FontFamilyKind
    {
        Serif,
        SansSerif,
        Monospace,
    }
}

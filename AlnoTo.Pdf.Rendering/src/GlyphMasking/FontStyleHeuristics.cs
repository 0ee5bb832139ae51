using System;
using AlnoTo.Fonts;
using Strings;

namespace GlyphMasking;

/// <summary>
/// Leitet aus dem Namen einer Schrift Neigung und Verstärkung für nachgebildete Schriftschnitte ab.
/// </summary>
internal static class FontStyleHeuristics
{
    /// <summary>Lädt die Umrisse einer Standardschrift, falls vorhanden.</summary>
    public static TrueTypeFont? LoadStandardOutline(string baseFont)
    {
        return StandardFontOutlineSource.TryGet(baseFont);
    }

    /// <summary>Liefert die Scherung für einen kursiven Schriftnamen (Tangens von 12° oder 15,5°), sonst 0.</summary>
    public static double ItalicSkew(string baseFont)
    {
        // The subset prefix is removed first, so a prefix such as "ABCDEF+" never affects the
        // match.
        var name = StripSubsetPrefix(baseFont);
        if (!name.Contains(StringTable.CachedString281(), StringComparison.OrdinalIgnoreCase)
            && !name.Contains(StringTable.CachedString282(), StringComparison.OrdinalIgnoreCase))
        {
            return 0d;
        }

        // The results are tan 15.5° ≈ 0.2773 and tan 12° ≈ 0.2126.
        var degrees = name.Contains(StringTable.CachedString283(), StringComparison.OrdinalIgnoreCase) ? 15.5 : 12d;
        return Math.Tan(degrees * Math.PI / 180d);
    }

    /// <summary>Liefert die Verstärkung für einen fetten Schriftnamen, sonst 0.</summary>
    public static double BoldWeight(string baseFont)
    {
        var name = StripSubsetPrefix(baseFont);
        if (!name.Contains(StringTable.CachedString284(), StringComparison.OrdinalIgnoreCase)
            && !name.Contains(StringTable.CachedString285(), StringComparison.OrdinalIgnoreCase)
            && !name.Contains(StringTable.CachedString286(), StringComparison.OrdinalIgnoreCase))
        {
            return 0d;
        }

        // Every matching name gets the same fixed weight, regardless of which term matched.
        return 0.019;
    }

    /// <summary>Entfernt das Teilmengen-Präfix bis einschließlich „+“.</summary>
    private static string StripSubsetPrefix(string baseFont)
    {
        // A null name is treated as an empty string.
        var name = baseFont ?? string.Empty;
        var plus = name.IndexOf('+');
        // With no '+', or a '+' as the last character, the name stays unchanged. For example,
        // "XYZ+Foo" becomes "Foo".
        if (plus < 0 || plus + 1 >= name.Length)
        {
            return name;
        }

        return name.Substring(plus + 1);
    }
}

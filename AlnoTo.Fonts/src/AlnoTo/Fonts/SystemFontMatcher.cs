using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Ordnet einen PDF-<c>BaseFont</c>-Namen der Systemschrift zu, die zur Synthese benutzt wird.
///
/// Die Namen der Standard-14-Schriftarten verbinden Familie und Schnitt, etwa Times-BoldItalic
/// oder Courier-Oblique. <see cref="SystemFontMatcher"/> entfernt ein Teilsatzpräfix, leitet
/// fett und kursiv aus dem Namen ab und sucht zuerst in der Familie des Namensstamms, dann in
/// den Familien gleichwertiger Schriften. Ohne Treffer bleibt die Ersatzschrift aus
/// <see cref="StandardFontOutlineSource"/>.
/// </summary>
public static class SystemFontMatcher
{
    private static readonly string[] SerifNames = { "Times New Roman", "Times", "TeX Gyre Termes", "Liberation Serif", "Tinos", "Nimbus Roman" };
    private static readonly string[] SansNames = { "Arial", "Helvetica", "TeX Gyre Heros", "Liberation Sans", "Nimbus Sans", "Arimo", "DejaVu Sans" };
    private static readonly string[] MonoNames = { "Courier New", "Courier", "TeX Gyre Cursor", "Liberation Mono", "Nimbus Mono", "Cousine" };

    /// <summary>
    /// Liefert die am besten passende Systemschrift aus <paramref name="available"/> für den Namen
    /// <paramref name="baseFont"/>, oder null, falls keine Familie passt oder
    /// <paramref name="available"/> leer ist. Familien werden ohne Beachtung von Groß- und
    /// Kleinschreibung verglichen; innerhalb einer Familie gewinnt der Schnitt, der fett und
    /// kursiv am besten trifft.
    /// </summary>
    public static SystemFont? Match(string baseFont, IReadOnlyList<SystemFont> available)
    {
        // Null input gives null instead of an exception.
        if (baseFont is null || available is null || available.Count == 0)
        {
            return null;
        }

        string s = StripSubsetPrefix(baseFont);
        // The style words are matched anywhere in the name and ignore case, so Courier-BoldOblique
        // gives bold and italic.
        bool bold = s.Contains("Bold", StringComparison.OrdinalIgnoreCase);
        bool italic = s.Contains("Italic", StringComparison.OrdinalIgnoreCase) || s.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        string stem = BaseStem(s);

        // The stem is tried first, then the synonym list in order. For ABCDEF+Times-BoldItalic
        // that means Times, then Times New Roman, Times and so on. A repeated family is simply
        // tried again.
        var synonyms = new List<string> { stem };
        synonyms.AddRange(FamilySynonyms(s));

        foreach (string candidateFamily in synonyms)
        {
            SystemFont? hit = MatchInFamily(candidateFamily, bold, italic, available);
            if (hit is not null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// The score ranges from 0 to 2. Because the comparison is strict, a tie keeps the earlier font
    /// in available order. A non-empty family always yields a result, since every score exceeds
    /// int.MinValue.
    /// </summary>
    private static SystemFont? MatchInFamily(string family, bool bold, bool italic, IReadOnlyList<SystemFont> available)
    {
        var familyMatch = available.Where(c => string.Equals(c.Family, family, StringComparison.OrdinalIgnoreCase)).ToList();
        if (familyMatch.Count == 0)
        {
            return null;
        }

        SystemFont? best = null;
        int bestScore = int.MinValue;
        foreach (SystemFont cand in familyMatch)
        {
            // A null subfamily counts as neither bold nor italic.
            string subfamily = cand.Subfamily ?? string.Empty;
            bool candBold = subfamily.Contains("Bold", StringComparison.OrdinalIgnoreCase);
            bool candItalic = subfamily.Contains("Italic", StringComparison.OrdinalIgnoreCase) || subfamily.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
            int score = (candBold == bold ? 1 : 0) + (candItalic == italic ? 1 : 0);
            if (score > bestScore)
            {
                bestScore = score;
                best = cand;
            }
        }

        return best;
    }

    private static string[] FamilySynonyms(string baseFont)
    {
        if (baseFont.Contains("Courier", StringComparison.OrdinalIgnoreCase) || baseFont.Contains("Cousine", StringComparison.OrdinalIgnoreCase))
        {
            return MonoNames;
        }

        if (baseFont.Contains("Times", StringComparison.OrdinalIgnoreCase) || baseFont.Contains("Tinos", StringComparison.OrdinalIgnoreCase) || baseFont.Contains("Nimbus Roman", StringComparison.OrdinalIgnoreCase) || baseFont.Contains("Liberation Serif", StringComparison.OrdinalIgnoreCase) || baseFont.Contains("TeX Gyre Termes", StringComparison.OrdinalIgnoreCase))
        {
            return SerifNames;
        }

        // Every name that is not monospaced or serif, including symbolic names, falls back to the
        // sans list.
        return SansNames;
    }

    private static string BaseStem(string name)
    {
        // Only the text before the first dash is kept, so Times-BoldItalic becomes Times. A dash
        // at index 0 leaves the name whole.
        int dash = name.IndexOf('-');
        string stem = dash > 0 ? name[..dash] : name;
        return stem.Replace("Oblique", "Italic").Replace("Italic", "Italic").Trim();
    }

    private static string StripSubsetPrefix(string name)
    {
        int plus = name.IndexOf('+');
        // Only a plus at index 6 is stripped, as in ABCDEF+Helvetica, which becomes Helvetica.
        // AB+Times is left unchanged.
        return plus == 6 ? name[(plus + 1)..] : name;
    }
}

using System.Text;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Die Zeichenkettenfunktionen der BibTeX-Stilsprache. Ein "Sonderzeichen" ist eine Gruppe auf
/// Klammertiefe 1, die mit einem Backslash beginnt (<c>{\"a}</c>); es zaehlt als ein Zeichen.
/// </summary>
internal static class BstText
{
    /// <summary>Steuerwoerter, deren Buchstaben purify$ stehen laesst (\ae, \ss ...).</summary>
    private static readonly HashSet<string> LetterCommands = new(StringComparer.Ordinal)
    {
        "i", "j", "oe", "OE", "ae", "AE", "aa", "AA", "o", "O", "l", "L", "ss",
    };

    /// <summary>purify$: behaelt Buchstaben, Ziffern und Leerraum; '-' und '~' werden zu Leerzeichen, alles andere faellt weg.</summary>
    public static string Purify(string s)
    {
        var result = new StringBuilder(s.Length);
        int depth = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '{')
            {
                depth++;
                if (depth == 1 && i + 1 < s.Length && s[i + 1] == '\\')
                {
                    // Sonderzeichen: Steuerwoerter fallen weg, ausser den Buchstaben-Befehlen.
                    int end = SpecialEnd(s, i);
                    for (int j = i + 1; j < end; j++)
                    {
                        if (s[j] == '\\')
                        {
                            int start = ++j;
                            while (j < end && char.IsLetter(s[j])) j++;
                            string name = s[start..j];
                            if (LetterCommands.Contains(name)) result.Append(name);
                            j--;
                        }
                        else if (char.IsLetterOrDigit(s[j])) result.Append(s[j]);
                    }
                    i = end;
                    depth = 0;
                }
                continue;
            }
            if (c == '}') { if (depth > 0) depth--; continue; }
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)) result.Append(c);
            else if (c is '-' or '~') result.Append(' ');
        }
        return result.ToString();
    }

    /// <summary>add.period$: haengt einen Punkt an, ausser die Zeichenkette (ohne schliessende Klammern) endet auf '.', '?' oder '!'.</summary>
    public static string AddPeriod(string s)
    {
        int i = s.Length - 1;
        while (i >= 0 && s[i] == '}') i--;
        if (i < 0) return s;
        return s[i] is '.' or '?' or '!' ? s : s + ".";
    }

    /// <summary>text.length$: Zeichen ohne Klammern; ein Sonderzeichen zaehlt einmal.</summary>
    public static int TextLength(string s)
    {
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '{' && IsSpecialAt(s, i)) { count++; i = SpecialEnd(s, i); }
            else if (s[i] is not ('{' or '}')) count++;
        }
        return count;
    }

    /// <summary>width$: die Breite in Hundertstel Punkt bei 10 pt, gemessen an Times-Roman.</summary>
    public static int Width(string s)
    {
        double width = 0;
        foreach (char c in s)
        {
            if (c is not ('{' or '}' or '\\')) width += Standard14Fonts.GlyphWidth(StandardFont.TimesRoman, c);
        }
        return (int)Math.Round(width);
    }

    /// <summary>
    /// change.case$: "l" klein, "u" gross, "t" klein ausser dem ersten Zeichen und dem ersten nach
    /// ": "; Text in Klammern bleibt, nur die Buchstaben eines Sonderzeichens werden umgesetzt.
    /// Eine unbekannte Art laesst den Text unveraendert.
    /// </summary>
    public static string ChangeCase(string s, string art)
    {
        char kind = art.Length == 1 ? char.ToLowerInvariant(art[0]) : '\0';
        if (kind is not ('l' or 'u' or 't')) return s;
        var result = new StringBuilder(s.Length);
        int depth = 0;
        bool keepNext = kind == 't';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '{')
            {
                if (depth == 0 && IsSpecialAt(s, i))
                {
                    int end = SpecialEnd(s, i);
                    string special = s[i..(end + 1)];
                    result.Append(kind == 'u' ? special.ToUpperInvariant()
                        : keepNext ? special : special.ToLowerInvariant());
                    i = end;
                    keepNext = false;
                    continue;
                }
                depth++;
                result.Append(c);
                keepNext = false;
                continue;
            }
            if (c == '}') { if (depth > 0) depth--; result.Append(c); continue; }
            if (depth > 0) { result.Append(c); continue; }
            if (kind == 'u') result.Append(char.ToUpperInvariant(c));
            else if (keepNext && !char.IsWhiteSpace(c)) { result.Append(c); keepNext = false; }
            else result.Append(char.ToLowerInvariant(c));
            if (kind == 't' && c == ':' && i + 1 < s.Length && char.IsWhiteSpace(s[i + 1])) keepNext = true;
        }
        return result.ToString();
    }

    /// <summary>
    /// substring$: <paramref name="len"/> Zeichen ab Position <paramref name="start"/> (1-basiert);
    /// ein negativer Start zaehlt vom Ende, der Teil endet dann dort.
    /// </summary>
    public static string Substring(string s, int start, int len)
    {
        if (len <= 0 || start == 0 || Math.Abs(start) > s.Length) return string.Empty;
        if (start > 0)
        {
            int from = start - 1;
            return s.Substring(from, Math.Min(len, s.Length - from));
        }
        int endExclusive = s.Length + start + 1;
        int begin = Math.Max(0, endExclusive - len);
        return s[begin..endExclusive];
    }

    /// <summary>text.prefix$: die ersten <paramref name="count"/> Textzeichen, offene Klammern werden geschlossen.</summary>
    public static string TextPrefix(string s, int count)
    {
        if (count <= 0) return string.Empty;
        var result = new StringBuilder();
        int taken = 0, depth = 0;
        for (int i = 0; i < s.Length && taken < count; i++)
        {
            char c = s[i];
            if (c == '{' && depth == 0 && IsSpecialAt(s, i))
            {
                int end = SpecialEnd(s, i);
                result.Append(s, i, end - i + 1);
                i = end;
                taken++;
                continue;
            }
            result.Append(c);
            if (c == '{') depth++;
            else if (c == '}') { if (depth > 0) depth--; }
            else taken++;
        }
        result.Append('}', depth);
        return result.ToString();
    }

    private static bool IsSpecialAt(string s, int i) => s[i] == '{' && i + 1 < s.Length && s[i + 1] == '\\';

    /// <summary>Die Stelle der Klammer, die die Gruppe bei <paramref name="open"/> schliesst (sonst das Ende).</summary>
    private static int SpecialEnd(string s, int open)
    {
        int depth = 0;
        for (int j = open; j < s.Length; j++)
        {
            if (s[j] == '{') depth++;
            else if (s[j] == '}' && --depth == 0) return j;
        }
        return s.Length - 1;
    }
}

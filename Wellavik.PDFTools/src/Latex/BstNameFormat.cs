using System.Text;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// format.name$: setzt einen Namen nach einer BibTeX-Formatangabe wie <c>{ff~}{vv~}{ll}{, jj}</c>.
/// Text ausserhalb der Gruppen steht woertlich; eine Gruppe erscheint nur, wenn ihr Namensteil
/// (f, v, l, j) nicht leer ist. Ein doppelter Buchstabe setzt die Woerter aus, ein einfacher
/// kuerzt sie auf ihren ersten Buchstaben. Ohne eigenen Trenner (<c>{ll{-}}</c>) folgt auf ein
/// gekuerztes Wort ein Punkt; Woerter werden durch '~' verbunden, wenn das vorletzte folgt oder
/// der bisherige Teil kuerzer als drei Zeichen ist, sonst durch ein Leerzeichen.
/// </summary>
internal static class BstNameFormat
{
    public static string Format(BibTexName name, string format, out string? warning)
    {
        warning = null;
        var result = new StringBuilder();
        int i = 0;
        while (i < format.Length)
        {
            char c = format[i];
            if (c != '{')
            {
                if (c != '}') result.Append(c);
                i++;
                continue;
            }
            int end = GroupEnd(format, i);
            if (end < 0)
            {
                warning = $".bst format.name$: die Formatangabe \"{format}\" ist nicht geschlossen.";
                break;
            }
            result.Append(FormatGroup(name, format[(i + 1)..end], ref warning));
            i = end + 1;
        }
        return result.ToString();
    }

    private static string FormatGroup(BibTexName name, string group, ref string? warning)
    {
        // Vortext, Teilbuchstaben, optionaler {Trenner}, Nachtext.
        int p = 0;
        while (p < group.Length && !(char.IsLetter(group[p]) && "fvljFVLJ".Contains(group[p]))) p++;
        if (p >= group.Length)
        {
            warning ??= $".bst format.name$: die Gruppe \"{{{group}}}\" nennt keinen Namensteil.";
            return string.Empty;
        }
        string before = group[..p];
        char part = char.ToLowerInvariant(group[p]);
        int q = p + 1;
        bool full = q < group.Length && char.ToLowerInvariant(group[q]) == part;
        if (full) q++;
        string? separator = null;
        if (q < group.Length && group[q] == '{')
        {
            int close = GroupEnd(group, q);
            if (close > q)
            {
                separator = group[(q + 1)..close];
                q = close + 1;
            }
        }
        string after = group[q..].Replace("{", string.Empty).Replace("}", string.Empty);

        string text = part switch
        {
            'f' => name.First,
            'v' => name.Von,
            'l' => name.Last,
            _ => name.Jr,
        };
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return string.Empty;

        var output = new StringBuilder(before);
        int partStart = output.Length;
        for (int w = 0; w < words.Length; w++)
        {
            output.Append(full ? words[w] : Abbreviate(words[w]));
            if (w == words.Length - 1) break;
            if (separator is not null)
            {
                output.Append(separator);
                continue;
            }
            if (!full) output.Append('.');
            bool tie = w == words.Length - 2 || output.Length - partStart < 3;
            output.Append(tie ? '~' : ' ');
        }

        // Eine einzelne Tilde am Ende des Nachtexts wird bei einem langen Teil zum Leerzeichen.
        if (after.EndsWith("~~", StringComparison.Ordinal)) after = after[..^1];
        else if (after.EndsWith('~') && output.Length - partStart >= 3) after = after[..^1] + " ";
        output.Append(after);
        return output.ToString();
    }

    /// <summary>Der erste Buchstabe eines Worts; bei Bindestrichen der jedes Teils ("Jean-Pierre" → "J.-P").</summary>
    private static string Abbreviate(string word)
    {
        var pieces = word.Split('-');
        return string.Join(".-", pieces.Where(piece => piece.Length > 0).Select(FirstLetter));
    }

    private static string FirstLetter(string word)
    {
        if (word.StartsWith("{\\", StringComparison.Ordinal))
        {
            int end = GroupEnd(word, 0);
            return end > 0 ? word[..(end + 1)] : word;
        }
        foreach (char c in word)
        {
            if (char.IsLetterOrDigit(c)) return c.ToString();
        }
        return word[..1];
    }

    private static int GroupEnd(string s, int open)
    {
        int depth = 0;
        for (int j = open; j < s.Length; j++)
        {
            if (s[j] == '{') depth++;
            else if (s[j] == '}' && --depth == 0) return j;
        }
        return -1;
    }
}

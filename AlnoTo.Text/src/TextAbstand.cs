using System.Collections.ObjectModel;

namespace AlnoTo.Text;

/// <summary>
/// TextAbstand — die reine, ordinale Levenshtein-Distanz.
/// </summary>
public static class TextAbstand
{
    /// <summary>
    /// Levenshtein-Distanz zweier Zeichenketten.
    /// </summary>
    /// <remarks>
    /// Reine, ordinale Distanz-Funktion ohne Netzwerk und ohne Abhängigkeiten.
    /// </remarks>
    public static int Levenshtein(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;

        // Two rows of b.Length + 1 keep memory at O(|b|); after each row the swap leaves the
        // finished row in prev, which is read at the end.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                // Compares UTF-16 code units, so a surrogate pair counts as two. Example: "kitten"
                // vs "sitting" gives 3.
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>
    /// Die dem falschen Token ähnlichsten Wörter aus dem bekannten Wortschatz.
    /// Grenze inklusiv. Ordnung: Distanz, danach ordinal.
    /// </summary>
    public static IReadOnlyList<string> Aehnlichste(string falsch, IEnumerable<string> bekannt, int grenze, int hoechstens = 3)
    {
        var liste = new List<string>();
        // Each word is measured once. Duplicates in bekannt appear once per copy, and a hoechstens
        // of zero or less yields nothing.
        liste.AddRange(bekannt
            .Select(k => (Wort: k, Abstand: Levenshtein(falsch, k)))
            .Where(x => x.Abstand <= grenze)
            .OrderBy(x => x.Abstand)
            .ThenBy(x => x.Wort, StringComparer.Ordinal)
            .Take(hoechstens)
            .Select(x => x.Wort));
        return new ReadOnlyCollection<string>(liste);
    }
}

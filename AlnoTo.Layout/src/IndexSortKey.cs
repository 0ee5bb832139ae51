using System.Globalization;

namespace AlnoTo.Layout;

/// <summary>
/// Alphabetical ordering for index entries. Keeps the original word as
/// displayed (capitalization, diacritics) and only changes the COMPARISON:
/// <see cref="Fold"/> lowercases and maps the common Latin accent characters
/// to their plain letters, so "älter" sorts among the a-words rather than
/// after "z", and "Ähre" next to "aber". The fold is deliberately small, no
/// full collation.
/// </summary>
public static class IndexSortKey
{
    /// <summary>
    /// Accent/umlaut folding for SORTING only. Without folding, ordinal order
    /// puts Ä and Ö after Z. The stored word stays untouched so the printed
    /// index shows the real spelling.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<char, string> Folds =
        new()
        {
            ['ä'] = "a", ['ö'] = "o", ['ü'] = "u", ['ß'] = "s",
            ['à'] = "a", ['á'] = "a", ['â'] = "a", ['ã'] = "a", ['å'] = "a",
            ['æ'] = "ae",
            ['ç'] = "c",
            ['è'] = "e", ['é'] = "e", ['ê'] = "e", ['ë'] = "e",
            ['ì'] = "i", ['í'] = "i", ['î'] = "i", ['ï'] = "i",
            ['ñ'] = "n",
            ['ò'] = "o", ['ó'] = "o", ['ô'] = "o", ['õ'] = "o", ['ø'] = "o",
            ['œ'] = "oe",
            ['ù'] = "u", ['ú'] = "u", ['û'] = "u",
            ['ý'] = "y", ['ÿ'] = "y",
        };

    public static string Fold(string key)
    {
        // Lowercase first so "Æ" matches the 'æ' fold; the invariant culture
        // has no culture-sensitive casing surprises (unlike Turkish i).
        string lower = key.ToLowerInvariant();
        var builder = new System.Text.StringBuilder(lower.Length);
        foreach (char c in lower)
        {
            // A fold can be longer than its character ("æ" gives "ae"), so the folded key may
            // outgrow the initial capacity; "æble" folds to "aeble" and sorts between "ad" and
            // "af".
            builder.Append(Folds.TryGetValue(c, out string? repl) ? repl : c);
        }

        return builder.ToString();
    }

    public static System.Collections.Generic.IComparer<string> Comparer { get; } =
        System.Collections.Generic.Comparer<string>.Create(Compare);

    /// <summary>
    /// Ordinal comparison on the <see cref="Fold"/>ed keys, tie-broken by the
    /// original string so the order is reproducible.
    /// </summary>
    public static int Compare(string a, string b)
    {
        int byFold = string.CompareOrdinal(Fold(a), Fold(b));
        // Different spellings with the same fold, such as "Ähre" and "ahre", are ordered by their
        // original text. The result is 0 only for identical strings, so sorting is reproducible.
        return byFold != 0 ? byFold : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Collapses consecutive page indices into a range ("3–7") only when
    /// <paramref name="labelRangeOf"/> maps both pages to the same value, so
    /// pages from different numbering ranges are listed separately.
    /// </summary>
    public static string FormatPages(
        System.Collections.Generic.IReadOnlyList<IndexPageReference> pages,
        System.Func<int, int> labelRangeOf)
    {
        if (pages.Count == 0)
        {
            return string.Empty;
        }

        var groups = new System.Collections.Generic.List<string>();
        int start = 0;
        // The loop runs one step past the last page; there "continues" is false, which writes the
        // final group.
        for (int i = 1; i <= pages.Count; i++)
        {
            // A range continues only across adjacent page indices in the same label range. Indices
            // 2,3,4,7 give "L2–L4, L7", using the labels rather than the indices.
            bool continues =
                i < pages.Count
                && pages[i].PageIndex == pages[i - 1].PageIndex + 1
                && labelRangeOf(pages[i].PageIndex) == labelRangeOf(pages[i - 1].PageIndex);
            if (!continues)
            {
                groups.Add(
                    i - 1 == start
                        ? pages[start].Label
                        : string.Create(
                            CultureInfo.InvariantCulture,
                            $"{pages[start].Label}–{pages[i - 1].Label}"));
                start = i;
            }
        }

        return string.Join(", ", groups);
    }
}

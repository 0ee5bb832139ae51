using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Der eingebaute Satz des Literaturverzeichnisses ohne .bst: Stil und Sortierung aus ihren
/// Namen, Vergleich der Eintraege, Jahres-Zusaetze (2020a, 2020b) und die Zitier- und
/// Verzeichnistexte fuer den numerischen und den Autor-Jahr-Stil.
/// </summary>
internal static class BibliographyFormatter
{
    private static readonly string[] AuthorYearNames = ["authoryear", "apa", "plainnat", "abbrvnat", "unsrtnat", "natbib", "chicago", "harvard", "agsm", "dcu"];

    /// <summary>Autor-Jahr fuer die bekannten Autor-Jahr-Stile, sonst numerisch.</summary>
    public static BibliographyStyle StyleFromName(string? name)
        => name is not null && AuthorYearNames.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))
            ? BibliographyStyle.AuthorYear
            : BibliographyStyle.Numeric;

    /// <summary>biblatex-Sortierung "none", "nyt" oder "nty"; ein fehlender oder unbekannter Name gibt <paramref name="fallback"/>.</summary>
    public static BibliographySorting SortingFromName(string? name, BibliographySorting fallback)
        => name?.Trim().ToLowerInvariant() switch
        {
            "none" => BibliographySorting.None,
            "nyt" => BibliographySorting.Nyt,
            "nty" => BibliographySorting.Nty,
            _ => fallback,
        };

    /// <summary>Numerisch in Zitierreihenfolge, Autor-Jahr nach Name, Jahr, Titel.</summary>
    public static BibliographySorting DefaultSorting(BibliographyStyle style)
        => style == BibliographyStyle.AuthorYear ? BibliographySorting.Nyt : BibliographySorting.None;

    public static int CompareForSorting(BibTexEntry a, BibTexEntry b, BibliographySorting sorting)
    {
        int byName = Compare(SortName(a), SortName(b));
        if (byName != 0 || sorting == BibliographySorting.None) return byName;
        return sorting == BibliographySorting.Nty
            ? Then(Compare(Field(a, "title"), Field(b, "title")), Compare(Field(a, "year"), Field(b, "year")))
            : Then(Compare(Field(a, "year"), Field(b, "year")), Compare(Field(a, "title"), Field(b, "title")));
    }

    /// <summary>
    /// Eintraege mit gleicher Autorenmarke und gleichem Jahr bekommen in ihrer Reihenfolge die
    /// Zusaetze a, b, c ...; alle anderen keinen.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DisambiguationSuffixes(IEnumerable<BibTexEntry> entries)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in entries.GroupBy(e => (AuthorLabel(e), Field(e, "year"))))
        {
            var list = group.ToList();
            if (list.Count < 2) continue;
            for (int i = 0; i < list.Count; i++)
                result[list[i].Key] = Letters(i);
        }
        return result;
    }

    /// <summary>\citet: "Knuth (1984a)"; ein unbekannter Schluessel steht fuer sich.</summary>
    public static string FormatCiteTextual(BibTexEntry? entry, string key, string suffix)
        => entry is null ? key : $"{AuthorLabel(entry)} ({Year(entry)}{suffix})";

    /// <summary>\cite im Autor-Jahr-Stil: "Knuth, 1984a"; ein unbekannter Schluessel steht fuer sich.</summary>
    public static string FormatCiteAuthorYear(BibTexEntry? entry, string key, string suffix)
        => entry is null ? key : $"{AuthorLabel(entry)}, {Year(entry)}{suffix}";

    /// <summary>Die Marke im numerischen Stil: "[3]", ohne Nummer "[?]".</summary>
    public static string FormatCiteNumeric(int? number)
        => "[" + (number?.ToString(CultureInfo.InvariantCulture) ?? "?") + "]";

    /// <summary>Ein Verzeichniseintrag: "Autoren (Jahr). Titel. Erschienen in." mit den vorhandenen Teilen.</summary>
    public static string FormatReference(BibTexEntry entry, string suffix)
    {
        var text = new StringBuilder();
        var names = entry.Authors.Count > 0 ? entry.Authors : entry.Editors;
        if (names.Count > 0) text.Append(string.Join(", ", names.Select(FullName)));
        text.Append(text.Length > 0 ? " " : string.Empty).Append('(').Append(Year(entry)).Append(suffix).Append(").");
        AppendSentence(text, Field(entry, "title"));
        string venue = string.Join(", ", new[]
            {
                Field(entry, "journal"), Field(entry, "booktitle"), Field(entry, "publisher"),
                Field(entry, "school"), Field(entry, "institution"),
                Field(entry, "volume") is { Length: > 0 } v ? v + (Field(entry, "number") is { Length: > 0 } n ? $"({n})" : string.Empty) : string.Empty,
                Field(entry, "pages") is { Length: > 0 } p ? p.Replace("--", "\u2013", StringComparison.Ordinal) : string.Empty,
            }.Where(s => s.Length > 0));
        AppendSentence(text, venue);
        return text.ToString();
    }

    private static void AppendSentence(StringBuilder text, string sentence)
    {
        if (sentence.Length == 0) return;
        text.Append(' ').Append(sentence);
        if (sentence[^1] is not ('.' or '?' or '!')) text.Append('.');
    }

    /// <summary>Ein Autor: "Knuth", zwei: "Knuth and Lamport", mehr: "Knuth et al."; ohne Autoren die Herausgeber, sonst "o. A.".</summary>
    private static string AuthorLabel(BibTexEntry entry)
    {
        var names = entry.Authors.Count > 0 ? entry.Authors : entry.Editors;
        return names.Count switch
        {
            0 => "o. A.",
            1 => LastName(names[0]),
            2 => LastName(names[0]) + " and " + LastName(names[1]),
            _ => LastName(names[0]) + " et al.",
        };
    }

    private static string LastName(BibTexName name)
        => Plain(string.Join(' ', new[] { name.Von, name.Last }.Where(s => s.Length > 0)));

    private static string FullName(BibTexName name)
    {
        string initials = string.Join(' ', name.First.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Plain(w) is { Length: > 0 } p ? p[0] + "." : string.Empty).Where(s => s.Length > 0));
        string last = LastName(name) + (name.Jr.Length > 0 ? ", " + Plain(name.Jr) : string.Empty);
        return initials.Length > 0 ? last + ", " + initials : last;
    }

    private static string SortName(BibTexEntry entry)
    {
        var names = entry.Authors.Count > 0 ? entry.Authors : entry.Editors;
        return string.Join(" ", names.Select(n => LastName(n) + " " + Plain(n.First)));
    }

    private static string Year(BibTexEntry entry) => Field(entry, "year") is { Length: > 0 } y ? y : "o. J.";

    private static string Field(BibTexEntry entry, string name)
        => entry.Fields.TryGetValue(name, out var value) ? Plain(value).Trim() : string.Empty;

    /// <summary>
    /// Der Text ohne Schutzklammern. Ein Befehl, den eine Klammer beendet, behaelt ein Leerzeichen
    /// als Ende ("{\TeX}book" wird "\TeX book"), damit er nicht mit dem folgenden Wort verschmilzt.
    /// </summary>
    private static string Plain(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"(\\[A-Za-z]+)\}", "$1 }").Replace("{", string.Empty).Replace("}", string.Empty);

    private static int Compare(string a, string b) => string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);

    private static int Then(int first, int second) => first != 0 ? first : second;

    /// <summary>0 → "a", 25 → "z", 26 → "aa".</summary>
    private static string Letters(int index)
    {
        var s = new StringBuilder();
        for (int n = index; n >= 0; n = n / 26 - 1) s.Insert(0, (char)('a' + n % 26));
        return s.ToString();
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Text.PlainText;

/// <summary>
/// Diese Klasse enthält statische Methoden zum Suchen und Ersetzen in Text.
/// </summary>
public static class TextSearch
{
    /// <summary>
    /// Sucht alle Vorkommen eines Musters in einem Text und gibt sie mit Zeile und Spalte zurück.
    /// </summary>
    /// <param name="text">Text.</param>
    /// <param name="pattern">Muster.</param>
    /// <param name="options">Such-Einstellungen.</param>
    /// <returns>Liste der Treffer.</returns>
    public static IReadOnlyList<TextMatch> FindAll(string text, string pattern, TextSearchOptions options)
    {
        // Null or empty text or pattern gives an empty list.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern)) return[];

        StringComparison comparison = options.IgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        List<TextMatch> matches = [];

        // line is 1-based and lineStart is the index just after the last break. Both carry over
        // between matches, so each character is checked for breaks only once.
        int line = 1;
        int lineStart = 0;
        int index = 0;

        int start = 0;

        while (start <= text.Length - pattern.Length)
        {
            int found = text.IndexOf(pattern, start, comparison);
            if (found < 0) break;

            // Zeilen bis zum Treffer zählen.
            while (index < found)
            {
                char c = text[index];

                // A lone CR, a lone LF and CR LF each end one line.
                bool isLineBreak = c is '\n' or '\r';
                if (isLineBreak)
                {
                    // CR LF als ein Umbruch zählen.
                    if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n') 
                        index++;

                    line++;
                    lineStart = index + 1;
                }

                index++;
            }

            // Columns are 1-based and count UTF-16 chars from the line start.
            if (!options.WholeWord || IstGanzesWort(text, found, pattern.Length)) 
                matches.Add(new TextMatch(found, pattern.Length, line, found - lineStart + 1));

            // Moving on by one instead of by pattern.Length reports overlapping matches, so "aa"
            // in "aaa" gives indexes 0 and 1.
            start = found + 1;
        }

        return matches;
    }

    /// <summary>
    /// Ersetzt alle nicht überlappenden Vorkommen eines Musters durch den Ersatztext.
    /// </summary>
    /// <param name="text">Text.</param>
    /// <param name="pattern">Suchmuster.</param>
    /// <param name="replacement">Ersatztext.</param>
    /// <param name="options">Ersetzungsoptionen.</param>
    /// <returns>Ergebnis.</returns>
    public static TextReplaceResult ReplaceAll(
        string text,
        string pattern,
        string replacement,
        TextSearchOptions options)
    {
        IReadOnlyList<TextMatch> matches = FindAll(text, pattern, options);
        // A null text gives an empty string with Count 0.
        if (matches.Count == 0) return new TextReplaceResult(text ?? string.Empty, 0);

        string newValue = replacement ?? string.Empty;
        StringBuilder result = new StringBuilder(capacity: text.Length);

        int position = 0;
        int count = 0;
        foreach (TextMatch match in matches)
        {
            // FindAll can return overlapping matches, so a match that starts inside the last
            // replaced span is skipped. For "aa" in "aaaa", the matches 0, 1 and 2 give two
            // replacements, at 0 and 2.
            if (match.Index < position) continue;

            result.Append(text, position, match.Index - position).Append(newValue);
            position = match.Index + match.Length;
            count++;
        }

        result.Append(text, position, text.Length - position);

        return new TextReplaceResult(result.ToString(), Count: count);
    }

    /// <summary>
    /// Prüft, ob der Treffer an <paramref name="index"/> nicht von Wortzeichen umgeben ist.
    /// </summary>
    /// <param name="text">Text</param>
    /// <param name="index">Index</param>
    /// <param name="length">Länge</param>
    /// <returns>true, wenn der Treffer ein ganzes Wort ist.</returns>
    private static bool IstGanzesWort(string text, int index, int length)
    {
        // The start and end of the text count as word boundaries.
        bool vorherKeinWortzeichen = index == 0 || !IstWortzeichen(text[index - 1]);
        bool naechstesKeinWortzeichen = index + length >= text.Length || !IstWortzeichen(text[index + length]);

        return vorherKeinWortzeichen && naechstesKeinWortzeichen;
    }

    /// <summary>
    /// Buchstaben, Ziffern und der Unterstrich gelten als Wortzeichen.
    /// </summary>
    /// <param name="c">c.</param>
    private static bool IstWortzeichen(char c) => char.IsLetterOrDigit(c) || c == '_';
}

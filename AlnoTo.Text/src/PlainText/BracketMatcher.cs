using System.Collections.Generic;

namespace AlnoTo.Text.PlainText;

/// <summary>
///     Findet unter Beachtung von Syntax die zu einer Klammer gehörende andere Klammer.
/// </summary>
public static class BracketMatcher
{
    // öffnend -> schließend
    private static readonly Dictionary<char, char> Oeffnend = new Dictionary<char, char>
    {
        ['('] = ')',
        ['['] = ']',
        ['{'] = '}'
    };

    // schließend -> öffnend
    private static readonly Dictionary<char, char> Schliessend = new Dictionary<char, char>
    {
        [')'] = '(',
        [']'] = '[',
        ['}'] = '{'
    };

    /// <summary>
    ///     Sucht zur Klammer an der übergebenen Stelle die zugehörige andere. Ist das Zeichen an der Stelle keine Klammer,
    ///     liefert die Methode <see langword="null" />.
    /// </summary>
    /// <param name="text">Zu durchsuchender Text.</param>
    /// <param name="atIndex">Stelle des Zeichens, für das die Gegenklammer gesucht wird.</param>
    /// <param name="language">
    ///     Syntax des Textes – Klammern in Zeichenfolgen-, Kommentar- und Inline-Direktiven-Bereichen
    ///     werden dabei nicht gezählt.
    /// </param>
    public static BracketPair? FindMatch(string? text, int atIndex, SyntaxLanguage language)
    {
        if (string.IsNullOrEmpty(text) || atIndex < 0 || atIndex >= text.Length)
        {
            return null;
        }

        var c = text[atIndex];
        var compound = CompoundBereiche(text, language);

        // innerhalb von Zeichenfolge-, Kommentar- oder Inline-Direktiven-Bereich zählen Klammern nicht
        if (BereichEnthaelt(compound, atIndex))
        {
            return null;
        }

        if (Oeffnend.TryGetValue(c, out char gegen))
        {
            // schauen wir nach unten (Sprung zur schließenden)
            int depth = 0;

            for (int idx = atIndex + 1; idx < text.Length; idx++)
            {
                if (BereichEnthaelt(compound, idx))
                {
                    continue;
                }

                char current = text[idx];

                if (current == c)
                {
                    depth++;
                }
                else if (current == gegen)
                {
                    if (depth == 0)
                    {
                        return new BracketPair(atIndex, idx);
                    }

                    depth--;
                }
            }

            return null;
        }

        if (Schliessend.TryGetValue(c, out char gegenOeffnend))
        {
            // schauen wir nach oben (Sprung zur öffnenden)
            int depth = 0;

            for (int idx = atIndex - 1; idx >= 0; idx--)
            {
                if (BereichEnthaelt(compound, idx))
                {
                    continue;
                }

                char current = text[idx];

                if (current == c)
                {
                    depth++;
                }
                else if (current == gegenOeffnend)
                {
                    if (depth == 0)
                    {
                        return new BracketPair(idx, atIndex);
                    }

                    depth--;
                }
            }

            return null;
        }

        return null;
    }

    private static List<(int Start, int Ende)> CompoundBereiche(string text, SyntaxLanguage language)
    {
        var liste = new List<(int Start, int Ende)>();

        foreach (var token in SyntaxHighlighter.Tokenize(text, language))
        {
            if (token.Kind is SyntaxTokenKind.String or SyntaxTokenKind.Comment or SyntaxTokenKind.InlineCode)
            {
                liste.Add((token.Index, token.Index + token.Length));
            }
        }

        return liste;
    }

    private static bool BereichEnthaelt(List<(int Start, int Ende)> bereiche, int index)
    {
        foreach (var (start, ende) in bereiche)
        {
            if (index >= start && index < ende)
            {
                return true;
            }
        }

        return false;
    }
}

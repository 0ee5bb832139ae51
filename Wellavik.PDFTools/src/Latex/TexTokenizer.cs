/*
 * Converts LaTeX source into a flat token list in one left-to-right pass. Ordinary characters,
 * brackets included, collect in a buffer that becomes one Text token when a special character, a
 * control sequence or a paragraph break interrupts it. Comments are dropped without ending the
 * buffer. A single line break becomes a space, a blank line becomes a ParBreak, and a line break
 * right after a control word disappears.
 */
using System.Text;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Zerlegt LaTeX-Quelltext in <see cref="TexToken"/>s nach den TeX-Kategorien: Kommentare
/// (<c>%</c> bis Zeilenende) entfallen, Leerraum nach einem Steuerwort wird verschluckt, ein
/// einzelner Zeilenumbruch ist ein Leerzeichen, eine Leerzeile ein <see cref="TexTokenKind.ParBreak"/>.
/// Ein <c>*</c> direkt hinter einem Steuerwort (<c>\section*</c>) wird zum Steuersymbol "*".
/// </summary>
public static class TexTokenizer
{
    public static List<TexToken> Tokenize(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var tokens = new List<TexToken>();
        var text = new StringBuilder();
        // Flushing only before non-text tokens keeps a run like [2][x] in one Text token.
        void FlushText()
        {
            if (text.Length > 0)
            {
                tokens.Add(new TexToken(TexTokenKind.Text, text.ToString()));
                text.Clear();
            }
        }

        int i = 0;
        while (i < source.Length)
        {
            char c = source[i];
            switch (c)
            {
                case '\\':
                    FlushText();
                    i++;
                    // A backslash at the very end of the source produces no token.
                    if (i >= source.Length) break;
                    // Only ASCII letters form a control word. Any other character after the
                    // backslash, as in \\ or \%, becomes a one-character ControlSymbol.
                    if (char.IsAsciiLetter(source[i]))
                    {
                        int start = i;
                        while (i < source.Length && char.IsAsciiLetter(source[i])) i++;
                        tokens.Add(new TexToken(TexTokenKind.ControlWord, source[start..i]));
                        // Spaces and at most one line break after a control word belong to it.
                        while (i < source.Length && source[i] is ' ' or '\t') i++;
                        // The line break is swallowed only when it does not start a blank line, so
                        // \foo followed by an empty line still yields a ParBreak.
                        if (i < source.Length && source[i] is '\r' or '\n' && !IsBlankLine(source, i)) SkipLineBreak(source, ref i);
                        while (i < source.Length && source[i] is ' ' or '\t') i++;
                        // Spaces are skipped first, so \section *{...} also gets the star symbol.
                        if (i < source.Length && source[i] == '*')
                        {
                            tokens.Add(new TexToken(TexTokenKind.ControlSymbol, "*"));
                            i++;
                        }
                    }
                    else
                    {
                        tokens.Add(new TexToken(TexTokenKind.ControlSymbol, source[i].ToString()));
                        i++;
                    }
                    break;
                case '%':
                    // Der Kommentar, sein Zeilenende und der Leerraum am Anfang der Folgezeile entfallen.
                    while (i < source.Length && source[i] is not ('\r' or '\n')) i++;
                    // The buffer is not flushed, so ab%x, a line break, two spaces and cd give the
                    // text abcd. A comment line followed by one empty line leaves a space rather
                    // than a ParBreak, because its own line break has already been consumed.
                    SkipLineBreak(source, ref i);
                    while (i < source.Length && source[i] is ' ' or '\t') i++;
                    break;
                case '{':
                    FlushText();
                    tokens.Add(new TexToken(TexTokenKind.BeginGroup, "{"));
                    i++;
                    break;
                case '}':
                    FlushText();
                    tokens.Add(new TexToken(TexTokenKind.EndGroup, "}"));
                    i++;
                    break;
                case '$':
                    FlushText();
                    bool display = i + 1 < source.Length && source[i + 1] == '$';
                    tokens.Add(new TexToken(TexTokenKind.MathShift, display ? "$$" : "$"));
                    i += display ? 2 : 1;
                    break;
                case '&':
                    FlushText();
                    tokens.Add(new TexToken(TexTokenKind.AlignTab, "&"));
                    i++;
                    break;
                case '#':
                    FlushText();
                    i++;
                    if (i < source.Length && char.IsAsciiDigit(source[i]))
                    {
                        tokens.Add(new TexToken(TexTokenKind.Parameter, source[i].ToString()));
                        i++;
                    }
                    else
                    {
                        // A # without a digit still gives a Parameter token, with an empty value.
                        tokens.Add(new TexToken(TexTokenKind.Parameter, string.Empty));
                    }
                    break;
                case '~':
                    FlushText();
                    tokens.Add(new TexToken(TexTokenKind.ActiveTilde, "~"));
                    i++;
                    break;
                case '\r':
                case '\n':
                    // All whitespace up to the next content belongs to one ParBreak, so three
                    // empty lines give a single token.
                    if (IsBlankLine(source, i))
                    {
                        FlushText();
                        // Alle folgenden Leerzeilen gehoeren zum selben Absatzende.
                        while (i < source.Length && source[i] is ' ' or '\t' or '\r' or '\n') i++;
                        tokens.Add(new TexToken(TexTokenKind.ParBreak, string.Empty));
                    }
                    else
                    {
                        SkipLineBreak(source, ref i);
                        while (i < source.Length && source[i] is ' ' or '\t') i++;
                        // Trailing spaces before the break stay in the buffer, so a line ending in
                        // a space gives two spaces before the next line.
                        text.Append(' ');
                    }
                    break;
                default:
                    text.Append(c);
                    i++;
                    break;
            }
        }
        FlushText();
        return tokens;
    }

    /// <summary>Ob an <paramref name="i"/> ein Zeilenumbruch steht, dem (nach Leerraum) ein weiterer folgt.</summary>
    private static bool IsBlankLine(string source, int i)
    {
        int j = i;
        // For a line break, two spaces and another line break, this skips the first break and the
        // spaces and finds the second.
        SkipLineBreak(source, ref j);
        while (j < source.Length && source[j] is ' ' or '\t') j++;
        return j < source.Length && source[j] is '\r' or '\n';
    }

    private static void SkipLineBreak(string source, ref int i)
    {
        // \r\n, a lone \r or a lone \n each count as one line break.
        if (i < source.Length && source[i] == '\r') i++;
        if (i < source.Length && source[i] == '\n') i++;
    }
}

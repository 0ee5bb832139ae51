/*
 * Splits a text into highlight tokens for a few languages, each token being a start index, a
 * length and a kind within the original string. Tokenize picks one hand-written scanner per
 * language, and LanguageForExtension maps a file name's extension to such a language by comparing
 * it against strings from StringTable. Every scanner walks the text once with an index that only
 * moves forward, appending a token for each construct it recognises and stepping over all other
 * characters without a token. The C# scanner calls itself on the text of interpolation holes and
 * shifts the resulting indexes back into the outer string. The keyword set it uses is a static
 * read-only field built once.
 */
namespace AlnoTo.Text.PlainText;

using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;

public static class SyntaxHighlighter
{
     /// <summary>
     /// Returns an empty array for null or empty text and for any language without an arm in the
     /// switch. HTML goes through the same scanner as XML, so both get only comment, tag-name,
     /// attribute-name and quoted-value tokens.
     /// </summary>
     public static IReadOnlyList<SyntaxToken> Tokenize(string text, SyntaxLanguage language)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<SyntaxToken>();
        }

        return language switch
        {
            SyntaxLanguage.Json => tokenizeJson(text),
            SyntaxLanguage.Xml => tokenizeXml(text),
            SyntaxLanguage.Css => tokenizeCss(text),
            SyntaxLanguage.Markdown => tokenizeMarkdown(text),
            SyntaxLanguage.CSharp => tokenizeCsharp(text),
            SyntaxLanguage.Html => tokenizeXml(text),
            _ => Array.Empty<SyntaxToken>()
        };
    }

    /// <summary>
    /// Compares only the text after the last '.', lower-cased with the invariant culture, so for
    /// "x.y.z" only "z" is checked. A pfadOderName without any '.' returns null, as does an
    /// extension that matches no StringTable entry.
    /// </summary>
    public static SyntaxLanguage? LanguageForExtension(string? pfadOderName)
    {
        if (string.IsNullOrEmpty(pfadOderName))
        {
            return null;
        }

        // The search covers the whole string, so when only a directory part holds a '.', the
        // extension is taken to include the '/' and the rest of the path.
        int idx = pfadOderName.LastIndexOf('.');
        if (idx < 0)
        {
            return null;
        }

        string ext = pfadOderName.Substring(idx + 1).ToLowerInvariant();
        // The compared values come from method calls, not constants, so each arm is a when guard
        // on a discard. Arms are tried top to bottom and the first match wins.
        return ext switch
        {
            _ when ext == StringTable.CachedText056() => SyntaxLanguage.Json,
            _ when ext == StringTable.CachedText058() || ext == StringTable.CachedText059()
                || ext == StringTable.CachedText060() => SyntaxLanguage.Xml,
            _ when ext == StringTable.CachedText061() => SyntaxLanguage.Css,
            _ when ext == StringTable.CachedText064() || ext == StringTable.CachedText066() => SyntaxLanguage.Markdown,
            _ when ext == StringTable.CachedText065() => SyntaxLanguage.CSharp,
            _ when ext == StringTable.CachedText057() || ext == StringTable.CachedText062()
                || ext == StringTable.CachedText063() || ext == StringTable.CachedText067() => SyntaxLanguage.Html,
            _ => null
        };
    }

    private static List<SyntaxToken> tokenizeJson(string text)
    {
        List<SyntaxToken> tokens = new List<SyntaxToken>();
        int len = text.Length;
        int i = 0;

        while (i < len)
        {
            char c = text[i];

            // String
            if (c == '"')
            {
                // A backslash skips the next character, so an escaped quote doesn't end the
                // string. The token includes both quotes, and an unterminated string runs to the
                // end of the text.
                int start = i;
                i++;
                while (i < len)
                {
                    if (text[i] == '\\' && i + 1 < len) { i += 2; continue; }
                    if (text[i] == '"') { i++; break; }
                    i++;
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.String));
                continue;
            }

            // Number
            if (char.IsDigit(c) || (c == '-' && i + 1 < len && char.IsDigit(text[i + 1])))
            {
                // A '-' counts only when a digit follows it. The fraction is taken only if a digit
                // follows '.', and the exponent only if a digit follows 'e' and its optional sign.
                // For example, "-1.5e+3" gives one Number token of length 7, while "1e" gives "1"
                // alone and leaves 'e' to the letter branch.
                int start = i;
                if (c == '-') { i++; }
                while (i < len && char.IsDigit(text[i])) { i++; }
                if (i < len && text[i] == '.' && i + 1 < len && char.IsDigit(text[i + 1]))
                {
                    i++;
                    while (i < len && char.IsDigit(text[i])) { i++; }
                }
                if (i < len && (text[i] == 'e' || text[i] == 'E'))
                {
                    int j = i + 1;
                    if (j < len && (text[j] == '+' || text[j] == '-')) { j++; }
                    if (j < len && char.IsDigit(text[j]))
                    {
                        i = j;
                        while (i < len && char.IsDigit(text[i])) { i++; }
                    }
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Number));
                continue;
            }

            // Boolean / null keywords
            if (char.IsLetter(c))
            {
                int start = i;
                // The whole run of letters is consumed even when it is not a keyword, so other
                // words produce no token. Only the three StringTable words become Keyword tokens.
                while (i < len && char.IsLetter(text[i])) { i++; }
                string word = text.Substring(start, i - start);
                if (word == StringTable.CachedText068() || word == StringTable.CachedText069() || word == StringTable.CachedText070())
                {
                    tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Keyword));
                }
                continue;
            }

            // Punctuation
            if (c == ',' || c == ':' || c == '[' || c == ']' || c == '{' || c == '}')
            {
                tokens.Add(new SyntaxToken(i, 1, SyntaxTokenKind.Punctuation));
                i++;
                continue;
            }

            // Whitespace and any other unmatched character are skipped without a token.
            i++;
        }

        return tokens;
    }

    private static List<SyntaxToken> tokenizeXml(string text)
    {
        List<SyntaxToken> tokens = new List<SyntaxToken>();
        int len = text.Length;
        int i = 0;

        while (i < len)
        {
            // Comment
            if (text[i] == '<' && i + 3 < len && text[i + 1] == '!' && text[i + 2] == '-' && text[i + 3] == '-')
            {
                int start = i;
                // The opening check needs all four marker characters present. The closing marker
                // from StringTable is searched from just after the opener and skipped by three
                // characters, and an unclosed comment runs to the end of the text.
                int end = text.IndexOf(StringTable.CachedText071(), i + 4, StringComparison.Ordinal);
                i = end < 0 ? len : end + 3;
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Comment));
                continue;
            }

            // Tag
            if (text[i] == '<')
            {
                // Every other '<' is handed to tagizeXml, which returns the index just past the
                // tag.
                i = tagizeXml(text, i, tokens);
                continue;
            }

            // Text between tags gets no token.
            i++;
        }

        return tokens;
    }

    /// <summary>
    /// Scans one tag from its '&lt;' and returns the index just past its closing '&gt;', or the
    /// text length when there is none. The '&lt;', '/', '=' and '&gt;' characters themselves get no
    /// token.
    /// </summary>
    private static int tagizeXml(string text, int start, List<SyntaxToken> tokens)
    {
        int len = text.Length;
        int i = start + 1;

        // Closing tag slash
        if (i < len && text[i] == '/')
        {
            // The slash of a closing tag is skipped so the name after it is still found.
            i++;
        }

        // Tag name
        int nameStart = i;
        while (i < len && isXmlNameChar(text[i]))
        {
            i++;
        }
        // When no name characters follow '<', no name token is added, but the rest of the tag is
        // still read by the attribute loop.
        if (i > nameStart)
        {
            tokens.Add(new SyntaxToken(nameStart, i - nameStart, SyntaxTokenKind.Identifier));
        }

        // Attributes
        while (i < len && text[i] != '>')
        {
            // Skip whitespace
            while (i < len && char.IsWhiteSpace(text[i])) { i++; }
            if (i >= len || text[i] == '>') { break; }
            // A '/', such as the one in a self-closing tag, is skipped so the loop reaches the '>'
            // after it.
            if (text[i] == '/') { i++; continue; }

            // Attribute name
            int attrStart = i;
            // An attribute name runs until '=', '>' or whitespace. Each pass of the outer loop
            // either consumes at least one character or stops at '>', so the loop always ends.
            while (i < len && text[i] != '=' && text[i] != '>' && !char.IsWhiteSpace(text[i]))
            {
                i++;
            }
            if (i > attrStart)
            {
                tokens.Add(new SyntaxToken(attrStart, i - attrStart, SyntaxTokenKind.Identifier));
            }

            // Equals
            while (i < len && char.IsWhiteSpace(text[i])) { i++; }
            if (i < len && text[i] == '=')
            {
                i++;
                while (i < len && char.IsWhiteSpace(text[i])) { i++; }
                // Attribute value
                if (i < len && (text[i] == '"' || text[i] == '\''))
                {
                    // The value token includes both quotes. A '>' inside the quotes does not end
                    // the tag, and an unclosed value runs to the end of the text.
                    char quote = text[i];
                    int valStart = i;
                    i++;
                    while (i < len && text[i] != quote) { i++; }
                    if (i < len) { i++; }
                    tokens.Add(new SyntaxToken(valStart, i - valStart, SyntaxTokenKind.String));
                }
            }
        }

        // Consume the closing '>' so the caller resumes after the tag.
        if (i < len && text[i] == '>')
        {
            i++;
        }

        return i;
    }

    /// <summary>
    /// Letters, digits, '-', '.', ':' and '_' are allowed, so a prefixed name such as "a:b" stays
    /// one token.
    /// </summary>
    private static bool isXmlNameChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == ':' || c == '_';
    }

    private static List<SyntaxToken> tokenizeCss(string text)
    {
        List<SyntaxToken> tokens = new List<SyntaxToken>();
        int len = text.Length;
        int i = 0;

        while (i < len)
        {
            char c = text[i];

            // Comment
            if (c == '/' && i + 1 < len && text[i + 1] == '*')
            {
                int start = i;
                // The closing marker comes from StringTable and is skipped by two characters. An
                // unclosed comment runs to the end of the text.
                int end = text.IndexOf(StringTable.CachedText072(), i + 2, StringComparison.Ordinal);
                i = end < 0 ? len : end + 2;
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Comment));
                continue;
            }

            // String
            if (c == '"' || c == '\'')
            {
                // Either quote style opens a string that only the same quote closes. A backslash
                // skips the next character.
                char quote = c;
                int start = i;
                i++;
                while (i < len)
                {
                    if (text[i] == '\\' && i + 1 < len) { i += 2; continue; }
                    if (text[i] == quote) { i++; break; }
                    i++;
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.String));
                continue;
            }

            // Number
            if (char.IsDigit(c) || (c == '-' && i + 1 < len && char.IsDigit(text[i + 1])))
            {
                // This branch is checked before the identifier branch, so "-5" is a Number while
                // "-webkit" falls through to an identifier. There is no exponent, and units are
                // left to the identifier branch: "10px" gives Number "10" followed by Identifier
                // "px".
                int start = i;
                if (c == '-') { i++; }
                while (i < len && char.IsDigit(text[i])) { i++; }
                if (i < len && text[i] == '.' && i + 1 < len && char.IsDigit(text[i + 1]))
                {
                    i++;
                    while (i < len && char.IsDigit(text[i])) { i++; }
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Number));
                continue;
            }

            // Punctuation
            if (c == '{' || c == '}' || c == ':' || c == ';' || c == '(' || c == ')' || c == ',' ||
                c == '[' || c == ']')
            {
                tokens.Add(new SyntaxToken(i, 1, SyntaxTokenKind.Punctuation));
                i++;
                continue;
            }

            // Property name (letters, hyphens, digits)
            if (char.IsLetter(c) || c == '-' || c == '.' || c == '#' || c == '@' || c == '_' || c == '%' || c == '$')
            {
                // Start characters include '.', '#', '@' and '%', so "#id" or ".cls" is one token.
                // Continuation is limited to letters, digits, '-' and '_', so "a.b" splits into
                // "a" and ".b", and the '%' in "50%" becomes a one-character Identifier.
                int start = i;
                i++;
                while (i < len && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_'))
                {
                    i++;
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Identifier));
                continue;
            }

            i++;
        }

        return tokens;
    }

    private static List<SyntaxToken> tokenizeMarkdown(string text)
    {
        List<SyntaxToken> tokens = new List<SyntaxToken>();
        int len = text.Length;
        int i = 0;
        // True while the scan is at the first character of a line. Fences and headings are
        // recognised only there, and any character other than a line break clears it, so an
        // indented '#' or fence is not matched.
        bool lineStart = true;

        while (i < len)
        {
            // Fenced code block
            if (lineStart && i + 2 < len && text[i] == '`' && text[i + 1] == '`' && text[i + 2] == '`')
            {
                // The token runs from the opening fence through the end of the closing fence's
                // line, with the InlineCode kind. For example, "```\nx\n```\ny" gives content
                // start 4, closing fence at 6 and end 10. Without a closing fence, or with no line
                // break after the opening one, the token runs to the end of the text.
                int start = i;
                int lineEnd = text.IndexOf('\n', i);
                int contentStart = lineEnd < 0 ? len : lineEnd + 1;
                int codeEnd = findMarkdownCodeBlockEnd(text, contentStart);
                int end = codeEnd < 0 ? len : skipToNextLine(text, codeEnd);
                tokens.Add(new SyntaxToken(start, end - start, SyntaxTokenKind.InlineCode));
                i = end;
                lineStart = true;
                continue;
            }

            // Heading (#)
            if (lineStart && text[i] == '#')
            {
                // One to six '#' followed by a space make a heading that ends before the line
                // break. i is left on the '\n', whose own branch then sets lineStart again. Seven
                // or more '#', or no space, fall through as ordinary text.
                int headingStart = i;
                int hashCount = 0;
                int j = i;
                while (j < len && text[j] == '#') { j++; hashCount++; }
                if (hashCount <= 6 && j < len && text[j] == ' ')
                {
                    int end = text.IndexOf('\n', j);
                    int headingEnd = end < 0 ? len : end;
                    tokens.Add(new SyntaxToken(headingStart, headingEnd - headingStart, SyntaxTokenKind.Heading));
                    i = headingEnd;
                    continue;
                }
            }

            // Inline code (`)
            if (text[i] == '`')
            {
                // A single backtick pairs with the next backtick on the same line. With no partner
                // before the line break, it is plain text.
                int codeLineEnd = text.IndexOf('\n', i + 1);
                int codeLimit = codeLineEnd < 0 ? len : codeLineEnd;
                int codeEnd = text.IndexOf('`', i + 1);
                if (codeEnd >= 0 && codeEnd < codeLimit)
                {
                    tokens.Add(new SyntaxToken(i, codeEnd - i + 1, SyntaxTokenKind.InlineCode));
                    i = codeEnd + 1;
                    lineStart = false;
                    continue;
                }
            }

            // Bold (** or __)
            if (i + 1 < len && (text[i] == '*' || text[i] == '_'))
            {
                // Only doubled '*' or '_' are handled. The closer is the same pair, searched from
                // after the opener, and it must lie on the same line with at least one character
                // between. For example, "**a**" at 0 gives end 3 and a token of length 5. Single
                // markers get no token.
                if (text[i + 1] == text[i])
                {
                    // Bold
                    string closer = new string(text[i], 2);
                    int emLineEnd = text.IndexOf('\n', i + 2);
                    int emLimit = emLineEnd < 0 ? len : emLineEnd;
                    int end = text.IndexOf(closer, i + 2, StringComparison.Ordinal);
                    if (end > i + 2 && end < emLimit)
                    {
                        tokens.Add(new SyntaxToken(i, end + 2 - i, SyntaxTokenKind.Emphasis));
                        i = end + 2;
                        lineStart = false;
                        continue;
                    }
                }
            }

            // Line break
            if (text[i] == '\n')
            {
                lineStart = true;
                i++;
                continue;
            }

            // Any other character is plain text and ends the line start.
            lineStart = false;
            i++;
        }

        return tokens;
    }

    /// <summary>
    /// Checks only the first three characters of each line from start onward. Returns the index of
    /// the first line that begins with three backticks, or -1 when none does; the caller then
    /// extends the block to the end of that line.
    /// </summary>
    private static int findMarkdownCodeBlockEnd(string text, int start)
    {
        int len = text.Length;
        int i = start;
        while (i < len)
        {
            int lineStart = i;
            // Found closing fence
            if (i + 2 < len && text[i] == '`' && text[i + 1] == '`' && text[i + 2] == '`')
            {
                return lineStart;
            }
            // Jump to the next line start. A last line with no '\n' ends the scan.
            int lineEnd = text.IndexOf('\n', i);
            i = lineEnd < 0 ? len : lineEnd + 1;
        }
        return -1;
    }

    /// <summary>
    /// Returns the index just after the next line break at or after pos, or the text length when
    /// there is none.
    /// </summary>
    private static int skipToNextLine(string text, int pos)
    {
        int next = text.IndexOf('\n', pos);
        return next >= 0 ? next + 1 : text.Length;
    }

    /// <summary>
    /// A character counts as punctuation when it occurs in the StringTable string.
    /// </summary>
    private static bool isCsharpPunctuation(char c)
    {
        return StringTable.CachedText073().IndexOf(c) >= 0;
    }

    private static List<SyntaxToken> tokenizeCsharp(string text)
    {
        List<SyntaxToken> tokens = new List<SyntaxToken>();
        int len = text.Length;
        int i = 0;

        while (i < len)
        {
            char c = text[i];

            // Comment: //
            if (c == '/' && i + 1 < len && text[i + 1] == '/')
            {
                // A line comment stops before its '\n', which is then skipped as whitespace. One
                // without a line break runs to the end of the text.
                int start = i;
                int end = text.IndexOf('\n', i);
                i = end < 0 ? len : end;
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Comment));
                continue;
            }

            // Comment: /*
            if (c == '/' && i + 1 < len && text[i + 1] == '*')
            {
                int start = i;
                // Uses the same StringTable closing marker as the CSS scanner, skipped by two
                // characters. An unclosed comment runs to the end of the text.
                int end = text.IndexOf(StringTable.CachedText072(), i + 2, StringComparison.Ordinal);
                i = end < 0 ? len : end + 2;
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Comment));
                continue;
            }

            // Verbatim / interpolated string prefixes: $@, @$, $@"..", @"..", $"..", ""..""
            if (c == '"' || c == '$' || c == '@')
            {
                // When no quote follows the '$' and '@' run, only this one character is skipped.
                // So in "@name", the word after '@' is read as an ordinary identifier or keyword
                // on the next pass.
                if (tryReadCsharpStringPrefix(text, i,
                    out int prefixLen, out int dollarCount, out bool isVerbatim,
                    out int contentQuotes))
                {
                    i = tokenizeCsharpStringWithPrefix(text, i, prefixLen, dollarCount,
                        isVerbatim, contentQuotes, tokens);
                    continue;
                }
                i++;
                continue;
            }

            // Char literal
            if (c == '\'')
            {
                // A char literal is marked String. A backslash skips the next character, and with
                // no closing quote the token runs to the end of the text.
                int start = i;
                i++;
                while (i < len)
                {
                    if (text[i] == '\\' && i + 1 < len) { i += 2; continue; }
                    if (text[i] == '\'') { i++; break; }
                    i++;
                }
                tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.String));
                continue;
            }

            // Number
            if (char.IsDigit(c) || (c == '.' && i + 1 < len && char.IsDigit(text[i + 1])))
            {
                // Reached for a digit, or for a '.' directly followed by a digit, so ".5" is one
                // number.
                i = tokenizeCsharpNumber(text, i, tokens);
                continue;
            }

            // Identifier / keyword
            if (char.IsLetter(c) || c == '_')
            {
                // Keyword matching against csharpKeywords is ordinal and case-sensitive. Every
                // other word becomes an Identifier.
                int start = i;
                i++;
                while (i < len && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) { i++; }
                string word = text.Substring(start, i - start);
                tokens.Add(new SyntaxToken(start, i - start,
                    csharpKeywords.Contains(word) ? SyntaxTokenKind.Keyword : SyntaxTokenKind.Identifier));
                continue;
            }

            // Punctuation
            if (isCsharpPunctuation(c))
            {
                // Each punctuation character is its own token, so a two-character operator gives
                // two tokens.
                tokens.Add(new SyntaxToken(i, 1, SyntaxTokenKind.Punctuation));
                i++;
                continue;
            }

            // Whitespace and characters not in the punctuation string get no token.
            i++;
        }

        return tokens;
    }

    /// <summary>
    /// Reads the leading interpolation dollars and verbatim '@' prefixes of a C# string token.
    /// Returns false when there is no actual string start at i.
    /// </summary>
    private static bool tryReadCsharpStringPrefix(string text, int i,
        out int prefixLen, out int dollarCount, out bool isVerbatim, out int contentQuotes)
    {
        int len = text.Length;
        int j = i;
        dollarCount = 0;
        isVerbatim = false;
        // Accepts a '$' run followed by '@', or '@' followed by a '$' run. When dollars came
        // first, a second '$' run after '@' is not read.
        while (j < len && text[j] == '$') { dollarCount++; j++; }
        if (j < len && text[j] == '@')
        {
            isVerbatim = true;
            j++;
        }
        if (dollarCount == 0)
        {
            while (j < len && text[j] == '$') { dollarCount++; j++; }
        }
        int quoteStart = j;
        while (j < len && text[j] == '"') { j++; }
        // quoteCount covers the whole run of quotes after the prefix.
        int quoteCount = j - quoteStart;
        if (quoteCount == 0)
        {
            prefixLen = 0;
            contentQuotes = 0;
            return false;
        }
        int cq;
        // Three or more quotes open a raw string whose closer is a run of the same length, and the
        // whole run belongs to the prefix. For example, two '$' followed by three quotes give
        // dollarCount 2, contentQuotes 3 and prefixLen 5.
        if (quoteCount >= 3)
        {
            cq = quoteCount;
        }
        else
        {
            // One or two quotes mean an ordinary string, and only the first quote joins the
            // prefix. For an empty literal, the second quote is therefore found as the closer;
            // '$@' plus one quote gives prefixLen 3.
            cq = 1;
            j = quoteStart + 1;
        }
        prefixLen = j - i;
        contentQuotes = cq;
        return true;
    }

    /// <summary>
    /// Chooses a scanner from what the prefix read. Raw strings are chosen by quote count alone,
    /// whatever isVerbatim says. Plain and verbatim strings become one String token from the prefix
    /// start, and interpolated ones are split around their holes. Every path returns the index just
    /// past the literal.
    /// </summary>
    private static int tokenizeCsharpStringWithPrefix(string text, int prefixStart,
        int prefixLen, int dollarCount, bool isVerbatim, int contentQuotes,
        List<SyntaxToken> tokens)
    {
        int openQuotesPos = prefixStart + prefixLen;
        if (contentQuotes >= 3)
        {
            return tokenizeCsharpTripleString(text, prefixStart, openQuotesPos,
                dollarCount, contentQuotes, tokens);
        }
        if (dollarCount == 0)
        {
            int end = findCsharpStringEnd(text, openQuotesPos, isVerbatim);
            tokens.Add(new SyntaxToken(prefixStart, end - prefixStart, SyntaxTokenKind.String));
            return end;
        }
        return tokenizeCsharpInterpolated(text, prefixStart, openQuotesPos, isVerbatim, tokens);
    }

    /// <summary>
    /// Starts just after the opening quote. Regular strings skip any backslash pair; verbatim
    /// strings ignore backslashes and treat a doubled quote as content. Returns the index past the
    /// closing quote, or the text length when the string is never closed. A line break does not end
    /// the search.
    /// </summary>
    private static int findCsharpStringEnd(string text, int i, bool isVerbatim)
    {
        int len = text.Length;
        while (i < len)
        {
            if (!isVerbatim && text[i] == '\\' && i + 1 < len) { i += 2; continue; }
            if (text[i] == '"')
            {
                if (isVerbatim && i + 1 < len && text[i + 1] == '"') { i += 2; continue; }
                return i + 1;
            }
            i++;
        }
        return len;
    }

    /// <summary>
    /// Tokenizes an interpolated C# string. Returns the index past its
    /// closing quote. Emits String tokens for the text portions and delegates each
    /// interpolation hole to the regular C# tokenizer.
    /// </summary>
    private static int tokenizeCsharpInterpolated(string text, int prefixStart, int i,
        bool isVerbatim, List<SyntaxToken> tokens)
    {
        int len = text.Length;
        // The first segment starts at the prefix, so the '$', any '@' and the opening quote belong
        // to the first String token.
        int segStart = prefixStart;
        while (i < len)
        {
            char c = text[i];
            // These escape checks must come before the closing-quote test, so that an escaped or
            // doubled quote doesn't end the string.
            if (!isVerbatim && c == '\\' && i + 1 < len) { i += 2; continue; }
            if (isVerbatim && c == '"' && i + 1 < len && text[i + 1] == '"') { i += 2; continue; }
            if (c == '"')
            {
                i++;
                tokens.Add(new SyntaxToken(segStart, i - segStart, SyntaxTokenKind.String));
                return i;
            }
            // Doubled braces are literal text and stay inside the current segment.
            if (c == '{' && i + 1 < len && text[i + 1] == '{') { i += 2; continue; }
            if (c == '}' && i + 1 < len && text[i + 1] == '}') { i += 2; continue; }
            if (c != '{') { i++; continue; }

            // Interpolation hole starts here.
            tokens.Add(new SyntaxToken(segStart, i - segStart, SyntaxTokenKind.String));
            // The '{' is left out of both the segment before it and the hole's tokens. The hole
            // text is scanned on its own as C#, and each inner index is shifted by holeStart: an
            // inner token at 0 in a hole starting at 12 is stored at 12.
            int holeStart = i + 1;
            int holeEnd = findInterpolationHoleEnd(text, holeStart);
            // An empty hole adds no tokens.
            if (holeEnd > holeStart)
            {
                string inner = text.Substring(holeStart, holeEnd - holeStart);
                foreach (SyntaxToken innerToken in tokenizeCsharp(inner))
                {
                    tokens.Add(new SyntaxToken(
                        innerToken.Index + holeStart, innerToken.Length, innerToken.Kind));
                }
            }
            // Resume after the matching '}', which gets no token. An unclosed hole moves i to the
            // text length, so no further segment is emitted.
            i = holeEnd < len ? holeEnd + 1 : len;
            segStart = i;
        }
        // Only reached when no closing quote was found; the rest of the text becomes one String
        // token.
        if (segStart < len)
        {
            tokens.Add(new SyntaxToken(segStart, len - segStart, SyntaxTokenKind.String));
        }
        return len;
    }

    /// <summary>
    /// Starts just after a hole's '{' with depth 1 and returns the index of the '}' that brings
    /// depth to zero, or the text length when none does. Quoted text inside the hole is skipped
    /// with backslash escapes, so a '}' written inside a string operand is passed over and the
    /// hole's own '}' is returned.
    /// </summary>
    private static int findInterpolationHoleEnd(string text, int start)
    {
        int len = text.Length;
        int depth = 1;
        int i = start;
        while (i < len)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                char quote = c;
                i++;
                while (i < len)
                {
                    if (text[i] == '\\' && i + 1 < len) { i += 2; continue; }
                    if (text[i] == quote) { i++; break; }
                    i++;
                }
                continue;
            }
            if (c == '{')
            {
                depth++;
                i++;
                continue;
            }
            if (c == '}')
            {
                depth--;
                if (depth == 0) { return i; }
                i++;
                continue;
            }
            i++;
        }
        return len;
    }

    private static int tokenizeCsharpTripleString(string text, int prefixStart, int start,
        int dollarCount, int contentQuotes, List<SyntaxToken> tokens)
    {
        int len = text.Length;
        // The first run of contentQuotes quotes after the content start closes the literal.
        // contentEnd is where that run begins and end is just past it; both are the text length
        // when there is no closer.
        string closer = new string('"', contentQuotes);
        int closeIdx = text.IndexOf(closer, start, StringComparison.Ordinal);
        int contentEnd = closeIdx < 0 ? len : closeIdx;
        int end = closeIdx < 0 ? len : closeIdx + contentQuotes;

        // Without a '$', the whole raw literal, prefix and quotes included, is one String token.
        if (dollarCount == 0)
        {
            tokens.Add(new SyntaxToken(prefixStart, end - prefixStart, SyntaxTokenKind.String));
            return end;
        }

        // A hole opens with exactly dollarCount braces and closes with the same number of '}';
        // shorter runs are literal text. With dollarCount 2 and three '{' in a row, the first
        // position is followed by another '{' and is passed over, so the hole starts one later and
        // the extra brace stays literal.
        string openCloser = new string('{', dollarCount);
        string closeCloser = new string('}', dollarCount);
        int j = start;
        int hs = prefixStart;
        while (j < contentEnd)
        {
            // A run of `dollarCount` '{' that is not followed by another '{' starts a hole.
            if (j + dollarCount <= contentEnd
                && string.CompareOrdinal(text, j, openCloser, 0, dollarCount) == 0
                && !(j + dollarCount < contentEnd && text[j + dollarCount] == '{'))
            {
                // Emits the text since the previous hole. The first run of closing braces then
                // ends the hole, with no nesting count, and a closer that is missing or lies past
                // contentEnd is clamped to contentEnd.
                tokens.Add(new SyntaxToken(hs, j - hs, SyntaxTokenKind.String));
                int holeStart = j + dollarCount;
                int holeEnd = text.IndexOf(closeCloser, holeStart, StringComparison.Ordinal);
                int holeLimit = holeEnd < 0 || holeEnd > contentEnd ? contentEnd : holeEnd;
                if (holeLimit > holeStart)
                {
                    string inner = text.Substring(holeStart, holeLimit - holeStart);
                    foreach (SyntaxToken innerToken in tokenizeCsharp(inner))
                    {
                        tokens.Add(new SyntaxToken(
                            innerToken.Index + holeStart, innerToken.Length, innerToken.Kind));
                    }
                }
                // Skip past the closing braces. Neither brace run is inside any token.
                j = holeEnd < 0 || holeEnd > contentEnd ? contentEnd : holeEnd + dollarCount;
                hs = j;
                continue;
            }
            j++;
        }
        // The last segment runs through the closing quotes, so they are part of the final String
        // token.
        if (hs < end)
        {
            tokens.Add(new SyntaxToken(hs, end - hs, SyntaxTokenKind.String));
        }
        return end;
    }

    /// <summary>
    /// Called with i on a digit, or on a '.' that a digit follows. Returns the index after the
    /// number and any suffix.
    /// </summary>
    private static int tokenizeCsharpNumber(string text, int i, List<SyntaxToken> tokens)
    {
        int len = text.Length;
        int start = i;

        // Hex literal: 0x1A2F
        if (text[i] == '0' && i + 1 < len && (text[i + 1] == 'x' || text[i + 1] == 'X'))
        {
            // Hex digits in either case and '_' separators are accepted, so "0xFF_FF" gives one
            // token of length 7.
            i += 2;
            while (i < len && (System.Uri.IsHexDigit(text[i]) || text[i] == '_')) { i++; }
        }
        // Binary literal: 0b1010
        else if (text[i] == '0' && i + 1 < len && (text[i + 1] == 'b' || text[i + 1] == 'B'))
        {
            i += 2;
            while (i < len && (text[i] == '0' || text[i] == '1' || text[i] == '_')) { i++; }
        }
        else
        {
            // The integer and fraction parts accept '_', but the exponent digits do not:
            // "1_000.25e-3" is 5 + 3 + 3 = 11 characters. For ".5", this loop reads nothing and
            // the fraction branch takes ".5".
            while (i < len && (char.IsDigit(text[i]) || text[i] == '_')) { i++; }
            if (i < len && text[i] == '.' && i + 1 < len && char.IsDigit(text[i + 1]))
            {
                i++;
                while (i < len && (char.IsDigit(text[i]) || text[i] == '_')) { i++; }
            }
            if (i < len && (text[i] == 'e' || text[i] == 'E'))
            {
                int j = i + 1;
                if (j < len && (text[j] == '+' || text[j] == '-')) { j++; }
                if (j < len && char.IsDigit(text[j]))
                {
                    i = j;
                    while (i < len && char.IsDigit(text[i])) { i++; }
                }
            }
        }
        // Any trailing run of characters from the StringTable suffix string joins the token.
        while (i < len && StringTable.CachedText074().IndexOf(text[i]) >= 0) { i++; }

        tokens.Add(new SyntaxToken(start, i - start, SyntaxTokenKind.Number));
        return i;
    }

    /// <summary>
    /// Ordinal, so lookups are case-sensitive. Its entries include the three StringTable words that
    /// the JSON scanner marks as keywords. It is built once by the static initializer and
    /// afterwards only read, by tokenizeCsharp.
    /// </summary>
    private static readonly HashSet<string> csharpKeywords = new HashSet<string>(StringComparer.Ordinal)
    {
        StringTable.CachedText075(), StringTable.CachedText076(), StringTable.CachedText077(), StringTable.CachedText078(),
        StringTable.CachedText079(), StringTable.CachedText080(), StringTable.CachedText081(), StringTable.CachedText082(),
        StringTable.CachedText083(), StringTable.CachedText084(), StringTable.CachedText085(), StringTable.CachedText086(),
        StringTable.CachedText087(), StringTable.CachedText088(), StringTable.CachedText089(), StringTable.CachedText090(),
        StringTable.CachedText091(), StringTable.CachedText092(), StringTable.CachedText093(), StringTable.CachedText094(),
        StringTable.CachedText095(), StringTable.CachedText096(), StringTable.CachedText097(), StringTable.CachedText098(),
        StringTable.CachedText099(), StringTable.CachedText100(), StringTable.CachedText069(), StringTable.CachedText101(),
        StringTable.CachedText102(), StringTable.CachedText103(), StringTable.CachedText104(), StringTable.CachedText105(),
        StringTable.CachedText106(), StringTable.CachedText107(), StringTable.CachedText108(), StringTable.CachedText109(),
        StringTable.CachedText110(), StringTable.CachedText111(), StringTable.CachedText112(), StringTable.CachedText113(),
        StringTable.CachedText114(), StringTable.CachedText115(), StringTable.CachedText116(), StringTable.CachedText117(),
        StringTable.CachedText118(), StringTable.CachedText119(), StringTable.CachedText120(), StringTable.CachedText121(),
        StringTable.CachedText122(), StringTable.CachedText123(), StringTable.CachedText070(), StringTable.CachedText124(),
        StringTable.CachedText125(), StringTable.CachedText126(), StringTable.CachedText127(), StringTable.CachedText128(),
        StringTable.CachedText129(), StringTable.CachedText130(), StringTable.CachedText131(), StringTable.CachedText132(),
        StringTable.CachedText133(), StringTable.CachedText134(), StringTable.CachedText135(), StringTable.CachedText136(),
        StringTable.CachedText137(), StringTable.CachedText138(), StringTable.CachedText139(), StringTable.CachedText140(),
        StringTable.CachedText141(), StringTable.CachedText142(), StringTable.CachedText143(), StringTable.CachedText144(),
        StringTable.CachedText145(), StringTable.CachedText146(), StringTable.CachedText147(), StringTable.CachedText148(),
        StringTable.CachedText149(), StringTable.CachedText068(), StringTable.CachedText150(), StringTable.CachedText151(),
        StringTable.CachedText152(), StringTable.CachedText153(), StringTable.CachedText154(), StringTable.CachedText155(),
        StringTable.CachedText156(), StringTable.CachedText157(), StringTable.CachedText158(), StringTable.CachedText159(),
        StringTable.CachedText160(), StringTable.CachedText161(), StringTable.CachedText162(), StringTable.CachedText163(),
        StringTable.CachedText164(), StringTable.CachedText165(),
    };
}

namespace AlnoTo.Html;

/// <summary>
/// Name is empty for non-tag tokens, and Text is empty for tags. Attributes is never null: tokens
/// with no attributes share one empty array. Attributes keep document order and duplicates.
/// </summary>
internal readonly record struct HtmlToken(HtmlTokenKind Kind,
    string Name,
    string Text,
    IReadOnlyList<KeyValuePair<string, string>> Attributes,
    bool SelfClosing);

/// <summary>
/// Splits an HTML document into tokens. Tokenization follows the HTML
/// tokenizer text content states: character data (with character
/// references), tags (with attributes and self-closing syntax), comments,
/// declarations, and raw text spans (script, style, textarea, title).
/// All source offsets are absolute indices into the document text.
/// </summary>
internal sealed class HtmlTokenizer
{
    private readonly string _text;
    private int _position;
    /// <summary>
    /// Cache for LineOf: _lineScanLine is the 1-based line of _lineScanPosition. It holds 1 plus
    /// the number of '\n' before that offset.
    /// </summary>
    private int _lineScanPosition;
    private int _lineScanLine = 1;

    public HtmlTokenizer(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
    }

    /// <summary>
    /// Start offset of the most recently produced token.
    /// </summary>
    public int LastTokenStart { get; private set; }

    /// <summary>
    /// When set before <see cref="Next"/> is called, the next token is the
    /// raw text content of that element, up to its (case-insensitive) end tag.
    /// </summary>
    public string RawTextElement { get; set; }

    /// <summary>
    /// 1-based line of a character offset. Offsets must be non-decreasing
    /// across calls on one tokenizer; the line count is maintained
    /// incrementally so mapping every token stays linear.
    /// </summary>
    public int LineOf(int position)
    {
        position = Math.Clamp(position, 0, _text.Length);
        if (position < _lineScanPosition)
        {
            // Defensive: rescanning on an out-of-order offset stays correct.
            _lineScanPosition = 0;
            _lineScanLine = 1;
        }

        for (int i = _lineScanPosition; i < position; i++)
        {
            if (_text[i] == '\n')
            {
                _lineScanLine++;
            }
        }

        // Remembering the offset means the next call scans only the gap, so mapping tokens in
        // order stays linear overall.
        _lineScanPosition = position;
        return _lineScanLine;
    }

    /// <summary>
    /// The next token, in document order.
    /// </summary>
    public HtmlToken Next()
    {
        // This is set before the end check, so the EndOfFile token starts at the text length.
        // Calls after the end keep returning EndOfFile.
        LastTokenStart = _position;

        if (_position >= _text.Length)
        {
            return new HtmlToken(HtmlTokenKind.EndOfFile, string.Empty, string.Empty, NoAttributes, false);
        }

        // Raw mode is checked before '<'. A "<b>" inside script or style content therefore stays
        // text and never becomes a tag.
        string raw = RawTextElement;
        if (raw is not null)
        {
            return ReadRawText(raw);
        }

        if (_text[_position] == '<')
        {
            // A null result means the '<' starts no markup. ReadText then takes it as literal
            // text.
            HtmlToken? markup = TryReadMarkup();
            if (markup is { } token)
            {
                return token;
            }
        }

        return ReadText();
    }

    /// <summary>
    /// Reads a run of character data up to the next '&lt;'. Character
    /// references are decoded without the attribute-only legacy rule.
    /// </summary>
    private HtmlToken ReadText()
    {
        int start = _position;
        // The first character is consumed unconditionally. When called on a literal '<', the loop
        // alone would stop at once, and Next would return an empty token without advancing.
        _position++;
        while (_position < _text.Length && _text[_position] != '<')
        {
            _position++;
        }

        string run = _text[start.._position];
        return new HtmlToken(HtmlTokenKind.Text, string.Empty,
            HtmlEntities.Decode(run, isAttributeValue: false), NoAttributes, false);
    }

    /// <summary>
    /// Reads the content of a raw text element: every character up to the
    /// case-insensitive "&lt;/name" followed by whitespace, '/' or '>'.
    /// </summary>
    private HtmlToken ReadRawText(string element)
    {
        int start = _position;
        int end = -1;

        for (int i = _position; i < _text.Length;)
        {
            int open = _text.IndexOf("</", i, StringComparison.Ordinal);
            if (open < 0)
            {
                break;
            }

            int nameEnd = open + 2 + element.Length;
            // The name must be followed by '/', '>', whitespace or the end of the text. For
            // "script", "</scripts>" does not end the content, but "</SCRIPT >" does.
            bool matches = nameEnd <= _text.Length &&
                           string.Compare(_text, open + 2, element, 0, element.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
                           (nameEnd == _text.Length || _text[nameEnd] is '/' or '>' || char.IsWhiteSpace(_text[nameEnd]));
            if (matches)
            {
                end = open;
                break;
            }

            // Searching resumes just past "</", so a match starting inside a rejected candidate is
            // still found.
            i = open + 2;
        }

        if (end < 0)
        {
            // With no end tag, the content runs to the end of the document.
            end = _text.Length;
        }

        // The position stays on "</", so the next call reads the end tag as an ordinary EndTag
        // token.
        _position = end;
        string content = _text[start..end];

        // Only textarea and title decode character references; script and style content is
        // returned verbatim.
        if (HtmlTags.EscapableRawText.Contains(element))
        {
            content = HtmlEntities.Decode(content, isAttributeValue: false);
        }

        // Raw mode is cleared here, so it covers exactly one token, and the caller must set it
        // again for each element. Because it is cleared, the Next call below cannot re-enter raw
        // mode.
        RawTextElement = null;
        // Empty content, such as "<style></style>", yields the end tag token instead. Next also
        // resets LastTokenStart to the end tag.
        return content.Length > 0
            ? new HtmlToken(HtmlTokenKind.Text, string.Empty, content, NoAttributes, false)
            : Next();
    }

    /// <summary>
    /// Reads markup starting at '&lt;': an end tag, a comment, a declaration,
    /// or a start tag. Returns null if the '&lt;' is not the start of any of
    /// these (real browsers then treat it as literal text).
    /// </summary>
    private HtmlToken? TryReadMarkup()
    {
        // At the end of the text, '\0' fails every test below. A trailing "<" then becomes text.
        char next = _position + 1 < _text.Length ? _text[_position + 1] : '\0';

        if (next == '!')
        {
            return ReadDeclaration();
        }

        if (next == '?')
        {
            return ReadBogusComment(_position + 2);
        }

        if (next == '/')
        {
            // A "</" not followed by a letter, such as "</ >", "</3>" or a "</" at the very end,
            // becomes a bogus comment.
            if (_position + 2 >= _text.Length || !char.IsAsciiLetter(_text[_position + 2]))
            {
                return ReadBogusComment(_position + 2);
            }

            return ReadTag(isEnd: true);
        }

        if (!char.IsAsciiLetter(next))
        {
            return null;
        }

        return ReadTag(isEnd: false);
    }

    private HtmlToken ReadDeclaration()
    {
        // <!-- comment -->
        if (string.Compare(_text, _position, "<!--", 0, 4, StringComparison.Ordinal) == 0)
        {
            int commentStart = _position + 4;
            int commentEnd = _text.IndexOf("-->", commentStart, StringComparison.Ordinal);
            // An unterminated "<!--" swallows the rest of the document as the comment.
            if (commentEnd < 0)
            {
                _position = _text.Length;
                return Comment(_text[commentStart..]);
            }

            _position = commentEnd + 3;
            return Comment(_text[commentStart..commentEnd]);
        }

        // <!DOCTYPE ...>
        if (string.Compare(_text, _position + 2, "DOCTYPE", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
        {
            // 9 is the length of "<!DOCTYPE". The '>' search cannot stop inside that keyword, so
            // the doctype text starts right after it.
            int start = _position + 9;
            int end = _text.IndexOf('>', _position);
            end = end < 0 ? _text.Length : end;
            string doctype = _text[Math.Min(start, end)..end];
            _position = Math.Min(end + 1, _text.Length);
            return new HtmlToken(HtmlTokenKind.Doctype, string.Empty, doctype.Trim(), NoAttributes, false);
        }

        // <![CDATA[ ... ]]> and other bogus markup declarations.
        if (string.Compare(_text, _position + 2, "[CDATA[", 0, 7, StringComparison.Ordinal) == 0)
        {
            // 9 is the length of "<![CDATA[". CDATA sections come out as Comment tokens, not text.
            int start = _position + 9;
            int end = _text.IndexOf("]]>", start, StringComparison.Ordinal);
            end = end < 0 ? _text.Length : end;
            string data = _text[start..end];
            _position = Math.Min(end + 3, _text.Length);
            return Comment(data);
        }

        // Any other "<!..." up to the first '>' becomes a comment.
        return ReadBogusComment(_position + 2);
    }

    private HtmlToken ReadBogusComment(int start)
    {
        // start can be one past the end when "<?" or "</" closes the text. IndexOf throws for a
        // start beyond the length, but returns -1 at exactly the length.
        int end = _text.IndexOf('>', Math.Min(start, _text.Length));
        end = end < 0 ? _text.Length : end;
        string content = _text[Math.Min(start, end)..end];
        _position = Math.Min(end + 1, _text.Length);
        return Comment(content);
    }

    private static HtmlToken Comment(string content)
    {
        return new HtmlToken(HtmlTokenKind.Comment, string.Empty, content, NoAttributes, false);
    }

    /// <summary>
    /// Reads a start or end tag: a lowercased name (case is not significant
    /// for tokenization), attributes, and an optional self-closing slash.
    /// </summary>
    private HtmlToken ReadTag(bool isEnd)
    {
        int index = _position + (isEnd ? 2 : 1);
        int nameStart = index;

        while (index < _text.Length && !char.IsWhiteSpace(_text[index]) && _text[index] is not ('/' or '>'))
        {
            index++;
        }

        // ReadTag is only reached when a letter follows, so the name is never empty. It is
        // lowercased for the ordinal HtmlTags lookups.
        string name = _text[nameStart..index].ToLowerInvariant();
        List<KeyValuePair<string, string>> attributes = null;
        bool selfClosing = false;

        // End tags get their attributes parsed as well, so the scan moves past them consistently.
        while (index < _text.Length)
        {
            while (index < _text.Length && char.IsWhiteSpace(_text[index]))
            {
                index++;
            }

            if (index >= _text.Length)
            {
                break;
            }

            if (_text[index] == '>')
            {
                index++;
                break;
            }

            // A '/' not directly followed by '>' is skipped. In "<a / href=x>", href is still
            // read.
            if (_text[index] == '/')
            {
                index++;
                if (index < _text.Length && _text[index] == '>')
                {
                    selfClosing = true;
                    index++;
                    break;
                }

                continue;
            }

            int nameEnd = index;
            while (nameEnd < _text.Length && !char.IsWhiteSpace(_text[nameEnd]) &&
                   _text[nameEnd] is not ('=' or '>' or '/'))
            {
                nameEnd++;
            }

            // This is only reached on a stray '='. Skipping it guarantees the loop makes progress.
            if (nameEnd == index)
            {
                index++;
                continue;
            }

            string attributeName = _text[index..nameEnd].ToLowerInvariant();
            index = nameEnd;

            while (index < _text.Length && char.IsWhiteSpace(_text[index]))
            {
                index++;
            }

            // An attribute without '=' gets an empty value, as in "disabled".
            string value = string.Empty;
            if (index < _text.Length && _text[index] == '=')
            {
                index++;
                while (index < _text.Length && char.IsWhiteSpace(_text[index]))
                {
                    index++;
                }

                value = ReadAttributeValue(ref index);
            }

            (attributes ??= []).Add(new KeyValuePair<string, string>(attributeName, value));
        }

        // An unterminated tag consumes the rest of the text.
        _position = index;
        return new HtmlToken(isEnd ? HtmlTokenKind.EndTag : HtmlTokenKind.StartTag,
            name, string.Empty, attributes ?? NoAttributes, selfClosing);
    }

    /// <summary>
    /// Reads a quoted or unquoted attribute value, decoding character
    /// references. Quote characters are excluded from the value.
    /// </summary>
    private string ReadAttributeValue(ref int index)
    {
        if (index >= _text.Length)
        {
            return string.Empty;
        }

        char quote = _text[index];
        if (quote is '"' or '\'')
        {
            index++;
            int valueStart = index;
            while (index < _text.Length && _text[index] != quote)
            {
                index++;
            }

            string raw = _text[valueStart..Math.Min(index, _text.Length)];
            // With no closing quote, the value runs to the end, and the index stops at the length
            // instead of past it.
            index = Math.Min(index + 1, _text.Length);
            return HtmlEntities.Decode(raw, isAttributeValue: true);
        }

        int start = index;
        // Unquoted values stop only at whitespace or '>'. "<a href=x/>" gives href "x/" and is not
        // self-closing.
        while (index < _text.Length && !char.IsWhiteSpace(_text[index]) && _text[index] != '>')
        {
            index++;
        }

        return HtmlEntities.Decode(_text[start..index], isAttributeValue: true);
    }

    private static readonly IReadOnlyList<KeyValuePair<string, string>> NoAttributes =
        Array.Empty<KeyValuePair<string, string>>();
}

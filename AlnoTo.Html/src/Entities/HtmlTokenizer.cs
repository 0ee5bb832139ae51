using System;
using System.Collections.Generic;
using App.Strings;
using AlnoTo.Html;

namespace Entities;

/// <summary>
/// A tokenizer for HTML and SVG source text.
/// </summary>
/// <remarks>Create one instance per source text. The class owns its scanning state and must not be shared across threads.</remarks>
internal sealed class HtmlTokenizer
{
    /// <summary>
    /// Gets or sets the element name the tokenizer is currently inside, switching it into a raw-text mode.
    /// </summary>
    /// <value>A lowercase HTML element name such as <c>"script"</c>; <see langword="null"/> while in normal data mode.</value>
    /// <remarks>Later text is scanned verbatim until an end tag for this name is seen.</remarks>
    public string? RawTextTag
    {
        // The tokenizer never sets this itself; it only clears it in ReadRawText. So raw-text mode
        // lasts for exactly one Next call after the caller sets it.
        get; 
        set;
    }
    private readonly string _source;
    /// <summary>
    /// This is the index of the next unread character. Every token read moves it forward by at
    /// least one character.
    /// </summary>
    private int position;
    /// <summary>
    /// This works with rowPosition as a cache for GetLineNumber: row is the 1-based line that
    /// contains rowPosition.
    /// </summary>
    private int row
    {
        get; 
        set;
    } = 1;
    private int rowPosition;

    /// <summary>
    /// Gets the position at which the most recently read token starts.
    /// </summary>
    public int Cursor
    {
        get; 
        private set;
    }
    private static readonly IReadOnlyList<KeyValuePair<string, string>> EmptyAttributes = System.Array.Empty<KeyValuePair<string,string>>();
    /// <summary>
    /// Initializes a new tokenizer.
    /// </summary>
    /// <param name="source">The HTML or XML source text to tokenize; the source is not copied.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public HtmlTokenizer(string source)
    {
        ArgumentNullException.ThrowIfNull(source, StringTable.GetString553());
        _source = source;
    }

    /// <summary>
    /// Reads the next token; at the end of the source the <see cref="Tone.TertiaryAlt"/> token is returned repeatedly.
    /// </summary>
    /// <returns>The next token.</returns>
    public HtmlToken Next()
    {
        // This is recorded before the end check, so at the end of the source Cursor equals the
        // source length.
        this.Cursor = position;
        if (position >= _source.Length)
        {
            return new HtmlToken(Tone.TertiaryAlt, string.Empty, string.Empty, EmptyAttributes, false);
        }

        string? rawTextTag = RawTextTag;
        if (rawTextTag != null)
        {
            return ReadRawText(rawTextTag);
        }

        // A '<' that does not start markup, such as "< " or "<1", is read by ScanData as data that
        // includes the '<' itself.
        return _source[position] == '<' && TryReadMarkup(out HtmlToken markup) ? markup : ScanData();
    }

    /// <summary>
    /// Returns the 1-based source line containing <paramref name="offset"/>; intended for diagnostics.
    /// </summary>
    /// <remarks>
    /// Lines are counted onward from the previously queried position, so queries that move forward through the
    /// source cost O(n) in total; a query before the previous one restarts counting from the start.
    /// </remarks>
    /// <param name="offset">The zero-based character offset to line-number; it is clamped to the source.</param>
    /// <returns>The 1-based line number.</returns>
    public int GetLineNumber(int offset)
    {
        // Clamping lets a caller pass an offset past either end without an exception.
        offset = System.Math.Clamp(offset, 0, _source.Length);
        if (offset < rowPosition)
        {
            rowPosition = 0;
            row = 1;
        }
        // This counts only newlines strictly before offset. For "a\nb\nc", offset 4 gives 3, and
        // offset 3 (the second newline) gives 2.
        for (int index = rowPosition; index < offset; index++)
        {
            if (_source[index] == '\n')
            {
                row++;
            }
        }

        this.rowPosition = offset;
        return row;
    }

    /// <summary>
    /// Scans ordinary data up to the next <c>&lt;</c>, decoding character references.
    /// </summary>
    /// <returns>The next character-data token.</returns>
    private HtmlToken ScanData()
    {
        int start = position;
        // This always consumes the first character, so a '<' rejected by TryReadMarkup cannot
        // stall the tokenizer.
        position++;
        while (position < _source.Length && _source[position] != '<') position++;
        // Character data is decoded with false as the second argument; attribute values pass true.
        return new HtmlToken(Tone.Primary, string.Empty, EntityDecoder.Decode(_source.Substring(start, position - start), false), EmptyAttributes, false);
    }

    /// <summary>
    /// Scans verbatim content until the first end tag for <paramref name="parent"/>, or to the end of the source.
    /// </summary>
    /// <param name="parent">The lowercase element name whose end tag terminates the scan.</param>
    /// <returns>The raw text token; escapable raw text also receives entity decoding.</returns>
    private HtmlToken ReadRawText(string parent)
    {
        int begin = position;
        int end = -1;
        int search = position;
        while (search < _source.Length)
        {
            // This looks for the two-character prefix only; the element name after it is checked
            // separately below.
            int candidate = _source.IndexOf(StringTable.GetString41(), search, System.StringComparison.Ordinal);
            if (candidate < 0)
            {
                break;
            }

            int nameEnd = candidate + 2 + parent.Length;
            // The name must be followed by '/', '>', whitespace or the end of the source, so for
            // parent "script" an end tag for "scriptx" does not end the text. Case is ignored, so
            // an uppercase end tag also ends it.
            bool matchesName = nameEnd <= _source.Length &&
                               string.Compare(_source, candidate + 2, parent, 0, parent.Length, System.StringComparison.OrdinalIgnoreCase) == 0 &&
                               (nameEnd == _source.Length || _source[nameEnd] == '/' || _source[nameEnd] == '>' || char.IsWhiteSpace(_source[nameEnd]));
            if (matchesName)
            {
                end = candidate;
                break;
            }

            // Resume the search just past the prefix of a candidate that did not match.
            search = candidate + 2;
        }

        // With no matching end tag, the rest of the source becomes raw text.
        if (end < 0)
        {
            end = _source.Length;
        }

        // Stop at the end tag itself so the following Next call reads it as markup.
        position = end;
        string raw = _source.Substring(begin, end - begin);
        if (HtmlTags.EscapableRawText.Contains(parent))
        {
            raw = EntityDecoder.Decode(raw, false);
        }

        // This must be cleared before the recursive Next below. Otherwise that call would enter
        // ReadRawText again with nothing to read and never return.
        RawTextTag = null;
        // Empty raw text, where the end tag directly follows the start tag, yields no data token.
        return raw.Length != 0 ? new HtmlToken(Tone.Primary, string.Empty, raw, EmptyAttributes, false) : Next();
    }

    /// <summary>
    /// Reads markup beginning at <c>&lt;</c>, or returns false so the caller treats the <c>&lt;</c> as data.
    /// </summary>
    /// <param name="markup">The recognised markup token when true.</param>
    /// <returns>True when <c>&lt;</c> began an element, end tag, comment, doctype, or processing instruction.</returns>
    private bool TryReadMarkup(out HtmlToken markup)
    {
        // '\0' stands for a missing character, so a '<' at the very end falls through to data.
        char next = position + 1 < _source.Length ? _source[position + 1] : '\0';
        if (next == '!')
        {
            markup = ReadMarkupDeclaration();
            return true;
        }
        if (next == '?')
        {
            markup = ReadBogusComment(position + 2);
            return true;
        }
        if (next == '/')
        {
            // "</" not followed by a letter, as in "</ x>" or "</>", becomes a bogus comment
            // holding the text up to the next '>'.
            markup = position + 2 < _source.Length && char.IsAsciiLetter(_source[position + 2])
                ? ReadTag(true)
                : ReadBogusComment(position + 2);
            return true;
        }
        // char.IsAsciiLetter is false for the '\0' sentinel.
        if (char.IsAsciiLetter(next))
        {
            markup = ReadTag(false);
            return true;
        }

        markup = default;
        return false;
    }
    /// <summary>
    /// Reads comments, doctypes, CDATA sections, and bogus comments.
    /// </summary>
    /// <returns>The comment or doctype token.</returns>
    private HtmlToken ReadMarkupDeclaration()
    {
        // The content runs from after the four matched characters to a three-character closing
        // marker, which is skipped via end + 3. An unterminated one takes the rest of the source.
        if (string.Compare(_source, position, StringTable.CachedString4469(), 0, 4, System.StringComparison.Ordinal) == 0)
        {
            int begin = position + 4;
            int end = _source.IndexOf(StringTable.CachedString4470(), begin, System.StringComparison.Ordinal);
            if (end < 0)
            {
                position = _source.Length;
                return Comment(_source.Substring(begin));
            }
            position = end + 3;
            return Comment(_source.Substring(begin, end - begin));
        }
        // These seven characters after the first two are matched ignoring case. The token holds
        // the trimmed text up to the first '>'.
        if (string.Compare(_source, position + 2, StringTable.CachedString4471(), 0, 7, System.StringComparison.OrdinalIgnoreCase) == 0)
        {
            int begin = position + 9;
            int end = _source.IndexOf('>', position);
            end = end < 0 ? _source.Length : end;
            // Math.Min keeps the start from passing end, so Substring cannot throw.
            string text = _source.Substring(System.Math.Min(begin, end), end - System.Math.Min(begin, end));
            position = System.Math.Min(end + 1, _source.Length);
            return new HtmlToken(Tone.Tertiary, string.Empty, text.Trim(), EmptyAttributes, false);
        }
        // Unlike the previous marker, this one is matched case-sensitively. Its content runs to a
        // three-character closing marker and is returned as a comment token.
        if (string.Compare(_source, position + 2, StringTable.CachedString4472(), 0, 7, System.StringComparison.Ordinal) == 0)
        {
            int begin = position + 9;
            int end = _source.IndexOf(StringTable.CachedString4473(), begin, System.StringComparison.Ordinal);
            end = end < 0 ? _source.Length : end;
            string raw = _source.Substring(begin, end - begin);
            position = System.Math.Min(end + 3, _source.Length);
            return Comment(raw);
        }
        return ReadBogusComment(position + 2);
    }
    /// <summary>
    /// Reads a bogus comment or processing instruction whose content is the text from <paramref name="begin"/> to
    /// the next <c>&gt;</c>.
    /// </summary>
    /// <param name="begin">The zero-based content start position.</param>
    /// <returns>The comment token.</returns>
    private HtmlToken ReadBogusComment(int begin)
    {
        // The start is clamped to the source length so a start at the end still yields an empty
        // comment.
        int end = _source.IndexOf('>', System.Math.Min(begin, _source.Length));
        end = end < 0 ? _source.Length : end;
        string text = _source.Substring(System.Math.Min(begin, end), end - System.Math.Min(begin, end));
        // This consumes the '>' when one was found.
        position = System.Math.Min(end + 1, _source.Length);
        return Comment(text);
    }
    /// <summary>
    /// Creates a comment token.
    /// </summary>
    /// <param name="text">The comment content.</param>
    /// <returns>The comment token.</returns>
    private static HtmlToken Comment(string text) => new HtmlToken(Tone.SecondaryAlt, string.Empty, text, EmptyAttributes, false);
    /// <summary>
    /// Reads a start or end tag beginning after the <c>&lt;</c> (and after <c>/</c> for an end tag).
    /// </summary>
    /// <param name="end">True for an end tag.</param>
    /// <returns>The tag token with its attributes.</returns>
    private HtmlToken ReadTag(bool end)
    {
        int begin = position + (end ? 2 : 1);
        int nameStart = begin;
        // The name ends only at whitespace, '/' or '>', so characters such as '=' or '"' stay part
        // of the name.
        while (begin < _source.Length && !char.IsWhiteSpace(_source[begin]) && _source[begin] != '/' && _source[begin] != '>')
        {
            begin++;
        }

        // The name is lowercased so it can be compared ordinally with the lowercase sets in
        // HtmlTags.
        string name = _source.Substring(nameStart, begin - nameStart).ToLowerInvariant();
        List<KeyValuePair<string, string>>? attributes = null;
        bool selfClosing = false;
        while (true)
        {
            while (begin < _source.Length && char.IsWhiteSpace(_source[begin])) begin++;
            // A tag cut off by the end of the source still produces a token with the attributes
            // read so far.
            if (begin >= _source.Length)
            {
                break;
            }

            if (_source[begin] == '>')
            {
                begin++;
                break;
            }

            // A '/' not followed by '>' is skipped, so in "<a/b>" the text "b" becomes an
            // attribute.
            if (_source[begin] == '/')
            {
                begin++;
                if (begin < _source.Length && _source[begin] == '>')
                {
                    selfClosing = true;
                    begin++;
                    break;
                }
                continue;
            }

            int attributeName = begin;
            while (begin < _source.Length && !char.IsWhiteSpace(_source[begin]) && _source[begin] != '/' && _source[begin] != '=' && _source[begin] != '>')
            {
                begin++;
            }
            // An empty name occurs only at '='. Skipping it guarantees progress, so "<a =x>"
            // yields an attribute "x" with an empty value.
            if (begin == attributeName)
            {
                begin++;
                continue;
            }
            // Keys are lowercased, but values keep their case. Duplicate keys are all kept, in
            // source order.
            string key = _source.Substring(attributeName, begin - attributeName).ToLowerInvariant();
            while (begin < _source.Length && char.IsWhiteSpace(_source[begin])) begin++;
            // An attribute without '=' keeps this empty value.
            string value = string.Empty;
            if (begin < _source.Length && _source[begin] == '=')
            {
                begin++;
                while (begin < _source.Length && char.IsWhiteSpace(_source[begin])) begin++;
                value = ReadAttributeValue(ref begin);
            }
            // The list is created on the first attribute; tags without attributes share
            // EmptyAttributes.
            attributes ??= new List<KeyValuePair<string, string>>();
            attributes.Add(new KeyValuePair<string, string>(key, value));
        }

        position = begin;
        Tone kind = end ? Tone.Secondary : Tone.PrimaryAlt;
        IReadOnlyList<KeyValuePair<string, string>> attributeList = attributes ?? EmptyAttributes;
        return new HtmlToken(kind, name, string.Empty, attributeList, selfClosing);
    }
    /// <summary>
    /// Reads an attribute value as written after <c>=</c>, decoding character references.
    /// </summary>
    /// <param name="begin">The zero-based position, advanced past the value.</param>
    /// <returns>The decoded attribute value.</returns>
    private string ReadAttributeValue(ref int begin)
    {
        if (begin >= _source.Length)
        {
            return string.Empty;
        }

        char quote = _source[begin];
        // An unterminated quote takes the rest of the source as the value.
        if (quote is '"' or '\'')
        {
            begin++;
            int source = begin;
            while (begin < _source.Length && _source[begin] != quote)
            {
                begin++;
            }
            string rawValue = _source.Substring(source, System.Math.Min(begin, _source.Length) - source);
            // This skips the closing quote and is clamped when no closing quote was found.
            begin = System.Math.Min(begin + 1, _source.Length);
            return EntityDecoder.Decode(rawValue, true);
        }

        int unquoted = begin;
        // An unquoted value ends only at whitespace or '>', so in "<a href=x/>" the value is "x/"
        // and the tag is not marked self-closing.
        while (begin < _source.Length && !char.IsWhiteSpace(_source[begin]) && _source[begin] != '>')
        {
            begin++;
        }
        return EntityDecoder.Decode(_source.Substring(unquoted, begin - unquoted), true);
    }
}

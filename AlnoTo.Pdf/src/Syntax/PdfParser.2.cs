/*
 * Parses PDF objects from an in-memory copy of a whole file, using one tokenizer whose position is
 * the shared reading cursor for every method here. ParseIndirectObjectAt moves that cursor to a
 * byte offset, checks the "n g obj" header and reads the value through the recursive ParseObject.
 * That method hands arrays and dictionaries to helpers, which recurse with depth plus one, so
 * maxDepth bounds nesting. A dictionary followed by the keyword "stream" becomes a PdfStream. Its
 * data length comes from a /Length that is checked against "endstream", or else from a byte search
 * for "endstream".
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Syntax;

/// <summary>
/// Lies-Fehler der Syntaxebene.
/// </summary>
public sealed class PdfSyntaxException : Exception
{
    /// <summary>
    /// Erstellt die Ausnahme mit Meldung und Byteposition.
    /// </summary>
    public PdfSyntaxException(string message, int position) : base(message) => Position = position;

    /// <summary>
    /// Byteposition, an der der Fehler festgestellt wurde.
    /// </summary>
    public int Position { get; }
}

/// <summary>
/// Liest aus einem Speicherbereich.
/// </summary>
/// <param name="data">Gesamter Dateiinhalt.</param>
/// <param name="maxDepth">Höchste zulässige Verschachtelungstiefe. Die Angabe begrenzt den Verbrauch von Stapelspeicher auf der Lesestrecke.</param>
public sealed class PdfParser(ReadOnlyMemory<byte> data, int maxDepth = 64)
{
    /// <summary>
    /// Added to the start position of the "stream" token to land on the first byte after the
    /// six-letter keyword.
    /// </summary>
    private const int StreamKeywordLength = 6;

    private readonly ReadOnlyMemory<byte> _data = data;
    /// <summary>
    /// Shares the buffer with _data, and the Position property reads and moves this tokenizer's
    /// cursor, so setting Position repositions all later parsing.
    /// </summary>
    private readonly PdfTokenizer _tokenizer = new(data);

    private readonly int _maxDepth = maxDepth;

    public int Position
    {
        get => _tokenizer.Position;
        set => _tokenizer.Position = value;
    }

    /// <summary>
    /// Liest das nächste Objekt an der aktuellen Stelle.
    /// </summary>
    public PdfObject ParseObject()
    {
        return ParseObject(0);
    }

    /// <summary>
    /// Liest ein indirektes Objekt ab der angegebenen Byteposition.
    /// </summary>
    public (PdfObjectId Id, PdfObject Value) ParseIndirectObjectAt(int offset)
    {
        // Rejects offsets outside the buffer before moving the cursor; a negative offset is
        // reported as position 0.
        if (offset < 0 || offset >= _data.Length)
        {
            throw new PdfSyntaxException("Objektoffset liegt ausserhalb der Datei.", Math.Max(0, offset));
        }
        Position = offset;

        // All three tokens are read before anything is checked, so on failure the cursor has
        // already moved past them.
        PdfToken number = _tokenizer.ReadToken();
        PdfToken generation = _tokenizer.ReadToken();
        PdfToken keyword = _tokenizer.ReadToken();
        if (number.Type != PdfTokenType.Integer || generation.Type != PdfTokenType.Integer)
        {
            throw new PdfSyntaxException("Kein indirektes Objekt an dieser Position.", offset);
        }
        if (keyword.Type != PdfTokenType.Keyword || keyword.Text != "obj")
        {
            throw new PdfSyntaxException("Kein indirektes Objekt an dieser Position.", offset);
        }

        // Object and generation numbers are cast to int for the id.
        PdfObjectId id = new((int)number.Integer, (int)generation.Integer);
        PdfObject value = ParseObject(0);

        // Only a dictionary can carry a stream; peeking leaves the cursor right after any other
        // value, so nothing extra is consumed.
        if (value is PdfDictionary dictionary)
        {
            PdfToken afterValue = _tokenizer.PeekToken();
            if (afterValue.Type == PdfTokenType.Keyword && afterValue.Text == "stream")
            {
                // Consumes the peeked "stream" token so the main cursor is past it.
                _tokenizer.ReadToken();
                return (id, ReadStream(dictionary, afterValue.Position + StreamKeywordLength));
            }
        }

        return (id, value);
    }

    private PdfStream ReadStream(PdfDictionary dictionary, int afterKeyword)
    {
        ReadOnlySpan<byte> bytes = _data.Span;
        // Skips CRLF, a lone LF or a lone CR after the keyword; for "stream\r\n" the data starts
        // two bytes later.
        int pos = afterKeyword;
        // Das Streamschlüsselwort wird von einem Zeilenende gefolgt.
        if (pos < bytes.Length && bytes[pos] == '\r')
        {
            pos++;
        }
        if (pos < bytes.Length && bytes[pos] == '\n')
        {
            pos++;
        }

        int length = -1;
        // Der /Length-Eintrag kann indirekt sein; dann dient die Suche nach endstream
        // als Rückfall.
        if (dictionary["Length"] is PdfInteger declared && declared.Value >= 0 && declared.Value <= (bytes.Length - pos))
        {
            int candidateEnd = pos + (int)declared.Value;
            // A throwaway tokenizer probes the candidate end without moving the main cursor.
            PdfToken next = new PdfTokenizer(_data) { Position = candidateEnd }.ReadToken();
            if (next.Type == PdfTokenType.Keyword && next.Text == "endstream")
            {
                length = (int)declared.Value;
            }
        }

        if (length < 0)
        {
            // The fallback takes the first "endstream" after the data start and trims one LF, then
            // one CR. With data at 100 and "\r\nendstream" at 158, the index is 160 and the length
            // is 58.
            int endstreamIndex = IndexOf(bytes, EndstreamKeyword, pos);
            if (endstreamIndex < 0)
            {
                throw new PdfSyntaxException("Kein 'endstream' gefunden.", pos);
            }
            int length2 = endstreamIndex;
            if (length2 > pos && bytes[length2 - 1] == '\n')
            {
                length2--;
            }
            if (length2 > pos && bytes[length2 - 1] == '\r')
            {
                length2--;
            }
            length = length2 - pos;
        }

        // Both paths move the main cursor to the end of the data and require "endstream" there,
        // which leaves the cursor after the stream.
        _tokenizer.Position = pos + length;
        PdfToken closing = _tokenizer.ReadToken();
        if (closing.Type != PdfTokenType.Keyword || closing.Text != "endstream")
        {
            throw new PdfSyntaxException("Erwartet wurde 'endstream'.", _tokenizer.Position);
        }

        // Mittels _data.Slice bleiben die rohen Datenbytes als Speicherslice erhalten; erst bei Bedarf wird kopiert.
        return new PdfStream(dictionary, _data.Slice(pos, length));
    }

    private PdfObject ParseObject(int depth)
    {
        // The top level is depth 0, so with maxDepth 64 nesting may reach depth 64 and depth 65
        // throws.
        if (depth > _maxDepth)
        {
            throw new PdfSyntaxException("Maximale Verschachtelungstiefe ueberschritten.", _tokenizer.Position);
        }

        PdfToken token = _tokenizer.ReadToken();
        switch (token.Type)
        {
            case PdfTokenType.Integer:
                // An integer may be the first part of an "n g R" reference, so the following
                // tokens are examined.
                return ParseIntegerOrReference(token);
            case PdfTokenType.Real:
                return new PdfReal(token.Real);
            case PdfTokenType.Name:
                return CreateName(token);
            case PdfTokenType.LiteralString:
                return new PdfString(token.Bytes, isHex: false);
            case PdfTokenType.HexString:
                return new PdfString(token.Bytes, isHex: true);
            case PdfTokenType.ArrayStart:
                return ParseArray(depth);
            case PdfTokenType.DictionaryStart:
                return ParseDictionary(depth);
            case PdfTokenType.Keyword:
                return token.Text switch
                {
                    // PDF-Schlüsselwörter unterscheiden Groß- und Kleinschreibung.
                    "true" => PdfBoolean.True,
                    "false" => PdfBoolean.False,
                    "null" => PdfNull.Instance,
                    _ => throw new PdfSyntaxException("Unerwartetes Schluesselwort '" + token.Text + "'.", token.Position),
                };
            default:
                throw new PdfSyntaxException($"Unerwartetes Token {token.Type}.", token.Position);
        }
    }

    /// <summary>
    /// Converts the ArgumentException from the PdfName constructor into a syntax error at the
    /// token's position.
    /// </summary>
    private static PdfName CreateName(PdfToken token)
    {
        try
        {
            return new PdfName(token.Text);
        }
        catch (ArgumentException e)
        {
            throw new PdfSyntaxException("Ungueltiger Name: " + e.Message, token.Position);
        }
    }

    private PdfObject ParseIntegerOrReference(PdfToken first)
    {
        // References "n g R" werden von Zahlen unterschieden: Zwei Zwischenschritte, dann nochmals auf den vorherigen Stand zurücksetzen.
        // So können Zahlen auch ohne folgenden Operator vollständig gelesen werden.
        int resume = _tokenizer.Position;
        // For "12 0 R" a reference to object 12, generation 0 is returned. For "12 0 ]" the cursor
        // returns to just after "12", and the next read yields 0 on its own.
        PdfToken second = _tokenizer.ReadToken();
        if (second.Type == PdfTokenType.Integer)
        {
            PdfToken third = _tokenizer.ReadToken();
            if (third.Type == PdfTokenType.Keyword && third.Text == "R")
            {
                return new PdfReference(new PdfObjectId((int)first.Integer, (int)second.Integer));
            }
        }
        _tokenizer.Position = resume;
        return new PdfInteger(first.Integer);
    }

    /// <summary>
    /// Peeks so that "]" and end of input are detected before any recursion; elements are parsed at
    /// depth + 1.
    /// </summary>
    private PdfArray ParseArray(int depth)
    {
        PdfArray array = [];
        while (true)
        {
            PdfToken token = _tokenizer.PeekToken();
            if (token.Type == PdfTokenType.ArrayEnd)
            {
                _tokenizer.ReadToken();
                return array;
            }
            if (token.Type == PdfTokenType.EndOfInput)
            {
                throw new PdfSyntaxException("Nicht geschlossenes Array.", token.Position);
            }
            array.Add(ParseObject(depth + 1));
        }
    }

    private PdfDictionary ParseDictionary(int depth)
    {
        PdfDictionary dictionary = new();
        while (true)
        {
            // The key is read, not peeked; end of input is neither a dictionary end nor a name, so
            // it fails as a missing name key.
            PdfToken keyToken = _tokenizer.ReadToken();
            if (keyToken.Type == PdfTokenType.DictionaryEnd)
            {
                return dictionary;
            }
            if (keyToken.Type != PdfTokenType.Name)
            {
                throw new PdfSyntaxException(
                    $"Erwartet wurde ein Name als Schluessel, gefunden {keyToken.Type}.", keyToken.Position);
            }
            // The key text is used as the name, and the value is parsed one level deeper.
            dictionary[keyToken.Text] = ParseObject(depth + 1);
        }
    }

    private static readonly byte[] EndstreamKeyword = "endstream"u8.ToArray();
    /// <summary>
    /// Returns the absolute index of needle at or after startIndex, or -1 when startIndex is at or
    /// past the end. With a start of 100 and a match 60 bytes into the slice, it returns 160.
    /// </summary>
    public static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, int startIndex)
    {
        if (startIndex >= haystack.Length)
        {
            return -1;
        }
        int relative = haystack[startIndex..].IndexOf(needle);
        return relative < 0 ? -1 : relative + startIndex;
    }
}

/*
 * Turns PDF bytes into object trees. A PdfTokenizer over the same buffer supplies tokens, and
 * recursive descent builds integers, references, names, strings, arrays, dictionaries and the
 * true/false/null constants, with a depth counter limiting nesting. ParseIndirectObjectAt moves
 * the tokenizer to a byte offset, checks the "N G obj" header and, when a dictionary is followed
 * by the stream keyword, cuts the stream data out of the original buffer. The tokenizer position
 * is the only mutable state, so setting Position and calling the parse methods all move one shared
 * cursor.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Syntax;

/// <summary>PDF-Syntax-Parser für Datenstrukturen.</summary>
public sealed class PdfParser
{
    /// <summary>
    /// Byte count of the "stream" keyword, added to the keyword token's position to reach the first
    /// byte after it.
    /// </summary>
    private const int StreamKeywordLength = 6;

    /// <summary>
    /// Raw byte pattern searched for when the Length entry cannot be used to find the end of the
    /// stream data.
    /// </summary>
    private static readonly byte[] EndStream = "endstream"u8.ToArray();

    private readonly ReadOnlyMemory<byte> data;
    private readonly PdfTokenizer tokenizer;
    private readonly int maximumDepth;

    /// <summary>Initialisiert eine neue PDF-Syntax-Parser.</summary>
    /// <param name="data">Datenstrom, Tabelle oder Quellbytes.</param>
    /// <param name="maxDepth">Maximale Verschachtelungstiefe.</param>
    public PdfParser(ReadOnlyMemory<byte> data, int maxDepth = 64)
    {
        this.data = data;
        // The tokenizer reads from the same buffer that ParseStreamBody slices, so token positions
        // and slice offsets are the same byte offsets.
        tokenizer = new PdfTokenizer(data);
        maximumDepth = maxDepth;
    }

    /// <summary>Steuert den Zeiger des PDF-Syntax-Parser.</summary>
    public int Position { get => tokenizer.Position; set => tokenizer.Position = value; }

    /// <summary>PDF-Syntax-Objekt wird gelesen und analysiert.</summary>
    /// <returns>Analysiertes parse objekt.</returns>
    public PdfObject ParseObject() => ParseObject(0);

    /// <summary>PDF-Syntax-indirektes Objekt bei / an Position wird gelesen und analysiert.</summary>
    /// <param name="offset">Technischer Abweichungswert.</param>
    /// <returns>Analysiertes parse indirektes objekt bei.</returns>
    public (PdfObjectId Id, PdfObject Object) ParseIndirectObjectAt(int offset)
    {
        if (offset < 0 || offset >= data.Length)
        {
            // A negative offset is reported as position 0 in the exception.
            throw new PdfSyntaxException(PdfTextDe.ParserOffsetOutOfRange, Math.Max(0, offset));
        }

        Position = offset;
        PdfToken objectNumber = tokenizer.ReadToken();
        PdfToken generation = tokenizer.ReadToken();
        PdfToken obj = tokenizer.ReadToken();
        // All three header tokens are read before the check, so a bad header throws with the
        // original offset, not the tokenizer's later position.
        if (objectNumber.Type != PdfTokenType.Integer || generation.Type != PdfTokenType.Integer || obj.Type != PdfTokenType.Keyword || obj.Text != PdfKeywords.Obj)
        {
            throw new PdfSyntaxException(PdfTextDe.ParserInvalidHeader, offset);
        }

        var id = new PdfObjectId((int)objectNumber.Integer, (int)generation.Integer);
        PdfObject value = ParseObject();
        if (value is PdfDictionary dictionary)
        {
            // Peek rather than read, so a plain dictionary leaves the tokenizer just after its
            // closing token; neither path reads endobj.
            PdfToken next = tokenizer.PeekToken();
            if (next.Type == PdfTokenType.Keyword && next.Text == PdfKeywords.Stream)
            {
                tokenizer.ReadToken();
                return (id, ParseStreamBody(dictionary, next.Position + StreamKeywordLength));
            }
        }

        return (id, value);
    }

    private PdfStream ParseStreamBody(PdfDictionary dictionary, int position)
    {
        ReadOnlySpan<byte> span = data.Span;
        int start = position;
        // One optional CR and then one optional LF are skipped, so CRLF, LF or a lone CR after the
        // keyword are all accepted as the line end.
        if (start < span.Length && span[start] == 13)
        {
            start++;
        }

        if (start < span.Length && span[start] == 10)
        {
            start++;
        }

        // Streams muessen ihre exakte Laenge kennen, weil Binaerdaten laut PDF keine Parser-Zeichen maskieren duerfen.
        // Gueltige Length-Werte zeigen auf ein lesbares endstream und werden zuerst geprueft. Das erste endstream nach dem
        // Streamanfang dient nur als fuer fehlende/defekte Length-Werte geduldetes Damage-Tolerance-Fenster.
        int streamLength = -1;
        // The range check keeps candidatePosition inside the buffer; a negative, oversized or
        // non-integer Length falls through to the search below.
        if (dictionary[PdfNames.Length] is PdfInteger lengthValue
            && lengthValue.Value >= 0
            && lengthValue.Value <= span.Length - start)
        {
            int candidatePosition = start + (int)lengthValue.Value;
            // A separate tokenizer probes the candidate end, so a failed probe leaves the main
            // tokenizer's position untouched.
            PdfToken candidateToken = new PdfTokenizer(data) { Position = candidatePosition }.ReadToken();
            if (candidateToken.Type == PdfTokenType.Keyword && candidateToken.Text == PdfKeywords.EndStream)
            {
                streamLength = (int)lengthValue.Value;
            }
        }

        if (streamLength < 0)
        {
            // The first "endstream" byte sequence after the data start is taken, even if it occurs
            // inside binary data.
            int endStreamIndex = IndexOf(span, EndStream, start);
            if (endStreamIndex < 0)
            {
                throw new PdfSyntaxException(PdfTextDe.ParserMissingEndStream, start);
            }

            // Der vor endstream stehende EOL-Marker ist Syntax und darf nicht in die Streamdaten geraten.
            int end = endStreamIndex;
            // LF is checked before CR, so a trailing CRLF, LF or CR is removed; e.g. data
            // "ABC\r\nendstream" ends at "ABC", giving length 3.
            if (end > start && span[end - 1] == 10)
            {
                end--;
            }

            if (end > start && span[end - 1] == 13)
            {
                end--;
            }

            streamLength = end - start;
        }

        // Nach den Streamdaten muss endstream folgen; dies wird ueber denselben Tokenpfad verifiziert.
        tokenizer.Position = start + streamLength;
        PdfToken endStreamToken = tokenizer.ReadToken();
        if (endStreamToken.Type != PdfTokenType.Keyword || endStreamToken.Text != PdfKeywords.EndStream)
        {
            throw new PdfSyntaxException(PdfTextDe.ParserMissingEndStreamKeyword, tokenizer.Position);
        }

        return new PdfStream(dictionary, data.Slice(start, streamLength));
    }

    private PdfObject ParseObject(int depth)
    {
        // Top-level objects start at depth 0 and each array or dictionary element adds 1, so with
        // the default of 64 an element reached at depth 65 throws.
        if (depth > maximumDepth)
        {
            throw new PdfSyntaxException(PdfTextDe.ParserMaximumDepthExceeded, tokenizer.Position);
        }

        PdfToken token = tokenizer.ReadToken();
        switch (token.Type)
        {
            case PdfTokenType.Integer:
                return ParseIntegerOrReference(token);
            case PdfTokenType.Real:
                return new PdfReal(token.Real);
            case PdfTokenType.Name:
                return ParseName(token);
            case PdfTokenType.LiteralString:
                return new PdfString(token.Bytes!, false);
            case PdfTokenType.HexString:
                return new PdfString(token.Bytes!, true);
            case PdfTokenType.ArrayStart:
                return ParseArray(depth);
            case PdfTokenType.DictionaryStart:
                return ParseDictionary(depth);
            case PdfTokenType.Keyword:
                return token.Text switch
                {
                    PdfKeywords.True => PdfBoolean.True,
                    PdfKeywords.False => PdfBoolean.False,
                    PdfKeywords.Null => PdfNull.Instance,
                    _ => throw new PdfSyntaxException(PdfTextDe.ParserUnexpectedKeywordPrefix + token.Text + "'.", token.Position),
                };
            default:
                throw new PdfSyntaxException($"Unerwartetes PDF-Token {token.Type}.", token.Position);
        }
    }

    private static PdfName ParseName(PdfToken token)
    {
        // An ArgumentException from the PdfName constructor is rethrown as a syntax error carrying
        // the token's position.
        try { return new PdfName(token.Text!); }
        catch (ArgumentException ex) { throw new PdfSyntaxException(PdfTextDe.ParserInvalidName + ex.Message, token.Position); }
    }

    private PdfObject ParseIntegerOrReference(PdfToken first)
    {
        // Up to two tokens of lookahead decide between an integer and an "N G R" reference; e.g.
        // "5 0 R" gives reference 5 0, while "[1 2 3]" gives integer 1 because the third token is
        // not R.
        int checkpoint = tokenizer.Position;
        PdfToken second = tokenizer.ReadToken();
        if (second.Type == PdfTokenType.Integer)
        {
            PdfToken r = tokenizer.ReadToken();
            if (r.Type == PdfTokenType.Keyword && r.Text == PdfKeywords.R)
            {
                return new PdfReference(new PdfObjectId((int)first.Integer, (int)second.Integer));
            }
        }

        // Rewinding returns the lookahead tokens to the input so the caller reads them again as
        // the next objects.
        tokenizer.Position = checkpoint;
        return new PdfInteger(first.Integer);
    }

    private PdfArray ParseArray(int depth)
    {
        var array = new PdfArray();
        while (true)
        {
            // Peek, not read, so the element's first token is still there for ParseObject.
            PdfToken token = tokenizer.PeekToken();
            if (token.Type == PdfTokenType.ArrayEnd)
            {
                tokenizer.ReadToken();
                return array;
            }

            if (token.Type == PdfTokenType.End)
            {
                throw new PdfSyntaxException(PdfTextDe.ParserUnclosedArray, token.Position);
            }

            array.Add(ParseObject(depth + 1));
        }
    }

    private PdfDictionary ParseDictionary(int depth)
    {
        var dictionary = new PdfDictionary();
        while (true)
        {
            // The closing token, a name key, or an error are the only outcomes; an end of input
            // here is not a Name and throws the key error.
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.DictionaryEnd)
            {
                return dictionary;
            }

            if (token.Type != PdfTokenType.Name)
            {
                throw new PdfSyntaxException($"Dictionary-Schluessel muss Name sein, nicht {token.Type}.", token.Position);
            }

            dictionary[token.Text!] = ParseObject(depth + 1);
        }
    }

    /// <summary>PDF-Syntax-indexof wird ausgeführt.</summary>
    /// <param name="haystack">Quelldatenbereich.</param>
    /// <param name="needle">Suchdatenbereich.</param>
    /// <param name="startIndex">Startindex.</param>
    /// <returns>Technischer Numerikwert.</returns>
    public static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, int startIndex)
    {
        // A start at or past the end returns -1 instead of slicing; e.g. a match at tail index 3
        // with startIndex 5 returns 8.
        if (startIndex >= haystack.Length)
        {
            return -1;
        }

        ReadOnlySpan<byte> tail = haystack.Slice(startIndex);

        int found = tail.IndexOf(needle);
        if (found >= 0)
        {
            return found + startIndex;
        }

        return -1;
    }
}

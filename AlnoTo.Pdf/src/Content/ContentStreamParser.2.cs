using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Content;

/// <summary>Parses a PDF content stream into operators with operands.</summary>
public static class ContentStreamParser
{
    /// <summary>Maximum number of operations — guards against token storms (DoS).</summary>
    public const int MaxOperations = 500_000;

    /// <summary>Maximum number of operands per operator — guards against argument storms.</summary>
    public const int MaxOperandsPerOperation = 64;

    /// <summary>Maximum array length — guards against "one-operator array" bombs.</summary>
    public const int MaxArrayElements = 100_000;

    /// <summary>Maximum nesting depth of operand arrays/dictionaries — guards against stack exhaustion.</summary>
    public const int MaxNestingDepth = 32;

    /// <summary>
    /// Malformed input never throws out of here: a syntax error ends the parse and returns what was
    /// read. Operands accumulate until a keyword, which takes all of them.
    /// </summary>
    public static IReadOnlyList<ContentOperation> Parse(ReadOnlyMemory<byte> content)
    {
        var result = new List<ContentOperation>();
        var operands = new List<PdfObject>();
        var tokenizer = new PdfTokenizer(content);
        try
        {
        while (true)
        {
            var token = tokenizer.ReadToken();
            switch (token.Type)
            {
                case PdfTokenType.EndOfInput:
                    return result;
                case PdfTokenType.Keyword:
                    // BI reads its own tokens up to EI. Operands pending before BI are discarded.
                    if (token.Text == "BI")
                    {
                        ReadInlineImage(tokenizer, content, result);
                        // A fresh list is used so a list handed to an operation is never changed
                        // afterwards.
                        operands = new List<PdfObject>();
                    }
                    else if (result.Count < MaxOperations)
                    {
                        result.Add(new ContentOperation(token.Text, operands));
                        operands = new List<PdfObject>();
                    }
                    else
                    {
                        // Beyond MaxOperations the rest of the stream is ignored.
                        return result;
                    }
                    break;
                case PdfTokenType.Integer:
                    AddOperand(operands, new PdfInteger(token.Integer));
                    break;
                case PdfTokenType.Real:
                    AddOperand(operands, new PdfReal(token.Real));
                    break;
                case PdfTokenType.Name:
                    // A name that cannot be built is dropped rather than aborting the parse.
                    if (MakeName(token.Text) is { } name)
                    {
                        AddOperand(operands, name);
                    }
                    break;
                case PdfTokenType.LiteralString:
                    AddOperand(operands, new PdfString(token.Bytes, false));
                    break;
                case PdfTokenType.HexString:
                    AddOperand(operands, new PdfString(token.Bytes, true));
                    break;
                case PdfTokenType.ArrayStart:
                    AddOperand(operands, ReadArray(tokenizer, 1));
                    break;
                case PdfTokenType.DictionaryStart:
                    AddOperand(operands, ReadDictionary(tokenizer, 1));
                    break;
                // A stray ']' '>' '{' '}' is skipped — recovery/ignore against fuzzing input.
            }
        }
        }
        catch (PdfSyntaxException)
        {
            // Malformed input — return the operations read so far.
            return result;
        }
    }

    /// <summary>
    /// An inline image (BI … ID … EI): reads the dictionary until ID, then captures the raw image data
    /// byte-exactly up to EI. The data is not content operators — it may contain anything, so an EI token
    /// could accidentally appear in it. The usual delimiter heuristic is applied: EI is only the end of the
    /// image if it is preceded by whitespace or a delimiter and followed by whitespace or a delimiter.
    /// </summary>
    private static void ReadInlineImage(PdfTokenizer tokenizer, ReadOnlyMemory<byte> content,
        List<ContentOperation> operations)
    {
        // Without ID no data is read, but the operation is still recorded with an empty payload.
        var (dictionary, idFound) = ReadInlineImageDictionary(tokenizer);
        var data = ReadOnlyMemory<byte>.Empty;
        if (idFound)
        {
            data = SkipInlineImageData(tokenizer, content);
        }

        // The data has already been skipped even if the limit is reached, so the tokenizer stays
        // past EI.
        if (operations.Count < MaxOperations)
        {
            operations.Add(new ContentOperation("BI", new PdfObject[] { dictionary }) { InlineImageData = data });
        }
    }

    /// <summary>Reads BI's key/value pairs until ID (found=true) or end of input (found=false).</summary>
    private static (PdfDictionary Dictionary, bool IdFound) ReadInlineImageDictionary(PdfTokenizer tokenizer)
    {
        var dictionary = new PdfDictionary();
        while (true)
        {
            var token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput)
            {
                return (dictionary, false);
            }

            if (token.Type == PdfTokenType.Keyword && token.Text == "ID")
            {
                return (dictionary, true);
            }

            if (token.Type != PdfTokenType.Name)
            {
                continue; // Key expected — skip anything else (against fuzzing input).
            }

            var key = token.Text;
            var value = tokenizer.ReadToken();
            if (value.Type == PdfTokenType.EndOfInput)
            {
                return (dictionary, false);
            }

            // A key followed directly by ID is dropped.
            if (value.Type == PdfTokenType.Keyword && value.Text == "ID")
            {
                return (dictionary, true);
            }

            PdfObject? obj = value.Type switch
            {
                PdfTokenType.Integer => new PdfInteger(value.Integer),
                PdfTokenType.Real => new PdfReal(value.Real),
                PdfTokenType.Name => MakeName(value.Text),
                PdfTokenType.LiteralString => new PdfString(value.Bytes, false),
                PdfTokenType.HexString => new PdfString(value.Bytes, true),
                PdfTokenType.ArrayStart => ReadArray(tokenizer, 1),
                PdfTokenType.DictionaryStart => ReadDictionary(tokenizer, 1),
                PdfTokenType.Keyword when value.Text is "true" or "false" => PdfBoolean.Of(value.Text == "true"),
                _ => null,
            };

            // At most MaxOperandsPerOperation entries are kept. Further pairs are still consumed.
            if (obj != null && dictionary.Count < MaxOperandsPerOperation)
            {
                dictionary[key] = obj;
            }
        }
    }

    /// <summary>
    /// Reads the raw image data after ID up to EI. Returns a span of the original content — no copying.
    /// </summary>
    private static ReadOnlyMemory<byte> SkipInlineImageData(PdfTokenizer tokenizer, ReadOnlyMemory<byte> content)
    {
        var span = content.Span;
        // Position is just after the ID keyword.
        var start = tokenizer.Position;
        // Skip the single whitespace character that the specification requires after ID.
        if (start < span.Length && PdfCharacters.IsWhitespace(span[start]))
        {
            start++;
        }

        var end = FindInlineImageEnd(span, start);
        // Without EI the data runs to end of input, and the next token read is EndOfInput.
        tokenizer.Position = end >= 0 ? end : span.Length;
        // The slice ends at 'E', so it keeps the whitespace or delimiter before EI. E.g. "ID
        // \x01\x02\nEI" gives the data 01 02 0A.
        var dataEnd = end >= 0 ? end - 2 : span.Length; // EI starts two bytes before end.
        // "ID EI" with nothing between yields empty data.
        if (dataEnd <= start)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        var origin = start;
        return content.Slice(origin, dataEnd - origin);
    }

    /// <summary>The offset just after the end of the EI token, or -1.</summary>
    private static int FindInlineImageEnd(ReadOnlySpan<byte> content, int start)
    {
        // Starting at 1 keeps content[i - 1] in range. Stopping before the last byte keeps
        // content[i + 1] in range.
        for (var i = Math.Max(start, 1); i < content.Length - 1; i++)
        {
            if (content[i] != (byte)'E' || content[i + 1] != (byte)'I')
            {
                continue;
            }

            var beforeOk = PdfCharacters.IsWhitespace(content[i - 1]) || PdfCharacters.IsDelimiter(content[i - 1]);
            // EI at the very end of the input counts as terminated.
            var afterOk = i + 2 >= content.Length
                || PdfCharacters.IsWhitespace(content[i + 2]) || PdfCharacters.IsDelimiter(content[i + 2]);
            if (beforeOk && afterOk)
            {
                return i + 2;
            }
        }

        return -1;
    }

    private static void AddOperand(List<PdfObject> operands, PdfObject value)
    {
        // Operands beyond the limit are dropped silently, and the operator keeps the first 64.
        if (operands.Count < MaxOperandsPerOperation)
        {
            operands.Add(value);
        }
    }

    /// <summary>Builds a name — an invalid '#xx' sequence (invalid UTF-8) → null, so fuzzing input doesn't blow up the parse.</summary>
    private static PdfName? MakeName(string text)
    {
        try
        {
            return new PdfName(text);
        }
        catch (ArgumentException)
        {
            return null; // Invalid '#xx' sequence (invalid UTF-8) — skip the token.
        }
    }

    private static void AddArrayElement(PdfArray array, PdfObject value)
    {
        if (array.Count < MaxArrayElements)
        {
            array.Add(value);
        }
    }

    /// <summary>
    /// Depth is 1 for a top-level array. Beyond MaxNestingDepth an empty container is returned
    /// without reading any further tokens.
    /// </summary>
    private static PdfArray ReadArray(PdfTokenizer tokenizer, int depth)
    {
        var array = new PdfArray();
        if (depth > MaxNestingDepth)
        {
            return array;
        }

        while (true)
        {
            var token = tokenizer.ReadToken();
            switch (token.Type)
            {
                // An unterminated array ends at end of input. Keywords and stray delimiters inside
                // an array are ignored.
                case PdfTokenType.EndOfInput:
                case PdfTokenType.ArrayEnd:
                    return array;
                case PdfTokenType.Integer:
                    AddArrayElement(array, new PdfInteger(token.Integer));
                    break;
                case PdfTokenType.Real:
                    AddArrayElement(array, new PdfReal(token.Real));
                    break;
                case PdfTokenType.Name:
                    if (MakeName(token.Text) is { } name)
                    {
                        AddArrayElement(array, name);
                    }
                    break;
                case PdfTokenType.LiteralString:
                    AddArrayElement(array, new PdfString(token.Bytes, false));
                    break;
                case PdfTokenType.HexString:
                    AddArrayElement(array, new PdfString(token.Bytes, true));
                    break;
                case PdfTokenType.ArrayStart:
                    AddArrayElement(array, ReadArray(tokenizer, depth + 1));
                    break;
                case PdfTokenType.DictionaryStart:
                    AddArrayElement(array, ReadDictionary(tokenizer, depth + 1));
                    break;
            }
        }
    }

    private static PdfDictionary ReadDictionary(PdfTokenizer tokenizer, int depth)
    {
        var dictionary = new PdfDictionary();
        if (depth > MaxNestingDepth)
        {
            return dictionary;
        }

        while (true)
        {
            var token = tokenizer.ReadToken();
            // An unterminated dictionary returns the pairs read so far.
            if (token.Type is PdfTokenType.EndOfInput or PdfTokenType.DictionaryEnd)
            {
                return dictionary;
            }

            if (token.Type != PdfTokenType.Name)
            {
                continue; // Key expected — skip anything else (against fuzzing input).
            }

            var key = token.Text;
            var value = tokenizer.ReadToken();
            if (value.Type is PdfTokenType.EndOfInput or PdfTokenType.DictionaryEnd)
            {
                return dictionary;
            }

            PdfObject? obj = value.Type switch
            {
                PdfTokenType.Integer => new PdfInteger(value.Integer),
                PdfTokenType.Real => new PdfReal(value.Real),
                PdfTokenType.Name => MakeName(value.Text),
                PdfTokenType.LiteralString => new PdfString(value.Bytes, false),
                PdfTokenType.HexString => new PdfString(value.Bytes, true),
                PdfTokenType.ArrayStart => ReadArray(tokenizer, depth + 1),
                PdfTokenType.DictionaryStart => ReadDictionary(tokenizer, depth + 1),
                PdfTokenType.Keyword when value.Text is "true" or "false" => PdfBoolean.Of(value.Text == "true"),
                _ => null
            };

            // A later duplicate key replaces the earlier value.
            if (obj != null && dictionary.Count < MaxOperandsPerOperation)
            {
                dictionary[key] = obj;
            }
        }
    }
}

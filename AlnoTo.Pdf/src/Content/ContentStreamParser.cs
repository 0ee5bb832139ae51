/*
 * Turns decoded content-stream bytes into a flat list of operator records by pulling tokens from a
 * PdfTokenizer and buffering operands until a keyword arrives. Arrays and dictionaries are read
 * recursively with a depth counter. The BI keyword switches to an inline-image path that reads
 * key/value pairs up to ID, scans the raw bytes for an EI terminator, and moves the tokenizer's
 * Position past it. The constants cap operation count, operands per operation (also dictionary
 * entries), array length and nesting depth, and anything past a cap is dropped rather than raising
 * an error. A PdfSyntaxException ends parsing and returns what was collected.
 */
using Encryption;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Parses a decoded content stream into a sequence of <see cref="ContentOperation"/> objects.
/// Names that cannot be created are dropped; trailing operands without an operator are silently discarded.
/// </summary>
public static class ContentStreamParser
{
    /// <summary>
    /// Once this many operations are collected, the next operator keyword ends parsing; inline
    /// images past the cap are consumed but not stored.
    /// </summary>
    public const int MaxOperations = 500_000;
    /// <summary>
    /// Also bounds the entry count of every dictionary read here, both inline-image and nested;
    /// extra operands or entries are dropped silently.
    /// </summary>
    public const int MaxOperandsPerOperation = 64;
    /// <summary>
    /// Elements past this limit are still read and discarded, so the tokenizer still reaches the
    /// array's closing bracket.
    /// </summary>
    public const int MaxArrayElements = 100_000;
    /// <summary>
    /// Top-level arrays and dictionaries start at depth 1, so 32 levels are read; a container at
    /// depth 33 comes back empty without reading any of its tokens.
    /// </summary>
    public const int MaxNestingDepth = 32;
    /// <summary>
    /// Parses content stream bytes into a list of operations.
    /// Parsing stops once <see cref="MaxOperations"/> operations have been collected.
    /// </summary>
    public static IReadOnlyList<ContentOperation> Parse(ReadOnlyMemory<byte> content)
    {
        List<ContentOperation> operations = new List<ContentOperation>();
        // Operands accumulate here until an operator keyword claims them.
        List<PdfObject> operands = new List<PdfObject>();

        PdfTokenizer tokenizer = new PdfTokenizer(content);

        try
        {
            while (true)
            {
                PdfToken token = tokenizer.ReadToken();

                switch (token.Type)
                {
                    case PdfTokenType.EndOfInput:
                        return operations;

                    case PdfTokenType.Integer:
                        AddOperand(operands, new PdfInteger(token.Integer));
                        break;

                    case PdfTokenType.Real:
                        AddOperand(operands, new PdfReal(token.Real));
                        break;

                    case PdfTokenType.Name:
                        // A rejected name is left out of the operand list, so the following
                        // operator receives one operand fewer.
                        PdfName? name = TryCreateName(token.Text);
                        if (name is not null)
                        {
                            AddOperand(operands, name);
                        }
                        break;

                    case PdfTokenType.LiteralString:
                        AddOperand(operands, new PdfString(token.Bytes, isHexadecimal: false));
                        break;

                    case PdfTokenType.HexString:
                        AddOperand(operands, new PdfString(token.Bytes, isHexadecimal: true));
                        break;

                    case PdfTokenType.ArrayStart:
                        // The tokenizer has already consumed the opening bracket; the helper reads
                        // through the matching close or to end of input.
                        AddOperand(operands, ReadArrayOperand(tokenizer, 1));
                        break;

                    case PdfTokenType.DictionaryStart:
                        AddOperand(operands, ReadDictionaryOperand(tokenizer, 1));
                        break;

                    case PdfTokenType.Keyword:
                        if (token.Text == "BI")
                        {
                            // Operands collected before BI are thrown away; the inline image
                            // operation carries only its dictionary.
                            ParseInlineImage(tokenizer, content, operations);
                            operands = new List<PdfObject>();
                            break;
                        }
                        // At the cap, parsing returns at the next keyword instead of skipping it,
                        // so no later operations are read.
                        if (operations.Count < MaxOperations)
                        {
                            operations.Add(new ContentOperation(token.Text, operands));
                        }
                        else
                        {
                            return operations;
                        }
                        // A fresh list is needed because the previous one now belongs to the
                        // ContentOperation just added.
                        operands = new List<PdfObject>();
                        break;

                    // Other token kinds, such as stray closing brackets, are ignored.
                    default:
                        break;
                }
            }
        }
        catch (PdfSyntaxException)
        {
            // Malformed input ends parsing quietly; operations built so far are kept and pending
            // operands are lost.
            return operations;
        }
    }

    /// <summary>
    /// Handles one BI, ID, EI block: reads the dictionary, then slices raw bytes only if ID was
    /// seen, leaving the tokenizer after EI so Parse can resume.
    /// </summary>
    private static void ParseInlineImage(
        PdfTokenizer tokenizer,
        ReadOnlyMemory<byte> content,
        List<ContentOperation> operations)
    {
        (PdfDictionary dictionary, bool foundId) = ReadInlineImageDictionary(tokenizer);

        // Stays empty when input ends before ID, so no byte scan happens.
        ReadOnlyMemory<byte> imageData = ReadOnlyMemory<byte>.Empty;
        if (foundId)
        {
            imageData = ReadInlineImageData(tokenizer, content);
        }

        // Beyond the cap the image is still consumed, keeping the tokenizer aligned, but no
        // operation is recorded.
        if (operations.Count < MaxOperations)
        {
            operations.Add(new ContentOperation("BI", new SingleItemReadOnlyWrapper<PdfObject>(dictionary)) { InlineImageData = imageData });
        }
    }

    /// <summary>
    /// Works like ReadDictionaryOperand but ends at the ID keyword instead of a closing bracket and
    /// reports whether ID was reached; non-name tokens in key position are skipped.
    /// </summary>
    private static (PdfDictionary Dictionary, bool FoundId) ReadInlineImageDictionary(PdfTokenizer tokenizer)
    {
        PdfDictionary dict = new PdfDictionary();

        while (true)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput)
            {
                return (dict, false);
            }
            if (token.Type == PdfTokenType.Keyword && token.Text == "ID")
            {
                return (dict, true);
            }
            if (token.Type != PdfTokenType.Name)
            {
                continue;
            }

            string key = token.Text;
            PdfToken valueToken = tokenizer.ReadToken();
            if (valueToken.Type == PdfTokenType.EndOfInput)
            {
                return (dict, false);
            }
            // ID in value position ends the dictionary, dropping the dangling key.
            if (valueToken.Type == PdfTokenType.Keyword && valueToken.Text == "ID")
            {
                return (dict, true);
            }

            // true and false arrive as keywords and are mapped to PdfBoolean; any other keyword or
            // unhandled token yields null, so the key is dropped.
            PdfObject? value = valueToken.Type switch
            {
                PdfTokenType.Integer => new PdfInteger(valueToken.Integer),
                PdfTokenType.Real => new PdfReal(valueToken.Real),
                PdfTokenType.Name => TryCreateName(valueToken.Text),
                PdfTokenType.LiteralString => new PdfString(valueToken.Bytes, isHexadecimal: false),
                PdfTokenType.HexString => new PdfString(valueToken.Bytes, isHexadecimal: true),
                PdfTokenType.ArrayStart => ReadArrayOperand(tokenizer, 1),
                PdfTokenType.DictionaryStart => ReadDictionaryOperand(tokenizer, 1),
                PdfTokenType.Keyword when valueToken.Text is "true" or "false" => PdfBoolean.Of(valueToken.Text == "true"),
                _ => null,
            };

            if (value is not null)
            {
                // Once full, new keys are ignored and existing keys are not overwritten either.
                if (dict.Count < MaxOperandsPerOperation)
                {
                    dict[key] = value;
                }
            }
        }
    }

    /// <summary>
    /// Reads inline image data bytes up to the 'EI' terminator and moves the tokenizer past it.
    /// If no terminator is found, the rest of the content is taken as data.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadInlineImageData(PdfTokenizer tokenizer, ReadOnlyMemory<byte> content)
    {
        ReadOnlySpan<byte> span = content.Span;
        // Bytes are sliced straight from content, starting at the tokenizer's offset just after
        // the ID keyword.
        int startPosition = tokenizer.Position;

        // Skip the single whitespace separating 'ID' from data
        if (startPosition < span.Length && PdfCharacters.IsWhitespace(span[startPosition]))
        {
            startPosition++;
        }

        int endIdx = FindEndOfInlineImageData(span, startPosition);

        // Placing the tokenizer just past EI lets Parse continue with the next token; without a
        // terminator it moves to the end of content.
        tokenizer.Position = endIdx >= 0 ? endIdx : span.Length;

        // Data ends at the 'E' of the terminator
        int dataEnd = endIdx >= 0 ? endIdx - 2 : span.Length;

        // Example: bytes "abc EI" at offset 10 give endIdx 16 and dataEnd 14, so the slice is
        // offset 10, length 4, keeping the space before EI; if EI directly follows the separator,
        // dataEnd equals startPosition and the result is empty.
        if (dataEnd <= startPosition)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        return content.Slice(startPosition, dataEnd - startPosition);
    }

    /// <summary>
    /// Finds the index just past the terminating 'EI' sequence.
    /// Returns -1 if not found.
    /// </summary>
    private static int FindEndOfInlineImageData(ReadOnlySpan<byte> span, int from)
    {
        // Starting at index 1 or later keeps span[i - 1] in range, and stopping before the last
        // byte keeps span[i + 1] in range.
        for (int i = Math.Max(from, 1); i < span.Length - 1; i++)
        {
            if (span[i] == (byte)'E' && span[i + 1] == (byte)'I')
            {
                // Check that preceding byte is whitespace or a delimiter
                bool precedingIsWs = PdfCharacters.IsWhitespace(span[i - 1]) || PdfCharacters.IsDelimiter(span[i - 1]);
                // Check that following byte is whitespace, delimiter, or EOF
                bool followingIsWs = i + 2 >= span.Length ||
                    PdfCharacters.IsWhitespace(span[i + 2]) || PdfCharacters.IsDelimiter(span[i + 2]);

                // Requiring whitespace or a delimiter on both sides skips EI pairs embedded among
                // other image bytes; end of input also counts as a boundary after EI.
                if (precedingIsWs && followingIsWs)
                {
                    // Index past the 'I'; the caller subtracts 2 to reach the 'E'.
                    return i + 2;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Operands past the cap are dropped silently; the operator still gets an operation holding the
    /// first 64.
    /// </summary>
    private static void AddOperand(List<PdfObject> operands, PdfObject obj)
    {
        if (operands.Count < MaxOperandsPerOperation)
        {
            operands.Add(obj);
        }
    }

    /// <summary>
    /// Turns the constructor's ArgumentException into null so callers can skip invalid names; any
    /// other exception still propagates.
    /// </summary>
    private static PdfName? TryCreateName(string text)
    {
        try
        {
            return new PdfName(text);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static void AddElement(PdfArray arr, PdfObject obj)
    {
        if (arr.Count < MaxArrayElements)
        {
            arr.Add(obj);
        }
    }

    /// <summary>
    /// Reads elements until a closing bracket or end of input, so an unterminated array simply
    /// holds what was read.
    /// </summary>
    private static PdfArray ReadArrayOperand(PdfTokenizer tokenizer, int depth)
    {
        PdfArray arr = new PdfArray();

        if (depth > MaxNestingDepth)
        {
            return arr;
        }

        while (true)
        {
            PdfToken token = tokenizer.ReadToken();
            switch (token.Type)
            {
                case PdfTokenType.EndOfInput:
                case PdfTokenType.ArrayEnd:
                    return arr;
                case PdfTokenType.Integer:
                    AddElement(arr, new PdfInteger(token.Integer));
                    break;
                case PdfTokenType.Real:
                    AddElement(arr, new PdfReal(token.Real));
                    break;
                case PdfTokenType.Name:
                    PdfName? name = TryCreateName(token.Text);
                    if (name is not null)
                    {
                        AddElement(arr, name);
                    }
                    break;
                case PdfTokenType.LiteralString:
                    AddElement(arr, new PdfString(token.Bytes, isHexadecimal: false));
                    break;
                case PdfTokenType.HexString:
                    AddElement(arr, new PdfString(token.Bytes, isHexadecimal: true));
                    break;
                case PdfTokenType.ArrayStart:
                    AddElement(arr, ReadArrayOperand(tokenizer, depth + 1));
                    break;
                case PdfTokenType.DictionaryStart:
                    AddElement(arr, ReadDictionaryOperand(tokenizer, depth + 1));
                    break;
                // Keywords inside arrays, including true and false, and stray dictionary ends are
                // dropped here, unlike dictionary values.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Ends at a closing bracket or end of input and passes depth + 1 to nested containers.
    /// </summary>
    private static PdfDictionary ReadDictionaryOperand(PdfTokenizer tokenizer, int depth)
    {
        PdfDictionary dict = new PdfDictionary();

        if (depth > MaxNestingDepth)
        {
            return dict;
        }

        while (true)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput || token.Type == PdfTokenType.DictionaryEnd)
            {
                return dict;
            }
            if (token.Type != PdfTokenType.Name)
            {
                continue;
            }

            string key = token.Text;
            PdfToken valueToken = tokenizer.ReadToken();
            // A closing bracket right after a key ends the dictionary and drops that key.
            if (valueToken.Type == PdfTokenType.EndOfInput || valueToken.Type == PdfTokenType.DictionaryEnd)
            {
                return dict;
            }

            PdfObject? value = valueToken.Type switch
            {
                PdfTokenType.Integer => new PdfInteger(valueToken.Integer),
                PdfTokenType.Real => new PdfReal(valueToken.Real),
                PdfTokenType.Name => TryCreateName(valueToken.Text),
                PdfTokenType.LiteralString => new PdfString(valueToken.Bytes, isHexadecimal: false),
                PdfTokenType.HexString => new PdfString(valueToken.Bytes, isHexadecimal: true),
                PdfTokenType.ArrayStart => ReadArrayOperand(tokenizer, depth + 1),
                PdfTokenType.DictionaryStart => ReadDictionaryOperand(tokenizer, depth + 1),
                PdfTokenType.Keyword when valueToken.Text is "true" or "false" => PdfBoolean.Of(valueToken.Text == "true"),
                _ => null,
            };

            if (value is not null)
            {
                if (dict.Count < MaxOperandsPerOperation)
                {
                    dict[key] = value;
                }
            }
        }
    }
}

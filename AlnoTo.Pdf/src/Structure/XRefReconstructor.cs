/*
 * Rebuilds cross-reference data from raw bytes when the xref chain cannot be used. ScanForObjects
 * finds each 'N G obj' header and records a normal entry at the position of N. DiscoverTrailer
 * then takes the last parsed 'trailer' dictionary whose Root resolves through the caller's
 * resolver, or else builds a trailer that points at the lowest-numbered object typed Catalog.
 * Header parsing walks backward from the keyword over runs of whitespace and digits.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>Reconstructs a cross-reference table by scanning for indirect object headers.</summary>
public static class XRefReconstructor
{
    private static readonly byte[] ObjKeyword = "obj"u8.ToArray();
    private static readonly byte[] TrailerKeyword = "trailer"u8.ToArray();

    /// <summary>Scans document bytes for indirect object headers and returns the highest-offset entries.</summary>
    public static Dictionary<int, XRefEntry> ScanForObjects(ReadOnlyMemory<byte> data, PdfLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ReadOnlySpan<byte> span = data.Span;
        Dictionary<int, XRefEntry> entries = new();
        int searchOffset = 0;
        while (searchOffset < span.Length)
        {
            int keywordIndex = PdfParser.IndexOf(span, ObjKeyword, searchOffset);
            if (keywordIndex < 0)
            {
                break;
            }

            // searchOffset moves past each hit before any check, so a rejected match is never
            // found again.
            searchOffset = keywordIndex + ObjKeyword.Length;
            // Requiring whitespace before the keyword rejects the 'obj' inside 'endobj'.
            if (keywordIndex == 0 || !PdfCharacters.IsWhitespace(span[keywordIndex - 1]))
            {
                continue;
            }

            int afterKeyword = keywordIndex + ObjKeyword.Length;
            // A regular character right after the keyword rejects words such as 'objects'.
            if (afterKeyword < span.Length && PdfCharacters.IsRegular(span[afterKeyword]))
            {
                continue;
            }

            if (!TryParseObjectHeader(span, keywordIndex, out int number, out int generation, out int offset))
            {
                continue;
            }

            // A later header overwrites an earlier one for the same number, so the last occurrence
            // in the file wins.
            entries[number] = XRefEntry.Normal(offset, generation);
            // The limit counts distinct object numbers, and the exception ends the whole scan.
            if (entries.Count > options.MaxObjectCount)
            {
                throw new InvalidDataException($"Repair scan exceeded {options.MaxObjectCount} objects.");
            }
        }

        return entries;
    }

    /// <summary>Discovers a logical trailer dictionary or reconstructs one from a recovered catalog.</summary>
    public static PdfDictionary? DiscoverTrailer(ReadOnlyMemory<byte> data, XRefTable table, ObjectResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(resolver);
        ReadOnlySpan<byte> span = data.Span;
        PdfDictionary? selected = null;
        PdfObject? encryptReference = null;

        int searchOffset = 0;
        while (searchOffset < span.Length)
        {
            int trailerIndex = PdfParser.IndexOf(span, TrailerKeyword, searchOffset);
            if (trailerIndex < 0)
            {
                break;
            }

            searchOffset = trailerIndex + TrailerKeyword.Length;
            PdfObject? parsed;
            try
            {
                // Each trailer candidate is parsed with nesting limited to 64, and candidates that
                // fail to parse are skipped.
                PdfParser parser = new(data, 64)
                {
                    Position = trailerIndex + TrailerKeyword.Length
                };
                parsed = parser.ParseObject();
            }
            catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
            {
                continue;
            }

            // Across all trailers, the last one that has Root is kept, and the last Encrypt value
            // seen is remembered for the fallback.
            if (parsed is PdfDictionary trailer)
            {
                if (trailer.ContainsKey("Encrypt"))
                {
                    encryptReference = trailer["Encrypt"];
                }
                if (trailer["Root"] is not null)
                {
                    selected = trailer;
                }
            }
        }

        // The scanned trailer is returned only if its Root resolves to a dictionary; otherwise a
        // trailer is rebuilt from the objects themselves.
        if (selected is not null && ResolveRoot(resolver, selected["Root"]))
        {
            return selected;
        }

        int? catalogNumber = null;
        // Numbers are visited in ascending order and read with generation 0, so the
        // lowest-numbered catalog is chosen. Stream dictionaries are checked too, and objects that
        // fail to parse are skipped.
        int[] numbers = table.ObjectNumbers.OrderBy(static number => number).ToArray();
        foreach (int number in numbers)
        {
            PdfObject? value;
            try
            {
                value = resolver.GetObject(new(number, 0));
            }
            catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
            {
                continue;
            }

            PdfDictionary? candidate = value is PdfDictionary direct ? direct : (value as PdfStream)?.Dictionary;
            if (candidate is not null)
            {
                if (encryptReference is null && candidate["Encrypt"] is PdfObject candidateEncrypt)
                {
                    encryptReference = candidateEncrypt;
                }
                if (catalogNumber is null && candidate["Type"] is PdfName type && type.Value == "Catalog")
                {
                    catalogNumber = number;
                }
            }
        }

        if (catalogNumber is null)
        {
            return null;
        }

        // The rebuilt Root uses the catalog's scanned generation, or 0 if the table has no entry
        // for it.
        int generation = table.TryGet(catalogNumber.Value, out XRefEntry entry) ? entry.Generation : 0;
        PdfDictionary reconstructed = new()
        {
            ["Root"] = new PdfReference(catalogNumber.Value, generation)
        };
        if (encryptReference is not null)
        {
            reconstructed["Encrypt"] = encryptReference;
        }
        return reconstructed;
    }
    /// <summary>
    /// Treats the three parse exception types as an unresolvable Root instead of letting them
    /// escape.
    /// </summary>
    private static bool ResolveRoot(ObjectResolver resolver, PdfObject? reference)
    {
        try
        {
            return resolver.Resolve<PdfDictionary>(reference) is not null;
        }
        catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads 'number generation' backward from the byte before 'obj'. For '12 0 obj' with 'obj' at
    /// 5, skipping whitespace lands on 3, so the generation spans [3,4) and the number spans [0,2),
    /// and offset is 0. A number above int.MaxValue or a generation above 65535 fails.
    /// </summary>
    private static bool TryParseObjectHeader(ReadOnlySpan<byte> span, int objKeywordIndex, out int number, out int generation, out int offset)
    {
        number = 0;
        generation = 0;
        offset = 0;
        int index = objKeywordIndex - 1;
        index = SkipWhitespaceBackward(span, index);
        int genEnd = index + 1;
        index = ReadDigitsBackward(span, index);
        int genStart = index + 1;
        // An empty digit run means there is no generation, as in 'x obj'.
        if (genStart >= genEnd)
        {
            return false;
        }

        index = SkipWhitespaceBackward(span, index);
        int numEnd = index + 1;
        index = ReadDigitsBackward(span, index);
        offset = index + 1;
        if (offset >= numEnd)
        {
            return false;
        }

        if (!System.Buffers.Text.Utf8Parser.TryParse(span.Slice(genStart, genEnd - genStart), out long generationValue, out _)
            || !System.Buffers.Text.Utf8Parser.TryParse(span.Slice(offset, numEnd - offset), out long number64, out _)
            || number64 < 0
            || number64 > int.MaxValue
            || generationValue < 0
            || generationValue > ushort.MaxValue)
        {
            return false;
        }

        number = (int)number64;
        generation = (int)generationValue;
        return true;
    }
    /// <summary>
    /// Both backward helpers return the index of the byte that stopped the walk, or -1 when they
    /// reach the start of the buffer.
    /// </summary>
    private static int SkipWhitespaceBackward(ReadOnlySpan<byte> span, int index)
    {
        while (index >= 0 && PdfCharacters.IsWhitespace(span[index]))
        {
            index--;
        }

        return index;
    }
    private static int ReadDigitsBackward(ReadOnlySpan<byte> span, int index)
    {
        while (index >= 0 && span[index] is >= (byte)'0' and <= (byte)'9')
        {
            index--;
        }

        return index;
    }
}

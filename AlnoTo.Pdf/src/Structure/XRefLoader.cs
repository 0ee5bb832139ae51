/*
 * Finds the startxref offset in the file tail and walks the chain of xref sections from there,
 * parsing each one as a classic table or an xref stream into one shared table. The first section
 * reached supplies the returned trailer, and Prev links lead to older sections. An XRefStm entry
 * pulls in an extra stream section, and syntax errors in that stream are ignored.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>Loads a classic xref table or xref stream from the startxref offset.</summary>
public static class XRefLoader
{
    private static readonly byte[] StartXrefBytes = "startxref"u8.ToArray();
    /// <summary>Finds the startxref integer near the end of a PDF document.</summary>
    public static int FindStartXref(ReadOnlySpan<byte> data)
    {
        // Only the last 2048 bytes are searched, and the last 'startxref' in them wins; in a
        // 10,000-byte file the search starts at byte 7,952. Anything other than an integer token
        // after the keyword yields -1.
        int searchStart = Math.Max(0, data.Length - 2048);
        ReadOnlySpan<byte> tail = data.Slice(searchStart);
        int keyword = tail.LastIndexOf(StartXrefBytes);
        if (keyword < 0)
        {
            return -1;
        }

        PdfTokenizer tokenizer = new(data.ToArray())
        {
            Position = searchStart + keyword + StartXrefBytes.Length
        };
        PdfToken value = tokenizer.ReadToken();
        return value.Type == PdfTokenType.Integer ? (int)value.Integer : -1;
    }
    /// <summary>Loads one xref section, populates the table of entries, and returns its trailer dictionary.</summary>
    public static PdfDictionary Load(
        ReadOnlyMemory<byte> data,
        XRefTable table,
        PdfLoadOptions options,
        Func<PdfObject, PdfObject?> resolve)
    {
        int offset = FindStartXref(data.Span);
        if (offset < 0 || offset >= data.Length)
        {
            throw new PdfSyntaxException("The startxref value is missing or outside the document.", Math.Max(0, data.Length - 1));
        }

        PdfDictionary? selectedTrailer = null;
        HashSet<int> visited = new();
        // visited stops a Prev cycle such as A to B to A; a repeated offset ends the chain. The
        // count is checked after adding, so with MaxXRefSections of 2, two sections load and a
        // third throws before it is parsed.
        while (offset >= 0 && offset < data.Length && visited.Add(offset))
        {
            if (visited.Count > options.MaxXRefSections)
            {
                throw new PdfSyntaxException("The xref chain exceeded the configured limit.", offset);
            }

            PdfDictionary trailer = LoadSectionAt(data, offset, table, options, resolve);
            selectedTrailer ??= trailer;
            if (trailer["XRefStm"] is PdfInteger hybrid && hybrid.Value >= 0 && hybrid.Value < data.Length)
            {
                try
                {
                    _ = LoadSectionAt(data, (int)hybrid.Value, table, options, resolve);
                }
                catch (PdfSyntaxException)
                {
                    // Hybrid streams are auxiliary in PDF 1.5+. The table remains usable if they are malformed.
                }
            }

            // A Prev that is absent, negative or past the end yields -1, which ends the loop.
            offset = trailer["Prev"] is PdfInteger previous && previous.Value >= 0 && previous.Value < data.Length ? checked((int)previous.Value) : -1;
        }

        return selectedTrailer ?? throw new PdfSyntaxException("No xref trailer dictionary was loaded.", offset);
    }
    private static PdfDictionary LoadSectionAt(
        ReadOnlyMemory<byte> data,
        int offset,
        XRefTable table,
        PdfLoadOptions options,
        Func<PdfObject, PdfObject?> resolve)
    {
        PdfTokenizer tokenizer = new(data)
        {
            Position = offset
        };
        // A leading 'xref' keyword means a classic table; anything else must be an indirect object
        // whose value is a stream.
        PdfToken first = tokenizer.PeekToken();
        if (first.Type == PdfTokenType.Keyword && first.Text == "xref")
        {
            return ClassicXRefParser.Parse(data, offset, table);
        }

        PdfParser parser = new(data, options.MaxNestingDepth);
        if (parser.ParseIndirectObjectAt(offset).Value is not PdfStream stream)
        {
            throw new PdfSyntaxException("The startxref target is neither a classic xref table nor a stream object.", offset);
        }

        return XRefStreamParser.Parse(stream, table, resolve, options.MaxDecodedStreamBytes, options.Filters);
    }
}

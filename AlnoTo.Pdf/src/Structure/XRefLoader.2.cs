using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Lädt die Querverweisungstabelle aus einer PDF-Datei und baut sie in eine <see cref="XRefTable"/> ein.
/// </summary>
public static class XRefLoader
{
    /// <summary>
    /// Sucht das Schluesselwort <c>startxref</c> in den letzten 2048 Bytes und liest den folgenden Offset.
    /// </summary>
    /// <param name="data">Die PDF-Datei.</param>
    /// <returns>Der Offset oder -1 wenn keiner gefunden werden kann.</returns>
    public static int FindStartXref(ReadOnlySpan<byte> data)
    {
        // Only the last 2048 bytes are searched, and LastIndexOf picks the final "startxref",
        // which after incremental updates points at the newest section. For a 10000-byte file the
        // search starts at byte 7952.
        int searchStart = Math.Max(0, data.Length - 2048);
        int keyword = data[searchStart..].LastIndexOf(StartXrefKeyword);

        if (keyword < 0)
        {
            return -1;
        }

        PdfTokenizer tokenizer = new(data.ToArray())
        {
            Position = searchStart + keyword + StartXrefKeyword.Length,
        };

        PdfToken token = tokenizer.ReadToken();
        // Any token other than an integer after the keyword counts as not found.
        return token.Type == PdfTokenType.Integer ? (int)token.Integer : -1;
    }

    /// <summary>
    /// Lädt alle Querverweisdaten aus der PDF-Datei und liefert das aktuellste Trailer-Wörterbuch zurück.
    /// </summary>
    /// <param name="data">Die PDF-Datei.</param>
    /// <param name="table">Die Zieltabelle für die Querverweisdaten.</param>
    /// <param name="options">Die Ladeoptionen.</param>
    /// <param name="resolve">Callback für das Auflösen von Objekten.</param>
    /// <returns>Der Trailer des PDF-Dokuments.</returns>
    /// <exception cref="PdfSyntaxException">Wird ausgeworfen wenn kein gültiger Querverweis gefunden wird oder zu viele Abschnitte vorliegen.</exception>
    public static PdfDictionary Load(
        ReadOnlyMemory<byte> data,
        XRefTable table,
        PdfLoadOptions options,
        Func<PdfObject, PdfObject?> resolve)
    {
        int offset = FindStartXref(data.Span);

        // The first offset is checked strictly and throws. Later out-of-range Prev values just end
        // the chain below.
        if (offset < 0 || offset >= data.Length)
        {
            throw new PdfSyntaxException(
                "Kein gueltiges 'startxref' gefunden.",
                Math.Max(0, data.Length - 1));
        }

        PdfDictionary? bestTrailer = null;
        HashSet<int> visited = [];

        // visited stops Prev chains that lead back to an offset already read. The check below
        // allows at most MaxXRefSections sections.
        while (offset is >= 0 && offset < data.Length && visited.Add(offset))
        {
            if (visited.Count > options.MaxXRefSections)
            {
                throw new PdfSyntaxException("Zu viele xref-Sektionen.", offset);
            }

            PdfDictionary trailer = LoadSection(data, offset, table, options, resolve);
            // The first section read is the newest, so its trailer is kept. Older trailers reached
            // through Prev only feed the table.
            bestTrailer ??= trailer;

            // Hybride Dateien
            if (trailer["XRefStm"] is PdfInteger hybrid
                && hybrid.Value >= 0 && hybrid.Value < data.Length)
            {
                try
                {
                    // Only PdfSyntaxException from the hybrid stream is swallowed; other
                    // exceptions still abort the load.
                    _ = LoadSection(
                        data,
                        (int)hybrid.Value,
                        table,
                        options,
                        resolve);
                }
                catch (PdfSyntaxException)
                {
                    // Fehlerhafter Hybrid-Stream: die klassische Tabelle bleibt maßgebend.
                }
            }

            // A Prev that is missing, negative or beyond the data ends the chain without an error.
            offset = trailer["Prev"] is PdfInteger prev && prev.Value >= 0 && prev.Value < data.Length
                ? (int)prev.Value
                : -1;
        }

        return bestTrailer ?? throw new PdfSyntaxException("Kein Trailer gefunden.", offset);
    }

    /// <summary>
    /// Lädt Querverweise entweder als klassischer <c>xref</c>-Abschnitt
    /// oder als xref-Stream.
    /// </summary>
    /// <param name="data">Die PDF-Datei.</param>
    /// <param name="offset">Das Offset des Abschnitts in der Datei.</param>
    /// <param name="table">Die Querverweistabelle.</param>
    /// <param name="options">Die Ladeoptionen.</param>
    /// <param name="resolve">Callback für das Auflösen von Objekten.</param>
    /// <returns>Der Trailer des Abschnitts.</returns>
    /// <exception cref="PdfSyntaxException">Wird ausgeworfen wenn der angegebene Offset kein gültiger Querverweisdatensatz ist.</exception>
    private static PdfDictionary LoadSection(
        ReadOnlyMemory<byte> data,
        int offset,
        XRefTable table,
        PdfLoadOptions options,
        Func<PdfObject, PdfObject?> resolve)
    {
        PdfTokenizer tokenizer = new(data) { Position = offset };

        // 1. Klassische xref-Tabelle
        if (tokenizer.PeekToken() is { Type: PdfTokenType.Keyword, Text: "xref" })
        {
            // Only a section starting with the "xref" keyword is treated as classic. Anything else
            // must be an indirect object that is a stream.
            return ClassicXRefParser.Parse(data, offset, table);
        }

        // 2. xref-Stream (PDF >= 1.5)
        PdfParser containerParser = new(data, options.MaxNestingDepth);
        (_, PdfObject parsed) = containerParser.ParseIndirectObjectAt(offset);

        if (parsed is not PdfStream container)
        {
            throw new PdfSyntaxException(
                "Erwartet wurde eine xref-Tabelle oder ein xref-Stream.",
                offset);
        }

        return XRefStreamParser.Parse(
            container,
            table,
            resolve,
            options.MaxDecodedStreamBytes,
            options.Filters);
    }

    /// <summary>
    /// Keyword <c>startxref</c> als Bytefolge.
    /// </summary>
    private static readonly byte[] StartXrefKeyword =
        "startxref"u8.ToArray();
}

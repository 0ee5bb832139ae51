using System.Buffers;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// Hilfsmethoden fuer PDF-Content-Streams.
/// </summary>
public static class PdfStreamDecoder
{
    /// <summary>
    /// Dekodiert den Stream mit der in /Filter deklarierten Filterkette.
    /// </summary>
    /// <param name="stream">PDF-Stream.</param>
    /// <param name="resolve">Resolver fuer indirekte Filter.</param>
    /// <param name="registry">Filterregistrierung.</param>
    /// <param name="maxDecodedBytes">Maximale Bytegroesse.</param>
    /// <returns>Dekodierte Streamdaten.</returns>
    public static byte[] Decode(PdfStream stream, Func<PdfObject, PdfObject> resolve, FilterRegistry registry, long maxDecodedBytes)
    {
        // With no filters the loop is skipped and the raw stream data is returned undecoded.
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(registry);
        // Filter and DecodeParms may each be a single object or an array. Both become lists so
        // that index i pairs filter i with parameter set i.
        List<PdfObject> filters = ToList(resolve(stream.Dictionary["Filter"]), resolve);
        List<PdfObject> parameters = ToList(resolve(stream.Dictionary["DecodeParms"]), resolve);
        byte[] current = stream.RawData.ToArray();
        for (int i = 0; i < filters.Count; i++)
        {
            // Every entry must be a name. An array item the resolver turned into PdfNull also
            // fails here.
            if (filters[i] is not PdfName filterName)
            {
                throw new InvalidDataException("Filtereintrag ist kein Name.");
            } // Ende von if werden geprueft die Vorgaben
            // Crypt is skipped without decoding, and the data passes unchanged to the next filter.
            if (string.Equals(filterName.Value, "Crypt", StringComparison.Ordinal))
            {
                continue;
            } // Ende von if werden geprueft die Vorgaben
            if (!registry.TryGet(filterName.Value, out IPdfFilter? filter))
            {
                throw new NotSupportedException($"Filter '{filterName.Value}' wird nicht unterstuetzt.");
            } // Ende von if werden geprueft die Vorgaben
            // Parameters are matched by position. A shorter list or a non-dictionary entry yields
            // null parameters for that filter.
            PdfDictionary? filterParameters = i < parameters.Count ? resolve(parameters[i]) as PdfDictionary : null;
            current = filter.Decode(current, filterParameters, maxDecodedBytes);
            // The limit is handed to each filter and checked again after each stage, so any
            // stage's oversized output stops the chain.
            if (current.Length > maxDecodedBytes)
            {
                throw new InvalidDataException($"Dekodierter Stream ueberschreitet das Budget von {maxDecodedBytes} Bytes.");
            } // Ende von if werden geprueft die Vorgaben
        } // Ende von for (int i = 0; i < filters.Count; i = i + 1)
        return current;
    }
    /// <summary>
    /// Wandelt einen Filter- oder Parameterwert in eine Liste um.
    /// </summary>
    /// <param name="value">Datenwert.</param>
    /// <param name="resolve">Resolver fuer indirekte PDF-Objekte.</param>
    /// <returns>Listenergebnis.</returns>
    private static List<PdfObject> ToList(PdfObject value, Func<PdfObject, PdfObject> resolve)
    {
        // Null or PdfNull gives an empty list. Array items are resolved one by one, with null
        // mapped to PdfNull. Any other value becomes a one-element list.
        return value switch
        {
            // Dieser Pfad setzt das vorhandene Datenformat in den benoetigten Wert um.
            null or PdfNull => [],
            // Dieser Pfad setzt das vorhandene Datenformat in den benoetigten Wert um.
            PdfArray values => values.Select(item => resolve(item) ?? PdfNull.Instance).ToList(),
            // Dieser Pfad setzt das vorhandene Datenformat in den benoetigten Wert um.
            _ => [value]
        };
    } // Ende von private static List<PdfObject> ToList(PdfObject value, Func<PdfObject, PdfObject> resolve)
} // Ende von public static class PdfStreamDecoder

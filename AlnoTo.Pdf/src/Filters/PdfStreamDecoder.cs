/*
 * Decodes a stream's raw bytes by running each Filter entry in order, paired by index with its
 * DecodeParms entry, through filters from the registry. Either entry may be a single object or an
 * array, and Flatten turns both into lists.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

public static class PdfStreamDecoder
{
    public static byte[] Decode(PdfStream stream, Func<PdfObject, PdfObject?> resolve, FilterRegistry registry, long maxDecodedBytes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(registry);

        // A missing or null Filter gives an empty list, so the raw bytes come back unchanged as a
        // new array.
        List<PdfObject> filters = Flatten(resolve(stream.Dictionary[PdfName.Filter]), resolve);
        List<PdfObject> decodeParameters = Flatten(resolve(stream.Dictionary[PdfName.DecodeParms]), resolve);
        byte[] data = stream.RawData.ToArray();

        for (int i = 0; i < filters.Count; i++)
        {
            if (filters[i] is not PdfName name)
                throw new InvalidDataException("Filter entries must be PDF names.");

            // Crypt is skipped without a registry lookup, and its parameter slot at the same index
            // is left unused.
            if (string.Equals(name.Value, "Crypt", StringComparison.Ordinal))
                continue;

            if (!registry.TryGet(name.Value, out IPdfFilter? filter))
                throw new NotSupportedException($"Stream filter '{name.Value}' is not supported by the safe PDF filter registry.");

            // A missing or non-dictionary entry gives null. For example, with two filters and one
            // DecodeParms entry, the second filter gets null.
            PdfDictionary? parameters = i < decodeParameters.Count ? resolve(decodeParameters[i]) as PdfDictionary : null;
            data = filter.Decode(data, parameters, maxDecodedBytes);
            // The limit is checked again after each step as well as being passed to the filter.
            if (data.Length > maxDecodedBytes)
                throw new InvalidDataException($"Decoded PDF stream exceeds two-tier limit of {maxDecodedBytes} bytes.");
        }

        return data;
    }

    private static List<PdfObject> Flatten(PdfObject? value, Func<PdfObject, PdfObject?> resolve)
    {
        if (value is null || value is PdfNull)
            return [];
        if (value is PdfArray array)
        {
            // Unresolvable items become PdfNull so the positions stay aligned. As a filter, such
            // an item then fails the name check.
            return array.Select(item => resolve(item) ?? PdfNull.Instance).ToList();
        }

        return [value];
    }
}

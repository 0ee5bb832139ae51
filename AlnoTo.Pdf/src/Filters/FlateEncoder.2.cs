using AlnoTo.Pdf.Objects;
using AlnoTo.Kompression;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// FlateEncode (ISO 32000-2 §7.4.4): deflatet Rohdaten nach RFC 1950/1951 (siehe <c>Zlib</c>), lesbar von
/// <see cref="FlateDecodeFilter"/> und Dritt-Readern.
/// </summary>
public static class FlateEncoder
{
    public static byte[] Encode(ReadOnlySpan<byte> data) => Zlib.Deflate(data);

    /// <summary>
    /// Rohdaten → komprimierter <see cref="PdfStream"/>: Kopie von <paramref name="baseDictionary"/> mit gesetztem <c>/Filter /FlateDecode</c>.
    /// Stand bereits ein <c>/Filter</c> im Dictionary, bleiben Einträge und Rohdaten unverändert (doppeltes Filtern verhindert).
    /// </summary>
    public static PdfStream CompressStream(PdfDictionary baseDictionary, ReadOnlyMemory<byte> raw)
    {
        System.ArgumentNullException.ThrowIfNull(baseDictionary);

        // Defensive Kopie: das aufrufende Dictionary bleibt unverändert.
        var dictionary = new PdfDictionary();
        // Shallow copy: the entry values are the same objects as in baseDictionary.
        foreach (var (key, value) in baseDictionary.Entries)
            dictionary[key] = value;

        // With a Filter already present the data is taken as already encoded and kept
        // uncompressed.
        if (baseDictionary.ContainsKey("Filter"))
            return new PdfStream(dictionary, raw);

        var compressed = Encode(raw.Span);
        // Set only on the copy, so baseDictionary never gains a Filter entry.
        dictionary["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(dictionary, compressed);
    }
}

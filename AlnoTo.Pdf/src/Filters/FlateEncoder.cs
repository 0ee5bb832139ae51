using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// FlateDecode tömörítő (PDF 32000 §7.4.4): a zlib/DEFLATE tömörítés és a <c>/Filter /FlateDecode</c>
/// bejegyzés — a nyilvántartott Flate-dekódoló (<see cref="FlateDecodeFilter"/>) fordítottja.
/// </summary>
public static class FlateEncoder
{
    /// <summary>Zlib-tömörítés.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> data) => Zlib.Deflate(data);

    /// <summary>
    /// Megtömöríti a streamet: a szótár bejegyzései átmásolódnak és <c>/Filter /FlateDecode</c>-dal
    /// egészülnek ki, a data pedig egy zlib blob lesz. Ha a szótárban már van szűrő, a data változatlan marad.
    /// </summary>
    public static PdfStream CompressStream(PdfDictionary baseDictionary, ReadOnlyMemory<byte> raw)
    {
        ArgumentNullException.ThrowIfNull(baseDictionary);
        // The entries are copied, so the caller's dictionary is never modified.
        var dict = new PdfDictionary();
        foreach ((string key, PdfObject value) in baseDictionary.Entries)
        {
            dict[key] = value;
        }

        // When a filter is already set, the raw bytes are stored as they are and no FlateDecode
        // entry is added.
        if (baseDictionary.ContainsKey("Filter"))
        {
            // Nem írjuk magunk a szűrőt: a /DCTDecode stb. miatt a hívó tudhatja csak eldönteni.
            return new PdfStream(dict, raw);
        }

        byte[] encoded = Encode(raw.Span);
        // No /Length is set here; only /Filter is added to the copied entries.
        dict["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(dict, encoded);
    }
}

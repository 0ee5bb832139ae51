using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>ASCII85Decode (ISO 32000-2 §7.4.3): dekodiert die Stream-Daten aus ASCII85 in binäre Daten.</summary>
public sealed class Ascii85DecodeFilter : IPdfFilter
{
    public string Name => "ASCII85Decode";

    /// <summary>
    /// Parameters are ignored, and maxDecodedBytes goes unchanged to the decoder.
    /// </summary>
    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
        => Ascii85Decoder.Decode(data, maxDecodedBytes);
}

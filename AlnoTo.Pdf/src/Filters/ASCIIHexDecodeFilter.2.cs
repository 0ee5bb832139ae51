using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>ASCIIHexDecode (ISO 32000-2 §7.4.2): dekodiert die Stream-Daten aus ASCII-Hex in binäre Daten.</summary>
public sealed class ASCIIHexDecodeFilter : IPdfFilter
{
    public string Name => "ASCIIHexDecode";

    /// <summary>
    /// Parameters are ignored, and maxDecodedBytes goes unchanged to the decoder.
    /// </summary>
    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
        => AsciiHexDecoder.Decode(data, maxDecodedBytes);
}

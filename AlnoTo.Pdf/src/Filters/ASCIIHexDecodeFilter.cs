using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>PDF filter (/AHx): ASCII Hex decoding (PDF 32000 §7.4.2).</summary>
public sealed class ASCIIHexDecodeFilter : IPdfFilter
{
    public string Name => "ASCIIHexDecode";

    /// <summary>
    /// Parameters are ignored; maxDecodedBytes is passed on unchanged.
    /// </summary>
    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
        => AsciiHexDecoder.Decode(data, maxDecodedBytes);
}

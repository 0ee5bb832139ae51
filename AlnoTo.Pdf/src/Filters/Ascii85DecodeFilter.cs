/*
 * Adapts the shared Ascii85 decoder to the PDF filter interface, ignoring the decode parameters
 * and passing the output size limit straight through.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>PDF filter (/A85): Ascii85/Base85 decoding (PDF 32000 §7.4.3).</summary>
public sealed class Ascii85DecodeFilter : IPdfFilter
{
    public string Name => "ASCII85Decode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
        => Ascii85Decoder.Decode(data, maxDecodedBytes);
}

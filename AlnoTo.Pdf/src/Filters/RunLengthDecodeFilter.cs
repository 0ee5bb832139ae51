/*
 * Wraps the run-length decoder as the RunLengthDecode filter and ignores any decode parameters.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

public sealed class RunLengthDecodeFilter : IPdfFilter
{
    public string Name => "RunLengthDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes) => RunLengthDecoder.Decode(data, maxDecodedBytes);
}

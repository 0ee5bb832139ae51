/*
 * Decodes LZW data within the size limit, honouring /EarlyChange, and then applies the same
 * predictor step as the Flate filter.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>A PDF filter (/LZW): LZW dekompresszió (PDF 32000 §7.4.5), majd prediktor.</summary>
public sealed class LzwDecodeFilter : IPdfFilter
{
    public string Name => "LZWDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        // EarlyChange defaults to 1, so early change is on unless the parameter is exactly 0.
        bool earlyChange = IntParameter(parameters, "EarlyChange", 1) != 0;
        byte[] decoded = LzwDecoder.Decode(data, maxDecodedBytes, earlyChange);
        // Predictor values of 1 or less leave the decoded bytes untouched; Colors,
        // BitsPerComponent and Columns otherwise default to 1, 8 and 1.
        int predictor = IntParameter(parameters, "Predictor", 1);
        if (predictor <= 1)
        {
            return decoded;
        }

        return Predictor.Apply(decoded, predictor,
            IntParameter(parameters, "Colors", 1),
            IntParameter(parameters, "BitsPerComponent", 8),
            IntParameter(parameters, "Columns", 1));
    }

    private static int IntParameter(PdfDictionary? parameters, string key, int fallback)
        => parameters?[key] is PdfInteger integer ? (int)integer.Value : fallback;
}

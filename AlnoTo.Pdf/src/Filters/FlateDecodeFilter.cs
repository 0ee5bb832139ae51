/*
 * Inflates zlib data within the size limit and, when /Predictor is above 1, runs the result
 * through Predictor.Apply with the row layout read from the parameters.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>PDF filter (/Fl): FlateDecode — zlib/DEFLATE kibontás, majd prediktor (PDF 32000 §7.4.4).</summary>
public sealed class FlateDecodeFilter : IPdfFilter
{
    public string Name => "FlateDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        byte[] inflated = Zlib.Inflate(data, maxDecodedBytes);
        int predictor = IntParameter(parameters, "Predictor", 1);
        // Predictor 1, the default, and any smaller value mean no prediction, so the inflated
        // bytes are returned unchanged.
        if (predictor <= 1)
        {
            return inflated;
        }

        return Predictor.Apply(inflated, predictor,
            IntParameter(parameters, "Colors", 1),
            IntParameter(parameters, "BitsPerComponent", 8),
            IntParameter(parameters, "Columns", 1));
    }

    /// <summary>
    /// A null dictionary or a value that is not a PdfInteger gives the fallback.
    /// </summary>
    private static int IntParameter(PdfDictionary? parameters, string key, int fallback)
        => parameters?[key] is PdfInteger integer ? (int)integer.Value : fallback;
}

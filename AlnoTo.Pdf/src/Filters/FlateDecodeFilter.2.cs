/*
 * Inflates zlib data within the caller's decoded-size limit. When DecodeParms carry a Predictor
 * above 1, it passes the bytes, together with Colors, BitsPerComponent and Columns, to
 * Predictor.Apply.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>FlateDecode (ISO 32000-2 §7.4.4): dekodiert ZLIB/Deflate-komprimierte Streamdaten; ohne Prädiktor-Parameter wird das Ergebnis unverändert zurückgegeben.</summary>
public sealed class FlateDecodeFilter : IPdfFilter
{
    public string Name => "FlateDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        byte[] decoded = Zlib.Inflate(data, maxDecodedBytes);
        // A missing or non-integer Predictor counts as 1, so the inflated bytes are returned
        // unchanged.
        int predictor = GetInt(parameters, "Predictor", 1);
        return predictor <= 1
            ? decoded
            : Predictor.Apply(decoded, predictor, GetInt(parameters, "Colors", 1), GetInt(parameters, "BitsPerComponent", 8), GetInt(parameters, "Columns", 1));
    }

    /// <summary>
    /// A null dictionary or a value that is not a PdfInteger yields the fallback.
    /// </summary>
    private static int GetInt(PdfDictionary? parameters, string key, int fallback) =>
        parameters?[key] is PdfInteger integer ? (int)integer.Value : fallback;
}

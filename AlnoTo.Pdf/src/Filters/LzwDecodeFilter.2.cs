/*
 * Decompresses LZW data within the decoded-size limit, with EarlyChange read from DecodeParms.
 * When Predictor is above 1, it undoes the predictor as the Flate filter does.
 */
using AlnoTo.Kompression;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>LZWDecode (ISO 32000-2 §7.4.4): dekomprimiert LZW-codierte Streamdaten mit dem <c>EarlyChange</c>-Parameter; ohne Prädiktor-Parameter wird das Ergebnis unverändert zurückgegeben.</summary>
public sealed class LzwDecodeFilter : IPdfFilter
{
    public string Name => "LZWDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        // EarlyChange defaults to 1, and any integer other than 0 counts as true, so 2 also
        // selects early change.
        bool earlyChange = GetInt(parameters, "EarlyChange", 1) != 0;
        byte[] decoded = LzwDecoder.Decode(data, maxDecodedBytes, earlyChange);
        // Predictor defaults to 1, which returns the LZW output unchanged.
        int predictor = GetInt(parameters, "Predictor", 1);
        return predictor <= 1
            ? decoded
            : Predictor.Apply(decoded, predictor, GetInt(parameters, "Colors", 1), GetInt(parameters, "BitsPerComponent", 8), GetInt(parameters, "Columns", 1));
    }

    private static int GetInt(PdfDictionary? parameters, string key, int fallback) =>
        parameters?[key] is PdfInteger integer ? (int)integer.Value : fallback;
}

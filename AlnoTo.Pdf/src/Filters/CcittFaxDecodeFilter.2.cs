using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// CCITT-Fax-Dekompression des <c>/CCITTFaxDecode</c>-Filters (ISO 32000-2 §7.4.6, Spezifikation ITU-T T.4/T.6).
/// Dekodiert <c>K &lt; 0</c> (Group 4, 2D) und <c>K = 0</c> (Group 3 One-Dimensional);
/// Group 3 2D (<c>K &gt; 0</c>) ist nicht umgesetzt (klarer Fehler, <see cref="NotSupportedException"/>).
/// <c>K</c>, <c>Columns</c>, <c>Rows</c>, <c>BlackIs1</c> und <c>EncodedByteAlign</c> werden aus den DecodeParms
/// gelesen und an den Decoder übergeben.
/// </summary>
public sealed class CcittFaxDecodeFilter : IPdfFilter
{
    public string Name => "CCITTFaxDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        CcittFaxOptions options = Optionen(parameters);
        // The sign of K selects the scheme: negative means Group 4, zero means Group 3 1D, and
        // positive throws.
        if (options.K < 0)
            return CcittFaxDecoder.DecodeGroup4(data, options, maxDecodedBytes);
        if (options.K == 0)
            return CcittFaxDecoder.DecodeGroup3OneDimensional(data, options, maxDecodedBytes);
        throw new NotSupportedException("CCITTFaxDecode: Group 4 (K < 0) und Group 3 1D (K = 0) sind umgesetzt; Group 3 gemischt 2D (K > 0) nicht.");
    }

    internal static CcittFaxOptions Optionen(PdfDictionary? parameters)
    {
        // An absent K counts as 0, which selects Group 3 1D.
        int kind = GetInt(parameters, "K", 0);
        int columns = GetInt(parameters, "Columns", 1728); // Vorgabe nach §7.4.6
        int rows = GetInt(parameters, "Rows", 0);
        bool blackIs1 = GetBool(parameters, "BlackIs1");
        bool byteAlign = GetBool(parameters, "EncodedByteAlign");
        // Columns outside 1 to 2^20 (1,048,576) fall back to 1728, so the decoder never gets a
        // zero, negative or huge line width.
        if (columns is < 1 or > 1 << 20)
            columns = 1728;
        return new CcittFaxOptions(kind, columns, rows, blackIs1, byteAlign);
    }

    private static int GetInt(PdfDictionary? dict, string key, int fallback)
    {
        // Only PdfInteger counts here; a real or any other object falls back to the default.
        if (dict?.TryGetValue(key, out PdfObject obj) == true && obj is PdfInteger i)
            return (int)i.Value;
        return fallback;
    }

    private static bool GetBool(PdfDictionary? dict, string key, bool defaultValue = false)
    {
        if (dict?.TryGetValue(key, out PdfObject obj) == true && obj is PdfBoolean b)
            return b.Value;
        return defaultValue;
    }
}

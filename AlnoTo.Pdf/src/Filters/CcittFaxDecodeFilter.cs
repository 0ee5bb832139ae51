/*
 * Decodes CCITT fax-compressed image data by reading the parameter dictionary into options, then
 * choosing Group 4 or one-dimensional Group 3 decoding by the sign of K. The output size limit is
 * passed to whichever decoder runs.
 */
using AlnoTo.Imaging;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>PDF filter (/CCITT, /CCF): ITU-T T.4/T.6 (CCITT Group 3/4) decompression (PDF 32000 §7.4.6).</summary>
public sealed class CcittFaxDecodeFilter : IPdfFilter
{
    public string Name => "CCITTFaxDecode";

    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        CcittFaxOptions options = ParseOptions(parameters);

        // A negative K selects pure two-dimensional Group 4 coding, while K above 0 (mixed 1D/2D)
        // reaches the exception below.
        if (options.K < 0)
        {
            return CcittFaxDecoder.DecodeGroup4(data, options, maxDecodedBytes);
        }

        if (options.K == 0)
        {
            return CcittFaxDecoder.DecodeGroup3OneDimensional(data, options, maxDecodedBytes);
        }

        throw new NotSupportedException("CCITT K>0 (Mixed 1D/2D / Group3-2D) filter scheme is not supported.");
    }

    internal static CcittFaxOptions ParseOptions(PdfDictionary? dict)
    {
        int k = IntOf(dict, "K", 0);
        int columns = IntOf(dict, "Columns", 1728);
        int rows = IntOf(dict, "Rows", 0);
        bool blackIs1 = BoolOf(dict, "BlackIs1", false);
        bool endOfBlock = BoolOf(dict, "EndOfBlock", false);

        // A Columns value of 0, a negative one, or one above 1 << 20 (1 048 576) is replaced by
        // the default 1728 rather than rejected; K, Rows and the flags are kept as read.
        if (columns < 1 || columns > 1 << 20)
        {
            columns = 1728;
        }

        return new CcittFaxOptions(k, columns, rows, blackIs1, endOfBlock);
    }

    /// <summary>
    /// A null dictionary, a missing key or a value that is not a PdfInteger, such as a real, yields
    /// the fallback; the integer value is narrowed to int by the cast.
    /// </summary>
    private static int IntOf(PdfDictionary? dict, string key, int fallback)
        => dict?.TryGetValue(key, out PdfObject? o) == true && o is PdfInteger pi ? (int)pi.Value : fallback;

    private static bool BoolOf(PdfDictionary? dict, string key, bool fallback)
        => dict?.TryGetValue(key, out PdfObject? o) == true && o is PdfBoolean pb ? pb.Value : fallback;
}

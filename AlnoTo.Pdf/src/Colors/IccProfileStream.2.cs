/*
 * Wraps raw ICC profile bytes in a Flate-compressed PDF stream whose dictionary records the
 * component count and an optional alternate color space.
 */
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors
{
    public static class IccProfileStream
    {
        /// <summary>
        /// Accepts only 1, 3 or 4; the unsigned cast wraps values below 3 to large numbers, so only
        /// 3 and 4 pass that test.
        /// </summary>
        public static bool IsValidComponentCount(int n) => n == 1 || (uint)(n - 3) <= 1u;   

        public static PdfStream Build(ReadOnlyMemory<byte> profile, int n, PdfObject? alternate)
        {
            var dict = new PdfDictionary { ["N"] = new PdfInteger(n) };
            if (alternate != null) dict["Alternate"] = alternate;

            return FlateEncoder.CompressStream(dict, profile);
        }

    }
}

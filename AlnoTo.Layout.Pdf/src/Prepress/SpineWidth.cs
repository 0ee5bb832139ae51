/*
 * Computes spine width in millimetres from the page count and stock thickness. Both methods count
 * leaves as half the pages times the text stock thickness, then add outer layers: an optional
 * cover on each side for perfect binding, or two boards and two joints for hardcover. Validation
 * runs before any arithmetic, so bad input throws instead of producing a width.
 */
using System;

namespace AlnoTo.Layout.Pdf.Prepress
{
    public static class SpineWidth
    {
        // Perfect-binding spine: the bound leaves' thickness plus the cover on both sides.
        public static double ForPerfectBinding(int pageCount, PaperStock textPaper, PaperStock? coverPaper = null)
        {
            ArgumentNullException.ThrowIfNull(textPaper);
            Validate(pageCount);
            // 200 pages of 0.1 mm stock give 100 leaves, or 10 mm; a 0.3 mm cover then adds 0.6
            // mm, for 10.6 mm in total.
            var textPart = pageCount / 2d * textPaper.ThicknessMillimeters;
            // One cover thickness per side
            var coverEdge = 2d * (coverPaper?.ThicknessMillimeters ?? 0d);
            return textPart + coverEdge;
        }

        // Hardcover spine: the leaves' thickness plus both boards and both joint allowances.
        public static double ForHardcover(int pageCount, PaperStock textPaper, double boardThicknessMillimeters, double jointMillimeters)
        {
            ArgumentNullException.ThrowIfNull(textPaper);
            Validate(pageCount);
            Validate(boardThicknessMillimeters, nameof(boardThicknessMillimeters));
            Validate(jointMillimeters, nameof(jointMillimeters));
            var textPart = pageCount / 2d * textPaper.ThicknessMillimeters;
            var boardsPart = 2d * boardThicknessMillimeters;
            var jointsPart = 2d * jointMillimeters;
            return textPart + boardsPart + jointsPart;
        }

        private static void Validate(int pageCount)
        {
            if (pageCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageCount), pageCount, "A spine has at least 1 page.");
            }
            // An odd count would leave half a leaf in pageCount / 2d, so it is refused.
            if (pageCount % 2 != 0)
            {
                throw new ArgumentException($"A spine page count must be even (got {pageCount})." + " Pad the book with blank pages.", nameof(pageCount));
            }
        }

        private static void Validate(double value, string paramName)
        {
            // Zero passes here, so a zero board or joint simply adds nothing.
            if (!double.IsFinite(value) || value < 0d)
            {
                throw new ArgumentOutOfRangeException(paramName, value, "The value must be finite and must not be negative.");
            }
        }
    }
}

/*
 * Chooses a printing work style and places one collation mark per signature along a spine.
 * Recommend returns sheetwork unless the job is one-up, and then picks work-and-turn or
 * work-and-tumble by the gripper flag. ComputeMarks validates every measure first, then spaces the
 * marks evenly so the first sits one mark length below the spine length and the last reaches zero.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress
{
    public static class SheetWork
    {
        public const double DefaultMarkLengthMm = 8d;
        public const double DefaultMarkWidthMm = 3d;

        public static double MarkLengthMm => DefaultMarkLengthMm;

        public static PrintingWorkStyle Recommend(bool oneUp, bool sameGripperEdge = true)
        {
            if (!oneUp)
            {
                return PrintingWorkStyle.Sheetwork;
            }
            // A one-up job with no gripper argument gets work-and-turn, since the flag defaults to
            // true.
            return sameGripperEdge ? PrintingWorkStyle.WorkAndTurn : PrintingWorkStyle.WorkAndTumble;
        }

        // Collation marks along the spine: signature k's mark steps down from the top of the spine
        // by k * (spineLengthMm - markLengthMm) / (signatureCount - 1).
        public static IReadOnlyList<CollationMark> ComputeMarks(
            int signatureCount,
            double spineLengthMm,
            double markLengthMm = DefaultMarkLengthMm,
            double markWidthMm = DefaultMarkWidthMm)
        {
            if (signatureCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(signatureCount), signatureCount, "A sheet-work map has at least 1 signature.");
            }
            Validate(spineLengthMm, nameof(spineLengthMm));
            Validate(markLengthMm, nameof(markLengthMm));
            Validate(markWidthMm, nameof(markWidthMm));
            var usable = spineLengthMm - markLengthMm;
            // For 4 signatures on a 200 mm spine with 8 mm marks, usable is 192 and step 64,
            // giving y of 192, 128, 64 and 0; a single signature takes step 0, which avoids a
            // division by zero, and its mark sits at 192.
            var step = signatureCount > 1 ? usable / (signatureCount - 1) : 0d;
            var marks = new CollationMark[signatureCount];
            for (var i = 0; i < signatureCount; i++)
            {
                var y = spineLengthMm - markLengthMm - i * step;
                marks[i] = new CollationMark(i, 0d, y, markWidthMm, markLengthMm);
            }
            return marks;
        }

        private static void Validate(double value, string paramName)
        {
            // Zero is rejected along with NaN, infinities and negatives.
            if (!double.IsFinite(value) || value <= 0d)
            {
                throw new ArgumentOutOfRangeException(paramName, value, "The value must be a positive, finite number.");
            }
        }
    }
}

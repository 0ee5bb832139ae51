using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress
{
    public static class SaddleStitchCreep
    {
        // Creep for each sheet of a multi-sheet signature, outermost sheet first. Sheet i sits one
        // sheet-thickness inside the sheet outside it, and shifts toward the spine by roughly two
        // leaves' thickness per sheet it nests inside.
        public static IReadOnlyList<CreepShift> Compute(int sheetCount, PaperStock paper)
        {
            ArgumentNullException.ThrowIfNull(paper);
            if (sheetCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(sheetCount), sheetCount, "A signature has at least 1 sheet.");
            }
            // Two leaves per sheet, each as thick as the text stock
            var shiftPerSheet = paper.ThicknessMillimeters * 2d;
            var shifts = new CreepShift[sheetCount];
            for (var i = 0; i < sheetCount; i++)
            {
                // Grows linearly: on 0.1 mm stock sheet 0 shifts 0 mm and sheet 3 shifts 0.6 mm.
                shifts[i] = new CreepShift(i, i * shiftPerSheet);
            }
            return shifts;
        }

        /// <summary>
        /// Compute rejects fewer than 1 sheet, so the list is never empty and the last entry always
        /// exists.
        /// </summary>
        public static double InnermostShiftMm(int sheetCount, PaperStock paper)
        {
            var shifts = Compute(sheetCount, paper);
            return shifts[^1].ShiftTowardSpineMm;
        }
    }
}

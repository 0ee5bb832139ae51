using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>The shift of one sheet for saddle-stitch creep, in millimetres.</summary>
/// <param name="SheetFromOutside">The sheet's zero-based index from the outside
/// (0 for the outermost sheet).</param>
/// <param name="ShiftTowardSpineMm">The shift towards the spine in millimetres.</param>
public sealed record CreepShift(int SheetFromOutside, double ShiftTowardSpineMm);

/// <summary>
/// The creep compensation of a saddle-stitched booklet: every folded sheet
/// nests inside the one around it, so each sheet further inside is shifted
/// towards the spine by twice the paper thickness more than the sheet outside
/// it. The outermost sheet is not shifted.
/// </summary>
public static class SaddleStitchCreep
{
    /// <summary>The shift of every sheet of a saddle-stitched booklet.</summary>
    /// <param name="sheetCount">The number of (doubled-over) sheets.</param>
    /// <param name="paper">The paper whose thickness drives the creep.</param>
    /// <returns>The shifts, outermost sheet first.</returns>
    public static IReadOnlyList<CreepShift> Compute(int sheetCount, PaperStock paper)
    {
        ArgumentNullException.ThrowIfNull(paper);
        // Zero or negative counts are rejected, so the result is never empty.
        if (sheetCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sheetCount), sheetCount, "Eine Rueckenheftung hat mindestens einen Bogen.");
        }

        // Each sheet further in adds two paper thicknesses. At 0.1 mm paper, four sheets shift 0,
        // 0.2, 0.4 and 0.6 mm.
        var creepPerSheet = paper.ThicknessMillimeters * 2;
        var shifts = new CreepShift[sheetCount];
        for (var d = 0; d < sheetCount; d++)
        {
            // The array index equals SheetFromOutside, and the outermost sheet gets 0.
            shifts[d] = new CreepShift(d, d * creepPerSheet);
        }

        return shifts;
    }

    /// <summary>The maximum shift (millimetres) towards the spine — the innermost
    /// sheet's.</summary>
    /// <param name="sheetCount">The number of (doubled-over) sheets.</param>
    /// <param name="paper">The paper whose thickness drives the creep.</param>
    /// <returns>The innermost sheet's shift in millimetres.</returns>
    public static double InnermostShiftMm(int sheetCount, PaperStock paper)
    {
        var shifts = Compute(sheetCount, paper);
        // Compute guarantees at least one entry, so the last element exists. It equals (sheetCount
        // − 1) × 2 × thickness, which is 0 for a single sheet.
        return shifts[^1].ShiftTowardSpineMm;
    }
}

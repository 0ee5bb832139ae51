/*
 * Computes spine thickness from the sheet count, which is half the page count, times the text
 * paper thickness, plus twice the cover allowance or twice the board and joint allowances.
 */
using System;

namespace AlnoTo.Layout.Pdf.Prepress;

public static class SpineWidth
{
    public static double ForPerfectBinding(int pageCount, PaperStock textPaper, PaperStock? coverPaper = null)
    {
        // A null textPaper throws before the page count is checked.
        ArgumentNullException.ThrowIfNull(textPaper);
        ValidatePageCount(pageCount);
        // Example: 320 pages on 0.1 mm paper with a 0.3 mm cover gives 160 × 0.1 + 2 × 0.3 = 16.6
        // mm. A null cover adds nothing.
        return pageCount / 2d * textPaper.ThicknessMillimeters + 2d * (coverPaper?.ThicknessMillimeters ?? 0d);
    }

    public static double ForHardcover(
        int pageCount,
        PaperStock textPaper,
        double boardThicknessMillimeters,
        double jointMillimeters)
    {
        ArgumentNullException.ThrowIfNull(textPaper);
        ValidatePageCount(pageCount);
        ValidateAllowance(boardThicknessMillimeters, nameof(boardThicknessMillimeters));
        ValidateAllowance(jointMillimeters, nameof(jointMillimeters));
        // Example: 320 pages at 0.1 mm, 2.5 mm board and 1 mm joint gives 16 + 5 + 2 = 23 mm.
        return pageCount / 2d * textPaper.ThicknessMillimeters
            + 2d * boardThicknessMillimeters
            + 2d * jointMillimeters;
    }

    private static void ValidatePageCount(int pageCount)
    {
        if (pageCount < 1)
            throw new ArgumentOutOfRangeException(nameof(pageCount), pageCount,
                "Die Seitenzahl muss groesser als 0 sein.");
        // Odd page counts throw instead of being rounded up, so the spine is never computed for a
        // half sheet.
        if (pageCount % 2 != 0)
            throw new ArgumentException(
                $"Die Seitenzahl {pageCount} ist ungerade. Ein Buchblock besteht aus Blaettern zu je " +
                "zwei Seiten und hat darum immer eine gerade Seitenzahl — vermutlich fehlt eine Vakatseite. " +
                "Bitte die Vorlage korrigieren, statt hier aufzurunden.",
                nameof(pageCount));
    }

    private static void ValidateAllowance(double value, string name)
    {
        // Zero is allowed here, but NaN, infinities and negative values throw.
        if (!double.IsFinite(value) || value < 0d)
            throw new ArgumentOutOfRangeException(name, value,
                "Der Zuschlag muss endlich und darf nicht negativ sein.");
    }
}

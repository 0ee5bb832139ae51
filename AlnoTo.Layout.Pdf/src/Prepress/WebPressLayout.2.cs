/*
 * Works out how many whole pages fit around a web press cylinder and across the web, using floor
 * division. Page height runs around the cylinder and page width across; no rotated placement is
 * tried. It also derives the cutoff length and the unused web width.
 */
using System;

namespace AlnoTo.Layout.Pdf.Prepress;

public sealed record WebPressResult(
    int AroundCylinder,
    int AcrossWeb,
    double CutoffMm,
    int PagesPerRevolution,
    double WastedWidthMm);

public static class WebPressLayout
{
    public static WebPressResult Compute(
        double cylinderCircumferenceMm,
        double webWidthMm,
        double pageWidthMm,
        double pageHeightMm)
    {
        Positive(cylinderCircumferenceMm, nameof(cylinderCircumferenceMm));
        Positive(webWidthMm, nameof(webWidthMm));
        Positive(pageWidthMm, nameof(pageWidthMm));
        Positive(pageHeightMm, nameof(pageHeightMm));

        // Example: circumference 630 mm and pages of 210 × 297 mm give floor(2.12) = 2 around.
        var aroundCylinder = (int)Math.Floor(cylinderCircumferenceMm / pageHeightMm);
        var acrossWeb = (int)Math.Floor(webWidthMm / pageWidthMm);
        // If the page is taller than the circumference, around is 0, and the cutoff and page count
        // are 0 as well. For the example, the cutoff is 630 / 2 = 315 mm.
        var cutoffMm = aroundCylinder > 0
            ? cylinderCircumferenceMm / aroundCylinder
            : 0d;
        // Example: a 965 mm web fits floor(4.6) = 4 pages across, leaving 965 − 840 = 125 mm
        // unused. That gives 2 × 4 = 8 pages per revolution.
        var wastedWidthMm = webWidthMm - acrossWeb * pageWidthMm;

        return new WebPressResult(aroundCylinder, acrossWeb, cutoffMm, aroundCylinder * acrossWeb, wastedWidthMm);
    }

    private static void Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0d)
            throw new ArgumentOutOfRangeException(name, value,
                "Das Masz muss endlich und groesser als 0 sein.");
    }
}

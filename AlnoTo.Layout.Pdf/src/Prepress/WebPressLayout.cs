using System;

namespace AlnoTo.Layout.Pdf.Prepress
{
    public sealed record WebPressResult(
        int AroundCylinder,
        int AcrossWeb,
        double CutoffMm,
        int PagesPerRevolution,
        double WastedWidthMm);

    public static class WebPressLayout
    {
        // Pure combinatorial planner: given the cylinder circumference, the web width, and the
        // trimmed page size, how many pages fit around and across the cylinder, and what is left
        // over. No per-press geometry table.
        public static WebPressResult Compute(double cylinderCircumferenceMm, double webWidthMm, double pageWidthMm, double pageHeightMm)
        {
            Validate(cylinderCircumferenceMm, nameof(cylinderCircumferenceMm));
            Validate(webWidthMm, nameof(webWidthMm));
            Validate(pageWidthMm, nameof(pageWidthMm));
            Validate(pageHeightMm, nameof(pageHeightMm));

            // Cylinder 1260 mm and page 297 mm high: 4 pages around, a cutoff of 315 mm.
            var around = (int)Math.Floor(cylinderCircumferenceMm / pageHeightMm);
            // Web 880 mm and page 210 mm wide: 4 across, 40 mm wasted.
            var across = (int)Math.Floor(webWidthMm / pageWidthMm);
            // The circumference shared evenly among the pages around the cylinder.
            var cutoff = around > 0 ? cylinderCircumferenceMm / around : 0d;
            var wasted = webWidthMm - across * pageWidthMm;
            // If either direction fits no page, pages per revolution is 0.
            return new WebPressResult(around, across, cutoff, around * across, wasted);
        }

        private static void Validate(double value, string paramName)
        {
            if (!double.IsFinite(value) || value <= 0d)
            {
                throw new ArgumentOutOfRangeException(paramName, value, "The value must be a positive, finite number.");
            }
        }
    }
}

using System;

using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.PhotoRendering
{
    /// <summary>
    /// Macht ein Fotobuch aus einer Fotosammlung: eine Titelseite, dann die Bilder in
    /// einem Raster je Seite, mit ihren Beschriftungen darunter.
    /// </summary>
    public static class PhotoBookComposer
    {
        private const double PointsPerMm = 72.0 / 25.4;

        /// <summary>
        /// Die Titelseite: der Titel, darunter der Untertitel, mittig auf der Seite.
        /// </summary>
        private static void SetzeTitelseite(PageCanvas canvas, PageSize seite, PhotoBookOptions options)
        {
            double mitte = seite.HeightPoints / 2.0;

            double tbreite = canvas.MeasureText(options.Title, StandardFont.Helvetica, 28.0);
            // Centred as (page width − text width) / 2; e.g. a page 595 wide with text 195 wide
            // starts at 200.
            canvas.DrawText(options.Title, (seite.WidthPoints - canvas.ToUnit(tbreite)) / 2.0, mitte,
                StandardFont.Helvetica, 28.0);

            // A subtitle that is only whitespace is skipped, the same as null.
            if (!String.IsNullOrWhiteSpace(options.Subtitle))
            {
                double ubreite = canvas.MeasureText(options.Subtitle!, StandardFont.Helvetica, 14.0);
                // The subtitle baseline sits 12 × 2.8 = 33.6 below the title's.
                canvas.DrawText(options.Subtitle!, (seite.WidthPoints - canvas.ToUnit(ubreite)) / 2.0, mitte - 12.0 * 2.8, 
                    StandardFont.Helvetica, 14.0);
            }
        }
    }
}

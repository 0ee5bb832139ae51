/*
 * Builds the PDF page transition dictionary (/Trans) from init-only settings. BuildDictionary
 * first checks Duration and Direction and throws ArgumentException on bad values. It then always
 * writes /Type, /S and /D, and adds /Dm, /M and /Di only for the properties that were set.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf
{
    /// <summary>Die Darstellung eines Seiten-Uebergangseffekts (/Trans /S).</summary>
    public sealed class PageTransition
    {
        /// <summary>
        /// Uebergangseffekt (/S); der Vorgabewert ist <see cref="PageTransitionStyle.Replace"/>.
        /// </summary>
        public PageTransitionStyle Style { get; init; }

        /// <summary>Uebergangsdauer in Sekunden (/D).</summary>
        public double Duration { get; init; } = 1.0;

        /// <summary>Orientierung des bewegten Effekts (/Dm).</summary>
        public PageTransitionDimension? Dimension { get; init; }

        /// <summary>Bewegungsrichtung des Effekts (/M).</summary>
        public PageTransitionMotion? Motion { get; init; }

        /// <summary>
        /// Bewegungsrichtung in Grad (/Di; 0, 90, 180, 270 oder 315).
        /// </summary>
        public int? Direction { get; init; }

        /// <summary>/Trans-Wörterbuch für den Seiten-Uebergang (/Trans).</summary>
        public PdfDictionary BuildDictionary()
        {
            // Zero is accepted. NaN, infinities and negative values such as -0.5 throw.
            if (!double.IsFinite(Duration) || Duration < 0)
            {
                throw new ArgumentException("Die Uebergangsdauer muss endlich und nicht-negativ sein.", nameof(Duration));
            }

            // An unset Direction skips this check; a value such as 45 throws.
            if (Direction is int direction
                && direction is not (0 or 90 or 180 or 270 or 315))
            {
                throw new ArgumentException("Die Richtung (/Di) muss 0, 90, 180, 270 oder 315 sein.", nameof(Direction));
            }

            // Replace maps to the PDF name R; every other style is written as its enum member
            // name.
            PdfDictionary transition = new()
            {
                ["Type"] = new PdfName("Trans"),
                ["S"] = new PdfName(Style is not PageTransitionStyle.Replace
                    ? Style.ToString()
                    : "R"),
                ["D"] = new PdfReal(Duration),
            };
            if (Dimension is PageTransitionDimension dimension)
            {
                // Horizontal writes H; any other value writes V.
                transition["Dm"] = new PdfName(dimension == PageTransitionDimension.Horizontal
                    ? "H"
                    : "V");
            }

            if (Motion is PageTransitionMotion motion)
            {
                // Inward writes I; any other value writes O.
                transition["M"] = new PdfName(motion == PageTransitionMotion.Inward
                    ? "I"
                    : "O");
            }

            if (Direction is int directionValue)
            {
                // The check above means only the five listed angles can reach /Di.
                transition["Di"] = new PdfInteger(directionValue);
            }

            return transition;
        }
    }
}

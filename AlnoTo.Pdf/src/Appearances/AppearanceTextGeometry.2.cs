using System;
using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Schriftmetrik des Texterscheinungsbildes: Innenung, Grundlinien und Zeilenabstand, je eine Variante fuer
/// Anmerkungen und fuer Formularfelder.
/// </summary>
public abstract class AppearanceTextGeometry
{
    /// <summary>Randbreite, die ein Formularfeld ohne eigene Umrandung als Innenung nimmt.</summary>
    public const double DefaultBorderWidth = 1;

    /// <summary>
    /// The constructor is private, so only the two nested variants can derive, and Annotation and
    /// FormField are the only instances.
    /// </summary>
    private AppearanceTextGeometry()
    {
    }

    /// <summary>Freistehende Anmerkung: zur Umrandung kommt waagrecht eine kleine Mindestinnenung.</summary>
    public static AppearanceTextGeometry Annotation { get; } = new AnnotationGeometry();

    /// <summary>Formularfeld: die Umrandung ist die Innenung; ohne Umrandung gilt <see cref="DefaultBorderWidth"/>.</summary>
    public static AppearanceTextGeometry FormField { get; } = new FormFieldGeometry();

    /// <summary>Waagrechte Innenung bei der Randbreite <paramref name="borderWidth"/>.</summary>
    public abstract double HorizontalInset(double borderWidth);

    /// <summary>Senkrechte Innenung bei der Randbreite <paramref name="borderWidth"/>.</summary>
    public abstract double VerticalInset(double borderWidth);

    /// <summary>Grundlinie einer einzeiligen Schriftfolge, zentriert in <paramref name="height"/>.</summary>
    public abstract double SingleLineBaseline(double height, double fontSize, PhysicalFont font);

    /// <summary>Grundlinie der ersten Zeile einer mehrzeiligen Schriftfolge, von oben in <paramref name="height"/>.</summary>
    public abstract double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font);

    /// <summary>Zeilenabstand zwischen einzelnen Schriftfolgen.</summary>
    public abstract double Leading(double fontSize, PhysicalFont font);

    /// <summary>
    /// Freistehende Anmerkung: die Zeile liegt in der Mitte der Hoehe, waagrecht kommt zur Randbreite eine kleine
    /// Mindestinnenung; der Zeilenabstand ist das 1,15-fache der Schriftgroesse.
    /// </summary>
    private sealed class AnnotationGeometry : AppearanceTextGeometry
    {
        private const double TextPadding = 2;
        private const double LeadingFactor = 1.15;

        /// <inheritdoc />
        public override double HorizontalInset(double borderWidth) => TextPadding + borderWidth;

        /// <inheritdoc />
        public override double VerticalInset(double borderWidth) => borderWidth;

        /// <inheritdoc />
        public override double SingleLineBaseline(double height, double fontSize, PhysicalFont font)
        {
            // Example: height 20, font size 10 and a DescentFraction of 0.2 (below the baseline, as
            // PhysicalFont gives it) give 5 + 2 = 7.
            ArgumentNullException.ThrowIfNull(font);

            // Mitte des Rasters (height − fontSize) / 2 zuzueglich der Unterlaenge fontSize · Descent.
            return (height - fontSize) / 2 + (fontSize * font.DescentFraction);
        }

        /// <inheritdoc />
        public override double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Example: height 50, border 1, font size 10 and an AscentFraction of 0.8 give 50 − 1
            // − 8 = 41.
            return height - this.VerticalInset(borderWidth) - (fontSize * font.AscentFraction);
        }

        /// <inheritdoc />
        public override double Leading(double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Only the size enters. Example: font size 12 gives a leading of 13.8.
            return fontSize * LeadingFactor;
        }
    }

    /// <summary>
    /// Formularfeld: die Umrandung ist die Innenung selbst, ohne sie gilt <see cref="DefaultBorderWidth"/>; Grundlinien
    /// und Zeilenabstand folgen der Ober- und Unterkante der Schrift.
    /// </summary>
    private sealed class FormFieldGeometry : AppearanceTextGeometry
    {
        /// <summary>
        /// Zero or negative widths fall back to 1. Example: 0 gives 1, and 2 stays 2.
        /// </summary>
        private static double Inset(double borderWidth) => borderWidth > 0 ? borderWidth : DefaultBorderWidth;

        /// <inheritdoc />
        public override double HorizontalInset(double borderWidth) => Inset(borderWidth);

        /// <inheritdoc />
        public override double VerticalInset(double borderWidth) => Inset(borderWidth);

        /// <inheritdoc />
        public override double SingleLineBaseline(double height, double fontSize, PhysicalFont font)
        {
            // This centres the font's top-to-bottom extent in the height and ignores the border.
            // Example: height 20, font size 10, top 0.9 and bottom 0.2 (below the baseline, as
            // PhysicalFont gives it) give 10 − 3.5 = 6.5.
            ArgumentNullException.ThrowIfNull(font);

            // Halbe Hoehe abzueglich der halben Differenz aus Ober- und Unterkante der Schrift.
            return height / 2 - (fontSize * (font.ExtentTopFraction - font.ExtentBottomFraction) / 2);
        }

        /// <inheritdoc />
        public override double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font)
        {
            // Example: height 50, border 0 (so an inset of 1), font size 10 and top 0.9 give 50 −
            // 1 − 9 = 40.
            ArgumentNullException.ThrowIfNull(font);

            // Obere Innenkante h − inset, darunter die Oberkante der Schrift.
            return height - this.VerticalInset(borderWidth) - (fontSize * font.ExtentTopFraction);
        }

        /// <inheritdoc />
        public override double Leading(double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // The full glyph extent, the bottom fraction counting below the baseline. Example: top
            // 0.9, bottom 0.2 and size 10 give 11.
            return fontSize * (font.ExtentTopFraction + font.ExtentBottomFraction);
        }
    }
}

/*
 * Supplies the inset, baseline and line-spacing rules for placing text in appearance streams, as
 * two fixed strategies reached through the Annotation and FormField singletons. Annotations pad by
 * the border width and place text by the font's ascent and descent. Form fields substitute a
 * default for a missing border and place text by the font's visible top and bottom extents.
 */
using System;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Objects.DictionaryKeys;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Text layout metrics for appearance streams.  Annotations use the font's ascent
/// and descent, while form fields use the font's visible extents.
/// </summary>
public abstract class AppearanceTextGeometry
{
    /// <summary>
    /// The form-field rules use this width whenever the given border width is not positive.
    /// </summary>
    public const double DefaultBorderWidth = 1.0;

    /// <summary>Horizontal variable-text inset for field values and captions.</summary>
    public abstract double HorizontalInset(double borderWidth);

    public abstract double VerticalInset(double borderWidth);
    public abstract double SingleLineBaseline(double height, double fontSize, PhysicalFont font);
    public abstract double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font);
    public abstract double Leading(double fontSize, PhysicalFont font);

    /// <summary>
    /// The constructor is private, so only the nested strategies can derive and the two static
    /// instances are the only ones.
    /// </summary>
    private AppearanceTextGeometry()
    {
    }

    public static AppearanceTextGeometry Annotation { get; } = new AnnotationTextGeometry();
    public static AppearanceTextGeometry FormField { get; } = new FormFieldTextGeometry();

    private sealed class AnnotationTextGeometry : AppearanceTextGeometry
    {
        private const double HorizontalPadding = 2.0;
        /// <summary>
        /// Line spacing is 115% of the font size, whatever the font's metrics.
        /// </summary>
        private const double LeadingFactor = 1.15;

        /// <summary>
        /// Example: a border width of 1 gives an inset of 2 + 1 = 3.
        /// </summary>
        public override double HorizontalInset(double borderWidth) => HorizontalPadding + borderWidth;

        public override double VerticalInset(double borderWidth) => borderWidth;

        public override double SingleLineBaseline(double height, double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Centres a box as tall as the font size, then raises the baseline by the descent.
            // With height 20, size 10 and DescentFraction -0.2 this gives 5 + 2 = 7.
            return (height - fontSize) / 2 + fontSize * -font.DescentFraction;
        }

        public override double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Example: height 20, border 1, size 10 and AscentFraction 0.8 give 20 - 1 - 8 = 11.
            return height - VerticalInset(borderWidth) - fontSize * font.AscentFraction;
        }

        public override double Leading(double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // The font is only null-checked here, because the leading depends on the size alone.
            return fontSize * LeadingFactor;
        }
    }

    private sealed class FormFieldTextGeometry : AppearanceTextGeometry
    {
        /// <summary>
        /// A zero or negative width, or NaN because the comparison fails, falls back to
        /// DefaultBorderWidth, so the inset never collapses to zero.
        /// </summary>
        private static double EffectiveBorderWidth(double borderWidth) =>
            borderWidth > 0 ? borderWidth : DefaultBorderWidth;

        public override double HorizontalInset(double borderWidth) => EffectiveBorderWidth(borderWidth);

        public override double VerticalInset(double borderWidth) => EffectiveBorderWidth(borderWidth);

        public override double SingleLineBaseline(double height, double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Centres the visible extent of the glyphs. With height 20, size 10, top 0.7 and
            // bottom -0.2 this gives 10 - 2.5 = 7.5, so the ink spans 5.5 to 14.5 around the
            // middle.
            return height / 2 - fontSize * (font.ExtentTopFraction + font.ExtentBottomFraction) / 2;
        }

        public override double FirstLineBaseline(double height, double borderWidth, double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Places the top of the visible extent one effective border width below the box top.
            return height - EffectiveBorderWidth(borderWidth) - fontSize * font.ExtentTopFraction;
        }

        public override double Leading(double fontSize, PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font);
            // Lines are spaced by the full visible extent: top 0.7 and bottom -0.2 at size 10 give
            // 9.
            return fontSize * (font.ExtentTopFraction - font.ExtentBottomFraction);
        }
    }
}

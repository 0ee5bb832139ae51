namespace AlnoTo.Imaging.Bearbeitung;

using System;

/// <summary>
/// An immutable color grade. It tints three tonal zones (shadows, midtones and
/// highlights) and the image as a whole, each with a hue at a given
/// saturation, and changes their luminance. The zones are weighted by
/// <see cref="Balance"/> and <see cref="Blending"/>.
/// </summary>
/// <remarks>
/// <para>
/// A tint moves a pixel towards the color of its hue that has the same Rec. 709
/// luminance. The saturations therefore keep the luminance by themselves; only
/// the luminance settings brighten or darken.
/// </para>
/// </remarks>
public sealed record ColorGrade
{
    /// <summary>Initializes a new, neutral grade.</summary>
    public ColorGrade()
    {
        // Every saturation and luminance stays at zero, and the zone weights
        // are neither sharpened nor softened.
        Blending = 50;
    }

    /// <summary>Gets the hue of the shadow tint, in degrees from 0 to 360.</summary>
    public double ShadowHue { get; init; }

    /// <summary>Gets the saturation of the shadow tint, from 0 to 100.</summary>
    public double ShadowSaturation { get; init; }

    /// <summary>Gets the luminance change of the shadows, from -100 to 100.</summary>
    public double ShadowLuminance { get; init; }

    /// <summary>Gets the hue of the midtone tint, in degrees from 0 to 360.</summary>
    public double MidtoneHue { get; init; }

    /// <summary>Gets the saturation of the midtone tint, from 0 to 100.</summary>
    public double MidtoneSaturation { get; init; }

    /// <summary>Gets the luminance change of the midtones, from -100 to 100.</summary>
    public double MidtoneLuminance { get; init; }

    /// <summary>Gets the hue of the highlight tint, in degrees from 0 to 360.</summary>
    public double HighlightHue { get; init; }

    /// <summary>Gets the saturation of the highlight tint, from 0 to 100.</summary>
    public double HighlightSaturation { get; init; }

    /// <summary>Gets the luminance change of the highlights, from -100 to 100.</summary>
    public double HighlightLuminance { get; init; }

    /// <summary>Gets the hue of the global tint, in degrees from 0 to 360.</summary>
    public double GlobalHue { get; init; }

    /// <summary>Gets the saturation of the global tint, from 0 to 100.</summary>
    public double GlobalSaturation { get; init; }

    /// <summary>Gets the luminance change of the whole image, from -100 to 100.</summary>
    public double GlobalLuminance { get; init; }

    /// <summary>
    /// Gets how broad each tonal zone's overlap is.
    /// </summary>
    /// <value>
    /// A value from <c>0</c> to <c>100</c>. Values below <c>50</c> sharpen the
    /// zones, values above it soften them. The default, <c>50</c>, leaves the
    /// zone weights as they are.
    /// </value>
    public double Blending { get; init; }

    /// <summary>
    /// Gets the balance point between the shadow and highlight zones.
    /// </summary>
    /// <value>
    /// A value from <c>-100</c> to <c>100</c>. <c>0</c> keeps the zones on the
    /// photo's own tones. Positive values treat more of the photo as highlights
    /// and negative values treat more of it as shadows.
    /// </value>
    public double Balance { get; init; }

    /// <summary>
    /// Gets whether this grade leaves every pixel unchanged.
    /// </summary>
    public bool IsNeutral =>
        ShadowSaturation == 0
        && MidtoneSaturation == 0
        && HighlightSaturation == 0
        && GlobalSaturation == 0
        && ShadowLuminance == 0
        && MidtoneLuminance == 0
        && HighlightLuminance == 0
        && GlobalLuminance == 0;

    /// <summary>
    /// Applies this grade to <paramref name="image"/>.
    /// </summary>
    /// <returns>A new image; <paramref name="image"/> itself when this
    /// grade <see cref="IsNeutral"/>.</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">A setting lies
    /// outside its range.</exception>
    public RgbaImage Apply(RgbaImage image)
    {
        // All settings are checked before the neutral test, so an out-of-range hue throws even
        // when no saturation or luminance is set.
        System.ArgumentNullException.ThrowIfNull(image);
        EnsureInRange(ShadowHue, 0, 360, Localization.ExceptionMessages.r());
        EnsureInRange(MidtoneHue, 0, 360, Localization.ExceptionMessages.S());
        EnsureInRange(HighlightHue, 0, 360, Localization.ExceptionMessages.s());
        EnsureInRange(GlobalHue, 0, 360, Localization.ExceptionMessages.T());
        EnsureInRange(ShadowSaturation, 0, 100, Localization.ExceptionMessages.t());
        EnsureInRange(MidtoneSaturation, 0, 100, Localization.ExceptionMessages.U());
        EnsureInRange(HighlightSaturation, 0, 100, Localization.ExceptionMessages.u());
        EnsureInRange(GlobalSaturation, 0, 100, Localization.ExceptionMessages.V());
        EnsureInRange(ShadowLuminance, -100, 100, Localization.ExceptionMessages.v());
        EnsureInRange(MidtoneLuminance, -100, 100, Localization.ExceptionMessages.W());
        EnsureInRange(HighlightLuminance, -100, 100, Localization.ExceptionMessages.w());
        EnsureInRange(GlobalLuminance, -100, 100, Localization.ExceptionMessages.X());
        EnsureInRange(Blending, 0, 100, Localization.ExceptionMessages.x());
        EnsureInRange(Balance, -100, 100, Localization.ExceptionMessages.Y());
        if (IsNeutral)
        {
            // The caller gets the very same instance back, not a copy, so the result may share its
            // pixel buffer with the input.
            return image;
        }

        (double Red, double Green, double Blue)[] shadowTargets =
        [
            TintDirection(ShadowHue),
            TintDirection(MidtoneHue),
            TintDirection(HighlightHue),
            TintDirection(GlobalHue),
        ];

        // Indexed like the tint targets above: shadow, midtone, highlight, then global.
        double[] shadowSaturations = [ShadowSaturation, MidtoneSaturation, HighlightSaturation, GlobalSaturation];

        double[] luminances = [ShadowLuminance, MidtoneLuminance, HighlightLuminance, GlobalLuminance];

        // Balance bends the lightness curve the zones are weighted on: positive
        // values lift it, so more of the photo counts as highlights; negative
        // values lower it, so more of the photo counts as shadows.
        double shiftExponent = System.Math.Pow(2, -Balance / 100);

        // Blending raises the zone weights to a power: 50 leaves them as they
        // are, lower values sharpen the zones and higher values soften them.
        double exponent = System.Math.Pow(2, (50 - Blending) / 25);
        ReadOnlySpan<byte> source = image.Pixels;
        byte[] destination = new byte[source.Length];
        // Allocated once, outside the loop, so the stack does not grow with every pixel.
        Span<double> weights = stackalloc double[4];
        Span<double> original = stackalloc double[3];
        Span<double> adjusted = stackalloc double[3];

        for (int index = 0; index < source.Length; index += 4)
        {
            // Lightness is taken from the encoded bytes with Rec. 709 weights and then bent by
            // Balance. For example, Balance 100 gives an exponent of 0.5, which lifts a lightness
            // of 0.25 to 0.5.
            double lightness = System.Math.Pow(
                ((0.2126 * source[index]) + (0.7152 * source[index + 1]) + (0.0722 * source[index + 2])) / 255d,
                shiftExponent);

            // These are quadratic Bernstein weights, which sum to 1 when the exponent is 1. At
            // lightness 0.5 they are 0.25, 0.5 and 0.25. Blending 0 gives exponent 4 and Blending
            // 100 gives 0.25.
            weights[0] = System.Math.Pow((1 - lightness) * (1 - lightness), exponent);
            weights[1] = System.Math.Pow(2 * lightness * (1 - lightness), exponent);
            weights[2] = System.Math.Pow(lightness * lightness, exponent);

            // Once raised to a power the weights no longer sum to 1, so they are renormalised. The
            // sum is never zero, because at lightness 0 or 1 one weight is exactly 1.
            double weightSum = weights[0] + weights[1] + weights[2];
            weights[0] /= weightSum;
            weights[1] /= weightSum;
            weights[2] /= weightSum;
            // The global zone acts on every pixel at full weight.
            weights[3] = 1;

            for (int channel = 0; channel < 3; channel++)
            {
                original[channel] = BasicAdjustments.ByteToLinear(source[index + channel]);
                adjusted[channel] = original[channel];
            }

            // Every zone tints relative to this same pre-tint luminance and the same original
            // color, so the zone contributions simply add up and their order does not matter.
            double inputLuminance = (0.2126 * original[0]) + (0.7152 * original[1]) + (0.0722 * original[2]);
            double weightedLuminance = 0;

            for (int zone = 0; zone < 4; zone++)
            {
                // A saturation of 100 at full weight moves a pixel half-way to the target. For
                // example, weight 0.5 with saturation 60 gives a strength of 0.15. The three zones
                // together and the global zone can each add at most 0.5.
                double strength = weights[zone] * shadowSaturations[zone] / 100 * 0.5;
                (double red, double green, double blue) = shadowTargets[zone];

                // The target has luminance inputLuminance because the direction's luminance is 1,
                // so each step changes the color but not the luminance.
                adjusted[0] += strength * ((red * inputLuminance) - original[0]);
                adjusted[1] += strength * ((green * inputLuminance) - original[1]);
                adjusted[2] += strength * ((blue * inputLuminance) - original[2]);

                // The zone weights sum to 1 and the global weight is 1, so this lies in -2..2.
                weightedLuminance += weights[zone] * luminances[zone] / 100;
            }

            // The scale is in half-stops. A total of 1 multiplies by about 1.414, 2 doubles the
            // value, and -2 halves it.
            double luminanceScale = System.Math.Pow(2, 0.5 * weightedLuminance);
            for (int channel = 0; channel < 3; channel++)
            {
                destination[index + channel] = BasicAdjustments.LinearToByte(adjusted[channel] * luminanceScale);
            }

            // The alpha channel is passed through untouched.
            destination[index + 3] = source[index + 3];
        }

        return new RgbaImage(image.Width, image.Height, destination);
    }

    /// <summary>
    /// Converts the given hue into the fully saturated color a tint moves
    /// towards.
    /// </summary>
    /// <param name="hue">The hue in degrees.</param>
    /// <returns>
    /// The hue's RGB color, scaled so that its Rec. 709 luminance is exactly
    /// <c>1</c>.
    /// </returns>
    private static (double Red, double Green, double Blue) TintDirection(double hue)
    {
        (double Red, double Green, double Blue) rgb = BasicAdjustments.HueToRgb(hue);

        double luminance = (0.2126 * rgb.Red) + (0.7152 * rgb.Green) + (0.0722 * rgb.Blue);

        return (rgb.Red / luminance, rgb.Green / luminance, rgb.Blue / luminance);
    }

    /// <summary>
    /// Ensures that a setting is finite and lies within its range.
    /// </summary>
    /// <param name="value">The setting's value.</param>
    /// <param name="minimum">The smallest allowed value.</param>
    /// <param name="maximum">The largest allowed value.</param>
    /// <param name="paramName">The setting's name.</param>
    private static void EnsureInRange(
        double value,
        double minimum,
        double maximum,
        string paramName)
    {
        // The finiteness test is needed because NaN fails both range comparisons and would
        // otherwise pass.
        if (!double.IsFinite(value) || value < minimum || value > maximum)
        {
            throw new System.ArgumentOutOfRangeException(
                paramName,
                value,
                $"{paramName}{Localization.ExceptionMessages.y()}{minimum}{Localization.ExceptionMessages.G()}{maximum}{Localization.ExceptionMessages.Z()}");
        }
    }
}

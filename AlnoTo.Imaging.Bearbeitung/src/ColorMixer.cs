namespace AlnoTo.Imaging.Bearbeitung;

using System;

/// <summary>
/// The hue shift and optional saturation and luminance change applied to one
/// hue channel.
/// </summary>
public readonly struct ColorBandAdjustment
{
    /// <summary>Initializes a new adjustment.</summary>
    /// <param name="hue">
    /// The shift applied to this channel's hue, in the -1..1 range, where +/-1
    /// rotates the hue by a full 30 degrees forwards or backwards.
    /// </param>
    /// <param name="saturation">
    /// The change applied to this channel's saturation, in the -1..1 range:
    /// positive values raise the saturation, negative values desaturate it, and
    /// <c>0</c> leaves it unchanged.
    /// </param>
    /// <param name="luminance">
    /// The change applied to this channel's luminance, in the -1..1 range:
    /// positive values brighten, negative values darken, and <c>0</c> leaves it
    /// unchanged.
    /// </param>
    /// <exception cref="System.ArgumentOutOfRangeException">One or more
    /// parameters lies outside the -1..1 range.</exception>
    public ColorBandAdjustment(
        double hue = 0,
        double saturation = 0,
        double luminance = 0)
    {
        // Guard the inputs here, rather than silently clamping them further down
        // where the conversion to a byte hides the problem instead.
        if (hue < -1 || hue > 1)
        {
            throw new System.ArgumentOutOfRangeException(
                Localization.ExceptionMessages.ah(), hue, Localization.ExceptionMessages.aI());
        }

        if (saturation < -1 || saturation > 1)
        {
            throw new System.ArgumentOutOfRangeException(
                Localization.ExceptionMessages.ai(), saturation, Localization.ExceptionMessages.aI());
        }

        if (luminance < -1 || luminance > 1)
        {
            throw new System.ArgumentOutOfRangeException(
                Localization.ExceptionMessages.aJ(), luminance, Localization.ExceptionMessages.aI());
        }

        this.Hue = hue;
        this.Saturation = saturation;
        this.Luminance = luminance;
    }

    /// <summary>Gets the hue shift, in the -1..1 range.</summary>
    public double Hue { get; }

    /// <summary>Gets the saturation change, in the -1..1 range.</summary>
    public double Saturation { get; }

    /// <summary>Gets the luminance change, in the -1..1 range.</summary>
    public double Luminance { get; }

    /// <summary>
    /// Gets whether this adjustment leaves its channel unchanged.
    /// </summary>
    internal bool IsIdentity
    {
        get
        {
            return this.Hue == 0 && this.Saturation == 0 && this.Luminance == 0;
        }
    }
}

/// <summary>
/// Selective color mixing: a per-channel hue rotation, saturation and luminance
/// adjustment, applied to the eight hue bands a pixel is weighted over.
/// </summary>
/// <remarks>
/// <para>
/// Each pixel's hue is weighted against the band centers with a linear falloff
/// (see <see cref="BandWeight"/>), so it takes its change from at most the two
/// bands it lies between. With the default configuration no band carries a
/// change, and every pixel is left as it is.
/// </para>
/// <para>
/// A band's luminance change is further scaled by how saturated the pixel is,
/// and an entirely desaturated pixel, whose hue is undefined anyway, is always
/// left completely unchanged.
/// </para>
/// </remarks>
public sealed class ColorMixer
{
    /// <summary>
    /// Holds one entry per ColorBand, indexed by the enum value. A default entry is all zeros,
    /// which is the identity.
    /// </summary>
    private readonly ColorBandAdjustment[] adjustments;

    // The hue rotation, in degrees, of a band's full hue shift.
    private const int HueShiftDegrees = 30;

    // The lightness change of a band's full luminance shift.
    private const double LuminanceShiftScale = 0.5;

    // The saturation from which a pixel receives a band's full luminance shift.
    private const double SaturationRamp = 0.1;

    /// <summary>
    /// The center hue, in degrees, of each <see cref="ColorBand"/>, in the
    /// enumeration's order.
    /// </summary>
    private static readonly double[] BandCenters =
    [
        0, 30, 60, 120, 180, 240, 270, 300,
    ];

    /// <summary>Applies <paramref name="mixer"/> to <paramref name="image"/>.</summary>
    /// <param name="image">The image to adjust.</param>
    /// <param name="mixer">The current color mixer settings.</param>
    /// <returns>A new <see cref="RgbaImage"/>.</returns>
    /// <exception cref="System.ArgumentNullException">One or more arguments are <see langword="null"/>.</exception>
    public static RgbaImage Apply(RgbaImage image, ColorMixer mixer)
    {
        System.ArgumentNullException.ThrowIfNull(image);
        System.ArgumentNullException.ThrowIfNull(mixer);

        ReadOnlySpan<byte> source = image.Pixels;
        byte[] destination = new byte[source.Length];

        // This array is never written after construction, because With works on a clone, so it can
        // be read directly.
        ColorBandAdjustment[] adjustments = mixer.adjustments;
        bool isIdentity = true;
        for (int j = 0; j < adjustments.Length && isIdentity; j++)
        {
            isIdentity = adjustments[j].IsIdentity;
        }

        if (isIdentity)
        {
            // Unlike ColorGrade, even the identity case returns a fresh buffer, so the result
            // never shares pixels with the input.
            source.CopyTo(destination);
            return new RgbaImage(image.Width, image.Height, destination);
        }

        for (int index = 0; index < source.Length; index += 4)
        {
            byte red = source[index];
            byte green = source[index + 1];
            byte blue = source[index + 2];
            byte alpha = source[index + 3];

            (double hue, double saturation, double luminance) = RgbToHsl(red, green, blue);
            // Ramps from 0 to 1 across the first tenth of HSL saturation. For example, 0.05 gives
            // 0.5 and anything from 0.1 up gives 1. It scales only the luminance shift.
            double sat = System.Math.Min(1, saturation / SaturationRamp);

            // Fully desaturated pixels have no defined hue — leave those
            // pixels alone.
            if (sat <= 0)
            {
                // RgbToHsl reports saturation 0 for every gray, so grays always end up here.
                destination[index] = red;
                destination[index + 1] = green;
                destination[index + 2] = blue;
                destination[index + 3] = alpha;

                continue;
            }

            double hueShiftTotal = 0;
            double saturationShiftTotal = 0;
            double luminanceShiftTotal = 0;

            for (int adjustmentIndex = 0; adjustmentIndex < adjustments.Length; adjustmentIndex++)
            {
                if (adjustments[adjustmentIndex].Hue == 0
                    && adjustments[adjustmentIndex].Saturation == 0
                    && adjustments[adjustmentIndex].Luminance == 0)
                {
                    continue;
                }

                // The cast relies on the adjustments array, BandCenters and ColorBand all sharing
                // one order.
                double weight = BandWeight(hue, (ColorBand)adjustmentIndex);
                // A hue lies between two band centers, so at most two bands pass. Their weights
                // sum to 1; for example, hue 90 gives 0.5 to both the 60 and the 120 band.
                if (weight <= 0)
                {
                    continue;
                }

                hueShiftTotal += weight * adjustments[adjustmentIndex].Hue;
                saturationShiftTotal += weight * adjustments[adjustmentIndex].Saturation;
                luminanceShiftTotal += weight * adjustments[adjustmentIndex].Luminance * sat;
            }

            // Shifts from two bands can cancel out. Keeping the original bytes then avoids a round
            // trip through HSL, which could alter them through rounding.
            if (hueShiftTotal == 0 && saturationShiftTotal == 0 && luminanceShiftTotal == 0)
            {
                destination[index] = red;
                destination[index + 1] = green;
                destination[index + 2] = blue;
                destination[index + 3] = alpha;

                continue;
            }

            // A full shift is 30 degrees. C# % keeps the sign of the dividend, so a negative
            // result is wrapped back: hue 10 with a total of -1 becomes -20, then 340.
            double shiftedHue = (hue + (hueShiftTotal * HueShiftDegrees)) % 360;
            if (shiftedHue < 0)
            {
                shiftedHue += 360;
            }

            // Saturation is scaled, not offset: a total of +1 doubles it and -1 removes it.
            double shiftedSaturation = System.Math.Clamp(saturation * (1 + saturationShiftTotal), 0, 1);
            // Luminance is offset: a full total of 1 adds 0.5 before clamping.
            double shiftedLuminance = System.Math.Clamp(luminance + (luminanceShiftTotal * LuminanceShiftScale), 0, 1);

            (byte shiftedRed, byte shiftedGreen, byte shiftedBlue) = HslToRgb(shiftedHue, shiftedSaturation, shiftedLuminance);
            destination[index] = shiftedRed;
            destination[index + 1] = shiftedGreen;
            destination[index + 2] = shiftedBlue;
            destination[index + 3] = alpha;
        }

        return new RgbaImage(image.Width, image.Height, destination);
    }

    /// <summary>
    /// Converts an RGB8 sample into its HSL hue, saturation and luminance
    /// triplet, with hue in degrees (0..360) and the rest in the 0..1 range.
    /// </summary>
    /// <returns>The HSL representation of the specified byte values.</returns>
    internal static (double Hue, double Saturation, double Luminance) RgbToHsl(byte red, byte green, byte blue)
    {
        double redValue = red / 255d;
        double greenValue = green / 255d;
        double blueValue = blue / 255d;

        double max = System.Math.Max(redValue, System.Math.Max(greenValue, blueValue));
        double min = System.Math.Min(redValue, System.Math.Min(greenValue, blueValue));
        double luminance = (max + min) / 2;

        // For grays the hue is reported as 0. Returning here also keeps the divisions below from
        // dividing by a zero delta.
        if (max == min)
        {
            return (0, 0, luminance);
        }

        double delta = max - min;
        // Neither denominator can be zero here, because max and min differ.
        double saturation = luminance > 0.5 ? delta / (2 - max - min) : delta / (max + min);

        double hue;
        // When two channels tie for the maximum, the earlier branch wins, and both branches give
        // the same hue.
        if (max == redValue)
        {
            hue = (greenValue - blueValue) / delta;
        }
        else if (max == greenValue)
        {
            hue = ((blueValue - redValue) / delta) + 2;
        }
        else
        {
            hue = ((redValue - greenValue) / delta) + 4;
        }

        // The red branch can yield down to -1, i.e. -60 degrees, which wraps to 300.
        hue *= 60;
        if (hue < 0)
        {
            hue += 360;
        }

        return (hue, saturation, luminance);
    }

    /// <summary>
    /// Converts a hue (degrees), saturation and luminance (both in the 0..1
    /// range) triplet into the nearest RGB8 color.
    /// </summary>
    /// <returns>The red, green and blue bytes.</returns>
    internal static (byte Red, byte Green, byte Blue) HslToRgb(double hue, double saturation, double luminance)
    {
        if (saturation <= 0)
        {
            byte gray = ToByte(luminance);
            return (gray, gray, gray);
        }

        double chroma = (1 - System.Math.Abs((2 * luminance) - 1)) * saturation;
        // A hue of exactly 360 gives sector 6. That falls into the last branch with a secondary of
        // 0, which is the same color as hue 0.
        double sector = hue / 60;
        double secondary = chroma * (1 - System.Math.Abs((sector % 2) - 1));

        double red;
        double green;
        double blue;
        if (sector < 1)
        {
            red = chroma;
            green = secondary;
            blue = 0;
        }
        else if (sector < 2)
        {
            red = secondary;
            green = chroma;
            blue = 0;
        }
        else if (sector < 3)
        {
            red = 0;
            green = chroma;
            blue = secondary;
        }
        else if (sector < 4)
        {
            red = 0;
            green = secondary;
            blue = chroma;
        }
        else if (sector < 5)
        {
            red = secondary;
            green = 0;
            blue = chroma;
        }
        else
        {
            red = chroma;
            green = 0;
            blue = secondary;
        }

        // The offset places the mean of the largest and smallest channel at the requested
        // luminance.
        double offset = luminance - (chroma / 2);

        return (
            ToByte(red + offset),
            ToByte(green + offset),
            ToByte(blue + offset));
    }

    /// <summary>
    /// Converts a value in the 0..1 range into the nearest byte.
    /// </summary>
    internal static byte ToByte(double value)
    {
        // Math.Round rounds midpoints to even by default, so 128.5 becomes 128.
        return (byte)System.Math.Clamp(System.Math.Round(value * 255), 0, 255);
    }

    /// <summary>Initializes a mixer that leaves every band unchanged.</summary>
    public ColorMixer()
    {
        this.adjustments = new ColorBandAdjustment[8];
    }

    /// <summary>Initializes a mixer with the given per-band adjustments.</summary>
    /// <param name="adjustments">The adjustment of each band.</param>
    private ColorMixer(ColorBandAdjustment[] adjustments)
    {
        // Stores the array without copying. With is the only caller and always passes a fresh
        // clone.
        this.adjustments = adjustments;
    }

    /// <summary>
    /// Gets the adjustment configured for <paramref name="band"/>; an identity
    /// change, unless configured otherwise.
    /// </summary>
    public ColorBandAdjustment this[ColorBand band] => this.adjustments[(int)band];

    /// <summary>
    /// Returns a copy of this mixer with the adjustment configured for
    /// <paramref name="band"/> replaced by <paramref name="adjustment"/>.
    /// </summary>
    public ColorMixer With(ColorBand band, ColorBandAdjustment adjustment)
    {
        // The array is cloned so that the original mixer keeps its settings.
        ColorBandAdjustment[] adjustments = (ColorBandAdjustment[])this.adjustments.Clone();
        adjustments[(int)band] = adjustment;

        return new ColorMixer(adjustments);
    }

    /// <summary>
    /// The linear falloff weight with which a hue contributes to the band
    /// centered on <paramref name="band"/>: <c>1</c> at the band's own
    /// center, falling off to <c>0</c> at the neighboring band's center on the
    /// hue's side.
    /// </summary>
    /// <param name="hue">The hue in degrees (typically within 0..360; values
    /// outside that range are handled via wraparound).</param>
    /// <param name="band">The band to evaluate against.</param>
    /// <returns>The falloff weight in the 0..1 range.</returns>
    internal static double BandWeight(double hue, ColorBand band)
    {
        int index = (int)band;
        double center = BandCenters[index];
        double targetDistance = HueDistance(center, hue);
        if (targetDistance == 0)
        {
            return 1;
        }

        // The neighbor on the same side as the offset: the next band for a
        // positive offset, the previous one for a negative offset.
        double otherCenter = BandCenters[targetDistance > 0
            ? (index + 1) % BandCenters.Length
            : (index - 1 + BandCenters.Length) % BandCenters.Length];

        // Every neighbouring pair of centers is 30 or 60 degrees apart, including the wrap from
        // 300 to 0.
        double otherDistance = System.Math.Abs(HueDistance(center, otherCenter));
        if (otherDistance <= 0)
        {
            // This only triggers if two centers coincide, which the distinct BandCenters values
            // never do.
            return 0;
        }

        // For example, hue 45 against the 30 band is 15 degrees along a 30-degree span, giving
        // 0.5. Hues past the neighbour are clamped to 0.
        return System.Math.Max(0, 1 - (System.Math.Abs(targetDistance) / otherDistance));
    }

    /// <summary>
    /// The signed shortest angular distance, in degrees (-180..180), from
    /// <paramref name="from"/> to <paramref name="to"/> around the hue wheel.
    /// </summary>
    private static double HueDistance(double from, double to)
    {
        // Adding 540 makes the remainder non-negative before the shift to -180..180. For example,
        // going from 300 to 10 gives -290, then 250, then 70.
        return (((to - from) % 360 + 540) % 360) - 180;
    }
}

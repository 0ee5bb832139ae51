using System.Diagnostics.CodeAnalysis;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Implements the photo-editing engine behind a minimal slider set inspired by
/// Lightroom Classic: Exposure, Contrast, Highlights, Shadows, Whites, Blacks, Clarity,
/// Texture, Remove Haze, Hue Shift, Vibrance, Saturation, Toning and White Balance.
/// </summary>
/// <remarks>
/// <para>
/// All adjustments decode 8-bit sRGB into linear light and encode the result back
/// with the sRGB transfer function. Percentage sliders use the -100 ... 100 range,
/// with 0 as the neutral position. Exposure is given in EV stops, white balance as
/// a color temperature in kelvin plus a tint offset.
/// </para>
/// <para>
/// Clarity, Texture and Remove Haze are the local-contrast triad. Clarity compares
/// each pixel's linear luminance with a box blur whose radius follows the image size,
/// Texture compares log2 luminance with a fixed 5 x 5 box blur, and Remove Haze
/// estimates the atmospheric light from a local dark channel and divides it out.
/// </para>
/// <para>
/// The input image is never mutated. A neutral setting returns it unchanged; every
/// other result is a new <see cref="RgbaImage"/> with the original alpha channel
/// copied verbatim.
/// </para>
/// </remarks>
public static class BasicAdjustments
{
    /// <summary>Lightroom's neutral color temperature in kelvin.</summary>
    public const double NeutralTemperatureKelvin = 6500.0;

    private const double MinTemperatureKelvin = 2000.0;
    private const double MaxTemperatureKelvin = 50000.0;

    /// <summary>Local-contrast neighbourhood radius in pixels (5 x 5 window).</summary>
    public const int TextureRadius = 2;

    // ------------------------------------------------------------------
    // Transfer functions (sRGB -> linear light and back)
    // ------------------------------------------------------------------

    private static readonly double[] LinearizeTable = BuildLinearizeTable();

    private static double[] BuildLinearizeTable()
    {
        // Holds one entry per byte value, so decoding to linear light is a table lookup.
        var table = new double[256];
        for (var i = 0; i < 256; i++)
        {
            var value = i / 255.0;
            table[i] = value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return table;
    }

    internal static double ByteToLinear(byte value) => LinearizeTable[value];

    internal static byte LinearToByte(double linear)
    {
        // Clamping first keeps Math.Pow away from negative bases and maps everything above 1 to
        // 255.
        var clamped = Saturate(linear);
        var encoded = clamped <= 0.0031308
            ? clamped * 12.92
            : 1.055 * Math.Pow(clamped, 1.0 / 2.4) - 0.055;
        // Midpoint values round away from zero, so 127.5 becomes 128.
        return (byte)Math.Clamp((int)Math.Round(encoded * 255.0, MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>
    /// This is the same curve as the table, for inputs that are not whole bytes.
    /// </summary>
    internal static double DecodeSrgb(double value)
    {
        if (value <= 0.04045)
        {
            return value / 12.92;
        }
        return Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static double Saturate(double value)
    {
        if (value < 0.0)
        {
            return 0.0;
        }
        return value > 1.0 ? 1.0 : value;
    }

    // ------------------------------------------------------------------
    // Exposure, Contrast
    // ------------------------------------------------------------------

    /// <summary>Exposure compensation in EV stops (-10 ... 10).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="stops"/> lies outside -10 ... 10 or is not a finite number.</exception>
    public static RgbaImage Exposure(RgbaImage image, double stops)
    {
        ThrowIfImageNull(image);
        // NaN has to be tested explicitly because every comparison with NaN is false and would
        // pass the range check.
        if (double.IsNaN(stops) || double.IsInfinity(stops) || stops < -10.0 || stops > 10.0)
        {
            throw new ArgumentOutOfRangeException(nameof(stops), stops, "Exposure must lie between -10 and 10 stops.");
        }
        // Neutral settings return the same instance rather than a copy; every public adjustment
        // follows this rule.
        if (stops == 0.0)
        {
            return image;
        }

        // At +1 stop the gain is 2, and at +10 it is 1024; anything pushed above 1 clips to white.
        var gain = Math.Pow(2.0, stops);
        return Transform(image, (r, g, b) => (Saturate(r * gain), Saturate(g * gain), Saturate(b * gain)));
    }

    /// <summary>Global contrast as a linear stretch around middle grey (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Contrast(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        // A linear stretch around middle grey; the midpoint (18% grey) stays fixed.
        var slope = 1.0 + amount / 100.0;
        // The slope runs from 0 to 2; at -100 every channel becomes 0.18, giving a flat grey.
        return Transform(image, (r, g, b) => (
            Saturate(0.18 + (r - 0.18) * slope),
            Saturate(0.18 + (g - 0.18) * slope),
            Saturate(0.18 + (b - 0.18) * slope)));
    }

    // ------------------------------------------------------------------
    // Highlights, Shadows, Whites, Blacks
    // ------------------------------------------------------------------

    /// <summary>Recover or lift the bright regions (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Highlights(RgbaImage image, double amount) =>
        ApplyTonalCurve(image, amount, luminance => Saturate((luminance - 0.5) / 0.5), 0.35);

    /// <summary>Recover or lift the dark regions (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Shadows(RgbaImage image, double amount) =>
        ApplyTonalCurve(image, amount, luminance => Saturate((0.5 - luminance) / 0.5), 0.35);

    /// <summary>Set the white point of the image (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Whites(RgbaImage image, double amount) =>
        ApplyTonalCurve(image, amount, luminance => Saturate((luminance - 0.75) / 0.25), 0.55);

    /// <summary>Set the black point of the image (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Blacks(RgbaImage image, double amount) =>
        ApplyTonalCurve(image, amount, luminance => Saturate((0.25 - luminance) / 0.25), 0.55);

    /// <summary>Luminance-weighted shift shared by the four tonal sliders.</summary>
    private static RgbaImage ApplyTonalCurve(
        RgbaImage image,
        double amount,
        Func<double, double> shape,
        double headroom)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        var scale = amount / 100.0;
        var source = image.Pixels;
        var destination = new byte[source.Length];
        for (var index = 0; index < source.Length; index += 4)
        {
            // This luminance weights the encoded bytes scaled to 0 ... 1, not linear values, so
            // each tonal shape's thresholds refer to encoded brightness.
            var luminance = (0.2126 * source[index] + 0.7152 * source[index + 1] + 0.0722 * source[index + 2]) / 255.0;
            // Shift is amount * shape * headroom in linear units. Highlights at +100 on a
            // luminance of 0.75 give 1 * 0.5 * 0.35 = 0.175; Whites only act above 0.75 and reach
            // 0.55 at white.
            var shift = scale * shape(luminance) * headroom;
            // Pixels outside the shape's range are copied byte for byte, skipping the
            // decode/encode round trip.
            if (shift == 0.0)
            {
                destination[index] = source[index];
                destination[index + 1] = source[index + 1];
                destination[index + 2] = source[index + 2];
                destination[index + 3] = source[index + 3];
                continue;
            }

            // The same linear offset is added to every channel, and LinearToByte clips the result
            // to 0 ... 1.
            destination[index] = LinearToByte(ByteToLinear(source[index]) + shift);
            destination[index + 1] = LinearToByte(ByteToLinear(source[index + 1]) + shift);
            destination[index + 2] = LinearToByte(ByteToLinear(source[index + 2]) + shift);
            destination[index + 3] = source[index + 3];
        }

        return new RgbaImage(image.Width, image.Height, destination);
    }

    // ------------------------------------------------------------------
    // Clarity, Texture, Remove Haze
    // ------------------------------------------------------------------

    /// <summary>
    /// Local contrast on a medium scale (-100 ... 100): brightens or darkens each pixel
    /// according to how much brighter it is than its local luminance.
    /// Negative values soften, positive values increase microclarity.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Clarity(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        var width = image.Width;
        var height = image.Height;
        // All loops assume Pixels holds four bytes per pixel in R, G, B, A order, with width *
        // height pixels.
        var pixelCount = width * height;
        var pixels = image.Pixels;

        var red = new double[pixelCount];
        var green = new double[pixelCount];
        var blue = new double[pixelCount];
        var luminance = new double[pixelCount];

        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            red[i] = ByteToLinear(pixels[s]);
            green[i] = ByteToLinear(pixels[s + 1]);
            blue[i] = ByteToLinear(pixels[s + 2]);
            luminance[i] = (0.2126 * red[i]) + (0.7152 * green[i]) + (0.0722 * blue[i]);
        }

        // The blur radius follows the image size, so results at a given amount differ between
        // image sizes.
        var radius = ComputeClarityRadius(width, height);
        var average = BoxBlur(luminance, width, height, radius, maximum: false);

        // Positive clarity increases the contrast between detail and its surroundings.
        var contrast = amount / 100.0 * 0.9;

        var destination = new byte[pixels.Length];
        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            // At most 0.9 of the local difference is added, and it is added equally to all three
            // channels in linear light.
            var delta = (luminance[i] - average[i]) * contrast;

            destination[s] = LinearToByte(red[i] + delta);
            destination[s + 1] = LinearToByte(green[i] + delta);
            destination[s + 2] = LinearToByte(blue[i] + delta);
            destination[s + 3] = pixels[s + 3];
        }

        return new RgbaImage(width, height, destination);
    }

    /// <summary>
    /// Fine small-scale contrast against a 5 x 5 average of the log2 luminance (-100 ... 100)
    /// while preserving color. Positive values increase fine detail, negative values soften it.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Texture(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        var width = image.Width;
        var height = image.Height;
        var pixelCount = width * height;
        var pixels = image.Pixels;

        // Keep the original log-luminance detail and linear color separately.
        var linear = new double[pixelCount * 3];
        var logLuminance = new double[pixelCount];
        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            var o = i * 3;
            linear[o] = ByteToLinear(pixels[s]);
            linear[o + 1] = ByteToLinear(pixels[s + 1]);
            linear[o + 2] = ByteToLinear(pixels[s + 2]);

            var luminance = (0.2126 * linear[o]) + (0.7152 * linear[o + 1]) + (0.0722 * linear[o + 2]);
            // The 0.001 offset keeps log2 finite for black pixels; pure black maps to log2(0.001),
            // about -9.97, instead of negative infinity.
            logLuminance[i] = Math.Log2(luminance + 0.001);
        }

        var average = BoxBlur(logLuminance, width, height, TextureRadius, maximum: false);
        var contrast = amount / 100.0;
        var destination = new byte[pixels.Length];
        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            var detail = logLuminance[i] - average[i];
            // This squashes detail into the open range -1 ... 1, so at +-100 the gain stays
            // between 0.5 and 2. A detail of 1 stop becomes 0.5, which gives a gain of 2^0.5,
            // about 1.41, at amount 100.
            var resistedDetail = detail / (1.0 + Math.Abs(detail));
            var adjustedLuminance = Math.Pow(2.0, contrast * resistedDetail);
            var o = i * 3;
            // All three channels share one gain, so their ratios and therefore the hue are kept.
            destination[s] = LinearToByte(linear[o] * adjustedLuminance);
            destination[s + 1] = LinearToByte(linear[o + 1] * adjustedLuminance);
            destination[s + 2] = LinearToByte(linear[o + 2] * adjustedLuminance);
            destination[s + 3] = pixels[s + 3];
        }

        return new RgbaImage(width, height, destination);
    }

    // ------------------------------------------------------------------
    // Hue Shift, Remove Haze, Vibrance, Saturation, Toning
    // ------------------------------------------------------------------

    /// <summary>Rotate every chromatic color by degrees in HSL hue space (-180 ... 180).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="degrees"/> lies outside -180 ... 180 or is not finite.</exception>
    public static RgbaImage HueShift(RgbaImage image, double degrees)
    {
        ThrowIfImageNull(image);
        if (!double.IsFinite(degrees) || degrees < -180.0 || degrees > 180.0)
        {
            throw new ArgumentOutOfRangeException(nameof(degrees), degrees, "Hue shift must be finite and between -180 and 180 degrees.");
        }
        if (degrees == 0.0)
        {
            return image;
        }

        var source = image.Pixels;
        var destination = new byte[source.Length];

        for (var index = 0; index < source.Length; index += 4)
        {
            // Hue rotation works on the encoded bytes directly rather than in linear light.
            var (hue, saturation, lightness) = ColorMixer.RgbToHsl(source[index], source[index + 1], source[index + 2]);
            // Achromatic pixels have no defined hue, so their color bytes are copied unchanged.
            if (saturation <= 0.0)
            {
                destination[index] = source[index];
                destination[index + 1] = source[index + 1];
                destination[index + 2] = source[index + 2];
            }
            else
            {
                // C# % keeps the dividend's sign, so the result lies in -360 ... 360 and negatives
                // are wrapped. For example, hue 30 shifted by -90 gives -60, which wraps to 300.
                var rotated = (hue + degrees) % 360.0;
                (destination[index], destination[index + 1], destination[index + 2]) =
                    ColorMixer.HslToRgb(rotated < 0.0 ? rotated + 360.0 : rotated, saturation, lightness);
            }

            destination[index + 3] = source[index + 3];
        }

        return new RgbaImage(image.Width, image.Height, destination);
    }

    /// <summary>
    /// Dark-channel haze compensation (-100 ... 100): the atmospheric light is estimated from the
    /// pixels with the brightest local dark channel and removed through a smoothed transmission map.
    /// Positive values remove haze; negative values blend toward the atmospheric light to add haze.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage RemoveHaze(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        var width = image.Width;
        var height = image.Height;
        var pixelCount = width * height;
        var pixels = image.Pixels;

        var red = new double[pixelCount];
        var green = new double[pixelCount];
        var blue = new double[pixelCount];
        var minimum = new double[pixelCount];

        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            red[i] = ByteToLinear(pixels[s]);
            green[i] = ByteToLinear(pixels[s + 1]);
            blue[i] = ByteToLinear(pixels[s + 2]);
            minimum[i] = Math.Min(red[i], Math.Min(green[i], blue[i]));
        }

        var radius = ComputeClarityRadius(width, height);

        // Because the flag selects the window minimum, this is the local dark channel: the
        // smallest channel value anywhere in the neighbourhood.
        var estimatedHaze = BoxBlur(minimum, width, height, radius, maximum: true);

        // Atmospheric light is the brightest part of the local dark-channel floor.
        var sampleCount = Math.Max(1, pixelCount / 1000);
        // sampleCount is 1 per 1000 pixels and at least 1; a 1920 x 1080 image averages its 2073
        // highest-ranked pixels.
        var rankedPixels = new int[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            rankedPixels[i] = i;
        }

        // The comparison has its arguments swapped, so the sort is descending and the pixels with
        // the highest local dark channel come first.
        Array.Sort(rankedPixels, (left, right) => estimatedHaze[right].CompareTo(estimatedHaze[left]));
        var atmosphericRed = 0.0;
        var atmosphericGreen = 0.0;
        var atmosphericBlue = 0.0;
        for (var rank = 0; rank < sampleCount; rank++)
        {
            var index = rankedPixels[rank];
            atmosphericRed += red[index];
            atmosphericGreen += green[index];
            atmosphericBlue += blue[index];
        }

        atmosphericRed /= sampleCount;
        atmosphericGreen /= sampleCount;
        atmosphericBlue /= sampleCount;

        // Per-channel atmospheres prevent tinted hazes from being removed with the wrong hue.
        var safeAtmosphericRed = Math.Max(atmosphericRed, 0.000001);
        var safeAtmosphericGreen = Math.Max(atmosphericGreen, 0.000001);
        var safeAtmosphericBlue = Math.Max(atmosphericBlue, 0.000001);

        // Each atmosphere channel is floored at 1e-6 so the divisions below stay finite when that
        // channel of the atmosphere is black.
        var transmission = new double[pixelCount];
        for (var i = 0; i < pixelCount; i++)
        {
            transmission[i] = Math.Min(
                red[i] / safeAtmosphericRed,
                Math.Min(green[i] / safeAtmosphericGreen, blue[i] / safeAtmosphericBlue));
        }

        // This is another window minimum over the per-channel transmission ratios.
        var smoothedTransmission = BoxBlur(transmission, width, height, radius, maximum: true);
        // Amount is never 0 here, so exactly one of removal and veiling is positive and selects
        // the branch below.
        var removal = Math.Max(0.0, amount / 100.0);
        var veiling = Math.Max(0.0, -amount / 100.0);
        var destination = new byte[pixels.Length];
        for (int i = 0, s = 0; i < pixelCount; i++, s += 4)
        {
            // The clamp to 0.1 limits amplification to at most 10x. A smoothed value of 0.5 gives
            // 1 - 0.475 = 0.525, and a value of 1.0 would give 0.05, which the clamp raises to
            // 0.1.
            var minimumTransmission = Math.Max(0.1, 1.0 - 0.95 * smoothedTransmission[i]);
            // This inverts I = J * t + A * (1 - t): the distance from the atmosphere is divided by
            // the transmission and then the atmosphere is added back.
            var restoredRed = (red[i] - atmosphericRed) / minimumTransmission + atmosphericRed;
            var restoredGreen = (green[i] - atmosphericGreen) / minimumTransmission + atmosphericGreen;
            var restoredBlue = (blue[i] - atmosphericBlue) / minimumTransmission + atmosphericBlue;
            double redOutput, greenOutput, blueOutput;
            if (removal > 0.0)
            {
                redOutput = red[i] + (restoredRed - red[i]) * removal;
                greenOutput = green[i] + (restoredGreen - green[i]) * removal;
                blueOutput = blue[i] + (restoredBlue - blue[i]) * removal;
            }
            else
            {
                // Adding haze ignores the transmission map and simply blends each channel toward
                // the atmospheric light, reaching it fully at -100.
                redOutput = red[i] + (atmosphericRed - red[i]) * veiling;
                greenOutput = green[i] + (atmosphericGreen - green[i]) * veiling;
                blueOutput = blue[i] + (atmosphericBlue - blue[i]) * veiling;
            }

            destination[s] = LinearToByte(redOutput);
            destination[s + 1] = LinearToByte(greenOutput);
            destination[s + 2] = LinearToByte(blueOutput);
            destination[s + 3] = pixels[s + 3];
        }

        return new RgbaImage(width, height, destination);
    }

    /// <summary>
    /// Saturation change that fades with the existing saturation of each pixel:
    /// neutral pixels receive the full <paramref name="amount"/>, fully saturated pixels none.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Vibrance(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        return Transform(image, (r, g, b) =>
        {
            var luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            var maximum = Math.Max(r, Math.Max(g, b));
            var minimum = Math.Min(r, Math.Min(g, b));
            // Black would divide by zero, so it counts as unsaturated. A pixel with a zero channel
            // has a saturation of 1 and is left unchanged.
            var saturation = maximum <= 1e-9 ? 0.0 : (maximum - minimum) / maximum;
            var weighted = 1.0 + amount / 100.0 * (1.0 - saturation);
            return (
                Saturate(luminance + (r - luminance) * weighted),
                Saturate(luminance + (g - luminance) * weighted),
                Saturate(luminance + (b - luminance) * weighted));
        });
    }

    /// <summary>Uniform saturation scaling (-100 ... 100).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amount"/> lies outside -100 ... 100 or is not a finite number.</exception>
    public static RgbaImage Saturation(RgbaImage image, double amount)
    {
        ThrowIfImageNull(image);
        ThrowIfPercentOutOfRange(amount, nameof(amount));
        if (amount == 0.0)
        {
            return image;
        }

        // At -100 the factor is 0, so every channel collapses to the luminance and the image turns
        // grey; at +100 the distance from grey doubles.
        var factor = 1.0 + amount / 100.0;
        return Transform(image, (r, g, b) =>
        {
            var luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            return (
                Saturate(luminance + (r - luminance) * factor),
                Saturate(luminance + (g - luminance) * factor),
                Saturate(luminance + (b - luminance) * factor));
        });
    }

    /// <summary>
    /// Builds a fully saturated hue from six linear ramps across 60-degree sectors. Inputs must be
    /// non-negative, and 360 wraps to sector 0 like 0 does.
    /// </summary>
    internal static (double R, double G, double B) HueToRgb(double degrees)
    {
        var position = degrees % 360.0 / 60.0;
        var sector = (int)Math.Floor(position);
        var fraction = position - sector;

        var (red, green, blue) = sector switch
        {
            0 => (1.0, fraction, 0.0),
            1 => (1.0 - fraction, 1.0, 0.0),
            2 => (0.0, 1.0, fraction),
            3 => (0.0, 1.0 - fraction, 1.0),
            4 => (fraction, 0.0, 1.0),
            _ => (1.0, 0.0, 1.0 - fraction),
        };

        // The ramps are treated as sRGB-encoded values and decoded, so the tone lives in the same
        // linear space as the pixels.
        return (DecodeSrgb(red), DecodeSrgb(green), DecodeSrgb(blue));
    }

    /// <summary>Tint an image with a hue while preserving its original luminance (0 ... 100%).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="hueDegrees"/> lies outside 0 ... 360 or is not a finite number, or
    /// <paramref name="amount"/> lies outside 0 ... 100 or is not a finite number.
    /// </exception>
    public static RgbaImage Toning(RgbaImage image, double hueDegrees, double amount)
    {
        ThrowIfImageNull(image);
        if (!double.IsFinite(hueDegrees) || hueDegrees < 0.0 || hueDegrees > 360.0)
        {
            throw new ArgumentOutOfRangeException(nameof(hueDegrees), hueDegrees, "Color toning hue must be finite and between 0 and 360 degrees.");
        }
        if (!double.IsFinite(amount) || amount < 0.0 || amount > 100.0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "Color toning amount must be finite and between 0 and 100.");
        }
        if (amount == 0.0)
        {
            return image;
        }

        // Fully saturated hue from the color wheel, decoded to linear light.
        var (toneRed, toneGreen, toneBlue) = HueToRgb(hueDegrees);

        // One channel of the tone is always 1.0, so this luminance is at least 0.0722 and the
        // division below never divides by zero.
        var toneLuminance = 0.2126 * toneRed + 0.7152 * toneGreen + 0.0722 * toneBlue;
        var strength = amount / 100.0;
        return Transform(image, (r, g, b) =>
        {
            var imageLuminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            // Scaling the tone to the pixel's luminance means that at 100% each pixel becomes the
            // tone color at its own brightness. Channels left above 1 are clipped only when the
            // result is encoded.
            var scale = imageLuminance / toneLuminance;
            return (
                r + strength * (toneRed * scale - r),
                g + strength * (toneGreen * scale - g),
                b + strength * (toneBlue * scale - b));
        });
    }

    // ------------------------------------------------------------------
    // Temperature, Tint
    // ------------------------------------------------------------------

    /// <summary>
    /// White balance as color temperature in kelvin plus a green/magenta tint
    /// offset; (6500 K, 0) is the identity.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="temperatureKelvin"/> lies outside 2000 ... 50000 K or is not a
    /// finite number, or <paramref name="tint"/> lies outside -100 ... 100 or is not finite.
    /// </exception>
    public static RgbaImage WhiteBalance(RgbaImage image, double temperatureKelvin, double tint)
    {
        ThrowIfImageNull(image);
        if (double.IsNaN(temperatureKelvin) || double.IsInfinity(temperatureKelvin)
            || temperatureKelvin < MinTemperatureKelvin || temperatureKelvin > MaxTemperatureKelvin)
        {
            throw new ArgumentOutOfRangeException(
                nameof(temperatureKelvin),
                temperatureKelvin,
                "Color temperature must be between " + MinTemperatureKelvin + " K and " + MaxTemperatureKelvin + " K.");
        }
        if (double.IsNaN(tint) || double.IsInfinity(tint) || tint < -100.0 || tint > 100.0)
        {
            throw new ArgumentOutOfRangeException(nameof(tint), tint, "Tint must lie between -100 and 100.");
        }

        // The neutral pair is matched by exact equality; any other value, however close, produces
        // a new image.
        if (temperatureKelvin == NeutralTemperatureKelvin && tint == 0.0)
        {
            return image;
        }

        // This simplifies to 6500 / T - 1. For example, 3250 K gives 1, so red gain is 1.3 and
        // blue gain 0.7; 13000 K gives -0.5, so red gain is 0.85 and blue gain 1.15. At the 2000 K
        // limit blue gain drops to 0.325, and it stays positive across the allowed range.
        var color = (1e6 / temperatureKelvin - 1e6 / NeutralTemperatureKelvin) / (1e6 / NeutralTemperatureKelvin); // relative mired offset
        const double span = 0.3;
        var redGain = 1.0 + color * span;
        var blueGain = 1.0 - color * span;
        // Tint changes only green: +100 gives a gain of 0.65 and -100 a gain of 1.35.
        var greenGain = 1.0 - tint / 100.0 * 0.35;

        return Transform(image, (r, g, b) => (
            Saturate(r * redGain),
            Saturate(g * greenGain),
            Saturate(b * blueGain)));
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private static int ComputeClarityRadius(int width, int height)
    {
        // Sixth of the shorter side, at least 1 px and never more than 12 px.
        var shorter = Math.Min(width, height);
        // For example, a 600 x 400 image gives 66, capped to 12; a 30 px side gives 5; anything
        // under 12 px gives 1.
        return Math.Max(1, Math.Min(shorter / 6, 12));
    }

    private static double[] BoxBlur(double[] source, int width, int height, int radius, bool maximum)
    {
        var horizontal = new double[width * height];
        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * width;
            for (var x = 0; x < width; x++)
            {
                var left = Math.Max(0, x - radius);
                var right = Math.Min(width - 1, x + radius);
                // The window always contains x itself, so the positive-infinity seed of the
                // minimum is always replaced.
                var value = maximum ? double.PositiveInfinity : 0.0;
                for (var offset = left; offset <= right; offset++)
                {
                    var sample = source[rowOffset + offset];
                    value = maximum ? Math.Min(value, sample) : value + sample;
                }

                // Divide by the number of samples actually inside the image, not by 2 * radius +
                // 1, so borders are not darkened.
                horizontal[rowOffset + x] = maximum ? value : value / (right - left + 1.0);
            }
        }

        var result = new double[width * height];
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                var top = Math.Max(0, y - radius);
                var bottom = Math.Min(height - 1, y + radius);
                var value = maximum ? double.PositiveInfinity : 0.0;
                for (var offset = top; offset <= bottom; offset++)
                {
                    var sample = horizontal[offset * width + x];
                    value = maximum ? Math.Min(value, sample) : value + sample;
                }

                result[y * width + x] = maximum ? value : value / (bottom - top + 1.0);
            }
        }

        return result;
    }

    /// <summary>
    /// Shared per-pixel driver: color channels pass through the delegate in linear light, alpha is
    /// copied, and the size is kept.
    /// </summary>
    private static RgbaImage Transform(RgbaImage image, Func<double, double, double, (double R, double G, double B)> transform)
    {
        var source = image.Pixels;
        var destination = new byte[source.Length];
        for (var index = 0; index < source.Length; index += 4)
        {
            var (red, green, blue) = transform(ByteToLinear(source[index]), ByteToLinear(source[index + 1]), ByteToLinear(source[index + 2]));
            destination[index] = LinearToByte(red);
            destination[index + 1] = LinearToByte(green);
            destination[index + 2] = LinearToByte(blue);
            destination[index + 3] = source[index + 3];
        }

        return new RgbaImage(image.Width, image.Height, destination);
    }

    /// <summary>
    /// NotNull tells nullable analysis that the image is non-null once this returns.
    /// </summary>
    private static void ThrowIfImageNull([NotNull] RgbaImage? image)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }
    }

    private static void ThrowIfPercentOutOfRange(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < -100.0 || value > 100.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "The value must lie between -100 and 100.");
        }
    }
}

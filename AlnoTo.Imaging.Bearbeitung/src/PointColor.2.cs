/*
 * Implements point-colour adjustments sampled from one RGB value. Sample converts the bytes to
 * HSV, with hue in sixths from 0 up to 6, and builds windows around the sample. Apply validates
 * each adjustment and runs each non-neutral one in list order, feeding it the previous result. For
 * every pixel, ApplyOne weighs how close hue, saturation and encoded luminance are to the sample,
 * then pulls that pixel's hue, saturation and brightness in proportion to the weight.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Ein zarter, rein numerischer Farbbereich mit weichem Übergang.</summary>
public readonly record struct PointColorRange(double OuterLow, double InnerLow, double InnerHigh, double OuterHigh)
{
    public static PointColorRange All { get; } = new(0, 0, 1, 1);

    /// <summary>
    /// Returns a trapezoid weight: 0 outside the outer bounds, 1 inside the inner ones, and a
    /// smoothstep ramp between them. For (0, 0.2, 0.8, 1), the value 0.1 is halfway up the low ramp
    /// and weighs 0.5.
    /// </summary>
    internal double Weight(double x)
    {
        if (x < OuterLow || x > OuterHigh)
            return 0;
        if (x >= InnerLow && x <= InnerHigh)
            return 1;
        return Smooth(x < InnerLow
            ? (x - OuterLow) / (InnerLow - OuterLow)
            : (OuterHigh - x) / (OuterHigh - InnerHigh));
    }

    internal void Check(string name)
    {
        if (!double.IsFinite(OuterLow) || !double.IsFinite(OuterHigh) || !double.IsFinite(InnerLow) || !double.IsFinite(InnerHigh) ||
            OuterLow < 0 || OuterLow > InnerLow || InnerLow > InnerHigh || InnerHigh > OuterHigh || OuterHigh > 1)
            throw new ArgumentOutOfRangeException(name, this, $"Der Bereich {name} muss 0 <= aussen <= innen <= innen <= aussen <= 1 erfuellen.");
    }

    /// <summary>
    /// Applies smoothstep 3t² − 2t³ to the clamped ramp position, so the ramp starts and ends flat;
    /// t = 0.25 gives 0.15625.
    /// </summary>
    static double Smooth(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }
}

/// <summary>Ein Lightroom-artiger Punkt-Farbregler aus einer einzelnen Probe.</summary>
public sealed record PointColor
{
    /// <summary>
    /// Saturation below this fades a pixel's weight linearly to zero, so a saturation of 0.029
    /// halves it.
    /// </summary>
    public const double NeutralSaturation = 0.058;

    public double SourceHue { get; init; }
    public double SourceSaturation { get; init; }
    public double SourceValue { get; init; }
    public double HueShift { get; init; }
    public double SaturationShift { get; init; }
    public double LuminanceShift { get; init; }
    public double Range { get; init; } = 0.5;
    public double Variance { get; init; }
    public PointColorRange HueRange { get; init; } = new(0, 1 / 3.0, 2 / 3.0, 1);
    public PointColorRange SaturationRange { get; init; } = PointColorRange.All;
    public PointColorRange LuminanceRange { get; init; } = PointColorRange.All;
    /// <summary>
    /// Range and the three windows are not checked here, so a colour that only narrows its
    /// selection is skipped by Apply.
    /// </summary>
    public bool IsNeutral => HueShift == 0 && SaturationShift == 0 && LuminanceShift == 0 && Variance == 0;

    public static PointColor Sample(byte red, byte green, byte blue)
    {
        // The inner window is ±0.18 and the outer window ±0.73 around the sample, clipped to 0..1;
        // a saturation of 0.5 gives (0, 0.32, 0.68, 1).
        static PointColorRange Around(double x) =>
            new(Math.Max(0, x - 0.73), Math.Max(0, x - 0.18), Math.Min(1, x + 0.18), Math.Min(1, x + 0.73));

        // The luminance window is centred on the sRGB-encoded value, matching the encoded
        // luminance that ApplyOne compares for each pixel.
        var (hue, saturation, value) = Hsv(BasicAdjustments.ByteToLinear(red), BasicAdjustments.ByteToLinear(green), BasicAdjustments.ByteToLinear(blue));
        return new PointColor
        {
            SourceHue = hue,
            SourceSaturation = saturation,
            SourceValue = value,
            SaturationRange = Around(saturation),
            LuminanceRange = Around(Encode(value))
        };
    }

    public static RgbaImage Apply(RgbaImage image, IReadOnlyList<PointColor> colors)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(colors);
        var result = image;
        // Neutral entries are validated too before they are skipped, and an empty list returns the
        // input image itself.
        foreach (var color in colors)
        {
            ArgumentNullException.ThrowIfNull(color, nameof(colors));
            color.Validate();
            if (!color.IsNeutral)
                result = color.ApplyOne(result);
        }
        return result;
    }

    public void Validate()
    {
        Check(SourceHue, 0, 6, nameof(SourceHue), upperOpen: true);
        Check(SourceSaturation, 0, 1, nameof(SourceSaturation));
        Check(SourceValue, 0, 1, nameof(SourceValue));
        Check(HueShift, -1, 1, nameof(HueShift));
        Check(SaturationShift, -1, 1, nameof(SaturationShift));
        Check(LuminanceShift, -1, 1, nameof(LuminanceShift));
        Check(Range, 0, 1, nameof(Range));
        Check(Variance, -1, 1, nameof(Variance));
        HueRange.Check(nameof(HueRange));
        SaturationRange.Check(nameof(SaturationRange));
        LuminanceRange.Check(nameof(LuminanceRange));
    }

    RgbaImage ApplyOne(RgbaImage image)
    {
        // This is the hue window half-width in sixths, scaled by powers of two around Range 0.5:
        // Range 0 gives 0.36, 0.5 gives 0.72 and 1 gives 1.44.
        var huePortionSixths = 0.72 * Math.Pow(2, 2 * (Range - 0.5));
        var sourceLuminance = Encode(SourceValue);
        var source = image.Pixels;
        var output = new byte[source.Length];

        for (var index = 0; index < source.Length; index += 4)
        {
            output[index + 3] = source[index + 3];
            var (hue, saturation, srgbValue) = Hsv(BasicAdjustments.ByteToLinear(source[index]), BasicAdjustments.ByteToLinear(source[index + 1]), BasicAdjustments.ByteToLinear(source[index + 2]));
            // Gives the signed hue distance from the sample in [−3, 3), the short way round. Hue
            // 5.5 against a source of 0.5 gives 8, wraps to 2, then −1.
            var signedHueSixths = Wrap(hue - SourceHue + 3) - 3;
            // Maps that distance onto the HueRange axis, with the sample at 0.5. At Range 0.5, the
            // default window reaches 0 or 1 at about ±1.375 sixths.
            var huePosition = 0.5 + signedHueSixths * Math.PI / 3 / (2 * huePortionSixths);
            var luminance = Encode(srgbValue);
            var colorWeight = HueRange.Weight(huePosition) * SaturationRange.Weight(saturation) * LuminanceRange.Weight(luminance);
            var neutralRampWeight = Math.Min(1, saturation / NeutralSaturation);
            var weight = colorWeight * neutralRampWeight;
            // Unselected pixels keep their exact bytes instead of going through an HSV round trip.
            if (weight <= 0)
            {
                output[index] = source[index];
                output[index + 1] = source[index + 1];
                output[index + 2] = source[index + 2];
                continue;
            }

            // Variance pushes hue away from the sample in proportion to its distance, and HueShift
            // 1 at full weight adds 35/60 of a sixth.
            var targetHue = hue + weight * (signedHueSixths * Variance + HueShift * 35.0 / 60.0);
            // The spread around the sample's saturation scales by 2^(0.79·Variance·weight).
            // SaturationShift then multiplies by (1 + 0.9·|shift|) raised to ±weight, so a shift
            // of 1 at full weight gives ×1.9 and −1 gives ÷1.9.
            var targetSaturation = SourceSaturation + (saturation - SourceSaturation) * Math.Pow(2, 0.79 * Variance * weight);
            targetSaturation *= Math.Pow(1 + 0.9 * Math.Abs(SaturationShift), weight * (SaturationShift >= 0 ? 1 : -1));
            targetSaturation = Math.Clamp(targetSaturation, 0, 1);
            // The luminance spread is scaled in encoded space around the sample, then decoded and
            // multiplied by 2^(±weight·(1.39|s| − 0.24s²)). A shift of s = 1 at full weight gives
            // 1.15 stops, about ×2.22.
            var targetEncoded = sourceLuminance + (luminance - sourceLuminance) * Math.Pow(2, 0.21 * Variance * weight);
            var luminanceShift = LuminanceShift;
            var targetLuminance = Decode(targetEncoded) * Math.Pow(2, weight * (luminanceShift >= 0 ? 1 : -1) * (1.39 * Math.Abs(luminanceShift) - 0.24 * luminanceShift * luminanceShift));
            var (red, green, blue) = Rgb(targetHue, targetSaturation, targetLuminance);
            output[index] = BasicAdjustments.LinearToByte(red);
            output[index + 1] = BasicAdjustments.LinearToByte(green);
            output[index + 2] = BasicAdjustments.LinearToByte(blue);
        }

        return new RgbaImage(image.Width, image.Height, output);
    }

    /// <summary>
    /// Takes a positive modulo into [0, 6), so −1 becomes 5. The second % is needed because C# %
    /// keeps the sign of the dividend.
    /// </summary>
    static double Wrap(double sixths) => ((sixths % 6) + 6) % 6;

    /// <summary>
    /// Computes hue in sixths from whichever channel holds the maximum. The red branch is wrapped
    /// because g − b can be negative. Grey gives hue 0, and black gives saturation 0.
    /// </summary>
    static (double Hue, double Saturation, double Value) Hsv(double r, double g, double b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        var saturation = max <= 0 ? 0 : (max - min) / max;
        double hue;
        if (max == min) hue = 0;
        else if (max == r) hue = Wrap((g - b) / (max - min));
        else if (max == g) hue = (b - r) / (max - min) + 2;
        else hue = (r - g) / (max - min) + 4;
        return (hue, saturation, max);
    }

    static (double R, double G, double B) Rgb(double h, double s, double v)
    {
        h = Wrap(h);
        var sector = (int)Math.Floor(h);
        var f = h - sector;
        var p = v * (1 - s);
        var q = v * (1 - s * f);
        var t = v * (1 - s * (1 - f));
        return sector switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q)
        };
    }

    /// <summary>
    /// Applies the sRGB transfer encoding to a clamped linear value, and Decode is its inverse; for
    /// example, 0.18 encodes to about 0.461.
    /// </summary>
    static double Encode(double linear)
    {
        var value = Math.Clamp(linear, 0, 1);
        return value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;
    }
    static double Decode(double encoded)
    {
        var value = Math.Clamp(encoded, 0, 1);
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    internal static void Check(double value, double min, double max, string name, bool upperOpen = false)
    {
        if (!double.IsFinite(value) || value < min || value > max || upperOpen && value >= max)
            throw new ArgumentOutOfRangeException(name, value, $"{name} muss zwischen {min} und {max} liegen.");
    }
}

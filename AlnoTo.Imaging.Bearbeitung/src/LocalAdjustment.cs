/*
 * Applies one local correction to an RGBA image only where its masks reach, leaving the other
 * pixels unchanged. Apply renders the masks into per-pixel weights and returns the input when the
 * correction is disabled, neutral, unmasked, zero in strength or invisible. Otherwise an Amount
 * other than 1 is folded into a scaled copy through WithAmount. That copy runs the fixed
 * adjustment pipeline over the whole image, and BlendByMask mixes the result back into the source
 * by weight. Range checks for several sliders happen inside the pipeline, so an out-of-range value
 * throws only when the correction actually runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// One local correction that is applied through its masks.
/// The defaults are a complete identity.
/// </summary>
public sealed record LocalAdjustment {
    /// <summary>
    /// Grain of 0 to 100 is mapped to 0 to 0.2 by amount / 100 * GrainScale, so Grain 50 becomes
    /// 0.1; GrainSeed is passed as the seed on every call.
    /// </summary>
    public const double GrainScale = 0.2;
    public const int GrainSeed = 7349;

    /// <summary>
    /// Backing field defaults to 1, so a correction built without Amount applies at full strength.
    /// </summary>
    private readonly double amount = 1;

    public IReadOnlyList<PhotoMask> Masks { get; init; } =
        Array.Empty<PhotoMask>();

    public double Amount {
        get => amount;
        init {
            // NaN and infinities fail double.IsFinite, so only finite values in [0, 2] are
            // accepted.
            if (!double.IsFinite(value) || value < 0 || value > 2) {
                throw new ArgumentOutOfRangeException(nameof(Amount), value,
                    "Amount must be between 0 and 2.");
            }

            amount = value;
        }
    }

    public string? Name { get; init; }
    public bool Enabled { get; init; } = true;
    public double Exposure { get; init; }
    public double Contrast { get; init; }
    public double Highlights { get; init; }
    public double Shadows { get; init; }
    public double Temperature { get; init; }
    public double Tint { get; init; }
    public double Saturation { get; init; }
    public double Whites { get; init; }
    public double Blacks { get; init; }
    public double Clarity { get; init; }
    public double Dehaze { get; init; }
    public double ToningHue { get; init; }
    public double ToningSaturation { get; init; }
    public double Sharpness { get; init; }
    public double Texture { get; init; }
    public double Hue { get; init; }
    public double Grain { get; init; }
    public double LuminanceNoise { get; init; }
    public double Moire { get; init; }
    public double Defringe { get; init; }
    public ToneCurve? Curve { get; init; }
    public double CurveRefineSaturation { get; init; } = 100;
    public IReadOnlyList<PointColor>? PointColors { get; init; }
    public ColorGrade? ColorGrade { get; init; }

    /// <summary>
    /// Neutral means every listed slider is exactly 0 and the curve, colour grade and point colours
    /// are either absent or identity. A null entry in PointColors makes the correction non-neutral.
    /// </summary>
    public bool IsNeutral =>
        Exposure == 0 && Contrast == 0 && Highlights == 0 && Shadows == 0 &&
        Temperature == 0 && Tint == 0 && Saturation == 0 && Clarity == 0 &&
        Sharpness == 0 && Whites == 0 && Blacks == 0 && Dehaze == 0 &&
        ToningSaturation == 0 && Texture == 0 && Hue == 0 && Grain == 0 &&
        LuminanceNoise == 0 && Moire == 0 && Defringe == 0 &&
        (Curve == null || Curve.IsIdentity()) &&
        (ColorGrade is null || ColorGrade.IsNeutral) &&
        (PointColors == null ||
            PointColors.All(point => point is not null && point.IsNeutral));

    /// <summary>
    /// Each 100 steps halves or doubles the result: 100 gives 3250 K, 0 gives 6500 K and -100 gives
    /// 13000 K.
    /// </summary>
    public static double TemperatureToKelvin(double temperature) {
        if (!double.IsFinite(temperature) ||
            temperature < -100 || temperature > 100) {
            throw new ArgumentOutOfRangeException(nameof(temperature), temperature,
                "Temperature must be between -100 and 100.");
        }

        // Midpoint 6500K, +/- 100 equals +/- one stop.
        return 6500 / Math.Pow(2, temperature / 100);
    }

    public RgbaImage Apply(RgbaImage image) {
        ArgumentNullException.ThrowIfNull(image);
        // Each early return hands back the same instance that was passed in, not a copy.
        if (!Enabled || IsNeutral || Masks.Count == 0 || Amount == 0) {
            return image;
        }

        var weights = PhotoMasks.Render(Masks, image);
        bool anyVisible = false;
        // The loop stops at the first positive weight, so a mask that is visible near the start
        // costs almost nothing to check.
        for (int i = 0; i < weights.Length && !anyVisible; i++) {
            anyVisible = weights[i] > 0;
        }

        if (!anyVisible) {
            return image;
        }

        // At Amount 1 no scaled copy is needed, which also skips the clamping done in WithAmount.
        var adjusted = Amount == 1 ? this : this.WithAmount(Amount);
        return BlendByMask(image, adjusted.ApplyAdjustmentsAtFullAmount(image),
            weights);
    }

    /// <summary>
    /// Returns a copy with Amount reset to 1 and each slider multiplied by the factor. A value that
    /// starts within its range is clamped back into it, for example Contrast 80 at factor 1.5 gives
    /// 120, clamped to 100. Grain and ToningSaturation only clamp at the top because their range
    /// starts at 0. ToningHue, the curve, point colours and colour grade are carried over unscaled.
    /// </summary>
    private LocalAdjustment WithAmount(double factor) {
        var scaled = this with {
            Amount = 1,
            Exposure = ScaleClamped(Exposure, factor, 10),
            Contrast = ScaleClamped(Contrast, factor, 100),
            Highlights = ScaleClamped(Highlights, factor, 100),
            Shadows = ScaleClamped(Shadows, factor, 100),
            Temperature = ScaleClamped(Temperature, factor, 100),
            Tint = ScaleClamped(Tint, factor, 100),
            Saturation = ScaleClamped(Saturation, factor, 100),
            Whites = ScaleClamped(Whites, factor, 100),
            Blacks = ScaleClamped(Blacks, factor, 100),
            Clarity = ScaleClamped(Clarity, factor, 100),
            Dehaze = ScaleClamped(Dehaze, factor, 100),
            ToningSaturation = ToningSaturation >= 0 && ToningSaturation <= 100
                ? Math.Min(ToningSaturation * factor, 100)
                : ToningSaturation * factor,
            Sharpness = ScaleClamped(Sharpness, factor, 100),
            Texture = ScaleClamped(Texture, factor, 100),
            Hue = ScaleClamped(Hue, factor, 180),
            Grain = Grain >= 0 && Grain <= 100
                ? Math.Min(Grain * factor, 100)
                : Grain * factor,
            LuminanceNoise = ScaleClamped(LuminanceNoise, factor, 100),
            Moire = ScaleClamped(Moire, factor, 100),
            Defringe = ScaleClamped(Defringe, factor, 100)
        };
        return scaled;
    }

    /// <summary>
    /// The order of steps is fixed: white balance, tone, presence, colour, curve, point colours,
    /// grade, noise filters, sharpening and finally grain. Grain is added last so that no later
    /// filter smooths or sharpens it. White balance runs only when Temperature or Tint is nonzero,
    /// so the kelvin conversion and its range check are skipped otherwise.
    /// </summary>
    private RgbaImage ApplyAdjustmentsAtFullAmount(RgbaImage source) {
        RgbaImage adjusted = source;
        if (Temperature != 0 || Tint != 0) {
            adjusted = BasicAdjustments.WhiteBalance(adjusted,
                TemperatureToKelvin(Temperature), Tint);
        }

        adjusted = BasicAdjustments.Exposure(adjusted, Exposure);
        adjusted = BasicAdjustments.Contrast(adjusted, Contrast);
        adjusted = BasicAdjustments.Highlights(adjusted, Highlights);
        adjusted = BasicAdjustments.Shadows(adjusted, Shadows);
        adjusted = BasicAdjustments.Whites(adjusted, Whites);
        adjusted = BasicAdjustments.Blacks(adjusted, Blacks);
        // Texture and Hue are checked here before use, so an out-of-range value throws instead of
        // reaching the filter.
        adjusted = BasicAdjustments.Texture(
            adjusted, ValidateParameter(Texture, 100, nameof(Texture)));
        adjusted = BasicAdjustments.Clarity(adjusted, Clarity);
        adjusted = BasicAdjustments.RemoveHaze(adjusted, Dehaze);
        adjusted = BasicAdjustments.HueShift(
            adjusted, ValidateParameter(Hue, 180, nameof(Hue)));
        adjusted = BasicAdjustments.Saturation(adjusted, Saturation);
        adjusted = BasicAdjustments.Toning(
            adjusted, ToningHue, ToningSaturation);

        if (Curve != null) {
            adjusted = ToneCurve.ApplyRefined(adjusted, Curve,
                CurveRefineSaturation);
        }

        if (PointColors != null) {
            adjusted = PointColor.Apply(adjusted, PointColors);
        }

        if (ColorGrade != null) {
            adjusted = ColorGrade.Apply(adjusted);
        }

        adjusted = ApplyNoise(adjusted, LuminanceNoise, nameof(LuminanceNoise),
            (image, amount) => NoiseReduction.Luminance(image, amount, 50));
        adjusted = ApplyNoise(adjusted, Moire, nameof(Moire),
            NoiseReduction.Moire);
        adjusted = ApplyNoise(adjusted, Defringe, nameof(Defringe),
            LensCorrection.Defringe);
        adjusted = ApplySignedSharpening(adjusted, Sharpness);
        return ApplyGrain(adjusted, Grain);
    }

    /// <summary>
    /// An in-range value is scaled and clamped, for example -60 at factor 2 with maximum 100 gives
    /// -100. A value already outside the range is scaled without clamping, so 150 gives 300, which
    /// the later range check rejects.
    /// </summary>
    internal static double ScaleClamped(double value, double factor,
        double maximum) {
        return Math.Abs(value) <= maximum
            ? Math.Clamp(value * factor, -maximum, maximum)
            : value * factor;
    }

    private static double ValidateParameter(double value, double maximum,
        string name) {
        if (!double.IsFinite(value) || value < -maximum || value > maximum) {
            throw new ArgumentOutOfRangeException(name, value,
                $"{name} must be between {-maximum} and {maximum}.");
        }

        return value;
    }

    /// <summary>
    /// Values from -100 to 100 pass the check, but only positive ones run the filter; zero and
    /// negative amounts return the image unchanged.
    /// </summary>
    private static RgbaImage ApplyNoise(RgbaImage image, double amount,
        string name, Func<RgbaImage, double, RgbaImage> filter) {
        if (!double.IsFinite(amount) || amount < -100 || amount > 100) {
            throw new ArgumentOutOfRangeException(name, amount,
                $"{name} must be between -100 and 100.");
        }

        return amount > 0 ? filter(image, amount) : image;
    }

    /// <summary>
    /// Zero grain returns the input image itself, so no grain call is made.
    /// </summary>
    private static RgbaImage ApplyGrain(RgbaImage image, double amount) {
        if (!double.IsFinite(amount) || amount < 0 || amount > 100) {
            throw new ArgumentOutOfRangeException(nameof(Grain), amount,
                "Grain must be between 0 and 100.");
        }

        return amount == 0
            ? image
            : PhotoEffects.ApplyGrain(image, amount / 100 * GrainScale,
                GrainSeed);
    }

    /// <summary>
    /// Positive amounts sharpen directly. A negative amount sharpens at full strength and then
    /// moves each colour value away from that result. For example, at -50 a source value of 100
    /// whose sharpened value is 120 becomes 100 - 0.5 * 20 = 90, which softens the image.
    /// </summary>
    private static RgbaImage ApplySignedSharpening(RgbaImage image,
        double amount) {
        if (!double.IsFinite(amount) || amount < -100 || amount > 100) {
            throw new ArgumentOutOfRangeException(nameof(Sharpness), amount,
                "Sharpness must be between -100 and 100.");
        }

        if (amount == 0) {
            return image;
        }

        if (amount > 0) {
            return Sharpening.Apply(image, amount, 1, 0, 0, 0);
        }

        var sharpened = Sharpening.Apply(image, 100, 1, 0, 0, 0).Pixels;
        var source = image.Pixels;
        var result = new byte[source.Length];
        double blend = amount / 100;
        for (int i = 0; i < source.Length; i += 4) {
            for (int channel = 0; channel < 3; channel++) {
                double value = source[i + channel] +
                    blend * (sharpened[i + channel] - source[i + channel]);
                // The result is rounded half away from zero and clamped to 0..255 before the byte
                // cast, so overshoot saturates instead of wrapping.
                result[i + channel] = (byte)Math.Clamp(
                    Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
            }

            // Alpha is copied from the source, so sharpening never changes transparency.
            result[i + 3] = source[i + 3];
        }

        return new RgbaImage(image.Width, image.Height, result);
    }

    /// <summary>
    /// Expects one weight per pixel, in row order matching the 4-byte RGBA layout. Weights at or
    /// below 0 keep the source, weights at or above 1 take the adjusted pixel, and values in
    /// between interpolate in linear light. For example, weight 0.5 averages the two linear values
    /// before converting back to a byte.
    /// </summary>
    internal static RgbaImage BlendByMask(RgbaImage source, RgbaImage adjusted,
        IReadOnlyList<double> weights) {
        var sourcePixels = source.Pixels;
        var adjustedPixels = adjusted.Pixels;
        var result = new byte[sourcePixels.Length];
        for (int pixel = 0; pixel < weights.Count; pixel++) {
            int offset = pixel * 4;
            double weight = weights[pixel];
            for (int channel = 0; channel < 3; channel++) {
                if (weight <= 0) {
                    result[offset + channel] = sourcePixels[offset + channel];
                } else if (weight >= 1) {
                    result[offset + channel] = adjustedPixels[offset + channel];
                } else {
                    double before = BasicAdjustments.ByteToLinear(
                        sourcePixels[offset + channel]);
                    double after = BasicAdjustments.ByteToLinear(
                        adjustedPixels[offset + channel]);
                    result[offset + channel] = BasicAdjustments.LinearToByte(
                        before + weight * (after - before));
                }
            }

            // Alpha always comes from the source, so a mask changes colour but never transparency.
            result[offset + 3] = sourcePixels[offset + 3];
        }

        return new RgbaImage(source.Width, source.Height, result);
    }
}

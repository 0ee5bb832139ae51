using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// An adjustment that is applied only inside its <see cref="PhotoMask"/> area.
/// </summary>
public sealed record LocalAdjustment
{
    /// <summary>
    /// The common strength by which the sliders are scaled when the photo is rendered.
    /// </summary>
    private readonly double _amount = 1;

    /// <summary>
    /// The areas in which the adjustment is applied.
    /// </summary>
    public IReadOnlyList<PhotoMask> Masks { get; init; } = Array.Empty<PhotoMask>();

    /// <summary>
    /// The strength of the adjustment: <c>0</c> leaves the area untouched, <c>1</c> applies it fully.
    /// </summary>
    public double Amount
    {
        get => _amount;
        init
        {
            // Values up to 2 strengthen the sliders beyond their set values. NaN and infinity are
            // rejected.
            if (!double.IsFinite(value) || value < 0 || value > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(Amount), value, "Die Staerke muss zwischen 0 und 2 liegen.");
            }

            _amount = value;
        }
    }

    /// <summary>
    /// The name that makes the adjustment recognizable in the painting tools.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Whether the adjustment is applied.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The exposure in stops.
    /// </summary>
    public double Exposure { get; init; }

    /// <summary>
    /// The contrast, between -100 and +100.
    /// </summary>
    public double Contrast { get; init; }

    /// <summary>
    /// The highlights, between -100 and +100.
    /// </summary>
    public double Highlights { get; init; }

    /// <summary>
    /// The shadows, between -100 and +100.
    /// </summary>
    public double Shadows { get; init; }

    /// <summary>
    /// The color temperature in relative Lightroom steps, between -100 and +100.
    /// </summary>
    public double Temperature { get; init; }

    /// <summary>
    /// The tint, between -100 and +100.
    /// </summary>
    public double Tint { get; init; }

    /// <summary>
    /// The saturation, between -100 and +100.
    /// </summary>
    public double Saturation { get; init; }

    /// <summary>
    /// The white point, between -100 and +100.
    /// </summary>
    public double Whites { get; init; }

    /// <summary>
    /// The black point, between -100 and +100.
    /// </summary>
    public double Blacks { get; init; }

    /// <summary>
    /// The clarity, between -100 and +100.
    /// </summary>
    public double Clarity { get; init; }

    /// <summary>
    /// The dehaze value, between -100 and +100.
    /// </summary>
    public double Dehaze { get; init; }

    /// <summary>
    /// The hue of the color overlay in degrees.
    /// </summary>
    public double ToningHue { get; init; }

    /// <summary>
    /// The strength of the color overlay, between 0 and 100.
    /// </summary>
    public double ToningSaturation { get; init; }

    /// <summary>
    /// The sharpness, between -100 and +100.
    /// </summary>
    public double Sharpness { get; init; }

    /// <summary>
    /// The texture, between -100 and +100.
    /// </summary>
    public double Texture { get; init; }

    /// <summary>
    /// The hue rotation in degrees, between -180 and +180.
    /// </summary>
    public double Hue { get; init; }

    /// <summary>
    /// The grain, between 0 and 100.
    /// </summary>
    public double Grain { get; init; }

    /// <summary>
    /// The luminance noise reduction, between -100 and +100.
    /// </summary>
    public double LuminanceNoise { get; init; }

    /// <summary>
    /// The moire reduction, between -100 and +100.
    /// </summary>
    public double Moire { get; init; }

    /// <summary>
    /// The defringe, between -100 and +100.
    /// </summary>
    public double Defringe { get; init; }

    /// <summary>
    /// The tone curve.
    /// </summary>
    public ToneCurve? Curve { get; init; }

    /// <summary>
    /// The color refinement for the tone curve in percent.
    /// </summary>
    public double CurveRefineSaturation { get; init; } = 100;

    /// <summary>
    /// The point-color adjustments.
    /// </summary>
    public IReadOnlyList<PointColor>? PointColors { get; init; }

    /// <summary>
    /// The color grading.
    /// </summary>
    public ColorGrade? ColorGrade { get; init; }

    /// <summary>
    /// Whether the adjustment does not change anything.
    /// </summary>
    public bool IsNeutral =>
        Exposure == 0 && Contrast == 0 && Highlights == 0 && Shadows == 0
        && Temperature == 0 && Tint == 0 && Saturation == 0 && Clarity == 0
        && Sharpness == 0 && Whites == 0 && Blacks == 0 && Dehaze == 0
        && ToningSaturation == 0 && Texture == 0 && Hue == 0 && Grain == 0
        && LuminanceNoise == 0 && Moire == 0 && Defringe == 0
        && (Curve is null || Curve.IsIdentity)
        && (ColorGrade is null || ColorGrade.IsNeutral)
        && (PointColors is null || PointColors.All(p => p is { IsNeutral: true }));

    /// <summary>
    /// Converts the relative Lightroom step of the color temperature into a color temperature in
    /// Kelvin.
    /// </summary>
    /// <remarks>
    /// <c>0</c> corresponds to 6500 Kelvin; every 100 steps halve the value.
    /// </remarks>
    public static double TemperatureToKelvin(double temperature)
    {
        // The IsFinite check is needed because NaN fails both range comparisons and would
        // otherwise pass.
        if (!double.IsFinite(temperature) || temperature is < -100 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(temperature), temperature,
                "Die relative Temperatur muss zwischen -100 und +100 liegen.");
        }

        // Each 100 steps halve or double the value: +100 gives 3250 K, -100 gives 13000 K, and +50
        // gives about 4596 K.
        return 6500 / Math.Pow(2, temperature / 100);
    }

    /// <summary>
    /// Applies the adjustment to the area of the photo that is covered by the mask, blending it
    /// smoothly into the untouched area.
    /// </summary>
    public RgbaImage Apply(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Nothing is rendered in these cases, and the same image instance is returned.
        if (!Enabled || IsNeutral || Masks.Count == 0 || Amount == 0)
        {
            return image;
        }

        var coverage = PhotoMasks.Render(Masks, image);
        var covered = false;
        // The update stores whether coverage[i] is positive before i advances, so the loop stops
        // at the first covered pixel. Empty coverage leaves covered false.
        for (var i = 0; i < coverage.Length && !covered; covered = coverage[i] > 0, i++)
        {
        }

        // Developing is skipped when no pixel is covered. At strength 1 the sliders are used as
        // set, so no scaled copy is made.
        return !covered ? image : Blend(image, (Amount == 1 ? this : Scaled(Amount)).Develop(image), coverage);
    }

    /// <summary>
    /// Scales every slider by the strength and bounds it to its own limit. A value that already
    /// lies beyond its limit is scaled without bounding.
    /// </summary>
    private LocalAdjustment Scaled(double factor)
    {
        // A value inside its limit is clamped after scaling, so Contrast 80 at factor 1.5 becomes
        // 100 and not 120. A value already past its limit is only multiplied, so Contrast 150
        // becomes 225.
        static double Scale(double value, double factor, double limit) =>
            Math.Abs(value) > limit ? value * factor : Math.Clamp(value * factor, -limit, limit);

        // Amount is reset to 1 so the copy stands for the full-strength result. ToningSaturation
        // and Grain start at 0, so they are capped only at 100.
        return this with
        {
            Amount = 1,
            Exposure = Scale(Exposure, factor, 10),
            Contrast = Scale(Contrast, factor, 100),
            Highlights = Scale(Highlights, factor, 100),
            Shadows = Scale(Shadows, factor, 100),
            Temperature = Scale(Temperature, factor, 100),
            Tint = Scale(Tint, factor, 100),
            Saturation = Scale(Saturation, factor, 100),
            Whites = Scale(Whites, factor, 100),
            Blacks = Scale(Blacks, factor, 100),
            Clarity = Scale(Clarity, factor, 100),
            Dehaze = Scale(Dehaze, factor, 100),
            ToningSaturation = ToningSaturation is >= 0 and <= 100
                ? Math.Min(ToningSaturation * factor, 100)
                : ToningSaturation * factor,
            Sharpness = Scale(Sharpness, factor, 100),
            Texture = Scale(Texture, factor, 100),
            Hue = Scale(Hue, factor, 180),
            Grain = Grain is >= 0 and <= 100 ? Math.Min(Grain * factor, 100) : Grain * factor,
            LuminanceNoise = Scale(LuminanceNoise, factor, 100),
            Moire = Scale(Moire, factor, 100),
            Defringe = Scale(Defringe, factor, 100),
        };
    }

    /// <summary>
    /// Applies the working settings of the adjustment, without the area.
    /// </summary>
    private RgbaImage Develop(RgbaImage image)
    {
        // Each step works on the result of the one before it, so reordering changes the output.
        // Noise reduction, sharpening and grain come last, so grain is added after sharpening and
        // is not sharpened itself.
        var copy = image;
        // TemperatureToKelvin throws outside ±100, so it is only called when white balance is
        // needed.
        if (Temperature != 0 || Tint != 0)
        {
            copy = BasicAdjustments.WhiteBalance(copy, TemperatureToKelvin(Temperature), Tint);
        }

        copy = BasicAdjustments.Exposure(copy, Exposure);
        copy = BasicAdjustments.Contrast(copy, Contrast);
        copy = BasicAdjustments.Highlights(copy, Highlights);
        copy = BasicAdjustments.Shadows(copy, Shadows);
        copy = BasicAdjustments.Whites(copy, Whites);
        copy = BasicAdjustments.Blacks(copy, Blacks);
        // Named only checks the range and returns the value as it is. Texture and Hue throw here
        // when they are out of range.
        copy = BasicAdjustments.Texture(copy, Named(Texture, 100, nameof(Texture)));
        copy = BasicAdjustments.Clarity(copy, Clarity);
        copy = BasicAdjustments.RemoveHaze(copy, Dehaze);
        copy = BasicAdjustments.HueShift(copy, Named(Hue, 180, nameof(Hue)));
        copy = BasicAdjustments.Saturation(copy, Saturation);
        copy = BasicAdjustments.Toning(copy, ToningHue, ToningSaturation);
        if (Curve is not null)
        {
            copy = ToneCurve.ApplyRefined(copy, Curve, CurveRefineSaturation);
        }

        if (PointColors is not null)
        {
            copy = PointColor.Apply(copy, PointColors);
        }

        if (ColorGrade is not null)
        {
            copy = ColorGrade.Apply(copy);
        }

        copy = Reduce(copy, LuminanceNoise, nameof(LuminanceNoise),
            (image, amount) => NoiseReduction.Luminance(image, amount, 50));
        copy = Reduce(copy, Moire, nameof(Moire), NoiseReduction.Moire);
        copy = Reduce(copy, Defringe, nameof(Defringe), LensCorrection.Defringe);
        copy = Sharpen(copy, Sharpness);
        return AddGrain(copy, Grain);
    }

    private static double Named(double value, double limit, string name)
    {
        if (!double.IsFinite(value) || value < -limit || value > limit)
        {
            throw new ArgumentOutOfRangeException(name, value,
                $"Der Regler {name} muss zwischen -{limit} und +{limit} liegen.");
        }

        return value;
    }

    private static RgbaImage Reduce(RgbaImage image, double value, string name, Func<RgbaImage, double, RgbaImage> reduce)
    {
        if (!double.IsFinite(value) || value is < -100 or > 100)
        {
            throw new ArgumentOutOfRangeException(name, value, $"Der Regler {name} muss zwischen -100 und +100 liegen.");
        }

        // Negative values pass the range check but leave the image unchanged.
        return value <= 0 ? image : reduce(image, value);
    }

    private static RgbaImage AddGrain(RgbaImage image, double grain)
    {
        if (!double.IsFinite(grain) || grain is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(Grain), grain, "Die Koernung muss zwischen 0 und 100 liegen.");
        }

        // Example: grain 50 gives a raw strength of 50 / 100 × 0.2 = 0.1. The seed is the same on
        // every call.
        return grain == 0 ? image : PhotoEffects.ApplyGrain(image, grain / 100 * GrainScale, GrainSeed);
    }

    private static RgbaImage Sharpen(RgbaImage image, double sharpness)
    {
        if (!double.IsFinite(sharpness) || sharpness is < -100 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(Sharpness), sharpness, "Die Schaerfe muss zwischen -100 und +100 liegen.");
        }

        if (sharpness == 0)
        {
            return image;
        }

        if (sharpness > 0)
        {
            return Sharpening.Apply(image, sharpness, 1, 0, 0, 0);
        }

        // Negative sharpness moves each channel away from a full-strength sharpened copy. With
        // source 100, sharpened 120 and sharpness -50, the result is 100 − 0.5 × 20 = 90.
        var sharpened = Sharpening.Apply(image, 100, 1, 0, 0, 0).Pixels;
        var source = image.Pixels;
        var result = new byte[source.Length];
        var amount = sharpness / 100;
        // Pixels are read as four bytes each; only the three color channels change.
        for (var i = 0; i < source.Length; i += 4)
        {
            for (var channel = 0; channel < 3; channel++)
            {
                var value = source[i + channel] + amount * (sharpened[i + channel] - source[i + channel]);
                // The result is rounded half away from zero and clamped to the byte range.
                result[i + channel] = (byte)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
            }

            // Alpha is copied so sharpening never changes transparency.
            result[i + 3] = source[i + 3];
        }

        return new RgbaImage(image.Width, image.Height, result);
    }

    /// <summary>
    /// Strengths of the visual public adjustments against the raw internal values.
    /// </summary>
    public const double GrainScale = 0.2;

    /// <summary>
    /// The seed of the grain pattern. There is no public adjustment for it.
    /// </summary>
    public const int GrainSeed = 7349;

    /// <summary>
    /// Blends the developed copy into the original by the coverage in linear light. The alpha
    /// channel always comes from the original.
    /// </summary>
    internal static RgbaImage Blend(RgbaImage original, RgbaImage adjusted, IReadOnlyList<double> coverage)
    {
        var original32 = original.Pixels;
        var adjusted32 = adjusted.Pixels;
        var pixels = new byte[original32.Length];
        // One coverage entry is read for each pixel, and the byte offset is four times the pixel
        // index.
        for (var i = 0; i < coverage.Count; i++)
        {
            var index = i * 4;
            var c = coverage[i];
            for (var channel = 0; channel < 3; channel++)
            {
                // Fully outside or fully inside pixels copy their bytes directly, so they never go
                // through the linear conversion.
                if (c <= 0)
                {
                    pixels[index + channel] = original32[index + channel];
                }
                else if (c >= 1)
                {
                    pixels[index + channel] = adjusted32[index + channel];
                }
                else
                {
                    // The mix is done in linear light, so the soft edge follows light intensity
                    // and not sRGB byte values.
                    var originalLinear = BasicAdjustments.ByteToLinear(original32[index + channel]);
                    var adjustedLinear = BasicAdjustments.ByteToLinear(adjusted32[index + channel]);
                    pixels[index + channel] = BasicAdjustments.LinearToByte(
                        originalLinear + c * (adjustedLinear - originalLinear));
                }
            }

            // Transparency always comes from the original, whatever the coverage.
            pixels[index + 3] = original32[index + 3];
        }

        return new RgbaImage(original.Width, original.Height, pixels);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Defines one control point of a tone curve.</summary>
/// <remarks>
/// <para>
/// Control points are sorted by <see cref="Input"/>; inputs must be unique and outputs
/// must not decrease. This keeps the tone curve deterministic and avoids an unclear
/// sudden luminance jump at one input value.
/// </para>
/// </remarks>
/// <param name="input">The input.</param>
/// <param name="output">The output.</param>
public readonly struct ToneCurvePoint(double input, double output)
{
    /// <summary>Gets the input.</summary>
    public double Input { get; } = input < 0 || input > 1
            ? throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.InputParameterName(), input,
                Localization.ExceptionMessages.ToneCurvePointInputMustBeInUnitRange())
            : input;

    /// <summary>Gets the output.</summary>
    public double Output { get; } = output < 0 || output > 1
            ? throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.OutputParameterName(), output,
                Localization.ExceptionMessages.ToneCurvePointOutputMustBeInUnitRange())
            : output;
}

/// <summary>Defines a monotone PCHIP curve as a 256-value look-up table with constant values beyond the outer endpoints.</summary>
public sealed class ToneCurve
{
    /// <summary>
    /// Two points mapping 0 to 0 and 1 to 1 get equal end slopes, which yields the byte-for-byte
    /// identity table.
    /// </summary>
    private static readonly ToneCurve identity = FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(1, 1));
    private readonly byte[] lookUpTable;
    private readonly ToneCurvePoint[] points;

    private ToneCurve(byte[] lookUpTable, ToneCurvePoint[] points)
    {
        // The arrays are stored without copying; FromPoints always passes freshly built ones.
        this.lookUpTable = lookUpTable;
        this.points = points;
    }

    /// <summary>Gets the neutral identity curve.</summary>
    public static ToneCurve Identity => identity;

    /// <summary>Gets the read-only lookup table.</summary>
    public IReadOnlyList<byte> Lut => Array.AsReadOnly(lookUpTable);

    /// <summary>Gets the read-only control points.</summary>
    public IReadOnlyList<ToneCurvePoint> Points => Array.AsReadOnly(points);

    /// <summary>Converts one byte value in constant time.</summary>
    public byte Map(byte value)
        => lookUpTable[value];

    /// <summary>Creates a tone curve from at least two monotone control points.</summary>
    /// <param name="points">The control points, ordered by input.</param>
    /// <returns>The computed look-up table.</returns>
    public static ToneCurve FromPoints(params ToneCurvePoint[] points)
        => FromPoints((IReadOnlyList<ToneCurvePoint>)points);

    /// <summary>Creates a tone curve from at least two monotone control points.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="points"/> is null.</exception>
    /// <exception cref="ArgumentException">When fewer than two points are supplied, two points have the same input value or the outputs decrease.</exception>
    public static ToneCurve FromPoints(IReadOnlyList<ToneCurvePoint> points)
    {
        ArgumentNullException.ThrowIfNull(points, Localization.ExceptionMessages.PointsParameterName());

        if (points.Count < 2)
        {
            throw new ArgumentException(Localization.ExceptionMessages.ToneCurveAtLeastTwoPointsRequired(),
                Localization.ExceptionMessages.PointsParameterName());
        }

        // Sorting lets callers pass points in any order, and the sorted copy is what the curve
        // keeps.
        var orderedPoints = points.OrderBy(point => point.Input).ToArray();
        for (var index = 1; index < orderedPoints.Length; index++)
        {
            if (orderedPoints[index].Input == orderedPoints[index - 1].Input)
            {
                throw new ArgumentException(Localization.ExceptionMessages.ToneCurveCurvePointsMustHaveUniqueInputValues(),
                    Localization.ExceptionMessages.PointsParameterName());
            }

            // Equal outputs pass and give a flat segment.
            if (orderedPoints[index].Output < orderedPoints[index - 1].Output)
            {
                throw new ArgumentException(Localization.ExceptionMessages.ToneCurveCurvePointsMustBeMonotone(),
                    Localization.ExceptionMessages.PointsParameterName());
            }
        }

        return new ToneCurve(BuildLut(orderedPoints), orderedPoints);
    }

    /// <summary>Builds a conventional shadows-to-highlights curve through the existing monotone PCHIP construction.</summary>
    /// <param name="shadows">Lifts or lowers quarter-tone control points; zero is neutral.</param>
    /// <param name="darks">The darks.</param>
    /// <param name="lights">The lights.</param>
    /// <param name="highlights">The highlights.</param>
    /// <param name="shadowSplit">The shadow split.</param>
    /// <param name="highlightSplit">The highlight split.</param>
    /// <returns>The result of parametric.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="shadows"/> is outside the interval from -1 to 1.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="darks"/> is outside the interval from -1 to 1.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="lights"/> is outside the interval from -1 to 1.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="highlights"/> is outside the interval from -1 to 1.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="shadowSplit"/> is outside the interval from 0 to 0.5.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="highlightSplit"/> is outside the interval from 0.5 to 1.</exception>
    public static ToneCurve Parametric(double shadows = 0, double darks = 0, double lights = 0,
        double highlights = 0, double shadowSplit = .25, double highlightSplit = .75)
    {
        if (shadows is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.ShadowsParameterName(), shadows,
                Localization.ExceptionMessages.ToneCurveParametricValuesMustBeInRange11());
        }

        if (darks is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.DarksParameterName(), darks,
                Localization.ExceptionMessages.ToneCurveParametricValuesMustBeInRange11());
        }

        if (lights is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.LightsParameterName(), lights,
                Localization.ExceptionMessages.ToneCurveParametricValuesMustBeInRange11());
        }

        if (highlights is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.HighlightsParameterName(), highlights,
                Localization.ExceptionMessages.ToneCurveParametricValuesMustBeInRange11());
        }

        if (shadowSplit is <= 0 or >= .5)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.ShadowSplitParameterName(), shadowSplit,
                Localization.ExceptionMessages.ToneCurveShadowSplitMustBeInRange00505());
        }

        if (highlightSplit is <= .5 or >= 1)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.HighlightSplitParameterName(), highlightSplit,
                Localization.ExceptionMessages.ToneCurveHighlightSplitMustBeInRange0511());
        }

        // The four interior points sit at the midpoints of the four zones, so the defaults give 0,
        // 0.125, 0.375, 0.625, 0.875 and 1. The split ranges keep the inputs strictly increasing,
        // so FromPoints never sees duplicates here.
        var input = new[]
        {
            0d,
            shadowSplit / 2,
            (shadowSplit + .5) / 2,
            (.5 + highlightSplit) / 2,
            (highlightSplit + 1) / 2,
            1,
        };
        // Each slider moves its point by at most a quarter; shadows of 1 with the defaults lifts
        // 0.125 to 0.375.
        var output = new[]
        {
            0d,
            Math.Clamp(input[1] + shadows * .25, 0, 1),
            Math.Clamp(input[2] + darks * .25, 0, 1),
            Math.Clamp(input[3] + lights * .25, 0, 1),
            Math.Clamp(input[4] + highlights * .25, 0, 1),
            1,
        };
        // Raises any output below its predecessor so the monotone check cannot fail. Shadows 1
        // with darks -1 gives 0.375 then 0.125, and the second is raised to 0.375.
        for (var index = 1; index < output.Length; index++)
        {
            if (output[index] < output[index - 1])
            {
                output[index] = output[index - 1];
            }
        }

        var points = new ToneCurvePoint[input.Length];
        for (var index = 0; index < input.Length; index++)
        {
            points[index] = new(input[index], output[index]);
        }

        return FromPoints(points);
    }

    /// <summary>Applies the curve so that RGB uses an interchangeable channel and alpha is unchanged.</summary>
    /// <param name="image">The source image.</param>
    /// <param name="curve">The tone curve to apply.</param>
    /// <param name="channel">The luminance or color channel to process.</param>
    /// <returns>The transformed image.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="image"/> is null.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="curve"/> is null.</exception>
    public static RgbaImage Apply(RgbaImage image, ToneCurve curve,
        ColorChannel channel = ColorChannel.Rgb)
    {
        ArgumentNullException.ThrowIfNull(image, Localization.ExceptionMessages.ImageParameterName());
        ArgumentNullException.ThrowIfNull(curve, Localization.ExceptionMessages.CurveParameterName());

        var source = image.Pixels;
        var result = new byte[source.Length];
        source.CopyTo(result);
        // Rgb processes all three colour channels, and Red, Green or Blue processes only that one;
        // any other value leaves every channel unchanged.
        var processRed = channel is ColorChannel.Rgb or ColorChannel.Red;
        var processGreen = channel is ColorChannel.Rgb or ColorChannel.Green;
        var processBlue = channel is ColorChannel.Rgb or ColorChannel.Blue;
        // Reads the table directly instead of going through the read-only wrapper from Lut.
        var lut = curve.lookUpTable;

        // Steps over RGBA pixels; the alpha byte at index + 3 keeps its copied value.
        for (var index = 0; index < result.Length; index += 4)
        {
            if (processRed)
            {
                result[index] = lut[result[index]];
            }

            if (processGreen)
            {
                result[index + 1] = lut[result[index + 1]];
            }

            if (processBlue)
            {
                result[index + 2] = lut[result[index + 2]];
            }
        }

        return new RgbaImage(image.Width, image.Height, result);
    }

    /// <summary>Applies the tone change and optionally graduates back toward original chroma.</summary>
    /// <param name="image">The source image.</param>
    /// <param name="curve">The tone curve to apply.</param>
    /// <param name="refineSaturation">The refine saturation.</param>
    /// <returns>The transformed image.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="image"/> is null.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="curve"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="refineSaturation"/> is outside the interval from 0 to 200.</exception>
    public static RgbaImage ApplyRefined(RgbaImage image, ToneCurve curve, double refineSaturation)
    {
        ArgumentNullException.ThrowIfNull(image, Localization.ExceptionMessages.ImageParameterName());
        ArgumentNullException.ThrowIfNull(curve, Localization.ExceptionMessages.CurveParameterName());

        if (!double.IsFinite(refineSaturation) || refineSaturation is < 0 or > 200)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.RefineSaturationParameterName(), refineSaturation,
                Localization.ExceptionMessages.ArgumentMustBeInRange0200());
        }

        // Every value from 100 to 200 gives the plain RGB curve.
        if (refineSaturation >= 100)
        {
            return Apply(image, curve, ColorChannel.Rgb);
        }

        // Zero keeps the original offsets from luma fully, and values toward 100 approach the
        // plain mapped result.
        var amount = refineSaturation / 100;
        var lut = curve.lookUpTable;
        var source = image.Pixels;
        var result = new byte[source.Length];
        Span<double> originalChroma = stackalloc double[3];
        Span<double> mappedChroma = stackalloc double[3];
        for (var index = 0; index < source.Length; index += 4)
        {
            // BT.601 luma weights applied to normalized channels.
            var originalLuma = 0.299 * (source[index] / 255d) +
                               0.587 * (source[index + 1] / 255d) +
                               0.114 * (source[index + 2] / 255d);
            for (var channel = 0; channel < 3; channel++)
            {
                mappedChroma[channel] = lut[source[index + channel]] / 255d;
                // Each offset is taken from the original luma, not from the mapped one.
                originalChroma[channel] = source[index + channel] / 255d - originalLuma;
            }

            var mappedLuma = 0.299 * mappedChroma[0] + 0.587 * mappedChroma[1] + 0.114 * mappedChroma[2];
            // Finds the largest scale, at most 1, that keeps mapped luma plus the scaled original
            // offset within 0 to 1 for every channel. Mapped luma lies in 0 to 1, so the first
            // branch implies a positive offset and the second a negative one, and the scale is
            // never negative. With mapped luma 0.9 and an offset of 0.2, the scale is 0.5.
            var localMaximum = 1d;
            for (var channel = 0; channel < 3; channel++)
            {
                if (mappedLuma + originalChroma[channel] > 1)
                {
                    localMaximum = Math.Min(localMaximum, (1 - mappedLuma) / originalChroma[channel]);
                }
                else if (mappedLuma + originalChroma[channel] < 0)
                {
                    localMaximum = Math.Min(localMaximum, -mappedLuma / originalChroma[channel]);
                }
            }

            for (var channel = 0; channel < 3; channel++)
            {
                // Refined keeps the mapped luma with the original offsets from luma, and amount
                // then moves it toward the plain mapped value. At amount 0.4, with mapped 0.8 and
                // refined 0.6, the result is 0.68.
                var refinedChroma = mappedLuma + localMaximum * originalChroma[channel];
                var final = refinedChroma + amount * (mappedChroma[channel] - refinedChroma);
                result[index + channel] = (byte)Math.Clamp(
                    Math.Round(final * 255, MidpointRounding.AwayFromZero), 0, 255);
            }

            // Alpha is copied unchanged.
            result[index + 3] = source[index + 3];
        }

        return new RgbaImage(image.Width, image.Height, result);
    }

    /// <summary>Gets whether this curve is mathematically the identity over the byte domain.</summary>
    internal bool IsIdentity()
    {
        // Compares all 256 entries.
        for (var value = 0; value < 256; value++)
        {
            if (lookUpTable[value] != value)
            {
                return false;
            }
        }

        return true;
    }

    private static byte[] BuildLut(ToneCurvePoint[] points)
    {
        var count = points.Length;
        var x = new double[count];
        var y = new double[count];
        for (var index = 0; index < count; index++)
        {
            x[index] = points[index].Input;
            y[index] = points[index].Output;
        }

        var slopes = PchipSlopes(x, y);
        var result = new byte[256];
        var segment = 0;
        for (var input = 0; input < 256; input++)
        {
            var normalized = input / 255d;
            // The segment index only moves forward as the input grows, and it stops at the last
            // segment.
            while (segment < count - 2 && normalized > x[segment + 1])
            {
                segment++;
            }

            var width = x[segment + 1] - x[segment];
            // Inputs below the first point clamp to position 0 and inputs above the last clamp to
            // position 1, which holds the curve constant at the end outputs.
            var position = width > 0 ? Math.Clamp((normalized - x[segment]) / width, 0, 1) : 0;
            var position2 = position * position;
            var position3 = position2 * position;
            // This is the cubic Hermite basis. The tangent terms are scaled by the segment width
            // because slopes are per unit input.
            var value0 = 2 * position3 - 3 * position2 + 1;
            var tangent0 = position3 - 2 * position2 + position;
            var value1 = -2 * position3 + 3 * position2;
            var tangent1 = position3 - position2;
            var output = value0 * y[segment] + tangent0 * width * slopes[segment] +
                         value1 * y[segment + 1] + tangent1 * width * slopes[segment + 1];
            output = Math.Clamp(output, 0, 1);
            // Math.Round without a mode rounds halves to even, so 127.5 becomes 128 and 128.5 also
            // becomes 128.
            result[input] = (byte)Math.Clamp(Math.Round(output * 255), 0, 255);
        }

        return result;
    }

    private static double[] PchipSlopes(double[] x, double[] y)
    {
        var count = x.Length;
        var delta = new double[count - 1];
        for (var index = 0; index < count - 1; index++)
        {
            var width = x[index + 1] - x[index];
            delta[index] = width > 0 ? (y[index + 1] - y[index]) / width : 0;
        }

        var result = new double[count];
        // End slopes take the adjacent secant, so with only two points the curve is the straight
        // line between them.
        result[0] = delta[0];
        result[count - 1] = delta[count - 2];
        // Interior slopes are zero where the secants change sign or one of them is flat; otherwise
        // they are the secants' mean.
        for (var index = 1; index < count - 1; index++)
        {
            result[index] = delta[index - 1] * delta[index] <= 0
                ? 0
                : (delta[index - 1] + delta[index]) / 2;
        }

        // Limits each segment's end slopes so that alpha squared plus beta squared stays at most
        // 9, which keeps the cubic monotone. With a secant of 1 and both slopes 3, the magnitude
        // is 18 and tau is about 0.707, so both slopes shrink to about 2.12.
        for (var index = 0; index < count - 1; index++)
        {
            // A flat segment gets zero slopes at both ends so it stays exactly flat. This also
            // zeroes the shared end of each neighbouring segment.
            if (delta[index] == 0)
            {
                result[index] = 0;
                result[index + 1] = 0;
                continue;
            }

            var alpha = result[index] / delta[index];
            var beta = result[index + 1] / delta[index];
            if (alpha < 0)
            {
                result[index] = 0;
                alpha = 0;
            }

            if (beta < 0)
            {
                result[index + 1] = 0;
                beta = 0;
            }

            var magnitude = alpha * alpha + beta * beta;
            if (magnitude > 9)
            {
                var tau = 3 / Math.Sqrt(magnitude);
                result[index] = tau * alpha * delta[index];
                result[index + 1] = tau * beta * delta[index];
            }
        }

        return result;
    }
}

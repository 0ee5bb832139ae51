/*
 * Holds one ICC tone-response curve and maps a normalized input in 0..1 to an output. Parse checks
 * the 4-byte type signature and hands the tag to ParseCurv (a count of 0 gives identity, 1 gives
 * gamma, anything else a sampled table) or to ParseParaCurve (function types 0 to 4 with 1, 3, 4,
 * 5 or 7 parameters), while FromTable builds a curve straight from samples. Instances are
 * immutable and keep a kind plus only the fields that kind uses; Evaluate switches on the kind,
 * and EvaluateInverse bisects using Evaluate. Multi-byte fields are read big-endian.
 */
using App.Resources;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// ICC tone-response curve: normalized <c>[0..1]</c> -> normalized <c>[0..1]</c>.
/// Covers <see langword="curv"/> (identity, gamma, sampled table) and
/// <see langword="para"/> encodings.
/// </summary>
public sealed class IccToneCurve
{
    /// <summary>
    /// Selects which of the other three fields Evaluate reads; the unused ones are zero or empty.
    /// </summary>
    private readonly CurveKind type;
    private readonly double gamma;
    private readonly double[] parametricParameters;
    private readonly ushort[] samples;

    private IccToneCurve(
        CurveKind type,
        double gamma,
        double[] parametricParameters,
        ushort[] samples)
    {
        this.type = type;
        this.gamma = gamma;
        this.parametricParameters = parametricParameters;
        this.samples = samples;
    }

    internal static IccToneCurve FromTable(ushort[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Length == 0)
        {
            // An empty table is rejected, since SampleCurve needs at least one entry.
            throw new ArgumentException(StringTable.GetString148(), nameof(samples));
        }

        // A single-entry table is taken as gamma 1.0.
        return samples.Length == 1
            ? new IccToneCurve(CurveKind.Gamma, 1.0, [], [])
            : new IccToneCurve(CurveKind.Table, 0, [], samples);
    }

    /// <summary>
    /// Parses a <see langword="curv"/> or <see langword="para"/> tag from <paramref name="tag"/>.
    /// </summary>
    public static IccToneCurve Parse(ReadOnlySpan<byte> tag)
    {
        // Needs at least the type signature and the 4 reserved bytes.
        if (tag.Length < 8)
        {
            throw new InvalidDataException(StringTable.GetString149());
        }

        var type = System.Text.Encoding.ASCII.GetString(tag.Slice(0, 4));
        return type == StringTable.GetString51()
            ? ParseCurv(tag)
            : type == StringTable.GetString52()
                ? ParseParaCurve(tag)
                : throw new InvalidDataException(StringTable.GetString150() + type + StringTable.GetString38());
    }

    /// <summary>
    /// Evaluates the curve: input <paramref name="x"/> in <c>[0..1]</c> -> output y.
    /// Values outside <c>[0..1]</c> are clamped.
    /// </summary>
    public double Evaluate(double x)
    {
        // Clamping also keeps SampleCurve's index within the table.
        x = Math.Clamp(x, 0.0, 1.0);
        var value = this.type switch
        {
            CurveKind.Identity => x,
            CurveKind.Gamma => Math.Pow(x, this.gamma),
            CurveKind.Table => SampleCurve(x),
            CurveKind.Parametric => ParametricCurve(x),
            _ => x,
        };

        return value;
    }

    /// <summary>
    /// Evaluates the inverse curve y -> x, valid for monotonically-increasing curves;
    /// binary-search based.
    /// </summary>
    public double EvaluateInverse(double y)
    {
        y = Math.Clamp(y, 0.0, 1.0);
        // Identity needs no search; every other kind is bisected.
        if (this.type == CurveKind.Identity)
        {
            return y;
        }

        // Bisection; assumes a monotonically increasing curve.
        var low = 0.0;
        var high = 1.0;
        // 60 halvings shrink the interval to 2^-60, which is below double precision on 0..1; for
        // gamma 2.2 and y 0.5 the result is about 0.7297.
        for (var i = 0; i < 60; i++)
        {
            var mid = (low + high) * 0.5;
            if (Evaluate(mid) < y)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return (low + high) * 0.5;
    }

    private double SampleCurve(double x)
    {
        var last = this.samples.Length - 1;
        // For example, with 256 samples and x = 0.5: s = 127.5, index 127, frac 0.5.
        var s = x * last;
        var index = (int)Math.Floor(s);
        // At x = 1 the index reaches the last entry, so this avoids reading index + 1 past the
        // end.
        if (index >= last)
        {
            return this.samples[last] / 65535.0;
        }

        var frac = s - index;
        var a = this.samples[index] / 65535.0;
        var b = this.samples[index + 1] / 65535.0;
        return a + ((b - a) * frac);
    }

    private double ParametricCurve(double x)
    {
        // The parameter count stands in for the function type, because ParseParaCurve fixes the
        // count per type; g always comes first.
        var p = this.parametricParameters;
        var g = p[0];
        return p.Length switch
        {
            1 => Math.Pow(x, g),
            3 => EvaluateType1(x, p[1], p[2], g),
            4 => EvaluateType2(x, p[1], p[2], p[3], g),
            5 => EvaluateType3(x, p[1], p[2], p[3], p[4], g),
            7 => EvaluateType4(x, p[1], p[2], p[3], p[4], p[5], p[6], g),
            _ => x,
        };
    }

    private double EvaluateType1(double x, double a, double b, double g)
    {
        // Below the break point -b/a the output is 0; a is non-zero because the parser rejects
        // zero for this type.
        return x >= -b / a
            ? Math.Pow((a * x) + b, g)
            : 0.0;
    }

    private static IccToneCurve ParseCurv(ReadOnlySpan<byte> tag)
    {
        // Signature, reserved bytes and the 4-byte count.
        if (tag.Length < 12)
        {
            throw new InvalidDataException(StringTable.GetString151());
        }

        var count = U32(tag, 8);
        if (count == 0)
        {
            return new IccToneCurve(CurveKind.Identity, 0, [], []);
        }

        if (count == 1)
        {
            if (tag.Length < 14)
            {
                throw new InvalidDataException(StringTable.GetString152());
            }

            // u8Fixed8 exponent; for example, 0x0233 gives 2.19921875.
            return new IccToneCurve(CurveKind.Gamma, U16(tag, 12) / 256.0, [], []);
        }

        // ulong arithmetic cannot overflow for any 32-bit count, and passing this check means the
        // count fits the int array size in ParseCurvSampled.
        return 12ul + ((ulong)count * 2ul) > (ulong)tag.Length
            ? throw new InvalidDataException($"{StringTable.GetString153()}{count}{StringTable.GetString154()}")
            : ParseCurvSampled(tag, count);
    }

    private static IccToneCurve ParseParaCurve(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 12)
        {
            throw new InvalidDataException(StringTable.GetString155());
        }

        // 16-bit function type at offset 8; the parameters start at offset 12.
        var func = U16(tag, 8);
        var count = func switch
        {
            0 => 1,
            1 => 3,
            2 => 4,
            3 => 5,
            4 => 7,
            _ => throw new InvalidDataException(
                $"{StringTable.GetString156()}{func}{StringTable.GetString24()}"),
        };
        if (12 + ((long)count * 4) > tag.Length)
        {
            throw new InvalidDataException(
                $"{StringTable.GetString157()}{func}{StringTable.GetString158()}{count}{StringTable.GetString159()}");
        }

        var p = new double[count];
        for (var i = 0; i < count; i++)
        {
            p[i] = S15Fixed16(tag, 12 + (i * 4));
        }

        // A zero gamma is rejected for every function type.
        if (p[0] == 0)
        {
            throw new InvalidDataException(StringTable.GetString160());
        }

        // For types 1 and 2, a is the divisor in the break point -b/a.
        if ((func == 1 || func == 2) && p[1] == 0)
        {
            throw new InvalidDataException(StringTable.GetString161());
        }

        return new IccToneCurve(CurveKind.Parametric, 0, p, []);
    }

    private static uint U32(ReadOnlySpan<byte> b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    private static ushort U16(ReadOnlySpan<byte> b, int o) =>
        (ushort)((b[o] << 8) | b[o + 1]);

    /// <summary>
    /// The shifts produce a signed int, so 0xFFFF8000 reads as -0.5.
    /// </summary>
    private static double S15Fixed16(ReadOnlySpan<byte> b, int o) =>
        ((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]) / 65536.0;

    private static IccToneCurve ParseCurvSampled(
        ReadOnlySpan<byte> tag,
        uint count)
    {
        var samples = new ushort[(int)count];
        for (var i = 0; i < count; i++)
        {
            samples[i] = U16(tag, 12 + (i * 2));
        }

        return new IccToneCurve(CurveKind.Table, 0, [], samples);
    }

    private double EvaluateType2(double x, double a, double b, double c, double g)
    {
        return x >= -b / a
            ? Math.Pow((a * x) + b, g) + c
            : c;
    }

    private double EvaluateType3(
        double x,
        double a,
        double b,
        double c,
        double d,
        double g)
    {
        // Linear segment c*x below d, power segment from d upward.
        return x >= d
            ? Math.Pow((a * x) + b, g)
            : c * x;
    }

    private double EvaluateType4(
        double x,
        double a,
        double b,
        double c,
        double d,
        double e,
        double f,
        double g)
    {
        // Like type 3, with the offsets e and f added to the two segments.
        return x >= d
            ? Math.Pow((a * x) + b, g) + e
            : (c * x) + f;
    }

    private enum CurveKind
    {
        Identity = 0,
        Gamma = 1,
        Table = 2,
        Parametric = 3,
    }
}

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Filters;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// A PDF /Function object (PDF 32000-1 §7.10), the scalar-or-vector input/output map
/// used by shadings — the exponential (/FunctionType 2), stitching (/FunctionType 3)
/// and sampled (/FunctionType 0) cases that appear in axial/radial shading
/// dictionaries. Evaluating a function returns its list of output components.
/// </summary>
public abstract class PdfFunction
{
    // Stitching functions nest subfunctions read from the file, so a cyclic or deeply
    // nested function could otherwise recurse without bound.
    private const int MaxDepth = 8;

    /// <summary>Evaluates the function at scalar input <paramref name="t"/>.</summary>
    public abstract double[] Evaluate(double t);

    /// <summary>
    /// Builds a function, or null when its shape is unsupported. <paramref name="outputs"/>
    /// is the colour-space component count the caller will drive the function into; it is
    /// passed on to stitching subfunctions.
    /// </summary>
    public static PdfFunction? TryBuild(ObjectResolver resolver, PdfObject? functionObj, int outputs)
    {
        return TryBuild(resolver, functionObj, outputs, 0);
    }

    internal static PdfFunction Linear(double[] c0, double[] c1)
    {
        return new ExponentialFunction(c0, c1, 1, 0, 1);
    }

    private static PdfFunction? TryBuild(ObjectResolver resolver, PdfObject? functionObj, int outputs, int depth)
    {
        // The root call starts at depth 0, so the check allows up to MaxDepth nested levels before
        // declining.
        if (depth > MaxDepth)
        {
            return null;
        }

        var resolved = resolver.Resolve(functionObj);

        // PDF 32000-1 §8.7.4.5.3: a Function entry may be an array of single-component
        // functions applied to the same input, producing one definition per channel.
        if (resolved is PdfArray functionArray)
        {
            var parts = new List<PdfFunction>(functionArray.Count);
            foreach (var item in functionArray)
            {
                // Each array element must yield one component, so it is built with outputs = 1.
                // One unbuildable element declines the whole array.
                var part = TryBuild(resolver, item, 1, depth + 1);
                if (part is null)
                {
                    return null;
                }
                parts.Add(part);
            }
            // An empty array produces no components, so it is declined rather than returning an
            // empty output.
            return parts.Count > 0 ? new ArrayFunction(parts) : null;
        }

        var dict = (resolved as PdfDictionary)
            ?? (resolved is PdfStream stream ? stream.Dictionary : null);
        if (dict is null)
        {
            return null;
        }

        var (d0, d1) = ReadDomain(resolver, dict["Domain"]);

        // A real /FunctionType truncates like any other ToInt, and an unknown type returns null.
        return ToInt(resolver.Resolve(dict["FunctionType"])) switch
        {
            2 => ExponentialFunction.TryBuild(resolver, dict, d0, d1),
            3 => StitchingFunction.TryBuild(resolver, dict, d0, d1, outputs, depth),
            0 => SampledFunction.TryBuild(resolver, resolved as PdfStream, dict, d0, d1),
            _ => null,
        };
    }

    // ---- shared helpers -----------------------------------------------------

    /// <summary>
    /// Clamps a function input to the declared domain. A swapped domain pair is
    /// tolerated by ordering the bounds before clamping.
    /// </summary>
    private protected static double ClampDomain(double t, double d0, double d1)
    {
        // For example, with domain [1 0] an input of 1.5 clamps to 1.
        return d0 <= d1 ? Math.Clamp(t, d0, d1) : Math.Clamp(t, d1, d0);
    }

    private protected static (double D0, double D1) ReadDomain(ObjectResolver resolver, PdfObject? raw)
    {
        var nums = ReadNumbers(resolver, raw);
        return nums.Length >= 2 ? (nums[0], nums[1]) : (0.0, 1.0);
    }

    private protected static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray arr)
        {
            return [];
        }
        var list = new List<double>(arr.Count);
        foreach (var item in arr)
        {
            if (ToNumber(resolver.Resolve(item)) is double d)
            {
                list.Add(d);
            }
        }
        return list.ToArray();
    }

    private protected static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger i => (int)i.Value,
        PdfReal r => (int)r.Value,
        _ => null,
    };

    private protected static double? ToNumber(PdfObject? o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null,
    };

    // ---- /FunctionType 2 (exponential interpolation, §7.10.3) --------------

    /// <summary>
    /// f(x) = C0 + x^N × (C1 − C0) for x in the domain, x^N taken on the clamped x.
    /// N = 1 is a plain linear ramp — the common case for a two-stop colour gradient.
    /// </summary>
    private sealed class ExponentialFunction : PdfFunction
    {
        private readonly double[] _c0;
        private readonly double[] _c1;
        private readonly double _n;
        private readonly double _d0;
        private readonly double _d1;

        internal ExponentialFunction(double[] c0, double[] c1, double n, double d0, double d1)
        {
            _c0 = c0;
            _c1 = c1;
            _n = n;
            _d0 = d0;
            _d1 = d1;
        }

        public static PdfFunction? TryBuild(ObjectResolver resolver, PdfDictionary dict, double d0, double d1)
        {
            var c0 = ReadNumbers(resolver, dict["C0"]);
            var c1 = ReadNumbers(resolver, dict["C1"]);
            // A missing C0 defaults to [0] and a missing C1 to [1], which gives a one-component
            // 0→1 ramp. The output length follows C0, so both must have the same length.
            if (c0.Length == 0)
            {
                c0 = [0.0];
            }
            if (c1.Length == 0)
            {
                c1 = [1.0];
            }
            if (c0.Length != c1.Length)
            {
                return null;
            }

            var n = ToNumber(resolver.Resolve(dict["N"])) ?? 1.0;
            return new ExponentialFunction(c0, c1, n, d0, d1);
        }

        public override double[] Evaluate(double t)
        {
            var x = ClampDomain(t, _d0, _d1);
            // A negative base with a fractional N is raised as 0, because a fractional power of a
            // negative number is NaN. With N = 1 the power step is skipped.
            var pow = _n == 1 ? x : Math.Pow(x < 0 && _n != Math.Floor(_n) ? 0 : x, _n);
            var output = new double[_c0.Length];
            for (var i = 0; i < output.Length; i++)
            {
                output[i] = _c0[i] + pow * (_c1[i] - _c0[i]);
            }
            return output;
        }
    }

    // ---- /FunctionType 3 (stitching, §7.10.4) -------------------------------

    /// <summary>
    /// Joins k subfunctions at /Bounds: subfunction i (0-based) covers
    /// [Bounds[i−1] (Domain start for i = 0), Bounds[i] (Domain end for i = k − 1)) and x
    /// is linearly re-mapped onto that subfunction's own /Encode sub-domain pair
    /// [Encode[2i], Encode[2i+1]] — a degenerate (empty) interval takes Encode's low
    /// value rather than dividing by zero.
    /// </summary>
    private sealed class StitchingFunction : PdfFunction
    {
        private readonly PdfFunction[] _functions;
        private readonly double[] _bounds;
        private readonly double[] _encode;
        private readonly double _d0;
        private readonly double _d1;

        private StitchingFunction(PdfFunction[] functions, double[] bounds, double[] encode, double d0, double d1)
        {
            _functions = functions;
            _bounds = bounds;
            _encode = encode;
            _d0 = d0;
            _d1 = d1;
        }

        public static PdfFunction? TryBuild(ObjectResolver resolver, PdfDictionary dict, double d0, double d1, int outputs, int depth)
        {
            if (resolver.Resolve(dict["Functions"]) is not PdfArray arr || arr.Count == 0)
            {
                return null;
            }

            var functions = new PdfFunction[arr.Count];
            for (var i = 0; i < arr.Count; i++)
            {
                var built = TryBuild(resolver, arr[i], outputs, depth + 1);
                if (built is null)
                {
                    return null;
                }
                functions[i] = built;
            }

            var bounds = ReadNumbers(resolver, dict["Bounds"]);
            var encode = ReadNumbers(resolver, dict["Encode"]);
            // k subfunctions need exactly k − 1 bounds and at least 2k encode values. Extra encode
            // values are ignored.
            if (bounds.Length != functions.Length - 1 || encode.Length < functions.Length * 2)
            {
                return null;
            }

            return new StitchingFunction(functions, bounds, encode, d0, d1);
        }

        public override double[] Evaluate(double t)
        {
            var x = ClampDomain(t, _d0, _d1);

            // Find the subfunction k whose /Bounds interval contains x: the interval
            // for subfunction i is [Bounds[i−1], Bounds[i]) with Bounds[−1] = Domain[0]
            // and Bounds[k−1] = Domain[1]. The first bound x falls below wins, else
            // the last subfunction at the right edge.
            var i = 0;
            // Equality moves to the next interval, so each interval is closed on the left. With
            // Bounds [0.5], x = 0.5 selects subfunction 1. A clamped x equal to Domain[1] runs
            // past every bound and lands on the last subfunction.
            while (i < _bounds.Length && x >= _bounds[i])
            {
                i++;
            }

            var intervalStart = i == 0 ? _d0 : _bounds[i - 1];
            var intervalEnd = i == _bounds.Length ? _d1 : _bounds[i];
            var encLow = _encode[2 * i];
            var encHigh = _encode[2 * i + 1];

            // For example, with interval [0.5, 1], Encode pair [0 1] and x = 0.75, the mapped
            // value is 0.5.
            double mapped = intervalEnd > intervalStart
                ? encLow + (x - intervalStart) / (intervalEnd - intervalStart) * (encHigh - encLow)
                : encLow;

            return _functions[i].Evaluate(mapped);
        }
    }

    // ---- /FunctionType 0 (sampled, §7.10.2) ---------------------------------

    /// <summary>
    /// Linear interpolation of a single-input stream of fixed-size n-bit samples —
    /// only the one-input form (/Size with a single entry) is meaningful for colour
    /// gradients here. A multi-input /Size stream sizes its sample table by the product
    /// of all input sizes, so reading only the first entry would misindex the decoded
    /// data; such forms are declined.
    /// </summary>
    private sealed class SampledFunction : PdfFunction
    {
        private readonly byte[] _samples;
        private readonly int _size;
        private readonly int _outputs;
        private readonly int _bitsPerSample;
        private readonly double _d0;
        private readonly double _d1;
        private readonly double _e0;
        private readonly double _e1;
        private readonly double[] _decode;
        private readonly double _maxValue;

        private const long MaxSampleBytes = 16 * 1024 * 1024;

        private SampledFunction(
            byte[] samples,
            int size,
            int outputs,
            int bitsPerSample,
            double d0,
            double d1,
            double e0,
            double e1,
            double[] decode)
        {
            _samples = samples;
            _size = size;
            _outputs = outputs;
            _bitsPerSample = bitsPerSample;
            _d0 = d0;
            _d1 = d1;
            _e0 = e0;
            _e1 = e1;
            _decode = decode;
            _maxValue = Math.Pow(2, bitsPerSample) - 1;
        }

        public static PdfFunction? TryBuild(ObjectResolver resolver, PdfStream? stream, PdfDictionary dict, double d0, double d1)
        {
            if (stream is null)
            {
                return null;
            }

            var sizeArr = resolver.Resolve(dict["Size"]) as PdfArray;
            var size = sizeArr is { Count: 1 } ? ToInt(resolver.Resolve(sizeArr[0])) : null;
            var bps = ToInt(resolver.Resolve(dict["BitsPerSample"]));
            // Size must have exactly one entry of at least 2, so there is a pair to interpolate
            // between. BitsPerSample must be 1..32, so one sample fits in the long returned by
            // SampleAt.
            if (size is null or < 2 || bps is null or < 1 or > 32)
            {
                return null;
            }

            var decode = ReadNumbers(resolver, dict["Decode"]);
            if (decode.Length == 0)
            {
                // A missing /Decode defaults to the function's /Range.
                decode = ReadNumbers(resolver, dict["Range"]);
            }
            var encode = ReadNumbers(resolver, dict["Encode"]);
            if (decode.Length < 2)
            {
                // Without an output interval there is nothing to decode samples into.
                return null;
            }

            // Each output takes a low/high pair from /Decode, and an odd trailing value is
            // ignored. A missing /Encode defaults to [0, Size − 1].
            var outputs = decode.Length / 2;
            var e0 = encode.Length >= 2 ? encode[0] : 0.0;
            var e1 = encode.Length >= 2 ? encode[1] : size.Value - 1.0;
            if (outputs < 1 || outputs > ShadingColor.Components(ShadingColorKind.Cmyk))
            {
                return null;
            }

            // The sample table is checked for size before decoding. For example, Size 256 with 3
            // outputs at 8 bits is 6144 bits, or 768 bytes, well under the 16 MiB cap.
            long bitCount = (long)size.Value * outputs * bps.Value;
            long byteCount = (bitCount + 7) / 8;
            if (byteCount <= 0 || byteCount > MaxSampleBytes)
            {
                return null;
            }

            byte[] samples;
            try
            {
                // A decode failure declines this function instead of propagating the exception.
                samples = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxSampleBytes);
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException)
            {
                return null;
            }

            if (samples.LongLength < byteCount)
            {
                // A truncated sample table cannot be trusted to interpolate correctly.
                return null;
            }

            return new SampledFunction(samples, size.Value, outputs, bps.Value, d0, d1, e0, e1, decode);
        }

        public override double[] Evaluate(double t)
        {
            var x = ClampDomain(t, _d0, _d1);
            // For example, with Domain [0 1], Size 5 and the default Encode, t = 0.6 maps to 2.4.
            // That interpolates samples 2 and 3 with a fraction of 0.4.
            var mapped = _d1 > _d0
                ? _e0 + (x - _d0) / (_d1 - _d0) * (_e1 - _e0)
                : _e0;
            // PDF 32000-1 §7.10.2: the encoded input is clamped into [0, Size − 1] before
            // its samples are bracketed for interpolation.
            var e = Math.Clamp(mapped, 0, _size - 1);

            var i = (int)Math.Floor(e);
            // At the top sample i1 stays at i, so the last sample is never read past.
            var i1 = Math.Min(i + 1, _size - 1);
            var frac = e - i;

            var output = new double[_outputs];
            for (var j = 0; j < _outputs; j++)
            {
                var s0 = SampleAt(i, j);
                var s1 = SampleAt(i1, j);
                // Raw levels are scaled by 2^bps − 1 before the /Decode range is applied. For
                // example, with 8 bits, 255 gives levelT = 1.
                var levelT = (s0 + frac * (s1 - s0)) / _maxValue;
                var low = _decode[2 * j];
                var high = _decode[2 * j + 1];
                output[j] = low + levelT * (high - low);
            }
            return output;
        }

        private long SampleAt(int i, int j)
        {
            // Samples are packed with no padding between them, interleaved by output. Bits are
            // read most significant first within each byte.
            var bitIndex = ((long)i * _outputs + j) * _bitsPerSample;
            long value = 0;
            for (var b = 0; b < _bitsPerSample; b++)
            {
                var position = bitIndex + b;
                var byteIndex = (int)(position >> 3);
                if (byteIndex >= _samples.Length)
                {
                    break;
                }
                var bit = (_samples[byteIndex] >> (7 - (int)(position & 7))) & 1;
                value = (value << 1) | (uint)bit;
            }
            return value;
        }
    }

    // ---- array of single-input functions ------------------------------------

    /// <summary>
    /// A /Function array of N single-input functions — evaluates each against the same
    /// input and takes the first output of each.
    /// </summary>
    private sealed class ArrayFunction : PdfFunction
    {
        private readonly IReadOnlyList<PdfFunction> _parts;

        public ArrayFunction(IReadOnlyList<PdfFunction> parts)
        {
            _parts = parts;
        }

        public override double[] Evaluate(double t)
        {
            var result = new double[_parts.Count];
            for (var i = 0; i < _parts.Count; i++)
            {
                var partOutput = _parts[i].Evaluate(t);
                // A part that returns no output contributes 0 to its channel.
                result[i] = partOutput.Length > 0 ? partOutput[0] : 0;
            }
            return result;
        }
    }
}

/*
 * Builds evaluators for PDF function objects and evaluates them at a single parameter. Build
 * resolves the object first. An array becomes a MultiOutputFunction with one single-output
 * function per element. A dictionary, or a stream's dictionary, is dispatched on an integer type
 * entry to the exponential, stitching or sampled builder. Any failure along the way returns null
 * to the caller, and a depth counter passed through Build and StitchingFunction.Create limits
 * nesting. The exponential, stitching and sampled evaluators clamp the parameter to their own
 * domain before computing, and the static readers accept integers and reals alike.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Eine ausgewertete PDF-Funktion (ISO&#xA0;32000-1 §7.10): Definitionsbereich → Ausgabevektor.
/// Unterstützt werden gesampelte (Typ&#xA0;0), exponentielle (Typ&#xA0;2) und
/// zusammengesetzte (Typ&#xA0;3) Funktionen sowie Arrays mit je einer Funktion pro
/// Ausgabekomponente. Eine fehlerhafte Funktion wird zurückgewiesen; das Ergebnis ist
/// dann <see langword="null"/>.
/// </summary>
public abstract partial class PdfFunction
{
    /// <summary>
    /// PDF-Funktion an einem Parameter auswerten.
    /// </summary>
    public abstract double[] Evaluate(double t);

    /// <summary>
    /// Baut aus einem Funktionsobjekt eine Funktion oder liefert <see langword="null"/>.
    /// </summary>
    public static PdfFunction? TryBuild(ObjectResolver resolver,
        PdfObject functionObj, int outputs)
        => Build(resolver, functionObj, outputs, 0);

    /// <summary>Einfache lineare Funktion von <paramref name="c0"/> nach <paramref name="c1"/> über [0, 1].</summary>
    internal static PdfFunction CreateLinear(double[] c0, double[] c1)
        => new ExponentialFunction(c0, c1, 1, 0, 1);

    /// <summary>Höchste Verschachtelungstiefe von Funktionsobjekten; schützt gegen
    /// absichtlich tief verschachtelte <c>/Function</c>-Arrays.</summary>
    private const int MaximumDepth = 8;

    /// <summary>
    /// The depth grows by one per array element or stitching sub-function, starting at 0 from
    /// TryBuild, so depths 0 through 8 are accepted: nine levels in all.
    /// </summary>
    private static PdfFunction? Build(ObjectResolver resolver,
        PdfObject functionObj, int outputs, int depth)
    {
        if (depth > MaximumDepth)
        {
            return null;
        }

        // Resolve first so that the array, dictionary and stream checks below see the resolved
        // object.
        PdfObject resolved = resolver.Resolve(functionObj);

        if (resolved is PdfArray array)
        {
            // Ein Array von Funktionen: je eine Funktion pro Ausgabekomponente.
            var parts = new List<PdfFunction>(array.Count);
            foreach (PdfObject component in array)
            {
                // Each element is built for one output whatever the caller asked for, because
                // MultiOutputFunction keeps only the first component of each part.
                PdfFunction? part = Build(resolver, component, 1, depth + 1);
                if (part is null)
                {
                    // One element that cannot be built rejects the whole array.
                    return null;
                }

                parts.Add(part);
            }

            // An empty array has no components to produce, so it is treated as a failed function.
            return parts.Count == 0 ? null : new MultiOutputFunction(parts);
        }

        // A stream's dictionary is used so that stream-based functions and plain dictionary
        // functions read their keys the same way.
        PdfDictionary? dictionary = resolved switch
        {
            PdfDictionary dict => dict,
            PdfStream stream => stream.Dictionary,
            _ => null,
        };

        if (dictionary is null)
        {
            return null;
        }

        // Definitionsbereich; fehlt er, gilt [0, 1].
        (double d0, double d1) = ReadPair(resolver, dictionary[StringTable.CachedString279()]);

        // ReadInt truncates reals, so a type of 2.7 dispatches as 2; a missing or non-numeric type
        // falls to the default arm and yields null. For the sampled case the cast gives null when
        // the object was a plain dictionary rather than a stream.
        return ReadInt(resolver.Resolve(dictionary[StringTable.CachedString280()])) switch
        {
            2 => ExponentialFunction.Create(resolver, dictionary, d0, d1),
            3 => StitchingFunction.Create(resolver, dictionary, d0, d1, outputs, depth),
            0 => SampledFunction.Build(resolver, resolved as PdfStream,
                dictionary, d0, d1),
            _ => null,
        };
    }

    /// <summary>
    /// Anything that is not an array gives an empty result. Non-numeric elements are dropped rather
    /// than rejected, so [0 /x 1] reads as {0, 1} and later positions shift.
    /// </summary>
    private protected static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray array)
        {
            return Array.Empty<double>();
        }

        var result = new List<double>(array.Count);
        foreach (PdfObject element in array)
        {
            if (ReadReal(resolver.Resolve(element)) is { } value)
            {
                result.Add(value);
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// The cast truncates toward zero, so a real of -1.5 reads as -1 and 3.9 reads as 3.
    /// </summary>
    private protected static int? ReadInt(PdfObject? raw) => raw switch
    {
        PdfInteger integer => (int)integer.Value,
        PdfReal real => (int)real.Value,
        _ => null,
    };

    /// <summary>
    /// Integers are widened to double; any other object, including null, gives null.
    /// </summary>
    private protected static double? ReadReal(PdfObject? raw) => raw switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    /// <summary>Liest ein Zahlenpaar wie <c>/Domain</c>; fehlt es, gilt (0, 1).</summary>
    private protected static (double Lower, double Upper) ReadPair(ObjectResolver resolver, PdfObject? raw)
    {
        // Only the first two numbers count, a reversed pair such as [1 0] is kept as given, and
        // fewer than two numbers fall back to (0, 1).
        double[] numbers = ReadNumbers(resolver, raw);

        return numbers.Length < 2 ? (0.0, 1.0) : (numbers[0], numbers[1]);
    }

    /// <summary>Die Eingabe auf einen Bereich einklammern; vertauschte Grenzen sind erlaubt.</summary>
    private protected static double ClampToRange(double value, double lower, double upper)
        => lower <= upper
            ? Math.Clamp(value, lower, upper)
            : Math.Clamp(value, upper, lower);

    /// <summary>Exponential (Typ&#xA0;2): C<sub>0</sub> + t<sup>N</sup> · (C<sub>1</sub> − C<sub>0</sub>).</summary>
    private sealed class ExponentialFunction : PdfFunction
    {

        /// <summary>
        /// C0 and C1 output vectors; Evaluate sizes its output by firstStart and reads secondEnd at
        /// the same positions.
        /// </summary>
        private readonly double[] firstStart;
        private readonly double[] secondEnd;
        private readonly double exponent;
        /// <summary>
        /// Domain bounds, clamped with ClampToRange, so they may be reversed.
        /// </summary>
        private readonly double lower;
        private readonly double upper;

        internal ExponentialFunction(double[] firstStart, double[] secondEnd,
            double exponent, double lower, double upper)
        {
            this.firstStart = firstStart;
            this.secondEnd = secondEnd;
            this.exponent = exponent;
            this.lower = lower;
            this.upper = upper;
        }

        /// <summary>
        /// A missing C0 defaults to [0] and a missing C1 to [1], giving a single output equal to t
        /// raised to the exponent.
        /// </summary>
        public static PdfFunction? Create(ObjectResolver resolver,
            PdfDictionary dictionary, double lower, double upper)
        {
            double[] c0 = ReadNumbers(resolver, dictionary[StringTable.CachedString359()]);
            double[] c1 = ReadNumbers(resolver, dictionary[StringTable.CachedString360()]);
            if (c0.Length == 0)
            {
                c0 = new[] { 0.0 };
            }

            if (c1.Length == 0)
            {
                c1 = new[] { 1.0 };
            }

            // Vectors of different lengths are rejected; for example, a three-entry C0 with C1
            // missing meets the default [1] and fails here.
            if (c0.Length != c1.Length)
            {
                return null;
            }

            // Without an exponent entry the function is linear.
            double exponent = ReadReal(resolver.Resolve(dictionary[StringTable.CachedString081()])) ?? 1.0;

            return new ExponentialFunction(c0, c1, exponent, lower, upper);
        }

        public override double[] Evaluate(double t)
        {
            double clamped = ClampToRange(t, lower, upper);
            // An exponent of exactly 1 skips Math.Pow. A negative base with a fractional exponent
            // is raised as 0, because Math.Pow gives NaN for it. For example, a domain of
            // [−1, 1], t = −0.5 and N = 2 give 0.25.
            double value = exponent == 1.0
                ? clamped
                : Math.Pow(clamped < 0 && exponent != Math.Floor(exponent) ? 0 : clamped, exponent);
            var output = new double[firstStart.Length];
            for (int i = 0; i < output.Length; i++)
            {
                // Linear blend per component; for example, C0 = 0.2, C1 = 0.6 and a powered value
                // of 0.25 give 0.2 + 0.25 · 0.4 = 0.3.
                output[i] = firstStart[i] + value * (secondEnd[i] - firstStart[i]);
            }

            return output;
        }
    }

    /// <summary>Stitching (Typ&#xA0;3): teilt den Definitionsbereich in Teilbereiche, je einer pro Unterfunktion.</summary>
    private sealed class StitchingFunction : PdfFunction
    {

        /// <summary>
        /// k sub-functions, k − 1 split points in bounds, and two encode numbers per sub-function.
        /// </summary>
        private readonly PdfFunction[] functions;
        private readonly double[] bounds;
        private readonly double[] encode;
        private readonly double lower;
        private readonly double upper;

        private StitchingFunction(PdfFunction[] functions, double[] bounds,
            double[] encode, double lower, double upper)
        {
            this.functions = functions;
            this.bounds = bounds;
            this.encode = encode;
            this.lower = lower;
            this.upper = upper;
        }

        public static PdfFunction? Create(ObjectResolver resolver,
            PdfDictionary dictionary, double lower, double upper, int outputs,
            int depth)
        {
            // A missing or empty sub-function array rejects the whole function.
            if (resolver.Resolve(dictionary[StringTable.CachedString361()]) is not PdfArray array ||
                array.Count == 0)
            {
                return null;
            }

            var functions = new PdfFunction[array.Count];
            for (int i = 0; i < array.Count; i++)
            {
                // Sub-functions are built for the same output count one level deeper, so their own
                // nesting counts against MaximumDepth.
                PdfFunction? function = Build(resolver, array[i], outputs, depth + 1);
                if (function is null)
                {
                    return null;
                }

                functions[i] = function;
            }

            double[] bounds = ReadNumbers(resolver, dictionary[StringTable.CachedString362()]);
            double[] encode = ReadNumbers(resolver, dictionary[StringTable.CachedString363()]);

            // Bounds must hold exactly one fewer entry than there are functions; encode needs at
            // least two per function, and any extra numbers are ignored.
            if (bounds.Length != functions.Length - 1 ||
                encode.Length < functions.Length * 2)
            {
                return null;
            }

            return new StitchingFunction(functions, bounds, encode, lower, upper);
        }

        public override double[] Evaluate(double t)
        {
            double clamped = ClampToRange(t, lower, upper);

            int part = 0;
            // Picks the first bound greater than the clamped value, so a value equal to a bound
            // goes to the right-hand part: with bounds [0.5], t = 0.5 selects part 1.
            while (part < bounds.Length && clamped >= bounds[part])
            {
                part++;
            }

            double partLower = part == 0 ? lower : bounds[part - 1];
            double partUpper = part == bounds.Length ? upper : bounds[part];
            double encodeLower = encode[part * 2];
            double encodeUpper = encode[part * 2 + 1];
            // Linear map of the part onto its encode pair. With domain [0, 1], bounds [0.5] and
            // encode [0 1 1 0], t = 0.75 gives 1 + 0.25 / 0.5 · (0 − 1) = 0.5. A zero-width part
            // maps to its lower encode value.
            double mapped = partUpper > partLower
                ? encodeLower + (clamped - partLower) / (partUpper - partLower)
                    * (encodeUpper - encodeLower)
                : encodeLower;

            // The sub-function's result is returned as it is, without checking its length.
            return functions[part].Evaluate(mapped);
        }
    }

    /// <summary>Gesampelte (Typ&#xA0;0) —
    /// ganzzahlige Samples aus einem Stream; lineare Interpolation zwischen
    /// den Nachbarsamples.</summary>
    private sealed partial class SampledFunction : PdfFunction
    {

        /// <summary>
        /// Packed sample codes for size entries along one input, each entry holding outputs codes
        /// of bits bits.
        /// </summary>
        private readonly byte[] samples;
        private readonly int size;
        private readonly int outputs;
        private readonly int bits;
        private readonly double lower;
        private readonly double upper;
        private readonly double encodeLower;
        private readonly double encodeUpper;
        private readonly double[] decode;
        private readonly double limit;
        private const long MaximumSamples = 1L << 24;

        private SampledFunction(byte[] samples, int size, int outputs, int bits,
            double lower, double upper, double encodeLower, double encodeUpper, double[] decode)
        {
            this.samples = samples;
            this.size = size;
            this.outputs = outputs;
            this.bits = bits;
            this.lower = lower;
            this.upper = upper;
            this.encodeLower = encodeLower;
            this.encodeUpper = encodeUpper;
            this.decode = decode;
            // Largest code for the bit width; 8 bits give 255, which maps a code onto [0, 1].
            limit = Math.Pow(2, bits) - 1;
        }

        public override double[] Evaluate(double t)
        {
            double clamped = ClampToRange(t, lower, upper);
            // Maps the domain onto the encode range and clamps to valid sample positions. With
            // domain [0, 1], encode [0 255] and 256 samples, t = 0.5 gives 127.5, which reads
            // entries 127 and 128 with fraction 0.5.
            double sample = Math.Clamp(
                upper > lower
                    ? encodeLower + (clamped - lower) / (upper - lower) * (encodeUpper - encodeLower)
                    : encodeLower,
                0.0, size - 1);
            int index0 = (int)Math.Floor(sample);
            // At the last entry both neighbours are the same sample, so no entry past the end is
            // read.
            int index1 = Math.Min(index0 + 1, size - 1);
            double fraction = sample - index0;

            var result = new double[outputs];
            for (int i = 0; i < outputs; i++)
            {
                long code0 = ReadSample(index0, i);
                long code1 = ReadSample(index1, i);
                // Interpolates the codes, then normalises; codes 100 and 200 at fraction 0.5 give
                // 150 / 255 ≈ 0.588, which the decode pair then maps, for example to 0.588 for
                // decode [0 1].
                double value = (code0 + (fraction * (code1 - code0))) / limit;
                double lo = decode[2 * i];
                double hi = decode[2 * i + 1];
                result[i] = lo + (value * (hi - lo));
            }

            return result;
        }

        private long ReadSample(int entry, int component)
        {
            // Codes are packed without padding between entries. For example, 4 bits, 3 outputs,
            // entry 2 and component 1 start at bit (6 + 1) · 4 = 28, which is the low half of byte
            // 3.
            long start = (((long)entry * outputs) + component) * bits;
            long value = 0;
            for (int bit = 0; bit < bits; bit++)
            {
                long absolute = start + bit;
                int byteIndex = (int)(absolute >> 3);
                // Reading stops at the end of the data, and the bits read so far are returned
                // without shifting.
                if (byteIndex >= samples.Length)
                {
                    break;
                }

                // Bits are taken most significant first within each byte.
                int bitValue =
                    (samples[byteIndex] >> (7 - ((int)(absolute & 7)))) & 1;
                value = (value << 1) | (uint)bitValue;
            }

            return value;
        }
    }

    /// <summary>
    /// Concatenates one value per part, passing t to each part unchanged; a part that returns
    /// nothing contributes 0.
    /// </summary>
    private sealed class MultiOutputFunction(IReadOnlyList<PdfFunction> functions) : PdfFunction
    {
        private readonly IReadOnlyList<PdfFunction> functions = functions;
        public override double[] Evaluate(double t)
        {
            var result = new double[functions.Count];
            for (int i = 0; i < functions.Count; i++)
            {
                double[] values = functions[i].Evaluate(t);
                result[i] = values.Length > 0 ? values[0] : 0;
            }

            return result;
        }
    }
}

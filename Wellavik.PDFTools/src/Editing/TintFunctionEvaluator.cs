/*
 * Builds and runs evaluators for PDF function objects that turn a tint value into output
 * components. TryBuild resolves the object and turns an array into an ArrayEvaluator whose members
 * each give one value. For a dictionary or stream it dispatches on FunctionType to a nested
 * builder, and nested builders call back into TryBuild with a growing depth. When any part cannot
 * be built, the whole result is null. A Type 4 program is decoded, tokenized and parsed once into
 * a block tree, then run on every Evaluate call by a stack interpreter that gives all-zero output
 * when it aborts.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Evaluiert PDF-Funktionsobjekte (§7.10) für Tonwert-Transformationen von Sonderfarben:
/// Abtastwerttabellen (Typ 0), Exponential-Interpolation (Typ 2), Stitching (Typ 3) und
/// PostScript-Rechenprogramme (Typ 4). Ein Array von Funktionen liefert je Funktion einen
/// Ausgabewert. Nicht auswertbare Funktionsobjekte ergeben <c>null</c>.
/// </summary>
internal abstract partial class TintFunctionEvaluator
{
    private const int MaxDepth = 8;

    /// <summary>
    /// Accepts a Domain given in either order, for example t = 5 with bounds (1, 0) clamps to 1
    /// instead of making Math.Clamp throw on min &gt; max.
    /// </summary>
    private protected static double ClampDomain(double t, double d0, double d1)
        => d0 <= d1 ? Math.Clamp(t, d0, d1) : Math.Clamp(t, d1, d0);

    /// <summary>
    /// Public entry point: starts the recursion at depth 0, and the outputs value is only a hint
    /// for Type 3 and Type 4 when no Range says otherwise.
    /// </summary>
    public static TintFunctionEvaluator? TryBuild(ObjectResolver resolver, PdfObject functionObj, int outputs)
        => TryBuild(resolver, functionObj, outputs, 0);

    /// <summary>
    /// Depth grows by one for each array member and each stitching sub-function, so the check below
    /// bounds nesting on both paths.
    /// </summary>
    private static TintFunctionEvaluator? TryBuild(ObjectResolver resolver, PdfObject functionObj, int outputs, int depth)
    {
        // Obergrenze der Verschachtelungstiefe: eine absichtlich tief verschachtelte PDF darf den
        // Aufrufstapel nicht sprengen.
        if (depth > 8)
            return null;
        // The object may be an indirect reference, so it is resolved before its type is tested.
        PdfObject resolved = resolver.Resolve(functionObj);
        // Each array member is built with a single output, and one unbuildable member makes the
        // whole array unbuildable.
        if (resolved is PdfArray functions)
        {
            var parts = new List<TintFunctionEvaluator>(functions.Count);
            foreach (PdfObject item in functions)
            {
                var p = TryBuild(resolver, item, 1, depth + 1);
                if (p == null)
                    return null;
                parts.Add(p);
            }
            // An empty array gives null instead of an evaluator that has no outputs.
            return parts.Count > 0 ? new ArrayEvaluator(parts) : null;
        }
        // A stream keeps its entries in its own dictionary, which lets Type 0 and Type 4 streams
        // share this path with Type 2 and Type 3 dictionaries.
        PdfDictionary? dict = resolved as PdfDictionary ?? (resolved as PdfStream)?.Dictionary;
        if (dict == null)
            return null;
        // Domain is read once here and passed to every builder; a missing Domain gives an empty
        // array, and each builder then uses its own fallback.
        double[] domain = ReadNumbers(resolver, dict["Domain"]);
        // A missing or non-numeric FunctionType maps to -1 and gives null. Types 0 and 4 need a
        // stream, so a plain dictionary passes null for it.
        return (ToInt(resolver.Resolve(dict["FunctionType"])) ?? -1) switch
        {
            2 => ExponentialEvaluator.TryBuild(resolver, dict, domain),
            3 => StitchingEvaluator.TryBuild(resolver, dict, domain, outputs, depth),
            // Typ 0: Abtastwerttabelle.
            0 => SampledEvaluator.TryBuild(resolver, resolved as PdfStream, dict, domain),
            4 => PostScriptCalculatorEvaluator.TryBuild(resolver, resolved as PdfStream, dict, domain, outputs),
            _ => null
        };
    }

    /// <summary>
    /// Elements that are not numbers are dropped rather than replaced, so the result can be shorter
    /// than the array. A missing or non-array value gives an empty array.
    /// </summary>
    private protected static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray arr)
            return Array.Empty<double>();
        var list = new List<double>(arr.Count);
        foreach (PdfObject e in arr)
        {
            // Every element is resolved on its own because array entries may be indirect
            // references.
            if (ToNumber(resolver.Resolve(e)) is {} v) list.Add(v);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Reals are truncated toward zero, so 2.9 gives 2.
    /// </summary>
    private protected static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger i => (int)i.Value,
        PdfReal r => (int)r.Value,
        _ => null
    };

    private protected static double? ToNumber(PdfObject? o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null
    };

    /// <summary>
    /// Evaluators can be nested and combined only through these three members.
    /// </summary>
    public abstract int InputCount { get; }
    public abstract int OutputCount { get; }
    /// <summary>
    /// Each call returns a new array, and evaluators don't change their own fields while
    /// evaluating.
    /// </summary>
    public abstract double[] Evaluate(double[] inputs);

    /// <summary>Exponential interpolation function (Typ 2): C0 + x^N * (C1 - C0).</summary>
    private sealed class ExponentialEvaluator : TintFunctionEvaluator
    {
        /// <summary>
        /// _c0 and _c1 always have equal length, which the builder checks; that length is the
        /// output count.
        /// </summary>
        private readonly double[] _c0, _c1;
        private readonly double _n, _d0, _d1;

        public ExponentialEvaluator(double[] c0, double[] c1, double n, double d0, double d1)
        {
            _c0 = c0; _c1 = c1; _n = n; _d0 = d0; _d1 = d1;
        }

        public override int InputCount => 1;
        public override int OutputCount => _c0.Length;

        public static TintFunctionEvaluator? TryBuild(
            ObjectResolver resolver, PdfDictionary dict, double[] domain)
        {
            double[] c0 = ReadNumbers(resolver, dict["C0"]);
            double[] c1 = ReadNumbers(resolver, dict["C1"]);
            // Missing C0 or C1 fall back to [0] and [1], which gives the identity t → t when N =
            // 1.
            if (c0.Length == 0) c0 = new[] { 0d };
            if (c1.Length == 0) c1 = new[] { 1d };
            if (c0.Length != c1.Length)
                return null;
            // N defaults to 1, the linear case, when it is absent or not a number.
            double n = ToNumber(resolver.Resolve(dict["N"])) ?? 1;
            // Only the first Domain pair is used because this function type takes one input; with
            // fewer than two numbers the domain is [0, 1].
            double d0 = domain.Length >= 2 ? domain[0] : 0, d1 = domain.Length >= 2 ? domain[1] : 1;
            return new ExponentialEvaluator(c0, c1, n, d0, d1);
        }

        public override double[] Evaluate(double[] inputs)
        {
            double t = ClampDomain(inputs.Length > 0 ? inputs[0] : 0, _d0, _d1);
            // N = 1 skips Math.Pow. Otherwise a negative t is raised as 0, so Math.Pow gets no
            // negative base. Example: C0=[0], C1=[1], N=2, t=0.5 gives f=0.25 and the result
            // [0.25].
            double f = _n == 1 ? t : Math.Pow(t < 0 ? 0 : t, _n);
            var result = new double[_c0.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = _c0[i] + f * (_c1[i] - _c0[i]);
            return result;
        }
    }

    /// <summary>Stitching function (Typ 3): einzelner Eingang, Segment-Funktionen in Encode-abgebildeter Domäne.</summary>
    private sealed class StitchingEvaluator : TintFunctionEvaluator
    {
        /// <summary>
        /// One sub-function for each segment of the domain; all of them get the same outputs hint
        /// when they are built.
        /// </summary>
        private readonly TintFunctionEvaluator[] _functions;
        /// <summary>
        /// k − 1 increasing split points for k sub-functions; segment i covers the range from the
        /// bound before it up to the next bound.
        /// </summary>
        private readonly double[] _bounds;
        /// <summary>
        /// Two numbers per segment, the interval that segment i's input is mapped onto before its
        /// sub-function runs.
        /// </summary>
        private readonly double[] _encode;
        private readonly double _d0, _d1;

        public StitchingEvaluator(
            TintFunctionEvaluator[] functions, double[] bounds, double[] encode, double d0, double d1)
        {
            _functions = functions; _bounds = bounds; _encode = encode; _d0 = d0; _d1 = d1;
        }

        public override int InputCount => 1;
        /// <summary>
        /// Takes the output count from the first sub-function only.
        /// </summary>
        public override int OutputCount => _functions[0].OutputCount;

        public static TintFunctionEvaluator? TryBuild(
            ObjectResolver resolver, PdfDictionary dict, double[] domain, int outputs, int depth)
        {
            if (resolver.Resolve(dict["Functions"]) is not PdfArray funcs || funcs.Count == 0)
                return null;
            var parts = new TintFunctionEvaluator[funcs.Count];
            for (int i = 0; i < funcs.Count; i++)
            {
                var p = TryBuild(resolver, funcs[i], outputs, depth + 1);
                if (p == null) return null;
                parts[i] = p;
            }
            double[] bounds = ReadNumbers(resolver, dict["Bounds"]);
            double[] encode = ReadNumbers(resolver, dict["Encode"]);
            // Needs exactly one bound fewer than there are functions and at least two Encode
            // numbers per function; a longer Encode array is accepted and its extra numbers are
            // ignored.
            if (bounds.Length != parts.Length - 1 || encode.Length < parts.Length * 2)
                return null;
            double d0 = domain.Length >= 2 ? domain[0] : 0, d1 = domain.Length >= 2 ? domain[1] : 1;
            return new StitchingEvaluator(parts, bounds, encode, d0, d1);
        }

        public override double[] Evaluate(double[] inputs)
        {
            double t = ClampDomain(inputs.Length > 0 ? inputs[0] : 0, _d0, _d1);
            int index = 0;
            // A t equal to a bound belongs to the upper segment, since the loop moves past any
            // bound that t reaches.
            while (index < _bounds.Length && t >= _bounds[index])
                index++;
            // The segment's endpoints come from the Domain at the outer ends and from Bounds in
            // between.
            double t0 = index == 0 ? _d0 : _bounds[index - 1];
            double t1 = index == _bounds.Length ? _d1 : _bounds[index];
            double e0 = _encode[2 * index], e1 = _encode[2 * index + 1];
            // Linear map of [t0, t1] onto [e0, e1]. Example: Domain [0 1], Bounds [0.5], Encode [0
            // 1 0 1], t = 0.75 gives index 1, t0 = 0.5, t1 = 1, mapped = 0.5. An empty segment
            // maps to e0.
            double mapped = t1 > t0
                ? e0 + (t - t0) / (t1 - t0) * (e1 - e0)
                : e0;
            // Only the selected sub-function runs, and its whole output array is returned.
            return _functions[index].Evaluate(new[] { mapped });
        }
    }

    /// <summary>Sampled function (Typ 0): lineare Interpolation über die Abtastwerttabelle, mit Decode-Array.</summary>
    private sealed partial class SampledEvaluator : TintFunctionEvaluator
    {
        /// <summary>
        /// Packed sample bits in row-major order: all outputs of sample 0, then all of sample 1,
        /// and so on.
        /// </summary>
        private readonly byte[] _samples;
        private readonly int _size, _outputs, _bitsPerSample;
        private readonly double _d0, _d1, _e0, _e1;
        private readonly double[] _decode;
        private const long MaxSampleBytes = 16777216;
        /// <summary>
        /// Largest raw value a sample can hold, used to bring interpolated samples into [0, 1]
        /// before Decode.
        /// </summary>
        private readonly double _maxValue;

        public SampledEvaluator(byte[] samples, int size, int outputs, int bitsPerSample,
            double d0, double d1, double e0, double e1, double[] decode)
        {
            _samples = samples; _size = size; _outputs = outputs; _bitsPerSample = bitsPerSample;
            _d0 = d0; _d1 = d1; _e0 = e0; _e1 = e1; _decode = decode;
            // For example 8 bits per sample gives 255 and 4 bits gives 15.
            _maxValue = Math.Pow(2, _bitsPerSample) - 1;
        }

        public override int InputCount => 1;
        public override int OutputCount => _outputs;

        public override double[] Evaluate(double[] inputs)
        {
            double t = ClampDomain(inputs.Length > 0 ? inputs[0] : 0, _d0, _d1);
            // Maps t from the Domain onto the Encode interval, which gives a fractional sample
            // index.
            double fIdx = _d1 > _d0 ? _e0 + (t - _d0) / (_d1 - _d0) * (_e1 - _e0) : _e0;
            // Clamping keeps both neighbour indices inside the table even when Encode reaches past
            // it.
            fIdx = Math.Clamp(fIdx, 0, _size - 1);
            // At the last sample i1 equals i0, so interpolation there returns that sample.
            int i0 = (int)Math.Floor(fIdx), i1 = Math.Min(i0 + 1, _size - 1);
            double frac = fIdx - i0;
            var result = new double[_outputs];
            for (int j = 0; j < _outputs; j++)
            {
                double v0 = SampleAt(i0, j), v1 = SampleAt(i1, j);
                // Example: 8 bits, samples 0 and 255, fIdx = 0.25 gives 0 + 0.25 * 255 = 63.75,
                // divided by 255 = 0.25.
                double b0 = (v0 + frac * (v1 - v0)) / _maxValue;
                double d0 = _decode[2 * j], d1 = _decode[2 * j + 1];
                // Decode maps the normalized value onto the output range; with Decode [0 1] the
                // value 0.25 stays 0.25.
                result[j] = d0 + b0 * (d1 - d0);
            }
            return result;
        }

        // MSB-first, bitgepackt (§7.8.3). Bits ausserhalb der Daten brechen das Lesen ab.
        private long SampleAt(int i, int j)
        {
            // Example: 4 bits per sample, one output, sample 1 starts at bit 4, which is the low
            // nibble of the first byte.
            long bitIndex0 = (long)(i * _outputs + j) * _bitsPerSample;
            var result = 0L;
            for (int b = 0; b < _bitsPerSample; b++)
            {
                long bitIndex = bitIndex0 + b;
                int byteIndex = (int)(bitIndex >> 3);
                // When the data ends partway through a sample, the bits read so far are returned
                // as a shorter value.
                if (byteIndex >= _samples.Length)
                    break;
                int bit = (_samples[byteIndex] >> (7 - (int)(bitIndex & 7))) & 1;
                // Each new bit is appended on the right, so the first bit read becomes the most
                // significant one.
                result = (result << 1) | (uint)bit;
            }
            return result;
        }
    }

    /// <summary>Array aus Einzelfunktionen mit gleichem Eingang; jede Funktion liefert einen Ausgabewert.</summary>
    private sealed class ArrayEvaluator : TintFunctionEvaluator
    {
        /// <summary>
        /// Each part is expected to give its value in element 0, since TryBuild builds each array
        /// member with one output.
        /// </summary>
        private readonly IReadOnlyList<TintFunctionEvaluator> _parts;

        public ArrayEvaluator(IReadOnlyList<TintFunctionEvaluator> parts)
        {
            _parts = parts;
        }

        public override int InputCount => _parts.Count > 0 ? _parts[0].InputCount : 1;
        public override int OutputCount => _parts.Count;

        /// <summary>
        /// Every part receives the same inputs array.
        /// </summary>
        public override double[] Evaluate(double[] inputs)
        {
            var result = new double[_parts.Count];
            for (int i = 0; i < _parts.Count; i++)
            {
                double[] part = _parts[i].Evaluate(inputs);
                // A part that returns no values contributes 0 instead of throwing.
                result[i] = part.Length > 0 ? part[0] : 0;
            }
            return result;
        }
    }

    // --- PostScript calculator function (Typ 4), §7.10.5 ---------------------------

    private sealed class PostScriptCalculatorEvaluator : TintFunctionEvaluator
    {
        /// <summary>
        /// Parsed once in TryBuild and only read afterwards, so Evaluate can run it on every call.
        /// </summary>
        private readonly PsBlock _program;
        private readonly int _inputs;
        private readonly int _outputs;
        private readonly double[] _domain;

        public PostScriptCalculatorEvaluator(PsBlock program, int inputs, int outputs, double[] domain)
        {
            _program = program;
            _inputs = inputs;
            _outputs = outputs;
            _domain = domain;
        }

        public override int InputCount => _inputs;
        public override int OutputCount => _outputs;

        /// <summary>Obergrenze für die dekodierten Bytes eines Typ-4-Programms.</summary>
        private const long MaxProgramBytes = 1048576;

        /// <summary>
        /// A Type 4 function must be a stream because the program is stored in its data.
        /// </summary>
        public static TintFunctionEvaluator? TryBuild(
            ObjectResolver resolver, PdfStream? stream, PdfDictionary dict, double[] domain, int outputs)
        {
            if (stream == null)
                return null;
            double[] range = ReadNumbers(resolver, dict["Range"]);
            // Range gives one output for each pair of numbers; without a Range, the caller's
            // outputs value is used.
            int rangeOutputs = range.Length >= 2 ? range.Length / 2 : outputs;
            // One input per Domain pair, for example Domain [0 1 0 1] gives two inputs; with no
            // usable Domain there is one input.
            int inputCount = domain.Length >= 2 ? domain.Length / 2 : 1;

            byte[] data;
            try
            {
                // Decoding is capped at MaxProgramBytes, and any decode error other than
                // out-of-memory or stack overflow turns into a null evaluator.
                data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxProgramBytes);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                return null;
            }
            // PostScript program text is plain ISO-8859-1 (§7.10.5).
            string source = Encoding.Latin1.GetString(data);
            // A program that doesn't start with "{" or never closes its outermost block gives
            // null.
            PsBlock? program = PsParser.TryParse(source);
            if (program == null)
                return null;
            // A non-positive output count from Range falls back to the caller's outputs value.
            return new PostScriptCalculatorEvaluator(program, inputCount, rangeOutputs > 0 ? rangeOutputs : outputs, domain);
        }

        public override double[] Evaluate(double[] inputs)
        {
            // Startkapazität: Eingänge plus etwas Reserve.
            var stack = new List<double>(inputs.Length + 8);
            // Missing inputs are pushed as 0; extra inputs are ignored.
            for (int i = 0; i < InputCount; i++)
            {
                double x = i < inputs.Length ? inputs[i] : 0.0;
                // Clamps input i only when its Domain pair is present.
                if (_domain.Length >= 2 * i + 2)
                    x = ClampDomain(x, _domain[2 * i], _domain[2 * i + 1]);
                stack.Add(x);
            }
            try
            {
                PsInterpreter.Execute(_program, stack);
            }
            catch (PsAbort)
            {
                // Abgebrochene Programme liefern Nullwerte.
                return new double[OutputCount];
            }
            // Outputs are taken from the top of the stack. With stack [a b c] and two outputs the
            // result is [b c]; when there are too few values, the leading outputs stay 0.
            var result = new double[OutputCount];
            int take = Math.Min(OutputCount, stack.Count);
            for (int i = 0; i < take; i++)
                result[OutputCount - 1 - i] = stack[^(1 + i)];
            return result;
        }
    }

    /// <summary>Raised by the interpreter when a program underflows the stack, exceeds the step cap, or uses an operator we can't compute.</summary>
    private sealed class PsAbort : Exception;

    // Parser-AST.
    private abstract record PsNode;
    /// <summary>
    /// Numbers are kept as doubles, and booleans become 1 and 0 when evaluated.
    /// </summary>
    private sealed record PsNumber(double Value) : PsNode;
    /// <summary>
    /// Any token that doesn't parse as a number, including if, ifelse, true and false.
    /// </summary>
    private sealed record PsOperator(string Name) : PsNode;
    private sealed record PsBlock(IReadOnlyList<PsNode> Nodes) : PsNode;

    /// <summary>Tokenizer + parser for the PDF PostScript calculator subset.</summary>
    private static class PsParser
    {
        /// <summary>
        /// Returns the outermost block as soon as its matching "}" is found, and any tokens after
        /// it are not looked at.
        /// </summary>
        public static PsBlock? TryParse(string text)
        {
            var tokens = Tokenize(text);
            int pos = 0;
            if (pos >= tokens.Count || tokens[pos] != "{")
                return null;
            pos++;
            return ParseBlock(tokens, ref pos);
        }

        /// <summary>
        /// Braces are always single tokens, even with no space around them, so "{dup}" gives "{",
        /// "dup", "}".
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // A "%" starts a comment that runs to the end of the line, and the line break
                // itself is skipped later as whitespace.
                if (c is '{' or '}') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '%')
                {
                    while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;
                    continue;
                }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int start = i;
                // A word ends at whitespace, a brace or a "%".
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '%' && text[i] != '{' && text[i] != '}')
                    i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }

        /// <summary>
        /// Nesting uses an explicit stack of open node lists instead of recursion, so deep nesting
        /// doesn't grow the call stack.
        /// </summary>
        private static PsBlock? ParseBlock(List<string> tokens, ref int pos)
        {
            var open = new Stack<List<PsNode>>();
            var nodes = new List<PsNode>();
            while (pos < tokens.Count)
            {
                string token = tokens[pos++];
                if (token == "}")
                {
                    var closed = new PsBlock(nodes);
                    if (open.Count == 0)
                        return closed;
                    nodes = open.Pop();
                    nodes.Add(closed);
                    continue;
                }
                if (token == "{")
                {
                    open.Push(nodes);
                    nodes = new List<PsNode>();
                    continue;
                }
                // Invariant culture makes "0.5" parse the same on every system locale.
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    nodes.Add(new PsNumber(number));
                else
                    nodes.Add(new PsOperator(token));
            }
            // Tokens ran out before the outermost block closed.
            return null;
        }
    }

    /// <summary>Stack-based interpreter. Operates on a caller-owned list of doubles; push and pop work on its tail.</summary>
    private static class PsInterpreter
    {
        private const int MaxSteps = 100_000;

        /// <summary>
        /// The step counter is shared by the whole run, including all branches taken.
        /// </summary>
        public static void Execute(PsBlock program, List<double> stack)
        {
            int steps = 0;
            Run(program, stack, ref steps);
        }

        /// <summary>
        /// Frames hold a block and the index of its next node. A taken branch is pushed above its
        /// parent's resume frame, so the branch runs completely before the parent continues.
        /// </summary>
        private static void Run(PsBlock program, List<double> stack, ref int steps)
        {
            var frames = new Stack<(PsBlock Block, int Index)>();
            frames.Push((program, 0));
            while (frames.Count > 0)
            {
                var (block, i) = frames.Pop();
                if (i >= block.Nodes.Count)
                    continue;
                // Each executed node counts as one step, which bounds loops and repetition caused
                // by branching.
                if (++steps > MaxSteps)
                    throw new PsAbort();
                PsNode node = block.Nodes[i];
                PsBlock? branch = null;
                switch (node)
                {
                    case PsNumber num:
                        stack.Add(num.Value);
                        break;
                    // HandleBlock can move i forward past the if/ifelse tokens, so resuming at i +
                    // 1 skips them.
                    case PsBlock:
                        // Block immediately followed by an `if`/`ifelse` expression is a branch; keep explicit handling.
                        branch = HandleBlock(block, ref i, stack);
                        break;
                    case PsOperator op:
                        Apply(op.Name, stack);
                        break;
                }
                // The resume frame must be pushed before the branch so that the branch is popped
                // first.
                frames.Push((block, i + 1));
                if (branch != null)
                    frames.Push((branch, 0));
            }
        }

        /// <summary>
        /// Only "{...} if" and "{...} {...} ifelse" are accepted. The condition is the value on top
        /// of the stack when the first block is reached, and any nonzero value counts as true.
        /// </summary>
        private static PsBlock? HandleBlock(PsBlock parent, ref int idx, List<double> stack)
        {
            var block = (PsBlock)parent.Nodes[idx];
            // For "if", idx moves forward by one so the parent resumes after the operator; a false
            // condition runs nothing.
            if (idx + 1 < parent.Nodes.Count
                && parent.Nodes[idx + 1] is PsOperator { Name: "if" })
            {
                idx++;
                double cond = Pop(stack);
                return cond != 0.0 ? block : null;
            }
            // For "ifelse", idx moves forward by two, past the second block and the operator.
            if (idx + 2 < parent.Nodes.Count
                && parent.Nodes[idx + 1] is PsBlock falseBlock
                && parent.Nodes[idx + 2] is PsOperator { Name: "ifelse" })
            {
                idx += 2;
                double cond = Pop(stack);
                return cond != 0.0 ? block : falseBlock;
            }
            // Stray block (e.g. a block that isn't wired to an operator). Treat as abort —
            // the calculator grammar has no other use for it (§7.10.5).
            throw new PsAbort();
        }

        /// <summary>
        /// Pops the operands in reverse, so "a b sub" computes a − b. Booleans are stored as 1 and
        /// 0.
        /// </summary>
        private static void Apply(string name, List<double> stack)
        {
            switch (name)
            {
                case "add": { double b = Pop(stack), a = Pop(stack); stack.Add(a + b); break; }
                case "sub": { double b = Pop(stack), a = Pop(stack); stack.Add(a - b); break; }
                case "mul": { double b = Pop(stack), a = Pop(stack); stack.Add(a * b); break; }
                // Division by zero pushes 0 instead of infinity or NaN.
                case "div": { double b = Pop(stack), a = Pop(stack); stack.Add(b == 0 ? 0 : a / b); break; }
                // Operands are truncated to long first, so 7.9 3 idiv gives 2; a zero divisor
                // pushes 0. The remainder of mod takes the sign of the dividend.
                case "idiv": { long b = (long)Pop(stack), a = (long)Pop(stack); stack.Add(b == 0 ? 0 : a / b); break; }
                case "mod": { long b = (long)Pop(stack), a = (long)Pop(stack); stack.Add(b == 0 ? 0 : a % b); break; }
                case "neg": stack.Add(-Pop(stack)); break;
                case "abs": stack.Add(Math.Abs(Pop(stack))); break;
                // A negative argument is treated as 0.
                case "sqrt": stack.Add(Math.Sqrt(Math.Max(0, Pop(stack)))); break;
                // Angles are in degrees, so 90 sin gives 1.
                case "sin": stack.Add(Math.Sin(Pop(stack) * Math.PI / 180.0)); break;
                case "cos": stack.Add(Math.Cos(Pop(stack) * Math.PI / 180.0)); break;
                // Gives the angle in degrees in [0, 360); for example num 1 and den −1 give 135,
                // and num −1 and den 1 give 315 instead of −45.
                case "atan":
                {
                    double den = Pop(stack), num = Pop(stack);
                    double deg = Math.Atan2(num, den) * 180.0 / Math.PI;
                    stack.Add(deg < 0 ? deg + 360 : deg);
                    break;
                }
                case "exp": { double y = Pop(stack), x = Pop(stack); stack.Add(Math.Pow(x, y)); break; }
                // Zero and negative arguments are raised to the smallest positive double, so the
                // result stays finite.
                case "ln": stack.Add(Math.Log(Math.Max(double.Epsilon, Pop(stack)))); break;
                case "log": stack.Add(Math.Log10(Math.Max(double.Epsilon, Pop(stack)))); break;
                case "cvi": case "truncate": stack.Add(Math.Truncate(Pop(stack))); break;
                case "floor": stack.Add(Math.Floor(Pop(stack))); break;
                case "ceiling": stack.Add(Math.Ceiling(Pop(stack))); break;
                // Rounds halves upward: 2.5 gives 3 and −2.5 gives −2.
                case "round": { double v = Pop(stack), r = Math.Floor(v); stack.Add(v - r >= 0.5 ? r + 1 : r); break; }
                case "cvr": /* no-op: all values are already reals */ break;
                case "dup": { double v = Peek(stack); stack.Add(v); break; }
                case "pop": Pop(stack); break;
                case "exch": { double b = Pop(stack), a = Pop(stack); stack.Add(b); stack.Add(a); break; }
                case "copy": Copy(stack); break;
                case "index": Index(stack); break;
                case "roll": Roll(stack); break;
                case "eq": { double y = Pop(stack), x = Pop(stack); stack.Add(x == y ? 1 : 0); break; }
                case "ne": { double y = Pop(stack), x = Pop(stack); stack.Add(x != y ? 1 : 0); break; }
                case "gt": { double y = Pop(stack), x = Pop(stack); stack.Add(x > y ? 1 : 0); break; }
                case "ge": { double y = Pop(stack), x = Pop(stack); stack.Add(x >= y ? 1 : 0); break; }
                case "lt": { double y = Pop(stack), x = Pop(stack); stack.Add(x < y ? 1 : 0); break; }
                case "le": { double y = Pop(stack), x = Pop(stack); stack.Add(x <= y ? 1 : 0); break; }
                // Works on truncated integers, so with booleans as 1 and 0 it gives the logical
                // result.
                case "and": { long y = (long)Pop(stack), x = (long)Pop(stack); stack.Add(x & y); break; }
                case "or": { long y = (long)Pop(stack), x = (long)Pop(stack); stack.Add(x | y); break; }
                case "xor": { long y = (long)Pop(stack), x = (long)Pop(stack); stack.Add(x ^ y); break; }
                case "not": // logical negation
                {
                    // Treats the operand as a boolean only: 0 gives 1 and any other value gives 0,
                    // so integers are not bit-inverted.
                    double v = Pop(stack);
                    stack.Add(v == 0 ? 1 : 0);
                    break;
                }
                case "true": stack.Add(1); break;
                case "false": stack.Add(0); break;
                // A positive shift moves left and a negative shift moves right, so 8 −2 bitshift
                // gives 2.
                case "bitshift":
                {
                    int shift = (int)Pop(stack);
                    long value = (long)Pop(stack);
                    stack.Add(shift >= 0 ? value << shift : value >> -shift);
                    break;
                }
                default:
                    // Operators outside the calculator subset abort the entire program rather than
                    // silently corrupt the operand stack.
                    throw new PsAbort();
            }
        }

        /// <summary>
        /// All operators read the stack through Pop and Peek, so an empty stack is always turned
        /// into PsAbort and never into an index exception.
        /// </summary>
        private static double Pop(List<double> stack)
        {
            // Stack underflow aborts the program.
            if (stack.Count == 0)
                throw new PsAbort();
            double v = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            return v;
        }

        private static double Peek(List<double> stack)
        {
            if (stack.Count == 0)
                throw new PsAbort();
            return stack[^1];
        }

        /// <summary>
        /// The count is popped first, so n refers to the values below it; 0 copy changes nothing.
        /// </summary>
        private static void Copy(List<double> stack)
        {
            int n = (int)Pop(stack);
            if (n < 0 || n > stack.Count)
                throw new PsAbort();
            int start = stack.Count - n;
            for (int i = 0; i < n; i++)
                stack.Add(stack[start + i]);
        }

        /// <summary>
        /// 0 index works like dup, and 1 index copies the value below the top.
        /// </summary>
        private static void Index(List<double> stack)
        {
            int n = (int)Pop(stack);
            if (n < 0 || n >= stack.Count)
                throw new PsAbort();
            stack.Add(stack[^(1 + n)]);
        }

        /// <summary>
        /// Rotates the top n values by j positions toward the top. Example: [a b c] 3 1 roll gives
        /// [c a b]; a negative j turns the other way, and −1 with n = 3 becomes 2.
        /// </summary>
        private static void Roll(List<double> stack)
        {
            int j = (int)Pop(stack);
            int n = (int)Pop(stack);
            if (n < 0 || n > stack.Count)
                throw new PsAbort();
            if (n == 0) return;

            int start = stack.Count - n;
            var segment = stack.GetRange(start, n);
            if (j < 0)
            {
                // Normalise j into [0, n).
                j = (j % n + n) % n;
            }
            else
            {
                j = j % n;
            }
            // Element i of the segment moves to position (i + j) mod n, so with j = 1 the top
            // value wraps to the bottom.
            var rolled = new double[n];
            for (int i = 0; i < n; i++)
                rolled[(i + j) % n] = segment[i];
            for (int i = 0; i < n; i++)
                stack[start + i] = rolled[i];
        }
    }
}

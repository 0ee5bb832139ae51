/*
 * Produces PDF functions that map tint values to colour components, each with a text key
 * describing it. The factories check and sanitise the colours and return private concrete types.
 * The exponential form maps one tint linearly from a zero colour to a solid colour as a type 2
 * dictionary. The maximum form takes one tint per input and emits a type 4 calculator stream: for
 * each output component it finds the largest product of tint and solid component. Only the
 * calculator stream goes through the addIndirect callback.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Objects.DictionaryKeys;

namespace AlnoTo.Pdf.Colors;

/// <summary>
/// Tint transform functions.  The exponential transform maps one tint between
/// two colors; the PostScript transform takes, for every output component, the
/// maximum over all inputs of the input's tint times its solid color.
/// </summary>
public abstract class TintTransform
{
    public abstract int InputCount { get; }
    public abstract int OutputCount { get; }
    public abstract string Key { get; }
    public abstract PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect);

    public static TintTransform Exponential(IReadOnlyList<double> zeroColor, IReadOnlyList<double> solidColor)
    {
        ArgumentNullException.ThrowIfNull(zeroColor);
        ArgumentNullException.ThrowIfNull(solidColor);
        // Rejects an empty solid colour, and a zero colour of a different length, because both
        // arrays must give the same output count.
        if (solidColor.Count == 0) throw new ArgumentException(PdfMessages.ColorSolidColorEmpty, nameof(solidColor));
        if (zeroColor.Count != solidColor.Count)
        {
            throw new ArgumentException(
                $"Die Null-Farbe {PdfMessages.ColorHasAltComponents}{zeroColor.Count}{PdfMessages.ColorComponentsButSolidHas}{solidColor.Count}{PdfMessages.ColorHasAltComponentsEnd}",
                nameof(zeroColor));
        }
        return new ExponentialTintTransform(ColorMath.Sanitize(zeroColor), ColorMath.Sanitize(solidColor));
    }

    public static TintTransform PostScriptMaximum(IReadOnlyList<IReadOnlyList<double>> solidColors)
    {
        ArgumentNullException.ThrowIfNull(solidColors);
        if (solidColors.Count == 0)
        {
            throw new ArgumentException(PdfMessages.ColorSeparationColorEmpty, nameof(solidColors));
        }
        // Every colour must be non-null, non-empty and as long as the first one, so OutputCount
        // can safely be read from the first row.
        var colors = new double[solidColors.Count][];
        for (int index = 0; index < solidColors.Count; index++)
        {
            IReadOnlyList<double> color = solidColors[index];
            ArgumentNullException.ThrowIfNull(color, nameof(solidColors));
            if (color.Count == 0)
            {
                throw new ArgumentException(PdfMessages.ColorSeparationComponentsZero, nameof(solidColors));
            }
            if (color.Count != solidColors[0].Count)
            {
                throw new ArgumentException(
                    PdfMessages.ColorDoNotHaveTheSameNumberOfComponents,
                    nameof(solidColors));
            }
            colors[index] = ColorMath.Sanitize(color);
        }
        return new PostScriptTintTransform(colors);
    }

    private sealed class ExponentialTintTransform(double[] zero, double[] solid) : TintTransform
    {
        public override int InputCount => 1;
        public override int OutputCount => solid.Length;
        /// <summary>
        /// The key is the type prefix followed by the joined zero and solid components, so it
        /// depends only on the sanitised colours.
        /// </summary>
        public override string Key => PdfMessages.ShadingExponentialTransformKeyPrefix + ColorMath.Join(zero) + PdfMessages.ShadingExponentialTransformKeySeparator + ColorMath.Join(solid);

        /// <summary>
        /// Does not use addIndirect and returns a direct dictionary. With N set to 1 the function
        /// is linear, so a tint of 0.5 between zero [1] and solid [0] gives 0.5.
        /// </summary>
        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            var function = new PdfDictionary();
            function[FunctionType] = new PdfInteger(2);
            function[Domain] = new PdfArray([new PdfInteger(0), new PdfInteger(1)]);
            function[C0] = ColorMath.ToArray(zero);
            function[C1] = ColorMath.ToArray(solid);
            function[N] = new PdfInteger(1);
            return function;
        }
    }

    private sealed class PostScriptTintTransform(double[][] colors) : TintTransform
    {
        public override int InputCount => colors.Length;
        public override int OutputCount => colors[0].Length;
        public override string Key => PdfMessages.ShadingPostscriptTransformKeyPrefix + string.Join(PdfMessages.ShadingPostscriptArraySeparator, colors.Select(ColorMath.Join));

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);
            // Domain holds one 0 1 pair per input and Range holds one pair per output, since a
            // type 4 function requires both.
            var domain = new PdfArray();
            for (int index = 0; index < InputCount; index++)
            {
                domain.Add(new PdfInteger(0));
                domain.Add(new PdfInteger(1));
            }

            var range = new PdfArray();
            for (int index = 0; index < OutputCount; index++)
            {
                range.Add(new PdfInteger(0));
                range.Add(new PdfInteger(1));
            }

            // The program text is converted to bytes one character per byte in Latin-1 and becomes
            // the stream body.
            byte[] program = Encoding.Latin1.GetBytes(BuildProgram());
            var dictionary = new PdfDictionary
            {
                [FunctionType] = new PdfInteger(4),
                [Domain] = domain,
                [DictionaryKeys.Range] = range
            };
            // PDF requires streams to be indirect objects, so the calculator is passed to the
            // callback and the reference it returns is used in the stream's place.
            return addIndirect(new PdfStream(dictionary, program));
        }

        private string BuildProgram()
        {
            int inputs = InputCount, outputs = OutputCount;
            var code = new StringBuilder();

            code.Append('{');

            // The inputs stay at the bottom of the operand stack; each output is
            // computed above them and the inputs are removed at the end.
            int stackSize = inputs;

            // Each output pass starts with stackSize equal to the inputs plus the results already
            // computed, and the index arithmetic below depends on that.
            for (int output = 0; output < outputs; output++)
            {
                for (int input = 0; input < inputs; input++)
                {
                    // The number written, stackSize - 1 - input, is that input's distance from the
                    // top of the stack, because the inputs sit at the bottom. With two inputs it
                    // is 1 for the first input, and 1 again for the second once one product has
                    // been pushed.
                    code.Append(' ').Append((stackSize - 1 - input).ToString(CultureInfo.InvariantCulture)).Append(PdfMessages.ShadingCalculatorRollSep);
                    code.Append(ColorMath.Num(colors[input][output])).Append(PdfMessages.ShadingCalculatorRollNumbers);
                    stackSize++;
                    // From the second input on, each new product is merged with the running
                    // result, so every output leaves exactly one value on the stack.
                    if (input > 0)
                    {
                        // PostScript maximum is associative and commutative.
                        code.Append(PdfMessages.ShadingCalculatorMaximum);
                        stackSize--;
                    }
                }
            }

            // At this point the stack holds the inputs plus one result per output. With 2 inputs
            // and 3 outputs the counts written are 5 and 3, followed by two pops.
            if (inputs > 0 && outputs > 0)
            {
                code.Append(' ').Append((inputs + outputs).ToString(CultureInfo.InvariantCulture)).Append(' ').Append(outputs.ToString(CultureInfo.InvariantCulture)).Append(PdfMessages.ShadingCalculatorCleanup);
                for (int input = 0; input < inputs; input++) code.Append(PdfMessages.ShadingCalculatorPop);
            }

            code.Append(PdfMessages.ShadingCalculatorEnd);
            return code.ToString();
        }
    }
}

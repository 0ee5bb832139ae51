/*
 * Builds the evaluator for a sampled function with one input. It checks the sample table, falls
 * back to default Encode and Decode arrays, and decodes the stream data with a size cap before
 * handing everything to the constructor.
 */
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

internal abstract partial class TintFunctionEvaluator
{
    private sealed partial class SampledEvaluator
    {
        /// <summary>
        /// Liest eine Abtastwerttabelle mit einem Eingang (§7.10.2): Size, BitsPerSample, Range, Encode
        /// (Vorgabe [0 Size-1]) und Decode (Vorgabe Range). Nicht auswertbare Tabellen ergeben <c>null</c>.
        /// </summary>
        public static TintFunctionEvaluator? TryBuild(
            ObjectResolver resolver, PdfStream? stream, PdfDictionary dict, double[] domain)
        {
            // A missing stream, or a domain without both bounds, makes the table unusable.
            if (stream == null || domain.Length < 2)
                return null;
            double[] sizes = ReadNumbers(resolver, dict["Size"]);
            double[] range = ReadNumbers(resolver, dict["Range"]);
            int bits = ToInt(resolver.Resolve(dict["BitsPerSample"])) ?? 0;
            // Only one input dimension and bit depths of 1, 2, 4, 8, 12, 16, 24 or 32 are
            // accepted; anything else yields null.
            if (sizes.Length != 1 || sizes[0] < 1 || range.Length < 2
                || bits is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
                return null;
            int size = (int)sizes[0];
            // Range holds a min/max pair per output, so six Range numbers mean three outputs; with
            // integer division an odd trailing number is ignored.
            int outputs = range.Length / 2;
            double[] encode = ReadNumbers(resolver, dict["Encode"]);
            // The default Encode maps the domain onto sample indices 0 to Size-1, for example [0
            // 255] for Size 256.
            if (encode.Length < 2)
                encode = new[] { 0d, size - 1 };
            double[] decode = ReadNumbers(resolver, dict["Decode"]);
            // Decode falls back to Range when it lacks a pair for each output.
            if (decode.Length < 2 * outputs)
                decode = range;
            byte[] data;
            try
            {
                // Decoding is capped at MaxSampleBytes. Any failure other than out-of-memory or
                // stack overflow turns into null.
                data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxSampleBytes);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                return null;
            }
            return new SampledEvaluator(data, size, outputs, bits, domain[0], domain[1], encode[0], encode[1], decode);
        }
    }
}

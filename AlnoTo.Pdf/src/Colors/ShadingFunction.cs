/*
 * Turns an ordered list of gradient stops into a PDF function for shadings. Consecutive stops
 * become segments, and each segment is rendered as a linear two-colour function. A single segment
 * is returned as it is; several are combined into a stitching function whose bounds are the
 * segment starts.
 */
using AlnoTo.Grafik;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Objects.DictionaryKeys;

namespace AlnoTo.Pdf.Colors;

/// <summary>
/// Builds the PDF function used by shadings from a list of color stops.
/// </summary>
public static class ShadingFunction
{
    private readonly record struct ShadingSegment(double StartPosition, double EndPosition, IReadOnlyList<double> StartComponents, IReadOnlyList<double> EndComponents);

    /// <summary>
    /// Creates a type 3 stitching function over the domain 0...1, with one
    /// exponential sub-function per segment between adjacent color stops.
    /// </summary>
    public static PdfObject Build(IReadOnlyList<ColorStop> stops)
    {
        List<ShadingSegment> segments = AdjacentSegments(stops);
        if (segments.Count == 1)
        {
            return BuildTwoColorFunction(segments[0]);
        }

        // Bounds gets the start of each segment after the first, and Encode gets one 0 1 pair per
        // segment. For example, stops at 0, 0.3 and 1 give Bounds [0.3] and Encode [0 1 0 1].
        PdfArray functions = new PdfArray(), bounds = new PdfArray(), encode = new PdfArray();
        for (int index = 0; index < segments.Count; index++)
        {
            functions.Add(BuildTwoColorFunction(segments[index]));
            if (index > 0) bounds.Add(new PdfReal(segments[index].StartPosition));
            encode.Add(new PdfInteger(0));
            encode.Add(new PdfInteger(1));
        }

        PdfDictionary stitching = new PdfDictionary();
        stitching[FunctionType] = new PdfInteger(3);
        stitching[Domain] = new PdfArray([new PdfInteger(0), new PdfInteger(1)]);
        stitching[Functions] = functions;
        stitching[Bounds] = bounds;
        stitching[Encode] = encode;
        return stitching;
    }

    private static List<ShadingSegment> AdjacentSegments(IReadOnlyList<ColorStop> stops)
    {
        var result = new List<ShadingSegment>(stops.Count - 1);
        for (int index = 0; index + 1 < stops.Count; index++)
        {
            double start = stops[index].Position, end = stops[index + 1].Position;
            // Segments whose end is not after their start are skipped, so repeated or backward
            // positions add no zero-width or reversed sub-function.
            if (!(end <= start))
            {
                result.Add(new ShadingSegment(start, end, stops[index].Components, stops[index + 1].Components));
            }
        }
        // When no segment survives, one segment runs from the first stop's colour to the last
        // stop's colour across the whole domain. A single stop therefore gives a flat colour.
        if (result.Count == 0)
        {
            result.Add(new ShadingSegment(0, 1, stops[0].Components, stops[stops.Count - 1].Components));
        }
        return result;
    }

    /// <summary>
    /// The exponential transform builds its dictionary without calling the callback, so a delegate
    /// that throws is enough here.
    /// </summary>
    private static PdfObject BuildTwoColorFunction(ShadingSegment segment) =>
        TintTransform.Exponential(segment.StartComponents, segment.EndComponents).BuildObject(_ =>
            throw new InvalidOperationException(PdfMessages.UnreachableCode));
}

/*
 * Finds fractional positions where a sampled intensity profile crosses a threshold, then turns
 * consecutive crossings into widths.
 */
using App.Text;

namespace AlnoTo.Barcode;

public static class SubpixelEdges
{
    /// <summary>
    /// Uses linear interpolation where one sample is below the threshold and the next is not:
    /// samples 0.2 at index 3 and 0.8 at index 4 with threshold 0.5 give 3.5. The two values sit on
    /// opposite sides of the threshold, so they differ and denom is non-zero.
    /// </summary>
    public static IReadOnlyList<double> FindCrossings(ReadOnlySpan<double> profile, double threshold)
    {
        var crossings = new List<double>();

        for (var index = 0; index + 1 < profile.Length; ++index)
        {
            var current = profile[index];
            var next = profile[index + 1];
            var currentBelow = current < threshold;
            var nextBelow = next < threshold;
            if (currentBelow == nextBelow)
                continue;

            var denom = next - current;
            var t = (threshold - current) / denom;
            crossings.Add(index + t);
        }

        return crossings;
    }

    public static double[] Widths(IReadOnlyList<double> crossings)
    {
        ArgumentNullException.ThrowIfNull(crossings, StringTable.CachedString1044());

        // n crossings give n - 1 widths, and fewer than two give none.
        if (crossings.Count < 2)
            return [];

        var widths = new double[crossings.Count - 1];
        for (var index = 0; index < widths.Length; ++index)
            widths[index] = crossings[index + 1] - crossings[index];

        return widths;
    }
}

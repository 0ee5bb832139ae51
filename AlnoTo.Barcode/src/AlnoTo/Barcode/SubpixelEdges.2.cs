namespace AlnoTo.Barcode;

/// <summary>
/// Subpixel-Kanten und -Strichbreiten aus einem Helligkeitsprofil
/// (lineare Interpolation an der Schwelle).
/// </summary>
public static class SubpixelEdges
{
    /// <summary>
    /// Subpixel-Positionen, an denen das Helligkeitsprofil die Schwelle kreuzt.
    /// </summary>
    public static IReadOnlyList<double> FindCrossings(ReadOnlySpan<double> profile,
        double threshold)
    {
        var crossings = new List<double>();
        for (var i = 0; i + 1 < profile.Length; i++)
        {
            var a = profile[i];
            var b = profile[i + 1];
            // A value equal to the threshold counts as light.
            var darkA = a < threshold;
            var darkB = b < threshold;
            if (darkA != darkB)
            {
                // a and b lie on opposite sides of the threshold, so b - a is never 0. For
                // example, a = 0.2 and b = 0.8 at i = 3 with threshold 0.5 give 3.5.
                var fraction = (threshold - a) / (b - a);
                crossings.Add(i + fraction);
            }
        }

        return crossings;
    }

    /// <summary>Strichbreiten als Abstände aufeinanderfolgender Flanken.</summary>
    public static double[] Widths(IReadOnlyList<double> crossings)
    {
        ArgumentNullException.ThrowIfNull(crossings);
        // Fewer than two edges give no widths.
        if (crossings.Count < 2)
        {
            return [];
        }

        var result = new double[crossings.Count - 1];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = crossings[i + 1] - crossings[i];
        }

        return result;
    }
}

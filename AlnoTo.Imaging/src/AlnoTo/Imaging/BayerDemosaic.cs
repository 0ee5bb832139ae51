/*
 * Rebuilds interleaved RGB from a single-plane Bayer mosaic with a 2×2 pattern. At each pixel the
 * channel the pattern assigns there is copied, and each other channel is the mean of matching
 * samples in the 3×3 neighborhood.
 */
using Resources;

namespace AlnoTo.Imaging;

/// <summary>Reconstructs RGB from a Bayer mosaic plane.</summary>
public static class BayerDemosaic
{
    /// <summary>Uses local bilinear demosaicing.</summary>
    public static double[] Bilinear(double[] plane, int width, int height, int[] pattern)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(pattern);
        if (width <= 0 || height <= 0 || plane.Length < (long)width * height)
        {
            throw new ArgumentException(Messages.InvalidFormat, nameof(plane));
        }
        if (pattern.Length != 4)
        {
            throw new ArgumentException(Messages.BayerMusterBenoetigtVierEintraege, nameof(pattern));
        }
        var result = new double[(long)width * height * 3];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Pattern order is even row even column, even row odd column, odd row even column,
                // odd row odd column; entries are compared with channel indices 0 to 2.
                var channel = pattern[((y & 1) * 2) + (x & 1)];
                // The output holds three values per pixel in row order.
                var destination = (y * width + x) * 3;
                for (var compute = 0; compute < 3; compute++)
                {
                    result[destination + compute] = compute == channel ? plane[(y * width) + x] : Average(plane, width, height, pattern, x, y, compute);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Example with pattern {0,1,1,2} at interior pixel (1,1), channel 2: channel 0 averages the
    /// four diagonal neighbors and channel 1 the four edge neighbors.
    /// </summary>
    private static double Average(double[] plane, int width, int height, int[] pattern, int x, int y, int channel)
    {
        double total = 0;
        var count = 0;
        for (var dy = -1; dy <= 1; dy++)
        {
            var ny = y + dy;
            if (ny < 0 || ny >= height)
            {
                continue;
            }
            for (var dx = -1; dx <= 1; dx++)
            {
                var nx = x + dx;
                if (nx >= 0 && nx < width && pattern[((ny & 1) * 2) + (nx & 1)] == channel)
                {
                    total += plane[ny * width + nx];
                    count++;
                }
            }
        }
        // When no neighbor carries the channel, as in a 1×1 image, the pixel's own sample is used.
        return count > 0 ? total / count : plane[y * width + x];
    }
}

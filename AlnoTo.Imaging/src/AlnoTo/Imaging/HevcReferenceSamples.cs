namespace AlnoTo.Imaging;

/// <summary>
/// HEVC intra reference-sample construction (spec sec. 8.4.4.2).
/// Builds the 2·N left, corner and 2·N above neighbours around the block from
/// reconstructed samples, applying the spec's substitution rules for
/// unavailable positions and optionally the <c>[1, 2, 1]/4</c> smoothing.
/// </summary>
public static class HevcReferenceSamples
{
    /// <summary>
    /// The reference lines for the block at <c>(x0, y0)</c> of <paramref name="size"/>.
    /// <paramref name="isAvailable"/> supplies the availability of a
    /// neighbour position; <paramref name="filterFlag"/> applies the [1, 2,
    /// 1]/4 smoothing (the caller resolves the mode-dependent filtering
    /// decision). Out-of-range neighbour coordinates count as unavailable.
    /// </summary>
    public static References Build(
        int[] plane,
        int planeWidth,
        int planeHeight,
        int x0,
        int y0,
        int size,
        System.Func<int, int, bool> isAvailable,
        bool filterFlag,
        int bitDepth = 8)
    {
        System.ArgumentNullException.ThrowIfNull(plane);
        System.ArgumentNullException.ThrowIfNull(isAvailable);

        // r holds 4N + 1 entries from bottom-left to top-right. For N 4, r[0] is p[−1][7], r[7] is
        // p[−1][0], r[8] is the corner and r[9..16] is the above row.
        int n = 2 * size;
        int len = 4 * size + 1;
        var r = new int[len];
        var available = new bool[len];

        // p[−1][y] for y in 2N−1 .. 0 → r[0 .. 2N−1].
        for (int i = 0; i < n; i++)
        {
            int y = y0 + (n - 1 - i);
            int x = x0 - 1;
            // Bounds are tested first, so isAvailable is only asked about positions inside the
            // plane.
            if (x >= 0 && y >= 0 && x < planeWidth && y < planeHeight && isAvailable(x, y))
            {
                r[i] = plane[y * planeWidth + x];
                available[i] = true;
            }
        }

        // p[−1][−1] → r[2N].
        {
            int x = x0 - 1;
            int y = y0 - 1;
            if (x >= 0 && y >= 0 && x < planeWidth && y < planeHeight && isAvailable(x, y))
            {
                r[n] = plane[y * planeWidth + x];
                available[n] = true;
            }
        }

        // p[x][−1] for x in 0 .. 2N−1 → r[2N+1 .. 4N].
        for (int x = 0; x < n; x++)
        {
            int xp = x0 + x;
            int y = y0 - 1;
            if (xp >= 0 && y >= 0 && xp < planeWidth && y < planeHeight && isAvailable(xp, y))
            {
                r[n + 1 + x] = plane[y * planeWidth + xp];
                available[n + 1 + x] = true;
            }
        }

        // Substitution must finish before smoothing, because smoothing reads every entry of r.
        Substitute(r, available, bitDepth);

        if (filterFlag)
        {
            // Smoothing runs over the whole array, so the corner blends with the nearest left and
            // above samples.
            r = Smooth(r);
        }

        var top = new int[n];
        var left = new int[n];
        for (int x = 0; x < n; x++)
        {
            top[x] = r[n + 1 + x];
        }

        int corner = r[n];
        for (int y = 0; y < n; y++)
        {
            // r stores the left column bottom-up; reversing it makes Left[0] the sample beside the
            // block's top row.
            left[y] = r[n - 1 - y];
        }

        return new References(top, left, corner);
    }

    /// <summary>The spec substitution rules over the <c>r[]</c> array.</summary>
    private static void Substitute(int[] r, bool[] available, int bitDepth)
    {
        bool any = false;
        for (int i = 0; i < available.Length; i++)
        {
            if (available[i])
            {
                any = true;
                break;
            }
        }

        if (!any)
        {
            // All unavailable: all 1 << (BitDepth − 1).
            int mid = 1 << (bitDepth - 1);
            // An 8-bit plane gets 128 everywhere, so Top, Left and Corner all hold that value.
            System.Array.Fill(r, mid);
            return;
        }

        if (!available[0])
        {
            // First position unavailable: nearest available value searching up.
            for (int x = 1; x < r.Length; x++)
            {
                if (available[x])
                {
                    r[0] = r[x];
                    available[0] = true;
                    break;
                }
            }
        }

        // Once r[0] is set, each gap copies its lower neighbour, so a run of unavailable entries
        // takes the last available value below it.
        for (int x = 1; x < r.Length; x++)
        {
            if (!available[x])
            {
                r[x] = r[x - 1];
                available[x] = true;
            }
        }
    }

    /// <summary>[1, 2, 1]/4 smoothing with unchanged endpoints.</summary>
    private static int[] Smooth(int[] r)
    {
        // Writing to a new array keeps every output based on unsmoothed neighbours; the + 2 rounds
        // to nearest.
        var result = new int[r.Length];
        result[0] = r[0];
        result[result.Length - 1] = r[r.Length - 1];
        for (int i = 1; i < r.Length - 1; i++)
        {
            result[i] = (r[i - 1] + 2 * r[i] + r[i + 1] + 2) >> 2;
        }

        return result;
    }

    /// <summary>The reference lines around a block.</summary>
    /// <param name="Top">Above row p[x][−1], x = 0 .. 2N−1, left to right.</param>
    /// <param name="Left">Left column p[−1][y], y = 0 .. 2N−1, top to bottom.</param>
    /// <param name="Corner">Above-left corner sample p[−1][−1].</param>
    public readonly record struct References(int[] Top, int[] Left, int Corner);
}

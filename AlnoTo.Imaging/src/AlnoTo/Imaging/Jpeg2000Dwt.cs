namespace AlnoTo.Imaging;

/// <summary>
/// The multi-level discrete wavelet transform of a tile-component (T.800 Annex F) with the
/// subbands laid out as <see cref="Jpeg2000Geometry.Subbands"/> places them: at each level the
/// low-pass part in the top-left corner of the current resolution, HL to its right, LH below and
/// HH diagonally. One level is done by <see cref="Jpeg2000Wavelet"/> (5/3) or
/// <see cref="Jpeg2000Wavelet97"/> (9/7) on samples interleaved low/high.
/// </summary>
internal static class Jpeg2000Dwt
{
    /// <summary>Reversible 5/3 analysis over <paramref name="levels"/> levels, in place.</summary>
    public static void Forward(int[] data, int width, int height, int levels)
    {
        for (int r = levels; r >= 1; r--)
        {
            int w = Jpeg2000Geometry.ResolutionSize(width, levels, r);
            int h = Jpeg2000Geometry.ResolutionSize(height, levels, r);
            int[] region = Copy(data, width, w, h);
            Jpeg2000Wavelet.Forward2D(region, w, h);
            Store(Deinterleave(region, w, h), data, width, w, h);
        }
    }

    /// <summary>Reversible 5/3 synthesis, the inverse of <see cref="Forward"/>.</summary>
    public static void Inverse(int[] data, int width, int height, int levels)
    {
        for (int r = 1; r <= levels; r++)
        {
            int w = Jpeg2000Geometry.ResolutionSize(width, levels, r);
            int h = Jpeg2000Geometry.ResolutionSize(height, levels, r);
            int[] region = Interleave(Copy(data, width, w, h), w, h);
            Jpeg2000Wavelet.Inverse2D(region, w, h);
            Store(region, data, width, w, h);
        }
    }

    /// <summary>Irreversible 9/7 analysis over <paramref name="levels"/> levels, in place.</summary>
    public static void Forward97(double[] data, int width, int height, int levels)
    {
        for (int r = levels; r >= 1; r--)
        {
            int w = Jpeg2000Geometry.ResolutionSize(width, levels, r);
            int h = Jpeg2000Geometry.ResolutionSize(height, levels, r);
            double[] region = Copy(data, width, w, h);
            Jpeg2000Wavelet97.Forward2D(region, w, h);
            Store(Deinterleave(region, w, h), data, width, w, h);
        }
    }

    /// <summary>Irreversible 9/7 synthesis, the inverse of <see cref="Forward97"/>.</summary>
    public static void Inverse97(double[] data, int width, int height, int levels)
    {
        for (int r = 1; r <= levels; r++)
        {
            int w = Jpeg2000Geometry.ResolutionSize(width, levels, r);
            int h = Jpeg2000Geometry.ResolutionSize(height, levels, r);
            double[] region = Interleave(Copy(data, width, w, h), w, h);
            Jpeg2000Wavelet97.Inverse2D(region, w, h);
            Store(region, data, width, w, h);
        }
    }

    private static T[] Copy<T>(T[] data, int stride, int w, int h)
    {
        var region = new T[w * h];
        for (int y = 0; y < h; y++)
            Array.Copy(data, y * stride, region, y * w, w);
        return region;
    }

    private static void Store<T>(T[] region, T[] data, int stride, int w, int h)
    {
        for (int y = 0; y < h; y++)
            Array.Copy(region, y * w, data, y * stride, w);
    }

    /// <summary>Even positions (low-pass) to the first ceil(n/2) places, odd ones after them, along rows and columns.</summary>
    private static T[] Deinterleave<T>(T[] region, int w, int h)
    {
        var result = new T[w * h];
        int lowW = (w + 1) / 2;
        int lowH = (h + 1) / 2;
        for (int y = 0; y < h; y++)
        {
            int ty = (y & 1) == 0 ? y / 2 : lowH + y / 2;
            for (int x = 0; x < w; x++)
            {
                int tx = (x & 1) == 0 ? x / 2 : lowW + x / 2;
                result[ty * w + tx] = region[y * w + x];
            }
        }

        return result;
    }

    /// <summary>The inverse of <see cref="Deinterleave"/>.</summary>
    private static T[] Interleave<T>(T[] region, int w, int h)
    {
        var result = new T[w * h];
        int lowW = (w + 1) / 2;
        int lowH = (h + 1) / 2;
        for (int y = 0; y < h; y++)
        {
            int sy = (y & 1) == 0 ? y / 2 : lowH + y / 2;
            for (int x = 0; x < w; x++)
            {
                int sx = (x & 1) == 0 ? x / 2 : lowW + x / 2;
                result[y * w + x] = region[sy * w + sx];
            }
        }

        return result;
    }
}

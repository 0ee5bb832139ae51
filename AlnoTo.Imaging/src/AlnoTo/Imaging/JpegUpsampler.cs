namespace AlnoTo.Imaging;

/// <summary>
/// Brings a decoded JPEG component plane from its own sampled size to the full image size by
/// repeating samples (each output pixel takes the sample that covers it).
/// </summary>
internal static class JpegUpsampler
{
    /// <summary>
    /// <paramref name="plane"/> holds rows of <paramref name="stride"/> bytes; its visible part is
    /// <paramref name="width"/> x <paramref name="height"/>. The result has exactly
    /// <paramref name="fullWidth"/> x <paramref name="fullHeight"/> bytes.
    /// </summary>
    public static byte[] Upsample(byte[] plane, int stride, int width, int height, int fullWidth, int fullHeight)
    {
        var result = new byte[fullWidth * fullHeight];
        var sourceColumn = new int[fullWidth];
        for (int x = 0; x < fullWidth; x++)
        {
            sourceColumn[x] = Math.Min((int)((long)x * width / fullWidth), width - 1);
        }

        for (int y = 0; y < fullHeight; y++)
        {
            int sourceRow = Math.Min((int)((long)y * height / fullHeight), height - 1) * stride;
            int target = y * fullWidth;
            for (int x = 0; x < fullWidth; x++)
            {
                result[target + x] = plane[sourceRow + sourceColumn[x]];
            }
        }

        return result;
    }
}

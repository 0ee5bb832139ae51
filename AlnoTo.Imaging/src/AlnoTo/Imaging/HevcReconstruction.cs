namespace AlnoTo.Imaging;

/// <summary>
/// HEVC sample reconstruction and colour conversion.
/// </summary>
public static class HevcReconstruction
{
    /// <summary>
    /// Prediction plus residual, clipped to the pixel range
    /// <c>[0, (1 &lt;&lt; bitDepth) − 1]</c>.
    /// </summary>
    public static int[] AddResidual(int[] pred, int[] residual, int bitDepth = 8)
    {
        System.ArgumentNullException.ThrowIfNull(pred);
        System.ArgumentNullException.ThrowIfNull(residual);
        if (pred.Length != residual.Length)
        {
            throw new System.ArgumentException(
                "Prediction and residual blocks differ in length.");
        }

        int max = (1 << bitDepth) - 1;
        var result = new int[pred.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = System.Math.Clamp(pred[i] + residual[i], 0, max);
        }

        return result;
    }

    /// <summary>
    /// YCbCr → RGB with full-range BT.601 coefficients in 16.16 fixed point,
    /// each channel clipped to 0..255.
    /// </summary>
    public static (int R, int G, int B) YuvToRgb(int y, int cb, int cr)
    {
        // Example: y 100, cb 128 and cr 200 give d 0 and e 72, so rRaw is 100 + 100 = 200.
        int d = cb - 128;
        int e = cr - 128;
        // Multiplication binds tighter than >>. In the green line the whole sum is shifted, and >>
        // on a negative product rounds toward minus infinity.
        int rRaw = y + (91881 * e >> 16);
        int gRaw = y - (22554 * d + 46802 * e >> 16);
        int bRaw = y + (116130 * d >> 16);
        return (Clip8(rRaw), Clip8(gRaw), Clip8(bRaw));
    }

    private static int Clip8(int v)
    {
        return System.Math.Clamp(v, 0, 255);
    }
}

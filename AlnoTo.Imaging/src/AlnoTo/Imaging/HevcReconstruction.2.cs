/*
 * Adds a residual to a prediction with clipping to the sample range, and converts one YUV triple
 * to RGB using only integer arithmetic.
 */
using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Rekonstruktion nach dem HEVC-Spezifikationswortlaut: RecSamples = Clip1Y(pred + res),
/// YUV-zu-RGB-Fixpunkt.
/// </summary>
public static class HevcReconstruction
{
    /// <summary>Clip1Y(pred + res) komponentenweise.</summary>
    public static int[] AddResidual(int[] pred, int[] residual, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(pred);
        ArgumentNullException.ThrowIfNull(residual);
        if (pred.Length != residual.Length)
            throw new ArgumentException("Vorhersage und Residuum muessen gleich lang sein.");
        // This is the upper clip bound. With bitDepth 8 it is 255, so pred 250 plus residual 10
        // gives 255, and pred 3 plus residual -9 gives 0.
        int max = (1 << bitDepth) - 1;
        var result = new int[pred.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = Math.Clamp(pred[i] + residual[i], 0, max);
        return result;
    }

    /// <summary>YUV(8-Bit, offset 128) zu RGB nach dem spezifizierten Fixpunkt.</summary>
    public static (int R, int G, int B) YuvToRgb(int y, int cb, int cr)
    {
        int u = cb - 128, v = cr - 128;
        // Each constant acts as a factor in units of 1/65536 through the shift. For example, y 100
        // with cr 228 gives v 100 and r = 100 + (9188100 >> 16) = 240. Shifting a negative product
        // rounds toward minus infinity.
        int r = y + ((91881 * v) >> 16);
        int g = y - ((22554 * u + 46802 * v) >> 16);
        int b = y + ((116130 * u) >> 16);
        return (Clip8(r), Clip8(g), Clip8(b));
    }

    private static int Clip8(int v) => Math.Clamp(v, 0, 255);
}

namespace AlnoTo.Imaging;

/// <summary>
/// HEVC forward quantization: turns transform coefficients into integer
/// levels. Raising the quantization parameter (QP) by 6 doubles the step,
/// and a rounding offset of 171/512 of a step acts as a deadzone that pulls
/// small coefficients toward zero.
/// </summary>
public static class HevcQuant
{
    /// <summary>Forward quantization. Levels saturate at ±32767.</summary>
    /// <param name="coeffs">Transform coefficients, row-major, <paramref name="size"/>² entries.</param>
    /// <param name="size">Transform block edge: 4, 8, 16 or 32.</param>
    /// <param name="qp">Quantization parameter, clamped below at 0.</param>
    /// <param name="bitDepth">Sample bit depth.</param>
    public static int[] Quantize(int[] coeffs, int size, int qp, int bitDepth = 8)
    {
        // The length check runs first, so a null or short array is rejected before size is
        // examined.
        System.ArgumentNullException.ThrowIfNull(coeffs);
        if (coeffs.Length != size * size)
        {
            throw new System.ArgumentException(
                $"{coeffs.Length} coefficients do not fill a {size} × {size} block.",
                nameof(coeffs));
        }

        // Log2 rounds up, so a size of 12 gives 4 and fails the 1 << log2 test. A negative size
        // that passed the length check (−4 gives 16) yields 0 and fails as well.
        int log2 = Log2(size);
        if (log2 < 2 || log2 > 5 || (1 << log2) != size)
        {
            throw new System.ArgumentException(
                $"Size {size} is not a valid transform block edge (4, 8, 16 or 32).",
                nameof(size));
        }

        int qpPositive = System.Math.Max(0, qp);
        int mult = LevelScale[qpPositive % 6];
        int transformShift = 15 - bitDepth - log2;
        // Example with qp 22, size 8 and bitDepth 8: mult is 16384, transformShift 4 and qBits 21,
        // and the offset is 171 << 12. A coefficient of 1000 becomes level 8.
        int qBits = 14 + qpPositive / 6 + transformShift;
        long offset = 171L << (qBits - 9);
        var levels = new int[coeffs.Length];
        for (int i = 0; i < coeffs.Length; i++)
        {
            int coeff = coeffs[i];
            // Abs runs on long so that int.MinValue cannot overflow; the sign is restored on the
            // next line.
            int magnitude =
                (int)System.Math.Clamp((System.Math.Abs((long)coeff) * mult + offset) >> qBits,
                    0, 32767);
            levels[i] = coeff < 0 ? -magnitude : magnitude;
        }

        return levels;
    }

    /// <summary>Smallest n with 2^n ≥ size: 4 → 2, 8 → 3, 16 → 4, 32 → 5.</summary>
    private static int Log2(int size)
    {
        int log2 = 0;
        while ((1 << log2) < size)
        {
            log2++;
        }

        return log2;
    }

    // Forward quantization scale per qp % 6.
    private static readonly int[] LevelScale =
        [26214, 23302, 20560, 18396, 16384, 14564];
}

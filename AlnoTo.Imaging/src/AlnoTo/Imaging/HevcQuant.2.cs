/*
 * Quantizes a square block of transform coefficients to integer levels: a scale factor is chosen
 * by qp modulo 6, and a right shift grows by one every six qp steps and shrinks as bit depth and
 * block size grow.
 */
using System;

namespace AlnoTo.Imaging;

/// <summary>
/// HEVC-Skalar-Quantisierung.
/// Vorwärts: level = sign(c) * ((|c| * scale) >> qbits), qbits = 29-bitDepth-log2Size + qp/6.
/// </summary>
public static class HevcQuant
{
    /// <summary>
    /// Indexed by qp % 6; every six qp steps reuse the same factors with one more bit of shift.
    /// </summary>
    private static readonly int[] QuantScale = [26214, 23302, 20560, 18396, 16384, 14564];

    /// <summary>Skalar-Quantisierung eines Blocks.</summary>
    public static int[] Quantize(int[] coeffs, int size, int qp, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(coeffs);
        if (coeffs.Length != size * size)
            throw new ArgumentException($"Koeffizientenzahl {coeffs.Length} passt nicht zu {size}×{size}.", nameof(coeffs));
        var log2 = Log2(size);
        // Log2 rounds up, so a size such as 12 gives 4 and fails the power-of-two test; only 4, 8,
        // 16 and 32 pass.
        if (log2 is < 2 or > 5 || 1 << log2 != size)
            throw new ArgumentException($"Ungueltige HEVC-Blockgroesse {size}.", nameof(size));

        // A negative qp is treated as 0.
        var q = Math.Max(0, qp);
        int m = QuantScale[q % 6];
        int blockNum = 15 - bitDepth - log2;
        int qbits = 14 + q / 6 + blockNum;
        // Rounding offset of 171/512 of one step. Example: qp 22, size 4 and 8 bit give m 16384
        // and qbits 22, so coefficient 300 yields (4915200 + 1400832) >> 22 = 1.
        long offset = (171L << (qbits - 9));

        var result = new int[coeffs.Length];
        for (int i = 0; i < coeffs.Length; i++)
        {
            var v = coeffs[i];
            var mag = (int)Math.Clamp((Math.Abs((long)v) * m + offset) >> qbits, 0, 32767);
            result[i] = v < 0 ? -mag : mag;
        }
        return result;
    }

    private static int Log2(int value)
    {
        int l = 0;
        while ((1 << l) < value) l++;
        return l;
    }
}

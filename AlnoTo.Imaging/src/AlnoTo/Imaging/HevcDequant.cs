using System;

namespace AlnoTo.Imaging;

/// <summary>
/// HEVC-Skalierung der Koeffizienten mit flacher Matrix (m = 16, H.265 8.6.4.2):
/// d = Clip3(−32768, 32767, (c · 16 · levelScale[qp % 6] · 2^(qp / 6) + 2^(bdShift − 1)) >> bdShift)
/// mit bdShift = bitDepth + log2(size) − 5.
/// </summary>
public static class HevcDequant
{
    /// <summary>
    /// levelScale je qp % 6; das Gegenstueck zu <see cref="HevcQuant"/>s QuantScale
    /// (levelScale · QuantScale ≈ 2^20).
    /// </summary>
    private static readonly int[] LevelScale = [40, 45, 51, 57, 64, 72];

    /// <summary>Skaliert einen Block quantisierter Koeffizienten; qp ist QP′ (mit Bittiefen-Versatz).</summary>
    public static int[] Dequantize(int[] coeffs, int size, int qp, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(coeffs);
        if (coeffs.Length != size * size)
            throw new ArgumentException($"Koeffizientenzahl {coeffs.Length} passt nicht zu {size}×{size}.", nameof(coeffs));
        int log2 = 0;
        while ((1 << log2) < size) log2++;

        int q = Math.Max(0, qp);
        long scale = 16L * LevelScale[q % 6] << (q / 6);
        int bdShift = bitDepth + log2 - 5;
        long rounding = 1L << (bdShift - 1);
        var result = new int[coeffs.Length];
        for (int i = 0; i < coeffs.Length; i++)
        {
            if (coeffs[i] == 0)
                continue;
            result[i] = (int)Math.Clamp((coeffs[i] * scale + rounding) >> bdShift, -32768, 32767);
        }
        return result;
    }
}

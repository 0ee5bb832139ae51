using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Ganzzahlige HEVC-Rücktransformationen mit den genormten Matrizen:
/// DST-VII für 4x4, DCT-II für 4x4, 8x8, 16x16 und 32x32.
/// </summary>
public static class HevcTransform
{
    // DST-VII 4x4.
    private static readonly int[][] Dst7 =
    [
        new[] { 29, 55, 74, 84 },
        new[] { 74, 74, 0, -74 },
        new[] { 84, -29, -74, 55 },
        new[] { 55, -84, 74, -29 }
    ];

    // DCT-II 4x4.
    private static readonly int[][] Dct4 =
    [
        new[] { 64, 64, 64, 64 },
        new[] { 83, 36, -36, -83 },
        new[] { 64, -64, -64, 64 },
        new[] { 36, -83, 83, -36 }
    ];

    // DCT-II 8x8.
    private static readonly int[][] Dct8 =
    [
        new[] { 64, 64, 64, 64, 64, 64, 64, 64 },
        new[] { 89, 75, 50, 18, -18, -50, -75, -89 },
        new[] { 83, 36, -36, -83, -83, -36, 36, 83 },
        new[] { 75, -18, -89, -50, 50, 89, 18, -75 },
        new[] { 64, -64, -64, 64, 64, -64, -64, 64 },
        new[] { 50, -89, 18, 75, -75, -18, 89, -50 },
        new[] { 36, -83, 83, -36, -36, 83, -83, 36 },
        new[] { 18, -50, 75, -89, 89, -75, 50, -18 }
    ];

    // DCT-II 16x16.
    private static readonly int[][] Dct16 =
    [
        new[] { 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64 },
        new[] { 90, 87, 80, 70, 57, 43, 25, 9, -9, -25, -43, -57, -70, -80, -87, -90 },
        new[] { 89, 75, 50, 18, -18, -50, -75, -89, -89, -75, -50, -18, 18, 50, 75, 89 },
        new[] { 87, 57, 9, -43, -80, -90, -70, -25, 25, 70, 90, 80, 43, -9, -57, -87 },
        new[] { 83, 36, -36, -83, -83, -36, 36, 83, 83, 36, -36, -83, -83, -36, 36, 83 },
        new[] { 80, 9, -70, -87, -25, 57, 90, 43, -43, -90, -57, 25, 87, 70, -9, -80 },
        new[] { 75, -18, -89, -50, 50, 89, 18, -75, -75, 18, 89, 50, -50, -89, -18, 75 },
        new[] { 70, -43, -87, 9, 90, 25, -80, -57, 57, 80, -25, -90, -9, 87, 43, -70 },
        new[] { 64, -64, -64, 64, 64, -64, -64, 64, 64, -64, -64, 64, 64, -64, -64, 64 },
        new[] { 57, -80, -25, 90, -9, -87, 43, 70, -70, -43, 87, 9, -90, 25, 80, -57 },
        new[] { 50, -89, 18, 75, -75, -18, 89, -50, -50, 89, -18, -75, 75, 18, -89, 50 },
        new[] { 43, -90, 57, 25, -87, 70, 9, -80, 80, -9, -70, 87, -25, -57, 90, -43 },
        new[] { 36, -83, 83, -36, -36, 83, -83, 36, 36, -83, 83, -36, -36, 83, -83, 36 },
        new[] { 25, -70, 90, -80, 43, 9, -57, 87, -87, 57, -9, -43, 80, -90, 70, -25 },
        new[] { 18, -50, 75, -89, 89, -75, 50, -18, -18, 50, -75, 89, -89, 75, -50, 18 },
        new[] { 9, -25, 43, -57, 70, -80, 87, -90, 90, -87, 80, -70, 57, -43, 25, -9 }
    ];

    // Ungerade Zeilen der DCT-II 32x32: die Werte für cos((2j+1)·π/64), j = 0..15.
    private static readonly int[] Dct32Odd = [90, 90, 88, 85, 82, 78, 73, 67, 61, 54, 46, 38, 31, 22, 13, 4];

    // DCT-II 32x32.
    private static readonly int[][] Dct32 = BuildDct32();

    /// <summary>
    /// Zeile 2k ist die 16-Punkt-Zeile k, gespiegelt auf die rechte Hälfte; Zeile 2k+1 hat an
    /// Spalte n den Wert zu cos((2n+1)(2k+1)·π/64), über die Symmetrien des Kosinus auf einen
    /// der 16 Werte in <see cref="Dct32Odd"/> zurückgeführt.
    /// </summary>
    private static int[][] BuildDct32()
    {
        var matrix = new int[32][];
        for (int k = 0; k < 16; k++)
        {
            int[] even = new int[32];
            int[] odd = new int[32];
            for (int n = 0; n < 16; n++)
            {
                even[n] = Dct16[k][n];
                even[31 - n] = Dct16[k][n];
            }
            for (int n = 0; n < 32; n++)
            {
                // Winkel in Einheiten von π/64, auf 0..64 gefaltet; über 32 kehrt das Vorzeichen.
                int m = (2 * n + 1) * (2 * k + 1) % 128;
                if (m > 64) m = 128 - m;
                int sign = 1;
                if (m > 32) { m = 64 - m; sign = -1; }
                odd[n] = sign * Dct32Odd[(m - 1) / 2];
            }
            matrix[2 * k] = even;
            matrix[2 * k + 1] = odd;
        }
        return matrix;
    }

    /// <summary>Exakte Transformationsmatrix: DST-VII nur für 4x4,
    /// DCT-II für 4x4, 8x8, 16x16 und 32x32.</summary>
    public static int[][] Matrix(int size, bool useDst)
    {
        // These are the shared static tables, not copies, so writing to them changes every later
        // transform. DST exists only at 4x4; DST at 8, 16 or 32 throws.
        return size switch
        {
            4 when useDst => Dst7,
            4 => Dct4,
            8 when !useDst => Dct8,
            16 when !useDst => Dct16,
            32 when !useDst => Dct32,
            _ => throw new ArgumentException($"Transformation für Größe {size} (DST: {useDst}) ist nicht vorgesehen", nameof(size))
        };
    }

    /// <summary>Zweistufige Rücktransformation der Koeffizienten in Residuen;
    /// die Zwischenwerte werden auf 16 Bit geklemmt, das Residuum nicht.</summary>
    public static int[] Inverse(int[] coeffs, int size, bool useDst, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(coeffs);
        if (coeffs.Length != size * size)
        {
            throw new ArgumentException($"{coeffs.Length} Koeffizienten bei einem {size} mal {size} Block", nameof(coeffs));
        }

        int[][] matrix = Matrix(size, useDst);
        var temp = new int[size * size];
        // Stage one runs over the first coefficient index u. The sums are long so products cannot
        // overflow before the shift by 7 with rounding 64, and the result is clamped to 16 bits.
        for (int v = 0; v < size; v++)
        {
            for (int x = 0; x < size; x++)
            {
                long sum = 0;
                for (int u = 0; u < size; u++)
                {
                    sum += (long)matrix[u][x] * coeffs[u * size + v];
                }
                temp[x * size + v] = Clamp((int)((sum + 64) >> 7));
            }
        }

        // The shift is 12 at 8 bits, with rounding 2048. bitDepth must stay below 20 so the shift
        // is at least 1. Example, 4x4 DC coefficient 64: stage one gives (4096 + 64) >> 7 = 32,
        // and stage two gives (64·32 + 2048) >> 12 = 1 in all 16 positions.
        int shift = 20 - bitDepth;
        int rounding = 1 << (shift - 1);
        var residual = new int[size * size];
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                long sum = 0;
                for (int v = 0; v < size; v++)
                {
                    sum += (long)matrix[v][y] * temp[x * size + v];
                }
                residual[x * size + y] = (int)((sum + rounding) >> shift);
            }
        }

        return residual;
    }

    private static int Clamp(int c) => Math.Clamp(c, -32768, 32767);

    /// <summary>Rücktransformation bei übersprungener Transformation: jeder
    /// Koeffizient wird geklemmt und einzeln auf das Residuum skaliert.</summary>
    public static int[] InverseSkip(int[] coeffs, int size, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(coeffs);
        if (coeffs.Length != size * size)
        {
            throw new ArgumentException($"{coeffs.Length} Koeffizienten bei einem {size} mal {size} Block", nameof(coeffs));
        }

        // Each coefficient is scaled up by 2^(5 + log2 size), then 20 − bitDepth bits are removed.
        // Example, 4x4 at 8 bits: coefficient 32 gives ((32 << 7) + 2048) >> 12 = 1.
        int shift = 5 + Log2(size);
        int shift2 = 20 - bitDepth;
        int rounding = 1 << (shift2 - 1);
        var residual = new int[coeffs.Length];
        for (int i = 0; i < coeffs.Length; i++)
        {
            residual[i] = (int)((((long)Clamp(coeffs[i]) << shift) + rounding) >> shift2);
        }
        return residual;
    }

    private static int Log2(int c)
    {
        // This finds the smallest d with 2^d ≥ c. It is exact for powers of two; 6 gives 3, and c
        // ≤ 1 gives 0.
        int d = 0;
        while ((1 << d) < c)
        {
            d++;
        }
        return d;
    }
}

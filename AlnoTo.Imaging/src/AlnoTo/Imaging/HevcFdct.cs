using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Vorwaertstransformation des Encoders, das Gegenstueck zu <see cref="HevcTransform.Inverse"/>:
/// erst die Zeilen (Verschiebung log2(size) + bitDepth − 9), dann die Spalten
/// (Verschiebung log2(size) + 6), mit den Matrizen aus <see cref="HevcTransform.Matrix"/>.
/// Koeffizienten und Residuen liegen zeilenweise (Index y · size + x).
/// </summary>
public static class HevcFdct
{
    public static int[] Forward(int[] residual, int size, bool useDst, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(residual);
        if (residual.Length != size * size)
            throw new ArgumentException($"{residual.Length} Residuen bei einem {size} mal {size} Block", nameof(residual));

        int[][] matrix = HevcTransform.Matrix(size, useDst);
        int log2 = Log2(size);
        int shift1 = log2 + bitDepth - 9;
        int shift2 = log2 + 6;
        long round1 = shift1 > 0 ? 1L << (shift1 - 1) : 0;
        long round2 = 1L << (shift2 - 1);

        // Zeilen: tmp[x][v] = Σy T[v][y] · r[x][y].
        var temp = new int[size * size];
        for (int x = 0; x < size; x++)
        {
            for (int v = 0; v < size; v++)
            {
                long sum = 0;
                for (int y = 0; y < size; y++)
                {
                    sum += (long)matrix[v][y] * residual[x * size + y];
                }
                temp[x * size + v] = (int)((sum + round1) >> shift1);
            }
        }

        // Spalten: c[u][v] = Σx T[u][x] · tmp[x][v].
        var coeffs = new int[size * size];
        for (int u = 0; u < size; u++)
        {
            for (int v = 0; v < size; v++)
            {
                long sum = 0;
                for (int x = 0; x < size; x++)
                {
                    sum += (long)matrix[u][x] * temp[x * size + v];
                }
                coeffs[u * size + v] = (int)((sum + round2) >> shift2);
            }
        }
        return coeffs;
    }

    /// <summary>
    /// Transform-Skip: jedes Residuum um 15 − bitDepth − log2(size) Bit skaliert, das
    /// Gegenstueck zu <see cref="HevcTransform.InverseSkip"/>.
    /// </summary>
    public static int[] ForwardSkip(int[] residual, int size, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(residual);
        if (residual.Length != size * size)
            throw new ArgumentException($"{residual.Length} Residuen bei einem {size} mal {size} Block", nameof(residual));

        int shift = 15 - bitDepth - Log2(size);
        var coeffs = new int[residual.Length];
        for (int i = 0; i < residual.Length; i++)
        {
            coeffs[i] = shift >= 0
                ? residual[i] << shift
                : (residual[i] + (1 << (-shift - 1))) >> -shift;
        }
        return coeffs;
    }

    private static int Log2(int size)
    {
        int d = 0;
        while ((1 << d) < size) d++;
        return d;
    }
}

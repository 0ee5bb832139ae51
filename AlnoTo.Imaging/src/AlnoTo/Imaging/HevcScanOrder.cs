using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Erzeugt die drei HEVC-Abtastreihenfolgen eines quadratischen Blocks als
/// Folge von (X, Y)-Positionen.
/// </summary>
public static class HevcScanOrder
{
    /// <summary>Baut die Reihenfolge <paramref name="scanIdx"/> (0 diagonal, 1
    /// horizontal, 2 vertikal) für einen <paramref name="size"/> mal
    /// <paramref name="size"/> großen Block.</summary>
    public static (int X, int Y)[] Build(int scanIdx, int size)
    {
        return scanIdx switch
        {
            0 => Diagonal(size),
            1 => Horizontal(size),
            2 => Vertical(size),
            _ => throw new ArgumentException($"Abtastung {scanIdx} ist nicht vorgesehen", nameof(scanIdx))
        };
    }

    /// <summary>Diagonale Reihenfolge ab (0,0); jede Diagonale läuft von
    /// links unten nach rechts oben.</summary>
    public static (int X, int Y)[] Diagonal(int size)
    {
        // Each diagonal starts at (0, d) and steps up and right until y passes 0. Once d exceeds
        // size − 1, positions with x ≥ size are skipped. Example for size 2: (0,0), (0,1), (1,0),
        // (1,1).
        var result = new (int, int)[size * size];
        int i = 0;
        int x = 0, y = 0;
        bool diagonalFertig = false;
        while (!diagonalFertig)
        {
            while (y >= 0)
            {
                if (x < size && y < size)
                {
                    result[i++] = (x, y);
                }
                y--;
                x++;
            }
            // The inner loop leaves x at d + 1, so the next diagonal starts at (0, d + 1).
            y = x;
            x = 0;
            // The loop stops once all size² positions are placed, after 2·size − 1 diagonals. Size
            // 0 returns an empty array.
            if (i >= size * size)
            {
                diagonalFertig = true;
            }
        }
        return result;
    }

    public static (int X, int Y)[] Horizontal(int size)
    {
        var result = new (int, int)[size * size];
        int i = 0;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                result[i++] = (x, y);
            }
        }
        return result;
    }

    public static (int X, int Y)[] Vertical(int size)
    {
        var result = new (int, int)[size * size];
        int i = 0;
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                result[i++] = (x, y);
            }
        }
        return result;
    }
}

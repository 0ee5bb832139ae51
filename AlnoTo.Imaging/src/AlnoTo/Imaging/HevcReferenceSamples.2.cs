using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Referenz-Abtastwerte nach Recommendation 6.4.1: Substitution bei
/// Nicht-Verfügbarkeit (nächste verfügbare Position, beginnend unten-links) und
/// [1,2,1]-Glättung. Verfügbarkeit wird über einen Callback entschieden (innerhalb
/// eines Transform Blocks z-orderbasiert).
/// </summary>
public static class HevcReferenceSamples
{
    /// <param name="Top">Ebene 0..2N-1.</param>
    /// <param name="Left">Ebene 0..2N-1 (Left[0] = unten links).</param>
    /// <param name="Corner">p[-1][-1].</param>
    public readonly record struct References(int[] Top, int[] Left, int Corner);

    /// <param name="plane">Abtastwerte der Ebene.</param>
    /// <param name="planeWidth">Ebenenbreite.</param>
    /// <param name="planeHeight">Ebenenhohe.</param>
    /// <param name="x0">TB-x-Position in der Ebene.</param>
    /// <param name="y0">TB-y-Position in der Ebene.</param>
    /// <param name="size">TB-Groesse N.</param>
    /// <param name="isAvailable">Verfügbarkeit block-relativer Koordinaten (z-order).</param>
    /// <param name="filterFlag">Ob [1,2,1]-Glättung angewandt wird (nTbS und IntraPredMode abhängig).</param>
    /// <param name="strongSmoothing">strong_intra_smoothing_enabled_flag; nur fuer Luma zu setzen. Greift bei 32x32 statt der [1,2,1]-Glättung, wenn beide Leisten fast linear verlaufen (8.4.4.2.3).</param>
    public static References Build(int[] plane, int planeWidth, int planeHeight, int x0, int y0, int size,
        Func<int, int, bool> isAvailable, bool filterFlag, int bitDepth = 8, bool strongSmoothing = false)
    {
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(isAvailable);
        int n = size;
        // The layout is: 0..2n-1 is the left column bottom-up, 2n is the corner, and 2n+1..4n is
        // the top row left to right. This keeps one unbroken run, so substitution and smoothing
        // pass straight across the corner. For n = 4 the array has 17 entries.
        int total = 4 * n + 1;
        var combined = new int[total];
        var available = new bool[total];

        // Left links von unten nach oben
        for (int i = 0; i < 2 * n; i++)
        {
            int px = x0 - 1, py = y0 + (2 * n - 1 - i);
            // Positions outside the plane count as unavailable without calling isAvailable. The
            // callback receives plane coordinates.
            if (px >= 0 && py >= 0 && px < planeWidth && py < planeHeight && isAvailable(px, py))
            {
                combined[i] = plane[py * planeWidth + px];
                available[i] = true;
            }
        }
        // Corner
        {
            int px = x0 - 1, py = y0 - 1;
            if (px >= 0 && py >= 0 && px < planeWidth && py < planeHeight && isAvailable(px, py))
            {
                combined[2 * n] = plane[py * planeWidth + px];
                available[2 * n] = true;
            }
        }
        // Top links nach rechts
        for (int i = 0; i < 2 * n; i++)
        {
            int px = x0 + i, py = y0 - 1;
            if (px >= 0 && py >= 0 && px < planeWidth && py < planeHeight && isAvailable(px, py))
            {
                combined[2 * n + 1 + i] = plane[py * planeWidth + px];
                available[2 * n + 1 + i] = true;
            }
        }

        // Substitution has to run before smoothing so the filter never reads unfilled zero
        // entries.
        Substitute(combined, available, bitDepth);

        if (filterFlag && strongSmoothing && n == 32 && IsNearlyLinear(combined, n, bitDepth))
            combined = Bilinear(combined, n);
        else if (filterFlag)
            combined = Smooth(combined);

        // Zerlegung: Left[i] = combined[2n-1-i], Corner, Top[i] = combined[2n+1+i]
        var top = new int[2 * n];
        var left = new int[2 * n];
        // This reverses the bottom-up order: left[i] holds the sample at row y0 + i, so left[0]
        // lies next to the corner.
        for (int i = 0; i < 2 * n; i++)
            left[i] = combined[2 * n - 1 - i];
        int corner = combined[2 * n];
        for (int i = 0; i < 2 * n; i++)
            top[i] = combined[2 * n + 1 + i];

        return new References(top, left, corner);
    }

    private static void Substitute(int[] combined, bool[] available, int bitDepth)
    {
        bool any = false;
        foreach (var a in available) if (a) { any = true; break; }
        // When no neighbour is available, every entry becomes the mid value, 128 at 8 bits.
        if (!any)
        {
            int mid = 1 << (bitDepth - 1);
            Array.Fill(combined, mid);
            return;
        }

        // An unavailable first entry copies the first available entry further along the run. After
        // that, each gap copies its predecessor, so every value traces back to a real sample.
        if (!available[0])
        {
            for (int i = 1; i < combined.Length; i++)
                if (available[i]) { combined[0] = combined[i]; available[0] = true; break; }
        }
        for (int i = 1; i < combined.Length; i++)
        {
            if (!available[i])
            {
                combined[i] = combined[i - 1];
                available[i] = true;
            }
        }
    }

    /// <summary>
    /// Beide Leisten weichen in der Mitte um weniger als 2^(bitDepth − 5) von der Geraden
    /// zwischen Ecke und Ende ab.
    /// </summary>
    private static bool IsNearlyLinear(int[] combined, int n, int bitDepth)
    {
        int threshold = 1 << (bitDepth - 5);
        int corner = combined[2 * n], bottomLeft = combined[0], topRight = combined[4 * n];
        return Math.Abs(corner + topRight - 2 * combined[3 * n]) < threshold
            && Math.Abs(corner + bottomLeft - 2 * combined[n]) < threshold;
    }

    /// <summary>Lineare Interpolation zwischen Ecke und den Enden beider Leisten (64 Samples je Leiste).</summary>
    private static int[] Bilinear(int[] combined, int n)
    {
        var result = (int[])combined.Clone();
        int corner = combined[2 * n], bottomLeft = combined[0], topRight = combined[4 * n];
        for (int i = 0; i < 2 * n - 1; i++)
        {
            // Links: p[-1][i] liegt bei 2n-1-i; oben: p[i][-1] bei 2n+1+i.
            result[2 * n - 1 - i] = ((63 - i) * corner + (i + 1) * bottomLeft + 32) >> 6;
            result[2 * n + 1 + i] = ((63 - i) * corner + (i + 1) * topRight + 32) >> 6;
        }
        return result;
    }

    private static int[] Smooth(int[] combined)
    {
        var result = new int[combined.Length];
        // The end entries are kept as they are. The filter reads only the unfiltered input, so
        // filtered values never feed their neighbours. Example: 10, 20, 40 gives (10 + 40 + 40 +
        // 2) >> 2 = 23.
        result[0] = combined[0];
        result[^1] = combined[^1];
        for (int i = 1; i < combined.Length - 1; i++)
            result[i] = (combined[i - 1] + 2 * combined[i] + combined[i + 1] + 2) >> 2;
        return result;
    }
}

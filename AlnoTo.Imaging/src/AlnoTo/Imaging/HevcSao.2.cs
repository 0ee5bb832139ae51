/*
 * Applies sample adaptive offset to a plane in one of two ways. The band form adds one of four
 * offsets to samples in four consecutive intensity bands. The edge form adds an offset chosen by
 * comparing each sample with two neighbours along one of four directions. HevcSaoChoice carries
 * the chosen parameters. KantenOffsets expands four edge magnitudes into the five-entry,
 * edgeIdx-indexed array that ApplyEdgeOffset requires. Both apply methods return a new array and
 * never write to the input.
 */
using System;

namespace AlnoTo.Imaging;

/// <summary>SAO-Parameterwahl eines Blocks.</summary>
public readonly record struct HevcSaoChoice(int Type, int EoClass, int BandPosition, int[] Offsets)
{
    /// <summary>
    /// Type 0 with all four offsets zero; every read returns the same offsets array.
    /// </summary>
    public static HevcSaoChoice Aus { get; } = new(0, 0, 0, new int[4]);

    /// <summary>Kantenversatz als volle 5er-Form; die mittlere (edgeIdx-2) Stelle immer 0.</summary>
    public static int[] KantenOffsets(int[] betraege)
    {
        ArgumentNullException.ThrowIfNull(betraege);
        if (betraege.Length != 4)
            throw new ArgumentException("Ein Kantenversatz hat genau vier Betraege.", nameof(betraege));
        // Example: magnitudes 3, 1, 1, 2 give 3, 1, 0, -1, -2. The first two are added at edgeIdx
        // 0 and 1, and the last two are subtracted at 3 and 4.
        return [betraege[0], betraege[1], 0, -betraege[2], -betraege[3]];
    }
}

/// <summary>
/// Sample Adaptive Offset: die Band-Form (eine Klasse je 8-Abstufungs-Bucket) und die
/// Kanten-Form (fünf Klassen).
/// </summary>
public static class HevcSao
{
    /// <summary>Wendet den Band-Versatz an: Bucket-Position liest sich aus den oberen Abtastbits.</summary>
    public static int[] ApplyBandOffset(int[] samples, int width, int height, int bandPosition,
        int[] offsets, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(offsets);
        if (samples.Length != width * height)
            throw new ArgumentException("Abtastzahl passt nicht zu width*height.", nameof(samples));
        if (offsets.Length != 4)
            throw new ArgumentException("Band-Offset erwartet 4 Offsets.", nameof(offsets));

        int max = (1 << bitDepth) - 1;
        // Keeping the top five bits splits the sample range into 32 bands; 8 bit gives shift 3 and
        // bands of 8 values.
        int shift = bitDepth - 5;
        var result = (int[])samples.Clone();
        for (int i = 0; i < result.Length; i++)
        {
            // This is the band distance from bandPosition, modulo 32, and only distances 0-3
            // change. Example: at 8 bit, sample 100 is in band 12, so bandPosition 10 gives k 2.
            // With bandPosition 30, band 1 wraps to k 3.
            int k = ((result[i] >> shift) - bandPosition) & 31;
            if (k < 4)
                result[i] = Math.Clamp(result[i] + offsets[k], 0, max);
        }
        return result;
    }

    /// <summary>
    /// Kanten-Versatz: Richtung = (dx, dy) je Klasse aus [(1,0),(0,1),(1,1),(1,-1)].
    /// Abtastwerte, deren Nachbarn außerhalb der Ebene liegen, bleiben unverändert.
    /// </summary>
    public static int[] ApplyEdgeOffset(int[] samples, int width, int height, int eoClass,
        int[] offsets, int bitDepth = 8)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(offsets);
        if (samples.Length != width * height)
            throw new ArgumentException("Abtastzahl passt nicht zu width*height.", nameof(samples));
        if (offsets.Length != 5)
            throw new ArgumentException("Kanten-Offset erwartet 5 Offsets.", nameof(offsets));

        // Classes outside 0-3 throw before any sample is processed.
        var (dx, dy) = eoClass switch
        {
            0 => (1, 0),
            1 => (0, 1),
            2 => (1, 1),
            3 => (1, -1),
            _ => throw new ArgumentException($"Ungueltige Kantenklasse {eoClass}.", nameof(eoClass)),
        };

        int max = (1 << bitDepth) - 1;
        var result = (int[])samples.Clone();
        for (int yPos = 0; yPos < height; yPos++)
        {
            for (int xPos = 0; xPos < width; xPos++)
            {
                // Neighbour a lies one step back and b one step forward along the direction; for
                // class 3, a is down-left and b is up-right.
                int ax = xPos - dx, ay = yPos - dy;
                int bx = xPos + dx, by = yPos + dy;
                // Nachbarn außerhalb: Abtastwert bleibt unverändert.
                if (ax < 0 || ay < 0 || ax >= width || ay >= height
                    || bx < 0 || by < 0 || bx >= width || by >= height)
                    continue;

                // Neighbours are read from the unmodified input, so results do not depend on the
                // visiting order.
                int p = samples[yPos * width + xPos];
                int pa = samples[ay * width + ax];
                int pb = samples[by * width + bx];
                // edgeIdx runs from 0 to 4. It is 0 when the sample is below both neighbours, 4
                // when above both, and 2 when equal to both or between them. Example: p 50, pa 60
                // and pb 55 give 0.
                int edgeIdx = 2 + Sign(p - pa) + Sign(p - pb);
                // A zero offset skips the write, because the clone already holds the sample.
                if (offsets[edgeIdx] != 0)
                    result[yPos * width + xPos] = Math.Clamp(p + offsets[edgeIdx], 0, max);
            }
        }
        return result;
    }

    private static int Sign(int v) => v > 0 ? 1 : v < 0 ? -1 : 0;
}

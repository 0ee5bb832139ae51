namespace AlnoTo.Imaging;

/// <summary>
/// AV1 constrained directional enhancement filter (spec 7.15): the direction search on an 8x8 luma
/// block and the filter with primary and secondary taps. The divisor table, the taps, the direction
/// offsets and the 4:2:2 chroma direction map are taken from rav1e 0.5.1 src/cdef.rs (Debian
/// librust-rav1e-dev).
/// </summary>
internal static class Av1Cdef
{
    /// <summary>840 / n for n = 1..8, so that the costs compare without division.</summary>
    private static readonly int[] DivTable = [0, 840, 420, 280, 210, 168, 140, 120, 105];

    /// <summary>Primaere Gewichte nach dem niedrigsten Bit der Staerke, je Abstand k.</summary>
    private static readonly int[][] PrimaerGewichte = [[4, 2], [3, 3]];

    /// <summary>Sekundaere Gewichte nach dem niedrigsten Bit der Staerke, je Abstand k.</summary>
    private static readonly int[][] SekundaerGewichte = [[2, 1], [2, 1]];

    /// <summary><c>[dir][k]</c>: Versatz (Zeile, Spalte) des Abstands k entlang der Richtung.</summary>
    private static readonly int[][][] Richtungen =
    [
        [[-1, 1], [-2, 2]],
        [[0, 1], [-1, 2]],
        [[0, 1], [0, 2]],
        [[0, 1], [1, 2]],
        [[1, 1], [2, 2]],
        [[1, 0], [2, 1]],
        [[1, 0], [2, 0]],
        [[1, 0], [2, -1]],
    ];

    /// <summary>Chroma-Richtung bei ungleicher Unterabtastung (4:2:2).</summary>
    private static readonly int[] Chroma422 = [7, 0, 2, 4, 5, 6, 6, 6];

    /// <summary>
    /// <c>cdef_direction</c>: Richtung (0..7) und Varianz des 8x8-Blocks ab (x, y) einer Ebene der
    /// Breite <paramref name="width"/>.
    /// </summary>
    public static Av1CdefRichtung Richtungssuche(int[] samples, int width, int height, int x, int y, int bitDepth)
    {
        var partial = new long[8, 15];
        for (var i = 0; i < 8; i++)
        {
            var row = Math.Min(y + i, height - 1) * width;
            for (var j = 0; j < 8; j++)
            {
                long v = (samples[row + Math.Min(x + j, width - 1)] >> (bitDepth - 8)) - 128;
                partial[0, i + j] += v;
                partial[1, i + (j / 2)] += v;
                partial[2, i] += v;
                partial[3, 3 + i - (j / 2)] += v;
                partial[4, 7 + i - j] += v;
                partial[5, 3 - (i / 2) + j] += v;
                partial[6, j] += v;
                partial[7, (i / 2) + j] += v;
            }
        }

        var cost = new long[8];
        for (var i = 0; i < 8; i++)
        {
            cost[2] += partial[2, i] * partial[2, i];
            cost[6] += partial[6, i] * partial[6, i];
        }
        cost[2] *= DivTable[8];
        cost[6] *= DivTable[8];
        for (var i = 0; i < 7; i++)
        {
            cost[0] += ((partial[0, i] * partial[0, i]) + (partial[0, 14 - i] * partial[0, 14 - i])) * DivTable[i + 1];
            cost[4] += ((partial[4, i] * partial[4, i]) + (partial[4, 14 - i] * partial[4, 14 - i])) * DivTable[i + 1];
        }
        cost[0] += partial[0, 7] * partial[0, 7] * DivTable[8];
        cost[4] += partial[4, 7] * partial[4, 7] * DivTable[8];
        for (var i = 1; i < 8; i += 2)
        {
            for (var j = 0; j < 5; j++)
            {
                cost[i] += partial[i, 3 + j] * partial[i, 3 + j];
            }
            cost[i] *= DivTable[8];
            for (var j = 0; j < 3; j++)
            {
                cost[i] += ((partial[i, j] * partial[i, j]) + (partial[i, 10 - j] * partial[i, 10 - j])) * DivTable[(2 * j) + 2];
            }
        }

        // The first direction with the highest cost wins.
        long best = 0;
        var richtung = 0;
        for (var i = 0; i < 8; i++)
        {
            if (cost[i] > best)
            {
                best = cost[i];
                richtung = i;
            }
        }
        return new Av1CdefRichtung(richtung, (best - cost[(richtung + 4) & 7]) >> 10);
    }

    /// <summary>
    /// Luma primary strength adjusted by the block variance: 0 for a flat block, else scaled by
    /// (4 + min(FloorLog2(var >> 6), 12)) / 16.
    /// </summary>
    public static int PrimaerstaerkeNachVarianz(int primaer, long varianz)
    {
        if (varianz == 0)
        {
            return 0;
        }
        var stufe = (varianz >> 6) != 0 ? Math.Min(FloorLog2(varianz >> 6), 12) : 0;
        return ((primaer * (4 + stufe)) + 8) >> 4;
    }

    /// <summary>Chroma direction for the luma direction; only 4:2:2 maps it.</summary>
    public static int ChromaRichtung(int subX, int subY, int richtung)
        => subX != subY ? Chroma422[richtung] : richtung;

    /// <summary>
    /// <c>cdef_filter</c> for one block of <paramref name="blockWidth"/> x <paramref name="blockHeight"/>
    /// samples at (x, y): reads <paramref name="source"/>, writes <paramref name="target"/> (both of
    /// plane width <paramref name="width"/>). Taps outside [x0, x1) x [y0, y1) are not used.
    /// </summary>
    public static void FiltereBlock(int[] source, int[] target, int width, int height, int x, int y,
        int blockWidth, int blockHeight, int primaer, int sekundaer, int daempfung, int richtung, int bitDepth,
        int x0, int y0, int x1, int y1)
    {
        var coeffShift = bitDepth - 8;
        var gewichte = (primaer >> coeffShift) & 1;
        var right = Math.Min(x1, width);
        var bottom = Math.Min(y1, height);
        for (var i = 0; i < blockHeight; i++)
        {
            var py = y + i;
            if (py >= height)
            {
                break;
            }
            for (var j = 0; j < blockWidth; j++)
            {
                var px = x + j;
                if (px >= width)
                {
                    break;
                }
                var wert = source[(py * width) + px];
                var summe = 0;
                var max = wert;
                var min = wert;
                for (var k = 0; k < 2; k++)
                {
                    for (var sign = -1; sign <= 1; sign += 2)
                    {
                        var qy = py + (sign * Richtungen[richtung][k][0]);
                        var qx = px + (sign * Richtungen[richtung][k][1]);
                        if (qx >= x0 && qx < right && qy >= y0 && qy < bottom)
                        {
                            var p = source[(qy * width) + qx];
                            summe += PrimaerGewichte[gewichte][k] * Begrenze(p - wert, primaer, daempfung);
                            max = Math.Max(p, max);
                            min = Math.Min(p, min);
                        }
                        for (var versatz = -2; versatz <= 2; versatz += 4)
                        {
                            var d = (richtung + versatz) & 7;
                            var sy = py + (sign * Richtungen[d][k][0]);
                            var sx = px + (sign * Richtungen[d][k][1]);
                            if (sx >= x0 && sx < right && sy >= y0 && sy < bottom)
                            {
                                var s = source[(sy * width) + sx];
                                summe += SekundaerGewichte[gewichte][k] * Begrenze(s - wert, sekundaer, daempfung);
                                max = Math.Max(s, max);
                                min = Math.Min(s, min);
                            }
                        }
                    }
                }
                target[(py * width) + px] = Math.Clamp(wert + ((8 + summe - (summe < 0 ? 1 : 0)) >> 4), min, max);
            }
        }
    }

    /// <summary><c>constrain</c>: the difference, limited by the strength and damped.</summary>
    private static int Begrenze(int differenz, int schwelle, int daempfung)
    {
        if (schwelle == 0)
        {
            return 0;
        }
        var anpassung = Math.Max(0, daempfung - FloorLog2(schwelle));
        var betrag = Math.Min(Math.Abs(differenz), Math.Max(0, schwelle - (Math.Abs(differenz) >> anpassung)));
        return Math.Sign(differenz) * betrag;
    }

    private static int FloorLog2(long value) => 63 - (int)long.LeadingZeroCount(value);
}

/*
 * Decodes a single image row from run widths instead of fixed module offsets. The boolean path
 * records where the row changes value and looks for a true-valued run that begins three runs of
 * similar width. From the fourth run it tries TryDecodePattern, then TryDecodeUpcE, which read
 * digits from groups of four runs fitted to scaled module patterns. The grayscale path thresholds
 * at the midpoint of the row's range, gets sub-pixel crossings from SubpixelEdges, redraws them at
 * eight samples per pixel and hands the result to the boolean path.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

public static partial class EanRowDecoder
{
    /// <summary>
    /// Run widths in modules per digit, each summing to 7. This array must stay declared above
    /// GPatterns, because static initializers run in textual order and BuildGPatterns reads it.
    /// </summary>
    private static readonly int[][] LPatterns = new int[10][]
    {
        new int[4] { 3, 2, 1, 1 },
        new int[4] { 2, 2, 2, 1 },
        new int[4] { 2, 1, 2, 2 },
        new int[4] { 1, 4, 1, 1 },
        new int[4] { 1, 1, 3, 2 },
        new int[4] { 1, 2, 3, 1 },
        new int[4] { 1, 1, 1, 4 },
        new int[4] { 1, 3, 1, 2 },
        new int[4] { 1, 2, 1, 3 },
        new int[4] { 3, 1, 1, 2 }
    };

    private static readonly int[][] GPatterns = BuildGPatterns();

    private static readonly (int[], int)[] UpcEParities = new(int[], int)[10]
    {
        ((new[] { 0, 0, 0, 0, 0, 0 }, 0)),
        ((new[] { 0, 0, 1, 0, 1, 1 }, 1)),
        ((new[] { 0, 0, 1, 1, 0, 1 }, 2)),
        ((new[] { 0, 0, 1, 1, 1, 0 }, 3)),
        ((new[] { 0, 1, 0, 0, 1, 1 }, 4)),
        ((new[] { 0, 1, 1, 0, 0, 1 }, 5)),
        ((new[] { 0, 1, 1, 1, 0, 0 }, 6)),
        ((new[] { 0, 1, 0, 1, 0, 1 }, 7)),
        ((new[] { 0, 1, 0, 1, 1, 0 }, 8)),
        ((new[] { 0, 1, 1, 0, 1, 0 }, 9))
    };

    public static bool TryDecode(ReadOnlySpan<bool> row, out string? digits)
    {
        return TryDecode(row, out digits, out _, out _);
    }

    /// <summary>
    /// The edge list for the row F,F,T,T,T,F is 0,2,5,6, so the runs are 2, 3 and 1 wide and
    /// runCount is 3. Run k spans edges[k] to edges[k+1].
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<bool> row, out string? digits, out int xStart, out int xEnd)
    {
        digits = null;
        xStart = 0;
        xEnd = 0;
        if (row.Length < 3)
        {
            return false;
        }

        List<int> edges = new List<int> { 0 };
        for (int i = 1; i < row.Length; i++)
        {
            if (row[i] != row[i - 1])
            {
                edges.Add(i);
            }
        }

        edges.Add(row.Length);
        bool startsDark = row[0];
        int runCount = edges.Count - 1;
        for (int j = 0; j + 3 <= runCount; j++)
        {
            // Run j is true-valued when the parity of its index matches row[0]: even runs if the
            // row starts true, odd runs otherwise. Other runs cannot start a guard.
            if (j % 2 == 0 != startsDark)
            {
                continue;
            }

            int width1 = edges[j + 1] - edges[j];
            int width2 = edges[j + 2] - edges[j + 1];
            int width3 = edges[j + 3] - edges[j + 2];
            if (width1 <= 0 || width2 <= 0 || width3 <= 0)
            {
                continue;
            }

            // The three guard runs set the unit width, and each must be within 70% of it. The
            // first candidate, scanning left to right, whose following runs decode wins.
            double unit = (width1 + width2 + width3) / 3.0;
            if (!(unit < 0.5) && !IsOutlier(width1, unit) && !IsOutlier(width2, unit) && !IsOutlier(width3, unit) && Decode(edges, j + 3, runCount, out digits))
            {
                xStart = edges[j];
                // xEnd is estimated, not measured: 67 modules for an 8-digit result, otherwise 95,
                // times the unit, clamped to the row. For example, a guard at 12 with unit 2.0 and
                // 13 digits gives 202.
                int moduleCount = digits!.Length == 8 ? 67 : 95;
                xEnd = Math.Min(row.Length, edges[j] + (int)Math.Round(moduleCount * unit));
                return true;
            }
        }

        return false;
    }

    public static bool TryDecodeSubpixel(ReadOnlySpan<byte> grayRow, out string? digits)
    {
        return TryDecodeSubpixel(grayRow, out digits, out _, out _);
    }

    public static bool TryDecodeSubpixel(ReadOnlySpan<byte> grayRow, out string? digits, out int xStart, out int xEnd)
    {
        digits = null;
        xStart = 0;
        xEnd = 0;
        // Needs at least 8 pixels and a spread of at least 20 grey levels; min 40 and max 200 give
        // a threshold of 120.
        if (grayRow.Length < 8)
        {
            return false;
        }

        byte min = byte.MaxValue;
        byte max = 0;
        foreach (byte value in grayRow)
        {
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        if (max - min < 20)
        {
            return false;
        }

        double threshold = (min + max) / 2.0;
        double[] levels = new double[grayRow.Length];
        for (int j = 0; j < grayRow.Length; j++)
        {
            levels[j] = grayRow[j];
        }

        IReadOnlyList<double> crossings = SubpixelEdges.FindCrossings(levels, threshold);
        if (crossings.Count < 4)
        {
            return false;
        }

        // The reported extent comes from the outermost crossings, not from the inner decoder's
        // positions.
        xStart = Math.Max(0, (int)Math.Floor(crossings[0]));
        xEnd = Math.Min(grayRow.Length - 1, (int)Math.Ceiling(crossings[crossings.Count - 1]));
        double origin = crossings[0];
        // Crossings at 10.25 and 40.75 span 30.5 pixels, giving ceil(244) + 1 = 245 samples; the
        // upper bound caps the allocation.
        int sampleCount = (int)Math.Ceiling((crossings[crossings.Count - 1] - origin) * 8.0) + 1;
        if (sampleCount < 8 || sampleCount > 200000)
        {
            return false;
        }

        bool[] samples = new bool[sampleCount];
        // Each interval between consecutive crossings is filled with one level, alternating from
        // the level of the first pixel. Samples left uncovered stay false.
        bool level = levels[0] >= threshold;
        for (int k = 0; k + 1 < crossings.Count; k++)
        {
            int from = (int)Math.Round((crossings[k] - origin) * 8.0);
            int to = (int)Math.Round((crossings[k + 1] - origin) * 8.0);
            for (int l = from; l < to && l < sampleCount; l++)
            {
                if (l >= 0)
                {
                    samples[l] = level;
                }
            }

            level = !level;
        }

        return TryDecode(samples, out digits);
    }

    /// <summary>
    /// With u = 2.0, widths 1 to 3 pass and 4 is an outlier.
    /// </summary>
    private static bool IsOutlier(int width, double u)
    {
        return Math.Abs(width - u) > u * 0.7;
    }

    /// <summary>
    /// Widths 2,2,5 pass and 2,2,6 fail, since the widest may be at most 2.5 times the narrowest.
    /// </summary>
    private static bool TryUpcEGuard(List<int> edges, int start, int count, int runCount)
    {
        if (start + count > runCount)
        {
            return false;
        }

        int minWidth = int.MaxValue;
        int maxWidth = 0;
        for (int i = 0; i < count; i++)
        {
            int width = edges[start + i + 1] - edges[start + i];
            if (width <= 0)
            {
                return false;
            }

            minWidth = Math.Min(minWidth, width);
            maxWidth = Math.Max(maxWidth, width);
        }

        return maxWidth <= minWidth * 2.5;
    }

    private static bool Decode(List<int> edges, int start, int runCount, out string? digits)
    {
        digits = null;
        string? ean13Digits = TryDecodePattern(edges, start, runCount);
        if (ean13Digits != null)
        {
            digits = ean13Digits;
            return true;
        }

        string? upcEDigits = TryDecodeUpcE(edges, start, runCount);
        if (upcEDigits != null)
        {
            digits = upcEDigits;
            return true;
        }

        return false;
    }

    /// <summary>
    /// From start: four 4-run digits, a 5-run guard, four more digits and a 3-run guard, 40 runs in
    /// all, using LPatterns only. The first seven digits are weighted 3,1,3,…, and the eighth must
    /// equal (10 − sum mod 10) mod 10; for 9,6,3,8,5,0,7 the sum is 86, so it must be 4.
    /// </summary>
    private static string? TryDecodeUpcE(List<int> edges, int start, int runCount)
    {
        int position = start;
        Span<int> span = stackalloc int[8];
        for (int i = 0; i < 4; i++)
        {
            if (!TryDecodeDigit(edges, position, runCount, allowEven: false, out var digit, out var _))
            {
                return null;
            }

            span[i] = digit;
            position += 4;
        }

        if (!TryUpcEGuard(edges, position, 5, runCount))
        {
            return null;
        }

        position += 5;
        for (int j = 0; j < 4; j++)
        {
            if (!TryDecodeDigit(edges, position, runCount, allowEven: false, out var digit, out var _))
            {
                return null;
            }

            span[4 + j] = digit;
            position += 4;
        }

        if (!TryUpcEGuard(edges, position, 3, runCount))
        {
            return null;
        }

        int sum = 0;
        for (int k = 0; k < 7; k++)
        {
            sum += span[k] * ((k % 2 == 0) ? 3 : 1);
        }

        if ((10 - sum % 10) % 10 != span[7])
        {
            return null;
        }

        return DigitsToString(span);
    }

    /// <summary>
    /// Each candidate is scored by MatchError and the lowest score wins. Ties keep the earlier
    /// candidate, so the L form beats the G form of the same digit. A score above 1.5 times the
    /// total width is rejected. Runs 6,4,2,2 fit digit 0 (3,2,1,1 at module width 2) with error 0.
    /// </summary>
    private static bool TryDecodeDigit(List<int> edges, int start, int runCount, bool allowEven, out int digit, out bool isEven)
    {
        digit = 0;
        isEven = false;
        if (start + 4 > runCount)
        {
            return false;
        }

        Span<int> span = stackalloc int[4];
        int total = 0;
        for (int i = 0; i < 4; i++)
        {
            span[i] = edges[start + i + 1] - edges[start + i];
            if (span[i] <= 0)
            {
                return false;
            }

            total += span[i];
        }

        double bestError = double.MaxValue;
        int bestDigit = -1;
        bool bestIsEven = false;
        for (int j = 0; j < 10; j++)
        {
            double oddError = MatchError(span, LPatterns[j], total);
            if (oddError < bestError)
            {
                bestError = oddError;
                bestDigit = j;
                bestIsEven = false;
            }

            if (!allowEven)
            {
                continue;
            }

            double evenError = MatchError(span, GPatterns[j], total);
            if (evenError < bestError)
            {
                bestError = evenError;
                bestDigit = j;
                bestIsEven = true;
            }
        }

        if (bestDigit < 0 || bestError / total > 1.5)
        {
            return false;
        }

        digit = bestDigit;
        isEven = bestIsEven;
        return true;
    }

    /// <summary>
    /// Sums the squared gaps between each run and its pattern width scaled by total/7.
    /// </summary>
    private static double MatchError(ReadOnlySpan<int> run, int[] pattern, int total)
    {
        double moduleWidth = total / 7.0;
        double error = 0.0;
        for (int i = 0; i < 4; i++)
        {
            double diff = run[i] - pattern[i] * moduleWidth;
            error += diff * diff;
        }

        return error;
    }

    /// <summary>
    /// Each entry is the L entry reversed, so 3,2,1,1 becomes 1,1,2,3.
    /// </summary>
    private static int[][] BuildGPatterns()
    {
        int[][] patterns = new int[10][];
        for (int i = 0; i < 10; i++)
        {
            patterns[i] = new int[4]
            {
                LPatterns[i][3],
                LPatterns[i][2],
                LPatterns[i][1],
                LPatterns[i][0]
            };
        }

        return patterns;
    }

    private static string DigitsToString(ReadOnlySpan<int> number)
    {
        Span<char> span = stackalloc char[number.Length];
        for (int i = 0; i < number.Length; i++)
        {
            span[i] = (char)(48 + number[i]);
        }

        return new string(span);
    }
}

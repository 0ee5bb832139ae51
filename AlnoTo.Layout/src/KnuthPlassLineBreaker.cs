/*
 * Splits a sequence of word widths into lines so that the total of per-line demerits is as small
 * as possible. Break runs a dynamic program over word boundaries, and TotalDemerits scores a given
 * split. Both use LineDemerits on prefix sums of the widths, so the two always agree on cost. A
 * line's cost grows with the cube of how far its spaces must stretch or shrink. A line that cannot
 * shrink enough is infeasible.
 */
namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;

public static class KnuthPlassLineBreaker
{
    public const double StretchFactor = 0.5;
    public const double ShrinkFactor = 1.0 / 3.0;

    private const double LineCost = 10.0;
    private const double LargeStretchPenalty = 3000.0;

    public static IReadOnlyList<int> Break(IReadOnlyList<double> wordWidths, double spaceWidth, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(wordWidths);
        if (!double.IsFinite(spaceWidth) || spaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(LayoutStringTable.ji());
        }
        if (!double.IsFinite(lineWidth) || lineWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(LayoutStringTable.Ie());
        }
        int n = wordWidths.Count;
        if (n == 0)
        {
            return Array.Empty<int>();
        }
        // Prefix sums give any line's word total in O(1). Widths that are non-finite or not
        // positive count as 0.
        double[] prefix = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            double width = wordWidths[i];
            prefix[i + 1] = prefix[i] + (double.IsFinite(width) && width > 0 ? width : 0);
        }
        // best[k] — minimal total demerits of breaking the first k words; previous[k] — start of the last line in that breaking.
        double[] best = new double[n + 1];
        int[] previous = new int[n + 1];
        for (int k = 1; k <= n; k++)
        {
            best[k] = double.PositiveInfinity;
            previous[k] = -1;
        }
        // This is an O(n²) search over every possible start of the last line. best[0] stays 0 as
        // the empty prefix. Because single-word lines always have finite demerits, every best[end]
        // becomes finite, so the backtracking below always reaches 0.
        for (int end = 1; end <= n; end++)
        {
            for (int start = 0; start < end; start++)
            {
                if (double.IsPositiveInfinity(best[start]))
                {
                    continue;
                }
                double demerits = LineDemerits(prefix, start, end, spaceWidth, lineWidth, end == n);
                if (double.IsPositiveInfinity(demerits))
                {
                    continue;
                }
                double total = best[start] + demerits;
                // The strict comparison keeps the earliest start on ties, which favours a longer
                // last line.
                if (total < best[end])
                {
                    best[end] = total;
                    previous[end] = start;
                }
            }
        }
        List<int> result = new List<int>();
        // Walks the previous links from n back to 0, recording each line's word count. It then
        // reverses the list into reading order.
        for (int end = n; end > 0; end = previous[end])
        {
            int start = previous[end];
            result.Add(end - start);
        }
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Scores an existing split with the same rules as Break. Only the last entry of wordsPerLine
    /// is treated as the last line, and a single infeasible line makes the total infinite.
    /// </summary>
    public static double TotalDemerits(IReadOnlyList<int> wordsPerLine, IReadOnlyList<double> wordWidths, double spaceWidth, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(wordsPerLine);
        ArgumentNullException.ThrowIfNull(wordWidths);
        int n = wordWidths.Count;
        double[] prefix = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            double width = wordWidths[i];
            prefix[i + 1] = prefix[i] + (double.IsFinite(width) && width > 0 ? width : 0);
        }
        double total = 0;
        int position = 0;
        for (int line = 0; line < wordsPerLine.Count; line++)
        {
            int start = position;
            int end = position + wordsPerLine[line];
            double demerits = LineDemerits(prefix, start, end, spaceWidth, lineWidth, line == wordsPerLine.Count - 1);
            if (double.IsPositiveInfinity(demerits))
            {
                return double.PositiveInfinity;
            }
            total += demerits;
            position = end;
        }
        return total;
    }

    /// <summary>
    /// A line of 30, 40 and 20 with space 10 and lineWidth 120 has natural width 110 and slack 10.
    /// Its maximum stretch is 2*10*0.5=10, so the ratio is 1, the badness is 100 and the demerits
    /// are 110²=12100.
    /// </summary>
    private static double LineDemerits(double[] prefix, int start, int end, double spaceWidth, double lineWidth, bool isLastLine)
    {
        int gaps = end - start - 1;
        double naturalWidth = prefix[end] - prefix[start] + gaps * spaceWidth;
        double slack = lineWidth - naturalWidth;
        double ratio;
        // A single word has no spaces to adjust. It costs 10² if it fits and (10+3000)² if it
        // overflows, but it is never infinite, which keeps Break always solvable.
        if (gaps == 0)
        {
            double extra = naturalWidth > lineWidth ? LargeStretchPenalty : 0;
            return (LineCost + extra) * (LineCost + extra);
        }
        // A last line that fits is never penalised for stretch. It costs only the base 10²=100.
        if (isLastLine && slack >= 0)
        {
            ratio = 0;
        }
        else if (slack >= 0)
        {
            double maxStretch = gaps * spaceWidth * StretchFactor;
            // maxStretch is zero only if spaceWidth is zero, which Break rejects but TotalDemerits
            // does not. Then only an exact fit is feasible.
            ratio = maxStretch > 0 ? slack / maxStretch : slack == 0 ? 0 : double.PositiveInfinity;
        }
        else
        {
            double maxShrink = gaps * spaceWidth * ShrinkFactor;
            ratio = maxShrink > 0 ? slack / maxShrink : double.NegativeInfinity;
            // Spaces may shrink by at most a third of their width. For example, slack -5 with two
            // 10-wide gaps gives a ratio of -0.75, which is allowed, while slack -7 gives about
            // -1.05 and is rejected.
            if (ratio < -1)
            {
                return double.PositiveInfinity;
            }
        }
        if (!double.IsFinite(ratio))
        {
            return double.PositiveInfinity;
        }
        // The badness is 100·|r|³, with the sign removed, so stretch and shrink of equal size cost
        // the same.
        double badness = 100 * Math.Abs(ratio) * ratio * ratio;
        return (LineCost + badness) * (LineCost + badness);
    }
}

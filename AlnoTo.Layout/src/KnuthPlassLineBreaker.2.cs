namespace AlnoTo.Layout;

/// <summary>
/// SPEC §2.4 — Knuth–Plass optimal line breaking: dynamic programming over the break positions
/// that minimises the summed line demerits.
/// </summary>
/// <remarks>
/// A line’s demerit is (LinePenalty + 100·∣ratio∣³)², where ratio is the free space divided by the stretch
/// limit (spaces · spaceWidth · <see cref="StretchFactor"/>) or, for an overfull line, by the shrink limit
/// (spaces · spaceWidth · <see cref="ShrinkFactor"/>); shrinking past the limit is inadmissible (+∞).
/// The last line is exempt from badness while it fits. A single word alone on a line costs
/// (LinePenalty + ForcedPenalty)² when it overflows the column or leaves a gap before the last line,
/// and LinePenalty² otherwise.
/// Ties resolve to the first predecessor encountered (strict <c>&lt;</c>). Spaces between words stay fixed.
/// </remarks>
public static class KnuthPlassLineBreaker
{
    /// <summary>The column-width maximum stretch: a line widens by at most 50 % of its spaces.</summary>
    public const double StretchFactor = 0.5;

    /// <summary>The column-width maximum shrink: a line narrows by at most a third of its spaces.</summary>
    public const double ShrinkFactor = 1.0 / 3.0;

    /// <summary>
    /// Every line pays this, so fewer lines are preferred. Even an exact fit costs 10² = 100.
    /// </summary>
    private const double LinePenalty = 10d;

    /// <summary>
    /// An overflowing lone word costs (10 + 3000)² = 9,060,100. It is admissible, but it is chosen
    /// only when every other split is worse.
    /// </summary>
    private const double ForcedPenalty = 3000d;

    /// <summary>Finds the word counts per line minimising the total line demerits.</summary>
    /// <param name="wordWidths">Word widths at the primary advance; widths that are not finite and positive count as zero.</param>
    /// <param name="spaceWidth">The space width at the primary advance (positive, fixed).</param>
    /// <param name="lineWidth">The column width (positive).</param>
    /// <returns>The word counts per line in reading order; empty for an empty paragraph.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="spaceWidth"/> or <paramref name="lineWidth"/> is not a positive finite number.</exception>
    /// <example><code>IReadOnlyList&lt;int&gt; lines = KnuthPlassLineBreaker.Break(new[] { 30d, 40d, 50d }, 10, 100);</code></example>
    public static IReadOnlyList<int> Break(IReadOnlyList<double> wordWidths, double spaceWidth, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(wordWidths);

        if (!double.IsFinite(spaceWidth) || spaceWidth <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(spaceWidth));
        }

        if (!double.IsFinite(lineWidth) || lineWidth <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(lineWidth));
        }

        int n = wordWidths.Count;
        if (n == 0)
        {
            return [];
        }

        double[] prefix = new double[n + 1];
        for (int index = 0; index < n; index++)
        {
            double width = wordWidths[index];
            // prefix[k] is the width of the first k words, so words start..end-1 measure
            // prefix[end] − prefix[start].
            prefix[index + 1] = prefix[index] + ((double.IsFinite(width) && width > 0d) ? width : 0d);
        }

        // best[0] stays 0 as the empty start state. Every other position starts unreachable with
        // no predecessor.
        double[] best = new double[n + 1];
        int[] previous = new int[n + 1];
        for (int index = 1; index <= n; index++)
        {
            best[index] = double.PositiveInfinity;
            previous[index] = -1;
        }

        for (int position = 1; position <= n; position++)
        {
            // All O(n²) line spans are tried. A one-word span is never +∞, so every position gets
            // a finite best and a predecessor.
            for (int lastWord = 0; lastWord < position; lastWord++)
            {
                if (double.IsPositiveInfinity(best[lastWord]))
                {
                    continue;
                }

                // The last-line exemption applies only to a line ending at the final word.
                double demerits = LineDemerits(prefix, lastWord, position, spaceWidth, lineWidth, position == n);
                if (double.IsPositiveInfinity(demerits))
                {
                    continue;
                }

                double candidate = best[lastWord] + demerits;
                // The strict comparison keeps the smallest lastWord on ties, which is the longest
                // line ending here.
                if (candidate < best[position])
                {
                    best[position] = candidate;
                    previous[position] = lastWord;
                }
            }
        }

        List<int> result = [];
        // This walks the predecessors back from the end. Each step yields one line's word count,
        // collected last line first.
        for (int position = n; position > 0;)
        {
            int start = previous[position];
            result.Add(position - start);
            position = start;
        }

        result.Reverse();
        return result;
    }

    /// <summary>Sums the line demerits of a given split of the words into lines.</summary>
    /// <param name="wordsPerLine">Word counts per line in reading order, summing to <c>wordWidths.Count</c>.</param>
    /// <param name="wordWidths">Word widths at the primary advance; widths that are not finite and positive count as zero.</param>
    /// <param name="spaceWidth">The space width at the primary advance (positive, fixed).</param>
    /// <param name="lineWidth">The column width (positive).</param>
    /// <returns>The accumulated demerits of those lines, the last exempt from badness like in <see cref="Break"/>; +∞ if a line is inadmissible.</returns>
    public static double TotalDemerits(IReadOnlyList<int> wordsPerLine, IReadOnlyList<double> wordWidths, double spaceWidth, double lineWidth)
    {
        ArgumentNullException.ThrowIfNull(wordsPerLine);
        ArgumentNullException.ThrowIfNull(wordWidths);

        int n = wordWidths.Count;
        double[] prefix = new double[n + 1];
        for (int index = 0; index < n; index++)
        {
            double width = wordWidths[index];
            prefix[index + 1] = prefix[index] + ((double.IsFinite(width) && width > 0d) ? width : 0d);
        }

        double total = 0d;
        int start = 0;
        for (int index = 0; index < wordsPerLine.Count; index++)
        {
            // The counts are taken as given, so they must sum to wordWidths.Count.
            int end = start + wordsPerLine[index];
            double demerits = LineDemerits(prefix, start, end, spaceWidth, lineWidth, index == wordsPerLine.Count - 1);
            if (double.IsPositiveInfinity(demerits))
            {
                return double.PositiveInfinity;
            }

            total += demerits;
            start = end;
        }

        return total;
    }

    private static double LineDemerits(double[] prefix, int start, int end, double spaceWidth, double lineWidth, bool isLast)
    {
        // n words on a line have n − 1 stretchable spaces.
        int spaces = end - start - 1;
        double textWidth = prefix[end] - prefix[start] + (spaces * spaceWidth);
        double remaining = lineWidth - textWidth;
        double ratio;

        // With no spaces there is nothing to stretch. A lone word costs only 10² = 100 where it
        // fits as the last line or fills the column exactly.
        if (spaces == 0)
        {
            // A single word on a line: overflowing the column, or leaving a gap that no space can
            // stretch over before the last line, costs like a forced break.
            double penalty = textWidth > lineWidth || (!isLast && remaining > 0d) ? ForcedPenalty : 0d;
            return (LinePenalty + penalty) * (LinePenalty + penalty);
        }

        // A fitting last line costs only 10² = 100. An overfull last line is still judged by the
        // shrink limit.
        if (isLast && remaining >= 0d)
        {
            ratio = 0d;
        }
        else if (remaining >= 0d)
        {
            double limit = spaces * spaceWidth * StretchFactor;
            // For words 40 and 45, space 10 and column 97, the free space is 2 and the limit is 5.
            // That gives ratio 0.4 and demerits (10 + 6.4)² = 268.96.
            ratio = limit > 0d ? remaining / limit : (remaining == 0d ? 0d : double.PositiveInfinity);
        }
        else
        {
            double limit = spaces * spaceWidth * ShrinkFactor;
            ratio = limit > 0d ? remaining / limit : double.NegativeInfinity;
            if (ratio < -1d)
            {
                return double.PositiveInfinity; // shrink beyond the limit is inadmissible
            }
        }

        if (!double.IsFinite(ratio))
        {
            return double.PositiveInfinity;
        }

        // |r|·r·r equals |r|³, so shrink and stretch both add positive badness.
        double cubed = 100d * Math.Abs(ratio) * ratio * ratio;
        double badness = LinePenalty + cubed;
        return badness * badness;
    }
}

/*
 * Decodes an Interleaved 2 of 5 module array by run-length encoding it, checking that the first
 * four runs are narrow, then sorting each bar and space run into wide or narrow. Each group of
 * five bar runs or five space runs is looked up in a ten-row digit table. TryDecode builds the
 * runs and calls MatchPattern once per group; the two share only the read-only table.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Decodes an Interleaved 2 of 5 module pattern back to its digit string, assuming
/// the input starts with the MH10.8.2 narrow bar/space alternating start pattern.
/// </summary>
public static class ItfReader
{
    private static readonly bool[][] Patterns = new[]
    {
        new[] { false, false, true, true, false },
        new[] { true, false, false, false, true },
        new[] { false, true, false, false, true },
        new[] { true, true, false, false, false },
        new[] { false, false, true, false, true },
        new[] { true, false, true, false, false },
        new[] { false, true, true, false, false },
        new[] { false, false, false, true, true },
        new[] { true, false, false, true, false },
        new[] { false, true, false, true, false },
    };

    /// <summary>Decodes a modules run-length, returning the digit string on success.</summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string digits)
    {
        digits = null!;
        if (modules is null || modules.Count == 0 || !modules[0])
            return false;

        var runs = CharsetSupport.RunLengthEncoder.Encode(modules);
        // The run count is 4 start runs plus 10 per digit pair plus 3 stop runs, so one pair gives
        // 17 runs, two give 27.
        if ((runs.Count - 7) % 10 != 0 || runs.Count < 17)
            return false;

        int narrow = runs.Min();
        // The shortest run is taken as the narrow width, and wider than 1.5 times it counts as
        // wide; with narrow 1, integer division gives 1, so runs of 2 or 3 are wide.
        bool WideAt(int idx) => runs[idx] > narrow * 3 / 2;

        // Require the narrow MH10.8.2 start pattern.
        for (int i = 0; i < 4; i++)
        {
            if (WideAt(i)) return false;
        }

        int pairs = (runs.Count - 7) / 10;
        var sb = new System.Text.StringBuilder();
        for (int p = 0; p < pairs; p++)
        {
            // Pair p's ten runs follow the four start runs and alternate bar and space, so even
            // offsets encode the first digit and odd offsets the second.
            int offset = 4 + p * 10;
            var bar = new bool[5];
            var space = new bool[5];
            for (int k = 0; k < 5; k++)
            {
                bar[k] = WideAt(offset + k * 2);
                space[k] = WideAt(offset + k * 2 + 1);
            }
            int barDigit = MatchPattern(bar);
            int spaceDigit = MatchPattern(space);
            if (barDigit < 0 || spaceDigit < 0)
                return false;
            sb.Append((char)('0' + barDigit));
            sb.Append((char)('0' + spaceDigit));
        }
        digits = sb.ToString();
        return true;
    }

    /// <summary>
    /// Returns the first table row equal to the candidate, or -1 if no row matches.
    /// </summary>
    private static int MatchPattern(bool[] candidate)
    {
        for (int d = 0; d < Patterns.Length; d++)
        {
            bool match = true;
            for (int i = 0; i < 5; i++)
            {
                if (Patterns[d][i] != candidate[i])
                {
                    match = false;
                    break;
                }
            }
            if (match)
                return d;
        }
        return -1;
    }

}

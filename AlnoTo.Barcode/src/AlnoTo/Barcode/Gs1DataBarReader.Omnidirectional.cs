using CharsetSupport;

namespace AlnoTo.Barcode;

public static class Gs1DataBarReader
{
    /// <summary>
    /// Decodes a GS1 DataBar Omnidirectional symbol from its 96-module sequence
    /// and returns the 14-digit GTIN.
    /// </summary>
    public static bool TryDecodeOmnidirectional(IReadOnlyList<bool> modules, out string? gtin14)
    {
        gtin14 = null;
        if (modules is null || modules.Count != 96)
        {
            return false;
        }

        // Exactly 46 runs are required, because the decoder reads fixed run positions up to index
        // 43; any other count is rejected before indexing.
        List<int> runs = RunLengthEncoder.Encode(modules);
        if (runs.Count != 46)
        {
            return false;
        }

        return DecodeOmnidirectionalRuns(runs, out gtin14);
    }

    /// <summary>
    /// Decodes a GS1 DataBar Stacked Omnidirectional symbol from its bool matrix
    /// (50 columns, 5 or 13 rows). The runs of the first and the last row are
    /// joined into the 46-run sequence of the linear symbol and decoded like
    /// <see cref="TryDecodeOmnidirectional"/>.
    /// </summary>
    public static bool TryDecodeStacked(bool[,] matrix, out string? gtin14)
    {
        gtin14 = null;
        if (matrix is null || matrix.GetLength(1) != 50)
        {
            return false;
        }

        int rows = matrix.GetLength(0);
        int firstRowIndex;
        int lastRowIndex;
        // Only the first and last rows are read, so the rows between them never affect the result.
        if (rows == 13) { firstRowIndex = 0; lastRowIndex = 12; }
        else if (rows == 5) { firstRowIndex = 0; lastRowIndex = 4; }
        else { return false; }

        var firstRow = GetRow(matrix, firstRowIndex);
        var lastRow = GetRow(matrix, lastRowIndex);

        List<int> firstRuns = RunLengthEncoder.Encode(firstRow);
        List<int> lastRuns = RunLengthEncoder.Encode(lastRow);
        // The last row needs at least 25 runs because runs 2 through 24 are copied from it. Extra
        // runs in either row are ignored.
        if (firstRuns.Count < 23 || lastRuns.Count < 25)
        {
            return false;
        }

        // First 23 runs of the first row, then 23 runs of the last row starting at run 2.
        var pseudoRuns = new List<int>(46);
        for (int i = 0; i < 23; i++)
        {
            pseudoRuns.Add(firstRuns[i]);
        }

        for (int i = 0; i < 23; i++)
        {
            // Skips the last row's first two runs, so runs 2..24 fill positions 23..45.
            pseudoRuns.Add(lastRuns[i + 2]);
        }

        return DecodeOmnidirectionalRuns(pseudoRuns, out gtin14);
    }

    private static bool[] GetRow(bool[,] matrix, int row)
    {
        int cols = matrix.GetLength(1);
        bool[] row0 = new bool[cols];
        for (int c = 0; c < cols; c++)
        {
            row0[c] = matrix[row, c];
        }

        return row0;
    }

    private static bool DecodeOmnidirectionalRuns(IReadOnlyList<int> runs, out string? gtin14)
    {
        gtin14 = null;

        int[][] groupRuns = new int[4][];
        // The runs are laid out as group 0 at 2..9, the left inner pattern at 10..14, group 1 at
        // 15..22, group 3 at 23..30, the right inner pattern at 31..35 and group 2 at 36..43. Runs
        // 0, 1, 44 and 45 are never read.
        groupRuns[0] = ReadRun(runs,  2, 8, reverse: false);
        groupRuns[1] = ReadRun(runs, 15, 8, reverse: true);
        groupRuns[2] = ReadRun(runs, 36, 8, reverse: true);
        groupRuns[3] = ReadRun(runs, 23, 8, reverse: false);

        int[] innerLeftRead  = ReadRun(runs, 10, 5, reverse: false);
        int[] innerRightRead = ReadRun(runs, 31, 5, reverse: true);

        // Returns -1 when no table row matches, which rejects the symbol.
        int innerLeftPattern  = PatternIndex(innerLeftRead);
        int innerRightPattern = PatternIndex(innerRightRead);
        if (innerLeftPattern < 0 || innerRightPattern < 0)
        {
            return false;
        }

        // Even group indices are decoded as left-finder characters, odd ones as right-finder characters.
        var finderComb = new int[4];
        for (int i = 0; i < 4; i++)
        {
            bool isLeftFinder = (i & 1) == 0; // q1, q3 are left finder; q2, q4 right finder.
            if (!TryDecodeGroup(groupRuns[i], isLeftFinder, out finderComb[i]))
            {
                return false;
            }
        }

        // The checksum weights every run of all four groups, not only the bars.
        int sum = 0;
        for (int i = 0; i < 4; i++)
        {
            for (int k = 0; k < 8; k++)
            {
                sum += Gs1DataBar.OmnidirectionalWeights[i][k] * groupRuns[i][k];
            }
        }

        // The reduced sum is 0..78. The two bumps make it 0..80, never 8 or 72. The first bump
        // must run before the second test. For example, raw 70 becomes 71 (7, 8), and raw 71
        // becomes 72 and then 73 (8, 1).
        sum %= 79;
        if (sum >= 8)
        {
            sum++;
        }

        if (sum >= 72)
        {
            sum++;
        }

        int modValue     = sum / 9;
        int modValueNine = sum % 9;

        if (innerLeftPattern != modValue || innerRightPattern != modValueNine)
        {
            return false;
        }

        // For example, combinations {0, 1, 0, 2} give value 1 and value2 2, so fullValue is
        // 4537079 and the text is "0000004537079".
        long value = finderComb[0] * 1597L + finderComb[1];
        ulong value2 = (ulong)finderComb[2] * 1597ul + (ulong)finderComb[3];
        ulong fullValue = (ulong)(value * 4537077L) + value2;
        string gs1Text = fullValue.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(13, '0');
        // PadLeft never truncates, so a value longer than 13 digits ends up here and is rejected.
        if (gs1Text.Length != 13)
        {
            return false;
        }

        // The computed check digit makes the 14th digit; no check digit is read from the symbol.
        char check = EanUpc.CalculateCheckDigit(gs1Text);
        gtin14 = gs1Text + check;
        return true;
    }

    /// <summary>
    /// Decodes a GS1 DataBar Limited symbol from its 79-module sequence
    /// and returns the 14-digit GTIN.
    /// </summary>
    public static bool TryDecodeLimited(IReadOnlyList<bool> modules, out string? gtin14)
    {
        gtin14 = null;
        if (modules is null || modules.Count != 79)
        {
            return false;
        }

        List<int> runs = RunLengthEncoder.Encode(modules);
        // The decoder reads fixed positions up to run 43: left 2..15, check 16..29, inner 30..43.
        // Runs 44..46 are not read.
        if (runs.Count != 47)
        {
            return false;
        }

        var groupLeftRuns  = ReadRun(runs,  2, 14, reverse: false);
        var groupRightRuns = ReadRun(runs, 16, 14, reverse: false);
        var innerRuns      = ReadRun(runs, 30, 14, reverse: false);

        int innerChecksum = 0;
        for (int i = 0; i < 14; i++)
        {
            innerChecksum += Gs1DataBar.LimitedChecksumWeights[0][i] * groupLeftRuns[i]
                           + Gs1DataBar.LimitedChecksumWeights[1][i] * innerRuns[i];
        }

        // The result 0..88 selects a row of the combined-weights table. The middle 14 runs must
        // equal that row exactly.
        innerChecksum %= 89;
        int[] expected = Gs1DataBar.LimitedCombinedWeights[innerChecksum];
        for (int i = 0; i < 14; i++)
        {
            if (groupRightRuns[i] != expected[i])
            {
                return false;
            }
        }

        if (!TryDecodePattern(groupLeftRuns, out int leftComb)
            || !TryDecodePattern(innerRuns, out int rightComb))
        {
            return false;
        }

        // For example, leftComb 3 and rightComb 5 give 6040718, which pads to "0000006040718".
        ulong fullValue = (ulong)leftComb * 2013571ul + (ulong)rightComb;
        string gs1Text = fullValue.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(13, '0');
        if (gs1Text.Length != 13)
        {
            return false;
        }

        char check = EanUpc.CalculateCheckDigit(gs1Text);
        gtin14 = gs1Text + check;
        return true;
    }

    /// <summary>
    /// Reconstructs a GS1 DataBar Limited data character from its 7 bar widths
    /// and 7 space widths. Returns <c>false</c> when the total bar width matches
    /// no known character type.
    /// </summary>
    private static bool TryDecodePattern(int[] runs, out int comb)
    {
        comb = 0;
        var widths = new int[7];
        var spaces = new int[7];
        for (int i = 0; i < 7; i++)
        {
            // Runs alternate starting with a bar, so even indices are bars and odd indices are
            // spaces.
            widths[i] = runs[2 * i];
            spaces[i] = runs[2 * i + 1];
        }

        int totalWidth = 0;
        foreach (int w in widths)
        {
            totalWidth += w;
        }

        int typeIndex = -1;
        // The first table entry whose width equals the bar total decides the character type.
        for (int i = 0; i < Gs1DataBar.LimitedDataCharWidths.Length; i++)
        {
            if (Gs1DataBar.LimitedDataCharWidths[i] == totalWidth)
            {
                typeIndex = i;
                break;
            }
        }

        if (typeIndex < 0)
        {
            return false;
        }

        int charEvens = Gs1DataBar.LimitedDataCharEvens[typeIndex];
        int vBar = Gs1DataBar.CombinationsHybrid(widths, charEvens, even: false);
        // Spaces share the remaining 9 - charEvens of the per-character total.
        int vSpace = Gs1DataBar.CombinationsHybrid(spaces, 9 - charEvens, even: true);
        comb = vBar * Gs1DataBar.LimitedDataCharMods[typeIndex]
             + vSpace
             + Gs1DataBar.LimitedDataCharVals[typeIndex];
        return true;
    }

    /// <summary>
    /// Decodes a GS1 DataBar Omnidirectional / Stacked group character from
    /// its 8 runs. The group whose element width matches the bar widths
    /// determines the width partition, the multiplicand and the offset.
    /// </summary>
    /// <param name="isLeftFinder">
    /// <c>true</c> for q1/q3, which are searched in groups 0..4;
    /// <c>false</c> for q2/q4, which are searched in groups 5..8.
    /// </param>
    private static bool TryDecodeGroup(int[] runs, bool isLeftFinder, out int comb)
    {
        comb = 0;
        var widths = new int[]{ runs[0], runs[2], runs[4], runs[6] };   // 4 bar widths
        var spaces = new int[]{ runs[1], runs[3], runs[5], runs[7] };   // 4 space widths

        int elements = widths[0] + widths[1] + widths[2] + widths[3];

        int groupIndex = -1;
        // Left characters search tables 0..4 and right characters 5..8. The first match wins.
        int scanFrom = isLeftFinder ? 0 : 5;
        int scanTo = isLeftFinder ? 5 : 9;
        for (int i = scanFrom; i < scanTo; i++)
        {
            if (Gs1DataBar.OmnidirectionalElementWidths[i] == elements)
            {
                groupIndex = i;
                break;
            }
        }

        if (groupIndex < 0)
        {
            return false;
        }

        int modules = Gs1DataBar.OmnidirectionalWidthModules[groupIndex];

        int vBar = Gs1DataBar.CombinationsHybrid(widths, modules, even: !isLeftFinder);
        int vSpace = Gs1DataBar.CombinationsHybrid(spaces, 9 - modules, even: isLeftFinder);
        // For right characters the roles swap: the space value takes the multiplicand and the bar
        // value is added.
        comb = isLeftFinder
            ? vBar * Gs1DataBar.OmnidirectionalMultiplicand[groupIndex] + vSpace
            : vSpace * Gs1DataBar.OmnidirectionalMultiplicand[groupIndex] + vBar;
        comb += Gs1DataBar.OmnidirectionalOffset[groupIndex];
        return true;
    }

    private static int PatternIndex(int[] nine)
    {
        // Only the first five entries are compared. The first matching row index is returned, or
        // -1 if none matches.
        for (int r = 0; r < Gs1DataBar.InnerChecksumPatterns.Length; r++)
        {
            int[] pattern = Gs1DataBar.InnerChecksumPatterns[r];
            if (pattern[0] == nine[0]
                && pattern[1] == nine[1]
                && pattern[2] == nine[2]
                && pattern[3] == nine[3]
                && pattern[4] == nine[4])
            {
                return r;
            }
        }

        return -1;
    }

    private static int[] ReadRun(IReadOnlyList<int> runs, int start, int count, bool reverse)
    {
        var result = new int[count];
        for (int i = 0; i < count; i++)
        {
            // In reverse, index 0 takes the last run, e.g. start 15 and count 8 read runs 22, 21,
            // ..., 15. Callers check the run count first so every index stays in range.
            result[i] = reverse ? runs[start + count - 1 - i] : runs[start + i];
        }

        return result;
    }
}

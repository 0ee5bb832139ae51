/*
 * Decodes GS1 DataBar Omnidirectional, Stacked and Limited symbols into a 14-digit GTIN by turning
 * modules into a list of element widths and then reading fixed positions in that list. The
 * omnidirectional and stacked entry points both build one 46-width list and pass it to
 * DecodeOmniFromWidths, so the stacked path only has to join its top and bottom rows. Data
 * characters are checked against finder patterns chosen by a weighted checksum before the
 * character values are combined into 13 digits. The check digit comes from
 * EanUpc.CalculateCheckDigit.
 */
using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>Dekodiert GS1 DataBar Omnidirectional, Stacked und Limited (ISO 24724) aus Modulfolgen bzw. Modulmatrizen.</summary>
public static class Gs1DataBarReader
{
    /// <summary>Versucht eine isolierte 96-Modul Omnidirectional-Modulfolge.</summary>
    public static bool TryDecodeOmnidirectional(System.Collections.Generic.IReadOnlyList<bool> modules, out string gtin14)
    {
        gtin14 = null;
        if (modules == null || modules.Count != 96) { return false; }
        // The list of runs must contain exactly 46 widths for the fixed slice positions in
        // DecodeOmniFromWidths to line up.
        System.Collections.Generic.List<int> widths = Barcode1DUtil.RunLengths(modules);
        if (widths.Count != 46) { return false; }
        return DecodeOmniFromWidths(widths, out gtin14);
    }

    /// <summary>Versucht eine 50 Module breite DataBar-Stacked-Matrix (13 oder 5 Zeilen).</summary>
    public static bool TryDecodeStacked(bool[,] matrix, out string gtin14)
    {
        gtin14 = null;
        if (matrix == null || matrix.GetLength(1) != 50) { return false; }
        // Only the first and last rows are read, so the rows in between have no effect on the
        // result.
        int rows = matrix.GetLength(0);
        int topRow;
        int bottomRow;
        if (rows == 13) { topRow = 0; bottomRow = 12; }
        else if (rows == 5) { topRow = 0; bottomRow = 4; }
        else { return false; }
        bool[] topModules = Row(matrix, topRow);
        bool[] bottomModules = Row(matrix, bottomRow);
        System.Collections.Generic.List<int> top = Barcode1DUtil.RunLengths(topModules);
        System.Collections.Generic.List<int> bottom = Barcode1DUtil.RunLengths(bottomModules);
        // Bottom needs 25 runs because its first two runs are skipped and the next 23 are used.
        if (top.Count < 23 || bottom.Count < 25) { return false; }
        System.Collections.Generic.List<int> widths = new(46);
        for (int i = 0; i < 23; i++) { widths.Add(top[i]); }
        // This joins the rows into one list: indices 0 to 22 come from the top row and 23 to 45
        // come from bottom runs 2 to 24, which matches the single-row layout.
        for (int i = 0; i < 23; i++) { widths.Add(bottom[i + 2]); }
        return DecodeOmniFromWidths(widths, out gtin14);
    }

    /// <summary>
    /// Copies row r of the matrix into a new array so that RunLengths can read it like a single-row
    /// module sequence.
    /// </summary>
    private static bool[] Row(bool[,] matrix, int r)
    {
        int cols = matrix.GetLength(1);
        bool[] row = new bool[cols];
        for (int c = 0; c < cols; c++) { row[c] = matrix[r, c]; }
        return row;
    }

    private static bool DecodeOmniFromWidths(System.Collections.Generic.IReadOnlyList<int> w, out string gtin14)
    {
        gtin14 = null;
        // Widths 0, 1, 44 and 45 are never read. The right, inner and right finder slices are
        // reversed, so their characters are read from the opposite end.
        int[] left = Slice(w, 2, 8, false);
        int[] right = Slice(w, 15, 8, true);
        int[] inner = Slice(w, 36, 8, true);
        int[] outer = Slice(w, 23, 8, false);
        int[] left5 = Slice(w, 10, 5, false);
        int[] right5 = Slice(w, 31, 5, true);
        int finderLeft = FindFinder(left5);
        int finderRight = FindFinder(right5);
        if (finderLeft < 0 || finderRight < 0) { return false; }
        int[] v = new int[4];
        if (!DecodeDataCharacter(left, true, out v[0])) { return false; }
        if (!DecodeDataCharacter(right, false, out v[1])) { return false; }
        if (!DecodeDataCharacter(inner, true, out v[2])) { return false; }
        if (!DecodeDataCharacter(outer, false, out v[3])) { return false; }
        int checksum = 0;
        for (int c = 0; c < 4; c++)
        {
            for (int i = 0; i < 8; i++)
            {
                // Every character adds its eight widths, each multiplied by its own weight row c,
                // in the same order in which the width was passed to DecodeDataCharacter.
                checksum += Gs1DataBar.ChecksumWeight[c][i] * (c == 0 ? left[i] : c == 1 ? right[i] : c == 2 ? inner[i] : outer[i]);
            }
        }
        checksum %= 79;
        // The two increments turn the remainder 0 to 78 into a value from 0 to 80 that skips two
        // values. For example, 8 becomes 9, giving finders 1 and 0, and 71 becomes 73, giving
        // finders 8 and 1.
        if (checksum >= 8) { checksum++; }
        if (checksum >= 72) { checksum++; }
        if (finderLeft != checksum / 9 || finderRight != checksum % 9) { return false; }
        long value = v[0] * 1597L + v[1];
        ulong value2 = (ulong)v[2] * 1597UL + (ulong)v[3];
        // The left pair value times 4537077 plus the right pair value forms the 13-digit payload.
        ulong full = (ulong)value * 4537077UL + value2;
        string digits = full.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(13, '0');
        // PadLeft never shortens a string, so a value with more than 13 digits ends up here and is
        // rejected.
        if (digits.Length != 13) { return false; }
        gtin14 = digits + EanUpc.CalculateCheckDigit(digits);
        return true;
    }


        /// <summary>Versucht eine isolierte 79-Modul Limited-Modulfolge.</summary>
    public static bool TryDecodeLimited(System.Collections.Generic.IReadOnlyList<bool> modules, out string gtin14)
    {
        gtin14 = null;
        if (modules == null || modules.Count != 79) { return false; }
        System.Collections.Generic.List<int> widths = Barcode1DUtil.RunLengths(modules);
        if (widths.Count != 47) { return false; }

        // Widths 0, 1 and 44 to 46 are ignored. Unlike the omnidirectional slices, none of these
        // slices is reversed.
        int[] left = Slice(widths, 2, 14, false);
        int[] center = Slice(widths, 16, 14, false);
        int[] right = Slice(widths, 30, 14, false);

        int checksum = 0;
        for (int i = 0; i < 14; i++)
        {
            checksum += Gs1DataBar.LimitedChecksumWeight[0][i] * left[i] + Gs1DataBar.LimitedChecksumWeight[1][i] * right[i];
        }
        // The remainder from 0 to 88 picks the single 14-width center pattern that must match
        // exactly, which validates both outer characters at once.
        checksum %= 89;
        int[] center2 = Gs1DataBar.LimitedFinderPattern[checksum];
        for (int i = 0; i < 14; i++)
        {
            if (center[i] != center2[i]) { return false; }
        }

        if (!DecodeLimitedPair(left, out int leftValue)) { return false; }
        if (!DecodeLimitedPair(right, out int rightValue)) { return false; }
        // The left value times 2013571 plus the right value, for example 1 and 5, gives 2013576,
        // which is padded to 0000002013576.
        ulong value = (ulong)leftValue * 2013571UL + (ulong)rightValue;
        string digits = value.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(13, '0');
        if (digits.Length != 13) { return false; }
        gtin14 = digits + EanUpc.CalculateCheckDigit(digits);
        return true;
    }

    private static bool DecodeLimitedPair(int[] widths14, out int value)
    {
        value = 0;
        int[] even = new int[7];
        int[] odd = new int[7];
        // Even positions 0, 2 to 12 and odd positions 1, 3 to 13 are split, and only the sum of
        // the even widths chooses the group.
        for (int i = 0; i < 7; i++) { even[i] = widths14[2 * i]; odd[i] = widths14[2 * i + 1]; }
        int total = 0;
        foreach (int width in even) { total += width; }
        int matchedModule = -1;
        for (int module = 0; module < Gs1DataBar.LimitedModules.Length; module++)
        {
            if (Gs1DataBar.LimitedModules[module] == total) { matchedModule = module; break; }
        }
        if (matchedModule < 0) { return false; }
        int matchedWidest = Gs1DataBar.LimitedWidest[matchedModule];
        // The odd group is read with 9 minus the widest value taken from the same group index.
        int vEven = Gs1DataBar.GetRssValue(even, matchedWidest, false);
        int vOdd = Gs1DataBar.GetRssValue(odd, 9 - matchedWidest, true);
        value = vEven * Gs1DataBar.LimitedTEven[matchedModule] + vOdd + Gs1DataBar.LimitedGSum[matchedModule];
        return true;
    }

    private static bool DecodeDataCharacter(int[] widths8, bool outside, out int value)
    {
        value = 0;
        int[] w = [widths8[0], widths8[2], widths8[4], widths8[6]];
        int[] u = [widths8[1], widths8[3], widths8[5], widths8[7]];
        int total = w[0] + w[1] + w[2] + w[3];
        int matchedModule = -1;
        // Outside characters search group indices 0 to 4 and inside characters search 5 to 8. A
        // sum that is not in the searched range makes the decode fail.
        for (int module = outside ? 0 : 5, end = outside ? 5 : 9; module < end; module++)
        {
            if (Gs1DataBar.Modules[module] == total) { matchedModule = module; break; }
        }
        if (matchedModule < 0) { return false; }
        int matchedWidest = Gs1DataBar.Widest[matchedModule];
        bool evenElementsAreBars = !outside;
        int vEven = Gs1DataBar.GetRssValue(w, matchedWidest, evenElementsAreBars);
        int vOdd = Gs1DataBar.GetRssValue(u, 9 - matchedWidest, !evenElementsAreBars);
        // For outside characters the even value is the high part. For inside characters the odd
        // and even values swap roles.
        int value2 = outside ? vEven * Gs1DataBar.TEvenOdd[matchedModule] + vOdd : vOdd * Gs1DataBar.TEvenOdd[matchedModule] + vEven;
        value = value2 + Gs1DataBar.GSum[matchedModule];
        return true;
    }

    /// <summary>
    /// Returns the index of the first finder pattern whose five widths match exactly, or -1 if none
    /// matches. DecodeOmniFromWidths compares this index with the checksum.
    /// </summary>
    private static int FindFinder(int[] pattern5)
    {
        for (int pattern = 0; pattern < Gs1DataBar.FinderPattern.Length; pattern++)
        {
            int[] fp = Gs1DataBar.FinderPattern[pattern];
            if (fp[0] == pattern5[0] && fp[1] == pattern5[1] && fp[2] == pattern5[2] && fp[3] == pattern5[3] && fp[4] == pattern5[4]) { return pattern; }
        }
        return -1;
    }

    private static int[] Slice(System.Collections.Generic.IReadOnlyList<int> widths, int start, int count, bool reverse)
    {
        int[] values = new int[count];
        // When reversed, the slice is read backwards. For example, start 15 with count 8 gives
        // values[0] = widths[22] and values[7] = widths[15].
        for (int i = 0; i < count; i++) { values[i] = reverse ? widths[start + count - 1 - i] : widths[start + i]; }
        return values;
    }
}

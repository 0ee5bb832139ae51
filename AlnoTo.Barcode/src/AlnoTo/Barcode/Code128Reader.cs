/*
 * Reads text back from a Code 128 module row that must begin with a bar. RunLengths turns the
 * modules into alternating bar and space widths. TryLookup matches each group of six widths, and
 * the closing seven, against a dictionary built from Code128Tables.Patterns. TryDecode then checks
 * the start code, the stop code and the modulo-103 check value before ParseData turns the
 * remaining values into text. Every failure returns false with text null, never an exception.
 */
using CharsetSupport;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Decodes a Code 128 barcode bit sequence by parsing the bars/spaces and
    /// reversing the encoder's symbol tables.
    /// </summary>
    public static class Code128Reader
    {
        public static bool TryDecode(IReadOnlyList<bool> modules, out string text)
        {
            text = null;
            if (modules == null || modules.Count == 0)
            {
                return false;
            }

            // Code128 always starts with a black bar
            if (!modules[0])
            {
                return false;
            }

            // Each entry is a bar or space width in modules. Entries alternate and start with a
            // bar, because modules[0] was checked above.
            var runs = RunLengths(modules);

            // Expected: 6 runs per symbol + 7 runs for the stop pattern
            if ((runs.Count - 7) % 6 != 0 || runs.Count < 13)
            {
                return false;
            }

            var values = new List<int>();
            int stopStart;
            // Reads one six-width group per symbol until only the seven widths of the stop pattern
            // are left; on exit stopStart equals runs.Count - 7. Example: 25 runs give symbols at
            // 0, 6 and 12 and the stop at 18.
            for (stopStart = 0; stopStart + 6 <= runs.Count - 7; stopStart += 6)
            {
                if (!TryLookup(runs, stopStart, 6, out int v))
                {
                    return false;
                }
                values.Add(v);
            }

            // Widths are matched exactly as strings, so only the table entry at index 106 is
            // accepted here. Any other match, or no match, rejects the row.
            if (!TryLookup(runs, stopStart, 7, out int stopValue) || stopValue != 106)
            {
                return false;
            }

            // Need at least start symbol + check symbol
            if (values.Count < 2)
            {
                return false;
            }

            int start = values[0];
            // 103, 104 and 105 open subsets A, B and C, and ParseData picks its first subset from
            // this value.
            if (start is not (103 or 104 or 105))
            {
                return false;
            }

            // Verify checksum: start value + sum(value_i * position_i) mod 103
            int expectedSum = start;
            // The last value is the check value, so it is left out of the sum, and each data value
            // is weighted by its position. Example: [104, 33, 34] gives 104 + 33*1 = 137, and 137
            // % 103 = 34, which matches.
            for (int i = 1; i < values.Count - 1; i++)
            {
                expectedSum += values[i] * i;
            }
            expectedSum %= 103;

            if (expectedSum != values[^1])
            {
                return false;
            }

            return ParseData(start, values, out text);
        }

        private static bool ParseData(int firstSymbol, List<int> values, out string text)
        {
            text = null;
            var sb = new StringBuilder();

            // Any start value other than 103 or 104 means subset C; TryDecode only lets 103 to 105
            // through.
            Code128Subset subset = firstSymbol switch
            {
                103 => Code128Subset.A,
                104 => Code128Subset.B,
                _ => Code128Subset.C
            };
            // Non-null only for the value right after a SHIFT. It makes that one value be read in
            // the other of A and B, and it is cleared before the next value.
            Code128Subset? shiftReturnSubset = null;

            for (int i = 1; i < values.Count - 1; i++)
            {
                int v = values[i];
                // valueSubset is fixed before the reset, so the shifted value uses the other
                // subset while subset itself stays unchanged.
                var valueSubset = shiftReturnSubset.HasValue ? OtherSubset(subset) : subset;
                shiftReturnSubset = null;

                // CodeA and CodeB change the subset wherever they appear. CodeC and SHIFT do so
                // only outside subset C, where 99 and 98 are ordinary digit pairs.
                switch (v)
                {
                    case Code128Tables.CodeA:
                        subset = Code128Subset.A;
                        continue;
                    case Code128Tables.CodeB:
                        subset = Code128Subset.B;
                        continue;
                    case Code128Tables.CodeC:
                        // In subset C, 99 falls through and is read as a digit pair.
                        if (valueSubset != Code128Subset.C)
                        {
                            subset = Code128Subset.C;
                            continue;
                        }
                        break;
                    case Code128Tables.ShiftCode:
                        if (valueSubset != Code128Subset.C)
                        {
                            shiftReturnSubset = subset;
                            continue;
                        }
                        break;
                }

                if (valueSubset == Code128Subset.C)
                {
                    // 100 and 101 were consumed by the switch above, so here only values from 102
                    // up fail.
                    if (v is < 0 or > 99)
                    {
                        return false;
                    }
                    sb.Append(v.ToString("00", CultureInfo.InvariantCulture));
                    continue;
                }

                // In A or B, values 96 and 97 and everything from 102 up fail the decode; 98 to
                // 101 were handled above.
                if (v > 95)
                {
                    return false;
                }

                // In subset A, values 64-95 represent control characters 0-31.
                int code = valueSubset == Code128Subset.A && v >= 64
                    ? v - 64
                    : v + 32;
                // Example: value 33 gives 'A' in either subset, while 65 gives 'a' in B and
                // control character 1 in A.
                sb.Append((char)code);
            }

            text = sb.ToString();
            return true;
        }

        private static Code128Subset OtherSubset(Code128Subset subset)
            => subset == Code128Subset.A ? Code128Subset.B : Code128Subset.A;

        private static bool TryLookup(List<int> runs, int start, int count, out int value)
        {
            // Each width becomes one digit character so the group can be compared with the pattern
            // strings. A width above 9 yields a non-digit and never matches.
            var sb = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                sb.Append((char)('0' + runs[start + i]));
            }
            return Lookup.TryGetValue(sb.ToString(), out value);
        }

        private static List<int> RunLengths(IReadOnlyList<bool> modules)
        {
            var runs = new List<int>();
            // The first run takes the first module's colour; the caller has already rejected an
            // empty list.
            bool current = modules[0];
            int length = 0;
            foreach (bool m in modules)
            {
                if (m == current)
                {
                    length++;
                }
                else
                {
                    runs.Add(length);
                    current = m;
                    length = 1;
                }
            }
            // Adds the final run, which the loop never closes.
            runs.Add(length);
            return runs;
        }

        private static Dictionary<string, int> BuildLookup()
        {
            var dict = new Dictionary<string, int>(StringComparer.Ordinal);
            // Maps each pattern string back to its index, which is the code value the encoder
            // expanded it from.
            for (int i = 0; i < Code128Tables.Patterns.Length; i++)
            {
                dict[Code128Tables.Patterns[i]] = i;
            }
            return dict;
        }

        /// <summary>
        /// Built once when the class is first used and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, int> Lookup = BuildLookup();
    }
}

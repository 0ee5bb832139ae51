/*
 * Turns a string of digits and hyphens into a Code 11 module row. Each character becomes its index
 * in Alphabet, and optional check values from WeightedCheck are appended. AppendDigit expands
 * every value through WidthPatterns between two start/stop delimiters, with a one-module space
 * before each character and before the closing delimiter. The result is a LinearBarcodeSymbol
 * whose Spaces array is all false and whose single caption segment is centred on the module row.
 */
using CharsetSupport;
using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Code 11 linear barcode encoder.
    /// Digits + hyphen; 0, 1, or 2 check digits; 10-module quiet zones on both sides.
    /// </summary>
    public static class Code11
    {
        public const int QuietZoneModules = 10;

        private const string Alphabet = "0123456789-";

        /// <summary>
        /// Indexed by the value taken from Alphabet, so value 10 is the hyphen. Each of the five
        /// digits is a run width (1 narrow, 2 wide) for bar, space, bar, space, bar in that order.
        /// </summary>
        private static readonly string[] WidthPatterns = new[]
        {
            "11112", // 0
            "21112", // 1
            "12112", // 2
            "22111", // 3
            "11212", // 4
            "21211", // 5
            "12211", // 6
            "11122", // 7
            "21121", // 8
            "21111", // 9
            "11211", // - (hyphen)
        };

        public static LinearBarcodeSymbol Encode(string data, Code11Options options = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            options ??= new Code11Options();
            // Only 0, 1 or 2 get past this check. The two later ifs rely on this range, appending
            // one check value for 1 and two for 2.
            if (options.CheckDigits is < 0 or > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(options), options.CheckDigits, "CheckDigits must be 0, 1, or 2.");
            }
            if (data.Length == 0)
            {
                throw new BarcodeEncodingException("Code 11 data must not be empty.");
            }

            // Capacity covers the data plus at most two check values.
            var values = new List<int>(data.Length + 2);
            foreach (var c in data)
            {
                int idx = Alphabet.IndexOf(c, StringComparison.Ordinal);
                if (idx < 0)
                {
                    throw new BarcodeEncodingException($"Character '{c}' is not in the Code 11 alphabet (0-9 and '-').");
                }

                values.Add(idx);
            }

            if (options.CheckDigits >= 1)
            {
                // The first check value covers the data only. Example: for "12" the values are
                // [1,2]; weighting from the right gives 2*1 + 1*2 = 4, so 4 is appended.
                values.Add(WeightedCheck(values, maxWeight: 10));
            }

            if (options.CheckDigits >= 2)
            {
                // Runs after the first check value was appended, so that value is part of this
                // weighted sum. Continuing the example, [1,2,4] gives 4*1 + 2*2 + 1*3 = 11, and 11
                // % 11 = 0.
                values.Add(WeightedCheck(values, maxWeight: 9));
            }

            var modules = new List<bool>();
            AppendDigit(modules, "11221"); // start / stop delimiter
            foreach (var value in values)
            {
                // One narrow space separates each character from the one before it, including from
                // the start delimiter.
                modules.Add(false);
                AppendDigit(modules, WidthPatterns[value]);
            }
            modules.Add(false);
            AppendDigit(modules, "11221");

            var bars = modules.ToArray();
            return new LinearBarcodeSymbol(
                Modules: bars,
                Spaces: new bool[bars.Length],
                Left: QuietZoneModules,
                Right: QuietZoneModules,
                ContentRaw: data,
                ContentWithOutHRI: data,
                AscDesTexts: new SingletonList<BarcodeTextSegment>(new BarcodeTextSegment(data, bars.Length / 2.0)));
        }

        /// <summary>
        /// Weighted check: inputs weighted from right starting at 1, cycling up to maxWeight.
        /// </summary>
        public static int WeightedCheck(IReadOnlyList<int> values, int maxWeight)
        {
            ArgumentNullException.ThrowIfNull(values);
            int sum = 0;
            int weight = 1;
            // Walks from the last value to the first so the rightmost value gets weight 1, and the
            // weight wraps back to 1 after maxWeight. The result is 0 to 10, and 10 maps to the
            // hyphen pattern in WidthPatterns.
            for (int i = values.Count - 1; i >= 0; i--)
            {
                sum += values[i] * weight;
                weight++;
                if (weight > maxWeight)
                {
                    weight = 1;
                }
            }

            return sum % 11;
        }

        private static void AppendDigit(List<bool> bars, string pattern)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                // Even positions in the pattern are bars and odd ones are spaces, so a five-digit
                // pattern starts and ends with a bar. Example: "11112" adds bar, space, bar,
                // space, bar, bar.
                bool isBar = i % 2 == 0;
                int run = pattern[i] - '0';
                for (int j = 0; j < run; j++)
                {
                    bars.Add(isBar);
                }
            }
        }
    }
}

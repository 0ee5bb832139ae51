/*
 * Encodes an ASCII string as a Code 128 module row. Encode turns each char into a Code128Char.
 * BuildSymbol then asks Code128Encoder for the code-value sequence and its annotated text, appends
 * the modulo-103 check value and the stop code, and expands every value into bars and spaces
 * through Code128Tables.Patterns. The annotated text becomes the symbol's encoded characters,
 * while the plain input becomes the caption.
 */
using App.Text;
using CharsetSupport;
using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Options for Code 128 encoding.
    /// </summary>
    public sealed class Code128Options
    {
        /// <summary>
        /// When left unset this holds the enum's default value. Code128Encoder.Encode dispatches on
        /// it and throws for values it does not handle.
        /// </summary>
        public Code128Subset Subset { get; set; }
    }
    
    /// <summary>
    /// Code 128 linear barcode encoder (ISO/IEC 15417).
    /// </summary>
    public static class Code128
    {
        public const int QuietZoneModules = 10;

        public static LinearBarcodeSymbol Encode(string data, Code128Options options = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            options ??= new Code128Options();
            if (data.Length == 0)
            {
                throw new BarcodeEncodingException("Code 128 data must not be empty.");
            }

            var chars = new Code128Char[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // FromChar throws for any char above 127, so the whole input is validated before
                // any encoding starts.
                chars[i] = Code128Char.FromChar(data[i]);
            }

            return BuildSymbol(chars, options.Subset, data);
        }
        internal static LinearBarcodeSymbol BuildSymbol(
            IReadOnlyList<Code128Char> chars,
            Code128Subset subset,
            string asciiText)
        {
            // Step A: turn ASCII chars into a code-value sequence per the chosen subset strategy.
            var values = Code128Encoder.Encode(chars, subset, out var ascDesBuilder);

            // Step B: modulo-103 check character (the start symbol is weighted 1).
            long sum = values[0];
            // Position weights start at 1 for the first value after the start symbol. Example:
            // values [104, 33] give 104 + 1*33 = 137, and 137 % 103 = 34.
            for (int i = 1; i < values.Count; i++)
            {
                sum += (long)i * values[i];
            }
            int checkValue = (int)(sum % 103);

            // Step C: final symbol list = values + check + STOP.
            var barValues = new List<int>(values.Count + 2);
            barValues.AddRange(values);
            barValues.Add(checkValue);
            barValues.Add(Code128Tables.StopCode);
            // The encoder's annotated text gets the check value in brackets, such as "[34]",
            // followed by a string from StringTable.
            ascDesBuilder
                .Append(FormattableString.Invariant($"[{checkValue}]"))
                .Append(StringTable.GetString164());

            // Step D: expand the symbol values to modules.
            var bars = ExpandToModules(barValues);

            // Extended bars are all false. The caption is empty only when an empty text is passed
            // in, which Encode never does; otherwise it is one segment centred at half the module
            // count.
            return new LinearBarcodeSymbol(
                modules: bars,
                extendedBars: new bool[bars.Length],
                quietZoneLeftModules: QuietZoneModules,
                quietZoneRightModules: QuietZoneModules,
                text: asciiText,
                encodedCharacters: ascDesBuilder.ToString(),
                caption: asciiText.Length == 0
                    ? Array.Empty<BarcodeTextSegment>()
                    : new SingletonList<BarcodeTextSegment>(new BarcodeTextSegment(asciiText, bars.Length / 2.0)));
        }
        private static bool[] ExpandToModules(IReadOnlyList<int> values)
        {
            // Each value expands to 11 modules and the stop code to 13, so values.Count * 11 + 2
            // is the exact length when the list ends with the stop code.
            var bars = new List<bool>(values.Count * 11 + 2);
            foreach (var value in values)
            {
                var pattern = Code128Tables.Patterns[value];
                for (int i = 0; i < pattern.Length; i++)
                {
                    // Pattern digits alternate bar, space, bar, and so on, starting with a bar;
                    // each digit is that run's width in modules.
                    bool isBar = i % 2 == 0;
                    int run = pattern[i] - '0';
                    for (int j = 0; j < run; j++)
                    {
                        bars.Add(isBar);
                    }
                }
            }
            return bars.ToArray();
        }
    }
}

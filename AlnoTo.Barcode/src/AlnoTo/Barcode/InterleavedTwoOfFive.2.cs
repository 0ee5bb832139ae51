/*
 * Turns digit strings into Interleaved 2 of 5 module sequences and builds several numbering
 * schemes on top of that encoder. The ITF-14, EAN-14 and NVE-18 wrappers first complete or check a
 * GS1 check digit from EanUpc.CalculateCheckDigit. The Leitcode and Identcode wrappers use the
 * 4/9-weighted DeutschePostCheckDigit instead. Every wrapper then hands the finished, even-length
 * string to Encode. Encode writes a start pattern, then interleaved digit pairs, then a stop
 * pattern, expanding each element into one or three modules. The Patterns table is internal so
 * that ItfReader can decode with the same widths.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Interleaved 2 of 5: je zwei Ziffern in fuenf Balken ineinander verzahnt, jeweils
    /// schmal oder breit. Gerade Ziffernzahl — als ITF-14 wird das mit der Pruefziffer versehene
    /// <see cref="EanUpc"/>-Codewort codiert.
    /// </summary>
    public static class InterleavedTwoOfFive
    {
        /// <summary>
        /// One module per narrow element and three per wide one gives a 3:1 ratio, which ItfReader
        /// separates by treating anything over 1.5 times the narrowest run as wide.
        /// </summary>
        private const int Narrow = 1;
        private const int Wide = 3;

        /// <summary>
        /// Each row holds the five wide/narrow flags of one digit, and every row has exactly two
        /// wide elements.
        /// </summary>
        internal static readonly bool[][] Patterns =
        {
            [false, false, true, true, false],  // 0
            [true, false, false, false, true],  // 1
            [false, true, false, false, true],  // 2
            [true, true, false, false, false],  // 3
            [false, false, true, false, true],  // 4
            [true, false, true, false, false],  // 5
            [false, true, true, false, false],  // 6
            [false, false, false, true, true],  // 7
            [true, false, false, true, false],  // 8
            [false, true, false, true, false],  // 9
        };

        /// <summary>Kodiert eine gerade Ziffernfolge im Interleaved-2-of-5-Code.</summary>
        public static LinearBarcodeSymbol Encode(string digits)
        {
            ArgumentNullException.ThrowIfNull(digits);
            // Digits are consumed in pairs, so empty and odd-length input is rejected here; "123"
            // throws.
            if (digits.Length == 0 || digits.Length % 2 != 0)
                throw new BarcodeEncodingException("Interleaved 2 of 5 codiert eine gerade Anzahl Ziffern.");
            RequireDigits(digits);

            var modules = new List<bool>();
            // Startmuster: vier schmale Elemente.
            Append(modules, true, Narrow);
            Append(modules, false, Narrow);
            Append(modules, true, Narrow);
            Append(modules, false, Narrow);

            for (var i = 0; i < digits.Length; i += 2)
            {
                // The first digit of a pair sets the five bar widths and the second sets the five
                // space widths. Indexing with digit minus '0' relies on RequireDigits having run.
                var bars = Patterns[digits[i] - '0'];
                var spaces = Patterns[digits[i + 1] - '0'];
                for (var p = 0; p < 5; p++)
                {
                    // Bars and spaces alternate, so one pair yields ten elements. Each digit has
                    // two wide and three narrow elements, making 9 modules, or 18 per pair. With
                    // the 4-module start and the 5-module stop, "12" becomes 27 modules.
                    Append(modules, true, bars[p] ? Wide : Narrow);
                    Append(modules, false, spaces[p] ? Wide : Narrow);
                }
            }

            // Stoppmuster: breiter Balken, schmale Luecke, schmaler Balken.
            Append(modules, true, Wide);
            Append(modules, false, Narrow);
            Append(modules, true, Narrow);

            // No bar is marked as extended, both quiet zones are 10 modules, text and encoded
            // characters are both the digits, and there are no caption segments.
            return new LinearBarcodeSymbol(modules.ToArray(), new bool[modules.Count], 10, 10, digits,
                digits, Array.Empty<BarcodeTextSegment>());
        }

        /// <summary>Erweitert auf die 14 Ziffern von ITF-14 (bzw. prueft die mitgelieferte Pruefziffer).</summary>
        public static string NormaliseItf14(string digits)
        {
            ArgumentNullException.ThrowIfNull(digits);
            RequireDigits(digits);
            // Thirteen digits get the GS1 check digit appended, fourteen digits have theirs
            // verified, and any other length throws.
            if (digits.Length == 13)
                return digits + EanUpc.CalculateCheckDigit(digits);
            if (digits.Length == 14)
            {
                var expected = EanUpc.CalculateCheckDigit(digits[..13]);
                if (digits[13] != expected) throw new BarcodeEncodingException(
                    $"Die ITF-14-Prüfziffer ist falsch (erwartet {expected}).");
                return digits;
            }
            throw new BarcodeEncodingException("ITF-14 hat 13 (ohne Prüfziffer) oder 14 Ziffern.");
        }

        /// <summary>ITF-14: mit GS1-Pruefziffer.</summary>
        public static LinearBarcodeSymbol EncodeItf14(string digits) => Encode(NormaliseItf14(digits));

        /// <summary>EAN-14: 13 vorhandene Ziffern, GS1-Pruefziffer, im ITF-Code.</summary>
        public static LinearBarcodeSymbol EncodeEan14(string digits) => Encode(NormaliseGs1(digits, 14));

        /// <summary>NVE-18 (GS1 Nummer des Versandcontainers): 17 Ziffern.</summary>
        public static LinearBarcodeSymbol EncodeNve18(string digits) => Encode(NormaliseGs1(digits, 18));

        /// <summary>Deutsche Post Leitcode: 13 vorhandene Ziffern, Pruefziffer mit den Gewichten 4/9.</summary>
        public static LinearBarcodeSymbol EncodeLeitcode(string digits) => Encode(NormaliseDeutschePost(digits, 14));

        /// <summary>Deutsche Post Identcode: 11 vorhandene Ziffern, Pruefziffer mit den Gewichten 4/9.</summary>
        public static LinearBarcodeSymbol EncodeIdentcode(string digits) => Encode(NormaliseDeutschePost(digits, 12));

        /// <summary>
        /// Deutsche-Post-Pruefziffer: Ziffern abwechselnd mit 4 und 9 gewichtet (Leitcode 13 + P,
        /// Identcode + P), Summe zur naechsten vollen Zehn ergaenzt.
        /// </summary>
        public static char DeutschePostCheckDigit(string digits)
        {
            ArgumentNullException.ThrowIfNull(digits);
            RequireDigits(digits);
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
                sum += (digits[i] - '0') * (i % 2 == 0 ? 4 : 9);
            // The outer modulo turns a sum already ending in 0 into check digit 0 instead of 10.
            // For "12": 1*4 + 2*9 = 22, and (10 - 2) % 10 = 8, giving '8'.
            return (char)('0' + ((10 - sum % 10) % 10));
        }

        /// <summary>
        /// totalLength counts the check digit. Input one shorter gets it appended, input of the
        /// full length has its last character compared with a recomputed one, and other lengths
        /// throw.
        /// </summary>
        private static string NormaliseDeutschePost(string digits, int totalLength)
        {
            ArgumentNullException.ThrowIfNull(digits);
            RequireDigits(digits);
            if (digits.Length == totalLength - 1)
                return digits + DeutschePostCheckDigit(digits);
            if (digits.Length == totalLength)
            {
                var expected = DeutschePostCheckDigit(digits[..^1]);
                if (digits[^1] != expected) throw new BarcodeEncodingException(
                    $"Die mitgelieferte Pruefziffer '{digits[^1]}' stimmt nicht; richtig waere '{expected}'.");
                return digits;
            }
            throw new BarcodeEncodingException($"Erwartet {totalLength - 1} Ziffern (ohne Pruefziffer) oder {totalLength} (mit).");
        }

        /// <summary>
        /// Same length logic as NormaliseDeutschePost, but with the GS1 check digit: 13 digits for
        /// EAN-14 or 17 for NVE-18 get one appended.
        /// </summary>
        private static string NormaliseGs1(string digits, int totalLength)
        {
            ArgumentNullException.ThrowIfNull(digits);
            RequireDigits(digits);
            if (digits.Length == totalLength - 1)
                return digits + EanUpc.CalculateCheckDigit(digits);
            if (digits.Length == totalLength)
            {
                var expected = EanUpc.CalculateCheckDigit(digits[..^1]);
                if (digits[^1] != expected) throw new BarcodeEncodingException(
                    $"Die mitgelieferte Pruefziffer '{digits[^1]}' stimmt nicht; richtig waere '{expected}'.");
                return digits;
            }
            throw new BarcodeEncodingException($"Erwartet {totalLength - 1} Ziffern (ohne Pruefziffer) oder {totalLength} (mit).");
        }

        private static void Append(List<bool> modules, bool dark, int width)
        {
            // Writes width copies of the same colour, so a wide bar becomes three consecutive dark
            // modules.
            for (var i = 0; i < width; i++) modules.Add(dark);
        }

        private static void RequireDigits(string digits)
        {
            // Only ASCII 0 to 9 pass, because callers subtract '0' to index Patterns or weight
            // digits. An empty string passes this check.
            foreach (var ch in digits)
                if (ch is < '0' or > '9') throw new BarcodeEncodingException("Nur Ziffern (0–9) sind zulässig.");
        }
    }
}

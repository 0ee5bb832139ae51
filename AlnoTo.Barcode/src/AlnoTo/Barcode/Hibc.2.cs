using System;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Healthcare Industry Bar Code (HIBC): ein LIC (Labeler Identification Code) mit vorangestelltem +
    /// und Pruefzeichen, codiert als Code 39 oder Code 128.
    /// </summary>
    public static class Hibc
    {
        /// <summary>
        /// The index of each character in this 43-character set is its Code 39 check value, so the
        /// order must not change; the check character is the sum of the values modulo 43.
        /// </summary>
        private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        /// <summary>Bildet das Endformat: fuehrendes + plus Pruefzeichen.</summary>
        public static string FormatLic(string data)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (data.Length == 0) throw new BarcodeEncodingException("HIBC codiert mindestens ein Zeichen.");
            var body = data.ToUpperInvariant();
            // The leading + is part of the checksum and adds its value 41.
            var full = "+" + body;
            var sum = 0;
            foreach (var ch in full)
            {
                var idx = Code39Chars.IndexOf(ch, StringComparison.Ordinal);
                if (idx < 0) throw new BarcodeEncodingException($"HIBC (Code 39) codiert nur Code-39-Zeichen; '{ch}' ist ungueltig.");
                sum += idx;
            }
            // Example: "A" becomes "+A", the sum is 41 + 10 = 51, and 51 % 43 = 8, so the result
            // is "+A8".
            return full + Code39Chars[sum % Code39Chars.Length];
        }

        /// <summary>HIBC als Code 39.</summary>
        public static LinearBarcodeSymbol EncodeCode39(string data) => Code39.Encode(FormatLic(data), null);

        /// <summary>HIBC als Code 128.</summary>
        public static LinearBarcodeSymbol EncodeCode128(string data) => Code128.Encode(FormatLic(data), null);
    }
}

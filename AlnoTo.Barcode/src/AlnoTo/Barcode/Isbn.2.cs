using System;
using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// ISBN: aelteres 10-stelliges Format (Pruefziffer Modulo 11, Wichtungen 10 bis 1) oder 13-stellige
    /// EAN mit den Praefixen 978/979 und der EAN-Pruefziffer. Beide werden als EAN-13 codiert.
    /// </summary>
    public static class Isbn
    {
        /// <summary>Prueft (oder ergaenzt) eine ISBN und liefert die 13-stellige EAN-Form.</summary>
        public static string ToIsbn13(string isbn)
        {
            ArgumentNullException.ThrowIfNull(isbn);
            // Spaces and hyphens are removed and letters uppercased, so a lowercase x is accepted
            // as the ISBN-10 check character.
            var digits = Strip(isbn);
            if (digits.Length == 10)
            {
                ValidateIsbn10(digits);
                // The ISBN-10 check digit is dropped and a new EAN check digit is computed.
                // Example: 316148410X becomes 978316148410 + '0'.
                var body = "978" + digits[..9];
                return body + EanUpc.CalculateCheckDigit(body);
            }
            if (digits.Length == 13)
            {
                if (!IsAllDigits(digits)) throw new BarcodeEncodingException("Eine ISBN-13 besteht aus 13 Ziffern.");
                // Only the prefixes 978 and 979 are accepted.
                if (digits != "978" && digits != "979" && digits[..3] is not ("978" or "979"))
                    throw new BarcodeEncodingException("Eine ISBN-13 beginnt mit 978 oder 979.");
                var expected = EanUpc.CalculateCheckDigit(digits[..12]);
                if (digits[12] != expected) throw new BarcodeEncodingException(
                    $"Die ISBN-13-Prüfziffer ist falsch (erwartet {expected}).");
                return digits;
            }
            throw new BarcodeEncodingException("Eine ISBN hat 10 oder 13 Ziffern.");
        }

        /// <summary>Kodiert die ISBN als EAN-13.</summary>
        public static LinearBarcodeSymbol Encode(string isbn) => EanUpc.EncodeEan13(ToIsbn13(isbn));

        /// <summary>Beschriftung im Uebliche-Form-Stil: ISBN 978-3-16-148410-0.</summary>
        public static string FormatCaption(string isbn)
        {
            ArgumentNullException.ThrowIfNull(isbn);
            var thirteen = ToIsbn13(isbn);
            // Gruppierung der Eingabe uebernehmen, wo vorhanden.
            if (isbn.Contains('-') || isbn.Contains(' '))
            {
                // For 10-digit input, the old check digit (the last character of the last group)
                // is replaced by the EAN check digit and 978 is put in front. "3-16-148410-X" and
                // "3-16-148410X" become "ISBN 978-3-16-148410-0".
                var groups = isbn.Replace(' ', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
                var original = Strip(isbn);
                if (groups.Length >= 2 && original.Length == 10)
                {
                    var rest = string.Join('-', groups[..^1]);
                    if (groups[^1].Length > 1) rest += "-" + groups[^1][..^1];
                    return $"ISBN 978-{rest}-{thirteen[12]}";
                }
                // 13-digit input keeps its grouping, with spaces turned into hyphens.
                if (groups.Length >= 2 && original.Length == 13)
                    return "ISBN " + string.Join('-', groups);
            }
            // Input without separators, or with only one group, is shown as 13 unbroken digits.
            return "ISBN " + thirteen;
        }

        private static string Strip(string isbn)
        {
            var sb = new StringBuilder(isbn.Length);
            foreach (var ch in isbn)
                if (ch is not (' ' or '-')) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        private static bool IsAllDigits(string s)
        {
            foreach (var ch in s)
                if (ch is < '0' or > '9') return false;
            return true;
        }

        private static void ValidateIsbn10(string isbn10)
        {
            // Weights run from 10 down to 1. X is valid only in the last position, as the value
            // 10. The check passes when the sum is divisible by 11.
            var sum = 0;
            for (var i = 0; i < 10; i++)
            {
                var ch = isbn10[i];
                int value;
                if (ch is >= '0' and <= '9') value = ch - '0';
                else if (ch == 'X' && i == 9) value = 10;
                else throw new BarcodeEncodingException("Eine ISBN-10 besteht aus 9 Ziffern und einer Prüfziffer (0–9 oder X).");
                sum += value * (10 - i);
            }
            if (sum % 11 != 0) throw new BarcodeEncodingException("Die ISBN-10-Prüfziffer ist falsch.");
        }
    }
}

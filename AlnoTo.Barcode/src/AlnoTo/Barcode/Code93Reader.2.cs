/*
 * Decodes a Code 93 module sequence back to text. The modules are turned into run widths, and the
 * start and stop widths are compared exactly. Each six-width group between them is looked up in
 * the pattern table. The last two symbols are dropped as check characters and are never verified.
 * Widths must be exact module counts, because there is no tolerance for scaled or blurred input.
 */
using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Liest Code 93 aus einer Modulfolge zurueck. Die beiden Pruefzeichen werden
    /// abgeschnitten, aber nicht geprueft.
    /// </summary>
    public static class Code93Reader
    {
        /// <summary>Breitenfolgen der 47 Symbolwerte, dieselben wie im Encoder.</summary>
        private static readonly string[] Patterns =
        {
            "131112", "111213", "111312", "111411", "121113", "121212", "121311", "111114", "131211", "141111",
            "211113", "211212", "211311", "221112", "221211", "231111", "112113", "112212", "112311", "122112",
            "132111", "111123", "111222", "111321", "121122", "131121", "212112", "212211", "211122", "211221",
            "221121", "222111", "112122", "112221", "122121", "123111", "121131", "311112", "311211", "321111",
            "112131", "113121", "211131", "121221", "312111", "311121", "122211",
        };

        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        private const string StartWidths = "111141", StopWidths = "1111411";

        public static bool TryDecode(IReadOnlyList<bool> modules, out string? text)
        {
            text = null;
            // The first module must be a bar, so input that still carries quiet-zone spaces at the
            // front fails.
            if (modules is null || modules.Count == 0 || !modules[0])
            {
                return false;
            }

            var widths = Barcode1DUtil.RunLengths(modules);
            // Counts 6 start widths, 7 stop widths and 6 per symbol. One data character plus c and
            // k needs 6+18+7=31 widths.
            if ((widths.Count - 6 - 7) % 6 != 0 || widths.Count < 19)
            {
                return false;
            }

            if (WidthString(widths, 0, 6) != StartWidths || WidthString(widths, widths.Count - 7, 7) != StopWidths)
            {
                return false;
            }

            var groups = (widths.Count - 6 - 7) / 6;
            var sb = new StringBuilder();
            for (var i = 0; i < groups; i++)
            {
                var pattern = WidthString(widths, 6 + i * 6, 6);
                var idx = Array.IndexOf(Patterns, pattern);
                // Shift values are only accepted in the last two groups, the check characters, so
                // payloads encoded with Full ASCII pairs are rejected.
                if (idx < 0 || (idx >= Alphabet.Length && i < groups - 2))
                {
                    return false;
                }
                // The space only fills the place of a shift-valued check character, which is cut
                // off below.
                sb.Append(idx < Alphabet.Length ? Alphabet[idx] : ' ');
            }

            if (sb.Length < 2)
            {
                return false;
            }
            text = sb.ToString(0, sb.Length - 2);    // drop the two check characters
            return true;
        }

        private static string WidthString(List<int> widths, int start, int count)
        {
            var sb = new StringBuilder(count);
            for (var i = 0; i < count; i++)
            {
                // A width above 9 becomes a non-digit character, which matches no pattern.
                sb.Append((char)('0' + widths[start + i]));
            }
            return sb.ToString();
        }
    }
}

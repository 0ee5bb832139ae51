/*
 * Turns positive page numbers into label text, either as Roman numerals or as spreadsheet-style
 * letter sequences. Both methods return zero and negative numbers unchanged as invariant-culture
 * digits, for example "0" or "-3".
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Layout;

public static class PageLabelFormatting
{
    /// <summary>
    /// Ordered from largest to smallest, with the subtractive pairs included, so a greedy pass
    /// emits a correct numeral.
    /// </summary>
    private static readonly (int Value, string Symbol)[] RomanValues =
    [
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"),
        (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    ];
    /// <summary>
    /// Caps the loop iterations in both ToRoman and ToLetters.
    /// </summary>
    private const int MaximumRomanSteps = 100_000;

    public static string ToRoman(int number)
    {
        if (number <= 0) return number.ToString(CultureInfo.InvariantCulture);
        int remaining = number;
        var builder = new StringBuilder();
        // Guard clause, the loop cannot run away.
        for (int guard = 0; remaining > 0 && guard < MaximumRomanSteps; guard++)
        {
            bool replaced = false;
            // Each pass appends the largest symbol that still fits, so 1994 becomes M, CM, XC, IV,
            // which gives "MCMXCIV".
            foreach (var value in RomanValues)
            {
                if (remaining >= value.Value)
                {
                    builder.Append(value.Symbol);
                    remaining -= value.Value;
                    replaced = true;
                    break;
                }
            }
            if (!replaced) break;
        }
        return builder.ToString();
    }

    public static string ToLetters(int number)
    {
        if (number <= 0) return number.ToString(CultureInfo.InvariantCulture);
        int remaining = number;
        var letters = new List<char>();
        // Guard clause - bijective base, the loop cannot run away.
        for (int guard = 0; remaining > 0 && guard < MaximumRomanSteps; guard++)
        {
            // The decrement makes the base-26 system have no zero digit, so 26 maps to "Z" and 28
            // maps to 27 → 'B', then 0 → 'A', which reverses to "AB".
            remaining--;
            int digit = remaining % 26;
            letters.Add((char)('A' + digit));
            remaining /= 26;
        }
        letters.Reverse();
        return new string(letters.ToArray());
    }
}

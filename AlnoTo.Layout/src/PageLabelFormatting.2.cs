using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Darstellung der Seitenzahl-Stile (roemische Zahlen, Buchstaben).
/// </summary>
public static class PageLabelFormatting
{
    /// <summary>
    /// Entries are sorted in descending order and include the subtractive pairs, so picking the
    /// first entry that fits gives the usual form. For example, 1994 becomes M, CM, XC, IV, which
    /// is MCMXCIV.
    /// </summary>
    private static readonly (int Wert, string Sihl)[] RomanTable =
    {
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
        (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    };

    private const int MaxIterations = 100_000; // defensive Schleifenbegrenzung

    /// <summary>Roemische Zahl: I=1 V=5 X=10 L=50 C=100 D=500 M=1000, subtraktiv 4/9/40/90/400/900.
    /// Ohne Obergrenze (Tausender werden als M wiederholt).
    /// <c>number &lt;= 0</c> wird als Ziffernfolge in der invarianten Kultur ausgegeben.</summary>
    public static string ToRoman(int number)
    {
        if (number <= 0)
        {
            // Zero and negative numbers come back as plain digits, for example "-3".
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var rest = number;
        var sb = new StringBuilder();
        // Each pass appends exactly one table entry.
        for (var guard = 0; rest > 0 && guard < MaxIterations; guard++)
        {
            var used = false;
            foreach (var (wert, sihl) in RomanTable)
            {
                if (rest >= wert)
                {
                    sb.Append(sihl);
                    rest -= wert;
                    used = true;
                    break;
                }
            }

            if (!used)
            {
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>Buchstabenzaehlung wie Tabellenspalten: 1 → A, 2 → B, …, 26 → Z, 27 → AA, …
    /// <c>number &lt;= 0</c> wird als Ziffernfolge in der invarianten Kultur ausgegeben.</summary>
    public static string ToLetters(int number)
    {
        if (number <= 0)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var rest = number;
        var chars = new List<char>();
        for (var guard = 0; rest > 0 && guard < MaxIterations; guard++)
        {
            // Subtracting 1 first gives a base-26 count with no zero digit. For example, 27 → 26:
            // remainder 0 gives 'A', the rest is 1, then 0 gives 'A', so the result is "AA".
            // Likewise 702 gives "ZZ".
            rest -= 1;
            var rem = rest % 26;
            chars.Add((char)('A' + rem));
            rest /= 26;
        }

        // Letters are collected least significant first, so they are reversed.
        chars.Reverse();
        return new string(chars.ToArray());
    }
}

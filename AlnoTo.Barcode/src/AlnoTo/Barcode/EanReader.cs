/*
 * Decodes barcode symbols that arrive already binarized, one boolean per module, into digit
 * strings. Each public entry point turns the modules into a '1'/'0' string and picks a decoder by
 * module count alone, so the caller must pass exactly the symbol's modules. Each decoder compares
 * fixed guard substrings with StringTable entries and cuts the rest into 7-character slices. It
 * looks each slice up by exact match in ten-entry tables, where the table index is the digit. The
 * order in which the two left tables matched then yields an extra digit or validates an add-on,
 * and 95- and 67-module results must also pass EanUpc's check digit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using App.Text;

namespace AlnoTo.Barcode;

public static class EanReader
{
    /// <summary>
    /// Ten entries indexed by digit; each is compared for exact equality with a 7-character module
    /// slice, so one differing module defeats the match. Both left-half readers try this table
    /// first.
    /// </summary>
    private static readonly string[] LCodes =
    [
        StringTable.GetText580(), StringTable.GetText581(), StringTable.GetText582(), StringTable.GetText583(), StringTable.GetText584(), StringTable.GetText585(), StringTable.GetText586(), StringTable.GetText587(), StringTable.GetText588(), StringTable.GetText589()
    ];

    /// <summary>
    /// Fallback for left-half slices that match nothing in LCodes; a hit records 'G' instead of 'L'
    /// in the parity string.
    /// </summary>
    private static readonly string[] GCodes =
    [
        StringTable.GetText590(), StringTable.GetText591(), StringTable.GetText592(), StringTable.GetText593(), StringTable.GetText594(), StringTable.GetText595(), StringTable.GetText596(), StringTable.GetText597(), StringTable.GetText598(), StringTable.GetText599()
    ];

    private static readonly string[] RCodes =
    [
        StringTable.GetText600(), StringTable.GetText601(), StringTable.GetText602(), StringTable.GetText603(), StringTable.GetText604(), StringTable.GetText605(), StringTable.GetText606(), StringTable.GetText607(), StringTable.GetText608(), StringTable.GetText609()
    ];

    /// <summary>
    /// Searched with the six-letter L/G string from the 95-module left half; the index of the first
    /// equal entry becomes the leading digit, which has no bars of its own.
    /// </summary>
    private static readonly string[] FirstDigitParities =
    [
        StringTable.GetText610(), StringTable.GetText611(), StringTable.GetText612(), StringTable.GetText613(), StringTable.GetText614(), StringTable.GetText615(), StringTable.GetText616(), StringTable.GetText617(), StringTable.GetText618(), StringTable.GetText619()
    ];

    /// <summary>
    /// DecodeUpcE compares its parity string with each entry and with the entry's letter-swapped
    /// form; the index becomes the final digit, and which form matched picks the prefix.
    /// </summary>
    private static readonly string[] UpcEParities =
    [
        StringTable.GetText620(), StringTable.GetText621(), StringTable.GetText622(), StringTable.GetText623(), StringTable.GetText624(), StringTable.GetText625(), StringTable.GetText626(), StringTable.GetText627(), StringTable.GetText628(), StringTable.GetText629()
    ];

    /// <summary>
    /// Indexed by whatever EanUpc.Ean5CheckDigit returns for the five digits.
    /// </summary>
    private static readonly string[] Ean5Parities =
    [
        StringTable.GetText630(), StringTable.GetText631(), StringTable.GetText632(), StringTable.GetText633(), StringTable.GetText634(), StringTable.GetText635(), StringTable.GetText636(), StringTable.GetText637(), StringTable.GetText638(), StringTable.GetText639()
    ];

    private static readonly string[] Ean2Parities =
    [
        StringTable.GetText640(), StringTable.GetText641(), StringTable.GetText642(), StringTable.GetText643()
    ];

    /// <summary>
    /// Only 95, 67 and 51 modules are accepted; any other count, including zero, returns false with
    /// digits null. The decoders slice at fixed offsets and depend on the exact length selected
    /// here.
    /// </summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string? digits)
    {
        digits = null;
        if (modules == null)
        {
            return false;
        }

        string pattern = ToBinary(modules);
        int count = modules.Count;
        return count switch
        {
            95 => DecodeEan13(pattern, out digits),
            67 => DecodeEan8(pattern, out digits),
            51 => DecodeUpcE(pattern, out digits),
            _ => false
        };
    }

    /// <summary>
    /// Offsets: 3 start modules, six 7-module digits at 3, 10, … 38 ending at 45, then the last 6
    /// modules checked as one guard, so 3 + 42 + 6 = 51. No check-digit test is made; the parity
    /// string alone supplies the last digit.
    /// </summary>
    private static bool DecodeUpcE(string pattern, out string? digits)
    {
        digits = null;
        if (pattern.Substring(0, 3) != StringTable.GetText575() || pattern.Substring(pattern.Length - 6) != StringTable.GetText576())
        {
            return false;
        }

        StringBuilder digitsBuf = new StringBuilder(6);
        StringBuilder parityBuf = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
        {
            string pattern2 = pattern.Substring(3 + i * 7, 7);
            if (TryPattern(pattern2, LCodes, out var index))
            {
                parityBuf.Append('L');
            }
            else if (TryPattern(pattern2, GCodes, out index))
            {
                parityBuf.Append('G');
            }
            else
            {
                return false;
            }

            digitsBuf.Append((char)(48 + index));
        }

        string parity = parityBuf.ToString();
        // Direct and swapped forms are tested for each j in ascending order, and the first hit
        // returns. For example, slices matching L,L,G,L,G,G that equal UpcEParities[1] give the
        // GetString5 prefix, the six digits, then '1'.
        for (int j = 0; j < 10; j++)
        {
            if (parity == UpcEParities[j])
            {
                digits = string.Concat(StringTable.GetString5(), digitsBuf.ToString(), ((char)(48 + j)).ToString());
                return true;
            }

            if (parity == Reverse(UpcEParities[j]))
            {
                digits = string.Concat(StringTable.GetText577(), digitsBuf.ToString(), ((char)(48 + j)).ToString());
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Swaps letters in place instead of reordering them: 'L' becomes 'G' and anything else becomes
    /// 'L', so LLGLGG becomes GGLGLL.
    /// </summary>
    private static string Reverse(string pattern)
    {
        return string.Create(pattern.Length, pattern, delegate(Span<char> chars, string p)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = ((p[i] != 'L') ? 'L' : 'G');
            }
        });
    }

    /// <summary>
    /// The counts 47 and 20 come from a 4-module start, 7 modules per digit and a 2-module
    /// separator between digits: 4 + 35 + 8 = 47 for five digits, 4 + 14 + 2 = 20 for two.
    /// </summary>
    public static bool TryDecodeAddOn(IReadOnlyList<bool> modules, out string? digits)
    {
        digits = null;
        if (modules == null)
        {
            return false;
        }

        string pattern = ToBinary(modules);
        int count = modules.Count;
        return count switch
        {
            47 => DecodeAddOn(pattern, 5, out digits),
            20 => DecodeAddOn(pattern, 2, out digits),
            _ => false
        };
    }

    private static bool DecodeAddOn(string pattern, int count, out string? digits)
    {
        digits = null;
        if (pattern.Substring(0, 4) != StringTable.GetText578())
        {
            return false;
        }

        StringBuilder digitsBuf = new StringBuilder(count);
        StringBuilder parityBuf = new StringBuilder(count);
        int start = 4;
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                // Each digit after the first must be preceded by this 2-module separator, and
                // start then skips past it.
                if (pattern.Substring(start, 2) != StringTable.GetText572())
                {
                    return false;
                }

                start += 2;
            }

            string pattern2 = pattern.Substring(start, 7);
            start += 7;
            if (TryPattern(pattern2, LCodes, out var index))
            {
                parityBuf.Append('L');
            }
            else if (TryPattern(pattern2, GCodes, out index))
            {
                parityBuf.Append('G');
            }
            else
            {
                return false;
            }

            digitsBuf.Append((char)(48 + index));
        }

        string digitsStr = digitsBuf.ToString();
        string parityStr = parityBuf.ToString();
        // The L/G sequence must agree with the decoded digits, which rejects misreads that still
        // land on valid slices.
        if (count == 5)
        {
            if (parityStr != Ean5Parities[EanUpc.Ean5CheckDigit(digitsStr)])
            {
                return false;
            }
        }
        else
        {
            // Only digit characters reach this point, so parsing succeeds; for example, "34" gives
            // 34 % 4 = 2.
            int num = int.Parse(digitsStr, CultureInfo.InvariantCulture);
            if (parityStr != Ean2Parities[num % 4])
            {
                return false;
            }
        }

        digits = digitsStr;
        return true;
    }

    /// <summary>
    /// Offsets: start guard at 0–2, left digits at 3 + 7i, a 5-module centre at 45, right digits at
    /// 50 + 7j, end guard at 92–94. Left slices may match either left table, and their L/G sequence
    /// yields the leading digit, so 13 digits come from 12 encoded ones.
    /// </summary>
    private static bool DecodeEan13(string pattern, out string? digits)
    {
        digits = null;
        if (pattern.Substring(0, 3) != StringTable.GetText575() || pattern.Substring(45, 5) != StringTable.GetText579() || pattern.Substring(pattern.Length - 3) != StringTable.GetText575())
        {
            return false;
        }

        StringBuilder parity = new StringBuilder(6);
        StringBuilder left = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
        {
            string pattern2 = pattern.Substring(3 + i * 7, 7);
            if (TryPattern(pattern2, LCodes, out var index))
            {
                parity.Append('L');
                left.Append((char)(48 + index));
            }
            else
            {
                if (!TryPattern(pattern2, GCodes, out index))
                {
                    return false;
                }

                parity.Append('G');
                left.Append((char)(48 + index));
            }
        }

        int firstDigit = Array.IndexOf(FirstDigitParities, parity.ToString());
        if (firstDigit < 0)
        {
            return false;
        }

        StringBuilder right = new StringBuilder(6);
        for (int j = 0; j < 6; j++)
        {
            if (!TryPattern(pattern.Substring(50 + j * 7, 7), RCodes, out var index))
            {
                return false;
            }

            right.Append((char)(48 + index));
        }

        return TryVerifyCheckDigit($"{firstDigit}{left}{right}", out digits);
    }

    /// <summary>
    /// Same structure with four digits per half: left at 3 + 7i, centre at 31, right at 36 + 7j,
    /// end guard at 64. Left slices are matched only against LCodes, so no extra digit is derived.
    /// </summary>
    private static bool DecodeEan8(string pattern, out string? digits)
    {
        digits = null;
        if (pattern.Substring(0, 3) != StringTable.GetText575() || pattern.Substring(31, 5) != StringTable.GetText579() || pattern.Substring(pattern.Length - 3) != StringTable.GetText575())
        {
            return false;
        }

        StringBuilder left = new StringBuilder(4);
        for (int i = 0; i < 4; i++)
        {
            if (!TryPattern(pattern.Substring(3 + i * 7, 7), LCodes, out var index))
            {
                return false;
            }

            left.Append((char)(48 + index));
        }

        StringBuilder right = new StringBuilder(4);
        for (int j = 0; j < 4; j++)
        {
            if (!TryPattern(pattern.Substring(36 + j * 7, 7), RCodes, out var index))
            {
                return false;
            }

            right.Append((char)(48 + index));
        }

        return TryVerifyCheckDigit($"{left}{right}", out digits);
    }

    /// <summary>
    /// Passes every character but the last to EanUpc.CalculateCheckDigit and requires the result to
    /// equal that last character; digits stays null on a mismatch.
    /// </summary>
    private static bool TryVerifyCheckDigit(string code, out string? digits)
    {
        digits = null;
        string text = code;
        if (EanUpc.CalculateCheckDigit(text.Substring(0, text.Length - 1)) != code[code.Length - 1])
        {
            return false;
        }

        digits = code;
        return true;
    }

    private static bool TryPattern(string pattern, string[] patterns, out int index)
    {
        index = Array.IndexOf(patterns, pattern);
        return index >= 0;
    }

    /// <summary>
    /// One character per module, in list order: '1' for true, '0' for false.
    /// </summary>
    private static string ToBinary(IReadOnlyList<bool> modules)
    {
        StringBuilder stringBuilder = new StringBuilder(modules.Count);
        foreach (bool item in modules)
        {
            stringBuilder.Append(item ? '1' : '0');
        }

        return stringBuilder.ToString();
    }
}

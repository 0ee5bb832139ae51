/*
 * Turns a digit string into MSI-Plessey modules and reads such modules back into digits. Encode
 * validates the input and appends the check characters that CheckDigits picks from the MOD-10 and
 * MOD-11 calculators. It then writes a start symbol, four bit symbols per character and a stop
 * symbol. MsiReader undoes only that layout: it matches the start and stop strings and rebuilds
 * one digit from every 12 modules in between.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// MSI-Plessey-Codierung. Erfasst numerische Daten mit Blöcken mit Wert 0 und Wert 1:
/// 
/// START 110 + 12 Module je Ziffer + STOPP 1001.
/// </summary>
public static class Msi
{
    /// <summary>Ruhezonenbreite in Modulen beidseits.</summary>
    public const int QuietZoneModules = 12;

    private const string StartPattern = "110";
    private const string StopPattern = "1001";

    /// <summary>
    /// Berechnet die MOD-10-Prüfziffer. Die letzte Ziffer steht an einer ungeraden Position von rechts; die Zahl wird an diesen
    /// Stellen mit 2 multipliziert und dann quersummiert.
    /// </summary>
    public static char CalculateMod10CheckDigit(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        EnsureDigits(digits);

        // Positions count from the right, so the last digit is always odd. For "1234567" the odd
        // digits 1, 3, 5, 7 form the number 1357, and 2 + 4 + 6 = 12 goes to evenSum.
        StringBuilder oddPositions = new();
        int evenSum = 0;
        for (int index = 0; index < digits.Length; index++)
        {
            if ((digits.Length - index) % 2 == 1) oddPositions.Append(digits[index]);
            else evenSum += digits[index] - '0';
        }

        // The odd digits are read as one number, doubled and digit-summed, and BigInteger keeps
        // long inputs exact: 1357 doubled is 2714, with digit sum 14. Empty input has no odd
        // digits, so zero is used instead of parsing an empty string.
        BigInteger doubled = (oddPositions.Length == 0 ? BigInteger.Zero : BigInteger.Parse(oddPositions.ToString(), CultureInfo.InvariantCulture)) * 2;
        int digitSum = 0;
        string doubledText = doubled.ToString(CultureInfo.InvariantCulture);
        foreach (char ch in doubledText) digitSum += ch - '0';
        int total = digitSum + evenSum;
        // The outer modulo turns a total ending in 0 into check 0 instead of 10; 14 + 12 = 26
        // gives check 4.
        int check = (10 - total % 10) % 10;
        return (char)('0' + check);
    }

    /// <summary>
    /// Erfasst MSI-Plessey über reine Ziffernblöcke. Das Eingabetextfeld ist auf Ziffern eingeschränkt.
    /// </summary>
    public static LinearBarcodeSymbol Encode(string data, MsiOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new MsiOptions();
        // Digits are checked first, so an empty string passes EnsureDigits and is rejected by the
        // explicit length test.
        EnsureDigits(data);
        if (data.Length == 0) throw new BarcodeEncodingException(
            StringTable.CachedString816());
        string full = data + CheckDigits(data, options.CheckDigit);
        StringBuilder pattern = new();
        pattern.Append(StringTable.CachedString817());
        foreach (char ch in full)
        {
            int value = ch - '0';
            // Each character yields four bit symbols, most significant first, because shift binds
            // tighter than &; digit 5 (0101) gives the 0, 1, 0, 1 symbols in that order.
            for (int bit = 3; bit >= 0; bit--) pattern.Append((value >> bit & 1) == 1 ? StringTable.CachedString817() : StringTable.CachedString818());
        }

        pattern.Append(StringTable.CachedString819());
        bool[] modules = new bool[pattern.Length];
        for (int index = 0; index < pattern.Length; index++) modules[index] = pattern[index] == '1';

        // The single text segment is centred at half the module width.
        return new LinearBarcodeSymbol(modules, new bool[modules.Length], QuietZoneModules, QuietZoneModules,
            full, full, [new BarcodeTextSegment(full, modules.Length / 2d)]);
    }

    /// <summary>
    /// Berechnet die MOD-11-Prüfziffer. Die letzte Ziffer steht an der rechten Position; das Gewicht läuft danach von 2 bis 7.
    /// </summary>
    public static string CalculateMod11CheckDigit(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        EnsureDigits(digits);
        int sum = 0;
        for (int index = 0; index < digits.Length; index++)
        {
            int multiplier = 2 + index % 6; // 2, 3, 4, 5, 6, 7, 2, 3, ...
            // Indexing from the end gives the last digit weight 2; for "1234567" the products 14,
            // 18, 20, 20, 18, 14, 2 sum to 106.
            sum += (digits[^(index + 1)] - '0') * multiplier;
        }

        // 106 % 11 is 7, so the check is 4. Results 10 and 11 are not single digits and map to
        // fixed strings, and empty input (sum 0) always gives 11.
        int check = 11 - sum % 11;
        return check switch { 10 => StringTable.GetText573(), 11 => StringTable.GetString5(), _ => ((char)('0' + check)).ToString() };
    }

    private static string CheckDigits(string data, MsiCheckDigit checkDigit)
    {
        switch (checkDigit)
        {
            case MsiCheckDigit.None: return string.Empty;
            case MsiCheckDigit.Mod10: return CalculateMod10CheckDigit(data).ToString();
            case MsiCheckDigit.Mod11: return CalculateMod11CheckDigit(data);
            // The second MOD-10 digit is computed over the data with the first check character
            // already appended, so the two calls cannot be swapped.
            case MsiCheckDigit.Mod1010:
            {
                string first = CalculateMod10CheckDigit(data).ToString();
                return first + CalculateMod10CheckDigit(data + first);
            }

            case MsiCheckDigit.Mod1110:
            {
                string first = CalculateMod11CheckDigit(data);
                return first + CalculateMod10CheckDigit(data + first);
            }

            default: throw new BarcodeEncodingException(
                $"{StringTable.CachedString820()}{checkDigit}{StringTable.GetString46()}");
        }
    }

    private static void EnsureDigits(string data)
    {
        foreach (char ch in data)
            if (ch is < '0' or > '9')
                throw new BarcodeEncodingException(
                    $"{StringTable.GetString122()}{ch}{StringTable.CachedString821()}");
    }
}

/// <summary>
/// MSI-Plessey-Dekodierung.
/// </summary>
public static class MsiReader
{
    /// <summary>Dekodiert reine Ziffern aus einer bekannten Struktur mit Start, genau einem STOPP-Block am Ende und
    /// 4-Bit-Wertblöcken.</summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string? digits)
    {
        digits = null;
        if (modules is null || modules.Count < 19) return false; // Start + Stop + 1 Ziffer
        // The modules become a '1'/'0' string so that symbols can be matched as substrings.
        string text = string.Create(modules.Count, modules, static (span, source) =>
        {
            for (int index = 0; index < span.Length; index++) span[index] = source[index] ? '1' : '0';
        });
        if (!text.StartsWith(StringTable.CachedString817(), StringComparison.Ordinal) ||
            !text.EndsWith(StringTable.CachedString819(), StringComparison.Ordinal)) return false;
        // The first 3 and last 4 characters are taken as start and stop; the rest must divide
        // evenly into 12-character digits.
        string middle = text[3..^4];
        if (middle.Length % 12 != 0) return false;
        StringBuilder result = new();
        for (int offset = 0; offset < middle.Length; offset += 12)
        {
            int value = 0;
            for (int bit = 0; bit < 4; bit++)
            {
                // Each digit holds four 3-character bit symbols, read most significant first; any
                // other symbol rejects the whole input.
                string symbol = middle.Substring(offset + bit * 3, 3);
                if (symbol == StringTable.CachedString817()) value = value << 1 | 1;
                else if (symbol == StringTable.CachedString818()) value <<= 1;
                else return false;
            }

            // Four bits can reach 15, so values 10 to 15 are rejected.
            if (value > 9) return false;
            result.Append((char)('0' + value));
        }

        // Check digits are neither verified nor removed; they come back as part of digits.
        digits = result.ToString();
        return true;
    }
}

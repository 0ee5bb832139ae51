using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes the Code 32 variant of Code 39, also known as the Italian Pharmacode.
/// </summary>
public static class Code32
{
    /// <summary>
    /// The 32-character alphabet of the Code 32 data field for its six Code 39 characters:
    /// the ten digits plus the remaining twenty-two of the twenty-six Latin letters.
    /// </summary>
    private const string Base32Alphabet = "0123456789BCDFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Encodes <paramref name="data"/>, left-padded with zeros to Code 32's eight-digit
    /// fixed length, into a Code 32 symbol whose caption is the padded data and its check digit.
    /// </summary>
    /// <param name="data">The data to encode.</param>
    /// <returns>The symbol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException">
    /// <paramref name="data"/> is longer than the code's eight-digit fixed length, is empty,
    /// or contains a character other than a digit.
    /// </exception>
    public static LinearBarcodeSymbol Encode(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Zero-length data is refused rather than padded to eight zeros, and more than eight
        // digits cannot be padded down.
        if (data.Length > 8 || data.Length == 0)
        {
            throw new BarcodeEncodingException(
                "Code 32 has a fixed length of eight digits. The data to encode must be between " +
                "one and eight digits long, and is left-padded with zeros to eight digits.");
        }

        foreach (char c in data)
        {
            if (c is < '0' or > '9')
            {
                throw new BarcodeEncodingException(
                    $"Code 32 encodes only digits. The character '{c}' cannot be encoded.");
            }
        }

        // Padding must come before the check digit, which weights by position from the left: "7"
        // alone gives 7, but "00000007" doubles the 7 in the eighth place to 14, reduced to 5.
        string eightDigits = data.PadLeft(8, '0');
        int check = CheckDigit(eightDigits);
        // The nine-digit value is at most 999,999,999, below 32^6 = 1,073,741,824, so six base-32
        // characters always hold it and the loop below leaves number at zero.
        ulong number = ulong.Parse(eightDigits + (char)('0' + check), CultureInfo.InvariantCulture);

        // The base-32 number's low-order character comes last in the six-character field.
        char[] field = new char[6];
        for (int i = 5; i >= 0; i--)
        {
            field[i] = Base32Alphabet[(int)(number % 32)];
            number /= 32;
        }

        string symbolText = new string(field);
        var innerSymbol = Code39.Encode(symbolText);
        // The caption puts an A before the nine digits; the bars carry only the six base-32
        // characters.
        string caption = "A" + eightDigits + (char)('0' + check);
        bool[] modules = innerSymbol.Modules as bool[] ?? innerSymbol.Modules.ToArray();
        return new LinearBarcodeSymbol(
            modules,
            new bool[modules.Length],
            Code39.QuietZoneModules,
            Code39.QuietZoneModules,
            caption,
            symbolText,
            [new BarcodeTextSegment(caption, modules.Length / 2.0)]);
    }

    /// <summary>
    /// Gets the modulo-10 check digit for <paramref name="eightDigits"/> - the left-padded
    /// eight-digit data field, without its check digit appended.
    /// </summary>
    /// <param name="eightDigits">The eight-digit data field.</param>
    /// <returns>The check digit, from zero to nine.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="eightDigits"/> is <see langword="null"/>.</exception>
    public static int CheckDigit(string eightDigits)
    {
        ArgumentNullException.ThrowIfNull(eightDigits);
        int sum = 0;
        for (int i = 0; i < eightDigits.Length; i++)
        {
            int digit = eightDigits[i] - '0';
            // Odd indices are the second, fourth, sixth and eighth digits. Each is doubled, and a
            // two-digit product loses 9, which sums its digits: 8 gives 16, then 7.
            if (i % 2 == 1)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
        }

        // Example: "00000012" sums 1 plus 2 doubled, giving check digit 5.
        return sum % 10;
    }
}

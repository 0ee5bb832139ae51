using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>
/// The Pharmazentralnummer: the German pharmacy number, a seven-digit
/// article number with a check digit, printed as
/// <c>PZN - 12345678</c> and carried by a Code 39 barcode.
/// </summary>
public static class Pzn
{
    public static LinearBarcodeSymbol Encode(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // One to seven digits are accepted. Shorter numbers are filled with leading zeros below.
        if (data.Length > 7 || data.Length == 0)
        {
            throw new BarcodeEncodingException("Die PZN besteht aus bis zu sieben Ziffern.");
        }

        foreach (var c in data)
        {
            if (c is < '0' or > '9')
            {
                throw new BarcodeEncodingException(
                    $"Das Zeichen '{c}' ist keine Ziffer. Die PZN besteht nur aus Ziffern.");
            }
        }

        var padded = data.PadLeft(7, '0');
        // Padding has to come first, because the weights count from the left. "123" is weighted as
        // positions 5–7 of "0000123", not 1–3.
        var check = CheckDigit(padded);
        if (check == 10)
        {
            // A remainder of ten has no check digit, so such a number is refused.
            throw new BarcodeEncodingException(
                $"Die PZN '{padded}' ergibt die Pruefziffer 10 und ist damit ungueltig — es gibt keine zehnte Ziffer.");
        }

        // The encoded content is a '-' followed by the seven digits and the check digit. This may
        // differ from the display text.
        var encoded = $"-{padded}{(char)('0' + check)}";
        var symbol = Code39.Encode(encoded, options: null);
        var display = $"PZN - {padded}{(char)('0' + check)}";
        // An existing bool[] is reused as is; any other sequence is copied into an array.
        var modules = symbol.Modules is bool[] array ? array : [.. symbol.Modules];
        return new LinearBarcodeSymbol(
            modules,
            new bool[modules.Length],
            quietZoneLeftModules: 10,
            quietZoneRightModules: 10,
            text: display,
            encodedCharacters: encoded,
            caption: [new BarcodeTextSegment(display, modules.Length / 2d)]);
    }

    /// <summary>
    /// The PZN's check rule: the seven digits are weighted 1–7 from the
    /// left, and the check digit is the remainder of the sum on division by
    /// eleven. A remainder of ten has no check digit at all.
    /// </summary>
    public static int CheckDigit(string sevenDigits)
    {
        // No length or digit check is made here. Callers pass seven digits, and the result is
        // 0–10. For "1234567" the sum is 140 and 140 % 11 = 8, which gives PZN - 12345678.
        ArgumentNullException.ThrowIfNull(sevenDigits);
        var sum = 0;
        for (var index = 0; index < sevenDigits.Length; index++)
        {
            sum += (sevenDigits[index] - '0') * (index + 1);
        }

        return sum % 11;
    }
}

/*
 * Checks for one to seven decimal digits, left-pads them to seven, and appends a weighted
 * modulo-11 check digit, rejecting a remainder of 10. The prefixed digits and check digit go
 * through Code 39, and the resulting modules are returned with one text segment.
 */
using System;
using System.Linq;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes a seven-digit pharmacy product number with its modulo-11 check digit as Code 39.
/// </summary>
public static class Pzn
{
	public static LinearBarcodeSymbol Encode(string data)
	{
		ArgumentNullException.ThrowIfNull(data);

		if (data.Length is > 7 or 0)
		{
			throw new BarcodeEncodingException(StringTable.CachedString989());
		}

		foreach (var character in data)
		{
			if (character is < '0' or > '9')
			{
				throw new BarcodeEncodingException($"{StringTable.GetString122()}{character}{StringTable.CachedString990()}");
			}
		}

		// For example "1234" becomes "0001234".
		var digits = data.PadLeft(7, '0');
		var checkDigit = CheckDigit(digits);
		// A remainder of 10 cannot be written as one digit, so such numbers are refused.
		if (checkDigit == 10)
		{
			throw new BarcodeEncodingException(StringTable.CachedString991() + digits + StringTable.CachedString992());
		}

		var encodedText = StringTable.GetString324() + digits + (char)('0' + checkDigit);
		var symbol = Code39.Encode(encodedText, null);
		var displayText = StringTable.CachedString993() + digits + (char)('0' + checkDigit);
		// Reuses the array when Modules already is one; otherwise copies it.
		var modules = symbol.Modules as bool[] ?? symbol.Modules.ToArray();

		return new(modules, new bool[modules.Length], 10, 10, displayText, encodedText, new SingletonList<BarcodeTextSegment>(new BarcodeTextSegment(displayText, modules.Length / 2d)));
	}

	public static int CheckDigit(string sevenDigits)
	{
		ArgumentNullException.ThrowIfNull(sevenDigits);

		// Weights run 1 through 7 by position: "0001234" gives 4 + 10 + 18 + 28 = 60, and 60 % 11
		// = 5.
		var sum = 0;
		for (var index = 0; index < sevenDigits.Length; index++)
		{
			sum += (sevenDigits[index] - '0') * (index + 1);
		}

		return sum % 11;
	}
}

using System;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes Plessey MSI: a continuous two-width barcode for hexadecimal (digits 0-9 and letters A-F) data
/// with a mandatory CRC-8 check.
/// </summary>
/// <remarks>
/// This encoder always emits a CRC-8 (polynomial <c>0xE9</c>, initial value <c>0x00</c>).
/// </remarks>
public static class Plessey
{
	/// <summary>
	/// Start and stop patterns around the data and CRC bits.
	/// </summary>
	private const string Start = "31311331";
	private const string Stop = "331311313";

	/// <summary>
	/// Narrow element used for a 0 data bit.
	/// </summary>
	private const string Narrow = "13";

	/// <summary>
	/// Wide element used for a 1 data bit.
	/// </summary>
	private const string Wide = "31";

	/// <summary>
	/// Used by the CRC loop below, which starts from 0 and shifts the most significant bit out
	/// first.
	/// </summary>
	private const int CrcPolynomial = 0xE9;

	public static LinearBarcodeSymbol Encode(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		if (text.Length == 0)
		{
			throw new BarcodeEncodingException("Plessey MSI requires at least one hexadecimal character.");
		}

		var bits = new List<int>(text.Length * 4);
		foreach (var character in text)
		{
			var nibble = HexValue(character);
			for (var bit = 0; bit < 4; bit++)
			{
				// Each nibble is appended least significant bit first, so 'A' (10) yields 0, 1, 0,
				// 1.
				bits.Add((nibble >> bit) & 1);
			}
		}

		var crc = 0;
		foreach (var bit in bits)
		{
			// Feedback is the top CRC bit XOR the incoming bit; the 0xFF mask keeps crc within one
			// byte.
			var feedback = ((crc >> 7) & 1) ^ bit;
			crc = (crc << 1) & 0xFF;
			if (feedback != 0)
			{
				crc ^= CrcPolynomial;
			}
		}

		// The start pattern ends on a space, so every bit element begins on a bar.
		var bitString = new StringBuilder(Start);
		foreach (var bit in bits)
		{
			bitString.Append(bit == 1 ? Wide : Narrow);
		}

		// CRC bits go out most significant first, the reverse of the data nibbles.
		for (var bit = 7; bit >= 0; bit--)
		{
			bitString.Append(((crc >> bit) & 1) == 1 ? Wide : Narrow);
		}

		bitString.Append(Stop);
		// Upper-casing makes lowercase hex input display the same as uppercase input.
		return ToModules(bitString.ToString(), text.ToUpperInvariant());
	}

	private static int HexValue(char character) => character switch
	{
		>= '0' and <= '9' => character - '0',
		>= 'A' and <= 'F' => character - 'A' + 10,
		>= 'a' and <= 'f' => character - 'a' + 10,
		_ => throw new BarcodeEncodingException($"Character '{character}' is not a hexadecimal digit."),
	};

	/// <summary>
	/// Converts alternating bar/space run lengths (starting with a bar) into a module array.
	/// </summary>
	private static LinearBarcodeSymbol ToModules(string runs, string displayText)
	{
		var modules = new List<bool>();
		var isBar = true;
		foreach (var character in runs)
		{
			// Each character is one run width from 0 to 9; a '0' adds nothing but still flips
			// between bar and space.
			var width = character - '0';
			for (var index = 0; index < width; index++)
			{
				modules.Add(isBar);
			}

			isBar = !isBar;
		}

		return new(modules.ToArray(), new bool[modules.Count], 10, 10, displayText, displayText, Array.Empty<BarcodeTextSegment>());
	}
}

/*
 * Turns digit strings or Royal Mail characters into sequences of PostalBarState bar heights.
 * POSTNET and PLANET share one path that validates digits, adds a check digit and frames
 * five-element digit patterns with full bars. RM4SCC and KIX uppercase the input, look up each
 * character's pattern by its index in a 36-character alphabet and map its letters to bar states.
 * RM4SCC also adds a start ascender, a check character derived from ascender and descender sums
 * taken modulo 6, and a closing full bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes POSTNET, PLANET, RM4SCC and KIX height-modulated postal barcodes.
/// </summary>
public static class PostalBarcodes
{
	/// <summary>
	/// One five-element pattern per digit, indexed by digit value; Append turns '1' into a full bar
	/// and '0' into a tracker.
	/// </summary>
	private static readonly string[] Postnet = [
		"11000", "00011", "00101", "00110", "01001",
		"01010", "01100", "10001", "10010", "10100",
	];

	private static readonly string[] Planet = [
		"00111", "11100", "11010", "11001", "10110",
		"10101", "10011", "01110", "01101", "01011",
	];

	public static IReadOnlyList<PostalBarState> EncodePostnet(string digits)
		=> Encode(digits, Postnet);

	public static IReadOnlyList<PostalBarState> EncodePlanet(string digits)
		=> Encode(digits, Planet);

	private static IReadOnlyList<PostalBarState> Encode(string digits, string[] patterns)
	{
		ArgumentNullException.ThrowIfNull(digits);

		if (digits.Length == 0)
		{
			throw new BarcodeEncodingException("Postal barcodes require at least one digit.");
		}

		// Every character is checked before any bar is built, so a bad digit anywhere throws with
		// no partial output.
		foreach (var character in digits)
		{
			if (character is < '0' or > '9')
			{
				throw new BarcodeEncodingException("Postal barcodes encode digits only.");
			}
		}

		var sum = 0;
		foreach (var character in digits)
		{
			sum += character - '0';
		}
		// The outer modulo maps a sum ending in 0 to check digit 0 rather than 10: for "12" the
		// sum is 3 and the check digit 7, for "1234" the sum is 10 and the check digit 0.
		var checkDigit = (10 - (sum % 10)) % 10;

		// A full framing bar opens the sequence and another closes it after the check pattern, so
		// n digits give 5n + 7 bars.
		var bars = new List<PostalBarState> { PostalBarState.Full };
		foreach (var character in digits)
		{
			Append(bars, patterns[character - '0']);
		}

		Append(bars, patterns[checkDigit]);
		bars.Add(PostalBarState.Full);
		return bars;
	}

	private static void Append(List<PostalBarState> bars, string pattern)
	{
		foreach (var symbol in pattern)
		{
			bars.Add(symbol == '1' ? PostalBarState.Full : PostalBarState.Tracker);
		}
	}

	/// <summary>
	/// Patterns for the 36 characters, in the same order as RoyalMailDatamatrix, so one index links
	/// a character to its pattern.
	/// </summary>
	private static readonly string[] RoyalMailTable = [
		StringTable.CachedString953(), StringTable.CachedString954(), StringTable.CachedString955(), StringTable.CachedString956(), StringTable.CachedString957(), StringTable.CachedString958(),
		StringTable.CachedString959(), StringTable.CachedString960(), StringTable.CachedString961(), StringTable.CachedString962(), StringTable.CachedString963(), StringTable.CachedString964(),
		StringTable.CachedString965(), StringTable.CachedString966(), StringTable.CachedString967(), StringTable.CachedString968(), StringTable.CachedString969(), StringTable.CachedString970(),
		StringTable.CachedString971(), StringTable.CachedString972(), StringTable.CachedString973(), StringTable.CachedString974(), StringTable.CachedString975(), StringTable.CachedString976(),
		StringTable.CachedString977(), StringTable.CachedString978(), StringTable.CachedString979(), StringTable.CachedString980(), StringTable.CachedString981(), StringTable.CachedString982(),
		StringTable.CachedString983(), StringTable.CachedString984(), StringTable.CachedString985(), StringTable.CachedString986(), StringTable.CachedString987(), StringTable.CachedString988(),
	];

	private const string RoyalMailDatamatrix = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

	/// <summary>
	/// Encodes RM4SCC data with its start and stop bars and its check character.
	/// </summary>
	public static IReadOnlyList<PostalBarState> EncodeRm4scc(string data)
	{
		var normalized = RoyalMailData(data);
		var bars = new List<PostalBarState> { PostalBarState.Ascender };
		var row = 0;
		var column = 0;

		foreach (var character in normalized)
		{
			var symbol = RoyalMailSymbol(character);
			AppendRoyalMail(bars, symbol);
			// Only the remainders of these running sums modulo 6 are used, to pick the check
			// character.
			row += RoyalMailValue(AscenderPattern(symbol));
			column += RoyalMailValue(DescenderPattern(symbol));
		}

		var checkCharacter = RoyalMailCharacter(row % 6, column % 6);
		AppendRoyalMail(bars, RoyalMailSymbol(checkCharacter));
		bars.Add(PostalBarState.Full);
		return bars;
	}

	/// <summary>
	/// Encodes KIX data: the RM4SCC characters without start and stop bars or a check character.
	/// </summary>
	public static IReadOnlyList<PostalBarState> EncodeKix(string data)
	{
		var normalized = RoyalMailData(data);
		// No start bar, stop bar or check character, so the output is just the characters'
		// patterns in order.
		var bars = new List<PostalBarState>();
		foreach (var character in normalized)
		{
			AppendRoyalMail(bars, RoyalMailSymbol(character));
		}

		return bars;
	}

	private static string RoyalMailData(string data)
	{
		ArgumentNullException.ThrowIfNull(data);
		if (data.Length == 0)
		{
			throw new BarcodeEncodingException("Royal Mail barcodes require at least one character.");
		}

		// Invariant uppercasing lets lowercase letters match the alphabet; other characters still
		// fail later in RoyalMailSymbol.
		return data.ToUpperInvariant();
	}

	private static string RoyalMailSymbol(char character)
	{
		var index = RoyalMailDatamatrix.IndexOf(character);
		if (index < 0)
		{
			throw new BarcodeEncodingException($"Royal Mail barcodes do not encode character '{character}'.");
		}

		return RoyalMailTable[index];
	}

	/// <summary>
	/// Maps one of six fixed patterns to 0 through 5; any other pattern throws, which also stops
	/// RoyalMailCharacter.
	/// </summary>
	private static int RoyalMailValue(string pattern)
	{
		if (pattern == StringTable.CachedString925())
		{
			return 0;
		}

		if (pattern == StringTable.CachedString769())
		{
			return 1;
		}

		if (pattern == StringTable.CachedString926())
		{
			return 2;
		}

		if (pattern == StringTable.CachedString927())
		{
			return 3;
		}

		if (pattern == StringTable.CachedString819())
		{
			return 4;
		}

		if (pattern == StringTable.CachedString928())
		{
			return 5;
		}

		throw new BarcodeEncodingException(StringTable.CachedString929());
	}

	/// <summary>
	/// Marks bars reaching the top ('A' or 'F') as '1'; DescenderPattern does the same for 'D' or
	/// 'F'.
	/// </summary>
	private static string AscenderPattern(string symbol) => string.Concat(symbol.Select(bar => bar is 'A' or 'F' ? '1' : '0'));
	private static string DescenderPattern(string symbol) => string.Concat(symbol.Select(bar => bar is 'D' or 'F' ? '1' : '0'));

	private static char RoyalMailCharacter(int row, int column)
	{
		// Linear search; the first entry whose ascender and descender values equal row and column
		// gives the character at the same index.
		for (var index = 0; index < RoyalMailTable.Length; index++)
		{
			var symbol = RoyalMailTable[index];
			if (RoyalMailValue(AscenderPattern(symbol)) == row && RoyalMailValue(DescenderPattern(symbol)) == column)
			{
				return RoyalMailDatamatrix[index];
			}
		}

		throw new BarcodeEncodingException("Invalid Royal Mail check sums.");
	}

	private static void AppendRoyalMail(List<PostalBarState> bars, string pattern)
	{
		foreach (var symbol in pattern)
		{
			// Any letter other than 'A', 'D' or 'F' becomes a tracker bar.
			bars.Add(symbol switch
			{
				'A' => PostalBarState.Ascender,
				'D' => PostalBarState.Descender,
				'F' => PostalBarState.Full,
				_ => PostalBarState.Tracker,
			});
		}
	}
}

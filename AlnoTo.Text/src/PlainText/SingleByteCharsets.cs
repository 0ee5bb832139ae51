/*
 * Converts between bytes and chars for five single-byte encodings using 256-entry lookup tables
 * built once by static initializers. Decoding indexes the chosen table directly. Encoding searches
 * a per-encoding reverse dictionary built from the same tables. GetTable is the only switch from
 * encoding kind to table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Text.PlainText;

public static class SingleByteCharsets
{
	const string WINDOWS_1252 = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ";

	const string CP850 = "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜø£Ø×ƒáíóúñÑªº¿®¬½¼¡«»░▒▓│┤ÁÂÀ©╣║╗╝¢¥┐└┴┬├─┼ãÃ╚╔╩╦╠═╬¤ðÐÊËÈıÍÎÏ┘┌█▄¦Ì▀ÓßÔÒõÕµþÞÚÛÙýÝ¯´\u00AD±‗¾¶§÷¸°¨·¹³²■\u00A0";

	const string MAC_ROMAN = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

	/// <summary>
	/// Each table has 256 entries, so every byte value is a valid index.
	/// </summary>
	static readonly char[] WINDOWS_1252_TABLE = InitWindows1252();

	static readonly char[] ISO_8859_1_TABLE = InitIso8859_1();

	static readonly char[] ISO_8859_15_TABLE = InitIso8859_15();

	/// <summary>
	/// Bytes from 0x80 upward take the string's chars in order; slots past its length stay '\0'.
	/// </summary>
	static readonly char[] CP850_TABLE = InitWithTail(CP850);

	static readonly char[] MAC_ROMAN_TABLE = InitWithTail(MAC_ROMAN);

	public static IReadOnlyList<TextEncodingKind> All { get; } = [TextEncodingKind.Windows1252, TextEncodingKind.Iso8859_1, TextEncodingKind.Iso8859_15, TextEncodingKind.Cp850, TextEncodingKind.MacRoman];

	/// <summary>
	/// Must stay declared after the tables and All: static initializers run in textual order, and
	/// BuildReverseTables reads both.
	/// </summary>
	static readonly Dictionary<TextEncodingKind, Dictionary<char, byte>> _reverseTables = BuildReverseTables();

	public static char Decode(TextEncodingKind kind, byte value)
	{
		return (char)GetTable(kind)[(int)value];
	}

	/// <summary>
	/// Produces exactly one char per byte; empty input gives an empty string.
	/// </summary>
	public static string DecodeAll(TextEncodingKind kind, ReadOnlySpan<byte> data)
	{
		char[] array = GetTable(kind);
		char[] array2 = new char[data.Length];
		for (int i = 0; i < data.Length; i++)
		{
			array2[i] = (char)array[data[i]];
		}
		return new string(array2);
	}

	/// <summary>
	/// Returns false when the char has no byte in this encoding; a kind outside All throws instead.
	/// </summary>
	public static bool TryEncode(TextEncodingKind kind, char value, out byte encoded)
	{
		Dictionary<char, byte> value2;
		if (!_reverseTables.TryGetValue(kind, out value2))
		{
			throw new NotSupportedException($"Encoding '{kind}' wird nicht unterstuetzt.");
		}
		return value2.TryGetValue(value, out encoded);
	}

	public static bool IsSingleByte(TextEncodingKind kind)
	{
		return All.Contains(kind);
	}

	internal static char[] GetTable(TextEncodingKind kind)
	{
		return kind switch
		{
			TextEncodingKind.Windows1252 => WINDOWS_1252_TABLE, 
			TextEncodingKind.Iso8859_1 => ISO_8859_1_TABLE, 
			TextEncodingKind.Iso8859_15 => ISO_8859_15_TABLE, 
			TextEncodingKind.Cp850 => CP850_TABLE, 
			TextEncodingKind.MacRoman => MAC_ROMAN_TABLE, 
			_ => throw new NotSupportedException($"Encoding '{kind}' wird nicht unterstuetzt."), 
		};
	}

	private static char[] InitIso8859_1()
	{
		char[] array = new char[256];
		for (int i = 0; i < 256; i++)
		{
			array[i] = (char)i;
		}
		return array;
	}

	private static char[] InitWindows1252()
	{
		// Starts from the identity table, so any byte the string does not cover keeps its
		// ISO-8859-1 value.
		char[] array = InitIso8859_1();
		for (int i = 0; i < WINDOWS_1252.Length; i++)
		{
			array[0x80 + i] = WINDOWS_1252[i];
		}
		return array;
	}

	private static char[] InitIso8859_15()
	{
		// Identical to ISO-8859-1 except these eight positions between 0xA4 and 0xBE.
		char[] array = InitIso8859_1();
		array[164] = '€';
		array[166] = 'Š';
		array[168] = 'š';
		array[180] = 'Ž';
		array[184] = 'ž';
		array[188] = 'Œ';
		array[189] = 'œ';
		array[190] = 'Ÿ';
		return array;
	}

	private static char[] InitWithTail(string tail)
	{
		char[] array = new char[256];
		for (int i = 0; i < 128; i++)
		{
			array[i] = (char)i;
		}
		for (int j = 0; j < tail.Length; j++)
		{
			array[0x80 + j] = tail[j];
		}
		return array;
	}

	private static Dictionary<TextEncodingKind, Dictionary<char, byte>> BuildReverseTables()
	{
		Dictionary<TextEncodingKind, Dictionary<char, byte>> dictionary = new Dictionary<TextEncodingKind, Dictionary<char, byte>>();
		foreach (TextEncodingKind item in All)
		{
			char[] array = GetTable(item);
			Dictionary<char, byte> dictionary2 = new Dictionary<char, byte>(256);
			for (int i = 0; i < 256; i++)
			{
				// TryAdd keeps the first, lowest byte for a repeated char, e.g. unfilled '\0'
				// slots in a tail table all encode back to byte 0.
				dictionary2.TryAdd(array[i], (byte)i);
			}
			dictionary[item] = dictionary2;
		}
		return dictionary;
	}
}

/*
 * Maps bytes to characters and back for five single-byte encodings, each through a 256-entry char
 * table indexed by byte value. The tables are built once in static initializers, either by
 * patching a Latin-1 identity table or by appending a 128-character upper-half string to ASCII. A
 * reverse dictionary per encoding is built from those same tables for encoding. Any kind outside
 * All throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Text.PlainText;

public static class SingleByteCharsets
{
	public static IReadOnlyList<TextEncodingKind> All { get; } = [
		TextEncodingKind.Windows1252,
		TextEncodingKind.Iso8859_1,
		TextEncodingKind.Iso8859_15,
		TextEncodingKind.Cp850,
		TextEncodingKind.MacRoman
	];

	/// <summary>
	/// A byte is always 0–255, so it can never index past the 256-entry table.
	/// </summary>
	public static char Decode(TextEncodingKind kind, byte value) =>
		Table(kind)[value];

	public static string DecodeAll(TextEncodingKind kind, ReadOnlySpan<byte> data)
	{
		// The table is fetched once, outside the per-byte loop; an empty span yields an empty
		// string.
		var Chars = Table(kind);
		var Buffer = new char[data.Length];
		for (var I = 0; I < data.Length; I++)
			Buffer[I] = Chars[data[I]];
		return new string(Buffer);
	}

	public static bool TryEncode(TextEncodingKind kind, char value, out byte encoded)
	{
		if (!Reverse.TryGetValue(kind, out var Map))
			throw new NotSupportedException($"{kind} ist keine Einzelbyte-Kodierung.");
		// Returns false, with encoded set to 0, when no byte maps to the character. For example,
		// ISO 8859-15 with U+00A4 fails because slot 0xA4 now holds '€', and '€' encodes to 0xA4.
		return Map.TryGetValue(value, out encoded);
	}

	public static bool IsSingleByte(TextEncodingKind kind) => All.Contains(kind);

	/// <summary>
	/// Throws for kinds without a table; both decoding and BuildReverse go through here.
	/// </summary>
	internal static char[] Table(TextEncodingKind Kind) => Kind switch
	{
		TextEncodingKind.Windows1252 => Windows1252Table,
		TextEncodingKind.Iso8859_1 => Iso88591Table,
		TextEncodingKind.Iso8859_15 => Iso885915Table,
		TextEncodingKind.Cp850 => Cp850Table,
		TextEncodingKind.MacRoman => MacRomanTable,
		_ => throw new NotSupportedException($"{Kind} ist keine Einzelbyte-Kodierung.")
	};

	/// <summary>ISO 8859-1: Byte N ist U+00N.</summary>
	private static char[] BuildLatin1()
	{
		var Table = new char[256];
		for (var I = 0; I < 256; I++)
			Table[I] = (char)I;
		return Table;
	}

	private static char[] BuildWindows1252()
	{
		var Table = BuildLatin1();
		// Only slots from 0x80 onward are overwritten, one per character of Cp1252High, so the
		// lower half stays Latin-1.
		for (var I = 0; I < Cp1252High.Length; I++)
			Table[0x80 + I] = Cp1252High[I];
		return Table;
	}

	/// <summary>Latin-9 tauscht acht der Latin-1-Sonderzeichen gegen Euro, Š, š, Ž, ž, Œ, œ und Ÿ.</summary>
	private static char[] BuildIso885915()
	{
		var Table = BuildLatin1();
		Table[0xA4] = '€';
		Table[0xA6] = 'Š';
		Table[0xA8] = 'š';
		Table[0xB4] = 'Ž';
		Table[0xB8] = 'ž';
		Table[0xBC] = 'Œ';
		Table[0xBD] = 'œ';
		Table[0xBE] = 'Ÿ';
		return Table;
	}

	/// <summary>Nur die obere Hälfte; die ersten 128 Byte sind ASCII.</summary>
	private static char[] BuildFromHigh(string High)
	{
		var Table = new char[256];
		for (var I = 0; I < 0x80; I++)
			Table[I] = (char)I;
		// Slots beyond High's length stay '\0'; a string longer than 128 characters would index
		// past the table.
		for (var I = 0; I < High.Length; I++)
			Table[0x80 + I] = High[I];
		return Table;
	}

	private static Dictionary<TextEncodingKind, Dictionary<char, byte>> BuildReverse()
	{
		var Map = new Dictionary<TextEncodingKind, Dictionary<char, byte>>();
		foreach (var Kind in All)
		{
			var Chars = Table(Kind);
			var Lookup = new Dictionary<char, byte>(256);
			for (var I = 0; I < 256; I++)
				Lookup.TryAdd(Chars[I], (byte)I); // erstes Byte gewinnt, falls ein Zeichen doppelt vorkommt
			Map[Kind] = Lookup;
		}
		return Map;
	}

	private const string Cp1252High =
		"€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ" +
		"\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏ" +
		"ÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ";

	private const string Cp850High =
		"ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜø£Ø×ƒáíóúñÑªº¿®¬½¼¡«»░▒▓│┤ÁÂÀ©╣║╗╝¢¥┐" +
		"└┴┬├─┼ãÃ╚╔╩╦╠═╬¤ðÐÊËÈıÍÎÏ┘┌█▄¦Ì▀ÓßÔÒõÕµþÞÚÛÙýÝ¯´\u00AD±‗¾¶§÷¸°¨·¹³²■\u00A0";

	private const string MacRomanHigh =
		"ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø" +
		"¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

	private static readonly char[] Windows1252Table = BuildWindows1252();
	private static readonly char[] Iso88591Table = BuildLatin1();
	private static readonly char[] Iso885915Table = BuildIso885915();
	private static readonly char[] Cp850Table = BuildFromHigh(Cp850High);
	private static readonly char[] MacRomanTable = BuildFromHigh(MacRomanHigh);

	/// <summary>
	/// Declared after the table fields because static initializers run in textual order; if placed
	/// earlier, Table would hand BuildReverse null tables.
	/// </summary>
	private static readonly Dictionary<TextEncodingKind, Dictionary<char, byte>> Reverse = BuildReverse();
}

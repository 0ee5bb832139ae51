/*
 * Guesses the encoding of a byte span by running tests in a fixed order. It checks for a byte
 * order mark, empty input, BOM-less UTF-16 by where the zero bytes fall, a binary heuristic, pure
 * ASCII and strict UTF-8 validity. If none of these decides, it scores each single-byte charset.
 * Each step returns a TextEncodingDetection, and only a mark sets IsConfident and a nonzero mark
 * length. DecodeDetected feeds that result to Decode after slicing off the mark.
 */
namespace AlnoTo.Text.PlainText;

public static class TextEncodingDetector
{
	private static bool IsExclusiveUtf8Scalar(char b)
		=> b switch
		{
			'Œ' or 'œ' or 'Š' or 'š' or 'Ÿ' or 'Ž' or 'ž' => true,
			_ => b is >= 'À' and <= 'ÿ' and not ('×' or '÷'),
		};

	private static bool IsC1Control(char b) => b is >= '\x80' and <= '\x9F';

	public static TextEncodingDetection Detect(ReadOnlySpan<byte> data)
	{
		if (HasByteOrderMark(data, out var encoding, out var length))
			return new TextEncodingDetection(encoding, 1, IsConfident: true, length, AppearsBinary: false);

		if (data.Length is 0)
			return new TextEncodingDetection(TextEncodingKind.Ascii, 1, IsConfident: false, 0, AppearsBinary: false);

		// Runs before the binary test because UTF-16 text in the ASCII range is about half zero
		// bytes, which IsProbablyBinary would count as suspicious.
		if (TryDetectBomlessUnicode(data, out var unicodeEncoding))
			return new TextEncodingDetection(unicodeEncoding, 0.8, IsConfident: false, 0, AppearsBinary: false);

		if (IsProbablyBinary(data))
			return new TextEncodingDetection(TextEncodingKind.Unknown, 0, IsConfident: false, 0, AppearsBinary: true);

		var hasHighByte = false;
		foreach (var b in data)
			if (b > 127) { hasHighByte = true; break; }
		if (!hasHighByte)
			return new TextEncodingDetection(TextEncodingKind.Ascii, 1, IsConfident: false, 0, AppearsBinary: false);

		if (IsValidUtf8(data))
			return new TextEncodingDetection(TextEncodingKind.Utf8, 0.9, IsConfident: false, 0, AppearsBinary: false);

		var (encoding2, confidence) = DetectSingleByteCharset(data);
		return new TextEncodingDetection(encoding2, confidence, IsConfident: false, 0, AppearsBinary: false);
	}

	public static string DecodeDetected(ReadOnlySpan<byte> data, out TextEncodingDetection detection)
	{
		detection = Detect(data);
		return Decode(data[detection.ByteOrderMarkLength..], detection.Kind);
	}

	/// <summary>
	/// Unknown is decoded as Windows1252, and any kind not named here goes to
	/// SingleByteCharsets.DecodeAll.
	/// </summary>
	public static string Decode(ReadOnlySpan<byte> data, TextEncodingKind kind)
		=> data.Length is 0 ? string.Empty : kind switch
		{
			TextEncodingKind.Utf8 => System.Text.Encoding.UTF8.GetString(data),
			TextEncodingKind.Utf16Le => System.Text.Encoding.Unicode.GetString(data),
			TextEncodingKind.Utf16Be => System.Text.Encoding.BigEndianUnicode.GetString(data),
			TextEncodingKind.Utf32Le => new System.Text.UTF32Encoding(bigEndian: false, byteOrderMark: false).GetString(data.ToArray()),
			TextEncodingKind.Utf32Be => new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: false).GetString(data.ToArray()),
			TextEncodingKind.Ascii => System.Text.Encoding.ASCII.GetString(data),
			TextEncodingKind.Unknown => SingleByteCharsets.DecodeAll(TextEncodingKind.Windows1252, data),
			_ => SingleByteCharsets.DecodeAll(kind, data),
		};

	/// <summary>
	/// Returns the sequences HasByteOrderMark recognises, and an empty array for kinds without a
	/// mark.
	/// </summary>
	public static byte[] ByteOrderMark(TextEncodingKind kind)
		=> kind switch
		{
			TextEncodingKind.Utf8 => [0xEF, 0xBB, 0xBF],
			TextEncodingKind.Utf16Le => [0xFF, 0xFE],
			TextEncodingKind.Utf16Be => [0xFE, 0xFF],
			TextEncodingKind.Utf32Le => [0xFF, 0xFE, 0x00, 0x00],
			TextEncodingKind.Utf32Be => [0x00, 0x00, 0xFE, 0xFF],
			_ => [],
		};

	private static bool HasByteOrderMark(ReadOnlySpan<byte> data, out TextEncodingKind encoding, out int length)
	{
		// UTF-32LE is tested before UTF-16LE because its mark FF FE 00 00 begins with the UTF-16LE
		// mark FF FE.
		if (data.Length >= 4 && data[0] is 0xFF && data[1] is 0xFE && data[2] is 0 && data[3] is 0)
		{
			encoding = TextEncodingKind.Utf32Le;
			length = 4;
			return true;
		}
		if (data.Length >= 4 && data[0] is 0 && data[1] is 0 && data[2] is 0xFE && data[3] is 0xFF)
		{
			encoding = TextEncodingKind.Utf32Be;
			length = 4;
			return true;
		}
		if (data.Length >= 3 && data[0] is 0xEF && data[1] is 0xBB && data[2] is 0xBF)
		{
			encoding = TextEncodingKind.Utf8;
			length = 3;
			return true;
		}
		if (data.Length >= 2 && data[0] is 0xFF && data[1] is 0xFE)
		{
			encoding = TextEncodingKind.Utf16Le;
			length = 2;
			return true;
		}
		if (data.Length >= 2 && data[0] is 0xFE && data[1] is 0xFF)
		{
			encoding = TextEncodingKind.Utf16Be;
			length = 2;
			return true;
		}

		encoding = TextEncodingKind.Unknown;
		length = 0;
		return false;
	}

	private static bool TryDetectBomlessUnicode(ReadOnlySpan<byte> data, out TextEncodingKind encoding)
	{
		encoding = TextEncodingKind.Unknown;
		if (data.Length < 4 || data.Length % 2 is not 0) return false;

		int even = 0, odd = 0;
		for (var i = 0; i < data.Length; i++)
			if (data[i] is 0)
				if (i % 2 is 0) even++; else odd++;

		var pairs = data.Length / 2;
		// Little-endian text in the ASCII range has its zero high bytes at odd indices. A side
		// wins when at least 90% of pairs have a zero there and at most 10% have one on the other
		// side. Example: 41 00 42 00 has 2 pairs, odd = 2 and even = 0, so 20 >= 18 and 0 <= 2
		// gives Utf16Le.
		if (odd * 10 >= pairs * 9 && even * 10 <= pairs) { encoding = TextEncodingKind.Utf16Le; return true; }
		if (even * 10 >= pairs * 9 && odd * 10 <= pairs) { encoding = TextEncodingKind.Utf16Be; return true; }

		return false;
	}

	private static bool IsProbablyBinary(ReadOnlySpan<byte> data)
	{
		var suspicious = 0;
		foreach (var b in data)
		{
			if (b is 9 or 10 or 12 or 13 or 27) continue;
			if (b < 32 || b is 127) suspicious++;
		}
		// Tab, LF, FF, CR and ESC are allowed; other controls and DEL count, and more than a fifth
		// marks binary, e.g. 3 of 10 bytes gives 15 > 10.
		return suspicious * 5 > data.Length;
	}

	private static bool IsValidUtf8(ReadOnlySpan<byte> data)
	{
		for (var i = 0; i < data.Length;)
		{
			var b = data[i];
			if (b < 0x80) { i++; continue; }

			int extra, value, min;
			// The lead ranges exclude C0, C1 and F5 to FF, and min rejects overlong forms such as
			// E0 80 80.
			if (b is >= 0xC2 and <= 0xDF) { value = b & 0x1F; min = 0x80; extra = 1; }
			else if (b is >= 0xE0 and <= 0xEF) { value = b & 0x0F; min = 0x800; extra = 2; }
			else if (b is >= 0xF0 and <= 0xF4) { value = b & 0x07; min = 0x10000; extra = 3; }
			else return false;

			// The sequence spans i through i + extra, so that index must lie inside the data.
			if (i + extra >= data.Length) return false;
			for (var j = 1; j <= extra; j++)
			{
				var next = data[i + j];
				if (next is < 0x80 or > 0xBF) return false;
				value = value << 6 | next & 0x3F;
			}
			// Values above U+10FFFF and surrogate code points are rejected.
			if (value < min || value > 0x10FFFF || value is >= 0xD800 and <= 0xDFFF) return false;
			i += extra + 1;
		}
		return true;
	}

	private static (TextEncodingKind Encoding, double Confidence) DetectSingleByteCharset(ReadOnlySpan<byte> data)
	{
		var best = TextEncodingKind.Windows1252;
		var bestScore = int.MinValue;
		var highBytes = 0;
		foreach (var b in data) if (b > 127) highBytes++;

		foreach (var candidate in SingleByteCharsets.All)
		{
			var score = ScoreCharset(data, candidate);
			// Only a strictly higher score replaces the best, so on ties the earlier charset in
			// SingleByteCharsets.All wins.
			if (score <= bestScore) continue;
			best = candidate;
			bestScore = score;
		}

		// A high byte scores at most 3, so dividing by 3 * highBytes maps the score to 0..1 and
		// confidence to 0.4..0.75; e.g. score 6 with 4 high bytes gives 0.5 and 0.575.
		var normalized = highBytes is 0 ? 0 : Math.Clamp(bestScore / (3.0 * highBytes), 0, 1);
		return (best, 0.4 + 0.35 * normalized);
	}

	private static int ScoreCharset(ReadOnlySpan<byte> data, TextEncodingKind encoding)
	{
		var chars = SingleByteCharsets.GetTable(encoding);
		var score = 0;

		for (var i = 0; i < data.Length; i++)
		{
			if (data[i] <= 127) continue;
			var value = chars[data[i]];
			// Neighbours are mapped through the same table, and the text edges count as spaces.
			var previous = i > 0 ? chars[data[i - 1]] : ' ';
			var next = i + 1 < data.Length ? chars[data[i + 1]] : ' ';
			var isWordCharacter = char.IsLetter(previous) || char.IsLetter(next);

			// A C1 control costs 10. A letter in the IsExclusiveUtf8Scalar set earns 3 next to a
			// letter and 2 otherwise, and any other letter earns 1. A non-letter between two
			// letters costs 1.
			if (IsC1Control(value)) score -= 10;
			else if (IsExclusiveUtf8Scalar(value)) score += isWordCharacter ? 3 : 2;
			else if (char.IsLetter(value)) score++;
			else if (char.IsLetter(previous) && char.IsLetter(next)) score--;
		}

		return score;
	}
}

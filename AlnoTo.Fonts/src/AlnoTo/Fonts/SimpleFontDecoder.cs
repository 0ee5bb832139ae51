using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Decodes text drawn with Type 1 / TrueType (one byte per glyph) fonts.
/// Resolution order: encoding Differences override -> base encoding byte
/// (WinAnsi/MacRoman/...) -> replacement character.
/// Widths come from the font's own Widths array, falling back to the
/// standard metrics of the mapped standard font. Tj/TJ/'/" strings are
/// 8-bit here, so this decoder is always "simple".
/// </summary>
public sealed class SimpleFontDecoder : IFontDecoder
{
	private const char Replacement = '�';
	private const string FallbackEncoding = "WinAnsiEncoding";

	private readonly string _baseEncoding;
	private readonly IReadOnlyDictionary<int, string>? _differences;
	private readonly IReadOnlyList<double>? _widths;
	private readonly int _firstChar;
	private readonly double _defaultWidth;
	private readonly StandardFont? _standardFont;

	/// <summary>
	/// Creates a simple (one-byte) font decoder.
	/// </summary>
	/// <param name="baseEncodingName">The base encoding name (defaults to <c>WinAnsiEncoding</c> when empty).</param>
	/// <param name="differences">Encoding Differences mapping code to glyph name, or <see langword="null"/>.</param>
	/// <param name="widths">The font's Widths array, or <see langword="null"/>.</param>
	/// <param name="firstChar">The first character code the widths start at.</param>
	/// <param name="defaultWidth">The width used when no width is defined.</param>
	/// <param name="standardFont">The mapped standard font used for width fallback, or <see langword="null"/>.</param>
	public SimpleFontDecoder(
		string? baseEncodingName,
		IReadOnlyDictionary<int, string>? differences,
		IReadOnlyList<double>? widths,
		int firstChar,
		double defaultWidth,
		StandardFont? standardFont = null)
	{
		// A null or empty name both select WinAnsiEncoding.
		_baseEncoding = string.IsNullOrEmpty(baseEncodingName) ? FallbackEncoding : baseEncodingName;
		_differences = differences;
		_widths = widths;
		_firstChar = firstChar;
		_defaultWidth = defaultWidth;
		_standardFont = standardFont;
	}

	/// <inheritdoc />
	public string Decode(ReadOnlySpan<byte> bytes)
	{
		if (bytes.IsEmpty) return string.Empty;
		var sb = new StringBuilder(bytes.Length);
		foreach (var b in bytes)
			sb.Append(Glyph(b));
		return sb.ToString();
	}

	/// <inheritdoc />
	public double Width(ReadOnlySpan<byte> bytes)
	{
		var total = 0.0;
		foreach (var b in bytes)
			total += CodeWidth(b) / 1000.0;
		return total;
	}

	/// <inheritdoc />
	public int CodeCount(ReadOnlySpan<byte> bytes) => bytes.Length;

	private string Glyph(byte code)
	{
		// Differences override the base encoding and name the real glyph.
		if (_differences is not null
			&& _differences.TryGetValue(code, out var glyphName)
			&& GlyphNames.TryToUnicode(glyphName, out var scalar))
			return scalar;

		if (StandardEncodings.TryDecode(_baseEncoding, code, out var ch))
			return ch.ToString();

		// An unmapped code still yields a character, so no byte is dropped from the decoded text.
		return Replacement.ToString();
	}

	private double CodeWidth(byte code)
	{
		// An explicit Widths array is authoritative for its range.
		if (_widths is not null)
		{
			// Codes below FirstChar give a negative index and fall through to the fallbacks.
			// Example: FirstChar 32 and code 65 read Widths[33].
			var index = code - _firstChar;
			if (index >= 0 && index < _widths.Count)
				return _widths[index];
		}

		if (_standardFont is { } font)
		{
			var glyph = Glyph(code);
			// Standard metrics are looked up by a single char, so a glyph decoding to two or more
			// chars uses the default width.
			if (glyph.Length == 1)
				return Standard14Fonts.GlyphWidth(font, glyph[0]);
		}

		return _defaultWidth;
	}
}

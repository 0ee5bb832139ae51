/*
 * Turns an SVG fill or stroke string into an SvgPaint, or throws InvalidDataException. Parse trims
 * the text and handles the keyword forms and url() itself. Everything else goes through
 * ParseNonUrlPaint, which tries hex, then rgb(), then the named-color table. ParseUrl reuses
 * ParseNonUrlPaint for the text after the closing parenthesis, so a fallback is none, a hex value,
 * rgb() or a named color.
 */
using System.Runtime.CompilerServices;
using System.Globalization;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Paint property lexer: <c>none</c>, <c>transparent</c>, <c>currentColor</c>,
/// <c>url(#id)</c> with an optional fallback, <c>#RRGGBB</c>, <c>#RGB</c>,
/// <c>rgb()</c> number/percentage triplets and named colors. Anything else
/// raises.
/// </summary>
public static class SvgPaintParser
{
	/// <summary>
	/// Parses one presentation value the renderer understands. Throws
	/// <see cref="InvalidDataException"/> for inputs outside that subset.
	/// </summary>
	public static SvgPaint Parse(string value)
	{
		// A null value becomes empty and reaches the empty-input exception instead of a
		// NullReferenceException.
		var text = value?.Trim() ?? string.Empty;
		if (text.Length == 0)
		{
			throw new System.IO.InvalidDataException("Cadena de paint vacia.");
		}

		if (text.Equals("none", StringComparison.OrdinalIgnoreCase)
			|| text.Equals("transparent", StringComparison.OrdinalIgnoreCase))
		{
			return SvgPaint.None;
		}
		if (text.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
		{
			return new SvgPaint(SvgPaintKind.CurrentColor);
		}

		if (text.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
		{
			return ParseUrl(text);
		}

		return ParseNonUrlPaint(text);
	}

	private static SvgPaint ParseNonUrlPaint(string text)
	{
		if (text.StartsWith('#'))
		{
			return ParseHex(text);
		}

		if (text.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase))
		{
			return ParseRgbFunction(text);
		}

		if (!SvgNamedColors.TryGet(text, out var named))
		{
			throw new System.IO.InvalidDataException($"Color SVG desconocido: {text}");
		}

		return named;
	}

	private static SvgPaint ParseHex(string text)
	{
		var span = text.AsSpan(1);
		switch (span.Length)
		{
			// Each short-form digit is repeated to fill a byte: #F80 gives 15*16+15 = 255, so 1.0;
			// 8*16+8 = 136, so 0.533; and 0, so 0.
			case 3
				when TryParseHexDigit(span[0], out var r) && TryParseHexDigit(span[1], out var g) && TryParseHexDigit(span[2], out var b):
				return SvgPaint.Rgb(((r * 16) + r) / 255.0, ((g * 16) + g) / 255.0, ((b * 16) + b) / 255.0);
			// Six hex digits always fit in an int. Any length other than 3 or 6, or an invalid
			// digit, falls through to the throw.
			case 6 when int.TryParse(span, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb):
				return SvgPaint.Rgb(((rgb >> 16) & 0xFF) / 255.0, ((rgb >> 8) & 0xFF) / 255.0, (rgb & 0xFF) / 255.0);
		}

		throw new System.IO.InvalidDataException($"Color hexadecimal SVG invalido: {text}");
	}

	private static SvgPaint ParseRgbFunction(string text)
	{
		var close = text.IndexOf(')', StringComparison.Ordinal);
		if (close < 0)
		{
			throw new System.IO.InvalidDataException($"Paréntesis rgb() no cerrado: {text}");
		}

		// The first closing parenthesis must also be the last character, so text after rgb() is
		// rejected.
		if (close != text.Length - 1)
		{
			throw new System.IO.InvalidDataException($"Texto sobrante tras rgb(): {text}");
		}

		var args = text.AsSpan(4, close - 4);
		var scanner = new AlnoTo.Grafik.SvgNumberScanner(args);
		Span<double> channel = stackalloc double[3];
		for (var i = 0; i < 3; i++)
		{
			if (!scanner.TryReadNumber(out var raw))
			{
				throw new System.IO.InvalidDataException($"Número inválido en rgb(): {text}");
			}

			// A % following a number switches only that channel to a percentage, and each result
			// is clamped to 0..1: 50% gives 0.5, 255 gives 1.0, and 300 gives 300/255, clamped to
			// 1.0.
			var percent = scanner.PeekNonSeparator() == '%';
			if (percent)
			{
				scanner.Advance();
			}

			channel[i] = Math.Clamp(percent ? raw / 100.0 : raw / 255.0, 0, 1);
		}

		// Any text the scanner leaves after the third channel raises.
		if (!scanner.AtEnd)
		{
			throw new System.IO.InvalidDataException($"Mezcla de separadores rgb() (`,` y blancos): {text}");
		}

		return SvgPaint.Rgb(channel[0], channel[1], channel[2]);
	}

	private static SvgPaint ParseUrl(string text)
	{
		var close = text.IndexOf(')', StringComparison.Ordinal);
		if (close < 0)
		{
			throw new System.IO.InvalidDataException($"Paréntesis url() no cerrado: {text}");
		}

		// Surrounding whitespace and quotes are stripped, so url('#g') and url(#g) both give #g. A
		// bare # is rejected by the length check.
		var argument = text[4..close].Trim().Trim('\'', '"');
		if (!argument.StartsWith('#') || argument.Length < 2)
		{
			throw new System.IO.InvalidDataException($"url() con URL distinta de un identificador local (#id): {text}");
		}

		SvgPaint? fallback = null;
		// Text after the first closing parenthesis is taken as the fallback paint.
		var suffix = text[(close + 1)..].Trim();
		if (suffix.Length > 0)
		{
			fallback = suffix.Equals("none", StringComparison.OrdinalIgnoreCase)
				? SvgPaint.None
				: ParseNonUrlPaint(suffix);
		}

		// ReferenceId keeps the id without its leading #.
		return new SvgPaint(SvgPaintKind.Reference, Fallback: fallback, ReferenceId: argument[1..]);
	}

	internal static bool TryParseHexDigit(char ch, out int value)
	{
		// Digits map to 0-9 and a-f or A-F map to 10-15. Anything else sets -1 and returns false.
		value = char.IsAsciiDigit(ch)
			? ch - '0'
			: char.IsAsciiHexDigit(ch)
				? char.ToLowerInvariant(ch) - 'a' + 10
				: -1;
		return value >= 0;
	}
}

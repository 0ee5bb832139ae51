using System;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// font-agnostischer <see cref="IFontDecoder"/>: zerlegt die content-Bytes 8-bit-transparent,
/// bildet jeden Code über <b>glyphname → unicode</b> (Priorität Differences > Base-Encoding)
/// bzw. <b>Code → unicode</b> (Base-Encoding) ab und liefert Breiten aus
/// Widths[code−FirstChar]/1000 mit AFM-Fallback bei nicht eingebetteten Standard-14-Schriften.
/// </summary>
public sealed class SimpleFontDecoder : IFontDecoder
{
    /// <summary>
    /// U+FFFD is returned for codes that have no mapping.
    /// </summary>
    private const char ReplacementCharacter = '�';
    private const string DefaultBaseEncoding = "WinAnsiEncoding";

    private readonly string _baseEncodingName;
    private readonly IReadOnlyDictionary<int, string>? _differences;   // code → glyphname
    private readonly IReadOnlyList<double>? _widths;                    // unscaled für FirstChar…LastChar
    private readonly int _firstChar;
    private readonly double _defaultWidth;                              // 1000-Einheiten
    private readonly StandardFont? _standardFont;                        // nicht eingebettete Standard-14-Schrift

    public SimpleFontDecoder(string baseEncodingName,
        IReadOnlyDictionary<int, string>? differences,
        IReadOnlyList<double>? widths,
        int firstChar,
        double defaultWidth,
        StandardFont? standardFont = null)
    {
        // fehlender BaseEncodingName → WinAnsiEncoding
        _baseEncodingName = string.IsNullOrEmpty(baseEncodingName) ? DefaultBaseEncoding : baseEncodingName;
        _differences = differences;
        _widths = widths;
        _firstChar = firstChar;
        _defaultWidth = defaultWidth;
        _standardFont = standardFont;
    }

    public string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return string.Empty;
        }
        var sb = new StringBuilder(bytes.Length);
        foreach (byte code in bytes)
        {
            // Each byte is one code. A Differences name may map to more than one char, so the
            // result can be longer than the input.
            sb.Append(DecodeOne(code));
        }
        return sb.ToString();
    }

    public double Width(ReadOnlySpan<byte> bytes)
    {
        double sum = 0;
        foreach (byte code in bytes)
        {
            // Widths are in thousandths of text space, so widths of 500 and 250 sum to 0.75.
            sum += WidthOf(code) / 1000.0;
        }
        return sum;
    }

    // Code-Oktett je Byte (8-bit-transparent)
    public int CodeCount(ReadOnlySpan<byte> bytes) => bytes.Length;

    private string DecodeOne(byte code)
    {
        // Differences-Eintrag (Glyphname → Unicode);
        // greift der Weg nicht, weicht er auf das BaseEncoding aus
        if (_differences != null && _differences.TryGetValue(code, out var name)
            && GlyphNames.TryToUnicode(name, out var uFromDifferences))
        {
            return uFromDifferences;
        }
        // This is reached when the code has no Differences entry or its glyph name has no known
        // Unicode value.
        if (StandardEncodings.TryDecode(_baseEncodingName, code, out char decoded))
        {
            return decoded.ToString();
        }
        return ReplacementCharacter.ToString();
    }

    private double WidthOf(byte code)
    {
        // /Widths-Array hat Vorrang; bei Code außerhalb der Spanne folgt der
        // AFM-Fallback (Standard-14), dann /MissingWidth oder 0.
        if (_widths != null)
        {
            // Codes below FirstChar give a negative index and fall through like codes past the
            // array's end.
            int index = code - _firstChar;
            if (index >= 0 && index < _widths.Count)
            {
                return _widths[index];
            }
        }
        // nicht-eingebettete Standard-14: Code → Unicode via Base-Encoding,
        // dann Breite aus dem eingebauten AFM-Satz
        if (_standardFont != null)
        {
            var unicode = DecodeOne(code);
            // Only a single-char result can be looked up. Names that map to several chars fall
            // through to the default width.
            if (unicode.Length == 1)
            {
                return Standard14Fonts.GlyphWidth(_standardFont.Value, unicode[0]);
            }
        }
        return _defaultWidth;   // /MissingWidth oder 0
    }
}

using System.Globalization;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Writes BitmapFont IR to bitmap font file formats (BDF, PSF1, PSF2, PCF, FNT).
/// </summary>
public static class BitmapFontWriter
{
    /// <summary>
    /// Writes a BitmapFont as a BDF (Bitmap Distribution Format) file.
    /// </summary>
    public static byte[] WriteBdf(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Max below throws on an empty sequence.
        if (font.Glyphs.Count == 0) throw new ArgumentException("Font must have at least one glyph.", nameof(font));

        var sb = new StringBuilder();
        sb.Append("STARTFONT 2.1\n");

        string name = string.IsNullOrEmpty(font.Name) ? "unknown" : font.Name;
        sb.Append("FONT -").Append(name).Append('\n');

        // Falls back to Ascent + Descent; e.g. 12 + 4 gives 16.
        int pixelSize = font.PixelSize > 0 ? font.PixelSize : font.Ascent + font.Descent;
        sb.Append(CultureInfo.InvariantCulture, $"SIZE {pixelSize} 75 75\n");

        int maxWidth = font.Glyphs.Max(g => g.Width);
        int maxHeight = font.Glyphs.Max(g => g.Height);
        sb.Append(CultureInfo.InvariantCulture, $"FONTBOUNDINGBOX {maxWidth} {maxHeight} 0 0\n");

        sb.Append("STARTPROPERTIES 2\n");
        sb.Append(CultureInfo.InvariantCulture, $"FONT_ASCENT {font.Ascent}\n");
        sb.Append(CultureInfo.InvariantCulture, $"FONT_DESCENT {font.Descent}\n");
        sb.Append("ENDPROPERTIES\n");

        sb.Append(CultureInfo.InvariantCulture, $"CHARS {font.Glyphs.Count}\n");

        int charIndex = 0;
        foreach (var g in font.Glyphs)
        {
            // Unnamed glyphs get their position in the list, not their codepoint, so the third
            // glyph becomes "U+2".
            string glyphName = string.IsNullOrEmpty(g.Name)
                ? $"U+{charIndex}"
                : g.Name;

            sb.Append("STARTCHAR ").Append(glyphName).Append('\n');
            sb.Append(CultureInfo.InvariantCulture, $"ENCODING {g.Codepoint}\n");
            // Scaled to thousandths of the pixel size with integer truncation; e.g. advance 8 at
            // size 16 gives 500. Math.Max prevents division by zero when the size is zero or
            // negative.
            sb.Append(CultureInfo.InvariantCulture, $"SWIDTH {g.Advance * 1000 / Math.Max(pixelSize, 1)} 0\n");
            sb.Append(CultureInfo.InvariantCulture, $"DWIDTH {g.Advance} 0\n");
            sb.Append(CultureInfo.InvariantCulture, $"BBX {g.Width} {g.Height} {g.OffsetX} {g.OffsetY}\n");
            sb.Append("BITMAP\n");

            int stride = g.Stride;
            var glyphBits = g.Bits.ToArray();
            for (int y = 0; y < g.Height; y++)
            {
                for (int byteIdx = 0; byteIdx < stride; byteIdx++)
                {
                    int bitIdx = y * stride + byteIdx;
                    // A bit buffer shorter than Height * stride is padded with zero bytes, giving
                    // blank rows.
                    byte b = bitIdx < glyphBits.Length ? glyphBits[bitIdx] : (byte)0;
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                sb.Append('\n');
            }

            sb.Append("ENDCHAR\n");
            charIndex++;
        }

        sb.Append("ENDFONT\n");

        // Use Latin-1 encoding for binary-safe output
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Writes a BitmapFont as a PSF1 (PC Screen Font version 1) file.
    /// </summary>
    public static byte[] WritePsf1(BitmapFont font, bool wide512 = false)
        => BitmapFontCodec.SerializeLegacyFont(font, wide512);

    /// <summary>
    /// Writes a BitmapFont as a PSF2 (PC Screen Font version 2) file.
    /// </summary>
    public static byte[] WritePsf2(BitmapFont font)
        => BitmapFontCodec.SerializeModernFont(font);

    /// <summary>
    /// Writes a BitmapFont as a PCF (Portable Compiled Format) file.
    /// </summary>
    public static byte[] WritePcf(BitmapFont font)
        => BitmapFontSerializer.Serialize(font);

    /// <summary>
    /// Writes a BitmapFont as a Windows FNT file.
    /// </summary>
    public static byte[] WriteFnt(BitmapFont font)
        => BitmapFontCodec2.SerializeFont(font);
}

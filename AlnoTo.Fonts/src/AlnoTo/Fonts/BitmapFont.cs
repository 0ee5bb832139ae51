namespace AlnoTo.Fonts;

/// <summary>
/// Ein Zeichen einer Bitmapschrift: die Bildpunkte (Bit gesetzt =
/// Vordergrund) in reihenweise gepackten Bytes (die erste Spalte im
/// hoechsten Bit) sowie die Lage zur Grundlinie.
/// </summary>
/// <param name="Codepoint">Die Unicode-Stelle des Zeichens; negativ, wenn die Schrift keine Zuordnung hat.</param>
/// <param name="Name">Der Name des Zeichens, sofern die Schrift einen traegt.</param>
/// <param name="Width">Die Breite des Bildes in Bildpunkten.</param>
/// <param name="Height">Die Höhe des Bildes in Bildpunkten.</param>
/// <param name="OffsetX">Der Versatz der linken Kante gegen den Ursprung; positiv nach rechts.</param>
/// <param name="OffsetY">Der Versatz der unteren Kante gegen die Grundlinie; positiv nach oben.</param>
/// <param name="Advance">Der Vorschub in Bildpunkten.</param>
/// <param name="Bits">Die gepackten Bits.</param>
public sealed record BitmapGlyph(
    int Codepoint,
    string Name,
    int Width,
    int Height,
    int OffsetX,
    int OffsetY,
    int Advance,
    ReadOnlyMemory<byte> Bits)
{
    /// <summary>Die Bytes einer Reihe; jede Reihe beginnt auf einer Byte-Grenze.</summary>
    public int Stride => (Width + 7) / 8;

    /// <summary>Ob der Bildpunkt an der Stelle Vordergrund ist; ausserhalb des Bildes nicht.</summary>
    public bool IsSet(int x, int y)
    {
        // Pixels outside the image read as not set instead of throwing.
        if (x < 0 || y < 0 || x >= Width || y >= Height)
        {
            return false;
        }

        var span = Bits.Span;
        // Example: Width 10 gives Stride 2. Pixel (9,3) is at index 3·2+1 = 7, and its mask is
        // 0b1000_0000 >> 1 = 0x40.
        var index = y * Stride + (x >> 3);
        // If Bits is shorter than Height·Stride, the missing pixels read as not set.
        if (index >= span.Length)
        {
            return false;
        }

        return (span[index] & (0b1000_0000 >> (x & 7))) != 0;
    }
}

/// <summary>
/// Eine Bitmapschrift, wie sie die Leser fuer BDF, PCF, FNT, FON und PSF liefern.
/// </summary>
public sealed class BitmapFont
{
    private readonly Dictionary<int, BitmapGlyph> _byCodepoint;

    internal BitmapFont(
        string name, int pixelSize, int ascent, int descent,
        IReadOnlyList<BitmapGlyph> glyphs)
    {
        Name = name;
        PixelSize = pixelSize;
        Ascent = ascent;
        Descent = descent;
        Glyphs = glyphs;
        _byCodepoint = new Dictionary<int, BitmapGlyph>();
        foreach (var glyph in glyphs)
        {
            // Glyphs with a negative code point stay in Glyphs but cannot be found by lookup. For
            // a repeated code point, the later glyph wins.
            if (glyph.Codepoint >= 0)
            {
                _byCodepoint[glyph.Codepoint] = glyph;
            }
        }
    }

    /// <summary>Der Name der Schrift.</summary>
    public string Name { get; }

    /// <summary>Die Schriftgröße in Bildpunkten, 0, wo die Schrift keine traegt.</summary>
    public int PixelSize { get; }

    /// <summary>Der Abstand der Oberkante oberhalb der Grundlinie in Bildpunkten.</summary>
    public int Ascent { get; }

    /// <summary>Der Abstand unterhalb der Grundlinie in Bildpunkten.</summary>
    public int Descent { get; }

    /// <summary>Die Zeichen in der Reihenfolge der Schrift.</summary>
    public IReadOnlyList<BitmapGlyph> Glyphs { get; }

    /// <summary>
    /// Erkennt die Gestalt der Schriftdatei an ihren ersten Bytes.
    /// </summary>
    /// <param name="bytes">Die Bytes der Schriftdatei.</param>
    /// <returns>Die Gestalt, <see cref="BitmapFontFormat.Unknown"/> für Unbekanntes.</returns>
    public static BitmapFontFormat Detect(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 4
            && bytes[0] == 0x01
            && bytes[1] == (byte)'f'
            && bytes[2] == (byte)'c'
            && bytes[3] == (byte)'p')
        {
            return BitmapFontFormat.Pcf;
        }

        if (PsfFont.LooksLikePsf2(bytes))
        {
            return BitmapFontFormat.Psf2;
        }

        if (PsfFont.LooksLikePsf1(bytes))
        {
            return BitmapFontFormat.Psf1;
        }

        // BDF: nach fuehrendem Leerraum in den ersten 64 Bytes steht STARTFONT.
        var kopf = Math.Min(bytes.Length, 64);
        var offene = 0;
        // Only leading whitespace within the first 64 bytes is skipped.
        while (offene < kopf
               && (bytes[offene] == 32 || bytes[offene] == '\r' || bytes[offene] == '\n' || bytes[offene] == '\t'))
        {
            offene++;
        }

        ReadOnlySpan<byte> starteBezeichner = "STARTFONT"u8;
        // The length check comes first so the slice cannot go past the end.
        if (bytes.Length - offene >= starteBezeichner.Length
            && bytes.Slice(offene, starteBezeichner.Length).SequenceEqual(starteBezeichner))
        {
            return BitmapFontFormat.Bdf;
        }

        // FON ist eine ausfuehrbare Datei mit FNT-Ressourcen und wird vor FNT geprueft.
        if (Cff2Charstrings.BitmapFontCodec2.HasDosHeader(bytes))
        {
            return BitmapFontFormat.Fon;
        }

        if (Cff2Charstrings.BitmapFontCodec2.HasValidFntHeader(bytes))
        {
            return BitmapFontFormat.Fnt;
        }

        return BitmapFontFormat.Unknown;
    }

    /// <summary>Liest die Schrift je nach erkannter Gestalt.</summary>
    /// <param name="bytes">Die Bytes der Schriftdatei.</param>
    /// <returns>Die geladene Schrift.</returns>
    public static BitmapFont Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Parse(bytes.AsSpan());
    }

    /// <summary>Liest die Schrift je nach erkannter Gestalt.</summary>
    /// <param name="bytes">Die Bytes der Schriftdatei.</param>
    /// <returns>Die geladene Schrift.</returns>
    public static BitmapFont Parse(ReadOnlySpan<byte> bytes)
    {
        return Detect(bytes) switch
        {
            BitmapFontFormat.Bdf => Cff2Charstrings.BitmapFontReader.Parse(bytes),
            BitmapFontFormat.Pcf => PcfFont.Parse(bytes),
            BitmapFontFormat.Fnt or BitmapFontFormat.Fon => Cff2Charstrings.BitmapFontCodec2.ReadFont(bytes),
            BitmapFontFormat.Psf1 => PsfFont.ParsePsf1(bytes),
            BitmapFontFormat.Psf2 => PsfFont.ParsePsf2(bytes),
            _ => throw new InvalidDataException(
                "Die Bytes sind keine bekannte Bitmapschrift (BDF, PCF, FNT, FON oder PSF)."),
        };
    }

    /// <summary>Alle Schriften einer Datei; FNT und FON tragen mehrere, die übrigen Gestalten eine.</summary>
    /// <param name="bytes">Die Bytes der Schriftdatei.</param>
    /// <returns>Die Schriften der Datei.</returns>
    public static IReadOnlyList<BitmapFont> ParseAll(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var format = Detect(bytes);
        // Every format other than FNT and FON goes through Parse and gives a list of one.
        return format is BitmapFontFormat.Fnt or BitmapFontFormat.Fon
            ? Cff2Charstrings.BitmapFontCodec2.ReadAllFonts(bytes)
            : [Parse(bytes)];
    }

    /// <summary>Das Zeichen an der Unicode-Stelle oder null.</summary>
    public BitmapGlyph? TryGetGlyph(int codepoint)
        => _byCodepoint.TryGetValue(codepoint, out var glyph) ? glyph : null;
}

/// <summary>
/// Schreibt Bitmapschriften als BDF, PSF1, PSF2, PCF oder FNT.
/// </summary>
public static class BitmapFontWriter
{
    /// <summary>Die Schrift als BDF-Textdatei.</summary>
    /// <param name="font">Die Schrift.</param>
    /// <returns>Die Bytes der Datei.</returns>
    public static byte[] WriteBdf(BitmapFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Max below throws on an empty sequence, so an empty font is rejected here first.
        if (font.Glyphs.Count == 0)
        {
            throw new ArgumentException("Die Schrift traegt keine Zeichen.", nameof(font));
        }

        var builder = new System.Text.StringBuilder();
        builder.Append("STARTFONT 2.1\n");
        // A font without a name gets a fixed placeholder FONT name.
        var name = string.IsNullOrEmpty(font.Name) ? "-misc-unknown-medium-r-normal--0-0-75-75-c-0-iso10646-1" : font.Name;
        builder.Append("FONT ").Append(name).Append('\n');
        // A font with no pixel size falls back to ascent plus descent.
        var size = font.PixelSize > 0 ? font.PixelSize : font.Ascent + font.Descent;
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"SIZE {size} 75 75\n");
        // The box takes the largest width and height over all glyphs, with offsets of 0.
        var figurBreite = font.Glyphs.Max(g => g.Width);
        var figurHoehe = font.Glyphs.Max(g => g.Height);
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"FONTBOUNDINGBOX {figurBreite} {figurHoehe} 0 0\n");
        builder.Append("STARTPROPERTIES 2\n");
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"FONT_ASCENT {font.Ascent}\n");
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"FONT_DESCENT {font.Descent}\n");
        builder.Append("ENDPROPERTIES\n");
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"CHARS {font.Glyphs.Count}\n");
        var index = 0;
        foreach (var glyph in font.Glyphs)
        {
            // Unnamed glyphs are named by their position, such as glyph0 and glyph1.
            var glyphName = string.IsNullOrEmpty(glyph.Name) ? "glyph" + index : glyph.Name;
            builder.Append("STARTCHAR ").Append(glyphName).Append('\n');
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"ENCODING {glyph.Codepoint}\n");
            // Integer division, for example advance 8 at size 16 gives 500. Max with 1 avoids
            // dividing by zero.
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"SWIDTH {glyph.Advance * 1000 / Math.Max(size, 1)} 0\n");
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"DWIDTH {glyph.Advance} 0\n");
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"BBX {glyph.Width} {glyph.Height} {glyph.OffsetX} {glyph.OffsetY}\n");
            builder.Append("BITMAP\n");
            var stride = glyph.Stride;
            var bits = glyph.Bits.ToArray();
            for (var row = 0; row < glyph.Height; row++)
            {
                for (var col = 0; col < stride; col++)
                {
                    var idx = row * stride + col;
                    // Bytes past the end of Bits are written as 00, so every row has Stride bytes.
                    var b = idx < bits.Length ? bits[idx] : (byte)0;
                    builder.Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                }

                builder.Append('\n');
            }

            builder.Append("ENDCHAR\n");
            index++;
        }

        builder.Append("ENDFONT\n");
        // Latin-1 writes one byte for each character of the text.
        return System.Text.Encoding.Latin1.GetBytes(builder.ToString());
    }

    /// <summary>Die Schrift als Konsolenschrift (PSF1).</summary>
    /// <param name="font">Die Schrift.</param>
    /// <param name="wide512">Ob die Schrift im 512-Zeichen-Modus geschrieben wird.</param>
    /// <returns>Die Bytes der Datei.</returns>
    public static byte[] WritePsf1(BitmapFont font, bool wide512 = false) => PsfFont.WritePsf1(font, wide512);

    /// <summary>Die Schrift als Konsolenschrift (PSF2).</summary>
    /// <param name="font">Die Schrift.</param>
    /// <returns>Die Bytes der Datei.</returns>
    public static byte[] WritePsf2(BitmapFont font) => PsfFont.WritePsf2(font);

    /// <summary>Die Schrift als Portable Compiled Format (PCF).</summary>
    /// <param name="font">Die Schrift.</param>
    /// <returns>Die Bytes der Datei.</returns>
    public static byte[] WritePcf(BitmapFont font) => PcfFont.Write(font);

    /// <summary>Die Schrift als Windows-Schriftdatei (FNT).</summary>
    /// <param name="font">Die Schrift.</param>
    /// <returns>Die Bytes der Schriftdatei.</returns>
    public static byte[] WriteFnt(BitmapFont font) => Cff2Charstrings.BitmapFontCodec2.SerializeFont(font);
}

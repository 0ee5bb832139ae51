namespace AlnoTo.Fonts;

/// <summary>
/// Ein Glyph als fertiges PNG-Bild (nicht dekodiert - die Bilddaten werden 1:1 eingebettet) mit
/// seinen Rendermassen. Fuer Farbformate (sbix/CBDT) braucht jedes Glyph ein Bild; Luecken sind
/// einfach weggelassen.
/// </summary>
/// <param name="OffsetX">
/// Versatz in Pixeln, nur fuer sbix (bei CBDT-smallGlyphMetrics kommt er aus BearingX/BearingY).
/// </param>
/// <param name="OffsetY">Wie <paramref name="OffsetX"/>, senkrecht.</param>
public readonly record struct ColorBitmapGlyphSpec(
    byte[] ImageBytes,
    sbyte BearingX = 0,
    sbyte BearingY = 0,
    byte Advance = 0,
    short OffsetX = 0,
    short OffsetY = 0);

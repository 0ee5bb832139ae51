using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Ocr;

/// <summary>Merkmale eines Glyphenrasters.</summary>
internal static class OcrGlyphFeature
{
    /// <summary>Ab dieser Deckung gilt ein Punkt als Tinte: die Haelfte der staerksten Deckung, mindestens 1.</summary>
    public static int InkThreshold(GlyphBitmap glyph)
    {
        int hoechste = 0;
        for (int y = 0; y < glyph.Height; y++)
        {
            for (int x = 0; x < glyph.Width; x++)
            {
                hoechste = Math.Max(hoechste, glyph.At(x, y));
            }
        }
        return Math.Max(1, (hoechste + 1) / 2);
    }
}

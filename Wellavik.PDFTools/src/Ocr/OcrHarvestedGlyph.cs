namespace Wellavik.PDFTools.Ocr;

using AlnoTo.Fonts;

/// <summary>
/// Eine geerntete Glyphe: Lernbild, zugehoeriger Codepoint und optionale
/// vertikale Lage.
/// </summary>
/// <param name="Bitmap">Lernbild der Glyphe.</param>
/// <param name="Codepoint">Codepoint, fuer den die Glyphe steht.</param>
/// <param name="Vertical">Vertikale Lage der Glyphe, falls bekannt.</param>
internal readonly record struct OcrHarvestedGlyph(GlyphBitmap Bitmap, int Codepoint, OcrVerticalMetric? Vertical);

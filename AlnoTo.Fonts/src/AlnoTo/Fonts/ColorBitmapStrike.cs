using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>Glyph-Bilder einer Aufloesungsstufe (ppem), Schluessel ist die Glyph-ID.</summary>
public sealed record ColorBitmapStrike(int Ppem, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs);

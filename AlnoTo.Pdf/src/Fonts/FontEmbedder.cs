using System.Collections.Generic;

using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Ergebnis von <see cref="FontEmbedder"/>: die Objekte des Type-0-Fonts samt dem eingebetteten Programm.
/// </summary>
/// <param name="Type0Reference">Verweis auf das Type-0-Font-Dictionary.</param>
/// <param name="Objects">Die Objekte mit ihren Nummern, das Type-0-Dictionary zuerst.</param>
/// <param name="NextObjectNumber">Die nächste freie Objektnummer.</param>
/// <param name="SubsetProgram">Das eingebettete (Teil-)Programm.</param>
/// <param name="GlyphMap">Alte Glyph-ID → Glyph-ID im eingebetteten Programm.</param>
public sealed record EmbeddedFontResult(
    PdfReference Type0Reference,
    IReadOnlyList<(PdfObjectId Id, PdfObject Object)> Objects,
    int NextObjectNumber,
    TrueTypeFont SubsetProgram,
    IReadOnlyDictionary<int, int> GlyphMap);

/// <summary>
/// Bettet eine TrueType-/OpenType-Schrift als Type-0-Font (CIDFontType2, Identity-H) ein, ganz oder als
/// Teilmenge der benutzten Glyphen.
/// </summary>
public static class FontEmbedder
{
    /// <summary>
    /// Bettet die Schrift vollständig ein; die Glyph-IDs bleiben unverändert.
    /// </summary>
    public static EmbeddedFontResult EmbedFull(TrueTypeFont font, int firstObjectNumber, bool compress = false, IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        var map = new Dictionary<int, int>();
        for (int gid = 0; gid < font.GlyphCount; gid++)
            map[gid] = gid;
        EmbeddedFont embedded = Type0FontBuilder.Build(font, firstObjectNumber, compress, glyphToText);
        return new EmbeddedFontResult(embedded.Type0Reference, embedded.Objects, embedded.NextObjectNumber, font, map);
    }

    /// <summary>
    /// Bettet nur die benutzten Glyphen (samt ihrer Komponenten) ein. Die Glyph-IDs werden neu nummeriert;
    /// <see cref="EmbeddedFontResult.GlyphMap"/> nennt die neuen IDs, und glyphToText wird mit umgeschrieben.
    /// </summary>
    public static EmbeddedFontResult Embed(TrueTypeFont font, IEnumerable<int> usedGlyphIds, int firstObjectNumber, bool compress = false, IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        TrueTypeSubsetter.SubsetResult subset = TrueTypeSubsetter.SubsetWithMap(font, usedGlyphIds);
        TrueTypeFont program = TrueTypeFont.Parse(subset.Bytes);
        Dictionary<int, string>? texts = null;
        if (glyphToText is not null)
        {
            texts = new Dictionary<int, string>();
            foreach (var (gid, text) in glyphToText)
                if (subset.GlyphMap.TryGetValue(gid, out int newGid))
                    texts[newGid] = text;
        }
        EmbeddedFont embedded = Type0FontBuilder.Build(program, firstObjectNumber, compress, texts);
        return new EmbeddedFontResult(embedded.Type0Reference, embedded.Objects, embedded.NextObjectNumber, program, subset.GlyphMap);
    }
}

/*
 * Assembles the final content stream of an appearance from recorded segments, copying raw bytes
 * unchanged and resolving glyph segments through the shared allocator. Because resolving finalizes
 * that allocator, ToBytes must run only after all drawing that uses it is done.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Pdf.Appearances;

public sealed class RenderedAppearance
{
    private readonly IReadOnlyList<AppearanceSegment> _segments;
    private readonly FontResourceAllocator _allocator;

    public RenderedAppearance(IReadOnlyList<AppearanceSegment> segments, FontResourceAllocator allocator, double fontSize, string fontName)
    {
        _segments = segments;
        _allocator = allocator;
        FontSize = fontSize;
        FontName = fontName;
    }

    // Die effektive Schriftgroesse dieser Darstellung.
    public double FontSize { get; }

    // Resource-Dict-Name, unter dem die Schrift der Darstellung eingetragen werden muss.
    public string FontName { get; }

    public byte[] ToBytes()
    {
        using var content = new MemoryStream();
        foreach (var segment in _segments)
        {
            switch (segment)
            {
                case RawAppearanceSegment raw:
                    content.Write(raw.Bytes);
                    break;
                case GlyphAppearanceSegment glyph:
                    // Each glyph segment becomes its own small glyph-show sequence; segment types
                    // other than these two are skipped.
                    var gids = _allocator.ResolveShownGlyphIds(glyph.Font, glyph.Text);
                    content.Write(new ContentStreamBuilder().ShowGlyphs(gids).ToBytes());
                    break;
            }
        }

        return content.ToArray();
    }
}

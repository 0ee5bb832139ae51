using System;
using System.Collections.Generic;
using System.IO;

using AlnoTo.Fonts;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// A Type 42 font: TrueType <c>glyf</c> outlines wrapped in a PostScript font dictionary.
/// The glyph programs are plain TrueType outlines read by <see cref="GlyphBoundsReader"/>,
/// while the encoding, <c>CharStrings</c> mapping and <c>FontMatrix</c> come from the PostScript dictionary.
/// </summary>
internal sealed class Type42Font
{
    private readonly TrueTypeFont _sfnt;
    private readonly GlyphBoundsReader _outlines;
    private readonly IReadOnlyDictionary<string, int> _charStrings;

    private Type42Font(PostScriptMatrix fontMatrix, string?[] encoding, TrueTypeFont sfnt,
        IReadOnlyDictionary<string, int> charStrings)
    {
        FontMatrix = fontMatrix;
        Encoding = encoding;

        _sfnt = sfnt;
        _outlines = GlyphBoundsReader.Create(sfnt);
        _charStrings = charStrings;
    }

    /// <summary>The glyph space of this font: glyph coordinates times this matrix yield text space.</summary>
    public PostScriptMatrix FontMatrix { get; }

    /// <summary>The builtin encoding's code-to-glyph-name map; null where unencoded.</summary>
    public string?[] Encoding { get; }

    /// <summary>
    /// Attempts to build a renderable Type42 font.
    /// </summary>
    /// <remarks>
    /// When the program is empty, unparsable or not supported, null is returned instead.
    /// </remarks>
    public static Type42Font? TryCreate(PostScriptMatrix fontMatrix, string?[] encoding,
        byte[] sfntBytes, IReadOnlyDictionary<string, int> charStrings)
    {
        // An empty sfnt program is rejected here, before any parsing is attempted.
        if (sfntBytes.Length == 0)
        {
            return null;
        }

        // Only malformed or unsupported font data becomes null; any other exception still reaches
        // the caller.
        try
        {
            TrueTypeFont sfnt = TrueTypeFont.Parse(sfntBytes);
            return new Type42Font(fontMatrix, encoding, sfnt, charStrings);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The glyph for a single-byte character code, resolved through the builtin encoding and
    /// <c>CharStrings</c>; codes the encoding does not name fall back to the cmap itself.
    /// </summary>
    public int GlyphIdForCode(int code)
    {
        if (code >= 0 && code < 256)
        {
            string? name = Encoding[code];
            if (name is not null && _charStrings.TryGetValue(name, out int gid))
            {
                return gid;
            }
        }

        // Codes outside 0–255, codes the encoding leaves null, and names missing from CharStrings
        // all resolve through the font's cmap instead.
        return _sfnt.GidForCodepoint(code);
    }

    public double DrawGlyph(int glyphId, IGlyphOutlineSink sink)
    {
        // Glyph 0 is .notdef; it and negative ids draw nothing and advance by 0.
        if (glyphId <= 0)
        {
            return 0;
        }

        // The advance is returned even when no outline is found, so glyphs without outlines still
        // report their width.
        _ = _outlines.TryGetOutline(glyphId, sink);
        return _sfnt.AdvanceWidth(glyphId);
    }
}

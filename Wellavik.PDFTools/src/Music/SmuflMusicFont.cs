using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Music;

/// <summary>
/// A SMuFL music font, loaded through the <see cref="TrueTypeFont"/> parser, with its glyph
/// names resolved to glyph ids.
/// </summary>
public sealed class SmuflMusicFont
{
    private readonly TrueTypeFont _font;
    /// <summary>
    /// Holds only names the font resolved to a nonzero glyph id; HasGlyph, TryGlyphId and
    /// KnownGlyphCount all read from it.
    /// </summary>
    private readonly Dictionary<string, int> _gids;

    private SmuflMusicFont(TrueTypeFont font, ReadOnlyMemory<byte> program)
    {
        _font = font;
        // Keeps the bytes passed in alongside the parsed font.
        Program = program;
        _gids = new Dictionary<string, int>(StringComparer.Ordinal);
        // Resolve every known glyph name to the glyph id the font carries for it.
        foreach (var (name, codepoint) in SmuflGlyphs.Codepoints)
        {
            var gid = font.GidForCodepoint(codepoint);
            // Glyph id 0 is the TrueType .notdef glyph, so a codepoint that maps to it counts as
            // absent rather than drawing the fallback box.
            if (gid > 0)
            {
                _gids[name] = gid;
            }
        }
    }

    /// <summary>The bundled font.</summary>
    public static SmuflMusicFont Bundled => BundledMusicFont.Font;

    /// <summary>The raw TrueType program.</summary>
    public ReadOnlyMemory<byte> Program { get; }

    /// <summary>The font's em size, used to convert font-unit advances to em factors.</summary>
    public int UnitsPerEm => _font.UnitsPerEm;

    /// <summary>How many distinct SMuFL glyphs the font actually carries.</summary>
    public int KnownGlyphCount => _gids.Count;

    /// <summary>Loads a SMuFL music font from a TrueType program.</summary>
    public static SmuflMusicFont Load(ReadOnlyMemory<byte> fontBytes) =>
        new(TrueTypeFont.Parse(fontBytes), fontBytes);

    /// <summary>The non-throwing form of <see cref="Load"/> for arbitrary caller-supplied bytes.</summary>
    public static bool TryLoad(ReadOnlyMemory<byte> fontBytes, out SmuflMusicFont? font)
    {
        // Only InvalidDataException, NotSupportedException and ArgumentException become false; any
        // other exception from parsing propagates to the caller.
        try
        {
            font = Load(fontBytes);
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException or ArgumentException)
        {
            font = null;
            return false;
        }
    }

    /// <summary>True when the font carries a non-empty glyph for the SMuFL <paramref name="glyphName"/>.</summary>
    public bool HasGlyph(string? glyphName) => glyphName is not null && _gids.ContainsKey(glyphName);

    /// <summary>The glyph id of a SMuFL glyph name, if present.</summary>
    public bool TryGlyphId(string? glyphName, out int glyphId)
    {
        // A null name returns false with id 0 instead of throwing from the dictionary.
        if (glyphName is not null && _gids.TryGetValue(glyphName, out glyphId))
        {
            return true;
        }
        glyphId = 0;
        return false;
    }

    /// <summary>
    /// The horizontal advance of a SMuFL glyph as a factor of the em (1.0 = one em wide) —
    /// <c>null</c> when the font does not carry the glyph.
    /// </summary>
    public double? AdvanceEm(string? glyphName)
    {
        // A non-positive em size would make the division meaningless, so the advance is reported
        // as unknown.
        if (!TryGlyphId(glyphName, out var gid) || UnitsPerEm <= 0)
        {
            return null;
        }
        var units = _font.AdvanceWidth(gid);
        // A zero or negative advance also counts as unknown. With 1000 units per em, an advance of
        // 500 gives 0.5.
        return units <= 0 ? null : (double)units / UnitsPerEm;
    }

    /// <summary>The subset of <paramref name="glyphNames"/> the font does <i>not</i> carry.</summary>
    public IReadOnlyList<string> MissingGlyphs(IEnumerable<string> glyphNames)
    {
        ArgumentNullException.ThrowIfNull(glyphNames);
        var missing = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in glyphNames)
        {
            // Null names are skipped and a repeated missing name is reported once, in order of
            // first appearance; for "a", "a", null with "a" absent the result is just "a".
            if (name is not null && !HasGlyph(name) && seen.Add(name))
            {
                missing.Add(name);
            }
        }
        return missing;
    }
}

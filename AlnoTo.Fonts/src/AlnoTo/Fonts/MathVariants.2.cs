namespace AlnoTo.Fonts;


/// <summary>
/// A ready-made stretched version of a glyph at a fixed advance along the axis.
/// </summary>
public readonly record struct MathGlyphVariant(int GlyphId, int AdvanceMeasurement);

/// <summary>
/// One copy of a glyph within a stretching assembly. An extender may repeat along its axis;
/// consecutive parts must overlap by at least the assembly's minimum connector overlap.
/// </summary>
public readonly record struct MathGlyphPart(
    int GlyphId,
    int StartConnectorLength,
    int EndConnectorLength,
    int FullAdvance,
    bool IsExtender);

/// <summary>
/// A recipe to build a stretched character out of parts. Parts run from the start (left/top)
/// to the end (right/bottom) of the layout axis; extenders may be repeated to reach a size.
/// </summary>
public sealed class MathGlyphAssembly
{
    internal MathGlyphAssembly(MathValueRecord italicsCorrection, IReadOnlyList<MathGlyphPart> parts)
    {
        ItalicsCorrection = italicsCorrection;
        Parts = parts;
    }

    public MathValueRecord ItalicsCorrection { get; }
    public IReadOnlyList<MathGlyphPart> Parts { get; }
}

/// <summary>
/// Either pre-stretched variants, or an assembly, or both for a direction of stretch.
/// </summary>
public sealed class MathGlyphConstruction
{
    internal MathGlyphConstruction(IReadOnlyList<MathGlyphVariant> variants, MathGlyphAssembly? assembly)
    {
        Variants = variants;
        Assembly = assembly; // null when the font provides no assembly for this direction
    }

    public IReadOnlyList<MathGlyphVariant> Variants { get; }

    /// <summary>
    /// The multi-part assembly used to stretch beyond the largest variant; null when the font
    /// provides no assembly for this direction.
    /// </summary>
    public MathGlyphAssembly? Assembly { get; }

    internal static MathGlyphConstruction Read(MathReader r, int offset)
    {
        var at = r.Require(offset);
        var assemblyOffset = r.U16(at);
        // Variant records are 4 bytes each (glyph id and advance), starting after the 4-byte
        // header.
        var variantCount = r.RequireCount(at + 4, r.U16(at + 2), 4);

        var variants = new MathGlyphVariant[variantCount];
        for (var i = 0; i < variantCount; i++)
        {
            var record = at + 4 + (i * 4);
            variants[i] = new MathGlyphVariant(r.U16(record), r.U16(record + 2));
        }

        // The assembly offset is relative to this construction, not to MathVariants.
        var assembly = assemblyOffset == 0 ? null : ReadAssembly(r, at + assemblyOffset);
        return new MathGlyphConstruction(variants, assembly);
    }

    private static MathGlyphAssembly ReadAssembly(MathReader r, int offset)
    {
        var at = r.Require(offset);
        var italicsCorrection = r.ValueRecord(at);
        // The header is 6 bytes: a 4-byte italics correction record and a 2-byte part count. Parts
        // are 10 bytes each.
        var partCount = r.RequireCount(at + 6, r.U16(at + 4), 10);

        var parts = new MathGlyphPart[partCount];
        for (var i = 0; i < partCount; i++)
        {
            var record = at + 6 + (i * 10);
            // Only bit 0, the extender flag, is read; all other flag bits are ignored.
            var flags = r.U16(record + 8);
            parts[i] = new MathGlyphPart(
                r.U16(record),
                r.U16(record + 2),
                r.U16(record + 4),
                r.U16(record + 6),
                (flags & 0x0001) != 0);
        }

        return new MathGlyphAssembly(italicsCorrection, parts);
    }
}

/// <summary>
/// MathVariants: how a base glyph is stretched vertically (growing height) and horizontally
/// (growing width), each as variants and/or an assembly, keyed by glyph.
/// </summary>
public sealed class MathVariants
{
    /// <summary>
    /// Keyed by glyph id. Each glyph appears at most once because the coverage map holds unique
    /// keys.
    /// </summary>
    private readonly IReadOnlyDictionary<int, MathGlyphConstruction> _vertical;
    private readonly IReadOnlyDictionary<int, MathGlyphConstruction> _horizontal;

    private MathVariants(
        ushort minConnectorOverlap,
        IReadOnlyDictionary<int, MathGlyphConstruction> vertical,
        IReadOnlyDictionary<int, MathGlyphConstruction> horizontal)
    {
        MinConnectorOverlap = minConnectorOverlap;
        _vertical = vertical;
        _horizontal = horizontal;
    }

    public ushort MinConnectorOverlap { get; }
    public IEnumerable<int> VerticalGlyphs => _vertical.Keys;
    public IEnumerable<int> HorizontalGlyphs => _horizontal.Keys;

    /// <summary>
    /// On false, construction is null despite the non-nullable signature.
    /// </summary>
    public bool TryGetVertical(int glyphId, out MathGlyphConstruction construction) =>
        _vertical.TryGetValue(glyphId, out construction!);

    public bool TryGetHorizontal(int glyphId, out MathGlyphConstruction construction) =>
        _horizontal.TryGetValue(glyphId, out construction!);

    internal static MathVariants Read(MathReader r, int offset)
    {
        if (offset == 0)
        {
            // An absent MathVariants yields zero overlap and no constructions, so every TryGet
            // call returns false.
            return new MathVariants(
                0,
                new Dictionary<int, MathGlyphConstruction>(),
                new Dictionary<int, MathGlyphConstruction>());
        }

        var at = r.Require(offset);
        var minConnectorOverlap = r.U16(at);
        var vertGlyphCoverageOffset = r.U16(at + 2);
        var horizGlyphCoverageOffset = r.U16(at + 4);
        // The vertical and horizontal offset arrays follow the 10-byte header back to back. With 3
        // vertical glyphs, the horizontal array starts at at + 16.
        var vertGlyphCount = r.RequireCount(at + 10, r.U16(at + 6), 2);
        var horizGlyphCount = r.RequireCount(at + 10 + (vertGlyphCount * 2), r.U16(at + 8), 2);

        var vertical = ReadConstructions(r, at, vertGlyphCoverageOffset, at + 10, vertGlyphCount);
        var horizontal = ReadConstructions(
            r, at, horizGlyphCoverageOffset, at + 10 + (vertGlyphCount * 2), horizGlyphCount);
        return new MathVariants(minConnectorOverlap, vertical, horizontal);
    }

    private static Dictionary<int, MathGlyphConstruction> ReadConstructions(
        MathReader r, int variantsAt, int coverageOffset, int offsetArrayAt, int count)
    {
        var map = new Dictionary<int, MathGlyphConstruction>();
        // A missing coverage or a zero count yields an empty map rather than an error.
        if (coverageOffset == 0 || count == 0)
        {
            return map;
        }

        var coverage = MathCoverage.Read(r, variantsAt + coverageOffset);
        foreach (var glyph in coverage.Glyphs)
        {
            // Coverage indexes at or beyond the offset count are skipped silently, so the glyph
            // just has no construction.
            if (coverage.TryGetIndex(glyph, out var index) && index >= 0 && index < count)
            {
                var offsetAt = offsetArrayAt + (index * 2);
                var constructionOffset = r.U16(offsetAt);
                // A zero construction offset leaves the glyph out of the map.
                if (constructionOffset != 0)
                {
                    // Construction offsets are relative to the start of MathVariants, not the
                    // offset array.
                    map[glyph] = MathGlyphConstruction.Read(r, variantsAt + constructionOffset);
                }
            }
        }

        return map;
    }
}

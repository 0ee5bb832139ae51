using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Parses and exposes a font's 'MATH' table (OpenType MATH, plain facade):
/// MathConstants, MathGlyphInfo and MathVariants.
/// </summary>
public sealed class MathTable
{
    private readonly MathConstants _constants;
    private readonly MathGlyphInfo _glyphInfo;
    private readonly MathVariants _variants;

    private MathTable(MathConstants constants, MathGlyphInfo glyphInfo, MathVariants variants)
    {
        _constants = constants;
        _glyphInfo = glyphInfo;
        _variants = variants;
    }

    /// <summary>Gets the font-level layout constants.</summary>
    public MathConstants Constants => _constants;

    /// <summary>Gets the per-glyph layout information.</summary>
    public MathGlyphInfo GlyphInfo => _glyphInfo;

    /// <summary>Gets the per-glyph variants and assemblies.</summary>
    public MathVariants Variants => _variants;

    /// <summary>Tries to read the 'MATH' table of <paramref name="font"/>.</summary>
    public static bool TryRead(TrueTypeFont font, out MathTable? table)
    {
        System.ArgumentNullException.ThrowIfNull(font);
        table = null;

        // A missing or empty table returns false. Malformed data inside an existing table still
        // throws InvalidDataException from ByteReader.
        if (!font.TryGetTable("MATH", out var offset, out var length) || offset < 0 || length <= 0)
        {
            return false;
        }

        var reader = new ByteReader(font.Bytes, offset, length);
        // The version words are read only so a header shorter than 10 bytes throws. Their values
        // are not checked.
        reader.ReadUInt16(0); // major and minor version
        reader.ReadUInt16(2);
        // These three offsets are relative to the MATH table start. Zero means the subtable is
        // absent, and each Read handles that.
        var mathConstantsOffset = reader.ReadUInt16(4);
        var mathGlyphInfoOffset = reader.ReadUInt16(6);
        var mathVariantsOffset = reader.ReadUInt16(8);

        table = new MathTable(
            MathConstants.Read(reader, mathConstantsOffset),
            MathGlyphInfo.Read(reader, mathGlyphInfoOffset),
            MathVariants.Read(reader, mathVariantsOffset));
        return true;
    }
}

/*
 * Finds the font's MATH table and parses its three parts from the offsets in its header. The
 * constants are read through a separate byte reader over the same byte range, while glyph info and
 * variants share one MathReader.
 */
namespace AlnoTo.Fonts;


/// <summary>
/// The MATH table of a font: global layout constants, per-glyph math properties
/// and glyph variants/assemblies.
/// </summary>
public sealed class MathTable
{
    private MathTable(
        MathConstants constants,
        MathGlyphInfo glyphInfo,
        MathVariants variants)
    {
        Constants = constants;
        GlyphInfo = glyphInfo;
        Variants = variants;
    }

    public MathConstants Constants { get; }
    public MathGlyphInfo GlyphInfo { get; }
    public MathVariants Variants { get; }

    /// <summary>
    /// Returns false when the font has no MATH table or the table is empty. Malformed contents
    /// throw InvalidDataException instead of returning false.
    /// </summary>
    public static bool TryRead(TrueTypeFont font, out MathTable? table)
    {
        ArgumentNullException.ThrowIfNull(font);
        table = null;
        if (!font.TryGetTable("MATH", out var offset, out var length))
        {
            return false;
        }
        if (offset < 0 || length <= 0)
        {
            return false;
        }

        var r = new MathReader(font.Bytes, offset, length);
        // The version values are discarded, but these reads still throw if the header is shorter
        // than the bytes they cover.
        r.U16(0); // majorVersion
        r.U16(2); // minorVersion
        var constantsOffset = r.U16(4);
        var glyphInfoOffset = r.U16(6);
        var variantsOffset = r.U16(8);

        // All three sub-tables are parsed immediately, so an error in any one of them fails the
        // whole read.
        table = new MathTable(
            MathConstants.Read(new Cff2Charstrings.ByteReader(font.Bytes, offset, length), constantsOffset),
            MathGlyphInfo.Read(r, glyphInfoOffset),
            MathVariants.Read(r, variantsOffset));
        return true;
    }
}

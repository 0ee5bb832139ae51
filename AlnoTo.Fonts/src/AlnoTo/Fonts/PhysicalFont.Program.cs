using System.Buffers.Binary;

namespace AlnoTo.Fonts;

// The embedded-font factory that both Embedded overloads and the callers outside reach.
public sealed partial class PhysicalFont
{
    /// <summary>
    /// A physical font backed by an already parsed TrueType/OpenType program. Ascent and descent come
    /// from hhea, the extents from the head bounding box, all as fractions of the em; a font whose
    /// OS/2 fsType says "restricted licence" is not embeddable.
    /// </summary>
    public static PhysicalFont Embedded(TrueTypeFont program, bool embedFull = false)
    {
        ArgumentNullException.ThrowIfNull(program);
        double em = program.UnitsPerEm;
        return new PhysicalFont(
            PhysicalFontKind.Embedded,
            default,
            program,
            IsEmbeddingPermitted(program),
            program.Ascent / em,
            -program.Descent / em,
            program.FontBBox.yMax / em,
            -program.FontBBox.yMin / em,
            embedFull);
    }

    // fsType bits 0-3: 2 alone is "restricted licence embedding", which forbids embedding.
    private static bool IsEmbeddingPermitted(TrueTypeFont program)
    {
        if (!program.TryGetTable("OS/2", out var offset, out var length) || offset < 0 || length < 10)
            return true;
        var fsType = BinaryPrimitives.ReadUInt16BigEndian(program.Bytes.Span.Slice(offset + 8, 2));
        return (fsType & 0x000F) != 0x0002;
    }
}

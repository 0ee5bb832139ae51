using System.Buffers;
using System.Runtime.CompilerServices;

namespace AlnoTo.Fonts;

/// <summary>
/// Das Ergebnis der Überlappungsentfernung eines Glyphen.
/// </summary>
public sealed record GlyphOverlapResult(GlyphPath Path,bool Changed,
    int Intersections,int UnclosedChains)
{
    /// <summary>
    /// This property is not part of the positional constructor, so it stays false unless set in an
    /// initializer or a with expression.
    /// </summary>
    public bool OverlapsRemoved { get; init; }
}

/// <summary>
/// Das Ergebnis der Überlappungsentfernung einer ganzen Schrift.
/// </summary>
public sealed record FontOverlapResult(byte[] Font,IReadOnlyList<int> ChangedGlyphs,
    IReadOnlyList<int> DecomposedComposites,IReadOnlyList<SkippedGlyph> Skipped,
    int Intersections);

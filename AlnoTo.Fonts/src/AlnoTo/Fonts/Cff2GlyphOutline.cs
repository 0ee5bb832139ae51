using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary> A command of a glyph outline path: a command kind and its points.</summary>
/// <param name="Kind"> Command kind.</param>
/// <param name="Points"> Points of the command: one for moves and lines, three for
/// curves. </param>
public readonly record struct Cff2PathCommand(Cff2PathKind Kind, IReadOnlyList<(double X,
        double Y)> Points);

/// <summary> Vector outline of a glyph as a sequence of path commands:
/// moves, lines and curves.</summary>
/// <param name="Commands"> Commands of the outline.</param>
public sealed record Cff2GlyphOutline(IReadOnlyList<Cff2PathCommand> Commands);

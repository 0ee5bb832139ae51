using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>One subpath of a DrawingML <c>&lt;a:path&gt;</c>, with its points already
/// converted from EMU to document-space points.</summary>
/// <param name="Points">The subpath vertices, in order, in points.</param>
/// <param name="Closed">When <see langword="true"/>, the subpath is a closed contour.</param>
/// <param name="Filled">When <see langword="true"/>, the subpath is filled.</param>
/// <param name="Stroked">When <see langword="true"/>, the subpath is stroked by the shape's
/// own outline. Strokeless subpaths are fill-only and must not be drawn with the
/// shape's visible outline.</param>
public sealed record DrawingMlSubpath(
    IReadOnlyList<(double X, double Y)> Points,
    bool Closed,
    bool Filled,
    bool Stroked);

/// <summary>A resolved DrawingML <c>&lt;a:path&gt;</c>: its subpaths, in document-space
/// points.</summary>
/// <param name="Subpaths">The path's subpaths, in order.</param>
public sealed record DrawingMlPath(
    IReadOnlyList<DrawingMlSubpath> Subpaths);

using System.Collections.Generic;

namespace AlnoTo.Pdf.Rendering;

/// <summary>A subpath with a start point, a sequence of line or curve segments, and a closed flag, in
/// device space.</summary>
/// <param name="StartX">The subpath's start X coordinate, in device pixels.</param>
/// <param name="StartY">The subpath's start Y coordinate, in device pixels.</param>
/// <param name="Segments">The segments that follow the start point in sequence.</param>
/// <param name="Closed"><c>true</c> if the subpath is closed.</param>
public sealed record DisplaySubpath(
    double StartX,
    double StartY,
    IReadOnlyList<DisplaySegment> Segments,
    bool Closed);

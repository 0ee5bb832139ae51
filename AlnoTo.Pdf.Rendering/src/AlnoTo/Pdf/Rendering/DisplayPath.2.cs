/*
 * Immutable records describe path geometry: each subpath starts at a point, chains segments and
 * may be closed, and a clip path groups subpaths with a fill-rule flag.
 */
namespace AlnoTo.Pdf.Rendering;

public sealed record CurveSegment(
    double C1X,
    double C1Y,
    double C2X,
    double C2Y,
    double X,
    double Y) : DisplaySegment
{
    /// <summary>
    /// The segment ends at X,Y, and C1 and C2 are the two control points before it.
    /// </summary>
    public override double EndX => X;

    public override double EndY => Y;
}

public sealed record DisplaySubpath(
    double StartX,
    double StartY,
    IReadOnlyList<DisplaySegment> Segments,
    bool Closed);

public sealed record DisplayClipPath(
    IReadOnlyList<DisplaySubpath> Subpaths,
    bool EvenOdd);

namespace AlnoTo.Pdf.Rendering;

/// <summary>A single subpath segment. All coordinates are in the shared device-pixel space, with the
/// origin at the top-left corner. Straight line segments carry no curvature fields.</summary>
public abstract record DisplaySegment
{
    /// <summary>The X coordinate of the segment's end point, in device pixels.</summary>
    public abstract double EndX { get; }

    /// <summary>The Y coordinate of the segment's end point, in device pixels.</summary>
    public abstract double EndY { get; }
}

/// <summary>A straight line to a point.</summary>
/// <param name="X">The segment's end point X coordinate, in device pixels.</param>
/// <param name="Y">The segment's end point Y coordinate, in device pixels.</param>
public sealed record LineSegment(double X, double Y) : DisplaySegment
{
    /// <inheritdoc />
    public override double EndX => X;

    /// <inheritdoc />
    public override double EndY => Y;
}

/// <summary>A single cubic Bezier curve segment.</summary>
/// <param name="C1X">Control point 1 X coordinate, in device pixels.</param>
/// <param name="C1Y">Control point 1 Y coordinate, in device pixels.</param>
/// <param name="C2X">Control point 2 X coordinate, in device pixels.</param>
/// <param name="C2Y">Control point 2 Y coordinate, in device pixels.</param>
/// <param name="X">The segment's end point X coordinate, in device pixels.</param>
/// <param name="Y">The segment's end point Y coordinate, in device pixels.</param>
public sealed record CurveSegment(
    double C1X, double C1Y,
    double C2X, double C2Y,
    double X, double Y) : DisplaySegment
{
    /// <inheritdoc />
    public override double EndX => X;

    /// <inheritdoc />
    public override double EndY => Y;
}

using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>An evaluated DrawingML geometry: its size, paths, text rectangle and connection sites.</summary>
public sealed record DrawingMlShapeGeometry(
    double Width,
    double Height,
    IReadOnlyList<DrawingMlGeometryPath> Paths,
    DrawingMlTextRect TextRect,
    IReadOnlyList<DrawingMlConnectionSite> ConnectionSites);

/// <summary>One evaluated <c>&lt;a:path&gt;</c>: its segments and its fill, stroke and extrusion flags.</summary>
public sealed record DrawingMlGeometryPath(
    IReadOnlyList<DrawingMlSegment> Segments,
    DrawingMlPathFill Fill,
    bool Stroked,
    bool ExtrusionOk)
{
    /// <summary>A path with fill="none" is not filled.</summary>
    public bool Filled => Fill != DrawingMlPathFill.None;
}

/// <summary>One path command with its points in output units.</summary>
public sealed record DrawingMlSegment(DrawingMlSegmentKind Kind, IReadOnlyList<(double X, double Y)> Points);

/// <summary>The text rectangle of a geometry, as left, top, right and bottom edges.</summary>
public readonly record struct DrawingMlTextRect(double Left, double Top, double Right, double Bottom);

/// <summary>A connection site: its position and its angle in degrees.</summary>
public readonly record struct DrawingMlConnectionSite(double X, double Y, double AngleDeg);

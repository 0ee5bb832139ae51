/*
 * Gathers optional metadata for a shape: identifiers, lists of data, links, connection points and
 * fields, plus optional connector, theme, reflection and extrusion records. The lists are created
 * once and callers fill them; IsEmpty reports whether anything was set.
 */
namespace AlnoTo.Layout;

/// <summary>
/// An immutable record, so a with expression can produce a copy that changes single values.
/// </summary>
public sealed record VisioReflection(double DistancePt, double StartAlpha, double StartPosition, double EndAlpha, double EndPosition, double BlurPt)
{
    public double DistancePt { get; init; } = DistancePt;
    public double StartAlpha { get; init; } = StartAlpha;
    public double StartPosition { get; init; } = StartPosition;
    public double EndAlpha { get; init; } = EndAlpha;
    public double EndPosition { get; init; } = EndPosition;
    public double BlurPt { get; init; } = BlurPt;
}

/// <summary>
/// Either colour string may be null.
/// </summary>
public sealed record VisioExtrusion(
    double DepthPt,
    double ContourPt,
    string? DepthColorHex,
    string? ContourColorHex)
{
    public double DepthPt { get; init; } = DepthPt;
    public double ContourPt { get; init; } = ContourPt;
    public string? DepthColorHex { get; init; } = DepthColorHex;
    public string? ContourColorHex { get; init; } = ContourColorHex;
}

public sealed class VisioShapeInfo
{
    public string? ShapeId { get; set; }
    /// <summary>
    /// IsEmpty treats zero as unset, so a shape with geometry index zero and nothing else counts as
    /// empty.
    /// </summary>
    public int GeometryIndex { get; set; }
    public string? MasterId { get; set; }
    public string? MasterName { get; set; }

    public IList<VisioShapeDatum> ShapeData { get; } = new List<VisioShapeDatum>();
    public IList<VisioHyperlink> Hyperlinks { get; } = new List<VisioHyperlink>();
    public IList<VisioConnectionPoint> ConnectionPoints { get; } = new List<VisioConnectionPoint>();
    public IList<VisioTextField> Fields { get; } = new List<VisioTextField>();

    public VisioConnectorLink? Connector { get; set; }
    public VisioThemeReference? Theme { get; set; }
    public VisioReflection? Reflection { get; set; }
    public VisioExtrusion? Extrusion { get; set; }

    /// <summary>
    /// True only when every identifier and record is null, GeometryIndex is zero and all four lists
    /// are empty.
    /// </summary>
    public bool IsEmpty =>
        ShapeId is null &&
        MasterId is null &&
        MasterName is null &&
        GeometryIndex == 0 &&
        ShapeData.Count == 0 &&
        Hyperlinks.Count == 0 &&
        ConnectionPoints.Count == 0 &&
        Fields.Count == 0 &&
        Connector is null &&
        Theme is null &&
        Reflection is null &&
        Extrusion is null;
}

namespace AlnoTo.Layout.Office.Pptx;
/// <summary>
/// One picture or one piece of text on a PowerPoint slide, decoded
/// from the slide part onto points of the slide.
/// </summary>
/// <remarks>
/// A slide shape is a rectangle on the slide: a position and a size in
/// points, with optional text, picture bytes, table, chart, drawn
/// geometry and nested shapes.
/// </remarks>
/// <param name="Kind">The kind of shape the parser decided on.</param>
/// <param name="XPt">The left coordinate on the slide in points.</param>
/// <param name="YPt">The top coordinate on the slide in points.</param>
/// <param name="WidthPt">The width on the slide in points.</param>
/// <param name="HeightPt">The height on the slide in points.</param>
/// <param name="Paragraphs">The text paragraphs (when the shape carried text).</param>
/// <param name="ImageBytes">The picture bytes as they appeared in the package.</param>
/// <param name="Table">A decoded DrawingML graphic table, when the shape is a native table.</param>
/// <param name="Geometry">The decoded presentation-level fill/stroke/shadow/geometry of the shape, or null when none drawn.</param>
/// <param name="RotationDeg">The shape's rotation in degrees (identity rotation is <c>0</c>).</param>
/// <param name="FlipH">Whether the shape is mirrored left to right.</param>
/// <param name="FlipV">Whether the shape is mirrored top to bottom.</param>
/// <param name="CropLeft">The left crop fraction of a picture.</param>
/// <param name="CropTop">The top crop fraction of a picture.</param>
/// <param name="CropRight">The right crop fraction of a picture.</param>
/// <param name="CropBottom">The bottom crop fraction of a picture.</param>
/// <param name="Children">The nested shapes of a group container; empty for every other shape.</param>
/// <param name="Chart">The chart data a chart part decoded to, or null.</param>
/// <param name="PlaceholderType">The placeholder role, or null when the shape is not a placeholder.</param>
/// <param name="PlaceholderIndex">The placeholder index.</param>
/// <param name="InheritsFrame">Whether the shape omitted its own frame.</param>
public sealed record PptxShape(
    PptxShapeKind Kind,
    double XPt,
    double YPt,
    double WidthPt,
    double HeightPt,
    IReadOnlyList<PptxParagraph>? Paragraphs,
    byte[]? ImageBytes = null,
    PptxTable? Table = null,
    PptxShapeGeometry? Geometry = null,
    double RotationDeg = 0.0,
    bool FlipH = false,
    bool FlipV = false,
    double CropLeft = 0.0,
    double CropTop = 0.0,
    double CropRight = 0.0,
    double CropBottom = 0.0,
    IReadOnlyList<PptxShape>? Children = null,
    PptxChartData? Chart = null,
    string? PlaceholderType = null,
    int PlaceholderIndex = 0,
    bool InheritsFrame = false)
{
    /// <summary>Gets the nested shapes of a group container; empty for every other shape so rendering code never null-checks.</summary>
    public IReadOnlyList<PptxShape> Children { get; init; } = Children ?? Array.Empty<PptxShape>();

    /// <summary>A copy of the shape whose placeholder data can be set before it is handed back as a shape.</summary>
    public PptxShapeMetadata WithMetadata() => new(this);
}

/// <summary>The placeholder data of a <see cref="PptxShape"/>, settable; converts back to the shape with it.</summary>
public sealed class PptxShapeMetadata(PptxShape shape)
{
    public string? PlaceholderType { get; set; } = shape.PlaceholderType;

    public int PlaceholderIndex { get; set; } = shape.PlaceholderIndex;

    public bool InheritsFrame { get; set; } = shape.InheritsFrame;

    private readonly PptxShape shape = shape;

    public static implicit operator PptxShape(PptxShapeMetadata metadata) => metadata.shape with
    {
        PlaceholderType = metadata.PlaceholderType,
        PlaceholderIndex = metadata.PlaceholderIndex,
        InheritsFrame = metadata.InheritsFrame,
    };
}

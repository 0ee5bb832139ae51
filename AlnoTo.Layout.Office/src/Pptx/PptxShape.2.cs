/*
 * Holds one slide shape's frame in points, plus its optional text, image, table, chart, crop,
 * transform and placeholder data, with nested shapes listed in Children.
 */
namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// A shape on a PowerPoint slide. Geometry is in typographic points.
/// </summary>
public sealed record PptxShape(
    PptxShapeKind Kind,
    double XPt,
    double YPt,
    double WidthPt,
    double HeightPt,
    IReadOnlyList<PptxParagraph> Paragraphs,
    byte[] ImageBytes,
    PptxTable Table = null,
    PptxShapeGeometry Geometry = null,
    double RotationDeg = 0,
    bool FlipH = false,
    bool FlipV = false,
    double CropLeft = 0,
    double CropTop = 0,
    double CropRight = 0,
    double CropBottom = 0,
    IReadOnlyList<PptxShape> Children = null,
    PptxChartData Chart = null,
    string PlaceholderType = null,
    int PlaceholderIndex = 0,
    bool InheritsFrame = false)
{
    /// <summary>
    /// Replaces a null Children argument with an empty list, so a constructed shape can be walked
    /// recursively without null checks; an explicit init or with-assignment sets the value
    /// directly.
    /// </summary>
    public IReadOnlyList<PptxShape> Children { get; init; } = Children ?? [];
}

/*
 * Describes a drawing surface that does not depend on a particular output device. Callers set
 * graphics state (opacity, line style, colors, blend mode, overprint), build a path from MoveTo,
 * LineTo, CurveTo and ClosePath, and then paint, clip or transform it. Almost every member returns
 * the surface itself, so calls can be chained. Members with Begin and End names (layer, artifact,
 * marked content, named object), as well as Save and Restore, come in pairs. AppendRectangle is
 * the only member with a body. The surface also exposes its page size, the placements and source
 * glyphs it has recorded, and a settable source key.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Geräteunabhängige Zeichenfläche. <see cref="AppendRectangle"/> zerlegt ausschließlich in
/// MoveTo/LineTo/ClosePath.
/// </summary>
public interface IZeichenflaeche
{
    PageSize Size { get; }

    FontLibrary FontLibraryForProjection { get; }

    /// <summary>
    /// Read-only list view, so callers cannot add placements through this property.
    /// </summary>
    IReadOnlyList<PlacedObject> Placements { get; }

    IReadOnlyList<SourceGlyph> SourceGlyphs { get; }

    (int SourceIndex, int LineIndex)? SourceKey { get; set; }

    /// <summary>
    /// Returns the surface, so a chain can switch spread side before it draws.
    /// </summary>
    IZeichenflaeche UseSpreadSide(SpreadSide side);

    /// <summary>Deckkraft als Zustand.</summary>
    IZeichenflaeche SetOpacity(double alpha);

    /// <summary>Spiegelt um den angegebenen Mittelpunkt.</summary>
    IZeichenflaeche MirrorAround(bool flipHorizontal, bool flipVertical, double centerX, double centerY);

    IZeichenflaeche SetBlendMode(string? pdfBlendModeName);

    /// <summary>
    /// When the caller omits mode, it is 1.
    /// </summary>
    IZeichenflaeche SetOverprint(bool fill, bool stroke, int mode = 1);

    IZeichenflaeche BeginLayer(PdfLayer layer);

    IZeichenflaeche EndLayer();

    IZeichenflaeche SetLineWidth(double width);
    IZeichenflaeche SetLineCap(LineCap cap);
    IZeichenflaeche SetLineJoin(LineJoin join);

    /// <summary>Strichelmuster.</summary>
    IZeichenflaeche SetDashPattern(IReadOnlyList<double> pattern, double phase);

    /// <summary>
    /// These list-only overloads take no color space, unlike the two below.
    /// </summary>
    IZeichenflaeche SetStrokeColor(IReadOnlyList<double> color);
    IZeichenflaeche SetFillColor(IReadOnlyList<double> color);
    /// <summary>
    /// Because of params, the tints can be passed as separate arguments; passing none gives an
    /// empty array.
    /// </summary>
    IZeichenflaeche SetStrokeColor(Farbraum space, params double[] tints);
    IZeichenflaeche SetFillColor(Farbraum space, params double[] tints);

    /// <summary>Verlauf als Füllung.</summary>
    IZeichenflaeche SetFillShading(Verlauf shading);

    IZeichenflaeche SetFillPattern(TilingPattern pattern);

    /// <summary>Pfad aus Bausteinen.</summary>
    IZeichenflaeche MoveTo(double x, double y);
    IZeichenflaeche LineTo(double x, double y);
    IZeichenflaeche CurveTo(double x1, double y1, double x2, double y2, double x3, double y3);
    /// <summary>
    /// AppendRectangle ends with this call. For x 10, y 20, width 30, height 40 it runs 10,20 →
    /// 40,20 → 40,60 → 10,60 and closes back to 10,20. A negative width or height only changes the
    /// corner order.
    /// </summary>
    IZeichenflaeche ClosePath();

    /// <summary>Zusammengesetzt, aber stets aus MoveTo/LineTo/ClosePath.</summary>
    IZeichenflaeche AppendRectangle(double x, double y, double width, double height) =>
        MoveTo(x, y).LineTo(x + width, y).LineTo(x + width, y + height).LineTo(x, y + height).ClosePath();

    /// <summary>
    /// AppendRectangle only adds a closed subpath and paints nothing, so one of the members from
    /// here on has to follow before the rectangle has any effect.
    /// </summary>
    IZeichenflaeche FillPath();
    IZeichenflaeche FillPathEvenOdd();
    IZeichenflaeche StrokePath();
    IZeichenflaeche FillThenStrokePath();
    IZeichenflaeche FillThenStrokePathEvenOdd();
    IZeichenflaeche FillWithShading(Verlauf shading);
    IZeichenflaeche ClipPath();
    IZeichenflaeche ClipPathEvenOdd();
    /// <summary>
    /// A separate member, not a default built from AppendRectangle and ClipPath.
    /// </summary>
    IZeichenflaeche ClipRectangle(double x, double y, double width, double height);

    IZeichenflaeche Save();
    IZeichenflaeche Restore();
    IZeichenflaeche Translate(double dx, double dy);
    IZeichenflaeche Scale(double sx, double sy);
    IZeichenflaeche Rotate(double degrees);
    IZeichenflaeche RotateAround(double degrees, double centerX, double centerY);
    /// <summary>
    /// Takes six coefficients a to f, the same layout that DrawImageDeviceMatrix and
    /// DrawRegisteredImage take.
    /// </summary>
    IZeichenflaeche ConcatMatrix(double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// The key has the same tuple shape as SourceKey, so the current SourceKey value can be passed
    /// straight in.
    /// </summary>
    void RecordSourceObject((int SourceIndex, int LineIndex) key, double x, double baseline, double width, double size);

    void NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph);

    IZeichenflaeche BeginArtifact();
    IZeichenflaeche EndArtifact();
    void MarkUnderlayStart();
    /// <summary>
    /// Returns an int rather than the surface, so a call chain stops here.
    /// </summary>
    int BeginMarkedContent(StructureTag tag);
    int BeginMarkedContent(StructureTag tag, string? actualText);
    IZeichenflaeche EndMarkedContent();
    IZeichenflaeche BeginNamedObject(string name);
    IZeichenflaeche EndNamedObject();

    IZeichenflaeche DrawLine(double x1, double y1, double x2, double y2);

    /// <summary>
    /// With the defaults, the rectangle is outlined but not filled; the same holds for DrawEllipse.
    /// </summary>
    IZeichenflaeche DrawRectangle(double x, double y, double width, double height, bool fill = false, bool stroke = true);

    IZeichenflaeche DrawEllipse(double x, double y, double width, double height, bool fill = false, bool stroke = true);

    /// <summary>
    /// Without arguments, the default StandardFont value is used at size 12.
    /// </summary>
    double MeasureText(string text, StandardFont font = default, double size = 12);
    double MeasureText(string text, ResolvedFont font, double size = 12);

    IZeichenflaeche SetTextRenderMode(TextRenderMode mode);

    /// <summary>
    /// The four DrawText overloads differ only in how the font is given. A null color leaves the
    /// choice of color to the implementation.
    /// </summary>
    IZeichenflaeche DrawText(string text, double x, double y,
        StandardFont font = default,
        double size = 12, IReadOnlyList<double>? color = null);
    IZeichenflaeche DrawText(string text, double x, double y,
        PhysicalFont font, double size = 12, IReadOnlyList<double>? color = null);
    IZeichenflaeche DrawText(string text, double x, double y,
        ResolvedFont font, double size = 12, IReadOnlyList<double>? color = null);
    IZeichenflaeche DrawText(string text, double x, double y,
        string fontName, double size = 12, IReadOnlyList<double>? color = null);

    IZeichenflaeche SetSoftMask(SoftMask mask);
    IZeichenflaeche ClearSoftMask();

    IZeichenflaeche DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height);

    IZeichenflaeche DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height);

    /// <summary>
    /// Image data comes in as raw bytes, just as SVG data does above.
    /// </summary>
    IZeichenflaeche DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement);

    IZeichenflaeche DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height);

    /// <summary>Raster in einen Rahmen eingepasst.</summary>
    IZeichenflaeche DrawImageInFrame(
        ReadOnlyMemory<byte> imageBytes,
        double x, double y, double width, double height,
        ImageFit fit = ImageFit.Contain,
        ImageAnchor anchor = ImageAnchor.Center);

    IZeichenflaeche DrawImageDeviceMatrix(
        ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f);

    IZeichenflaeche AddLink(double x, double y, double width, double height, LinkAction action);

    /// <summary>
    /// Returns nothing and hands the callback a surface to draw on. The behind flag and the order
    /// value are passed along with it.
    /// </summary>
    void DrawLayered(bool behind, long order, System.Action<IZeichenflaeche> draw);

    IZeichenflaeche DrawRegisteredImage(string resourceName, double a, double b, double c, double d, double e, double f);

    (string, int, int) RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes);

    (string, double, double, double, double) RegisterImageForProjectivePlacement(ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor,
        double frameWidth, double frameHeight);

    /// <summary>
    /// Style and line bands are optional and default to null; the result reports how the text was
    /// laid out.
    /// </summary>
    TextLayoutResult DrawTextBlock(
        string text,
        double x, double y, double width, double height,
        TextStyle? style = null,
        TextLineBandProvider? bands = null);

    /// <summary>
    /// The same frame parameters as DrawTextBlock, but it takes a list of styled runs instead of
    /// one string.
    /// </summary>
    RunLayoutResult DrawRunBlock(
        IReadOnlyList<StyledRun> runs,
        double x, double y, double width, double height,
        TextStyle? style = null,
        TextLineBandProvider? bands = null);
}

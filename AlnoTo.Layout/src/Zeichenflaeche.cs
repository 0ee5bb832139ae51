using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;


namespace AlnoTo.Layout;

/// <summary>
/// Draws one page. <see cref="Size"/> is the page size in points.
/// </summary>
/// <remarks>
/// <para>
/// All path-building, clipping, and painting methods return the same instance for
/// fluent chaining.
/// </para>
/// <para>
/// Shape helpers append closed contours and do not emit a final paint operator.
/// </para>
/// </remarks>
public interface IZeichenflaeche
{
    /// <summary>Gets the point size of the surface being drawn.</summary>
    PageSize Size { get; }
    /// <summary>Gets placement records captured while this surface was drawn.</summary>
    IReadOnlyList<PlacedObject> Placements { get; }
    /// <summary>Gets all glyph runs drawn on this surface in content-stream order.</summary>
    IReadOnlyList<SourceGlyph> SourceGlyphs { get; }
    /// <summary>Gets or sets the source key attached to subsequently recorded placements.</summary>
    (int PageIndex, int FlowIndex)? SourceKey { get; set; }

    /// <summary>Gets the font library used for text projection.</summary>
    AlnoTo.Fonts.FontLibrary FontLibraryForProjection { get; }

    /// <summary>Adds a link over an axis-aligned rectangle and returns this canvas for chaining.</summary>
    IZeichenflaeche AddLink(double x, double y, double width, double height, LinkAction action);
    /// <summary>Appends a closed axis-aligned rectangle to the current path and returns this canvas for chaining.</summary>
    IZeichenflaeche AppendRectangle(double x, double y, double width, double height)
    {
        // This is a default interface member, so it is reached only through an IZeichenflaeche
        // reference unless the implementing class declares its own. Each corner goes through the
        // surface's own MoveTo and LineTo, so unit and Y-axis conversion apply per point. Example:
        // 10, 20, 30, 40 gives corners (10,20), (40,20), (40,60), (10,60). Under a downward Y-axis
        // y + height lies lower on the page and the winding direction reverses, which changes how
        // nonzero fills combine with other contours. Negative width or height also reverses the
        // winding. No paint operator is emitted, so FillPath, StrokePath or ClipPath must follow.
        return MoveTo(x, y).LineTo(x + width, y).LineTo(x + width, y + height).LineTo(x, y + height).ClosePath();
    }
    /// <summary>Fills or strokes an axis-aligned rectangle using this surface's coordinate system and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawRectangle(double x, double y, double width, double height, bool fill = false, bool stroke = true);
    /// <summary>Draws a straight line between two points and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawLine(double x1, double y1, double x2, double y2);
    /// <summary>
    /// Draws a placed image.
    /// </summary>
    IZeichenflaeche DrawImage(System.ReadOnlyMemory<byte> imageBytes, ImagePlacement placement);
    /// <summary>Draws a placed image.</summary>
    IZeichenflaeche DrawImage(System.ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height);
    /// <summary>
    /// Draws a decoded SVG vector drawing.
    /// </summary>
    IZeichenflaeche DrawSvg(System.ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height);
    /// <summary>
    /// Places an image without distortion in a coordinate frame,
    /// by either containing or covering the frame and anchoring the picture.
    /// </summary>
    IZeichenflaeche DrawImageInFrame(System.ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height, ImageFit fit = ImageFit.Contain, ImageAnchor anchor = ImageAnchor.Center);
    /// <summary>Draws a vector graphic without distortion in a coordinate frame.</summary>
    IZeichenflaeche DrawSvgInFrame(System.ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height);
    /// <summary>Draws text with a standard font and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawText(string text, double x, double y, StandardFont font = StandardFont.Helvetica, double size = 12.0, IReadOnlyList<double>? color = null);
    /// <summary>Draws text with a physical font and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawText(string text, double x, double y, PhysicalFont font, double size = 12.0, IReadOnlyList<double>? color = null);
    /// <summary>Draws text with a resolved font and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawText(string text, double x, double y, ResolvedFont font, double size = 12.0, IReadOnlyList<double>? color = null);
    /// <summary>Draws text with the named font and returns this canvas for chaining.</summary>
    IZeichenflaeche DrawText(string text, double x, double y, string fontName, double size = 12.0, IReadOnlyList<double>? color = null);
    /// <summary>Measures text in points using the standard-font key and point size.</summary>
    double MeasureText(string text, StandardFont font = StandardFont.Helvetica, double size = 12.0);
    /// <summary>Measures text in points using the supplied resolved font and point size.</summary>
    double MeasureText(string text, ResolvedFont font, double size = 12.0);
    /// <summary>Fills the current path.</summary>
    IZeichenflaeche FillPath();
    /// <summary>Fills and then strokes the current path.</summary>
    IZeichenflaeche FillThenStrokePath();
    /// <summary>Strokes the current path.</summary>
    IZeichenflaeche StrokePath();
    /// <summary>
    /// Lays out and draws text in a rectangular region and returns the layout result.
    /// </summary>
    TextLayoutResult DrawTextBlock(string text, double x, double y, double width, double height, TextStyle? style = null, TextLineBandProvider? bands = null);
    /// <summary>
    /// Draws a text region from styled runs &#8212; the styled counterpart of <see cref="DrawTextBlock"/>.
    /// </summary>
    RunLayoutResult DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height, TextStyle? style = null, TextLineBandProvider? bands = null);
    /// <summary>
    /// Appends a cubic Bézier curve and returns this canvas for chaining.
    /// </summary>
    IZeichenflaeche CurveTo(double x1, double y1, double x2, double y2, double x3, double y3);
    /// <summary>
    /// Switches the active spread side.
    /// </summary>
    IZeichenflaeche UseSpreadSide(SpreadSide side);

    /// <summary>
    /// Begins artifact marked content.
    /// </summary>
    IZeichenflaeche BeginArtifact();
    /// <summary>
    /// Ends artifact marked-content.
    /// </summary>
    IZeichenflaeche EndArtifact();
    /// <summary>
    /// Begins tagged marked-content with an actual-text replacement and returns its MCID.
    /// </summary>
    int BeginMarkedContent(StructureTag tag, string actualText);
    /// <summary>
    /// Begins tagged marked-content and returns its MCID.
    /// </summary>
    int BeginMarkedContent(StructureTag tag);
    /// <summary>
    /// Ends the current marked-content sequence.
    /// </summary>
    IZeichenflaeche EndMarkedContent();
    /// <summary>
    /// Draws content through <paramref name="draw"/> in front of or behind the page content, in the given order.
    /// </summary>
    void DrawLayered(bool behind, long order, Action<IZeichenflaeche> draw);

    /// <summary>Saves the current graphics state.</summary>
    IZeichenflaeche Save();
    /// <summary>Restores the most recently saved graphics state.</summary>
    IZeichenflaeche Restore();

    /// <summary>Concatenates the matrix [a b c d e f] (PDF cm operator) to the current transformation matrix.</summary>
    IZeichenflaeche ConcatMatrix(double a, double b, double c, double d, double e, double f);
    /// <summary>Translates the current transformation by the supplied distance for subsequent drawing.
    /// Uses the current unit convention.</summary>
    IZeichenflaeche Translate(double dx, double dy);
    /// <summary>Rotates the current transformation for subsequent drawing.</summary>
    IZeichenflaeche Rotate(double degrees);
    /// <summary>Rotates the current transformation about the supplied point.
    /// Uses the current unit and Y-axis conversion for the center.</summary>
    IZeichenflaeche RotateAround(double degrees, double centerX, double centerY);
    /// <summary>Reflects the current transformation across the supplied centre in the requested axes,
    /// using the current unit and Y-axis convention for that centre.</summary>
    IZeichenflaeche MirrorAround(bool flipHorizontal, bool flipVertical, double centerX, double centerY);
    /// <summary>Scales the current transformation for subsequent drawing.</summary>
    IZeichenflaeche Scale(double sx, double sy);

    /// <summary>Sets the stroke width used by subsequent path painting operators.
    /// Uses the current unit convention.</summary>
    IZeichenflaeche SetLineWidth(double width);
    /// <summary>Sets stroke joins used by subsequent path painting operators.</summary>
    IZeichenflaeche SetLineJoin(LineJoin join);
    /// <summary>Sets stroke line caps used by subsequent path painting operators.</summary>
    IZeichenflaeche SetLineCap(LineCap cap);
    /// <summary>Sets the dash pattern used by subsequent path painting operators.</summary>
    IZeichenflaeche SetDashPattern(IReadOnlyList<double> pattern, double phase);
    /// <summary>Sets the named PDF blend mode used by the current graphics state.</summary>
    IZeichenflaeche SetBlendMode(string pdfBlendModeName);

    /// <summary>Sets the fill colour used for subsequent fills.</summary>
    IZeichenflaeche SetFillColor(IReadOnlyList<double> color);
    /// <summary>Sets the stroke colour used for subsequent strokes.</summary>
    IZeichenflaeche SetStrokeColor(IReadOnlyList<double> color);
    /// <summary>Sets the fill colour in the supplied colour space.</summary>
    IZeichenflaeche SetFillColor(Farbraum space, params double[] tints);
    /// <summary>Sets the stroke colour in the supplied colour space.</summary>
    IZeichenflaeche SetStrokeColor(Farbraum space, params double[] tints);
    /// <summary>Sets constant fill and stroke alpha (0..1).</summary>
    IZeichenflaeche SetOpacity(double alpha);
    /// <summary>
    /// Sets the text rendering mode for subsequent text.
    /// </summary>
    IZeichenflaeche SetTextRenderMode(TextRenderMode mode);

    /// <summary>Appends a line segment and returns this canvas for chaining.</summary>
    IZeichenflaeche LineTo(double x, double y);
    /// <summary>Moves the current path point.</summary>
    IZeichenflaeche MoveTo(double x, double y);
    /// <summary>Closes the current subpath.</summary>
    IZeichenflaeche ClosePath();

    /// <summary>Appends an ellipse to the current path and fills or strokes it.</summary>
    IZeichenflaeche DrawEllipse(double x, double y, double width, double height, bool fill = false, bool stroke = true);
    /// <summary>
    /// Uses the current path as the clipping region for subsequent drawing.
    /// </summary>
    IZeichenflaeche ClipPath();
    /// <summary>Fills the current path using the even-odd rule.</summary>
    IZeichenflaeche FillPathEvenOdd();
    /// <summary>Fills and strokes the current path using the even-odd rule.</summary>
    IZeichenflaeche FillThenStrokePathEvenOdd();
    /// <summary>Uses the current path for clipping using the even-odd rule.</summary>
    IZeichenflaeche ClipPathEvenOdd();
    /// <summary>Clips subsequent drawing to an axis-aligned rectangle.</summary>
    IZeichenflaeche ClipRectangle(double x, double y, double width, double height);

    /// <summary>Fills the current path using the supplied shading.</summary>
    IZeichenflaeche FillWithShading(Verlauf shading);
    /// <summary>Sets the shading used by subsequent fill operations.</summary>
    IZeichenflaeche SetFillShading(Verlauf shading);
    /// <summary>Sets overprint flags for fill/stroke drawing.</summary>
    IZeichenflaeche SetOverprint(bool fill, bool stroke, int mode = 1);
    /// <summary>
    /// Begins a named object.
    /// </summary>
    IZeichenflaeche BeginNamedObject(string name);
    /// <summary>
    /// Ends the current named object.
    /// </summary>
    IZeichenflaeche EndNamedObject();
    /// <summary>
    /// Records a named placement of the given kind at the given point-space rectangle.
    /// </summary>
    void NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph);
    /// <summary>
    /// Records the position of a source object for the given source key.
    /// </summary>
    void RecordSourceObject((int PageIndex, int FlowIndex) key, double x, double baseline, double width, double size);
    /// <summary>
    /// Paints using a tiling pattern.
    /// </summary>
    IZeichenflaeche SetFillPattern(TilingPattern pattern);
    /// <summary>
    /// Sets a soft mask for subsequent drawing.
    /// </summary>
    IZeichenflaeche SetSoftMask(SoftMask mask);
    /// <summary>
    /// Clears any soft mask.
    /// </summary>
    IZeichenflaeche ClearSoftMask();

    /// <summary>
    /// Starts a layer/group when the output target supports it.
    /// </summary>
    IZeichenflaeche BeginLayer(PdfLayer layer);
    /// <summary>
    /// Ends the most recently started layer/group.
    /// </summary>
    IZeichenflaeche EndLayer();
    /// <summary>
    /// Marks the start of underlay content.
    /// </summary>
    void MarkUnderlayStart();

    /// <summary>
    /// Registers <paramref name="imageBytes"/> for tiled projective drawing and returns the
    /// resource name with its column and row counts.
    /// </summary>
    (string Resource, int Columns, int Rows) RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes);

    /// <summary>Draws an image with the given device-space matrix.</summary>
    IZeichenflaeche DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f);

    /// <summary>Draws a previously registered image resource with the given matrix.</summary>
    IZeichenflaeche DrawRegisteredImage(string resourceName, double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// Registers the decoded image as an unplaced resource for a frame with the given fit and anchor,
    /// returning the resource name with its placement metrics.
    /// </summary>
    (string Resource, double WidthPoints, double HeightPoints, double AnchorOffsetX, double AnchorOffsetY) RegisterImageForProjectivePlacement(ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double frameWidth, double frameHeight);
}

/// <summary>Link action attached to a rectangular region via <see cref="IZeichenflaeche.AddLink"/>.</summary>
public abstract record LinkAction;

/// <summary>Opens an external URL when the reader clicks the annotation.</summary>
public sealed record UriLinkAction(string Url) : LinkAction;

/// <summary>Jumps to a named destination.</summary>
public sealed record GoToLinkAction(string DestinationName) : LinkAction;

/// <summary>
/// A named optional-content layer with declared
/// <see cref="Visible"/>/<see cref="Printable"/>/<see cref="Locked"/> behaviour. An empty or
/// whitespace <see cref="ParentName"/> declares a top-level layer.
/// </summary>
public sealed class PdfLayer
{
    /// <summary>Gets or sets the layer name.</summary>
    public string Name { get; set; }
    /// <summary>Gets or sets the initial visibility state.</summary>
    public bool Visible { get; set; }
    /// <summary>Gets or sets whether this layer may print.</summary>
    public bool Printable { get; set; }
    /// <summary>Gets or sets whether readers should treat this layer as locked.</summary>
    public bool Locked { get; set; }
    /// <summary>Gets or sets an optional parent <see cref="PdfLayer.Name"/> for a nested layer; empty or whitespace means top level.</summary>
    public string ParentName { get; set; }

    /// <summary>Creates a layer with the supplied initial visibility and print behaviour.</summary>
    public PdfLayer(string name, bool visible, bool printable = true)
    {
        // The name is stored as given, without trimming or checks, and nested layers refer to
        // their parent by this exact string.
        Name = name;
        Visible = visible;
        // Locked is not assigned here and stays false until set.
        Printable = printable;
    }
}

/*
 * Serializes a LayoutDocument into the bytes of an OpenDocument Graphics package. Write walks the
 * pages and their objects and sends each object to a writer that appends draw:* XML to one shared
 * body buffer. Meanwhile a single PackageWriter collects the side data those writers produce:
 * deduplicated automatic styles, layers, embedded images and page layouts. Only after every page
 * is written does BuildPackage turn that state into content.xml, styles.xml, meta.xml and the
 * manifest, so each style the body references is defined. Layout coordinates are points with Y
 * growing upward; they are flipped against the page height and converted to centimeters on output.
 * Objects that cannot be represented are reported by name instead of failing the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
namespace AlnoTo.Layout.Office.Odf;
/// <summary>
/// Writer-Core für OpenDocument Graphics/Drawing (`.odg`).
/// </summary>
public static class OdgWriter
{
    private const string OfficeNamespace = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string DrawNamespace = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private const string StyleNamespace = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private const string FoNamespace = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private const string SvgNamespace = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private const string TableNamespace = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string XlinkNamespace = "http://www.w3.org/1999/xlink";
    private const string ManifestNamespace = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private const string MetaNamespace = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private const string MimeType = "application/vnd.oasis.opendocument.graphics";
    /// <summary>
    /// Nesting limit for ObjectGroup recursion. A group reached at depth 32 or deeper fails the
    /// guard in WriteObject and is reported by type name as unsupported, so nothing inside it is
    /// written.
    /// </summary>
    private const int MaxGroupDepth = 32;
    /// <summary>Schreibt ein LayoutDocument als ODG.</summary>
    /// <param name="document">Auszugebendes LayoutDocument.</param>
    public static byte[] Write(LayoutDocument document)
        => Write(document, out _);
    /// <summary>Schreibt ein LayoutDocument als ODG und liefert nicht abgebildete Elemente.</summary>
    /// <param name="document">Auszugebendes LayoutDocument.</param>
    /// <param name="unsupported">Typnamen nicht abgebildeter Elemente.</param>
    public static byte[] Write(LayoutDocument document, out IReadOnlyList<string> unsupported)
    {
        ArgumentNullException.ThrowIfNull(document);
        // One PackageWriter and one unsupported list serve all pages, so style names, frame
        // counters and image numbers keep increasing across pages instead of restarting.
        PackageWriter writer = new PackageWriter();
        List<string> unsupportedItems = new List<string>();
        StringBuilder content = new StringBuilder();
        // Document layers are registered before any object is written so their visibility, print
        // and lock flags win. LayerAttribute later registers unknown names with default flags, and
        // AddLayer keeps the first entry for a name.
        foreach (PdfLayer layer in document.Layers)
        {
            writer.AddLayer(layer.Name, layer.Visible, layer.Printable, layer.Locked);
        }
        // Zero-based page index. The page name and the master-page name both use i + 1, which must
        // match the PM name AddPage derives from its own page count, so AddPage is called exactly
        // once per page and in the same order.
        int i = 0;
        foreach (LayoutPage page in document.Pages)
        {
            PageSize size = page.Size;
            double height = size.HeightPoints;
            writer.AddPage(page.Size);
            _ = content.Append(System.FormattableString.Invariant(
                $"        <draw:page draw:name=\"page{i + 1}\" draw:master-page-name=\"PM{i + 1}\">\n"));
            // A fresh context per page carries that page's height, which every Y coordinate below
            // is flipped against; the buffer, package writer and unsupported list inside it are
            // the shared ones.
            WriteContext context = new WriteContext(content, height, writer, unsupportedItems);
            foreach (LayoutObject obj in page.Objects)
            {
                // Top-level objects start at offset 0,0 and depth 0; only groups pass a non-zero
                // offset and depth on to their children.
                WriteObject(context, obj, 0, 0, 0);
            }
            _ = content.Append("        </draw:page>\n");
            i++;
        }
        // The list may hold the same name several times, once per occurrence.
        unsupported = unsupportedItems;
        // Built last on purpose: content.xml's automatic styles are read from the dictionaries
        // filled while the body was written above.
        return writer.BuildPackage(content.ToString());
    }
    /// <summary>
    /// Dispatches one layout object to its writer by runtime type. Case order matters: an object
    /// that is both an ImageFrame and an ISvgRahmen is written as a raster image. An ImageFrame
    /// with empty bytes is dropped without being reported. Any other unmatched object, including a
    /// group past MaxGroupDepth, adds its type name to the unsupported list.
    /// </summary>
    private static void WriteObject(
        WriteContext context,
        LayoutObject obj,
        double offsetX,
        double offsetY,
        int depth)
    {
        switch (obj)
        {
            case TextFrame text:
                WriteText(context, text, offsetX, offsetY);
                break;
            case ImageFrame image:
                if (!image.ImageBytes.IsEmpty)
                {
                    WriteImage(context, image, offsetX, offsetY);
                }
                break;
            // The LayoutObject check is required because WriteSvg casts the interface back to
            // LayoutObject for geometry, layer and opacity.
            case ISvgRahmen svg when svg is LayoutObject:
                WriteSvg(context, svg, offsetX, offsetY);
                break;
            case ShapeFrame shape:
                WriteShape(context, shape, offsetX, offsetY);
                break;
            case ObjectGroup group when depth < MaxGroupDepth:
                WriteGroup(context, group, offsetX, offsetY, depth);
                break;
            case TableFrame table:
                WriteTable(context, table, offsetX, offsetY);
                break;
            default:
                context.UnsupportedItems.Add(obj.GetType().Name);
                break;
        }
    }
    /// <summary>
    /// Builds the draw:layer attribute text, with a leading space, from the object's first layer
    /// name. It returns an empty string when there is no first name or it is empty. The layer is
    /// registered as visible, printable and unlocked, which only takes effect if no layer of that
    /// name exists yet. Further names are not written; their presence is recorded once per object
    /// as MultipleLayerMetadata.
    /// </summary>
    private static string LayerAttribute(WriteContext context, LayoutObject obj)
    {
        if (obj.LayerNames.Count == 0 || string.IsNullOrEmpty(obj.LayerNames[0]))
        {
            return string.Empty;
        }
        context.ContentWriter.AddLayer(obj.LayerNames[0], visible: true, printable: true, locked: false);
        if (obj.LayerNames.Count > 1)
        {
            context.UnsupportedItems.Add("MultipleLayerMetadata");
        }
        return " draw:layer=\"" + OdfShared.EscapeAttr(obj.LayerNames[0]) + "\"";
    }
    /// <summary>
    /// Returns position and size attributes for a frame in centimeters. Rotation is read in
    /// degrees. Non-finite values count as 0, and angles below 1e-9 use plain svg:x and svg:y.
    /// Otherwise the position moves into draw:transform: the frame is rotated by the angle in
    /// radians and translated so the rotation pivots on the frame's center instead of its corner.
    /// </summary>
    private static string FrameGeometry(LayoutObject obj, double offsetX, double offsetY, double pageHeight)
    {
        (double x, double y, double width, double height) = FrameBounds(obj, offsetX, offsetY, pageHeight);
        double radians = double.IsFinite(obj.Rotation) ? obj.Rotation : 0;
        if (System.Math.Abs(radians) < 1e-9)
        {
            return System.FormattableString.Invariant(
                $"svg:x=\"{Centimeters(x)}\" svg:y=\"{Centimeters(y)}\" svg:width=\"{Centimeters(width)}\" svg:height=\"{Centimeters(height)}\"");
        }
        double radiansValue = radians * System.Math.PI / 180;
        double cos = System.Math.Cos(radiansValue);
        double sin = System.Math.Sin(radiansValue);
        double centerX = width / 2;
        double centerY = height / 2;
        // Example: at 90 degrees cos is 0 and sin is 1. With width 100 and height 50 the center
        // offsets are 50 and 25, so adjustedX = x + 50 - 25 = x + 25 and adjustedY = y + 25 -
        // (-50) = y + 75, in points before conversion.
        double adjustedX = x + centerX - ((cos * centerX) + (sin * centerY));
        double adjustedY = y + centerY - ((-sin * centerX) + (cos * centerY));
        // The angle is written in radians with up to eight decimals in invariant culture; lengths
        // go through Centimeters instead.
        string angle = radiansValue.ToString("0.########", CultureInfo.InvariantCulture);
        return System.FormattableString.Invariant(
            $"svg:width=\"{Centimeters(width)}\" svg:height=\"{Centimeters(height)}\" draw:transform=\"rotate ({angle}) translate({Centimeters(adjustedX)} {Centimeters(adjustedY)})\"");
    }
    /// <summary>
    /// Writes a text frame as a draw:frame holding a draw:text-box. Styled runs all go into one
    /// paragraph, so a newline inside a run stays inside that paragraph. Without runs, the plain
    /// text is split on '\n' and each line becomes its own paragraph, so empty text still yields
    /// one empty paragraph. The paragraph style depends only on the alignment of the frame style.
    /// </summary>
    private static void WriteText(
        WriteContext context,
        TextFrame text,
        double offsetX,
        double offsetY)
    {
        PackageWriter writer = context.ContentWriter;
        StringBuilder sb = context.Destination;
        _ = sb.Append(System.FormattableString.Invariant(
            $"        <draw:frame draw:name=\"{writer.NextFrameName()}\"{LayerAttribute(context, text)} {FrameGeometry(text, offsetX, offsetY, context.PageHeight)}>\n"));
        _ = sb.Append("          <draw:text-box>\n");
        string paragraphStyle = writer.ParagraphStyleName(text.Style);
        if (text.Runs.Count > 0)
        {
            _ = sb.Append(System.FormattableString.Invariant(
                $"            <text:p text:style-name=\"{paragraphStyle}\">"));
            foreach (StyledRun run in text.Runs)
            {
                // A run without its own style inherits the frame style.
                AppendRun(sb, run.Text, run.Style ?? text.Style, writer);
            }
            _ = sb.Append("</text:p>\n");
        }
        else
        {
            string[] lines = text.Text.Split('\n');
            foreach (string line in lines)
            {
                _ = sb.Append(System.FormattableString.Invariant(
                    $"            <text:p text:style-name=\"{paragraphStyle}\">"));
                AppendRun(sb, line, text.Style, writer);
                _ = sb.Append("</text:p>\n");
            }
        }
        _ = sb.Append("          </draw:text-box>\n");
        _ = sb.Append("        </draw:frame>\n");
    }
    /// <summary>
    /// Appends escaped text, wrapped in a text:span only when the style yields text properties. A
    /// style with no bold, italic, color or positive size produces bare text that takes the
    /// paragraph's formatting.
    /// </summary>
    private static void AppendRun(
        StringBuilder sb,
        string text,
        TextStyle style,
        PackageWriter writer)
    {
        string escapedText = OdfShared.Escape(text);
        string? spanStyle = writer.TextStyleName(style);
        _ = sb.Append(spanStyle is null
            ? escapedText
            : System.FormattableString.Invariant($"<text:span text:style-name=\"{spanStyle}\">{escapedText}</text:span>"));
    }
    /// <summary>
    /// Validates the raster buffer by asking Rasterbild.Masse for its dimensions and discarding the
    /// result. Invalid data, an unsupported format or an argument error records InvalidImageBuffer
    /// and skips the image entirely; any other exception propagates out of Write. Valid bytes are
    /// then sniffed for a file name suffix and media type before embedding.
    /// </summary>
    private static void WriteImage(
        WriteContext context,
        ImageFrame image,
        double offsetX,
        double offsetY)
    {
        try
        {
            _ = Rasterbild.Masse(image.ImageBytes);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException
            or System.NotSupportedException or ArgumentException)
        {
            context.UnsupportedItems.Add("InvalidImageBuffer");
            return;
        }
        (string path, string mime) = OdfShared.SniffImage(image.ImageBytes.Span);
        WriteImageFrame(context, image, image.ImageBytes, path, mime, offsetX, offsetY);
    }
    /// <summary>
    /// SVG payloads are embedded without validation under the fixed name image.svg; the running
    /// number AddImage prefixes keeps several SVGs apart in the package.
    /// </summary>
    private static void WriteSvg(
        WriteContext context,
        ISvgRahmen svg,
        double offsetX,
        double offsetY)
    {
        WriteImageFrame(context, (LayoutObject)svg, svg.SvgBytes,
            "image.svg", "image/svg+xml", offsetX, offsetY);
    }
    /// <summary>
    /// Embeds the bytes in the package and writes a draw:frame with a draw:image pointing at the
    /// stored part. The frame name comes from AddImage, not from NextFrameName.
    /// </summary>
    private static void WriteImageFrame(
        WriteContext context,
        LayoutObject obj,
        ReadOnlyMemory<byte> bytes,
        string path,
        string mime,
        double offsetX,
        double offsetY)
    {
        (string href, string frameName) = context.ContentWriter.AddImage(bytes, path, mime);
        // Opacity from 0 up to, but not including, 1 gets a graphic style with draw:opacity; for
        // example, 0.25 becomes 25%. A value of 1, a negative value or one above 1 writes no
        // style. Equal opacities share one style through GraphicStyleName, the same dictionary
        // that shapes use.
        string imageOpacityAttr =
            obj.Opacity is >= 0 and < 1
                ? " draw:style-name=\"" + context.ContentWriter.GraphicStyleName("draw:opacity=\"" + FormatPercent(obj.Opacity) + "\"") + "\""
                : string.Empty;
        _ = context.Destination.Append(System.FormattableString.Invariant(
            $"        <draw:frame draw:name=\"{frameName}\"{imageOpacityAttr}{LayerAttribute(context, obj)} {FrameGeometry(obj, offsetX, offsetY, context.PageHeight)}>\n"));
        context.Destination.Append(System.FormattableString.Invariant(
            $"          <draw:image xlink:href=\"{OdfShared.EscapeAttr(href)}\" />\n"));
        context.Destination.Append("        </draw:frame>\n");
    }
    /// <summary>
    /// Writes a ShapeFrame as draw:line, draw:polygon, draw:polyline, draw:path, draw:ellipse or
    /// draw:rect. The graphic style and layer attribute are resolved first, so they are registered
    /// even for shapes that later fall back to a rectangle. Lines use absolute endpoints; all other
    /// kinds use FrameGeometry, and polygons and paths map their frame-local points into an integer
    /// viewBox.
    /// </summary>
    private static void WriteShape(
        WriteContext context,
        ShapeFrame shape,
        double offsetX,
        double offsetY)
    {
        StringBuilder destination = context.Destination;
        double pageHeight = context.PageHeight;
        string graphicStyle = context.ContentWriter.GraphicStyleName(PackageWriter.GraphicProperties(shape));
        string drawingLayerAttribute = LayerAttribute(context, shape);
        if (shape.Kind == ShapeKind.Line)
        {
            // A line runs from the frame's corner (X, Y) to the opposite corner (X + width, Y +
            // height) in upward-Y layout space; a negative width or height flips the diagonal's
            // direction.
            double sx = offsetX + shape.X;
            double sy = offsetY + shape.Y;
            double x1 = sx;
            double y1 = sy;
            double x2 = sx + shape.FrameSize.Width;
            double y2 = sy + shape.FrameSize.Height;
            // Rotation turns both endpoints about the frame center before the Y flip, so the angle
            // is applied in the upward-Y system.
            if (double.IsFinite(shape.Rotation)
                && System.Math.Abs(shape.Rotation) > 1e-9)
            {
                double cx = sx + (shape.FrameSize.Width / 2);
                double cy = sy + (shape.FrameSize.Height / 2);
                (x1, y1) = RotatePoint(x1, y1, cx, cy, shape.Rotation);
                (x2, y2) = RotatePoint(x2, y2, cx, cy, shape.Rotation);
            }
            // Each Y is flipped against the page height here rather than through FrameBounds,
            // because a line has two endpoints instead of a box.
            _ = destination.Append(System.FormattableString.Invariant(
                $"        <draw:line draw:style-name=\"{graphicStyle}\"{drawingLayerAttribute} svg:x1=\"{Centimeters(x1)}\" svg:y1=\"{Centimeters(pageHeight - y1)}\" svg:x2=\"{Centimeters(x2)}\" svg:y2=\"{Centimeters(pageHeight - y2)}\" />\n"));
            return;
        }
        string transform = FrameGeometry(shape, offsetX, offsetY, pageHeight);
        switch (shape.Kind)
        {
            case ShapeKind.Polygon:
                {
                    IReadOnlyList<(double, double)>? points = shape.Points;
                    // With no point list or fewer than two points, the shape leaves the switch and
                    // is written as draw:rect over its frame.
                    if (points is not null && points.Count >= 2)
                    {
                        (string viewBox, double scaleX, double scaleY) = ViewBox(shape);
                        string element = shape.Closed ? "draw:polygon" : "draw:polyline";
                        // Point Y values are measured upward from the frame bottom, so they are
                        // subtracted from the frame height before scaling. For example, in a 10 pt
                        // high frame a point at Y 10 maps to viewBox Y 0, the top edge.
                        string data = string.Join(' ', points.Select(point =>
                            FormatCoordinate(point.Item1 * scaleX)
                            + ","
                            + FormatCoordinate((shape.FrameSize.Height - point.Item2) * scaleY)));
                        _ = destination.Append(System.FormattableString.Invariant(
                            $"        <{element} draw:style-name=\"{graphicStyle}\"{drawingLayerAttribute} {transform} svg:viewBox=\"{viewBox}\" svg:points=\"{data}\" />\n"));
                        return;
                    }
                    break;
                }
            case ShapeKind.CompoundPath:
                {
                    IReadOnlyList<IReadOnlyList<(double, double)>>? contours = shape.Contours;
                    // An empty or missing contour list also falls back to draw:rect.
                    if (contours is not null && contours.Count > 0)
                    {
                        (string viewBox, double scaleX, double scaleY) = ViewBox(shape);
                        StringBuilder path = new StringBuilder();
                        // Contours with fewer than two points are skipped; if all of them are
                        // skipped, svg:d is written empty. Every kept contour is closed with Z.
                        foreach (IReadOnlyList<(double, double)> contour in contours
                            .Where(static contour => contour.Count >= 2))
                        {
                            for (int i = 0; i < contour.Count; i++)
                            {
                                _ = path
                                    .Append(i == 0 ? 'M' : 'L')
                                    .Append(FormatCoordinate(contour[i].Item1 * scaleX))
                                    .Append(' ')
                                    .Append(FormatCoordinate((shape.FrameSize.Height - contour[i].Item2) * scaleY))
                                    .Append(' ');
                            }
                            _ = path.Append('Z');
                        }
                        _ = destination.Append(System.FormattableString.Invariant(
                            $"        <draw:path draw:style-name=\"{graphicStyle}\"{drawingLayerAttribute} {transform} svg:viewBox=\"{viewBox}\" svg:d=\"{path.ToString().Trim()}\" />\n"));
                        return;
                    }
                    break;
                }
            case ShapeKind.Path:
                {
                    IReadOnlyList<ShapePathSegment>? pathSegments = shape.PathSegments;
                    if (pathSegments is not null && pathSegments.Count > 0)
                    {
                        (string viewBox, double scaleX, double scaleY) = ViewBox(shape);
                        double height = shape.FrameSize.Height;
                        // The local helpers capture the scale and frame height, so every
                        // coordinate of a segment, control points included, is scaled and
                        // Y-flipped the same way.
                        string PathX(double value) => FormatCoordinate(value * scaleX);
                        string PathY(double value) => FormatCoordinate((height - value) * scaleY);
                        StringBuilder path = new StringBuilder();
                        // Segments with non-finite values are dropped. Any operation other than
                        // move, line or curve closes the subpath with Z.
                        foreach (ShapePathSegment segment in pathSegments.Where(static segment => segment.IsFinite))
                        {
                            _ = path.Append(segment.Operation switch
                            {
                                ShapePathOperation.MoveTo => System.FormattableString.Invariant(
                                    $"M{PathX(segment.X)} {PathY(segment.Y)} "),
                                ShapePathOperation.LineTo => System.FormattableString.Invariant(
                                    $"L{PathX(segment.X)} {PathY(segment.Y)} "),
                                ShapePathOperation.CurveTo => System.FormattableString.Invariant(
                                    $"C{PathX(segment.C1X)} {PathY(segment.C1Y)} {PathX(segment.C2X)} {PathY(segment.C2Y)} {PathX(segment.X)} {PathY(segment.Y)} "),
                                _ => "Z"
                            });
                        }
                        _ = destination.Append(System.FormattableString.Invariant(
                            $"        <draw:path draw:style-name=\"{graphicStyle}\"{drawingLayerAttribute} {transform} svg:viewBox=\"{viewBox}\" svg:d=\"{path.ToString().Trim()}\" />\n"));
                        return;
                    }
                    break;
                }
        }
        // Reached by the remaining kinds and by polygon, compound or path shapes without usable
        // data. Only Ellipse maps to draw:ellipse; every other kind becomes draw:rect.
        string shapeElement = shape.Kind == ShapeKind.Ellipse ? "draw:ellipse" : "draw:rect";
        _ = destination.Append(System.FormattableString.Invariant(
            $"        <{shapeElement} draw:style-name=\"{graphicStyle}\"{drawingLayerAttribute} {transform} />\n"));
    }
    /// <summary>
    /// Builds a viewBox whose unit is about a thousandth of a centimeter, since 35.2777… is 1000
    /// times the point-to-centimeter factor. Sizes are rounded to whole units with a minimum of 1,
    /// and the returned scales map frame points onto those units. Example: a 100 pt wide frame
    /// gives 3527.78, rounded to 3528, so scaleX is 35.28. A zero or negative height gives
    /// viewHeight 1 and the unrounded factor as its scale.
    /// </summary>
    private static (string ViewBox, double ScaleX, double ScaleY) ViewBox(LayoutObject obj)
    {
        double viewWidth = System.Math.Max(1, System.Math.Round(obj.FrameSize.Width * 35.27777777777778));
        double viewHeight = System.Math.Max(1, System.Math.Round(obj.FrameSize.Height * 35.27777777777778));
        double scaleX = obj.FrameSize.Width > 0 ? viewWidth / obj.FrameSize.Width : 35.27777777777778;
        double scaleY = obj.FrameSize.Height > 0 ? viewHeight / obj.FrameSize.Height : 35.27777777777778;
        return (System.FormattableString.Invariant($"0 0 {viewWidth} {viewHeight}"), scaleX, scaleY);
    }
    /// <summary>
    /// Rounds to a whole number using Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5
    /// becomes 4. NaN or infinity becomes 0, so no invalid number reaches the XML.
    /// </summary>
    private static string FormatCoordinate(double value)
        => (double.IsFinite(value) ? System.Math.Round(value) : 0).ToString("0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Clamps to 0..1 before formatting, so 1.2 yields 100% and 0.125 yields 12.5%.
    /// </summary>
    private static string FormatPercent(double value)
        => (System.Math.Clamp(value, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Rotates a point counterclockwise by the given degrees about a center in an upward-Y system.
    /// Example: (10, 0) about (0, 0) by 90 degrees gives approximately (0, 10).
    /// </summary>
    private static (double X, double Y) RotatePoint(double x, double y, double centerX, double centerY, double degrees)
    {
        double radians = degrees * System.Math.PI / 180;
        double dx = x - centerX;
        double dy = y - centerY;
        return (centerX + (dx * System.Math.Cos(radians)) - (dy * System.Math.Sin(radians)),
            centerY + (dx * System.Math.Sin(radians)) + (dy * System.Math.Cos(radians)));
    }
    /// <summary>
    /// Wraps the children in draw:g and writes them recursively with the group's position added to
    /// the offset, so child coordinates are relative to the group. The group element itself carries
    /// no geometry. A non-zero rotation is reported as unsupported, and the children are still
    /// written unrotated.
    /// </summary>
    private static void WriteGroup(
        WriteContext context,
        ObjectGroup group,
        double offsetX,
        double offsetY,
        int depth)
    {
        if (double.IsFinite(group.Rotation) && System.Math.Abs(group.Rotation) > 1e-9)
        {
            context.UnsupportedItems.Add("drawing:g.svg:transform(subset)");
        }
        string groupName = string.IsNullOrEmpty(group.FrameName)
            ? string.Empty
            : " draw:name=\"" + OdfShared.EscapeAttr(group.FrameName) + "\"";
        _ = context.Destination.Append(System.FormattableString.Invariant(
            $"        <draw:g{groupName}{LayerAttribute(context, group)}>\n"));
        foreach (LayoutObject item in group.Items)
        {
            // Depth grows by one per level; WriteObject compares it against MaxGroupDepth before
            // descending further.
            WriteObject(context, item, offsetX + group.X, offsetY + group.Y, depth + 1);
        }
        context.Destination.Append("        </draw:g>\n");
    }
    /// <summary>
    /// Writes a table as a draw:frame containing a table:table, with one column per entry of
    /// ColumnWidths and RowCount rows. Cells carry only the text of their TextFrames, one paragraph
    /// per line. Merged cells are written as separate cells. Merged cells or non-text cell content
    /// are reported once per table as NestedTableFrame, after the frame is written.
    /// </summary>
    private static void WriteTable(
        WriteContext context,
        TableFrame table,
        double offsetX,
        double offsetY)
    {
        IReadOnlyList<double> widths = table.ColumnWidths;
        StringBuilder sb = context.Destination;
        _ = sb.Append(System.FormattableString.Invariant(
            $"        <draw:frame draw:name=\"{context.ContentWriter.NextFrameName()}\"{LayerAttribute(context, table)} {FrameGeometry(table, offsetX, offsetY, context.PageHeight)}>\n"));
        _ = sb.Append("          <table:table table:name=\"Table1\">\n");
        foreach (double width in widths)
        {
            _ = sb.Append(System.FormattableString.Invariant(
                $"            <table:table-column table:style-name=\"{context.ContentWriter.ColumnStyleName(width)}\" />\n"));
        }
        bool mergedUnsupported = false;
        for (int row = 0; row < table.RowCount; row++)
        {
            _ = sb.Append("            <table:table-row>\n");
            for (int column = 0; column < widths.Count; column++)
            {
                // The loop continues after a merged cell is found; the flag only decides whether
                // the table is reported.
                mergedUnsupported |= table.IsMerged(row, column);
                TableCell cell = table.Cell(row, column);
                _ = sb.Append("              <table:table-cell office:value-type=\"string\">\n");
                // A cell without text frames yields an empty string, which still produces one
                // empty paragraph.
                foreach (string line in CellText(cell).Split('\n'))
                {
                    _ = sb.Append(System.FormattableString.Invariant(
                        $"                <text:p>{OdfShared.Escape(line)}</text:p>\n"));
                }
                _ = sb.Append("              </table:table-cell>\n");
            }
            _ = sb.Append("            </table:table-row>\n");
        }
        _ = sb.Append("          </table:table>\n");
        _ = sb.Append("        </draw:frame>\n");
        if (mergedUnsupported || HasNestedContent(table))
        {
            context.UnsupportedItems.Add("NestedTableFrame");
        }
    }
    /// <summary>
    /// Joins the text of a cell's TextFrames with newlines. Runs are concatenated when present, and
    /// the plain text is used otherwise. Styles are dropped, and non-text objects are ignored here.
    /// </summary>
    private static string CellText(TableCell cell)
        => string.Join("\n", cell.Objects
            .OfType<TextFrame>()
            .Select(static text => text.Runs.Count > 0
                ? string.Concat(text.Runs.Select(static run => run.Text))
                : text.Text));
    /// <summary>
    /// Returns true at the first cell holding any object that is not a TextFrame, scanning the same
    /// grid of RowCount by column count that WriteTable writes.
    /// </summary>
    private static bool HasNestedContent(TableFrame table)
    {
        for (int row = 0; row < table.RowCount; row++)
        {
            for (int column = 0; column < table.ColumnWidths.Count; column++)
            {
                if (table.Cell(row, column).Objects.Any(static obj => obj is not TextFrame))
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Converts a layout box into a top-down page box. X is simply offset; Y becomes the distance
    /// from the page top to the frame's top edge. Example: page height 842, offsetY 0, Y 100 and
    /// height 50 give 842 - 150 = 692.
    /// </summary>
    private static (double X, double Y, double Width, double Height) FrameBounds(
        LayoutObject obj,
        double offsetX,
        double offsetY,
        double pageHeight)
    {
        double width = obj.FrameSize.Width;
        double height = obj.FrameSize.Height;
        return (offsetX + obj.X, pageHeight - (offsetY + obj.Y + height), width, height);
    }
    /// <summary>
    /// Converts points to centimeters with the factor 2.54 / 72, keeping up to three decimals and
    /// adding the cm unit; 72 pt becomes 2.54cm. The same text also serves as the column style key.
    /// </summary>
    private static string Centimeters(double points)
        => (points * 0.035277777777777776).ToString("0.###", CultureInfo.InvariantCulture) + "cm";
    /// <summary>
    /// Per-page state passed through the writers: the shared body buffer, the page height used for
    /// Y flipping, the shared package writer and the shared unsupported list.
    /// </summary>
    private sealed record WriteContext(
        StringBuilder Destination,
        double PageHeight,
        PackageWriter ContentWriter,
        List<string> UnsupportedItems);
    /// <summary>
    /// Accumulates everything beyond the body text: styles, layers, pages and images, each named by
    /// its own counter or list size. Every style lookup is keyed by the exact property string, so
    /// identical properties reuse one name. BuildPackage must run after all body writing, because
    /// it reads this state.
    /// </summary>
    private sealed class PackageWriter
    {
        /// <summary>
        /// The style maps go from property signature to generated name; ContentXml emits them as
        /// automatic styles.
        /// </summary>
        private readonly Dictionary<string, string> textStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> paragraphStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> graphicStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> columnStyles = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Layers in first-registration order; AddLayer keeps names unique.
        /// </summary>
        private readonly List<(string Name, bool Visible, bool Printable, bool Locked)> layers = new List<(string Name, bool Visible, bool Printable, bool Locked)>();
        private readonly List<(string Path, byte[] Bytes, string MimeType)> images = new List<(string Path, byte[] Bytes, string MimeType)>();
        /// <summary>
        /// One entry per AddPage call; its position defines the dp and PM names.
        /// </summary>
        private readonly List<PageLayout> pages = new List<PageLayout>();
        private int textStyleCount;
        private int paragraphStyleCount;
        private int graphicStyleCount;
        private int imageCount;
        private int frameCount;
        public string NextFrameName()
            => System.FormattableString.Invariant($"poly{++this.frameCount}");
        /// <summary>
        /// Names follow the page count, so the n-th call yields layout dpn and master PMn, which
        /// Write references from draw:page.
        /// </summary>
        public void AddPage(PageSize size)
        {
            int pageIndex = pages.Count + 1;
            pages.Add(new PageLayout(
                System.FormattableString.Invariant($"dp{pageIndex}"),
                System.FormattableString.Invariant($"PM{pageIndex}"),
                size.WidthPoints, size.HeightPoints));
        }
        /// <summary>
        /// Returns null when the style has no text properties, which lets AppendRun omit the span.
        /// Otherwise it reuses or creates a T-numbered style for the property string.
        /// </summary>
        public string? TextStyleName(TextStyle style)
        {
            string propertySignature = TextProperties(style);
            if (propertySignature.Length == 0)
            {
                return null;
            }
            if (textStyles.TryGetValue(propertySignature, out string? existing))
            {
                return existing;
            }
            string styleName = System.FormattableString.Invariant($"T{++this.textStyleCount}");
            textStyles[propertySignature] = styleName;
            return styleName;
        }
        /// <summary>
        /// Paragraph styles encode only alignment, so at most four P styles exist; any alignment
        /// not listed maps to start.
        /// </summary>
        public string ParagraphStyleName(TextStyle style)
        {
            string paragraphSignature = style.Alignment switch
            {
                TextAlignment.Center => "center",
                TextAlignment.Right => "end",
                TextAlignment.Justify => "justify",
                _ => "start"
            };
            if (paragraphStyles.TryGetValue(paragraphSignature, out string? existing))
            {
                return existing;
            }
            string styleName = System.FormattableString.Invariant($"P{++this.paragraphStyleCount}");
            paragraphStyles[paragraphSignature] = styleName;
            return styleName;
        }
        /// <summary>
        /// Takes a raw attribute string as the key, so shapes and image opacity entries share the
        /// C-numbered names. Two strings that differ only in spacing or order get separate styles.
        /// </summary>
        public string GraphicStyleName(string value)
        {
            if (graphicStyles.TryGetValue(value, out string? existing))
            {
                return existing;
            }
            string name = System.FormattableString.Invariant($"C{++this.graphicStyleCount}");
            graphicStyles[value] = name;
            return name;
        }
        /// <summary>
        /// Numbers come from the dictionary size rather than a counter; since entries are never
        /// removed, this still yields co1, co2 and so on without gaps.
        /// </summary>
        public string ColumnStyleName(double width)
        {
            string signature = OdgWriter.Centimeters(width);
            if (columnStyles.TryGetValue(signature, out string? existing))
            {
                return existing;
            }
            string styleName = System.FormattableString.Invariant($"co{columnStyles.Count + 1}");
            columnStyles[signature] = styleName;
            return styleName;
        }
        /// <summary>
        /// Ignores empty names and names already present, so the first call for a name fixes its
        /// flags.
        /// </summary>
        public void AddLayer(string name, bool visible, bool printable, bool locked)
        {
            if (!string.IsNullOrEmpty(name) && layers.All(l => l.Name != name))
            {
                layers.Add((name, visible, printable, locked));
            }
        }
        /// <summary>
        /// Copies the bytes and stores them under Pictures/ with a running number prefix, so the
        /// same image written twice is stored twice. The returned frame name uses the same number.
        /// </summary>
        public (string Href, string FrameName) AddImage(
            ReadOnlyMemory<byte> bytes,
            string path,
            string mime)
        {
            int imageIndex = ++this.imageCount;
            string href = System.FormattableString.Invariant($"Pictures/{imageIndex}_{path}");
            images.Add((href, bytes.ToArray(), mime));
            return (href, System.FormattableString.Invariant($"opacity{imageIndex}"));
        }
        /// <summary>
        /// Renders the four XML parts and passes them, with the image parts and the graphics media
        /// type, to OdfShared.BuildZip.
        /// </summary>
        public byte[] BuildPackage(string content)
        {
            (string Path, string Value)[] entries =
            {
                ("META-INF/manifest.xml", ManifestXml()),
                ("content.xml", ContentXml(content)),
                ("styles.xml", StylesXml()),
                ("meta.xml", MetaXml())
            };
            (string Path, byte[] Bytes)[] parts = images.Select(m => (m.Path, m.Bytes)).ToArray();
            return OdfShared.BuildZip(
                "application/vnd.oasis.opendocument.graphics",
                entries,
                parts);
        }
        /// <summary>
        /// Wraps the body with namespace declarations and emits the automatic styles in the order
        /// column, paragraph, text, graphic, ahead of the drawing body.
        /// </summary>
        private string ContentXml(string content)
        {
            StringBuilder content1 = new StringBuilder();
            _ = content1.Append(OdfShared.Declaration());
            _ = content1.Append("<office:document-content");
            _ = content1.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            _ = content1.Append(" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"");
            _ = content1.Append(" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\"");
            _ = content1.Append(" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"");
            _ = content1.Append(" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\"");
            _ = content1.Append(" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\"");
            _ = content1.Append(" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\"");
            _ = content1.Append(" xmlns:xlink=\"http://www.w3.org/1999/xlink\"");
            _ = content1.Append(" office:version=\"1.3\">");
            _ = content1.Append("<office:automatic-styles>\n");
            foreach (KeyValuePair<string, string> item in columnStyles)
            {
                (string propertyValue, string name) = item;
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:style style:name=\"{name}\" style:family=\"table-column\">"));
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:table-column-properties style:column-width=\"{propertyValue}\" />"));
                content1.Append("</style:style>\n");
            }
            foreach (KeyValuePair<string, string> item in paragraphStyles)
            {
                (string align, string styleName) = item;
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:style style:name=\"{styleName}\" style:family=\"paragraph\">"));
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:paragraph-properties fo:text-align=\"{align}\" />"));
                content1.Append("</style:style>\n");
            }
            foreach (KeyValuePair<string, string> item in textStyles)
            {
                (string properties, string name) = item;
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:style style:name=\"{name}\" style:family=\"text\">"));
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:text-properties {properties} />\n"));
                content1.Append("</style:style>\n");
            }
            foreach (KeyValuePair<string, string> item in graphicStyles)
            {
                (string properties, string name) = item;
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:style style:name=\"{name}\" style:family=\"graphic\">"));
                _ = content1.Append(System.FormattableString
                    .Invariant($"<style:graphic-properties {properties} />\n"));
                content1.Append("</style:style>\n");
            }
            _ = content1.Append("</office:automatic-styles>");
            _ = content1.Append("<office:body><office:drawing>\n");
            _ = content1.Append(content);
            _ = content1.Append("</office:drawing></office:body>");
            _ = content1.Append("</office:document-content>");
            return content1.ToString();
        }
        /// <summary>
        /// Writes one page layout per page with zero margins and its size in centimeters, then the
        /// layer set, then one master page per page linking its PM name to its dp layout.
        /// </summary>
        private string StylesXml()
        {
            StringBuilder manifest = new StringBuilder();
            _ = manifest.Append(OdfShared.Declaration());
            _ = manifest.Append("<office:document-styles");
            _ = manifest.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            _ = manifest.Append(" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"");
            _ = manifest.Append(" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\"");
            _ = manifest.Append(" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\"");
            _ = manifest.Append(" office:version=\"1.3\">");
            _ = manifest.Append("<office:automatic-styles>\n");
            foreach (PageLayout page in pages)
            {
                string width = (page.WidthPoints * 0.035277777777777776).ToString("0.###", CultureInfo.InvariantCulture);
                string height = (page.HeightPoints * 0.035277777777777776).ToString("0.###", CultureInfo.InvariantCulture);
                // A square page counts as portrait; only a width strictly greater than the height
                // is landscape.
                string orientation = page.WidthPoints > page.HeightPoints ? "landscape" : "portrait";
                _ = manifest.Append(System.FormattableString
                    .Invariant($"<style:page-layout style:name=\"{page.LayoutName}\">\n"));
                _ = manifest.Append(System.FormattableString
                    .Invariant($"<style:page-layout-properties fo:page-width=\"{width}cm\" fo:page-height=\"{height}cm\" style:print-orientation=\"{orientation}\" fo:margin-top=\"0cm\" fo:margin-bottom=\"0cm\" fo:margin-left=\"0cm\" fo:margin-right=\"0cm\" />\n"));
                _ = manifest.Append("</style:page-layout>\n");
            }
            _ = manifest.Append("</office:automatic-styles>");
            _ = manifest.Append("<office:master-styles>\n");
            // With no registered layer the whole layer set is omitted. Otherwise five default
            // layer names are listed ahead of the document's layers.
            if (layers.Count > 0)
            {
                _ = manifest.Append("<draw:layer-set>\n");
                foreach (string defaultLayer in new string[] { "layout", "background", "backgroundobjects", "controls", "measurelines" })
                {
                    _ = manifest.Append(System.FormattableString
                        .Invariant($"<draw:layer draw:name=\"{defaultLayer}\" />\n"));
                }
                foreach ((string Name, bool Visible, bool Printable, bool Locked) in layers)
                {
                    // Visible and printable maps to always, visible only to screen, printable only
                    // to printer, and neither to none.
                    string display = Visible
                        ? (Printable ? "always" : "screen")
                        : (Printable ? "printer" : "none");
                    _ = manifest.Append(System.FormattableString
                        .Invariant($"<draw:layer draw:name=\"{OdfShared.EscapeAttr(Name)}\" draw:display=\"{display}\"")
                        + (Locked ? " draw:protected=\"true\"" : string.Empty)
                        + " />\n");
                }
                _ = manifest.Append("</draw:layer-set>\n");
            }
            foreach (PageLayout page in pages)
            {
                _ = manifest.Append(System.FormattableString
                    .Invariant($"<style:master-page style:name=\"{page.MasterName}\" style:page-layout-name=\"{page.LayoutName}\" />\n"));
            }
            _ = manifest.Append("</office:master-styles>");
            _ = manifest.Append("</office:document-styles>");
            return manifest.ToString();
        }
        /// <summary>
        /// Static metadata naming the generator; it carries no document-specific data.
        /// </summary>
        private static string MetaXml()
        {
            StringBuilder meta = new StringBuilder();
            _ = meta.Append(OdfShared.Declaration());
            _ = meta.Append("<office:document-meta");
            _ = meta.Append(" xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"");
            _ = meta.Append(" xmlns:meta=\"urn:oasis:names:tc:opendocument:xmlns:meta:1.0\"");
            _ = meta.Append(" office:version=\"1.3\">");
            _ = meta.Append("<office:meta><meta:generator>AlnoTo.Layout.Office.Odf</meta:generator>");
            _ = meta.Append("</office:meta></office:document-meta>");
            return meta.ToString();
        }
        /// <summary>
        /// Lists the root media type, the three XML parts and each stored image with the media type
        /// recorded for it in AddImage.
        /// </summary>
        private string ManifestXml()
        {
            StringBuilder manifest = new StringBuilder();
            _ = manifest.Append(OdfShared.Declaration());
            _ = manifest.Append("<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\">");
            _ = manifest.Append("<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.3\" manifest:media-type=\"application/vnd.oasis.opendocument.graphics\" />");
            _ = manifest.Append("<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\" />");
            _ = manifest.Append("<manifest:file-entry manifest:full-path=\"styles.xml\" manifest:media-type=\"text/xml\" />");
            _ = manifest.Append("<manifest:file-entry manifest:full-path=\"meta.xml\" manifest:media-type=\"text/xml\" />");
            foreach ((string Path, byte[] Bytes, string MimeType) entry in images)
            {
                string href = entry.Path;
                string mimeType = entry.MimeType;
                _ = manifest.Append(System.FormattableString
                    .Invariant($"<manifest:file-entry manifest:full-path=\"{OdfShared.EscapeAttr(href)}\" manifest:media-type=\"{mimeType}\" />"));
            }
            _ = manifest.Append("</manifest:manifest>");
            return manifest.ToString();
        }
        /// <summary>
        /// Derives bold and italic from case-sensitive substring tests on the font's string form,
        /// so Oblique also maps to italic and a lowercase name does not match. A color needs at
        /// least one component, and the size must be positive. The trimmed result is both the style
        /// body and its dedup key; an empty result means no style.
        /// </summary>
        private static string TextProperties(TextStyle style)
        {
            StringBuilder sb = new StringBuilder();
            string font = style.Font.ToString();
            if (font.Contains("Bold", StringComparison.Ordinal))
            {
                _ = sb.Append(" fo:font-weight=\"bold\"");
            }
            if (font.Contains("Italic", StringComparison.Ordinal)
                || font.Contains("Oblique", StringComparison.Ordinal))
            {
                _ = sb.Append(" fo:font-style=\"italic\"");
            }
            IReadOnlyList<double>? color = style.Color;
            if (color is not null && color.Count >= 1)
            {
                _ = sb.Append(System.FormattableString.Invariant($" fo:color=\"{OdfShared.HexColor(color)}\""));
            }
            if (style.FontSize > 0)
            {
                string size = style.FontSize.ToString("0.##", CultureInfo.InvariantCulture);
                _ = sb.Append(System.FormattableString.Invariant($" fo:font-size=\"{size}pt\""));
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Builds the graphic style attributes for a shape. Lines never get fill attributes, and a
        /// line without a stroke color is stroked with a one-component color of 0. The stroke width
        /// is converted from points to centimeters.
        /// </summary>
        public static string GraphicProperties(ShapeFrame shape)
        {
            StringBuilder sb = new StringBuilder();
            IReadOnlyList<double>? fill = shape.FillColor;
            if (shape.Kind != ShapeKind.Line && fill is not null && fill.Count >= 1)
            {
                _ = sb.Append(System.FormattableString.Invariant($" draw:fill-color=\"{OdfShared.HexColor(fill)}\""));
            }
            else if (shape.Kind != ShapeKind.Line)
            {
                _ = sb.Append(" draw:fill=\"none\"");
            }
            IReadOnlyList<double>? stroke = shape.StrokeColor;
            if (stroke is null && shape.Kind == ShapeKind.Line)
            {
                stroke = new double[] { 0 };
            }
            if (stroke is not null && stroke.Count >= 1)
            {
                string width = (shape.LineWidth * 0.035277777777777776)
                    .ToString("0.###", CultureInfo.InvariantCulture);
                _ = sb.Append(System.FormattableString
                    .Invariant($" svg:stroke-color=\"{OdfShared.HexColor(stroke)}\" svg:stroke-width=\"{width}cm\" draw:stroke=\"solid\""));
            }
            else
            {
                _ = sb.Append(" draw:stroke=\"none\"");
            }
            // Object opacity outside 0..1 counts as 1 and multiplies the clamped fill and stroke
            // opacities. For example, Opacity 0.5 with FillOpacity 0.8 gives 0.4, written as 40%.
            // Fully opaque values write no attribute.
            double objectOpacity = shape.Opacity is >= 0 and <= 1 ? shape.Opacity : 1;
            double fillOpacity = System.Math.Clamp(shape.FillOpacity, 0, 1) * objectOpacity;
            double strokeOpacity = System.Math.Clamp(shape.StrokeOpacity, 0, 1) * objectOpacity;
            if (fillOpacity < 1 && shape.Kind != ShapeKind.Line)
            {
                _ = sb.Append(System.FormattableString.Invariant($" draw:fill-opacity=\"{OdgWriter.FormatPercent(fillOpacity)}\""));
            }
            if (strokeOpacity < 1)
            {
                _ = sb.Append(System.FormattableString.Invariant($" draw:stroke-opacity=\"{OdgWriter.FormatPercent(strokeOpacity)}\""));
            }
            // Compound paths get the even-odd rule whatever EvenOdd says.
            if (shape.EvenOdd || shape.Kind == ShapeKind.CompoundPath)
            {
                _ = sb.Append(" draw:fill-rule=\"evenodd\"");
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Page size in points together with the names AddPage generates; StylesXml converts the
        /// sizes when writing.
        /// </summary>
        private readonly record struct PageLayout(
            string LayoutName,
            string MasterName,
            double WidthPoints,
            double HeightPoints);
    }
}

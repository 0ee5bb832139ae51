/*
 * Renders one page of the layout model as an SVG document in UTF-8 bytes. Write opens the root
 * element sized in points and passes each page object to Emit. Emit dispatches by runtime type to
 * a writer for shapes, text, embedded images or tables, and recurses into groups. Each writer
 * converts layout coordinates, where Y grows upwards, into SVG coordinates by mirroring at the
 * page height. Object kinds that cannot be drawn are collected as names in the notes list instead
 * of failing the whole page.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>Zeichnet eine Seite des Layoutmodells als SVG. Jedes Objekt bleibt Vektor-XML
/// (kein Rasterbild); Text bleibt Text.</summary>
/// <remarks>Die Y-Achse des Layouts läuft aufwärts, die von SVG abwärts; alle Koordinaten
/// werden daher an der Seitenhöhe gespiegelt.</remarks>
public static class LayoutSvgWriter
{
    /// <summary>Höchste Verschachtelungstiefe von Objektgruppen (Schutz gegen Endlos-Rekursion).</summary>
    private const int MaxDepth = 32;

    /// <summary>Zeichnet eine Seite als SVG-Bytes.</summary>
    /// <param name="document">Das Layoutdokument.</param>
    /// <param name="pageIndex">Seitenindex.</param>
    /// <param name="notes">Hinweise auf Objektarten, die nicht darstellbar waren.</param>
    public static byte[] Write(LayoutDocument document, int pageIndex, out IReadOnlyList<string> notes)
    {
        // A negative index or one at or beyond the page count throws before any output is built.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, document.Pages.Count);

        var page = document.Pages[pageIndex];
        var height = page.Size.HeightPoints;
        var skipped = new List<string>();
        var xml = new StringBuilder();
        // The width and height attributes carry a pt unit while the viewBox uses the bare point
        // values, so one user unit equals one point.
        xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        xml.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" " +
            $"width=\"{N(page.Size.WidthPoints)}pt\" height=\"{N(height)}pt\" " +
            $"viewBox=\"0 0 {N(page.Size.WidthPoints)} {N(height)}\">");
        // Top-level objects start at origin 0,0 and depth 0; only groups move the origin for their
        // children.
        foreach (var obj in page.Objects)
            Emit(xml, obj, 0, 0, height, skipped, 0);
        xml.Append("</svg>");
        // The caller receives the same list the writers filled, possibly with repeated names.
        notes = skipped;
        return Encoding.UTF8.GetBytes(xml.ToString());
    }

    /// <summary>
    /// Adds the markup for one object at the given group origin, which is still in layout
    /// coordinates (Y upwards).
    /// </summary>
    private static void Emit(StringBuilder xml, LayoutObject obj, double originX, double originY,
        double pageHeight, List<string> skipped, int depth)
    {
        switch (obj)
        {
            case ShapeFrame shape:
                EmitShape(xml, shape, originX, originY, pageHeight, skipped);
                break;
            case TextFrame text:
                EmitText(xml, text, originX, originY, pageHeight);
                break;
            case SvgFrame svg:
                EmitEmbedded(xml, svg, svg.SvgBytes, "image/svg+xml", originX, originY, pageHeight);
                break;
            // An image with no bytes produces no element and no note.
            case ImageFrame image:
                if (!image.ImageBytes.IsEmpty)
                    EmitEmbedded(xml, image, image.ImageBytes,
                        MediaTypeOf(image.ImageBytes.Span), originX, originY, pageHeight);
                break;
            // Once depth reaches MaxDepth, a group no longer matches this case and falls to
            // default, so it is reported by type name and its children are dropped.
            case ObjectGroup group when depth < MaxDepth:
                xml.Append("<g>");
                foreach (var item in group.Items)
                    Emit(xml, item, originX + group.X, originY + group.Y, pageHeight, skipped, depth + 1);
                xml.Append("</g>");
                break;
            case TableFrame table:
                EmitTable(xml, table, originX, originY, pageHeight, skipped);
                break;
            default:
                skipped.Add(obj.GetType().Name);
                break;
        }
    }

    /// <summary>
    /// Builds the rotate attribute around the frame centre, with x and y already in SVG coordinates
    /// as the frame's top-left corner.
    /// </summary>
    private static string Transform(LayoutObject obj, double x, double y)
    {
        // A rotation that is not finite or within 1e-9 of zero yields no attribute at all.
        if (!double.IsFinite(obj.Rotation) || Math.Abs(obj.Rotation) < 1e-9)
            return "";
        var cx = x + obj.FrameSize.Width / 2;
        var cy = y + obj.FrameSize.Height / 2;
        // The angle is negated because mirroring the Y axis reverses the direction of rotation; a
        // layout rotation of 30 becomes rotate(-30 …).
        return $" transform=\"rotate({N(-obj.Rotation)} {N(cx)} {N(cy)})\"";
    }

    private static void EmitShape(StringBuilder xml, ShapeFrame shape, double originX, double originY,
        double pageHeight, List<string> skipped)
    {
        var x = originX + shape.X;
        // Mirrors the frame's top edge: with page height 842, Y 100 and height 50, the SVG top is
        // 842 − 150 = 692.
        var y = pageHeight - (originY + shape.Y + shape.FrameSize.Height);
        var w = shape.FrameSize.Width;
        var h = shape.FrameSize.Height;
        var fill = shape.FillColor is { Count: > 0 } ? Hex(shape.FillColor) : "none";
        var stroke = shape.StrokeColor is { Count: > 0 } ? Hex(shape.StrokeColor) : "none";
        // Compound paths always get the even-odd fill rule, so inner contours cut holes.
        var style = $" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"{N(shape.LineWidth)}\"" +
            Opacity(shape) + (shape.EvenOdd || shape.Kind == ShapeKind.CompoundPath ? " fill-rule=\"evenodd\"" : "");
        var transform = Transform(shape, x, y);
        // A gradient is not drawn; the shape keeps its plain fill and a note is recorded.
        if (shape.FillGradient is not null)
            skipped.Add("ShapeFrame(Verlauf)");

        switch (shape.Kind)
        {
            case ShapeKind.Ellipse:
                xml.Append($"<ellipse cx=\"{N(x + w / 2)}\" cy=\"{N(y + h / 2)}\" rx=\"{N(w / 2)}\" ry=\"{N(h / 2)}\"{style}{transform}/>");
                break;
            case ShapeKind.Line:
                // The line runs from the frame's bottom-left to top-right corner in layout terms,
                // so Y values are mirrored individually here instead of using the frame top.
                var y1 = originY + shape.Y;
                var y2 = originY + shape.Y + h;
                xml.Append($"<line x1=\"{N(originX + shape.X)}\" y1=\"{N(pageHeight - y1)}\" " +
                    $"x2=\"{N(origin2(x, w))}\" y2=\"{N(pageHeight - y2)}\" fill=\"none\" " +
                    $"stroke=\"{(shape.StrokeColor is { Count: > 0 } ? Hex(shape.StrokeColor) : "#000000")}\" " +
                    $"stroke-width=\"{N(shape.LineWidth)}\"{Opacity(shape)}/>");
                // Lines return early without the shared style or rotation; the stroke falls back
                // to black because a line without stroke would be invisible.
                return;
            case ShapeKind.Polygon when shape.Points is { Count: >= 2 } points:
                // Point offsets are relative to the frame's bottom-left corner in layout terms; y
                // + h − dy turns each into SVG coordinates.
                var poly = string.Join(' ', points.Select(p => $"{N(x + p.dx)},{N(y + h - p.dy)}"));
                xml.Append($"<{(shape.Closed ? "polygon" : "polyline")} points=\"{poly}\"{style}{transform}/>");
                break;
            case ShapeKind.CompoundPath when shape.Contours is { Count: > 0 } contours:
                var builder = new StringBuilder();
                // Contours with fewer than two points are skipped; each remaining contour is
                // closed with Z.
                foreach (var contour in contours.Where(k => k.Count >= 2))
                {
                    for (var i = 0; i < contour.Count; i++)
                        builder.Append((i == 0 ? 'M' : 'L') + $"{N(x + contour[i].dx)} {N(y + h - contour[i].dy)} ");
                    builder.Append("Z ");
                }
                xml.Append($"<path d=\"{builder.ToString().Trim()}\"{style}{transform}/>");
                break;
            case ShapeKind.Path when shape.PathSegments is { Count: > 0 } segments:
                var path = new StringBuilder();
                // Segments that are not finite are dropped; any operation other than move, line or
                // curve emits a close.
                foreach (var seg in segments.Where(seg => seg.IsFinite))
                    path.Append(seg.Operation switch
                    {
                        ShapePathOperation.MoveTo => $"M{Px(seg.X)} {Py(seg.Y)} ",
                        ShapePathOperation.LineTo => $"L{Px(seg.X)} {Py(seg.Y)} ",
                        ShapePathOperation.CurveTo => FormattableString.Invariant(
                            $"C{Px(seg.C1X)} {Py(seg.C1Y)} {Px(seg.C2X)} {Py(seg.C2Y)} {Px(seg.X)} {Py(seg.Y)} "),
                        _ => "Z ",
                    });
                xml.Append($"<path d=\"{path.ToString().Trim()}\"{style}{transform}/>");
                break;
            default:
                // Rectangles and any kind whose case guard failed, such as a polygon with under
                // two points, are drawn as the plain frame rectangle.
                xml.Append($"<rect x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(w)}\" height=\"{N(h)}\"{style}{transform}/>");
                break;
        }
        return;

        // Px and Py turn frame-relative offsets into SVG coordinates, mirroring Y inside the
        // frame.
        string Px(double v) => N(x + v);
        string Py(double v) => N(y + h - v);
        static double origin2(double start, double width) => start + width;
    }

    private static void EmitText(StringBuilder xml, TextFrame text, double originX, double originY, double pageHeight)
    {
        var (x, y, _, _) = Rect(text, originX, originY, pageHeight);
        var style = text.Style;
        // A size of zero or less defaults to 12 points.
        var fontSize = style.FontSize > 0 ? style.FontSize : 12.0;
        var anchor = style.Alignment switch
        {
            TextAlignment.Center => "middle",
            TextAlignment.Right => "end",
            _ => "start",
        };
        // The anchor point moves with the alignment so that text-anchor middle or end lines up
        // with the frame centre or right edge.
        var anchorX = style.Alignment switch
        {
            TextAlignment.Center => x + text.FrameSize.Width / 2,
            TextAlignment.Right => x + text.FrameSize.Width,
            _ => x,
        };
        // The first baseline sits one font size below the frame top.
        var baseline = y + fontSize;
        var family = FamilyOf(style.Font);
        // Bold and italic are inferred from the font enum's name text.
        var weight = style.Font.ToString().Contains("Bold", StringComparison.Ordinal) ? " font-weight=\"bold\"" : "";
        var italic = style.Font.ToString().Contains("Oblique", StringComparison.Ordinal)
            || style.Font.ToString().Contains("Italic", StringComparison.Ordinal) ? " font-style=\"italic\"" : "";
        var colour = style.Color is { Count: > 0 } ? Hex(style.Color) : "#000000";
        // Runs, when present, replace Text; their own formatting is not carried over, only their
        // concatenated text.
        var runs = text.Runs.Count > 0 ? string.Concat(text.Runs.Select(r => r.Text)) : text.Text;
        var lines = runs.Split('\n');
        xml.Append($"<text x=\"{N(anchorX)}\" y=\"{N(baseline)}\" font-family=\"{Escape(family)}\" " +
            $"font-size=\"{N(fontSize)}\" fill=\"{colour}\" text-anchor=\"{anchor}\"{weight}{italic}" +
            $"{Opacity(text)}{Transform(text, x, y)}>");
        for (var i = 0; i < lines.Length; i++)
            xml.Append($"<tspan x=\"{N(anchorX)}\" dy=\"{N(i == 0 ? 0 : fontSize * 1.2)}\">{Escape(lines[i])}</tspan>");
        xml.Append("</text>");
    }

    private static void EmitEmbedded(StringBuilder xml, LayoutObject obj, ReadOnlyMemory<byte> bytes,
        string mediaType, double originX, double originY, double pageHeight)
    {
        var (x, y, w, h) = Rect(obj, originX, originY, pageHeight);
        // The bytes are inlined as a data URI, so the SVG stays self-contained.
        var base64 = Convert.ToBase64String(bytes.Span);
        // preserveAspectRatio none stretches the image to fill its frame exactly.
        xml.Append($"<image x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(w)}\" height=\"{N(h)}\" " +
            $"preserveAspectRatio=\"none\" xlink:href=\"data:{mediaType};base64,{base64}\"{Opacity(obj)}{Transform(obj, x, y)}/>");
    }

    private static void EmitTable(StringBuilder xml, TableFrame table, double originX, double originY,
        double pageHeight, List<string> skipped)
    {
        var (x, y, w, h) = Rect(table, originX, originY, pageHeight);
        var widths = table.ColumnWidths;
        var total = widths.Sum();
        // Die Tabellenhöhe wird gleichmäßig auf die Zeilen verteilt.
        var rowHeight = table.RowCount > 0 ? h / table.RowCount : h;
        var border = table.BorderColor is { Count: > 0 } ? Hex(table.BorderColor) : "#000000";
        // A border width of zero or less defaults to 0.75.
        var borderWidth = table.BorderWidth > 0 ? table.BorderWidth : 0.75;
        for (var r = 0; r < table.RowCount; r++)
        {
            var cellX = x;
            for (var c = 0; c < widths.Count; c++)
            {
                // Column widths are scaled to the frame width: widths 1 and 3 in a 200-point frame
                // give 50 and 150; without a positive total or width the raw values are used.
                var colWidth = total > 0 && w > 0 ? widths[c] * w / total : widths[c];
                // Rows run downward from the SVG frame top, so row 0 is the top row.
                var cellY = y + r * rowHeight;
                xml.Append($"<rect x=\"{N(cellX)}\" y=\"{N(cellY)}\" width=\"{N(colWidth)}\" height=\"{N(rowHeight)}\" " +
                    $"fill=\"none\" stroke=\"{border}\" stroke-width=\"{N(borderWidth)}\"/>");
                var cell = table.Cell(r, c);
                // Only the first text frame in a cell is drawn, at the cell's padding, with a
                // default size of 10.
                var text = cell.Objects.OfType<TextFrame>().FirstOrDefault();
                if (text is not null)
                {
                    var size = text.Style.FontSize > 0 ? text.Style.FontSize : 10.0;
                    xml.Append($"<text x=\"{N(cellX + cell.Padding)}\" y=\"{N(cellY + cell.Padding + size)}\" " +
                        $"font-family=\"{Escape(FamilyOf(text.Style.Font))}\" font-size=\"{N(size)}\" " +
                        $"fill=\"{(text.Style.Color is { Count: > 0 } ? Hex(text.Style.Color) : "#000000")}\">" +
                        $"{Escape(text.Text)}</text>");
                }
                if (cell.Objects.Any(o => o is not TextFrame))
                    skipped.Add("TableFrame(Objekte in Zellen)");
                cellX += colWidth;
            }
        }
    }

    /// <summary>Rahmen eines Objekts in SVG-Koordinaten (Y abwärts).</summary>
    private static (double X, double Y, double W, double H) Rect(LayoutObject obj,
        double originX, double originY, double pageHeight)
    {
        var w = obj.FrameSize.Width;
        var h = obj.FrameSize.Height;
        // The Y value is the mirrored top edge, as in EmitShape.
        return (originX + obj.X, pageHeight - (originY + obj.Y + h), w, h);
    }

    private static string Opacity(LayoutObject obj)
    {
        // Overall opacity wins; fill opacity applies only when the object's opacity lies outside 0
        // to below 1, for example exactly 1.
        if (obj.Opacity is >= 0 and < 1)
            return $" opacity=\"{N(obj.Opacity)}\"";
        if (obj is ShapeFrame shape && shape.FillOpacity is >= 0 and < 1)
            return $" fill-opacity=\"{N(shape.FillOpacity)}\"";
        return "";
    }

    /// <summary>CSS-Schriftfamilie zu einem Standard-Zeichensatz.</summary>
    private static string FamilyOf(StandardFont font)
    {
        string result;
        // Unknown fonts share the Helvetica branch through default.
        switch (font)
        {
            default:
            case StandardFont.Helvetica:
            case StandardFont.HelveticaBold:
                result = "Helvetica, Arial, sans-serif";
                break;
            case StandardFont.TimesRoman:
            case StandardFont.TimesBold:
            case StandardFont.TimesItalic:
            case StandardFont.TimesBoldItalic:
                result = "Times New Roman, serif";
                break;
            case StandardFont.Courier:
            case StandardFont.CourierBold:
            case StandardFont.CourierOblique:
            case StandardFont.CourierBoldOblique:
                result = "Courier New, monospace";
                break;
        }
        return result;
    }

    /// <summary>
    /// Recognises JPEG by its leading FF D8 FF bytes and TIFF by its II or MM byte-order mark;
    /// anything else is declared PNG.
    /// </summary>
    private static string MediaTypeOf(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "image/jpeg" :
        bytes.Length >= 4 && ((bytes[0] == 0x49 && bytes[1] == 0x49) || (bytes[0] == 0x4D && bytes[1] == 0x4D)) ? "image/tiff" :
        "image/png";

    /// <summary>Eine PDF-Farbe (Grau, RGB oder CMYK) als CSS-Hex; andere Komponentenzahlen ergeben Schwarz.</summary>
    private static string Hex(IReadOnlyList<double> color)
    {
        // Components are expected in 0..1; values are scaled to 0..255 and clamped.
        int Byte(double v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
        var (r, g, b) = color.Count switch
        {
            >= 4 => (Byte((1 - color[0]) * (1 - color[3])), Byte((1 - color[1]) * (1 - color[3])), Byte((1 - color[2]) * (1 - color[3]))),
            >= 3 => (Byte(color[0]), Byte(color[1]), Byte(color[2])),
            1 => (Byte(color[0]), Byte(color[0]), Byte(color[0])),
            _ => (0, 0, 0),
        };
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// Non-finite values become 0; at most three decimals with invariant separators, so 12.34567
    /// becomes 12.346.
    /// </summary>
    private static string N(double value) =>
        (double.IsFinite(value) ? value : 0).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped a second
    /// time.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}

/*
 * Turns a parsed EMF/WMF drawing into a one-page LayoutDocument made of native vector objects; raw
 * bytes are first parsed by MetafileReader. The page size comes from the drawing's width and
 * height, passed through Clamp. Each operation goes through ToObject in drawing order, and any
 * result that is not null is added to the page, so later operations stack above earlier ones.
 * Every vertical coordinate is mirrored against the clamped page height. Shapes get their colours
 * and line width from Paint.
 */
using AlnoTo.Layout;
using Wellavik.PDFTools.Metafile;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Wandelt gelesene EMF-/WMF-Zeichnungen in native Layoutobjekte um.
/// Rechtecke, Ellipsen, Polygone und Linienzüge werden zu ShapeFrame,
/// Texte zu TextFrame.
/// </summary>
public static class MetafileToLayout
{
    /// <summary>
    /// Upper bound applied by Clamp to each page edge, so a drawing 8000 wide yields a 5000-wide
    /// page.
    /// </summary>
    private const double MaxEdge = 5000d; // Schutz gegen pathologische Dateien

    /// <summary>Liest EMF/WMF und erzeugt ein LayoutDocument mit einer Zeichenseite.</summary>
    public static LayoutDocument Convert(ReadOnlyMemory<byte> data) => Convert(MetafileReader.Read(data));

    /// <summary>Wandelt eine bereits gelesene Zeichnung in Vektorobjekte um.</summary>
    public static LayoutDocument Convert(MetafileDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);

        // Clamp turns a zero, negative, NaN or infinite size into 200, so the page always has a
        // usable size.
        var width = Clamp(drawing.Width);
        var height = Clamp(drawing.Height);
        var document = new LayoutDocument();
        var page = document.AddPage(new PageSize(width, height));
        foreach (var operation in drawing.Operations)
        {
            // Operations are not clipped to the page, so coordinates beyond the clamped size are
            // kept as they are.
            var pdfObject = ToObject(operation, height);
            // Unsupported or rejected operations are dropped silently rather than failing the
            // whole conversion.
            if (pdfObject is not null) page.Add(pdfObject);
        }
        return document;
    }

    private static LayoutObject? ToObject(MetafileOperation operation, double height)
    {
        var points = operation.Points;
        // A single non-finite coordinate discards the whole operation.
        if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) return null;
        switch (operation.Kind)
        {
            // The two corners may come in any order; Min/Max normalise them. Example with height
            // 200, points (10,20) and (50,80): left 10, right 50, top min(180,120)=120, bottom
            // 180, giving a 40×60 frame at (10,120).
            case MetafileOperationKind.Rectangle when points.Count >= 2 && Paints(operation):
            {
                var left = Math.Min(points[0].X, points[1].X);
                var right = Math.Max(points[0].X, points[1].X);
                var top = Math.Min(height - points[0].Y, height - points[1].Y);
                var bottom = Math.Max(height - points[0].Y, height - points[1].Y);
                return Paint(new ShapeFrame(ShapeKind.Rectangle) { X = left, Y = top, FrameSize = new Size(right - left, bottom - top) }, operation);
            }
            // Uses the same corner normalisation as the rectangle; the two points bound the
            // ellipse.
            case MetafileOperationKind.Ellipse when points.Count >= 2 && Paints(operation):
            {
                var left = Math.Min(points[0].X, points[1].X);
                var right = Math.Max(points[0].X, points[1].X);
                var top = Math.Min(height - points[0].Y, height - points[1].Y);
                var bottom = Math.Max(height - points[0].Y, height - points[1].Y);
                return Paint(new ShapeFrame(ShapeKind.Ellipse) { X = left, Y = top, FrameSize = new Size(right - left, bottom - top) }, operation);
            }
            // An open line needs a stroke to be visible, while a closed polygon is also kept with
            // only a fill.
            case MetafileOperationKind.Polyline when points.Count >= 2 && operation.Stroke is not null:
            case MetafileOperationKind.Polygon when points.Count >= 2 && Paints(operation):
            {
                // The bounding box is taken on mirrored Y, and the points are then stored relative
                // to its top-left corner.
                var minX = points.Min(p => p.X);
                var maxX = points.Max(p => p.X);
                var minY = points.Min(p => height - p.Y);
                var maxY = points.Max(p => height - p.Y);
                var shape = new ShapeFrame(ShapeKind.Polygon)
                {
                    X = minX,
                    Y = minY,
                    FrameSize = new Size(maxX - minX, maxY - minY),
                    Points = points.Select(p => (p.X - minX, height - p.Y - minY)).ToList(),
                    Closed = operation.Kind == MetafileOperationKind.Polygon
                };
                Paint(shape, operation);
                // Paint copies the fill unconditionally, so an open polyline has its fill cleared
                // afterwards.
                if (!shape.Closed) shape.FillColor = null;
                return shape;
            }
            case MetafileOperationKind.Text when points.Count >= 1 && !string.IsNullOrEmpty(operation.Text):
            {
                // A missing size, or one outside the open range 0–1000, falls back to 12.
                var fontSize = operation.FontSize is > 0 and < 1000 ? operation.FontSize : 12d;
                // Text colour prefers the stroke and otherwise uses the fill; both may be null.
                var style = new TextStyle(AlnoTo.Fonts.StandardFont.Helvetica, fontSize, operation.Stroke ?? operation.Fill);
                var lineHeight = fontSize * 1.25;
                // The width is estimated at 0.6 em per character and is at least one em: "Hello"
                // at size 10 gives max(10, 30) = 30 wide and 12.5 high.
                var textWidth = Math.Max(fontSize, operation.Text.Length * fontSize * 0.6);
                return new TextFrame(operation.Text, style)
                {
                    X = points[0].X,
                    Y = height - points[0].Y - lineHeight,
                    FrameSize = new Size(textWidth, lineHeight)
                };
            }
        }
        // Reached for unknown kinds and for any case whose guard failed.
        return null;
    }

    private static bool Paints(MetafileOperation operation) => operation.Fill is not null || operation.Stroke is not null;

    private static ShapeFrame Paint(ShapeFrame shape, MetafileOperation operation)
    {
        shape.FillColor = operation.Fill;
        shape.StrokeColor = operation.Stroke;
        // A NaN or infinite width becomes 1, and anything below 0.1, negatives included, is raised
        // to 0.1.
        shape.LineWidth = Math.Max(0.1, double.IsFinite(operation.LineWidth) ? operation.LineWidth : 1);
        return shape;
    }

    private static double Clamp(double value)
        => double.IsFinite(value) && value > 1 ? Math.Min(value, MaxEdge) : 200;
}


namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Computes DrawingML line-end (arrowhead) geometry shared by every backend:
/// the connector has to be shortened to its head base and the head has to be
/// drawn with the outline paint.
/// </summary>
public static class DrawingMlLineEnds
{
    /// <summary>
    /// Reads <c>headEnd</c>/<c>tailEnd</c> for an open path of at least two
    /// points: each head is recorded together with its unit direction
    /// (pointing outwards, away from the path) and its clearance is removed
    /// from the matching end so the line does not stab through the arrow.
    /// </summary>
    public static IReadOnlyList<Head> Prepare(ShapeFrame frame, DrawingMlShapeProperties properties)
    {
        if (properties.HeadEnd == null && properties.TailEnd == null)
            return [];
        // Closed or shorter paths have no ends to decorate, and the frame is left as it is.
        if (frame.Kind != ShapeKind.Polygon || frame.Closed || frame.Points == null || frame.Points.Count < 2)
            return [];

        var points = frame.Points.ToList();
        // Head dimensions scale with the line width; a missing or invalid
        // width falls back to a default 0.75pt stroke so the default medium
        // arrows stay visible.
        var lineWidth = frame.LineWidth is > 0 and var w && double.IsFinite(w) ? w : 0.75;
        var heads = new List<Head>(2);
        // The tail direction is taken before the head end is shortened.
        var unshortenedTail = UnitDirection(points, head: false);

        if (properties.HeadEnd is { } head &&
            UnitDirection(points, head: true) is { } headDirection)
        {
            // The tip is taken before shortening, so it stays at the original connector end.
            heads.Add(new Head(head, points[0], headDirection, lineWidth));
            // This replaces only the local copy; frame.Points is overwritten at the end, so a
            // second call on the same frame shortens it again.
            points[0] = Clearance(points[0], headDirection, Clearance(head, lineWidth));
        }

        if (properties.TailEnd is { } tail &&
            unshortenedTail is { } tailDirection)
        {
            heads.Add(new Head(tail, points[points.Count - 1], tailDirection, lineWidth));
            points[points.Count - 1] = Clearance(points[points.Count - 1], tailDirection, Clearance(tail, lineWidth));
        }

        frame.Points = points;
        return heads;
    }

    /// <summary>Draws outline-painted line heads at their connector ends.</summary>
    public static void Draw(IZeichenflaeche canvas,
        IReadOnlyList<Head> heads, IReadOnlyList<double> color, double alpha, double x, double y)
    {
        foreach (var head in heads)
        {
            var tip = head.Tip;
            var lineWidth = head.LineWidth;
            // Unit axes in page space: `axis` points from the head's base
            // towards the tip, `normal` is its 90deg rotation.
            var axis = head.Direction;
            // With the default factors of 3 and a 0.75pt line, width and length are both 2.25pt.
            // Triangle then clears 2.25pt, Stealth 1.125pt and Arrow 0.375pt.
            var (width, length) = (head.End.WidthFactor * lineWidth, head.End.LengthFactor * lineWidth);
            var normal = (X: -axis.Y, Y: axis.X);
            // Page-space point lying `d` back from the tip along the axis
            // and `across` along the normal.
            (double X, double Y) At(double d, double across)
            {
                // The x and y offsets are added to every point.
                return (x + tip.X - axis.X * d + normal.X * across,
                    y + tip.Y - axis.Y * d + normal.Y * across);
            }

            void Polygon(IReadOnlyList<(double X, double Y)> points)
            {
                canvas.MoveTo(points[0].X, points[0].Y);
                for (var i = 1; i < points.Count; i++)
                    canvas.LineTo(points[i].X, points[i].Y);
                canvas.ClosePath();
            }

            // Save and Restore keep the opacity, colours and width from reaching later drawing.
            canvas.Save();
            if (alpha < 1)
                canvas.SetOpacity(alpha);
            // The head is filled with the line color itself so its outline
            // matches the connector.
            canvas.SetFillColor(color);
            canvas.SetStrokeColor(color);
            canvas.SetLineWidth(lineWidth);
            // Types not listed draw nothing.
            switch (head.End.Type)
            {
                case DrawingMlLineEndType.Triangle:
                    // The base lies a full length behind the tip, matching Triangle's clearance,
                    // so the line meets the base.
                    Polygon([At(0, 0), At(length, width / 2), At(length, -width / 2)]);
                    canvas.FillPath();
                    break;
                case DrawingMlLineEndType.Stealth:
                    // The notch sits at half the length, which is where Stealth's clearance stops
                    // the line, so the connector ends inside the notch.
                    Polygon([At(0, 0), At(length, width / 2), At(length / 2, 0), At(length, -width / 2)]);
                    canvas.FillPath();
                    break;
                case DrawingMlLineEndType.Diamond:
                    // The diamond is centred on the tip with half its length on each side. It
                    // clears nothing, so the line runs to its centre.
                    Polygon([At(-length / 2, 0), At(0, width / 2), At(length / 2, 0), At(0, -width / 2)]);
                    canvas.FillPath();
                    break;
                case DrawingMlLineEndType.Oval:
                    // The oval is drawn as a 32-sided polygon centred on the tip.
                    var ring = new (double X, double Y)[32];
                    for (var i = 0; i < 32; i++)
                    {
                        var angle = 2 * Math.PI * i / 32;
                        ring[i] = At(length / 2 * Math.Cos(angle), width / 2 * Math.Sin(angle));
                    }
                    Polygon(ring);
                    canvas.FillPath();
                    break;
                case DrawingMlLineEndType.Arrow:
                    // Open (non-filled) arrow: two barbs stroked with the line width.
                    var barb = At(length, width / 2);
                    var corner = At(0, 0);
                    var other = At(length, -width / 2);
                    canvas.MoveTo(barb.X, barb.Y);
                    canvas.LineTo(corner.X, corner.Y);
                    canvas.LineTo(other.X, other.Y);
                    canvas.StrokePath();
                    break;
            }
            canvas.Restore();
        }
    }

    /// <summary>
    /// Distance by which the path is shortened for a head end: Triangle by
    /// its full length, Stealth by half of it, Arrow by half the line width;
    /// Oval, Diamond and other types remove nothing.
    /// </summary>
    private static double Clearance(DrawingMlLineEnd end, double lineWidth)
    {
        return end.Type switch
        {
            DrawingMlLineEndType.Triangle => end.LengthFactor * lineWidth,
            DrawingMlLineEndType.Stealth => end.LengthFactor * lineWidth / 2,
            DrawingMlLineEndType.Arrow => lineWidth / 2,
            _ => 0,
        };
    }

    /// <summary>
    /// Unit direction pointing outwards at the chosen end, taken from the
    /// nearest point that differs from the end point; `null` when no point
    /// gives a usable extent.
    /// </summary>
    private static (double X, double Y)? UnitDirection(List<(double X, double Y)> points, bool head)
    {
        for (var i = 1; i < points.Count; i++)
        {
            var origin = head ? points[0] : points[points.Count - 1];
            var far = head ? points[i] : points[points.Count - 1 - i];
            var dx = origin.X - far.X;
            var dy = origin.Y - far.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Coincident or non-finite neighbours are skipped. If every point matches the end,
            // that end gets no head.
            if (length > 1e-9 && double.IsFinite(length))
                return (dx / length, dy / length);
        }
        return null;
    }

    /// <summary>Moves an end point back along the path by the given distance.</summary>
    private static (double X, double Y) Clearance((double X, double Y) p, (double X, double Y) direction, double back)
    {
        return (p.X - direction.X * back, p.Y - direction.Y * back);
    }

    /// <summary>
    /// One resolved line-end head: the end definition, the page-space tip at
    /// the original connector end and the unit direction pointing outwards
    /// from the path towards the head tip.
    /// </summary>
    public sealed record Head(DrawingMlLineEnd End, (double X, double Y) Tip, (double X, double Y) Direction, double LineWidth);
}

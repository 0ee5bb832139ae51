namespace AlnoTo.Layout.Office.DrawingMl;

public static class DrawingMlLineEnds
{
    public sealed record Head(DrawingMlLineEnd End, (double X, double Y) Tip,
        (double X, double Y) Direction, double LineWidth);

    /// <summary>
    /// Prepares the line ends of an open polyline. It records the tip and direction of each
    /// end and pulls the path's endpoints back by each head's retreat. It returns the heads
    /// to hand to <see cref="Draw"/> after the path is drawn. The result is empty when
    /// `properties` has no ends or the path is not an open polyline with at least two points.
    /// </summary>
    public static IReadOnlyList<Head> Prepare(ShapeFrame frame, DrawingMlShapeProperties properties)
    {
        // && binds tighter than ||, so this returns empty only when both ends are null, or the
        // frame is not an open polyline with at least two points.
        if (properties.HeadEnd is null && properties.TailEnd is null ||
            frame.Kind != ShapeKind.Polyline || frame.Closed ||
            frame.Points is not { Count: >= 2 } prepared) return [];

        // Work on a copy; the frame's points are replaced only at the end, after both ends are
        // shortened.
        var points = prepared.ToList();
        // Missing, zero, negative, NaN or infinite widths fall back to 0.75.
        var lineWidth = frame.LineWidth is > 0 and var width && double.IsFinite(width) ? width : .75;
        var heads = new List<Head>(2);
        var tailDirection = Direction(points, atStart: false);
        // An end is skipped when every point coincides with its endpoint, because no direction
        // exists.
        if (properties.HeadEnd is { } head && Direction(points, atStart: true) is { } headDir)
        {
            // The head keeps the original endpoint as its tip; only the path point is pulled back.
            heads.Add(new Head(head, points[0], headDir, lineWidth));
            points[0] = Shorten(points[0], headDir, Retreat(head, lineWidth));
        }

        // The tail direction was taken from the list before the start point was pulled back.
        if (properties.TailEnd is { } tail && tailDirection is { } tailDir)
        {
            heads.Add(new Head(tail, points[^1], tailDir, lineWidth));
            points[^1] = Shorten(points[^1], tailDir, Retreat(tail, lineWidth));
        }

        frame.Points = points;
        return heads;
    }

    /// <summary>
    /// Draws each head in the line colour, offset by the given origin. Open arrows are
    /// stroked; all other heads are filled.
    /// </summary>
    public static void Draw(IZeichenflaeche canvas, IReadOnlyList<Head> heads,
        IReadOnlyList<double> color, double alpha, double x, double y)
    {
        foreach (var (end, tip, direction, lineWidth) in heads)
        {
            // Sizes scale with the line width: with the default factors of 3 and a width of 2, the
            // head is 6 wide and 6 long.
            var width = end.WidthFactor * lineWidth;
            var length = end.LengthFactor * lineWidth;
            // The normal is the direction turned by 90 degrees. wall maps "along" as the distance
            // back from the tip into the line and "across" as the offset along the normal, both
            // shifted by the origin.
            var normalX = -direction.Y;
            var normalY = direction.X;
            (double X, double Y) wall(double along, double across) =>
                (x + tip.X - direction.X * along + normalX * across,
                    y + tip.Y - direction.Y * along + normalY * across);

            // Save and Restore keep each head's opacity, colours and width from leaking into later
            // drawing.
            canvas.Save();
            if (alpha < 1)
                canvas.SetOpacity(alpha);

            canvas.SetFillColor(color);
            canvas.SetStrokeColor(color);
            canvas.SetLineWidth(lineWidth);
            switch (end.Type)
            {
                case DrawingMlLineEndType.Triangle:
                    Polygon(canvas, [wall(0, 0), wall(length, width / 2),
                        wall(length, -width / 2)]);
                    canvas.FillPath();

                    break;
                case DrawingMlLineEndType.Stealth:
                    // Indented base: the notch sits at half the length.
                    Polygon(canvas, [wall(0, 0), wall(length, width / 2),
                        wall(length / 2, 0), wall(length, -width / 2)]);
                    canvas.FillPath();

                    break;
                case DrawingMlLineEndType.Diamond:
                    // The diamond is centred on the tip and reaches half its length to each side,
                    // so its retreat is zero.
                    Polygon(canvas, [wall(-length / 2, 0), wall(0, width / 2),
                        wall(length / 2, 0), wall(0, -width / 2)]);
                    canvas.FillPath();

                    break;
                case DrawingMlLineEndType.Oval:
                    // The oval is drawn as a 32-sided polygon centred on the tip.
                    const int segments = 32;
                    var oval = new (double X, double Y)[segments];
                    for (var i = 0; i < segments; i++)
                    {
                        var angle = 2 * Math.PI * i / segments;
                        oval[i] = wall(
                            length / 2 * Math.Cos(angle),
                            width / 2 * Math.Sin(angle));
                    }

                    Polygon(canvas, oval);
                    canvas.FillPath();

                    break;
                // The open arrow is stroked at the line width, so the path retreats only half a
                // line width under the apex.
                case DrawingMlLineEndType.Arrow:
                    var above = wall(length, width / 2);
                    var apex = wall(0, 0);
                    var below = wall(length, -width / 2);
                    canvas.MoveTo(above.X, above.Y);
                    canvas.LineTo(apex.X, apex.Y);
                    canvas.LineTo(below.X, below.Y);
                    canvas.StrokePath();

                    break;
            }

            canvas.Restore();
        }
    }

    private static void Polygon(IZeichenflaeche canvas, IReadOnlyList<(double X, double Y)> points)
    {
        // Needs at least one point; every caller passes three or more.
        canvas.MoveTo(points[0].X, points[0].Y);
        for (var i = 1; i < points.Count; i++)
            canvas.LineTo(points[i].X, points[i].Y);

        canvas.ClosePath();
    }

    /// <summary>
    /// How far the path end is pulled back under a head so that the stroke does not show
    /// past it. The value is zero for heads centred on the endpoint.
    /// </summary>
    private static double Retreat(DrawingMlLineEnd end, double lineWidth) => end.Type switch
    {
        DrawingMlLineEndType.Triangle => end.LengthFactor * lineWidth,
        DrawingMlLineEndType.Stealth => end.LengthFactor * lineWidth / 2,
        DrawingMlLineEndType.Arrow => lineWidth / 2,
        _ => 0
    };

    /// <summary>
    /// Unit vector from the path interior toward its endpoint. Points that coincide with
    /// the endpoint are skipped, so a zero-length segment does not decide the direction.
    /// </summary>
    private static (double X, double Y)? Direction(List<(double X, double Y)> points, bool atStart)
    {
        // Walks inward from the chosen end until a point lies farther than 1e-9 from it; returns
        // null when none does.
        for (int count = points.Count, step = 1; step < count; step++)
        {
            var tip = atStart
                ? points[0]
                : points[^1];
            var neighbour = atStart
                ? points[step]
                : points[count - 1 - step];
            var deltaX = tip.X - neighbour.X;
            var deltaY = tip.Y - neighbour.Y;
            var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (length <= 1e-9 || !double.IsFinite(length))
                continue;

            return (deltaX / length, deltaY / length);
        }

        return null;
    }

    private static (double X, double Y) Shorten((double X, double Y) point,
        (double X, double Y) direction, double by) =>
        (point.X - direction.X * by, point.Y - direction.Y * by);
}

/// <summary>
/// One line end from DrawingML a:headEnd / a:tailEnd. It holds the type of the end and its
/// width and length as multiples of the line width.
/// </summary>
public sealed record DrawingMlLineEnd(DrawingMlLineEndType Type,
    double WidthFactor = 3, double LengthFactor = 3);

/// <summary>
/// One DrawingML text paragraph. It holds the runs, the alignment, the indents, the spacing
/// and an optional bullet or block.
/// </summary>
public sealed record DrawingMlTextParagraph(IReadOnlyList<StyledRun> Runs,
    TextAlignment Alignment = TextAlignment.Left)
{
    public double LeftIndentPt { get; init; }
    public double FirstLineIndentPt { get; init; }
    public double RightIndentPt { get; init; }
    public double SpaceBeforePt { get; init; }
    public double SpaceAfterPt { get; init; }
    public double LineSpacingFactor { get; init; } = 1;
    public double LineSpacingPt { get; init; }
    public string? Bullet { get; init; }
    /// <summary>
    /// A layout block carried by this paragraph. It is null for ordinary text paragraphs.
    /// </summary>
    public LayoutObject? Block { get; init; }
}

/// <summary>
/// One open or closed subpath of a DrawingML custom geometry. It also records whether the
/// subpath is filled and whether it is stroked.
/// </summary>
public sealed record DrawingMlSubpath(IReadOnlyList<(double X, double Y)> Points, bool Closed,
    bool Filled, bool Stroked);

/*
 * Builds a clip outline from a ClipShape inside a box given by its lower-left corner and size,
 * then calls ClipPath on it. Shape coordinates are measured from the box's top-left corner with y
 * growing downward. Each value is either absolute or a fraction of the box, as flagged at the same
 * index in IsPercent, so the code converts everything to the canvas's y-up space before drawing. A
 * shape with too few values, or a kind the switch does not handle, leaves the canvas untouched.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public static class ClipShapeRenderer
{
    public static void Apply(IZeichenflaeche canvas, ClipShape shape, double left, double bottom, double width, double height)
    {
        switch (shape.Kind)
        {
            case ClipShapeKind.Inset:
                if (shape.Values.Count >= 4)
                {
                    // Values hold the top, right, bottom and left insets. Vertical insets scale by
                    // height and horizontal ones by width. Example: in a 200×100 box, top 10%,
                    // right 20, bottom 0 and left 30 give a 150×90 rectangle starting 30 in from
                    // the left edge.
                    double top = shape.IsPercent[0] ? shape.Values[0] * height : shape.Values[0];
                    double right = shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1];
                    double bottomInset = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    double innerLeft = left + (shape.IsPercent[3] ? shape.Values[3] * width : shape.Values[3]);
                    double innerBottom = bottom + bottomInset;
                    // Math.Max keeps insets that overlap from producing a negative width or
                    // height.
                    double innerWidth = Math.Max(0, width - (shape.IsPercent[3] ? shape.Values[3] * width : shape.Values[3]) - right);
                    double innerHeight = Math.Max(0, height - top - bottomInset);
                    canvas.MoveTo(innerLeft, innerBottom);
                    canvas.LineTo(innerLeft + innerWidth, innerBottom);
                    canvas.LineTo(innerLeft + innerWidth, innerBottom + innerHeight);
                    canvas.LineTo(innerLeft, innerBottom + innerHeight);
                    canvas.ClosePath();
                    canvas.ClipPath();
                }
                break;
            case ClipShapeKind.Circle:
                if (shape.Values.Count >= 3)
                {
                    // A percent radius scales by the smaller box side, so 50% of a 200×100 box is
                    // 50.
                    double radius = shape.IsPercent[0] ? shape.Values[0] * Math.Min(width, height) : shape.Values[0];
                    double cx = left + (shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1]);
                    double cy = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    // cy is measured down from the top edge, so a cy of 0 lands on bottom +
                    // height.
                    double centerY = bottom + (height - cy); // CSS y-down → PDF y-up
                    // This is the control-point offset that draws each quarter circle as one cubic
                    // Bézier. The four curves run counter-clockwise, starting and ending at the
                    // rightmost point.
                    double kappa = 0.5522847498307936 * radius;
                    canvas.MoveTo(cx + radius, centerY);
                    canvas.CurveTo(cx + radius, centerY + kappa, cx + kappa, centerY + radius, cx, centerY + radius);
                    canvas.CurveTo(cx - kappa, centerY + radius, cx - radius, centerY + kappa, cx - radius, centerY);
                    canvas.CurveTo(cx - radius, centerY - kappa, cx - kappa, centerY - radius, cx, centerY - radius);
                    canvas.CurveTo(cx + kappa, centerY - radius, cx + radius, centerY - kappa, cx + radius, centerY);
                    canvas.ClosePath();
                    canvas.ClipPath();
                }
                break;
            case ClipShapeKind.Polygon:
                // Values are x,y pairs, and at least three points with an even count are required.
                // Example: with a 200×100 box, the pair (50%, 0) maps to left + 100 and bottom +
                // 100, the top edge.
                if (shape.Values.Count >= 6 && shape.Values.Count % 2 == 0)
                {
                    for (int i = 0; i + 1 < shape.Values.Count; i += 2)
                    {
                        double x = left + (shape.IsPercent[i] ? shape.Values[i] * width : shape.Values[i]);
                        double y = shape.IsPercent[i + 1] ? shape.Values[i + 1] * height : shape.Values[i + 1];
                        double pdfY = bottom + (height - y); // CSS y-down → PDF y-up
                        if (i == 0)
                            canvas.MoveTo(x, pdfY);
                        else
                            canvas.LineTo(x, pdfY);
                    }
                    canvas.ClosePath();
                    canvas.ClipPath();
                }
                break;
        }
    }
}

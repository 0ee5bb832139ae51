/*
 * Restricts drawing to a clip shape inside the box given by left, bottom, width and height. The
 * path is built on the canvas in bottom-up coordinates, then closed and installed with ClipPath.
 * Each value is read as an absolute length, or as a fraction of the box when its IsPercent flag is
 * set, so IsPercent needs a flag for every index read. Too few values for a kind, or any other
 * kind, leave the canvas untouched.
 */
using System;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Zeichnet die Beschnittform im Grafik-Modell — als Pfad **vor** der Clip-Operation,
    /// damit die nachfolgende Maskierung den Kind-Inhalt beschneidet.
    /// </summary>
    public static class ClipShapeRenderer
    {
        public static void Apply(IZeichenflaeche canvas, ClipShape shape,
            double left, double bottom, double width, double height)
        {
            switch (shape.Kind)
            {
                case ClipShapeKind.Inset:
                {
                    // The four values are the top, right, bottom and left insets; vertical ones
                    // scale with height, horizontal ones with width.
                    if (shape.Values.Count < 4) break;
                    double y1 = shape.IsPercent[0] ? shape.Values[0] * height : shape.Values[0];
                    double x2 = shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1];
                    double y2 = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    double x1 = shape.IsPercent[3] ? shape.Values[3] * width : shape.Values[3];
                    double x = left + x1;
                    double bot = bottom + y2;
                    // Clamped at zero, so insets 60 and 50 on width 100 give an empty rectangle
                    // rather than width -10.
                    double w = Math.Max(0, width - x1 - x2);
                    double h = Math.Max(0, height - y1 - y2);
                    canvas.MoveTo(x, bot);
                    canvas.LineTo(x + w, bot);
                    canvas.LineTo(x + w, bot + h);
                    canvas.LineTo(x, bot + h);
                    canvas.ClosePath();
                    canvas.ClipPath();
                    break;
                }
                case ClipShapeKind.Circle:
                {
                    if (shape.Values.Count < 3) break;
                    // Radius scales with the shorter side, so the circle stays round in a
                    // non-square box.
                    double r = shape.IsPercent[0]
                        ? shape.Values[0] * Math.Min(width, height) : shape.Values[0];
                    double cx = left + (shape.IsPercent[1] ? shape.Values[1] * width : shape.Values[1]);
                    double cy = shape.IsPercent[2] ? shape.Values[2] * height : shape.Values[2];
                    // cy counts down from the top edge, so it is flipped: height 200 with cy 50
                    // gives bottom + 150.
                    double cyBot = bottom + (height - cy);
                    // Vier Bögen (0,5523 = Kappenabstand).
                    const double k = 0.5522847498307936;
                    canvas.MoveTo(cx + r, cyBot);
                    canvas.CurveTo(cx + r, cyBot + k * r, cx + k * r, cyBot + r, cx, cyBot + r);
                    canvas.CurveTo(cx - k * r, cyBot + r, cx - r, cyBot + k * r, cx - r, cyBot);
                    canvas.CurveTo(cx - r, cyBot - k * r, cx - k * r, cyBot - r, cx, cyBot - r);
                    canvas.CurveTo(cx + k * r, cyBot - r, cx + r, cyBot - k * r, cx + r, cyBot);
                    canvas.ClosePath();
                    canvas.ClipPath();
                    break;
                }
                case ClipShapeKind.Polygon:
                {
                    // A polygon needs at least three x,y pairs and an even count; otherwise
                    // nothing is clipped.
                    if (shape.Values.Count < 6 || shape.Values.Count % 2 != 0) break;
                    for (int i = 0; i + 1 < shape.Values.Count; i += 2)
                    {
                        double x = left + (shape.IsPercent[i] ? shape.Values[i] * width : shape.Values[i]);
                        double y = shape.IsPercent[i + 1]
                            ? shape.Values[i + 1] * height : shape.Values[i + 1];
                        // Each y is measured from the top and flipped, as for the circle centre.
                        double py = bottom + (height - y);
                        if (i == 0) canvas.MoveTo(x, py); else canvas.LineTo(x, py);
                    }
                    canvas.ClosePath();
                    canvas.ClipPath();
                    break;
                }
            }
        }
    }
}

/*
 * Renders a parsed picture as a fixed-size layout object by replaying its drawing operations onto
 * a canvas. The constructor takes the operation list and clamped size once, and layout always
 * reports that size. Draw adds the frame's own X/Y to the given origin and sends each operation,
 * in order, to the routine for its kind. The path routines reset dash pattern and line width
 * before building their path, so one operation's dash does not carry into the next. Arrow heads
 * are drawn after the line, as filled shapes in the line's stroke color.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Layout;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Layoutobjekt, das eine vom <see cref="TikzCompiler"/> geparste <see cref="TikzPicture"/> rendert. Seine
/// <see cref="LayoutObject.FrameSize"/> ist die eigene Abmessung der Grafik (<c>\begin{tikzpicture}[scale]</c> bereits
/// eingerechnet); die Verschieb- und -skalierbefehle des Dokumentmodells positionieren und skalieren sie wie jede andere
/// Grafik.
/// </summary>
internal sealed class TikzFrame : LayoutObject
{
    /// <summary>
    /// Clones receive the same list reference, so the operations are shared, not copied.
    /// </summary>
    private readonly IReadOnlyList<TikzOperation> _operations;

    public TikzFrame(TikzPicture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        _operations = picture.Operations;
        // Negative picture dimensions are clamped to zero.
        FrameSize = new Size(Math.Max(0, picture.Width), Math.Max(0, picture.Height));
        Sizing = SizingMode.Fixed;
    }

    public IReadOnlyList<TikzOperation> Operations => _operations;

    private TikzFrame(IReadOnlyList<TikzOperation> operations, Size size)
    {
        _operations = operations;
        FrameSize = size;
        Sizing = SizingMode.Fixed;
    }

    public override LayoutObject Clone()
    {
        // The clone keeps the current FrameSize and shares the operation list.
        var copy = new TikzFrame(_operations, FrameSize);
        CopyBaseTo(copy);
        return copy;
    }

    public override LayoutResult Layout(Size available)
    {
        // The available size is ignored; the picture never reflows and reports its own size in
        // both positions.
        return new LayoutResult(FrameSize, FrameSize, null);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var ox = originX + X;
        var oy = originY + Y;
        // A non-finite origin would give invalid coordinates for every operation, so nothing is
        // drawn.
        if (!double.IsFinite(ox) || !double.IsFinite(oy))
        {
            return;
        }
        // Operations are drawn in list order, so later ones paint over earlier ones.
        foreach (var op in _operations)
        {
            DrawOperation(canvas, op, ox, oy);
        }
    }

    private static void DrawOperation(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        // Only an opacity strictly between 0 and 1 touches the canvas. Save and Restore confine it
        // to this one operation.
        var opacityActive = op.Opacity > 0 && op.Opacity < 1;
        if (opacityActive)
        {
            canvas.Save();
            canvas.SetOpacity(op.Opacity);
        }
        // A kind without a case here draws nothing.
        switch (op.Kind)
        {
            case TikzOperationKind.Polyline:
                DrawPolyline(canvas, op, ox, oy);
                break;
            case TikzOperationKind.Ellipse:
                DrawEllipse(canvas, op, ox, oy);
                break;
            case TikzOperationKind.Arc:
                DrawArc(canvas, op, ox, oy);
                break;
            case TikzOperationKind.Bezier:
                DrawBezier(canvas, op, ox, oy);
                break;
            case TikzOperationKind.Text:
                DrawText(canvas, op, ox, oy);
                break;
        }
        if (opacityActive)
        {
            canvas.Restore();
        }
    }

    private static void ApplyDash(IZeichenflaeche canvas, TikzOperation op)
    {
        if (op.Dash != null && op.Dash.Count > 0)
        {
            // The dash pattern is set when one is given, always with phase 0; otherwise it is reset to solid.
            canvas.SetDashPattern(op.Dash, 0);
        }
        else
        {
            // Resetting to an empty pattern keeps a dash left by a previous operation out of a
            // solid one.
            canvas.SetDashPattern(Array.Empty<double>(), 0);
        }
    }

    private static void DrawPolyline(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        // Requiring two points also guarantees the last-two-point and first-two-point reads for
        // the arrow heads below.
        if (op.Points.Count < 2)
        {
            return;
        }
        ApplyDash(canvas, op);
        canvas.SetLineWidth(op.LineWidth);
        // Fill applies only to closed paths. A path is stroked when a stroke color is set or
        // nothing is filled, so an open path with only a fill color is still stroked, in the
        // single-component color 0.0.
        var filled = op.Closed && op.Fill is not null;
        var stroked = op.Stroke is not null || !filled;
        if (filled)
        {
            canvas.SetFillColor(op.Fill!);
        }
        if (stroked)
        {
            canvas.SetStrokeColor(op.Stroke ?? new[] { 0.0 });
        }
        // Points are relative to the frame, so each is shifted by ox/oy.
        canvas.MoveTo(ox + op.Points[0].X, oy + op.Points[0].Y);
        for (var i = 1; i < op.Points.Count; i++)
        {
            canvas.LineTo(ox + op.Points[i].X, oy + op.Points[i].Y);
        }
        if (op.Closed)
        {
            canvas.ClosePath();
        }
        if (filled && stroked)
        {
            canvas.FillThenStrokePath();
        }
        else if (filled)
        {
            canvas.FillPath();
        }
        else
        {
            canvas.StrokePath();
        }
        // The end arrow points along the last segment: points (0,0),(10,0) give direction (10,0),
        // a head at (10,0) facing +x.
        var tip = op.Points[^1];
        var tipPrevious = op.Points[^2];
        if (op.ArrowEnd)
        {
            DrawArrowHead(canvas, ox + tip.X, oy + tip.Y, tip.X - tipPrevious.X, tip.Y - tipPrevious.Y, op.LineWidth, op.Stroke, op.TipEnd);
        }
        if (op.ArrowStart)
        {
            // The start arrow uses the reversed first segment, so it points away from the second
            // point.
            var start = op.Points[0];
            var second = op.Points[1];
            DrawArrowHead(canvas, ox + start.X, oy + start.Y, start.X - second.X, start.Y - second.Y, op.LineWidth, op.Stroke, op.TipStart);
        }
    }

    private static void DrawEllipse(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        if (op.Points.Count < 1)
        {
            return;
        }
        ApplyDash(canvas, op);
        canvas.SetLineWidth(op.LineWidth);
        var filled = op.Fill is not null;
        var stroked = op.Stroke is not null || !filled;
        if (filled)
        {
            canvas.SetFillColor(op.Fill!);
        }
        if (stroked)
        {
            canvas.SetStrokeColor(op.Stroke ?? new[] { 0.0 });
        }
        var center = op.Points[0];
        // DrawEllipse takes the bounding box: center (10,10) with radii 4 and 2 gives corner (6,8)
        // and size 8 by 4. Closed is not consulted, so a fill color alone is enough to fill.
        canvas.DrawEllipse(ox + center.X - op.RadiusX, oy + center.Y - op.RadiusY, op.RadiusX * 2, op.RadiusY * 2, filled, stroked);
    }

    private static void DrawArc(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        // A non-positive x radius draws nothing. A non-positive y radius falls back to the x
        // radius below, giving a circular arc.
        if (op.Points.Count < 1 || op.RadiusX <= 0)
        {
            return;
        }
        ApplyDash(canvas, op);
        canvas.SetLineWidth(op.LineWidth);
        canvas.SetStrokeColor(op.Stroke ?? new[] { 0.0 });
        var center = op.Points[0];
        var sweep = op.EndAngleDeg - op.StartAngleDeg;
        // The sweep is split into pieces of at most 90° so each cubic stays close to the curve. A
        // 270° sweep gives 3 steps of 90°, 100° gives 2 steps of 50°, and a zero sweep still gives
        // one step.
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / 90));
        var stepDeg = sweep / steps;
        var ry = op.RadiusY > 0 ? op.RadiusY : op.RadiusX;
        (double X, double Y) Pt(double deg)
        {
            var r = deg * Math.PI / 180;
            return (ox + center.X + op.RadiusX * Math.Cos(r), oy + center.Y + ry * Math.Sin(r));
        }
        var (sx, sy) = Pt(op.StartAngleDeg);
        canvas.MoveTo(sx, sy);
        for (var i = 0; i < steps; i++)
        {
            var a0 = (op.StartAngleDeg + stepDeg * i) * Math.PI / 180;
            var a1 = (op.StartAngleDeg + stepDeg * (i + 1)) * Math.PI / 180;
            // For a cubic approximating an arc of angle θ, the control distance factor is
            // 4/3·tan(θ/4), about 0.5523 for 90°. A negative sweep makes k negative, which keeps
            // the controls on the correct side for a clockwise arc.
            var k = 4.0 / 3.0 * Math.Tan((a1 - a0) / 4);
            var p1x = ox + center.X + op.RadiusX * Math.Cos(a0);
            var p1y = oy + center.Y + ry * Math.Sin(a0);
            var p2x = ox + center.X + op.RadiusX * Math.Cos(a1);
            var p2y = oy + center.Y + ry * Math.Sin(a1);
            // The control points lie along the ellipse tangent (-rx·sin a, ry·cos a): forward from
            // the segment start and backward from its end.
            canvas.CurveTo(p1x - k * op.RadiusX * Math.Sin(a0), p1y + k * ry * Math.Cos(a0), p2x + k * op.RadiusX * Math.Sin(a1), p2y - k * ry * Math.Cos(a1), p2x, p2y);
        }
        // Arcs are only stroked, never filled, and get no arrow heads.
        canvas.StrokePath();
    }

    private static void DrawBezier(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        // Only the first four points are used: start, first control, second control and end.
        if (op.Points.Count < 4)
        {
            return;
        }
        ApplyDash(canvas, op);
        canvas.SetLineWidth(op.LineWidth);
        canvas.SetStrokeColor(op.Stroke ?? new[] { 0.0 });
        var start = op.Points[0];
        var control1 = op.Points[1];
        var control2 = op.Points[2];
        var end = op.Points[3];
        canvas.MoveTo(ox + start.X, oy + start.Y);
        canvas.CurveTo(ox + control1.X, oy + control1.Y, ox + control2.X, oy + control2.Y, ox + end.X, oy + end.Y);
        canvas.StrokePath();
        if (op.ArrowEnd)
        {
            // The end arrow follows the curve's end tangent, from the second control point to the
            // end. If the two coincide, DrawArrowHead draws nothing.
            DrawArrowHead(canvas, ox + end.X, oy + end.Y, end.X - control2.X, end.Y - control2.Y, op.LineWidth, op.Stroke, op.TipEnd);
        }
    }

    private static void DrawText(IZeichenflaeche canvas, TikzOperation op, double ox, double oy)
    {
        if (op.Points.Count < 1 || string.IsNullOrEmpty(op.Text))
        {
            return;
        }
        // Text takes the fill color, defaulting to single-component 0.0, and always uses Helvetica
        // at size 10.
        var color = op.Fill ?? new[] { 0.0 };
        var width = canvas.MeasureText(op.Text, StandardFont.Helvetica, 10);
        var a = op.Points[0];
        var x = ox + a.X;
        var y = oy + a.Y;
        (double X, double Y) position = op.Anchor switch
        {
            TikzTextAnchor.Above => (x - width / 2, y + 2),
            TikzTextAnchor.Below => (x - width / 2, y - 2 - 7),
            TikzTextAnchor.Left => (x - width - 2, y - 3.5),
            TikzTextAnchor.Right => (x + 2, y - 3.5),
            _ => (x - width / 2, y - 3.5),
        };
        // The anchor places the text beside the point with a gap of 2: Above at (100,50) with
        // width 20 starts at (90,52). Left, Right and the default drop by 3.5, half of the extra 7
        // that Below uses.
        canvas.DrawText(op.Text, position.X, position.Y, StandardFont.Helvetica, 10, color);
    }

    private static void DrawArrowHead(IZeichenflaeche canvas, double tipX, double tipY, double dirX, double dirY, double lineWidth, IReadOnlyList<double>? color, TikzArrowTip tip = TikzArrowTip.Simple)
    {
        // A direction shorter than 1e-9 cannot be normalised, so no head is drawn.
        var len = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (len < 1e-9)
        {
            return;
        }
        dirX /= len;
        dirY /= len;
        // pgf skaliert die Spitze mit der Linienbreite; eine Mindestgröße hält dünne Pfeile sichtbar.
        var size = Math.Max(4, lineWidth * 3 + 3);
        // The head grows with line width: width 0.4 gives the minimum of 4, and width 2 gives 9.
        // nx/ny is the unit direction turned by 90°, used for offsets across the line.
        var nx = -dirY;
        var ny = dirX;
        // Ein Basispunkt entlang der Richtung, einer seitlich davon; Seiten benennen statt Vorzeichenketten.
        void Punkt(double along, double across)
        {
            // Negative along values step back from the tip toward the line.
            canvas.LineTo(tipX + dirX * along + nx * across, tipY + dirY * along + ny * across);
        }
        // Only the fill color is set, because every head is filled and none is stroked. It uses
        // the line's stroke color, or 0.0 when none is set.
        canvas.SetFillColor(color ?? new[] { 0.0 });
        switch (tip)
        {
            case TikzArrowTip.Stealth:
                // Dreieck mit einer nach innen gezogenen Rückspitze.
                var halbOben = size * 0.42;
                // The notch sits 0.35·size behind the tip on the centre line. The wings sit a full
                // size back and 0.42·size to either side.
                var einbuchtung = size * 0.35;
                canvas.MoveTo(tipX, tipY);
                Punkt(-size, halbOben);
                Punkt(-einbuchtung, 0);
                Punkt(-size, -halbOben);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            case TikzArrowTip.Latex:
                // pgf zeichnet die LaTeX-Spitze geschwungen, nicht als gerades Dreieck.
                var halb = size * 0.5;
                // Two curves bow outward from the tip to back corners at full size and half-width
                // 0.5·size. A straight back edge joins them.
                canvas.MoveTo(tipX, tipY);
                canvas.CurveTo(tipX - dirX * size * 0.5 + nx * halb * 0.7, tipY - dirY * size * 0.5 + ny * halb * 0.7, tipX - dirX * size * 0.85 + nx * halb, tipY - dirY * size * 0.85 + ny * halb, tipX - dirX * size + nx * halb, tipY - dirY * size + ny * halb);
                Punkt(-size, -halb);
                canvas.CurveTo(tipX - dirX * size * 0.85 - nx * halb, tipY - dirY * size * 0.85 - ny * halb, tipX - dirX * size * 0.5 - nx * halb * 0.7, tipY - dirY * size * 0.5 - ny * halb * 0.7, tipX, tipY);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            case TikzArrowTip.Triangle:
                // The half-width is 0.58·size, wider than the 0.4·size of the default head.
                var halbT = size * 0.58;
                canvas.MoveTo(tipX, tipY);
                Punkt(-size, halbT);
                Punkt(-size, -halbT);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            case TikzArrowTip.Circle:
                var radius = size * 0.42;
                // The centre is set back by one radius so the circle touches the tip.
                var cx = tipX - dirX * radius;
                var cy = tipY - dirY * radius;
                // Kreis aus vier Bézier-Kurven (Konstante 0,5523 ergibt einen sauberen Kreis).
                canvas.MoveTo(cx + radius, cy);
                // 0.5522847498307936 is the same 4/3·tan(θ/4) factor DrawArc uses, taken for a 90°
                // quarter.
                canvas.CurveTo(cx + radius, cy + radius * 0.5522847498307936, cx + radius * 0.5522847498307936, cy + radius, cx, cy + radius);
                canvas.CurveTo(cx - radius * 0.5522847498307936, cy + radius, cx - radius, cy + radius * 0.5522847498307936, cx - radius, cy);
                canvas.CurveTo(cx - radius, cy - radius * 0.5522847498307936, cx - radius * 0.5522847498307936, cy - radius, cx, cy - radius);
                canvas.CurveTo(cx + radius * 0.5522847498307936, cy - radius, cx + radius, cy - radius * 0.5522847498307936, cx + radius, cy);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            case TikzArrowTip.Square:
                var halbW = size * 0.36;
                // The square is centred half a side behind the tip, so its front edge runs through
                // the tip. Each side is 0.72·size long.
                var blx = tipX - dirX * halbW;
                var bly = tipY - dirY * halbW;
                canvas.MoveTo(blx + dirX * halbW + nx * halbW, bly + dirY * halbW + ny * halbW);
                canvas.LineTo(blx + dirX * halbW - nx * halbW, bly + dirY * halbW - ny * halbW);
                canvas.LineTo(blx - dirX * halbW - nx * halbW, bly - dirY * halbW - ny * halbW);
                canvas.LineTo(blx - dirX * halbW + nx * halbW, bly - dirY * halbW + ny * halbW);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            case TikzArrowTip.Bar:
                // Querbalken hinter der Spitzenlinie.
                var halfW = size * 0.5;
                // The bar spans ±balkDicke along the line and ±0.5·size across it, centred on the
                // tip. Its thickness treats line widths below 0.6 as 0.6: width 2 gives 1.5 on
                // each side.
                var balkDicke = Math.Max(0.6, lineWidth) * 0.75;
                canvas.MoveTo(tipX + nx * halfW + dirX * balkDicke, tipY + ny * halfW + dirY * balkDicke);
                canvas.LineTo(tipX - nx * halfW + dirX * balkDicke, tipY - ny * halfW + dirY * balkDicke);
                canvas.LineTo(tipX - nx * halfW - dirX * balkDicke, tipY - ny * halfW - dirY * balkDicke);
                canvas.LineTo(tipX + nx * halfW - dirX * balkDicke, tipY + ny * halfW - dirY * balkDicke);
                canvas.ClosePath();
                canvas.FillPath();
                break;
            default:
                // Any other tip value, Simple included, draws a plain triangle with half-width
                // 0.4·size.
                var halfS = size * 0.4;
                canvas.MoveTo(tipX, tipY);
                Punkt(-size, halfS);
                Punkt(-size, -halfS);
                canvas.ClosePath();
                canvas.FillPath();
                break;
        }
    }
}

/*
 * Draws a string one glyph at a time along a polyline given relative to the frame position.
 * OnCircle builds such a polyline by sampling points on a circular arc. Draw shifts the points by
 * the frame position and drops non-finite ones, then wraps the drawing in the object transform
 * when one is needed. DrawAlongPath then moves each glyph forward by its font advance and asks
 * Locate for the point and segment direction at that distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout
{
    public sealed class TextPathFrame : LayoutObject
    {
        private readonly List<(double X, double Y)> _path;

        public double FontSize { get; set; } = 12;
        public IReadOnlyList<double> Color { get; set; } = new double[] { 0 };

        public TextPathFrame(string text, IReadOnlyList<(double X, double Y)> path)
        {
            ArgumentNullException.ThrowIfNull(text);
            ArgumentNullException.ThrowIfNull(path);
            Text = text;
            // Copying into a new list means later changes to the caller's list do not move the
            // text.
            _path = path.ToList();
        }

        public string Text { get; }

        public IReadOnlyList<(double X, double Y)> Path => _path;

        public StandardFont Font { get; set; }

        public static TextPathFrame OnCircle(
            string text, double centerX, double centerY, double radius,
            double startAngleDeg = 90, double sweepDeg = -360)
        {
            var pts = new List<(double, double)>();
            // The arc gets about one segment per 4 degrees, with at least 8 segments. For example,
            // -360 gives 90 segments (91 points), and 20 gives 8.
            int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweepDeg) / 4));
            double start = startAngleDeg * Math.PI / 180.0;
            double sweep = sweepDeg * Math.PI / 180.0;

            for (int i = 0; i <= n; i++)
            {
                // With a negative sweep the angle decreases from the start angle. The full default
                // circle ends on its starting point.
                double a = start + sweep * i / n;
                pts.Add((centerX + radius * Math.Cos(a), centerY + radius * Math.Sin(a)));
            }
            return new TextPathFrame(text, pts);
        }

        public override LayoutObject Clone()
        {
            // The constructor copies the path into a new list for the clone. Color is assigned by
            // reference, so the clone shares the same colour list.
            var copy = new TextPathFrame(Text, _path)
            {
                Font = Font,
                FontSize = FontSize,
                Color = Color
            };
            CopyBaseTo(copy);
            return copy;
        }

        /// <summary>
        /// The size passed in is ignored, and the frame always reports FrameSize as both result
        /// sizes.
        /// </summary>
        public override LayoutResult Layout(Size available)
            => new(FrameSize, FrameSize);

        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);

            double ctx = originX + X;
            double cty = originY + Y;
            // Drawing is skipped entirely when the origin or font size is unusable.
            if (!double.IsFinite(ctx) || !double.IsFinite(cty) || !double.IsFinite(FontSize) || FontSize <= 0)
                return;

            var points = new List<(double X, double Y)>();
            foreach (var p in _path)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                    continue;
                points.Add((ctx + p.X, cty + p.Y));
            }
            // At least two finite points are needed to form one segment.
            if (points.Count < 2)
                return;

            double rot = double.IsFinite(Rotation) ? Rotation : 0;
            double op = double.IsFinite(Opacity) ? Opacity : 1;
            // Save and Restore happen only when a transform is needed. The pivot for the transform
            // is the frame centre.
            var transformed = rot != 0 || op != 1 || FlipH || FlipV;
            if (transformed)
            {
                canvas.Save();
                ApplyObjectTransform(canvas, rot,
                    ctx + FrameSize.Width / 2, cty + FrameSize.Height / 2);
                if (op != 1)
                    canvas.SetOpacity(op);
            }

            DrawAlongPath(canvas, points);

            if (transformed)
                canvas.Restore();
        }

        private void DrawAlongPath(IZeichenflaeche canvas, List<(double X, double Y)> pts)
        {
            double total = 0;
            for (int i = 1; i < pts.Count; i++)
                total += Distance(pts[i - 1], pts[i]);
            if (total <= 0)
                return;

            double distance = 0;
            foreach (char c in Text)
            {
                // Glyph widths are in thousandths of the font size. For example, 500 at 12 gives
                // an advance of 6.
                double width = Standard14Fonts.GlyphWidth(Font, c) / 1000.0 * FontSize;
                // The test uses the distance before the current glyph. A glyph that starts at or
                // before the path end is drawn even if it runs past the end.
                if (distance > total)
                    break;

                // Position und Winkel für den Anfang des Glyphs auf dem Pfad bestimmen
                var (px, py, angle) = Locate(pts, distance);
                double angleDeg = angle * 180.0 / Math.PI;

                canvas.Save();
                canvas.Translate(px, py);
                // Near-zero angles skip the Rotate call.
                if (Math.Abs(angleDeg) > 0.01)
                    canvas.Rotate(angleDeg);
                canvas.DrawText(c.ToString(), 0, 0, Font, FontSize, Color);
                canvas.Restore();

                distance += width; // Letter-Spacing über den Font-Advance
            }
        }

        private static (double X, double Y, double Angle) Locate(
            List<(double X, double Y)> pts, double distance)
        {
            double remaining = distance;
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1];
                var b = pts[i];
                double segLen = Distance(a, b);
                if (segLen <= 0)
                    continue;

                // Zero-length segments are skipped. On the last segment, t is clamped, so any
                // distance past the end lands on the final point.
                if (remaining <= segLen || i == pts.Count - 1)
                {
                    double t = Math.Clamp(remaining / segLen, 0, 1);
                    double x = a.X + (b.X - a.X) * t;
                    double y = a.Y + (b.Y - a.Y) * t;
                    double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                    return (x, y, angle);
                }

                remaining -= segLen;
            }

            // This is reached only when the final segment has zero length.
            var last = pts[^1];
            var prev = pts[^2];
            return (last.X, last.Y, Math.Atan2(last.Y - prev.Y, last.X - prev.X));
        }

        private static double Distance((double X, double Y) a, (double X, double Y) b)
            => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }
}

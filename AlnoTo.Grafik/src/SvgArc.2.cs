/*
 * Converts an SVG elliptical arc given by endpoints, radii, rotation and two flags into cubic
 * Bézier curves appended to output. AppendTo turns the endpoint form into a center, a start angle
 * and a signed sweep, falling back to a straight line for a zero radius or non-finite results and
 * adding nothing when both endpoints coincide; AppendBeziers then emits one curve per piece of the
 * sweep.
 */
using SysMath = System.Math;

namespace AlnoTo.Grafik;

/// <summary>
/// Wandelt SVG-Ellipsenbögen nach W3C SVG 1.1 §F.6 in kubische Bézier-Segmente um; zu kleine
/// Radien werden hochskaliert, der Bogen in Stücke von höchstens 90 Grad geteilt.
/// </summary>
public static class SvgArc
{
    // Ein Kubik-Segment überstreicht höchstens 90 Grad; darüber wird der Bogen geteilt.
    private const double MaxSweepPerSegment = 90d / 180d * SysMath.PI;

    public static void AppendTo(
        double x1, double y1, double rxIn, double ryIn, double rotationDegrees,
        bool largeArc, bool sweep, double x2, double y2,
        List<SvgPathSegment> output)
    {
        if (x1 == x2 && y1 == y2)
        {
            return; // derselbe Punkt ohne Bogen.
        }
        double rx = SysMath.Abs(rxIn), ry = SysMath.Abs(ryIn);
        if (rx == 0 || ry == 0)
        {
            output.Add(SvgPathSegment.Line(x2, y2));
            return;
        }

        double phi = rotationDegrees * SysMath.PI / 180d;
        double cosPhi = SysMath.Cos(phi), sinPhi = SysMath.Sin(phi);
        // Halbe Differenz der Endpunkte in den gedrehten Achsen.
        double dx = (x1 - x2) / 2d, dy = (y1 - y2) / 2d;
        double x1p = cosPhi * dx + sinPhi * dy;
        double y1p = -sinPhi * dx + cosPhi * dy;
        // Zu kleine Radien hochskalieren (W3C §F.6.6).
        double lam = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
        if (lam > 1)
        {
            double scale = SysMath.Sqrt(lam);
            rx *= scale;
            ry *= scale;
        }
        double rx2 = rx * rx, ry2 = ry * ry;
        double radicand = rx2 * ry2 - rx2 * y1p * y1p - ry2 * x1p * x1p;
        double radicand2 = rx2 * y1p * y1p + ry2 * x1p * x1p;
        // Mittelpunkt nach W3C §F.6.5.2; negative Radikanden durch Rundung werden auf 0 gesetzt.
        double factor = radicand2 <= 0 ? 0 : SysMath.Sqrt(SysMath.Max(0, radicand / radicand2));
        // Equal flags select the center on the other side of the chord by flipping the sign of the
        // offset.
        if (largeArc == sweep)
        {
            factor = -factor;
        }
        double cxp = factor * rx * y1p / ry;
        double cyp = -factor * ry * x1p / rx;
        double cx = cosPhi * cxp - sinPhi * cyp + (x1 + x2) / 2;
        double cy = sinPhi * cxp + cosPhi * cyp + (y1 + y2) / 2;

        // Angles are measured on the unit circle after dividing by the radii, so the ellipse is
        // handled as a stretched circle.
        double startAngle = Angle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
        double deltaAngle = Angle((x1p - cxp) / rx, (y1p - cyp) / ry,
            (-x1p - cxp) / rx, (-y1p - cyp) / ry);
        // The sweep flag fixes the sign of the sweep: false requires a negative one, true a
        // positive one, and a full turn is added or removed to get there.
        if (!sweep && deltaAngle > 0)
        {
            deltaAngle -= 2 * SysMath.PI;
        }
        else if (sweep && deltaAngle < 0)
        {
            deltaAngle += 2 * SysMath.PI;
        }
        if (!double.IsFinite(cx) || !double.IsFinite(cy) || !double.IsFinite(startAngle) || !double.IsFinite(deltaAngle))
        {
            output.Add(SvgPathSegment.Line(x2, y2));
            return;
        }
        AppendBeziers(cx, cy, rx, ry, cosPhi, sinPhi, startAngle, deltaAngle, x2, y2, output);
    }

    private static void AppendBeziers(
        double cx, double cy, double rx, double ry, double cosPhi, double sinPhi,
        double startAngle, double deltaAngle, double endX, double endY,
        List<SvgPathSegment> output)
    {
        // At least one piece; a sweep of 270 degrees gives three pieces of 90 degrees.
        int segments = SysMath.Max(1, (int)SysMath.Ceiling(SysMath.Abs(deltaAngle) / MaxSweepPerSegment));
        double segment = deltaAngle / segments;
        // Kontrollpunkt-Abstand der Kubiken: 4/3 * tan(segment / 4).
        double alpha = 4d / 3d * SysMath.Tan(segment / 4d);
        for (int i = 0; i < segments; i++)
        {
            double theta1 = startAngle + i * segment;
            double theta2 = theta1 + segment;
            double theta1Cos = SysMath.Cos(theta1), theta1Sin = SysMath.Sin(theta1);
            double theta2Cos = SysMath.Cos(theta2), theta2Sin = SysMath.Sin(theta2);
            var (p1x, p1y) = MapEllipse(cx, cy, rx, ry, cosPhi, sinPhi, theta1Cos, theta1Sin);
            var (p2x, p2y) = MapEllipse(cx, cy, rx, ry, cosPhi, sinPhi, theta2Cos, theta2Sin);
            // (-sin, cos) is the tangent of the unit circle, mapped through the radii and
            // rotation; the control points sit alpha times it ahead of the start and behind the
            // end.
            var (d1x, d1y) = MapDirection(rx, ry, cosPhi, sinPhi, -theta1Sin, theta1Cos);
            var (d2x, d2y) = MapDirection(rx, ry, cosPhi, sinPhi, -theta2Sin, theta2Cos);
            bool last = i == segments - 1;
            output.Add(SvgPathSegment.Curve(
                p1x + alpha * d1x, p1y + alpha * d1y,
                p2x - alpha * d2x, p2y - alpha * d2y,
                last ? endX : p2x, last ? endY : p2y));
        }
    }

    private static (double X, double Y) MapEllipse(double cx, double cy, double rx, double ry, double cosPhi, double sinPhi, double cos, double sin) =>
        (cx + cosPhi * rx * cos - sinPhi * ry * sin, cy + sinPhi * rx * cos + cosPhi * ry * sin);

    private static (double X, double Y) MapDirection(double rx, double ry, double cosPhi, double sinPhi, double dx, double dy) =>
        (cosPhi * rx * dx - sinPhi * ry * dy, sinPhi * rx * dx + cosPhi * ry * dy);

    /// <summary>
    /// Signed angle from u to v: acos of the normalized dot product, clamped so rounding cannot
    /// leave the domain of acos, with the sign of the cross product; a zero vector gives 0.
    /// </summary>
    private static double Angle(double ux, double uy, double vx, double vy)
    {
        double dot = ux * vx + uy * vy;
        double norms = SysMath.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
        if (norms == 0)
        {
            return 0;
        }
        double angle = SysMath.Acos(SysMath.Clamp(dot / norms, -1d, 1d));
        return ux * vy - uy * vx < 0 ? -angle : angle;
    }
}

/*
 * Computes where connectors attach to axis-aligned boxes and the point list of a route between two
 * boxes. Route resolves each glue point, with Auto resolved through AutoSides, and pushes both
 * endpoints outward along that side's normal by the gap. It then builds a straight, elbow or cubic
 * Bezier point list. Bounds turns any such list back into a box, solving for cubic extrema when
 * the path is a curve. All methods are static and share no state except the empty path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Pure routing/anchor math for default edge attachment and glue points. Coordinates are
/// presentation units; the top glue points lie at the box's larger y value.
/// Callers own any page/user space conversion.
/// </summary>
public static class ConnectorGeometry
{
    /// <summary>
    /// Returned by Route for non-finite boxes; it has no points, so Bounds gives null for it.
    /// </summary>
    private static readonly ConnectorPath Empty = new(Array.Empty<(double, double)>(), false);

    /// <summary>
    /// X and Y are the low corner: glue fractions add W and H to them, so the top edge is at Y + H.
    /// </summary>
    public readonly record struct Box(double X, double Y, double W, double H)
    {
        public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(W) && double.IsFinite(H);
        /// <summary>
        /// For example, Box(10, 20, 40, 60) has center (30, 50).
        /// </summary>
        public (double x, double y) Center => (X + W / 2, Y + H / 2);
    }

    public readonly record struct ConnectorPath(IReadOnlyList<(double x, double y)> Points, bool IsCurve);

    public static (double x, double y) GluePointOf(Box box, GluePoint glue)
    {
        // For example, Top on Box(10, 20, 40, 60) gives fraction (0.5, 1) and point (30, 80).
        var (fx, fy) = Fraction(glue);
        return (box.X + box.W * fx, box.Y + box.H * fy);
    }

    /// <summary>
    /// Auto and any unlisted value map to the center.
    /// </summary>
    private static (double x, double y) Fraction(GluePoint glue) => glue switch
    {
        GluePoint.Left => (0.0, 0.5), GluePoint.Right => (1.0, 0.5), GluePoint.Top => (0.5, 1.0), GluePoint.Bottom => (0.5, 0.0),
        GluePoint.TopLeft => (0.0, 1.0), GluePoint.TopRight => (1.0, 1.0), GluePoint.BottomLeft => (0.0, 0.0), GluePoint.BottomRight => (1.0, 0.0),
        _ => (0.5, 0.5)
    };

    private static (double x, double y) Normal(GluePoint glue)
    {
        // This is 1/√2, so corner normals have unit length like the side normals.
        var diagonal = 0.7071067811865476;
        return glue switch
        {
            GluePoint.Left => (-1.0, 0.0), GluePoint.Right => (1.0, 0.0), GluePoint.Top => (0.0, 1.0), GluePoint.Bottom => (0.0, -1.0),
            GluePoint.TopLeft => (-diagonal, diagonal), GluePoint.TopRight => (diagonal, diagonal), GluePoint.BottomLeft => (-diagonal, -diagonal), GluePoint.BottomRight => (diagonal, -diagonal),
            _ => (0.0, 0.0)
        };
    }

    /// <summary>Picks the facing sides of two boxes along the dominant axis between their centers.</summary>
    public static (GluePoint source, GluePoint target) AutoSides(Box source, Box target)
    {
        var (ax, ay) = source.Center;
        var (bx, by) = target.Center;
        var dx = bx - ax;
        var dy = by - ay;
        // Centers of huge finite boxes can overflow to infinity, so a fixed left-to-right pair is
        // used.
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return (GluePoint.Right, GluePoint.Left);
        }

        // A tie goes horizontal, and dx of zero counts as rightward. For example, target center 30
        // units above and 10 to the right gives Top and Bottom.
        if (Math.Abs(dx) >= Math.Abs(dy))
        {
            return dx >= 0 ? (GluePoint.Right, GluePoint.Left) : (GluePoint.Left, GluePoint.Right);
        }

        return dy >= 0 ? (GluePoint.Top, GluePoint.Bottom) : (GluePoint.Bottom, GluePoint.Top);
    }

    public static ConnectorPath Route(Box source, GluePoint sourceGlue, Box target, GluePoint targetGlue, ConnectorRouting routing, double gap)
    {
        if (!source.IsFinite || !target.IsFinite)
        {
            return Empty;
        }

        var (autoSource, autoTarget) = AutoSides(source, target);
        var effectiveSource = sourceGlue == GluePoint.Auto ? autoSource : sourceGlue;
        var effectiveTarget = targetGlue == GluePoint.Auto ? autoTarget : targetGlue;
        // A negative, NaN or infinite gap becomes 0, so endpoints never move inward.
        var offset = double.IsFinite(gap) ? Math.Max(0, gap) : 0;
        var sourceNormal = Normal(effectiveSource);
        var targetNormal = Normal(effectiveTarget);
        var (sourceX, sourceY) = GluePointOf(source, effectiveSource);
        var (targetX, targetY) = GluePointOf(target, effectiveTarget);
        // For example, Right on Box(0, 0, 10, 10) with gap 5 gives (10, 5) + (5, 0) = (15, 5).
        var start = (sourceX + sourceNormal.x * offset, sourceY + sourceNormal.y * offset);
        var end = (targetX + targetNormal.x * offset, targetY + targetNormal.y * offset);
        // Any unlisted routing value falls back to a straight two-point line.
        return routing switch
        {
            ConnectorRouting.Orthogonal => new ConnectorPath(Elbow(start, end, sourceNormal, targetNormal, source, target), false),
            ConnectorRouting.Curved => new ConnectorPath(Bezier(start, end, sourceNormal, targetNormal), true),
            _ => new ConnectorPath(new[] { start, end }, false)
        };
    }

    private static IReadOnlyList<(double x, double y)> Elbow((double x, double y) start, (double x, double y) end, (double x, double y) startNormal, (double x, double y) endNormal, Box source, Box target)
    {
        var sourceHorizontal = IsHorizontal(startNormal, source, target);
        var targetHorizontal = IsHorizontal(endNormal, target, source);
        // Endpoints already aligned on either axis need no bend; the 1e-9 tolerance absorbs
        // rounding from the offsets.
        if (Math.Abs(start.x - end.x) < 1e-9 || Math.Abs(start.y - end.y) < 1e-9)
        {
            return new[] { start, end };
        }

        // Both sides horizontal give a Z shape with its vertical leg halfway. For example, (15, 5)
        // to (45, 25) bends at (30, 5) and (30, 25).
        if (sourceHorizontal && targetHorizontal)
        {
            var mid = (start.x + end.x) / 2;
            return new[] { start, (mid, start.y), (mid, end.y), end };
        }
        // Both sides vertical give the same shape turned, with a horizontal leg at the mid y.
        if (!sourceHorizontal && !targetHorizontal)
        {
            var mid = (start.y + end.y) / 2;
            return new[] { start, (start.x, mid), (end.x, mid), end };
        }
        // Mixed sides need one corner, leaving each endpoint along its own axis.
        return sourceHorizontal
            ? new[] { start, (end.x, start.y), end }
            : new[] { start, (start.x, end.y), end };
    }

    /// <summary>True when an endpoint's outward direction is mostly horizontal. Uses the glue normal,
    /// or (for <c>Auto</c>, whose normal is zero) the dominant axis of the direction to the other box —
    /// so an endpoint is never wrongly forced vertical just because its normal is zero.</summary>
    private static bool IsHorizontal((double x, double y) normal, Box box, Box other)
    {
        if (normal is { x: 0.0, y: 0.0 })
        {
            var (ax, ay) = box.Center;
            var (ox, oy) = other.Center;
            return Math.Abs(ox - ax) >= Math.Abs(oy - ay);
        }
        // Diagonal normals tie, so corners count as horizontal.
        return Math.Abs(normal.x) >= Math.Abs(normal.y);
    }

    private static IReadOnlyList<(double x, double y)> Bezier((double x, double y) start, (double x, double y) end, (double x, double y) startNormal, (double x, double y) endNormal)
    {
        var dx = end.x - start.x;
        var dy = end.y - start.y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Handles are a third of the chord length, at least 1. For example, a 30-unit chord gives
        // handles of 10.
        var handle = Math.Max(1, distance / 3);
        // With a zero normal the handle points along the chord; the 1e-9 floor avoids dividing by
        // zero when start equals end.
        var sourceDirection = startNormal is { x: 0.0, y: 0.0 } ? (dx / Math.Max(distance, 1e-9), dy / Math.Max(distance, 1e-9)) : startNormal;
        var targetDirection = endNormal is { x: 0.0, y: 0.0 } ? (-dx / Math.Max(distance, 1e-9), -dy / Math.Max(distance, 1e-9)) : endNormal;
        // One cubic segment of four points, which Bounds recognises by its 3k+1 count.
        return new[]
        {
            start,
            (start.x + sourceDirection.Item1 * handle, start.y + sourceDirection.Item2 * handle),
            (end.x + targetDirection.Item1 * handle, end.y + targetDirection.Item2 * handle),
            end
        };
    }

    /// <summary>The exact bounding box of a route, or null when empty/non-finite.</summary>
    public static Box? Bounds(ConnectorPath path)
    {
        if (path.Points.Count == 0)
        {
            return null;
        }
        var minimumX = double.PositiveInfinity;
        var minimumY = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity;
        var maximumY = double.NegativeInfinity;
        // Only a 3k+1 point list flagged as a curve is read as joined cubic segments; anything
        // else is treated as a polyline of all its points.
        var curve = path.IsCurve && path.Points.Count >= 4 && (path.Points.Count - 1) % 3 == 0;
        for (var index = 0; index < path.Points.Count; index++)
        {
            var (x, y) = path.Points[index];
            // Control points are checked too, so one non-finite handle makes the whole result
            // null.
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                return null;
            }
            // Curve control handles are not on the curve, so only segment ends are taken here.
            if (curve && index % 3 != 0)
            {
                continue;
            }
            minimumX = Math.Min(minimumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumX = Math.Max(maximumX, x);
            maximumY = Math.Max(maximumY, y);
        }
        if (curve)
        {
            // Each segment shares its end point with the next, hence the stride of 3.
            for (var index = 0; index + 3 < path.Points.Count; index += 3)
            {
                var (x0, y0) = path.Points[index];
                var (x1, y1) = path.Points[index + 1];
                var (x2, y2) = path.Points[index + 2];
                var (x3, y3) = path.Points[index + 3];
                ExtendCubic(x0, x1, x2, x3, ref minimumX, ref maximumX);
                ExtendCubic(y0, y1, y2, y3, ref minimumY, ref maximumY);
            }
        }
        return new Box(minimumX, minimumY, maximumX - minimumX, maximumY - minimumY);
    }

    /// <summary>
    /// Widens the range along one axis to the segment's interior extrema. The derivative of the
    /// cubic is proportional to qa·t² + qb·t + a, and its roots are where the curve turns.
    /// </summary>
    private static void ExtendCubic(double p0, double p1, double p2, double p3, ref double minimum, ref double maximum)
    {
        var a = p1 - p0;
        var b = p2 - p1;
        var c = p3 - p2;
        var qa = a - 2 * b + c;
        var qb = 2 * (b - a);
        var roots = new List<double>();
        // With qa of zero the derivative is linear, with one root or none.
        if (qa == 0)
        {
            if (qb != 0)
            {
                roots.Add(-a / qb);
            }
        }
        else
        {
            var discriminant = qb * qb - 4 * qa * a;
            // A negative discriminant means the coordinate is monotonic, so the end points already
            // bound it.
            if (discriminant >= 0)
            {
                var root = Math.Sqrt(discriminant);
                roots.Add((-qb + root) / (2 * qa));
                roots.Add((-qb - root) / (2 * qa));
            }
        }
        foreach (var t in roots)
        {
            // Roots outside (0, 1) lie off the segment, and NaN fails this test too. The end
            // points t = 0 and t = 1 were added by Bounds.
            if (!(t > 0 && t < 1))
            {
                continue;
            }
            var mt = 1 - t;
            // Evaluates the Bernstein form of the cubic at t.
            var value = mt * mt * mt * p0 + 3 * mt * mt * t * p1 + 3 * mt * t * t * p2 + t * t * t * p3;
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }
    }
}

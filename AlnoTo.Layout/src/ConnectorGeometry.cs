/*
 * Computes where connectors attach to rectangular boxes and what point lists they follow between
 * them. Route resolves Auto glue points with AutoSides, then offsets each anchor from GluePointOf
 * along the outward normal by the gap. It then builds a straight, orthogonal or curved point list,
 * and Bounds measures the result. Coordinates treat larger Y as up: Top sits at Y + H with normal
 * (0, 1). Nothing is cached except the shared empty path.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public static class ConnectorGeometry
{
    /// <summary>
    /// Scales the box size by per-side factors. For example, box (10, 20, 40, 30) with Right gives
    /// (10 + 40·1, 20 + 30·0.5) = (50, 35).
    /// </summary>
    public static (double X, double Y) GluePointOf(Box box, GluePoint glue)
    {
        var (fx, fy) = GlueFactors(glue);
        return (box.X + box.W * fx, box.Y + box.H * fy);
    }

    /// <summary>
    /// Any glue value not listed, Auto included, maps to the box centre.
    /// </summary>
    private static (double X, double Y) GlueFactors(GluePoint glue) => glue switch
    {
        GluePoint.Left       => (0.0, 0.5),
        GluePoint.Right      => (1.0, 0.5),
        GluePoint.Top        => (0.5, 1.0),
        GluePoint.Bottom     => (0.5, 0.0),
        GluePoint.TopLeft    => (0.0, 1.0),
        GluePoint.TopRight   => (1.0, 1.0),
        GluePoint.BottomLeft => (0.0, 0.0),
        GluePoint.BottomRight=> (1.0, 0.0),
        _                    => (0.5, 0.5),
    };

    /// <summary>
    /// Diagonal normals have unit length, like the axis ones. Unlisted glue values give a zero
    /// vector, which the orthogonal and curve builders detect and handle with fallbacks.
    /// </summary>
    private static (double X, double Y) GlueOutwardNormal(GluePoint glue) => glue switch
    {
        GluePoint.Left       => (-1, 0),
        GluePoint.Right      => (1, 0),
        GluePoint.Top        => (0, 1),
        GluePoint.Bottom     => (0, -1),
        GluePoint.TopLeft    => (-HalfSqrt2, HalfSqrt2),
        GluePoint.TopRight   => (HalfSqrt2, HalfSqrt2),
        GluePoint.BottomLeft => (-HalfSqrt2, -HalfSqrt2),
        GluePoint.BottomRight=> (HalfSqrt2, -HalfSqrt2),
        _                    => (0, 0),
    };

    private const double HalfSqrt2 = 0.7071067811865476;

    /// <summary>
    /// Picks facing sides from the centre-to-centre offset, and ties favour the horizontal sides.
    /// For example, centres (0, 0) and (10, 4) give dx = 10 ≥ dy = 4, so the result is Right→Left.
    /// Centres (0, 0) and (2, −9) give Bottom→Top.
    /// </summary>
    public static (GluePoint SourceGlue, GluePoint TargetGlue) AutoSides(Box source, Box target)
    {
        var (sx, sy) = source.Center;
        var (tx, ty) = target.Center;
        var dx = tx - sx;
        var dy = ty - sy;

        // Non-finite offsets fall back to the right-to-left default.
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            return (GluePoint.Right, GluePoint.Left);
        }

        if (System.Math.Abs(dx) >= System.Math.Abs(dy))
        {
            return dx >= 0
                ? (GluePoint.Right, GluePoint.Left)
                : (GluePoint.Left, GluePoint.Right);
        }

        return dy >= 0
            ? (GluePoint.Top, GluePoint.Bottom)
            : (GluePoint.Bottom, GluePoint.Top);
    }

    /// <summary>
    /// One shared instance is returned for every non-finite input box.
    /// </summary>
    private static readonly ConnectorPath EmptyPath = new(System.Array.Empty<(double, double)>(), false);

    public static ConnectorPath Route(
        Box source,
        GluePoint sourceGlue,
        Box target,
        GluePoint targetGlue,
        ConnectorRouting routing,
        double gap)
    {
        if (!source.IsFinite || !target.IsFinite)
        {
            return EmptyPath;
        }

        // Auto sides are computed even when both glues are explicit; they are just not used then.
        var (autoSource, autoTarget) = AutoSides(source, target);
        var gs = sourceGlue == GluePoint.Auto ? autoSource : sourceGlue;
        var gt = targetGlue == GluePoint.Auto ? autoTarget : targetGlue;

        // Negative or non-finite gaps become 0, so the endpoints then sit exactly on the glue
        // points.
        var effectiveGap = double.IsFinite(gap) ? System.Math.Max(0, gap) : 0;
        var sourceNormal = GlueOutwardNormal(gs);
        var targetNormal = GlueOutwardNormal(gt);

        var startAnchor = GluePointOf(source, gs);
        var endAnchor = GluePointOf(target, gt);
        var start = (startAnchor.X + sourceNormal.X * effectiveGap, startAnchor.Y + sourceNormal.Y * effectiveGap);
        var ziel = (endAnchor.X + targetNormal.X * effectiveGap, endAnchor.Y + targetNormal.Y * effectiveGap);

        // Only Curved routing sets IsCurve. Unknown routing values draw a straight two-point
        // segment.
        return routing switch
        {
            ConnectorRouting.Orthogonal => new(OrthogonalPoints(start, ziel, sourceNormal, targetNormal, source, target), false),
            ConnectorRouting.Curved => new(CurvePoints(start, ziel, sourceNormal, targetNormal), true),
            _ => new([start, ziel], false),
        };
    }

    private static IReadOnlyList<(double X, double Y)> OrthogonalPoints(
        (double X, double Y) start,
        (double X, double Y) ziel,
        (double X, double Y) startNormal,
        (double X, double Y) zielNormal,
        Box b,
        Box c)
    {
        // The target axis is judged with the boxes swapped, so its zero-normal fallback measures
        // the same separation from the other side.
        var horizontalStart = GlueAxisIsHorizontal(startNormal, b, c);
        var horizontalTarget = GlueAxisIsHorizontal(zielNormal, c, b);

        // Collapse to a single straight segment whenever the anchors already
        // line up on either axis.
        if (System.Math.Abs(start.X - ziel.X) < 1e-9 || System.Math.Abs(start.Y - ziel.Y) < 1e-9)
        {
            return [start, ziel];
        }

        // Both ends leave sideways, giving a Z shape. The vertical jog sits halfway between
        // start.X and ziel.X. For example, (0, 0)→(10, 6) yields (0, 0), (5, 0), (5, 6), (10, 6).
        if (horizontalStart && horizontalTarget)
        {
            var midY = (start.X + ziel.X) / 2;
            return [
                start,
                (midY, start.Y),
                (midY, ziel.Y),
                ziel,
            ];
        }

        // Both ends leave vertically, so the horizontal jog sits halfway between start.Y and
        // ziel.Y.
        if (!horizontalStart && !horizontalTarget)
        {
            var midX = (start.Y + ziel.Y) / 2;
            return [
                start,
                (start.X, midX),
                (ziel.X, midX),
                ziel,
            ];
        }

        // Mixed axes: a single L-bend suffices (start→bend→ziel = 3 points).
        return !horizontalStart
            ? [start, (start.X, ziel.Y), ziel]
            : [start, (ziel.X, start.Y), ziel];
    }

    /// <summary>
    /// A zero normal only comes from unlisted glue values. In that case the wider centre separation
    /// decides, and ties count as horizontal.
    /// </summary>
    private static bool GlueAxisIsHorizontal((double X, double Y) normal, Box b, Box c)
    {
        if (normal.X == 0 && normal.Y == 0)
        {
            // Glue has no outward axis (line/fixed point); fall back to whichever
            // box separation is wider.
            var (bcx, bcy) = b.Center;
            var (ccx, ccy) = c.Center;
            return System.Math.Abs(ccx - bcx) >= System.Math.Abs(ccy - bcy);
        }

        return System.Math.Abs(normal.X) >= System.Math.Abs(normal.Y);
    }

    private static IReadOnlyList<(double X, double Y)> CurvePoints(
        (double X, double Y) start,
        (double X, double Y) ziel,
        (double X, double Y) startNormal,
        (double X, double Y) zielNormal)
    {
        var dx = ziel.X - start.X;
        var dy = ziel.Y - start.Y;
        var length = System.Math.Sqrt((dx * dx) + (dy * dy));
        // Handles reach a third of the chord, but at least 1 unit. For example, start (0, 0), ziel
        // (30, 0) with normals (1, 0) and (−1, 0) gives tangent 10 and handles (10, 0) and (20,
        // 0).
        var tangent = System.Math.Max(1, length / 3);

        double startNx, startNy, zielNx, zielNy;
        if (startNormal.X != 0 || startNormal.Y != 0)
        {
            (startNx, startNy) = startNormal;
        }
        else
        {
            // Without a normal, the start handle points along the chord. The 1e-9 floor avoids
            // dividing by zero; when the endpoints coincide dx and dy are 0, so the handle
            // collapses onto the endpoint.
            startNx = dx / System.Math.Max(length, 1e-9);
            startNy = dy / System.Math.Max(length, 1e-9);
        }

        if (zielNormal.X != 0 || zielNormal.Y != 0)
        {
            (zielNx, zielNy) = zielNormal;
        }
        else
        {
            // The end handle uses the reversed chord, so it leans back toward the start.
            zielNx = -dx / System.Math.Max(length, 1e-9);
            zielNy = -dy / System.Math.Max(length, 1e-9);
        }

        return
        [
            start,
            (start.X + (startNx * tangent), start.Y + (startNy * tangent)),
            (ziel.X + (zielNx * tangent), ziel.Y + (zielNy * tangent)),
            ziel,
        ];
    }

    /// <summary>
    /// X and Y are the corner with the smallest coordinates; W and H extend from there.
    /// </summary>
    public readonly record struct Box(double X, double Y, double W, double H)
    {
        public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(W) && double.IsFinite(H);

        public (double X, double Y) Center => (X + W / 2, Y + H / 2);
    }

    /// <summary>
    /// Returns null for an empty path or any non-finite point. A single point yields a zero-size
    /// box at that point.
    /// </summary>
    public static Box? Bounds(ConnectorPath path)
    {
        if (path.Points.Count == 0)
        {
            return null;
        }

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var (x, y) in path.Points)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                return null;
            }

            minX = System.Math.Min(minX, x);
            minY = System.Math.Min(minY, y);
            maxX = System.Math.Max(maxX, x);
            maxY = System.Math.Max(maxY, y);
        }

        return new Box(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// For curves, the two middle points are handle points rather than points the line passes
    /// through.
    /// </summary>
    public readonly record struct ConnectorPath(IReadOnlyList<(double X, double Y)> Points, bool IsCurve);
}

/*
 * Maps 2D box coordinates through a projective mapping held in three 16-entry arrays, using
 * ProjectHomogeneous to get (x, y, depth) triples that are divided by depth to give screen points.
 * Polygons are projected vertex by vertex and clipped so every kept vertex lies in front of the
 * DepthEpsilon plane, and only then divided. Cubic curves are halved repeatedly in source space,
 * with flatness judged after projection, so pieces that bend more on screen get more points.
 */
namespace AlnoTo.Layout;

/// <summary>Projective mapping defined by three 16-coefficient arrays.</summary>
public sealed partial class BoxProjection
{
    /// <summary>
    /// Near-plane depth: vertices must lie strictly beyond it, and crossing points are placed
    /// exactly on it, so no kept depth is zero or negative.
    /// </summary>
    private const double DepthEpsilon = 1e-6;
    private readonly double[] coefficients;
    private readonly double[] xWeights;
    private readonly double[] heightWeights;

    public double[] M => coefficients;

    public double[] W => xWeights;

    public double[] H => heightWeights;

    public BoxProjection(double[] m, double[] w, double[] h)
    {
        ArgumentNullException.ThrowIfNull(m, nameof(m));
        ArgumentNullException.ThrowIfNull(w, nameof(w));
        ArgumentNullException.ThrowIfNull(h, nameof(h));

        // Only the sizes are checked; the arrays are kept by reference and M, W and H return those
        // same arrays, so writing into them changes later projections.
        if (m.Length != 16 || w.Length != 16 || h.Length != 16)
            throw new ArgumentException("Projective matrix, W, and H must each have 16 coefficients.");

        coefficients = m;
        xWeights = w;
        heightWeights = h;
    }

    /// <summary>Projects a polygon, clipping segments against the eye plane before division.</summary>
    public List<(double X, double Y)>? ProjectClippedPolygon(
        IReadOnlyList<(double X, double Y)> points,
        double width,
        double height)
    {
        ArgumentNullException.ThrowIfNull(points, nameof(points));
        if (points.Count < 3)
            return null;

        List<(double X, double Y, double Depth)> homogeneous = new(points.Count);
        foreach ((double x, double y) in points)
            homogeneous.Add(ProjectHomogeneous(x, y, width, height));

        // Clipping runs on homogeneous points because dividing a vertex with negative depth would
        // flip its sign and fold the polygon across the screen.
        List<(double X, double Y, double Depth)>? clipped = ClipToNearPlane(homogeneous);
        // Null when no vertex lies in front, or when the clipped shape has fewer than three
        // corners and cannot enclose an area.
        if (clipped is null || clipped.Count < 3)
            return null;

        List<(double X, double Y)> projected = new(clipped.Count);
        foreach ((double x, double y, double depth) in clipped)
            projected.Add((x / depth, y / depth));

        return projected;
    }

    /// <summary>
    /// Flattens a cubic Bezier into points, subdividing until the projected curve is within tolerance.
    /// </summary>
    public List<(double X, double Y)> FlattenCubicForProjection(
        (double X, double Y) p0,
        (double X, double Y) c1,
        (double X, double Y) c2,
        (double X, double Y) p3,
        double width,
        double height,
        double tolerance = 0.1,
        int maxDepth = 10)
    {
        // The list never contains p0: each accepted piece appends only its end point, so with
        // maxDepth 10 it holds between 1 and 1024 points and always ends with p3.
        List<(double X, double Y)> flattened = [];
        Flatten(p0, c1, c2, p3, width, height, tolerance, maxDepth, 0, flattened);
        return flattened;
    }

    private void Flatten(
        (double X, double Y) p0,
        (double X, double Y) c1,
        (double X, double Y) c2,
        (double X, double Y) p3,
        double width,
        double height,
        double tolerance,
        int maxDepth,
        int depth,
        List<(double X, double Y)> into)
    {
        (double X, double Y) middle = CubicPoint(p0, c1, c2, p3, 0.5);
        (double mappedX, double mappedY, double mappedDepth) = ProjectHomogeneous(middle.X, middle.Y, width, height);
        (double X, double Y) quarter = CubicPoint(p0, c1, c2, p3, 0.25);
        (double X, double Y) threeQuarter = CubicPoint(p0, c1, c2, p3, 0.75);
        (double q1X, double q1Y, double q1Depth) = ProjectHomogeneous(quarter.X, quarter.Y, width, height);
        (double q3X, double q3Y, double q3Depth) = ProjectHomogeneous(threeQuarter.X, threeQuarter.Y, width, height);
        (double p0X, double p0Y, double p0Depth) = ProjectHomogeneous(p0.X, p0.Y, width, height);
        (double p3X, double p3Y, double p3Depth) = ProjectHomogeneous(p3.X, p3.Y, width, height);

        // A piece whose midpoint or end points project to non-finite values or near-zero depth
        // cannot be measured, so it is accepted as is, like one at maxDepth.
        bool finite = double.IsFinite(mappedX) && double.IsFinite(mappedY) && Math.Abs(mappedDepth) > 1e-9
                      && double.IsFinite(p0X) && double.IsFinite(p0Y) && Math.Abs(p0Depth) > 1e-9
                      && double.IsFinite(p3X) && double.IsFinite(p3Y) && Math.Abs(p3Depth) > 1e-9;
        if (depth >= maxDepth || !finite)
        {
            into.Add(p3);
            return;
        }

        // Tolerance is measured in projected units, as the largest distance from the projected curve
        // points at t = 0.25, 0.5 and 0.75 to the projected chord. A quarter point that cannot be
        // projected makes the piece split, so its halves test it as their midpoint.
        double mid = PointLineDistance(
            mappedX / mappedDepth,
            mappedY / mappedDepth,
            p0X / p0Depth,
            p0Y / p0Depth,
            p3X / p3Depth,
            p3Y / p3Depth);
        bool quartersFinite = double.IsFinite(q1X) && double.IsFinite(q1Y) && Math.Abs(q1Depth) > 1e-9
                              && double.IsFinite(q3X) && double.IsFinite(q3Y) && Math.Abs(q3Depth) > 1e-9;
        mid = !quartersFinite ? double.PositiveInfinity : Math.Max(mid, Math.Max(
            PointLineDistance(q1X / q1Depth, q1Y / q1Depth, p0X / p0Depth, p0Y / p0Depth, p3X / p3Depth, p3Y / p3Depth),
            PointLineDistance(q3X / q3Depth, q3Y / q3Depth, p0X / p0Depth, p0Y / p0Depth, p3X / p3Depth, p3Y / p3Depth)));
        if (mid <= tolerance)
        {
            into.Add(p3);
            return;
        }

        (double X, double Y) q01 = Midpoint(p0, c1);
        (double X, double Y) q12 = Midpoint(c1, c2);
        (double X, double Y) q23 = Midpoint(c2, p3);
        (double X, double Y) q012 = Midpoint(q01, q12);
        (double X, double Y) q123 = Midpoint(q12, q23);
        (double X, double Y) split = Midpoint(q012, q123);

        Flatten(p0, q01, q012, split, width, height, tolerance, maxDepth, depth + 1, into);
        Flatten(split, q123, q23, p3, width, height, tolerance, maxDepth, depth + 1, into);
    }

    /// <summary>
    /// Bernstein form of a cubic; at t = 0.5 the weights of p0, c1, c2 and p3 are 1/8, 3/8, 3/8 and
    /// 1/8.
    /// </summary>
    private static (double X, double Y) CubicPoint(
        (double X, double Y) p0,
        (double X, double Y) c1,
        (double X, double Y) c2,
        (double X, double Y) p3,
        double t)
    {
        double omt = 1.0 - t;
        double x = omt * omt * omt * p0.X + 3.0 * omt * omt * t * c1.X + 3.0 * omt * t * t * c2.X + t * t * t * p3.X;
        double y = omt * omt * omt * p0.Y + 3.0 * omt * omt * t * c1.Y + 3.0 * omt * t * t * c2.Y + t * t * t * p3.Y;
        return (x, y);
    }

    private static (double X, double Y) Midpoint((double X, double Y) a, (double X, double Y) b) =>
        ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    /// <summary>
    /// Distance to the segment a-b, not the infinite line, because the parameter is clamped to [0,
    /// 1]: for (3, 1) and segment (0, 0)-(2, 0), t = 1.5 clamps to 1, giving sqrt(2).
    /// </summary>
    private static double PointLineDistance(double x, double y, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lengthSquared = dx * dx + dy * dy;
        // A chord shorter than 1e-6 is treated as a single point, which avoids dividing by a
        // near-zero length.
        if (lengthSquared < 1e-12)
            return Math.Sqrt((x - ax) * (x - ax) + (y - ay) * (y - ay));

        double t = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / lengthSquared, 0.0, 1.0);
        double px = ax + t * dx;
        double py = ay + t * dy;
        return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }

    /// <summary>
    /// Clips a closed polygon against depth &gt; DepthEpsilon, walking each edge from the previous
    /// vertex to the current one; the first vertex's previous wraps to the last.
    /// </summary>
    private static List<(double X, double Y, double Depth)>? ClipToNearPlane(
        List<(double X, double Y, double Depth)> polygon)
    {
        List<(double X, double Y, double Depth)> clipped = [];
        int count = polygon.Count;
        for (int i = 0; i < count; i++)
        {
            var current = polygon[i];
            var previous = polygon[(i + count - 1) % count];
            bool currentInside = current.Depth > DepthEpsilon;
            bool previousInside = previous.Depth > DepthEpsilon;

            // An edge crossing the plane gains the point where depth equals DepthEpsilon, found by
            // linear interpolation; for depths -1 then 1, t = (1e-6 + 1) / 2, just past the
            // middle.
            if (currentInside != previousInside)
            {
                double t = (DepthEpsilon - previous.Depth) / (current.Depth - previous.Depth);
                clipped.Add((
                    previous.X + t * (current.X - previous.X),
                    previous.Y + t * (current.Y - previous.Y),
                    DepthEpsilon));
            }

            // Inside vertices are added after any crossing point on their incoming edge, which
            // keeps the output in the input's winding order.
            if (currentInside)
                clipped.Add(current);
        }

        // Null signals that the whole polygon lies at or behind the plane.
        return clipped.Count == 0 ? null : clipped;
    }
}

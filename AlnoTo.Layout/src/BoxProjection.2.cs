using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Eine Projektion von Punkten in die Bildebene, beschrieben durch drei Felder
/// mit je 16 Werten (<see cref="M"/>, <see cref="W"/>, <see cref="H"/>).
/// </summary>
public sealed partial class BoxProjection
{
    /// <summary>
    /// A vertex counts as in front only with W above this value. Crossings are placed exactly at
    /// it, so every clipped W is at least 1e-6 and the later divide by W stays finite.
    /// </summary>
    private const double NearEpsilon = 1e-6;

    /// <summary>Projektionsmatrix mit 16 Werten.</summary>
    public double[] M { get; }

    /// <summary>Feld W mit 16 Werten.</summary>
    public double[] W { get; }

    /// <summary>Feld H mit 16 Werten.</summary>
    public double[] H { get; }

    /// <param name="m">Projektionsmatrix, 16 Werte.</param>
    /// <param name="w">Feld W, 16 Werte.</param>
    /// <param name="h">Feld H, 16 Werte.</param>
    public BoxProjection(double[] m, double[] w, double[] h)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(h);

        // The arrays are kept by reference, so later changes by the caller change this projection.
        if (m.Length != 16 || w.Length != 16 || h.Length != 16)
        {
            throw new ArgumentException("Jedes Feld muss genau 16 Werte tragen (4x4-Matrix).");
        }

        M = m;
        W = w;
        H = h;
    }

    /// <summary>
    /// Projiziert ein Polygon in Bildkoordinaten. Punkte hinter der Nahebene werden
    /// durch Schnittpunkte auf den Kanten ersetzt.
    ///
    /// Bei weniger als drei Punkten (vor oder nach dem Abschneiden) wird <see langword="null"/> zurückgegeben.
    /// </summary>
    public List<(double X, double Y)>? ProjectClippedPolygon(
        IReadOnlyList<(double X, double Y)> points,
        double width,
        double height)
    {
        ArgumentNullException.ThrowIfNull(points);

        if (points.Count < 3)
        {
            return null;
        }

        var homogeneous = new List<(double X, double Y, double W)>(points.Count);
        foreach (var (pointX, pointY) in points)
        {
            homogeneous.Add(ProjectHomogeneous(pointX, pointY, width, height));
        }

        // Clipping can add a vertex, so a triangle with one vertex behind becomes a quadrilateral.
        // A ring lying wholly behind yields null.
        var clipped = ClipNearPlane(homogeneous);
        if (clipped is null || clipped.Count < 3)
        {
            return null;
        }

        var projected = new List<(double X, double Y)>(clipped.Count);
        foreach (var (pointX, pointY, pointW) in clipped)
        {
            projected.Add((pointX / pointW, pointY / pointW));
        }

        return projected;
    }

    // Flatten a cubic (p0, c1, c2, p3) into line-segment end points via
    // subdivision. Flatness is measured in PROJECTED IMAGE coordinates: the
    // projected curve midpoint is compared against the projected chord.
    // Toleranz in Bildeinheiten; die Tiefengrenze beendet die Rekursion.
    public List<(double X, double Y)> FlattenCubicForProjection(
        (double X, double Y) p0,
        (double X, double Y) c1,
        (double X, double Y) c2,
        (double X, double Y) p3,
        double width,
        double height,
        double tolerance = 0.1d,
        int maxDepth = 10)
    {
        // p0 is never added. The list holds only segment end points in source coordinates and ends
        // with p3, so the caller supplies the start point.
        var result = new List<(double X, double Y)>();
        FlattenCubicRecursive(p0, c1, c2, p3, width, height, tolerance, maxDepth, 0, result);

        return result;
    }

    private void FlattenCubicRecursive(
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
        var mid = CubicAt(p0, c1, c2, p3, 0.5d);

        var projectedMid = ProjectHomogeneous(mid.X, mid.Y, width, height);
        var projectedP0 = ProjectHomogeneous(p0.X, p0.Y, width, height);
        var projectedP3 = ProjectHomogeneous(p3.X, p3.Y, width, height);

        // If any of the three points projects to a non-finite value or has W near zero, the chord
        // end is emitted without further splitting.
        var minimumDepthReached =
            double.IsFinite(projectedMid.X) &&
            double.IsFinite(projectedMid.Y) &&
            Math.Abs(projectedMid.W) > 1e-9d &&
            double.IsFinite(projectedP0.X) &&
            double.IsFinite(projectedP0.Y) &&
            Math.Abs(projectedP0.W) > 1e-9d &&
            double.IsFinite(projectedP3.X) &&
            double.IsFinite(projectedP3.Y) &&
            Math.Abs(projectedP3.W) > 1e-9d;

        // The depth cap bounds the output to 2^maxDepth points, which is 1024 with the defaults.
        if (depth >= maxDepth || !minimumDepthReached)
        {
            into.Add(p3);
            return;
        }

        var chordMidX = projectedP0.X / projectedP0.W;
        var chordMidY = projectedP0.Y / projectedP0.W;
        var chordEndX = projectedP3.X / projectedP3.W;
        var chordEndY = projectedP3.Y / projectedP3.W;
        var projectedMidX = projectedMid.X / projectedMid.W;
        var projectedMidY = projectedMid.Y / projectedMid.W;

        var distance = DistancePointToSegment(projectedMidX, projectedMidY, chordMidX, chordMidY, chordEndX, chordEndY);
        if (distance <= tolerance)
        {
            into.Add(p3);
            return;
        }

        // This is a de Casteljau split at t = 0.5, so split equals mid. Recursing left before
        // right keeps the points in curve order.
        var m01 = Mid(p0, c1);
        var m12 = Mid(c1, c2);
        var m23 = Mid(c2, p3);
        var leftC2 = Mid(m01, m12);
        var rightC1 = Mid(m12, m23);
        var split = Mid(leftC2, rightC1);
        FlattenCubicRecursive(p0, m01, leftC2, split, width, height, tolerance, maxDepth, depth + 1, into);
        FlattenCubicRecursive(split, rightC1, m23, p3, width, height, tolerance, maxDepth, depth + 1, into);
    }

    private static (double X, double Y) CubicAt((double X, double Y) p0, (double X, double Y) c1, (double X, double Y) c2, (double X, double Y) p3, double t)
    {
        var u = 1d - t;
        var x = u * u * u * p0.X + 3d * u * u * t * c1.X + 3d * u * t * t * c2.X + t * t * t * p3.X;
        var y = u * u * u * p0.Y + 3d * u * u * t * c1.Y + 3d * u * t * t * c2.Y + t * t * t * p3.Y;

        return (x, y);
    }

    private static (double X, double Y) Mid((double X, double Y) a, (double X, double Y) b)
        => ((a.X + b.X) / 2d, (a.Y + b.Y) / 2d);

    // Distance from point P to the SEGMENT (A, B) — clamped projection, not
    // distance to the infinite line, so a point past either end of the chord
    // contributes only the distance to that nearest end.
    private static double DistancePointToSegment(
        double px, double py,
        double ax, double ay,
        double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lenSq = dx * dx + dy * dy;
        // A chord shorter than 1e-6 is treated as the point A.
        if (lenSq < 1e-12d)
        {
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
        }

        // Example: A = (0, 0), B = (2, 0), P = (3, 1) gives t = 1.5, clamped to 1, so the distance
        // is √2 ≈ 1.414 rather than 1.
        var t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lenSq, 0d, 1d);
        var fx = ax + t * dx;
        var fy = ay + t * dy;
        return Math.Sqrt((px - fx) * (px - fx) + (py - fy) * (py - fy));
    }

    // Clips a single polygon ring against the near plane W > epsilon.
    // Vertices behind the plane are replaced by crossings on the edges that leave or enter it.
    private static List<(double X, double Y, double W)>? ClipNearPlane(List<(double X, double Y, double W)> polygon)
    {
        var count = polygon.Count;
        var result = new List<(double X, double Y, double W)>();
        for (var i = 0; i < count; i++)
        {
            var current = polygon[i];
            var previous = polygon[(i + count - 1) % count];

            var currentIn = current.W > NearEpsilon;
            var previousIn = previous.W > NearEpsilon;

            if (currentIn != previousIn)
            {
                // previousIn and currentIn differ, so the two W values lie on opposite sides of
                // NearEpsilon and the divisor is never zero. Example: previous W = -1 and current
                // W = 1 give crossing ≈ 0.5.
                var crossing = (NearEpsilon - previous.W) / (current.W - previous.W);
                result.Add((
                    previous.X + crossing * (current.X - previous.X),
                    previous.Y + crossing * (current.Y - previous.Y),
                    NearEpsilon));
            }

            if (currentIn)
            {
                result.Add(current);
            }
        }

        return result.Count == 0 ? null : result;
    }
}

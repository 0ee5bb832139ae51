using System;
using System.Collections.Generic;
using System.Numerics;

namespace AlnoTo.Fonts;

/// <summary>A vector outline of a glyph: a list of contours along with the glyph's advance width.</summary>
public sealed class GlyphPath
{
    /// <summary>
    /// Caps the recursion in AppendCubicAsQuadratics. At depth 8 one cubic has been split into at
    /// most 2^8 = 256 quadratics, and each is emitted even if it is still over tolerance.
    /// </summary>
    private const int maxSubdivisionDepth = 8;

    /// <summary>
    /// Contours hands out this same list, so whatever callers add or remove changes this outline
    /// directly.
    /// </summary>
    private readonly List<GlyphContour> contours = new();
    private int advanceWidth;

    /// <summary>A glyph path with no contours and a zero advance width.</summary>
    public GlyphPath()
    {
    }

    /// <summary>The contours of the outline, each a start point plus a run of segments.</summary>
    public List<GlyphContour> Contours => contours;

    /// <summary>The glyph's horizontal advance width, in font design units.</summary>
    public int AdvanceWidth { get => advanceWidth; set => advanceWidth = value; }

    /// <summary>Gets a value indicating whether the glyph has no outline at all.</summary>
    public bool IsEmpty => Contours.Count == 0 || Contours.TrueForAll(static c => c.Segments.Count == 0);

    /// <summary>Returns a copy of this outline with every segment expressed as cubic Bézier.</summary>
    /// <remarks>Endpoints and any already-cubic segments are carried over unchanged; each quadratic becomes an exact cubic of the same shape.</remarks>
    public GlyphPath ToCubic()
    {
        var result = new GlyphPath { AdvanceWidth = AdvanceWidth };

        foreach (GlyphContour contour in Contours)
        {
            var copy = new GlyphContour(contour.Start);
            GlyphPoint cursor = contour.Start;

            // A segment stores only its control points and end. Its start is the previous
            // segment's End, or Start for the first segment, so the cursor has to follow the
            // original endpoints.
            foreach (GlyphSegment segment in contour.Segments)
            {
                // Line segments pass through unchanged, as cubics do.
                copy.Segments.Add(segment.Kind == GlyphSegmentKind.Quadratic
                    ? QuadraticToCubic(cursor, segment.Control1, segment.End)
                    : segment);
                cursor = segment.End;
            }

            result.Contours.Add(copy);
        }

        return result;
    }

    /// <summary>Returns a copy of this outline with every segment expressed as quadratic Bézier.</summary>
    /// <param name="tolerance">The maximum distance, in the same units as the outline, between a cubic segment and its quadratic approximation before that segment is subdivided further; must be greater than zero.</param>
    /// <remarks>
    /// Cubic segments are approximated by recursive de Casteljau subdivision until
    /// the quadratic fit's maximum error drops below <paramref name="tolerance"/>.
    /// This is necessarily lossy — a cubic and its quadratic approximation are not
    /// the same curve — so prefer <see cref="ToCubic"/> when nothing downstream
    /// requires quadratic segments.
    /// </remarks>
    public GlyphPath ToQuadratic(double tolerance = 0.5)
    {
        // Written as a negated comparison so that NaN is rejected too; "tolerance <= 0" would let
        // NaN through.
        if (!(tolerance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be greater than zero.");
        }

        var result = new GlyphPath { AdvanceWidth = AdvanceWidth };

        foreach (GlyphContour contour in Contours)
        {
            var copy = new GlyphContour(contour.Start);
            GlyphPoint cursor = contour.Start;

            foreach (GlyphSegment segment in contour.Segments)
            {
                if (segment.Kind == GlyphSegmentKind.Cubic)
                {
                    AppendCubicAsQuadratics(cursor, segment.Control1, segment.Control2, segment.End, tolerance, 0, copy.Segments);
                }
                else
                {
                    copy.Segments.Add(segment);
                }

                cursor = segment.End;
            }

            result.Contours.Add(copy);
        }

        return result;
    }

    /// <summary>Returns a copy of this outline with every point mapped through an affine transformation.</summary>
    /// <remarks>
    /// The transform is given as the six coefficients of a 2-D affine matrix,
    /// mirroring FontForge's <c>SplineChar</c> transform convention:
    /// <code>
    /// | a  c  0 |   | x |   | dx |
    /// | b  d  0 | * | y | + | dy |
    /// | 0  0  1 |   | 1 |
    /// </code>
    /// </remarks>
    public GlyphPath Transform(double a, double b, double c, double d, double dx, double dy)
    {
        var result = new GlyphPath { AdvanceWidth = AdvanceWidth };

        // Local function capturing the transformation...
        GlyphPoint Map(GlyphPoint point) => new((a * point.X) + (c * point.Y) + dx, (b * point.X) + (d * point.Y) + dy);

        foreach (GlyphContour contour in Contours)
        {
            var copy = new GlyphContour(Map(contour.Start));

            foreach (GlyphSegment segment in contour.Segments)
            {
                // All three points are mapped whatever the kind, so unused control points on lines
                // and quadratics are carried through transformed. A transform with ad - bc < 0
                // mirrors the outline, which reverses its winding and flips the sign of
                // SignedArea.
                copy.Segments.Add(new GlyphSegment(segment.Kind, Map(segment.Control1), Map(segment.Control2), Map(segment.End)));
            }

            result.Contours.Add(copy);
        }

        return result;
    }

    /// <summary>Returns the outline's bounding box as <c>(minX, minY, maxX, maxY)</c>, counting only on-curve endpoints and Bézier control points.</summary>
    /// <remarks>
    /// Returns the all-zero tuple when the outline has no points at all (an empty or
    /// default-constructed <see cref="GlyphPath"/>).
    /// </remarks>
    public (double MinX, double MinY, double MaxX, double MaxY) Bounds()
    {
        // These sentinels only survive when no point is included. The any flag turns that case
        // into the all-zero tuple.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;

        // Local function capturing minX, minY, maxX, maxY...
        void Include(GlyphPoint point)
        {
            any = true;
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        foreach (GlyphContour contour in Contours)
        {
            // A contour with no segments is skipped, so its lone start point never widens the
            // bounds.
            if (contour.Segments.Count == 0)
            {
                continue;
            }

            Include(contour.Start);

            foreach (GlyphSegment segment in contour.Segments)
            {
                // Lines contribute only End, quadratics add Control1, and cubics add both
                // controls. Control points bound the curve, but they can lie outside the curve's
                // own extent, so the box may be looser than the drawn shape.
                if (segment.Kind != GlyphSegmentKind.Line)
                {
                    Include(segment.Control1);
                }

                if (segment.Kind == GlyphSegmentKind.Cubic)
                {
                    Include(segment.Control2);
                }

                Include(segment.End);
            }
        }

        return any ? (minX, minY, maxX, maxY) : (0, 0, 0, 0);
    }

    /// <summary>Returns the signed area enclosed by the outline, in square font design units.</summary>
    /// <returns>
    /// Positive when the outline is wound counter-clockwise, negative when wound
    /// clockwise. Each segment contributes the line integral of
    /// <c>(1/2)(x dy - y dx)</c> along its path: the polygon shoelace for
    /// <see cref="GlyphSegmentKind.Line"/> segments, exact by Gauss-Legendre for
    /// <see cref="GlyphSegmentKind.Quadratic"/> and
    /// <see cref="GlyphSegmentKind.Cubic"/>. An implicit straight-line closing
    /// segment from end back to start is added for any open contour.
    /// </returns>
    public double SignedArea()
    {
        // Standard 3-point Gauss–Legendre nodes and weights on [0, 1].
        ReadOnlySpan<double> gaussNodes =
        [
            0.5 - Math.Sqrt(0.6 / 4.0),
            0.5,
            0.5 + Math.Sqrt(0.6 / 4.0)
        ];

        // The weights sum to 1. Three nodes integrate polynomials up to degree 5 exactly, and x·y'
        // - y·x' for a cubic is degree 5, so no error comes from the quadrature.
        ReadOnlySpan<double> gaussWeights =
        [
            5.0 / 18.0,
            4.0 / 9.0,
            5.0 / 18.0
        ];

        double total = 0;

        foreach (GlyphContour contour in Contours)
        {
            if (contour.Segments.Count == 0)
            {
                continue;
            }

            GlyphPoint cursor = contour.Start;

            foreach (GlyphSegment segment in contour.Segments)
            {
                total += SegmentArea(cursor, segment, gaussNodes, gaussWeights);
                cursor = segment.End;
            }

            // Closes the contour back to Start. If the last End already equals Start, this term is
            // x·y - x·y = 0.
            total += SegmentArea(cursor, GlyphSegment.Line(contour.Start), gaussNodes, gaussWeights);
        }

        // Each term is twice the area, so the halving is done once here. Example: the square
        // (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, which yields an area of 1.
        return total / 2;
    }

    /// <summary>Returns the area contribution of one segment starting at <paramref name="p0"/>.</summary>
    private static double SegmentArea(GlyphPoint p0, GlyphSegment seg, ReadOnlySpan<double> nodes, ReadOnlySpan<double> weights)
    {
        if (seg.Kind == GlyphSegmentKind.Line)
        {
            // Exact polygon shoelace term: x dy - y dx.
            return (p0.X * seg.End.Y) - (seg.End.X * p0.Y);
        }

        // Promote quadratics to cubic-equivalents so the Gauss-Legendre kernel
        // below can use a single uniform formulation. Cubics are already in
        // that form.
        GlyphSegment cubic = seg.Kind == GlyphSegmentKind.Quadratic
            ? QuadraticToCubic(p0, seg.Control1, seg.End)
            : seg;

        GlyphPoint p1 = cubic.Control1, p2 = cubic.Control2, p3 = cubic.End;
        double sum = 0;

        for (int i = 0; i < nodes.Length; i++)
        {
            double t = nodes[i];
            double u = 1 - t;

            double bx = (u * u * u * p0.X) + (3 * u * u * t * p1.X) + (3 * u * t * t * p2.X) + (t * t * t * p3.X);
            double by = (u * u * u * p0.Y) + (3 * u * u * t * p1.Y) + (3 * u * t * t * p2.Y) + (t * t * t * p3.Y);
            double dxdt = 3 * ((u * u * (p1.X - p0.X)) + (2 * u * t * (p2.X - p1.X)) + (t * t * (p3.X - p2.X)));
            double dydt = 3 * ((u * u * (p1.Y - p0.Y)) + (2 * u * t * (p2.Y - p1.Y)) + (t * t * (p3.Y - p2.Y)));

            sum += weights[i] * ((bx * dydt) - (by * dxdt));
        }

        return sum;
    }

    /// <summary>
    /// Exact degree elevation: each cubic control lies 2/3 of the way from an endpoint toward the
    /// quadratic control. Example: (0,0),(3,3),(6,0) gives controls (2,2) and (4,2).
    /// </summary>
    private static GlyphSegment QuadraticToCubic(GlyphPoint p0, GlyphPoint p1, GlyphPoint p2)
    {
        return GlyphSegment.Cubic(
            new GlyphPoint(p0.X + (2.0 / 3.0 * (p1.X - p0.X)), p0.Y + (2.0 / 3.0 * (p1.Y - p0.Y))),
            new GlyphPoint(p2.X + (2.0 / 3.0 * (p1.X - p2.X)), p2.Y + (2.0 / 3.0 * (p1.Y - p2.Y))),
            p2);
    }

    private static void AppendCubicAsQuadratics(GlyphPoint p0, GlyphPoint p1, GlyphPoint p2, GlyphPoint p3, double tolerance, int depth, List<GlyphSegment> output)
    {
        // Average of the two quadratic control points implied by the cubic's end tangents.
        GlyphPoint control = QuadraticControlFor(p0, p1, p2, p3);

        // A segment is emitted once its fit is within tolerance or the depth cap is reached. Its
        // end is always the sub-cubic's p3, so the pieces join without gaps.
        if (depth >= maxSubdivisionDepth || QuadraticCubicError(p0, p1, p2, p3, control) <= tolerance)
        {
            output.Add(GlyphSegment.Quadratic(control, p3));
            return;
        }

        // De Casteljau split at t = 0.5. q0123 is the point on the curve and is shared as the end
        // of the first half and the start of the second.
        GlyphPoint q01 = HalfwayPoint(p0, p1);
        GlyphPoint q12 = HalfwayPoint(p1, p2);
        GlyphPoint q23 = HalfwayPoint(p2, p3);
        GlyphPoint q012 = HalfwayPoint(q01, q12);
        GlyphPoint q123 = HalfwayPoint(q12, q23);
        GlyphPoint q0123 = HalfwayPoint(q012, q123);

        AppendCubicAsQuadratics(p0, q01, q012, q0123, tolerance, depth + 1, output);
        AppendCubicAsQuadratics(q0123, q123, q23, p3, tolerance, depth + 1, output);
    }

    private static GlyphPoint QuadraticControlFor(GlyphPoint p0, GlyphPoint p1, GlyphPoint p2, GlyphPoint p3)
    {
        // Multiplying by 1.5 undoes the 2/3 elevation. For a cubic that is an exact elevated
        // quadratic, both tangent extensions land on the same control and the error is zero.
        double cx = p0.X + 1.5 * (p1.X - p0.X);
        double cy = p0.Y + 1.5 * (p1.Y - p0.Y);
        double dx = p3.X + 1.5 * (p2.X - p3.X);
        double dy = p3.Y + 1.5 * (p2.Y - p3.Y);

        return new GlyphPoint((cx + dx) / 2, (cy + dy) / 2);
    }

    private static double QuadraticCubicError(GlyphPoint p0, GlyphPoint p1, GlyphPoint p2, GlyphPoint p3, GlyphPoint q)
    {
        // Each cubic control point's distance from the matching control point of
        // the quadratic raised to cubic form bounds the approximation error.
        double e1x = p1.X - (p0.X + (2.0 / 3.0 * (q.X - p0.X)));
        double e1y = p1.Y - (p0.Y + (2.0 / 3.0 * (q.Y - p0.Y)));
        double e2x = p2.X - (p3.X + (2.0 / 3.0 * (q.X - p3.X)));
        double e2y = p2.Y - (p3.Y + (2.0 / 3.0 * (q.Y - p3.Y)));

        // Example: control offsets of 2 and 1 give an error of 2 × 0.75 = 1.5.
        return Math.Max(Math.Sqrt((e1x * e1x) + (e1y * e1y)), Math.Sqrt((e2x * e2x) + (e2y * e2y))) * 0.75;
    }

    private static GlyphPoint HalfwayPoint(GlyphPoint first, GlyphPoint second) =>
            new((first.X + second.X) / 2, (first.Y + second.Y) / 2);
}

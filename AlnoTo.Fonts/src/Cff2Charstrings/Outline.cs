/*
 * Models one line, quadratic or cubic Bézier segment as an immutable value and answers geometric
 * questions about it: points, derivatives, splitting, trimming, reversal, bounds, flatness,
 * extrema and the closest point to a given point. All degrees share four point slots, and unused
 * control slots repeat the end point, so methods that read every slot work for any degree. Trim is
 * built on Split. ProjectPoint combines PointAt with both derivatives for Newton refinement.
 * Extrema feeds derivative coefficients through the root helpers, which keep only roots strictly
 * inside the curve.
 */
using System;
using System.Collections.Generic;
using Cff2Charstrings;
using AlnoTo.Fonts;

namespace Cff2Charstrings
{
    /// <summary>
    /// A single line, quadratic or cubic Bézier segment.
    /// </summary>
    internal readonly struct BezierCurve
    {
        /// <summary>
        /// Slot invariant set by the constructor: for a line, control1, control2 and end all hold
        /// the end point; for a quadratic, control2 equals end.
        /// </summary>
        private readonly int degree;
        private readonly GlyphPoint start;
        private readonly GlyphPoint control1;
        private readonly GlyphPoint control2;
        private readonly GlyphPoint end;

        /// <summary>
        /// The end point is read from the slot matching the degree: control1 for a line, control2
        /// for a quadratic, end for a cubic. For example, new BezierCurve(2, a, b, c, x) ends at c
        /// and ignores x, which is why quadratic callers here pass the end twice.
        /// </summary>
        public BezierCurve(int degree, GlyphPoint start, GlyphPoint control1, GlyphPoint control2, GlyphPoint end)
        {
            this.degree = degree;
            this.start = start;
            this.control1 = control1;
            this.control2 = degree >= 2 ? control2 : control1;
            this.end = degree == 3 ? end : degree == 2 ? control2 : control1;
        }

        /// <summary>
        /// 1 = line, 2 = quadratic, 3 = cubic.
        /// </summary>
        public int Degree => degree;

        public GlyphPoint StartPoint => start;

        public GlyphPoint Control1Point => control1;

        public GlyphPoint Control2Point => control2;

        public GlyphPoint EndPoint => end;

        public GlyphPoint LastPoint => EndPoint;

        /// <summary>
        /// Filling every slot with the end point keeps the line slot invariant.
        /// </summary>
        public static BezierCurve CreateLine(GlyphPoint start, GlyphPoint end) => new BezierCurve(1, start, end, end, end);

        /// <summary>
        /// Evaluates the Bernstein form for the degree; e.g. a line from (0,0) to (10,0) at t =
        /// 0.25 gives (2.5, 0).
        /// </summary>
        public GlyphPoint PointAt(double t)
        {
            double omt = 1.0 - t;
            switch (Degree)
            {
                case 1:
                    return new GlyphPoint(omt * StartPoint.X + t * EndPoint.X, omt * StartPoint.Y + t * EndPoint.Y);
                case 2:
                    return new GlyphPoint(omt * omt * StartPoint.X + 2.0 * omt * t * Control1Point.X + t * t * EndPoint.X, omt * omt * StartPoint.Y + 2.0 * omt * t * Control1Point.Y + t * t * EndPoint.Y);
                default:
                    return new GlyphPoint(omt * omt * omt * StartPoint.X + 3.0 * omt * omt * t * Control1Point.X + 3.0 * omt * t * t * Control2Point.X + t * t * t * EndPoint.X, omt * omt * omt * StartPoint.Y + 3.0 * omt * omt * t * Control1Point.Y + 3.0 * omt * t * t * Control2Point.Y + t * t * t * EndPoint.Y);
            }
        }

        /// <summary>
        /// First derivative with respect to <paramref name="t"/>, not normalized.
        /// </summary>
        /// <param name="t">Curve parameter, usually 0..1.</param>
        public GlyphPoint DerivativeAt(double t)
        {
            double omt = 1.0 - t;
            switch (Degree)
            {
                case 1:
                    // A line's derivative is the constant chord vector, whatever t is.
                    return new GlyphPoint(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y);
                case 2:
                    return new GlyphPoint(2.0 * (omt * (Control1Point.X - StartPoint.X) + t * (EndPoint.X - Control1Point.X)), 2.0 * (omt * (Control1Point.Y - StartPoint.Y) + t * (EndPoint.Y - Control1Point.Y)));
                default:
                    return new GlyphPoint(3.0 * (omt * omt * (Control1Point.X - StartPoint.X) + 2.0 * omt * t * (Control2Point.X - Control1Point.X) + t * t * (EndPoint.X - Control2Point.X)), 3.0 * (omt * omt * (Control1Point.Y - StartPoint.Y) + 2.0 * omt * t * (Control2Point.Y - Control1Point.Y) + t * t * (EndPoint.Y - Control2Point.Y)));
            }
        }

        /// <summary>
        /// Second derivative with respect to <paramref name="t"/>.
        /// </summary>
        /// <param name="t">Curve parameter, usually 0..1.</param>
        /// <returns>(0;0) for a line.</returns>
        public GlyphPoint SecondDerivativeAt(double t)
        {
            switch (Degree)
            {
                case 1:
                    return new GlyphPoint(0.0, 0.0);
                case 2:
                    return new GlyphPoint(2.0 * (EndPoint.X - 2.0 * Control1Point.X + StartPoint.X), 2.0 * (EndPoint.Y - 2.0 * Control1Point.Y + StartPoint.Y));
                default:
                    // For a cubic the second derivative blends the two control-polygon second
                    // differences linearly in t; for a quadratic it is constant.
                    double num = 1.0 - t;
                    return new GlyphPoint(6.0 * (num * (Control2Point.X - 2.0 * Control1Point.X + StartPoint.X) + t * (EndPoint.X - 2.0 * Control2Point.X + Control1Point.X)), 6.0 * (num * (Control2Point.Y - 2.0 * Control1Point.Y + StartPoint.Y) + t * (EndPoint.Y - 2.0 * Control2Point.Y + Control1Point.Y)));
            }
        }

        /// <summary>
        /// Splits this curve at <paramref name="t"/> (De Casteljau) into a part covering 0..t and one covering t..1.
        /// </summary>
        /// <param name="t">Curve parameter at which to split, usually 0..1.</param>
        /// <returns>The two parts, in the same direction as this curve.</returns>
        public (BezierCurve Left, BezierCurve Right) Split(double t)
        {
            int order = Degree;
            switch (order)
            {
                case 1:
                    GlyphPoint split = PointAt(t);
                    return (CreateLine(StartPoint, split), CreateLine(split, EndPoint));
                case 2:
                    GlyphPoint left = Lerp(StartPoint, Control1Point, t);
                    GlyphPoint right = Lerp(Control1Point, EndPoint, t);
                    GlyphPoint split2 = Lerp(left, right, t);
                    // The quadratic constructor reads the end from the third slot, so split2 and
                    // EndPoint appear twice.
                    return (new BezierCurve(2, StartPoint, left, split2, split2), new BezierCurve(2, split2, right, EndPoint, EndPoint));
                default:
                    // Three levels of interpolation; the left part takes the first point of each
                    // level and the right part takes the last, meeting at split3.
                    GlyphPoint left2 = Lerp(StartPoint, Control1Point, t);
                    GlyphPoint mid = Lerp(Control1Point, Control2Point, t);
                    GlyphPoint right2 = Lerp(Control2Point, EndPoint, t);
                    GlyphPoint leftMid = Lerp(left2, mid, t);
                    GlyphPoint rightMid = Lerp(mid, right2, t);
                    GlyphPoint split3 = Lerp(leftMid, rightMid, t);
                    return (new BezierCurve(3, StartPoint, left2, leftMid, split3), new BezierCurve(3, split3, rightMid, right2, EndPoint));
            }
        }

        /// <summary>
        /// Cuts at tEnd first, then rescales tStart into the left piece's own parameter. For
        /// example, tStart 0.25 and tEnd 0.5 split at 0.5, then split that half at 0.25 / 0.5 =
        /// 0.5, leaving the original 0.25..0.5 range.
        /// </summary>
        public BezierCurve Trim(double tStart, double tEnd)
        {
            if (tStart <= 0.0 && tEnd >= 1.0)
                return this;
            BezierCurve orig = tEnd >= 1.0 ? this : Split(tEnd).Left;
            if (tStart <= 0.0)
                return orig;
            return orig.Split(tStart / tEnd).Right;
        }

        public BezierCurve Reverse()
        {
            int order = Degree;
            switch (order)
            {
                case 1:
                    return CreateLine(EndPoint, StartPoint);
                case 2:
                    // Swaps the ends; the single quadratic control stays, and StartPoint is passed
                    // twice to satisfy the quadratic slot rule.
                    return new BezierCurve(2, EndPoint, Control1Point, StartPoint, StartPoint);
                default:
                    return new BezierCurve(3, EndPoint, Control2Point, Control1Point, StartPoint);
            }
        }

        /// <summary>
        /// Keeps the control points and replaces only the ends, so the shape near the ends bends to
        /// reach the new points.
        /// </summary>
        public BezierCurve WithEndpoints(GlyphPoint newStart, GlyphPoint newEnd)
        {
            int order = Degree;
            switch (order)
            {
                case 1:
                    return CreateLine(newStart, newEnd);
                case 2:
                    return new BezierCurve(2, newStart, Control1Point, newEnd, newEnd);
                default:
                    return new BezierCurve(3, newStart, Control1Point, Control2Point, newEnd);
            }
        }

        /// <summary>
        /// Box of the control points, not of the curve itself. By the convex hull property it
        /// contains the curve, but it can be larger; repeated slots in lines and quadratics do not
        /// change it.
        /// </summary>
        public (double MinX, double MinY, double MaxX, double MaxY) BoundingBox()
        {
            double minX = Math.Min(Math.Min(StartPoint.X, Control1Point.X), Math.Min(Control2Point.X, EndPoint.X));
            double minY = Math.Min(Math.Min(StartPoint.Y, Control1Point.Y), Math.Min(Control2Point.Y, EndPoint.Y));
            double maxX = Math.Max(Math.Max(StartPoint.X, Control1Point.X), Math.Max(Control2Point.X, EndPoint.X));
            double maxY = Math.Max(Math.Max(StartPoint.Y, Control1Point.Y), Math.Max(Control2Point.Y, EndPoint.Y));
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Flat means every control point lies within tolerance of the start–end segment, as
        /// measured by DistanceFromChord.
        /// </summary>
        public bool IsFlatWithin(double tolerance)
        {
            if (Degree == 1)
                return true;
            return DistanceFromChord(Control1Point) <= tolerance && (Degree == 2 || DistanceFromChord(Control2Point) <= tolerance);
        }

        public double Extent()
        {
            var bounds = BoundingBox();
            return Math.Max(bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY);
        }

        /// <summary>
        /// Returns the parameters where dx/dt or dy/dt is zero, strictly inside the curve and
        /// sorted ascending. Lines give an empty list, and an x root and a y root at the same t
        /// both appear.
        /// </summary>
        public List<double> Extrema()
        {
            List<double> results = new List<double>();
            if (Degree == 2)
            {
                AddLinearRoot(Control1Point.X - StartPoint.X, EndPoint.X - Control1Point.X, results);
                AddLinearRoot(Control1Point.Y - StartPoint.Y, EndPoint.Y - Control1Point.Y, results);
            }
            else if (Degree == 3)
            {
                // The cubic derivative divided by 3 is a quadratic in t over the control
                // differences. For example, x values 0, 10, 10, 0 give differences 10, 0, −10 and
                // one root at 0.5.
                AddQuadraticRoots(Control1Point.X - StartPoint.X, Control2Point.X - Control1Point.X, EndPoint.X - Control2Point.X, results);
                AddQuadraticRoots(Control1Point.Y - StartPoint.Y, Control2Point.Y - Control1Point.Y, EndPoint.Y - Control2Point.Y, results);
            }
            results.Sort();
            return results;
        }

        public (double Distance, double t) ProjectPoint(GlyphPoint point)
        {
            if (Degree == 1)
            {
                double dx = EndPoint.X - StartPoint.X, dy = EndPoint.Y - StartPoint.Y;
                double len2 = dx * dx + dy * dy;
                // Clamped orthogonal projection onto the segment; a zero-length line uses t = 0.
                // For example, segment (0,0)–(10,0) and point (4,3) give t = 0.4 and distance 3,
                // while point (−5,2) clamps to t = 0 with distance √29.
                double t = len2 > 0 ? Math.Clamp((((point.X - StartPoint.X) * dx + (point.Y - StartPoint.Y) * dy) / len2), 0, 1) : 0;
                return (Distance(PointAt(t), point), t);
            }
            // Samples 17 evenly spaced parameters to choose a starting point near the global
            // minimum before local refinement.
            const int Coarse = 16;
            double bestT = 0, bestSq = double.MaxValue;
            for (int i = 0; i <= Coarse; i++)
            {
                double t = i / (double)Coarse;
                double sq = DistanceSquared(PointAt(t), point);
                if (sq < bestSq) { bestSq = sq; bestT = t; }
            }
            double refined = bestT;
            // Newton iteration on f(t) = (B(t) − P) · B′(t), which is zero at a closest point; f′
            // adds |B′|² to (B − P) · B″. Steps are clamped to 0..1.
            for (int iter = 0; iter < 12; iter++)
            {
                GlyphPoint pos = PointAt(refined), d1 = DerivativeAt(refined), d2 = SecondDerivativeAt(refined);
                double f = (pos.X - point.X) * d1.X + (pos.Y - point.Y) * d1.Y;
                double fp = d1.X * d1.X + d1.Y * d1.Y + (pos.X - point.X) * d2.X + (pos.Y - point.Y) * d2.Y;
                // Written as a negated comparison so a NaN derivative also stops the iteration.
                if (!(Math.Abs(fp) > 1e-300))
                    break;
                double next = Math.Clamp(refined - f / fp, 0, 1);
                if (Math.Abs(next - refined) < 1e-15)
                {
                    refined = next;
                    break;
                }
                refined = next;
            }
            double refinedSq = DistanceSquared(PointAt(refined), point);
            // The refined parameter replaces the sampled one only if it is closer, so Newton
            // divergence cannot worsen the result.
            if (refinedSq < bestSq) { bestSq = refinedSq; bestT = refined; }
            return (Math.Sqrt(bestSq), bestT);
        }

        public static double Distance(GlyphPoint p, GlyphPoint q) => Math.Sqrt(DistanceSquared(p, q));

        private static double DistanceSquared(GlyphPoint p, GlyphPoint q)
        {
            double num = p.X - q.X;
            double num2 = p.Y - q.Y;
            return num * num + num2 * num2;
        }

        /// <summary>
        /// Distance from the point to the start–end segment. Projections outside the segment use
        /// the nearer end, and a degenerate chord uses the start. For example, chord (0,0)–(10,0)
        /// and point (5,2) give u = 0.5 and distance |0·5 − 2·10| / 10 = 2.
        /// </summary>
        private double DistanceFromChord(GlyphPoint point)
        {
            double dx = EndPoint.X - StartPoint.X, dy = EndPoint.Y - StartPoint.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-300)
                return Distance(point, StartPoint);
            double u = ((point.X - StartPoint.X) * dx + (point.Y - StartPoint.Y) * dy) / (len * len);
            if (u < 0)
                return Distance(point, StartPoint);
            if (u > 1)
                return Distance(point, EndPoint);
            return Math.Abs((point.X - StartPoint.X) * dy - (point.Y - StartPoint.Y) * dx) / len;
        }

        private static GlyphPoint Lerp(GlyphPoint p, GlyphPoint q, double t) => new GlyphPoint(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);

        /// <summary>
        /// A quadratic's derivative along one axis is proportional to (1 − t)·d0 + t·d1, which is
        /// zero at d0 / (d0 − d1). For example, x values 0, 10, 0 give 10 / 20 = 0.5. Equal
        /// differences mean a constant derivative with no isolated root.
        /// </summary>
        private static void AddLinearRoot(double d0, double d1, List<double> roots)
        {
            double num = d0 - d1;
            if (num == 0.0)
                return;
            AddInteriorRoot(d0 / num, roots);
        }

        private static void AddQuadraticRoots(double d0, double d1, double d2, List<double> roots)
        {
            // Coefficients of d0(1 − t)² + 2d1·t(1 − t) + d2·t² expanded into powers of t; scale
            // makes the degeneracy test relative to the input magnitude.
            double a = d0 - 2.0 * d1 + d2, b = 2.0 * (d1 - d0), c = d0;
            double scale = Math.Max(Math.Abs(d0), Math.Max(Math.Abs(d1), Math.Abs(d2)));
            if (scale == 0.0) return;
            // A nearly zero leading coefficient is treated as linear to avoid dividing by a tiny
            // a.
            if (Math.Abs(a) <= 1e-12 * scale) { if (b != 0) AddInteriorRoot(-c / b, roots); return; }
            double disc = b * b - 4.0 * a * c;
            if (disc < 0)
                return;
            double sqrtDisc = Math.Sqrt(disc);
            // Stable quadratic formula: q never subtracts nearly equal values, and the second root
            // comes from c / q instead of the cancelling branch. When b = 0 the sign is taken as
            // positive.
            double q = -0.5 * (b + Math.Sign(b == 0 ? 1 : b) * sqrtDisc);
            AddInteriorRoot(q / a, roots);
            if (q != 0) AddInteriorRoot(c / q, roots);
        }

        private static void AddInteriorRoot(double t, List<double> roots)
        {
            // Rejects roots within 1e-9 of either end and non-finite values, so endpoint extrema
            // and degenerate divisions are not reported.
            if (t > 1e-9 && t < 1 - 1e-9 && double.IsFinite(t))
                roots.Add(t);
        }
    }
}

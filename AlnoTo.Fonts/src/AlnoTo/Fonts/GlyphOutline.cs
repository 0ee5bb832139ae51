namespace AlnoTo.Fonts;

/// <summary> A 2-D point in em units with a <c>Y</c>-up convention. </summary>
public readonly record struct GlyphPoint(double X, double Y);

/// <summary> One drawing instruction relative to the current point. </summary>
/// <param name="Kind"><c>line</c>, <c>quadratic</c> or <c>cubic</c>.</param>
/// <param name="Control1"> First control point.</param>
/// <param name="Control2">Second control point (used by cubic).</param>
/// <param name="End">Segment end point.</param>
public sealed record GlyphSegment(
	GlyphSegmentKind Kind,
	GlyphPoint Control1,
	GlyphPoint Control2,
	GlyphPoint End)
{
	/// <summary>Creates a line segment to <paramref name="end"/>.</summary>
	public static GlyphSegment Line(GlyphPoint end) =>
		new(GlyphSegmentKind.Line, end, end, end);

	/// <summary>Creates a quadratic segment with one control point.</summary>
	public static GlyphSegment Quadratic(GlyphPoint control, GlyphPoint end) =>
		new(GlyphSegmentKind.Quadratic, control, control, end);

	/// <summary>Creates a cubic segment with two control points.</summary>
	public static GlyphSegment Cubic(GlyphPoint control1, GlyphPoint control2, GlyphPoint end) =>
		new(GlyphSegmentKind.Cubic, control1, control2, end);
}

/// <summary>One closed contour: start point plus segments.</summary>
public sealed class GlyphContour
{
	/// <summary>Creates a contour starting at <paramref name="start"/>.</summary>
	public GlyphContour(GlyphPoint start) => Start = start;

	/// <summary>Start point of the contour.</summary>
	public GlyphPoint Start { get; set; }

	/// <summary>Segments in drawing order. Closing is implicit.</summary>
	public List<GlyphSegment> Segments { get; } = new();
}

/// <summary>A glyph outline: contours plus metrics.</summary>
public sealed class GlyphPath
{
	/// <summary>Advance width of the glyph.</summary>
	public int AdvanceWidth { get; set; }

	/// <summary>Contours of the glyph.</summary>
	public List<GlyphContour> Contours { get; } = new();

	/// <summary>True when no glyph ink was recorded (contours without segments).</summary>
	public bool IsEmpty => Contours.Count == 0 || Contours.TrueForAll(c => c.Segments.Count == 0);

	/// <summary>Converts all quadratic segments to cubic (degree elevation).</summary>
	public GlyphPath ToCubic()
	{
		var path = new GlyphPath { AdvanceWidth = AdvanceWidth };
		foreach (var contour in Contours)
		{
			var clone = new GlyphContour(contour.Start);
			// Tracks the previous end point, because elevating a quadratic needs its start point
			// and segments store only where they end.
			var prev = contour.Start;
			foreach (var seg in contour.Segments)
			{
				// Line and cubic segments are added as the same instance rather than rebuilt.
				clone.Segments.Add(seg.Kind == GlyphSegmentKind.Quadratic
					? Elevate(prev, seg.Control1, seg.End)
					: seg);
				prev = seg.End;
			}
			path.Contours.Add(clone);
		}
		return path;
	}

	/// <summary>
	/// Lowers all cubic segments to quadratics within <paramref name="tolerance"/>
	/// em units. Recursive midpoint subdivision with a closed-form
	/// single-quadratic guess per piece (depth-capped as a safety net).
	/// </summary>
	/// <param name="tolerance">Max control deviation in em units (default 0.5).</param>
	public GlyphPath ToQuadratic(double tolerance = 0.5)
	{
		// The negated test also rejects NaN, which would fail every error comparison and always
		// subdivide to the depth cap.
		if (!(tolerance > 0)) throw new ArgumentOutOfRangeException(nameof(tolerance), "Die Fehlerschranke muss groesser als 0 sein.");

		var path = new GlyphPath { AdvanceWidth = AdvanceWidth };
		foreach (var contour in Contours)
		{
			var clone = new GlyphContour(contour.Start);
			var prev = contour.Start;
			foreach (var seg in contour.Segments)
			{
				if (seg.Kind == GlyphSegmentKind.Cubic)
				{
					// One cubic can expand into up to 2^MaxSubdivision = 256 quadratics, appended
					// in drawing order.
					Lower(prev, seg.Control1, seg.Control2, seg.End, tolerance, 0, clone.Segments);
				}
				else
				{
					clone.Segments.Add(seg);
				}
				// Advances to the original cubic's end, which equals the last emitted piece's end,
				// so the next segment still starts where this one left off.
				prev = seg.End;
			}
			path.Contours.Add(clone);
		}
		return path;
	}

	/// <summary>
	/// Affine transform: <c>x' = a*x + c*y + dx</c>, <c>y' = b*x + d*y + dy</c>.
	/// Transforms survive quadratic/cubic segments unchanged because affine maps
	/// commute with Bezier evaluation.
	/// </summary>
	public GlyphPath Transform(double a, double b, double c, double d, double dx, double dy)
	{
		// Signed area scales by the determinant a*d - b*c. For example, scaling by 2 gives 4 times
		// the area, and a mirror with a = -1 negates it.
		GlyphPoint T(GlyphPoint p) =>
			new(a * p.X + c * p.Y + dx, b * p.X + d * p.Y + dy);

		var path = new GlyphPath { AdvanceWidth = AdvanceWidth };
		foreach (var contour in Contours)
		{
			// Line segments carry End in both control slots, so transforming all three points
			// keeps them equal.
			var clone = new GlyphContour(T(contour.Start));
			foreach (var seg in contour.Segments)
			{
				clone.Segments.Add(new GlyphSegment(
					seg.Kind, T(seg.Control1), T(seg.Control2), T(seg.End)));
			}
			path.Contours.Add(clone);
		}
		return path;
	}

	/// <summary>
	/// Axis-aligned bounds of all points. Quadratic control points bound a
	/// quadratic and cubic control points bound a cubic, so including every
	/// point is a conservative bounding box. Returns a zero box for an empty path.
	/// </summary>
	public (double MinX, double MinY, double MaxX, double MaxY) Bounds()
	{
		// These sentinels are never returned, because the flag falls back to a zero box when
		// nothing was added.
		var minX = double.MaxValue; var minY = double.MaxValue;
		var maxX = double.MinValue; var maxY = double.MinValue;
		var any = false;

		void Add(GlyphPoint p)
		{
			any = true;
			minX = Math.Min(minX, p.X);
			minY = Math.Min(minY, p.Y);
			maxX = Math.Max(maxX, p.X);
			maxY = Math.Max(maxY, p.Y);
		}

		foreach (var contour in Contours)
		{
			// Skips contours without segments so their lone start point does not widen the box.
			if (contour.Segments.Count == 0) continue;
			Add(contour.Start);
			foreach (var s in contour.Segments)
			{
				// Only Control1 counts for a quadratic. Control2 is read only for cubics, so a
				// stray second control on a quadratic is ignored.
				if (s.Kind != GlyphSegmentKind.Line) Add(s.Control1);
				if (s.Kind == GlyphSegmentKind.Cubic) Add(s.Control2);
				Add(s.End);
			}
		}
		return any ? (minX, minY, maxX, maxY) : (0, 0, 0, 0);
	}

	/// <summary>
	/// Caps the recursion at depth 8, which means at most 256 pieces per cubic even when the
	/// tolerance is never met.
	/// </summary>
	private const int MaxSubdivision = 8;

	/// <summary>
	/// Shoelace signed area under the boundary integral. Positive for
	/// counter-clockwise closed contours in a <c>Y</c>-up space. Exact for
	/// lines; curves by 3-point Gauss-Legendre.
	/// </summary>
	public double SignedArea()
	{
		// 3-point Gauss-Legendre on [0,1].
		Span<double> t = stackalloc double[3]
		{
			0.5 - Math.Sqrt(0.15),
			0.5,
			0.5 + Math.Sqrt(0.15)
		};
		// The weights sum to 1 over [0,1]. Three nodes integrate polynomials up to degree 5
		// exactly.
		ReadOnlySpan<double> w = new[] { 5.0 / 18, 4.0 / 9, 5.0 / 18 };

		double area = 0;
		foreach (var contour in Contours)
		{
			// Contours without segments contribute nothing, including no closing segment.
			if (contour.Segments.Count == 0) continue;
			var p0 = contour.Start;
			foreach (var seg in contour.Segments)
			{
				area += SegmentArea(p0, seg, t, w);
				p0 = seg.End;
			}
			// Implicit closing segment back to the contour start.
			area += SegmentArea(p0, GlyphSegment.Line(contour.Start), t, w);
		}
		// Each segment term is twice its area contribution, so halving gives the area. A unit
		// square drawn counter-clockwise gives +1.
		return area / 2.0;
	}

	/// <summary>Integrand x*y' - y*x' of one segment, Gauss-integrated.</summary>
	private static double SegmentArea(
		GlyphPoint p0,
		GlyphSegment seg,
		ReadOnlySpan<double> stellen,
		ReadOnlySpan<double> gewichte)
	{
		// A straight edge integrates in closed form as x0*y1 - x1*y0.
		if (seg.Kind == GlyphSegmentKind.Line)
			return p0.X * seg.End.Y - seg.End.X * p0.Y;

		// Quadratics are elevated so one cubic formula covers both curve kinds. The integrand x*y'
		// - y*x' is then degree 5, so the Gauss sum is exact.
		var s = seg.Kind == GlyphSegmentKind.Quadratic
			? Elevate(p0, seg.Control1, seg.End)
			: seg;
		var c1 = s.Control1;
		var c2 = s.Control2;
		var p3 = s.End;
		var p1 = c1;
		var p2 = c2;

		double sum = 0;
		for (var i = 0; i < stellen.Length; i++)
		{
			var t = stellen[i];
			var m = 1 - t;

			// B(t) from the cubic Bernstein basis.
			var bx = m * m * m * p0.X +
					 3 * m * m * t * p1.X +
					 3 * m * t * t * p2.X +
					 t * t * t * p3.X;
			var by = m * m * m * p0.Y +
					 3 * m * m * t * p1.Y +
					 3 * m * t * t * p2.Y +
					 t * t * t * p3.Y;

			// B'(t) from the cubic derivative Bernstein basis.
			var dx = 3 * (m * m * (p1.X - p0.X) + 2 * m * t * (p2.X - p1.X) + t * t * (p3.X - p2.X));
			var dy = 3 * (m * m * (p1.Y - p0.Y) + 2 * m * t * (p2.Y - p1.Y) + t * t * (p3.Y - p2.Y));

			sum += gewichte[i] * (bx * dy - by * dx);
		}
		return sum;
	}

	/// <summary>Elevates a quadratic segment to an equivalent cubic one.</summary>
	private static GlyphSegment Elevate(GlyphPoint p0, GlyphPoint ctrl, GlyphPoint p1)
	{
		// A cubic with the same curve as the quadratic (p0, ctrl, p1): the two
		// middle control points lie two thirds of the way from the endpoints
		// towards the quadratic control point.
		const double two_thirds = 2.0 / 3.0;
		// Elevating p0 = (0,0), ctrl = (3,3), p1 = (6,0) gives c1 = (2,2) and c2 = (4,2).
		var c1 = new GlyphPoint(
			p0.X + two_thirds * (ctrl.X - p0.X),
			p0.Y + two_thirds * (ctrl.Y - p0.Y));
		var c2 = new GlyphPoint(
			p1.X + two_thirds * (ctrl.X - p1.X),
			p1.Y + two_thirds * (ctrl.Y - p1.Y));
		return GlyphSegment.Cubic(c1, c2, p1);
	}

	/// <summary>
	/// Recursive midpoint subdivision. Emits a quadratic when the single-
	/// quadratic error is within tolerance, depth exhausted, or both.
	/// </summary>
	private static void Lower(
		GlyphPoint p0,
		GlyphPoint c1,
		GlyphPoint c2,
		GlyphPoint p3,
		double tolerance,
		int depth,
		List<GlyphSegment> into)
	{
		var control = BestQuadraticControl(p0, c1, c2, p3);
		// Once the depth reaches the cap, the guess is emitted whatever its error, so the result
		// can exceed the tolerance.
		if (depth >= MaxSubdivision ||
			 QuadraticError(p0, c1, c2, p3, control) <= tolerance)
		{
			into.Add(GlyphSegment.Quadratic(control, p3));
			return;
		}

		// De-Casteljau subdivision at t = 0.5. The two halves share p0123 as
		// their common endpoint.
		var p01 = Mid(p0, c1);
		var p12 = Mid(c1, c2);
		var p23 = Mid(c2, p3);
		var p012 = Mid(p01, p12);
		var p123 = Mid(p12, p23);
		var p0123 = Mid(p012, p123);

		// The first half must be emitted before the second to keep segment order along the
		// contour.
		Lower(p0, p01, p012, p0123, tolerance, depth + 1, into);
		Lower(p0123, p123, p23, p3, tolerance, depth + 1, into);
	}

	/// <summary>
	/// Quadratic control <c>q</c> for the cubic <c>p0..p3</c>: the average of
	/// the two tangent extrapolations from either end.
	/// </summary>
	private static GlyphPoint BestQuadraticControl(
		GlyphPoint p0,
		GlyphPoint c1,
		GlyphPoint c2,
		GlyphPoint p3)
	{
		// The resulting quadratic meets the cubic at t=0.5: its control point
		// is 2*h(0.5) - 0.5*(p0+p3) where h is the cubic.
		var midX = (p0.X + 1.5 * (c1.X - p0.X) + p3.X + 1.5 * (c2.X - p3.X)) / 2.0;
		var midY = (p0.Y + 1.5 * (c1.Y - p0.Y) + p3.Y + 1.5 * (c2.Y - p3.Y)) / 2.0;
		return new GlyphPoint(midX, midY);
	}

	/// <summary>
	/// Deviation estimate of the single quadratic: the distance of the
	/// cubic's two middle control points from the corresponding middle points
	/// of that quadratic's degree elevation, taken as the max of both and
	/// scaled by 3/4.
	/// </summary>
	private static double QuadraticError(
		GlyphPoint p0,
		GlyphPoint c1,
		GlyphPoint c2,
		GlyphPoint p3,
		GlyphPoint ctrl)
	{
		// Middle control points of the degree-elevated quadratic.
		var m1x = p0.X + 2.0 / 3.0 * (ctrl.X - p0.X);
		var m1y = p0.Y + 2.0 / 3.0 * (ctrl.Y - p0.Y);
		var m2x = p3.X + 2.0 / 3.0 * (ctrl.X - p3.X);
		var m2y = p3.Y + 2.0 / 3.0 * (ctrl.Y - p3.Y);

		var e1 = Math.Sqrt((c1.X - m1x) * (c1.X - m1x) + (c1.Y - m1y) * (c1.Y - m1y));
		var e2 = Math.Sqrt((c2.X - m2x) * (c2.X - m2x) + (c2.Y - m2y) * (c2.Y - m2y));
		// Only the worse of the two middle-point distances decides whether to subdivide.
		return Math.Max(e1, e2) * 0.75;
	}

	private static GlyphPoint Mid(GlyphPoint a, GlyphPoint b) =>
		new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
}

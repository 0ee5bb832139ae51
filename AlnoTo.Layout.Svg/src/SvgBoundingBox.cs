using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>Computes the smallest axis-aligned box around a drawn shape.</summary>
/// <remarks>A rectangle yields its own box. For outlines built from segments, every point
/// reached by a move or line is included; for a curve segment the start and end points are
/// included as well as the curve points at the parameters in (0, 1) where the curve has an
/// extremum in x or in y.</remarks>
public static class SvgBoundingBox
{
	/// <summary>Computes the bounds of <paramref name="shape"/> as an
	/// [<c>x</c>, <c>y</c>, <c>breite</c>, <c>hoehe</c>] box in the shape's local coordinates.</summary>
	/// <remarks>Non-finite points are skipped. Close segments do not add points.</remarks>
	/// <param name="shape">Drawn shape whose <see cref="SvgShape.Rectangle"/> or
	/// <see cref="SvgShape.Segments"/> are measured.</param>
	/// <returns>The box, or <see langword="null"/> when the shape contributes no finite point.</returns>
	public static (double X, double Y, double Breite, double Hoehe)? Of(SvgShape shape)
	{
		if (shape.Rectangle is { } rect)
		{
			return rect;
		}
		// Infinite start values let the first included point set all four bounds. If no point is
		// included, the width stays non-finite and null is returned.
		var minX = double.PositiveInfinity;
		var minY = double.PositiveInfinity;
		var maxX = double.NegativeInfinity;
		var maxY = double.NegativeInfinity;
		var currentX = 0.0;
		var currentY = 0.0;
		foreach (var segment in shape.Segments)
		{
			switch (segment.Kind)
			{
				case SvgSegmentKind.MoveTo:
				case SvgSegmentKind.LineTo:
					Include(segment.X, segment.Y);
					currentX = segment.X;
					currentY = segment.Y;
					break;
				case SvgSegmentKind.CurveTo:
					// The start is included as well, which covers a curve that begins at the
					// origin with no preceding move.
					Include(currentX, currentY);
					Include(segment.X, segment.Y);
					IncludeCurveExtrema(Include, currentX, currentY, segment);
					currentX = segment.X;
					currentY = segment.Y;
					break;
				case SvgSegmentKind.Close:
					break;
			}
		}
		var width = maxX - minX;
		var height = maxY - minY;
		if (!double.IsFinite(width) || !double.IsFinite(height))
		{
			return null;
		}
		return (minX, minY, width, height);
		// Non-finite points are dropped because a single NaN would make every later Math.Min and
		// Math.Max result NaN.
		void Include(double px, double py)
		{
			if (!double.IsFinite(px) || !double.IsFinite(py))
			{
				return;
			}
			minX = Math.Min(minX, px);
			minY = Math.Min(minY, py);
			maxX = Math.Max(maxX, px);
			maxY = Math.Max(maxY, py);
		}
	}
	private static void IncludeCurveExtrema(Action<double, double> include, double currentX, double currentY, SvgPathSegment segment)
	{
		foreach (var t in ExtremaParameters(currentX, segment.X1, segment.X2, segment.X))
		{
			include(BezierPoint(currentX, segment.X1, segment.X2, segment.X, t), BezierPoint(currentY, segment.Y1, segment.Y2, segment.Y, t));
		}
		foreach (var t in ExtremaParameters(currentY, segment.Y1, segment.Y2, segment.Y))
		{
			include(BezierPoint(currentX, segment.X1, segment.X2, segment.X, t), BezierPoint(currentY, segment.Y1, segment.Y2, segment.Y, t));
		}
	}
	private static IEnumerable<double> ExtremaParameters(double start, double controlA, double controlB, double end)
	{
		// These are the coefficients of the curve's derivative divided by three, s·t² + b·t + a.
		// For example, start 0, controls 1 and 1 and end 0 give s = 0, b = -2 and a = 1, so t =
		// 0.5 and the extreme coordinate is 0.75.
		var s = -start + (3.0 * controlA) - (3.0 * controlB) + end;
		var b = (2.0 * start) - (4.0 * controlA) + (2.0 * controlB);
		var a = controlA - start;
		// A near-zero leading coefficient leaves a linear equation. If b vanishes too, there is no
		// single extremum.
		if (Math.Abs(s) < 1e-12)
		{
			if (Math.Abs(b) >= 1e-12)
			{
				var t = -a / b;
				if (t > 0 && t < 1)
				{
					yield return t;
				}
			}
			yield break;
		}
		var discriminant = (b * b) - (4.0 * s * a);
		// With no real root the coordinate is monotonic. Overflow shows up as a non-finite
		// discriminant.
		if (discriminant < 0 || !double.IsFinite(discriminant))
		{
			yield break;
		}
		var root = Math.Sqrt(discriminant);
		foreach (var t in new[] { (-b + root) / (2.0 * s), (-b - root) / (2.0 * s) })
		{
			// Only interior parameters count, because the endpoints are already included.
			if (t > 0 && t < 1)
			{
				yield return t;
			}
		}
	}
	private static double BezierPoint(double start, double control1, double control2, double end, double t)
	{
		var u = 1.0 - t;
		return (u * u * u * start) + (3.0 * u * u * t * control1) + (3.0 * u * t * t * control2) + (t * t * t * end);
	}
}

namespace AlnoTo.Layout;

/// <summary>
/// Pure coordinate-space miter offsetting for one open polyline or one closed
/// polygon ring, over plain <c>(double X, double Y)</c> tuples.
/// </summary>
public static class PathOffset
{
	/// <summary>
	/// Miter cap, as a multiple of distance, used once dot is 0.25 or less.
	/// </summary>
	private const double MaxMiterScale = 4.0;

	/// <summary>
	/// Offsets a polyline or ring by <paramref name="distance"/> along its
	/// miter normals. Open polylines get no end caps. For closed rings the
	/// signed area of the ring picks the direction of the normals.
	/// </summary>
	public static IReadOnlyList<(double X, double Y)> Offset(IReadOnlyList<(double X, double Y)> points, bool closed, double distance)
	{
		var normalised = Normalise(points, closed);
		// Fewer than two points, or a zero or non-finite distance, returns the cleaned points
		// unshifted.
		if (normalised.Count < 2 || !double.IsFinite(distance) || distance == 0)
			return normalised;

		// Open lines keep sign 1. For rings the shoelace sum picks the sign, so a given distance
		// offsets the same side whatever the winding.
		var polygonSign = 1.0;
		if (closed && normalised.Count >= 3)
		{
			var signedArea = 0.0;
			for (var i = 0; i < normalised.Count; i++)
			{
				var a = normalised[i];
				var b = normalised[(i + 1) % normalised.Count];
				signedArea += a.X * b.Y - b.X * a.Y;
			}
			polygonSign = signedArea >= 0 ? 1.0 : -1.0;
		}

		var count = normalised.Count;
		var result = new (double X, double Y)[count];
		for (var i = 0; i < count; i++)
		{
			(double X, double Y)? prevNormal = closed || i > 0
				? Normal(normalised[(i - 1 + count) % count], normalised[i], polygonSign)
				: null;
			(double X, double Y)? nextNormal = closed || i < count - 1
				? Normal(normalised[i], normalised[(i + 1) % count], polygonSign)
				: null;
			// An open end has one edge, so its normal is used twice and the end moves straight off
			// that edge.
			var sourceNormal = prevNormal ?? nextNormal!.Value;
			var neighbourNormal = nextNormal ?? prevNormal!.Value;
			var nx = sourceNormal.X + neighbourNormal.X;
			var ny = sourceNormal.Y + neighbourNormal.Y;
			var length = Math.Sqrt(nx * nx + ny * ny);
			// At a full reversal the normals cancel, so the point moves along the first normal
			// alone.
			if (length < 1e-9)
			{
				result[i] = (normalised[i].X + sourceNormal.X * distance,
					normalised[i].Y + sourceNormal.Y * distance);
				continue;
			}

			nx /= length;
			ny /= length;
			var dot = nx * sourceNormal.X + ny * sourceNormal.Y;
			// dot is the cosine between the bisector and the edge normal, and 1/dot keeps both
			// offset edges at distance. A right angle gives dot 0.707 and scale about 1.414.
			var scale = dot > 0.25 ? 1.0 / dot : MaxMiterScale;
			result[i] = (normalised[i].X + nx * scale * distance,
				normalised[i].Y + ny * scale * distance);
		}
		return result;
	}

	private static List<(double X, double Y)> Normalise(IReadOnlyList<(double X, double Y)> points, bool closed)
	{
		var normalised = new List<(double X, double Y)>(points.Count);
		foreach (var point in points)
		{
			if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) continue;
			if (normalised.Count == 0 ||
				Math.Abs(normalised[^1].X - point.X) > 1e-9 ||
				Math.Abs(normalised[^1].Y - point.Y) > 1e-9)
				normalised.Add(point);
		}
		if (closed && normalised.Count > 2 &&
			Math.Abs(normalised[0].X - normalised[^1].X) < 1e-9 &&
			Math.Abs(normalised[0].Y - normalised[^1].Y) < 1e-9)
			normalised.RemoveAt(normalised.Count - 1);
		return normalised;
	}

	private static (double X, double Y) Normal((double X, double Y) a, (double X, double Y) b, double sign)
	{
		var dx = b.X - a.X;
		var dy = b.Y - a.Y;
		var length = Math.Sqrt(dx * dx + dy * dy);
		// With sign 1, the edge (0,0)-(1,0) gets normal (0,-1).
		return length <= 0 ? (0, 0) : (sign * dy / length, sign * -dx / length);
	}
}

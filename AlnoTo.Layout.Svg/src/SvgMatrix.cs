using System.Runtime.CompilerServices;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Columns in SVG's <c>(a b c d e f)</c> order:
/// <c>x' = M11*x + M21*y + OffsetX</c>, <c>y' = M12*x + M22*y + OffsetY</c>.
/// </summary>
public readonly record struct SvgMatrix(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
{
	/// <summary>The matrix applying no transformation at all.</summary>
	public static SvgMatrix Identity { get; } = new(1, 0, 0, 1, 0, 0);

	/// <summary>A translation by <paramref name="tx"/> and <paramref name="ty"/>.</summary>
	public static SvgMatrix Translate(double tx, double ty) => new(1, 0, 0, 1, tx, ty);

	/// <summary>A scaling by <paramref name="sx"/> and <paramref name="sy"/>.</summary>
	public static SvgMatrix Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

	/// <summary>A clockwise rotation by <paramref name="degrees"/> about the origin.</summary>
	public static SvgMatrix Rotate(double degrees)
	{
		// Degrees become radians before the trig calls, so Rotate(90) uses π/2.
		var radians = degrees * Math.PI / 180;
		var cos = Math.Cos(radians);
		var sin = Math.Sin(radians);
		// In SVG's (a b c d e f) order this is (cos, sin, -sin, cos). Rotate(90) maps (1, 0) to
		// about (0, 1), because cos(π/2) is about 6e-17 rather than exactly 0.
		return new(cos, sin, -sin, cos, 0, 0);
	}

	/// <summary>A horizontal shear by <paramref name="degrees"/>.</summary>
	public static SvgMatrix SkewX(double degrees) =>
		new(1, 0, Math.Tan(degrees * Math.PI / 180), 1, 0, 0);

	/// <summary>A vertical shear by <paramref name="degrees"/>.</summary>
	public static SvgMatrix SkewY(double degrees) =>
		new(1, Math.Tan(degrees * Math.PI / 180), 0, 1, 0, 0);

	/// <summary>Scales x horizontally.</summary>
	public double M11 { get; init; } = M11;

	/// <summary>Shears y by x.</summary>
	public double M12 { get; init; } = M12;

	/// <summary>Shears x by y.</summary>
	public double M21 { get; init; } = M21;

	/// <summary>Scales y vertically.</summary>
	public double M22 { get; init; } = M22;

	/// <summary>Shifts x.</summary>
	public double OffsetX { get; init; } = OffsetX;

	/// <summary>Shifts y.</summary>
	public double OffsetY { get; init; } = OffsetY;

	/// <summary>The components under SVG's names <c>a</c> to <c>f</c>: M11, M12, M21, M22, OffsetX, OffsetY.</summary>
	public double A => M11;
	public double B => M12;
	public double C => M21;
	public double D => M22;
	public double E => OffsetX;
	public double F => OffsetY;

	/// <summary>
	/// Returns the product of this matrix and <paramref name="inner"/>:
	/// <paramref name="inner"/> is applied first, then this matrix.
	/// </summary>
	public SvgMatrix Concat(in SvgMatrix inner) => new(
		M11: (M11 * inner.M11) + (M21 * inner.M12),
		M12: (M12 * inner.M11) + (M22 * inner.M12),
		M21: (M11 * inner.M21) + (M21 * inner.M22),
		M22: (M12 * inner.M21) + (M22 * inner.M22),
		OffsetX: (M11 * inner.OffsetX) + (M21 * inner.OffsetY) + OffsetX,
		OffsetY: (M12 * inner.OffsetX) + (M22 * inner.OffsetY) + OffsetY);

	/// <summary>Transforms the point <c>(<paramref name="x"/>, <paramref name="y"/>)</c>.</summary>
	public (double X, double Y) Apply(double x, double y) => (
		(M11 * x) + (M21 * y) + OffsetX,
		(M12 * x) + (M22 * y) + OffsetY);

	/// <summary>True when every component is a real number — no NaN or infinity.</summary>
	public bool IsFinite =>
		double.IsFinite(M11) && double.IsFinite(M12) && double.IsFinite(M21) && double.IsFinite(M22)
			&& double.IsFinite(OffsetX) && double.IsFinite(OffsetY);

	/// <summary>
	/// Computes the inverse matrix. Returns <c>false</c> (with
	/// <see cref="Identity"/> as the result) when the determinant is
	/// non-finite or near zero, and <c>false</c> when the inverse is not
	/// finite.
	/// </summary>
	public bool TryInvert(out SvgMatrix inverse)
	{
		// Only the 2×2 linear part decides whether the matrix can be inverted. The offsets play no
		// part in it.
		var det = (M11 * M22) - (M12 * M21);
		// The 1e-12 limit is absolute, not relative to scale. Scale(1e-7, 1e-7) has det 1e-14 and
		// is rejected, even though it can be inverted mathematically.
		if (!double.IsFinite(det) || Math.Abs(det) < 1e-12)
		{
			// Identity is still written out, so callers never see an unassigned or stale value.
			inverse = Identity;
			return false;
		}

		var ia = M22 / det;
		var ib = -M12 / det;
		var ic = -M21 / det;
		var id = M11 / det;
		// The inverse offset is the inverse linear part applied to the negated offset. For
		// Translate(3, 4), det is 1 and the result is Translate(-3, -4).
		inverse = new(ia, ib, ic, id, -((ia * OffsetX) + (ic * OffsetY)), -((ib * OffsetX) + (id * OffsetY)));
		// Entries can still overflow with an accepted det. The false result then comes with the
		// non-finite matrix still in the out parameter.
		return inverse.IsFinite;
	}
}

using AlnoTo.Pdf.Content;

namespace Encryption;

/// <summary>
/// An immutable axis-aligned rectangle given by its left, bottom, right and top coordinates.
/// </summary>
/// <remarks>
/// <para>A degenerate rectangle (zero width or zero height) is ordinary, representable data, so
/// the type neither rejects the case nor flattens it into <c>null</c>.</para>
/// </remarks>
internal readonly record struct Rect(double Left, double Bottom, double Right, double Top)
{
    /// <summary>
    /// A rectangle with every coordinate infinite, so any point or finite rectangle is contained in it.
    /// </summary>
    public static readonly Rect Empty = new(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// <c>true</c> when the rectangle bounds finite space, <c>false</c> when every coordinate is the
    /// infinite value of <see cref="Empty"/>.
    /// </summary>
    public bool HasBounds => !double.IsNegativeInfinity(Left) || !double.IsNegativeInfinity(Bottom) || !double.IsPositiveInfinity(Right) || !double.IsPositiveInfinity(Top);

    /// <summary>
    /// Pure: the axis-aligned bound of a box under a text matrix. The four corners are mapped through
    /// the affine transform and the rectangle re-bounded over them, with the PDF `[a b c d e f]`
    /// convention: <c>x' = a*x + c*y + e</c>, <c>y' = b*x + d*y + f</c>.
    /// Returns <see cref="Empty"/> when a mapped coordinate is not finite.
    /// </summary>
    public static Rect TransformBounds(double xMin, double yMin, double xMax, double yMax, TextMatrix matrix)
    {
        Span<double> x = stackalloc double[4];
        Span<double> y = stackalloc double[4];
        int i = 0;
        // All four corners are needed because rotation or shear can move any corner to an extreme.
        // For example, [0 1 -1 0 0 0] maps box (0,0)-(2,1) to bounds (-1,0)-(0,2).
        foreach ((double px, double py) in new[] { (xMin, yMin), (xMax, yMin), (xMax, yMax), (xMin, yMax) })
        {
            // ShearX multiplies y (PDF c), and ShearY multiplies x (PDF b).
            x[i] = (matrix.ScaleX * px) + (matrix.ShearX * py) + matrix.TranslateX;
            y[i] = (matrix.ShearY * px) + (matrix.ScaleY * py) + matrix.TranslateY;
            i++;
        }
        double minX = Math.Min(Math.Min(x[0], x[1]), Math.Min(x[2], x[3]));
        double maxX = Math.Max(Math.Max(x[0], x[1]), Math.Max(x[2], x[3]));
        double minY = Math.Min(Math.Min(y[0], y[1]), Math.Min(y[2], y[3]));
        double maxY = Math.Max(Math.Max(y[0], y[1]), Math.Max(y[2], y[3]));
        // Math.Min and Math.Max propagate NaN, so overflow and NaN both land here. The unbounded
        // result makes later hit tests report true.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX) || !double.IsFinite(minY) || !double.IsFinite(maxY))
            return Empty;
        return new Rect(minX, minY, maxX, maxY);
    }

    /// <summary>Pure: the largest rectangle contained by both <c>this</c> and <paramref name="other"/>.</summary>
    public Rect Intersect(Rect other)
        => new(Math.Max(Left, other.Left), Math.Max(Bottom, other.Bottom), Math.Min(Right, other.Right), Math.Min(Top, other.Top));

    /// <summary>
    /// Pure: whether the rectangle contains the point, boundary included.
    /// Reports <c>true</c> when the rectangle has no bounds or the point is non-finite.
    /// </summary>
    public bool ContainsPoint(double x, double y) => Intersects(x, y, x, y);

    /// <summary>
    /// Pure: whether this rectangle and the given one (corners in any order) share any point,
    /// boundary included. Reports <c>true</c> when the rectangle has no bounds or the given
    /// coordinates are non-finite.
    /// </summary>
    public bool Intersects(double x1, double y1, double x2, double y2)
    {
        // ContainsPoint calls this with a zero-size box. Non-finite input counts as a hit rather
        // than a miss.
        if (!HasBounds || !double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
            return true;
        // The comparisons are inclusive, so touching edges intersect. For example, rectangle
        // (0,0,10,10) meets box (10,5)-(20,6) at x = 10.
        return Math.Min(x1, x2) <= Right && Math.Max(x1, x2) >= Left && Math.Min(y1, y2) <= Top && Math.Max(y1, y2) >= Bottom;
    }
}

using System.Collections.Generic;

namespace Wellavik.PDFTools.Html;

/// <summary>One resolved <c>&lt;transform-function&gt;</c> argument.</summary>
/// <remarks>
/// Lengths and percentages stay unresolved until paint time because a
/// percentage resolves against the element's border box, which is the
/// paint's reference. Angles are here already in radians.
/// </remarks>
internal readonly record struct CssTransformArg(CssTransformArgKind Kind, double Value, double Percent = 0)
{
    /// <summary>Interpolates the value and percentage parts.</summary>
    public CssTransformArg Lerp(CssTransformArg other, double t)
        => this with
        {
            Value = Value + (other.Value - Value) * t,
            Percent = Percent + (other.Percent - Percent) * t,
        };
}

/// <summary>
/// One <c>&lt;transform-function&gt;</c>. The 2-D functions land as their
/// three-dimensional siblings.
/// </summary>
/// <param name="Name">Lower-cased function name; <c>matrix</c>/<c>matrix3d</c> become a <see cref="CssMatrix4"/>.</param>
/// <param name="Args">The function's arguments. Empty for a raw matrix.</param>
/// <param name="Matrix">
/// The literal matrix of <c>matrix()</c>/<c>matrix3d()</c>; <c>null</c> for
/// every function that decomposes into its name and arguments.
/// </param>
internal sealed record CssTransformFunction(
    string Name,
    IReadOnlyList<CssTransformArg> Args,
    CssMatrix4? Matrix = null)
{
    /// <summary>2-D shorthand names. Each equals its three-dimensional sibling.</summary>
    public const string Translate = "translate3d";

    public const string Scale = "scale3d";

    public const string Rotate = "rotate3d";

    public const string Skew = "skew";

    public const string Perspective = "perspective";

    /// <summary>
    /// Raw matrices and unknown names in Identity() both use this name.
    /// </summary>
    public const string Matrix3d = "matrix3d";

    /// <summary>The same function with every argument at its CSS identity.</summary>
    /// <remarks>
    /// Translate and scale become a <c>0px</c> translation and a unit scale;
    /// rotate keeps its axis with a <c>0deg</c> angle; skew gets two
    /// <c>0deg</c> angles; perspective gets
    /// <see cref="double.PositiveInfinity"/>, which <see cref="ToMatrix()"/>
    /// treats as the identity. Unknown names give an identity matrix.
    /// </remarks>
    public CssTransformFunction Identity() => Name switch
    {
        Translate => TranslateFn(default, default, default),
        Scale => ScaleFn(1, 1, 1),
        Rotate => new CssTransformFunction(Rotate,
            [Args[0], Args[1], Args[2], new CssTransformArg(CssTransformArgKind.Angle, 0, 0)]),
        Skew => new CssTransformFunction(Skew,
            [new CssTransformArg(CssTransformArgKind.Angle, 0, 0), new CssTransformArg(CssTransformArgKind.Angle, 0, 0)]),
        Perspective => new CssTransformFunction(Perspective,
            [new CssTransformArg(CssTransformArgKind.Length, double.PositiveInfinity, 0)]),
        _ => new CssTransformFunction(Matrix3d, System.Array.Empty<CssTransformArg>(), CssMatrix4.Identity()),
    };

    /// <summary>A three-dimensional translation; every argument is treated as a length.</summary>
    public static CssTransformFunction TranslateFn(CssTransformArg x, CssTransformArg y, CssTransformArg z)
        => new(Translate, [x with { Kind = CssTransformArgKind.Length }, y with { Kind = CssTransformArgKind.Length }, z with { Kind = CssTransformArgKind.Length }]);

    /// <summary>A three-dimensional scale factor per axis.</summary>
    public static CssTransformFunction ScaleFn(double x, double y, double z)
        => new(Scale, [new CssTransformArg(CssTransformArgKind.Number, x, 0), new CssTransformArg(CssTransformArgKind.Number, y, 0), new CssTransformArg(CssTransformArgKind.Number, z, 0)]);

    /// <summary>An axis-angle rotation, <paramref name="radians"/>.</summary>
    public static CssTransformFunction RotateFn(double x, double y, double z, double radians)
        => new(Rotate, [new CssTransformArg(CssTransformArgKind.Number, x, 0), new CssTransformArg(CssTransformArgKind.Number, y, 0), new CssTransformArg(CssTransformArgKind.Number, z, 0), new CssTransformArg(CssTransformArgKind.Angle, radians, 0)]);

    /// <summary>Builds the homogeneous matrix for this function.</summary>
    /// <remarks>
    /// The percentages of a translation go into the width and height
    /// coefficients <see cref="CssMatrix4.W"/> and <see cref="CssMatrix4.H"/>,
    /// so they resolve once the element size is known. A finite perspective
    /// distance is clamped to at least <c>0.75</c>.
    /// </remarks>
    public CssMatrix4 ToMatrix()
    {
        // Each case overwrites only its own entries of this identity.
        CssMatrix4 m = CssMatrix4.Identity();
        switch (Name)
        {
            case Translate:
                // Column 3 of each row holds the translation because storage is row-major. The x
                // percentage goes to the width part and the y percentage to the height part, so
                // W[3]·width and H[7]·height are added at paint time.
                m.M[3] = Args[0].Value;
                m.W[3] = Args[0].Percent;
                m.M[7] = Args[1].Value;
                m.H[7] = Args[1].Percent;
                // Only the plain z length is used; a z percentage is not carried.
                m.M[11] = Args[2].Value;
                return m;
            case Scale:
                m.M[0] = Args[0].Value;
                m.M[5] = Args[1].Value;
                m.M[10] = Args[2].Value;
                return m;
            case Rotate:
                // Rotate needs at least four arguments, an axis followed by an angle.
                return CssMatrix4.Rotation(Args[0].Value, Args[1].Value, Args[2].Value, Args[3].Value);
            case Skew:
                // M[1] shifts x by tan(ax)·y and M[4] shifts y by tan(ay)·x.
                m.M[1] = System.Math.Tan(Args[0].Value);
                m.M[4] = System.Math.Tan(Args[1].Value);
                return m;
            case Perspective:
            {
                // A NaN distance also fails the finiteness test, so it leaves the identity too.
                double d = Args[0].Value;
                // An infinite distance is the identity perspective() and perspective(none).
                if (double.IsFinite(d))
                    m.M[14] = -1d / System.Math.Max(d, 0.75);
                return m;
            }
            default:
                // The stored matrix is cloned so callers can change the result without altering
                // this function's Matrix. An unknown name with no matrix yields the identity.
                return Matrix?.Clone() ?? m;
        }
    }
}

/// <summary>A 4x4 homogeneous transform.</summary>
/// <remarks>
/// Coefficients are stored row-major. Besides the plain coefficients
/// <see cref="M"/>, each entry carries a part proportional to the box width
/// (<see cref="W"/>) and one proportional to the box height
/// (<see cref="H"/>), so percentage translations survive composition.
/// </remarks>
internal sealed class CssMatrix4
{
    /// <summary>Row-major <c>m[row * 4 + column]</c> coefficients.</summary>
    public double[] M { get; } = new double[16];

    /// <summary>Per-entry coefficients that scale with the box width.</summary>
    public double[] W { get; } = new double[16];

    /// <summary>Per-entry coefficients that scale with the box height.</summary>
    public double[] H { get; } = new double[16];

    /// <summary>The identity matrix.</summary>
    public static CssMatrix4 Identity()
    {
        CssMatrix4 m = new();
        // W and H stay all zero, so the identity has no size-dependent part.
        m.M[0] = m.M[5] = m.M[10] = m.M[15] = 1;
        return m;
    }

    /// <summary>A deep copy.</summary>
    public CssMatrix4 Clone()
    {
        CssMatrix4 m = new();
        // All three arrays are copied so the copy shares no storage with the source.
        System.Array.Copy(M, m.M, 16);
        System.Array.Copy(W, m.W, 16);
        System.Array.Copy(H, m.H, 16);
        return m;
    }

    /// <summary>
    /// The product <paramref name="a"/>·<paramref name="b"/>, carrying the
    /// width and height parts along linearly.
    /// </summary>
    public static CssMatrix4 Multiply(CssMatrix4 a, CssMatrix4 b)
    {
        CssMatrix4 r = new();
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Each result entry accumulates its plain, width and height parts in the same pass
                // over k.
                double sum = 0, weight = 0, negatedWeight = 0;
                for (int k = 0; k < 4; k++)
                {
                    double ak = a.M[row * 4 + k], bk = b.M[k * 4 + col];
                    sum += ak * bk;
                    // Product rule for the size-dependent parts. Only first-order terms are kept
                    // and W·W or H·H products are dropped, so every entry stays linear in the box
                    // width and height.
                    weight += a.W[row * 4 + k] * bk + ak * b.W[k * 4 + col];
                    negatedWeight += a.H[row * 4 + k] * bk + ak * b.H[k * 4 + col];
                }
                r.M[row * 4 + col] = sum;
                r.W[row * 4 + col] = weight;
                r.H[row * 4 + col] = negatedWeight;
            }
        }
        return r;
    }

    /// <summary>Whether the bottom row is <c>0 0 0 1</c> with no size-dependent part, i.e. there is no perspective.</summary>
    public bool IsAffine
        => M[12] == 0 && M[13] == 0 && M[14] == 0 && M[15] == 1
        && W[12] == 0 && W[13] == 0 && W[14] == 0 && W[15] == 0
        && H[12] == 0 && H[13] == 0 && H[14] == 0 && H[15] == 0;

    /// <summary>Whether the matrix is two-dimensional: affine, with the z column and row left as the identity.</summary>
    public bool Is2D
        => IsAffine && M[2] == 0 && M[6] == 0 && M[8] == 0 && M[9] == 0 && M[10] == 1 && M[11] == 0;

    /// <summary>A <see cref="AlnoTo.Layout.BoxProjection"/> over this matrix's coefficients.</summary>
    /// <remarks>The produced projection shares the coefficient arrays.</remarks>
    public AlnoTo.Layout.BoxProjection ToBoxProjection() => new(M, W, H);

    /// <summary>The rotation of <paramref name="radians"/> about the normalised axis, Rodrigues' formula.</summary>
    /// <remarks>
    /// A zero vector and any non-finite input return the identity, which is
    /// the documented degenerate-axis behaviour and avoids a division by
    /// zero length.
    /// </remarks>
    public static CssMatrix4 Rotation(double x, double y, double z, double radians)
    {
        // The identity is also the return value for degenerate input.
        CssMatrix4 m = Identity();
        double length = System.Math.Sqrt(x * x + y * y + z * z);
        // A NaN length fails both tests. A zero, NaN or infinite axis, or a non-finite angle,
        // therefore leaves the identity in place.
        if (length <= 0 || !double.IsFinite(length) || !double.IsFinite(radians))
            return m;

        // Normalising makes the axes (0, 0, 2) and (0, 0, 1) give the same rotation.
        x /= length;
        y /= length;
        z /= length;
        // These are half-angle products: c = sin(a/2)·cos(a/2) = sin(a)/2 and s = sin²(a/2) = (1 −
        // cos a)/2. For 90° about z, c = s = 0.5, which gives M[0] = 0, M[1] = −1, M[4] = 1 and
        // M[5] = 0.
        double c = System.Math.Sin(radians / 2) * System.Math.Cos(radians / 2);
        double s = System.Math.Sin(radians / 2) * System.Math.Sin(radians / 2);
        // Only the upper-left 3x3 block is written. The translation column and bottom row keep
        // their identity values, so the result stays affine.
        m.M[0] = 1 - 2 * (y * y + z * z) * s;
        m.M[4] = 2 * (x * y * s + z * c);
        m.M[8] = 2 * (x * z * s - y * c);
        m.M[1] = 2 * (x * y * s - z * c);
        m.M[5] = 1 - 2 * (x * x + z * z) * s;
        m.M[9] = 2 * (y * z * s + x * c);
        m.M[2] = 2 * (x * z * s + y * c);
        m.M[6] = 2 * (y * z * s - x * c);
        m.M[10] = 1 - 2 * (x * x + y * y) * s;
        return m;
    }

    /// <summary>A pure translation, units of the caller's coordinate space.</summary>
    public static CssMatrix4 Translation(double x, double y, double z)
    {
        // W and H stay zero, so this shift does not scale with the box size.
        CssMatrix4 m = Identity();
        m.M[3] = x;
        m.M[7] = y;
        m.M[11] = z;
        return m;
    }
}

/// <summary>A resolved <c>transform-origin</c>.</summary>
/// <param name="FractionX">The horizontal reference fraction, <c>0</c> to <c>1</c>.</param>
/// <param name="OffsetX">The horizontal offset in pixels, added on top of the fraction.</param>
/// <param name="FractionY">The vertical reference fraction.</param>
/// <param name="OffsetY">The vertical offset in pixels.</param>
/// <param name="Z">The depth offset along the normal, <c>transform-origin: … 16px</c>.</param>
/// <remarks>
/// Kept in two parts because the fractional part only resolves once the
/// border box is known at paint time.
/// </remarks>
internal readonly record struct CssTransformOrigin(double FractionX, double OffsetX, double FractionY, double OffsetY, double Z)
{
    /// <summary>The CSS default origin, the centre of the element with no offset.</summary>
    public static CssTransformOrigin Center => new(0.5, 0, 0.5, 0, 0);
}

/// <summary>The resolved spatial transform of one element.</summary>
/// <param name="Transform">The 2-D placement relative to the element's own box.</param>
/// <param name="BackfaceHidden">The element is turned away from the viewer, <c>backface-visibility: hidden</c>.</param>
/// <param name="Approximated">A transform was present but <paramref name="Transform"/> could not represent it exactly.</param>
/// <param name="BehindViewer">The element lies behind the viewer.</param>
/// <param name="Projective">The full projective box mapping, if any.</param>
/// <param name="SceneMatrix">This element's own transform for its descendants in 3-D composition.</param>
internal readonly record struct CssTransformResult(
    AlnoTo.Layout.BoxTransform Transform,
    bool BackfaceHidden,
    bool Approximated,
    bool BehindViewer,
    AlnoTo.Layout.BoxProjection? Projective = null,
    CssMatrix4? SceneMatrix = null);

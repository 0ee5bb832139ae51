/*
 * Interpolates two lists of CSS transform functions at a progress value. Interpolate pads the
 * shorter list with identity functions built from the other side's function at each slot, then
 * walks the slots in pairs. Each pair that shares a primitive is interpolated argument by
 * argument; at the first pair that cannot be matched, the rest of both lists is folded into one
 * matrix each, and the loop stops. InterpolateMatrix blends two matrices through a 2D
 * decomposition (translation, scale, angle, residual 2×2) or a 3D one (perspective, translate,
 * scale, skew, quaternion), recomposes the result, and lerps the W and H arrays.
 */
namespace Wellavik.PDFTools.Html;

/// <summary>CSS Transforms Level 2 §13: pairwise interpolation of transform lists at
/// the used value (where any `%` is already resolved), plus a 3D matrix
/// decomposition for <c>matrix3d</c> endpoints.</summary>
internal static class CssTransformInterpolation
{
    /// <summary>Interpolates two used-value transform lists at progress <paramref name="t"/>.</summary>
    public static IReadOnlyList<CssTransformFunction> Interpolate(
        IReadOnlyList<CssTransformFunction> from, IReadOnlyList<CssTransformFunction> to, double t)
    {
        // If only one list is empty, the loop below pads it entirely with identities from the
        // other list.
        if (from.Count == 0 && to.Count == 0) return Array.Empty<CssTransformFunction>();

        int max = Math.Max(from.Count, to.Count);
        var f = new List<CssTransformFunction>(max);  // from side (identity-filled)
        var tFns = new List<CssTransformFunction>(max);  // to side (identity-filled)
        // At every i < max at least one of a and b is non-null, so each Identity() call is made on
        // an existing function. For example, from = [translate, rotate] and to = [translate] gives
        // max 2, and slot 1 pairs rotate with rotate's identity.
        for (int i = 0; i < max; i++)
        {
            CssTransformFunction? a = i < from.Count ? from[i] : null;
            CssTransformFunction? b = i < to.Count ? to[i] : null;
            f.Add(a ?? b.Identity());
            tFns.Add(b ?? a.Identity());
        }

        var result = new List<CssTransformFunction>(max + 1);
        for (int i = 0; i < max; i++)
        {
            // Earlier slots keep their per-primitive result even when a later slot falls back to a
            // matrix.
            if (TryInterpolatePrimitive(f[i], tFns[i], t, out var prim))
            {
                result.Add(prim);
                continue;
            }

            // Non-matching at this slot: one of the values is a 3D matrix (or the same
            // primitive differs in arity). Interpolate the cumulative matrices of the
            // remaining functions and emit a single matrix3d.
            var ma = CssTransforms.ToMatrix(f.GetRange(i, max - i));
            var mb = CssTransforms.ToMatrix(tFns.GetRange(i, max - i));
            // Both ranges run from slot i to the end, so this one matrix3d stands for all
            // remaining slots. The break is required because those slots have already been
            // consumed.
            result.Add(new CssTransformFunction("matrix3d", Array.Empty<CssTransformArg>(),
                InterpolateMatrix(ma, mb, t)));
            break;
        }
        return result;
    }

    /// <summary>Interpolates one pair of functions that share a primitive name; returns
    /// false when they are not interpolable (different names, or 3D-only endpoints).</summary>
    private static bool TryInterpolatePrimitive(CssTransformFunction a, CssTransformFunction b, double t, out CssTransformFunction result)
    {
        result = a;
        // result is set to a first only so the out parameter is assigned on every return path.
        if (a.Name != b.Name || a.Name is "matrix3d" or "perspective" || a.Args.Count != b.Args.Count) return false;

        if (a.Name == "rotate3d")
        {
            // Args[3] holds the angle and Args[0..2] the axis.
            bool sameAxis = SameAxis(a, b);
            // Zero-angle endpoints match any axis (CSS inherits the other side's axis).
            if (!sameAxis && a.Args[3].Value != 0 && b.Args[3].Value != 0) return false;
            // Worked case: a = rotate3d(1,0,0,0) and b = rotate3d(0,1,0,90) have different axes,
            // but a's angle is 0. So src is b, and the result is rotate3d(0,1,0,90t). When the
            // axes match or only b is zero, a's axis is used.
            var src = a.Args[3].Value == 0 && !sameAxis ? b : a;
            double angle = a.Args[3].Value + (b.Args[3].Value - a.Args[3].Value) * t;
            result = CssTransformFunction.RotateFn(src.Args[0].Value, src.Args[1].Value, src.Args[2].Value, angle);
            return true;
        }

        // Every other primitive lerps each argument pairwise, and `with` keeps a's name and any
        // other members.
        var args = new CssTransformArg[a.Args.Count];
        for (int k = 0; k < args.Length; k++)
            args[k] = a.Args[k].Lerp(b.Args[k], t);
        result = a with { Args = args };
        return true;
    }

    /// <summary>§3.1: endpoints interpolate only when their axes are parallel.</summary>
    private static bool SameAxis(CssTransformFunction a, CssTransformFunction b)
    {
        var (ax, ay, az) = UnitAxis(a);
        var (bx, by, bz) = UnitAxis(b);
        // Axes are compared after normalization, component by component, within 1e-9, so (2,0,0)
        // and (1,0,0) match.
        return Math.Abs(ax - bx) < 1e-9 && Math.Abs(ay - by) < 1e-9 && Math.Abs(az - bz) < 1e-9;
    }

    /// <summary>Interpolates two matrices through their decomposition (2D when both are
    /// 2D, otherwise 3D). Falls back to a step at 0.5 where the 3D decomposition fails.</summary>
    public static CssMatrix4 InterpolateMatrix(CssMatrix4 a, CssMatrix4 b, double t)
    {
        CssMatrix4 result;
        // Is2D on both sides selects the 2D path. Otherwise both 3D decompositions must succeed.
        if (a.Is2D && b.Is2D)
        {
            result = Interpolate2D(a, b, t);
        }
        else if (Decompose3D(a.M, out var da) && Decompose3D(b.M, out var db))
        {
            result = Recompose3D(da.Lerp(db, t));
        }
        else
        {
            // The fallback returns a copy of one endpoint and skips the W and H lerp below.
            return (t < 0.5 ? a : b).Clone();   // §13.1 step-at-0.5 fallback
        }
        // W and H are blended element-wise over 16 entries, overwriting whatever the recomposed
        // result held.
        for (int i = 0; i < 16; i++)
        {
            result.W[i] = a.W[i] + (b.W[i] - a.W[i]) * t;
            result.H[i] = a.H[i] + (b.H[i] - a.H[i]) * t;
        }

        return result;
    }

    /// <summary>
    /// Holds the translation, signed axis scales, angle in degrees, and the 2×2 that is left after
    /// scale and rotation are removed.
    /// </summary>
    private readonly record struct D2(double Tx, double Ty, double Sx, double Sy, double Angle,
        double M11, double M12, double M21, double M22);

    /// <summary>matrix-2D decomposition per §13.2.</summary>
    private static D2 Decompose2D(double[] m)
    {
        // M is read row-major with translation in m[3] and m[7], so (a,b) is the first column and
        // (c,d) the second. e and f are the lengths of those two columns.
        double a = m[0], b = m[4], c = m[1], d = m[5];
        double e = Math.Sqrt(a * a + b * b), f = Math.Sqrt(c * c + d * d);
        // A negative determinant means a reflection. It is folded into the sign of one scale.
        if (a * d - b * c < 0)
        {
            if (a < d) e = -e; else f = -f;
        }

        // Zero-length columns are left unnormalized to avoid dividing by zero.
        if (e != 0) { a /= e; b /= e; }
        if (f != 0) { c /= f; d /= f; }
        double r = Math.Atan2(b, a);
        if (r != 0)
        {
            // This multiplies by the rotation of -r, so the residual has the rotation removed. For
            // a 90° rotation, a=0, b=1, c=-1, d=0, and r=π/2. That gives na=1, nb=0, nc=0, nd=1,
            // which is the identity residual.
            double sn = -b, cs = a;
            double na = cs * a + sn * c, nb = cs * b + sn * d;
            double nc = -sn * a + cs * c, nd = -sn * b + cs * d;
            a = na; b = nb; c = nc; d = nd;
        }

        return new D2(m[3], m[7], e, f, r * 180 / Math.PI, a, b, c, d);
    }

    private static CssMatrix4 Interpolate2D(CssMatrix4 ma, CssMatrix4 mb, double t)
    {
        static double L(double x, double y, double t) => x + (y - x) * t;

        var a = Decompose2D(ma.M);
        var b = Decompose2D(mb.M);

        // §13.2: when one side flips one axis and the other side flips the other axis,
        // turn the flip into a half-turn rotation.
        if ((a.Sx < 0 && b.Sy < 0) || (a.Sy < 0 && b.Sx < 0))
        {
            // Negating both scales equals a 180° rotation, so the angle moves by ±180 toward zero.
            // For example, 30° becomes -150°.
            a = a with { Sx = -a.Sx, Sy = -a.Sy, Angle = a.Angle + (a.Angle < 0 ? 180 : -180) };
        }
        if (a.Angle == 0) a = a with { Angle = 360 };   // 0deg rotations match either sign
        if (b.Angle == 0) b = b with { Angle = 360 };
        // This keeps the blend on the shorter arc. With a=170 and b=-170 the difference is 340, so
        // a becomes -190, and the lerp covers 20°.
        if (Math.Abs(a.Angle - b.Angle) > 180)
        {
            if (a.Angle > b.Angle) a = a with { Angle = a.Angle - 360 };
            else b = b with { Angle = b.Angle - 360 };
        }

        var d = new D2(
            L(a.Tx, b.Tx, t), L(a.Ty, b.Ty, t), L(a.Sx, b.Sx, t), L(a.Sy, b.Sy, t),
            L(a.Angle, b.Angle, t), L(a.M11, b.M11, t), L(a.M12, b.M12, t),
            L(a.M21, b.M21, t), L(a.M22, b.M22, t));

        // Recomposition rotates the residual by the blended angle, scales the first column by Sx
        // and the second by Sy, and writes the translation. All other entries stay identity, so
        // the result is still 2D.
        double ang = d.Angle * Math.PI / 180, cosTheta = Math.Cos(ang), sinTheta = Math.Sin(ang);
        var r = CssMatrix4.Identity();
        r.M[0] = (d.M11 * cosTheta + d.M21 * sinTheta) * d.Sx;
        r.M[4] = (d.M12 * cosTheta + d.M22 * sinTheta) * d.Sx;
        r.M[1] = (d.M11 * -sinTheta + d.M21 * cosTheta) * d.Sy;
        r.M[5] = (d.M12 * -sinTheta + d.M22 * cosTheta) * d.Sy;
        r.M[3] = d.Tx;
        r.M[7] = d.Ty;
        return r;
    }

    /// <summary>Spherical linear interpolation of unit quaternions (§13.1); returns a copy
    /// of qa when both are parallel.</summary>
    private static double[] Slerp(double[] qa, double[] qb, double t)
    {
        // The dot product of the two quaternions is the cosine of the half-angle between them. It
        // is clamped so that rounding cannot push Acos out of its domain.
        double cosHalf = qa[0] * qb[0] + qa[1] * qb[1] + qa[2] * qb[2] + qa[3] * qb[3];
        cosHalf = Math.Clamp(cosHalf, -1, 1);
        // At ±1 the sine in the divisor would be zero, so qa is copied unchanged.
        if (Math.Abs(cosHalf) >= 1) return qa.ToArray();
        double half = Math.Acos(cosHalf);
        double scaleB = Math.Sin(t * half) / Math.Sqrt(1 - cosHalf * cosHalf);
        var r = new double[4];
        // The qa weight cos(tθ) − cosθ·sin(tθ)/sinθ equals sin((1−t)θ)/sinθ, which gives the
        // standard slerp.
        for (int i = 0; i < 4; i++) r[i] = qa[i] * (Math.Cos(t * half) - cosHalf * scaleB) + qb[i] * scaleB;
        return r;
    }

    /// <summary>matrix-3D decomposition (the §13.1 general case).</summary>
    private static bool Decompose3D(double[] source, out D3 d)
    {
        d = default;
        // The matrix is normalized by m[15], so a zero there makes decomposition impossible.
        if (source[15] == 0) return false;
        var m = new double[16];
        for (int i = 0; i < 16; i++) m[i] = source[i] / source[15];
        // local is the matrix with its bottom perspective row replaced by (0,0,0,1). It must be
        // invertible, or the caller uses the step fallback.
        var local = (double[])m.Clone();
        local[12] = local[13] = local[14] = 0;
        local[15] = 1;
        if (!Invert(local, out var inverse)) return false;

        var perspective = new double[] { 0, 0, 0, 1 };
        // The perspective is the bottom row multiplied by local's inverse. A zero perspective row
        // keeps (0,0,0,1).
        if (m[12] != 0 || m[13] != 0 || m[14] != 0)
        {
            for (int i = 0; i < 4; i++)
                perspective[i] = m[12] * inverse[i] + m[13] * inverse[4 + i]
                    + m[14] * inverse[8 + i] + m[15] * inverse[12 + i];
        }

        // Translation comes from column 3, and the three basis columns come from the upper 3×3.
        var translate = new[] { local[3], local[7], local[11] };
        var col0 = new double[] { local[0], local[4], local[8] };
        var col1 = new double[] { local[1], local[5], local[9] };
        var col2 = new double[] { local[2], local[6], local[10] };
        var scale = new double[3];
        var skew = new double[3];

        // This is Gram–Schmidt orthonormalization. Each column length becomes a scale, and each
        // projection removed from a later column becomes a skew term. Any zero-length column fails
        // the decomposition.
        scale[0] = Length(col0);
        if (scale[0] == 0) return false;
        col0 = Scaled(col0, 1 / scale[0]);
        skew[0] = Dot(col0, col1);
        col1 = Combine(col1, col0, 1, -skew[0]);
        scale[1] = Length(col1);
        if (scale[1] == 0) return false;
        col1 = Scaled(col1, 1 / scale[1]);
        skew[0] /= scale[1];
        skew[1] = Dot(col0, col2);
        col2 = Combine(col2, col0, 1, -skew[1]);
        skew[2] = Dot(col1, col2);
        col2 = Combine(col2, col1, 1, -skew[2]);
        scale[2] = Length(col2);
        if (scale[2] == 0) return false;
        col2 = Scaled(col2, 1 / scale[2]);
        skew[1] /= scale[2];
        skew[2] /= scale[2];

        // A negative triple product means a reflection. All scales and columns are negated so that
        // the columns form a proper rotation.
        if (Dot(col0, Cross(col1, col2)) < 0)
        {
            for (int i = 0; i < 3; i++) scale[i] = -scale[i];
            col0 = Scaled(col0, -1); col1 = Scaled(col1, -1); col2 = Scaled(col2, -1);
        }

        double c00 = col0[0], c10 = col0[1], c20 = col0[2];
        double c01 = col1[0], c11 = col1[1], c21 = col1[2];
        double c02 = col2[0], c12 = col2[1], c22 = col2[2];
        // The quaternion magnitudes come from the diagonal, and Max(…,0) keeps rounding from
        // producing a negative under the root. The identity gives (0,0,0,1).
        var q = new[]
        {
            0.5 * Math.Sqrt(Math.Max(1 + c00 - c11 - c22, 0)),
            0.5 * Math.Sqrt(Math.Max(1 - c00 + c11 - c22, 0)),
            0.5 * Math.Sqrt(Math.Max(1 - c00 - c11 + c22, 0)),
            0.5 * Math.Sqrt(Math.Max(1 + c00 + c11 + c22, 0)),
        };
        // The x, y and z signs follow the off-diagonal differences, and w stays non-negative.
        if (c21 < c12) q[0] = -q[0];
        if (c02 < c20) q[1] = -q[1];
        if (c10 < c01) q[2] = -q[2];

        d = new D3(perspective, translate, scale, skew, q);
        return true;
    }

    private static CssMatrix4 Recompose3D(D3 d)
    {
        double x = d.Quaternion[0], y = d.Quaternion[1], z = d.Quaternion[2], w = d.Quaternion[3];
        // This is the rotation matrix of the quaternion, stored row-major.
        var rot = new double[]
        {
            1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
            2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
            2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y),
        };
        var scale = d.Scale;
        var skew = d.Skew;
        // Scale and skew form an upper-triangular matrix, and local is rot × sm with the
        // translation in column 3.
        var sm = new double[]
        {
            scale[0], skew[0] * scale[1], skew[1] * scale[2],
            0, scale[1], skew[2] * scale[2],
            0, 0, scale[2],
        };
        var local = CssMatrix4.Identity();
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
                local.M[row * 4 + col] = rot[row * 3 + 0] * sm[0 + col]
                    + rot[row * 3 + 1] * sm[3 + col] + rot[row * 3 + 2] * sm[6 + col];

            local.M[row * 4 + 3] = d.Translate[row];
        }

        // The perspective matrix is identity except its bottom row, and it is passed first to
        // Multiply with local.
        var perspective = CssMatrix4.Identity();
        for (int i = 0; i < 4; i++)
            perspective.M[12 + i] = d.Perspective[i];
        return CssMatrix4.Multiply(perspective, local);
    }

    private readonly record struct D3(double[] Perspective, double[] Translate, double[] Scale,
        double[] Skew, double[] Quaternion)
    {
        /// <summary>
        /// Each array is lerped into a new array sized from this side, and the quaternion is
        /// slerped.
        /// </summary>
        public D3 Lerp(D3 other, double t)
        {
            static double[] L(double[] x, double[] y, double c)
            {
                var r = new double[x.Length];
                for (int i = 0; i < x.Length; i++) r[i] = x[i] + (y[i] - x[i]) * c;
                return r;
            }
            return new D3(L(Perspective, other.Perspective, t), L(Translate, other.Translate, t),
                L(Scale, other.Scale, t), L(Skew, other.Skew, t),
                Slerp(Quaternion, other.Quaternion, t));
        }
    }

    internal static (double x, double y, double z) UnitAxis(CssTransformFunction f)
    {
        double x = f.Args[0].Value, y = f.Args[1].Value, z = f.Args[2].Value;
        double len = Math.Sqrt(x * x + y * y + z * z);
        // A zero-length axis is treated as (0,0,1).
        return len > 0 ? (x / len, y / len, z / len) : (0, 0, 1);
    }

    /// <summary>
    /// This is Gauss–Jordan elimination with partial pivoting on a copy, so src is not modified. It
    /// returns false when a pivot's magnitude is below 1e-12.
    /// </summary>
    private static bool Invert(double[] src, out double[] inv)
    {
        var m = (double[])src.Clone();
        inv = new double[16];
        for (int i = 0; i < 4; i++) inv[i * 4 + i] = 1;
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 4; row++)
                if (Math.Abs(m[row * 4 + col]) > Math.Abs(m[pivot * 4 + col])) pivot = row;
            if (Math.Abs(m[pivot * 4 + col]) < 1e-12) return false;

            if (pivot != col)
                for (int c = 0; c < 4; c++)
                {
                    (m[col * 4 + c], m[pivot * 4 + c]) = (m[pivot * 4 + c], m[col * 4 + c]);
                    (inv[col * 4 + c], inv[pivot * 4 + c]) = (inv[pivot * 4 + c], inv[col * 4 + c]);
                }

            double d = m[col * 4 + col];
            for (int c = 0; c < 4; c++) { m[col * 4 + c] /= d; inv[col * 4 + c] /= d; }
            for (int row = 0; row < 4; row++)
            {
                if (row == col) continue;
                double factor = m[row * 4 + col];
                for (int c = 0; c < 4; c++)
                {
                    m[row * 4 + c] -= factor * m[col * 4 + c];
                    inv[row * 4 + c] -= factor * inv[col * 4 + c];
                }
            }
        }

        return true;
    }

    private static double Length(double[] v) => Math.Sqrt(Dot(v, v));

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double[] Scaled(double[] v, double f) => new[] { v[0] * f, v[1] * f, v[2] * f };

    /// <summary>
    /// Returns a·fa + b·fb. Gram–Schmidt above uses it to subtract projections.
    /// </summary>
    private static double[] Combine(double[] a, double[] b, double fa, double fb) =>
        new[] { a[0] * fa + b[0] * fb, a[1] * fa + b[1] * fb, a[2] * fa + b[2] * fb };

    private static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0],
    };
}

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// A sampleable axial (/ShadingType 2) or radial (/ShadingType 3) shading. An axial
/// shading maps each device-space sample back to a parameter by projecting it onto the
/// gradient axis; a radial shading solves the two-circle inverse-mapping quadratic. In
/// both cases the parameter lies in [0,1] and is mapped linearly onto the shading's
/// /Domain, then driven through the /Function and the shading's /ColorSpace.
/// A sample outside [0,1] when no /Extend side applies makes <see cref="TryColorAt"/>
/// decline so that area stays unfilled.
/// </summary>
internal sealed class ShadingSampler : IShadingSampler
{
    private readonly bool _radial;
    private readonly double[] _coords;
    private readonly double _t0;
    private readonly double _t1;
    private readonly bool _extendStart;
    private readonly bool _extendEnd;
    private readonly PdfFunction _function;
    private readonly ShadingColorKind _colorKind;

    private ShadingSampler(
        bool radial,
        double[] coords,
        double t0,
        double t1,
        bool extendStart,
        bool extendEnd,
        PdfFunction function,
        ShadingColorKind colorKind)
    {
        _radial = radial;
        _coords = coords;
        _t0 = t0;
        _t1 = t1;
        _extendStart = extendStart;
        _extendEnd = extendEnd;
        _function = function;
        _colorKind = colorKind;
    }

    /// <summary>
    /// Builds a sampler from a shading object, or null when its declaration pairs
    /// /Coords, /ColorSpace and /Function in a way we cannot evaluate. Mesh shading
    /// types are handed to the mesh sampler.
    /// </summary>
    public static IShadingSampler? TryBuild(ObjectResolver resolver, PdfObject shadingObj)
    {
        // A shading may arrive as a bare dictionary (types 2 and 3) or as a stream whose
        // dictionary holds the entries (mesh types). Anything else cannot be sampled.
        var dict = (shadingObj as PdfDictionary)
            ?? (shadingObj is PdfStream stream ? stream.Dictionary : null);
        if (dict is null)
        {
            return null;
        }

        // A real /ShadingType is truncated, so 2.9 is read as 2.
        var type = ToInt(resolver.Resolve(dict["ShadingType"]));
        if (type is 4 or 5 or 6 or 7)
        {
            return MeshShadingSampler.TryBuild(resolver, shadingObj, dict, type.Value);
        }
        if (type is not (2 or 3))
        {
            return null;
        }

        // The colour space is checked before the function is built because its component count is
        // passed to PdfFunction.TryBuild.
        var colorKind = ShadingColor.ReadKind(resolver, dict["ColorSpace"]);
        if (colorKind is null)
        {
            return null;
        }
        var colorComponents = ShadingColor.Components(colorKind.Value);

        var coords = ReadNumbers(resolver, dict["Coords"]);
        // Axial needs x0 y0 x1 y1; radial needs x0 y0 r0 x1 y1 r1. Entries past these are ignored,
        // and non-numeric entries are dropped before counting.
        var required = type == 2 ? 4 : 6;
        if (coords.Length < required)
        {
            return null;
        }

        var (t0, t1) = ReadDomain(resolver, dict["Domain"]);
        var (extendStart, extendEnd) = ReadExtend(resolver, dict["Extend"]);

        var function = PdfFunction.TryBuild(resolver, resolver.Resolve(dict["Function"]), colorComponents);
        if (function is null)
        {
            return null;
        }

        return new ShadingSampler(type == 3, coords, t0, t1, extendStart, extendEnd, function, colorKind.Value);
    }

    internal static ShadingSampler ForGradient(
        bool radial,
        double[] coords,
        double t0,
        double t1,
        bool extendStart,
        bool extendEnd,
        PdfFunction function,
        ShadingColorKind colorKind)
    {
        return new ShadingSampler(radial, coords, t0, t1, extendStart, extendEnd, function, colorKind);
    }

    /// <summary>
    /// Pre-evaluates the function at evenly spaced parameters across /Domain. The size is raised to
    /// at least 2 so the size − 1 divisor is never zero. With size 256, entry 0 holds the colour at
    /// _t0 and entry 255 the colour at _t1.
    /// </summary>
    internal GradientShadingData BuildGradientData(int lutSize)
    {
        var size = Math.Max(lutSize, 2);
        var colors = new (byte, byte, byte)[size];
        for (var i = 0; i < size; i++)
        {
            var t = i / (double)(size - 1);
            var parameter = _t0 + t * (_t1 - _t0);
            colors[i] = ShadingColor.ToRgb(_colorKind, _function.Evaluate(parameter));
        }

        return new GradientShadingData(_radial, _coords, _extendStart, _extendEnd, colors);
    }

    /// <inheritdoc/>
    public bool TryColorAt(double x, double y, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;

        if (!TryParameter(x, y, out var s))
        {
            return false;
        }

        // Map the [0, 1] parameter onto the /Domain before evaluating the /Function.
        var t = _t0 + s * (_t1 - _t0);
        var components = _function.Evaluate(t);
        rgb = ShadingColor.ToRgb(_colorKind, components);
        return true;
    }

    /// <summary>
    /// Projects the sample back onto the shading axis (axial) or solves the radial
    /// inverse-mapping equation, returning the parameter clamped into [0, 1] when an
    /// /Extend side covers it.
    /// </summary>
    private bool TryParameter(double x, double y, out double s)
    {
        s = 0;
        if (!_radial)
        {
            return TryAxialParameter(x, y, out s);
        }
        return TryRadialParameter(x, y, out s);
    }

    private bool TryAxialParameter(double x, double y, out double s)
    {
        s = 0;
        var x0 = _coords[0];
        var y0 = _coords[1];
        var x1 = _coords[2];
        var y1 = _coords[3];

        var dx = x1 - x0;
        var dy = y1 - y0;
        var lengthSquared = dx * dx + dy * dy;
        // The negated test also rejects NaN coordinates. A zero-length axis has no direction to
        // project onto, so every sample declines.
        if (!(lengthSquared > 0))
        {
            return false;
        }

        // This is the projection onto the axis as a fraction of its length. With an axis from
        // (0,0) to (10,0), the point (5,3) gives 50/100 = 0.5.
        var raw = ((x - x0) * dx + (y - y0) * dy) / lengthSquared;
        return ClampWithExtend(raw, out s);
    }

    /// <summary>
    /// Radial inverse mapping: with Δc⃗ = c₁ − c₀, Δr = r₁ − r₀ and P⃗ the sample point,
    /// the parameter is a root of the quadratic
    /// (Δc⃗·Δc⃗ − Δr²)·s² − 2·((P⃗ − c₀)·Δc⃗ + r₀·Δr)·s + (P⃗ − c₀)·(P⃗ − c₀) − r₀² = 0.
    /// Admissible roots satisfy r(s) = r₀ + s·Δr ≥ 0 and lie in [0, 1] or on an extended
    /// side; when two do, the larger is used.
    /// </summary>
    private bool TryRadialParameter(double x, double y, out double s)
    {
        s = 0;
        var cx0 = _coords[0];
        var cy0 = _coords[1];
        var r0 = _coords[2];
        var cx1 = _coords[3];
        var cy1 = _coords[4];
        var r1 = _coords[5];

        var dcx = cx1 - cx0;
        var dcy = cy1 - cy0;
        var dr = r1 - r0;

        var px = x - cx0;
        var py = y - cy0;

        var a = dcx * dcx + dcy * dcy - dr * dr;
        var b = -2.0 * (px * dcx + py * dcy + r0 * dr);
        var c = px * px + py * py - r0 * r0;

        var best = double.NegativeInfinity;
        var found = false;

        void Consider(double root)
        {
            var radius = r0 + root * dr;
            if (radius < 0)
            {
                return;
            }
            // Roots outside [0,1] count only on a side flagged by /Extend. Among the admissible
            // roots the larger wins, so the circle drawn later covers the earlier one.
            var inRange = (root >= 0 && root <= 1)
                || (root < 0 && _extendStart)
                || (root > 1 && _extendEnd);
            if (inRange && root > best)
            {
                best = root;
                found = true;
            }
        }

        // Below 1e-12 the s² coefficient is treated as zero to avoid dividing by a near-zero a. If
        // b is also near zero, no root is taken and the sample declines.
        if (Math.Abs(a) < 1e-12)
        {
            // Δr ≈ ±|Δc⃗|: the quadratic degenerates to a linear equation.
            if (Math.Abs(b) >= 1e-12)
            {
                Consider(-c / b);
            }
        }
        else
        {
            var disc = b * b - 4 * a * c;
            // A negative discriminant means no circle of the family passes through the point.
            if (disc >= 0)
            {
                var sqrt = Math.Sqrt(disc);
                Consider((-b + sqrt) / (2 * a));
                Consider((-b - sqrt) / (2 * a));
            }
        }

        if (!found)
        {
            return false;
        }

        // An extended root lies beyond [0,1]. Clamping it paints the boundary colour of that side.
        s = Math.Clamp(best, 0, 1);
        return true;
    }

    /// <summary>
    /// Applies the shading's /Extend flags to a parameter that fell outside [0, 1]: on a
    /// flagged side the area is covered with the boundary colour, otherwise the area is
    /// left unfilled. In range, the raw parameter is returned unchanged.
    /// </summary>
    private bool ClampWithExtend(double raw, out double s)
    {
        // Returning false leaves s at 0, and callers then leave the sample unfilled.
        s = 0;
        if (raw < 0)
        {
            if (!_extendStart)
            {
                return false;
            }
            s = 0;
            return true;
        }
        if (raw > 1)
        {
            if (!_extendEnd)
            {
                return false;
            }
            s = 1;
            return true;
        }
        s = raw;
        return true;
    }

    /// <summary>
    /// Reads a 2-element [t0 t1] array; absent or short falls back to 0..1.
    /// </summary>
    private static (double T0, double T1) ReadDomain(ObjectResolver resolver, PdfObject? raw)
    {
        var nums = ReadNumbers(resolver, raw);
        return nums.Length >= 2 ? (nums[0], nums[1]) : (0.0, 1.0);
    }

    /// <summary>
    /// Reads a 2-element [start end] boolean array; absent defaults to [false false].
    /// </summary>
    private static (bool Start, bool End) ReadExtend(ObjectResolver resolver, PdfObject? raw)
    {
        // An element that is not a boolean counts as false. An array with fewer than two entries
        // falls back to no extension on either side.
        if (resolver.Resolve(raw) is PdfArray arr && arr.Count >= 2)
        {
            var s = resolver.Resolve(arr[0]) is PdfBoolean sb && sb.Value;
            var e = resolver.Resolve(arr[1]) is PdfBoolean eb && eb.Value;
            return (s, e);
        }
        return (false, false);
    }

    private static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray arr)
        {
            return Array.Empty<double>();
        }
        var list = new List<double>(arr.Count);
        foreach (var item in arr)
        {
            if (ToNumber(resolver.Resolve(item)) is double d)
            {
                list.Add(d);
            }
        }
        return list.ToArray();
    }

    private static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger i => (int)i.Value,
        PdfReal r => (int)r.Value,
        _ => null,
    };

    private static double? ToNumber(PdfObject? o) => o switch
    {
        PdfInteger i => i.Value,
        PdfReal r => r.Value,
        _ => null,
    };
}

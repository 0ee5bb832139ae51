using System;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// A shape of graduated opacity over an image: a linear gradient or a radial ellipse.
/// 
/// <para>A mask is a function from a point of the unit square onto a coverage factor
/// over [0, 1]. A coverage of zero leaves the photograph untouched at that point, one
/// applies the effect at full strength, and anything between interpolates the two.</para>
/// 
/// <para>Co-ordinates are normalised rather than pixel-valued: [0, 0] is the top-left
/// of the image and [1, 1] the bottom-right. A mask therefore means the same thing on
/// a small preview and a full-size original alike, and carries no dependency on any
/// particular image's dimensions.</para>
/// </summary>
public abstract record PhotoMask
{
    /// <summary>
    /// The field initialisers set the defaults: a mask is active and fully opaque unless told
    /// otherwise.
    /// </summary>
    private readonly bool _active = true;
    private readonly double _opacity = 1.0;

    /// <summary>
    /// Being private protected, only types in this assembly can derive, so the set of mask shapes
    /// is fixed here.
    /// </summary>
    private protected PhotoMask()
    {
    }

    /// <summary>
    /// How this mask combines with those before it when several are given.
    /// </summary>
    public MaskMode Mode { get; init; }

    /// <summary>
    /// Inverts coverage, swapping where the effect applies and where it does not,
    /// without the shape or opacity themselves having to change.
    /// </summary>
    public bool Inverted { get; init; }

    /// <summary>Optional label.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// Whether this mask currently contributes. Keeping an <i>inactive</i> mask in
    /// the set, rather than deleting it, is what makes <i>toggle</i> possible.
    /// </summary>
    public bool Active { get => _active; init => _active = value; }

    /// <summary>
    /// How strongly the shape itself gates the effect, independent of
    /// <see cref="Inverted"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not within [0, 1].</exception>
    public double Opacity
    {
        get => _opacity;
        // The range is closed. At 0 the mask stays in the set but contributes nothing.
        init => _opacity = value is >= 0 and <= 1 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(Opacity), value, "Die Opazität muss zwischen 0 und 1 liegen.");
    }

    /// <summary>
    /// The coverage of this mask alone at one point of the unit square, with
    /// <see cref="Inverted"/> and <see cref="Opacity"/> applied.
    /// </summary>
    public double CoverageAt(double u, double v, double aspectRatio)
    {
        PhotoMasks.RequirePositiveValue(aspectRatio);
        double coverage = ComputeCoverage(u, v, aspectRatio);
        // Inversion comes before opacity: coverage 0.2 inverts to 0.8, and opacity 0.5 then gives
        // 0.4. So opacity 0 yields 0 even when inverted.
        return (Inverted ? 1 - coverage : coverage) * Opacity;
    }

    private protected abstract double ComputeCoverage(double u, double v, double aspectRatio);

    /// <summary>
    /// This samples the pixel centre. On a width of 4, x = 0 maps to 0.125 and x = 3 to 0.875,
    /// never onto the border itself.
    /// </summary>
    private protected virtual double SampleCoverage(LabImage image, int x, int y)
        => ComputeCoverage((x + 0.5) / image.Width(), (y + 0.5) / image.Height(), image.AspectRatio());

    internal double GetCoverageOnGrid(LabImage image, int x, int y)
    {
        double raw = SampleCoverage(image, x, y);
        return Inverted ? 1 - raw : raw;
    }

    /// <summary>
    /// Unlike CoverageAt, this and GetCoverageOnGrid leave Opacity out. PhotoMasks.Combine applies
    /// it per mode, and Intersect needs the contribution before weighting.
    /// </summary>
    internal double GetCoverage(double u, double v, double aspectRatio)
    {
        double raw = ComputeCoverage(u, v, aspectRatio);
        return Inverted ? 1 - raw : raw;
    }

    internal static double Smoothstep(double t)
    {
        // Clamping comes first, so inputs outside [0, 1] give 0 or 1. The curve 3t² − 2t³ has zero
        // slope at both ends, so the fade has no visible start or stop. For example, t = 0.25
        // gives 0.15625.
        t = t < 0 ? 0.0 : t > 1 ? 1.0 : t;
        return t * t * (3 - 2 * t);
    }

    internal static double RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, value, "Die Koordinaten müssen endlich sein.");

        return value;
    }
}

/// <summary>
/// A straight linear gradient between two points.
/// 
/// <para>The effect is applied at full strength at the full point, fades smoothly,
/// and is zero at and beyond the zero point. Progress is measured along the line
/// between the two points rather than axis-aligned, so the gradient may run
/// diagonally.</para>
/// 
/// <para>Co-ordinates are normalised: [0, 0] is the top-left of the image and
/// [1, 1] the bottom-right, which makes a mask compose with an edit independently of
/// the size the image happens to be at.</para>
/// </summary>
public sealed record LinearGradientMask : PhotoMask
{
    public LinearGradientMask(double fullX, double fullY, double zeroX, double zeroY)
    {
        FullX = RequireFinite(fullX, nameof(fullX));
        FullY = RequireFinite(fullY, nameof(fullY));
        ZeroX = RequireFinite(zeroX, nameof(zeroX));
        ZeroY = RequireFinite(zeroY, nameof(zeroY));

        // Coincident endpoints have no direction. The init setters do not repeat this check, so
        // ComputeCoverage still guards against a zero length.
        if (fullX == zeroX && fullY == zeroY)
            throw new ArgumentOutOfRangeException(nameof(zeroX), "Die Endpunkte müssen sich unterscheiden.");
    }

    public double FullX { get; init => field = RequireFinite(value, nameof(FullX)); }
    public double FullY { get; init => field = RequireFinite(value, nameof(FullY)); }
    public double ZeroX { get; init => field = RequireFinite(value, nameof(ZeroX)); }
    public double ZeroY { get; init => field = RequireFinite(value, nameof(ZeroY)); }

    private protected override double ComputeCoverage(double u, double v, double aspectRatio)
    {
        // Work in height-relative units on both axes, so the gradient's direction is
        // not skewed by the image's aspect ratio.
        double axisX = (FullX - ZeroX) * aspectRatio;
        double axisY = FullY - ZeroY;
        double lengthSquared = axisX * axisX + axisY * axisY;
        if (lengthSquared == 0) return 0;

        // Example: aspect 2, full (0, 0.5), zero (1, 0.5) gives axis (−2, 0) and length² 4. At u =
        // 0.5, fromZero is (−1, 0), the dot product is 2, and progress and coverage are both 0.5.
        double fromZeroX = (u - ZeroX) * aspectRatio;
        double fromZeroY = v - ZeroY;

        // Progress along the gradient, in [0, 1]: 0 at the zero end, 1 at the full
        // end, however long or short the gradient is.
        return Smoothstep((fromZeroX * axisX + fromZeroY * axisY) / lengthSquared);
    }
}

/// <summary>
/// An ellipse, optionally rotated, over which the effect fades from full strength at
/// its centre to none beyond its edge.
/// </summary>
public sealed record RadialGradientMask : PhotoMask
{
    private readonly double _midpoint = 50;
    private readonly double _roundness;

    public RadialGradientMask(
        double centerX, double centerY,
        double radiusX, double radiusY,
        double angleDegrees = 0, double feather = 50)
    {
        CenterX = RequireFinite(centerX, nameof(centerX));
        CenterY = RequireFinite(centerY, nameof(centerY));
        // Radii must be strictly positive because they become divisors when a point is mapped into
        // the ellipse.
        RadiusX = Radius(radiusX, nameof(radiusX));
        RadiusY = Radius(radiusY, nameof(radiusY));
        AngleDegrees = RequireFinite(angleDegrees, nameof(angleDegrees));
        Feather = Amount(feather, nameof(feather));
    }

    /// <summary>The ellipse's centre, as a fraction across the image, 0.0 ... 1.0.</summary>
    public double CenterX { get => field; init => field = RequireFinite(value, nameof(CenterX)); }

    /// <summary>The ellipse's centre, as a fraction down the image, 0.0 ... 1.0.</summary>
    public double CenterY { get => field; init => field = RequireFinite(value, nameof(CenterY)); }

    /// <summary>The ellipse's horizontal radius, as a fraction of the image's width.</summary>
    public double RadiusX { get => field; init => field = Radius(value, nameof(RadiusX)); }

    /// <summary>The ellipse's vertical radius, as a fraction of the image's height.</summary>
    public double RadiusY { get => field; init => field = Radius(value, nameof(RadiusY)); }

    /// <summary>
    /// The ellipse's rotation about its centre, in degrees.
    /// </summary>
    public double AngleDegrees { get => field; init => field = RequireFinite(value, nameof(AngleDegrees)); }

    /// <summary>
    /// The width of the fading band at the ellipse's edge, as a percentage 0 ... 100 of
    /// its radius: 0 gives a hard edge, 100 fades from the very centre outward.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not within [0, 100].</exception>
    public double Feather { get => field; init => field = Amount(value, nameof(Feather)); }

    /// <summary>
    /// Where within the fading band the effect reaches half strength, as a percentage
    /// 0 ... 100: 50 places it in the middle of the band, higher values move it toward
    /// the outer edge, lower values toward the centre.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not within [0, 100].</exception>
    public double Midpoint
    {
        get => _midpoint;
        init => _midpoint = value is >= 0 and <= 100 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(Midpoint), value, "Midpoint muss zwischen 0 und 100 liegen.");
    }

    /// <summary>
    /// Corner roundness, as a percentage -100 ... 100: 0 keeps the plain ellipse,
    /// positive values draw the two radii toward their geometric mean and so make the
    /// shape rounder, negative values square its corners off.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not within [-100, 100].</exception>
    public double Roundness
    {
        get => _roundness;
        init => _roundness = value is >= -100 and <= 100 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(Roundness), value, "Roundness muss zwischen -100 und 100 liegen.");
    }

    private static double Radius(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name, value, "Der Radius muss strikt positiv sein.");

        return value;
    }

    private static double Amount(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0 || value > 100)
            throw new ArgumentOutOfRangeException(name, value, "Der Wert muss in Prozent zwischen 0 und 100 liegen.");

        return value;
    }

    private protected override double ComputeCoverage(double x, double y, double aspectRatio)
    {
        double radians = AngleDegrees * Math.PI / 180;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        // Both axes are in height units. RadiusX is a fraction of the width, so it is scaled by
        // the aspect ratio too: at aspect 1.5, RadiusX 0.2 becomes 0.3.
        double dx = (x - CenterX) * aspectRatio;
        double dy = y - CenterY;
        // This rotates the offset into the ellipse's own frame.
        double along = dx * cos + dy * sin;
        double across = -dx * sin + dy * cos;

        double radiusX = RadiusX * aspectRatio;
        double radiusY = RadiusY;
        if (Roundness > 0)
        {
            // Blend the two radii toward their geometric mean, keeping roughly the
            // same enclosed area.
            double t = Roundness / 100;
            // The product of the radii is kept exactly: rx' · ry' = rx · ry. For example, 0.6 and
            // 0.15 have mean 0.3. At Roundness 100 both become 0.3, and the area is unchanged.
            double mean = Math.Sqrt(radiusX * radiusY);
            radiusX = Math.Pow(radiusX, 1 - t) * Math.Pow(mean, t);
            radiusY = Math.Pow(radiusY, 1 - t) * Math.Pow(mean, t);
        }

        double ellipseX = along / radiusX;
        double ellipseY = across / radiusY;
        double radius;
        if (Roundness < 0)
        {
            // A p-norm with p between 2 and 8 squares the corners off.
            double N = 2 + 6 * (-Roundness / 100);
            // Roundness −50 gives p = 5, and −100 gives p = 8.
            radius = Math.Pow(Math.Pow(Math.Abs(ellipseX), N)
                + Math.Pow(Math.Abs(ellipseY), N), 1 / N);
        }
        else
        {
            radius = Math.Sqrt(ellipseX * ellipseX + ellipseY * ellipseY);
        }

        if (radius >= 1)
            return 0;

        // With Feather 0 every point inside the ellipse passes the next test, so the division by
        // inner below never sees zero.
        double inner = Feather / 100;
        if (radius <= 1 - inner)
            return 1;

        // Progress across the fading band: 0 at the outer edge, 1 at its inner edge.
        double ramp = (1 - radius) / inner;
        // Example: Feather 50 with radius 0.75 gives a ramp of 0.5.
        if (Midpoint != 50)
        {
            // This piecewise-linear remap sends z to 0.5. At Midpoint 75, z is 0.25, so a ramp of
            // 0.25 lands on 0.5 and half strength sits nearer the outer edge. The ramp stays
            // strictly between 0 and 1 here. So Midpoint 100 (z = 0) only takes the upper branch,
            // and Midpoint 0 (z = 1) only the lower one.
            double z = 1 - Midpoint / 100;
            ramp = ramp <= z
                ? z > 0 ? 0.5 * ramp / z : 0
                : 0.5 + 0.5 * (ramp - z) / (1 - z);
        }

        return Smoothstep(ramp);
    }
}

/*
 * Represents an affine transform x' = A x + C y + E, y' = B x + D y + F, where each translation
 * also carries width- and height-proportional parts that stay symbolic until ResolveE and ResolveF
 * are given a box size.
 */
namespace AlnoTo.Layout;

/// <summary>2D affine transform with percentage translations resolved at use time.</summary>
public readonly record struct BoxTransform(
    double A,
    double B,
    double C,
    double D,
    double E,
    double F)
{
    public static BoxTransform Identity => new(1, 0, 0, 1, 0, 0);

    public double PercentE { get; init; }

    public double PercentF { get; init; }

    public double PercentHeightE { get; init; }

    public double PercentWidthF { get; init; }

    /// <summary>
    /// Returns this applied after inner, so inner acts first. The percent parts compose like
    /// translations because they are linear in width and height; for example, Identity.Then(t)
    /// equals t.
    /// </summary>
    public BoxTransform Then(BoxTransform inner)
    {
        double a = A * inner.A + C * inner.B;
        double b = B * inner.A + D * inner.B;
        double c = A * inner.C + C * inner.D;
        double d = B * inner.C + D * inner.D;
        double e = A * inner.E + C * inner.F + E;
        double f = B * inner.E + D * inner.F + F;

        return new BoxTransform(a, b, c, d, e, f)
        {
            PercentE = A * inner.PercentE + C * inner.PercentWidthF + PercentE,
            PercentWidthF = B * inner.PercentE + D * inner.PercentWidthF + PercentWidthF,
            PercentHeightE = A * inner.PercentHeightE + C * inner.PercentF + PercentHeightE,
            PercentF = B * inner.PercentHeightE + D * inner.PercentF + PercentF,
        };
    }

    /// <summary>
    /// With E 10, PercentE 0.5, PercentHeightE 0 and width 200, the resolved translation is 10 +
    /// 100 = 110.
    /// </summary>
    public double ResolveE(double width, double height) => E + PercentE * width + PercentHeightE * height;

    public double ResolveF(double width, double height) => F + PercentWidthF * width + PercentF * height;

    /// <summary>
    /// Checks all ten numbers, including the percent parts.
    /// </summary>
    public bool IsFinite =>
        double.IsFinite(A) && double.IsFinite(B) && double.IsFinite(C) && double.IsFinite(D)
        && double.IsFinite(E) && double.IsFinite(F)
        && double.IsFinite(PercentE) && double.IsFinite(PercentF)
        && double.IsFinite(PercentHeightE) && double.IsFinite(PercentWidthF);
}

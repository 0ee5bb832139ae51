namespace AlnoTo.Fonts;
/// <summary>
/// 2x3 affine transform: x' = XX*x + XY*y + Dx, y' = YX*x + YY*y + Dy.
/// </summary>
public readonly record struct ColorV1Affine(double XX, double YX, double XY, double YY, double Dx, double Dy)
{
    public static ColorV1Affine Identity => new(1, 0, 0, 1, 0, 0);

    public (double X, double Y) Apply(double x, double y)
    {
        return ((XX * x) + (XY * y) + Dx, (YX * x) + (YY * y) + Dy);
    }

    public double MeanScale()
    {
        return Math.Sqrt(Math.Abs((XX * YY) - (XY * YX)));
    }
}

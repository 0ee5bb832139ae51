namespace AlnoTo.Layout;

public sealed partial class BoxProjection
{
    /// <summary>
    /// Maps the point (<paramref name="x"/>, <paramref name="y"/>, 0, 1) through the row-major matrix
    /// M + W·width + H·height and returns its homogeneous X, Y and depth (the w component), not yet
    /// divided.
    /// </summary>
    public (double X, double Y, double Depth) ProjectHomogeneous(double x, double y, double width, double height)
    {
        double At(int i) => coefficients[i] + xWeights[i] * width + heightWeights[i] * height;

        return (
            At(0) * x + At(1) * y + At(3),
            At(4) * x + At(5) * y + At(7),
            At(12) * x + At(13) * y + At(15));
    }
}

/*
 * Holds one path step. Curve takes the end point last but stores it in X and Y, and the control
 * points are used only by CurveTo.
 */
namespace AlnoTo.Layout;

public readonly record struct ShapePathSegment(
    ShapePathOperation Operation,
    double X,
    double Y,
    double C1X = 0,
    double C1Y = 0,
    double C2X = 0,
    double C2Y = 0)
{
    public static ShapePathSegment Curve(double c1X, double c1Y, double c2X, double c2Y, double x, double y)
        => new(ShapePathOperation.CurveTo, x, y, c1X, c1Y, c2X, c2Y);

    public bool IsFinite
        => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(C1X) &&
           double.IsFinite(C1Y) && double.IsFinite(C2X) && double.IsFinite(C2Y);
}

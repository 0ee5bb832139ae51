namespace AlnoTo.Layout;

/// <summary>
/// 2D point in Visio drawing units.
/// </summary>
public readonly record struct VisioPoint(double X, double Y);

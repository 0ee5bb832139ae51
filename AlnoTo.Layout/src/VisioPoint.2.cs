namespace AlnoTo.Layout;

/// <summary>
/// Ein Punkt im Koordinatensystem eines Visio-Shapes.
/// </summary>
public readonly record struct VisioPoint(double X, double Y);

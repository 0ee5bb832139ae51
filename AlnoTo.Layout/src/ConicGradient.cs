namespace AlnoTo.Layout;

/// <summary>Conic-gradient paint description. Renderers translate
/// this to a backend-specific paint (e.g. PDF shading pattern).</summary>
public sealed record ConicGradient(
    double CenterX,
    double CenterY,
    double FromAngleDeg,
    IReadOnlyList<ConicColorStop> Stops);

/// <summary>
/// Record equality compares Rgb by list reference, so equal colors held in separate lists are not
/// equal.
/// </summary>
public sealed record ConicColorStop(double Position, IReadOnlyList<double> Rgb);

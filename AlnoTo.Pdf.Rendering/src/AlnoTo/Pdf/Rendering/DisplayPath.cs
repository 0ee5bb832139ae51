namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Fester Farbwert eines vektorisierten Haupttextes. PDF kennt je Farbraum verschiedene
/// Komponentenzahlen; <see cref="Kind"/> nennt die Art des Farbraums,
/// <see cref="SpaceName"/> optional seinen Namen.
/// </summary>
public readonly record struct DisplayColor(
    DisplayColorSpaceKind Kind,
    IReadOnlyList<double> Components,
    string? SpaceName = null)
{
    /// <summary>
    /// Black is DeviceGray with a single component of 0.
    /// </summary>
    public static DisplayColor Black { get; } = new(DisplayColorSpaceKind.DeviceGray, new double[] { 0 });
}

/// <summary>Ein Segment eines Anzeigepfads mit seinem Endpunkt.</summary>
public abstract record DisplaySegment
{
    public abstract double EndX { get; }

    public abstract double EndY { get; }
}

/// <summary>
/// A straight segment ends at its own coordinates.
/// </summary>
public sealed record LineSegment(double X, double Y) : DisplaySegment()
{
    public override double EndX => X;

    public override double EndY => Y;
}

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Ein Pinseltupfer im relativen Koordinatenraum, 0 bis 1 auf beiden Achsen.</summary>
public sealed record BrushPoint
{
    public double X { get; }
    public double Y { get; }

    public BrushPoint(double x, double y)
    {
        // Coordinates outside 0 to 1 are not rejected here. Grid.Build's bounding box covers them
        // too.
        this.X = PhotoMask.Finite(x, nameof(x));
        this.Y = PhotoMask.Finite(y, nameof(y));
    }
}

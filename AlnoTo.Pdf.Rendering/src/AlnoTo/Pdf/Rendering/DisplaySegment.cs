namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Ein Segment eines Pfads in der Anzeigeliste.
/// </summary>
public abstract record DisplaySegment
{
    /// <summary>Endpunkt des Segments.</summary>
    public abstract double EndX { get; }
    /// <inheritdoc cref="EndX"/>
    public abstract double EndY { get; }
}

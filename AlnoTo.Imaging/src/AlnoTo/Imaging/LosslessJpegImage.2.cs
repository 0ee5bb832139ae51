namespace AlnoTo.Imaging;

/// <summary>
/// Das Ergebnis der Dekodierung eines verlustfreien JPEG-Bildes.
/// </summary>
/// <param name="Width">Die Breite in Bildpunkten.</param>
/// <param name="Height">Die Hoehe in Bildpunkten.</param>
/// <param name="Components">Die Zahl der Komponenten.</param>
/// <param name="Precision">Die Bittiefe je Probe.</param>
/// <param name="Samples">Die Proben.</param>
public sealed record LosslessJpegImage(int Width, int Height, int Components, int Precision, ushort[] Samples)
{
    /// <summary>Die Breite in Bildpunkten.</summary>
    public int Width { get; init; } = Width;

    /// <summary>Die Hoehe in Bildpunkten.</summary>
    public int Height { get; init; } = Height;

    /// <summary>Die Zahl der Komponenten.</summary>
    public int Components { get; init; } = Components;

    /// <summary>Die Bittiefe je Probe.</summary>
    public int Precision { get; init; } = Precision;

    /// <summary>Die Proben.</summary>
    public ushort[] Samples { get; init; } = Samples;
}

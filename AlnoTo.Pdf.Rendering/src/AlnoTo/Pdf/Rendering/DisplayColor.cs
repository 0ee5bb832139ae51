namespace AlnoTo.Pdf.Rendering;

/// <summary>Eine aufgelöste Farbe: Farbraum-Art, Komponenten und optional der Name des Farbraums.</summary>
public readonly record struct DisplayColor(
    DisplayColorSpaceKind Kind, IReadOnlyList<double> Components, string? SpaceName = null)
{
    /// <summary>Schwarz im Grauraum (0).</summary>
    public static DisplayColor Black { get; }
        = new(DisplayColorSpaceKind.DeviceGray, new double[] { 0d });
}

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ausgabebezogene Einstellungen für den Export eines Fotos.
/// </summary>
public sealed record PhotoExportOptions
{
    /// <summary>Längste Kante der Ausgabe in Pixeln; <c>null</c> belässt die Größe.</summary>
    public int? LongEdge { get; init; }

    /// <summary>Ausgabegerechte Nachschärfung.</summary>
    public OutputSharpening Sharpening { get; init; }

    /// <summary>Zielmedium der Ausgabe.</summary>
    public OutputMedium Medium { get; init; }

    /// <summary>Druckauflösung der Ausgabe.</summary>
    public int? OutputPpi { get; init; }

    /// <summary>Obergrenze für Halos beim Nachschärfen.</summary>
    public double HaloLimit { get; init; }

    /// <summary>Signatur als entpacktes RGBA-Bild zum Überlagern.</summary>
    public RgbaImage? Watermark { get; init; }

    /// <summary>Ecke der Signatur.</summary>
    public WatermarkCorner WatermarkCorner { get; init; } = WatermarkCorner.BottomRight;

    /// <summary>Rand der Signatur in Pixeln der Ausgabe.</summary>
    public int WatermarkMargin { get; init; } = 16;

    /// <summary>Deckkraft der Signatur von 0 bis 1.</summary>
    public double WatermarkOpacity { get; init; } = 0.5;

    /// <summary>Welche Metadaten die Ausgabe mitliefert.</summary>
    public ExportMetadata Metadata { get; init; } = ExportMetadata.All;
}

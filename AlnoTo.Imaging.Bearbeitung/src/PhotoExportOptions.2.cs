namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die Einstellungen für die Ausgabe eines Fotos: Größe, Schärfung, Wasserzeichen und Metadaten.</summary>
public sealed record PhotoExportOptions
{
    /// <summary>Die größere Bildseite in Pixeln; <see langword="null"/> behält die
    /// Quellabmessungen.</summary>
    public int? LongEdge { get; init; }

    /// <summary>Die Schärfung des Ausgangs.</summary>
    public OutputSharpening Sharpening { get; init; }

    /// <summary>Das Ausgabemedium, auf das die Schärfung abgestimmt wird.</summary>
    public OutputMedium Medium { get; init; }

    /// <summary>Die Ausgabeauflösung in PPI; <see langword="null"/>, wenn keine angegeben ist.</summary>
    public int? OutputPpi { get; init; }

    /// <summary>Die Halo-Grenze der Schärfung.</summary>
    public double HaloLimit { get; init; }

    /// <summary>Das einzubrennende Wasserzeichen; <see langword="null"/> brennt keines ein.</summary>
    public RgbaImage? Watermark { get; init; }

    /// <summary>Die Ecke des Wasserzeichens — ohne <see cref="Watermark"/> folgenlos.</summary>
    public WatermarkCorner WatermarkCorner { get; init; } = WatermarkCorner.BottomRight;

    /// <summary>Der Abstand des Wasserzeichens zum Bildrand.</summary>
    public int WatermarkMargin { get; init; } = 16;

    /// <summary>Die Deckkraft des Wasserzeichens.</summary>
    public double WatermarkOpacity { get; init; } = 0.5;

    /// <summary>Welche Metadaten die Ausgabe mitschreibt.</summary>
    public ExportMetadata Metadata { get; init; } = ExportMetadata.All;
}

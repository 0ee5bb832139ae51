namespace AlnoTo.Imaging;

/// <summary>
/// Unterabtastung der Chroma-Komponenten beim JPEG-Kodieren.
/// </summary>
public enum JpegSubsampling
{
    /// <summary>
    /// Horizontal und vertikal halbierte Chroma-Komponenten.
    /// </summary>
    Yuv420,

    /// <summary>
    /// Horizontal halbierte Chroma-Komponenten.
    /// </summary>
    Yuv422,

    /// <summary>
    /// Nicht unterabgetastete Chroma-Komponenten.
    /// </summary>
    Yuv444,
}

/// <summary>
/// Optionen fuer <see cref="JpegEncoder.Encode"/>.
/// </summary>
public sealed class JpegEncoderOptions
{
    /// <summary>
    /// Unterabtastung der Chroma-Komponenten (nur bei RGB wirksam).
    /// </summary>
    public JpegSubsampling Subsampling { get; init; }

    /// <summary>
    /// <c>true</c> fuer progressive, <c>false</c> fuer sequentielle Kodierung.
    /// </summary>
    public bool Progressive { get; init; }

    /// <summary>
    /// Qualitaetsstufe 1..100 zur Skalierung der Standard-Quantisierungstabellen.
    /// </summary>
    public int Quality { get; init; } = 80;
}

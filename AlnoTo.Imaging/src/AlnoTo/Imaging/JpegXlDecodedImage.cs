namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiertes JXL-Ergebnis. Samples sind interleaved in Reihenfolge der
/// Frame-Header: zuerst <see cref="ColourChannels"/> Farbkanäle, danach
/// <see cref="ExtraChannels"/> Extra-Kanäle (inkl. Alpha).
/// </summary>
public sealed record JpegXlDecodedImage(
    int Width,
    int Height,
    int ColourChannels,
    int ExtraChannels,
    int BitsPerSample,
    int[] Samples,
    int AlphaChannel = -1) {
    /// <summary>Anzahl Samples pro Pixel (Farb- + Extra-Kanäle).</summary>
    public int SamplesPerPixel => ColourChannels + ExtraChannels;
}

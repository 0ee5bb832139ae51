namespace AlnoTo.Imaging;

/// <summary>
/// Die ausgepackten Abtastwerte eines PNG-Bildes im Farbtyp <see cref="ColorType"/>: Farbwerte, getrennter Alpha-Kanal
/// (falls vorhanden) und die Palette bei Palettenbildern.
/// </summary>
public sealed record PngSamples(
    int Width,
    int Height,
    int ColorType,
    byte[] Color,
    byte[]? Alpha,
    byte[]? Palette);

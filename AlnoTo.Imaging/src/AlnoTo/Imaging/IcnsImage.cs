namespace AlnoTo.Imaging;

/// <summary>
/// Ein Bild eines ICNS-Symbols mit seinem OSType-Code.
/// </summary>
public sealed record IcnsImage(RgbaImage Image, string OsType);

namespace AlnoTo.Layout;

/// <summary>
/// Ausrichtung einer gefüllten Grafik: eine gleichmässige Mittenverschiebung,
/// ein Drehwinkel und ein horizontales Spiegeln werden gemeinsam interpretiert.
/// </summary>
public sealed record GradientPlacement(
    double CenterX,
    double CenterY,
    double Width,
    double Height,
    double RotationDegrees,
    bool Mirrored);

namespace AlnoTo.Grafik;

/// <summary>
/// Eine Ecke eines Gitterdreiecks mit ihrer Farbe.
/// </summary>
public readonly record struct GitterPunkt(double X, double Y, byte R, byte G, byte B);

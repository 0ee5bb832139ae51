namespace AlnoTo.Layout;

/// <summary>
/// Eine Rasterspur: feste Breite in Punkt
/// (<see cref="Fixed(double)"/>) oder Anteil am freien Platz
/// (<see cref="Fraction(double)"/>).
/// </summary>
public readonly record struct GridTrack
{
    private GridTrack(bool isFraction, double value)
    {
        IsFraction = isFraction;
        Value = value;
    }

    /// <summary><c>true</c> beim Anteils-, <c>false</c> beim Festmass-Modus.</summary>
    public bool IsFraction { get; }

    /// <summary>Der Spaltenfaktor (Fraction) bzw. die Punktbreite (Fixed).</summary>
    public double Value { get; }

    /// <summary>Fester Anteil in Punkt; negative Werte werden auf 0 geklammert.</summary>
    public static GridTrack Fixed(double points) => new(false,
        double.IsFinite(points) ? Math.Max(0, points) : 0);

    /// <summary>Anteils-Spalte; der Faktor teilt den Platz neben festen Spuren.</summary>
    public static GridTrack Fraction(double fraction = 1.0) => new(true,
        double.IsFinite(fraction) ? Math.Max(0, fraction) : 0);
}

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Eine Spalte: Position, Unterkante, Breite und Höhe; Oben ergibt sich aus Unten und Höhe.</summary>
public sealed record Spalte(double X, double Unten, double Breite, double Hoehe)
{
    /// <summary>
    /// Y grows upward here: Unten 100 and Hoehe 250 give Oben 350.
    /// </summary>
    public double Oben => Unten + Hoehe;
}

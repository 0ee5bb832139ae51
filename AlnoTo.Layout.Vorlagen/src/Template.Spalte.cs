namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Bereich einer Spalte: linke Kante, Unterkante, Breite und Höhe;
/// die Oberkante ergibt sich aus Unten + Hoehe.
/// </summary>
public sealed record Spalte(double X, double Unten, double Breite, double Hoehe)
{
    /// <summary>
    /// Computed on each read, never stored; Unten 20 plus Hoehe 5 gives 25.
    /// </summary>
    public double Oben => Unten + Hoehe;
}

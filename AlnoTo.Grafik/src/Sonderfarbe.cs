using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Eine Sonderfarbe (eigene Druckplatte) mit ihrem Vollton; eine Komponente, der Ton.
/// </summary>
/// <param name="Name">Name des Farbmittels.</param>
/// <param name="Vollton">Der Vollton, in CMYK.</param>
public sealed record Sonderfarbe(string Name, IReadOnlyList<double> Vollton) : Farbraum
{
    public override int Komponenten => 1;
}

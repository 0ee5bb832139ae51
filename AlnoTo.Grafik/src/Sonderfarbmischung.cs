using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Mehrere Sonderfarben in einem Farbraum; je Farbmittel eine Komponente.
/// </summary>
/// <param name="Namen">Namen der Farbmittel.</param>
/// <param name="Volltoene">Der Vollton je Farbmittel, in CMYK.</param>
public sealed record Sonderfarbmischung(IReadOnlyList<string> Namen, IReadOnlyList<IReadOnlyList<double>> Volltoene) : Farbraum
{
    public override int Komponenten => Namen.Count;
}

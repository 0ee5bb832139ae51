using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Element der flachen Anzeigeliste mit seinem aufgeloesten Stil.
/// </summary>
/// <param name="Folge">Position des Elements in der Zeichenfolge.</param>
/// <param name="Stil">Der Stil, mit dem das Element gezeichnet wird.</param>
public abstract record AnzeigeElement(int Folge, AnzeigeStil Stil);

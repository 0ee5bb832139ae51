using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Eine Beschneidung.
    /// </summary>
    public sealed record AnzeigeBeschneidung(int Folge, AnzeigeStil Stil, AnzeigeFormArt Art, IReadOnlyList<double> Werte, IReadOnlyList<PfadSchritt> Pfad, bool GeradeUngerade) : AnzeigeElement(Folge, Stil)
    {

    }
}

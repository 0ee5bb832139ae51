using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /*
     * Form: Liniensegmente oder gebogene Flaechen.
     */

    /// <summary>
    /// Eine Form aus Segmenten.
    /// </summary>
    public sealed record AnzeigeForm
        (int Folge, AnzeigeStil Stil, AnzeigeFormArt Art, IReadOnlyList<double> Werte,
        IReadOnlyList<PfadSchritt> Pfad, bool Fuellen, bool Konturieren, bool GeradeUngerade) : AnzeigeElement(Folge, Stil)
    {

    }
}

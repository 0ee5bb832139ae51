namespace AlnoTo.Layout
{
    /*
     * Gruppenende in der Layoutliste.
     */

    /// <summary>
    /// Ende einer Gruppe in der Layoutliste.
    /// </summary>
    public sealed record AnzeigeGruppenEnde(int Folge, AnzeigeStil Stil) : AnzeigeElement(Folge, Stil)
    {

    }
}

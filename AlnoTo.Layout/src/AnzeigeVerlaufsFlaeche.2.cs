/*
 * Wraps one AnzeigeVerlauf as a page element, passing Folge and Stil to AnzeigeElement. Because
 * Verlauf is abstract, record equality also requires both gradients to have the same concrete
 * type.
 */
namespace AlnoTo.Layout;

/// <summary>
/// Feststehender Verlauf auf unveraenderlicher Flaeche.
/// </summary>
public sealed record AnzeigeVerlaufsFlaeche : AnzeigeElement
{
    #region Konstruktoren

    public AnzeigeVerlaufsFlaeche(int Folge, AnzeigeStil Stil, AnzeigeVerlauf Verlauf)
        : base(Folge, Stil)
    {
        this.Verlauf = Verlauf;
    }

    #endregion

    #region Eigenschaften

    public AnzeigeVerlauf Verlauf { get; init; }

    #endregion

    #region Methoden

    public void Deconstruct(out int Folge, out AnzeigeStil Stil, out AnzeigeVerlauf Verlauf)
    {
        Folge = this.Folge;
        Stil = this.Stil;
        Verlauf = this.Verlauf;
    }

    #endregion
}

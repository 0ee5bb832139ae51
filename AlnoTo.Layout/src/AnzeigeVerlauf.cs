/*
 * Pairs a Position with an AnzeigeFarbe as one stop, and gives every gradient kind a shared
 * abstract base holding the stop list and the ErweiterungAnfang and ErweiterungEnde flags.
 * Deconstruct hands back these three shared values in constructor order.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Haltepunkt eines <see cref="AnzeigeVerlauf">Verlaufs</see>.
/// </summary>
public readonly record struct AnzeigeHalt(double Position, AnzeigeFarbe Farbe);

/// <summary>
/// Feststehender Verlauf aus Haltepunkten.
/// </summary>
public abstract record AnzeigeVerlauf
{
    #region Konstruktoren

    /// <summary>
    /// Protected, so only derived records can create a gradient; the Halte list is kept as passed,
    /// with no sorting or range checks.
    /// </summary>
    protected AnzeigeVerlauf(IReadOnlyList<AnzeigeHalt> Halte, bool ErweiterungAnfang,
        bool ErweiterungEnde)
    {
        this.Halte = Halte;
        this.ErweiterungAnfang = ErweiterungAnfang;
        this.ErweiterungEnde = ErweiterungEnde;
    }

    #endregion

    #region Eigenschaften

    public IReadOnlyList<AnzeigeHalt> Halte { get; init; }

    public bool ErweiterungAnfang { get; init; }

    public bool ErweiterungEnde { get; init; }

    #endregion

    #region Methoden

    public void Deconstruct(out IReadOnlyList<AnzeigeHalt> Halte, out bool ErweiterungAnfang,
        out bool ErweiterungEnde)
    {
        Halte = this.Halte;
        ErweiterungAnfang = this.ErweiterungAnfang;
        ErweiterungEnde = this.ErweiterungEnde;
    }

    #endregion
}

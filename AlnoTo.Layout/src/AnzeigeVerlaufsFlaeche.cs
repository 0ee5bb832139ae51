namespace AlnoTo.Layout;

/// <summary>Eine farbverlaufsgefuellte Flaeche.</summary>
public sealed record AnzeigeVerlaufsFlaeche(int Folge, AnzeigeStil Stil, AnzeigeVerlauf Verlauf) : AnzeigeElement(Folge, Stil);

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ergebnis der Produktion aus einer Vorlage: das fertige Dokument, was nicht wie vorgesehen ging
/// (<see cref="Funde"/>) und was auf Seiten nicht untergebracht werden konnte (<see cref="Bericht"/>).
/// </summary>
public sealed record VorlagenErgebnis(
    LayoutDocument Dokument,
    IReadOnlyList<VorlagenFund> Funde,
    LayoutReport Bericht);

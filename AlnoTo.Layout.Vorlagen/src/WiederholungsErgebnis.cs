using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Ergebnis einer Vorlagen-Befüllung.</summary>
public sealed record WiederholungsErgebnis(
    int Gesetzt,
    int Ausgelassen,
    IReadOnlyList<LayoutPage> Seiten,
    LayoutReport Bericht,
    IReadOnlyList<VorlagenFund> Funde);

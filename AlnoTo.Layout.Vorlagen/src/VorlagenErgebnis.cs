using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Das Ergebnis einer Erzeugung: das Dokument, die Funde und der Bericht.</summary>
public sealed record VorlagenErgebnis(
    LayoutDocument Dokument,
    IReadOnlyList<VorlagenFund> Funde,
    LayoutReport Bericht);

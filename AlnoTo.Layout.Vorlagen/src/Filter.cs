using AlnoTo.Formeln;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Filter für das Befüllen eines Detailbereichs aus einer Datenquelle:
/// ein <see cref="Pfad"/> und ein optionaler Vergleichswert <see cref="Gleich"/>.
/// </summary>
public sealed record Filter(DatenPfad Pfad, string? Gleich = null);

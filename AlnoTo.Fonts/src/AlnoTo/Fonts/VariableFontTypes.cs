namespace AlnoTo.Fonts;

/// <summary>
/// Eine Variationsachse einer variablen OpenType/CFF2-Schrift (<c>fvar</c>) – <c>tag</c> ist die 4-Zeichen-Kennung
/// (<c>wght</c>, <c>wdth</c>, <c>slnt</c>, …), <c>min</c>/<c>default</c>/<c>max</c> die Benutzer-Koordinaten.
/// </summary>
public sealed record VariableFontAxis(string Tag, string Name, double Min, double Default, double Max);

/// <summary>
/// Ein eingefrorener Master einer OpenType/CFF2-Schrift – die <c>font</c>-Datei an ihren Variationskoordinaten
/// (<c>Font</c>) und die Koordinaten je Achsenkennung (<c>Coordinates</c>, Tag → Wert).
/// </summary>
/// <param name="Font">Die statische Schrift an den Variationskoordinaten.</param>
/// <param name="Coordinates">Die Variationskoordinaten je Achsenkennung.</param>
public sealed record VariableFontMaster(ReadOnlyMemory<byte> Font, IReadOnlyDictionary<string, double> Coordinates);

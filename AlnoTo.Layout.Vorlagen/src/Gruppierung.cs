namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine Gruppierung nach einem Schlüssel-Pfad, mit optionalem Kopf und Fuss.
/// KopfWiederholen gibt an, ob der Kopf wiederholt wird.
/// </summary>
public sealed record Gruppierung(DatenPfad Schluessel, Template? Kopf = null, Template? Fuss = null, bool KopfWiederholen = true);

/// <summary>Sortierschlüssel, aufsteigend oder absteigend.</summary>
public sealed record Sortierung(DatenPfad Schluessel, bool Absteigend = false);

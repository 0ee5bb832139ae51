using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Bedingte Ausgabe: stimmt der Datenwert unter dem Pfad mit dem Vergleichswert überein,
/// läuft der Dann-Zweig, sonst der Sonst-Zweig.
/// </summary>
public sealed record BedingungSchritt(DatenPfad Pfad, string Gleich,
    IReadOnlyList<AblaufSchritt> Dann, IReadOnlyList<AblaufSchritt>? Sonst = null) : AblaufSchritt;

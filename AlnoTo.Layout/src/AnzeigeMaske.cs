using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Feststehende Maskierung einer einzelnen Seite.
/// </summary>
/// <param name="Luminanz">
/// Maskiert nach Helligkeit statt nach Deckkraft.
/// </param>
/// <param name="Inhalt">
/// Der Inhalt der Maske.
/// </param>
public sealed record AnzeigeMaske(bool Luminanz, IReadOnlyList<AnzeigeElement> Inhalt);

using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Die flache Anzeigeliste eines Blattes: die Elemente in Stapelreihenfolge
/// vom Hintergrund nach vorne.
/// </summary>
/// <param name="Breite">Breite des Blattes in Punkten.</param>
/// <param name="Hoehe">Hoehe des Blattes in Punkten.</param>
/// <param name="Elemente">Die Elemente in Stapelreihenfolge.</param>
/// <param name="Funde">Anzahl der Funde je Schluessel.</param>
public sealed record Anzeigeliste(
    double Breite,
    double Hoehe,
    IReadOnlyList<AnzeigeElement> Elemente,
    IReadOnlyDictionary<string, int> Funde);

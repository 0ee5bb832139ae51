using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine benannte Aggregation über einen <see cref="DatenPfad"/>: Summe, Mittel, Minimum, Maximum
/// oder Anzahl der Werte einer Folge von Daten-Knoten.
/// </summary>
/// <param name="Name">Der Name, unter dem das Ergebnis abgelegt wird (nicht leer).</param>
/// <param name="Pfad">Der auszuwertende <see cref="DatenPfad"/>; nur bei <see cref="SummenArt.Anzahl"/> darf er fehlen.</param>
/// <param name="Art">Die <see cref="SummenArt"/>.</param>
public sealed record Summe(string Name, DatenPfad Pfad,
                           SummenArt Art = SummenArt.Summe)
{
    /// <summary>Der Name des Ergebnisses.</summary>
    public string Name { get; } = !string.IsNullOrWhiteSpace(Name)
        ? Name
        : throw new ArgumentException("Der Summenname darf nicht leer sein.", nameof(Name));

    /// <summary>Der auszuwertende Pfad (bei einer Anzahl auch <c>null</c>).</summary>
    public DatenPfad Pfad { get; } = Pfad is not null || Art == SummenArt.Anzahl
        ? Pfad
        : throw new ArgumentNullException(nameof(Pfad));

    /// <summary>
    /// Berechnet die gegebenen Summen über die Daten-Knoten und liefert je Summen-Name den Wert.
    /// Nicht numerische Werte gehen nicht in die Rechnung ein; ohne numerischen Wert ist das
    /// Ergebnis leer, außer bei einer Summe.
    /// </summary>
    /// <param name="summen">Die zu berechnenden Summen.</param>
    /// <param name="elemente">Die Daten-Knoten.</param>
    /// <returns>Je Summen-Name der berechnete <see cref="DatenWert"/>.</returns>
    public static IReadOnlyDictionary<string, DatenWert> Rechne(
        IReadOnlyList<Summe> summen, IReadOnlyList<IDatenKnoten> elemente)
    {
        // When two Summe objects share a Name, the later one overwrites the earlier one's result.
        ArgumentNullException.ThrowIfNull(summen);
        ArgumentNullException.ThrowIfNull(elemente);
        var werte = new Dictionary<string, DatenWert>(StringComparer.Ordinal);
        foreach (var summe in summen)
        {
            if (summe.Art == SummenArt.Anzahl)
            {
                // Ohne Pfad zählen alle Knoten, sonst nur die mit nicht leerem Wert.
                var anzahl = summe.Pfad is null
                    ? elemente.Count
                    : elemente.Count(e =>
                    {
                        var wert = summe.Pfad.Wert(e);
                        return !wert.IstLeer && wert.AlsText().Length > 0;
                    });
                werte[summe.Name] = DatenWert.AusZahl(anzahl);
                continue;
            }
            var zahlen = new List<decimal>();
            foreach (var element in elemente)
            {
                var wert = summe.Pfad.Wert(element);
                // Values that do not parse as numbers are skipped rather than treated as zero.
                // Example: 2, 3 and "x" give a mean of 2.5, because the sum of 5 is divided by 2.
                if (wert.TryAlsZahl(out var zahl))
                {
                    zahlen.Add(zahl);
                }
            }
            // With no numbers, Summe gives 0, while the other kinds give Leer. This guard also
            // keeps Min and Max from throwing on an empty list and Mittel from dividing by zero.
            // Because decimal arithmetic is checked, a huge total throws OverflowException.
            werte[summe.Name] = zahlen.Count == 0 && summe.Art != SummenArt.Summe
                ? DatenWert.Leer
                : DatenWert.AusZahl(summe.Art switch
                {
                    SummenArt.Summe => zahlen.Sum(),
                    SummenArt.Mittel => zahlen.Sum() / zahlen.Count,
                    SummenArt.Min => zahlen.Min(),
                    _ => zahlen.Max(),
                });
        }
        return werte;
    }
}

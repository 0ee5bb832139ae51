using AlnoTo.Formeln;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine Summe über Elemente: Name, Pfad und Art. Ohne Angabe der Art wird die <b>Summe</b>
/// angenommen; nur bei der Anzahl darf der Pfad fehlen.
/// </summary>
public sealed record Summe(string Name, DatenPfad? Pfad, SummenArt Art = SummenArt.Summe)
{
    public SummenArt Art { get; init; } = Art;

    /// <summary>Der Name des Summen-Slots (Bindung im Layout).</summary>
    public string Name { get; } = !string.IsNullOrWhiteSpace(Name)
        ? Name
        : throw new ArgumentException("Eine Summe braucht einen Namen.", nameof(Name));

    /// <summary>Der Pfad relativ zum Element - <c>null</c> nur bei der Anzahl.</summary>
    public DatenPfad? Pfad { get; } = Pfad
        ?? (Art == SummenArt.Anzahl ? null : throw new ArgumentNullException(nameof(Pfad)));

    /// <summary>
    /// Berechnet die Summen über die Elemente, je Summe ein Eintrag unter ihrem Namen.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Summe/Mittel/Min/Max verrechnen nur Elemente, deren Pfad einen Zahlenwert liefert. Ohne
    /// Zahlenwerte ergibt die Summe <c>0</c>, Mittel/Min/Max einen <b>Leerwert</b>.
    /// </para>
    /// <para>
    /// Die <b>Anzahl</b> zählt ohne Pfad die Elemente, mit Pfad die Elemente, bei denen der Pfad
    /// einen nicht leeren Wert liefert.
    /// </para>
    /// </remarks>
    public static IReadOnlyDictionary<string, DatenWert> Rechne(
        IReadOnlyList<Summe> summen, IReadOnlyList<IDatenKnoten> elemente)
    {
        ArgumentNullException.ThrowIfNull(summen);
        ArgumentNullException.ThrowIfNull(elemente);
        var werte = new Dictionary<string, DatenWert>(StringComparer.Ordinal);
        foreach (var s in summen)
        {
            if (s.Art == SummenArt.Anzahl)
            {
                // ohne Pfad die der Elemente, mit Pfad die der Elemente mit nicht leerem Wert
                var anzahl = s.Pfad is { } anzahlPfad
                    ? elemente.Count(e =>
                    {
                        var twins = anzahlPfad.Wert(e);
                        // A value that is not empty but has empty text is not counted either.
                        return !twins.IstLeer && twins.AlsText().Length > 0;
                    })
                    : elemente.Count;
                // Results are stored by name, so a later entry with a duplicate name overwrites an
                // earlier one.
                werte[s.Name] = DatenWert.AusZahl(anzahl);
                continue;
            }
            var zahlen = new List<decimal>();
            foreach (var element in elemente)
                if (s.Pfad!.Wert(element).TryAlsZahl(out var z)) zahlen.Add(z);
            // Only the sum has a defined value for no numbers (0). Returning empty for the others
            // also avoids dividing by zero and calling Min/Max on an empty list.
            werte[s.Name] = zahlen.Count == 0 && s.Art != SummenArt.Summe
                ? DatenWert.Leer
                : DatenWert.AusZahl(s.Art switch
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

/// <summary>
/// <c>IDatenKnoten</c>-Hülle mit den berechneten Summen im <c>Attribute</c>-Dictionary -
/// die Summen lassen sich wie jedes andere Attribut binden, der Rest leitet an den Basisknoten durch.
/// </summary>
internal sealed class SummenKnoten : IDatenKnoten
{
    private readonly IDatenKnoten _basis;

    public SummenKnoten(IDatenKnoten basis, IReadOnlyDictionary<string, DatenWert> summen)
    {
        _basis = basis;
        var attribute = new Dictionary<string, DatenWert>(StringComparer.Ordinal);
        // Summen überschreiben Attribute gleichen Namens.
        foreach (var (k, v) in basis.Attribute)
            if (!summen.ContainsKey(k)) attribute[k] = v;
        foreach (var (k, v) in summen) attribute[k] = v;
        Attribute = attribute;
    }

    /// <summary>
    /// The remaining members read through to the base node on every access.
    /// </summary>
    public string Name => _basis.Name;
    public IReadOnlyDictionary<string, DatenWert> Attribute { get; }
    public DatenWert Inhalt => _basis.Inhalt;
    public IDatenKnoten? Eltern => _basis.Eltern;
    public IReadOnlyList<IDatenKnoten> Kinder => _basis.Kinder;
}

namespace AlnoTo.Ipp;

/// <summary>Eine Attributgruppe, angeführt von genau einer Trenner-Kennung.</summary>
public sealed class IppAttributeGroup
{
    /// <summary>
    /// Kept in insertion order. With duplicate names, Find returns the earliest.
    /// </summary>
    private readonly List<IppAttribute> _attributes = [];

    /// <summary>Baut eine leere Gruppe mit diesem Trenner.</summary>
    public IppAttributeGroup(IppDelimiterTag tag) => Tag = tag;

    /// <summary>Der führende Gruppen-Trenner.</summary>
    public IppDelimiterTag Tag { get; }

    /// <summary>Die enthaltenen Attribute in Lesereihenfolge.</summary>
    public IReadOnlyList<IppAttribute> Attributes => _attributes;

    /// <summary>Hängt ein Attribut an und liefert die Gruppe für verkettete Aufrufe.</summary>
    public IppAttributeGroup Add(IppAttribute attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        // Duplicate names are accepted and not merged.
        _attributes.Add(attribute);
        return this;
    }

    /// <summary>Erstes Attribut mit diesem Namen unter Beachtung der Gross-/Kleinschreibung.</summary>
    public IppAttribute? Find(string name) => _attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal));

    // Folgewerte werden nachtraeglich am letzten Attribut ergaenzt.
    internal void ReplaceLast(IppAttribute attribute) => _attributes[^1] = attribute;
}

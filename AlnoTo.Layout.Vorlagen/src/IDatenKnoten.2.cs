using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Baumsicht auf einen Datensatz: jeder Knoten hat Attribute (<see cref="Attribute"/>) und einen
/// Inhalt (<see cref="Inhalt"/>).
/// </summary>
public interface IDatenKnoten
{
    /// <summary>Elementname.</summary>
    string Name { get; }

    /// <summary>Knoten-Attribute als Name→Wert-Abbildung.</summary>
    IReadOnlyDictionary<string, DatenWert> Attribute { get; }

    /// <summary>Inhalt des Knotens.</summary>
    DatenWert Inhalt { get; }

    /// <summary>Eltern-Knoten.</summary>
    IDatenKnoten Eltern { get; }

    /// <summary>Kind-Knoten.</summary>
    IReadOnlyList<IDatenKnoten> Kinder { get; }
}

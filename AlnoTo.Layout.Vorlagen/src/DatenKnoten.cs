using System.Runtime.CompilerServices;


namespace AlnoTo.Layout.Vorlagen;


/// <summary>Ein veränderbarer Datenknoten mit Name, geordneten Attributen, Inhalt, Elternknoten und Kindknoten.</summary>
public sealed class DatenKnoten : IDatenKnoten
{
    /// <summary>
    /// The name comparer is fixed at construction and applies to every later Setze and attribute
    /// lookup.
    /// </summary>
    private readonly DataOverlay.OrderedAttributeMap attributListe;
    private readonly string knotenName;
    private DatenWert inhalt;
    private IDatenKnoten? eltern;


    /// <summary>
    /// Children are added only by FuegeHinzu, and nothing here removes them, so a child's parent
    /// link never changes once set.
    /// </summary>
    private readonly System.Collections.Generic.List<IDatenKnoten> kinder = [];
    /// <summary>Initialisiert den Knoten. Die Namenssuche der Attribute nutzt den Vergleich <paramref name="namenVergleich"/> (Vorgabe: ordinaler Vergleich, <c>Attribute["case"]</c> und <c>Attribute["CASE"]</c> sind dann verschieden).</summary>
    public DatenKnoten(string name, System.Collections.Generic.IEqualityComparer<string>? namenVergleich = null)
    {
        System.ArgumentNullException.ThrowIfNull(name, nameof(name));
        knotenName = name;
        attributListe = new DataOverlay.OrderedAttributeMap(namenVergleich ?? System.StringComparer.Ordinal);
    }



    /// <summary>Der Knotenname.</summary>
    public string Name => knotenName;


    /// <summary>Die Attribute in Einfügereihenfolge; gesetzt mit <see cref="Setze(string, DatenWert)"/>.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, DatenWert> Attribute => attributListe;


    /// <summary>Der Inhalt des Knotens.</summary>
    public DatenWert Inhalt { get => inhalt; set => inhalt = value; }

    /// <summary>Der Elternknoten, <see langword="null"/> am Wurzelknoten; gesetzt von <see cref="FuegeHinzu(DatenKnoten)"/>.</summary>
    public IDatenKnoten? Eltern { get => eltern; private set => eltern = value; }


    public System.Collections.Generic.IReadOnlyList<IDatenKnoten> Kinder => kinder;


    /// <summary>Setzt ein Attribut und liefert den Knoten zurück (Fluentform). Ein vorhandenes Attribut wird überschrieben und behält seinen Platz.</summary>
    public DatenKnoten Setze(string name, DatenWert wert)
    {
        System.ArgumentNullException.ThrowIfNull(name, nameof(name));
        attributListe.Assign(name, wert);
        return this;
    }


    /// <summary>Fügt einen Kindknoten hinzu, setzt dessen <see cref="Eltern"/> und liefert ihn zurück. Ein Knoten, der bereits einen Elternknoten hat, löst eine <see cref="System.InvalidOperationException"/> aus.</summary>
    public DatenKnoten FuegeHinzu(DatenKnoten kind)
    {
        System.ArgumentNullException.ThrowIfNull(kind, nameof(kind));
        // A node may belong to only one parent. Eltern being set is the guard for that.
        if (kind.Eltern is not null)
        {
            throw new System.InvalidOperationException($"Der DatenKnoten '{kind.Name}' gehört bereits zum Datenknoten '{kind.Eltern.Name}' und kann nicht nochmals hinzugefügt werden.");
        }
        kind.Eltern = this;
        kinder.Add(kind);
        return kind;
    }


    /// <summary>Baut einen Knoten, dessen Attribute die Textwerte der übergebenen <c>Feldname=Text</c>‑Paare sind.</summary>
    public static DatenKnoten AusFeldern(string name, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> felder, System.Collections.Generic.IEqualityComparer<string>? namenVergleich = null)
    {
        System.ArgumentNullException.ThrowIfNull(felder, nameof(felder));
        // The constructor rejects a null name.
        DatenKnoten knoten = new(name, namenVergleich);
        foreach (System.Collections.Generic.KeyValuePair<string, string> feld in felder)
        {
            string feldname;
            string text;
            // A repeated field name overwrites the earlier value but keeps its first position.
            // Null text becomes an empty value, and a null field name throws in Setze.
            feld.Deconstruct(out feldname, out text);
            knoten.Setze(feldname, DatenWert.AusText(text));
        }
        return knoten;
    }

    public override string ToString() => Name;
}

/*
 * Parses slash-separated path text once into an immutable array of PathSegment steps and evaluates
 * it against a tree of IDatenKnoten. TryLies splits the text and lets LiesSchritt check each
 * piece, returning the first error prefixed with the whole path; Lies turns that error into a
 * FormatException. Knoten applies the steps to a set of nodes that starts at the given node or at
 * its root. FindeWert, shared by Wert and GibtEs, resolves every step but the last through Knoten
 * and reads the value from the last step.
 */
namespace AlnoTo.Layout.Vorlagen;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

// Ein Datenpfad: durch Schrägstriche getrennte Schritte — ein Kindelement-Name
// mit optionalem Index `[n]`, ein Schritt zum Elternknoten oder zum Knoten
// selbst und `@Name` für ein Attribut als letzter Schritt. Ein führender
// Schrägstrich lässt den Pfad an der Wurzel des Datenbaums beginnen.
public sealed class DatenPfad
{
    private readonly PathSegment[] schritte;
    private readonly string text;
    private readonly bool istAbsolut;

    private DatenPfad(string text, bool istAbsolut, PathSegment[] schritte)
    {
        this.text = text;
        this.istAbsolut = istAbsolut;
        this.schritte = schritte;
    }

    // Der Text des Pfads, wie er geschrieben worden ist.
    public string Text => text;

    // Kennzeichnet den Pfad als von der Wurzel des Datenbaums ausgehend.
    public bool IstAbsolut => istAbsolut;

    // Kennzeichnet den Pfad als mit einem Attributschritt endend.
    public bool EndetAufAttribut => schritte.Length != 0 && schritte[^1].Kind == SegmentKind.Attribute;

    // Liest einen Datenpfad.
    public static DatenPfad Lies(string text)
    {
        return TryLies(text, out var pfad, out var fehler)
            ? pfad
            : throw new FormatException(fehler);
    }

    public static bool TryLies(string text, [NotNullWhen(true)] out DatenPfad? pfad, [NotNullWhen(false)] out string? fehler)
    {
        pfad = null;
        // Null and whitespace-only text count as empty; the trimmed text is what Text later
        // returns.
        var start = text?.Trim() ?? string.Empty;

        if (start.Length == 0)
        {
            fehler = Resources.StringTable.GetString16();
            return false;
        }

        var istAbsolut = start.StartsWith('/');
        // A lone `/` leaves an empty body and zero steps, which is a valid path to the root.
        var koerper = istAbsolut ? start[1..] : start;
        var liste = new List<PathSegment>();

        if (koerper.Length > 0)
        {
            // Split keeps empty pieces, so `a//b` or a trailing slash produces an empty step that
            // LiesSchritt rejects.
            var teile = koerper.Split('/');
            for (var i = 0; i < teile.Length; i++)
            {
                // Only the last piece may be an attribute step, which is why the flag is passed.
                if (!LiesSchritt(teile[i].Trim(), i == teile.Length - 1, out var schritt, out fehler))
                {
                    fehler = Resources.StringTable.GetString17() + start + Resources.StringTable.GetString18() + fehler;
                    return false;
                }

                liste.Add(schritt);
            }
        }

        pfad = new(start, istAbsolut, [.. liste]);
        fehler = null;
        return true;
    }

    static bool LiesSchritt(string teil, bool istLetzter, out PathSegment schritt, [NotNullWhen(false)] out string? fehler)
    {
        schritt = default;
        fehler = null;

        switch (teil)
        {
            case "":
                fehler = Resources.StringTable.GetString21();
                return false;
            case var _ when teil == Resources.StringTable.GetString19():
                schritt = new(SegmentKind.Self, Resources.StringTable.GetString7(), 0);
                return true;
            case var _ when teil == Resources.StringTable.GetString20():
                schritt = new(SegmentKind.Parent, Resources.StringTable.GetString7(), 0);
                return true;
        }

        // teil is not empty here, because the empty case has already returned.
        if (teil[0] == '@')
        {
            // A bare `@` leaves an empty name, which IstGueltigerName rejects.
            var attributName = teil[1..];
            if (!istLetzter)
            {
                fehler = Resources.StringTable.GetString22() + teil + Resources.StringTable.GetString23();
                return false;
            }

            if (!IstGueltigerName(attributName))
            {
                fehler = Resources.StringTable.GetString24() + teil + Resources.StringTable.GetString25();
                return false;
            }

            schritt = new(SegmentKind.Attribute, attributName, 0);
            return true;
        }

        // Ein Index in eckigen Klammern am Namensende wählt das n-te gleichnamige Kind: `Preis[2]`.
        var index = 0;
        var klammer = teil.IndexOf('[', StringComparison.Ordinal);
        var elementName = teil;
        if (klammer >= 0)
        {
            // For `Preis[2]`, klammer is 5 and the span between the brackets is `2`, giving index
            // 2 and name `Preis`. NumberStyles.None refuses signs and spaces, `[]` fails to parse,
            // and text after `]` fails EndsWith. Index 0 is refused so that 0 keeps meaning no
            // index was given.
            if (!teil.EndsWith(']')
                || !int.TryParse(teil.AsSpan(klammer + 1, teil.Length - klammer - 2), NumberStyles.None, CultureInfo.InvariantCulture, out index)
                || index < 1)
            {
                fehler = Resources.StringTable.GetString24() + teil + Resources.StringTable.GetString26();
                return false;
            }

            elementName = teil[..klammer];
        }

        // This also catches `[2]`, where nothing comes before the bracket.
        if (!IstGueltigerName(elementName))
        {
            fehler = Resources.StringTable.GetString24() + elementName + Resources.StringTable.GetString27();
            return false;
        }

        schritt = new(SegmentKind.Child, elementName, index);
        return true;
    }

    /// <summary>
    /// A valid name is non-empty, contains none of the characters from the string table and has no
    /// control characters.
    /// </summary>
    static bool IstGueltigerName(string name) => name.Length > 0
                                && name.AsSpan().IndexOfAny(Resources.StringTable.GetString28()) < 0
                                && name.All(static zeichen => !char.IsControl(zeichen));

    // Die Knoten, die der Pfad ausgehend von `knoten` erreicht: ein absoluter Pfad
    // beginnt an der Wurzel des Datenbaums. Ein Eltern-Schritt jenseits der Wurzel
    // erreicht gar keinen Knoten — er wird dann ausgelassen.
    public IReadOnlyList<IDatenKnoten> Knoten(IDatenKnoten knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten, Resources.StringTable.GetString4());

        IEnumerable<IDatenKnoten> treffer = [istAbsolut ? Wurzel(knoten) : knoten];
        foreach (var schritt in schritte)
        {
            // Self keeps the set, and Child replaces each node by its matching children. Parent
            // maps each node to its parent and drops the root's missing one; siblings each yield
            // their common parent, so duplicates can arise. An attribute step falls to the default
            // and leaves the set unchanged, so a path ending on an attribute returns the owning
            // nodes.
            treffer = schritt.Kind switch
            {
                SegmentKind.Self => treffer,
                SegmentKind.Parent => treffer.Select(static k => k.Eltern).OfType<IDatenKnoten>(),
                SegmentKind.Child => treffer.SelectMany(k => PassendeKinder(k, schritt)),
                _ => treffer
            };
        }

        return [.. treffer];
    }

    // Der Wert des Pfads ausgehend von `knoten` — `DatenWert.Leer`, wenn der Pfad
    // keinen Wert findet.
    public DatenWert Wert(IDatenKnoten knoten) => FindeWert(knoten, out var wert) ? wert : DatenWert.Leer;

    // Kennzeichnet, ob der Pfad ausgehend von `knoten` einen Wert findet.
    public bool GibtEs(IDatenKnoten knoten) => FindeWert(knoten, out _);

    bool FindeWert(IDatenKnoten knoten, out DatenWert wert)
    {
        ArgumentNullException.ThrowIfNull(knoten, Resources.StringTable.GetString4());
        wert = DatenWert.Leer;
        // Without steps the value is the start node's own content, and it always counts as found.
        if (schritte.Length == 0)
        {
            var start = istAbsolut ? Wurzel(knoten) : knoten;
            wert = start.Inhalt;
            return true;
        }

        var letzter = schritte[^1];
        // All but the last step select the candidate nodes; the last step is read as a value
        // rather than as a node set.
        var vorgaenger = new DatenPfad(text, istAbsolut, schritte[..^1]);
        foreach (var kandidat in vorgaenger.Knoten(knoten))
        {
            switch (letzter.Kind)
            {
                case SegmentKind.Attribute:
                    if (kandidat.Attribute.TryGetValue(letzter.Name, out wert))
                    {
                        return true;
                    }

                    break;
                case SegmentKind.Child:
                    // An unindexed child step prefers an attribute of the same name on the
                    // candidate; once an index is given, only child elements count.
                    if (letzter.Index == 0 && kandidat.Attribute.TryGetValue(letzter.Name, out wert))
                    {
                        return true;
                    }

                    // The first matching child supplies its content; later candidates are tried
                    // only when this one yields nothing.
                    if (PassendeKinder(kandidat, letzter).FirstOrDefault() is { } kind)
                    {
                        wert = kind.Inhalt;
                        return true;
                    }

                    break;
                case SegmentKind.Parent:
                    if (kandidat.Eltern is { } eltern)
                    {
                        wert = eltern.Inhalt;
                        return true;
                    }
                    break;
                // A final Self step takes the first candidate's own content.
                default:
                    wert = kandidat.Inhalt;
                    return true;
            }
        }
        // Reset because the failed lookups above may have overwritten wert.
        wert = DatenWert.Leer;
        return false;
    }

    static IEnumerable<IDatenKnoten> PassendeKinder(IDatenKnoten knoten, PathSegment schritt)
    {
        var gleichnamige = knoten.Kinder.Where(kind => string.Equals(kind.Name, schritt.Name, StringComparison.Ordinal));
        // Index 0 keeps all same-named children, while index n skips n−1 and takes one. So `[2]`
        // gives the second child, and an index past the count gives none. Names compare ordinally,
        // so case matters.
        return schritt.Index == 0 ? gleichnamige : gleichnamige.Skip(schritt.Index - 1).Take(1);
    }

    static IDatenKnoten Wurzel(IDatenKnoten knoten)
    {
        while (knoten.Eltern is { } eltern)
        {
            knoten = eltern;
        }

        return knoten;
    }

    public override string ToString() => Text;

    /// <summary>
    /// Index is 0 when the step carries no `[n]`; for Self and Parent steps, Name is a fixed
    /// string-table value.
    /// </summary>
    readonly record struct PathSegment(SegmentKind Kind, string Name, int Index);

    enum SegmentKind
    {
        Child,
        Attribute,
        Parent,
        Self,
    }
}

using System.Globalization;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Die Ansicht eines Formularknotens, auf der ein Skript läuft.
/// </summary>
internal sealed class XfaSkriptKnoten
{
    private readonly XfaSkriptWelt _welt;
    /// <summary>
    /// Built lazily on first access to Kinder, then reused.
    /// </summary>
    private List<XfaSkriptKnoten>? _kinder;

    internal XfaSkriptKnoten(XfaKnoten knoten, XfaSkriptKnoten? eltern, XfaSkriptWelt welt)
    {
        Knoten = knoten;
        Eltern = eltern;
        _welt = welt;
    }

    internal XfaKnoten Knoten { get; }
    internal XfaSkriptKnoten? Eltern { get; }
    internal string Name => Knoten.Name;

    internal IReadOnlyList<XfaSkriptKnoten> Kinder
        => _kinder ??= Knoten.Kinder.Select(k => _welt.Huelle(k, this)).ToList();

    internal int Index
        => Eltern is null ? 0 : Eltern.Kinder.Where(k => k.Name == Name).TakeWhile(k => !ReferenceEquals(k, this)).Count();

    /// <summary>
    /// Ein Feld, dessen Eingabe oder Wert eine Zahl ist: numericEdit, integer, decimal oder float.
    /// </summary>
    internal bool IstZahl
        => Knoten.Art == XfaArt.Feld
        && (XfaVorlage.Kind(XfaVorlage.Kind(Knoten.Element, "ui"), "numericEdit") is not null
            || XfaVorlage.Kind(XfaVorlage.Kind(Knoten.Element, "value"), "integer") is not null
            || XfaVorlage.Kind(XfaVorlage.Kind(Knoten.Element, "value"), "decimal") is not null
            || XfaVorlage.Kind(XfaVorlage.Kind(Knoten.Element, "value"), "float") is not null);

    internal string? Wert
    {
        get
        {
            if (Knoten.Art == XfaArt.Gruppe)
            {
                // Eine Auswahlgruppe trägt keinen eigenen Wert; er ist der Wert des gewählten Eintrags.
                return Knoten.Kinder.FirstOrDefault(k => k.Gewaehlt)?.Wert;
            }
            if (Knoten.Element.ParentNode is XmlElement up && up.LocalName == "exclGroup"
                && Knoten.Art == XfaArt.Feld)
            {
                // Ein Feld in einer Auswahlgruppe: gewählt sein eigener Wert, sonst der Aus-Wert,
                // der zweite Eintrag seiner Liste.
                return Knoten.Gewaehlt ? Knoten.Wert : AusWert(Knoten.Element);
            }
            // Ein leerer Wert zählt als keiner.
            return !string.IsNullOrEmpty(Knoten.Wert) ? Knoten.Wert : null;
        }
        set
        {
            if (Knoten.Art == XfaArt.Gruppe)
            {
                // Gewählt wird der Eintrag mit dem Wert.
                foreach (XfaKnoten kind in Knoten.Kinder)
                {
                    // Every child with an equal value is chosen, and null clears them all.
                    // Geaendert is not set, so a selection alone does not start another pass.
                    kind.Gewaehlt = value is not null && kind.Wert == value;
                }
                return;
            }
            if (Knoten.Element.ParentNode is XmlElement up && up.LocalName == "exclGroup"
                && Knoten.Art == XfaArt.Feld)
            {
                // Chosen only when the value equals the first item; with no items AnWert is null
                // and the field is never chosen.
                bool an = value is not null && value == AnWert(Knoten.Element);
                if (an && Eltern is not null && Eltern.Knoten.Art == XfaArt.Gruppe)
                {
                    foreach (XfaKnoten geschwister in Eltern.Knoten.Kinder)
                    {
                        geschwister.Gewaehlt = false;
                    }
                }
                Knoten.Gewaehlt = an;
                return;
            }
            // Only fields and choices take a value; setting any other kind does nothing.
            if (Knoten.Art is XfaArt.Feld && Knoten.Wert != value)
            {
                Knoten.Wert = value;
                _welt.Geaendert = true;
            }
        }
    }

    /// <summary>
    /// Die Präsenz: die im Lauf gesetzte, sonst das Attribut <c>presence</c>, sonst <c>visible</c>.
    /// </summary>
    internal string Praesenz
    {
        get => Knoten.Praesenz ?? (Knoten.Element.GetAttribute("presence") is { Length: > 0 } ausdruecklich
            ? ausdruecklich
            : "visible");
        // Any value outside these four is ignored without an error.
        set { if (value is "visible" or "hidden" or "invisible" or "inactive") Knoten.Praesenz = value; }
    }

    internal XfaSkriptKnoten Wurzel => Eltern?.Wurzel ?? this;

    /// <summary>Das Kind mit dem Namen, hilfsweise aus einer namenlosen Gruppe (XFA 17.25).</summary>
    internal XfaSkriptKnoten? Kind(string name, int index = 0)
        => Kinder.Where(k => k.Name == name).Skip(index).FirstOrDefault()
           ?? DurchNamenlose(name, index);

    private XfaSkriptKnoten? DurchNamenlose(string name, int index)
    {
        foreach (var ohne in Kinder.Where(k => k.Name.Length == 0 && k.Knoten.Art is XfaArt.Unterformular or XfaArt.Bereich))
        {
            if (ohne.Kind(name, index) is { } gefunden)
            {
                return gefunden;
            }
        }
        return null;
    }

    /// <summary>
    /// Der nächste Knoten mit dem Namen: er selbst, ein Kind hier oder bei einem Vorfahren, oder der
    /// Vorfahr selbst (XFA 17.24).
    /// </summary>
    internal XfaSkriptKnoten? Suche(string name, int index = 0)
    {
        // A node matches itself only when asked for index 0.
        if (Name == name && index == 0)
        {
            return this;
        }
        // At each level the children are checked before the node itself, and the search walks up
        // to the root.
        for (XfaSkriptKnoten? woher = this; woher is not null; woher = woher.Eltern)
        {
            if (woher.Kind(name, index) is { } gefunden)
            {
                return gefunden;
            }
            if (woher.Name == name && index == 0)
            {
                return woher;
            }
        }
        return null;
    }

    /// <summary>Die Auflösung einer Bezugszeichenfolge ab diesem Knoten (XFA 17.16.3).</summary>
    internal XfaSkriptKnoten? Aufloesen(string som)
    {
        List<(string Name, int Index)> teile = Teile(som);
        if (teile.Count == 0)
        {
            return null;
        }
        // Example: "$form.form1.Summe" starts with nothing, finds the root through "form1", then
        // the child "Summe".
        XfaSkriptKnoten? aktuell;
        int weiter = 0;
        switch (teile[0].Name)
        {
            case "$" or "this":
                aktuell = this;
                weiter = 1;
                break;
            case "$form":
                aktuell = null;
                weiter = 1;
                break;
            case "xfa" when teile.Count > 1 && teile[1].Name == "form":
                aktuell = null;
                weiter = 2;
                break;
            // Andere Modelle als das Formular werden hier nicht aufgelöst.
            case "$data" or "$host" or "$record" or "$layout" or "$template":
                return null;
            default:
                aktuell = Suche(teile[0].Name, teile[0].Index);
                weiter = 1;
                break;
        }
        // This also covers a first name that Suche cannot find: then the next part must name the
        // root.
        if (aktuell is null)
        {
            // Der am weitesten entfernte Knoten trägt den Namen der Wurzel; dort setzen entfernte
            // Bezüge an (XFA 17.16.3 in c).
            if (weiter < teile.Count && teile[weiter].Name == Wurzel.Name)
            {
                aktuell = Wurzel;
                weiter++;
            }
            else
            {
                return null;
            }
        }
        // A step that finds nothing ends the walk, and the result is null.
        for (int i = weiter; i < teile.Count && aktuell is not null; i++)
        {
            (string name, int index) = teile[i];
            aktuell = name switch
            {
                "parent" => aktuell.Eltern,
                // #subform und die weiteren Inhaltsarten wählen die Kinder nach der Art ihres Elements.
                "#subform" or "#field" or "#exclGroup" or "#draw" or "#area"
                    => aktuell.NachArt(name[1..], index),
                _ => aktuell.Kind(name, index),
            };
        }
        return aktuell;
    }

    private XfaSkriptKnoten? NachArt(string art, int index)
        => Kinder.Where(k => k.Knoten.Element.LocalName == art).Skip(index).FirstOrDefault();

    /// <summary>
    /// Example: "a[2]..b" gives ("a", 2) and ("b", 0). Empty parts are dropped, and a negative or
    /// unreadable index such as [*] becomes 0.
    /// </summary>
    internal static List<(string Name, int Index)> Teile(string som)
    {
        var teile = new List<(string Name, int Index)>();
        foreach (string roh in som.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = roh.Trim();
            int index = 0;
            int klammer = name.IndexOf('[', StringComparison.Ordinal);
            if (klammer >= 0)
            {
                index = int.TryParse(name[(klammer + 1)..].TrimEnd(']').Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int gefunden) ? Math.Max(0, gefunden) : 0;
                name = name[..klammer];
            }
            teile.Add((name, index));
        }
        return teile;
    }

    private static string? AusWert(XmlElement feld)
    {
        XmlElement? items = XfaVorlage.Kind(feld, "items");
        return items is not null && XfaVorlage.Kinder(items).Skip(1).FirstOrDefault() is { } zweiter
            ? zweiter.InnerText.Trim() : "0";
    }

    private static string? AnWert(XmlElement feld)
    {
        XmlElement? items = XfaVorlage.Kind(feld, "items");
        return items is not null && XfaVorlage.Kinder(items).FirstOrDefault() is { } erster ? erster.InnerText.Trim() : null;
    }
}

/// <summary>Die Huellen, unter denen dieselben Vorlagenknoten in einem Lauf bleiben.</summary>
internal sealed class XfaSkriptWelt
{
    internal bool Geaendert { get; set; }

    /// <summary>
    /// Reference equality keeps separate nodes apart even when their contents compare equal.
    /// </summary>
    private readonly Dictionary<XfaKnoten, XfaSkriptKnoten> _huellen = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The parent is used only when the wrapper is first created; later calls return the stored
    /// wrapper with its first parent.
    /// </summary>
    internal XfaSkriptKnoten Huelle(XfaKnoten knoten, XfaSkriptKnoten? eltern)
    {
        if (!_huellen.TryGetValue(knoten, out XfaSkriptKnoten? vorhanden))
        {
            vorhanden = new XfaSkriptKnoten(knoten, eltern, this);
            _huellen[knoten] = vorhanden;
        }
        return vorhanden;
    }
}

/*
 * Builds the merged XFA form: it reads the template package, resolves inheritance, picks up the
 * optional datasets package and walks the template's first subform to build a tree of XfaKnoten in
 * which fields take values from matching data nodes. One Zusammenfuehrung instance drives the
 * whole merge, and it keeps a count of the data nodes each data parent has already handed out per
 * name, so repeated subforms and fields take successive data nodes instead of the same one. Page
 * areas are collected separately, and simple calculate scripts that copy one field into another
 * are applied last, once the data values are in place.
 */
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Xfa;

/// <summary>Aufgelöste Zusammensetzung aus Vorlage und Daten — der <i>formResolved</i>.</summary>
internal sealed class XfaFormular
{
    /// <summary>
    /// Root node built from the template's first subform; Lies creates it directly, so the root's
    /// own occur settings are never applied.
    /// </summary>
    internal required XfaKnoten Wurzel { get; init; }

    /// <summary>
    /// Page areas from every pageSet below the root subform whose parent is not a proto element, in
    /// document order.
    /// </summary>
    internal required IReadOnlyList<XmlElement> Seitenvorlagen { get; init; }

    /// <summary>
    /// Template elements by id attribute, compared ordinally; if an id appears twice, the first
    /// element in document order wins because of TryAdd.
    /// </summary>
    internal required IReadOnlyDictionary<string, XmlElement> NachId { get; init; }

    internal bool HatInhalt
    {
        get
        {
            // True when the merged tree holds at least one field or draw node, or when a page area
            // has a draw or field among the elements XfaVorlage.Kinder returns for it.
            return Zaehle(Wurzel) > 0
                || Seitenvorlagen.Any(p => XfaVorlage.Kinder(p).Any(k => k.LocalName is "draw" or "field"));
        }
    }

    private static int Zaehle(XfaKnoten k)
    {
        // Counts recursively, so the recursion depth equals the nesting depth of the merged tree.
        return (k.Art is XfaArt.Feld or XfaArt.Zeichnung ? 1 : 0) + k.Kinder.Sum(Zaehle);
    }

    /// <summary>BIND-Zusammenführung: Vorlage + Datenbaum.</summary>
    internal static XfaFormular? Lies(PdfDocument document)
    {
        // Without a template package, or when it cannot be loaded as XML, there is no form and
        // Lies returns null.
        var vorlage = Wellavik.PDFTools.Forms.XfaPackages.FindPackageXml(document, "template") is { } vb
            ? Wellavik.PDFTools.Forms.XfaPackages.LoadXml(vb, true)
            : null;
        if (vorlage is null)
        {
            return null;
        }

        // The template element is either the document element itself or the first descendant with
        // the local name template.
        var xtpl = vorlage.DocumentElement is { LocalName: "template" } direkt
            ? direkt
            : XfaVorlage.Nachkommen(vorlage).FirstOrDefault(e => e.LocalName == "template");
        var wurzelElement = XfaVorlage.Kind(xtpl, "subform");
        // This single check covers both a missing template element and a template with no subform
        // child.
        if (xtpl is null || wurzelElement is null)
        {
            return null;
        }

        // Runs before the id index and the merge, so both walk the template as it stands after
        // inheritance has been resolved.
        XfaVorlage.VererbungAufloesen(xtpl);

        XmlElement? datenWurzel = null;
        // The datasets package is optional; without it datenWurzel stays null, and fields keep
        // their template defaults.
        if (Wellavik.PDFTools.Forms.XfaPackages.FindPackageXml(document, "datasets") is { } db)
        {
            var xml = Wellavik.PDFTools.Forms.XfaPackages.LoadXml(db, true);
            if (xml is not null)
            {
                datenWurzel = Wellavik.PDFTools.Forms.XfaPackages.FindDataRoot(xml);
            }
        }

        var nachId = new Dictionary<string, XmlElement>(StringComparer.Ordinal);
        foreach (var element in XfaVorlage.Nachkommen(xtpl))
        {
            var id = element.GetAttribute("id");
            if (id.Length > 0)
            {
                nachId.TryAdd(id, element);
            }
        }

        XmlElement? wurzelDaten = null;
        if (datenWurzel is not null)
        {
            // Prefers the data child named like the root subform, for example data child form1 for
            // subform name form1, and otherwise falls back to the first child of the data root.
            wurzelDaten = XfaVorlage.Kinder(datenWurzel)
                .FirstOrDefault(e => e.LocalName == wurzelElement.GetAttribute("name"))
                ?? XfaVorlage.Kinder(datenWurzel).FirstOrDefault();
        }

        // A single instance for the whole tree, so its consumption counts and its node limit apply
        // across all subforms.
        var geber = new Zusammenfuehrung(datenWurzel);
        var wurzel = new XfaKnoten(wurzelElement, XfaArt.Unterformular);
        geber.Kinder(wurzelElement, wurzel, wurzelDaten);

        var seitenvorlagen = new List<XmlElement>();
        foreach (var seitensatz in XfaVorlage.Nachkommen(wurzelElement).Where(e => e.LocalName == "pageSet"))
        {
            // Page sets inside a proto element are only prototypes and are not collected.
            if (seitensatz.ParentNode is XmlElement eltern && eltern.LocalName is "proto")
            {
                continue;
            }

            seitenvorlagen.AddRange(XfaVorlage.Nachkommen(seitensatz).Where(e => e.LocalName == "pageArea"));
        }

        // Runs after the merge because it needs the final values and AusDaten flags of all fields.
        EinfacheZuweisungen(wurzel);

        return new XfaFormular
        {
            Wurzel = wurzel,
            Seitenvorlagen = seitenvorlagen,
            NachId = nachId,
        };
    }

    /// <summary>einfache Berechnungen: eine <c>calculate</c>, die genau einen Wert überträgt —
    /// Zuweisung, kein ausgewerteter Ausdruck</summary>
    private static void EinfacheZuweisungen(XfaKnoten wurzel)
    {
        // Collects fields in pre-order, which sets both the first-name-wins lookup and the order
        // in which assignments are applied.
        var alle = new List<XfaKnoten>();

        void Sammle(XfaKnoten k)
        {
            if (k.Art == XfaArt.Feld)
            {
                alle.Add(k);
            }

            foreach (var kind in k.Kinder)
            {
                Sammle(kind);
            }
        }

        Sammle(wurzel);

        // When several fields share a name, the first one in pre-order is the one that assignments
        // read from.
        var nachName = new Dictionary<string, XfaKnoten>(StringComparer.Ordinal);
        foreach (var feld in alle)
        {
            nachName.TryAdd(feld.Name, feld);
        }

        foreach (var feld in alle)
        {
            // Fields that already got a value from data, or that belong to a group bound to data,
            // keep that value.
            if (feld.AusDaten)
            {
                continue;
            }

            var berechnung = XfaVorlage.Kind(XfaVorlage.Kind(feld.Element, "calculate"), "script");
            if (berechnung is null)
            {
                continue;
            }

            // For the script this.rawValue = Kopf.Betrag.rawValue; the group quelle holds
            // Kopf.Betrag, because the lazy quantifier leaves the trailing .rawValue to the
            // optional group.
            var treffer = Zuweisung.Match(berechnung.InnerText);
            if (!treffer.Success)
            {
                continue;
            }

            var quelle = treffer.Groups["quelle"].Value;
            // Keeps only the last path segment, so Kopf.Betrag looks up Betrag; without a dot
            // LastIndexOf gives -1 and the whole string is kept.
            var name = quelle[(quelle.LastIndexOf('.') + 1)..];
            // One pass in list order: if A copies B and B copies C, A receives C's value only when
            // B comes before A; a source without a value leaves the target's default unchanged.
            if (nachName.TryGetValue(name, out var ziel) && !ReferenceEquals(ziel, feld) && ziel.Wert is not null)
            {
                feld.Wert = ziel.Wert;
            }
        }
    }

    /// <summary>
    /// Accepts only a plain assignment of one dotted name, to this.rawValue or $; any other
    /// expression does not match. A match that runs longer than one second throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex Zuweisung = new(
        @"^\s*(?:this\.rawValue|\$)\s*=\s*(?<quelle>[A-Za-z_][\w.]*?)(?:\.rawValue)?\s*;?\s*$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Lazy pre-order walk driven by an explicit stack; children are pushed in reverse so they are
    /// popped in their original order, and deep trees do not use call-stack depth.
    /// </summary>
    internal static IEnumerable<XfaKnoten> Alle(XfaKnoten knoten)
    {
        var stapel = new Stack<XfaKnoten>();
        stapel.Push(knoten);
        while (stapel.Count > 0)
        {
            var k = stapel.Pop();
            yield return k;
            for (var i = k.Kinder.Count - 1; i >= 0; i--)
            {
                stapel.Push(k.Kinder[i]);
            }
        }
    }

    /// <summary>Darstellung ohne Datenbindung: die Datenreferenzen werden ignoriert.</summary>
    internal static XfaKnoten OhneDaten(XmlElement element)
    {
        // Passing a null data root means dataRef, global and name matching all find nothing, so
        // every node keeps its template value.
        var geber = new Zusammenfuehrung(null);
        // Element names that ArtVon does not know become an area node.
        var knoten = new XfaKnoten(element, ArtVon(element.LocalName) ?? XfaArt.Bereich);
        if (knoten.Art is XfaArt.Feld or XfaArt.Zeichnung)
        {
            knoten.Wert = Vorgabewert(element);
        }
        else
        {
            geber.Kinder(element, knoten, null);
        }
        return knoten;
    }

    internal static XfaArt? ArtVon(string name)
    {
        // Any other element name gives null, which callers use to skip the element or choose a
        // default kind.
        return name switch
        {
            "subform" => XfaArt.Unterformular,
            "area" => XfaArt.Bereich,
            "subformSet" => XfaArt.Bereich,
            "exclGroup" => XfaArt.Gruppe,
            "field" => XfaArt.Feld,
            "draw" => XfaArt.Zeichnung,
            _ => null,
        };
    }

    /// <summary>
    /// Gives the text of the first child of value that is not rich text or a graphic; for example,
    /// a value element holding a text child with Hallo yields Hallo. It is null when there is no
    /// value element or no such child.
    /// </summary>
    internal static string? Vorgabewert(XmlElement element)
    {
        var wert = XfaVorlage.Kind(element, "value");
        if (wert is null)
        {
            return null;
        }

        foreach (var kind in XfaVorlage.Kinder(wert))
        {
            if (kind.LocalName is not ("exData" or "image" or "rectangle" or "line" or "arc"))
            {
                return kind.InnerText;
            }
        }

        return null;
    }

    /// <summary>Textwert eines Datenknotens: bei XHTML-Inhalt die <c>p</c>- und <c>li</c>-Abschnitte, sonst der rohe Text.</summary>
    internal static string? Datenwert(XmlElement daten)
    {
        // A data node without element children yields its text as it stands.
        if (!daten.ChildNodes.OfType<XmlElement>().Any())
        {
            return daten.InnerText;
        }

        var text = new StringBuilder();
        // For example, a body holding paragraphs A and B yields A and B joined by a newline; if
        // there are no p or li elements, the full inner text is returned instead.
        foreach (var absatz in XfaVorlage.Nachkommen(daten).Where(e => e.LocalName is "p" or "li"))
        {
            if (text.Length > 0)
            {
                text.Append('\n');
            }

            text.Append(absatz.InnerText);
        }

        return text.Length > 0 ? text.ToString() : daten.InnerText;
    }

    /// <summary>Zusammenführung mit Zählung der bereits verbrauchten Datenknoten.</summary>
    private sealed class Zusammenfuehrung
    {
        /// <summary>
        /// Used for $record and $data references and for global binding, which look from the top of
        /// the data tree rather than from the current data context.
        /// </summary>
        private XmlElement? _datenWurzel;

        /// <summary>
        /// Upper limit on instances of any one subform, also used when occur max is negative,
        /// meaning unbounded.
        /// </summary>
        private const int MaxInstanzen = 10000;

        /// <summary>
        /// Counts every template child visited during the whole merge; once it passes 200000, each
        /// call to Kinder returns at its next child, so the rest of the template is skipped.
        /// </summary>
        private int _knoten;

        /// <summary>
        /// How many same-named data children each data parent has already given out; Verbrauche
        /// skips that many.
        /// </summary>
        private readonly Dictionary<(XmlElement Eltern, string Name), int> _verbraucht;

        public Zusammenfuehrung(XmlElement? datenWurzel)
        {
            _datenWurzel = datenWurzel;
            _verbraucht = new Dictionary<(XmlElement, string), int>();
        }

        internal void Kinder(XmlElement vorlage, XfaKnoten eltern, XmlElement? daten)
        {
            foreach (var kind in XfaVorlage.Kinder(vorlage))
            {
                // Incremented before the element kind is checked, so elements that are ignored
                // also count toward the limit.
                if (++_knoten > 200000)
                {
                    return;
                }

                // Elements not listed here, such as bind, occur or pageSet, are not added to the
                // tree.
                switch (kind.LocalName)
                {
                    case "subform":
                        Unterformular(kind, eltern, daten);
                        break;
                    // Areas and subform sets stay in the tree as grouping nodes but pass the same
                    // data context through unchanged.
                    case "subformSet" or "area":
                    {
                        var bereich = new XfaKnoten(kind, XfaArt.Bereich);
                        eltern.Kinder.Add(bereich);
                        Kinder(kind, bereich, daten);
                        break;
                    }
                    case "exclGroup":
                        Gruppe(kind, eltern, daten);
                        break;
                    case "field":
                        eltern.Kinder.Add(Feld(kind, daten));
                        break;
                    case "draw":
                        eltern.Kinder.Add(new XfaKnoten(kind, XfaArt.Zeichnung) { Wert = Vorgabewert(kind) });
                        break;
                }
            }
        }

        /// <summary>Unterformular mit seinen Instanzen nach <c>occur</c>; die Daten kommen aus <c>bind</c>
        /// (<c>dataRef</c>, <c>global</c>) oder aus den gleichnamigen Datenknoten.</summary>
        private void Unterformular(XmlElement vorlage, XfaKnoten eltern, XmlElement? daten)
        {
            var name = vorlage.GetAttribute("name");
            var bind = XfaVorlage.Kind(vorlage, "bind");
            // A missing bind element means the default matching by name, once.
            var zuordnung = bind?.GetAttribute("match") ?? "once";
            var occur = XfaVorlage.Kind(vorlage, "occur");
            var min = Ganzzahl(occur?.GetAttribute("min"), 1);
            // max falls back to Math.Max(1, min) only when occur has a min attribute; for example,
            // min 3 with no max gives max 3, and otherwise the fallback is 1.
            var max = Ganzzahl(occur?.GetAttribute("max"), occur is not null && occur.HasAttribute("min") ? Math.Max(1, min) : 1);
            var anfang = Ganzzahl(occur?.GetAttribute("initial"), Math.Max(min, 1));

            IReadOnlyList<XmlElement?> quellen;
            // One instance bound to the current data context: the subform has no name, binding is
            // none, or there is no data to match against.
            var eins = name.Length == 0 || zuordnung == "none" || daten is null;
            if (zuordnung == "dataRef" && bind is not null)
            {
                var verweis = Verweis(bind.GetAttribute("ref"), daten);
                // Every node the reference reaches becomes its own instance; when none is found,
                // one instance without data is kept.
                quellen = verweis.Count > 0 ? [.. verweis] : [null];
                eins = false;
            }
            else if (zuordnung == "global" && name.Length > 0)
            {
                // Global binding yields a single source, the first same-named node anywhere in the
                // data, which may be null.
                quellen = [Global(name)];
                eins = false;
            }
            else if (eins)
            {
                quellen = [daten];
            }
            else
            {
                // Takes all same-named data children that have not been consumed yet, so a
                // following same-named subform does not take them again.
                quellen = Verbrauche(daten!, name, int.MaxValue).ToList();
                if (quellen.Count == 0 && (occur is null || max == 1))
                {
                    // A subform that does not repeat and has no matching data node keeps the
                    // parent's data context, so its fields can still bind by name.
                    eins = true;
                    quellen = [daten];
                }
            }

            // In the single-instance case the count is 0 only when initial is literally 0 and min
            // is 0; otherwise it is 1, and max is not applied.
            var anzahl = eins ? occur?.GetAttribute("initial") == "0" && min == 0 ? 0 : 1 : quellen.Count;
            if (!eins)
            {
                var obergrenze = max < 0 ? MaxInstanzen : Math.Min(max, MaxInstanzen);
                if (anzahl == 0)
                {
                    // When no data matched, the initial value decides, capped at the upper bound.
                    anzahl = Math.Min(anfang, obergrenze);
                }

                // The lower bound is taken as Math.Min so Clamp never gets a minimum above its
                // maximum. With min 2 and max 5, seven data nodes give five instances, leaving the
                // last two consumed but unused, and one data node gives two instances.
                anzahl = Math.Clamp(anzahl, Math.Min(min, obergrenze), obergrenze);
            }

            for (var i = 0; i < anzahl; i++)
            {
                var instanz = new XfaKnoten(vorlage, XfaArt.Unterformular);
                eltern.Kinder.Add(instanz);
                // Instances beyond the number of data nodes are built without data and keep
                // template defaults.
                var quelle = eins ? daten : (i < quellen.Count ? quellen[i] : null);
                Kinder(vorlage, instanz, quelle);
            }
        }

        /// <summary>Ausschlussgruppe: gewählt ist der Eintrag, dessen Wert mit dem gebundenen
        /// Datenwert übereinstimmt.</summary>
        private void Gruppe(XmlElement vorlage, XfaKnoten eltern, XmlElement? daten)
        {
            var gruppe = new XfaKnoten(vorlage, XfaArt.Gruppe);
            // The group node is added before its items are built, which keeps it in template order
            // among its siblings.
            eltern.Kinder.Add(gruppe);
            string? gewaehlt = null;
            var name = vorlage.GetAttribute("name");
            var bind = XfaVorlage.Kind(vorlage, "bind");
            var zuordnung = bind?.GetAttribute("match") ?? "once";
            if (zuordnung != "none" && name.Length > 0 && daten is not null)
            {
                // Consumes one same-named data node; its trimmed text is the value the items are
                // compared against.
                gewaehlt = Verbrauche(daten, name, 1).FirstOrDefault()?.InnerText.Trim();
            }

            foreach (var kind in XfaVorlage.Kinder(vorlage))
            {
                if (kind.LocalName == "field")
                {
                    var einzel = new XfaKnoten(kind, XfaArt.Feld);
                    var wert = AnWert(kind);
                    einzel.Wert = wert;
                    // An item is selected only when its value equals the data value exactly, with
                    // ordinal comparison.
                    einzel.Gewaehlt = gewaehlt is not null && wert is not null && string.Equals(wert, gewaehlt, StringComparison.Ordinal);
                    // Set whenever the group received a data value, even for items that are not
                    // selected, so simple assignments leave every item alone.
                    einzel.AusDaten = gewaehlt is not null;
                    if (gewaehlt is null)
                    {
                        // ohne Daten entscheidet der angegebene Vorgabewert
                        var vorgabe = Vorgabewert(kind);
                        // Without data, an item is selected when its trimmed default value equals
                        // its own item value and it has an items element.
                        einzel.Gewaehlt = vorgabe is not null && wert is not null && vorgabe.Trim() == wert
                            && XfaVorlage.Kind(kind, "items") is not null;
                    }

                    gruppe.Kinder.Add(einzel);
                }
                else if (kind.LocalName == "draw")
                {
                    gruppe.Kinder.Add(new XfaKnoten(kind, XfaArt.Zeichnung) { Wert = Vorgabewert(kind) });
                }
            }
        }

        /// <summary>Wert eines Eintrags: der erste Eintrag von <c>items</c>, sonst der Vorgabewert,
        /// sonst der Name</summary>
        private static string? AnWert(XmlElement feld)
        {
            var auswahl = XfaVorlage.Kind(feld, "items");
            if (auswahl is not null)
            {
                var eintrag = XfaVorlage.Kinder(auswahl).FirstOrDefault();
                if (eintrag is not null)
                {
                    // The first item's text, trimmed, is the value the item stands for.
                    return eintrag.InnerText.Trim();
                }
            }

            // Without items or a default value, the field name serves as the item value.
            return Vorgabewert(feld)?.Trim() ?? feld.GetAttribute("name");
        }

        private XfaKnoten Feld(XmlElement vorlage, XmlElement? daten)
        {
            // Starts from the template default, which is replaced only when a data node is found.
            var feld = new XfaKnoten(vorlage, XfaArt.Feld) { Wert = Vorgabewert(vorlage) };
            var name = vorlage.GetAttribute("name");
            var bind = XfaVorlage.Kind(vorlage, "bind");
            var zuordnung = bind?.GetAttribute("match") ?? "once";
            XmlElement? wert = null;
            if (zuordnung == "none")
            {
                return feld;
            }

            if (zuordnung == "dataRef" && bind is not null)
            {
                // A reference that reaches several nodes binds the field to the first of them.
                wert = Verweis(bind.GetAttribute("ref"), daten).FirstOrDefault();
            }
            else if (zuordnung == "global")
            {
                wert = Global(name);
            }
            else if (daten is not null && name.Length > 0)
            {
                // Fields with the same name in the same data context take successive data nodes;
                // for example, two fields named Zeile under a parent with three Zeile data nodes
                // get the first and the second.
                wert = Verbrauche(daten, name, 1).FirstOrDefault();
            }

            if (wert is not null)
            {
                feld.Wert = Datenwert(wert);
                feld.AusDaten = true;
            }

            return feld;
        }

        /// <summary>§2.7 — ein Datenknoten geht nur einmal in die Form über.</summary>
        private IEnumerable<XmlElement> Verbrauche(XmlElement daten, string name, int hoechstens)
        {
            // Skips nodes already given out for this data parent and name, takes at most
            // hoechstens, and adds the number taken to the stored count.
            var schon = _verbraucht.GetValueOrDefault((daten, name));
            var treffer = XfaVorlage.Kinder(daten).Where(e => e.LocalName == name).Skip(schon).Take(hoechstens).ToList();
            _verbraucht[(daten, name)] = schon + treffer.Count;
            return treffer;
        }

        /// <summary>erster gleichnamiger Datenknoten im ganzen Datenbaum</summary>
        private XmlElement? Global(string name)
        {
            // Global lookup does not touch the consumption counts, so several fields can bind to
            // the same node.
            return _datenWurzel is null || name.Length == 0
                ? null
                : XfaVorlage.Nachkommen(_datenWurzel).FirstOrDefault(e => e.LocalName == name);
        }

        private List<XmlElement> Verweis(string referenz, XmlElement? daten)
        {
            var pfad = referenz.Trim();
            var ziel = daten;
            // $record starts at the first child of the data root, $data at the data root itself,
            // and any other leading $ keeps the current data context; a path without $ is also
            // resolved from the current context.
            if (pfad.StartsWith("$record", StringComparison.Ordinal))
            {
                // der erste Datensatz unter der Datenwurzel
                ziel = _datenWurzel is null ? null : XfaVorlage.Kinder(_datenWurzel).FirstOrDefault();
                pfad = pfad["$record".Length..];
            }
            else if (pfad.StartsWith("$data", StringComparison.Ordinal))
            {
                ziel = _datenWurzel;
                pfad = pfad["$data".Length..];
            }
            else if (pfad.StartsWith('$'))
            {
                pfad = pfad[1..];
            }

            var knoten = new List<XmlElement>();
            if (ziel is not null)
            {
                knoten.Add(ziel);
            }

            // Each dotted step is resolved from all nodes reached so far. For example,
            // $record.Posten[*].Betrag reaches every Betrag under every Posten of the first
            // record, while a step without brackets also takes every same-named child.
            foreach (var schritt in pfad.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = schritt;
                int? index = null;
                var ö = schritt.IndexOf('[', StringComparison.Ordinal);
                if (ö >= 0)
                {
                    name = schritt[..ö];
                    var wert = schritt[(ö + 1)..].TrimEnd(']');
                    // [*] keeps all matches; an index that cannot be parsed counts as 0, and an
                    // index out of range drops that branch.
                    index = wert == "*" ? null : int.TryParse(wert, out var i) ? i : 0;
                }

                var weiter = new List<XmlElement>();
                foreach (var eltern in knoten)
                {
                    var kinder = XfaVorlage.Kinder(eltern).Where(e => e.LocalName == name).ToList();
                    if (index is { } position)
                    {
                        if (position >= 0 && position < kinder.Count)
                        {
                            weiter.Add(kinder[position]);
                        }
                    }
                    else
                    {
                        weiter.AddRange(kinder);
                    }
                }

                knoten = weiter;
            }

            return knoten;
        }

        private static int Ganzzahl(string? text, int rueckfall)
        {
            // Missing attributes arrive as an empty string or null, and text that cannot be parsed
            // also gives the fallback; -1 parses to -1, which Unterformular reads as an unbounded
            // max.
            return int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : rueckfall;
        }
    }
}

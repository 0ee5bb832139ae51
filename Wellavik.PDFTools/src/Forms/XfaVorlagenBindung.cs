using System.Xml;

namespace Wellavik.PDFTools.Forms;

/// <summary>
///     Liest aus einer XFA-Vorlage (template-Paket), wie die Felder an den Datensatz
///     gebunden sind, und normiert einzutragende Werte auf die erlaubten Werte.
/// </summary>
internal static class XfaVorlagenBindung
{
    /// <summary>
    ///     Die Bindungen je Feldname: der Pfad der benannten Teilformulare von oben, die
    ///     Bindungsart (Wert, Ankreuzfeld, Optionsgruppe, ohne Daten) und die erlaubten Werte.
    ///     Bei doppelten Namen gilt das erste Feld.
    /// </summary>
    public static IReadOnlyDictionary<string, XfaBindung> Lies(XmlDocument template)
    {
        ArgumentNullException.ThrowIfNull(template);
        Dictionary<string, XfaBindung> bindungen = new(StringComparer.Ordinal);
        if (template.DocumentElement is { } wurzel)
        {
            Gehe(wurzel, [], bindungen);
        }
        return bindungen;
    }

    private static void Gehe(XmlElement knoten, List<string> pfad, Dictionary<string, XfaBindung> bindungen)
    {
        foreach (XmlElement kind in knoten.ChildNodes.OfType<XmlElement>())
        {
            string? name = kind.GetAttribute("name") is { Length: > 0 } n ? n : null;
            switch (kind.LocalName)
            {
                case "subform":
                    // Ein unbenanntes Teilformular legt keine Datengruppe an.
                    if (name is null)
                    {
                        Gehe(kind, pfad, bindungen);
                    }
                    else
                    {
                        Gehe(kind, [.. pfad, name], bindungen);
                    }
                    break;
                case "field" when name is not null:
                    bindungen.TryAdd(name, Feld(kind, name, pfad));
                    break;
                case "exclGroup" when name is not null:
                    bindungen.TryAdd(name, Gruppe(kind, name, pfad));
                    break;
                case "area" or "subformSet":
                    Gehe(kind, pfad, bindungen);
                    break;
            }
        }
    }

    private static XfaBindung Feld(XmlElement feld, string name, List<string> pfad)
    {
        if (OhneDaten(feld))
        {
            return new XfaBindung(name, pfad, XfaBindungsArt.OhneDaten, [], new Dictionary<string, string>());
        }
        bool ankreuz = Kind(Kind(feld, "ui"), "checkButton") is not null;
        List<string> werte = Eintraege(feld);
        if (ankreuz)
        {
            // Ohne items gilt an = 1, aus = 0.
            return new XfaBindung(name, pfad, XfaBindungsArt.Ankreuzfeld, werte.Count > 0 ? werte : ["1", "0"],
                new Dictionary<string, string>());
        }
        return new XfaBindung(name, pfad, XfaBindungsArt.Wert, werte, new Dictionary<string, string>());
    }

    private static XfaBindung Gruppe(XmlElement gruppe, string name, List<string> pfad)
    {
        if (OhneDaten(gruppe))
        {
            return new XfaBindung(name, pfad, XfaBindungsArt.OhneDaten, [], new Dictionary<string, string>());
        }
        // Jeder Knopf traegt seinen An-Wert als ersten Eintrag seiner items.
        List<string> werte = [];
        Dictionary<string, string> knoepfe = new(StringComparer.Ordinal);
        foreach (XmlElement knopf in gruppe.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "field"))
        {
            if (Eintraege(knopf) is not [var an, ..])
            {
                continue;
            }
            werte.Add(an);
            if (knopf.GetAttribute("name") is { Length: > 0 } knopfName)
            {
                knoepfe.TryAdd(knopfName, an);
            }
        }
        return new XfaBindung(name, pfad, XfaBindungsArt.Optionsgruppe, werte, knoepfe);
    }

    /// <summary>
    ///     Normiert <paramref name="wert" /> fuer die Bindung: ohne Werteliste gilt er wie er ist,
    ///     sonst muss er einer der erlaubten Werte oder (bei Optionsgruppen) ein Knopfname sein.
    /// </summary>
    public static bool Normiere(XfaBindung bindung, string wert, out string text)
    {
        text = wert;
        if (bindung.Werte.Count == 0 || bindung.Werte.Contains(wert, StringComparer.Ordinal))
        {
            return true;
        }
        if (bindung.KnopfWerte.TryGetValue(wert, out string? knopfWert))
        {
            text = knopfWert;
            return true;
        }
        return bindung.Art == XfaBindungsArt.Wert;
    }

    private static bool OhneDaten(XmlElement element)
        => Kind(element, "bind")?.GetAttribute("match") == "none";

    private static List<string> Eintraege(XmlElement feld)
        => Kind(feld, "items") is { } items
            ? items.ChildNodes.OfType<XmlElement>().Select(e => e.InnerText.Trim()).ToList()
            : [];

    private static XmlElement? Kind(XmlElement? element, string localName)
        => element?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
}

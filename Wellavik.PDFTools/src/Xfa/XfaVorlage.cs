using System.Globalization;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Hilfen zum Lesen der XFA-Vorlage: Kindelemente, Masse, Farben und die Vererbung ueber
/// <c>use</c>/<c>usehref</c>.
/// </summary>
internal static class XfaVorlage
{
    /// <summary>Das erste Kindelement mit dem lokalen Namen; null ohne Element.</summary>
    public static XmlElement? Kind(XmlNode? element, string name)
        => Kinder(element, name).FirstOrDefault();

    /// <summary>Die Kindelemente in Dokumentreihenfolge.</summary>
    public static IEnumerable<XmlElement> Kinder(XmlNode? element)
    {
        if (element is null) yield break;
        foreach (XmlNode kind in element.ChildNodes)
        {
            if (kind is XmlElement e) yield return e;
        }
    }

    /// <summary>Die Kindelemente mit dem lokalen Namen.</summary>
    public static IEnumerable<XmlElement> Kinder(XmlNode? element, string name)
        => Kinder(element).Where(e => e.LocalName == name);

    /// <summary>Alle Nachkommen (ohne das Element selbst) in Dokumentreihenfolge.</summary>
    public static IEnumerable<XmlElement> Nachkommen(XmlNode? element)
    {
        foreach (var kind in Kinder(element))
        {
            yield return kind;
            foreach (var enkel in Nachkommen(kind)) yield return enkel;
        }
    }

    /// <summary>
    /// Ein XFA-Mass in Punkt: Zahl mit Einheit <c>in</c>, <c>cm</c>, <c>mm</c>, <c>pt</c>,
    /// <c>em</c> oder <c>%</c>; ohne Einheit gilt Zoll. Fehlt der Wert oder ist er nicht lesbar,
    /// gilt <paramref name="standard"/>.
    /// </summary>
    public static double Mass(string? wert, double standard)
        => Lies(wert) ?? standard;

    /// <summary>Das Mass im Attribut <paramref name="attribut"/>; null, wenn es fehlt oder nicht lesbar ist.</summary>
    public static double? MassOderNull(XmlElement? element, string attribut)
        => element is not null && element.HasAttribute(attribut) ? Lies(element.GetAttribute(attribut)) : null;

    private static double? Lies(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert)) return null;
        var text = wert.Trim();
        int ende = 0;
        while (ende < text.Length && (char.IsDigit(text[ende]) || text[ende] is '.' or '-' or '+')) ende++;
        if (!double.TryParse(text[..ende], NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl)) return null;
        return text[ende..].Trim().ToLowerInvariant() switch
        {
            "" or "in" => zahl * 72.0,
            "cm" => zahl * 72.0 / 2.54,
            "mm" => zahl * 72.0 / 25.4,
            "pt" => zahl,
            "mp" => zahl / 1000.0,
            _ => null,
        };
    }

    /// <summary>Die Farbe eines <c>color</c>-Elements (<c>value="r,g,b"</c>, je 0–255) als RGB 0–1; null ohne Wert.</summary>
    public static double[]? Farbe(XmlElement? color)
    {
        if (color is null || !color.HasAttribute("value")) return null;
        var teile = color.GetAttribute("value").Split(',', StringSplitOptions.TrimEntries);
        if (teile.Length < 3) return null;
        var rgb = new double[3];
        for (int i = 0; i < 3; i++)
        {
            if (!double.TryParse(teile[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
            rgb[i] = Math.Clamp(v, 0, 255) / 255.0;
        }
        return rgb;
    }

    /// <summary>
    /// Loest die Vererbung der Vorlage auf: ein Element mit <c>use="#id"</c> (oder
    /// <c>usehref="#id"</c>) uebernimmt vom Prototyp die Attribute und Kindelemente, die es selbst
    /// nicht hat. Prototypen werden zuerst selbst aufgeloest; ein Zyklus bricht ab.
    /// </summary>
    public static void VererbungAufloesen(XmlElement vorlage)
    {
        var nachId = new Dictionary<string, XmlElement>(StringComparer.Ordinal);
        foreach (var e in Nachkommen(vorlage))
        {
            var id = e.GetAttribute("id");
            if (id.Length > 0) nachId.TryAdd(id, e);
        }
        var fertig = new HashSet<XmlElement>();
        foreach (var e in Nachkommen(vorlage).ToList())
            Aufloesen(e, nachId, fertig, new HashSet<XmlElement>());
    }

    private static void Aufloesen(XmlElement element, Dictionary<string, XmlElement> nachId,
        HashSet<XmlElement> fertig, HashSet<XmlElement> unterwegs)
    {
        if (fertig.Contains(element) || !unterwegs.Add(element)) return;
        var verweis = element.HasAttribute("use") ? element.GetAttribute("use") : element.GetAttribute("usehref");
        if (verweis.StartsWith('#') && nachId.TryGetValue(verweis[1..], out var proto) && proto != element)
        {
            Aufloesen(proto, nachId, fertig, unterwegs);
            foreach (XmlAttribute a in proto.Attributes)
            {
                if (a.LocalName is "id" or "use" or "usehref" or "name") continue;
                if (!element.HasAttribute(a.LocalName)) element.SetAttribute(a.LocalName, a.Value);
            }
            foreach (var kind in Kinder(proto))
            {
                if (!Kinder(element, kind.LocalName).Any())
                    element.AppendChild(kind.CloneNode(true));
            }
        }
        unterwegs.Remove(element);
        fertig.Add(element);
    }
}

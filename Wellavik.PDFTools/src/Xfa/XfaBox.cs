using System.Xml;

namespace Wellavik.PDFTools.Xfa;

/// <summary>Ein Rechteck in Punkt, y nach unten wie in der XFA-Vorlage.</summary>
internal readonly record struct XfaRechteck(double X, double Y, double W, double H)
{
    /// <summary>Das Rechteck ohne die Raender (nie negativ breit oder hoch).</summary>
    internal XfaRechteck Innen(XfaRaender raender)
        => new(X + raender.Links, Y + raender.Oben,
            Math.Max(0, W - raender.Links - raender.Rechts),
            Math.Max(0, H - raender.Oben - raender.Unten));
}

/// <summary>Die Innenraender eines <c>margin</c>-Elements.</summary>
internal readonly record struct XfaRaender(double Links, double Oben, double Rechts, double Unten)
{
    /// <summary>Liest <c>leftInset</c>, <c>topInset</c>, <c>rightInset</c> und <c>bottomInset</c>; ohne Element alles 0.</summary>
    internal static XfaRaender Aus(XmlElement? margin)
        => margin is null
            ? default
            : new(XfaVorlage.Mass(margin.GetAttribute("leftInset"), 0),
                XfaVorlage.Mass(margin.GetAttribute("topInset"), 0),
                XfaVorlage.Mass(margin.GetAttribute("rightInset"), 0),
                XfaVorlage.Mass(margin.GetAttribute("bottomInset"), 0));
}

/// <summary>Ein gesetzter Knoten: Groesse, Kinder mit ihrer Lage in der Box und der Feldinhalt.</summary>
internal sealed class XfaBox
{
    internal XfaBox(XmlElement element, XfaKnoten knoten)
    {
        Element = element;
        Knoten = knoten;
    }

    internal XmlElement Element { get; }

    internal XfaKnoten Knoten { get; }

    internal double W { get; set; }

    internal double H { get; set; }

    /// <summary>Die Kinder mit ihrer linken oberen Ecke relativ zur Box.</summary>
    internal List<(XfaBox Box, double X, double Y)> Kinder { get; } = [];

    /// <summary>Was ein Feld zeigt; null bei Containern und Zeichnungen ohne Feldteil.</summary>
    internal XfaFeldInhalt? Inhalt { get; set; }
}

/// <summary>Der gesetzte Inhalt eines Feldes: Beschriftung, Widget und Wert.</summary>
internal sealed class XfaFeldInhalt
{
    /// <summary>Die Art des Widgets (<c>textEdit</c>, <c>checkButton</c>, ...).</summary>
    internal string Ui { get; init; } = "";

    internal double KopfHoehe { get; init; }

    internal XfaRechteck? Beschriftung { get; init; }

    internal XfaTextSatz? BeschriftungsText { get; init; }

    internal string BeschriftungVAlign { get; init; } = "top";

    internal XfaRechteck Widget { get; init; }

    internal XfaRechteck Textfeld { get; init; }

    internal XfaTextSatz? WertText { get; init; }

    internal string VAlign { get; init; } = "top";

    internal bool Angekreuzt { get; init; }

    internal int Kammzellen { get; init; }

    internal string? KammText { get; init; }

    internal XfaSchrift? KammSchrift { get; init; }
}

/// <summary>Eine Seite des Satzes: die Seitenvorlage, ihr Format und was darauf steht.</summary>
internal sealed class XfaSeite
{
    internal XfaSeite(XmlElement vorlage, double breite, double hoehe)
    {
        Vorlage = vorlage;
        Breite = breite;
        Hoehe = hoehe;
    }

    /// <summary>Das <c>pageArea</c>-Element.</summary>
    internal XmlElement Vorlage { get; set; }

    internal double Breite { get; set; }

    internal double Hoehe { get; set; }

    /// <summary>Die festen Inhalte der Seitenvorlage (Kopf, Fuss, Seitenzahl).</summary>
    internal List<(XfaBox Box, double X, double Y)> Vorlageninhalt { get; } = [];

    /// <summary>Die in die Inhaltsbereiche gesetzten Boxen.</summary>
    internal List<(XfaBox Box, double X, double Y)> Inhalt { get; } = [];
}

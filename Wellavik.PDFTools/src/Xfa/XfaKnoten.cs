using System.Collections.Generic;
using System.Xml;

namespace Wellavik.PDFTools.Xfa;

internal sealed class XfaKnoten
{
    internal XfaKnoten(XmlElement element, XfaArt art)
    {
        Element = element;
        Art = art;
        // The name is empty when the attribute is missing.
        Name = element.GetAttribute("name");
    }

    /// <summary>das zugrunde liegende Vorlagenelement</summary>
    internal XmlElement Element { get; }

    internal XfaArt Art { get; }

    internal string Name { get; }

    /// <summary>Feldinhalt (<c>value</c>) oder die aus den Daten übernommene Belegung (<c>dataValue</c>)</summary>
    internal string? Wert { get; set; }

    /// <summary>das gewählte Feld einer Auswahl (§15.20)</summary>
    internal bool Gewaehlt { get; set; }

    /// <summary>Wert bzw. Auswahl stammt aus einer Datenbindung</summary>
    internal bool AusDaten { get; set; }

    /// <summary>Präsenz nach der XFA-Semantik; hat Vorrang vor dem Attribut <c>presence</c></summary>
    internal string? Praesenz { get; set; }

    /// <summary><c>hidden</c> oder <c>inactive</c>, oder vom Druck ausgenommen
    /// (<c>relevant</c> mit <c>-print</c>)</summary>
    internal bool Verborgen
    {
        get
        {
            // Any non-null Praesenz, even an empty one, replaces the attribute.
            var praesenz = Praesenz ?? Element.GetAttribute("presence");
            if (praesenz is "hidden" or "inactive")
            {
                return true;
            }

            // This is a substring test, so "-print" anywhere in relevant counts, as in "+screen
            // -print".
            return Element.GetAttribute("relevant").Contains("-print", StringComparison.Ordinal);
        }
    }

    /// <summary>Präsenz <c>invisible</c></summary>
    internal bool Unsichtbar => (Praesenz ?? Element.GetAttribute("presence")) == "invisible";

    /// <summary>
    /// Children keep template order, and repeated instances follow one another.
    /// </summary>
    internal List<XfaKnoten> Kinder { get; } = new();
}

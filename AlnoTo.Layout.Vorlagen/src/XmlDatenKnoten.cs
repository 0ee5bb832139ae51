/*
 * Reads XML from a string, stream or text reader into a tree of DatenKnoten; every overload ends
 * in BaueWurzel with a reader configured by FestesSchema. BaueWurzel passes once through the
 * reader, keeping a stack of open elements whose buffers collect text until the end tag sets it as
 * Inhalt. Elements become nodes and attributes become fields, with depth and element count checked
 * as each element starts.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Lädt einen Daten-Knoten aus XML.</summary>
public static class XmlDatenKnoten
{
    public static DatenKnoten Lies(string xml, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(xml);
        // The StringReader is owned and disposed here; the other overloads leave closing their
        // input to the caller because CloseInput is false.
        using var text = new StringReader(xml);
        return Lies(text, grenzen);
    }

    public static DatenKnoten Lies(Stream strom, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(strom);
        using var leser = XmlReader.Create(strom, FestesSchema());
        return BaueWurzel(leser, grenzen ?? DatenGrenzen.Vorgabe);
    }

    public static DatenKnoten Lies(TextReader text, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var leser = XmlReader.Create(text, FestesSchema());
        return BaueWurzel(leser, grenzen ?? DatenGrenzen.Vorgabe);
    }

    /// <summary>
    /// A new settings object is built per call. With DTDs prohibited, a document carrying a DOCTYPE
    /// fails as an XmlException, and comments and processing instructions never reach BaueWurzel.
    /// </summary>
    private static XmlReaderSettings FestesSchema() => new()
    {
        // XXE- und DTD-Missbrauch: externe Ressourcen werden nicht geladen.
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = false,
    };

    private static DatenKnoten BaueWurzel(XmlReader leser, DatenGrenzen grenzen)
    {
        // The stack holds only open non-empty elements, so its count is the depth of the current
        // parent; each entry's StringBuilder gathers that element's text.
        var stapel = new Stack<(DatenKnoten Knoten, StringBuilder Text)>();
        DatenKnoten? erster = null;
        var knoten = 0;
        try
        {
            while (leser.Read())
            {
                switch (leser.NodeType)
                {
                    case XmlNodeType.Element:
                        // The new element's depth is the stack count plus one: the root is depth
                        // 1, so with MaxTiefe 2 a grandchild of the root throws.
                        if (stapel.Count + 1 > grenzen.MaxTiefe)
                        {
                            throw new DatenQuelleException(
                                $"Die Datenquelle ist tiefer als {grenzen.MaxTiefe.ToString(CultureInfo.InvariantCulture)} Ebenen bei »{Zeile(leser)}«.");
                        }
                        if (++knoten > grenzen.MaxKnoten)
                        {
                            throw new DatenQuelleException(
                                $"Die Datenquelle enthält mehr als {grenzen.MaxKnoten.ToString(CultureInfo.InvariantCulture)} Knoten.");
                        }
                        // LocalName drops any prefix, so a:x and b:x both yield a node named x.
                        var knotenName = leser.LocalName;
                        var neu = new DatenKnoten(knotenName);
                        // Attribute werden Felder des Knotens; Namensraumdeklarationen entfallen.
                        if (leser.MoveToFirstAttribute())
                        {
                            do
                            {
                                if (leser.Prefix != "xmlns" && leser.LocalName != "xmlns")
                                {
                                    neu.Setze(leser.LocalName, DatenWert.AusText(leser.Value));
                                }
                            }
                            while (leser.MoveToNextAttribute());
                            // Moving back to the element is needed before IsEmptyElement is read
                            // below, which is only meaningful on the element node.
                            leser.MoveToElement();
                        }
                        if (stapel.Count == 0)
                        {
                            erster = neu;
                        }
                        else
                        {
                            stapel.Peek().Knoten.FuegeHinzu(neu);
                        }
                        // <x/> hat keinen Inhalt; ein späterer Text auf dieser
                        // Ebene darf nicht versehentlich noch zu ihm gehören.
                        if (!leser.IsEmptyElement)
                        {
                            stapel.Push((neu, new StringBuilder()));
                        }
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        if (stapel.Count > 0)
                        {
                            // Text before or after the root finds no open element and is dropped.
                            // Text split around child elements is joined, so <a>x<b/>y</a> gives a
                            // the content xy.
                            stapel.Peek().Text.Append(leser.Value);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Empty elements were never pushed and produce no EndElement, so every pop
                        // matches its own start tag.
                        var (fertig, text) = stapel.Pop();
                        var inhalt = text.ToString();
                        if (inhalt.Length > 0)
                        {
                            // Rein strukturierender Leerraum zwischen
                            // Kindknoten erzeugt keinen Inhalt; echter Text
                            // bleibt aber auch an einem Knoten erhalten, der
                            // bereits Kinder hat.
                            if (fertig.Kinder.Count == 0 || !string.IsNullOrWhiteSpace(inhalt))
                            {
                                // So <a>  </a> keeps its spaces as content, while indentation
                                // between child elements is discarded; an element with no text at
                                // all gets no Inhalt.
                                fertig.Inhalt = DatenWert.AusText(inhalt);
                            }
                        }
                        break;
                    default:
                        // XmlDeclaration, EntityReference (vom
                        // strikten XmlReader bereits abgelehnt) und
                        // Prozessanweisungen erzeugen keine Daten.
                        break;
                }
            }
        }
        catch (XmlException er)
        {
            throw new DatenQuelleException("Die XML-Daten sind nicht gültig: " + er.Message, er);
        }
        return erster ?? throw new DatenQuelleException("Die XML-Daten enthalten kein Element.");
    }

    /// <summary>
    /// Reports the current line number for the depth error when the reader supplies line
    /// information, otherwise the word XML.
    /// </summary>
    private static string Zeile(XmlReader leser)
        => leser is IXmlLineInfo info && info.HasLineInfo()
            ? info.LineNumber.ToString(CultureInfo.InvariantCulture)
            : "XML";
}

using System.Globalization;
using System.Text;
using System.Xml;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Lädt ein XML-Dokument als Datenbaum.
/// </summary>
/// <remarks>
/// Je Kindeselement entsteht ein Knoten; der Text eines Elements steht als sein <c>Wert</c>.
/// Ein Name, der mehrfach vorkommt, wird über den Index angesprochen. Ein Element, das
/// weder Kinder noch Text hat, wird als leerer Wert gelesen; das Layout trägt ein leeres
/// Feld nicht, setzt also nichts. Attribute landen als Kindknoten neben den Kindern.
/// Ein DOCTYPE wird nicht gelesen.
/// </remarks>
public static class XmlDatenKnoten
{
    /// <summary>Liest einen Datenbaum aus XML-Text.</summary>
    /// <param name="xml">Der Text.</param>
    /// <param name="grenzen">
    /// Wie groß der Dokumentbaum werden darf; <see langword="null"/> nimmt
    /// <see cref="DatenGrenzen.Vorgabe"/>.
    /// </param>
    /// <returns>Die Wurzel.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="xml"/> ist <see langword="null"/>.</exception>
    /// <exception cref="DatenQuelleException">
    /// Das Dokument ist beschädigt, enthält einen DOCTYPE oder überschreitet <paramref name="grenzen"/>.
    /// </exception>
    public static DatenKnoten Lies(string xml, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(xml);

        // This method disposes the StringReader it created; the inner Lies leaves it open.
        using var leser = new StringReader(xml);
        return Lies(leser, grenzen);
    }

    /// <summary>Liest einen Datenbaum aus einem XML-Strom.</summary>
    /// <param name="strom">Der Strom; der Leser schließt ihn nicht.</param>
    /// <param name="grenzen">
    /// Wie groß der Dokumentbaum werden darf; <see langword="null"/> nimmt
    /// <see cref="DatenGrenzen.Vorgabe"/>.
    /// </param>
    /// <returns>Die Wurzel.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="strom"/> ist <see langword="null"/>.</exception>
    /// <exception cref="DatenQuelleException">
    /// Das Dokument ist beschädigt, enthält einen DOCTYPE oder überschreitet <paramref name="grenzen"/>.
    /// </exception>
    public static DatenKnoten Lies(Stream strom, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(strom);

        using XmlReader leser = XmlReader.Create(strom, Einstellungen());
        return Lies(leser, grenzen ?? DatenGrenzen.Vorgabe);
    }

    /// <summary>Liest einen Datenbaum aus einem Textleser.</summary>
    /// <param name="text">Der Leser; bis zum ersten Element dürfen nur Auszeichner, Leerraum
    /// und Bemerkungen stehen. Der Leser schließt ihn nicht.</param>
    /// <param name="grenzen">
    /// Wie groß der Dokumentbaum werden darf; <see langword="null"/> nimmt
    /// <see cref="DatenGrenzen.Vorgabe"/>.
    /// </param>
    /// <returns>Die Wurzel.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> ist <see langword="null"/>.</exception>
    /// <exception cref="DatenQuelleException">
    /// Das Dokument ist beschädigt, enthält einen DOCTYPE oder überschreitet <paramref name="grenzen"/>.
    /// </exception>
    public static DatenKnoten Lies(TextReader text, DatenGrenzen? grenzen = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        using XmlReader leser = XmlReader.Create(text, Einstellungen());
        return Lies(leser, grenzen ?? DatenGrenzen.Vorgabe);
    }

    /// <summary>
    /// With DtdProcessing.Prohibit a DOCTYPE raises an XmlException, which Lies turns into a
    /// DatenQuelleException. The null resolver loads nothing external, and CloseInput false leaves
    /// the caller's stream or reader open.
    /// </summary>
    private static XmlReaderSettings Einstellungen()
    {
        return new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CloseInput = false,
        };
    }

    private static DatenKnoten Lies(XmlReader leser, DatenGrenzen grenzen)
    {
        // The stack holds only elements that are still open, each with its own text buffer.
        var stapel = new Stack<(DatenKnoten Knoten, StringBuilder Text)>();
        DatenKnoten? wurzel = null;
        int anzahl = 0;

        try
        {
            while (leser.Read())
            {
                switch (leser.NodeType)
                {
                    case XmlNodeType.Element:
                        // The root is level 1. Self-closing elements are checked here as well,
                        // although they are never pushed.
                        if (stapel.Count + 1 > grenzen.MaxTiefe)
                        {
                            throw new DatenQuelleException(
                                $"Das XML ist tiefer als {grenzen.MaxTiefe.ToString(CultureInfo.InvariantCulture)} Ebenen (Zeile {Zeile(leser)}).");
                        }

                        // Only elements count towards MaxKnoten; attributes do not.
                        if (++anzahl > grenzen.MaxKnoten)
                        {
                            throw new DatenQuelleException(
                                $"Das XML hat mehr als {grenzen.MaxKnoten.ToString(CultureInfo.InvariantCulture)} Elemente.");
                        }

                        var knoten = new DatenKnoten(leser.LocalName);
                        if (leser.MoveToFirstAttribute())
                        {
                            do
                            {
                                // Namensraumdeklarationen sind keine Werte.
                                if (leser.Prefix != "xmlns" && leser.LocalName != "xmlns")
                                {
                                    knoten.Setze(leser.LocalName, DatenWert.AusText(leser.Value));
                                }
                            } while (leser.MoveToNextAttribute());

                            // The reader must go back to the element, or IsEmptyElement and the
                            // next Read would act on the last attribute.
                            leser.MoveToElement();
                        }

                        if (stapel.Count == 0)
                        {
                            wurzel = knoten;
                        }
                        else
                        {
                            _ = stapel.Peek().Knoten.FuegeHinzu(knoten);
                        }

                        // A self-closing element gets no EndElement, so pushing it would unbalance
                        // the stack; it therefore never gets a value.
                        if (!leser.IsEmptyElement)
                        {
                            stapel.Push((knoten, new StringBuilder()));
                        }

                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Text outside the root element is dropped.
                        if (stapel.Count > 0)
                        {
                            // Text before, between and after child elements is joined:
                            // <a>x<b/>y</a> gives "xy".
                            stapel.Peek().Text.Append(leser.Value);
                        }

                        break;

                    case XmlNodeType.EndElement:
                        // The reader rejects unbalanced tags, so this pop always matches the
                        // element that is closing.
                        var (knoten2, text) = stapel.Pop();
                        string inhalt = text.ToString();
                        if (inhalt.Length == 0)
                        {
                            // Ein leeres Element belegt kein Feld.
                        }
                        else if (knoten2.Kinder.Count > 0 && string.IsNullOrWhiteSpace(inhalt))
                        {
                            // Der Leerraum zwischen den Kindern ist Darstellung, kein Wert.
                        }
                        else
                        {
                            // A childless element with only whitespace still gets it as its value:
                            // <a> </a> gives " ".
                            knoten2.Inhalt = DatenWert.AusText(inhalt);
                        }

                        break;
                }
            }
        }
        catch (XmlException e)
        {
            throw new DatenQuelleException("Das XML lässt sich nicht lesen: " + e.Message, e);
        }

        return wurzel ?? throw new DatenQuelleException("Das XML hat kein Element.");
    }

    private static string Zeile(XmlReader leser)
    {
        // "?" stands in when the reader carries no line information.
        return leser is IXmlLineInfo info && info.HasLineInfo()
            ? info.LineNumber.ToString(CultureInfo.InvariantCulture)
            : "?";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Liest SVG-XML in einen kleinen Dokumentenbaum.
/// </summary>
/// <remarks>
/// Gelesen wird mit einem <see cref="XmlReader"/>: DTDs werden nicht ausgewertet, externe
/// Ressourcen nicht aufgeloest, Kommentare und Verarbeitungsanweisungen uebergangen.
/// Elemente ohne Namensraum und aus dem SVG-Namensraum kommen in den Baum; Elemente aus
/// fremden Namensraeumen werden samt Inhalt uebersprungen, ausser innerhalb von
/// <c>foreignObject</c>. Von den Attributen mit Namensraum wird nur <c>xlink:href</c> als
/// <c>href</c> gelesen. Anzahl und Schachtelungstiefe der Elemente sind durch
/// <see cref="SvgLimits"/> begrenzt.
/// </remarks>
public static class SvgXmlLoader
{
    /// <summary>Der SVG-Namensraum.</summary>
    public const string Namespace = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Der Namensraum, unter dem <c>xlink:href</c> haengt. Nur <c>href</c> aus diesem
    /// Namensraum wird als <c>href</c> gelesen.
    /// </summary>
    public const string XLinkNamespace = "http://www.w3.org/1999/xlink";

    /// <summary>
    /// Die Daten <paramref name="svgBytes"/> als Dokumentenbaum. Misslingt das Lesen, ist das
    /// Wurzelelement nicht <c>svg</c> oder fehlt es, wird eine <see cref="InvalidDataException"/>
    /// geworfen.
    /// </summary>
    public static SvgElement Load(ReadOnlyMemory<byte> svgBytes, SvgLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        if (svgBytes.IsEmpty)
            throw new InvalidDataException("SVG: die Daten sind leer.");

        var settings = new XmlReaderSettings
        {
            // Keine DTDs, keine externen Ressourcen, keine Entitaetserweiterung.
            XmlResolver = null,
            DtdProcessing = DtdProcessing.Ignore,
            MaxCharactersFromEntities = 1,
            MaxCharactersInDocument = limits.MaxCharacters,
            IgnoreComments              = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace            = false,   // Leerraum ist Textinhalt
            CloseInput                  = true,
        };

        // Only reader and stream errors are wrapped. An InvalidDataException from the limits or
        // the root check passes through unchanged.
        try
        {
            using var source = new MemoryStream(svgBytes.ToArray(), writable: false);
            using var xml    = XmlReader.Create(source, settings);
            return ReadDocument(xml, limits);
        }
        catch (Exception error) when (error is XmlException or IOException or NotSupportedException or ArgumentException)
        {
            throw new InvalidDataException(
                $"SVG: die Datei liess sich nicht lesen ({error.GetType().Name}).", error);
        }
    }

    private static SvgElement ReadDocument(XmlReader reader, SvgLimits limits)
    {
        var stack         = new Stack<SvgElement>();
        SvgElement root   = null;
        var elements      = 0;
        // Tiefe innerhalb eines uebersprungenen Teilbaums aus fremdem Namensraum.
        var skipped       = 0;

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // This is captured before ReadAttributes moves the reader onto attribute
                    // nodes. Empty elements get no EndElement, so they never change the stack or
                    // the skip depth.
                    var empty = reader.IsEmptyElement;
                    if (skipped > 0)
                    {
                        // Only non-empty elements deepen the skipped subtree, each matching an
                        // EndElement that will undo it.
                        if (!empty) skipped++;
                    }
                    else if (reader.NamespaceURI.Length > 0 && !string.Equals(reader.NamespaceURI, Namespace,
                                 StringComparison.Ordinal)
                             && !InsideForeignObject(stack))
                    {
                        // Fremder Namensraum ausserhalb von foreignObject:
                        // das Element wird samt Inhalt uebersprungen.
                        if (!empty) skipped = 1;
                    }
                    else
                    {
                        // Skipped elements do not count toward MaxElements; only the character
                        // limit bounds them.
                        if (++elements > limits.MaxElements)
                            throw new InvalidDataException(
                                $"SVG: die Datei hat mehr als {limits.MaxElements} Elemente — das ueberschreitet die Grenze.");
                        // This is checked before the push, so with MaxDepth 3 the root and two
                        // nested levels are allowed and a fourth level throws. Empty elements are
                        // checked too.
                        if (stack.Count >= limits.MaxDepth)
                            throw new InvalidDataException(
                                $"SVG: die Elemente sind tiefer als {limits.MaxDepth} geschachtelt — das ueberschreitet die Grenze.");

                        var element = new SvgElement(reader.LocalName);
                        ReadAttributes(reader, element);

                        if (root is null)
                        {
                            // The first kept element must be svg. A root in a foreign namespace is
                            // skipped whole, which leaves root null and ends at the final check.
                            if (!string.Equals(element.Name, "svg", StringComparison.Ordinal))
                                throw new InvalidDataException(
                                    $"SVG: das Wurzelelement heisst '{element.Name}', erwartet wird 'svg'.");
                            root = element;
                        }
                        else
                        {
                            stack.Peek().AddChild(element);
                        }

                        if (!empty) stack.Push(element);
                    }
                    break;

                case XmlNodeType.EndElement:
                    // The end tag that brings the count to zero is the foreign element's own, so
                    // its parent stays on the stack.
                    if (skipped > 0) { skipped--; }
                    else if (stack.Count > 0) { stack.Pop(); }
                    break;

                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                case XmlNodeType.SignificantWhitespace:
                    // Text in uebersprungenen Teilbaeumen wird nicht gelesen.
                    if (skipped == 0 && stack.Count > 0)
                    {
                        // Text goes both into the parent's own concatenated text and into a #text
                        // child, so its position among the siblings is kept.
                        stack.Peek().AppendText(reader.Value);

                        // Der Text kommt zusaetzlich als eigener #text-Knoten zu den Kindern.
                        var textNode = new SvgElement("#text");
                        textNode.AppendText(reader.Value);
                        stack.Peek().AddChild(textNode);
                    }
                    break;
            }
        }

        return root ?? throw new InvalidDataException("SVG: die Datei enthaelt kein 'svg'-Element.");
    }

    /// <summary>
    /// The stack enumerates from the innermost element. Any open ancestor with the local name
    /// foreignObject, in any namespace, lets foreign elements through.
    /// </summary>
    private static bool InsideForeignObject(Stack<SvgElement> stack)
    {
        foreach (var ancestor in stack)
            if (string.Equals(ancestor.Name, "foreignObject", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Uebernimmt die Attribute des aktuellen Elements unter ihrem lokalen Namen;
    /// <c>xlink:href</c> wird zu <c>href</c>. Namensraumdeklarationen (<c>xmlns</c>,
    /// <c>xmlns:*</c>) werden uebergangen.
    /// </summary>
    private static void ReadAttributes(XmlReader reader, SvgElement element)
    {
        if (!reader.HasAttributes) return;

        // Attributes from different namespaces can yield the same key; for example, href and
        // xlink:href both become "href". The first one in document order wins.
        while (reader.MoveToNextAttribute())
        {
            // Namensraumdeklarationen sind keine Attribute des Elements.
            if (string.Equals(reader.Prefix, "xmlns", StringComparison.Ordinal)
                || string.Equals(reader.LocalName, "xmlns", StringComparison.Ordinal))
                continue;

            // Nur xlink:href bekommt einen eigenen Schluessel.
            var key = string.Equals(reader.NamespaceURI, XLinkNamespace, StringComparison.Ordinal)
                      && string.Equals(reader.LocalName, "href", StringComparison.Ordinal)
                          ? "href"
                          : reader.LocalName;

            // Bei doppeltem Schluessel gilt das zuerst gelesene Attribut.
            element.Attributes.TryAdd(key, reader.Value);
        }

        // This returns the reader from the last attribute to the element node, so the caller's
        // next Read continues after the element.
        reader.MoveToElement();
    }
}

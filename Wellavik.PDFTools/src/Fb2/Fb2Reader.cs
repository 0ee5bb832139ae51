/*
 * Turns a FictionBook XML file into a FlowDocument by rewriting it as an HTML string for the HTML
 * converter. Read parses the file with DTDs prohibited, checks the root and collects the binary
 * parts as data URIs keyed by id. It also takes the title and language from title-info, then emits
 * each body. Kinder and Element recurse over the nodes and map FB2 elements to HTML tags. A depth
 * counter grows with each nested section so that titles get deeper heading levels. Text and
 * attribute values are HTML-encoded along the way.
 */
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout;
using Wellavik.PDFTools.Html;

namespace Wellavik.PDFTools.Fb2;

/// <summary>
/// Liest eine FB2-Datei (FictionBook 2.0) als Fließtext: die Gegenrichtung von <see cref="Fb2Writer"/>.
/// Die Körper werden in ihr HTML-Gegenstück übertragen (Abschnitt → div, Titel → Überschrift der Tiefe,
/// Hervorhebung → em, Bild → eingebettetes Bild aus dem binary-Teil) und vom HTML-Satz gesetzt.
/// </summary>
public static class Fb2Reader
{
    /// <summary>
    /// Link and image targets are read only from href attributes in this namespace.
    /// </summary>
    private const string XlinkNs = "http://www.w3.org/1999/xlink";

    public static FlowDocument Read(byte[] fb2)
    {
        ArgumentNullException.ThrowIfNull(fb2);
        XDocument xml;
        try
        {
            using MemoryStream stream = new(fb2, writable: false);
            // A DOCTYPE makes the reader throw an XmlException, which ends up as
            // InvalidDataException.
            xml = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }));
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("Kein lesbares FB2: " + ex.Message, ex);
        }
        XElement wurzel = xml.Root ?? throw new InvalidDataException("Kein lesbares FB2: das Dokument ist leer.");
        // Only the local name is checked, so any namespace on FictionBook is accepted.
        if (wurzel.Name.LocalName != "FictionBook") throw new InvalidDataException("Kein FB2: das Wurzelelement ist nicht FictionBook.");

        // Bilder: id → data-URI aus den binary-Teilen.
        Dictionary<string, string> bilder = new(StringComparer.Ordinal);
        // Only direct binary children of the root are used. A binary without an id is skipped, a
        // later duplicate id replaces the earlier one, and a missing content-type defaults to
        // JPEG.
        foreach (XElement binary in wurzel.Elements().Where(e => e.Name.LocalName == "binary"))
        {
            string? id = (string?)binary.Attribute("id");
            if (id is null) continue;
            string art = (string?)binary.Attribute("content-type") ?? "image/jpeg";
            // Whitespace is stripped from the base64 so that line-wrapped data forms one URI; the
            // data itself is not checked.
            bilder[id] = "data:" + art + ";base64," + string.Concat(binary.Value.Where(c => !char.IsWhiteSpace(c)));
        }

        StringBuilder html = new("<html><head>");
        // title-info is searched anywhere below the root and the first match is used; book-title
        // and lang must be its direct children.
        XElement? titleInfo = wurzel.Descendants().FirstOrDefault(e => e.Name.LocalName == "title-info");
        string? titel = titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "book-title")?.Value;
        string? sprache = titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "lang")?.Value;
        if (!string.IsNullOrWhiteSpace(titel)) html.Append("<title>").Append(WebUtility.HtmlEncode(titel.Trim())).Append("</title>");
        html.Append("</head><body>");
        foreach (XElement body in wurzel.Elements().Where(e => e.Name.LocalName == "body"))
        {
            // A second body holds the notes; its name marks it.
            if ((string?)body.Attribute("name") is { } name) html.Append("<hr/>").Append("<h2>").Append(WebUtility.HtmlEncode(name)).Append("</h2>");
            // Each body starts at depth 1, so its own title becomes h1 and the title of a
            // top-level section becomes h2.
            Kinder(body, html, 1, bilder);
        }
        html.Append("</body></html>");

        FlowDocument document = HtmlConverter.BuildFlow(html.ToString(),
            new HtmlConversionOptions { TaggingLanguage = string.IsNullOrWhiteSpace(sprache) ? null : sprache.Trim() }, null, out _);
        // When a book-title is present, its trimmed text replaces whatever title the converter
        // set.
        if (!string.IsNullOrWhiteSpace(titel)) document.Title = titel.Trim();
        return document;
    }

    private static void Kinder(XElement element, StringBuilder html, int tiefe, IReadOnlyDictionary<string, string> bilder)
    {
        foreach (XNode knoten in element.Nodes())
        {
            // Text is encoded, so markup characters in the book stay literal text.
            if (knoten is XText text) html.Append(WebUtility.HtmlEncode(text.Value));
            else if (knoten is XElement kind) Element(kind, html, tiefe, bilder);
        }
    }

    private static void Element(XElement e, StringBuilder html, int tiefe, IReadOnlyDictionary<string, string> bilder)
    {
        string? id = (string?)e.Attribute("id");
        // Block elements keep their id so that #id links can find them; inline elements get none.
        string idAttr = id is null ? "" : " id=\"" + WebUtility.HtmlEncode(id) + "\"";
        switch (e.Name.LocalName)
        {
            case "section":
                // A section adds one level, which only affects the headings of titles inside it.
                Block("div", e, html, tiefe + 1, bilder, idAttr);
                break;
            case "title":
                // Title paragraphs become one heading of the section depth (h1 for the body title).
                string ebene = "h" + Math.Clamp(tiefe, 1, 6);
                html.Append('<').Append(ebene).Append(idAttr).Append('>');
                // Title paragraphs after the first are separated by a line break inside the same
                // heading. Text placed directly in the title, outside any element, is dropped.
                bool erster = true;
                foreach (XElement p in e.Elements())
                {
                    if (!erster) html.Append("<br/>");
                    erster = false;
                    Kinder(p, html, tiefe, bilder);
                }
                html.Append("</").Append(ebene).Append('>');
                break;
            case "p": case "v": case "text-author": case "subtitle":
                // Subtitles become h6 regardless of depth; verse lines and text-author lines
                // become plain paragraphs.
                Block(e.Name.LocalName == "subtitle" ? "h6" : "p", e, html, tiefe, bilder, idAttr);
                break;
            case "empty-line":
                // A non-breaking space keeps the empty line from collapsing into an empty
                // paragraph.
                html.Append("<p>&#160;</p>");
                break;
            case "epigraph": case "cite": case "annotation":
                Block("blockquote", e, html, tiefe, bilder, idAttr);
                break;
            case "poem": case "stanza":
                // Poems and stanzas are grouped without adding depth.
                Block("div", e, html, tiefe, bilder, idAttr);
                break;
            case "emphasis": Block("em", e, html, tiefe, bilder, ""); break;
            case "strong": Block("strong", e, html, tiefe, bilder, ""); break;
            case "strikethrough": Block("s", e, html, tiefe, bilder, ""); break;
            case "sub": Block("sub", e, html, tiefe, bilder, ""); break;
            case "sup": Block("sup", e, html, tiefe, bilder, ""); break;
            case "code": Block("code", e, html, tiefe, bilder, ""); break;
            case "a":
                // A link without an xlink:href gets an empty target, and #id targets pass through
                // unchanged.
                string ziel = (string?)e.Attribute(XName.Get("href", XlinkNs)) ?? "";
                html.Append("<a href=\"").Append(WebUtility.HtmlEncode(ziel)).Append("\">");
                Kinder(e, html, tiefe, bilder);
                html.Append("</a>");
                break;
            case "image":
                // The leading # is removed to match the binary ids; an unknown id emits nothing.
                string verweis = ((string?)e.Attribute(XName.Get("href", XlinkNs)) ?? "").TrimStart('#');
                if (bilder.TryGetValue(verweis, out string? uri))
                    html.Append("<p><img src=\"").Append(uri).Append("\"/></p>");
                break;
            case "table": case "tr": case "td": case "th":
                // Table elements map one-to-one onto HTML tags of the same name.
                Block(e.Name.LocalName, e, html, tiefe, bilder, idAttr);
                break;
            default:
                // Unknown elements lose their tag but keep their content, so no text is lost.
                Kinder(e, html, tiefe, bilder);
                break;
        }
    }

    /// <summary>
    /// Wraps the element's converted children in the given tag; attr is inserted as it is, so
    /// callers pass it already encoded.
    /// </summary>
    private static void Block(string tag, XElement e, StringBuilder html, int tiefe, IReadOnlyDictionary<string, string> bilder, string attr)
    {
        html.Append('<').Append(tag).Append(attr).Append('>');
        Kinder(e, html, tiefe, bilder);
        html.Append("</").Append(tag).Append('>');
    }
}

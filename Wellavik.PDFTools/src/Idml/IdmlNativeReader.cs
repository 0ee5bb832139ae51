/*
 * Turns IDML bytes into an IdmlPackage, writing the problems it recognizes as findings in the
 * report instead of throwing them. Read opens the bytes as a zip and builds a DesignMap of part
 * paths. It then reads swatches and gradients, styles, layers and conditions, stories, spreads and
 * master spreads, and last the XML structure, loading and parsing each part on its own through
 * Load. While stories are walked, an XmlSpur per story records where tagged XMLElement markers
 * open and close as character offsets; ReadXmlStructure later joins these trails to the backing
 * story's tree, so stories must be read before the structure. Depth and count limits cut page-item
 * groups and XML trees instead of failing.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Wellavik.PDFTools.Idml;

/// <summary>Liest ein IDML-Paket ohne Adobe-Datenbibliothek.</summary>
public static class IdmlNativeReader
{
    /// <summary>
    /// Only children of the designmap root that are in this namespace and have a non-empty src
    /// count as part references; elements in any other namespace are skipped.
    /// </summary>
    private const string PackagingNs = "http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging";
    /// <summary>
    /// ReadPageItem starts at depth 0 for items directly on a spread or anchored in text and adds
    /// one per nested group level, so an item at depth 25 is dropped together with everything
    /// inside it.
    /// </summary>
    private const int MaxGroupDepth = 24;

    // Die XML-Struktur reist oft in der BackingStory, die verkettete Textrahmen
    // vollstaendig enthaelt. Tiefe und Zaehler begrenzen die Zerlegung gegen
    // frei gebildete XML-Baeume.
    private const int MaxXmlDepth = 64;
    /// <summary>
    /// Shared by SammleXml, which stops collecting once the backing-story trail holds more than
    /// this many nodes, and by Zerlege, which stops descending once it has built more than this
    /// many elements.
    /// </summary>
    private const int MaxXmlElements = 100_000;

    /// <summary>Liest IDML-Bytes; Fehler werden als Befunde geschrieben, nicht geworfen.</summary>
    public static IdmlPackage Read(ReadOnlyMemory<byte> idml, IdmlReadReport report)
    {
        // Only a null report throws here; every other failure path still returns a package,
        // possibly empty.
        ArgumentNullException.ThrowIfNull(report);

        var package = new IdmlPackage();
        ZipArchive archive;
        try
        {
            // ToArray copies the bytes into a seekable stream, and the ZipArchive constructor
            // reads the central directory, so bytes that are not a zip fail here. Only the
            // filtered exception types become a finding; any other one propagates.
            archive = new ZipArchive(new MemoryStream(idml.ToArray()), ZipArchiveMode.Read);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or NotSupportedException)
        {
            report.Add(IdmlFindingSeverity.Warning, "IDML_NOT_A_ZIP",
                "Das IDML-Paket ist kein lesbares ZIP.");
            return package;
        }

        // The archive stays open for all part readers because Load opens entries on demand; it is
        // disposed after the last one.
        using (archive)
        {
            var map = LoadDesignMap(archive, report);
            ReadGraphic(archive, map, package, report);
            ReadStyles(archive, map, package, report);
            ReadPreferences(archive, map, package, report);
            // Die XML-Spuren der Geschichten reichen an die Struktur-Wurzeln weiter.
            var xmlSpuren = new Dictionary<string, XmlSpur>(StringComparer.Ordinal);
            // ReadStories fills xmlSpuren with one closed trail per story Self, and
            // ReadXmlStructure looks content stories up in it, so this call has to come before
            // that one.
            ReadStories(archive, map, package, xmlSpuren, report);
            ReadSpreads(archive, map, package, report);
            ReadXmlStructure(archive, map, package, xmlSpuren, report);
        }
        return package;
    }

    /// <summary>
    /// Builds the list of part paths. With a readable designmap.xml the paths come from its src
    /// attributes. Without one, entries are classified by path prefix and resource parts by fixed
    /// names, so an unreadable designmap does not block the rest of the read.
    /// </summary>
    private static DesignMap LoadDesignMap(ZipArchive archive, IdmlReadReport report)
    {
        var map = new DesignMap();
        var root = Load(archive, "designmap.xml", report);
        if (root == null)
        {
            // Ohne Inhaltsverzeichnis nach Teilen suchen, der Rest bleibt lesbar.
            report.Add(IdmlFindingSeverity.Warning, "IDML_NO_DESIGNMAP",
                "Es gibt keine lesbare designmap.xml; die Teile werden ueber ihre Pfade gesucht.");
            // Ordinal sorting fixes the order of stories and spreads when there is no designmap;
            // the .xml suffix is matched ignoring case, while the folder prefixes are matched
            // case-sensitively.
            foreach (var entry in archive.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                if (!entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (entry.FullName.StartsWith("Stories/", StringComparison.Ordinal))
                {
                    map.Stories.Add(entry.FullName);
                }
                else if (entry.FullName.StartsWith("Spreads/", StringComparison.Ordinal))
                {
                    map.Spreads.Add(entry.FullName);
                }
                else if (entry.FullName.StartsWith("MasterSpreads/", StringComparison.Ordinal))
                {
                    map.MasterSpreads.Add(entry.FullName);
                }
            }
            // Each resource path is null when the entry is absent, which the readers treat as
            // nothing to read.
            map.Graphic = archive.GetEntry("Resources/Graphic.xml")?.FullName;
            map.Styles = archive.GetEntry("Resources/Styles.xml")?.FullName;
            map.Preferences = archive.GetEntry("Resources/Preferences.xml")?.FullName;
            map.Tags = archive.GetEntry("XML/Tags.xml")?.FullName;
            map.BackingStory = archive.GetEntry("XML/BackingStory.xml")?.FullName;
            return map;
        }

        // Only direct element children are examined, snapshotted with ToList; a missing document
        // element gives an empty loop. Spreads, master spreads and stories accumulate in document
        // order, while a repeated single-part entry such as Styles overwrites the earlier one, so
        // the last one wins.
        foreach (var child in root.DocumentElement?.ChildNodes.OfType<XmlElement>().ToList() ?? new List<XmlElement>())
        {
            if (child.NamespaceURI != PackagingNs) continue;
            var src = child.GetAttribute("src");
            if (src.Length == 0) continue;
            switch (child.LocalName)
            {
                case "Spread": map.Spreads.Add(src); break;
                case "MasterSpread": map.MasterSpreads.Add(src); break;
                case "Story": map.Stories.Add(src); break;
                case "Graphic": map.Graphic = src; break;
                case "Styles": map.Styles = src; break;
                case "Preferences": map.Preferences = src; break;
                case "Tags": map.Tags = src; break;
                case "BackingStory": map.BackingStory = src; break;
            }
        }
        return map;
    }

    /// <summary>
    /// Fills Swatches and Gradients keyed by Self. An element without Self is skipped, and a later
    /// element with the same Self replaces the earlier one. GetElementsByTagName finds matching
    /// elements at any depth of the part.
    /// </summary>
    private static void ReadGraphic(ZipArchive archive, DesignMap map, IdmlPackage package, IdmlReadReport report)
    {
        if (map.Graphic == null || Load(archive, map.Graphic, report) is not { } root)
        {
            return;
        }
        // ColorValue is split into numbers by Numbers, which drops unparseable tokens, so "0 100
        // 100 0" gives four values and "0 x 100" gives two.
        foreach (var color in root.GetElementsByTagName("Color").OfType<XmlElement>())
        {
            var self = color.GetAttribute("Self");
            if (self.Length == 0) continue;
            package.Swatches[self] = new IdmlSwatch(self, color.GetAttribute("Name"),
                color.GetAttribute("Space"), color.GetAttribute("Model"),
                Numbers(color.GetAttribute("ColorValue")));
        }
        foreach (var gradient in root.GetElementsByTagName("Gradient").OfType<XmlElement>())
        {
            var self = gradient.GetAttribute("Self");
            if (self.Length == 0) continue;
            // A stop is kept only when it names a StopColor; a missing or unparseable Location
            // becomes 0. The gradient counts as radial only when Type equals Radial ignoring case,
            // and any other value counts as not radial.
            var stops = new List<(string, double)>();
            foreach (var stop in gradient.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "GradientStop"))
            {
                var swatch = stop.GetAttribute("StopColor");
                if (swatch.Length > 0)
                {
                    stops.Add((swatch, Number(stop.GetAttribute("Location")) ?? 0));
                }
            }
            package.Gradients[self] = new IdmlGradient(self,
                string.Equals(gradient.GetAttribute("Type"), "Radial", StringComparison.OrdinalIgnoreCase), stops);
        }
    }

    /// <summary>
    /// Paragraph and character styles go into separate dictionaries keyed by Self, so the same Self
    /// in both kinds does not collide, while a duplicate within one kind keeps the last.
    /// </summary>
    private static void ReadStyles(ZipArchive archive, DesignMap map, IdmlPackage package, IdmlReadReport report)
    {
        if (map.Styles == null || Load(archive, map.Styles, report) is not { } root)
        {
            return;
        }
        foreach (XmlElement element in root.GetElementsByTagName("ParagraphStyle"))
        {
            if (ToStyle(element) is { } style) package.ParagraphStyles[style.Self] = style;
        }
        foreach (XmlElement element in root.GetElementsByTagName("CharacterStyle"))
        {
            if (ToStyle(element) is { } style) package.CharacterStyles[style.Self] = style;
        }
        // Object styles are not read at all; a single Info finding is written however many of them
        // exist.
        if (root.GetElementsByTagName("ObjectStyle").Count > 0)
        {
            report.Add(IdmlFindingSeverity.Info, "IDML_OBJECT_STYLE_IGNORED",
                "Objektformate werden nicht ausgewertet; ihre Merkmale wirken nur, soweit sie am Element selbst stehen.");
        }
    }

    /// <summary>
    /// Returns null for an element without Self. Properties come first from attributes other than
    /// the four named ones, then from the children of Properties containers. Because the children
    /// are written later, a child overrides an attribute of the same local name: attribute
    /// PointSize="10" and a child PointSize with text 12 give "12".
    /// </summary>
    private static IdmlStyle? ToStyle(XmlElement element)
    {
        var self = element.GetAttribute("Self");
        if (self.Length == 0) return null;
        var properties = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (XmlAttribute attribute in element.Attributes)
        {
            if (attribute.LocalName is not ("Self" or "Name" or "BasedOn" or "NextStyle"))
            {
                properties[attribute.LocalName] = attribute.Value;
            }
        }
        string? basedOn = null;
        // Child values are taken as InnerText, so a child with nested elements is flattened to the
        // concatenation of their text.
        foreach (var container in element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Properties"))
        {
            foreach (var child in container.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName == "BasedOn")
                {
                    basedOn = child.InnerText;
                }
                else
                {
                    properties[child.LocalName] = child.InnerText;
                }
            }
        }
        // A BasedOn child wins over the BasedOn attribute. The attribute is used only when no
        // child set a value, and an empty attribute leaves BasedOn null.
        basedOn ??= element.GetAttribute("BasedOn") is { Length: > 0 } b ? b : null;
        var next = element.GetAttribute("NextStyle");
        return new IdmlStyle(self, element.GetAttribute("Name"), basedOn, next.Length > 0 ? next : null, properties);
    }

    /// <summary>
    /// Layers and conditions are collected first from designmap.xml, then from the Preferences
    /// part. A Self already in the list is skipped, so the first occurrence wins and designmap
    /// entries take precedence over Preferences ones.
    /// </summary>
    private static void ReadPreferences(ZipArchive archive, DesignMap map, IdmlPackage package, IdmlReadReport report)
    {
        foreach (var path in new[] { "designmap.xml", map.Preferences })
        {
            if (path == null || Load(archive, path, report) is not { } root)
            {
                continue;
            }
            // Absent or non-literal flags fall back: visible and printable default to true, and
            // locked defaults to false.
            foreach (XmlElement layer in root.GetElementsByTagName("Layer"))
            {
                var self = layer.GetAttribute("Self");
                if (self.Length == 0 || package.Layers.Any(l => string.Equals(l.Self, self, StringComparison.Ordinal)))
                {
                    continue;
                }
                package.Layers.Add(new IdmlLayer(self, layer.GetAttribute("Name"),
                    Flag(layer, "Visible", true), Flag(layer, "Locked", false), Flag(layer, "Printable", true)));
            }
            foreach (XmlElement condition in root.GetElementsByTagName("Condition"))
            {
                var self = condition.GetAttribute("Self");
                if (self.Length == 0 || package.Conditions.Any(c => string.Equals(c.Self, self, StringComparison.Ordinal)))
                {
                    continue;
                }
                package.Conditions.Add(new IdmlCondition(self, condition.GetAttribute("Name"),
                    Flag(condition, "Visible", true)));
            }
        }
    }

    /// <summary>
    /// Each Story element in each story part becomes an IdmlStory with its own XmlSpur; a later
    /// Story with the same Self replaces both the earlier story and its trail. Parts that Load
    /// cannot read are skipped after it has reported them.
    /// </summary>
    private static void ReadStories(ZipArchive archive, DesignMap map, IdmlPackage package,
        Dictionary<string, XmlSpur> xmlSpuren, IdmlReadReport report)
    {
        foreach (var path in map.Stories)
        {
            if (Load(archive, path, report) is not { } root)
            {
                continue;
            }
            foreach (XmlElement element in root.GetElementsByTagName("Story"))
            {
                var self = element.GetAttribute("Self");
                if (self.Length == 0) continue;
                var story = new IdmlStory(self);
                var spur = new XmlSpur(self);
                // Walking the story fills its paragraphs and advances spur.Basis by each kept
                // paragraph's length plus one, so marker positions recorded on the way are offsets
                // into the story text.
                WandereStory(element, story, spur, report);
                // Elements whose end marker never appeared are closed at the final Basis, so every
                // Start and End is set and the open stack is empty before the trail is stored.
                spur.Schliesse();
                package.Stories[self] = story;
                xmlSpuren[self] = spur;
            }
        }
    }

    /// <summary>
    /// Reads the tag list, then builds the structure tree from the backing story. Tags are
    /// deduplicated by exact name with the first kept, and TagColor is taken from a Properties
    /// child.
    /// </summary>
    private static void ReadXmlStructure(ZipArchive archive, DesignMap map, IdmlPackage package,
        Dictionary<string, XmlSpur> xmlSpuren, IdmlReadReport report)
    {
        if (map.Tags is { } tagsPath && Load(archive, tagsPath, report) is { } tagsDocument)
        {
            foreach (XmlElement element in tagsDocument.GetElementsByTagName("XMLTag"))
            {
                var name = element.GetAttribute("Name");
                if (name.Length > 0 && !package.XmlTags.Any(tag => string.Equals(tag.Name, name, StringComparison.Ordinal)))
                {
                    package.XmlTags.Add(new IdmlXmlTag(name, PropertyText(element, "TagColor")));
                }
            }
        }

        // Without a readable backing story XmlRoot stays unset, but the tags read above are kept.
        if (map.BackingStory is not { } path || Load(archive, path, report) is not { } document)
        {
            return;
        }
        // Die Baeume der Stories liegen sortiert nach ihrer Lage im Text vor;
        // der des Geschichtenkorbs wird so zerlegt wie sie erscheinen.
        var spur = new XmlSpur(null);
        // XMLElements of all XmlStory containers go into one trail, so their roots line up in a
        // single list in document order.
        foreach (XmlElement korb in document.GetElementsByTagName("XmlStory").Cast<XmlElement>())
        {
            SammleXml(korb, spur, 0);
        }
        if (spur.Wurzeln.Count == 0)
        {
            return;
        }
        // gesehen holds the Self of each element already expanded into its content story, so every
        // Self is expanded at most once. Together with anzahl, and with both shared by all
        // recursive calls, this bounds the work on stories that refer to each other.
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        var anzahl = 0;
        // Nur die erste Wurzel gilt als der Struktur-Baum des Projekts, so wie
        // InDesigns Struktur-Palette nur eine kennt.
        package.XmlRoot = Zerlege(spur.Wurzeln[0], null, 0);
        if (spur.Wurzeln.Count > 1)
        {
            report.Add(IdmlFindingSeverity.Info, "IDML_XML_EXTRA_ROOTS",
                "Die BackingStory traegt mehr als eine XML-Wurzel; uebernommen wird die erste, wie in InDesigns Struktur-Palette.");
        }

        // Copies one raw node into an IdmlXmlElement with the given host story. It then adds the
        // node's own children and, where the node points to another story, the children recorded
        // in that story's trail.
        IdmlXmlElement Zerlege(RohesXmlElement roh, string? wirt, int tiefe)
        {
            var element = new IdmlXmlElement(roh.Self, roh.Tag)
            {
                XmlContent = roh.XmlContent,
                HostStory = wirt,
                Start = roh.Start,
                End = roh.End
            };
            // Every element built under a host adds that host to XmlTaggedStories, so a story that
            // carries any tagged element appears there.
            if (wirt != null)
            {
                package.XmlTaggedStories.Add(wirt);
            }
            element.Attributes.AddRange(roh.Attributes);

            // anzahl counts elements across the whole tree. Once it passes MaxXmlElements, or the
            // depth passes MaxXmlDepth, the element is still returned but without children, so the
            // tree is cut at that point rather than dropped.
            if (++anzahl > MaxXmlElements || tiefe > MaxXmlDepth)
            {
                report.Add(IdmlFindingSeverity.Warning, "IDML_XML_TOO_LARGE",
                    "Die XML-Struktur ist tiefer oder groesser als erlaubt; der Rest wird nicht gelesen.");
                return element;
            }
            // Children recorded in the current trail come first; children found through a content
            // story are appended after them.
            foreach (var kind in roh.Kinder)
            {
                element.Children.Add(Zerlege(kind, wirt, tiefe + 1));
            }
            // Der eigene Textrahmen des Inhalts traegt die Geschichte unter einer
            // Position der Wurzel, die mit dem Inhalt selbst zusammenfaellt.
            if (roh.XmlContent is { } inhalt && !string.Equals(inhalt, wirt, StringComparison.Ordinal)
                && xmlSpuren.TryGetValue(inhalt, out var textrahmen) && gesehen.Add(roh.Self))
            {
                package.XmlTaggedStories.Add(inhalt);
                // Reached when XMLContent names a story other than the current host, that story
                // has a trail, and this Self was not expanded before. For example, a backing
                // element e1 with XMLContent s1 finds the node with Self e1 in the trail of s1;
                // its Start and End become ContentStart and ContentEnd, and its children are built
                // with host s1.
                if (textrahmen.Finde(roh.Self) is { } verankert)
                {
                    element.ContentStory = inhalt;
                    element.ContentStart = verankert.Start;
                    element.ContentEnd = verankert.End;
                    foreach (var kind in verankert.Kinder)
                    {
                        element.Children.Add(Zerlege(kind, inhalt, tiefe + 1));
                    }
                }
                else
                {
                    report.Add(IdmlFindingSeverity.Info, "IDML_XML_WRAPPER_MISSING",
                        $"Das XML-Element '{roh.Self}' zeigt auf die Story '{inhalt}', die keinen " +
                        "Umschlag fuer es traegt; ihr Text gilt nicht als getaggt.");
                }
            }
            return element;
        }
    }

    /// <summary>Sammelt die <c>XmlElement</c>-Knoten eines Geschichtenkorbs in der Reihenfolge ihres Auftretens.</summary>
    private static void SammleXml(XmlElement knoten, XmlSpur spur, int tiefe)
    {
        // Depth here is capped at 256 levels of any element, separate from MaxXmlDepth. Once the
        // trail holds more than MaxXmlElements nodes, further calls add nothing.
        if (tiefe > 256 || spur.Anzahl > MaxXmlElements)
        {
            return;
        }
        foreach (var kind in knoten.ChildNodes.OfType<XmlElement>())
        {
            // Other elements are walked through, so an XMLElement wrapped in a non-XML element
            // still nests under the nearest open XMLElement.
            if (kind.LocalName == "XMLElement")
            {
                // The begin and end calls bracket the recursive call, which makes every XMLElement
                // found inside a child of this one in the trail.
                spur.Beginn(kind, 0);
                SammleXml(kind, spur, tiefe + 1);
                spur.Ende(0);
            }
            else
            {
                SammleXml(kind, spur, tiefe + 1);
            }
        }
    }

    /// <summary>
    /// Walks a story's tree in document order. Paragraph ranges are read into the story, XMLElement
    /// wrappers open a trail node before their content and close it after, and any other element is
    /// descended into. For example, a wrapper around two paragraphs of 5 and 3 characters, with
    /// Basis 0, opens at 0 and closes at 0 + 6 + 4 = 10.
    /// </summary>
    private static void WandereStory(XmlElement node, IdmlStory story, XmlSpur spur, IdmlReadReport report)
    {
        foreach (var child in node.ChildNodes.OfType<XmlElement>())
        {
            switch (child.LocalName)
            {
                case "ParagraphStyleRange":
                    ReadParagraphRange(child, story.Paragraphs, report, spur);
                    break;
                case "XMLElement":
                    // Die Zeichenposition des Elements ist die Basis der umgebenden
                    // Schachtel.
                    spur.Beginn(child, spur.Basis);
                    WandereStory(child, story, spur, report);
                    spur.Ende(spur.Basis);
                    break;
                default:
                    WandereStory(child, story, spur, report);
                    break;
            }
        }
    }

    /// <summary>
    /// Splits one paragraph range into paragraphs that all carry the range's style and
    /// justification. A paragraph ends at each Br, at each table and at the end of the range; the
    /// optional trail receives marker positions and has its Basis advanced past each kept
    /// paragraph.
    /// </summary>
    private static void ReadParagraphRange(XmlElement range, List<IdmlParagraph> target, IdmlReadReport report, XmlSpur? spur = null)
    {
        var style = Optional(range.GetAttribute("AppliedParagraphStyle"));
        var justification = Optional(range.GetAttribute("Justification"));
        var current = new IdmlParagraph { AppliedParagraphStyle = style, Justification = justification };
        // Keeps the paragraph only if it has runs, a table or anchored items; an empty one is
        // dropped without advancing Basis. Either way, current is replaced by a fresh paragraph
        // with the same style and justification.
        void Flush()
        {
            if (current.Runs.Count > 0 || current.Table != null || current.AnchoredItems.Count > 0)
            {
                target.Add(current);
                // Die Umbruchzeichen der Felder InDesigns, die nicht im Text erscheinen.
                if (spur != null)
                {
                    // For example, a kept paragraph with runs "Hello" and " world" advances Basis
                    // by 11 + 1 = 12.
                    spur.Basis += Laenge(current) + 1;
                }
            }
            current = new IdmlParagraph { AppliedParagraphStyle = style, Justification = justification };
        }

        // DescendRuns lists character ranges, tables and page items as content, and XMLElement
        // wrappers as begin and end markers around what they enclose, all in document order.
        foreach (var (node, art) in DescendRuns(range))
        {
            if (art != FundArt.Inhalt)
            {
                // Die XMLTag-Marker stehen als Zeichenmarken im Text; ihre Position
                // zaehlt die geerbten Stellen dazu.
                if (spur != null)
                {
                    // A marker between character ranges sits after the text of the paragraph so
                    // far. For example, Basis 20 and a current paragraph holding "abc" place the
                    // marker at 23.
                    var lage = spur.Basis + Laenge(current);
                    if (art == FundArt.XmlBeginn)
                    {
                        spur.Beginn(node, lage);
                    }
                    else
                    {
                        spur.Ende(lage);
                    }
                }
                continue;
            }
            switch (node.LocalName)
            {
                case "CharacterStyleRange":
                    // Each Br in the range, including tagged parts, ends the paragraph at its place;
                    // the text after it starts the next one.
                    ReadCharacterRange(node, current, report, spur, () => { Flush(); return current; });
                    break;
                case "Table":
                    // A table closes the paragraph it sits in: its offset is the text length
                    // before it, and then Flush starts a new paragraph for what follows.
                    current.Table = ReadTable(node, report);
                    current.Table.AnchorOffset = Laenge(current);
                    Flush();
                    break;
                // Anchored page items stay in the current paragraph at the current text length
                // without ending it; items that ReadPageItem rejects are left out.
                case "Group" or "Rectangle" or "TextFrame" or "Oval" or "Polygon" or "GraphicLine":
                    var item = ReadPageItem(node, 0, report);
                    if (item != null)
                    {
                        item.AnchorOffset = Laenge(current);
                        current.AnchoredItems.Add(item);
                    }
                    break;
            }
        }
        // The text after the last Br or table, or the whole range if there is none, forms the
        // final paragraph; Flush drops it if it is empty.
        Flush();
    }

    /// <summary>Die Zahl der Zeichen in den Laeufen des Absatzes.</summary>
    private static int Laenge(IdmlParagraph absatz)
    {
        // Only run text counts; tables and anchored items add no characters, so every offset in
        // this reader measures run text alone.
        return absatz.Runs.Sum(r => r.Text.Length);
    }

    /// <summary>Was innerhalb eines Zeichenverbundes liegt: Inhalt, Tabelle, Bild; dazu die XML-Tags.</summary>
    private static List<(XmlElement, FundArt)> DescendContent(XmlElement range)
    {
        // Tables and page items are leaves and are not descended into. Nested character ranges,
        // paragraph ranges, stories, cells and Properties are skipped with their subtrees. Other
        // elements are walked through, and each XMLElement adds begin and end markers around its
        // contents.
        var result = new List<(XmlElement, FundArt)>();
        void Walk(XmlElement node)
        {
            foreach (var child in node.ChildNodes.OfType<XmlElement>())
            {
                switch (child.LocalName)
                {
                    case "Content" or "Br" or "Table" or "Group" or "Rectangle" or "TextFrame"
                        or "Oval" or "Polygon" or "GraphicLine":
                        result.Add((child, FundArt.Inhalt));
                        break;
                    case "XMLElement":
                        result.Add((child, FundArt.XmlBeginn));
                        Walk(child);
                        result.Add((child, FundArt.XmlEnde));
                        break;
                    case "Story" or "Cell" or "CharacterStyleRange" or "ParagraphStyleRange" or "Properties":
                        continue;
                    default:
                        Walk(child);
                        break;
                }
            }
        }
        Walk(range);
        return result;
    }

    /// <summary>
    /// Appends the text of one character range to the paragraph as runs, one for each segment
    /// between Br elements, each with the range's formatting. With a callback, each Br closes the
    /// paragraph and the callback's paragraph receives the rest; without one, a Br matches no case
    /// and is dropped.
    /// </summary>
    private static void ReadCharacterRange(XmlElement element, IdmlParagraph paragraph, IdmlReadReport report, XmlSpur? spur = null, Func<IdmlParagraph>? absatzende = null)
    {
        var text = new StringBuilder();
        // Taken before the loop and set to 0 at each Br. A run is appended only at a Br or at the end,
        // so Laenge(paragraph) stays unchanged while the range is read, and tables and anchors
        // inside it count from here.
        var basis = Laenge(paragraph);
        foreach (var (node, art) in DescendContent(element))
        {
            if (art != FundArt.Inhalt)
            {
                if (spur != null)
                {
                    // Marker positions add the trail's Basis, the text already in earlier runs of
                    // this paragraph, and the text gathered so far. For example, Basis 10, basis 4
                    // and text "ab" give 16.
                    var lage = spur.Basis + basis + text.Length;
                    if (art == FundArt.XmlBeginn)
                    {
                        spur.Beginn(node, lage);
                    }
                    else
                    {
                        spur.Ende(lage);
                    }
                }
                continue;
            }
            switch (node.LocalName)
            {
                case "Content":
                    // Content text is concatenated, so several Content elements between two breaks
                    // form a single run.
                    text.Append(node.InnerText);
                    break;
                case "Br" when absatzende != null:
                    // Ein <Br/> ist das Absatzende: der Text bis hier wird der letzte Lauf dieses
                    // Absatzes, was folgt, steht im naechsten.
                    Lauf();
                    // The callback flushes the current paragraph, which advances the trail's
                    // Basis, and returns the new empty paragraph that later runs, tables and
                    // anchors go to.
                    paragraph = absatzende();
                    // The new paragraph has no runs yet, and Basis already includes the old
                    // paragraph, so the local offset restarts at 0.
                    basis = 0;
                    text.Clear();
                    break;
                case "Table":
                    paragraph.Table = ReadTable(node, report);
                    // Table and page-item offsets inside the range count the paragraph's earlier
                    // runs plus the text gathered so far, because the current segment is not yet a
                    // run.
                    paragraph.Table.AnchorOffset = basis + text.Length;
                    break;
                case "Polygon" or "Group" or "Rectangle" or "TextFrame" or "Oval" or "GraphicLine":
                    var item = ReadPageItem(node, 0, report);
                    if (item != null)
                    {
                        item.AnchorOffset = basis + text.Length;
                        paragraph.AnchoredItems.Add(item);
                    }
                    break;
            }
        }
        // The segment after the last Br, or the whole text when there is none, becomes the last
        // run.
        Lauf();

        // An empty segment adds no run, so two Br elements in a row leave an empty paragraph that
        // Flush drops. Every run of the range copies the same formatting attributes; missing
        // strings and numbers become null, and missing flags become false.
        void Lauf()
        {
            var value = text.ToString();
            if (value.Length == 0)
            {
                return;
            }
            var run = new IdmlRun
            {
                Text = value,
                AppliedCharacterStyle = Optional(element.GetAttribute("AppliedCharacterStyle")),
                FontStyle = Optional(element.GetAttribute("FontStyle")),
                FillColor = Optional(element.GetAttribute("FillColor")),
                Underline = Flag(element, "Underline", false),
                StrikeThrough = Flag(element, "StrikeThru", false),
                PointSize = Number(element.GetAttribute("PointSize")),
                AppliedFont = PropertyText(element, "AppliedFont")
            };
            // Bedingungen stehen als Selbstverweise in einem Attribut, durch
            // Leerzeichen getrennt; mehr als eine kann gleichzeitig anliegen.
            foreach (var condition in (Optional(element.GetAttribute("AppliedConditions")) ?? "").Split(' '))
            {
                // For example, "c1  c2" splits into "c1", "" and "c2"; the empty piece is skipped,
                // which leaves two conditions.
                if (condition.Length > 0)
                {
                    run.AppliedConditions.Add(condition);
                }
            }
            paragraph.Runs.Add(run);
        }
    }

    /// <summary>Die Deckkraft eines Objekts, 0 bis 1; fehlt sie, ist sie voll da.</summary>
    private static double Deckkraft(XmlElement element)
    {
        // Only TransparencySetting children are searched, and the first BlendingSetting with a
        // parseable Opacity decides. The value is a percentage that is clamped after scaling: 40
        // gives 0.4 and 150 gives 1.
        foreach (var einstellung in element.ChildNodes.OfType<XmlElement>()
            .Where(e => e.LocalName == "TransparencySetting"))
        {
            foreach (var mischung in einstellung.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "BlendingSetting"))
            {
                if (Number(mischung.GetAttribute("Opacity")) is { } prozent)
                {
                    return Math.Clamp(prozent / 100.0, 0, 1);
                }
            }
        }
        return 1;
    }

    /// <summary>
    /// Der Schatten aus dem Transparenz-Block eines Objekts; eine Innenschattierung
    /// traegt derselbe Block im Modus "Inner" und wird nicht als eigenes Objektmerkmal
    /// uebernommen.
    /// </summary>
    private static IdmlDropShadow? Schatten(XmlElement element, IdmlReadReport report)
    {
        // Loops over all transparency blocks. Each Drop-mode shadow in an own TransparencySetting
        // overwrites the previous result, so the last one wins. Modes other than exactly Drop are
        // skipped without a finding.
        IdmlDropShadow? ergebnis = null;
        foreach (var einstellung in element.ChildNodes.OfType<XmlElement>())
        {
            var eigen = einstellung.LocalName == "TransparencySetting";
            var teilweise = einstellung.LocalName is "StrokeTransparencySetting"
                or "FillTransparencySetting" or "ContentTransparencySetting";
            if (!eigen && !teilweise)
            {
                continue;
            }
            foreach (var schatten in einstellung.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "DropShadowSetting"))
            {
                if (!string.Equals(schatten.GetAttribute("Mode"), "Drop", StringComparison.Ordinal))
                {
                    continue;
                }
                // Stroke, fill and content shadows each write one Info finding and are not kept.
                if (teilweise)
                {
                    report.Add(IdmlFindingSeverity.Info, "IDML_SHADOW_PARTIAL_IGNORED",
                        "Ein Objekt traegt einen Schatten nur fuer Kontur, Flaeche oder Inhalt; das Objektmodell " +
                        "kennt einen Schatten je Objekt, dieser wird nicht uebernommen.");
                    continue;
                }
                // Missing or unparseable values fall back to the given default.
                double Wert(string name, double vorgabe)
                    => Number(schatten.GetAttribute(name)) is { } z && double.IsFinite(z) ? z : vorgabe;
                var farbe = Optional(schatten.GetAttribute("EffectColor"));
                // With nothing set, the shadow gets offsets 7 and 7, size 5 and opacity 0.75. A
                // size below 0 becomes 0, and opacity is read as a percentage and clamped, so 120
                // gives 1.
                var verzug = Wert("XOffset", 7.0);
                var senkrecht = Wert("YOffset", 7.0);
                var weichheit = Math.Max(0, Wert("Size", 5.0));
                var deckung = Math.Clamp(Wert("Opacity", 75.0) / 100.0, 0, 1);
                // An EffectColor of "n", or none at all, leaves the color null; a missing
                // BlendMode becomes Multiply; Spread and Noise default to 0.
                ergebnis = new IdmlDropShadow(verzug, senkrecht, weichheit, deckung,
                    farbe is null or "n" ? null : farbe,
                    Optional(schatten.GetAttribute("BlendMode")) ?? "Multiply",
                    Wert("Spread", 0), Wert("Noise", 0));
            }
        }
        return ergebnis;
    }

    /// <summary>Der Textumfluss eines Objekts; <c>TextWrapOffset</c> steht im Kind.</summary>
    private static IdmlTextWrap? Umfluss(XmlElement element)
    {
        // Only the first TextWrapPreference child counts, and only its first TextWrapOffset.
        // Without an offset element all four margins are 0. Mode and side are kept as raw strings,
        // which are empty when absent.
        var praeferenz = element.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "TextWrapPreference");
        if (praeferenz == null)
        {
            return null;
        }
        var versatz = praeferenz.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "TextWrapOffset");
        double Rand(string name) => versatz == null ? 0 : Number(versatz.GetAttribute(name)) ?? 0;
        return new IdmlTextWrap(praeferenz.GetAttribute("TextWrapMode"), praeferenz.GetAttribute("TextWrapSide"),
            Rand("Top"), Rand("Left"), Rand("Bottom"), Rand("Right"));
    }

    private static IdmlTable ReadTable(XmlElement element, IdmlReadReport report)
    {
        // Counts are parsed as numbers and cast to int, so "3.7" gives 3 and a missing attribute
        // gives 0.
        var table = new IdmlTable
        {
            BodyRowCount = (int)(Number(element.GetAttribute("BodyRowCount")) ?? 0),
            // Bei fehlender Angabe gibt es keine Kopfzeilen.
            HeaderRowCount = (int)(Number(element.GetAttribute("HeaderRowCount")) ?? 0),
            ColumnCount = (int)(Number(element.GetAttribute("ColumnCount")) ?? 0)
        };
        // A missing or unparseable width still adds 0, so the widths stay aligned with the order
        // of the Column elements.
        foreach (var column in element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Column"))
        {
            table.ColumnWidths.Add(Number(column.GetAttribute("SingleColumnWidth")) ?? 0);
        }
        foreach (var cellElement in element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Cell"))
        {
            // Cell-Namen sind "Spalte:Zeile", beide null-basiert.
            var parts = cellElement.GetAttribute("Name").Split(':');
            // For example, Name "2:5" gives column 2 and row 5; an unparseable or missing part
            // gives 0.
            var column = parts.Length > 0 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 0;
            var row = parts.Length > 1 && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : 0;
            var paragraphs = new List<IdmlParagraph>();
            // Descend returns each outermost ParagraphStyleRange of the cell. These are read
            // without a trail, so cell text records no marker positions.
            foreach (var range in Descend(cellElement, "ParagraphStyleRange"))
            {
                ReadParagraphRange(range, paragraphs, report);
            }
            (string?, double) EdgeOf(string side)
            {
                var stroke = cellElement.GetAttribute(side + "EdgeStrokeColor");
                var weight = Number(cellElement.GetAttribute(side + "EdgeStrokeWeight")) ?? 0;
                return (Optional(stroke), weight);
            }
            // Spans default to 1 when missing. For the inset, Top 4 and Left 6 with the others
            // missing give 6.
            table.Cells.Add(new IdmlTableCell(
                row, column,
                (int)(Number(cellElement.GetAttribute("RowSpan")) ?? 1),
                (int)(Number(cellElement.GetAttribute("ColumnSpan")) ?? 1),
                paragraphs)
            {
                FillColor = Optional(cellElement.GetAttribute("FillColor")),
                TopEdge = EdgeOf("Top"),
                RightEdge = EdgeOf("Right"),
                BottomEdge = EdgeOf("Bottom"),
                LeftEdge = EdgeOf("Left"),
                // Ein Innenabstand je Zelle: der groesste der vier Seiten.
                Inset = Math.Max(Number(cellElement.GetAttribute("TopInset")) ?? 0,
                    Math.Max(Number(cellElement.GetAttribute("BottomInset")) ?? 0,
                    Math.Max(Number(cellElement.GetAttribute("LeftInset")) ?? 0,
                    Number(cellElement.GetAttribute("RightInset")) ?? 0)))
            });
        }
        return table;
    }

    /// <summary>
    /// Spreads come first, then master spreads, each in map order. Parts that fail to load or lack
    /// their element are left out, and master spreads are flagged IsMaster.
    /// </summary>
    private static void ReadSpreads(ZipArchive archive, DesignMap map, IdmlPackage package, IdmlReadReport report)
    {
        foreach (var path in map.Spreads)
        {
            var spread = ReadSpread(archive, path, "Spread", report);
            if (spread != null) package.Spreads.Add(spread);
        }
        foreach (var path in map.MasterSpreads)
        {
            var master = ReadSpread(archive, path, "MasterSpread", report);
            if (master != null)
            {
                master.IsMaster = true;
                package.MasterSpreads.Add(master);
            }
        }
    }

    /// <summary>
    /// Takes the first element with the given tag anywhere in the part. Its Name becomes MasterName
    /// for both spreads and master spreads. Page children become pages; any other child that
    /// ReadPageItem accepts becomes a top-level item at depth 0, and the rest are ignored.
    /// </summary>
    private static IdmlSpread? ReadSpread(ZipArchive archive, string path, string tag, IdmlReadReport report)
    {
        if (Load(archive, path, report) is not { } root)
        {
            return null;
        }
        var spreadElement = root.GetElementsByTagName(tag).OfType<XmlElement>().FirstOrDefault();
        if (spreadElement == null)
        {
            report.Add(IdmlFindingSeverity.Warning, "IDML_SPREAD_MALFORMED",
                $"'{path}' traegt kein <{tag}>-Element und wurde uebersprungen.");
            return null;
        }
        var spread = new IdmlSpread(spreadElement.GetAttribute("Self"))
        {
            MasterName = Optional(spreadElement.GetAttribute("Name"))
        };
        foreach (var child in spreadElement.ChildNodes.OfType<XmlElement>())
        {
            if (child.LocalName == "Page")
            {
                spread.Pages.Add(ReadPage(child));
            }
            else if (ReadPageItem(child, 0, report) is { } item)
            {
                spread.Items.Add(item);
            }
        }
        return spread;
    }

    /// <summary>
    /// Reads one page. OverrideList is split on spaces with empty tokens dropped. GeometricBounds
    /// and ItemTransform are kept only with exactly 4 and 6 parseable numbers respectively;
    /// otherwise they are left at their defaults.
    /// </summary>
    private static IdmlPage ReadPage(XmlElement element)
    {
        var page = new IdmlPage(element.GetAttribute("Self"))
        {
            Name = Optional(element.GetAttribute("Name")),
            AppliedMaster = Optional(element.GetAttribute("AppliedMaster"))
        };
        foreach (var token in element.GetAttribute("OverrideList").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            page.OverrideList.Add(token);
        }
        var bounds = Numbers(element.GetAttribute("GeometricBounds"));
        if (bounds.Count == 4) page.GeometricBounds = bounds.ToArray();
        var transform = Numbers(element.GetAttribute("ItemTransform"));
        if (transform.Count == 6) page.ItemTransform = transform.ToArray();

        var margins = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "MarginPreference");
        if (margins != null)
        {
            page.Margins = (Number(margins.GetAttribute("Top")) ?? 0,
                            Number(margins.GetAttribute("Bottom")) ?? 0,
                            Number(margins.GetAttribute("Left")) ?? 0,
                            Number(margins.GetAttribute("Right")) ?? 0);
            // For example, a ColumnCount of 0 or a missing one gives 1, and "3" gives 3. Margins
            // missing on the element are 0, and without MarginPreference none of these are set.
            page.ColumnCount = Math.Max(1, (int)(Number(margins.GetAttribute("ColumnCount")) ?? 1));
        }
        return page;
    }

    /// <summary>
    /// Returns null for any element that is not one of the six item kinds or lies too deep. A
    /// TextFrame link of "n" counts as none. After the geometry, child settings, images and nested
    /// items are read in child order.
    /// </summary>
    private static IdmlPageItem? ReadPageItem(XmlElement element, int depth, IdmlReadReport report)
    {
        var kind = element.LocalName switch
        {
            "Rectangle" => IdmlItemKind.Rectangle,
            "Oval" => IdmlItemKind.Oval,
            "Polygon" => IdmlItemKind.Polygon,
            "GraphicLine" => IdmlItemKind.GraphicLine,
            "TextFrame" => IdmlItemKind.TextFrame,
            "Group" => IdmlItemKind.Group,
            _ => (IdmlItemKind?)null
        };
        if (kind == null)
        {
            return null;
        }
        if (depth > MaxGroupDepth)
        {
            report.Add(IdmlFindingSeverity.Warning, "IDML_GROUP_TOO_DEEP",
                "Eine Gruppe ist tiefer geschachtelt als erlaubt und wurde uebersprungen.");
            return null;
        }
        var item = new IdmlPageItem(kind.Value, element.GetAttribute("Self"))
        {
            ParentStory = Optional(element.GetAttribute("ParentStory")),
            PreviousTextFrame = Optional(element.GetAttribute("PreviousTextFrame")) is { } prev && prev != "n" ? prev : null,
            NextTextFrame = Optional(element.GetAttribute("NextTextFrame")) is { } next && next != "n" ? next : null,
            FillColor = Optional(element.GetAttribute("FillColor")),
            StrokeColor = Optional(element.GetAttribute("StrokeColor")),
            StrokeWeight = Number(element.GetAttribute("StrokeWeight")) ?? 0,
            ItemLayer = Optional(element.GetAttribute("ItemLayer")),
            Visible = Flag(element, "Visible", true),
            // Die Deckkraft steht in einem Kindelement, nicht am Objekt selbst;
            // fehlt sie, ist das Objekt voll da.
            Opacity = Deckkraft(element),
            DropShadow = Schatten(element, report),
            ObjectStyle = Optional(element.GetAttribute("AppliedObjectStyle")),
            TextWrap = Umfluss(element)
        };
        var transform = Numbers(element.GetAttribute("ItemTransform"));
        if (transform.Count == 6) item.ItemTransform = transform.ToArray();

        ReadGeometry(element, item, report);
        foreach (var child in element.ChildNodes.OfType<XmlElement>())
        {
            switch (child.LocalName)
            {
                case "TextFramePreference":
                    // TextColumnCount is at least 1, so 0 or a missing value gives 1.
                    item.TextColumnCount = Math.Max(1, (int)(Number(child.GetAttribute("TextColumnCount")) ?? 1));
                    break;
                case "AnchoredObjectSetting":
                    item.AnchoredPosition = Optional(child.GetAttribute("AnchoredPosition"));
                    break;
                case "Image" or "EPS" or "PDF" or "WMF" or "PICT":
                    // Every image child runs ReadImage on the same item, while ImageSelf keeps the
                    // Self of the first image child that has one.
                    ReadImage(child, item, report);
                    item.ImageSelf ??= Optional(child.GetAttribute("Self"));
                    break;
                case "Group" or "Oval" or "Rectangle" or "TextFrame" or "Polygon" or "GraphicLine":
                    // Nested items are read one level deeper and kept in document order; rejected
                    // ones are left out.
                    var inner = ReadPageItem(child, depth + 1, report);
                    if (inner != null) item.Children.Add(inner);
                    break;
            }
        }
        return item;
    }

    /// <summary>
    /// Reads the first PathGeometry in a Properties child and its first GeometryPathType, then
    /// appends the points of all its PathPointArrays in order to one list. An item without these
    /// elements keeps empty point lists.
    /// </summary>
    private static void ReadGeometry(XmlElement element, IdmlPageItem item, IdmlReadReport report)
    {
        var path = element.ChildNodes.OfType<XmlElement>()
            .Where(e => e.LocalName == "Properties")
            .SelectMany(e => e.ChildNodes.OfType<XmlElement>())
            .FirstOrDefault(e => e.LocalName == "PathGeometry");
        if (path == null)
        {
            return;
        }
        var type = path.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "GeometryPathType");
        if (type == null)
        {
            return;
        }
        item.PathOpen = Flag(type, "PathOpen", false);
        foreach (var array in type.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "PathPointArray"))
        {
            foreach (var point in array.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "PathPointType"))
            {
                var anchor = Numbers(point.GetAttribute("Anchor"));
                // A point needs exactly two anchor numbers or it is skipped entirely, so
                // PathPoints and PathPointsFull always grow together and keep the same count.
                if (anchor.Count != 2)
                {
                    continue;
                }
                var pt = (anchor[0], anchor[1]);
                // A direction with anything other than two numbers falls back to the anchor
                // itself.
                var left = Numbers(point.GetAttribute("LeftDirection"));
                var right = Numbers(point.GetAttribute("RightDirection"));
                item.PathPoints.Add(pt);
                item.PathPointsFull.Add(new IdmlPathPoint(pt,
                    left.Count == 2 ? (left[0], left[1]) : pt,
                    right.Count == 2 ? (right[0], right[1]) : pt));
            }
        }
    }

    private static void ReadImage(XmlElement element, IdmlPageItem item, IdmlReadReport report)
    {
        // Eingebetteter Inhalt steht als Base64 im Text, verknuepfter als URI am Link.
        foreach (var properties in element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Properties"))
        {
            foreach (var child in properties.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName != "Contents")
                {
                    continue;
                }
                // Each non-empty Contents child is decoded in turn, so a later valid one replaces
                // ImageBytes. Invalid Base64 writes a warning and leaves the earlier bytes as they
                // were.
                var text = child.InnerText.Trim();
                if (text is not { Length: > 0 })
                {
                    continue;
                }
                try
                {
                    item.ImageBytes = Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                    report.Add(IdmlFindingSeverity.Warning, "IDML_IMAGE_UNREADABLE",
                        "Die eingebetteten Bilddaten von '" + item.Self + "' sind kein gueltiges Base64.");
                }
            }
        }
        var link = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Link");
        // A Link is recorded only when no embedded bytes were read; the finding shows the URI, or
        // a placeholder text if the URI is missing.
        if (link != null && item.ImageBytes.IsEmpty)
        {
            item.LinkUri = Optional(link.GetAttribute("LinkResourceURI"));
            report.Add(IdmlFindingSeverity.Info, "IDML_IMAGE_LINKED",
                $"Das Bild in '{item.Self}' ist nur VERKNUEPFT ({item.LinkUri ?? "ohne Pfad"}); seine " +
                "Bilddaten liegen ausserhalb des Pakets und koennen nicht uebernommen werden.");
        }
    }

    /// <summary>
    /// Collects matching elements without looking inside a match, so a match nested in another
    /// match is not listed. For example, a cell holding a range that holds a table with further
    /// ranges returns only the outer range.
    /// </summary>
    private static List<XmlElement> Descend(XmlElement root, string localName)
    {
        var result = new List<XmlElement>();
        void Walk(XmlElement node)
        {
            foreach (var child in node.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName == localName)
                {
                    result.Add(child);
                }
                else
                {
                    Walk(child);
                }
            }
        }
        Walk(root);
        return result;
    }

    /// <summary>Was eine Zeichenfolge an Nicht-Zeichen enthaelt: Inhalt, Tabelle, Bild, XML-Marke.</summary>
    private static List<(XmlElement, FundArt)> DescendRuns(XmlElement range)
    {
        // Unlike DescendContent, this treats a whole CharacterStyleRange as one content entry.
        // Tables and page items are also leaves; nested paragraph ranges, stories and cells are
        // skipped; and each XMLElement adds begin and end markers around its contents.
        var result = new List<(XmlElement, FundArt)>();
        void Walk(XmlElement node)
        {
            foreach (var child in node.ChildNodes.OfType<XmlElement>())
            {
                switch (child.LocalName)
                {
                    case "CharacterStyleRange" or "Table" or "Group" or "Rectangle" or "TextFrame"
                        or "Oval" or "Polygon" or "GraphicLine":
                        result.Add((child, FundArt.Inhalt));
                        break;
                    case "XMLElement":
                        result.Add((child, FundArt.XmlBeginn));
                        Walk(child);
                        result.Add((child, FundArt.XmlEnde));
                        break;
                    case "ParagraphStyleRange" or "Story" or "Cell":
                        continue;
                    default:
                        Walk(child);
                        break;
                }
            }
        }
        Walk(range);
        return result;
    }

    /// <summary>
    /// Returns the text of the first child with that local name across all Properties containers;
    /// the result is null when no such child exists or its text is empty.
    /// </summary>
    private static string? PropertyText(XmlElement element, string name)
    {
        foreach (var container in element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Properties"))
        {
            foreach (var child in container.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName == name)
                {
                    return Optional(child.InnerText);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// GetAttribute returns an empty string for a missing attribute, so missing and empty values
    /// both become null here.
    /// </summary>
    private static string? Optional(string value) => value.Length > 0 ? value : null;

    /// <summary>
    /// Only the exact lowercase literals count; "True", "1" or a missing attribute give the
    /// fallback.
    /// </summary>
    private static bool Flag(XmlElement element, string name, bool fallback) => element.GetAttribute(name) switch
    {
        "true" => true,
        "false" => false,
        _ => fallback
    };

    /// <summary>
    /// Parses with invariant culture and float style, which accepts "1.5" and "1e3" but not "1,5".
    /// NaN and infinities are rejected as null, so every returned value is finite.
    /// </summary>
    private static double? Number(string value)
        => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// Splits on spaces and keeps only parseable tokens, so the count can be smaller than the token
    /// count. Callers use the count to reject malformed lists: "1 x 2 3" yields three values and
    /// fails a check for four.
    /// </summary>
    private static List<double> Numbers(string value)
    {
        var result = new List<double>();
        foreach (var token in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Number(token) is { } number) result.Add(number);
        }
        return result;
    }

    /// <summary>
    /// Returns null without a finding when the entry is absent, and null with a warning when it
    /// does not parse. Each call opens and parses the entry again. DTDs are prohibited and no
    /// resolver is set, and whitespace is preserved, which keeps spaces in InnerText.
    /// </summary>
    private static XmlDocument? Load(ZipArchive archive, string path, IdmlReadReport report)
    {
        var entry = archive.GetEntry(path);
        if (entry == null)
        {
            return null;
        }
        try
        {
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Prohibit
            });
            document.Load(reader);
            return document;
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException or ArgumentException or NotSupportedException)
        {
            report.Add(IdmlFindingSeverity.Warning, "IDML_MALFORMED_XML", "'" + path + "' ist fehlerhaft.");
            return null;
        }
    }

    /// <summary>Ein Element des XML-Struktur-Fadens, noch ohne Geschichte oder Wirt.</summary>
    private sealed class RohesXmlElement(string self, string tag)
    {
        public string Self { get; } = self;
        public string Tag { get; } = tag;
        public string? XmlContent { get; init; }
        public List<IdmlXmlAttribute> Attributes { get; } = [];
        public List<RohesXmlElement> Kinder { get; } = [];
        /// <summary>
        /// Start and End are character offsets into the host story's text; Ende keeps End from
        /// falling below Start.
        /// </summary>
        public int Start { get; set; }
        public int End { get; set; }
    }

    /// <summary>
    /// Der Baumschreiber: die <c>XmlElement</c>-Knoten des Fadens eines Textes,
    /// verschachtelt in der Reihenfolge, in der sie sich oeffnen. Ein Ende schliesst
    /// das zuletzt geoeffnete Element; ist keines offen, geschieht nichts.
    /// </summary>
    private sealed class XmlSpur
    {
        /// <summary>
        /// Holds the elements that were opened but not yet ended; its top is the parent of the next
        /// opened element.
        /// </summary>
        private readonly Stack<RohesXmlElement> _offen = new();

        public XmlSpur(string? story)
        {
            Story = story;
        }

        /// <summary>Die Geschichte, in deren Faden die Knoten liegen; fehlt sie, ist es der Geschichtenkorb.</summary>
        public string? Story { get; }

        /// <summary>Die Zeichenzahl, um die alle Lagen gegenueber dem Inhalt der Story verschoben sind.</summary>
        public int Basis { get; set; }

        public List<RohesXmlElement> Wurzeln { get; } = [];

        /// <summary>Die Zahl der gemerkten Knoten, fuer die Grenze bei frei gebildeten XML-Baeumen.</summary>
        public int Anzahl { get; private set; }

        /// <summary>
        /// Opens a node at the given position. The tag drops an "XMLTag/" prefix, so "XMLTag/Title"
        /// gives "Title", and an XMLContent of "n" counts as none. The node becomes a child of the
        /// open top, or a new root when nothing is open, and is then pushed.
        /// </summary>
        public void Beginn(XmlElement knoten, int lage)
        {
            var name = knoten.GetAttribute("MarkupTag");
            var content = Optional(knoten.GetAttribute("XMLContent"));
            var roh = new RohesXmlElement(knoten.GetAttribute("Self"),
                name.StartsWith("XMLTag/", StringComparison.Ordinal) ? name[7..] : name)
            {
                XmlContent = content is { Length: > 0 } c && c != "n" ? c : null,
                Start = lage,
                End = lage
            };
            foreach (var attribut in knoten.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "XMLAttribute"))
            {
                roh.Attributes.Add(new IdmlXmlAttribute(attribut.GetAttribute("Name"), attribut.GetAttribute("Value")));
            }
            Anzahl++;
            if (_offen.TryPeek(out var eltern))
            {
                eltern.Kinder.Add(roh);
            }
            else
            {
                Wurzeln.Add(roh);
            }
            _offen.Push(roh);
        }

        /// <summary>
        /// Closes the most recently opened node; for example, Start 12 and position 9 give End 12.
        /// An end with nothing open does nothing.
        /// </summary>
        public void Ende(int lage)
        {
            if (_offen.TryPop(out var roh))
            {
                roh.End = Math.Max(roh.Start, lage);
            }
        }

        /// <summary>Schliesst alles, was nach einem aufgebrochenen Faden noch offen ist.</summary>
        public void Schliesse()
        {
            // Uses the current Basis as the end of each leftover node; after a story walk this is
            // the offset reached after its last kept paragraph.
            while (_offen.Count > 0)
            {
                Ende(Basis);
            }
        }

        /// <summary>Findet einen Knoten des Fadens nach der <c>Self</c>-Kennung.</summary>
        public RohesXmlElement? Finde(string self)
        {
            // Searches depth first from the roots and returns the first node whose Self matches,
            // or null if there is none.
            var stapel = new Stack<RohesXmlElement>(Wurzeln);
            while (stapel.TryPop(out var roh))
            {
                if (string.Equals(roh.Self, self, StringComparison.Ordinal))
                {
                    return roh;
                }
                foreach (var kind in roh.Kinder)
                {
                    stapel.Push(kind);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Inhalt marks a content node; XmlBeginn and XmlEnde are emitted before and after an
    /// XMLElement's contents.
    /// </summary>
    private enum FundArt { Inhalt, XmlBeginn, XmlEnde }

    /// <summary>
    /// Holds part paths inside the archive: single parts are null when absent, and list parts are
    /// empty.
    /// </summary>
    private sealed class DesignMap
    {
        public string? Graphic { get; set; }
        public string? Styles { get; set; }
        public string? Preferences { get; set; }
        public string? Tags { get; set; }
        public string? BackingStory { get; set; }
        public List<string> Spreads { get; } = [];
        public List<string> MasterSpreads { get; } = [];
        public List<string> Stories { get; } = [];
    }
}

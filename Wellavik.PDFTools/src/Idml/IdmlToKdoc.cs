/*
 * Turns the bytes of an IDML package into a Kdoc working document and returns it with a report of
 * everything that could not be carried over exactly. The package is read first. Resources, layers,
 * master pages and spreads are then built in that order, after which text frame chains are linked
 * and the XML structure is attached. BuildObject is the central dispatcher: it recurses through
 * groups, and through the StoryLaeufe callbacks into anchored objects and tables, converting
 * spread coordinates into page-relative positions flipped vertically against the page height. One
 * Satzspur instance travels through the whole run. It records, per story, where each story
 * character lands in its frame's text, and it stops a story from anchoring itself; BuildXml reads
 * those records, so it has to run last.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Pdf.Colors;

namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Übersetzt ein IDML-Paket in ein Arbeitsdokument: Ressourcen, Ebenen, Musterseiten, Druckbogen,
/// Textverkettung und XML-Struktur. Was sich nicht genau abbilden lässt, steht im Bericht.
/// </summary>
public static class IdmlToKdoc
{
    /// <summary>
    /// The read report is merged into the conversion report, so callers get reader and converter
    /// findings together. Every step adds to the same LayoutDocument, and the order matters.
    /// Masters must exist before spreads so pages can name them. Frames must exist before Verkette
    /// links them, and BuildXml relies on the frame names and story mappings produced by the
    /// earlier steps.
    /// </summary>
    public static IdmlToKdocResult ConvertWithReport(ReadOnlyMemory<byte> idml)
    {
        var bericht = new IdmlKdocReport();
        var lesebericht = new IdmlReadReport();
        IdmlPackage package = IdmlNativeReader.Read(idml, lesebericht);
        bericht.Absorb(lesebericht);
        var layout = new LayoutDocument();
        BuildResources(package, layout);

        // Maps a layer's Self id to the unique display name it got in the layout; BuildObject
        // looks up an item's ItemLayer here.
        var ebenen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (IdmlLayer ebene in package.Layers)
        {
            string name = string.IsNullOrEmpty(ebene.Name) ? ebene.Self : ebene.Name;
            // Layers whose display name is already taken are skipped and get no entry, so items on
            // such a layer end up with no layer name at all; the first layer with a given name
            // wins.
            if (name.Length == 0 || ebenen.ContainsValue(name))
            {
                continue;
            }

            var pdfEbene = layout.AddLayer(name, ebene.Visible);
            pdfEbene.Printable = ebene.Printable;
            pdfEbene.Locked = ebene.Locked;
            ebenen[ebene.Self] = name;
        }

        // Shared state for this conversion only: BuildTextFrame fills it while building masters
        // and spreads, and BuildXml reads it afterwards.
        var satz = new Satzspur();
        Dictionary<string, string> musterNamen = BuildMasters(package, layout, ebenen, bericht, satz);
        foreach (IdmlSpread spread in package.Spreads)
        {
            BuildSpread(package, spread, layout, ebenen, musterNamen, bericht, satz);
        }

        // Runs after every spread is built, because a frame may name a next frame that sits on a
        // later spread.
        Verkette(layout, bericht);
        BuildXml(package, layout, bericht, satz);
        // A package whose pages all had unusable sizes also ends up here, since BuildSpread skips
        // such pages.
        if (layout.Pages.Count == 0)
        {
            bericht.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_NO_PAGE", "Das Paket traegt keine lesbare Seite; das Arbeitsdokument bleibt leer.");
        }

        return new IdmlToKdocResult(new KdocDocument(layout, null, null, null), bericht);
    }

    /// <summary>
    /// Same conversion with the report dropped.
    /// </summary>
    public static KdocDocument Convert(ReadOnlyMemory<byte> idml)
    {
        return ConvertWithReport(idml).Kdoc;
    }

    /// <summary>
    /// Copies swatches, paragraph and character styles, conditions and master spreads into one
    /// resource record. Paragraph styles are flagged false and character styles true in the same
    /// Styles list. The record is attached only if something was copied, so a package with no
    /// resources leaves IdmlResources null.
    /// </summary>
    private static void BuildResources(IdmlPackage package, LayoutDocument layout)
    {
        var ressourcen = new IdmlResourcesInfo();
        foreach (IdmlSwatch feld in package.Swatches.Values)
        {
            ressourcen.Swatches.Add(new IdmlSwatchInfo(feld.Self, feld.Name, feld.Space, feld.Model, [.. feld.Values]));
        }

        foreach (IdmlStyle stil in package.ParagraphStyles.Values)
        {
            ressourcen.Styles.Add(new IdmlStyleInfo(stil.Self, stil.Name, false, stil.BasedOn, stil.NextStyle, stil.Attributes));
        }

        foreach (IdmlStyle stil in package.CharacterStyles.Values)
        {
            ressourcen.Styles.Add(new IdmlStyleInfo(stil.Self, stil.Name, true, stil.BasedOn, stil.NextStyle, stil.Attributes));
        }

        foreach (IdmlCondition bedingung in package.Conditions)
        {
            ressourcen.Conditions.Add(new IdmlConditionInfo(bedingung.Self, bedingung.Name, bedingung.Visible));
        }

        foreach (IdmlSpread muster in package.MasterSpreads)
        {
            // A master without a name is listed under its Self id, the same fallback BuildMasters
            // uses for the page name.
            ressourcen.Masters.Add(new IdmlMasterInfo(muster.Self, muster.MasterName ?? muster.Self, muster.Pages.Count));
        }

        if (!ressourcen.IsEmpty)
        {
            layout.IdmlResources = ressourcen;
        }
    }

    /// <summary>
    /// Attaches XML tags and the XML element tree to the resource record and resolves what each
    /// element points at into frame names of the built layout. It returns at once when the package
    /// has neither a root nor tags. Resolution uses three indexes built from the package and one
    /// built from the layout, so an element only keeps a target that actually became a layout
    /// object. Problems are counted and reported once per kind rather than per element.
    /// </summary>
    private static void BuildXml(IdmlPackage package, LayoutDocument layout, IdmlKdocReport report, Satzspur satz)
    {
        if (package.XmlRoot == null && package.XmlTags.Count == 0)
        {
            return;
        }

        // Reuses the record from BuildResources so tags and elements sit next to swatches and
        // styles; a fresh record is attached only if it ends up non-empty.
        IdmlResourcesInfo bestand = layout.IdmlResources ?? new IdmlResourcesInfo();
        foreach (IdmlXmlTag tag in package.XmlTags)
        {
            bestand.XmlTags.Add(new IdmlXmlTagInfo(tag.Name, tag.Color));
        }

        var storyRahmen = new Dictionary<string, string>(StringComparer.Ordinal);
        var bildRahmen = new Dictionary<string, string>(StringComparer.Ordinal);
        var elemente = new HashSet<string>(StringComparer.Ordinal);
        foreach (IdmlPageItem element in AlleSeitenelemente(package))
        {
            if (element.Self.Length == 0)
            {
                continue;
            }

            elemente.Add(element.Self);
            // Only the first frame of a chain (no previous frame) stands for its story, because
            // the story's text is placed in that frame. With several first frames for one story,
            // TryAdd keeps the first one found.
            if (element.Kind == IdmlItemKind.TextFrame && element.ParentStory != null && element.PreviousTextFrame == null)
            {
                storyRahmen.TryAdd(element.ParentStory, element.Self);
            }

            if (element.ImageSelf != null)
            {
                bildRahmen.TryAdd(element.ImageSelf, element.Self);
            }
        }

        // Frame name to built object across pages, masters, groups and anchored objects; the first
        // object with a name wins.
        var rahmen = new Dictionary<string, LayoutObject>(StringComparer.Ordinal);
        foreach (LayoutObject objekt in AlleObjekte(layout))
        {
            if (!string.IsNullOrEmpty(objekt.FrameName))
            {
                rahmen.TryAdd(objekt.FrameName, objekt);
            }
        }

        // Counters are captured by the local functions below and are only read after the recursive
        // walk has finished.
        int unbekannt = 0;
        int verloren = 0;
        int erweitert = 0;
        if (package.XmlRoot != null)
        {
            ElementAufnehmen(package.XmlRoot, null);
        }

        if (unbekannt > 0)
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_XML_CONTENT_UNKNOWN",
                $"{unbekannt} XML-Element(e) zeigen auf nichts, was das Arbeitsdokument fuehrt; ihr "
                + "Verweis (XMLContent) geht verloren, das Element selbst bleibt in der Struktur.");
        }

        if (verloren > 0)
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_XML_POSITION_LOST",
                $"{verloren} XML-Element(e) stehen in einer Story, die kein Textrahmen geworden ist; "
                + "sie bleiben in der Struktur, ihre Stelle im Text geht verloren.");
        }

        if (erweitert > 0)
        {
            report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_XML_WRAPPER_WIDENED",
                $"{erweitert} XML-Element(e) umschliessen nur einen Teil ihrer Story; beim "
                + "Zurueckschreiben umschliessen sie die ganze Story, wie InDesign sie anlegt.");
        }

        if (!bestand.IsEmpty)
        {
            layout.IdmlResources = bestand;
        }

        // Returns the character mapping of a story only when the story's first frame was built as
        // a TextFrame. If it became a shape or a table, there is no text to place an offset in,
        // and null is returned.
        int[] AbbildungFuer(string story)
        {
            if (!storyRahmen.TryGetValue(story, out string self) || rahmen.GetValueOrDefault(self) is not TextFrame)
            {
                return null;
            }

            return satz.Abbildungen.GetValueOrDefault(story);
        }

        // Walks the XML tree depth first and adds each element before its children, so the
        // XmlElements list is in pre-order and every Parent refers to an element added earlier;
        // the root gets a null parent.
        void ElementAufnehmen(IdmlXmlElement knoten, string eltern)
        {
            var info = new IdmlXmlElementInfo { Self = knoten.Self, Tag = knoten.Tag, Parent = eltern };
            foreach (IdmlXmlAttribute attribut in knoten.Attributes)
            {
                info.Attributes.Add(new IdmlXmlAttributeInfo(attribut.Name, attribut.Value));
            }

            string inhalt = knoten.XmlContent;
            if (inhalt != null)
            {
                // Checked in a fixed order: story, then placed image, then any page item id. A
                // story only counts if it has a first frame in the index.
                if (package.Stories.ContainsKey(inhalt) && storyRahmen.TryGetValue(inhalt, out string textRahmen))
                {
                    info.ContentKind = IdmlXmlContentKind.Story;
                    info.ContentFrame = textRahmen;
                }
                else if (bildRahmen.TryGetValue(inhalt, out string bild))
                {
                    info.ContentKind = IdmlXmlContentKind.Graphic;
                    info.ContentFrame = bild;
                }
                else if (elemente.Contains(inhalt))
                {
                    info.ContentKind = IdmlXmlContentKind.Item;
                    info.ContentFrame = inhalt;
                }
                else
                {
                    info.ContentKind = IdmlXmlContentKind.None;
                    info.ContentFrame = null;
                }

                // Any XmlContent that does not end up on a built object, including ids that
                // matched nothing at all, is cleared and counted as unknown, while the element
                // itself is still kept.
                if (info.ContentFrame == null || !rahmen.ContainsKey(info.ContentFrame))
                {
                    info.ContentKind = IdmlXmlContentKind.None;
                    info.ContentFrame = null;
                    unbekannt++;
                }
            }

            // ContentEnd is compared as the last covered index. For a story text of length 10, the
            // range 0..9 covers it whole; 0..5 or 2..9 counts as partial.
            if (knoten.ContentStory != null
                && package.Stories.TryGetValue(knoten.ContentStory, out IdmlStory inhaltsStory)
                && (knoten.ContentStart != 0 || knoten.ContentEnd < inhaltsStory.Text.Length - 1))
            {
                erweitert++;
            }

            string wirt = knoten.HostStory;
            if (wirt != null)
            {
                int[] abbildung = AbbildungFuer(wirt);
                if (abbildung != null && storyRahmen.TryGetValue(wirt, out string wirtRahmen))
                {
                    // Both story positions are clamped into the mapping before lookup. With the
                    // mapping [0, 2, 3, 3], Start 1 and End 3 give offset 2 and length 1, and an
                    // End of 40 is clamped to the last entry.
                    int anfang = abbildung[Math.Clamp(knoten.Start, 0, abbildung.Length - 1)];
                    int ende = abbildung[Math.Clamp(knoten.End, 0, abbildung.Length - 1)];
                    info.HostFrame = wirtRahmen;
                    info.Offset = anfang;
                    // Max keeps the length from going negative when End lies before Start.
                    info.Length = Math.Max(0, ende - anfang);
                }
                else
                {
                    verloren++;
                }
            }

            bestand.XmlElements.Add(info);
            foreach (IdmlXmlElement kind in knoten.Children)
            {
                ElementAufnehmen(kind, knoten.Self);
            }
        }
    }

    /// <summary>
    /// Alle Seitenelemente eines Paketes, jedes nur einmal: die Elemente der Druckbogen und
    /// Musterbogen, die in Stories verankerten Objekte sowie alles, was darin geschachtelt ist.
    /// </summary>
    private static IEnumerable<IdmlPageItem> AlleSeitenelemente(IdmlPackage package)
    {
        // Pushes the top-level items of spreads and master spreads, then every anchored item of
        // every story. Because this is a stack, items come out in reverse push order, not in
        // document order.
        var stapel = new Stack<IdmlPageItem>();
        foreach (IdmlSpread spread in package.Spreads.Concat(package.MasterSpreads))
        {
            foreach (IdmlPageItem element in spread.Items)
            {
                stapel.Push(element);
            }
        }

        foreach (IdmlPageItem verankert in package.Stories.Values.SelectMany(s => s.Paragraphs).SelectMany(p => p.AnchoredItems))
        {
            stapel.Push(verankert);
        }

        // An item reachable twice, for example as a child and as an anchored item, is yielded only
        // once.
        var gesehen = new HashSet<IdmlPageItem>();
        while (stapel.TryPop(out IdmlPageItem item))
        {
            if (!gesehen.Add(item))
            {
                continue;
            }

            yield return item;
            foreach (IdmlPageItem kind in item.Children)
            {
                stapel.Push(kind);
            }
        }
    }

    /// <summary>
    /// Walks every object of the built layout: page objects, master items, members of groups and
    /// the inner objects of anchors in text frame runs. It descends into nothing else, so objects
    /// held elsewhere, such as the content of table cells, are not visited.
    /// </summary>
    internal static IEnumerable<LayoutObject> AlleObjekte(LayoutDocument layout)
    {
        var stapel = new Stack<LayoutObject>();
        IEnumerable<LayoutObject> anfang = layout.Pages.SelectMany(p => p.Objects)
            .Concat(layout.MasterPages.SelectMany(m => m.Items.Select(i => i.Object)));
        foreach (LayoutObject oben in anfang)
        {
            stapel.Push(oben);
        }

        // Reference equality, so two distinct objects that compare equal are both visited, while
        // one object reached twice is visited once.
        var gesehen = new HashSet<LayoutObject>(ReferenceEqualityComparer.Instance);
        while (stapel.TryPop(out LayoutObject objekt))
        {
            if (!gesehen.Add(objekt))
            {
                continue;
            }

            yield return objekt;
            if (objekt is ObjectGroup gruppe)
            {
                foreach (LayoutObject inneres in gruppe.Items)
                {
                    stapel.Push(inneres);
                }
            }

            if (objekt is TextFrame textRahmen)
            {
                foreach (StyledRun lauf in textRahmen.Runs)
                {
                    if (lauf.Inline is AnchoredObject anker)
                    {
                        stapel.Push(anker.Inner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds one master page per master spread and returns the map from master spread Self id to
    /// the master page name that pages use for lookup.
    /// </summary>
    private static Dictionary<string, string> BuildMasters(IdmlPackage package, LayoutDocument layout, Dictionary<string, string> ebenen, IdmlKdocReport report, Satzspur satz)
    {
        var musterNamen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (IdmlSpread spread in package.MasterSpreads)
        {
            IdmlPage seite = spread.Pages.FirstOrDefault();
            // The negated comparisons also reject NaN sizes, because a comparison with NaN is
            // false.
            if (seite == null || !(seite.Width > 0d) || !(seite.Height > 0d))
            {
                continue;
            }

            string name = string.IsNullOrEmpty(spread.MasterName) ? spread.Self : spread.MasterName;
            // A later master with an already used name is skipped and left out of the map, so
            // pages that apply it get the MASTER_UNKNOWN warning in BuildSpread.
            if (musterNamen.ContainsValue(name))
            {
                continue;
            }

            if (spread.Pages.Count > 1)
            {
                report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_MASTER_SPREAD_FIRST_PAGE",
                    $"Die Musterseite '{name}' traegt {spread.Pages.Count} Seiten; angewandt wird die erste. "
                    + "Welche Musterseite einer Dokumentseite gegenuebersteht, entscheidet der Bund.");
            }

            MasterPage muster = layout.AddMasterPage(name, new PageSize(seite.Width, seite.Height));
            musterNamen[spread.Self] = name;
            // The page origin in spread coordinates is the translation of its transform plus its
            // left (bounds index 1) and top (bounds index 0) edges. Every item of the spread is
            // placed relative to the first page, including items lying over other pages of the
            // spread.
            double originX = seite.ItemTransform[4] + seite.GeometricBounds[1];
            double originY = seite.ItemTransform[5] + seite.GeometricBounds[0];
            // Starting at true suppresses the story-chain notice for frames on master pages.
            bool verkettungGemeldet = true;
            foreach (IdmlPageItem element in spread.Items)
            {
                LayoutObject objekt = BuildObject(package, element, originX, originY, seite.Height, ebenen, report, ref verkettungGemeldet, satz);
                if (objekt != null)
                {
                    // Items are keyed by their Self id, which is what a page's OverrideList names
                    // in BuildSpread; an item without an id gets a generated key such as element3.
                    muster.Add(string.IsNullOrEmpty(element.Self) ? $"element{muster.Items.Count + 1}" : element.Self, objekt);
                }
            }
        }

        return musterNamen;
    }

    /// <summary>
    /// Creates a layout page for every usable page of the spread, wires up its master, then assigns
    /// each spread item to one page and builds it there.
    /// </summary>
    private static void BuildSpread(IdmlPackage package, IdmlSpread spread, LayoutDocument layout, Dictionary<string, string> ebenen, Dictionary<string, string> musterNamen, IdmlKdocReport report, Satzspur satz)
    {
        if (spread.Pages.Count == 0)
        {
            return;
        }

        var seiten = new List<(IdmlPage Quelle, LayoutPage Seite, double OriginX, double OriginY)>();
        foreach (IdmlPage quelle in spread.Pages)
        {
            double breite = quelle.Width;
            double hoehe = quelle.Height;
            // Pages with zero, negative or NaN size are skipped with a warning, so the spread's
            // remaining pages still get built.
            if (!(breite > 0d) || !(hoehe > 0d))
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_PAGE_SIZE_INVALID", "Eine Seite nennt keine brauchbare Groesse und wurde uebersprungen.");
                continue;
            }

            LayoutPage seite = layout.AddPage(new PageSize(breite, hoehe));
            seite.IdmlInfo = new IdmlPageInfo { Self = quelle.Self, SpreadId = spread.Self, Name = quelle.Name, AppliedMaster = quelle.AppliedMaster };
            // The origin is stored per page so items can be placed relative to whichever page they
            // fall on.
            seiten.Add((quelle, seite, quelle.ItemTransform[4] + quelle.GeometricBounds[1], quelle.ItemTransform[5] + quelle.GeometricBounds[0]));

            string muster = quelle.AppliedMaster;
            if (string.IsNullOrEmpty(muster))
            {
                continue;
            }

            if (musterNamen.TryGetValue(muster, out string musterName))
            {
                seite.MasterPageName = musterName;
                // Master items named in the page's override list are hidden on this page; the
                // names match the keys given in BuildMasters.
                foreach (string ausgeblendet in quelle.OverrideList)
                {
                    seite.HideMasterItem(ausgeblendet);
                }
            }
            else
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_MASTER_UNKNOWN", "Die Seite nennt eine Musterseite, die das Paket nicht fuehrt; sie bleibt ohne.");
            }
        }

        if (seiten.Count == 0)
        {
            return;
        }

        // Reset for every spread, so the story-chain notice can appear once per spread.
        bool verkettungGemeldet = false;
        foreach (IdmlPageItem element in spread.Items)
        {
            if (Bounds(element) is not { } box)
            {
                continue;
            }

            double mitteX = (box.MinX + box.MaxX) / 2d;
            // Each item goes to the page whose horizontal centre is nearest to the item's centre.
            // For pages at origin X 0 and 612, each 612 wide, an item centred at 700 is 394 from
            // 306 and 218 from 918, so it lands on the second page. On a tie, the stable sort
            // keeps the earlier page.
            var ziel = seiten.OrderBy(s => Math.Abs(mitteX - (s.OriginX + s.Quelle.Width / 2d))).First();
            LayoutObject objekt = BuildObject(package, element, ziel.OriginX, ziel.OriginY, ziel.Quelle.Height, ebenen, report, ref verkettungGemeldet, satz);
            if (objekt != null)
            {
                ziel.Seite.Add(objekt);
            }
        }
    }

    /// <summary>
    /// Links page frames into chains according to their recorded next-frame ids. Only top-level
    /// page objects are indexed and linked, so frames on masters or inside groups take no part.
    /// Each frame links at most once and each target is reached from at most one frame.
    /// </summary>
    private static void Verkette(LayoutDocument layout, IdmlKdocReport report)
    {
        var nachSelf = new Dictionary<string, LayoutObject>(StringComparer.Ordinal);
        foreach (LayoutObject objekt in layout.Pages.SelectMany(s => s.Objects))
        {
            string self = objekt.IdmlInfo?.Self;
            if (!string.IsNullOrEmpty(self))
            {
                nachSelf.TryAdd(self, objekt);
            }
        }

        bool gemeldet = false;
        foreach (LayoutObject objekt in layout.Pages.SelectMany(s => s.Objects))
        {
            string folge = objekt.IdmlInfo?.NextTextFrame;
            // A link is made only if the target exists, is a different object, the source has no
            // link yet, the target is not yet the target of another frame, and the link would not
            // close a loop.
            if (!string.IsNullOrEmpty(folge)
                && nachSelf.TryGetValue(folge, out LayoutObject ziel)
                && ziel != objekt
                && objekt.LinkNext == null
                && !IstZiel(layout, ziel)
                && !SchliesstZyklus(objekt, ziel))
            {
                objekt.LinkTo(ziel);
            }
            else if (!string.IsNullOrEmpty(folge) && folge != "n" && !gemeldet && objekt.LinkNext == null)
            {
                // The value n, which IDML writes when there is no next frame, is not reported, nor
                // are frames already linked. The warning is issued at most once per document.
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_CHAIN_UNRESOLVED", "Ein Rahmen nennt einen Folgerahmen, der sich nicht verketten laesst (er fehlt, ist schon Ziel einer anderen Kette oder wuerde einen Zyklus schliessen).");
                gemeldet = true;
            }
        }
    }

    /// <summary>
    /// Scans all page objects for one that already links to the candidate.
    /// </summary>
    private static bool IstZiel(LayoutDocument layout, LayoutObject kandidat)
    {
        return layout.Pages.SelectMany(s => s.Objects).Any(o => o.LinkNext == kandidat);
    }

    /// <summary>
    /// Follows the chain that starts at the target; reaching the source means the new link would
    /// close a loop. With A linked to B, linking B to A starts at A, steps to B, finds the source
    /// and returns true.
    /// </summary>
    private static bool SchliesstZyklus(LayoutObject von, LayoutObject ziel)
    {
        for (LayoutObject glied = ziel; glied != null; glied = glied.LinkNext)
        {
            if (glied == von)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Bounding box in spread coordinates: the item's own path points go through its transform.
    /// Each child's points go through the child's transform and then the item's transform. Returns
    /// null when neither has any points, and callers then skip the item.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY)? Bounds(IdmlPageItem item)
    {
        List<(double X, double Y)> punkte = SpreadPoints(item).ToList();
        foreach (IdmlPageItem kind in item.Children)
        {
            foreach ((double X, double Y) punkt in SpreadPoints(kind))
            {
                punkte.Add(Apply(item.ItemTransform, punkt.X, punkt.Y));
            }
        }

        if (punkte.Count == 0)
        {
            return null;
        }

        return (punkte.Min(p => p.X), punkte.Min(p => p.Y), punkte.Max(p => p.X), punkte.Max(p => p.Y));
    }

    private static IEnumerable<(double X, double Y)> SpreadPoints(IdmlPageItem item)
    {
        return item.PathPoints.Select(p => Apply(item.ItemTransform, p.Item1, p.Item2));
    }

    /// <summary>
    /// Affine transform with the six values in the order a b c d e f, as in PDF: x' = a·x + c·y +
    /// e, y' = b·x + d·y + f. With [1, 0, 0, 1, 10, 20], the point (5, 5) becomes (15, 25).
    /// </summary>
    private static (double X, double Y) Apply(double[] m, double x, double y)
    {
        return (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);
    }

    /// <summary>
    /// Builds a layout object for one page item, placed relative to a page origin, and copies
    /// opacity, shadow, layer, text wrap and IDML details onto it. It returns null when the item
    /// has no geometry or its builder produced nothing.
    /// </summary>
    private static LayoutObject BuildObject(IdmlPackage package, IdmlPageItem item, double originX, double originY, double pageHeight, Dictionary<string, string> ebenen, IdmlKdocReport report, ref bool verkettungGemeldet, Satzspur satz)
    {
        if (Bounds(item) is not { } box)
        {
            return null;
        }

        double x = box.MinX - originX;
        // IDML y grows downward, so this measures the item's lower edge up from the page bottom.
        // With page height 792, origin Y -396 and box MaxY -296, the edge is 100 below the top,
        // which gives Y = 692.
        double y = pageHeight - (box.MaxY - originY);
        double breite = box.MaxX - box.MinX;
        double hoehe = box.MaxY - box.MinY;

        LayoutObject objekt = item.Kind switch
        {
            IdmlItemKind.TextFrame => BuildTextFrame(package, item, breite, ebenen, report, ref verkettungGemeldet, satz),
            IdmlItemKind.Group => BuildGroup(package, item, box, pageHeight, ebenen, report, ref verkettungGemeldet, satz),
            _ => BuildShape(package, item, box, breite, hoehe),
        };
        if (objekt == null)
        {
            return null;
        }

        objekt.X = x;
        objekt.Y = y;
        // Groups keep their natural size from their members; every other object is fixed to its
        // bounding box.
        if (objekt is not ObjectGroup)
        {
            objekt.FrameSize = new Size(breite, hoehe);
            objekt.Sizing = SizingMode.Fixed;
        }

        objekt.FrameName = item.Self.Length > 0 ? item.Self : null;
        // Only values in [0, 1) are applied; 1 and out-of-range values leave the object's own
        // default.
        if (item.Opacity < 1d && item.Opacity >= 0d)
        {
            objekt.Opacity = item.Opacity;
        }

        if (item.DropShadow != null)
        {
            Schatten(package, item.DropShadow, objekt, report);
        }

        if (!string.IsNullOrEmpty(item.ItemLayer) && ebenen.TryGetValue(item.ItemLayer, out string ebene))
        {
            objekt.LayerNames.Add(ebene);
        }

        IdmlTextWrap umfluss = item.TextWrap;
        if (umfluss != null)
        {
            objekt.TextWrap.Mode = UmflussArt(umfluss.Mode);
            objekt.TextWrap.Side = UmflussSeite(umfluss.Side);
            objekt.TextWrap.InsetTop = Endlich(umfluss.Top);
            objekt.TextWrap.InsetLeft = Endlich(umfluss.Left);
            objekt.TextWrap.InsetBottom = Endlich(umfluss.Bottom);
            objekt.TextWrap.InsetRight = Endlich(umfluss.Right);
        }

        // Records IDML details for a later write-back. A link target is kept only when no image
        // bytes are embedded, and the info is attached only if it holds something.
        var info = new IdmlObjectInfo
        {
            Self = item.Self.Length > 0 ? item.Self : null,
            StoryId = item.ParentStory,
            PreviousTextFrame = item.PreviousTextFrame,
            NextTextFrame = item.NextTextFrame,
            TextColumnCount = item.TextColumnCount,
            ObjectStyle = item.ObjectStyle,
            TextWrapModeName = string.IsNullOrEmpty(item.TextWrap?.Mode) ? null : item.TextWrap.Mode,
            TextWrapSideName = string.IsNullOrEmpty(item.TextWrap?.Side) ? null : item.TextWrap.Side,
            LinkUri = item.ImageBytes.IsEmpty ? item.LinkUri : null,
        };

        // The first paragraph stands for the frame's paragraph style. Conditions from every run of
        // the story are collected once each, in order of first appearance.
        if (item.ParentStory != null && package.Stories.TryGetValue(item.ParentStory, out IdmlStory story) && story.Paragraphs.Count > 0)
        {
            info.ParagraphStyle = story.Paragraphs[0].AppliedParagraphStyle;
            foreach (string bedingung in story.Paragraphs.SelectMany(p => p.Runs).SelectMany(r => r.AppliedConditions).Distinct(StringComparer.Ordinal))
            {
                info.AppliedConditions.Add(bedingung);
            }
        }

        if (!info.IsEmpty)
        {
            objekt.IdmlInfo = info;
        }

        return objekt;
    }

    /// <summary>
    /// Maps an IDML drop shadow to the object model's shadow; groups and tables are not drawn with
    /// one and only produce a warning.
    /// </summary>
    private static void Schatten(IdmlPackage package, IdmlDropShadow schatten, LayoutObject objekt, IdmlKdocReport report)
    {
        if (objekt is not (ShapeFrame or ImageFrame or TextFrame))
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_SHADOW_NOT_DRAWN", "Ein Objekt traegt einen Schatten, den seine Art im Objektmodell nicht zeichnet (Gruppe oder Tabelle); er wird nicht uebernommen.");
            return;
        }

        // Spread, noise and any blend mode other than Multiply are dropped with a notice; offset,
        // blur size, colour and opacity are kept.
        if (schatten.Spread != 0d || schatten.Noise != 0d || !string.Equals(schatten.BlendMode, "Multiply", StringComparison.Ordinal))
        {
            report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_SHADOW_SIMPLIFIED", "Ein Schatten traegt Streuung, Rauschen oder einen anderen Mischmodus als Multiplizieren; das Objektmodell fuehrt nur Versatz, Weichzeichnung, Farbe und Deckkraft.");
        }

        IReadOnlyList<double> farbe = Color(package, schatten.EffectColor);
        if (farbe == null)
        {
            // Falls back to four-component black when the effect colour does not resolve.
            farbe = [0d, 0d, 0d, 1d];
            report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_SHADOW_COLOR_DEFAULTED", "Die Schattenfarbe nennt kein aufloesbares Farbfeld; genommen wird Schwarz, die Vorgabe von InDesign.");
        }

        // The y offset is negated because the layout y axis points the other way from IDML's.
        objekt.DropShadow = new TableShadow(schatten.XOffset, -schatten.YOffset, farbe, schatten.Opacity, schatten.Size);
        if (objekt is ShapeFrame form)
        {
            form.DropShadowFollowsOutline = true;
        }
    }

    /// <summary>
    /// Builds a group from the item's direct children. Each child is copied with the group's
    /// transform folded into its own, so its bounds come out in spread space. It is then placed
    /// relative to the group box's top-left and height, which makes member positions relative to
    /// the group. Children that produce nothing are dropped, and a group left with no members
    /// returns null.
    /// </summary>
    private static ObjectGroup BuildGroup(IdmlPackage package, IdmlPageItem item, (double MinX, double MinY, double MaxX, double MaxY) box, double pageHeight, Dictionary<string, string> ebenen, IdmlKdocReport report, ref bool verkettungGemeldet, Satzspur satz)
    {
        var gruppe = new ObjectGroup();
        var glieder = new List<LayoutObject>();
        foreach (IdmlPageItem kind in item.Children)
        {
            // A copy rather than the child itself, so the combined transform does not change the
            // package's item; the child's own children are shared, not copied.
            var eingebettet = new IdmlPageItem(kind.Kind, kind.Self)
            {
                ItemTransform = Multiply(item.ItemTransform, kind.ItemTransform),
                ParentStory = kind.ParentStory,
                PreviousTextFrame = kind.PreviousTextFrame,
                NextTextFrame = kind.NextTextFrame,
                FillColor = kind.FillColor,
                StrokeColor = kind.StrokeColor,
                StrokeWeight = kind.StrokeWeight,
                ItemLayer = kind.ItemLayer,
                PathOpen = kind.PathOpen,
                ImageBytes = kind.ImageBytes,
                LinkUri = kind.LinkUri,
                TextColumnCount = kind.TextColumnCount,
                Opacity = kind.Opacity,
                DropShadow = kind.DropShadow,
                ObjectStyle = kind.ObjectStyle,
                TextWrap = kind.TextWrap,
            };
            eingebettet.PathPoints.AddRange(kind.PathPoints);
            eingebettet.PathPointsFull.AddRange(kind.PathPointsFull);
            eingebettet.Children.AddRange(kind.Children);

            double hoehe = box.MaxY - box.MinY;
            LayoutObject objekt = BuildObject(package, eingebettet, box.MinX, box.MinY, hoehe, ebenen, report, ref verkettungGemeldet, satz);
            if (objekt != null)
            {
                glieder.Add(objekt);
            }
        }

        if (glieder.Count == 0)
        {
            return null;
        }

        foreach (LayoutObject glied in glieder)
        {
            gruppe.Add(glied);
        }

        return gruppe;
    }

    /// <summary>
    /// Composes two affine transforms so that the result applies inner first and then outer. It is
    /// used to carry a group child's coordinates into the group's parent space.
    /// </summary>
    private static double[] Multiply(double[] outer, double[] inner)
    {
        return
        [
            inner[0] * outer[0] + inner[1] * outer[2],
            inner[0] * outer[1] + inner[1] * outer[3],
            inner[2] * outer[0] + inner[3] * outer[2],
            inner[2] * outer[1] + inner[3] * outer[3],
            inner[4] * outer[0] + inner[5] * outer[2] + outer[4],
            inner[4] * outer[1] + inner[5] * outer[3] + outer[5],
        ];
    }

    /// <summary>
    /// A run is hidden if any of its conditions is a known condition marked invisible; condition
    /// ids missing from the package do not hide it.
    /// </summary>
    private static bool IstSichtbar(IdmlPackage package, IdmlRun run)
    {
        foreach (string bedingung in run.AppliedConditions)
        {
            foreach (IdmlCondition eintrag in package.Conditions)
            {
                if (string.Equals(eintrag.Self, bedingung, StringComparison.Ordinal) && !eintrag.Visible)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a table frame from an IDML table. The grid is large enough for both the declared
    /// counts and the highest cell position. It returns null when there are no rows or no columns.
    /// </summary>
    private static TableFrame BuildTable(IdmlPackage package, IdmlTable table, double rahmenbreite)
    {
        int spalten = Math.Max(table.ColumnCount, table.Cells.Count == 0 ? 0 : table.Cells.Max(c => c.Column + 1));
        int zeilen = Math.Max(table.HeaderRowCount + table.BodyRowCount, table.Cells.Count == 0 ? 0 : table.Cells.Max(c => c.Row + 1));
        if (spalten <= 0 || zeilen <= 0)
        {
            return null;
        }

        var breiten = new double[spalten];
        for (int s = 0; s < spalten; s++)
        {
            // Missing or non-positive widths fall back to an even share of the frame width, at
            // least 1. For a 300 wide frame with 3 columns and widths [100, 0], this gives 100,
            // 100, 100.
            breiten[s] = s < table.ColumnWidths.Count && table.ColumnWidths[s] > 0d
                ? table.ColumnWidths[s]
                : Math.Max(1d, rahmenbreite / spalten);
        }

        var tabelle = new TableFrame(breiten);
        for (int zeile = 0; zeile < zeilen; zeile++)
        {
            var zellen = new TableCell[spalten];
            for (int spalte = 0; spalte < spalten; spalte++)
            {
                // Positions with no source cell, including those covered by a span, become empty
                // cells.
                IdmlTableCell quelle = table.Cells.FirstOrDefault(c => c.Row == zeile && c.Column == spalte);
                if (quelle == null)
                {
                    zellen[spalte] = TableCell.Empty();
                    continue;
                }

                var inhalt = new List<LayoutObject>();
                foreach (IdmlParagraph absatz in quelle.Paragraphs)
                {
                    // Each paragraph becomes one TextFrame of its visible text, styled after its
                    // first run even if that run is hidden; empty paragraphs are left out.
                    string text = string.Concat(absatz.Runs.Where(r => IstSichtbar(package, r)).Select(r => r.Text));
                    if (text.Length > 0)
                    {
                        inhalt.Add(new TextFrame(text, StyleFor(package, absatz, absatz.Runs.FirstOrDefault())));
                    }
                }

                zellen[spalte] = inhalt.Count > 0 ? new TableCell(inhalt.ToArray()) : TableCell.Empty();
                Zellstil(package, quelle, zellen[spalte]);
            }

            tabelle.AddRow(zellen);
        }

        // Header rows are marked to repeat, capped at the row count.
        for (int kopf = 0; kopf < Math.Min(table.HeaderRowCount, zeilen); kopf++)
        {
            tabelle.SetHeaderRowRepeat(kopf, true);
        }

        foreach (IdmlTableCell zelle in table.Cells.Where(c => c.RowSpan > 1 || c.ColumnSpan > 1))
        {
            // Spans are clipped to the grid, and a span that collapses to a single cell is not
            // merged.
            int letzteZeile = Math.Min(zelle.Row + zelle.RowSpan - 1, zeilen - 1);
            int letzteSpalte = Math.Min(zelle.Column + zelle.ColumnSpan - 1, spalten - 1);
            if (letzteZeile > zelle.Row || letzteSpalte > zelle.Column)
            {
                tabelle.MergeCells(zelle.Row, zelle.Column, letzteZeile, letzteSpalte);
            }
        }

        return tabelle;
    }

    /// <summary>
    /// Background and borders that do not resolve are set to null; padding is only set for a
    /// positive finite inset.
    /// </summary>
    private static void Zellstil(IdmlPackage package, IdmlTableCell quelle, TableCell ziel)
    {
        ziel.Background = Color(package, quelle.FillColor);
        ziel.BorderTop = Kantenlinie(package, quelle.TopEdge);
        ziel.BorderRight = Kantenlinie(package, quelle.RightEdge);
        ziel.BorderBottom = Kantenlinie(package, quelle.BottomEdge);
        ziel.BorderLeft = Kantenlinie(package, quelle.LeftEdge);
        if (quelle.Inset > 0d && double.IsFinite(quelle.Inset))
        {
            ziel.Padding = quelle.Inset;
        }
    }

    /// <summary>
    /// A border is drawn only for a positive finite weight and a resolvable swatch, and always as a
    /// solid line.
    /// </summary>
    private static TableLineStyle Kantenlinie(IdmlPackage package, (string, double) kante)
    {
        if (kante.Item2 <= 0d || !double.IsFinite(kante.Item2))
        {
            return null;
        }

        IReadOnlyList<double> farbe = Color(package, kante.Item1);
        return farbe == null ? null : new TableLineStyle(kante.Item2, farbe, TableLineDash.Solid);
    }

    /// <summary>
    /// Builds the layout object for a text frame. A follow-on frame of a chain returns an empty
    /// TextFrame, because the story's text goes into the first frame. A story holding only one
    /// table becomes a TableFrame. Otherwise the story is turned into runs with anchored objects
    /// and tables inline, and its character mapping is stored for BuildXml.
    /// </summary>
    private static LayoutObject BuildTextFrame(IdmlPackage package, IdmlPageItem item, double breite, Dictionary<string, string> ebenen, IdmlKdocReport report, ref bool verkettungGemeldet, Satzspur satz)
    {
        if (item.PreviousTextFrame != null)
        {
            if (!verkettungGemeldet)
            {
                report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_STORY_CHAIN", "Ein Textfluss laeuft ueber mehrere Rahmen. Der Text steht im ERSTEN Rahmen und fliesst beim Setzen durch die Kette (KDX7b) — wo er dabei umbricht, entscheidet der eigene Satz, nicht die Aufteilung der Vorlage.");
                verkettungGemeldet = true;
            }

            // The empty follow-on frame takes the style of the story's first paragraph, or
            // Helvetica 10 when the story is missing or empty.
            TextStyle stil = item.ParentStory != null && package.Stories.TryGetValue(item.ParentStory, out IdmlStory kette) && kette.Paragraphs.Count > 0
                ? StyleFor(package, kette.Paragraphs[0], null)
                : new TextStyle(StandardFont.Helvetica, 10d, null, TextAlignment.Left, 0d, 0d, null, null);
            return new TextFrame(string.Empty, stil);
        }

        string storyId = item.ParentStory;
        if (storyId == null || !package.Stories.TryGetValue(storyId, out IdmlStory story))
        {
            // A frame whose story is missing is kept as a plain rectangle, so its geometry is not
            // lost.
            return new ShapeFrame(ShapeKind.Rectangle);
        }

        List<IdmlTable> tabellen = story.Paragraphs.Where(p => p.Table != null).Select(p => p.Table).ToList();
        bool hatText = story.Paragraphs.Any(p => p.Runs.Any(r => IstSichtbar(package, r) && r.Text.Trim().Length > 0));
        bool hatAnker = story.Paragraphs.Any(p => p.AnchoredItems.Count > 0);
        // Only whitespace-free visible text counts as text here, so a story with just a table and
        // blank or hidden runs is shown as the bare table.
        if (tabellen.Count == 1 && !hatText && !hatAnker)
        {
            return BuildTable(package, tabellen[0], breite);
        }

        // Guards against a story anchoring a frame of itself, directly or through other stories;
        // the inner occurrence becomes a rectangle instead of recursing without end.
        if (!satz.InArbeit.Add(storyId))
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_ANCHOR_CYCLE", "Eine Story verankert ueber einen Rahmen sich selbst; der innere Rahmen bleibt leer.");
            return new ShapeFrame(ShapeKind.Rectangle);
        }

        // The callback cannot capture a ref parameter, so the flag goes through a local and is
        // copied back once the story is built.
        bool gemeldet = verkettungGemeldet;
        List<StyledRun> laeufe;
        int[] abbildung;
        try
        {
            laeufe = StoryLaeufe(
                package,
                story,
                verankert =>
                {
                    string position = verankert.AnchoredPosition;
                    if (!string.IsNullOrEmpty(position) && !string.Equals(position, "InlinePosition", StringComparison.Ordinal))
                    {
                        report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_ANCHORED_CUSTOM_INLINE", "Ein Objekt ist '" + position + "' verankert; es steht an der Zeile seines Ankers statt an seiner versetzten Stelle.");
                    }

                    // Anchored objects are built with a zero origin and page height, then pinned
                    // at 0,0, since their place comes from the anchor's position in the text.
                    LayoutObject objekt = BuildObject(package, verankert, 0d, 0d, 0d, ebenen, report, ref gemeldet, satz);
                    if (objekt != null)
                    {
                        objekt.X = 0d;
                        objekt.Y = 0d;
                    }

                    return objekt;
                },
                quelle =>
                {
                    TableFrame tabelle = BuildTable(package, quelle, breite);
                    if (tabelle == null)
                    {
                        return null;
                    }

                    double summe = tabelle.ColumnWidths.Sum();
                    LayoutObject objekt = tabelle;
                    // Lays the table out at its summed column widths with an effectively unbounded
                    // height to measure its natural height, then fixes the frame to that size.
                    LayoutResult ergebnis = objekt.Layout(new Size(summe, 1e6));
                    objekt.FrameSize = new Size(summe, ergebnis.PlacedSize.Height);
                    objekt.Sizing = SizingMode.Fixed;
                    return objekt;
                },
                out abbildung);
        }
        finally
        {
            // Removes the story from the in-progress set even if building fails, so a later frame
            // of the same story is not reported as a cycle.
            satz.InArbeit.Remove(storyId);
        }

        verkettungGemeldet = gemeldet;
        satz.Abbildungen[storyId] = abbildung;
        if (laeufe.Count == 0)
        {
            // A story with no visible content still becomes an empty text frame when XML elements
            // are tagged in it, so those elements keep a text frame to refer to; otherwise a
            // rectangle is used.
            if (package.XmlTaggedStories.Contains(storyId))
            {
                return new TextFrame(string.Empty, story.Paragraphs.Count > 0
                    ? StyleFor(package, story.Paragraphs[0], null)
                    : new TextStyle(StandardFont.Helvetica, 10d, null, TextAlignment.Left, 0d, 0d, null, null));
            }

            return new ShapeFrame(ShapeKind.Rectangle);
        }

        return new TextFrame(laeufe, StyleFor(package, story.Paragraphs[0], null));
    }

    /// <summary>
    /// Turns a story into styled runs and fills the mapping from story character positions to
    /// positions in the frame's text. Visible characters, inserted newlines and anchored objects
    /// each take one frame position, while hidden characters map to the current position without
    /// taking one. Example: one paragraph with the run "ab" and an anchored item at offset 1 gives
    /// the runs "a", object, "b" and the mapping [0, 2, 3, 3].
    /// </summary>
    private static List<StyledRun> StoryLaeufe(IdmlPackage package, IdmlStory story, Func<IdmlPageItem, LayoutObject> verankert, Func<IdmlTable, LayoutObject> tabelle, out int[] abbildung)
    {
        var laeufe = new List<StyledRun>();
        var zuordnung = new List<int>();
        // Current position in the frame's text, advanced for every emitted character, newline and
        // anchored object.
        int rahmen = 0;
        for (int nummer = 0; nummer < story.Paragraphs.Count; nummer++)
        {
            IdmlParagraph absatz = story.Paragraphs[nummer];
            int absatzAnfang = rahmen;
            bool nachTabelle = false;

            IdmlTable tabelleImAbsatz = absatz.Table;
            IEnumerable<(int Offset, object Ereignis)> tabellenEreignis = tabelleImAbsatz == null
                ? []
                : [(tabelleImAbsatz.AnchorOffset, tabelleImAbsatz)];
            // Anchored items and the paragraph's table form one list sorted by offset within the
            // paragraph; on equal offsets the stable sort keeps anchored items before the table.
            List<(int Offset, object Ereignis)> ereignisse = absatz.AnchoredItems
                .Select(a => (Offset: a.AnchorOffset, Ereignis: (object)a))
                .Concat(tabellenEreignis)
                .OrderBy(e => e.Offset)
                .ToList();

            // Places one event at the current position. A table gets its own line: a newline goes
            // before it unless nothing of the paragraph precedes it, and the next visible text
            // starts a new line. A table that fails to build and an anchored item that builds
            // nothing are dropped.
            void Setze(object ereignis)
            {
                TextStyle stil = StyleFor(package, absatz, null);
                if (ereignis is IdmlTable quelle)
                {
                    LayoutObject gesetzt = tabelle(quelle);
                    if (gesetzt != null)
                    {
                        if (rahmen > absatzAnfang)
                        {
                            laeufe.Add(new StyledRun("\n", stil));
                            rahmen++;
                        }

                        laeufe.Add(new AnchoredObject(gesetzt, null, null, null).ToRun(stil));
                        rahmen++;
                        nachTabelle = true;
                        return;
                    }
                }

                if (ereignis is IdmlPageItem element)
                {
                    LayoutObject objekt = verankert(element);
                    if (objekt != null)
                    {
                        laeufe.Add(new AnchoredObject(objekt, null, null, null).ToRun(stil));
                        rahmen++;
                    }
                }
            }

            int naechstes = 0;
            int basis = 0;
            foreach (IdmlRun lauf in absatz.Runs)
            {
                bool sichtbar = IstSichtbar(package, lauf);
                int pos = 0;
                // Splits a run at each event offset that falls inside it. The do-while executes
                // once even for an empty run, so events at its offset are still flushed in order.
                do
                {
                    while (naechstes < ereignisse.Count && ereignisse[naechstes].Offset <= basis + pos)
                    {
                        Setze(ereignisse[naechstes++].Ereignis);
                    }

                    // The split point is clamped to the run, so an event past the run's end makes
                    // the whole rest of the run one piece.
                    int ende = naechstes < ereignisse.Count
                        ? Math.Clamp(ereignisse[naechstes].Offset - basis, pos, lauf.Text.Length)
                        : lauf.Text.Length;
                    if (ende <= pos)
                    {
                        // Only reached for an empty run, since events at or before the current
                        // position were just flushed; continue then checks the loop condition and
                        // ends the loop.
                        continue;
                    }

                    if (sichtbar)
                    {
                        if (nachTabelle)
                        {
                            laeufe.Add(new StyledRun("\n", StyleFor(package, absatz, null)));
                            rahmen++;
                            nachTabelle = false;
                        }

                        laeufe.Add(new StyledRun(lauf.Text.Substring(pos, ende - pos), StyleFor(package, absatz, lauf)));
                    }

                    // Every character gets one mapping entry, visible or not, so the mapping stays
                    // aligned with the story's character positions.
                    for (int zeichen = pos; zeichen < ende; zeichen++)
                    {
                        zuordnung.Add(rahmen);
                        if (sichtbar)
                        {
                            rahmen++;
                        }
                    }

                    pos = ende;
                }
                while (pos < lauf.Text.Length);

                basis += lauf.Text.Length;
            }

            // Events whose offset lies beyond the paragraph's text are placed at its end.
            while (naechstes < ereignisse.Count)
            {
                Setze(ereignisse[naechstes++].Ereignis);
            }

            // One entry stands for the paragraph's end; it is added even when no newline follows.
            zuordnung.Add(rahmen);
            // Newlines separate paragraphs only after something has been emitted, so leading empty
            // paragraphs add no blank lines.
            if (nummer < story.Paragraphs.Count - 1 && laeufe.Count > 0)
            {
                laeufe.Add(new StyledRun("\n", StyleFor(package, absatz, null)));
                rahmen++;
            }
        }

        // A final entry lets an end position equal to the story's length still be looked up.
        zuordnung.Add(rahmen);
        abbildung = zuordnung.ToArray();
        return laeufe;
    }

    /// <summary>
    /// Resolves a text style from the run, its character style and the paragraph style, in that
    /// order for the font style and font name. Size and colour come from the run or the paragraph
    /// style only. The font itself is reduced to one of four Helvetica faces chosen from words in
    /// the style name, and the source font name is kept alongside.
    /// </summary>
    private static TextStyle StyleFor(IdmlPackage package, IdmlParagraph paragraph, IdmlRun run)
    {
        IReadOnlyDictionary<string, string> absatzStil = paragraph.AppliedParagraphStyle == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : package.ResolveStyle(paragraph.AppliedParagraphStyle, false);

        // A run's own value wins, then its character style, then the paragraph style; the first
        // non-null value is used.
        string schnitt = run?.FontStyle
            ?? (run?.AppliedCharacterStyle is { } zeichenStil ? package.ResolveStyle(zeichenStil, true).GetValueOrDefault("FontStyle") : null)
            ?? absatzStil.GetValueOrDefault("FontStyle");
        // A style name containing Bold, Black or Semibold, in any case, counts as bold.
        bool fett = schnitt != null
            && (schnitt.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                || schnitt.Contains("Black", StringComparison.OrdinalIgnoreCase)
                || schnitt.Contains("Semibold", StringComparison.OrdinalIgnoreCase));
        bool kursiv = schnitt != null
            && (schnitt.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                || schnitt.Contains("Oblique", StringComparison.OrdinalIgnoreCase));

        // Sizes come from the run or the paragraph style parsed with the invariant culture; zero,
        // negative, NaN or infinite values fall back to 12.
        double groesse = run?.PointSize
            ?? (double.TryParse(absatzStil.GetValueOrDefault("PointSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out double wert) ? wert : 12d);
        if (!(groesse > 0d) || !double.IsFinite(groesse))
        {
            groesse = 12d;
        }

        IReadOnlyList<double> farbe = Color(package, run?.FillColor ?? absatzStil.GetValueOrDefault("FillColor"));
        if (farbe == null)
        {
            // An unresolvable colour becomes a single gray component of 0, which is black.
            farbe = [0d];
        }

        string schrift = run?.AppliedFont
            ?? (run?.AppliedCharacterStyle is { } schriftStil ? package.ResolveStyle(schriftStil, true).GetValueOrDefault("AppliedFont") : null)
            ?? absatzStil.GetValueOrDefault("AppliedFont");

        // Alignment is always left, with no indents or spacing carried over.
        return new TextStyle(Font(fett, kursiv), groesse, farbe, TextAlignment.Left, 0d, 0d, null, null)
        {
            Underline = run?.Underline ?? false,
            LineThrough = run?.StrikeThrough ?? false,
            SourceFontName = string.IsNullOrWhiteSpace(schrift) ? null : schrift,
        };
    }

    private static StandardFont Font(bool bold, bool italic)
    {
        return (bold, italic) switch
        {
            (true, true) => StandardFont.HelveticaBoldOblique,
            (true, false) => StandardFont.HelveticaBold,
            (false, true) => StandardFont.HelveticaOblique,
            _ => StandardFont.Helvetica,
        };
    }

    /// <summary>
    /// Unknown or empty modes give no wrap; both jump modes map to jumping below the object.
    /// </summary>
    private static TextWrapMode UmflussArt(string mode)
    {
        return mode switch
        {
            "BoundingBoxTextWrap" => TextWrapMode.BoundingBox,
            "Contour" => TextWrapMode.Contour,
            "JumpObjectTextWrap" or "NextColumnTextWrap" => TextWrapMode.JumpBelow,
            _ => TextWrapMode.None,
        };
    }

    /// <summary>
    /// Anything other than left or right side wraps on both sides.
    /// </summary>
    private static TextWrapSide UmflussSeite(string side)
    {
        return side switch
        {
            "LeftSide" => TextWrapSide.LeftOnly,
            "RightSide" => TextWrapSide.RightOnly,
            _ => TextWrapSide.BothSides,
        };
    }

    /// <summary>
    /// Insets must be finite and positive; everything else becomes 0.
    /// </summary>
    private static double Endlich(double wert)
    {
        return double.IsFinite(wert) && wert > 0d ? wert : 0d;
    }

    /// <summary>
    /// Builds a fill gradient from a gradient swatch. Stop positions are given in percent, so a
    /// stop at 50 lands at 0.5 and values outside 0..100 are clamped. Stops whose colour does not
    /// resolve are dropped, and the gradient is abandoned unless at least two stops remain with the
    /// same number of colour components.
    /// </summary>
    private static FrameGradient Verlauf(IdmlPackage package, string swatch)
    {
        if (string.IsNullOrEmpty(swatch) || !package.Gradients.TryGetValue(swatch, out IdmlGradient verlauf))
        {
            return null;
        }

        var stopps = new List<ColorStop>();
        foreach ((string farbfeld, double stelle) in verlauf.Stops)
        {
            IReadOnlyList<double> farbe = Color(package, farbfeld);
            if (farbe != null && farbe.Count > 0)
            {
                stopps.Add(new ColorStop(Math.Clamp(stelle / 100d, 0d, 1d), [.. farbe]));
            }
        }

        if (stopps.Count < 2)
        {
            return null;
        }

        int kanaele = stopps[0].Components.Count;
        if (stopps.Any(st => st.Components.Count != kanaele))
        {
            return null;
        }

        // The colour space follows the component count: 1 is gray, 4 is CMYK and anything else
        // RGB.
        PdfColorSpace raum = kanaele switch
        {
            1 => PdfColorSpace.DeviceGray,
            4 => PdfColorSpace.DeviceCmyk,
            _ => PdfColorSpace.DeviceRgb,
        };

        try
        {
            // Radial gradients are centred in the frame with radius 0.5; linear ones run left to
            // right at mid-height. If the gradient constructor rejects its arguments, the result
            // is null.
            return verlauf.IsRadial
                ? FrameGradient.Radial(0.5, 0.5, 0.5, (Farbraum)raum, stopps, true, true, null)
                : FrameGradient.Linear(0d, 0.5, 1d, 0.5, (Farbraum)raum, stopps, true, true, null);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds an image, rectangle, ellipse, polygon or curved path from a non-text, non-group item.
    /// Coordinates are relative to the item's box with y flipped, matching the frame placement in
    /// BuildObject.
    /// </summary>
    private static LayoutObject BuildShape(IdmlPackage package, IdmlPageItem item, (double MinX, double MinY, double MaxX, double MaxY) box, double breite, double hoehe)
    {
        if (!item.ImageBytes.IsEmpty)
        {
            try
            {
                // Embedded image bytes win over the shape's own appearance; if the image cannot be
                // read, the item falls through and is built as a shape.
                return new ImageFrame(item.ImageBytes, ImageFit.Contain);
            }
            catch (ArgumentException)
            {
                // Unlesbares Bild: das Element wird als Form uebernommen.
            }
        }

        bool gekruemmt = item.PathPointsFull.Any(p => p.IsCurved);
        // A rectangle item counts as a rectangle only if its four points form an axis-aligned box;
        // otherwise it, like every other item, becomes a path if any point is curved and a polygon
        // if not.
        ShapeKind art = item.Kind switch
        {
            IdmlItemKind.Rectangle when IstRechteck(item) => ShapeKind.Rectangle,
            IdmlItemKind.Oval => ShapeKind.Ellipse,
            _ => gekruemmt ? ShapeKind.Path : ShapeKind.Polygon,
        };

        var form = new ShapeFrame(art)
        {
            FillColor = Color(package, item.FillColor),
            StrokeColor = Color(package, item.StrokeColor),
            LineWidth = item.StrokeWeight > 0d ? item.StrokeWeight : 1d,
        };

        // When the fill swatch is a gradient, the gradient replaces the flat fill.
        FrameGradient verlauf = Verlauf(package, item.FillColor);
        if (verlauf != null)
        {
            form.FillGradient = verlauf;
            form.FillColor = null;
        }

        if (art == ShapeKind.Polygon)
        {
            // Polygon points are box-relative with y flipped, and the path is closed unless the
            // item marks it open.
            form.Points = [.. SpreadPoints(item).Select(p => (p.X - box.MinX, box.MaxY - p.Y))];
            form.Closed = !item.PathOpen;
        }
        else if (art == ShapeKind.Path)
        {
            form.PathSegments = Pfadabschnitte(item, box);
        }

        // No stroke colour or a zero or negative weight removes the stroke, regardless of the
        // default width set above.
        if (item.StrokeColor == null || item.StrokeWeight <= 0d)
        {
            form.StrokeColor = null;
        }

        return form;
    }

    /// <summary>
    /// Converts the item's full path into move, line and cubic curve segments in box-relative
    /// coordinates with y flipped. It is only called for items with at least one curved point, so
    /// the list is never empty here. A closed path of three or more points gets a segment back to
    /// the first point followed by a close.
    /// </summary>
    private static IReadOnlyList<ShapePathSegment> Pfadabschnitte(IdmlPageItem item, (double MinX, double MinY, double MaxX, double MaxY) box)
    {
        List<IdmlPathPoint> punkte = item.PathPointsFull;
        var abschnitte = new List<ShapePathSegment>(punkte.Count + 2);
        (double X, double Y) start = Punkt(punkte[0].Anchor);
        abschnitte.Add(new ShapePathSegment(ShapePathOperation.MoveTo, start.X, start.Y, 0d, 0d, 0d, 0d));
        for (int n = 1; n < punkte.Count; n++)
        {
            Abschnitt(punkte[n - 1], punkte[n]);
        }

        if (!item.PathOpen && punkte.Count > 2)
        {
            Abschnitt(punkte[^1], punkte[0]);
            abschnitte.Add(new ShapePathSegment(ShapePathOperation.Close, 0d, 0d, 0d, 0d, 0d, 0d));
        }

        return abschnitte;

        (double X, double Y) Punkt((double X, double Y) punkt)
        {
            (double x, double y) = Apply(item.ItemTransform, punkt.X, punkt.Y);
            return (x - box.MinX, box.MaxY - y);
        }

        void Abschnitt(IdmlPathPoint von, IdmlPathPoint bis)
        {
            (double X, double Y) ziel = Punkt(bis.Anchor);
            // A segment is a straight line when the outgoing handle of its start and the incoming
            // handle of its end both sit exactly on their anchors; otherwise it is a cubic curve
            // through those two handles.
            if (von.Right == von.Anchor && bis.Left == bis.Anchor)
            {
                abschnitte.Add(new ShapePathSegment(ShapePathOperation.LineTo, ziel.X, ziel.Y, 0d, 0d, 0d, 0d));
                return;
            }

            (double X, double Y) hebel1 = Punkt(von.Right);
            (double X, double Y) hebel2 = Punkt(bis.Left);
            abschnitte.Add(ShapePathSegment.Curve(hebel1.X, hebel1.Y, hebel2.X, hebel2.Y, ziel.X, ziel.Y));
        }
    }

    /// <summary>
    /// Exactly four points on a closed path with two distinct x and two distinct y values, which is
    /// an axis-aligned rectangle in the item's own coordinates.
    /// </summary>
    private static bool IstRechteck(IdmlPageItem item)
    {
        if (item.PathPoints.Count != 4 || item.PathOpen)
        {
            return false;
        }

        int xWerte = item.PathPoints.Select(p => p.Item1).Distinct().Count();
        int yWerte = item.PathPoints.Select(p => p.Item2).Distinct().Count();
        return xWerte == 2 && yWerte == 2;
    }

    /// <summary>
    /// Resolves a swatch id to colour components in 0..1. CMYK values are percentages and RGB
    /// values run up to 255, so RGB 255, 128, 0 gives 1, about 0.502, 0, and CMYK 0, 100, 50, 0
    /// gives 0, 1, 0.5, 0. Other colour spaces, too few values or an unknown id give null.
    /// </summary>
    private static IReadOnlyList<double> Color(IdmlPackage package, string self)
    {
        if (self == null || !package.Swatches.TryGetValue(self, out IdmlSwatch feld) || feld.Values.Count == 0)
        {
            return null;
        }

        return feld.Space.ToUpperInvariant() switch
        {
            "CMYK" when feld.Values.Count >= 4 => [.. feld.Values.Take(4).Select(v => Clamp(v / 100d))],
            "RGB" when feld.Values.Count >= 3 => [.. feld.Values.Take(3).Select(v => Clamp(v / 255d))],
            _ => null,
        };
    }

    private static double Clamp(double value)
    {
        // Non-finite values become 0; others are held to 0..1.
        return double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;
    }

    /// <summary>
    /// Per-conversion state shared between text frame building and XML resolution.
    /// </summary>
    private sealed class Satzspur
    {
        /// <summary>
        /// Je Story die Zuordnung ihrer Zeichenstellen zu den Stellen im Text des gesetzten Rahmens.
        /// </summary>
        public Dictionary<string, int[]> Abbildungen { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Die Stories, die gerade gesetzt werden: verankert ein Rahmen darin seine eigene Story,
        /// wird sie nicht ein zweites Mal gesetzt.
        /// </summary>
        public HashSet<string> InArbeit { get; } = new(StringComparer.Ordinal);
    }
}

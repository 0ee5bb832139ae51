/*
 * Converts an in-memory layout into a zipped IDML package held in a byte array, together with a
 * report of everything that could not be carried over. Write handles master pages first, then
 * plans text chains, then pages. Each page object goes through Element, which returns the spread
 * XML and, as side effects, adds stories, swatches, gradients and paragraph styles to collections
 * shared across the whole run. One counter issues every generated identifier, so the order of
 * calls fixes the numbering. When the layout carries an XML structure, XmlSchreibplan leaves
 * markers in the story text and turns them into XMLContent references only after every frame is
 * written. Package then builds the designmap, resources, spreads and stories into the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;

namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Schreibt ein <see cref="LayoutDocument"/> in ein IDML-Paket (ZIP mit Container, Resources,
/// Spreads und Stories). Ein Layout, das aus IDML gelesen wurde, geht so erneut als IDML heraus.
/// </summary>
public static class KdocToIdml
{
    /// <summary>
    /// The packaging namespace bound to the idPkg prefix, both in the root of the designmap and in
    /// every part header that Kopf writes.
    /// </summary>
    private const string PackagingNs = "http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging";

    /// <summary>Wandelt ein <c>.kdoc</c>-Dokument in ein IDML-Paket um und meldet, was die IDML-Spezifikation nicht ausdrueckt.</summary>
    public static KdocToIdmlResult ConvertWithReport(KdocDocument kdoc)
    {
        // Only the layout part of the document is converted. Nothing else the document may hold is
        // read here.
        System.ArgumentNullException.ThrowIfNull(kdoc);
        return Write(kdoc.Layout);
    }

    /// <summary>Wandelt ein <c>.kdoc</c>-Dokument in ein IDML-Paket um.</summary>
    public static byte[] Convert(KdocDocument kdoc)
    {
        // Returns the package bytes and discards the report, so the caller never sees the
        // findings.
        return ConvertWithReport(kdoc).Idml;
    }

    /// <summary>
    /// Schreibt ein <see cref="LayoutDocument"/> als IDML. Was sich nicht uebertragen laesst, kommt
    /// als Befund zurueck.
    /// </summary>
    public static KdocToIdmlResult Write(LayoutDocument layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Gathers the findings from every helper. A finding never stops the conversion; the report
        // is returned next to the bytes.
        var report = new IdmlKdocReport();
        // The value behind the local Kennung function. Each call raises it before use, so the
        // first identifier handed out is "u1".
        var zaehler = 0;
        var stories = new StringBuilder();
        var storyPfade = new List<string>();
        var spreads = new List<(string Pfad, string Inhalt)>();
        // Starts with the normal paragraph style because table stories and cell paragraphs
        // reference it without registering it, and Styles must still declare it.
        var absatzformate = new SortedSet<string>(StringComparer.Ordinal) { "$ID/NormalParagraphStyle" };
        // Maps swatch names to colour components. Farbfeld fills it as frames are written, and
        // Graphic writes it into the package at the end.
        var farbfelder = new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal);
        // Maps generated gradient names to gradient objects. Verlaufsfeld fills it and Graphic
        // reads it.
        var verlaeufe = new Dictionary<string, FrameGradient>(StringComparer.Ordinal);
        // Is null when the layout has neither XML elements nor XML tags. Every XML step below is
        // then skipped.
        var xml = XmlSchreibplan.Aus(layout);
        var ebenenKennung = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var ebene in layout.Layers)
        {
            // Layers are numbered in list order, so the first becomes "ebene1" and the second
            // "ebene2". Element looks names up here to set ItemLayer, and Package writes the Layer
            // elements with the same identifiers.
            ebenenKennung[ebene.Name] = "ebene" + (ebenenKennung.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var masterSpreads = new List<(string Pfad, string Inhalt)>();
        var masterKennungen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Master pages are handled before Kettenplan and before the pages, so they take the lowest
        // counter values. With two masters, their spreads are "u1" and "u2", before any chain or
        // page identifier is drawn.
        foreach (var masterSeite in layout.MasterPages)
        {
            // The master spread takes this identifier and its single page takes the same one with
            // "p" appended. Pages point to the spread identifier through masterKennungen and
            // AppliedMaster.
            var akt = Kennung();
            masterKennungen[masterSeite.Name] = akt;
            var mx = new StringBuilder();
            mx.Append("<Page Self=\"" + akt + "p\" Name=\"" + Escape(masterSeite.Name) + "\" "
                + "GeometricBounds=\"0 0 " + Z(masterSeite.Size.HeightPoints) + " " + Z(masterSeite.Size.WidthPoints) + "\" "
                + "ItemTransform=\"1 0 0 1 0 0\"/>");
            foreach (var eintrag in masterSeite.Items)
            {
                var name = eintrag.Name;
                // True when no identifier was read for the item. The lambda below uses the flag to
                // hand out the item name only once.
                var ersteKennung = eintrag.Object.IdmlInfo?.Self is not { Length: > 0 };
                // Here the item's name is returned for the item's own identifier when none was
                // read, later requests draw from the counter, and master frames never join a chain.
                mx.Append(Element(eintrag.Object, masterSeite.Size.HeightPoints, 0, 0,
                    () =>
                    {
                        if (ersteKennung)
                        {
                            ersteKennung = false;
                            return name;
                        }

                        return Kennung();
                    }, stories, storyPfade, absatzformate, farbfelder, verlaeufe, ebenenKennung, LeererKettenplan, report, xml));
            }
            // Each master page becomes its own master spread part with exactly one page.
            var aktPfad = "MasterSpreads/MasterSpread_" + akt + ".xml";
            masterSpreads.Add((aktPfad, Kopf("MasterSpread")
                + "<MasterSpread Self=\"" + akt + "\" Name=\"" + Escape(masterSeite.Name) + "\" PageCount=\"1\" "
                + "ItemTransform=\"1 0 0 1 0 0\">" + mx + "</MasterSpread></idPkg:MasterSpread>"));
        }
        // Chains are planned after the masters and before any page, so the chain stories and the
        // chained frame identifiers form one block of counter values ahead of the page
        // identifiers.
        var kettenplan = Kettenplan(layout, Kennung);
        foreach (var seite in layout.Pages)
        {
            // Each page becomes a single-page spread, and its Page element reuses the spread
            // identifier with "p" appended.
            var spreadSelf = Kennung();
            var sp = new StringBuilder();
            var hoehe = seite.Size.HeightPoints;
            var breite = seite.Size.WidthPoints;
            // Is null when the page names no master, or names one the layout does not hold,
            // because GetValueOrDefault returns null for an unknown name.
            var musterSelf = seite.MasterPageName is { Length: > 0 } musterName
                ? masterKennungen.GetValueOrDefault(musterName)
                : null;
            // The override list is the page's hidden master items joined by spaces. It is written
            // only together with AppliedMaster, so a page without a resolved master carries
            // neither attribute.
            string musterZuordnung = musterSelf is { Length: > 0 }
                ? " AppliedMaster=\"" + Escape(musterSelf) + "\" OverrideList=\"" + Escape(string.Join(' ', seite.HiddenMasterItems)) + "\""
                : string.Empty;
            // Only a non-empty master name that cannot be resolved triggers the warning. A page
            // without any master name stays silent.
            if (musterSelf is null && seite.MasterPageName is { Length: > 0 })
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_MASTER_UNKNOWN",
                    "Die Seite nennt eine Musterseite, die das Dokument nicht fuehrt; sie wird ohne Musterseite geschrieben.");
            }
            // The page name read from IDML wins. Otherwise the 1-based position of the page is
            // used, so the third page is named "3".
            sp.Append("<Page Self=\"" + spreadSelf + "p\" Name=\"" + Escape(seite.IdmlInfo?.Name ?? (layout.Pages.ToList().IndexOf(seite) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))
                + "\" " + "GeometricBounds=\"0 0 " + Z(hoehe) + " " + Z(breite) + "\"" + musterZuordnung + " ItemTransform=\"1 0 0 1 0 0\"/>");

            foreach (var objekt in seite.Objects)
            {
                // Page objects are mirrored against the page height with no offset and take new
                // identifiers from the shared counter. Chained frames take theirs from kettenplan
                // instead.
                sp.Append(Element(objekt, hoehe, 0, 0, Kennung, stories, storyPfade, absatzformate, farbfelder, verlaeufe, ebenenKennung, kettenplan, report, xml));
            }

            // The spread part path is built from the spread identifier, for example
            // "Spreads/Spread_u9.xml". Package lists it in the designmap in the same order.
            var spreadPfad = "Spreads/Spread_" + spreadSelf + ".xml";
            spreads.Add((spreadPfad, Kopf("Spread")
                + "<Spread Self=\"" + spreadSelf + "\" PageCount=\"1\" BindingLocation=\"0\" ItemTransform=\"1 0 0 1 0 0\">"
                + sp + "</Spread></idPkg:Spread>"));
        }

        // The story text is read only now, after all spreads are built, so every Merke call that a
        // marker could depend on has already run.
        var storyText = stories.ToString();
        string? hinten = null;
        if (xml is not null)
        {
            // Resolves the markers left by Verweis into XMLContent attributes, or drops them. The
            // backing story goes through the same resolution. Melde runs last so that it sees the
            // counters these calls raised.
            storyText = xml.LoeseAuf(storyText);
            hinten = xml.LoeseAuf(xml.BackingStory());
            xml.Melde(report);
        }

        return new KdocToIdmlResult(
            Package(layout, spreads, masterSpreads, storyText, storyPfade, absatzformate, farbfelder, verlaeufe, ebenenKennung, report, xml, hinten),
            report);

        // Shared by masters, chains, pages, stories, images and table cells. As a closure over
        // zaehler, it keeps one unbroken sequence for the whole Write call.
        string Kennung()
        {
            zaehler++;
            return "u" + zaehler.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Schreibt ein Seitenobjekt als IDML-Seitenelement. Textrahmen und Tabellen legen ihre Story in
    /// <paramref name="stories"/> ab.
    /// </summary>
    /// <param name="objekt">Das Seitenobjekt.</param>
    /// <param name="pageHeight">Die Hoehe der Seite in Punkt.</param>
    /// <param name="offsetX">Der Versatz in X.</param>
    /// <param name="offsetY">Der Versatz in Y.</param>
    /// <param name="kennung">Die Quelle fuer IDML-Kennungen.</param>
    /// <param name="stories">Die geschriebenen Stories, je mit ihrem Pfad.</param>
    /// <param name="storyPfade">Die Pfade der Stories fuer die designmap.</param>
    /// <param name="absatzformate">Die benutzten Absatzformate.</param>
    /// <param name="farbfelder">Die benutzten Farbfelder.</param>
    /// <param name="verlaeufe">Die benutzten Verlaeufe.</param>
    /// <param name="ebenenKennung">Die Kennungen der Ebenen nach ihrem Namen.</param>
    /// <param name="kettenplan">Die Textketten.</param>
    /// <param name="report">Der Befundspeicher.</param>
    /// <param name="xml">Der Plan der XML-Struktur, falls das Dokument eine traegt.</param>
    /// <returns>Das Seitenelement als XML-Text.</returns>
    private static string Element(
        LayoutObject objekt,
        double pageHeight,
        double offsetX,
        double offsetY,
        Func<string> kennung,
        StringBuilder stories,
        List<string> storyPfade,
        SortedSet<string> absatzformate,
        Dictionary<string, IReadOnlyList<double>> farbfelder,
        Dictionary<string, FrameGradient> verlaeufe,
        Dictionary<string, string> ebenenKennung,
        IReadOnlyDictionary<LayoutObject, Kettenglied> kettenplan,
        IdmlKdocReport report,
        XmlSchreibplan? xml)
    {
        // Children of a group arrive with the group's left and top as offset, so their own X and Y
        // are relative to the group.
        var links = objekt.X + offsetX;
        var oben = objekt.Y + offsetY;
        var breite = objekt.FrameSize.Width;
        var hoehe = objekt.FrameSize.Height;
        // A NaN, an infinite value or a negative size drops the object with a warning. The empty
        // string then adds nothing to the spread or group.
        if (!double.IsFinite(links) || !double.IsFinite(oben) || !double.IsFinite(breite) || !double.IsFinite(hoehe) || breite < 0 || hoehe < 0)
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_OBJECT_SIZE_INVALID", "Ein Objekt nennt keine brauchbare Lage oder Groesse und wurde uebersprungen.");
            return string.Empty;
        }

        // Ein Textrahmen ohne Hoehe zeigt in InDesign keinen Text; die Hoehe wird aus der
        // Schriftgroesse gebildet.
        if (objekt is TextFrame { } tFrame && hoehe <= 0)
        {
            // Example: a text frame with a 10 pt font becomes 12 pt high. The floor of 1 covers a
            // font size of zero or less.
            hoehe = Math.Max(1, tFrame.Style.FontSize * 1.2);
            report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_TEXT_HEIGHT_DERIVED",
                "Ein Textrahmen nennt keine Hoehe; sie wird aus der Schriftgroesse gerechnet, weil ein Rahmen ohne Flaeche in InDesign keinen Text zeigt.");
        }

        // Die Lage wird an der Seitenhoehe gespiegelt.
        var idmlOben = pageHeight - oben - hoehe;
        // The layout's y axis runs upward and IDML's runs downward. Example: on a page 842 pt
        // high, an object at Y 100 with height 50 gets top 692 and bottom 742.
        var idmlUnten = pageHeight - oben;
        // Is null for any object outside a chain, and always null when LeererKettenplan is passed.
        var kettenglied = kettenplan.GetValueOrDefault(objekt);
        // Order of precedence: the chain identifier, then the identifier read from IDML, then a
        // new counter value. kennung() is only called in the last case, so no number is used up
        // otherwise.
        var self = kettenglied?.Self ?? (objekt.IdmlInfo?.Self is { Length: > 0 } eigene ? eigene : kennung());

        // Layer-Zuordnung: nur die ERSTE bekannte Ebene zaehlt, weil InDesigns ItemLayer nur eine nennt.
        var ebenenName = objekt.LayerNames.Select(name => ebenenKennung.GetValueOrDefault(name)).FirstOrDefault(k => k is { Length: > 0 });
        string ebenenAttribut = ebenenName is { Length: > 0 } ? " ItemLayer=\"" + Escape(ebenenName) + "\"" : string.Empty;

        // Der Objektstil geht als Name mit.
        var objektstil = objekt.IdmlInfo?.ObjectStyle;
        if (objektstil is { Length: > 0 })
        {
            // The object style is appended to the same attribute string, so every element kind
            // below carries it together with ItemLayer.
            ebenenAttribut += " AppliedObjectStyle=\"" + Escape(objektstil) + "\"";
        }

        // Built once and appended by text frames, tables, image frames and shapes. Groups and the
        // fallback rectangle leave it out.
        var umfluss = Umfluss(objekt);
        // Records the element identifier under the frame name so that an 'I' marker can resolve to
        // it. Only the first registration for a name is kept.
        xml?.Merke(XmlSchreibplan.Art.Element, objekt.FrameName, self);
        if (objekt is ObjectGroup group)
        {
            var kinder = new StringBuilder();
            foreach (var inneres in group.Items)
            {
                // Each child receives the group's left and top as offset and shares the same
                // counter, collections and chain plan, so nested groups add up their offsets.
                kinder.Append(Element(inneres, pageHeight, links, oben, kennung, stories, storyPfade, absatzformate, farbfelder, verlaeufe, ebenenKennung, kettenplan, report, xml));
            }

            // The group writes its own box as geometry, ahead of the child elements.
            return "<Group Self=\"" + self + "\"" + ebenenAttribut + " ItemTransform=\"1 0 0 1 0 0\">"
                   + Geometry(links, idmlOben, links + breite, idmlUnten, null)
                   + kinder + "</Group>";
        }

        if (objekt is TextFrame frame)
        {
            // All frames of a chain share the story identifier from the plan. A frame outside any
            // chain draws a fresh one.
            var storyRet = kettenglied?.Story ?? kennung(); // einheitliche Geschichte pro Kette
            // Nur der Kopf einer Kette schreibt die Story; verankerte Objekte werden in ihr mitgeschrieben.
            if (kettenglied is null || kettenglied.IstKopf)
            {
                var pfad = "Stories/Story_" + storyRet + ".xml";
                storyPfade.Add(pfad);
                // Inline tables become table XML with a fresh identifier. Other inline objects go
                // through Element with their own height as the page height and offsets -X and -Y,
                // which places them at 0,0 in the anchor. LeererKettenplan keeps them out of any
                // chain.
                var inhalt = Story(storyRet, frame, absatzformate, objekt.FrameName, xml, inneres => inneres is TableFrame innerTable
                    ? TabellenXml(kennung(), innerTable, farbfelder, kennung)
                    : Element(inneres, inneres.FrameSize.Height, -inneres.X, -inneres.Y, kennung, stories, storyPfade, absatzformate, farbfelder, verlaeufe, ebenenKennung, LeererKettenplan, report, xml));
                stories.Append('\0').Append(pfad).Append('\u0001').Append(inhalt);
                // Records the story identifier under the frame name so that an 'S' marker can
                // resolve to it.
                xml?.Merke(XmlSchreibplan.Art.Story, objekt.FrameName, storyRet);
            }

            // A missing column count, or one below 1, becomes a single column.
            var spalten = Math.Max(1, objekt.IdmlInfo?.TextColumnCount ?? 1);
            // "n" means no neighbour. It is written for frames outside a chain and at both ends of
            // a chain.
            return "<TextFrame Self=\"" + self + "\" ParentStory=\"" + storyRet + "\" ContentType=\"TextType\"" + ebenenAttribut
                   + " PreviousTextFrame=\"" + (kettenglied?.Vorher ?? "n") + "\" NextTextFrame=\"" + (kettenglied?.Nachher ?? "n") + "\" "
                   + "ItemTransform=\"1 0 0 1 0 0\">"
                   + Geometry(links, idmlOben, links + breite, idmlUnten, null)
                   + "<TextFramePreference TextColumnCount=\"" + spalten.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"/>"
                   + Transparenz(objekt, farbfelder)
                   + umfluss + "</TextFrame>";
        }

        if (objekt is TableFrame table)
        {
            // Only a notice: the table is still written, but carries only what each cell holds.
            if (TabelleVereinfacht(table))
            {
                report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_TABLE_SIMPLIFIED",
                    "Eine Tabelle traegt Angaben am Rahmen (Aussen-/Innenlinien, Zeilen- oder Spaltenhintergrund, Schatten oder eine Kopfzeilen-Wiederholung). Geschrieben werden die Angaben je ZELLE; die am Rahmen kommen nicht mit.");
            }
            // A table always gets a story of its own, and its frame always has "n" as previous and
            // next frame, whatever the chain plan says.
            var story = kennung();
            var pfad = "Stories/Story_" + story + ".xml";
            storyPfade.Add(pfad);
            stories.Append('\0').Append(pfad).Append('\u0001').Append(TabellenStory(story, table, farbfelder, kennung));
            return "<TextFrame Self=\"" + self + "\" ParentStory=\"" + story + "\" ContentType=\"TextType\"" + ebenenAttribut
                   + " PreviousTextFrame=\"n\" NextTextFrame=\"n\" "
                   + "ItemTransform=\"1 0 0 1 0 0\">"
                   + Geometry(links, idmlOben, links + breite, idmlUnten, null)
                   + Transparenz(objekt, farbfelder)
                   + umfluss + "</TextFrame>";
        }

        // Ein Rahmen, der kein Bild ist, aber auf eine Bilddatei verweist, wird als Grafikrahmen mit
        // dem Verweis geschrieben.
        if (objekt is not ImageFrame && objekt.IdmlInfo?.LinkUri is { Length: > 0 } linkUri)
        {
            // Passes an empty byte buffer, so Image writes a Link to linkUri instead of embedded
            // contents.
            var bild = kennung();
            xml?.Merke(XmlSchreibplan.Art.Bild, objekt.FrameName, bild);
            return "<Rectangle Self=\"" + self + "\" ContentType=\"GraphicType\"" + ebenenAttribut + " "
                   + "ItemTransform=\"1 0 0 1 0 0\">"
                   + Geometry(links, idmlOben, links + breite, idmlUnten, null)
                   + Image(default, links, idmlOben, breite, hoehe, bild, linkUri)
                   + Transparenz(objekt, farbfelder) + umfluss + "</Rectangle>";
        }

        if (objekt is ImageFrame image)
        {
            // The image identifier is separate from the frame identifier. 'B' markers resolve to
            // this inner Image element.
            var bild = kennung();
            xml?.Merke(XmlSchreibplan.Art.Bild, objekt.FrameName, bild);
            // Embedded bytes win. The link read from IDML is used only when the image has no
            // bytes.
            return "<Rectangle Self=\"" + self + "\" ContentType=\"GraphicType\"" + ebenenAttribut + " ItemTransform=\"1 0 0 1 0 0\">"
                   + Geometry(links, idmlOben, links + breite, idmlUnten, null)
                   + Image(image.ImageBytes, links, idmlOben, breite, hoehe, bild, objekt.IdmlInfo?.LinkUri)
                   + Transparenz(objekt, farbfelder) + umfluss + "</Rectangle>";
        }

        if (objekt is ShapeFrame shape)
        {
            // Receives the bounds already mirrored. The shape builds its own element name, colours
            // and geometry.
            return Shape(shape, self, ebenenAttribut, umfluss, links, idmlOben, links + breite, idmlUnten, farbfelder, verlaeufe, report);
        }

        // Any other object type ends here. It is kept as an empty rectangle of its box, so its
        // position survives even though its content does not.
        report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_OBJECT_AS_FRAME", "Ein Objekt vom Typ '" + objekt.GetType().Name + "' hat in IDML keine Entsprechung und wird als leerer Rahmen an seiner Stelle geschrieben.");
        return "<Rectangle Self=\"" + self + "\"" + ebenenAttribut + " ItemTransform=\"1 0 0 1 0 0\">"
               + Geometry(links, idmlOben, links + breite, idmlUnten, null) + "</Rectangle>";
    }


    /// <summary>
    /// One shared empty plan, used for master items and anchored objects. Lookups in it always
    /// miss, so those frames always write their own stories.
    /// </summary>
    private static readonly IReadOnlyDictionary<LayoutObject, Kettenglied> LeererKettenplan = new Dictionary<LayoutObject, Kettenglied>();

    /// <summary>
    /// Bildet aus den LinkNext-Verweisen der Textrahmen die Ketten: pro Kette eine einheitliche
    /// Geschichte, die Vorher-/Nachher-Kennungen und ob der Rahmen der Kopf ist, der die Story schreibt.
    /// </summary>
    /// <param name="layout">Das Layout.</param>
    /// <param name="kennung">Die Quelle fuer neue Kennungen (Stories).</param>
    private static IReadOnlyDictionary<LayoutObject, Kettenglied> Kettenplan(LayoutDocument layout, Func<string> kennung)
    {
        // Scans only the direct objects of each page. Objects inside groups, on master pages or
        // anchored in text never belong to a chain.
        var alle = layout.Pages.SelectMany(s => s.Objects).ToList();
        var plan = new Dictionary<LayoutObject, Kettenglied>();
        // Every object that some other object links to. A chain head is an object that links
        // onward but is not itself a target.
        var ziele = alle.Select(o => o.LinkNext).Where(n => n is not null).ToHashSet();
        // A ring in which every frame is a target has no head and gets no entry. Its frames are
        // then written as standalone frames with a story each.
        foreach (var kopf in alle.Where(o => o.LinkNext is not null && !ziele.Contains(o)))
        {
            var glieder = new List<LayoutObject>();
            var gesehen = new HashSet<LayoutObject>();
            // gesehen.Add returns false on a repeat, which ends the walk when a chain loops back
            // onto itself.
            for (LayoutObject? aktuell = kopf; aktuell is not null && gesehen.Add(aktuell); aktuell = aktuell.LinkNext)
            {
                glieder.Add(aktuell);
            }

            // The story identifier is drawn before the frame identifiers. Example: three frames
            // without read identifiers and the counter at 4 get story u5 and frames u6, u7 and u8;
            // the middle frame has Vorher u6 and Nachher u8.
            var story = kennung();
            var kennungen = glieder.Select(o => o.IdmlInfo?.Self is { Length: > 0 } e ? e : kennung()).ToList();
            for (var i = 0; i < glieder.Count; i++)
            {
                // Only index 0 is the head that writes the story. The other frames just reference
                // it through ParentStory.
                plan[glieder[i]] = new Kettenglied(kennungen[i],
                    i > 0 ? kennungen[i - 1] : null,
                    i < glieder.Count - 1 ? kennungen[i + 1] : null,
                    story,
                    i == 0);
            }
        }

        return plan;
    }

    /// <summary>Ein Textrahmen der Kette: Kennung, Vorgaenger- und Nachfolger-Kennung und die Story.</summary>
    /// <param name="Self">Die Kennung des Rahmens.</param>
    /// <param name="Vorher">Die Kennung des vorangehenden Rahmens.</param>
    /// <param name="Nachher">Die Kennung des nachfolgenden Rahmens.</param>
    /// <param name="Story">Die Geschichte.</param>
    /// <param name="IstKopf">Ein Verweis auf <see langword="true"/> macht den Rahmen zum Kopf.</param>
    private sealed record Kettenglied(string Self, string? Vorher, string? Nachher, string Story, bool IstKopf);

    private static string Shape(ShapeFrame form, string self, string ebeneAttribut, string umfluss, double links, double oben, double rechts, double unten, Dictionary<string, IReadOnlyList<double>> farbfelder, Dictionary<string, FrameGradient> verlaeufe, IdmlKdocReport report)
    {
        // Free paths and compound paths have no element of their own and are written as Polygon,
        // like polygons.
        var typ = form.Kind switch
        {
            ShapeKind.Ellipse => "Oval",
            ShapeKind.Rectangle => "Rectangle",
            ShapeKind.Line => "GraphicLine",
            _ => "Polygon"
        };
        IReadOnlyList<((double X, double Y) Anker, (double X, double Y) Links, (double X, double Y) Rechts)>? geometrie = null;
        var pfadOffen = false;
        // At least two segments are required. Pfadpunkte can still return null when fewer than two
        // usable points remain, and the box rectangle is then used without a warning.
        if (form.Kind is ShapeKind.CompoundPath or ShapeKind.Path && form.PathSegments is { Count: >= 2 } segmente)
        {
            var punkte = Pfadpunkte(segmente, links, unten, out pfadOffen, out var weitereTeilpfade);
            // A compound path is always reported, even with a single subpath, because only the
            // first subpath is written.
            if (weitereTeilpfade || form.Kind == ShapeKind.CompoundPath)
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_PATH_SUBPATHS", "Ein Pfad traegt mehrere Teilpfade; geschrieben wird nur der erste.");
            }
            geometrie = punkte;
        }
        else if (form.Kind is ShapeKind.CompoundPath or ShapeKind.Path)
        {
            // A path with fewer than two segments falls through to the box rectangle written
            // below.
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_PATH_FLATTENED", "Ein freier Pfad ohne brauchbare Abschnitte wird als Rechteck seiner Huelle geschrieben.");
        }
        IReadOnlyList<(double X, double Y)>? formpunkte = null;
        // Points are relative to the left and bottom edges, with y counted upward. Example: the
        // point (10, 20) with left 50 and bottom 742 becomes (60, 722).
        if (form.Kind == ShapeKind.Polygon && form.Points is { Count: >= 2 })
        {
            var verschoben = new List<(double X, double Y)>();
            verschoben.AddRange(form.Points.Select(p => (links + p.Item1, unten - p.Item2)));
            formpunkte = verschoben;
        }
        var merkmale = new StringBuilder();
        // A gradient fill wins over a plain fill colour. Verlaufsfeld also registers the swatches
        // of the gradient stops.
        if (form.FillGradient is { } verlauf)
        {
            merkmale.Append($" FillColor=\"{Escape(Verlaufsfeld(verlauf, verlaeufe, farbfelder))}\"");
        }
        else if (form.FillColor is { Count: > 0 })
        {
            merkmale.Append($" FillColor=\"{Escape(Farbfeld(form.FillColor, farbfelder))}\"");
        }

        // The stroke weight is written only together with a stroke colour. A line width without a
        // colour is dropped.
        if (form.StrokeColor is { Count: > 0 })
        {
            merkmale.Append($" StrokeColor=\"{Escape(Farbfeld(form.StrokeColor, farbfelder))}\" StrokeWeight=\"{Z(form.LineWidth)}\"");
        }

        // Rectangles and ovals both get the same four-corner path of their box. Only a polygon
        // with Closed set to false is written as open.
        var pfad = geometrie is not null
            ? Geometry(geometrie, pfadOffen)
            : Geometry(links, oben, rechts, unten, formpunkte, !form.Closed && form.Kind == ShapeKind.Polygon);
        var transparenz = Transparenz(form, farbfelder);
        return "<" + typ + " Self=\"" + self + "\"" + merkmale + ebeneAttribut + " ItemTransform=\"1 0 0 1 0 0\">" + pfad + transparenz + umfluss + "</" + typ + ">";
    }

    private static string Umfluss(LayoutObject objekt)
    {
        // Die aus IDML gelesenen Namen gehen vor; sie lassen den Ruecklauf verlustfrei.
        var modus = objekt.IdmlInfo?.TextWrapModeName is { Length: > 0 } nameModus
            ? nameModus
            : objekt.TextWrap.Mode switch
              {
                  TextWrapMode.BoundingBox => "BoundingBoxTextWrap",
                  TextWrapMode.JumpBelow => "JumpObjectTextWrap",
                  TextWrapMode.Contour => "Contour",
                  _ => "None"
              };
        // Returns nothing for "None", whether the name was read or mapped, so no wrap preference
        // is written.
        if (string.Equals(modus, "None", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        // Any side other than left only or right only becomes both sides, unless a side name read
        // from IDML is present.
        var seite = objekt.IdmlInfo?.TextWrapSideName is { Length: > 0 } nameSeite
            ? nameSeite
            : objekt.TextWrap.Side switch
              {
                  TextWrapSide.LeftOnly => "LeftSide",
                  TextWrapSide.RightOnly => "RightSide",
                  _ => "BothSides",
              };
        // The offsets always come from the layout's insets, even when the mode and side names came
        // from IDML.
        return "<TextWrapPreference Inverse=\"false\" ApplyToMasterPageOnly=\"false\" "
               + "TextWrapSide=\"" + Escape(seite) + "\" TextWrapMode=\"" + Escape(modus) + "\">"
               + "<TextWrapOffset Top=\"" + Z(objekt.TextWrap.InsetTop) + "\" Left=\"" + Z(objekt.TextWrap.InsetLeft) + "\" "
               + "Bottom=\"" + Z(objekt.TextWrap.InsetBottom) + "\" Right=\"" + Z(objekt.TextWrap.InsetRight) + "\"/>"
               + "</TextWrapPreference>";
    }

    private static string Transparenz(LayoutObject objekt, Dictionary<string, IReadOnlyList<double>> farbfelder)
    {
        var inhalt = new StringBuilder();
        var deckung = objekt.Opacity;
        // An opacity of 1 or more, or a non-finite value, writes no blending setting. Example:
        // 0.35 becomes Opacity "35". A negative value is clamped to "0".
        if (double.IsFinite(deckung) && deckung < 1)
        {
            var prozent = Z(Math.Clamp(deckung, 0, 1) * 100);
            inhalt.Append("<BlendingSetting Opacity=\"" + prozent + "\" BlendMode=\"Normal\" KnockoutGroup=\"false\" IsolateBlending=\"false\"/>");
        }

        if (objekt.DropShadow is { } schatten)
        {
            // The Y offset changes sign because the layout's y axis runs upward, the same
            // mirroring Element applies to positions. The opacity becomes a percentage, and the
            // colour goes through the shared swatch table.
            inhalt.Append("<DropShadowSetting Mode=\"Drop\" BlendMode=\"Multiply\" ")
                  .Append($"Opacity=\"{Z(schatten.Opacity * 100)}\" ")
                  .Append($"XOffset=\"{Z(schatten.OffsetX)}\" YOffset=\"{Z(-schatten.OffsetY)}\" ")
                  .Append($"Size=\"{Z(schatten.Blur)}\" ")
                  .Append($"EffectColor=\"{Escape(Farbfeld(schatten.Color, farbfelder))}\" ")
                  .Append("Noise=\"0\" Spread=\"0\" UseGlobalLight=\"false\" KnockedOut=\"true\" ")
                  .Append("HonorOtherEffects=\"false\"/>");
        }

        // Without either setting the whole TransparencySetting element is omitted.
        return inhalt.Length == 0 ? string.Empty
            : "<TransparencySetting>" + inhalt + "</TransparencySetting>";
    }


    private static string Verlaufsfeld(FrameGradient verlauf, Dictionary<string, FrameGradient> verlaeufe, Dictionary<string, IReadOnlyList<double>> farbfelder)
    {
        // The name is built from the current count before the lookup, so the first gradient
        // becomes "Gradient/kdoc0" and the second "Gradient/kdoc1". The name is used only when no
        // entry matches.
        var neu = "Gradient/kdoc" + verlaeufe.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (var (name, vorhanden) in verlaeufe)
        {
            // Matches by reference, so two different gradient objects with the same content get
            // two entries.
            if (ReferenceEquals(vorhanden, verlauf))
            {
                return name;
            }
        }

        verlaeufe[neu] = verlauf;

        // Die Farbfelder der Stuetzpunkte gleich mit anlegen: ein Stop-Bezug ginge sonst ins Leere.
        foreach (var halt in verlauf.Stops)
        {
            Farbfeld(halt.Components, farbfelder);
        }

        return neu;
    }

    /// <summary>
    /// Der IDML-Name des Farbfeldes einer Farbe, nach dem Muster der InDesign-Standardnamen.
    /// </summary>
    private static string SwatchName(IReadOnlyList<double> color) => color.Count switch
    {
        >= 4 => $"Color/C={Round(color[0] * 100)} M={Round(color[1] * 100)} Y={Round(color[2] * 100)} K={Round(color[3] * 100)}",
        3 => $"Color/R={Round(color[0] * 255)} G={Round(color[1] * 255)} B={Round(color[2] * 255)}",
        1 => "Color/C=0 M=0 Y=0 K=" + Round((1 - color[0]) * 100),
        _ => "Color/Black"
    };

    /// <summary>
    /// Eine Zahl in invarianter Schreibweise, auf sechs Stellen gerundet; eine nicht endliche Zahl
    /// wird zu 0.
    /// </summary>
    private static string Z(double value)
    {
        // Example: 1.23456789 becomes "1.234568". The invariant culture keeps "." as the decimal
        // separator, and NaN or infinity is written as "0".
        return (double.IsFinite(value) ? Math.Round(value, 6) : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Farbfeld(IReadOnlyList<double> color, Dictionary<string, IReadOnlyList<double>> farbfelder)
    {
        // The name comes from the rounded components. Two colours that round to the same name
        // share one swatch, and the first components registered are kept.
        var name = SwatchName(color);
        farbfelder.TryAdd(name, color);
        return name;
    }

    /// <summary>Der Wert, auf 0 bis 255 geklemmt — ein nicht endlicher Wert fällt auf null.</summary>
    private static string Round(double value)
    {
        // Example: 0.5 * 255 is written as "127.5". The clamp to 0..255 applies to both scales, so
        // CMYK percentages also stay at or above 0.
        return (double.IsFinite(value) ? Math.Round(Math.Clamp(value, 0, 255), 4) : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }


    private static string Geometry(
        double links,
        double oben,
        double rechts,
        double unten,
        IReadOnlyList<(double X, double Y)>? punkte,
        bool offen = false)
    {
        // Ohne eigene Punkte gilt das Rechteck des Rahmens; jeder Punkt ist Anker und beide Griffe.
        var ursprung = punkte ?? new[] { (links, oben), (links, unten), (rechts, unten), (rechts, oben) };
        // Using a point as anchor and as both handles gives straight edges. For the box, the order
        // is top-left, bottom-left, bottom-right, top-right in mirrored coordinates.
        var geglaettet = ursprung.Select(p => (p, p, p)).ToList();
        return Geometry(geglaettet, offen);
    }

    /// <summary>
    /// Das <c>PathGeometry</c>-Element aus Ankerpunkten mit je einem linken und einem rechten Griff.
    /// </summary>
    private static string Geometry(
        IReadOnlyList<((double X, double Y) Anker, (double X, double Y) Links, (double X, double Y) Rechts)> punkte,
        bool offen)
    {
        var path = new StringBuilder();
        // PathOpen decides whether the last point connects back to the first.
        path.Append("<Properties><PathGeometry><GeometryPathType PathOpen=\"" + (offen ? "true" : "false") + "\">");
        path.Append("<PathPointArray>");

        // The second tuple member becomes LeftDirection and the third becomes RightDirection,
        // matching the order Pfadpunkte builds.
        foreach (var (anker, vorn, hinten) in punkte)
        {
            path.Append("<PathPointType Anchor=\"" + Z(anker.X) + " " + Z(anker.Y) + "\" "
                + "LeftDirection=\"" + Z(vorn.X) + " " + Z(vorn.Y) + "\" RightDirection=\"" + Z(hinten.X) + " " + Z(hinten.Y) + "\"/>");
        }

        return path.Append("</PathPointArray></GeometryPathType></PathGeometry></Properties>")
                   .ToString();
    }

    /// <summary>
    /// Uebersetzt die Abschnitte eines freien Pfads in Ankerpunkte mit ihren Griffen; uebernommen
    /// wird nur der erste Teilpfad.
    /// </summary>
    /// <param name="segmente">Die Umrisssegmente.</param>
    /// <param name="links">Die linke Kante, zu der die x-Werte gezaehlt werden.</param>
    /// <param name="unten">Die untere Kante, von der die y-Werte abgezogen werden.</param>
    /// <param name="offen">Ob der Pfad offen bleibt.</param>
    /// <param name="weitereTeilpfade">Ob weitere Teilpfade folgten, die wegfallen.</param>
    /// <returns>Die Punkte, wenn der Pfad wenigstens zwei traegt, sonst <see langword="null"/>.</returns>
    private static IReadOnlyList<((double X, double Y) Anker, (double X, double Y) Links, (double X, double Y) Rechts)>? Pfadpunkte(
        IReadOnlyList<ShapePathSegment> segmente,
        double links,
        double unten,
        out bool offen,
        out bool weitereTeilpfade)
    {
        var punkte = new List<((double X, double Y) Anker, (double X, double Y) Links, (double X, double Y) Rechts)>();
        // The path starts as open. Only a Close that is accepted below makes it closed.
        offen = true;
        weitereTeilpfade = false;
        foreach (var segment in segmente)
        {
            // Segments with non-finite values are skipped without a finding. The path continues
            // with the next segment.
            if (!segment.IsFinite)
            {
                continue;
            }

            switch (segment.Operation)
            {
                case ShapePathOperation.MoveTo:
                    // The first MoveTo starts the path. Any later MoveTo sets weitereTeilpfade,
                    // after which every further segment is ignored.
                    if (punkte.Count > 0)
                    {
                        weitereTeilpfade = true; // ein weiterer Teilpfad — nur der erste wird geschrieben
                    }
                    else
                    {
                        var start = Punkt(segment.X, segment.Y);
                        punkte.Add((start, start, start));
                    }

                    break;
                case ShapePathOperation.LineTo:
                    // A LineTo before any MoveTo has no point to continue from and is dropped.
                    if (punkte.Count > 0 && !weitereTeilpfade)
                    {
                        var ziel = Punkt(segment.X, segment.Y);
                        punkte.Add((ziel, ziel, ziel));
                    }

                    break;
                case ShapePathOperation.CurveTo:
                    if (punkte.Count > 0 && !weitereTeilpfade)
                    {
                        // Der vorangehende Punkt bekommt den Anfangsgriff der Kurve als rechten Griff,
                        // der neue Punkt den Endgriff als linken.
                        var vorher = punkte[^1];
                        // Example: a curve from P0 with control points C1 and C2 to P1 sets C1 as
                        // the right handle of P0 and adds P1 with C2 as its left handle and P1 as
                        // its right handle.
                        punkte[^1] = (vorher.Anker, vorher.Links, Punkt(segment.C1X, segment.C1Y));
                        punkte.Add((Punkt(segment.X, segment.Y), Punkt(segment.C2X, segment.C2Y), Punkt(segment.X, segment.Y)));
                    }

                    break;
                case ShapePathOperation.Close:
                    // At least three points are required. A Close after one or two points leaves
                    // the path open.
                    if (punkte.Count > 2 && !weitereTeilpfade)
                    {
                        offen = false;
                        // Liegt der letzte Punkt auf dem Anfang, uebernimmt der Anfang seinen linken Griff.
                        var letzter = punkte[^1];
                        // Example: a square drawn with five points that returns to its start
                        // shrinks to four. The first point takes over the left handle of the
                        // removed point, so a closing curve keeps its shape.
                        if (Gleich(letzter.Anker, punkte[0].Anker))
                        {
                            punkte[0] = (punkte[0].Anker, letzter.Links, punkte[0].Rechts);
                            punkte.RemoveAt(punkte.Count - 1);
                        }
                    }

                    break;
            }
        }

        // Fewer than two points returns null, and Shape then falls back to the box rectangle.
        return punkte.Count < 2 ? null : punkte.ToArray();

        (double X, double Y) Punkt(double x, double y)
        {
            // Converts a segment point into page coordinates, the same way as polygon points: x
            // from the left edge, y down from the bottom edge.
            return (links + x, unten - y);
        }
    }

    private static bool Gleich((double X, double Y) a, (double X, double Y) b)
    {
        // Two points count as equal when each axis differs by less than 0.0001.
        return Math.Abs(a.X - b.X) < 1e-4 && Math.Abs(a.Y - b.Y) < 1e-4;
    }


    private static string Image(
        ReadOnlyMemory<byte> bytes,
        double links,
        double oben,
        double breite,
        double hoehe,
        string self,
        string? linkUri = null)
    {
        // Eingebettet stehen die Bytes in <Contents>, sonst verweist ein <Link> auf die Datei.
        var inhalt = bytes.IsEmpty && linkUri is { Length: > 0 }
            ? "<Link Self=\"" + self + "link\" LinkResourceURI=\"" + Escape(linkUri) + "\" StoredState=\"Normal\"/>"
            : "<Contents>" + System.Convert.ToBase64String(bytes.Span) + "</Contents>";
        // The transform moves the image to the frame's top-left corner, and the graphic bounds
        // start at 0,0, so the image covers the frame box.
        return "<Image Self=\"" + self + "\" ItemTransform=\"1 0 0 1 " + Z(links) + " " + Z(oben) + "\">"
               + "<Properties><GraphicBounds Left=\"0\" Top=\"0\" Right=\"" + Z(breite) + "\" Bottom=\"" + Z(hoehe) + "\"/>"
               + "</Properties>" + inhalt + "</Image>";
    }

    private static string Story(
        string self,
        TextFrame frame,
        SortedSet<string> absatzformate,
        string? frameName = null,
        XmlSchreibplan? xml = null,
        Func<LayoutObject, string>? verankert = null)
    {
        var body = new StringBuilder();
        var absatz = frame.IdmlInfo?.ParagraphStyle;
        // The paragraph style read from IDML wins, then a heading style for outline titles, then
        // the normal style. Example: OutlineLevel 0 gives "Heading 1", and 9 gives "Heading 6".
        var absatzname = absatz is { Length: > 0 }
            ? absatz
            : (frame.OutlineTitle is { Length: > 0 }
                ? "ParagraphStyle/Heading " + Math.Clamp(frame.OutlineLevel, 1, 6).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "ParagraphStyle/$ID/NormalParagraphStyle");
        // Stored without the "ParagraphStyle/" prefix because Styles adds the prefix again when it
        // declares the style.
        absatzformate.Add(absatzname.StartsWith("ParagraphStyle/", StringComparison.Ordinal) ? absatzname["ParagraphStyle/".Length..] : absatzname);
        body.Append("<ParagraphStyleRange AppliedParagraphStyle=\"" + Escape(absatzname) + "\">");
        // Without runs, the frame text in the frame style forms a single run.
        IReadOnlyList<StyledRun> laeufe = frame.Runs.Count > 0
            ? frame.Runs
            : [new StyledRun(frame.Text, frame.Style)];
        // The total character count over all runs. This is the range into which XML elements are
        // fitted.
        var gesamt = laeufe.Sum(l => l.Text.Length);
        // Only a frame registered as wrapped by a story element gets one. UmschlagVon also records
        // the frame as written, which Melde checks later.
        var element = frameName is { Length: > 0 } ? xml?.UmschlagVon(frameName) : null;
        if (element is not null)
        {
            XmlStueck(body, xml!.KinderVon(element), 0, gesamt, laeufe, frame, xml, verankert);
        }
        else
        {
            Textstueck(body, laeufe, frame, 0, gesamt, verankert);
        }

        // The whole story is one ParagraphStyleRange. Line breaks inside the text become Br
        // elements, and a final Br closes the last paragraph.
        body.Append("<Br/></ParagraphStyleRange>");

        // The wrapping element names the story directly, without a marker, because the story
        // identifier is already known here.
        var oeffner = element is null ? string.Empty : XmlKopf(element, " XMLContent=\"" + Escape(self) + "\"");
        var schliesser = element is null ? string.Empty : "</XMLElement>";

        return Kopf("Story")
               + "<Story Self=\"" + self + "\" AppliedTOCStyle=\"n\" TrackChanges=\"false\" StoryTitle=\"$ID/\" AppliedNamedGrid=\"n\">"
               + oeffner
               + body
               + schliesser
               + "</Story></idPkg:Story>";
    }

    /// <summary>
    /// Schreibt die Zeichenbereiche zwischen <paramref name="von"/> und <paramref name="bis"/>;
    /// ein verankertes Objekt schreibt <paramref name="verankert"/> an seiner Stelle.
    /// </summary>
    private static void Textstueck(StringBuilder body, IReadOnlyList<StyledRun> laeufe, TextFrame frame, int von, int bis, Func<LayoutObject, string>? verankert = null)
    {
        // position holds the start of the current run in the combined text, so each run is cut to
        // its overlap with von..bis.
        var position = 0;
        foreach (var lauf in laeufe)
        {
            var ende = position + lauf.Text.Length;
            var stelle = Math.Max(position, von);
            var bisStelle = Math.Min(ende, bis);
            // Example: with runs "Hallo" (0–5) and " Welt" (5–10), and von 3, bis 7, the first run
            // writes "lo" and the second writes " W".
            if (stelle < bisStelle)
            {
                // An anchored object is written whole once its run overlaps the range at all. It
                // is never cut.
                if (lauf.Inline is AnchoredObject anker && verankert is not null)
                {
                    body.Append("<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\">")
                        .Append(verankert(anker.Inner))
                        .Append("</CharacterStyleRange>");
                    position = ende;
                    continue;
                }

                var text = lauf.Text[(stelle - position)..(bisStelle - position)];
                // Each line of the cut text becomes its own character range, with the run's font
                // style, point size and, if known, the source font name.
                foreach (var (teiltext, endet) in Absaetze(text))
                {
                    if (teiltext.Length > 0)
                    {
                        var stil = lauf.Style ?? frame.Style;
                        var schnitt = Schnitt(stil.Font);
                        var schriftDek = stil.SourceFontName is { Length: > 0 } name
                            ? "<Properties><AppliedFont type=\"string\">" + Escape(name) + "</AppliedFont></Properties>"
                            : string.Empty;
                        body.Append("<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\" "
                                    + "FontStyle=\"" + schnitt + "\" PointSize=\"" + Z(stil.FontSize) + "\">"
                                    + schriftDek + "<Content>" + Escape(teiltext) + "</Content></CharacterStyleRange>");
                    }

                    // A break is written after every piece but the last. The cut text's own end
                    // does not force a break.
                    if (!endet)
                    {
                        body.Append("<CharacterStyleRange><Br/></CharacterStyleRange>");
                    }
                }
            }

            position = ende;
        }
    }

    /// <summary>
    /// Schreibt Zeichenbereiche aus den Stilen, aber um die XML-Elemente geklappt, die der Text
    /// traegt: um ihre Bereiche stehen je <c>XMLElement</c>-Oeffner und -Schliesser.
    /// </summary>
    /// <param name="body">Der Absatztext.</param>
    /// <param name="kinder">Die direkten Kinder.</param>
    /// <param name="von">Die erste Zeichenstelle des Bereichs.</param>
    /// <param name="bis">Die Zeichenstelle hinter dem Bereich.</param>
    /// <param name="laeufe">Der in den Rahmen eingeschriebene Text.</param>
    /// <param name="frame">Der Rahmen.</param>
    /// <param name="xml">Der Plan der XML-Struktur.</param>
    /// <param name="verankert">Schreibt ein verankertes Objekt.</param>
    private static void XmlStueck(StringBuilder body, IReadOnlyList<IdmlXmlElementInfo> kinder, int von, int bis, IReadOnlyList<StyledRun> laeufe, TextFrame frame, XmlSchreibplan xml, Func<LayoutObject, string>? verankert)
    {
        var position = von;
        // Children are handled in order of their start offset, not in their stored order.
        foreach (var (kind, (lage, laenge)) in kinder.Select(k => (Element: k, Lage: xml.Lage(k))).OrderBy(k => k.Lage.Start))
        {
            var kindVon = Math.Clamp(lage, position, bis);
            // Clamps each child into the space left after the previous sibling. Example: in range
            // 0..20, a child at 5 with length 4 writes text 0..5, the element around 5..9, and
            // text 9..20. A following sibling at 7 is moved to start at 9. The long cast keeps
            // offset plus length from overflowing int.
            var kindBis = (int)Math.Clamp((long)lage + laenge, kindVon, bis);
            // Any child that had to be moved or shortened is counted, and Melde reports the total.
            if (kindVon != lage || kindBis - kindVon != laenge)
            {
                xml.Verschoben++;
            }

            // Writes the text before the child, then the opening tag with its marker, the child's
            // own inner range recursively, and the closing tag.
            Textstueck(body, laeufe, frame, position, kindVon, verankert);
            body.Append(XmlKopf(kind, xml.Verweis(kind)));
            XmlStueck(body, xml.InnenKinder(kind), kindVon, kindBis, laeufe, frame, xml, verankert);
            body.Append("</XMLElement>");
            position = kindBis;
        }

        // Writes the text after the last child up to the end of the range.
        Textstueck(body, laeufe, frame, position, bis, verankert);
    }

    /// <summary>
    /// Der <c>XMLElement</c>-Oeffner: das Element, sein Verweis, sein Tag und seine XML-Merkmale.
    /// </summary>
    /// <param name="element">Das Element.</param>
    /// <param name="verweis">Die Verweisangabe (<c> XMLContent="…"</c> oder leer).</param>
    private static string XmlKopf(IdmlXmlElementInfo element, string verweis)
    {
        var attribute = new StringBuilder();
        foreach (var attribut in element.Attributes)
        {
            // The attribute identifier is the element identifier, "XMLAttributen" and the
            // attribute name, so two attributes with the same name on one element would share an
            // identifier.
            attribute.Append("<XMLAttribute Self=\"" + Escape(element.Self) + "XMLAttributen" + Escape(attribut.Name) + "\" "
                             + "Name=\"" + Escape(attribut.Name) + "\" Value=\"" + Escape(attribut.Value) + "\"/>");
        }

        // verweis is either an unresolved marker or an explicit XMLContent attribute. LoeseAuf
        // later replaces the marker in the finished story text.
        return "<XMLElement Self=\"" + Escape(element.Self) + "\" MarkupTag=\"XMLTag/" + Escape(element.Tag) + "\"" + verweis + ">"
               + attribute;
    }

    /// <summary>
    /// Das <c>Table</c>-Element: die Spalten- und Zeilengeometrie und je Zelle Position, Spanne
    /// und Absaetze.
    /// </summary>
    /// <param name="self">Die Kennung der Story.</param>
    /// <param name="tabelle">Die Tabelle.</param>
    /// <param name="farbfelder">Die benutzten Namens-Farbfelder.</param>
    /// <param name="kennung">Die Quelle fuer Kennungen.</param>
    private static string TabellenXml(string self, TableFrame tabelle, Dictionary<string, IReadOnlyList<double>> farbfelder, Func<string> kennung)
    {
        // The column count comes from the column widths, and the row count from RowCount.
        var spalten = tabelle.ColumnWidths.Count;
        var zeilen = tabelle.RowCount;
        var td = new StringBuilder();
        // Table, column and row identifiers derive from the story identifier with "t", "c" plus
        // index, and "r" plus index. The body rows are all rows minus the header rows, never below
        // 0.
        td.Append("<Table Self=\"" + self + "t\" ColumnCount=\"" + spalten.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                  + "HeaderRowCount=\"" + tabelle.HeaderRowCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                  + "BodyRowCount=\"" + Math.Max(0, zeilen - tabelle.HeaderRowCount).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                  + "FooterRowCount=\"0\" AppliedTableStyle=\"TableStyle/$ID/[Basic Table]\">");
        for (var spalte = 0; spalte < spalten; spalte++)
        {
            td.Append("<Column Self=\"" + self + "c" + spalte.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                      + "Name=\"" + spalte.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                      + "SingleColumnWidth=\"" + Z(tabelle.ColumnWidths[spalte]) + "\"/>");
        }

        for (var zeile = 0; zeile < zeilen; zeile++)
        {
            td.Append("<Row Self=\"" + self + "r" + zeile.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" "
                      + "Name=\"" + zeile.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"/>");
        }

        var deckungVon = new Dictionary<(int, int), (int Zeilen, int Spalten)>();
        var verdeckt = new HashSet<(int, int)>();
        // Merge bounds are inclusive. Example: the region (1, 0, 2, 1) gives the cell at (1, 0) a
        // span of 2 by 2, and marks (1, 1), (2, 0) and (2, 1) as covered.
        foreach (var (startZeile, startSpalte, gezaehlteZeile, gezaehlteSpalte) in tabelle.GetMergeRegions())
        {
            deckungVon[(startZeile, startSpalte)] = (gezaehlteZeile - startZeile + 1, gezaehlteSpalte - startSpalte + 1);
            for (var zeile = startZeile; zeile <= gezaehlteZeile; zeile++)
            {
                for (var spalte = startSpalte; spalte <= gezaehlteSpalte; spalte++)
                {
                    if (zeile != startZeile || spalte != startSpalte)
                    {
                        verdeckt.Add((zeile, spalte));
                    }
                }
            }
        }

        // Cells are written row by row and, within a row, column by column. Covered cells are
        // skipped entirely because the spanning cell stands for them.
        for (var zeile = 0; zeile < zeilen; zeile++)
        {
            for (var spalte = 0; spalte < spalten; spalte++)
            {
                if (verdeckt.Contains((zeile, spalte)))
                {
                    continue;
                }

                var zelle = tabelle.Cell(zeile, spalte);
                var deckung = deckungVon.GetValueOrDefault((zeile, spalte), (1, 1));
                td.Append(Zelle(self, zelle, zeile, spalte, deckung, farbfelder, kennung));
            }
        }

        td.Append("</Table>");
        return td.ToString();
    }

    /// <summary>Das Story-Element, in dem die Tabelle verankert sitzt (<c>Table</c> verlangt einen Absatz).</summary>
    /// <param name="self">Die Kennung der Story.</param>
    /// <param name="tabelle">Die Tabelle.</param>
    /// <param name="farbfelder">Benutzte Farbfelder.</param>
    /// <param name="kennung">Eine Kennungsquelle.</param>
    private static string TabellenStory(string self, TableFrame tabelle, Dictionary<string, IReadOnlyList<double>> farbfelder, Func<string> kennung)
    {
        // The table sits inside one paragraph and character range, followed by a break, which the
        // Table element requires.
        return Kopf("Story")
               + "<Story Self=\"" + self + "\" AppliedTOCStyle=\"n\" TrackChanges=\"false\" StoryTitle=\"$ID/\" AppliedNamedGrid=\"n\">"
               + "<ParagraphStyleRange AppliedParagraphStyle=\"ParagraphStyle/$ID/NormalParagraphStyle\">"
               + "<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\">"
               + TabellenXml(self, tabelle, farbfelder, kennung)
               + "<Br/></CharacterStyleRange></ParagraphStyleRange></Story></idPkg:Story>";
    }

    /// <summary>Ob die Tabelle Angaben am Rahmen, an Zeilen oder an Spalten traegt, die nicht mitkommen.</summary>
    /// <param name="tabelle">Die Tabelle.</param>
    private static bool TabelleVereinfacht(TableFrame tabelle)
    {
        // Any frame-level line or background makes the answer true right away, before rows and
        // columns are checked.
        if (tabelle.OuterTop is not null || tabelle.OuterRight is not null || tabelle.OuterBottom is not null || tabelle.OuterLeft is not null
            || tabelle.InnerHorizontal is not null || tabelle.InnerVertical is not null
            || tabelle.HeaderBackground is not null || tabelle.HeaderColumnBackground is not null)
        {
            return true;
        }

        // The rows and then the columns are checked one by one, and the first property found ends
        // the check.
        for (var zeile = 0; zeile < tabelle.RowCount; zeile++)
        {
            if (tabelle.GetRowBackground(zeile) is not null || tabelle.GetRowShadow(zeile) is not null || tabelle.GetRowBottomLine(zeile) is not null)
            {
                return true;
            }
        }

        for (var spalte = 0; spalte < tabelle.ColumnWidths.Count; spalte++)
        {
            if (tabelle.GetColumnBackground(spalte) is not null || tabelle.GetColumnShadow(spalte) is not null || tabelle.GetColumnRightLine(spalte) is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Eine Zelle: ihre Absaetze, ihre Spanne, ihr Hintergrund und ihre Raender.</summary>
    /// <param name="storySelf">Die Kennung der Tabellen-Story (Name der Zelle).</param>
    /// <param name="zelle">Die Zelle.</param>
    /// <param name="zeile">Die Zeile.</param>
    /// <param name="spalte">Die Spalte.</param>
    /// <param name="mass">Die Spanne in Zeilen und Spalten.</param>
    /// <param name="farbfelder">Benutzte Farbfelder.</param>
    /// <param name="kennung">Eine Kennungsquelle.</param>
    private static string Zelle(
        string storySelf,
        TableCell zelle,
        int zeile,
        int spalte,
        (int Zeilen, int Spalten) mass,
        Dictionary<string, IReadOnlyList<double>> farbfelder,
        Func<string> kennung)
    {
        var merkmale = new StringBuilder();
        var hintergrund = zelle.Background;
        if (hintergrund is { Count: > 0 })
        {
            // The fill colour is registered as a swatch and written at full tint.
            merkmale.Append(" FillColor=\"" + Escape(Farbfeld(hintergrund, farbfelder)) + "\" FillTint=\"100\"");
        }

        // Each side is written only for a border of positive, finite width. Its colour is added
        // only when the border has one.
        Rand("Top", zelle.BorderTop);
        Rand("Right", zelle.BorderRight);
        Rand("Bottom", zelle.BorderBottom);
        Rand("Left", zelle.BorderLeft);
        // A single padding value is written as all four insets. Zero, a negative value or a
        // non-finite value writes none.
        if (zelle.Padding > 0 && double.IsFinite(zelle.Padding))
        {
            var innenX = Z(zelle.Padding);
            merkmale.Append(" TopInset=\"" + innenX + "\" BottomInset=\"" + innenX + "\" "
                            + "LeftInset=\"" + innenX + "\" RightInset=\"" + innenX + "\"");
        }

        var absatze = new StringBuilder();
        // Each text frame in the cell becomes one paragraph. Other objects in the cell are not
        // written.
        foreach (var textrahmen in zelle.Objects.OfType<TextFrame>())
        {
            var laeufe = textrahmen.Runs.Count > 0 ? textrahmen.Runs : [new StyledRun(textrahmen.Text, textrahmen.Style)];
            var zeichen = new StringBuilder();
            foreach (var lauf in laeufe)
            {
                var stil = lauf.Style ?? textrahmen.Style;
                var schriftDek = stil.SourceFontName is { Length: > 0 } name
                    ? "<Properties><AppliedFont type=\"string\">" + Escape(name) + "</AppliedFont></Properties>"
                    : string.Empty;
                // Unlike Textstueck, each run goes into a single Content, without splitting at
                // line breaks.
                zeichen.Append("<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\" "
                               + "FontStyle=\"" + Schnitt(stil.Font) + "\" PointSize=\"" + Z(stil.FontSize) + "\">"
                               + schriftDek + "<Content>" + Escape(lauf.Text) + "</Content></CharacterStyleRange>");
            }

            absatze.Append("<ParagraphStyleRange AppliedParagraphStyle=\"ParagraphStyle/$ID/NormalParagraphStyle\">"
                           + zeichen + "</ParagraphStyleRange>");
        }

        // A cell without text frames still gets one empty paragraph.
        if (absatze.Length == 0)
        {
            // Jede Zelle haelt wenigstens einen (leeren) Absatz — InDesigns <c>Cell</c> verlangt ihn.
            absatze.Append("<ParagraphStyleRange AppliedParagraphStyle=\"ParagraphStyle/$ID/NormalParagraphStyle\">"
                           + "<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\"></CharacterStyleRange>"
                           + "</ParagraphStyleRange>");
        }

        kennung();
        // The cell identifier uses row then column, and the name uses column then row. Example:
        // row 2, column 3 gives the identifier suffix "i2_3" and the name "3:2".
        return "<Cell Self=\"" + storySelf + "i" + Nummer(zeile) + "_" + Nummer(spalte) + "\" "
               + "Name=\"" + Nummer(spalte) + ":" + Nummer(zeile) + "\" "
               + "RowSpan=\"" + Nummer(mass.Zeilen) + "\" ColumnSpan=\"" + Nummer(mass.Spalten) + "\" "
               + "AppliedCellStyle=\"CellStyle/$ID/[None]\"" + merkmale + ">"
               + absatze + "</Cell>";

        string Nummer(int wert)
        {
            return wert.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        void Rand(string seite, TableLineStyle? linie)
        {
            // !(Width > 0) also rejects NaN, because every comparison with NaN is false.
            if (linie is null || !(linie.Width > 0) || !double.IsFinite(linie.Width))
            {
                return;
            }

            merkmale.Append(" " + seite + "EdgeStrokeWeight=\"" + Z(linie.Width) + "\"");
            var farbe = linie.Color;
            if (farbe is { Count: > 0 })
            {
                merkmale.Append(" " + seite + "EdgeStrokeColor=\"" + Escape(Farbfeld(farbe, farbfelder)) + "\"");
            }
        }
    }


    /// <summary>
    /// Zerlegt einen Text an seinen Zeilenumbruechen; <c>Endet</c> ist fuer das letzte Stueck wahr.
    /// </summary>
    private static IEnumerable<(string Text, bool Endet)> Absaetze(string text)
    {
        // "\r\n" is first reduced to "\n" so it yields one break, not two. Example: "a\nb" gives
        // ("a", false) and ("b", true). An empty text gives one empty piece marked as last.
        var teile = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', '\r');
        for (var index = 0; index < teile.Length; index++)
        {
            yield return (teile[index], index == teile.Length - 1);
        }
    }

    /// <summary>Schnittname <c>Bold</c>/<c>Italic</c>/<c>Bold Italic</c>/<c>Regular</c>.</summary>
    /// <param name="font">Der Schriftschnitt.</param>
    private static string Schnitt(StandardFont font) =>
        font switch
        {
            StandardFont.HelveticaBold or StandardFont.TimesBold or StandardFont.CourierBold => "Bold",
            StandardFont.HelveticaOblique or StandardFont.TimesItalic or StandardFont.CourierOblique => "Italic",
            StandardFont.HelveticaBoldOblique or StandardFont.TimesBoldItalic or StandardFont.CourierBoldOblique => "Bold Italic",
            _ => "Regular"
        };

    private static byte[] Package(
        LayoutDocument layout,
        List<(string Pfad, string Inhalt)> spreads,
        List<(string Pfad, string Inhalt)> masterSpreads,
        string stories,
        List<string> storyPfade,
        SortedSet<string> absatzformate,
        Dictionary<string, IReadOnlyList<double>> farbfelder,
        Dictionary<string, FrameGradient> verlaeufe,
        Dictionary<string, string> ebenenKennung,
        IdmlKdocReport report,
        XmlSchreibplan? xml,
        string? hinten)
    {
        var designmap = new StringBuilder();
        // The designmap lists the four resource parts first. Then come the tags, if any, the
        // stories, master spreads, spreads, layers, conditions and, last, the backing story.
        designmap.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
                 .Append("<?aid style=\"50\" type=\"document\" readerVersion=\"6.0\" featureSet=\"257\" product=\"8.0(370)\" ?>")
                 .Append("<Document xmlns:idPkg=\"" + PackagingNs + "\" DOMVersion=\"8.0\" Self=\"d\">")
                 .Append("<idPkg:Graphic src=\"Resources/Graphic.xml\"/>")
                 .Append("<idPkg:Fonts src=\"Resources/Fonts.xml\"/>")
                 .Append("<idPkg:Styles src=\"Resources/Styles.xml\"/>")
                 .Append("<idPkg:Preferences src=\"Resources/Preferences.xml\"/>");
        if (xml is not null)
        {
            // Tags are referenced only when an XML plan exists, matching the XML/Tags.xml part
            // that is written below.
            designmap.Append("<idPkg:Tags src=\"XML/Tags.xml\"/>");
        }

        // Stories are listed in the order they were written, which follows master items first and
        // then the page objects.
        foreach (var eintrag in storyPfade)
        {
            designmap.Append($"<idPkg:Story src=\"{Escape(eintrag)}\"/>");
        }

        foreach (var (pfad, _) in masterSpreads)
        {
            designmap.Append($"<idPkg:MasterSpread src=\"{Escape(pfad)}\"/>");
        }

        foreach (var (pfad, _) in spreads)
        {
            designmap.Append($"<idPkg:Spread src=\"{Escape(pfad)}\"/>");
        }

        foreach (var ebene in layout.Layers)
        {
            // Every layer name was numbered in Write, so the fallback is used only when no entry
            // exists for it.
            var kennung = ebenenKennung.GetValueOrDefault(ebene.Name) ?? "ebene1";
            designmap.Append($"<Layer Self=\"{kennung}\" Name=\"{Escape(ebene.Name)}\" "
                             + $"Visible=\"{(ebene.Visible ? "true" : "false")}\" "
                             + $"Locked=\"{(ebene.Locked ? "true" : "false")}\" "
                             + $"Printable=\"{(ebene.Printable ? "true" : "false")}\"/>");
        }

        // A layout without layers still gets one visible, unlocked, printable default layer.
        if (ebenenKennung.Count == 0)
        {
            designmap.Append("<Layer Self=\"ebene1\" Name=\"Ebene 1\" Visible=\"true\" Locked=\"false\" Printable=\"true\"/>");
        }

        // Die Bedingungsdefinitionen: gelesen wieder geschrieben (Name und Sichtbarkeit).
        foreach (var bedingung in layout.IdmlResources?.Conditions ?? [])
        {
            designmap.Append($"<Condition Self=\"{Escape(bedingung.Self)}\" Name=\"{Escape(bedingung.Name)}\" " +
                             $"Visible=\"{(bedingung.Visible ? "true" : "false")}\"/>");
        }

        if (hinten is not null)
        {
            designmap.Append("<idPkg:BackingStory src=\"XML/BackingStory.xml\"/>");
        }

        designmap.Append("</Document>");

        // Compares by name the masters listed in the read IDML resources with the master pages the
        // layout still holds, and reports how many are missing.
        var geschrieben = layout.MasterPages.Select(m => m.Name).ToHashSet(StringComparer.Ordinal);
        var verlorenMeister = (layout.IdmlResources?.Masters ?? []).Count(m => !geschrieben.Contains(m.Name));
        if (verlorenMeister > 0)
        {
            report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_MASTER_NOT_WRITTEN",
                $"{verlorenMeister} im Bestand genannte Musterseite(n) fuehrt das Arbeitsdokument nicht; sie " +
                "werden nicht geschrieben.");
        }

        using var stream = new MemoryStream();
        // leaveOpen is true so that stream can still be read after the archive is disposed. The
        // using block has to close first so that the archive is complete before ToArray runs.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // mimetype zuerst und unkomprimiert.
            Binary(archive, "mimetype", Encoding.ASCII.GetBytes("application/vnd.adobe.indesign-idml-package"),
                CompressionLevel.NoCompression);
            Text(archive, "designmap.xml", designmap.ToString());
            // The container part points readers to designmap.xml as the root file.
            Text(archive, "META-INF/container.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">" +
                "<rootfiles><rootfile full-path=\"designmap.xml\" media-type=\"text/xml\"/></rootfiles>" +
                "</container>");
            Text(archive, "Resources/Graphic.xml", Graphic(layout, farbfelder, verlaeufe));
            Text(archive, "Resources/Fonts.xml", Schriftliste());
            Text(archive, "Resources/Styles.xml", Styles(layout, absatzformate));
            Text(archive, "Resources/Preferences.xml", Kopf("Preferences") + "<DocumentPreference/></idPkg:Preferences>");
            if (xml is not null)
            {
                Text(archive, "XML/Tags.xml", xml.Tags());
            }

            if (hinten is not null)
            {
                Text(archive, "XML/BackingStory.xml", hinten);
            }

            foreach (var (pfad, inhalt) in masterSpreads)
            {
                Text(archive, pfad, inhalt);
            }

            foreach (var (pfad, inhalt) in spreads)
            {
                Text(archive, pfad, inhalt);
            }

            foreach (var eintrag in stories.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                var trenner = eintrag.IndexOf('\u0001', StringComparison.Ordinal);
                if (trenner <= 0)
                {
                    continue;
                }

                Text(archive, eintrag[..trenner], eintrag[(trenner + 1)..]);
            }
        }

        return stream.ToArray();
    }

    /// <summary>Die Schriftliste mit den drei Standardfamilien als ersetzte Type1-Schriften.</summary>
    private static string Schriftliste()
    {
        // Exactly three families are declared, each with one regular font marked as substituted
        // Type1.
        var inhalt = new StringBuilder(Kopf("Fonts"));
        foreach (var familie in new[] { "Helvetica", "Times", "Courier" })
        {
            inhalt.Append($"<FontFamily Self=\"ff{familie}\" Name=\"{familie}\">")
                  .Append($"<Font Self=\"ff{familie}f\" FontFamily=\"{familie}\" Name=\"{familie} Regular\" "
                          + "FontStyleName=\"Regular\" Status=\"Substituted\" FontType=\"Type1\"/>")
                  .Append("</FontFamily>");
        }

        return inhalt.Append("</idPkg:Fonts>").ToString();
    }

    /// <summary>Die Farbfelder und Verlaeufe: gelesene zuerst, dann die benutzten und Schwarz.</summary>
    private static string Graphic(LayoutDocument layout, Dictionary<string, IReadOnlyList<double>> farbfelder, Dictionary<string, FrameGradient> verlaeufe)
    {
        var inhalt = new StringBuilder(Kopf("Graphic"));
        // The "None" swatch is always written first.
        inhalt.Append("<Swatch Self=\"Swatch/None\" Name=\"None\"/>");
        var geschrieben = new HashSet<string>(StringComparer.Ordinal);
        // Swatches read from IDML come first, deduplicated by Self, with their model, space and
        // values unchanged.
        foreach (var feld in layout.IdmlResources?.Swatches ?? [])
        {
            if (geschrieben.Add(feld.Self))
            {
                inhalt.Append($"<Color Self=\"{Escape(feld.Self)}\" Model=\"{Escape(feld.Model)}\" Space=\"{Escape(feld.Space)}\" "
                              + $"ColorValue=\"{string.Join(' ', feld.Values.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))}\" "
                              + $"Name=\"{Escape(feld.Name)}\"/>");
            }
        }

        // Swatches created during writing follow in ordinal name order. Names already written from
        // the read swatches are skipped.
        foreach (var (name, farbe) in farbfelder.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            if (!geschrieben.Add(name))
            {
                continue;
            }

            // Four or more components give CMYK percentages, three give RGB values from 0 to 255,
            // and a single grey value is inverted into K. Example: (0, 1, 1, 0) gives "0 100 100
            // 0", and grey 0.25 gives "0 0 0 75".
            var (raum, werte) = farbe.Count switch
            {
                >= 4 => ("CMYK", string.Join(' ', farbe.Take(4).Select(v => Z(v * 100)))),
                3 => ("RGB", string.Join(' ', farbe.Take(3).Select(v => Z(v * 255)))),
                _ => ("CMYK", "0 0 0 " + Z((1 - farbe[0]) * 100))
            };
            // The displayed name is the swatch name without its "Color/" prefix.
            inhalt.Append($"<Color Self=\"{Escape(name)}\" Model=\"Process\" Space=\"{raum}\" "
                          + $"ColorValue=\"{werte}\" Name=\"{Escape(name["Color/".Length..])}\"/>");
        }

        // Black is added only if no earlier swatch used its name.
        if (geschrieben.Add("Color/Black"))
        {
            inhalt.Append("<Color Self=\"Color/Black\" Model=\"Process\" Space=\"CMYK\" ColorValue=\"0 0 0 100\" Name=\"Black\"/>");
        }

        foreach (var (name, verlauf) in verlaeufe)
        {
            var typ = verlauf.IsRadial ? "Radial" : "Linear";
            inhalt.Append($"<Gradient Self=\"{Escape(name)}\" Type=\"{typ}\" Name=\"$ID/\">");
            var index = 0;
            foreach (var halt in verlauf.Stops)
            {
                // Stop colours refer to swatches by name. Verlaufsfeld registered them earlier, so
                // each name already appears above.
                var feld = SwatchName(halt.Components);
                // Each stop's identifier is the gradient name, "Stop" and its index. The position
                // becomes a percentage, so 0.5 becomes "50".
                inhalt.Append($"<GradientStop Self=\"{Escape(name)}Stop{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" "
                              + $"StopColor=\"{Escape(feld)}\" Location=\"{Z(halt.Position * 100)}\" Midpoint=\"50\"/>");
                index++;
            }

            inhalt.Append("</Gradient>");
        }

        return inhalt.Append("</idPkg:Graphic>").ToString();
    }

    /// <summary>Die Absatz- und Zeichenformate: gelesene mit ihren schreibbaren Merkmalen, dann die benutzten Absatzformate.</summary>
    private static string Styles(LayoutDocument layout, SortedSet<string> absatzformate)
    {
        var absaetze = new StringBuilder();
        // The "no character style" entry is always present because every character range written
        // by this converter references it.
        var zeichen = new StringBuilder("<CharacterStyle Self=\"CharacterStyle/$ID/[No character style]\" Name=\"$ID/[No character style]\"/>");
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stil in layout.IdmlResources?.Styles ?? [])
        {
            // Styles read from IDML are deduplicated by Self, and the first one wins.
            if (!gesehen.Add(stil.Self))
            {
                continue;
            }

            var basis = stil.BasedOn is { Length: > 0 } basedOn
                ? "<Properties><BasedOn type=\"object\">" + Escape(basedOn) + "</BasedOn></Properties>"
                : string.Empty;
            var merkmale = new StringBuilder();
            // Attributes are written sorted by name, so the output is the same for the same input.
            // Only names that pass IstSchreibbaresMerkmal are kept.
            foreach (var (name, wert) in stil.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
            {
                if (IstSchreibbaresMerkmal(name))
                {
                    merkmale.Append($" {name}=\"{Escape(wert)}\"");
                }
            }

            // Character styles and paragraph styles go to separate root groups.
            var art = stil.Character ? "CharacterStyle" : "ParagraphStyle";
            (stil.Character ? zeichen : absaetze)
                .Append($"<{art} Self=\"{Escape(stil.Self)}\" Name=\"{Escape(stil.Name)}\"{merkmale}>")
                .Append(basis)
                .Append($"</{art}>");
        }

        foreach (var format in absatzformate)
        {
            // Paragraph styles used while writing are added only if no style read from IDML
            // already has the same Self.
            if (gesehen.Add("ParagraphStyle/" + format))
            {
                absaetze.Append($"<ParagraphStyle Self=\"ParagraphStyle/{Escape(format)}\" Name=\"{Escape(format)}\"/>");
            }
        }

        return Kopf("Styles")
               + "<RootParagraphStyleGroup Self=\"upsg\">"
               + absaetze
               + "</RootParagraphStyleGroup><RootCharacterStyleGroup Self=\"ucsg\">"
               + zeichen
               + "</RootCharacterStyleGroup></idPkg:Styles>";
    }

    /// <summary>Ob ein gelesenes Formatmerkmal als einfaches Attribut geschrieben werden kann.</summary>
    private static bool IstSchreibbaresMerkmal(string name) =>
        name.Length > 0
        && !name.Contains(' ', StringComparison.Ordinal)
        && name is not ("AppliedFont" or "BasedOn" or "Leading" or "TabList" or "BulletChar" or "Properties"
            or "NumberingFormat" or "AppliedNestedStyles" or "KeyboardShortcut");

    private static string Kopf(string tag)
    {
        // Opens a package part with its XML declaration and namespace. The caller must append the
        // matching closing tag "</idPkg:" plus the tag name.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
               + $"<idPkg:{tag} xmlns:idPkg=\"{PackagingNs}\" DOMVersion=\"8.0\">";
    }

    private static void Text(ZipArchive archive, string path, string content)
    {
        // Text parts are written as UTF-8 with optimal compression.
        Binary(archive, path, Encoding.UTF8.GetBytes(content), CompressionLevel.Optimal);
    }

    private static void Binary(ZipArchive archive, string path, byte[] bytes, CompressionLevel level)
    {
        // Disposing the entry stream completes the entry before the next one is created.
        using var ziel = archive.CreateEntry(path, level).Open();
        ziel.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Maskiert einen Text fuer XML; Steuerzeichen ausser Tab und Zeilenumbruch fallen weg.</summary>
    private static string Escape(string text)
    {
        // Escapes the five XML special characters. Characters below space other than tab, LF and
        // CR are dropped, so the separator and marker characters used in this class never come
        // from escaped text.
        var ergebnis = new StringBuilder(text.Length);
        foreach (var zeichen in text)
        {
            switch (zeichen)
            {
                case '&':
                    ergebnis.Append("&amp;");
                    break;
                case '<':
                    ergebnis.Append("&lt;");
                    break;
                case '>':
                    ergebnis.Append("&gt;");
                    break;
                case '"':
                    ergebnis.Append("&quot;");
                    break;
                case '\'':
                    ergebnis.Append("&apos;");
                    break;
                default:
                    if (zeichen is '\t' or '\n' or '\r' || zeichen >= ' ')
                    {
                        ergebnis.Append(zeichen);
                    }

                    break;
            }
        }

        return ergebnis.ToString();
    }

    /// <summary>
    /// Plans where each XML element read from IDML is written: inside the story of the frame it
    /// wraps or sits in, or in the backing story. It also leaves markers that LoeseAuf resolves
    /// once all identifiers are known, and counts the elements whose placement or reference is
    /// lost.
    /// </summary>
    private sealed class XmlSchreibplan
    {
        /// <summary>
        /// The opening and closing marker characters. Escape drops both, so they cannot appear in
        /// escaped content.
        /// </summary>
        private const char MarkeAuf = '\u0002';
        private const char MarkeZu = '\u0003';
        private readonly List<IdmlXmlTagInfo> _tags;
        private readonly List<IdmlXmlElementInfo> _wurzeln = [];
        /// <summary>
        /// The children of each element, in the order they were read. Every element has an entry,
        /// even when it has no children.
        /// </summary>
        private readonly Dictionary<IdmlXmlElementInfo, List<IdmlXmlElementInfo>> _kinder = new();
        /// <summary>
        /// For each element, the name of the frame whose story text contains it. Null means it
        /// belongs to the backing story.
        /// </summary>
        private readonly Dictionary<IdmlXmlElementInfo, string?> _ort = new();
        /// <summary>
        /// Frame name mapped to the one story element that wraps that frame's story.
        /// </summary>
        private readonly Dictionary<string, IdmlXmlElementInfo> _umschlag = new(StringComparer.Ordinal);
        private readonly HashSet<IdmlXmlElementInfo> _umschliesst = [];
        /// <summary>
        /// Identifiers recorded by Merke, keyed by kind and frame name. LoeseAuf looks them up.
        /// </summary>
        private readonly Dictionary<(Art, string), string> _kennung = new();
        /// <summary>
        /// The frames whose wrapped story was actually written. Melde compares _ort against this
        /// set.
        /// </summary>
        private readonly HashSet<string> _geschrieben = new(StringComparer.Ordinal);
        /// <summary>
        /// _verloren counts markers that could not be resolved. _herabgestuft counts story elements
        /// that could not wrap their frame.
        /// </summary>
        private int _verloren;
        private int _herabgestuft;
        private XmlSchreibplan(List<IdmlXmlTagInfo> tags) { _tags = tags; }

        /// <summary>
        /// Counts elements whose offset had to be clamped or could not be used. Lage and XmlStueck
        /// both raise it.
        /// </summary>
        internal int Verschoben { get; set; }
        internal static XmlSchreibplan? Aus(LayoutDocument layout)
        {
            // Returns null when no XML is present, which switches off every XML step in Write.
            if (layout.IdmlResources is not { } res
                || (res.XmlElements.Count == 0 && res.XmlTags.Count == 0))
            {
                return null;
            }

            var plan = new XmlSchreibplan(res.XmlTags);
            var alle = IdmlToKdoc.AlleObjekte(layout).ToList();

            // Nur ein Textrahmen, auf den kein LinkNext zeigt, schreibt seine Story; nur dessen
            // Element kann die Story umschliessen.
            var ziele = alle.Select(o => o.LinkNext).Where(n => n is not null).ToHashSet();
            // Only the heads of chains and unchained text frames with a name write a story, so
            // only these frame names can be wrapped.
            var stories = alle.Where(o => o is TextFrame && !ziele.Contains(o) && o.FrameName is { Length: > 0 })
                              .Select(o => o.FrameName)
                              .ToHashSet(StringComparer.Ordinal);

            var elementeNachKennung = new Dictionary<string, IdmlXmlElementInfo>(StringComparer.Ordinal);
            foreach (var element in res.XmlElements)
            {
                plan._kinder[element] = [];
                // A parent is found only if it came earlier in the list. An element whose parent
                // comes later, or is unknown, becomes a root.
                if (element.Parent is { } eltern && elementeNachKennung.TryGetValue(eltern, out var elternEntry))
                {
                    plan._kinder[elternEntry].Add(element);
                }
                else
                {
                    plan._wurzeln.Add(element);
                }

                elementeNachKennung.TryAdd(element.Self, element);
                if (element.ContentKind != IdmlXmlContentKind.Story)
                {
                    continue;
                }

                var rahmen = element.ContentFrame;
                // A story element wraps its frame only if that frame writes a story and no earlier
                // element has already claimed it. Otherwise it is counted as downgraded and stays
                // in the structure without wrapping.
                if (rahmen is not null && stories.Contains(rahmen) && plan._umschlag.TryAdd(rahmen, element))
                {
                    plan._umschliesst.Add(element);
                }
                else
                {
                    plan._herabgestuft++;
                }
            }

            var stack = new Stack<(IdmlXmlElementInfo Element, string? UmschlagRahmen)>();
            foreach (var wurzel in plan._wurzeln)
            {
                stack.Push((wurzel, null));
            }

            while (stack.TryPop(out var paar))
            {
                var (element, umschlag) = paar;
                // Assigns each element its frame once. TryAdd stops a second visit through another
                // path.
                if (!plan._ort.TryAdd(element, umschlag))
                {
                    continue;
                }

                // Children of a wrapping element belong to that element's frame. Every other
                // element passes on the frame it received.
                var innen = plan._umschliesst.Contains(element) ? element.ContentFrame : umschlag;
                foreach (var kind in plan._kinder[element])
                {
                    stack.Push((kind, innen));
                }
            }

            return plan;
        }

        internal void Merke(Art art, string? rahmen, string kennung)
        {
            if (rahmen is { Length: > 0 })
            {
                // Only the first identifier per kind and frame is kept. An unnamed frame records
                // nothing, so markers pointing to it cannot resolve.
                _kennung.TryAdd((art, rahmen), kennung);
            }
        }

        internal IdmlXmlElementInfo? UmschlagVon(string rahmen)
        {
            if (!_umschlag.TryGetValue(rahmen, out var element))
            {
                return null;
            }

            // Marks the frame as written. Story calls this only for the frame whose story it is
            // writing at that moment.
            _geschrieben.Add(rahmen);
            return element;
        }

        internal IReadOnlyList<IdmlXmlElementInfo> KinderVon(IdmlXmlElementInfo element) =>
            _kinder.TryGetValue(element, out var kinder) ? kinder : [];
        internal (int Start, int Laenge) Lage(IdmlXmlElementInfo element)
        {
            var ort = _ort.GetValueOrDefault(element);
            // The offset is trusted only when the element's host frame is the frame of the story
            // it is placed in. Any other element starts at 0 with length 0.
            if (ort is not null && string.Equals(element.HostFrame, ort, StringComparison.Ordinal))
            {
                return (Math.Max(0, element.Offset), Math.Max(0, element.Length));
            }

            Verschoben++; // stand an einer anderen Story als sein Rahmen
            return (0, 0);
        }

        /// <summary>
        /// Children of a wrapping element are written inside the story, so the backing story and
        /// the recursion in XmlStueck skip them here.
        /// </summary>
        internal IReadOnlyList<IdmlXmlElementInfo> InnenKinder(IdmlXmlElementInfo element) =>
            _umschliesst.Contains(element) ? [] : KinderVon(element);

        /// <summary>
        /// Die Marke, die <see cref="LoeseAuf"/> spaeter durch den XMLContent-Verweis auf das
        /// Rahmenziel ersetzt; leer, wenn das Element auf keinen Inhalt verweist.
        /// </summary>
        /// <param name="element">Das Element.</param>
        internal string Verweis(IdmlXmlElementInfo element)
        {
            // A frame name that contains the closing marker would end the marker too early, so
            // such an element gets no reference.
            if (element.ContentFrame is not { Length: > 0 } rahmen || rahmen.Contains(MarkeZu, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // A story reference is made only for a wrapping element. Graphic and item references
            // are always made, and any other kind gets none.
            var art = element.ContentKind switch
            {
                IdmlXmlContentKind.Story when _umschliesst.Contains(element) => 'S'
                , IdmlXmlContentKind.Graphic => 'B'
                , IdmlXmlContentKind.Item => 'I'
                , _ => '\0'
            };

            // Example: an element that refers to the graphic in frame "Logo" becomes the opening
            // marker, "B", "Logo" and the closing marker. If Merke recorded "u17" for that image,
            // this later becomes XMLContent="u17".
            return art == '\0' ? string.Empty : $"{MarkeAuf}{art}{rahmen}{MarkeZu}";
        }

        internal string LoeseAuf(string text)
        {
            if (!text.Contains(MarkeAuf, StringComparison.Ordinal))
            {
                return text;
            }

            var ergebnis = new StringBuilder(text.Length);
            var pos = 0;
            while (pos < text.Length)
            {
                // A marker without a closing character ends the scan, and the rest of the text is
                // copied as it stands.
                var start = text.IndexOf(MarkeAuf, pos);
                var ende = start < 0 ? -1 : text.IndexOf(MarkeZu, start);
                if (start < 0 || ende < 0)
                {
                    ergebnis.Append(text, pos, text.Length - pos);
                    break;
                }

                ergebnis.Append(text, pos, start - pos);
                // "B" maps to images and "S" to stories. Every other letter, including "I" for
                // items, maps to Element identifiers.
                var art = text[start + 1] switch { 'B' => Art.Bild, 'S' => Art.Story, _ => Art.Element };
                var rahmen = text[(start + 2)..ende];
                if (_kennung.TryGetValue((art, rahmen), out var kennung))
                {
                    ergebnis.Append($" XMLContent=\"{Escape(kennung)}\"");
                }
                else
                {
                    // An unresolved marker is removed and not replaced, so the element keeps its
                    // tag but has no XMLContent.
                    _verloren++; // Rahmen in keiner geschriebenen Story
                }

                pos = ende + 1;
            }

            return ergebnis.ToString();
        }

        /// <summary>
        /// Die <c>BackingStory</c>: der ganze XML-Baum aus Elementen mit ihren Verweisen, ohne Text.
        /// </summary>
        internal string BackingStory()
        {
            var inhalt = new StringBuilder();
            void Schreibe(IdmlXmlElementInfo element)
            {
                // Every root and its children are written as empty elements with their references.
                // The children of wrapping elements are left out because they already appear in
                // their story.
                inhalt.Append(XmlKopf(element, Verweis(element)));
                foreach (var kind in InnenKinder(element))
                {
                    Schreibe(kind);
                }

                inhalt.Append("</XMLElement>");
            }

            foreach (var wurzel in _wurzeln)
            {
                Schreibe(wurzel);
            }

            // The backing story has a fixed identifier and sits inside one paragraph and character
            // range, like the table stories.
            return Kopf("BackingStory")
                   + "<XmlStory Self=\"kdocxml\" AppliedTOCStyle=\"n\" TrackChanges=\"false\" StoryTitle=\"$ID/\" AppliedNamedGrid=\"n\">"
                   + "<ParagraphStyleRange AppliedParagraphStyle=\"ParagraphStyle/$ID/NormalParagraphStyle\">"
                   + "<CharacterStyleRange AppliedCharacterStyle=\"CharacterStyle/$ID/[No character style]\">"
                   + inhalt
                   + "</CharacterStyleRange></ParagraphStyleRange></XmlStory></idPkg:BackingStory>";
        }

        internal string Tags()
        {
            var satz = new List<(string Name, string? Farbe)>();
            var geschriebene = new HashSet<string>(StringComparer.Ordinal);
            // Tags read from IDML come first with their colours. Tags that only appear on elements
            // follow without a colour. Names are deduplicated.
            foreach (var tag in _tags)
            {
                if (geschriebene.Add(tag.Name))
                {
                    satz.Add((tag.Name, tag.Color));
                }
            }

            foreach (var element in _kinder.Keys)
            {
                if (element.Tag.Length > 0 && geschriebene.Add(element.Tag))
                {
                    satz.Add((element.Tag, null));
                }
            }

            var inhalt = new StringBuilder(Kopf("Tags"));
            foreach (var (name, farbe) in satz)
            {
                inhalt.Append("<XMLTag Self=\"XMLTag/" + Escape(name) + "\" Name=\"" + Escape(name) + "\">");
                if (farbe is { Length: > 0 })
                {
                    inhalt.Append("<Properties><TagColor type=\"enumeration\">" + Escape(farbe) + "</TagColor></Properties>");
                }

                inhalt.Append("</XMLTag>");
            }

            return inhalt.Append("</idPkg:Tags>").ToString();
        }

        internal void Melde(IdmlKdocReport report)
        {
            // Counts elements assigned to a frame whose wrapped story was never written. The XML
            // written elsewhere does not contain them.
            var verwaist = _ort.Where(e => e.Value is not null && !_geschrieben.Contains(e.Value)).Count();
            if (verwaist > 0)
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_XML_ELEMENT_LOST",
                    $"{verwaist} XML-Element(e) stehen im Text eines Rahmens, dessen Story nicht " +
                    "geschrieben wurde; sie fehlen im Paket.");
            }

            // Unresolved markers and downgraded story elements are reported together as one
            // number.
            if (_verloren + _herabgestuft > 0)
            {
                report.Add(IdmlKdocFindingSeverity.Warning, "IDML_KDOC_XML_CONTENT_LOST",
                    $"{_verloren + _herabgestuft} XML-Element(e) zeigen auf einen Rahmen, der nicht " +
                    "(mehr) als solcher geschrieben wird; ihr Verweis (XMLContent) faellt weg, das " +
                    "Element bleibt in der Struktur.");
            }

            // Clamped or unusable offsets are reported only as a notice, because the elements are
            // still written.
            if (Verschoben > 0)
            {
                report.Add(IdmlKdocFindingSeverity.Info, "IDML_KDOC_XML_POSITION_ADJUSTED",
                    $"{Verschoben} XML-Element(e) passten mit ihrer Lage nicht mehr in den Text; sie " +
                    "wurden in den Bereich ihres Elternteils geklemmt.");
            }
        }

        internal enum Art
        {
            Element
            , Story
            , Bild
        }
    }
}

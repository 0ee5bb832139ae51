using System.Xml;
using System.Xml.Linq;

namespace Wellavik.PDFTools.Visio;

/// <summary>
///     Liest eine Visio-Zeichnung in der XML-Fassung (<c>.vdx</c>) und uebersetzt sie in ein Paket,
///     das <see cref="VisioPaketBauer" /> bildet und <see cref="VsdxReader" /> danach wie eine .vsdx liest.
/// </summary>
/// <remarks>
///     <para>
///         VDX traegt Formen, Abschnitte und Zellen bereits als Elemente. Die Abschnitte werden zu
///         Paket-Abschnitten, ihre Zeilen zu <c>&lt;Row&gt;</c> und die Zellen zu <c>&lt;Cell&gt;</c>
///         mit <c>V</c>, <c>U</c>, <c>F</c> und <c>Del</c>. Die IX- und NameU-Kennungen bleiben erhalten.
///     </para>
///     <para>
///         VDX kennt keine Schriftentabelle im Paketsinn; die Schriftkennungen der Font-Zellen werden
///         ueber <c>&lt;FaceNames&gt;</c> zum Schriftnamen aufgeloest.
///     </para>
/// </remarks>
public static class VdxReader
{
    /// <summary>
    ///     Die hoechste zulaessige Laenge der eingebetteten Bilddaten in Zeichen. Die Grenze beschraenkt
    ///     den Speicher, den ein einzelnes Fremdobjekt bindet.
    /// </summary>
    private const int Base64Deckel = 94_371_840;

    /// <summary>Die hoechste Zahl von Elementen, die eine .vdx enthalten darf.</summary>
    private const int ElementDeckel = 2_000_000;

    /// <summary>Ordnet die VDX-Abschnittselemente den Abschnittsnamen des Pakets zu.</summary>
    private static readonly Dictionary<string, string> Abschnitte = new(System.StringComparer.Ordinal)
    {
        ["Char"] = "Character",
        ["Para"] = "Paragraph",
        ["Tabs"] = "Tabs",
        ["Connection"] = "Connection",
        ["Field"] = "Field",
        ["User"] = "User",
        ["Prop"] = "Property",
        ["Act"] = "Actions",
        ["Control"] = "Control",
        ["Hyperlink"] = "Hyperlink",
        ["Scratch"] = "Scratch",
        ["Layer"] = "Layer",
        ["Reviewer"] = "Reviewer",
        ["Annotation"] = "Annotation",
        ["SmartTagDef"] = "SmartTagDef"
    };

    /// <summary>
    ///     Liest eine Visio-Zeichnung im XML-Format (.vdx) und liefert das Ergebnis wie beim Lesen einer
    ///     .vsdx. Eine unlesbare Datei ergibt ein leeres Dokument; der Bericht nennt den Grund.
    /// </summary>
    /// <param name="vdx">Die Datei in ihrer Gesamtheit.</param>
    /// <returns>Das gelesene Dokument samt Bericht.</returns>
    public static VsdxReadResult Read(ReadOnlyMemory<byte> vdx)
    {
        // The report is created here and passed through, so a rejected file still returns its
        // reason alongside the empty document.
        VsdxReadReport bericht = new();
        byte[] paket = ZuPaket(vdx, bericht);
        // A null package means the file was rejected, and the result is then a document with no
        // pages rather than an exception.
        return paket is null
            ? new VsdxReadResult(new VsdxDocument(Array.Empty<VsdxPage>()), bericht)
            : VsdxReader.LiesZip(paket, bericht);
    }

    /// <summary>
    ///     Uebersetzt eine .vdx in ein Paket. Liefert <see langword="null" />, wenn die Datei nicht
    ///     gelesen werden kann; der Grund steht dann im Bericht.
    /// </summary>
    internal static byte[] ZuPaket(ReadOnlyMemory<byte> vdx, VsdxReadReport bericht)
    {
        XDocument doc;

        try
        {
            XmlReaderSettings settings = new()
            {
                // VDX braucht keine DTD; eine DTD wird abgelehnt.
                DtdProcessing = DtdProcessing.Prohibit,

                // Eine externe Ressource wird nie geladen: kein XXE, kein Netzzugriff.
                XmlResolver = null,

                // Kommentare und Processing Instructions spielen keine Rolle.
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };

            using XmlReader reader = XmlReader.Create(new MemoryStream(vdx.ToArray()), settings);
            // Whitespace text nodes are kept so the text blocks copied later keep their spacing.
            // Cell values are trimmed separately.
            doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types become a warning. Any other exception reaches the
            // caller.
            bericht.Add(VsdxFindingSeverity.Warning, "VDX_UNLESBAR", "Die Datei ist kein lesbares Visio-XML (.vdx).");
            return null;
        }

        XElement wurzel = doc.Root;
        if (wurzel is null || wurzel.Name.LocalName != "VisioDocument")
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VDX_KEIN_VISIODOKUMENT",
                "Die XML-Datei traegt kein <VisioDocument> als Wurzel; es ist keine Visio-Zeichnung (.vdx).");
            return null;
        }

        // Take stops the count one past the limit, so an oversized tree is not walked to its end.
        // Exactly 2,000,000 elements still pass.
        if (wurzel.DescendantsAndSelf().Take(ElementDeckel + 1).Count() > ElementDeckel)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VDX_ZU_GROSS",
                $"Die Datei enthaelt mehr als {ElementDeckel} Elemente; sie wird nicht gelesen.");
            return null;
        }

        // One context serves all masters and pages, so the picture counter keeps running and
        // relationship ids stay distinct across the whole file.
        Kontext k = new(LiesSchriften(wurzel), bericht);
        VisioPaketBauer builder = new();

        XElement farben = Kind(wurzel, "Colors");
        if (farben is not null)
        {
            XElement ziel = new(VisioPaketBauer.M + "Colors");
            foreach (XElement e in Kinder(farben, "ColorEntry"))
                ziel.Add(new XElement(VisioPaketBauer.M + "ColorEntry", KopiereAttribute(e)));
            builder.Dokumentteile.Add(ziel);
        }

        XElement stile = Kind(wurzel, "StyleSheets");
        if (stile is not null)
        {
            XElement ziel = new(VisioPaketBauer.M + "StyleSheets");
            foreach (XElement s in Kinder(stile, "StyleSheet"))
                ziel.Add(UebersetzeBlatt(s, "StyleSheet", k));
            builder.Dokumentteile.Add(ziel);
        }

        // A missing Masters or Pages element gives an empty loop, because Kinder returns an empty
        // sequence for a null parent.
        foreach (XElement m in Kinder(Kind(wurzel, "Masters"), "Master"))
        {
            XElement masterTeil = new(VisioPaketBauer.M + "Master", KopiereAttribute(m));
            XElement blatt = Kind(m, "PageSheet");
            if (blatt is not null) masterTeil.Add(UebersetzeBlatt(blatt, "PageSheet", k));
            // Die Medien gelten je Master; die Liste beginnt fuer jeden Master leer.
            k.Medien.Clear();
            // Arguments are evaluated left to right, so the copy of the media list is taken after
            // the shapes were translated and includes their pictures. The copy also outlives the
            // Clear for the next master.
            builder.FuegeMasterHinzu(masterTeil, UebersetzeShapes(Kind(m, "Shapes"), k), [.. k.Medien]);
        }

        foreach (XElement s in Kinder(Kind(wurzel, "Pages"), "Page"))
        {
            XElement seitenteil = new(VisioPaketBauer.M + "Page", KopiereAttribute(s));
            XElement blatt = Kind(s, "PageSheet");
            if (blatt is not null) seitenteil.Add(UebersetzeBlatt(blatt, "PageSheet", k));
            // This stays null when the page has no Connects element, and the page is then added
            // without connections.
            XElement verbindungen = null;
            XElement connects = Kind(s, "Connects");
            if (connects is not null)
            {
                verbindungen = new(VisioPaketBauer.M + "Connects");
                foreach (XElement v in Kinder(connects, "Connect"))
                    verbindungen.Add(new XElement(VisioPaketBauer.M + "Connect", KopiereAttribute(v)));
            }
            // Die Medien gelten je Seite; die Liste beginnt fuer jede Seite leer.
            k.Medien.Clear();
            // The order is the same as for masters: shapes first, then the snapshot of the media
            // they added.
            builder.FuegeSeiteHinzu(seitenteil, UebersetzeShapes(Kind(s, "Shapes"), k), verbindungen, [.. k.Medien]);
        }

        return builder.Baue();
    }

    /// <summary>Liest die Zuordnung Schriftkennung auf Schriftname aus dem VDX-<c>&lt;FaceNames&gt;</c>-Abschnitt.</summary>
    private static Dictionary<string, string> LiesSchriften(XElement wurzel)
    {
        Dictionary<string, string> schriften = new(System.StringComparer.Ordinal);
        foreach (XElement f in Kinder(Kind(wurzel, "FaceNames"), "FaceName"))
        {
            string id = (string)f.Attribute("ID");
            string name = (string)f.Attribute("NameU") ?? (string)f.Attribute("Name");
            // Entries without an ID or a name are skipped, and for a repeated ID the first entry
            // wins. NameU takes precedence over Name.
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                schriften.TryAdd(id, name);
        }
        return schriften;
    }

    /// <summary>Uebersetzt einen Block von Formen rekursiv.</summary>
    private static XElement UebersetzeShapes(XElement quelle, Kontext k)
    {
        XElement ziel = new(VisioPaketBauer.M + "Shapes");
        foreach (XElement form in Kinder(quelle, "Shape"))
            ziel.Add(UebersetzeBlatt(form, "Shape", k));
        return ziel;
    }

    /// <summary>
    ///     Uebersetzt ein Form- oder Blattelement mit seinen Abschnitten, seinem Text und seinen
    ///     Fremdobjekten in die Paketnamen. Zeilen desselben VDX-Abschnitts, etwa mehrere
    ///     <c>&lt;Char&gt;</c>, landen in einem gemeinsamen Abschnitt; jede <c>&lt;Geom&gt;</c> wird
    ///     ein eigener Geometrieabschnitt.
    /// </summary>
    private static XElement UebersetzeBlatt(XElement quelle, string zielName, Kontext k)
    {
        XElement ziel = new(VisioPaketBauer.M + zielName, KopiereAttribute(quelle));
        // Keyed by the package section name, so all rows of one kind land in a single section
        // placed where that kind first appears.
        Dictionary<string, XElement> abschnitte = new(System.StringComparer.Ordinal);
        List<XElement> anhang = new();

        foreach (XElement kind in quelle.Elements())
        {
            string name = kind.Name.LocalName;
            switch (name)
            {
                case "Text":
                    anhang.Add(KopiereText(kind));
                    break;
                case "Shapes":
                    anhang.Add(UebersetzeShapes(kind, k));
                    break;
                case "ForeignData":
                    // Eine Fremdgrafik (Bild, Zwischenablage-, OLE-Objekt) wird zum Paket-ForeignData
                    // mit <Rel r:id>; ihre Base64-Daten landen als Medium im Paket. Ohne decodierbare
                    // Daten entfaellt das Fremdobjekt.
                    XElement fremdobjekt = UebersetzeFremddaten(kind, k);
                    if (fremdobjekt is not null)
                        anhang.Add(fremdobjekt);
                    break;
                default:
                    // Text, Shapes and ForeignData never arrive here because the earlier cases
                    // catch them. Of this set, only Data1, Data2, Data3, Connects and PageSheet
                    // are dropped at this point.
                    if (Uebergangen.Contains(name))
                        break;
                    if (name == "Geom")
                    {
                        // Geom bypasses the dictionary, so every Geom keeps its own section and
                        // its own IX.
                        ziel.Add(UebersetzeGeometrie(kind));
                    }
                    else if (Abschnitte.TryGetValue(name, out string zielAbschnitt))
                    {
                        if (!abschnitte.TryGetValue(zielAbschnitt, out XElement sektion))
                        {
                            sektion = new(VisioPaketBauer.M + "Section", new XAttribute("N", zielAbschnitt));
                            abschnitte[zielAbschnitt] = sektion;
                            ziel.Add(sektion);
                        }
                        // Section rows carry no T attribute; only geometry rows get a type.
                        sektion.Add(UebersetzeZeile(kind, null, k));
                    }
                    else if (kind.HasElements)
                    {
                        // Sonstige Gruppen wie <Fill> oder <Line> tragen ihre Zellen direkt;
                        // sie werden zu Zellen der Form.
                        foreach (XElement m in kind.Elements())
                        {
                            // Only leaf children become cells, and deeper nesting in such a group
                            // is dropped. A leaf directly under the shape that matches no other
                            // rule yields nothing.
                            if (!m.HasElements)
                                ziel.Add(Zelle(m, k));
                        }
                    }
                    break;
            }
        }

        // Text, nested shapes and foreign data are appended after all cells and sections, whatever
        // their position in the source.
        foreach (XElement teil in anhang)
            ziel.Add(teil);

        return ziel;
    }

    /// <summary>
    ///     Uebersetzt einen <c>&lt;Geom&gt;</c>-Abschnitt in einen Geometrieabschnitt. Kinder mit
    ///     Unterelementen oder IX-Kennung werden Zeilen ihrer Art, die uebrigen Zellen des Abschnitts.
    /// </summary>
    private static XElement UebersetzeGeometrie(XElement geom)
    {
        XElement ziel = new(VisioPaketBauer.M + "Section", new XAttribute("N", "Geometry"));
        KopiereAttribut(geom, "IX", ziel);
        KopiereAttribut(geom, "Del", ziel);

        foreach (XElement kind in geom.Elements())
        {
            // A child with its own elements or an IX attribute becomes a row typed by its element
            // name. Anything else becomes a cell of the section itself.
            if (kind.HasElements || kind.Attribute("IX") is not null)
                ziel.Add(UebersetzeZeile(kind, kind.Name.LocalName, null));
            else
                ziel.Add(Zelle(kind, null));
        }

        return ziel;
    }

    /// <summary>Uebersetzt eine Geometriezeile oder Abschnittszeile mit ihren Zellen.</summary>
    private static XElement UebersetzeZeile(XElement quelle, string typ, Kontext k)
    {
        XElement ziel = new(VisioPaketBauer.M + "Row");
        if (typ is not null)
            ziel.Add(new XAttribute("T", typ));

        KopiereAttribut(quelle, "IX", ziel);
        KopiereAttribut(quelle, "Del", ziel);

        // In einer Zeile ist der Name ein eigenes Attribut.
        string zeilenName = (string)quelle.Attribute("NameU") ?? (string)quelle.Attribute("Name");
        if (!string.IsNullOrEmpty(zeilenName))
            ziel.Add(new XAttribute("N", zeilenName));

        foreach (XElement kind in quelle.Elements())
        {
            // Only leaf children become cells; nested elements are dropped.
            if (!kind.HasElements)
                ziel.Add(Zelle(kind, k));
        }

        return ziel;
    }

    /// <summary>Liest die eingebetteten Bilddaten eines VDX-<c>&lt;ForeignData&gt;</c>-Objekts und reiht sie als Medium ein.</summary>
    private static XElement UebersetzeFremddaten(XElement quelle, Kontext k)
    {
        string data = quelle.Value;
        // Value joins the text of all descendants, and the limit counts every character, including
        // line breaks. 94,371,840 Base64 characters decode to at most 70,778,880 bytes.
        if (data.Length > Base64Deckel)
        {
            k.Bericht.Add(VsdxFindingSeverity.Warning, "VDX_FREMDDATEN_UNLESBAR", "Die Bilddaten eines Fremdobjekts einer .vdx sind zu gross; sie werden nicht gelesen.");
            return null;
        }

        byte[] bilddaten;
        try
        {
            bilddaten = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            k.Bericht.Add(VsdxFindingSeverity.Warning, "VDX_FREMDDATEN_UNLESBAR", "Die Bilddaten eines Fremdobjekts einer .vdx sind kein gueltiges Base64; das Bild wird nicht gelesen.");
            return null;
        }

        // An empty payload decodes to zero bytes without an exception and is rejected here.
        if (bilddaten.Length == 0)
        {
            k.Bericht.Add(VsdxFindingSeverity.Warning, "VDX_FREMDDATEN_UNLESBAR", "Ein Fremdobjekt einer .vdx traegt leere Bilddaten.");
            return null;
        }

        // The increment is a prefix, so the first picture is rIdVdxBild1 with file name vdxbild1
        // plus the extension derived from the data. The counter is never reset, so a later page
        // can start at rIdVdxBild3.
        string bildId = "rIdVdxBild" + ++k.BildZaehler;
        k.Medien.Add(new($"{bildId}", "vdxbild" + k.BildZaehler + VsdxBildformat.Endung(bilddaten), bilddaten));

        return new XElement(VisioPaketBauer.M + "ForeignData",
            KopiereAttribute(quelle),
            new XElement(VisioPaketBauer.M + "Rel", new XAttribute(VisioPaketBauer.R + "id", bildId)));
    }

    /// <summary>
    ///     Uebersetzt eine VDX-Zelle zur Paket-Zelle; eine Font-Zelle wird dabei ueber
    ///     <c>&lt;FaceNames&gt;</c> auf den Schriftnamen abgebildet. Ist die Kennung unbekannt,
    ///     entfaellt der Wert mit einem Hinweis.
    /// </summary>
    private static XElement Zelle(XElement quelle, Kontext k)
    {
        string name = quelle.Name.LocalName;
        XElement ziel = new(VisioPaketBauer.M + "Cell", new XAttribute("N", name));
        // The value is trimmed, and an empty value gives a cell without V.
        string wert = quelle.Value.Trim();

        // The lookup needs a context and a non-empty value. An unknown ID clears V but keeps U, F
        // and Del.
        if (name == "Font" && k is not null && wert.Length > 0)
        {
            if (k.Schriften.TryGetValue(wert, out string name2))
            {
                wert = name2;
            }
            else
            {
                k.Bericht.Add(VsdxFindingSeverity.Warning, "VDX_SCHRIFT_UNBEKANNT",
                    "Die Schrift-Kennung '" + wert + "' steht nicht in <FaceNames>; die Schrift wird nicht gesetzt.");
                wert = string.Empty;
            }
        }

        if (wert.Length > 0)
            ziel.Add(new XAttribute("V", wert));

        // The VDX Unit attribute becomes U.
        XAttribute groesse = quelle.Attribute("Unit");
        if (groesse is not null)
            ziel.Add(new XAttribute("U", groesse.Value));

        KopiereAttribut(quelle, "F", ziel);
        KopiereAttribut(quelle, "Del", ziel);
        return ziel;
    }

    /// <summary>Kopiert einen VDX-Textblock samt Text und Unterelementen in die Paketnamen.</summary>
    private static XElement KopiereText(XElement quelle)
    {
        // Nested elements keep their local name but move into the package namespace. Only text and
        // element nodes are carried over, and CDATA matches XText, so it is written as plain text.
        XElement ziel = new(VisioPaketBauer.M + quelle.Name.LocalName, KopiereAttribute(quelle));
        foreach (XNode knoten in quelle.Nodes())
        {
            switch (knoten)
            {
                case XText text:
                    ziel.Add(new XText(text.Value));
                    break;
                case XElement el:
                    ziel.Add(KopiereText(el));
                    break;
            }
        }
        return ziel;
    }

    /// <summary>Die Attribute eines VDX-Elements ohne Namensraum, als unprefixierte Kopien.</summary>
    private static IEnumerable<XAttribute> KopiereAttribute(XElement quelle) =>
        quelle.Attributes()
            .Where(Att => !Att.IsNamespaceDeclaration && Att.Name.Namespace == XNamespace.None)
            .Select(att => new XAttribute(att.Name.LocalName, att.Value))
            .ToList();

    /// <summary>Uebernimmt ein Attribut der Quelle, falls vorhanden.</summary>
    private static void KopiereAttribut(XElement quelle, string name, XElement ziel)
    {
        XAttribute wert = quelle.Attribute(name);
        // SetAttributeValue overwrites an attribute of the same name already on the target.
        if (wert is not null)
            ziel.SetAttributeValue(name, wert.Value);
    }

    /// <summary>Das erste Kind mit dem lokalen Namen oder <see langword="null" />.</summary>
    private static XElement Kind(XElement eltern, string name) =>
        eltern?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>Alle Kinder mit dem lokalen Namen in der Quellreihenfolge; leer, wenn das Elternelement fehlt.</summary>
    private static IEnumerable<XElement> Kinder(XElement eltern, string name) =>
        eltern?.Elements().Where(e => e.Name.LocalName == name) ?? Array.Empty<XElement>();

    /// <summary>
    ///     Die VDX-Kinder, die nicht als Abschnitt uebersetzt werden: <c>Text</c>, <c>Shapes</c> und
    ///     <c>ForeignData</c> haben eigene Stellen, die uebrigen entfallen.
    /// </summary>
    private static readonly HashSet<string> Uebergangen = new(System.StringComparer.Ordinal)
    {
        "Data1", "Data2", "Data3", "ForeignData", "Connects", "Text", "Shapes", "PageSheet"
    };

    /// <summary>
    /// Schriften and Bericht are fixed for the whole file, while Medien and BildZaehler change
    /// during translation.
    /// </summary>
    private sealed record Kontext(Dictionary<string, string> Schriften, VsdxReadReport Bericht)
    {
        /// <summary>Die vom <see cref="VisioPaketBauer"/> einzureihenden Medien des aktuellen Masters oder der aktuellen Seite.</summary>
        public List<VisioPaketBauer.Medium> Medien { get; } = new();

        /// <summary>Die Zaehlung der vergebenen Fremdobjektkennungen <c>rIdVdxBild…</c>.</summary>
        public int BildZaehler { get; set; }
    }
}

/*
 * Turns a drawing model into the bytes of a .vsdx package. Every XML part is built as a string,
 * and each string becomes one zip entry in a MemoryStream. Page contents are written from the
 * pages as given, so groups keep their nesting. Master shapes and font names are collected from a
 * copy of the pages in which groups are flattened into their leaf shapes. For each page, a
 * Schreibkontext numbers the shapes depth-first, records shape names and connection points, and
 * gathers glue records while shapes are written; the Connects element is built from those records
 * afterwards. SchreibeBilder rebuilds the same numbering so that image relationship IDs and file
 * names match the shapes. Lengths arrive in points and are written in inches by Zoll, and colour
 * channels in 0..1 become #rrggbb.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Schreibt ein <see cref="VsdxDrawing"/> als .vsdx (Open Packaging mit XML-Teilen; MS-VSDX).
/// Farben sind RGB-Zellen (#rrggbb).
/// </summary>
public static partial class VsdxWriter
{
    private const string BildBeziehung = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
    private const string Main = "http://schemas.microsoft.com/office/visio/2012/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// XML declaration put in front of most generated parts; a few builders repeat the same text
    /// literally instead.
    /// </summary>
    private const string Kopf = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
    /// <summary>
    /// Unicode line separator: TextInhalt turns line breaks inside a run into this character, so
    /// that a real '\n' is only ever written at the end of a paragraph.
    /// </summary>
    private const char WeicherUmbruch = '\u2028';

    /// <summary>Schreibt das Zeichnungsmodell in ein neues .vsdx. Eine leere Zeichnung ergibt eine leere Seite.</summary>
    public static byte[] Write(VsdxDrawing drawing)
    {
        // A null drawing fails here, before any stream or archive exists.
        ArgumentNullException.ThrowIfNull(drawing);
        // With no pages, a single blank page of 612 x 792 pt is used, which Zoll writes as 8.5 x
        // 11 inches. This way the package always contains page1.xml and a page list with one
        // entry.
        var blaetter = drawing.Pages.Count > 0 ? drawing.Pages : new[] { new VsdxDrawPage(612d, 792d, Array.Empty<VsdxDrawShape>(), "Seite-1") };
        // The flattened copy feeds only Formvorlagen and Schriften, so masters and fonts of shapes
        // nested in groups are found. Shapes themselves are written from the unflattened pages.
        var flach = FlacheSeiten(blaetter);
        // The stream is disposed in finally. The archive is opened with leaveOpen true, so the
        // stream is still readable after the archive is disposed.
        MemoryStream speicher = new();
        try
        {
            // The using block must close before ToArray, because disposing a ZipArchive in Create
            // mode is what writes the central directory; bytes taken earlier would not form a
            // readable zip.
            using (ZipArchive paket = new(speicher, ZipArchiveMode.Create, true))
            {
                // Masters are determined before any part is written, because the content types,
                // document relationships and master parts all depend on their count.
                var vorlagen = Formvorlagen(flach);
                // The Override entries depend on the page and master counts and must name exactly
                // the part paths written below, page{n}.xml and master{n}.xml counted from 1.
                Schreiben(paket, "[Content_Types].xml", Inhaltstypen(blaetter.Count, vorlagen.Count));
                Schreiben(paket, "_rels/.rels", Paketbeziehungen());
                // The document part receives the deduplicated font list and the Reviewer section;
                // the Reviewer section is empty when no comment has an author.
                Schreiben(paket, "visio/document.xml", Dokument(Schriften(flach), PrueferAbschnitt(blaetter)));
                Schreiben(paket, "visio/_rels/document.xml.rels", Dokumentbeziehungen(vorlagen.Count));
                // Master parts exist only when at least one master was found; Dokumentbeziehungen
                // adds its rId3 under the same condition.
                if (vorlagen.Count > 0)
                {
                    Schreiben(paket, "visio/masters/masters.xml", Vorlagenliste(vorlagen));
                    Schreiben(paket, "visio/masters/_rels/masters.xml.rels", Vorlagenbeziehungen(vorlagen.Count));
                    // Masters are numbered from 1 in list order, which is the same number
                    // Vorlagenkennung writes into a shape's Master attribute.
                    for (var v = 0; v < vorlagen.Count; v++)
                        Schreiben(paket, $"visio/masters/master{v + 1}.xml", Vorlageninhalt(vorlagen[v].Form));
                }

                // pages.xml points each Page at rId{i+1}, and Seitenbeziehungen maps the same
                // rId{i+1} to page{i+1}.xml, so both must be built from the same page list.
                Schreiben(paket, "visio/pages/pages.xml", Seitenliste(blaetter));
                Schreiben(paket, "visio/pages/_rels/pages.xml.rels", Seitenbeziehungen(blaetter.Count));
                Schreiben(paket, "visio/windows.xml", Fenster(drawing.View));
                Schreiben(paket, "docProps/core.xml", Kerneigenschaften());
                Schreiben(paket, "docProps/app.xml", Anwendungseigenschaften());
                // Each page writes its content part first and then its images. SchreibeBilder adds
                // the page's relationship part only when the page has at least one image.
                for (var i = 0; i < blaetter.Count; i++)
                {
                    Schreiben(paket, $"visio/pages/page{i + 1}.xml", Seiteninhalt(blaetter[i], vorlagen));
                    SchreibeBilder(paket, i + 1, blaetter[i]);
                }
            }

            // ToArray copies the finished bytes before finally disposes the stream.
            return speicher.ToArray();
        }
        finally
        {
            speicher.Dispose();
        }
    }

    // --- Paketteile ---

    private static string Inhaltstypen(int seitenzahl, int vorlagenzahl)
    {
        // Lists package part content types. Defaults cover files by extension (rels, xml and the
        // image formats); Overrides name individual parts.
        StringBuilder bauer = new();
        bauer.Append(Kopf);
        bauer.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
        bauer.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
        bauer.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
        BildInhaltstypen(bauer);
        bauer.Append("<Override PartName=\"/visio/document.xml\" ContentType=\"application/vnd.ms-visio.drawing.main+xml\"/>");
        bauer.Append("<Override PartName=\"/visio/pages/pages.xml\" ContentType=\"application/vnd.ms-visio.pages+xml\"/>");
        // One Override per page, page1.xml up to page{seitenzahl}.xml, matching the entries
        // written by Write.
        for (var i = 1; i <= seitenzahl; i++)
            bauer.Append($"<Override PartName=\"/visio/pages/page{i}.xml\" ContentType=\"application/vnd.ms-visio.page+xml\"/>");
        if (vorlagenzahl > 0)
        {
            bauer.Append("<Override PartName=\"/visio/masters/masters.xml\" ContentType=\"application/vnd.ms-visio.masters+xml\"/>");
            for (var i = 1; i <= vorlagenzahl; i++)
                bauer.Append($"<Override PartName=\"/visio/masters/master{i}.xml\" ContentType=\"application/vnd.ms-visio.master+xml\"/>");
        }

        bauer.Append("<Override PartName=\"/visio/windows.xml\" ContentType=\"application/vnd.ms-visio.windows+xml\"/>");
        bauer.Append("<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/>");
        bauer.Append("<Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/>");
        bauer.Append("</Types>");
        return bauer.ToString();
    }

    /// <summary>
    /// Image media are typed by extension; only png, jpeg and emf are declared. BildDatei appends
    /// the image's Extension string unchanged.
    /// </summary>
    private static void BildInhaltstypen(StringBuilder bauer) =>
        bauer.Append("<Default Extension=\"png\" ContentType=\"image/png\"/>")
            .Append("<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>")
            .Append("<Default Extension=\"emf\" ContentType=\"image/x-emf\"/>");

    /// <summary>
    /// Package root relationships: the Visio document part and the two property parts, with fixed
    /// IDs rId1 to rId3.
    /// </summary>
    private static string Paketbeziehungen() =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        "<Relationship Id=\"rId1\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/document\" Target=\"visio/document.xml\"/>" +
        "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/>" +
        "<Relationship Id=\"rId3\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/extended-properties\" Target=\"docProps/app.xml\"/>" +
        "</Relationships>";

    private static string Kerneigenschaften() =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
        "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Zeichnung</dc:title></cp:coreProperties>";

    private static string Anwendungseigenschaften() =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">" +
        "<Application>Wellavik.PDFTools</Application></Properties>";

    /// <summary>
    /// With no view settings, an empty Window element is written. Otherwise each flag uses !=
    /// false, so any value other than false, including null for a nullable flag, is written as 1.
    /// </summary>
    private static string Fenster(VsdxWindowView? view)
    {
        var fenster = view is null
            ? "<Window ID='0' WindowType='Drawing' ContainerType='Page' Page='0' ViewScale='1'/>"
            : "<Window ID='0' WindowType='Drawing' ContainerType='Page' Page='0' ViewScale='1'>" +
              $"<ShowGrid>{(view.ShowGrid != false ? 1 : 0)}</ShowGrid>" +
              $"<ShowGuides>{(view.ShowGuides != false ? 1 : 0)}</ShowGuides>" +
              $"<ShowConnectionPoints>{(view.ShowConnectionPoints != false ? 1 : 0)}</ShowConnectionPoints>" +
              $"<ShowPageBreaks>{(view.ShowPageBreaks != false ? 1 : 0)}</ShowPageBreaks>" +
              "</Window>";
        return Kopf +
               "<Windows xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
               "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xml:space=\"preserve\">" +
               fenster + "</Windows>";
    }

    /// <summary>
    /// Adds a new zip entry at the given path and writes the string as UTF-8. Encoding.GetBytes
    /// emits no byte-order mark.
    /// </summary>
    private static void Schreiben(ZipArchive archiv, string pfad, string inhalt)
    {
        using Stream strom = archiv.CreateEntry(pfad, CompressionLevel.Optimal).Open();
        var daten = Encoding.UTF8.GetBytes(inhalt);
        strom.Write(daten, 0, daten.Length);
    }

    // --- Zeichnung ---

    private static string Dokument(IReadOnlyList<string> schriften, string pruefer) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<VisioDocument xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
        "xml:space=\"preserve\">" +
        "<DocumentSettings TopPage='0' DefaultTextStyle='0' DefaultLineStyle='0' DefaultFillStyle='0'>" +
        "<GlueSettings>9</GlueSettings>" +
        "<SnapSettings>65847</SnapSettings>" +
        "<ProtectStyles>0</ProtectStyles>" +
        "<ProtectShapes>0</ProtectShapes>" +
        "<ProtectMasters>0</ProtectMasters>" +
        "<ProtectBkgnds>0</ProtectBkgnds>" +
        "</DocumentSettings>" +
        // Calibri ist die Schrift der Formzellen; alle im Text vorkommenden Schriften werden vorab deklariert.
        "<FaceNames><FaceName NameU='Calibri'/>" +
        string.Concat(schriften.Where(n => !n.Equals("Calibri", StringComparison.OrdinalIgnoreCase))
            .Select(n => $"<FaceName NameU='{AttributMaskieren(n)}'/>")) +
        "</FaceNames>" +
        "<StyleSheets><StyleSheet ID='0' NameU='No Style' Name='No Style'>" +
        "<Cell N='LineWeight' V='0.01'/><Cell N='LineColor' V='#000000'/><Cell N='LinePattern' V='1'/>" +
        "<Cell N='FillForegnd' V='#ffffff'/><Cell N='FillPattern' V='1'/>" +
        "<Cell N='Font' V='Calibri'/><Cell N='Size' V='0.1666'/><Cell N='Color' V='#000000'/>" +
        "</StyleSheet></StyleSheets>" +
        pruefer +
        "</VisioDocument>";

    /// <summary>Prüfer-Tabelle (VisioDocument &gt; Reviewer&gt;) — bei Anmerkungen.</summary>
    private static string PrueferAbschnitt(IReadOnlyList<VsdxDrawPage> seiten)
    {
        // The reviewer rows are numbered 1..n in the order the authors first appear.
        // KommentarAbschnitt recomputes the same list, so a comment's ReviewerID equals the
        // author's position plus one.
        var pruefer = Verfasserliste(seiten);
        // An empty string here lets Dokument append nothing when no comment carries an author.
        if (pruefer.Count == 0) return string.Empty;
        StringBuilder bauer = new("<Section N='Reviewer'>");
        for (var i = 0; i < pruefer.Count; i++)
        {
            var kennung = (i + 1).ToString(CultureInfo.InvariantCulture);
            bauer.Append($"<Row IX='{kennung}'>").Append($"<Cell N='ReviewerID' V='{kennung}'/>")
                .Append($"<Cell N='Name' V='{AttributMaskieren(pruefer[i])}'/>").Append("</Row>");
        }

        return bauer.Append("</Section>").ToString();
    }

    /// <summary>
    /// Document relationships: rId1 is always the page list and rId2 the windows part; rId3 for the
    /// masters list is added only when there are masters.
    /// </summary>
    private static string Dokumentbeziehungen(int vorlagenzahl) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        "<Relationship Id=\"rId1\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/pages\" Target=\"pages/pages.xml\"/>" +
        // rId2 immer; rId3 nur mit Formvorlagen.
        "<Relationship Id=\"rId2\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/windows\" Target=\"windows.xml\"/>" +
        (vorlagenzahl > 0 ? "<Relationship Id=\"rId3\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/masters\" Target=\"masters/masters.xml\"/>" : string.Empty) +
        "</Relationships>";

    /// <summary>
    /// One relationship per page, rId{i} pointing to page{i}.xml for i from 1. These are the IDs
    /// referenced by the Rel element of each Page in Seitenliste.
    /// </summary>
    private static string Seitenbeziehungen(int seitenzahl)
    {
        StringBuilder bauer = new(Kopf);
        bauer.Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (var i = 1; i <= seitenzahl; i++)
            bauer.Append($"<Relationship Id=\"rId{i}\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/page\" Target=\"page{i}.xml\"/>");
        return bauer.Append("</Relationships>").ToString();
    }

    /// <summary>
    /// Builds pages.xml. Each Page carries a zero-based ID, its size cells in inches, a layer
    /// section, a comment section and a Rel to its content part.
    /// </summary>
    private static string Seitenliste(IReadOnlyList<VsdxDrawPage> seiten)
    {
        StringBuilder bauer = new();
        bauer.Append(Kopf).Append(
            "<Pages xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xml:space=\"preserve\">");
        for (var i = 0; i < seiten.Count; i++)
        {
            VsdxDrawPage seite = seiten[i];
            // A blank or whitespace-only page name falls back to Seite-{position}; for example,
            // the third page becomes Seite-3.
            var name = AttributMaskieren(string.IsNullOrWhiteSpace(seite.Name) ? $"Seite-{i + 1}" : seite.Name);
            // The view centre is half the page size. For a 612 x 792 pt page, ViewCenterX is 4.25
            // and ViewCenterY is 5.5.
            bauer.Append($"<Page ID='{i}' NameU='{name}' Name='{name}' ViewScale='1'")
                .Append($" ViewCenterX='{Zoll(seite.WidthPt / 2d)}' ViewCenterY='{Zoll(seite.HeightPt / 2d)}'>")
                .Append("<PageSheet LineStyle='0' FillStyle='0' TextStyle='0'>")
                .Append($"<Cell N='PageWidth' V='{Zoll(seite.WidthPt)}'/>")
                .Append($"<Cell N='PageHeight' V='{Zoll(seite.HeightPt)}'/>")
                .Append("<Cell N='PageScale' V='1'/><Cell N='DrawingScale' V='1'/>")
                .Append("<Cell N='DrawingSizeType' V='3'/><Cell N='DrawingScaleType' V='0'/>")
                .Append(EbenenAbschnitt(seite))
                .Append(KommentarAbschnitt(seite, seiten))
                .Append("</PageSheet>").Append($"<Rel r:id='rId{i + 1}'/></Page>");
        }

        return bauer.Append("</Pages>").ToString();
    }

    /// <summary>
    /// Builds one page part. Each top-level shape is written recursively, followed by the Connects
    /// section built from glue gathered during that pass.
    /// </summary>
    private static string Seiteninhalt(VsdxDrawPage seite, IReadOnlyList<(string Name, VsdxDrawShape Form)> vorlagen)
    {
        StringBuilder bauer = new();
        bauer.Append(Kopf).Append(
            "<PageContents xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xml:space=\"preserve\"><Shapes>");
        // The context numbers every shape of the page, group children included, before any shape
        // is written. This lets a connector refer to a target that appears later in the list.
        Schreibkontext kontext = new(seite.Shapes)
        {
            Ebenen = EbenenIndex(seite),
            Vorlagen = vorlagen
        };
        // Top-level shapes have no parent, so Lage writes plain page coordinates for them.
        foreach (VsdxDrawShape form in seite.Shapes)
            Form(bauer, form, kontext, null);
        bauer.Append("</Shapes>");
        // Must run after all shapes, since Verbinder fills kontext.Klebungen while the shapes are
        // being written.
        Verbindungen(bauer, kontext);
        return bauer.Append("</PageContents>").ToString();
    }

    // --- Formen ---

    /// <summary>Schreibt eine Form: Gruppe, Bild, Verbinder oder Geometrie mit Text.</summary>
    private static void Form(StringBuilder bauer, VsdxDrawShape form, Schreibkontext kontext, Eltern? eltern)
    {
        // Looks up the ID assigned in the context's constructor. Shapes skipped below keep their
        // ID, so the written IDs can have gaps.
        var id = kontext.Kennung(form);
        // Groups are written by Gruppe, which takes its bounding box from all descendant points
        // instead of from the group's own Points.
        if (form.Kind == VsdxShapeKind.Group)
        {
            Gruppe(bauer, form, kontext, eltern);
            return;
        }

        // A non-group shape with no points produces no output at all, images included.
        if (form.Points.Count == 0) return;
        if (form.Kind == VsdxShapeKind.Image)
        {
            BildForm(bauer, form, id, eltern);
            return;
        }

        // A polyline with at least one glued end is written completely by Verbinder. When it
        // returns false nothing has been appended, and the shape falls through to the plain
        // geometry below.
        if (Verbinder(bauer, form, id, kontext, eltern)) return;

        // Computes the axis-aligned bounding box of Points. For (10,20), (50,5) and (30,40) this
        // gives x0=10, y0=5, x1=50, y1=40, so breite is 40 and hoehe is 35.
        var x0 = form.Points[0].X;
        var y0 = form.Points[0].Y;
        var x1 = x0;
        var y1 = y0;
        foreach (VsdxDrawPoint p in form.Points)
        {
            x0 = Math.Min(x0, p.X);
            y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X);
            y1 = Math.Max(y1, p.Y);
        }

        var breite = x1 - x0;
        var hoehe = y1 - y0;
        // A colour counts only with at least three components, since Hex reads indices 0 to 2.
        var fuellt = form.Fill is { Length: >= 3 };
        var umrandet = form.Stroke is { Length: >= 3 };
        // Only shapes written on this path get a Master attribute; groups, images and connectors
        // are written without one.
        bauer.Append($"<Shape ID='{id}'{NamensAttribut(form)}{VorlagenAttribut(form, kontext)} Type='Shape' LineStyle='0' FillStyle='0' TextStyle='0'>");
        Lage(bauer, x0, y0, breite, hoehe, eltern, form.GroupResize);
        Zugehoerigkeit(bauer, form, kontext);
        bauer.Append($"<Cell N='Angle' V='{Winkel(form)}'/><Cell N='FlipX' V='0'/><Cell N='FlipY' V='0'/>");
        if (fuellt)
            bauer.Append($"<Cell N='FillForegnd' V='{Hex(form.Fill!)}'/><Cell N='FillPattern' V='{Fuellmuster(form)}'/>");
        else
            bauer.Append("<Cell N='FillPattern' V='0'/>");

        if (umrandet)
        {
            // A line pattern outside 1..23 is replaced by 1.
            var muster = form.LinePattern is >= 1 and <= 23 ? form.LinePattern : 1;
            bauer.Append($"<Cell N='LineColor' V='{Hex(form.Stroke!)}'/><Cell N='LinePattern' V='{muster}'/>")
                .Append($"<Cell N='LineWeight' V='{Zoll(Math.Max(0d, form.LineWidth))}'/>");
            // Arrowheads are written only for values 1..45; the size is clamped to 0..6.
            if (form.BeginArrow is > 0 and <= 45)
                bauer.Append($"<Cell N='BeginArrow' V='{form.BeginArrow}'/><Cell N='BeginArrowSize' V='{Math.Clamp(form.BeginArrowSize, 0, 6)}'/>");
            if (form.EndArrow is > 0 and <= 45)
                bauer.Append($"<Cell N='EndArrow' V='{form.EndArrow}'/><Cell N='EndArrowSize' V='{Math.Clamp(form.EndArrowSize, 0, 6)}'/>");
        }
        else
        {
            bauer.Append("<Cell N='LinePattern' V='0'/>");
        }

        // Style, effect and data cells follow the base cells, and TextFormate must run before
        // TextInhalt because it produces the row index lists TextInhalt needs.
        StilZellen(bauer, form, fuellt, umrandet);
        EffektZellen(bauer, form, fuellt);
        DatenAbschnitte(bauer, form, x0, y0, breite, hoehe);
        List<int>? zeichenZeilen = null;
        List<int>? absatzZeilen = null;
        // Formatted text writes margins and Character/Paragraph sections. A pure Text shape then
        // gets no geometry section, while any other kind still draws its outline.
        if (form.TextFormat is { Paragraphs.Count: > 0 } format)
        {
            // zeichenZeilen maps each run, in order across all paragraphs, to its Character row;
            // absatzZeilen maps each paragraph to its Paragraph row.
            TextFormate(bauer, format, out zeichenZeilen, out absatzZeilen);
            if (form.Kind != VsdxShapeKind.Text)
                Geometrien(bauer, form, breite, hoehe, x0, y0, fuellt, umrandet);
        }
        else if (form.Kind == VsdxShapeKind.Text)
        {
            // Unformatted Text shape: zero margins, VerticalAlign 2, and one Character row in
            // black Calibri at FontSize, with at least 0.01 pt. The paragraph is left-aligned and
            // there is no geometry section.
            bauer.Append("<Cell N='VerticalAlign' V='2'/>")
                .Append("<Cell N='LeftMargin' V='0'/><Cell N='RightMargin' V='0'/>")
                .Append("<Cell N='TopMargin' V='0'/><Cell N='BottomMargin' V='0'/>")
                .Append("<Section N='Character'><Row IX='0'>")
                .Append($"<Cell N='Size' V='{Zoll(Math.Max(0.01, form.FontSize))}'/>")
                .Append("<Cell N='Font' V='Calibri'/><Cell N='Color' V='#000000'/>")
                .Append("</Row></Section>")
                .Append("<Section N='Paragraph'><Row IX='0'><Cell N='HorzAlign' V='0'/></Row></Section>");
        }
        else
        {
            Geometrien(bauer, form, breite, hoehe, x0, y0, fuellt, umrandet);
        }

        StilAbschnitte(bauer, form, fuellt);
        // The out lists are non-null exactly when TextFormate ran above. In that case the runs are
        // written with their row markers; otherwise the plain Text string is escaped and written
        // as is.
        if (form.TextFormat is { Paragraphs.Count: > 0 } text && zeichenZeilen is not null && absatzZeilen is not null)
            TextInhalt(bauer, form, text, zeichenZeilen, absatzZeilen);
        else if (!string.IsNullOrEmpty(form.Text))
            bauer.Append($"<Text>{Maskieren(form.Text)}</Text>");
        bauer.Append("</Shape>");
    }

    /// <summary>
    /// Non-compound shapes get one Geometry section with IX 0. A compound path gets one section per
    /// usable contour, numbered consecutively.
    /// </summary>
    private static void Geometrien(StringBuilder bauer, VsdxDrawShape form, double breite, double hoehe, double x0, double y0, bool fuellt, bool umrandet)
    {
        if (form.Kind != VsdxShapeKind.CompoundPath)
        {
            Geometrie(bauer, form, breite, hoehe, x0, y0, fuellt, umrandet, 0);
            return;
        }

        var ix = 0;
        // Without Contours, Points serves as the single contour. A contour with fewer than two
        // points is skipped and takes no index. Each contour is written as a closed polygon in the
        // same local frame x0/y0.
        foreach (IReadOnlyList<VsdxDrawPoint> kontur in form.Contours ?? [form.Points])
            if (kontur.Count >= 2)
                Geometrie(bauer, form with { Kind = VsdxShapeKind.Polygon, Points = kontur, Contours = null }, breite, hoehe, x0, y0, fuellt, umrandet, ix++);
    }

    /// <summary>
    /// Writes one Geometry section with local coordinates relative to x0/y0. Rows are numbered from
    /// 1, and the NoFill and NoLine flags follow the presence of fill and stroke colours.
    /// </summary>
    private static void Geometrie(StringBuilder bauer, VsdxDrawShape form, double breite, double hoehe, double x0, double y0, bool fuellt, bool umrandet, int ix = 0)
    {
        bauer.Append($"<Section N='Geometry' IX='{ix}'>")
            .Append($"<Cell N='NoFill' V='{(fuellt ? "0" : "1")}'/>")
            .Append($"<Cell N='NoLine' V='{(umrandet ? "0" : "1")}'/>")
            .Append("<Cell N='NoShow' V='0'/><Cell N='NoSnap' V='0'/>");
        // Centre (w/2, h/2), then the ends of the two axes (w, h/2) and (w/2, h). For w=144 and
        // h=72 the cells are X=1, Y=0.5, A=2, B=0.5, C=1 and D=1.
        if (form.Kind == VsdxShapeKind.Ellipse)
        {
            bauer.Append("<Row T='Ellipse' IX='1'>")
                .Append($"<Cell N='X' V='{Zoll(breite / 2d)}'/><Cell N='Y' V='{Zoll(hoehe / 2d)}'/>")
                .Append($"<Cell N='A' V='{Zoll(breite)}'/><Cell N='B' V='{Zoll(hoehe / 2d)}'/>")
                .Append($"<Cell N='C' V='{Zoll(breite / 2d)}'/><Cell N='D' V='{Zoll(hoehe)}'/>")
                .Append("</Row>");
        }
        else if (form.Kind == VsdxShapeKind.Path && form.Path is { Count: > 0 } pfad)
        {
            PfadZeilen(bauer, pfad, x0, y0);
        }
        else
        {
            // A rectangle uses the four corners of its bounding box whatever the order of its
            // points. Other kinds use their own points shifted so that the box starts at (0,0).
            VsdxDrawPoint[] punkte = form.Kind == VsdxShapeKind.Rectangle
                ? new[] { new VsdxDrawPoint(0d, 0d), new VsdxDrawPoint(breite, 0d), new VsdxDrawPoint(breite, hoehe), new VsdxDrawPoint(0d, hoehe) }
                : form.Points.Select(p => new VsdxDrawPoint(p.X - x0, p.Y - y0)).ToArray();
            var geschlossen = form.Kind is VsdxShapeKind.Rectangle or VsdxShapeKind.Polygon;
            var zeile = 1;
            for (var i = 0; i < punkte.Length; i++)
            {
                var art = i == 0 ? "MoveTo" : "LineTo";
                bauer.Append($"<Row T='{art}' IX='{zeile++}'>")
                    .Append($"<Cell N='X' V='{Zoll(punkte[i].X)}'/><Cell N='Y' V='{Zoll(punkte[i].Y)}'/>")
                    .Append("</Row>");
            }

            // The extra LineTo back to the first point is written only for closed kinds with more
            // than two points, so a two-point polygon stays an open segment.
            if (geschlossen && punkte.Length > 2)
                bauer.Append($"<Row T='LineTo' IX='{zeile}'>")
                    .Append($"<Cell N='X' V='{Zoll(punkte[0].X)}'/><Cell N='Y' V='{Zoll(punkte[0].Y)}'/>")
                    .Append("</Row>");
        }

        bauer.Append("</Section>");
    }

    /// <summary>
    /// Converts path segments into rows relative to x0/y0. The row index advances only when a row
    /// is actually written.
    /// </summary>
    private static void PfadZeilen(StringBuilder bauer, IReadOnlyList<ShapePathSegment> pfad, double x0, double y0)
    {
        var zeile = 1;
        (double X, double Y)? start = null;
        foreach (ShapePathSegment segment in pfad)
        {
            // Segments with non-finite coordinates are dropped entirely.
            if (!segment.IsFinite) continue;
            switch (segment.Operation)
            {
                // MoveTo remembers its point as the start of the current subpath. Until a MoveTo
                // has been seen, LineTo, CurveTo and Close are ignored.
                case ShapePathOperation.MoveTo:
                    start = (segment.X, segment.Y);
                    Punktzeile(bauer, "MoveTo", zeile++, segment.X - x0, segment.Y - y0);
                    break;
                case ShapePathOperation.LineTo when start.HasValue:
                    Punktzeile(bauer, "LineTo", zeile++, segment.X - x0, segment.Y - y0);
                    break;
                // CubBezTo carries the end point in X/Y and the two control points in A/B and C/D,
                // all shifted to the local frame.
                case ShapePathOperation.CurveTo when start.HasValue:
                    bauer.Append($"<Row T='CubBezTo' IX='{zeile++}'>")
                        .Append($"<Cell N='X' V='{Zoll(segment.X - x0)}'/><Cell N='Y' V='{Zoll(segment.Y - y0)}'/>")
                        .Append($"<Cell N='A' V='{Zoll(segment.C1X - x0)}'/><Cell N='B' V='{Zoll(segment.C1Y - y0)}'/>")
                        .Append($"<Cell N='C' V='{Zoll(segment.C2X - x0)}'/><Cell N='D' V='{Zoll(segment.C2Y - y0)}'/>")
                        .Append("</Row>");
                    break;
                // Close becomes a line back to the most recent MoveTo point, not to the first
                // point of the whole path.
                case ShapePathOperation.Close when start is { } anfang:
                    Punktzeile(bauer, "LineTo", zeile++, anfang.X - x0, anfang.Y - y0);
                    break;
            }
        }
    }

    private static void Punktzeile(StringBuilder bauer, string art, int zeile, double x, double y) =>
        bauer.Append($"<Row T='{art}' IX='{zeile}'>")
            .Append($"<Cell N='X' V='{Zoll(x)}'/><Cell N='Y' V='{Zoll(y)}'/>")
            .Append("</Row>");

    /// <summary>Formen mit Bild als ForeignData-Shape.</summary>
    private static void BildForm(StringBuilder bauer, VsdxDrawShape form, int id, Eltern? eltern)
    {
        // Needs an image and two corner points; otherwise nothing is written, although the shape's
        // ID stays reserved.
        VsdxDrawImage? bild = form.Image;
        if (bild is null || form.Points.Count < 2) return;
        // The first two points are opposite corners in any order. For (100,50) and (20,80) the box
        // is x0=20, y0=50, 80 wide and 30 high.
        var x0 = Math.Min(form.Points[0].X, form.Points[1].X);
        var y0 = Math.Min(form.Points[0].Y, form.Points[1].Y);
        var breite = Math.Abs(form.Points[1].X - form.Points[0].X);
        var hoehe = Math.Abs(form.Points[1].Y - form.Points[0].Y);
        bauer.Append($"<Shape ID='{id}'{NamensAttribut(form)} Type='Foreign' LineStyle='0' FillStyle='0' TextStyle='0'>");
        Lage(bauer, x0, y0, breite, hoehe, eltern, form.GroupResize);
        // The geometry is a unit square in relative coordinates with neither fill nor line, so
        // only the foreign image shows inside the shape's box.
        bauer.Append($"<Cell N='Angle' V='{Winkel(form)}'/><Cell N='FlipX' V='0'/><Cell N='FlipY' V='0'/>" +
            $"<Cell N='FillPattern' V='0'/><Cell N='LinePattern' V='0'/>" +
            $"<Cell N='ImgOffsetX' V='{Zoll(bild.OffsetX)}'/><Cell N='ImgOffsetY' V='{Zoll(bild.OffsetY)}'/>" +
            $"<Cell N='ImgWidth' V='{Zoll(bild.Width)}'/><Cell N='ImgHeight' V='{Zoll(bild.Height)}'/>" +
            "<Section N='Geometry' IX='0'><Cell N='NoFill' V='1'/><Cell N='NoLine' V='1'/>" +
            "<Cell N='NoShow' V='0'/><Cell N='NoSnap' V='0'/>" +
            "<Row T='RelMoveTo' IX='1'><Cell N='X' V='0'/><Cell N='Y' V='0'/></Row>" +
            "<Row T='RelLineTo' IX='2'><Cell N='X' V='1'/><Cell N='Y' V='0'/></Row>" +
            "<Row T='RelLineTo' IX='3'><Cell N='X' V='1'/><Cell N='Y' V='1'/></Row>" +
            "<Row T='RelLineTo' IX='4'><Cell N='X' V='0'/><Cell N='Y' V='1'/></Row>" +
            "<Row T='RelLineTo' IX='5'><Cell N='X' V='0'/><Cell N='Y' V='0'/></Row>" +
            "</Section>");
        var kompression = bild.CompressionType is { Length: > 0 } kt ? $" CompressionType='{AttributMaskieren(kt)}'" : string.Empty;
        // The Rel ID must equal the one SchreibeBilder writes into the page's relationship part
        // for the same shape ID.
        bauer.Append($"<ForeignData ForeignType='{AttributMaskieren(bild.ForeignType)}'{kompression}>")
            .Append($"<Rel r:id='{BildRelId(id)}'/></ForeignData></Shape>");
    }

    /// <summary>Legt die Bilddateien der Seite unter visio/media/ ab + Seitenbeziehungsdatei.</summary>
    private static void SchreibeBilder(ZipArchive archiv, int seitenNummer, VsdxDrawPage seite)
    {
        // A fresh context over the same shapes assigns the same IDs as the one in Seiteninhalt,
        // because Vergib visits shapes in the same order. This keeps file names and rIdBild IDs in
        // step with BildForm.
        Schreibkontext kontext = new(seite.Shapes);
        StringBuilder rels = new();
        void Sammle(VsdxDrawShape form, int tiefe)
        {
            // Same depth limit of 64 as the ID assignment, so no image is collected for a shape
            // that has no ID.
            if (tiefe > 64) return;
            // The same conditions under which BildForm writes anything: Image kind, image data
            // present, and at least two points.
            if (form.Kind == VsdxShapeKind.Image && form.Image is { } bild && form.Points.Count >= 2)
            {
                var id = kontext.Kennung(form);
                // The name joins the page number and shape ID with the Extension appended
                // unchanged; page 2, ID 7 and ".png" give image2_7.png.
                var datei = BildDatei(seitenNummer, id, bild.Extension);
                using (Stream strom = archiv.CreateEntry("visio/media/" + datei, CompressionLevel.Optimal).Open())
                    strom.Write(bild.Data, 0, bild.Data.Length);
                // The target is relative to visio/pages, which is where the page part lives.
                rels.Append($"<Relationship Id=\"{BildRelId(id)}\" Type=\"{BildBeziehung}\" Target=\"../media/{datei}\"/>");
            }

            // Children of any kind are searched, so images nested in groups get their media too.
            foreach (VsdxDrawShape kind in form.Children ?? Array.Empty<VsdxDrawShape>())
                Sammle(kind, tiefe + 1);
        }

        foreach (VsdxDrawShape form in seite.Shapes)
            Sammle(form, 0);
        // The relationship part is written only when at least one image was collected.
        if (rels.Length > 0)
            Schreiben(archiv, $"visio/pages/_rels/page{seitenNummer}.xml.rels",
                Kopf + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>");
    }

    /// <summary>
    /// Relationship ID of a shape's image; it is unique per page because shape IDs are.
    /// </summary>
    private static string BildRelId(int id) => $"rIdBild{id}";
    /// <summary>
    /// Media file name combining page number and shape ID; see the example in SchreibeBilder.
    /// </summary>
    private static string BildDatei(int seite, int id, string endung) => $"image{seite}_{id}{endung}";

    // --- Gruppen und Lage ---

    private static List<VsdxDrawPage> FlacheSeiten(IReadOnlyList<VsdxDrawPage> seiten) =>
        seiten.Select(s => s with { Shapes = [.. s.Shapes.SelectMany(f => Flach(f, 0))] }).ToList();

    /// <summary>
    /// Replaces each group by its leaf descendants in order, so the groups themselves disappear
    /// from the result. A group nested deeper than 64 levels contributes nothing.
    /// </summary>
    private static IEnumerable<VsdxDrawShape> Flach(VsdxDrawShape form, int tiefe)
    {
        if (form.Kind != VsdxShapeKind.Group)
        {
            yield return form;
            yield break;
        }

        if (tiefe > 64) yield break;
        foreach (VsdxDrawShape kind in form.Children ?? Array.Empty<VsdxDrawShape>())
            foreach (VsdxDrawShape f in Flach(kind, tiefe + 1))
                yield return f;
    }

    /// <summary>
    /// Yields the shape's own points, the points of its contours and, recursively, those of all
    /// children down to depth 64.
    /// </summary>
    private static IEnumerable<VsdxDrawPoint> AllePunkte(VsdxDrawShape form, int tiefe = 0)
    {
        if (tiefe > 64) yield break;
        foreach (VsdxDrawPoint p in form.Points)
            yield return p;
        foreach (IReadOnlyList<VsdxDrawPoint> kontur in form.Contours ?? Array.Empty<IReadOnlyList<VsdxDrawPoint>>())
            foreach (VsdxDrawPoint p in kontur)
                yield return p;
        foreach (VsdxDrawShape kind in form.Children ?? Array.Empty<VsdxDrawShape>())
            foreach (VsdxDrawPoint p in AllePunkte(kind, tiefe + 1))
                yield return p;
    }

    private static void Gruppe(StringBuilder bauer, VsdxDrawShape form, Schreibkontext kontext, Eltern? eltern)
    {
        // The group box covers every finite point of the group and its descendants. A group
        // without any such point is not written, and neither are its children.
        var punkte = AllePunkte(form, 0).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        if (punkte.Count == 0) return;
        var x0 = punkte.Min(p => p.X);
        var y0 = punkte.Min(p => p.Y);
        var breite = punkte.Max(p => p.X) - x0;
        var hoehe = punkte.Max(p => p.Y) - y0;
        var id = kontext.Kennung(form);
        bauer.Append($"<Shape ID='{id}'{NamensAttribut(form)} Type='Group' LineStyle='0' FillStyle='0' TextStyle='0'>");
        Lage(bauer, x0, y0, breite, hoehe, eltern, form.GroupResize);
        Zugehoerigkeit(bauer, form, kontext);
        // Groups are always written unrotated.
        bauer.Append("<Cell N='Angle' V='0'/><Cell N='FlipX' V='0'/><Cell N='FlipY' V='0'/>");
        DatenAbschnitte(bauer, form, x0, y0, breite, hoehe);
        bauer.Append("<Shapes>");
        // Children are positioned relative to this origin and size, and their Lage formulas refer
        // to this group's ID.
        Eltern gruppe = new(id, x0, y0, breite, hoehe);
        foreach (VsdxDrawShape kind in form.Children ?? Array.Empty<VsdxDrawShape>())
            Form(bauer, kind, kontext, gruppe);
        bauer.Append("</Shapes></Shape>");
    }

    /// <summary>Lagezellen; in Gruppen als Formeln relativ zur Gruppe je nach Größenverhalten.</summary>
    private static void Lage(StringBuilder bauer, double x0, double y0, double breite, double hoehe, Eltern? eltern, GroupResizeBehavior verhalten)
    {
        // Top level: the pin is the box centre and LocPin half the size. For x0=72, y0=144 and a
        // 144 x 72 box this gives PinX 2, PinY 2.5, Width 2, Height 1, LocPinX 1 and LocPinY 0.5.
        if (eltern is null)
        {
            bauer.Append($"<Cell N='PinX' V='{Zoll(x0 + breite / 2d)}'/>")
                .Append($"<Cell N='PinY' V='{Zoll(y0 + hoehe / 2d)}'/>")
                .Append($"<Cell N='Width' V='{Zoll(breite)}'/>")
                .Append($"<Cell N='Height' V='{Zoll(hoehe)}'/>")
                .Append($"<Cell N='LocPinX' V='{Zoll(breite / 2d)}'/>")
                .Append($"<Cell N='LocPinY' V='{Zoll(hoehe / 2d)}'/>");
            return;
        }

        // Inside a group, each axis is handled separately with offsets from the group origin and
        // that axis's resize mode.
        var (lageX, breiteZelle) = Achse("PinX", "Width", x0 - eltern.X0, breite, eltern.Id, eltern.Breite, verhalten.Horizontal);
        var (lageY, hoeheZelle) = Achse("PinY", "Height", y0 - eltern.Y0, hoehe, eltern.Id, eltern.Hoehe, verhalten.Vertical);
        // The LocPin formulas keep the local pin in the centre when Width or Height is recomputed
        // by a formula.
        bauer.Append(lageX).Append(lageY).Append(breiteZelle).Append(hoeheZelle)
            .Append($"<Cell N='LocPinX' V='{Zoll(breite / 2d)}' F='Width*0.5'/>")
            .Append($"<Cell N='LocPinY' V='{Zoll(hoehe / 2d)}' F='Height*0.5'/>");
    }

    /// <summary>
    /// Returns the pin cell and the size cell for one axis. mitte is the child's centre relative to
    /// the group, and bezug names the group's size cell, for example Sheet.3!Width.
    /// </summary>
    private static (string Lage, string Groesse) Achse(string lageName, string groesseName, double anfang, double groesse, int gruppe, double gruppenGroesse, GroupResizeMode modus)
    {
        var mitte = anfang + groesse / 2d;
        var bezug = $"Sheet.{gruppe}!{groesseName}";
        string? lageFormel = null;
        string? groessenFormel = null;
        // A group of zero size gets plain values only, avoiding a division by zero in the
        // proportional case.
        if (gruppenGroesse > 1e-9)
        {
            switch (modus)
            {
                case GroupResizeMode.Proportional:
                    // Proportional: position and size become fractions of the group size. E.g. group 200
                    // pt and child from 50 with size 40: centre 70, PinX = Sheet.g!Width*0.35,
                    // Width = Sheet.g!Width*0.2.
                    lageFormel = bezug + "*" + Faktor(mitte / gruppenGroesse);
                    groessenFormel = bezug + "*" + Faktor(groesse / gruppenGroesse);
                    break;
                // End: the pin keeps its distance from the group's far edge. With group 200 and
                // centre 170 the formula is Sheet.g!Width-0.416667.
                case GroupResizeMode.End:
                    lageFormel = bezug + MitVorzeichen(-(gruppenGroesse - mitte));
                    break;
                // Center: the pin keeps its offset from the group's middle. With group 200 and
                // centre 120 the formula is Sheet.g!Width*0.5+0.277778.
                case GroupResizeMode.Center:
                    lageFormel = bezug + "*0.5" + MitVorzeichen(mitte - gruppenGroesse / 2d);
                    break;
                // Stretch: the size keeps its margin to the group size and the pin follows the
                // start. With group 200, child 150 and start 25 this gives Sheet.g!Width-0.694444
                // and 0.347222+Width*0.5.
                case GroupResizeMode.Stretch:
                    groessenFormel = bezug + MitVorzeichen(-(gruppenGroesse - groesse));
                    lageFormel = Zoll(anfang) + "+" + groesseName + "*0.5";
                    break;
            }
        }

        // When no case set a formula, including any mode not listed, the cells carry only their
        // values.
        return (Zelle(lageName, mitte, lageFormel), Zelle(groesseName, groesse, groessenFormel));
    }

    private static string Zelle(string name, double punkt, string? formel) =>
        formel is not null
            ? $"<Cell N='{name}' V='{Zoll(punkt)}' F='{formel}'/>"
            : $"<Cell N='{name}' V='{Zoll(punkt)}'/>";

    /// <summary>
    /// Up to ten decimals in invariant culture; a non-finite factor is written as 0.
    /// </summary>
    private static string Faktor(double wert) =>
        (double.IsFinite(wert) ? wert : 0d).ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Always returns an explicit sign so the result can be appended to a cell reference. A value
    /// within 1e-9 of zero becomes +0.
    /// </summary>
    private static string MitVorzeichen(double punkt)
    {
        if (Math.Abs(punkt) < 1e-9) return "+0";
        return punkt < 0d ? "-" + Zoll(-punkt) : "+" + Zoll(punkt);
    }

    // --- Verbinder ---

    /// <summary>Polylinie mit geklebten Enden als Verbinder; false, wenn keine Klebung vorliegt.</summary>
    private static bool Verbinder(StringBuilder bauer, VsdxDrawShape form, int id, Schreibkontext kontext, Eltern? eltern)
    {
        // Formula that pins a connector end to row zeile of the target's Connection section.
        static string PunktFormel(int zielId, int zeile) =>
            $"PAR(PNT(Sheet.{zielId}!Connections.X{zeile},Sheet.{zielId}!Connections.Y{zeile}))";

        // Three cases: glued to a known point gives a point formula; not glued gives a plain
        // value; glued to a shape whose point is not known gives the _WALKGLUE formula.
        static string Ende(string zelle, double punkt, int? ziel, int? zeile)
        {
            if (ziel is { } zielId && zeile is { } punktZeile)
                return $"<Cell N='{zelle}' V='{Zoll(punkt)}' F='{PunktFormel(zielId, punktZeile)}'/>";
            if (ziel is null)
                return $"<Cell N='{zelle}' V='{Zoll(punkt)}'/>";
            return $"<Cell N='{zelle}' V='{Zoll(punkt)}' F='_WALKGLUE(BegTrigger,EndTrigger,WalkPreference)'/>";
        }

        // Only polylines with at least two points can be connectors.
        if (form.Kind != VsdxShapeKind.Polyline || form.Points.Count < 2) return false;
        // Targets are found by shape name, and a name used by several shapes resolves to the one
        // numbered first.
        var anfangsZiel = kontext.KennungVon(form.BeginConnectedTo);
        var endZiel = kontext.KennungVon(form.EndConnectedTo);
        // Returning false before anything is appended leaves the builder untouched for Form's
        // ordinary path.
        if (anfangsZiel is null && endZiel is null) return false;
        // Inside a group, the end points are shifted by the group origin to match the children's
        // frame.
        var versatzX = eltern?.X0 ?? 0d;
        var versatzY = eltern?.Y0 ?? 0d;
        // The box spans only the first and last points, so breite and hoehe are negative when the
        // end lies left of or below the start.
        VsdxDrawPoint anfang = new(form.Points[0].X - versatzX, form.Points[0].Y - versatzY);
        VsdxDrawPoint letzter = form.Points[form.Points.Count - 1];
        VsdxDrawPoint ende = new(letzter.X - versatzX, letzter.Y - versatzY);
        var breite = ende.X - anfang.X;
        var hoehe = ende.Y - anfang.Y;
        var umrandet = form.Stroke is { Length: >= 3 };
        // The row is looked up only for a resolved target; it is null when the shape has no point
        // of that name.
        int? anfangsZeile = anfangsZiel.HasValue ? kontext.PunktZeile(anfangsZiel.Value, form.BeginConnectionPoint) : null;
        int? endZeile = endZiel.HasValue ? kontext.PunktZeile(endZiel.Value, form.EndConnectionPoint) : null;
        // Pin, size and local pin are derived from the Begin/End cells, so moving a glued end
        // recomputes them.
        bauer.Append($"<Shape ID='{id}'{NamensAttribut(form)} Type='Shape' LineStyle='0' FillStyle='0' TextStyle='0'>")
            .Append($"<Cell N='PinX' V='{Zoll(anfang.X + breite / 2d)}' F='GUARD((BeginX+EndX)/2)'/>")
            .Append($"<Cell N='PinY' V='{Zoll(anfang.Y + hoehe / 2d)}' F='GUARD((BeginY+EndY)/2)'/>")
            .Append($"<Cell N='Width' V='{Zoll(breite)}' F='GUARD(EndX-BeginX)'/>")
            .Append($"<Cell N='Height' V='{Zoll(hoehe)}' F='GUARD(EndY-BeginY)'/>")
            .Append($"<Cell N='LocPinX' V='{Zoll(breite / 2d)}' F='GUARD(Width*0.5)'/>")
            .Append($"<Cell N='LocPinY' V='{Zoll(hoehe / 2d)}' F='GUARD(Height*0.5)'/>")
            .Append("<Cell N='Angle' V='0'/><Cell N='FlipX' V='0'/><Cell N='FlipY' V='0'/>")
            .Append(Ende("BeginX", anfang.X, anfangsZiel, anfangsZeile))
            .Append(Ende("BeginY", anfang.Y, anfangsZiel, anfangsZeile))
            .Append(Ende("EndX", ende.X, endZiel, endZeile))
            .Append(Ende("EndY", ende.Y, endZiel, endZeile))
            .Append("<Cell N='ObjType' V='2'/>");
        Zugehoerigkeit(bauer, form, kontext);
        // An end glued to a shape without a named point gets a trigger formula, and every glued
        // end is recorded for the Connects section.
        if (anfangsZiel is { } anfangsId)
        {
            if (anfangsZeile is null)
                bauer.Append($"<Cell N='BegTrigger' V='2' F='_XFTRIGGER(Sheet.{anfangsId}!EventXFMod)'/>");
            kontext.Klebungen.Add((id, "BeginX", anfangsId, anfangsZeile));
        }

        if (endZiel is { } endId)
        {
            if (endZeile is null)
                bauer.Append($"<Cell N='EndTrigger' V='2' F='_XFTRIGGER(Sheet.{endId}!EventXFMod)'/>");
            kontext.Klebungen.Add((id, "EndX", endId, endZeile));
        }

        // Stroke handling is the same as in Form: line pattern limited to 1..23, arrows only for
        // values 1..45.
        if (umrandet)
        {
            var muster = form.LinePattern is >= 1 and <= 23 ? form.LinePattern : 1;
            bauer.Append($"<Cell N='LineColor' V='{Hex(form.Stroke!)}'/><Cell N='LinePattern' V='{muster}'/>")
                .Append($"<Cell N='LineWeight' V='{Zoll(Math.Max(0d, form.LineWidth))}'/>");
            if (form.BeginArrow is > 0 and <= 45)
                bauer.Append($"<Cell N='BeginArrow' V='{form.BeginArrow}'/><Cell N='BeginArrowSize' V='{Math.Clamp(form.BeginArrowSize, 0, 6)}'/>");
            if (form.EndArrow is > 0 and <= 45)
                bauer.Append($"<Cell N='EndArrow' V='{form.EndArrow}'/><Cell N='EndArrowSize' V='{Math.Clamp(form.EndArrowSize, 0, 6)}'/>");
        }
        else
        {
            bauer.Append("<Cell N='LinePattern' V='0'/>");
        }

        bauer.Append("<Cell N='FillPattern' V='0'/><Section N='Geometry' IX='0'>")
            .Append("<Cell N='NoFill' V='1'/>")
            .Append($"<Cell N='NoLine' V='{(umrandet ? "0" : "1")}'/><Cell N='NoShow' V='0'/><Cell N='NoSnap' V='0'/>");
        // Vertices are written relative to the first point, with formulas as fractions of Width
        // and Height. Start (0,0), end (100,50) and vertex (50,0) give Width*0.5 and Height*0.
        for (var i = 0; i < form.Points.Count; i++)
        {
            var art = i == 0 ? "MoveTo" : "LineTo";
            var x = form.Points[i].X - versatzX - anfang.X;
            var y = form.Points[i].Y - versatzY - anfang.Y;
            bauer.Append($"<Row T='{art}' IX='{i + 1}'><Cell N='X' V='{Zoll(x)}'{Anteil("Width", x, breite)}/>")
                .Append($"<Cell N='Y' V='{Zoll(y)}'{Anteil("Height", y, hoehe)}/></Row>");
        }

        bauer.Append("</Section></Shape>");
        return true;
    }

    /// <summary>Formel als Anteil der Ausdehnung; leer, wenn sich kein endlicher Anteil ergibt.</summary>
    private static string Anteil(string zelle, double wert, double ausdehnung)
    {
        // With near-zero extent, a near-zero value still gives factor 0, while any other value
        // gives no formula. Adding 0d turns a rounded -0 into 0, so the text "-0" is never
        // written.
        double? faktor = Math.Abs(ausdehnung) > 1e-6 ? wert / ausdehnung : Math.Abs(wert) <= 1e-6 ? 0d : null;
        if (faktor is not { } f || !double.IsFinite(f)) return string.Empty;
        return $" F='{zelle}*{(Math.Round(f, 6) + 0d).ToString("0.######", CultureInfo.InvariantCulture)}'";
    }

    private static void Verbindungen(StringBuilder bauer, Schreibkontext kontext)
    {
        // No glue on the page means no Connects element at all.
        if (kontext.Klebungen.Count == 0) return;
        bauer.Append("<Connects>");
        foreach (var (von, zelle, nach, zeile) in kontext.Klebungen)
        {
            // FromPart is 9 for a begin end and 12 for an end. ToPart is 99 plus the connection
            // row, or 3 together with PinX when the end is glued to the shape as a whole.
            var teil = zelle == "BeginX" ? 9 : 12;
            if (zeile is { } punktZeile)
                bauer.Append($"<Connect FromSheet='{von}' FromCell='{zelle}' FromPart='{teil}' ToSheet='{nach}' ToCell='Connections.X{punktZeile}' ToPart='{99 + punktZeile}'/>");
            else
                bauer.Append($"<Connect FromSheet='{von}' FromCell='{zelle}' FromPart='{teil}' ToSheet='{nach}' ToCell='PinX' ToPart='3'/>");
        }

        bauer.Append("</Connects>");
    }

    // --- Stil ---

    private static int Fuellmuster(VsdxDrawShape form)
    {
        // Without a fill style the pattern is 1. Without a gradient, hatches keep their pattern.
        // With a gradient, only patterns 25..40 are kept.
        VsdxFill? fuellung = form.FillStyle;
        if (fuellung is null) return 1;
        if (fuellung.Gradient is null) return fuellung.IsHatch ? fuellung.Pattern : 1;
        return fuellung.Pattern is >= 25 and <= 40 ? fuellung.Pattern : 1;
    }

    /// <summary>
    /// The default gradient kind gives 0; other kinds are mapped by VsdxVerlaufsArten and may yield
    /// null, which callers turn into 0.
    /// </summary>
    private static int? Richtung(VsdxGradient verlauf) =>
        verlauf.Kind == default ? 0 : VsdxVerlaufsArten.Richtung(verlauf.Kind, verlauf.CenterX, verlauf.CenterY);

    private static void StilZellen(StringBuilder bauer, VsdxDrawShape form, bool fuellt, bool umrandet)
    {
        if (fuellt && form.FillStyle is { } fuellung)
        {
            // The background colour is written only when the pattern is something other than 1.
            if (Fuellmuster(form) != 1)
                bauer.Append($"<Cell N='FillBkgnd' V='{Hex(fuellung.Background)}'/>");
            if (fuellung.ForegroundTransparency > 0d)
                bauer.Append($"<Cell N='FillForegndTrans' V='{Anteil(fuellung.ForegroundTransparency)}'/>");
            if (fuellung.BackgroundTransparency > 0d)
                bauer.Append($"<Cell N='FillBkgndTrans' V='{Anteil(fuellung.BackgroundTransparency)}'/>");
            if (NeuerVerlauf(form))
            {
                // The angle is negated and brought into [0, 360) before conversion to radians. 90°
                // becomes 270°, which is written as 4.7123889804.
                var winkel = -fuellung.Gradient!.AngleDegrees % 360d;
                if (winkel < 0d) winkel += 360d;
                bauer.Append("<Cell N='FillGradientEnabled' V='1'/>")
                    .Append($"<Cell N='FillGradientDir' V='{Richtung(fuellung.Gradient) ?? 0}'/>")
                    .Append($"<Cell N='FillGradientAngle' V='{Zahl(winkel * Math.PI / 180d)}'/>")
                    .Append("<Cell N='RotateGradientWithShape' V='0'/>");
            }
        }

        // Line transparency is written only when the shape has a stroke colour, clamped to 0..1.
        if (umrandet && form.LineTransparency > 0d)
            bauer.Append($"<Cell N='LineColorTrans' V='{Anteil(form.LineTransparency)}'/>");

        // A shadow needs a colour with three components. Non-finite offsets and blur are written
        // as 0.
        if (form.Shadow is { Color: { Length: >= 3 } } schatten)
        {
            bauer.Append("<Cell N='ShdwPattern' V='1'/>")
                .Append($"<Cell N='ShdwForegnd' V='{Hex(schatten.Color)}'/>")
                .Append("<Cell N='ShapeShdwType' V='1'/>")
                .Append($"<Cell N='ShapeShdwOffsetX' V='{Zoll(Endlich(schatten.OffsetX))}'/>")
                .Append($"<Cell N='ShapeShdwOffsetY' V='{Zoll(Endlich(schatten.OffsetY))}'/>");
            if (schatten.Transparency > 0d)
                bauer.Append($"<Cell N='ShdwForegndTrans' V='{Anteil(schatten.Transparency)}'/>");
            if (schatten.Blur > 0d)
                bauer.Append($"<Cell N='ShapeShdwBlur' V='{Zoll(Endlich(schatten.Blur))}'/>");
        }
    }

    private static void StilAbschnitte(StringBuilder bauer, VsdxDrawShape form, bool fuellt)
    {
        // Uses the same condition that enabled the gradient cells in StilZellen, so stop rows
        // never appear without them.
        if (!fuellt || !NeuerVerlauf(form)) return;
        bauer.Append("<Section N='FillGradient'>");
        IReadOnlyList<VsdxGradientStop> stopps = form.FillStyle!.Gradient!.Stops;
        // One row per stop in list order; transparency and position are clamped to 0..1.
        for (var i = 0; i < stopps.Count; i++)
            bauer.Append($"<Row IX='{i}'>")
                .Append($"<Cell N='GradientStopColor' V='{Hex(stopps[i].Color)}'/>")
                .Append($"<Cell N='GradientStopColorTrans' V='{Anteil(stopps[i].Transparency)}'/>")
                .Append($"<Cell N='GradientStopPosition' V='{Anteil(stopps[i].Position)}'/>")
                .Append("</Row>");
        bauer.Append("</Section>");
    }

    private static void EffektZellen(StringBuilder bauer, VsdxDrawShape form, bool fuellt)
    {
        // Effects are written only for filled shapes.
        if (!fuellt || form.Effects is not { } effekte) return;
        // Glow needs a positive radius and a colour that DrawingMlColors can convert. Its
        // transparency is 1 - Alpha, so Alpha 0.4 gives 0.6.
        if (effekte.Glow is { RadiusPt: > 0d } glanz && DrawingMlColors.ToRgb(glanz.ColorHex) is { } farbe)
            bauer.Append($"<Cell N='GlowSize' V='{Zoll(glanz.RadiusPt)}'/>")
                .Append($"<Cell N='GlowColor' V='{Hex(new[] { farbe[0], farbe[1], farbe[2] })}'/>")
                .Append($"<Cell N='GlowColorTrans' V='{Anteil(1d - glanz.Alpha)}'/>");
        if (effekte.SoftEdgePt > 0d)
            bauer.Append($"<Cell N='SoftEdgesSize' V='{Zoll(effekte.SoftEdgePt)}'/>");
        // The bevel type number comes from VsdxReader.KantenTyp, the mapping the reader also uses.
        if (effekte.Shape3D?.TopBevel is { WidthPt: > 0d } kante)
            bauer.Append($"<Cell N='BevelTopType' V='{VsdxReader.KantenTyp(kante.Preset)}'/>")
                .Append($"<Cell N='BevelTopWidth' V='{Zoll(kante.WidthPt)}'/>")
                .Append($"<Cell N='BevelTopHeight' V='{Zoll(kante.HeightPt)}'/>");
        // Reflection size is the clamped EndPosition, and its transparency is 1 - StartAlpha.
        if (effekte.Reflection is { EndPosition: > 0d } spiegelung)
            bauer.Append($"<Cell N='ReflectionSize' V='{Anteil(spiegelung.EndPosition)}'/>")
                .Append($"<Cell N='ReflectionTrans' V='{Anteil(1d - spiegelung.StartAlpha)}'/>")
                .Append($"<Cell N='ReflectionDist' V='{Zoll(spiegelung.DistancePt)}'/>")
                .Append($"<Cell N='ReflectionBlur' V='{Zoll(spiegelung.BlurPt)}'/>");
    }

    // --- Text ---

    private static List<string> Schriften(IReadOnlyList<VsdxDrawPage> seiten)
    {
        // Collects font names from the runs of every shape on the given pages, keeping the first
        // spelling of names that differ only in case. Blank names count as Calibri, which Dokument
        // then filters out.
        List<string> namen = new();
        foreach (VsdxDrawRun lauf in seiten.SelectMany(s => s.Shapes)
                     .SelectMany(f => f.TextFormat?.Paragraphs ?? Array.Empty<VsdxDrawParagraph>())
                     .SelectMany(p => p.Runs))
        {
            var name = SchriftName(lauf);
            if (!namen.Contains(name, StringComparer.OrdinalIgnoreCase)) namen.Add(name);
        }

        return namen;
    }

    /// <summary>
    /// A blank font name falls back to Calibri, and other names are trimmed, so " Arial" and
    /// "Arial" are one font.
    /// </summary>
    private static string SchriftName(VsdxDrawRun lauf) =>
        string.IsNullOrWhiteSpace(lauf.FontName) ? "Calibri" : lauf.FontName.Trim();

    private static void TextFormate(StringBuilder bauer, VsdxDrawTextFormat format, out List<int> zeichenZeilen, out List<int> absatzZeilen)
    {
        // Negative margins become 0. Values are converted to inches and tagged with unit PT.
        bauer.Append($"<Cell N='LeftMargin' V='{Zoll(Math.Max(0d, format.MarginLeft))}' U='PT'/>")
            .Append($"<Cell N='RightMargin' V='{Zoll(Math.Max(0d, format.MarginRight))}' U='PT'/>")
            .Append($"<Cell N='TopMargin' V='{Zoll(Math.Max(0d, format.MarginTop))}' U='PT'/>")
            .Append($"<Cell N='BottomMargin' V='{Zoll(Math.Max(0d, format.MarginBottom))}' U='PT'/>")
            .Append($"<Cell N='VerticalAlign' V='{(int)format.VerticalAlign}'/>");
        // A text background needs at least three colour components.
        if (format.Background is { Count: >= 3 } hintergrund)
            bauer.Append($"<Cell N='TextBkgnd' V='{Hex(hintergrund.ToArray())}'/>");

        // One Character row per run, with consecutive identical rows merged by Zeile. Runs A, A,
        // B, A give the rows A, B, A and the indices 0, 0, 1, 2.
        List<string> zeichen = new();
        zeichenZeilen = new List<int>();
        foreach (VsdxDrawRun lauf in format.Paragraphs.SelectMany(p => p.Runs))
            zeichenZeilen.Add(Zeile(zeichen, Zeichenzeile(lauf)));

        // Paragraph rows are merged the same way, one index per paragraph.
        List<string> absaetze = new();
        absatzZeilen = new List<int>();
        foreach (VsdxDrawParagraph absatz in format.Paragraphs)
            absatzZeilen.Add(Zeile(absaetze, Absatzzeile(absatz)));

        bauer.Append("<Section N='Character'>");
        for (var i = 0; i < zeichen.Count; i++)
            bauer.Append($"<Row IX='{i}'>").Append(zeichen[i]).Append("</Row>");
        bauer.Append("</Section><Section N='Paragraph'>");
        for (var i = 0; i < absaetze.Count; i++)
            bauer.Append($"<Row IX='{i}'>").Append(absaetze[i]).Append("</Row>");
        bauer.Append("</Section>");
    }

    /// <summary>
    /// Writes the Text element. Each paragraph opens with a pp marker and each run with a cp marker
    /// pointing at the rows from TextFormate.
    /// </summary>
    private static void TextInhalt(StringBuilder bauer, VsdxDrawShape form, VsdxDrawTextFormat format, List<int> zeichenZeilen, List<int> absatzZeilen)
    {
        bauer.Append("<Text>");
        // laufNummer runs across all paragraphs, matching the flattened run order used to fill
        // zeichenZeilen.
        var laufNummer = 0;
        for (var absatz = 0; absatz < format.Paragraphs.Count; absatz++)
        {
            bauer.Append($"<pp IX='{absatzZeilen[absatz]}'/>");
            IReadOnlyList<VsdxDrawRun> laeufe = format.Paragraphs[absatz].Runs;
            for (var lauf = 0; lauf < laeufe.Count; lauf++)
            {
                // CRLF and CR are first normalised to LF, and every LF inside a run then becomes
                // U+2028. Maskieren keeps that character, since it is not a control character.
                var text = Maskieren(laeufe[lauf].Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\n', WeicherUmbruch));
                bauer.Append($"<cp IX='{zeichenZeilen[laufNummer++]}'/>");
                // When a field matches this paragraph and run, the run text is wrapped in fld. Its
                // IX is the field's list position, which is also its row in the Field section.
                if (Feldzeile(form, absatz, lauf) is { } feld)
                    bauer.Append($"<fld IX='{feld.ToString(CultureInfo.InvariantCulture)}'>").Append(text).Append("</fld>");
                else
                    bauer.Append(text);
            }

            // Every paragraph, the last one included, ends with a newline.
            bauer.Append('\n');
        }

        bauer.Append("</Text>");
    }

    /// <summary>Gleiche aufeinanderfolgende Zeilen werden zusammengefasst; liefert den Zeilenindex.</summary>
    private static int Zeile(List<string> zeilen, string inhalt)
    {
        // Reuses the last row when its content is identical and otherwise appends; only adjacent
        // duplicates merge.
        if (zeilen.Count > 0 && zeilen[zeilen.Count - 1] == inhalt) return zeilen.Count - 1;
        zeilen.Add(inhalt);
        return zeilen.Count - 1;
    }

    private static string Zeichenzeile(VsdxDrawRun lauf)
    {
        // Style bits: bold 1, italic 2, underline 4, small caps 8, so bold plus underline gives 5.
        // Bold, AllCaps and Strikethrough use != false, so any value other than false turns them
        // on.
        var stil = (lauf.Bold != false ? 1 : 0) | (lauf.Italic ? 2 : 0) | (lauf.Underline ? 4 : 0) | (lauf.SmallCaps ? 8 : 0);
        var farbe = lauf.Color is { Count: >= 3 } c ? Hex(c.ToArray()) : "#000000";
        // A missing, zero, negative or non-finite size becomes 12 pt. A missing colour becomes
        // black.
        var groesse = double.IsFinite(lauf.FontSize) && lauf.FontSize > 0d ? lauf.FontSize : 12d;
        return $"<Cell N='Font' V='{AttributMaskieren(SchriftName(lauf))}'/>" +
               $"<Cell N='Size' V='{Zoll(groesse)}' U='PT'/>" +
               $"<Cell N='Color' V='{farbe}'/>" +
               $"<Cell N='Style' V='{stil.ToString(CultureInfo.InvariantCulture)}'/>" +
               $"<Cell N='Case' V='{(lauf.AllCaps != false ? 1 : 0)}'/>" +
               $"<Cell N='Strikethru' V='{(lauf.Strikethrough != false ? 1 : 0)}'/>";
    }

    private static string Absatzzeile(VsdxDrawParagraph absatz)
    {
        // A negative spacing is written as a plain factor, clamped at -10, and a positive one in
        // inches. Zero becomes -1.2. So -1.5 gives -1.5, 14.4 pt gives 0.2, and 0 gives -1.2.
        var zeilenabstand = absatz.LineSpacing < 0d
            ? Math.Max(-10d, absatz.LineSpacing).ToString("0.######", CultureInfo.InvariantCulture)
            : Zoll(absatz.LineSpacing > 0d ? absatz.LineSpacing : 0d);
        if (absatz.LineSpacing == 0d) zeilenabstand = "-1.2";
        // IndFirst may stay negative; the other indents and spacings are clamped at 0.
        return $"<Cell N='IndFirst' V='{Zoll(absatz.IndentFirst)}' U='PT'/>" +
               $"<Cell N='IndLeft' V='{Zoll(Math.Max(0d, absatz.IndentLeft))}' U='PT'/>" +
               $"<Cell N='IndRight' V='{Zoll(Math.Max(0d, absatz.IndentRight))}' U='PT'/>" +
               $"<Cell N='SpLine' V='{zeilenabstand}'/>" +
               $"<Cell N='SpBefore' V='{Zoll(Math.Max(0d, absatz.SpaceBefore))}' U='PT'/>" +
               $"<Cell N='SpAfter' V='{Zoll(Math.Max(0d, absatz.SpaceAfter))}' U='PT'/>" +
               $"<Cell N='HorzAlign' V='{(int)absatz.Align}'/>";
    }

    /// <summary>Zeile des Textfelds zu Absatz und Lauf (null ohne Feld).</summary>
    private static int? Feldzeile(VsdxDrawShape form, int absatz, int lauf)
    {
        // Returns the index of the first field whose paragraph and run match, or null when the
        // shape has no Visio info or no such field.
        VisioShapeInfo? info = form.VisioInfo;
        if (info is null) return null;
        for (var i = 0; i < info.Fields.Count; i++)
            if (info.Fields[i].Paragraph == absatz && info.Fields[i].Run == lauf) return i;
        return null;
    }

    // --- Formvorlagen ---

    /// <summary>Eine Formvorlage je Vorlagenname (erste Form pro Name).</summary>
    private static List<(string Name, VsdxDrawShape Form)> Formvorlagen(IReadOnlyList<VsdxDrawPage> seiten)
    {
        // Names are compared ordinally. Only shapes with points qualify, and the first qualifying
        // shape per name becomes the master's content. Page and shape order fixes the master
        // numbers 1..n.
        List<(string Name, VsdxDrawShape Form)> vorlagen = new();
        HashSet<string> gesehen = new(StringComparer.Ordinal);
        foreach (VsdxDrawPage s in seiten)
            foreach (VsdxDrawShape f in s.Shapes)
                if (f.VisioInfo?.MasterName is { Length: > 0 } name && f.Points.Count > 0 && gesehen.Add(name))
                    vorlagen.Add((name, f));
        return vorlagen;
    }

    /// <summary>Master-Attribut der Instanz (1-basierte Stelle der Liste).</summary>
    private static string VorlagenAttribut(VsdxDrawShape form, Schreibkontext kontext)
        => Vorlagenkennung(form, kontext.Vorlagen) is { } id ? " Master='" + id.ToString(CultureInfo.InvariantCulture) + "'" : string.Empty;

    /// <summary>
    /// Linear search returning a 1-based position, the same numbering used for the Master IDs and
    /// master{n}.xml.
    /// </summary>
    private static int? Vorlagenkennung(VsdxDrawShape form, IReadOnlyList<(string Name, VsdxDrawShape Form)> vorlagen)
    {
        var name = form.VisioInfo?.MasterName;
        if (name is not { Length: > 0 }) return null;
        for (var i = 0; i < vorlagen.Count; i++)
            if (string.Equals(vorlagen[i].Name, name, StringComparison.Ordinal)) return i + 1;
        return null;
    }

    /// <summary>
    /// Builds masters.xml: one Master per entry with ID i+1, a 1 x 1 page sheet and a Rel to
    /// rId{i+1}. Vorlagenbeziehungen maps that same rId to master{i+1}.xml.
    /// </summary>
    private static string Vorlagenliste(IReadOnlyList<(string Name, VsdxDrawShape Form)> vorlagen)
    {
        StringBuilder bauer = new();
        bauer.Append(Kopf).Append(
            "<Masters xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xml:space=\"preserve\">");
        for (var i = 0; i < vorlagen.Count; i++)
        {
            var kennung = (i + 1).ToString(CultureInfo.InvariantCulture);
            var name = AttributMaskieren(vorlagen[i].Name);
            bauer.Append($"<Master ID='{kennung}' NameU='{name}' Name='{name}' MasterType='2'>")
                .Append("<PageSheet><Cell N='PageWidth' V='1'/><Cell N='PageHeight' V='1'/></PageSheet>")
                .Append($"<Rel r:id='rId{kennung}'/></Master>");
        }

        return bauer.Append("</Masters>").ToString();
    }

    /// <summary>
    /// Relationships rId1..rIdN to master1.xml..masterN.xml, in the same numbering as
    /// Vorlagenliste.
    /// </summary>
    private static string Vorlagenbeziehungen(int anzahl)
    {
        StringBuilder bauer = new();
        bauer.Append(Kopf).Append("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (var i = 1; i <= anzahl; i++)
            bauer.Append($"<Relationship Id=\"rId{i}\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/master\" Target=\"master{i}.xml\"/>");
        return bauer.Append("</Relationships>").ToString();
    }

    /// <summary>Vorlageninhalt: die erste Form der Vorlage ohne Visio-Zusatzdaten.</summary>
    private static string Vorlageninhalt(VsdxDrawShape form)
    {
        // The master shape is written in page coordinates by the ordinary Form code.
        StringBuilder bauer = new();
        bauer.Append(Kopf).Append(
            "<MasterContents xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xml:space=\"preserve\"><Shapes>");
        // Clearing VisioInfo drops shape data, fields and connection points, and VorlagenAttribut
        // then yields no Master attribute for the master's own shape.
        VsdxDrawShape neutral = form with { VisioInfo = null };
        // Its own context gives this shape ID 1 and leaves the layer index empty, so no
        // LayerMember cell is written.
        Form(bauer, neutral, new Schreibkontext(new[] { neutral }), null);
        return bauer.Append("</Shapes></MasterContents>").ToString();
    }

    // --- Ebenen ---

    private static Dictionary<string, int> EbenenIndex(VsdxDrawPage seite)
    {
        // Maps layer names ordinally to their zero-based row in EbenenAbschnitt; Zugehoerigkeit
        // uses it to write the indices.
        Dictionary<string, int> index = new(StringComparer.Ordinal);
        IReadOnlyList<VsdxLayer> ebenen = seite.Layers ?? Array.Empty<VsdxLayer>();
        for (var i = 0; i < ebenen.Count; i++)
            index.TryAdd(ebenen[i].Name, i); // doppelte Namen: erste Ebene gewinnt
        return index;
    }

    private static string EbenenAbschnitt(VsdxDrawPage seite)
    {
        static string Schalter(bool an) => an ? "1" : "0";

        // No layers means no Layer section. Duplicate names still get rows, but EbenenIndex points
        // only at the first of them.
        IReadOnlyList<VsdxLayer>? ebenen = seite.Layers;
        if (ebenen is not { Count: > 0 }) return string.Empty;
        StringBuilder bauer = new("<Section N='Layer'>");
        for (var i = 0; i < ebenen.Count; i++)
        {
            var e = ebenen[i];
            var name = AttributMaskieren(e.Name);
            // Without at least three colour components, the literal 255 is written instead of a
            // hex colour.
            var farbe = e.Color is { Count: >= 3 } c ? Hex(c.ToArray()) : "255";
            bauer.Append(CultureInfo.InvariantCulture, $"<Row IX='{i}'><Cell N='Name' V='{name}'/><Cell N='Color' V='{farbe}'/>")
                .Append("<Cell N='Status' V='0'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Visible' V='{Schalter(e.Visible)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Print' V='{Schalter(e.Printable)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Active' V='{Schalter(e.Active)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Lock' V='{Schalter(e.Locked)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Snap' V='{Schalter(e.Snap)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Glue' V='{Schalter(e.Glue)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='NameUniv' V='{name}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='ColorTrans' V='{Zahl(e.ColorTransparency)}'/></Row>");
        }

        return bauer.Append("</Section>").ToString();
    }

    /// <summary>Ebenenzugehörigkeit der Form als LayerMember-Zelle (Indizes der Seitenebenen).</summary>
    private static void Zugehoerigkeit(StringBuilder bauer, VsdxDrawShape form, Schreibkontext kontext)
    {
        // Layer names unknown to the page are dropped and repeated ones kept once; layers B, X and
        // B with B at index 1 give "1".
        if (form.Layers is not { Count: > 0 } ebenen) return;
        var indizes = ebenen
            .Select(n => kontext.Ebenen.TryGetValue(n, out var ix) ? ix : -1)
            .Where(ix => ix >= 0)
            .Distinct()
            .Select(ix => ix.ToString(CultureInfo.InvariantCulture))
            .ToList();
        if (indizes.Count > 0)
            bauer.Append("<Cell N='LayerMember' V='").Append(string.Join(';', indizes)).Append("'/>");
    }

    // --- Kommentare ---

    /// <summary>Kommentare der Seite als Anmerkungstabelle.</summary>
    private static string KommentarAbschnitt(VsdxDrawPage seite, IReadOnlyList<VsdxDrawPage> seiten)
    {
        // One Annotation row per comment on this page, with position in inches, escaped text, an
        // optional reviewer reference and an optional date.
        IReadOnlyList<VsdxDrawComment>? kommentare = seite.Comments;
        if (kommentare is not { Count: > 0 }) return string.Empty;
        // The reviewer list is rebuilt over all pages, so the IDs match the rows PrueferAbschnitt
        // wrote into the document.
        var prueferListe = Verfasserliste(seiten); // Prüfer-Tabelle des Dokuments
        StringBuilder bauer = new("<Section N='Annotation'>");
        for (var i = 0; i < kommentare.Count; i++)
        {
            VsdxDrawComment k = kommentare[i];
            bauer.Append(CultureInfo.InvariantCulture, $"<Row IX='{i}'>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='X' V='{Zoll(k.X)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Y' V='{Zoll(k.Y)}'/>")
                .Append(CultureInfo.InvariantCulture, $"<Cell N='Comment' V='{AttributMaskieren(k.Text)}'/>");
            if (k.Author is { Length: > 0 } autor)
            {
                // Ordinal lookup, matching how Verfasserliste deduplicates; ReviewerID is the
                // author's position plus one.
                var leser = prueferListe.IndexOf(autor);
                if (leser >= 0)
                    bauer.Append(CultureInfo.InvariantCulture, $"<Cell N='ReviewerID' V='{(leser + 1).ToString(CultureInfo.InvariantCulture)}'/>");
            }

            // The date is written as the stored string, without parsing or reformatting.
            if (k.Date is { Length: > 0 } datum)
                bauer.Append(CultureInfo.InvariantCulture, $"<Cell N='Date' V='{AttributMaskieren(datum)}'/>");
            bauer.Append("</Row>");
        }

        return bauer.Append("</Section>").ToString();
    }

    /// <summary>
    /// Authors in order of first appearance, page by page and comment by comment, with ordinal
    /// deduplication. Null or empty authors are skipped.
    /// </summary>
    private static List<string> Verfasserliste(IReadOnlyList<VsdxDrawPage> seiten)
    {
        List<string> liste = new();
        foreach (VsdxDrawPage seite in seiten)
            foreach (VsdxDrawComment k in seite.Comments ?? Array.Empty<VsdxDrawComment>())
                if (k.Author is { Length: > 0 } name && !liste.Contains(name, StringComparer.Ordinal)) liste.Add(name);
        return liste;
    }

    // --- Daten der Form (ShapeData/Hyperlink/Connection/Field) ---

    private static void DatenAbschnitte(StringBuilder bauer, VsdxDrawShape form, double x0, double y0, double breite, double hoehe)
    {
        // Shapes without Visio info get none of these sections.
        VisioShapeInfo? info = form.VisioInfo;
        if (info is null) return;
        if (info.ShapeData.Count > 0)
        {
            // One Property row per datum, named by its Name. Prompt, Format and SortKey are
            // written only when non-empty.
            bauer.Append("<Section N='Property'>");
            foreach (VisioShapeDatum d in info.ShapeData)
            {
                bauer.Append($"<Row N='{AttributMaskieren(d.Name)}'>")
                    .Append($"<Cell N='Label' V='{AttributMaskieren(d.Label)}'/>")
                    .Append($"<Cell N='Value' V='{AttributMaskieren(d.Value)}'/>")
                    .Append($"<Cell N='Type' V='{d.Type.ToString(CultureInfo.InvariantCulture)}'/>");
                if (d.Prompt is { Length: > 0 } p) bauer.Append($"<Cell N='Prompt' V='{AttributMaskieren(p)}'/>");
                if (d.Format is { Length: > 0 } fo) bauer.Append($"<Cell N='Format' V='{AttributMaskieren(fo)}'/>");
                if (d.SortKey is { Length: > 0 } s) bauer.Append($"<Cell N='SortKey' V='{AttributMaskieren(s)}'/>");
                bauer.Append("</Row>");
            }

            bauer.Append("</Section>");
        }

        if (info.Hyperlinks.Count > 0)
        {
            // Missing sub-address, description and frame are written as empty values, so every
            // Hyperlink row has the same cells.
            bauer.Append("<Section N='Hyperlink'>");
            foreach (VisioHyperlink h in info.Hyperlinks)
                bauer.Append($"<Row N='{AttributMaskieren(h.Name)}'>")
                    .Append($"<Cell N='Address' V='{AttributMaskieren(h.Address)}'/>")
                    .Append($"<Cell N='SubAddress' V='{AttributMaskieren(h.SubAddress ?? string.Empty)}'/>")
                    .Append($"<Cell N='Description' V='{AttributMaskieren(h.Description ?? string.Empty)}'/>")
                    .Append($"<Cell N='Frame' V='{AttributMaskieren(h.Frame ?? string.Empty)}'/>")
                    .Append($"<Cell N='NewWindow' V='{(h.NewWindow ? "1" : "0")}'/>")
                    .Append($"<Cell N='Default' V='{(h.IsDefault ? "1" : "0")}'/>")
                    .Append("</Row>");
            bauer.Append("</Section>");
        }

        // Connection points come between the hyperlinks and the fields and use the shape's local
        // frame.
        VerbindungspunktAbschnitt(bauer, info, x0, y0, breite, hoehe);
        if (info.Fields.Count > 0)
        {
            bauer.Append("<Section N='Field'>");
            // Field rows follow list order, which is what the fld IX from Feldzeile refers to.
            for (var i = 0; i < info.Fields.Count; i++)
            {
                VisioTextField f = info.Fields[i];
                bauer.Append($"<Row IX='{i.ToString(CultureInfo.InvariantCulture)}'>")
                    .Append("<Cell N='Value'")
                    .Append($" V='{AttributMaskieren(f.Value)}'");
                // A formula is added only when non-empty; it is escaped like any other attribute
                // value.
                if (f.Formula is { Length: > 0 } frm) bauer.Append($" F='{AttributMaskieren(frm)}'");
                bauer.Append("/>")
                    .Append($"<Cell N='Type' V='{f.Type.ToString(CultureInfo.InvariantCulture)}'/>")
                    .Append($"<Cell N='UICat' V='{f.Category.ToString(CultureInfo.InvariantCulture)}'/>");
                if (f.Format is { Length: > 0 } fmt) bauer.Append($"<Cell N='Format' V='{AttributMaskieren(fmt)}'/>");
                bauer.Append("</Row>");
            }

            bauer.Append("</Section>");
        }
    }

    /// <summary>Verbindungspunkte (Connection): Lage relativ zur Form, Richtung, Typ.</summary>
    private static void VerbindungspunktAbschnitt(StringBuilder bauer, VisioShapeInfo info, double x0, double y0, double breite, double hoehe)
    {
        // Positions are made relative to the shape's box origin and carry a formula as a fraction
        // of Width and Height. Row order equals the name order that PunktZeile searches.
        if (info.ConnectionPoints.Count == 0) return;
        bauer.Append("<Section N='Connection'>");
        foreach (VisioConnectionPoint p in info.ConnectionPoints)
        {
            bauer.Append($"<Row N='{AttributMaskieren(p.Name)}'>")
                .Append($"<Cell N='X' V='{Zoll(p.Position.X - x0)}'{Anteil("Width", p.Position.X - x0, breite)}/>")
                .Append($"<Cell N='Y' V='{Zoll(p.Position.Y - y0)}'{Anteil("Height", p.Position.Y - y0, hoehe)}/>")
                .Append($"<Cell N='DirX' V='{Zahl(p.DirectionX)}'/>")
                .Append($"<Cell N='DirY' V='{Zahl(p.DirectionY)}'/>")
                .Append($"<Cell N='Type' V='{p.Type.ToString(CultureInfo.InvariantCulture)}'/>");
            if (p.Prompt is { Length: > 0 } b) bauer.Append($"<Cell N='Prompt' V='{AttributMaskieren(b)}'/>");
            bauer.Append("</Row>");
        }

        bauer.Append("</Section>");
    }

    // --- Werte ---

    /// <summary>Punkt (1/72 Zoll) in Zoll.</summary>
    private static string Zoll(double punkt) =>
        (punkt / 72d).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Channels are clamped to 0..1, scaled by 255 and rounded to even. (1, 0.5, 0) gives 127.5,
    /// which rounds to 128, so the result is #ff8000. Only the first three entries are read.
    /// </summary>
    private static string Hex(double[] rgb)
    {
        static int Kanal(double wert) => (int)Math.Round(Math.Clamp(wert, 0d, 1d) * 255d);
        return $"#{Kanal(rgb[0]):x2}{Kanal(rgb[1]):x2}{Kanal(rgb[2]):x2}";
    }

    /// <summary>
    /// Clamps to 0..1 and turns a non-finite value into 0 before formatting.
    /// </summary>
    private static string Anteil(double wert) =>
        Zahl(double.IsFinite(wert) ? Math.Clamp(wert, 0d, 1d) : 0d);

    /// <summary>
    /// Invariant culture with up to ten decimals; non-finite values become 0.
    /// </summary>
    private static string Zahl(double wert) =>
        (double.IsFinite(wert) ? wert : 0d).ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces NaN and infinities by 0.
    /// </summary>
    private static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0d;

    /// <summary>Drehwinkel der Form (bzw. des Texts) im Bogenmaß.</summary>
    private static string Winkel(VsdxDrawShape form)
    {
        // A shape with a TextFormat takes the text rotation instead of its own. 45° is written as
        // 0.7853981634, while 0 and non-finite values give "0".
        var grad = form.TextFormat is { } format ? format.Rotation : form.Rotation;
        if (!double.IsFinite(grad) || grad == 0d) return "0";
        return (grad * Math.PI / 180d).ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An empty or null name adds no attribute at all.
    /// </summary>
    private static string NamensAttribut(VsdxDrawShape form) =>
        string.IsNullOrEmpty(form.Name) ? string.Empty : " NameU='" + AttributMaskieren(form.Name) + "'";

    /// <summary>Maskiert XML-Sonderzeichen; unzulässige Steuerzeichen entfallen.</summary>
    private static string Maskieren(string text)
    {
        // Escapes &, < and >, and drops characters below space other than tab, LF and CR. Quotes
        // are left alone here.
        StringBuilder bauer = new(text.Length);
        foreach (var zeichen in text)
        {
            switch (zeichen)
            {
                case '&':
                    bauer.Append("&amp;");
                    continue;
                case '<':
                    bauer.Append("&lt;");
                    continue;
                case '>':
                    bauer.Append("&gt;");
                    continue;
            }

            // Characters at or above space pass unchanged, U+2028 included.
            if (zeichen >= ' ' || zeichen is '\t' or '\n' or '\r')
                bauer.Append(zeichen);
        }

        return bauer.ToString();
    }

    /// <summary>
    /// For attribute values, single and double quotes are escaped as well, so the value fits either
    /// kind of delimiter.
    /// </summary>
    private static string AttributMaskieren(string text) =>
        Maskieren(text).Replace("'", "&apos;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal);

    // --- Kontext ---

    /// <summary>Vergibt Shape-IDs und sammelt Klebungen einer Seite.</summary>
    private sealed class Schreibkontext
    {
        /// <summary>
        /// Masters of the document; Seiteninhalt sets them so that Form can write Master
        /// attributes.
        /// </summary>
        public IReadOnlyList<(string Name, VsdxDrawShape Form)> Vorlagen { get; init; } = Array.Empty<(string Name, VsdxDrawShape Form)>();

        /// <summary>
        /// Layer name to row index for the current page; empty unless Seiteninhalt sets it.
        /// </summary>
        public IReadOnlyDictionary<string, int> Ebenen { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Reference equality keeps two shapes with equal values apart. With the record's value
        /// equality they would share one ID.
        /// </summary>
        private readonly Dictionary<VsdxDrawShape, int> _kennungen = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Shape name to ID, keeping the first shape with each name; Verbinder finds glue targets
        /// through this.
        /// </summary>
        private readonly Dictionary<string, int> _namen = new(StringComparer.Ordinal);
        /// <summary>
        /// Shape ID to its connection point names in Connection row order.
        /// </summary>
        private readonly Dictionary<int, List<string>> _punkte = new();

        /// <summary>
        /// Glue records gathered by Verbinder: connector ID, BeginX or EndX, target ID and optional
        /// connection row.
        /// </summary>
        public List<(int Von, string Zelle, int Nach, int? Zeile)> Klebungen { get; } = new();

        public Schreibkontext(IReadOnlyList<VsdxDrawShape> formen)
        {
            // IDs start at 1.
            var naechste = 1;

            void Vergib(VsdxDrawShape form, int tiefe)
            {
                // Shapes deeper than 64 levels and shapes already numbered are skipped, so a shape
                // object reached twice keeps its first ID.
                if (tiefe > 64 || _kennungen.ContainsKey(form)) return;
                // Preorder numbering: a group A holding B and C, followed by a shape D, gives A=1,
                // B=2, C=3 and D=4.
                var id = naechste++;
                _kennungen[form] = id;
                if (!string.IsNullOrEmpty(form.Name))
                    _namen.TryAdd(form.Name, id);
                if (form.VisioInfo is { ConnectionPoints: { Count: > 0 } punkte })
                    _punkte[id] = punkte.Select(p => p.Name).ToList();
                foreach (VsdxDrawShape kind in form.Children ?? Array.Empty<VsdxDrawShape>())
                    Vergib(kind, tiefe + 1);
            }

            foreach (VsdxDrawShape form in formen)
                Vergib(form, 0);
        }

        /// <summary>
        /// 0 for a shape that got no ID, for example one nested deeper than 64 levels.
        /// </summary>
        public int Kennung(VsdxDrawShape form) => _kennungen.TryGetValue(form, out var id) ? id : 0;

        public int? KennungVon(string? name) =>
            name is not null && _namen.TryGetValue(name, out var id) ? id : null;

        /// <summary>1-basierte Zeile des benannten Verbindungspunkts der Form.</summary>
        public int? PunktZeile(int id, string? name)
        {
            // Null when the name is missing, the shape has no connection points, or no point has
            // that name; otherwise the list position plus one.
            if (name is null || !_punkte.TryGetValue(id, out var namen)) return null;
            var index = namen.IndexOf(name);
            return index < 0 ? null : index + 1;
        }
    }

    /// <summary>
    /// A group's ID and bounding box. Lage and Achse use them for child formulas, and Verbinder
    /// uses X0/Y0 to shift its points.
    /// </summary>
    private sealed record Eltern(int Id, double X0, double Y0, double Breite, double Hoehe);
}

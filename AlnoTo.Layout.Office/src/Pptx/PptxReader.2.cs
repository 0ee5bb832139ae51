/*
 * Turns a .pptx byte package into a PptxPresentation by opening it as a ZIP archive, following the
 * OPC relationship parts from ppt/presentation.xml to each slide and from there to its layout,
 * master, notes, comments, images, charts and SmartArt parts. Read is the only public entry; it
 * resolves slide paths, the theme and comment authors once, then walks the slides in sldIdLst
 * order and collects each distinct layout once. Every shape reader converts EMU coordinates to
 * points. Shapes that carry a placeholder reference but no frame of their own take their frame
 * from a map built master-first and then overwritten by the layout. Tables, charts and SmartArt
 * all arrive as graphicFrame elements and are tried in that order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Liest <c>.pptx</c> (eigenes ZIP/XML-Lesemodul) inkl.
/// Folien-/Layout-Platzhalterkoordinaten (Vererbungskette Folie -> Layout -> Master),
/// SmartArt-Rohmodell und OOXML-Charts. Lesefehler (ungueltiges ZIP/XML, Format- oder
/// Ueberlauffehler) liefern <see cref="PptxPresentation.Empty"/>.
/// </summary>
public static class PptxReader
{
    /// <summary>
    /// EMU per point: 914400 EMU per inch divided by 72 points per inch gives 12700, so 9144000 EMU
    /// becomes 720 pt.
    /// </summary>
    private const double EmuPerPoint = 914_400d / 72d;

    /// <summary>Hundertstel-Punkt (Sz-Attribute, Schriftgroessen) nach PowerPoint-Punkten.</summary>
    private const double SzPerPoint = 100d;

    /// <summary>
    /// Shared empty map that group children receive, so shapes inside a group never inherit a
    /// placeholder frame.
    /// </summary>
    private static readonly Dictionary<(string Type, int Index), FrameGeometry> NoPlaceholders = new();

    /// <summary>
    /// Any one of the caught exception types turns the whole read into PptxPresentation.Empty.
    /// Other exception types propagate to the caller.
    /// </summary>
    public static PptxPresentation Read(ReadOnlyMemory<byte> pptx)
    {
        try
        {
            // The bytes are copied into a read-only MemoryStream so ZipArchive gets a seekable
            // stream. Both the stream and the archive are disposed when Read returns.
            using var stream = new MemoryStream(pptx.ToArray(), writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Without a readable ppt/presentation.xml there is nothing to enumerate, so an empty
            // presentation is returned rather than an error.
            var presentation = LoadXml(archive, "ppt/presentation.xml");
            if (presentation == null)
                return PptxPresentation.Empty;

            var (slideWidthPt, slideHeightPt) = ReadSlideSize(presentation);
            var presentationRels = ReadRelationships(archive, "ppt/_rels/presentation.xml.rels");
            var slidePaths = ResolveSlidePaths(presentation, presentationRels);
            // The theme and comment authors are resolved once per package and passed into every
            // slide read.
            var theme = ReadTheme(archive);
            var commentAuthors = ReadCommentAuthors(archive);
            var slides = new List<PptxSlide>(slidePaths.Count);
            // Layouts werden deduplizierend nach Teil-Pfad gesammelt (mehrere Folien koennen
            // dasselbe Layout teilen); der Layout-Index muss konsistent bleiben.
            var layouts = new List<PptxLayout>();
            var layoutIndexByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var slidePath in slidePaths)
            {
                // A slide part that is missing or holds malformed XML is skipped, so the slides
                // list can be shorter than sldIdLst.
                var slideXml = LoadXml(archive, slidePath);
                if (slideXml == null)
                    continue;
                var slideRels = ReadRelationships(archive, RelsPathFor(slidePath));
                // The same rels part is read twice: once as Id -> target for picture, chart and
                // SmartArt lookups, once with types to find the layout.
                var slideRelsTyped = ReadTypedRelationships(archive, RelsPathFor(slidePath));
                var layoutPath = ResolveLayoutPath(slideRelsTyped);
                // The placeholder map is rebuilt for every slide, even when its layout was already
                // registered. An empty map results when the slide has no layout relationship.
                var placeholders = ResolvePlaceholderFrames(archive, layoutPath);
                // Slides without a layout relationship keep index 0. A layout seen before gets its
                // stored index through TryGetValue's out parameter.
                var layoutIndex = 0;
                if (layoutPath != null && !layoutIndexByPath.TryGetValue(layoutPath, out layoutIndex))
                {
                    // A new layout's index equals its position in the layouts list before it is
                    // added, so the indexes stay consistent with that list.
                    layoutIndex = layouts.Count;
                    layoutIndexByPath[layoutPath] = layoutIndex;
                    // Fallback names are 1-based, for example "Layout 3" for index 2.
                    var layoutName = ReadLayoutName(archive, layoutPath) ?? $"Layout {layoutIndex + 1}";
                    var layoutPlaceholders = new List<PptxPlaceholder>();
                    layoutPlaceholders.AddRange(placeholders.Select(static e => new PptxPlaceholder(e.Key.Type, e.Key.Index, e.Value.X, e.Value.Y, e.Value.W, e.Value.H)));
                    layouts.Add(new PptxLayout(
                        layoutName,
                        layoutPlaceholders,
                        ReadLayoutType(archive, layoutPath) ?? "blank"));
                }
                // The slide record is built without layout knowledge and then copied with the
                // layout index set.
                slides.Add(ReadSlide(archive, slideXml, slideRels, slidePath, placeholders, theme, commentAuthors) with { LayoutIndex = layoutIndex });
            }

            var sections = ReadSections(presentation);
            return new PptxPresentation(slides, slideWidthPt, slideHeightPt, theme, sections: sections, layouts: layouts);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or XmlException or FormatException or OverflowException)
        {
            return PptxPresentation.Empty;
        }
    }

    /// <summary>
    /// Reads p:sldSz cx/cy in EMU and falls back to the empty presentation's size when the element
    /// is missing or either side is not positive.
    /// </summary>
    private static (double Width, double Height) ReadSlideSize(XDocument presentation)
    {
        var sldSz = Descendants(presentation.Root, "sldSz").FirstOrDefault();
        if (sldSz == null)
            return (PptxPresentation.Empty.SlideWidthPt, PptxPresentation.Empty.SlideHeightPt);
        var width = EmuToPoint(Attr(sldSz, "cx"));
        var height = EmuToPoint(Attr(sldSz, "cy"));
        return width > 0 && height > 0 ? (width, height) : (PptxPresentation.Empty.SlideWidthPt, PptxPresentation.Empty.SlideHeightPt);
    }

    /// <summary>
    /// Keeps sldIdLst order. An sldId whose r:id is missing or absent from the presentation rels is
    /// dropped, so the list follows presentation order and not part names.
    /// </summary>
    private static List<string> ResolveSlidePaths(XDocument presentation, Dictionary<string, string> relationships)
    {
        var paths = new List<string>();
        foreach (var sldId in Descendants(presentation.Root, "sldId"))
        {
            var rid = RelationshipId(sldId);
            if (rid != null && relationships.TryGetValue(rid, out var target))
                paths.Add(NormalizePath("ppt", target));
        }
        return paths;
    }

    /// <summary>
    /// <c>p14:section</c>-Gruppen unterhalb von <c>p:extLst/p:ext/p14:sectionLst</c>:
    /// Name + sldId-Referenzen; Verweise auf nicht aufgeloeste sldId-Eintraege werden
    /// stillschweigend verworfen.
    /// </summary>
    private static List<PptxSection> ReadSections(XDocument presentation)
    {
        // Maps each sldId's id attribute to its position in the top-level sldIdLst. Position also
        // advances for entries without an id, so numbers stay aligned with the list.
        var sldIdOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        var sldIdLst = presentation.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "sldIdLst");
        var position = 0;
        // Only the root's direct sldIdLst child is read here. Section lists elsewhere reuse the
        // same element name, and Descendants would also find those.
        foreach (var sldId in sldIdLst?.Elements().Where(e => e.Name.LocalName == "sldId") ?? Array.Empty<XElement>())
        {
            var id = Attr(sldId, "id");
            if (id.Length > 0)
                sldIdOrder[id] = position;
            position++;
        }
        var sections = new List<PptxSection>();
        // Sections are found anywhere below the root. Each one keeps its name (an empty string if
        // missing) and the positions of the slides it references.
        foreach (var section in Descendants(presentation.Root, "section"))
        {
            var name = Attr(section, "name");
            var slides = new List<int>();
            foreach (var entry in section.Elements().FirstOrDefault(e => e.Name.LocalName == "sldIdLst")?.Elements().Where(e => e.Name.LocalName == "sldId") ?? Array.Empty<XElement>())
            {
                if (sldIdOrder.TryGetValue(Attr(entry, "id"), out var n))
                    slides.Add(n);
            }
            sections.Add(new PptxSection(name, slides));
        }
        return sections;
    }

    /// <summary>
    /// Collects one slide's shapes, notes, transition/timing XML, comments, hidden flag and
    /// background colour. Only the first spTree is read.
    /// </summary>
    private static PptxSlide ReadSlide(ZipArchive archive, XDocument slideXml, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders, PptxTheme? theme, Dictionary<string, string> commentAuthors)
    {
        var tree = Descendants(slideXml.Root, "spTree").FirstOrDefault();
        var shapes = tree == null ? new List<PptxShape>() : ReadShapesFromTree(archive, tree, slideRels, slidePath, placeholders, theme, insideDiagram: false);

        var notes = ReadNotes(archive, slideRels, slidePath);
        var transition = RawDirectChild(slideXml.Root, "transition");
        var timing = RawDirectChild(slideXml.Root, "timing");
        var comments = ReadComments(archive, slideRels, slidePath, commentAuthors);
        // The slide counts as hidden only when the root's show attribute is exactly "0". A missing
        // attribute means visible.
        var hidden = Attr(slideXml.Root, "show") == "0";

        var backgroundHex = ReadBackgroundFillHex(slideXml.Root, theme);
        return new PptxSlide(shapes, notes, transition, timing, comments, hidden, backgroundHex);
    }

    /// <summary>
    /// Liest die Shape-Kinder eines (Sub-)Baums; <paramref name="insideDiagram"/> unterdrueckt
    /// SmartArt innerhalb einer bereits als SmartArt erkannten Struktur (Rekursionsschutz).
    /// </summary>
    private static List<PptxShape> ReadShapesFromTree(ZipArchive archive, XElement tree, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders, PptxTheme? theme, bool insideDiagram)
    {
        // Only direct children of the tree are read. Unknown element kinds are ignored, and each
        // reader may return null to drop its element.
        var shapes = new List<PptxShape>();
        foreach (var element in tree.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "sp":
                    // A new image callback is built for each sp. It resolves image relationship
                    // ids through the slide's rels when the shape's fill needs them.
                    var textShape = ReadTextShape(element, placeholders, theme, SlideImages(archive, slideRels, slidePath));
                    if (textShape != null) shapes.Add(textShape);
                    break;
                case "pic":
                    var picture = ReadPictureShape(archive, element, slideRels, slidePath, placeholders);
                    if (picture != null) shapes.Add(picture);
                    break;
                case "grpSp":
                    var group = ReadGroupShape(archive, element, slideRels, slidePath, theme);
                    if (group != null) shapes.Add(group);
                    break;
                // A graphicFrame is tried as a table first, then as a chart, and only then as
                // SmartArt. The first reader that yields a shape wins.
                case "graphicFrame":
                    var table = ReadTableShape(element, theme);
                    if (table != null) shapes.Add(table);
                    else
                    {
                        var chart = ReadChartShape(archive, element, slideRels, slidePath, theme);
                        if (chart != null) shapes.Add(chart);
                        else if (!insideDiagram)
                        {
                            var smartArt = ReadSmartArtShape(archive, element, slideRels, slidePath, placeholders, theme);
                            if (smartArt != null) shapes.Add(smartArt);
                        }
                    }
                    break;
            }
        }
        return shapes;
    }

    /// <summary>
    /// Bild-Callback fuer Bildfuellungen - liest einen eingebetteten Bild-Blob ueber die
    /// Folien-Relationen <c>slideRels</c> (RelId -> rels-Target), aufgeloest relativ zu
    /// <c>slidePath</c> (Pfad der Part).
    /// </summary>
    private static Func<string, byte[]?>? SlideImages(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath) => relId =>
    {
        // An unknown relationship id yields null and not an exception. The image filler then has
        // no bytes for that fill.
        if (!slideRels.TryGetValue(relId, out var target))
            return null;
        var resolved = NormalizePath(DirectoryOf(slidePath), target);
        return ReadBytes(archive, resolved);
    };

    /// <summary>
    /// Returns null when no frame can be found, either own or inherited. It also returns null when
    /// the shape has neither text runs nor drawable geometry, so empty placeholders do not appear.
    /// </summary>
    private static PptxShape? ReadTextShape(XElement sp, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders, PptxTheme? theme, Func<string, byte[]?>? images = null)
    {
        // The shape's own frame wins over any inherited placeholder frame. The own value is kept
        // separately because InheritedFrame needs to know whether it existed.
        var own = ReadFrame(sp);
        var frame = own ?? ResolveInheritedFrame(sp, placeholders);
        if (frame is not { } f)
            return null;
        var ph = ReadPlaceholderRef(sp);
        // Geometry is computed with the final frame size so DrawingML can scale fills and paths to
        // it.
        var geometry = ReadGeometry(sp, theme, f.W, f.H, images);
        var txBody = Descendants(sp, "txBody").FirstOrDefault();
        var paragraphs = txBody == null ? new List<PptxParagraph>() : ReadParagraphs(txBody, theme);
        if (paragraphs.Count == 0 && geometry == null)
            return null;
        // Ein Platzhalter ohne eigenes xfrm gilt als platzhalter-geerbt positioniert.
        return new PptxShape(
            PptxShapeKind.Text, f.X, f.Y, f.W, f.H,
            paragraphs, null, null,
            geometry,
            Ph: ph?.Type, PhIdx: ph?.Idx ?? 0,
            InheritedFrame: own == null && ph.HasValue);
    }

    /// <summary>
    /// Only a:r and a:fld children with an a:t element become runs, so a:br line breaks are not
    /// turned into runs. A paragraph with no such runs is dropped entirely.
    /// </summary>
    private static List<PptxParagraph> ReadParagraphs(XElement txBody, PptxTheme? theme)
    {
        var paragraphs = new List<PptxParagraph>();
        foreach (var para in txBody.Elements().Where(e => e.Name.LocalName == "p"))
        {
            var runs = new List<PptxRun>();
            foreach (var child in para.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "r":
                    case "fld":
                        var t = child.Elements().FirstOrDefault(e => e.Name.LocalName == "t");
                        if (t != null)
                            runs.Add(ReadRun(child, t.Value, theme));
                        break;
                }
            }
            if (runs.Count == 0)
                continue;
            var pPr = para.Elements().FirstOrDefault(e => e.Name.LocalName == "pPr");
            var (bullet, bulletChar) = ReadBullet(pPr);
            paragraphs.Add(new PptxParagraph(
                runs, ReadAlign(para), bullet, bulletChar,
                Level: ParseIntAttr(pPr, "lvl"),
                MarginLeftPt: EmuToPoint(Attr(pPr, "marL")),
                LineSpacingPercent: ReadLineSpacingPercent(pPr),
                TabStopsPt: ReadTabStops(pPr)));
        }
        return paragraphs;
    }

    /// <summary>
    /// Precedence is buNone first, then buChar, then buAutoNum. A missing pPr or no bullet element
    /// means no bullet.
    /// </summary>
    private static (PptxBulletKind, string?) ReadBullet(XElement? pPr)
    {
        if (pPr == null)
            return (PptxBulletKind.None, null);
        // buNone (explizit unterdrueckt) schlaegt eine geerbte Aufzaehlung;
        // ohne Aufzaehlungselement bleibt der Absatz ohne Aufzaehlungszeichen.
        if (pPr.Elements().Any(e => e.Name.LocalName == "buNone"))
            return (PptxBulletKind.None, null);
        var buChar = pPr.Elements().FirstOrDefault(e => e.Name.LocalName == "buChar");
        if (buChar != null)
        {
            var ch = Attr(buChar, "char");
            // A buChar with an empty or missing char attribute falls back to "•".
            return (PptxBulletKind.Char, string.IsNullOrEmpty(ch) ? "•" : ch);
        }
        if (pPr.Elements().Any(e => e.Name.LocalName == "buAutoNum"))
            return (PptxBulletKind.AutoNumber, null);
        return (PptxBulletKind.None, null);
    }

    /// <summary>a:lnSpc/a:spcPct (1/1000 Prozent) als Prozentwert (100 entspricht einfachem
    /// Zeilenabstand); ohne eigene oder gueltige Angabe 100 Prozent.</summary>
    private static double ReadLineSpacingPercent(XElement? pPr)
    {
        // Only a:lnSpc/a:spcPct is read, so spacing given as a:spcPts leaves the default.
        var spcPct = pPr?.Elements().FirstOrDefault(e => e.Name.LocalName == "lnSpc")?.Elements().FirstOrDefault(e => e.Name.LocalName == "spcPct");
        if (spcPct == null)
            return SzPerPoint;
        // Values are thousandths of a percent, so 150000 gives 150. Missing, unparsable or
        // non-positive values give 100, which is the SzPerPoint value reused.
        return double.TryParse(Attr(spcPct, "val"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v / 1000d
            : SzPerPoint;
    }

    /// <summary>a:tabLst/a:tab[@pos] in PowerPoint-Punkten; Paragrafen ohne eigene Tab-Liste
    /// liefern null.</summary>
    private static IReadOnlyList<double>? ReadTabStops(XElement? pPr)
    {
        var tabLst = pPr?.Elements().FirstOrDefault(e => e.Name.LocalName == "tabLst");
        if (tabLst == null)
            return null;
        // Each a:tab pos goes from EMU to points, and a tab without pos becomes 0 pt. For example,
        // pos 914400 gives 72 pt.
        var stops = tabLst.Elements().Where(e => e.Name.LocalName == "tab").Select(t => EmuToPoint(Attr(t, "pos"))).ToList();
        return stops.Count > 0 ? stops : null;
    }

    /// <summary>
    /// A missing element, missing attribute or non-integer value gives 0.
    /// </summary>
    private static int ParseIntAttr(XElement? element, string localName) =>
        int.TryParse(Attr(element, localName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Returns null unless spPr carries prstGeom or custGeom. The full DrawingML result is kept on
    /// the returned record, alongside the flattened fill, stroke and gradient values.
    /// </summary>
    private static PptxShapeGeometry? ReadGeometry(XElement shape, PptxTheme? theme, double widthPt, double heightPt, Func<string, byte[]?>? images = null)
    {
        var spPr = shape.Elements().FirstOrDefault(e => e.Name.LocalName == "spPr");
        if (spPr == null || !spPr.Elements().Any(e => e.Name.LocalName is "prstGeom" or "custGeom"))
            return null;
        var style = shape.Elements().FirstOrDefault(e => e.Name.LocalName == "style");
        // The style element lets DrawingMlReader resolve fill and line references against the
        // converted theme.
        var dm = DrawingMlReader.ReadShapeProperties(spPr, style, ToDrawingMlTheme(theme), widthPt, heightPt, images);
        // Presets without their own PptxPresetGeometry value, including custom geometry, become
        // Other.
        var preset = dm.Preset switch
        {
            DrawingMlPreset.Rectangle => PptxPresetGeometry.Rectangle,
            DrawingMlPreset.RoundRect => PptxPresetGeometry.RoundRect,
            DrawingMlPreset.Ellipse => PptxPresetGeometry.Ellipse,
            DrawingMlPreset.RightArrow => PptxPresetGeometry.RightArrow,
            DrawingMlPreset.LeftArrow => PptxPresetGeometry.LeftArrow,
            DrawingMlPreset.UpArrow => PptxPresetGeometry.UpArrow,
            DrawingMlPreset.DownArrow => PptxPresetGeometry.DownArrow,
            DrawingMlPreset.Star5 => PptxPresetGeometry.Star5,
            DrawingMlPreset.Callout => PptxPresetGeometry.Callout,
            _ => PptxPresetGeometry.Other,
        };
        // An invisible shape is dropped only when its preset is Other. An invisible rectangle or
        // other named preset still returns geometry.
        if (!dm.IsVisible && preset == PptxPresetGeometry.Other)
            return null;
        return new PptxShapeGeometry(preset, dm.FillHex, dm.StrokeHex, dm.StrokeWidthPt, dm.GradientStartHex, dm.GradientEndHex, dm.HasShadow)
        {
            DrawingMl = dm
        };
    }

    /// <summary>Praesentations-Theme-Farbschema auf das DrawingML-Mapping abbilden.</summary>
    private static DrawingMlTheme? ToDrawingMlTheme(PptxTheme? theme)
    {
        // The map is rebuilt on each call. Its keys are matched case-insensitively, and it
        // replaces only the colours and the major/minor Latin fonts of DrawingMlTheme.Office.
        if (theme == null)
            return null;
        var c = theme.Colors;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dk1"] = c.Dark1, ["lt1"] = c.Light1, ["dk2"] = c.Dark2, ["lt2"] = c.Light2,
            ["accent1"] = c.Accent1, ["accent2"] = c.Accent2, ["accent3"] = c.Accent3,
            ["accent4"] = c.Accent4, ["accent5"] = c.Accent5, ["accent6"] = c.Accent6,
        };
        return DrawingMlTheme.Office with { Colors = new DrawingMlColorScheme(map), MajorLatin = theme.Fonts.MajorLatin, MinorLatin = theme.Fonts.MinorLatin };
    }

    private static PptxShape? ReadTableShape(XElement graphicFrame, PptxTheme? theme)
    {
        // The first a:tbl anywhere in the frame is used. A missing tblGrid or zero gridCol entries
        // means the frame is not treated as a table.
        var tbl = Descendants(graphicFrame, "tbl").FirstOrDefault();
        if (tbl == null)
            return null;
        var grid = tbl.Elements().FirstOrDefault(e => e.Name.LocalName == "tblGrid");
        var columns = (grid?.Elements().Where(e => e.Name.LocalName == "gridCol") ?? Array.Empty<XElement>())
            .Select(c => EmuToPoint(Attr(c, "w"))).ToList();
        if (columns.Count == 0)
            return null;
        var rows = new List<IReadOnlyList<PptxTableCell>>();
        // Each row keeps its cells in document order. Cells without txBody become empty, and rows
        // without cells are skipped.
        foreach (var tr in tbl.Elements().Where(e => e.Name.LocalName == "tr"))
        {
            var cells = new List<PptxTableCell>();
            foreach (var tc in tr.Elements().Where(e => e.Name.LocalName == "tc"))
            {
                var txBody = tc.Elements().FirstOrDefault(e => e.Name.LocalName == "txBody");
                cells.Add(new PptxTableCell(txBody == null ? new List<PptxParagraph>() : ReadParagraphs(txBody, theme)));
            }
            if (cells.Count > 0)
                rows.Add(cells);
        }
        if (rows.Count == 0)
            return null;
        // Without an xfrm, the table is placed at 0,0. Its width is the sum of the column widths
        // and its height is 20 pt per row, so 3 rows give 60 pt.
        var tableFrame = ReadFrame(graphicFrame);
        var tableWidth = tableFrame?.W ?? columns.Sum();
        var tableHeight = tableFrame?.H ?? rows.Count * 20d;
        var tableX = tableFrame?.X ?? 0d;
        var tableY = tableFrame?.Y ?? 0d;
        var ph = ReadPlaceholderRef(graphicFrame);
        return new PptxShape(
            PptxShapeKind.Table, tableX, tableY, tableWidth, tableHeight,
            Array.Empty<PptxParagraph>(), null, new PptxTable(columns, rows), null,
            Ph: ph?.Type, PhIdx: ph?.Idx ?? 0);
    }

    /// <summary>p:nvPr/p:ph[@type,@idx] einer shape/graphicFrame: nackter ph
    /// (fehlendes type-Attribut) gilt als Body.</summary>
    private static (string Type, int Idx)? ReadPlaceholderRef(XElement shape)
    {
        // The first ph found anywhere under the shape is used, and a missing idx gives 0. For
        // example, a bare ph becomes ("body", 0).
        var ph = Descendants(shape, "ph").FirstOrDefault();
        if (ph == null)
            return null;
        var type = Attr(ph, "type");
        return (string.IsNullOrEmpty(type) ? "body" : type, ParseIntAttr(ph, "idx"));
    }

    /// <summary>
    /// Erbt die Platzhalter-Geometrie (Typ+Idx, dann gleicher Typ mit beliebigem Idx)
    /// aus den gesammelten Rahmen der Layout-/Masterkette.
    /// </summary>
    private static FrameGeometry? ResolveInheritedFrame(XElement shape, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders)
    {
        // Shapes without a placeholder reference never inherit a frame.
        var key = ReadPlaceholderRef(shape);
        if (key == null)
            return null;
        if (placeholders.TryGetValue(key.Value, out var frame))
            return frame;
        // Fallback for an unmatched idx: the first entry of the same type met while enumerating
        // the map. For example, body idx 3 with only body idx 1 in the layout uses the idx 1
        // frame.
        foreach (var entry in placeholders)
            if (entry.Key.Type == key.Value.Type)
                return entry.Value;
        return null;
    }

    /// <summary>XML-Part des Folien-Layout-Ziels anhand der Relationsrolle.</summary>
    private static string? ResolveLayoutPath(Dictionary<string, (string Typ, string Ziel)> slideRelsTyped)
    {
        // The first relationship whose type ends in "/slideLayout" is taken. Its target is
        // resolved against the fixed directory "ppt/slides".
        var layoutRel = slideRelsTyped.Values.FirstOrDefault(r => r.Typ.EndsWith("/slideLayout", StringComparison.Ordinal));
        // A missing relationship leaves the tuple default, whose target is null, so the slide gets
        // no layout path.
        return layoutRel.Ziel == null ? null : NormalizePath("ppt/slides", layoutRel.Ziel);
    }

    /// <summary>p:cSld/@name des Layout-Parts.</summary>
    private static string? ReadLayoutName(ZipArchive archive, string layoutPath)
    {
        var xml = LoadXml(archive, layoutPath);
        // Reads the name attribute of the first p:cSld. An empty name is turned into null so the
        // caller uses its numbered fallback.
        var name = xml == null ? null : Attr(Descendants(xml.Root, "cSld").FirstOrDefault(), "name");
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>p:sldLayout/@type (title/obj/secHead/twoObj/...).</summary>
    private static string? ReadLayoutType(ZipArchive archive, string layoutPath)
    {
        var xml = LoadXml(archive, layoutPath);
        // A layout without a type attribute gives null, which the caller maps to "blank".
        var type = xml?.Root == null ? null : Attr(xml.Root, "type");
        return string.IsNullOrEmpty(type) ? null : type;
    }

    /// <summary>
    /// Sammelt die Platzhalterrahmen der Layoutkette (Master zuerst, Layout ueberschreibt),
    /// geschluesselt nach der Platzhalterreferenz; Formen ohne Referenz oder ohne eigenen
    /// Rahmen werden uebersprungen.
    /// </summary>
    private static Dictionary<(string Type, int Index), FrameGeometry> ResolvePlaceholderFrames(ZipArchive archive, string? layoutPath)
    {
        // The map is keyed by placeholder type and idx. It stays empty when the layout path is
        // null or the layout part cannot be loaded.
        var map = new Dictionary<(string Type, int Index), FrameGeometry>();
        if (layoutPath == null)
            return map;
        var layout = LoadXml(archive, layoutPath);
        if (layout == null)
            return map;
        // The master is found through the layout's own rels, by the first relationship whose type
        // ends in "/slideMaster".
        var masterRel = ReadTypedRelationships(archive, RelsPathFor(layoutPath)).Values.FirstOrDefault(r => r.Typ.EndsWith("/slideMaster", StringComparison.Ordinal));
        if (masterRel.Ziel != null)
        {
            var masterPath = NormalizePath(DirectoryOf(layoutPath), masterRel.Ziel);
            // The master is collected first so that layout entries with the same key overwrite its
            // frames.
            CollectPlaceholders(LoadXml(archive, masterPath), map);
        }
        CollectPlaceholders(layout, map);
        return map;
    }

    private static void CollectPlaceholders(XDocument? xml, Dictionary<(string Type, int Index), FrameGeometry> map)
    {
        // Only direct sp children of the first spTree are looked at, so placeholders inside groups
        // are not collected.
        var tree = Descendants(xml?.Root, "spTree").FirstOrDefault();
        if (tree == null)
            return;
        foreach (var sp in tree.Elements().Where(e => e.Name.LocalName == "sp"))
        {
            var key = ReadPlaceholderRef(sp);
            if (key == null)
                continue;
            if (ReadFrame(sp) is { } frame)
                map[(key.Value.Type, key.Value.Idx)] = frame;
        }
    }

    /// <summary>
    /// Builds one run's formatting from a:rPr. Without rPr, the run is not bold and not italic, has
    /// size 0 and has no colour.
    /// </summary>
    private static PptxRun ReadRun(XElement run, string text, PptxTheme? theme)
    {
        var rPr = run.Elements().FirstOrDefault(e => e.Name.LocalName == "rPr");
        var bold = false;
        var italic = false;
        var sizePt = 0d;
        string? colorHex = null;
        string? colorToken = null;
        if (rPr != null)
        {
            // Only "1" or "true" switch bold or italic on. Any other value leaves them off.
            bold = Attr(rPr, "b") is "1" or "true";
            italic = Attr(rPr, "i") is "1" or "true";
            var sz = Attr(rPr, "sz");
            // sz is in hundredths of a point, so 2400 gives 24 pt. Missing or unparsable values
            // leave 0.
            if (!string.IsNullOrEmpty(sz) && double.TryParse(sz, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
                sizePt = v / 100d;
            // The text colour is the rPr's own solidFill, where srgbClr wins over schemeClr.
            var solidFill = rPr.Elements().FirstOrDefault(e => e.Name.LocalName == "solidFill");
            var srgb = Descendants(solidFill, "srgbClr").FirstOrDefault();
            if (srgb != null)
                colorHex = DrawingMlColors.ResolveColorElement(srgb);
            else
            {
                var scheme = Descendants(solidFill, "schemeClr").FirstOrDefault();
                if (scheme != null)
                {
                    // The scheme token is kept even without a theme. In that case no hex is
                    // resolved, and the token is the only colour information.
                    colorToken = Attr(scheme, "val");
                    if (theme != null)
                        colorHex = DrawingMlColors.ResolveColorElement(scheme, ToDrawingMlTheme(theme)!.Colors);
                }
            }
        }
        return new PptxRun(text, bold, italic, sizePt, colorHex, string.IsNullOrEmpty(colorToken) ? null : colorToken);
    }

    private static string? ReadNotes(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath)
    {
        // The notes target is found by reading the slide's rels part again, taking the first
        // relationship whose type ends in "notesSlide".
        var target = FindTargetByType(archive, RelsPathFor(slidePath), "notesSlide");
        if (target == null)
            return null;
        var notesPath = NormalizePath(DirectoryOf(slidePath), target);
        var notes = LoadXml(archive, notesPath);
        var tree = Descendants(notes?.Root, "spTree").FirstOrDefault();
        if (tree == null)
            return null;
        var parts = new List<string>();
        foreach (var sp in tree.Elements().Where(e => e.Name.LocalName == "sp"))
        {
            var ph = Descendants(sp, "ph").FirstOrDefault();
            // The sldImg placeholder holds the slide thumbnail, not note text, so it is skipped.
            if (ph != null && Attr(ph, "type") == "sldImg")
                continue;
            var txBody = Descendants(sp, "txBody").FirstOrDefault();
            if (txBody == null)
                continue;
            foreach (var para in txBody.Elements().Where(e => e.Name.LocalName == "p"))
                parts.Add(string.Concat(para.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value)));
        }
        var joined = string.Join("\n", parts);
        // Notes with no text at all give null and not an empty string.
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>ppt/commentAuthors.xml auflisten (authorId -> name).</summary>
    private static Dictionary<string, string> ReadCommentAuthors(ZipArchive archive)
    {
        var authors = new Dictionary<string, string>(StringComparer.Ordinal);
        // The authors part is found through the presentation rels and resolved against "ppt".
        var target = FindTargetByType(archive, "ppt/_rels/presentation.xml.rels", "commentAuthors");
        if (target == null)
            return authors;
        var xml = LoadXml(archive, NormalizePath("ppt", target));
        if (xml?.Root == null)
            return authors;
        foreach (var author in Descendants(xml.Root, "cmAuthor"))
        {
            var id = Attr(author, "id");
            var name = Attr(author, "name");
            // Authors without an id are skipped. For a repeated id, the later name overwrites the
            // earlier one.
            if (!string.IsNullOrEmpty(id))
                authors[id] = name;
        }
        return authors;
    }

    /// <summary>ppt/comments/commentN.xml der Folie auflisten (Autor + Text).</summary>
    private static List<PptxComment> ReadComments(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath, Dictionary<string, string> authors)
    {
        var comments = new List<PptxComment>();
        var target = FindTargetByType(archive, RelsPathFor(slidePath), "comments");
        if (target == null)
            return comments;
        var commentsPath = NormalizePath(DirectoryOf(slidePath), target);
        var xml = LoadXml(archive, commentsPath);
        if (xml?.Root == null)
            return comments;
        foreach (var cm in Descendants(xml.Root, "cm"))
        {
            var authorId = Attr(cm, "authorId");
            // An empty or unknown authorId gives an empty author name, and the comment is still
            // kept.
            var author = !string.IsNullOrEmpty(authorId) && authors.TryGetValue(authorId, out var name) ? name : string.Empty;
            // The comment text is the value of the first text element under cm, or empty if there
            // is none.
            var text = Descendants(cm, "text").FirstOrDefault()?.Value ?? string.Empty;
            comments.Add(new PptxComment(author, text));
        }
        return comments;
    }

    /// <summary>Sucht das erste Relationship, dessen Typ auf <paramref name="typeSuffix"/> endet, und gibt sein Target zurueck.</summary>
    private static string? FindTargetByType(ZipArchive archive, string relsPath, string typeSuffix)
    {
        var rels = LoadXml(archive, relsPath);
        if (rels?.Root == null)
            return null;
        // The search stops at the first Relationship whose Type matches the suffix. If that one
        // has an empty Target, null is returned even when later entries match.
        foreach (var rel in rels.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
        {
            if (Attr(rel, "Type").EndsWith(typeSuffix, StringComparison.Ordinal))
            {
                var target = Attr(rel, "Target");
                return string.IsNullOrEmpty(target) ? null : target;
            }
        }
        return null;
    }

    /// <summary>Rohes XML des ersten direkten Kindes mit dem Namen (auch umhuellt von mc:AlternateContent).</summary>
    private static string? RawDirectChild(XElement? root, string localName)
    {
        if (root == null)
            return null;
        foreach (var child in root.Elements())
        {
            // Matching elements are returned as unformatted XML strings so they can be passed on
            // unchanged.
            if (child.Name.LocalName == localName)
                return child.ToString(SaveOptions.DisableFormatting);
            // When an mc:AlternateContent contains the name anywhere inside, the whole wrapper is
            // returned, including its Choice and Fallback branches.
            if (child.Name.LocalName == "AlternateContent" && Descendants(child, localName).Any())
                return child.ToString(SaveOptions.DisableFormatting);
        }
        return null;
    }

    private static string? ReadBackgroundFillHex(XElement? slideRoot, PptxTheme? theme)
    {
        // p:sld/p:cSld/p:bg/p:bgPr/solidFill; gradFill/blipFill und fehlender
        // Hintergrund liefern null.
        var bg = slideRoot?.Elements().FirstOrDefault(e => e.Name.LocalName == "cSld")?.Elements().FirstOrDefault(e => e.Name.LocalName == "bg");
        // Only a direct p:bgPr solid fill is read. A p:bgRef style reference, gradient or picture
        // background gives null.
        var bgPr = bg?.Elements().FirstOrDefault(e => e.Name.LocalName == "bgPr");
        var solid = bgPr?.Elements().FirstOrDefault(e => e.Name.LocalName == "solidFill");
        if (solid == null)
            return null;
        // Without a theme the palette is null, so scheme colours may not resolve.
        var colours = ToDrawingMlTheme(theme)?.Colors;
        return DrawingMlColors.ReadColor(solid, colours);
    }

    private static PptxTheme? ReadTheme(ZipArchive archive)
    {
        // Only the first slideMaster relationship of the presentation decides the theme. Its theme
        // target is resolved against the master's directory.
        var masterTarget = FindTargetByType(archive, "ppt/_rels/presentation.xml.rels", "slideMaster");
        if (masterTarget == null)
            return null;
        var masterPath = NormalizePath("ppt", masterTarget);
        var themeTarget = FindTargetByType(archive, RelsPathFor(masterPath), "theme");
        if (themeTarget == null)
            return null;
        var themePath = NormalizePath(DirectoryOf(masterPath), themeTarget);
        var themeXml = LoadXml(archive, themePath);
        return themeXml == null ? null : ReadThemeXml(themeXml);
    }

    private static PptxTheme? ReadThemeXml(XDocument themeXml)
    {
        var theme = DrawingMlReader.ReadTheme(themeXml.Root);
        // Theme roles that the DrawingML reader cannot resolve fall back to "000000".
        string colorOf(string role) => theme.Colors.Resolve(role) ?? "000000";
        if (theme == null)
            return null;
        return new PptxTheme(
            new PptxThemeColors(
                colorOf("dk1"), colorOf("lt1"), colorOf("dk2"), colorOf("lt2"),
                colorOf("accent1"), colorOf("accent2"), colorOf("accent3"),
                colorOf("accent4"), colorOf("accent5"), colorOf("accent6")),
            new PptxThemeFonts(theme.MajorLatin, theme.MinorLatin));
    }

    /// <summary>grpSp: Kind-Frames aus dem Koordinatensystem der Gruppe (chOff/chExt)
    /// in die Koordinaten der Gruppe (off/ext) transformieren (reine Skalierung und Verschiebung).</summary>
    private static PptxShape? ReadGroupShape(ZipArchive archive, XElement grpSp, Dictionary<string, string> slideRels, string slidePath, PptxTheme? theme)
    {
        // Needs xfrm with off, ext, chOff and chExt all present. Otherwise the group and every
        // child in it are dropped.
        var grpSpPr = grpSp.Elements().FirstOrDefault(e => e.Name.LocalName == "grpSpPr");
        var xfrm = grpSpPr?.Elements().FirstOrDefault(e => e.Name.LocalName == "xfrm");
        var off = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "off");
        var ext = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "ext");
        var chOff = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "chOff");
        var chExt = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "chExt");
        if (off == null || ext == null || chOff == null || chExt == null)
            return null;
        var gx = EmuToPoint(Attr(off, "x"));
        var gy = EmuToPoint(Attr(off, "y"));
        var gw = EmuToPoint(Attr(ext, "cx"));
        var gh = EmuToPoint(Attr(ext, "cy"));
        var cx = EmuToPoint(Attr(chOff, "x"));
        var cy = EmuToPoint(Attr(chOff, "y"));
        var cw = EmuToPoint(Attr(chExt, "cx"));
        var ch = EmuToPoint(Attr(chExt, "cy"));
        // A zero or negative size in either system gives no group, which also avoids dividing by
        // zero when the scales are computed.
        if (gw <= 0 || gh <= 0 || cw <= 0 || ch <= 0)
            return null;
        // Scale from the children's coordinate space to the group's size. For example, ext 200 pt
        // over chExt 400 pt gives 0.5.
        var sx = gw / cw;
        var sy = gh / ch;
        var children = new List<PptxShape>();
        foreach (var child in grpSp.Elements())
        {
            var kind = child.Name.LocalName;
            // graphicFrame children such as tables or charts are not read inside groups.
            // Placeholder inheritance is turned off by passing NoPlaceholders.
            PptxShape? read = kind switch
            {
                "sp" => ReadTextShape(child, NoPlaceholders, theme, SlideImages(archive, slideRels, slidePath)),
                "pic" => ReadPictureShape(archive, child, slideRels, slidePath, NoPlaceholders),
                "grpSp" => ReadGroupShape(archive, child, slideRels, slidePath, theme),
                _ => null,
            };
            if (read == null)
                continue;
            // Position relativ zu chOff skaliert und auf off verschoben; Groesse skaliert.
            children.Add(MapIntoGroup(read, gx, gy, cx, cy, sx, sy));
        }
        if (children.Count == 0)
            return null;
        // A group with no readable children is dropped. Its frame is the group's own off/ext.
        return new PptxShape(PptxShapeKind.Group, gx, gy, gw, gh, Array.Empty<PptxParagraph>(), null, null, null, Children: children);
    }

    /// <summary>Position relativ zu chOff skaliert und auf off verschoben; Groesse skaliert; verschachtelte Kinder ebenso.</summary>
    private static PptxShape MapIntoGroup(PptxShape shape, double gx, double gy, double cx, double cy, double sx, double sy) => shape with
    {
        XPt = gx + ((shape.XPt - cx) * sx),
        YPt = gy + ((shape.YPt - cy) * sy),
        WidthPt = shape.WidthPt * sx,
        HeightPt = shape.HeightPt * sy,
        Children = shape.Children?.Select(c => MapIntoGroup(c, gx, gy, cx, cy, sx, sy)).ToList(),
    };

    /// <summary>graphicFrame mit c:chart-Relation -> Chart-Part (c:chartSpace) -> PptxChartData.</summary>
    private static PptxShape? ReadChartShape(ZipArchive archive, XElement graphicFrame, Dictionary<string, string> slideRels, string slidePath, PptxTheme? theme)
    {
        // Unlike tables, charts need a direct p:xfrm with both off and ext. A missing frame or
        // non-positive size means no chart shape.
        var xfrm = graphicFrame.Elements().FirstOrDefault(e => e.Name.LocalName == "xfrm");
        var off = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "off");
        var ext = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "ext");
        if (off == null || ext == null)
            return null;
        var x = EmuToPoint(Attr(off, "x"));
        var y = EmuToPoint(Attr(off, "y"));
        var w = EmuToPoint(Attr(ext, "cx"));
        var h = EmuToPoint(Attr(ext, "cy"));
        if (w <= 0 || h <= 0)
            return null;
        // The first c:chart element below the frame gives the relationship id of the chart part.
        var chartEl = Descendants(graphicFrame, "chart").FirstOrDefault();
        var rid = chartEl == null ? null : RelationshipId(chartEl);
        if (rid == null || !slideRels.TryGetValue(rid, out var target))
            return null;
        var chartPath = NormalizePath(DirectoryOf(slidePath), target);
        var chartXml = LoadXml(archive, chartPath);
        // If the chart part is missing or ParseChart yields no series, the frame is not a chart.
        // The caller then goes on to try SmartArt.
        var data = chartXml == null ? null : ParseChart(chartXml, theme);
        var ph = ReadPlaceholderRef(graphicFrame);
        return data == null
            ? null
            : new PptxShape(PptxShapeKind.Chart, x, y, w, h, Array.Empty<PptxParagraph>(), null, null, null, Chart: data, Ph: ph?.Type, PhIdx: ph?.Idx ?? 0);
    }

    /// <summary>SmartArt: standardmaessig die gerenderte drawing-Ebene rekursiv
    /// lesen (native Formen bleiben sichtbar); scheitert das Lesen oder liefert es keine
    /// Formen, faellt es auf die Knotentexte als Absaetze zurueck.</summary>
    private static PptxShape? ReadSmartArtShape(ZipArchive archive, XElement graphicFrame, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders, PptxTheme? theme)
    {
        // Without dgm:relIds the frame is not SmartArt. Position and size default to 0 when xfrm,
        // off or ext are missing.
        var relIds = Descendants(graphicFrame, "relIds").FirstOrDefault();
        if (relIds == null)
            return null;
        var xfrm = graphicFrame.Elements().FirstOrDefault(e => e.Name.LocalName == "xfrm");
        var off = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "off");
        var ext = xfrm?.Elements().FirstOrDefault(e => e.Name.LocalName == "ext");
        var x = off == null ? 0d : EmuToPoint(Attr(off, "x"));
        var y = off == null ? 0d : EmuToPoint(Attr(off, "y"));
        var w = ext == null ? 0d : EmuToPoint(Attr(ext, "cx"));
        var h = ext == null ? 0d : EmuToPoint(Attr(ext, "cy"));

        var diagram = FindDiagramDrawingTree(archive, relIds, slideRels, slidePath);
        if (diagram != null)
        {
            try
            {
                // Diagram shapes are read with insideDiagram set, so a graphicFrame inside the
                // drawing cannot start another SmartArt read. They use the slide's rels and
                // placeholders.
                var shapes = ReadShapesFromTree(archive, diagram, slideRels, slidePath, placeholders, theme, insideDiagram: true);
                if (shapes.Count > 0)
                    return new PptxShape(PptxShapeKind.Group, x, y, w, h, Array.Empty<PptxParagraph>(), null, null, null, Children: shapes);
            }
            catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
            {
                // Lesefehler der drawing-Ebene: Text-Fallback unten.
            }
        }

        // Falls back to the node texts both when there is no drawing part and when reading it gave
        // no shapes or threw one of the caught exceptions.
        return new PptxShape(
            PptxShapeKind.SmartArt, x, y, w, h,
            SmartArtNodeParagraphs(archive, relIds, slideRels, slidePath), null, null, null);
    }

    private static IReadOnlyList<PptxParagraph> SmartArtNodeParagraphs(ZipArchive archive, XElement relIds, Dictionary<string, string> slideRels, string slidePath)
    {
        // The dm relationship id on relIds points to the diagram data part, which holds the node
        // texts.
        var dmRelId = RelAttr(relIds, "dm");
        if (dmRelId == null || !slideRels.TryGetValue(dmRelId, out var dmTarget))
            return Array.Empty<PptxParagraph>();
        var dataPath = NormalizePath(DirectoryOf(slidePath), dmTarget);
        var nodes = DrawingMlDiagramData.NodeLines(LoadXml(archive, dataPath)?.Root);
        if (nodes.Count == 0)
            return Array.Empty<PptxParagraph>();
        var paragraphs = new List<PptxParagraph>(nodes.Count);
        foreach (var (level, nodeText) in nodes.Select(n => (n.Level, n.Text)))
        {
            // Text-Fallback fuer SmartArt-Instanzen ohne (oder mit nicht renderbarem)
            // drawing-Part: die Inhalte bleiben so sichtbar.
            var indent = level == 0 ? string.Empty : new string('\u00a0', 4 * Math.Min(level, 8)) + "• ";
            paragraphs.Add(new PptxParagraph(
                new[] { new PptxRun(indent + nodeText, Bold: level == 0, false, 11d, null, null) },
                PptxAlign.Left, PptxBulletKind.None, null, 0, 0d, SzPerPoint, null));
        }
        return paragraphs;
    }

    private static XElement? FindDiagramDrawingTree(ZipArchive archive, XElement relIds, Dictionary<string, string> slideRels, string slidePath)
    {
        // Same dm lookup as the text fallback. Both paths need the data part to resolve through
        // the slide's rels.
        var dmRelId = RelAttr(relIds, "dm");
        if (dmRelId == null || !slideRels.TryGetValue(dmRelId, out var dmTarget))
            return null;
        var dataPath = NormalizePath(DirectoryOf(slidePath), dmTarget);
        var dataXml = LoadXml(archive, dataPath);
        if (dataXml?.Root == null)
            return null;

        // Zuerst dataModelExt/@relId ueber die Folien-Relationen aufloesen;
        // Fallback: Relation vom Typ diagramDrawing der data-Part.
        var extId = dataXml.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "dataModelExt")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "relId")?.Value;
        if (extId != null && slideRels.TryGetValue(extId, out var dataExtTarget))
        {
            var drawingPath = NormalizePath(DirectoryOf(slidePath), dataExtTarget);
            var drawingRoot = LoadXml(archive, drawingPath)?.Root;
            if (drawingRoot != null)
            {
                // Only an spTree that is a direct child of the drawing root is accepted. Otherwise
                // the second route is tried.
                var directDrawing = drawingRoot.Elements().FirstOrDefault(e => e.Name.LocalName == "spTree");
                if (directDrawing != null)
                    return directDrawing;
            }
        }

        var dataRels = RelsPathFor(dataPath);
        // Second route: a relationship of type diagramDrawing in the data part's own rels, with
        // its target resolved against the data part's directory.
        var drawingTarget = FindTargetByType(archive, dataRels, "diagramDrawing");
        if (drawingTarget == null)
            return null;
        var drawingRels = NormalizePath(DirectoryOf(dataPath), drawingTarget);
        var dataCacheRoot = LoadXml(archive, drawingRels)?.Root;
        return dataCacheRoot?.Elements().FirstOrDefault(e => e.Name.LocalName == "spTree");
    }

    private static PptxChartData? ParseChart(XDocument chartXml, PptxTheme? theme)
    {
        // Geteilter OOXML-Chart-Pfad: eine Serie pro <c:ser>; die Kategorien der ersten
        // Serie dienen als Beschriftung.
        var parsed = DrawingMlChartReader.Read(Descendants(chartXml.Root, "plotArea").FirstOrDefault(),
            new[] { "barChart", "lineChart", "pieChart", "bar3DChart", "line3DChart", "pie3DChart", "ofPieChart", "doughnutChart", "areaChart", "area3DChart", "scatterChart", "bubbleChart", "radarChart", "stockChart" });
        if (parsed == null || parsed.Series.Count == 0)
            return null;
        var kind = parsed.PlotElement switch
        {
            "lineChart" or "line3DChart" => ChartKind.Line,
            "pieChart" or "pie3DChart" or "ofPieChart" => ChartKind.Pie,
            "doughnutChart" => ChartKind.Doughnut,
            "areaChart" or "area3DChart" => ChartKind.Area,
            "scatterChart" => ChartKind.Scatter,
            "bubbleChart" => ChartKind.Bubble,
            "radarChart" => ChartKind.Radar,
            "stockChart" => ChartKind.Stock,
            _ => ChartKind.Bar,
        };
        var series = parsed.Series.Select(s => new PptxChartSeries(s.Name ?? string.Empty,
            s.Values.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d).ToList())).ToList();
        // Themenfarben, Achsen und Layout-Rahmen liefert der geteilte DrawingML-Chart-Builder.
        var themedTheme = ToDrawingMlTheme(theme);
        var document = DrawingMlChartBuilder.Build(chartXml.Root, themedTheme);
        // Categories come only from the first series. Themed frame details such as axes and layout
        // come from a separate build of the full chartSpace.
        return new PptxChartData(kind, series, parsed.Series[0].CategoryStrings.ToArray()) { Frame = document.Chart, SourcePlotElement = parsed.PlotElement };
    }

    private static PptxAlign ReadAlign(XElement paragraph)
    {
        var pPr = paragraph.Elements().FirstOrDefault(e => e.Name.LocalName == "pPr");
        // Only "ctr" and "r" are mapped. Justified, distributed and missing values all give left
        // alignment.
        return Attr(pPr, "algn") switch
        {
            "ctr" => PptxAlign.Center,
            "r" => PptxAlign.Right,
            _ => PptxAlign.Left,
        };
    }

    private static PptxShape? ReadPictureShape(ZipArchive archive, XElement pic, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Index), FrameGeometry> placeholders)
    {
        // Pictures inherit placeholder frames the same way text shapes do. Without any frame, the
        // picture is dropped.
        var frame = ReadFrame(pic) ?? ResolveInheritedFrame(pic, placeholders);
        if (frame is not { } f)
            return null;
        var blipFill = pic.Elements().FirstOrDefault(e => e.Name.LocalName == "blipFill");
        var blip = blipFill?.Elements().FirstOrDefault(e => e.Name.LocalName == "blip");
        if (blip == null)
            return null;
        // The blip's r:embed must resolve through the slide rels to a non-empty part. Otherwise
        // nothing is returned.
        var relId = RelationshipEmbed(blip);
        if (relId == null || !slideRels.TryGetValue(relId, out var target))
            return null;
        var resolved = NormalizePath(DirectoryOf(slidePath), target);
        var bytes = ReadBytes(archive, resolved);
        if (bytes == null || bytes.Length == 0)
            return null;
        // a:srcRect (1/1000 Prozent) als Beschnittanteile 0..1; fehlende oder ungueltige
        // Seiten bleiben unbeschnitten.
        var srcRect = blipFill?.Elements().FirstOrDefault(e => e.Name.LocalName == "srcRect");
        double CropOf(string localName)
        {
            if (srcRect == null)
                return 0d;
            var raw = Attr(srcRect, localName);
            // srcRect values are thousandths of a percent, so 25000 gives a crop of 0.25. Results
            // are clamped to 0..1, and negative extends become 0.
            return !string.IsNullOrEmpty(raw) && double.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
                ? Math.Clamp(v / 100000d, 0d, 1d)
                : 0d;
        }
        var ph = ReadPlaceholderRef(pic);
        return new PptxShape(
            PptxShapeKind.Picture, f.X, f.Y, f.W, f.H, Array.Empty<PptxParagraph>(), bytes, null, null,
            Ph: ph?.Type, PhIdx: ph?.Idx ?? 0,
            InheritedFrame: ReadFrame(pic) == null && ph.HasValue,
            RotationDeg: f.RotationDeg, FlipH: f.FlipH, FlipV: f.FlipV,
            CropLPct: CropOf("l"), CropTPct: CropOf("t"), CropRPct: CropOf("r"), CropBPct: CropOf("b"));
    }

    /// <summary>
    /// DrawingML-Ebene <c>p:xfrm</c> (Folien-/Layout-/Masterebene; Gruppen liegen rekursiv
    /// in <see cref="ReadGroupShape"/>).
    /// </summary>
    private static FrameGeometry? ReadFrame(XElement shape)
    {
        // The first xfrm anywhere in the element is used, whether it is spPr/a:xfrm or p:xfrm.
        // Rotation and flips come through with the position.
        var transform = DrawingMlReader.ReadTransform(Descendants(shape, "xfrm").FirstOrDefault());
        if (transform is not { } t)
            return null;
        return new FrameGeometry(t.XPt, t.YPt, t.WidthPt, t.HeightPt, t.RotationDeg, t.FlipH, t.FlipV);
    }

    private static XDocument? LoadXml(ZipArchive archive, string path)
    {
        var entry = archive.GetEntry(path);
        if (entry == null)
            return null;
        try
        {
            using var stream = entry.Open();
            // DTD processing is prohibited and no resolver is set, so the XML reader does not
            // follow external references.
            var settings = new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit };
            using var reader = XmlReader.Create(stream, settings);
            return XDocument.Load(reader);
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException)
        {
            // Malformed XML or a corrupt ZIP entry gives null like a missing part, so callers
            // treat both as absent.
            return null;
        }
    }

    private static byte[]? ReadBytes(ZipArchive archive, string path)
    {
        var entry = archive.GetEntry(path);
        if (entry == null)
            return null;
        // Copies the whole entry into memory, and a missing entry gives null.
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>Beziehungen (Id -> Ziel) ueber den geteilten OPC-Paket-Leser; bei doppelter Id gewinnt die letzte.</summary>
    private static Dictionary<string, string> ReadRelationships(ZipArchive archive, string relsPath) =>
        OpcPaket.LiesBeziehungen(archive, relsPath).GroupBy(static b => b.Id, StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.Last().Ziel, StringComparer.Ordinal);

    /// <summary>Beziehungen (Id -> Typ, Ziel) ueber den geteilten OPC-Paket-Leser; bei doppelter Id gewinnt die letzte.</summary>
    private static Dictionary<string, (string Typ, string Ziel)> ReadTypedRelationships(
        ZipArchive archive, string relsPath) =>
        OpcPaket.LiesBeziehungen(archive, relsPath).GroupBy(static b => b.Id, StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => (g.Last().Typ, g.Last().Ziel), StringComparer.Ordinal);

    /// <summary>
    /// These helpers hand OPC path rules to OpcPaket: the rels part of a part, a part's directory,
    /// and resolving a target against a base directory.
    /// </summary>
    private static string RelsPathFor(string partPath) => OpcPaket.BeziehungsPfad(partPath);

    private static string DirectoryOf(string path) => OpcPaket.Verzeichnis(path);

    private static string NormalizePath(string baseDir, string target) => OpcPaket.LoeseZiel(baseDir, target);

    /// <summary>
    /// Matches by local name only, so elements from any namespace prefix are found. A null root
    /// gives an empty sequence.
    /// </summary>
    private static IEnumerable<XElement> Descendants(XElement? root, string localName) =>
        root == null ? Array.Empty<XElement>() : root.Descendants().Where(e => e.Name.LocalName == localName);

    /// <summary>
    /// Returns the first attribute with the local name in any namespace. A null element or missing
    /// attribute gives an empty string, never null.
    /// </summary>
    private static string Attr(XElement? element, string localName)
    {
        if (element == null)
            return string.Empty;
        foreach (var attr in element.Attributes())
            if (attr.Name.LocalName == localName)
                return attr.Value;
        return string.Empty;
    }

    private static string? RelationshipId(XElement element) => RelAttr(element, "id");

    private static string? RelationshipEmbed(XElement element) => RelAttr(element, "embed");

    /// <summary>Relationship-Referenz (Id, embed, ...); nur Attribute im
    /// Relationships-Namensraum werden beruecksichtigt.</summary>
    private static string? RelAttr(XElement element, string localName)
    {
        foreach (var attr in element.Attributes())
            if (attr.Name.LocalName == localName && attr.Name.NamespaceName == RelationshipsNs)
                return string.IsNullOrEmpty(attr.Value) ? null : attr.Value;
        return null;
    }

    private const string RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Null, empty or non-numeric values give 0 pt. For example, "12700" gives 1 pt.
    /// </summary>
    private static double EmuToPoint(string? emu) =>
        double.TryParse(emu, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value / EmuPerPoint
            : 0d;

    /// <summary>
    /// A shape frame in points with rotation in degrees and flip flags, as taken from
    /// DrawingMlReader.ReadTransform.
    /// </summary>
    private readonly record struct FrameGeometry(double X, double Y, double W, double H, double RotationDeg, bool FlipH, bool FlipV);
}

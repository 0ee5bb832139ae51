/*
 * Converts a parsed VSDX drawing into a layout document and returns it wrapped as a KdocDocument
 * together with the reader's report. Convert first collects the embedded fonts. For each page it
 * then adds a custom-sized page and registers the page's layers document-wide. Each shape then
 * emits, in order, its geometry objects, an image frame and a text frame. Index ranges recorded
 * per shape tie emitted objects back to their shape, so layer names, Visio attachments and finally
 * group nesting can be applied afterwards. Source lengths are in inches and are multiplied by 72
 * to get points.
 */
using System.Globalization;
using System.Security.Cryptography;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.DrawingMl;
using Wellavik.PDFTools.ImageConversion;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Metafile;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Wandelt ein gelesenes VSDX ins Arbeitsdokument (<c>.kdoc</c>).
/// </summary>
public static class VsdxToKdoc
{
    /// <summary>
    /// Points per inch. Every length read from the drawing passes through this factor, mostly via
    /// Punkt.
    /// </summary>
    private const double ZollInPunkt = 72d;
    /// <summary>
    /// Upper clamp for page width and height in inches; 200 inches gives a page edge of 14400 pt.
    /// </summary>
    private const double GroessteSeiteZoll = 200d;
    /// <summary>
    /// Straight segments per flattened cubic curve. IstEllipse depends on it, because a closed path
    /// of four curves flattens to exactly 4 × 8 = 32 points.
    /// </summary>
    private const int KurvenSchritte = 8;
    /// <summary>
    /// Edge length in points of the square area given to each comment note.
    /// </summary>
    private const double NotizKante = 18d;
    /// <summary>
    /// Maximum number of parent steps KnotenFuer follows; a group nested deeper is attached to the
    /// page root instead.
    /// </summary>
    private const int GruppenTiefe = 32;

    /// <summary>Kennung eines Textstuecks, das sich nicht darstellen laesst.</summary>
    private const string KdocNichtDarstellbar = "VSDX_KDOC_TEXT_NICHT_DARSTELLBAR";

    /// <summary>Eine Leerzeile, die einen leeren Absatz haelt.</summary>
    private const char Leerzeile = '\u00A0';

    /// <summary>
    /// Fuegt ein eingebettetes Bild als Bildrahmen ein; ueber die Formflaeche
    /// hinausragende Anteile eines zugeschnittenen Bitmaps werden beschnitten.
    /// </summary>
    private static void BaueBild(LayoutPage seite, VsdxShape shape, VsdxReadReport bericht)
    {
        // Convert calls this only when shape.Image is not null, which is why the null-forgiving
        // operator holds here.
        var image = shape.Image!;
        // Matrix, data and offset are copied into locals because the mirroring branch replaces
        // them.
        var matrix = image.Transform;
        var daten = image.Data;
        var breite = image.ShapeWidth;
        var versatzX = image.OffsetX;

        // Ein Bildrahmen kennt keine Spiegelung: die Matrix wird entspiegelt und
        // ein Bitmap selbst gespiegelt; eine Metadatei bleibt ungespiegelt.
        if (matrix.IsMirrored)
        {
            // Negating A and B flips the local x axis, and adding A·width and B·width to E and F
            // moves the origin to the right edge, so that new(x) equals old(width − x). Example: A
            // = −1, B = 0, E = 5, width 2 gives A = 1 and E = 3, so local x 0 now lands where old
            // x 2 did (−2 + 5 = 3).
            matrix = new VsdxMatrix(-matrix.A, -matrix.B, matrix.C, matrix.D, matrix.A * breite + matrix.E, matrix.B * breite + matrix.F);
            // The image offset is mirrored inside the shape width. Example: shape width 4, offset
            // 0.5, image width 2 gives a new offset of 4 − 0.5 − 2 = 1.5.
            versatzX = breite - image.OffsetX - image.Width;

            // Only raster data can be flipped pixel by pixel. When SpiegleWaagerecht returns null,
            // the image goes the same way as a metafile: it keeps unmirrored data and a warning is
            // added.
            if (image.Kind == VsdxImageKind.Raster && SpiegleWaagerecht(daten!) is { } gespiegelt)
            {
                daten = gespiegelt;
                bericht.Add(
                    VsdxFindingSeverity.Info,
                    "VSDX_KDOC_BILD_GESPIEGELT",
                    "Ein gespiegeltes Bild wurde mit gespiegelten Bildpunkten (als PNG) uebernommen - ein Bildrahmen kennt keine Spiegelung.");
            }
            else
            {
                bericht.Add(
                    VsdxFindingSeverity.Warning,
                    "VSDX_KDOC_BILD_SPIEGELUNG_VERLOREN",
                    "Ein gespiegeltes Bild (Metadatei) steht im Arbeitsdokument an seiner Stelle, aber ungespiegelt.");
            }
        }

        // Die Bildflaeche und ihre Schnittmenge mit der Formflaeche.
        var (verbR, verbU) = (versatzX, image.OffsetY);
        // These two lines give the image rectangle in shape-local inches, with the left/bottom
        // corner at the offset and the opposite corner offset plus size.
        var (verbRe, verbO) = (versatzX + image.Width, image.OffsetY + image.Height);
        // Clamping to the shape rectangle yields the visible part. Example: offset −1, image width
        // 4, shape width 2 gives image x from −1 to 3 and visible x from 0 to 2.
        var (sr, su) = (Math.Max(verbR, 0d), Math.Max(verbU, 0d));
        var (so, sl) = (Math.Min(verbRe, breite), Math.Min(verbO, image.ShapeHeight));

        // Nur ein zugeschnittenes Bitmap wird auf die Schnittmenge beschnitten.
        var istBeschnitten = image.IsCropped;
        // Metafiles and uncropped bitmaps keep their full image rectangle as the frame; a cropped
        // metafile is additionally reported, because its crop is dropped.
        if (image.Kind == VsdxImageKind.Metafile || !istBeschnitten)
        {
            if (istBeschnitten)
            {
                bericht.Add(
                    VsdxFindingSeverity.Warning,
                    "VSDX_KDOC_BILD_ZUSCHNITT_GENAEHERT",
                    "Der Zuschnitt einer eingebetteten Metadatei wird im Arbeitsdokument nicht uebernommen - sie steht ganz da.");
            }

            (sr, su, so, sl) = (verbR, verbU, verbRe, verbO);
        }
        else if (so - sr <= 1e-9 || sl - su <= 1e-9)
        {
            bericht.Add(
                VsdxFindingSeverity.Info,
                "VSDX_KDOC_BILD_UNSICHTBAR",
                "Ein eingebettetes Bild liegt ganz ausserhalb seines Shapes und ist nicht zu sehen; es wurde nicht uebernommen.");
            return;
        }

        // The frame size in points comes from the visible rectangle, or from the full image
        // rectangle in the uncropped case.
        var rahmenBreite = Punkt(so - sr);
        var rahmenHoehe = Punkt(sl - su);
        // The rectangle's centre is mapped through the shape matrix. Because the frame is later
        // positioned from this centre, rotating the frame about its centre keeps it where the
        // shape put it.
        var mitte = matrix.Apply((sr + so) / 2d, (su + sl) / 2d);
        // The rotation is read from the matrix's first column in degrees; for example A = 0, B = 1
        // gives 90. Values within 1e-9 of zero are snapped to exactly 0.
        var winkel = Math.Atan2(matrix.B, matrix.A) * 180d / Math.PI;
        if (Math.Abs(winkel) < 1e-9)
        {
            winkel = 0d;
        }

        LayoutObject objekt;
        try
        {
            // Raster data gets the image offset relative to the visible corner (zero or negative
            // when cropped). Metafile data is converted to a PDF page frame that does not keep its
            // aspect ratio, so it fills the frame exactly.
            objekt = image.Kind == VsdxImageKind.Raster
                ? BildrahmenMitZuschnitt(daten!, istBeschnitten, verbR - sr, verbU - su, image.Width, image.Height, so - sr, bericht)
                : new PdfPageFrame(MetafileToPdf.Convert(daten!))
                {
                    PreserveAspectRatio = false,
                    SourcePath = Ressourcenname(daten!, ".pdf"),
                };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException)
        {
            // Any of the three caught exception kinds from decoding or conversion drops the image
            // entirely; the page gets nothing for it and the report gets a warning.
            bericht.Add(
                VsdxFindingSeverity.Warning,
                "VSDX_BILD_UNLESBAR",
                "Ein eingebettetes Bild liess sich nicht ins Arbeitsdokument uebernehmen; es fehlt dort.");
            return;
        }

        // Frame position is the top-left corner derived from the mapped centre minus half the
        // frame size.
        objekt.X = Punkt(mitte.X) - (rahmenBreite / 2d);
        objekt.Y = Punkt(mitte.Y) - (rahmenHoehe / 2d);
        objekt.FrameSize = new Size(rahmenBreite, rahmenHoehe);
        objekt.Rotation = winkel;
        // The image object is appended after the shape's geometry objects, so the index range
        // Convert records for the shape includes it.
        seite.Add(objekt);
    }

    /// <summary>
    /// Baut einen ImageFrame. Ist das Bild beschnitten, wird der sichtbare Teil
    /// ueber den Zuschnitt des Bildrahmens gewaehlt; ist das Bild in seiner Form
    /// verzerrt, bleibt es unbeschnitten und der Bericht meldet es.
    /// </summary>
    private static ImageFrame BildrahmenMitZuschnitt(byte[] daten, bool beschnitten, double versatzX, double versatzY, double bildBreite, double bildHoehe, double rahmenBreite, VsdxReadReport bericht)
    {
        // Stretch fit makes the bitmap fill the frame. The resource name combines a data hash with
        // the extension VsdxBildformat derives from the bytes.
        var frame = new ImageFrame(daten, ImageFit.Stretch)
        {
            SourcePath = Ressourcenname(daten, VsdxBildformat.Endung(daten)),
        };
        // Without a crop the frame shows the whole bitmap as is.
        if (!beschnitten)
        {
            return frame;
        }

        // The pixel aspect ratio of the decoded bitmap is what the crop would keep.
        var bildSeitenverhaeltnis = (double)frame.PixelWidth / frame.PixelHeight;
        // A relative deviation above 1% between the shape-space ratio and the pixel ratio counts
        // as distortion. Example: 200×100 pixels (ratio 2) in a 4×2.1 inch rectangle (ratio
        // ≈1.905) differs by 0.095, which exceeds 0.02, so the crop is skipped.
        if (Math.Abs(bildBreite / bildHoehe - bildSeitenverhaeltnis) > 0.01 * bildSeitenverhaeltnis)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_KDOC_BILD_ZUSCHNITT_GENAEHERT", "Ein zugeschnittenes Bild ist in seinem Shape verzerrt; der Zuschnitt des Bildrahmens haelt das Seitenverhaeltnis, deshalb wird der sichtbare Teil gestreckt uebernommen.");
            return frame;
        }

        // The scale passed to Crop is full image width over visible width; for example a 3 inch
        // image showing 2 inches gives 1.5. The offsets are converted to points.
        return frame.Crop(bildBreite / rahmenBreite, Punkt(versatzX), Punkt(versatzY));
    }

    /// <summary>
    /// Spiegelt ein Bitmap waagerecht - seine Bildpunkte und seine Transparenz
    /// gemeinsam - und schreibt es als PNG.
    /// <c>null</c>, wo das Bild sich nicht lesen oder nicht schreiben laesst.
    /// </summary>
    private static byte[]? SpiegleWaagerecht(byte[] daten)
    {
        try
        {
            // ToRgba yields four bytes per pixel, which the index arithmetic below relies on.
            var bild = ImageConverter.ToRgba(daten);
            ReadOnlySpan<byte> pixel = bild.Pixels;
            // Colour and alpha go into separate planes because the PNG writer takes three-channel
            // colour plus a separate transparency array.
            var farben = new byte[bild.Width * bild.Height * 3];
            var transparenz = new byte[bild.Width * bild.Height];
            for (var y = 0; y < bild.Height; y++)
            {
                for (var x = 0; x < bild.Width; x++)
                {
                    // Each row is read back to front. Example: width 10, target x 0 reads source
                    // column 9.
                    var von = (y * bild.Width + (bild.Width - 1 - x)) * 4;
                    var nach = (y * bild.Width + x) * 3;
                    farben[nach] = pixel[von];
                    farben[nach + 1] = pixel[von + 1];
                    farben[nach + 2] = pixel[von + 2];
                    transparenz[y * bild.Width + x] = pixel[von + 3];
                }
            }

            // The result is always PNG, whatever format the input had; the caller's resource name
            // then uses the PNG extension.
            return PngEncoder.WriteTrueColor(bild.Width, bild.Height, farben, 3, transparenz);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Null tells BaueBild to keep the original bytes and report the lost mirroring.
            return null;
        }
    }

    /// <summary>
    /// Der Ressourcenname eines eingebetteten Bildes, gebildet aus dem Hash seiner Daten.
    /// </summary>
    private static string Ressourcenname(byte[] daten, string endung)
        => "resources/visio-bild-" +
           System.Convert.ToHexString(SHA256.HashData(daten), 0, 8).ToLowerInvariant() + endung;

    /// <summary>
    /// Konvertiert einen Datenstrom in eine <see cref="KdocDocument"/>. Abweichungen
    /// meldet der Konverter im Bericht.
    /// </summary>
    public static VsdxToKdocResult Convert(ReadOnlyMemory<byte> vsdx)
        => Convert(vsdx, null);

    /// <summary><see cref="Convert(ReadOnlyMemory{byte})"/> mit gegebenen Optionen.</summary>
    public static VsdxToKdocResult Convert(ReadOnlyMemory<byte> vsdx, VsdxConversionOptions? options)
    {
        // The reader's report is used for every later finding, so the result carries parse and
        // conversion findings together.
        var lese = VsdxReader.Read(vsdx);
        var bericht = lese.Report;
        var layout = new LayoutDocument();
        // Font set built from the document and options; null means nothing is embedded and text
        // layout works without it.
        var schriften = VsdxTextFonts.Build(lese.Document, options, bericht);
        if (schriften is not null)
        {
            foreach (var (familie, daten) in schriften.Embedded)
            {
                // Fonts are keyed by family; a repeated family overwrites the earlier entry.
                layout.EmbeddedFonts[familie] = daten;
            }
        }

        foreach (var vPage in lese.Document.Pages)
        {
            // Die Seitenmasse werden auf 0,1 bis 200 Zoll je Achse begrenzt.
            var breitePt = Math.Clamp(vPage.Width, 0.1, GroessteSeiteZoll) * ZollInPunkt;
            // Each axis is clamped to 0.1–200 inches before converting. Example: a width of 0
            // gives 7.2 pt, and a width of 300 gives 14400 pt.
            var hoehePt = Math.Clamp(vPage.Height, 0.1, GroessteSeiteZoll) * ZollInPunkt;
            // Pages are added in the order of the drawing's pages.
            var seite = layout.AddPage(PageSize.Custom(breitePt, hoehePt, LengthUnit.Points));

            // Je Form merken wir den Bereich der Objekte, die sie in der Zielseite
            // ergeben hat, und bauen die Gruppen erst danach.
            var zuordnung = new List<Zuordnung>();

            // Die Ebenen der Seite dokumentweit anlegen.
            var ebenenNamen = UebernimmEbenen(layout, vPage, bericht);

            foreach (var shape in vPage.Shapes)
            {
                // Builders only append to the page, so the objects at indices from here up to the
                // count after the shape belong to this shape.
                var anfang = seite.Objects.Count;

                // Verbund may merge a shape's geometries into one; when it returns null, each
                // geometry is built on its own.
                var verbund = VsdxGeometrien.Verbund(shape);
                IReadOnlyList<VsdxGeometry> geometrien = verbund is null
                    ? shape.Geometries
                    : [verbund];
                // One index range per geometry, tagged with its geometry number, so
                // SetzeVisioAnteil can attach the right geometry index.
                var benachbart = new List<(int Anfang, int Ende, int Geometrie)>(geometrien.Count);
                for (var teilnr = 0; teilnr < geometrien.Count; teilnr++)
                {
                    var zeileAnfang = seite.Objects.Count;
                    BaueGeometrie(seite, shape, geometrien[teilnr], bericht);
                    benachbart.Add((zeileAnfang, seite.Objects.Count, teilnr));
                }

                // The image follows the geometry and the text comes last, so text is drawn above
                // both.
                if (shape.Image is not null)
                {
                    BaueBild(seite, shape, bericht);
                }

                if (shape.TextBody is not null)
                {
                    BaueText(seite, shape, bericht, schriften);
                }

                // Jedes Objekt der Form bekommt die Namen ihrer Ebenen.
                for (var i = anfang; i < seite.Objects.Count; i++)
                {
                    // Layer indices the page does not define are skipped, and a name already
                    // present on the object is not added twice.
                    foreach (var index in shape.Layers)
                    {
                        if (ebenenNamen.TryGetValue(index, out var name) && !seite.Objects[i].LayerNames.Contains(name))
                        {
                            seite.Objects[i].LayerNames.Add(name);
                        }
                    }
                }

                // A final range covers whatever the image and text added, tagged with geometry 0.
                // It starts at the end of the last geometry range, or at anfang when there were
                // none. Example: geometry ranges 0–2 and 2–3, with image and text ending at 5, add
                // (3, 5, 0).
                benachbart.Add((benachbart.Count > 0 ? benachbart[^1].Ende : anfang, seite.Objects.Count, 0));
                SetzeVisioAnteil(seite, shape, benachbart);

                // This range is valid only until Gruppiere rebuilds the page's object list.
                zuordnung.Add(new Zuordnung(anfang, seite.Objects.Count, shape));
            }

            // Layer attributes and comments do not touch the object list. Gruppiere must come last
            // because it clears the page and re-adds the objects in nested groups.
            SetzeEbenenMerkmale(seite, vPage);
            SetzeKommentare(seite, vPage);
            Gruppiere(seite, zuordnung, vPage.Groups);
        }

        // The finished layout is wrapped only after all pages are built.
        var document = new KdocDocument(layout);
        return new VsdxToKdocResult(document, bericht);
    }

    /// <summary>
    /// Legt die Ebenen eines VSDX als Ebenen des Arbeitsdokuments an und gibt
    /// den Namen je Index zurueck.
    /// Das VSDX kennt Ebenen je Seite; das Arbeitsdokument kennt sie dokumentweit
    /// (<see cref="PdfLayer"/>). Eine Ebene, die zwei Seiten verschieden einstellen,
    /// nimmt das Arbeitsdokument aus der ersten und meldet die Abweichung.
    /// </summary>
    private static Dictionary<int, string> UebernimmEbenen(LayoutDocument layout, VsdxPage seite, VsdxReadReport bericht)
    {
        // Maps the page-local layer index to the document-wide layer name.
        var namen = new Dictionary<int, string>();
        foreach (var ebene in seite.Layers)
        {
            // An unnamed layer is called "Ebene " plus its index in invariant culture, e.g. "Ebene
            // 3". SetzeEbenenMerkmale uses the same rule, so the names match.
            var name = string.IsNullOrWhiteSpace(ebene.Name) ? "Ebene " + ebene.Index.ToString(CultureInfo.InvariantCulture) : ebene.Name;
            namen[ebene.Index] = name;

            // Layers are matched by name across pages; the first page that creates a layer fixes
            // its visibility, printability and lock state.
            if (layout.FindLayer(name) is { } vorhanden)
            {
                // Only a differing state is reported; the existing layer keeps its values.
                if (vorhanden.Visible != ebene.Visible || vorhanden.Printable != ebene.Printable || vorhanden.Locked != ebene.Locked)
                {
                    bericht.Add(VsdxFindingSeverity.Info, "VSDX_KDOC_EBENE_UNEINHEITLICH", "Die Ebene '" + name + "' hat auf verschiedenen Seiten verschiedene Zustaende; im Arbeitsdokument gilt der der ersten Seite (Ebenen gelten dort dokumentweit).");
                }
            }
            else
            {
                // A new layer takes visibility at creation, and printability and lock right after.
                var neu = layout.AddLayer(name, ebene.Visible);
                neu.Printable = ebene.Printable;
                neu.Locked = ebene.Locked;
            }
        }

        return namen;
    }

    // Setzt eine Geometrie einer Form als Objekte der Zielseite um.
    private static void BaueGeometrie(LayoutPage seite, VsdxShape shape, VsdxGeometry geometrie, VsdxReadReport bericht)
    {
        // Ohne Fuellung und ohne Kontur nichts.
        var fuellung = geometrie.NoFill ? null : shape.Fill;
        // A geometry flag suppresses only that geometry's fill or line, while the colour itself
        // comes from the shape.
        var kontur = geometrie.NoLine ? null : shape.Stroke;
        if (fuellung is null && kontur is null)
        {
            return;
        }

        // Corner rounding is applied to the raw segments before splitting, so the rounded curves
        // are flattened like any other curve.
        IReadOnlyList<VsdxPathSegment> segmente = shape.Rounding > 0
            ? VsdxToPdf.RundeEcken(geometrie.Segments, shape.Rounding)
            : geometrie.Segments;

        // An empty result, for example only MoveTo points, produces no object.
        var teile = ZerlegeInTeilpfade(segmente);
        if (teile.Count == 0)
        {
            return;
        }

        // This is an information finding only; the connector is still built below as ordinary
        // shapes with its arrowheads.
        if (shape.IsOneDimensional && (shape.BeginConnectedTo is not null || shape.EndConnectedTo is not null))
        {
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_KDOC_VERBINDER_ALS_LINIE", "Ein Verbinder wurde als Linienzug samt seinen Enden uebernommen, nicht als haftender Konnektor: der Konnektor des Arbeitsdokuments klebt nur an Kantenmitten und Ecken und fuehrt seinen Weg selbst - er wuerde anders laufen als in der Zeichnung. Verschiebt man ein verbundenes Shape, bleibt die Linie liegen.");
        }

        // Mehrere geschlossene Teilpfade werden ein Verbundpfad; sonst wird
        // jeder Teilpfad eine eigene Form.
        if (teile.Count > 1 && teile.TrueForAll(t => t.Geschlossen && t.Punkte.Count >= 3))
        {
            // This branch is taken only when every part is closed with at least three points. A
            // single open or degenerate part makes every part a separate shape.
            BaueVerbundpfad(seite, shape, teile, fuellung, kontur, bericht);
            return;
        }

        // The begin arrow goes only on the first part and the end arrow only on the last. Arrow
        // size is derived from the line width in points.
        for (var i = 0; i < teile.Count; i++)
        {
            LineEnd? anfang = i == 0 ? VsdxLineEnds.Aus(shape.BeginArrow, shape.LineWidth * ZollInPunkt) : null;
            LineEnd? schluss = i == teile.Count - 1 ? VsdxLineEnds.Aus(shape.EndArrow, shape.LineWidth * ZollInPunkt) : null;
            BaueEinzelform(seite, shape, teile[i], fuellung, kontur, anfang, schluss, bericht);
        }
    }

    /// <summary>
    /// Combines several closed parts into one object whose frame is the common bounding box of all
    /// flattened points.
    /// </summary>
    private static void BaueVerbundpfad(
        LayoutPage seite,
        VsdxShape shape,
        List<Teilpfad> teile,
        double[]? fuellung,
        double[]? kontur,
        VsdxReadReport bericht)
    {
        // Bounds come from the flattened points, so curved edges are bounded by their eight-step
        // approximation.
        var (minX, minY, breite, hoehe) = Huelle(teile.SelectMany(t => t.Punkte));
        // Only when both extents are zero is nothing added; a zero-width but nonzero-height
        // outline is still built.
        if (breite <= 0 && hoehe <= 0)
        {
            return;
        }

        // Mit Kurven ein Pfad (gerade-ungerade gefuellt), sonst ein Polygon
        // mit mehreren Konturen.
        if (teile.Exists(t => t.HatKurven))
        {
            // Even-odd filling makes an inner part cut a hole in an outer one. Each part's
            // segments are made relative and given a closing segment.
            var objekt = new ShapeFrame(ShapeKind.Path)
            {
                X = minX,
                Y = minY,
                FrameSize = new Size(breite, hoehe),
                PathSegments = teile.SelectMany(t => Relativ(t.Segmente, minX, minY, geschlossen: true)).ToList(),
                EvenOdd = true,
            };
            seite.Add(Stelle(objekt, shape, fuellung, kontur, bericht));
            return;
        }

        // Without curves the flattened points serve directly as contours, each shifted to the
        // bounding box corner.
        seite.Add(Stelle(new ShapeFrame(ShapeKind.Polygon)
        {
            X = minX,
            Y = minY,
            FrameSize = new Size(breite, hoehe),
            Contours = teile.Select(t => (IReadOnlyList<(double, double)>)t.Punkte.Select(p => (p.X - minX, p.Y - minY)).ToList()).ToList(),
        }, shape, fuellung, kontur, bericht));
    }

    // Eine einzelne Form: als eigene Grundform (Linie, Ellipse, Rechteck),
    // wo die Geometrie genau einer entspricht, sonst als Pfad oder Linienzug.
    private static void BaueEinzelform(
        LayoutPage seite,
        VsdxShape shape,
        Teilpfad teil,
        double[]? fuellung,
        double[]? kontur,
        LineEnd? anfang,
        LineEnd? schluss,
        VsdxReadReport bericht)
    {
        // A single point cannot form any shape.
        if (teil.Punkte.Count < 2)
        {
            return;
        }

        // An open straight two-point part becomes a Line whose frame size is the signed offset to
        // the second point, so a negative width or height encodes direction. The line is coloured
        // with the stroke, or with the fill colour when there is no stroke.
        if (!teil.Geschlossen && !teil.HatKurven && teil.Punkte.Count == 2)
        {
            seite.Add(Stelle(new ShapeFrame(ShapeKind.Line)
            {
                X = teil.Punkte[0].X,
                Y = teil.Punkte[0].Y,
                FrameSize = new Size(teil.Punkte[1].X - teil.Punkte[0].X, teil.Punkte[1].Y - teil.Punkte[0].Y),
                StartLineEnd = anfang,
                EndLineEnd = schluss,
            }, shape, null, kontur ?? fuellung, bericht));
            return;
        }

        // The bounding box of the flattened points becomes the frame for every other kind.
        var (minX, minY, breite, hoehe) = Huelle(teil.Punkte);
        if (breite <= 0 && hoehe <= 0)
        {
            return;
        }

        // Dropping the duplicate closing point lets a square drawn as five points count as four
        // corners.
        var ecken = OhneSchliessendenDoppelpunkt(teil);
        // A closed curved part whose four curve starts sit on the box's edge midpoints becomes a
        // native ellipse.
        if (teil.Geschlossen && teil.HatKurven && IstEllipse(ecken, minX, minY, breite, hoehe))
        {
            seite.Add(Stelle(new ShapeFrame(ShapeKind.Ellipse)
            {
                X = minX,
                Y = minY,
                FrameSize = new Size(breite, hoehe),
            }, shape, fuellung, kontur, bericht));
        }
        else if (teil.Geschlossen && !teil.HatKurven && IstAchsparallelesRechteck(ecken, minX, minY, breite, hoehe))
        {
            // A closed straight part with exactly four corners matching the box corners becomes a
            // native rectangle.
            seite.Add(Stelle(new ShapeFrame(ShapeKind.Rectangle)
            {
                X = minX,
                Y = minY,
                FrameSize = new Size(breite, hoehe),
            }, shape, fuellung, kontur, bericht));
        }
        else if (teil.HatKurven)
        {
            // Any other curved part stays a path. An open path gets no fill, gets arrowheads, and
            // is stroked with the fill colour when there is no stroke colour.
            seite.Add(Stelle(new ShapeFrame(ShapeKind.Path)
            {
                X = minX,
                Y = minY,
                FrameSize = new Size(breite, hoehe),
                PathSegments = Relativ(teil.Segmente, minX, minY, teil.Geschlossen),
                StartLineEnd = teil.Geschlossen ? null : anfang,
                EndLineEnd = teil.Geschlossen ? null : schluss,
            }, shape, teil.Geschlossen ? fuellung : null, kontur ?? (teil.Geschlossen ? null : fuellung), bericht));
        }
        else
        {
            // The rest becomes a polygon over the corners with the same open/closed rules for
            // fill, stroke and arrowheads.
            seite.Add(Stelle(new ShapeFrame(ShapeKind.Polygon)
            {
                X = minX,
                Y = minY,
                FrameSize = new Size(breite, hoehe),
                Points = ecken.Select(p => (p.X - minX, p.Y - minY)).ToList(),
                Closed = teil.Geschlossen,
                StartLineEnd = teil.Geschlossen ? null : anfang,
                EndLineEnd = teil.Geschlossen ? null : schluss,
            }, shape, teil.Geschlossen ? fuellung : null, kontur ?? (teil.Geschlossen ? null : fuellung), bericht));
        }
    }

    /// <summary>
    /// Splits segments into subpaths. Each subpath keeps flattened points for bounds and shape
    /// tests, and exact segments in points for paths.
    /// </summary>
    private static List<Teilpfad> ZerlegeInTeilpfade(IReadOnlyList<VsdxPathSegment> segmente)
    {
        var ergebnis = new List<Teilpfad>();
        // The current subpath; until the first MoveTo there is none, so earlier LineTo points are
        // dropped and curves are skipped.
        Teilpfad? offen = null;
        // Adds a point only when a subpath is open and both coordinates are finite; the matching
        // segment is appended regardless.
        void Merke(double x, double y)
        {
            if (offen is not null && double.IsFinite(x) && double.IsFinite(y))
            {
                offen.Punkte.Add((x, y));
            }
        }

        foreach (var segment in segmente)
        {
            switch (segment.Kind)
            {
                case VsdxSegmentKind.MoveTo:
                    if (segment.Points.Count >= 1)
                    {
                        // Every MoveTo with a point starts a new subpath, whether or not the
                        // previous one was closed.
                        offen = new Teilpfad();
                        ergebnis.Add(offen);
                        Merke(Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y));
                        offen.Segmente.Add(new ShapePathSegment(ShapePathOperation.MoveTo, Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y)));
                    }

                    break;
                case VsdxSegmentKind.LineTo:
                    if (segment.Points.Count >= 1)
                    {
                        Merke(Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y));
                        offen?.Segmente.Add(new ShapePathSegment(ShapePathOperation.LineTo, Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y)));
                    }

                    break;
                case VsdxSegmentKind.CurveTo:
                    // A curve needs at least three points and an earlier point in the subpath to
                    // serve as its start.
                    if (segment.Points.Count >= 3 && offen is { Punkte.Count: > 0 } teil)
                    {
                        teil.HatKurven = true;
                        var start = teil.Punkte[^1];
                        // The eight flattened points of the curve are appended after its start
                        // point.
                        Flache(start, (Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y)), (Punkt(segment.Points[1].X), Punkt(segment.Points[1].Y)), (Punkt(segment.Points[2].X), Punkt(segment.Points[2].Y)), teil.Punkte);
                        teil.Segmente.Add(ShapePathSegment.Curve(Punkt(segment.Points[0].X), Punkt(segment.Points[0].Y), Punkt(segment.Points[1].X), Punkt(segment.Points[1].Y), Punkt(segment.Points[2].X), Punkt(segment.Points[2].Y)));
                    }

                    break;
                case VsdxSegmentKind.Close:
                    // Close only marks the subpath; any later LineTo or curve before the next
                    // MoveTo still extends the same subpath.
                    if (offen is not null)
                    {
                        offen.Geschlossen = true;
                    }

                    break;
            }
        }

        // Subpaths with fewer than two points, such as a lone MoveTo, are removed.
        ergebnis.RemoveAll(t => t.Punkte.Count < 2);

        // Ein nicht ausdruecklich geschlossener Weg, dessen Endpunkt mit seinem
        // Anfangspunkt zusammenfaellt, gilt als geschlossen.
        foreach (var teil in ergebnis)
        {
            // At least four points are needed: a triangle plus its return point. The end must lie
            // within 0.01 pt of the start on both axes.
            if (!teil.Geschlossen && teil.Punkte.Count >= 4)
            {
                var ende = teil.Punkte[^1];
                if (Nahe(ende.X, teil.Punkte[0].X, 0.01) && Nahe(ende.Y, teil.Punkte[0].Y, 0.01))
                {
                    teil.Geschlossen = true;
                }
            }
        }

        return ergebnis;
    }

    // Zerlegt eine kubische Kurve in acht Strecken und haengt deren Endpunkte an.
    private static void Flache(
        (double X, double Y) start,
        (double X, double Y) s1,
        (double X, double Y) s2,
        (double X, double Y) ziel,
        List<(double X, double Y)> ziele)
    {
        // t runs from 1/8 to 1, so eight points are appended, and the start point, already
        // present, is not repeated. Example: at t = 0.5 the Bernstein weights are 0.125, 0.375,
        // 0.375 and 0.125.
        for (var i = 1; i <= KurvenSchritte; i++)
        {
            var t = (double)i / KurvenSchritte;
            var einhweg = 1 - t;
            var x = einhweg * einhweg * einhweg * start.X + 3 * einhweg * einhweg * t * s1.X + 3 * einhweg * t * t * s2.X + t * t * t * ziel.X;
            var y = einhweg * einhweg * einhweg * start.Y + 3 * einhweg * einhweg * t * s1.Y + 3 * einhweg * t * t * s2.Y + t * t * t * ziel.Y;
            // A non-finite result point is skipped, so a curve can contribute fewer than eight
            // points.
            if (double.IsFinite(x) && double.IsFinite(y))
            {
                ziele.Add((x, y));
            }
        }
    }

    private static List<(double X, double Y)> OhneSchliessendenDoppelpunkt(Teilpfad teil)
    {
        // The copy leaves the subpath's own point list untouched.
        var ergebnis = new List<(double X, double Y)>(teil.Punkte);
        // Only a closed part with at least three points whose last point lies within 0.01 pt of
        // its first loses that last point.
        if (teil.Geschlossen && ergebnis.Count >= 3 && Nahe(ergebnis[0].X, ergebnis[^1].X, 0.01) && Nahe(ergebnis[0].Y, ergebnis[^1].Y, 0.01))
        {
            ergebnis.RemoveAt(ergebnis.Count - 1);
        }

        return ergebnis;
    }

    // Ein geschlossener Pfad aus genau vier Kurven ist eine Ellipse, wenn
    // die Anfaenge seiner vier Kurven auf den vier Kantenmitten der Huelle liegen -
    // bis auf zwei Hundertstel der Groesse plus ein Hundertstel Pt.
    private static bool IstEllipse(List<(double X, double Y)> ecken, double minX, double minY, double breite, double hoehe)
    {
        // A MoveTo followed by four curves gives 1 + 32 points; dropping the closing duplicate
        // leaves exactly 32, the only count accepted here.
        if (breite <= 0 || hoehe <= 0 || ecken.Count != 4 * KurvenSchritte)
        {
            return false;
        }

        // The tolerance scales with the larger extent. Example: a 100×50 pt box gives 0.02·100 +
        // 0.01 = 2.01 pt.
        var tol = 0.02 * Math.Max(breite, hoehe) + 0.01;
        var mitte = (X: minX + (breite / 2), Y: minY + (hoehe / 2));
        (double X, double Y)[] anker =
        [
            (minX, mitte.Y),
            (minX + breite, mitte.Y),
            (mitte.X, minY),
            (mitte.X, minY + hoehe),
        ];

        var besetzt = new bool[4];
        for (var i = 0; i < 4; i++)
        {
            // Indices 0, 8, 16 and 24 are the MoveTo point and the ends of the first three curves,
            // i.e. the starting points of all four curves.
            var ecke = ecken[i * KurvenSchritte];
            var zugeordnet = false;
            for (var a = 0; a < 4; a++)
            {
                // Each midpoint can be claimed only once, so two curve starts on the same midpoint
                // fail the test.
                if (!besetzt[a] && Nahe(ecke.X, anker[a].X, tol) && Nahe(ecke.Y, anker[a].Y, tol))
                {
                    besetzt[a] = true;
                    zugeordnet = true;
                    break;
                }
            }

            if (!zugeordnet)
            {
                return false;
            }
        }

        return true;
    }

    // Ein geschlossener Pfad aus genau vier Streckenecken ist das achsparallele
    // Rechteck, wenn jede seiner vier Ecken einer anderen der vier Ecken der
    // Huelle auf ein Hundertstel Groesse plus ein Hundertstel Pt gleicht.
    private static bool IstAchsparallelesRechteck(List<(double X, double Y)> ecken, double minX, double minY, double breite, double hoehe)
    {
        // Exactly four corners are required, which rules out pentagons and parts with a duplicated
        // point.
        if (ecken.Count != 4 || breite <= 0 || hoehe <= 0)
        {
            return false;
        }

        // The tolerance is half that of the ellipse test. Example: a 100×50 pt box gives 1.01 pt.
        var tol = 0.01 * Math.Max(breite, hoehe) + 0.01;
        var maxX = minX + breite;
        var maxY = minY + hoehe;
        (double X, double Y)[] anker =
        [
            (minX, minY),
            (minX, maxY),
            (maxX, minY),
            (maxX, maxY),
        ];

        var belegt = new bool[4];
        // Every corner must claim a different box corner; the order of the corners does not
        // matter.
        foreach (var ecke in ecken)
        {
            var zugeordnet = false;
            for (var i = 0; i < 4; i++)
            {
                if (!belegt[i] && Nahe(ecke.X, anker[i].X, tol) && Nahe(ecke.Y, anker[i].Y, tol))
                {
                    belegt[i] = true;
                    zugeordnet = true;
                    break;
                }
            }

            if (!zugeordnet)
            {
                return false;
            }
        }

        return true;
    }

    // Verschiebt die Pfadsegmente, die bereits in Punkten vorliegen, relativ
    // zur Ecke der Huelle; ein geschlossener Pfad endet mit einem Schliessen.
    private static List<ShapePathSegment> Relativ(IReadOnlyList<ShapePathSegment> segmente, double minX, double minY, bool geschlossen)
    {
        // Control and end points are shifted by the box corner. Close keeps zero coordinates, and
        // MoveTo and LineTo keep only their end point.
        var ergebnis = segmente.Select(s => s.Operation switch
        {
            ShapePathOperation.CurveTo => ShapePathSegment.Curve(s.C1X - minX, s.C1Y - minY, s.C2X - minX, s.C2Y - minY, s.X - minX, s.Y - minY),
            ShapePathOperation.Close => new ShapePathSegment(ShapePathOperation.Close, 0, 0),
            _ => new ShapePathSegment(s.Operation, s.X - minX, s.Y - minY),
        }).ToList();

        // Appends a Close only when the last segment is not already one, so a closed path gets
        // exactly one terminal Close.
        if (geschlossen && ergebnis.Count > 0 && ergebnis[^1].Operation != ShapePathOperation.Close)
        {
            ergebnis.Add(new ShapePathSegment(ShapePathOperation.Close, 0, 0));
        }

        return ergebnis;
    }

    // Uebernimmt Fuellung, Umriss, Stil, Effekte, Strichstaerke und Strichmuster
    // einer Form auf ihr Objekt des Arbeitsdokuments.
    private static ShapeFrame Stelle(ShapeFrame form, VsdxShape shape, double[]? fuellung, double[]? kontur, VsdxReadReport? bericht = null)
    {
        // Either colour may be null, which leaves the object without fill or stroke.
        form.FillColor = fuellung;
        form.StrokeColor = kontur;
        // SetzeStil reads the frame position and size for a gradient, so callers must set X, Y and
        // FrameSize before passing the object in.
        SetzeStil(form, shape, fuellung is not null, kontur is not null, bericht);
        SetzeEffekte(form, shape, bericht);

        // Die Strichstaerke faellt nie unter 0,1 Pt.
        form.LineWidth = Math.Max(0.1, shape.LineWidth * ZollInPunkt);

        // A dash pattern also switches the line cap to round; a solid line keeps its default cap.
        var strichmuster = VsdxToPdf.Strichmuster(shape.LinePattern);
        if (strichmuster is not null)
        {
            form.DashLengths = strichmuster;
            form.LineCap = LineCap.Round;
        }

        // The same instance is returned so calls can be nested in seite.Add.
        return form;
    }

    private static (double MinX, double MinY, double Breite, double Hoehe) Huelle(IEnumerable<(double X, double Y)> punkte)
    {
        // The bounds start at infinities; with no points they stay infinite and the method returns
        // all zeros, which callers treat as nothing to draw.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var (x, y) in punkte)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            return (0, 0, 0, 0);
        }

        // Widths and heights are never negative; a single point gives zero for both.
        return (minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
    }

    // Inch nach Punkt (Konvention des Arbeitsdokuments).
    private static double Punkt(double zoll)
        => zoll * ZollInPunkt;

    /// <summary>
    /// Inclusive comparison, so a difference exactly equal to the tolerance still counts as near.
    /// </summary>
    private static bool Nahe(double a, double b, double toleranz)
        => Math.Abs(a - b) <= toleranz;

    /// <summary>
    /// Uebernimmt, was Visio zu einem Shape kennt, aber das Arbeitsdokument selbst
    /// nicht haben will, als Anhang (<see cref="VisioShapeInfo"/>) an alle Objekte,
    /// die seine Geometrie ergeben hat - je Geometrie das eigene.
    /// </summary>
    private static void SetzeVisioAnteil(LayoutPage seite, VsdxShape shape, IReadOnlyList<(int Anfang, int Ende, int Geometrie)> bereiche)
    {
        var datensaetze = shape.ShapeData;
        var hyperlinks = shape.Hyperlinks;
        var anschlusse = shape.ConnectionPoints;
        var felder = shape.TextFields;
        var verbinder = shape.Connector;
        var quick = shape.QuickStyle;
        var reflection = shape.Effects?.Reflection;
        var shape3D = shape.Effects?.Shape3D;
        // The attachment is built when any Visio metadata exists; since a non-empty shape id alone
        // qualifies, most shapes carry one.
        var hatMerkmale = datensaetze.Count > 0 || hyperlinks.Count > 0 || anschlusse.Count > 0 || felder.Count > 0
            || verbinder is not null || quick is not null || reflection is not null
            || (shape3D is not null && (shape3D.ExtrusionPt > 0 || shape3D.ContourPt > 0))
            || shape.MasterId is not null || shape.Id.Length > 0;
        if (!hatMerkmale)
        {
            return;
        }

        // Each range is processed separately so every object records the geometry index it came
        // from; image and text objects get 0.
        foreach (var (anfang, ende, geometrie) in bereiche)
        {
            // Indices are bounded by the current object count as well as the range end.
            for (var i = anfang; i < ende && i < seite.Objects.Count; i++)
            {
                var objekt = seite.Objects[i];
                // Each object gets its own attachment with fresh lists; data, hyperlinks, points
                // and fields are copied into each.
                var anhang = new VisioShapeInfo
                {
                    ShapeId = shape.Id.Length > 0 ? shape.Id : null,
                    GeometryIndex = geometrie,
                    MasterId = shape.MasterId,
                    MasterName = shape.MasterName,
                    Connector = AlsVerbinder(verbinder),
                    Theme = AlsThema(quick),
                    Reflection = reflection is null ? null : new VisioReflection(reflection.DistancePt, reflection.StartAlpha, reflection.StartPosition, reflection.EndAlpha, reflection.EndPosition, reflection.BlurPt),
                    Extrusion = shape3D is null || (shape3D.ExtrusionPt <= 0 && shape3D.ContourPt <= 0)
                        ? null
                        : new VisioExtrusion(shape3D.ExtrusionPt, shape3D.ContourPt, shape3D.ExtrusionHex, shape3D.ContourHex),
                };
                foreach (var datum in datensaetze)
                {
                    anhang.ShapeData.Add(new VisioShapeDatum(datum.Name, datum.Label, datum.Value)
                    {
                        Prompt = datum.Prompt,
                        Type = datum.Type,
                        Format = datum.Format,
                        SortKey = datum.SortKey,
                    });
                }
                foreach (var link in hyperlinks)
                {
                    anhang.Hyperlinks.Add(new VisioHyperlink(link.Name, link.Address)
                    {
                        Description = link.Description,
                        SubAddress = link.SubAddress,
                        Frame = link.Frame,
                        NewWindow = link.NewWindow,
                        IsDefault = link.Default,
                    });
                }
                foreach (var punkt in anschlusse)
                {
                    // Connection point positions are converted to points; direction values pass
                    // through unchanged.
                    anhang.ConnectionPoints.Add(new VisioConnectionPoint(punkt.Name, new VisioPoint(Punkt(punkt.Position.X), Punkt(punkt.Position.Y)))
                    {
                        DirectionX = punkt.DirectionX,
                        DirectionY = punkt.DirectionY,
                        Type = punkt.Type,
                        Prompt = punkt.Prompt,
                    });
                }
                foreach (var feld in felder)
                {
                    anhang.Fields.Add(new VisioTextField(feld.Paragraph, feld.Run, feld.Value)
                    {
                        Type = feld.Type,
                        Category = feld.Category,
                        Format = feld.Format,
                        Formula = feld.Formula,
                    });
                }

                // An attachment that IsEmpty reports as empty is not stored, and the object gets
                // null.
                objekt.VisioInfo = anhang.IsEmpty ? null : anhang;
                // A link already on the object is kept; otherwise the shape's chosen hyperlink
                // address becomes the object's link.
                if (objekt.LinkUrl is null && Vorgabelink(hyperlinks) is { Length: > 0 } vorgabe)
                {
                    // Der Vorgabe-Hyperlink, sonst der erste, der ein Ziel hat.
                    objekt.LinkUrl = vorgabe;
                }
            }
        }
    }

    private static string? Vorgabelink(IReadOnlyList<VsdxHyperlink> links)
    {
        // First pass: the first hyperlink marked default that has an address.
        foreach (var link in links)
        {
            if (link.Default && link.Address.Length > 0)
            {
                return link.Address;
            }
        }

        // Second pass: the first hyperlink with any address. Null results when all addresses are
        // empty or the list is empty.
        foreach (var link in links)
        {
            if (link.Address.Length > 0)
            {
                return link.Address;
            }
        }

        return null;
    }

    /// <summary>Der Verbinder-Teil eines Shapes als Verweis des Arbeitsdokuments.</summary>
    private static VisioConnectorLink? AlsVerbinder(VsdxConnectorInfo? verbinder)
    {
        // No connector information means no connector link in the attachment.
        if (verbinder is null)
        {
            return null;
        }

        // Waypoints are converted to points in their original order.
        var haltepunkte = new List<VisioPoint>(verbinder.Waypoints.Count);
        foreach (var punkt in verbinder.Waypoints)
        {
            haltepunkte.Add(new VisioPoint(Punkt(punkt.X), Punkt(punkt.Y)));
        }

        return new VisioConnectorLink
        {
            BeginShapeId = verbinder.BeginShapeId,
            BeginCell = verbinder.BeginCell,
            EndShapeId = verbinder.EndShapeId,
            EndCell = verbinder.EndCell,
            Waypoints = haltepunkte,
        };
    }

    /// <summary>Der Schnellformat-Satz eines Shapes als Design-Verweis des Arbeitsdokuments.</summary>
    private static VisioThemeReference? AlsThema(VsdxQuickStyle? schnell)
        => schnell is null
            ? null
            : new VisioThemeReference
            {
                FillColor = schnell.FillColor,
                LineColor = schnell.LineColor,
                FontColor = schnell.FontColor,
                ShadowColor = schnell.ShadowColor,
                FillMatrix = schnell.FillMatrix,
                LineMatrix = schnell.LineMatrix,
                EffectsMatrix = schnell.EffectsMatrix,
                Type = schnell.Type,
                Variation = schnell.Variation,
            };

    /// <summary>
    /// Kommentare einer VSDX-Seite als Notiz-Anmerkungen an ihrer Position.
    /// </summary>
    private static void SetzeKommentare(LayoutPage ziel, VsdxPage seite)
    {
        // Each comment becomes a note annotation covering an 18 pt square from its position, e.g.
        // position (1, 2) inches gives X0 72, Y0 144, X1 90, Y1 162.
        foreach (var kommentar in seite.Comments)
        {
            var x = Punkt(kommentar.Position.X);
            var y = Punkt(kommentar.Position.Y);
            ziel.Annotations.Add(new LayoutAnnotation
            {
                Kind = LayoutAnnotationKind.Note,
                X0 = x,
                Y0 = y,
                X1 = x + NotizKante,
                Y1 = y + NotizKante,
                Contents = kommentar.Text,
                Author = kommentar.Author,
            });
        }
    }

    /// <summary>
    /// Uebernimmt die Visio-Merkmale der Ebenen einer Seite (Farbe, Transparenz,
    /// aktive Ebene, Einrasten, Kleben) als Anhang an die Zielseite.
    /// </summary>
    private static void SetzeEbenenMerkmale(LayoutPage ziel, VsdxPage seite)
    {
        // Created lazily, so a page whose layers all have default attributes gets no page
        // attachment.
        VisioPageInfo? seitenMerkmal = null;
        foreach (var ebene in seite.Layers)
        {
            // The naming rule matches UebernimmEbenen, so these entries line up with the
            // document's layers.
            var name = string.IsNullOrWhiteSpace(ebene.Name) ? "Ebene " + ebene.Index.ToString(CultureInfo.InvariantCulture) : ebene.Name;
            // A layer is recorded only when it differs from the default: it has a colour or
            // transparency, is active, or has snapping or gluing switched off.
            if (ebene.Color is not null || ebene.ColorTransparency != 0 || ebene.Active || !ebene.Snap || !ebene.Glue)
            {
                seitenMerkmal ??= new VisioPageInfo();
                seitenMerkmal.Layers.Add(new VisioLayerInfo(name)
                {
                    Color = ebene.Color,
                    ColorTransparency = ebene.ColorTransparency,
                    Active = ebene.Active,
                    Snap = ebene.Snap,
                    Glue = ebene.Glue,
                });
            }
        }

        // An existing page attachment is replaced only when there is something to record.
        if (seitenMerkmal is not null)
        {
            ziel.VisioInfo = seitenMerkmal;
        }
    }

    /// <summary>
    /// Schein, weiche Kante, Innenschatten und Kante einer Form an ihr Objekt;
    /// was das Arbeitsdokument nicht kennt, meldet der Bericht.
    /// </summary>
    private static void SetzeEffekte(ShapeFrame form, VsdxShape shape, VsdxReadReport? bericht)
    {
        // A shape without effects leaves the object unchanged and reports nothing.
        var effects = shape.Effects;
        if (effects is null)
        {
            return;
        }

        // A glow needs both a positive radius and a colour that AlsRgb can parse.
        if (effects.Glow is { RadiusPt: > 0 } glow && AlsRgb(glow.ColorHex) is { } farbe)
        {
            form.Glow = new GlowEffect(false, farbe, glow.Alpha, glow.RadiusPt);
        }

        if (effects.SoftEdgePt > 0)
        {
            // The soft-edge width is passed through in points.
            form.Feather = new FeatherEffect(effects.SoftEdgePt, 24);
        }

        if (effects.InnerShadow is { } innen)
        {
            // Direction and distance become x/y offsets. Example: 45° at 4 pt gives about 2.83 pt
            // on each axis; values within 1e-9 become exactly 0.
            var winkel = innen.DirectionDeg * Math.PI / 180d;
            form.InnerShadow = new InnerShadowEffect(
                Rund(innen.DistancePt * Math.Cos(winkel)),
                Rund(innen.DistancePt * Math.Sin(winkel)),
                AlsRgb(innen.ColorHex) ?? [0d],
                innen.Alpha,
                innen.BlurPt);
        }

        if (effects.Shape3D is { } dreid)
        {
            if (dreid.TopBevel is { WidthPt: > 0 } kante)
            {
                // A bevel needs a positive width; its height is raised to at least 0.5 pt.
                form.Bevel = new BevelEmbossEffect(Math.Max(0.5, kante.HeightPt), 135, null, null, 0.6, kante.WidthPt);
            }

            // Depth and contour are only reported; SetzeVisioAnteil keeps them in the attachment.
            if (dreid.ExtrusionPt > 0 || dreid.ContourPt > 0)
            {
                bericht?.Add(VsdxFindingSeverity.Info, "VSDX_KDOC_3D_TIEFE",
                    "Tiefe und Kontur einer 3D-Kante kennt das Arbeitsdokument nicht; sie fallen dort weg (im PDF werden sie gezeichnet).");
            }
        }

        // A reflection is also only reported here and kept in the attachment.
        if (effects.Reflection is not null)
        {
            bericht?.Add(VsdxFindingSeverity.Info, "VSDX_KDOC_SPIEGELUNG",
                "Eine Spiegelung kennt das Arbeitsdokument nicht; sie faellt dort weg (im PDF wird sie gezeichnet).");
        }

        // Bei Formen, die kein Rechteck sind, liegen diese Effekte am umschliessenden Rahmen.
        if ((form.Glow ?? (object?)form.InnerShadow ?? form.Bevel) is not null && form.Kind != ShapeKind.Rectangle)
        {
            // The null-coalescing chain only tests whether any of glow, inner shadow or bevel is
            // set.
            bericht?.Add(VsdxFindingSeverity.Info, "VSDX_KDOC_EFFEKT_RECHTECKIG",
                "Schein, Innenschatten oder Kante einer Form, die kein Rechteck ist, zeichnet das Arbeitsdokument am umschliessenden Rahmen - silhouettentreu ist nur der PDF-Weg.");
        }
    }

    // Rundet winzige Werte auf Null.
    private static double Rund(double wert)
        => Math.Abs(wert) < 1e-9 ? 0 : wert;

    /// <summary>Ein Farbwert als RGB im Bereich 0..1.</summary>
    private static double[]? AlsRgb(string? hex)
    {
        // The parsed colour is cut to its first three components; null stays null.
        var rgb = DrawingMlColors.ToRgb(hex);
        return rgb is null ? null : [rgb[0], rgb[1], rgb[2]];
    }

    private static void SetzeStil(ShapeFrame form, VsdxShape shape, bool gefuellt, bool umrandet, VsdxReadReport? bericht)
    {
        // Line transparency applies only when the object is stroked; opacity is one minus
        // transparency, e.g. 0.25 gives 0.75.
        if (umrandet && shape.LineTransparency > 0)
        {
            form.StrokeOpacity = 1d - shape.LineTransparency;
        }

        // Ohne Fuellung bleibt es bei Kontur und Transparenz der Linie.
        if (!gefuellt || shape.FillStyle is not { } fuellungsForm)
        {
            // An unfilled object gets neither fill style nor drop shadow.
            return;
        }

        // Ein Schraffurmuster oder ein Farbverlauf geht einer einfachen Transparenz vor.
        if (VsdxToPdf.Schraffur(fuellungsForm) is { } schraffur)
        {
            // A hatch takes precedence, so a hatched fill ignores both gradient and plain
            // transparency.
            form.FillHatch = schraffur;
        }
        else if (fuellungsForm.Gradient is { } verlauf)
        {
            // The gradient is built in the frame's coordinates and also returns an overall
            // opacity, applied only below 1.
            var (gradient, decke) = VsdxToPdf.Verlauf(verlauf, form.X, form.Y, form.FrameSize.Width, form.FrameSize.Height);
            form.FillGradient = gradient;

            if (decke < 1d)
            {
                form.FillOpacity = decke;
            }
        }
        else if (fuellungsForm.ForegroundTransparency > 0)
        {
            // A plain fill uses one minus the foreground transparency as its opacity.
            form.FillOpacity = 1d - fuellungsForm.ForegroundTransparency;
        }

        // Der Schlagschatten folgt bei Formen, die kein Rechteck sind, ihrem Umriss.
        if (shape.Shadow is { Transparency: < 1 } schatten)
        {
            // The shadow is added only while it is not fully transparent; offsets and blur are
            // converted to points.
            form.DropShadow = new TableShadow(
                schatten.OffsetX * ZollInPunkt,
                schatten.OffsetY * ZollInPunkt,
                schatten.Color,
                1d - schatten.Transparency,
                schatten.Blur * ZollInPunkt);
            // For anything but a rectangle the shadow follows the object's outline rather than its
            // frame.
            form.DropShadowFollowsOutline = form.Kind != ShapeKind.Rectangle;
        }
    }

    // Baut die Gruppen erst nach allen Gliedern auf.
    private static void Gruppiere(LayoutPage seite, List<Zuordnung> zuordnung, IReadOnlyList<VsdxGroup> gruppen)
    {
        // Without groups the page keeps its flat object order.
        if (gruppen.Count == 0)
        {
            return;
        }

        // Groups are looked up by id; with duplicate ids the first one wins.
        var nachKennung = new Dictionary<string, VsdxGroup>(StringComparer.Ordinal);
        foreach (var gruppe in gruppen)
        {
            nachKennung.TryAdd(gruppe.Id, gruppe);
        }

        // The root node collects top-level entries; its group is null.
        var wurzel = new Knoten(null);
        var knoten = new Dictionary<string, Knoten>(StringComparer.Ordinal);
        // A snapshot, because the page is emptied below while its objects are still needed.
        var objekte = seite.Objects.ToList();
        var vergeben = new bool[objekte.Count];
        foreach (var (anfang, ende, shape) in zuordnung)
        {
            // A group sheet's own objects go into its own group node; any other shape's objects go
            // into the node of its parent group, or the root when that id is unknown.
            var ziel = KnotenFuer(shape.IsGroupSheet ? shape.Id : shape.GroupId, 0);
            for (var i = anfang; i < ende && i < objekte.Count; i++)
            {
                if (!shape.IsGroupSheet)
                {
                    // Only members of a group take the shape's resize behaviour; a group sheet's
                    // own objects do not.
                    objekte[i].GroupResize = shape.GroupResize;
                }

                ziel.Eintraege.Add(objekte[i]);
                vergeben[i] = true;
            }
        }

        // Objekte ohne Form bleiben auf der obersten Ebene.
        for (var i = 0; i < objekte.Count; i++)
        {
            // Objects not covered by any recorded range stay at the top level, after the nested
            // entries.
            if (!vergeben[i])
            {
                wurzel.Eintraege.Add(objekte[i]);
            }
        }

        // Objects are removed from the end until the page is empty.
        while (seite.Objects.Count > 0)
        {
            seite.RemoveAt(seite.Objects.Count - 1);
        }

        // Only the root's entries are re-added; group nodes become ObjectGroups and empty groups
        // are dropped.
        foreach (var eintrag in wurzel.Eintraege)
        {
            if (Fertig(eintrag) is { } objekt)
            {
                seite.Add(objekt);
            }
        }

        // Returns the node for a group id and creates missing nodes along the parent chain. Null
        // ids, unknown ids and chains deeper than GruppenTiefe resolve to the root.
        Knoten KnotenFuer(string? id, int tiefe)
        {
            if (id is null || tiefe > GruppenTiefe || !nachKennung.TryGetValue(id, out var gruppe))
            {
                return wurzel;
            }

            if (knoten.TryGetValue(id, out var vorhanden))
            {
                return vorhanden;
            }

            var neu = new Knoten(gruppe);
            // The node is registered before its parent is resolved, so a later call for the same
            // id returns it.
            knoten[id] = neu;
            // A new node is attached to its parent exactly once, when it is created.
            KnotenFuer(gruppe.ParentId, tiefe + 1).Eintraege.Add(neu);
            return neu;
        }
    }

    // Macht aus einem Knoten eine Objektgruppe, deren Glieder relativ zu ihr
    // liegen; eine Gruppe ohne Glieder entfaellt.
    private static LayoutObject? Fertig(object eintrag)
    {
        // Plain objects pass through unchanged and keep page coordinates until an enclosing group
        // shifts them.
        if (eintrag is LayoutObject objekt)
        {
            return objekt;
        }

        var gruppe = (Knoten)eintrag;
        // Members are finished first, recursively, and nested groups that end up empty are left
        // out.
        List<LayoutObject> glieder = [.. gruppe.Eintraege.Select(Fertig).OfType<LayoutObject>()];
        if (glieder.Count == 0)
        {
            return null;
        }

        // The group frame is the box around all corners of its members, including rotated corners.
        var x = double.PositiveInfinity;
        var y = double.PositiveInfinity;
        var rechts = double.NegativeInfinity;
        var oben = double.NegativeInfinity;
        foreach (var glied in glieder)
        {
            foreach (var (ecke_x, ecke_y) in Ecken(glied))
            {
                x = Math.Min(x, ecke_x);
                y = Math.Min(y, ecke_y);
                rechts = Math.Max(rechts, ecke_x);
                oben = Math.Max(oben, ecke_y);
            }
        }

        var ergebnis = new ObjectGroup
        {
            X = x,
            Y = y,
            FrameSize = new Size(Math.Max(0, rechts - x), Math.Max(0, oben - y)),
            GroupResize = gruppe.Gruppe?.GroupResize ?? default,
        };
        foreach (var glied in glieder)
        {
            // Members are shifted into group-relative coordinates. Example: a member at (120, 80)
            // in a group at (100, 50) moves to (20, 30).
            glied.X -= x;
            glied.Y -= y;
            ergebnis.Add(glied);
        }

        return ergebnis;
    }

    // Die Ecken eines Objekts; ein gedrehtes Objekt liefert zusaetzlich seine
    // vier um die Mitte gedrehten Ecken.
    private static IEnumerable<(double X, double Y)> Ecken(LayoutObject objekt)
    {
        var x = objekt.X;
        var y = objekt.Y;
        // A non-finite size is treated as 0, so the object contributes only its origin.
        var breite = double.IsFinite(objekt.FrameSize.Width) ? objekt.FrameSize.Width : 0d;
        var hoehe = double.IsFinite(objekt.FrameSize.Height) ? objekt.FrameSize.Height : 0d;

        // The unrotated top-left and bottom-right corners are always yielded.
        yield return (x, y);
        yield return (x + breite, y + hoehe);

        var winkel = double.IsFinite(objekt.Rotation) ? objekt.Rotation : 0d;
        // An unrotated or non-finite rotation stops after these two corners.
        if (winkel == 0d)
        {
            yield break;
        }

        var bogen = winkel * Math.PI / 180d;
        var cos = Math.Cos(bogen);
        var sin = Math.Sin(bogen);
        var mx = x + (breite / 2d);
        var my = y + (hoehe / 2d);
        // The four corners are rotated about the centre. Example: a 10×20 frame at (0, 0) rotated
        // by 90° maps corner (0, 0) to (15, 5).
        foreach (var (ecke_x, ecke_y) in new[] { (x, y), (x + breite, y), (x + breite, y + hoehe), (x, y + hoehe) })
        {
            var dx = ecke_x - mx;
            var dy = ecke_y - my;
            yield return (mx + (dx * cos) - (dy * sin), my + (dx * sin) + (dy * cos));
        }
    }

    // Setzt den Textkoerper einer Form als Textrahmen. Jedes Textstueck bekommt
    // den Stil seines Absatzes; ein leeres Stueck haelt ein Platzhalterzeichen.
    // Reicht die Hoehe der Form nicht, waechst der Rahmen zu ihrer ausgerichteten Kante hin.
    private static void BaueText(LayoutPage seite, VsdxShape shape, VsdxReadReport bericht, VsdxTextFonts? schriften)
    {
        // Repeats the null check Convert already made, so the method stands on its own.
        var blatt = shape.TextBody;
        if (blatt is null)
        {
            return;
        }

        // Paragraphs without runs are skipped entirely; if none remain, no text frame is added.
        List<VsdxTextParagraph> absaetze = blatt.Paragraphs.Where(a => a.Runs.Count > 0).ToList();
        if (absaetze.Count == 0)
        {
            return;
        }

        // Splits the paragraphs into line pieces at embedded line breaks.
        var stuecke = Zerlege(absaetze, bericht, schriften);
        // Whitespace-only text produces no frame.
        if (!stuecke.Exists(s => s.Laeufe.Exists(l => l.Text.Trim().Length > 0)))
        {
            // Kein sichtbarer Text.
            return;
        }

        // The first paragraph and its first run set the offset of the first line and the frame's
        // base style.
        var erster = absaetze[0];
        var ersterLauf = erster.Runs[0];

        // Der Abstand vom oberen Rand zur ersten Zeile geht als SpaceBefore mit.
        var bodenVersatz =
            VsdxTextLayout.Zeilenhoehe(ersterLauf, erster)
            - VsdxTextLayout.Unterlaenge(ersterLauf);
        // The space above the first line is the paragraph's space before plus the line height
        // minus descent, minus the font size times 72.
        var oberlaenge = Punkt(erster.SpaceBefore)
            + (bodenVersatz - (ersterLauf.FontSize * ZollInPunkt));

        List<StyledRun> laeufe = [];
        // Every piece gets its own paragraph style.
        for (var i = 0; i < stuecke.Count; i++)
        {
            var stueck = stuecke[i];
            var absatz = stueck.Absatz;
            var abstand = 0d;
            // Only the last piece of a paragraph gets spacing after it; pieces split by a line
            // break get none.
            if (stueck.Ende)
            {
                abstand = Punkt(absatz.SpaceAfter);
                // Between paragraphs the spacing is space after plus the next paragraph's space
                // before, corrected by the difference in descents of their first runs.
                if (i + 1 < stuecke.Count)
                {
                    var folger = stuecke[i + 1].Absatz;
                    abstand +=
                        Punkt(folger.SpaceBefore)
                        + VsdxTextLayout.Unterlaenge(absatz.Runs[0])
                        - VsdxTextLayout.Unterlaenge(folger.Runs[0]);
                }
                else
                {
                    // After the last paragraph, the descent difference to the first run and the
                    // extra top offset computed above are subtracted.
                    abstand +=
                        VsdxTextLayout.Unterlaenge(absatz.Runs[0])
                        - VsdxTextLayout.Unterlaenge(ersterLauf)
                        - (oberlaenge - Punkt(erster.SpaceBefore));
                }
            }

            var grundstil = VsdxTextLayout.AbsatzStil(absatz, schriften);
            // Space before is applied only to the very first piece. The first-line indent is kept
            // only on a piece that begins a paragraph, not on one following a line break.
            var absatzStil = grundstil with
            {
                ParagraphSpacing = abstand,
                SpaceBefore = i == 0 ? oberlaenge : 0,
                TextIndent = stueck.Beginn ? grundstil.TextIndent : 0,
            };

            // An empty line gets a no-break space in its paragraph's run style, so it keeps a
            // height.
            if (stueck.Laeufe.Count == 0)
            {
                // Ein leeres Stueck haelt ein Platzhalterzeichen in der Schrift seines Absatzes.
                stueck.Laeufe.Add(new StyledRun(Leerzeile.ToString(), VsdxTextLayout.LaufStil(absatz.Runs[0], absatz, schriften)));
            }

            // A newline is appended to the previous run rather than inserted as a run, separating
            // pieces without an empty run.
            if (laeufe.Count > 0)
            {
                var letzter = laeufe[^1];
                laeufe[^1] = letzter with { Text = letzter.Text + "\n" };
            }

            foreach (var lauf in stueck.Laeufe)
            {
                // Every run carries its piece's paragraph style.
                laeufe.Add(lauf with { ParagraphStyle = absatzStil });
            }
        }

        // Die Zeilenhoehe des Rahmens ist die kleinste der Laeufe.
        var zeilenhoehe = absaetze
            .SelectMany(a => a.Runs.Select(r => VsdxTextLayout.Zeilenhoehe(r, a)))
            .DefaultIfEmpty(0d)
            .Min();

        // The frame style uses the first paragraph with the smallest run line height, no paragraph
        // spacing and the text block's background.
        var stil = VsdxTextLayout.AbsatzStil(erster, schriften) with
        {
            LineHeight = zeilenhoehe,
            ParagraphSpacing = 0,
            ParagraphBackgroundColor = blatt.Background,
        };
        // One measuring function is shared by the natural-width fallback and the layout pass.
        Func<TextStyle, string, double> messen = VsdxTextLayout.Messen(schriften);
        // The insets are given in top, right, bottom, left order, each converted to points.
        var innenraum = new BoxInsets(Punkt(blatt.MarginTop), Punkt(blatt.MarginRight), Punkt(blatt.MarginBottom), Punkt(blatt.MarginLeft));

        var breite = Punkt(blatt.Width);
        var hoehe = Punkt(blatt.Height);
        var mittelX = Punkt(blatt.Center.X);
        var mittelY = Punkt(blatt.Center.Y);
        // A non-finite size or centre drops the text frame.
        if (!double.IsFinite(breite) || !double.IsFinite(hoehe) || !double.IsFinite(mittelX) || !double.IsFinite(mittelY))
        {
            return;
        }

        // When the margins leave less than 1 pt, the natural text width plus insets plus 1 pt is
        // used as the frame width.
        if (breite - innenraum.Left - innenraum.Right < 1d)
        {
            // Ohne nutzbare Umbruchbreite gilt die natuerliche Breite des Textes.
            breite = VsdxTextLayout.NatuerlicheBreite(blatt, messen, null, schriften) + innenraum.Left + innenraum.Right + 1d;
        }

        var umbruchbreite = Math.Max(1d, breite - innenraum.Left - innenraum.Right);
        // Laying out with a 1e6 pt height effectively unbounds the text, so ConsumedHeight plus
        // the vertical insets is the needed height.
        var boden = TextLayout.LayoutRuns(laeufe, 0, 0, umbruchbreite, 1e6, stil, messen).ConsumedHeight + innenraum.Top + innenraum.Bottom;
        // Default frame Y: the centre minus half the height.
        var bangunten = mittelY - (hoehe / 2d);
        // The frame grows only when the text needs more height, and then by an extra 0.5 pt.
        if (boden > hoehe)
        {
            // Der Rahmen waechst von seiner ausgerichteten Kante aus.
            var neue = boden + 0.5;
            var bang = blatt.VerticalAlign;
            // For unrotated top alignment the edge at centre + height/2 stays fixed; for unrotated
            // bottom alignment the original Y is kept; otherwise the frame stays centred. Example:
            // centre 100, height 20, needed 39.5 gives new height 40 and Y 70, 90 or 80.
            bangunten = bang == VsdxTextVerticalAlign.Top && blatt.Angle == 0
                ? mittelY + (hoehe / 2d) - neue
                : bang == VsdxTextVerticalAlign.Bottom && blatt.Angle == 0
                    ? bangunten
                    : mittelY - (neue / 2d);
            hoehe = neue;
        }

        // AutoSize lets the frame size itself to its text; the angle is converted from radians to
        // degrees.
        var objekt = new TextFrame(laeufe, stil)
        {
            Sizing = SizingMode.AutoSize,
            X = mittelX - (breite / 2d),
            Y = bangunten,
            FrameSize = new Size(breite, hoehe),
            Rotation = blatt.Angle * 180d / Math.PI,
            Padding = innenraum,
            VerticalAlignment = blatt.VerticalAlign switch
            {
                VsdxTextVerticalAlign.Top => VerticalAlignment.Top,
                VsdxTextVerticalAlign.Bottom => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Middle,
            },
        };
        // The text frame is appended after geometry and image, so it lies above them.
        seite.Add(objekt);
    }

    // Jedes Textstueck ist der Inhalt eines Absatzes zwischen aufeinanderfolgenden Zeilenumbruechen.
    private static List<TextStueck> Zerlege(List<VsdxTextParagraph> absaetze, VsdxReadReport bericht, VsdxTextFonts? schriften)
    {
        // Pieces keep paragraph order, and each paragraph yields at least one piece.
        List<TextStueck> stuecke = [];
        foreach (var absatz in absaetze)
        {
            var stueck = new TextStueck(absatz, beginn: true);
            // Runs come from the text layout helper, which is given the code used for findings
            // about text that cannot be displayed.
            foreach (var lauf in VsdxTextLayout.Laeufe(absatz, bericht, KdocNichtDarstellbar, schriften))
            {
                // Each line break closes the current piece. Example: "a\nb" yields a piece with
                // "a" and a new piece with "b" whose Beginn is false; a trailing "\n" leaves an
                // empty piece.
                var abschnitte = lauf.Text.Split('\n');
                for (var i = 0; i < abschnitte.Length; i++)
                {
                    if (i > 0)
                    {
                        stuecke.Add(stueck);
                        stueck = new TextStueck(absatz, beginn: false);
                    }

                    // Empty sections add no run; such a piece later gets the placeholder
                    // character.
                    if (abschnitte[i].Length > 0)
                    {
                        stueck.Laeufe.Add(lauf with { Text = abschnitte[i] });
                    }
                }
            }

            // Only the last piece of each paragraph is marked as its end.
            stueck.Ende = true;
            stuecke.Add(stueck);
        }

        return stuecke;
    }

    /// <summary>
    /// One line of a paragraph: Beginn marks the first line, Ende the last, and Laeufe holds its
    /// runs with the line break text removed.
    /// </summary>
    private sealed class TextStueck(VsdxTextParagraph absatz, bool beginn)
    {
        public VsdxTextParagraph Absatz { get; } = absatz;

        public bool Beginn { get; } = beginn;

        public bool Ende { get; set; }

        public List<StyledRun> Laeufe { get; } = [];
    }

    /// <summary>
    /// Points holds the flattened coordinates used for bounds and shape tests; Segmente holds the
    /// exact segments in points for path output.
    /// </summary>
    private sealed class Teilpfad
    {
        internal List<(double X, double Y)> Punkte { get; } = [];

        internal List<ShapePathSegment> Segmente { get; } = [];

        internal bool Geschlossen { get; set; }

        internal bool HatKurven { get; set; }
    }

    /// <summary>
    /// A shape with the half-open index range of the objects it produced on the page before
    /// grouping.
    /// </summary>
    private sealed record Zuordnung(int Anfang, int Ende, VsdxShape Shape);

    /// <summary>
    /// Group tree node. The root has no group, and its entries mix plain layout objects with child
    /// nodes, which Fertig tells apart by type.
    /// </summary>
    private sealed class Knoten(VsdxGroup? gruppe)
    {
        public VsdxGroup? Gruppe { get; } = gruppe;

        public List<object> Eintraege { get; } = [];
    }
}

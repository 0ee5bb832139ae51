/*
 * Turns a ModelDiagram of named entities and relations into a one-page LayoutDocument of boxes,
 * connector lines, labels, free texts and frames, and from that into VSDX bytes. ToLayout
 * validates the model and sizes every entity box. It then places the boxes by explicit millimetre
 * coordinates, a near-square grid or one of two tree layouts, derives the sheet size, and converts
 * positions from a top-down system to a bottom-left origin before building shapes. ToVsdx runs
 * ToLayout, passes the result to KdocToVsdx and patches the drawing with view flags, arrow sizes
 * keyed by line name and, for pages that grow in whole pages, marks where lines cross a page
 * boundary. Pruefe rebuilds both outputs and reports findings about the written file, box overlap,
 * box width and sheet size. All lookups by entity or line name are ordinal, so names differing
 * only in case are distinct.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Baut aus einem Datenmodell ein frei gesetztes Diagramm und schreibt es
/// als Layout oder als VSDX-Datei.
/// </summary>
public static class VisioModelDiagram
{
    /// <summary>Innenabstand des Textes im Entitaetskasten.</summary>
    private const double Padding = 6.0;
    /// <summary>
    /// Title font size in points; it also serves as a plain spacing amount, for example the extra
    /// width of a header-only box, the extra body height and the widening of relation labels.
    /// </summary>
    private const double TitleFontSize = 12.0;
    private const double FieldFontSize = 10.0;
    /// <summary>
    /// Multiplier from font size to line height: a 10 pt field line is 13.5 pt tall and a 12 pt
    /// title line is 16.2 pt.
    /// </summary>
    private const double LineHeightFactor = 1.35;
    /// <summary>
    /// Smallest width of an entity box that has a body; header-only boxes are not held to it.
    /// </summary>
    private const double MinBoxWidth = 90.0;
    /// <summary>
    /// Gaps in points between grid cells of the grid layout; the tree layouts use the millimetre
    /// constants below instead.
    /// </summary>
    private const double ColumnGap = 60.0;
    private const double RowGap = 50.0;
    /// <summary>
    /// Margin in points for the grid layout: it comes before the first cell and is added again
    /// after the content when the sheet size is derived.
    /// </summary>
    private const double PageMargin = 40.0;

    /// <summary>
    /// Millimetres per point, about 0.3528; a length in mm divided by this gives points, so 15 mm
    /// becomes about 42.5 pt.
    /// </summary>
    private const double MmPerPoint = 25.4 / 72.0;
    /// <summary>
    /// Tree-layout spacings in millimetres: the sheet margin, the horizontal gap between
    /// neighbouring boxes and the vertical gap between levels or rows.
    /// </summary>
    private const double BaumRandMm = 15.0;
    private const double BaumSpalteMm = 10.0;
    private const double BaumStufeMm = 20.0;

    /// <summary>Vorgabe fuer den Block im Kopfstreifen einer Entitaet.</summary>
    private static readonly double[] StandardKopfFarbe = [0.85, 0.87, 0.92];

    /// <summary>Vorgabe fuer die freien Zeilen im Koerper einer Entitaet.</summary>
    private static readonly double[] StandardRumpfFarbe = [1.0, 1.0, 1.0];

    /// <summary>Luft zwischen Kasten und Seitentext einer Entitaet.</summary>
    private const double SeitentextAbstand = 6.0;

    /// <summary>Stellt das Diagramm als LayoutDocument dar.</summary>
    public static LayoutDocument ToLayout(ModelDiagram model)
    {
        ArgumentNullException.ThrowIfNull(model, nameof(model));
        ArgumentNullException.ThrowIfNull(model.Entities, "model.Entities");
        ArgumentNullException.ThrowIfNull(model.Relations, "model.Relations");

        // Every entity name must be non-blank and unique, because all later dictionaries are keyed
        // by name; this validation runs before any size or shape is computed, and ToVsdx and
        // Pruefe reach it through ToLayout.
        var namen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entitaet in model.Entities)
        {
            if (string.IsNullOrWhiteSpace(entitaet.Name))
            {
                throw new ArgumentException("Eine Entitaet ohne Namen ist nicht zulaessig.");
            }
            if (!namen.Add(entitaet.Name))
            {
                throw new ArgumentException($"Der Entitaetsname '{entitaet.Name}' kommt mehrfach vor.");
            }
        }
        // Relations may only name entities checked above; a relation from an entity to itself
        // passes. EndSize, when set, must lie in 0..6, and null sets no limit.
        foreach (var beziehung in model.Relations)
        {
            if (!namen.Contains(beziehung.From))
            {
                throw new ArgumentException(
                    $"Die Beziehung von '{beziehung.From}' nach '{beziehung.To}' nennt die unbekannte Entitaet '{beziehung.From}'.");
            }
            if (!namen.Contains(beziehung.To))
            {
                throw new ArgumentException(
                    $"Die Beziehung von '{beziehung.From}' nach '{beziehung.To}' nennt die unbekannte Entitaet '{beziehung.To}'.");
            }
            if (beziehung.EndSize is { } gesamt && (gesamt < 0 || gesamt > 6))
            {
                throw new ArgumentException(
                    $"Die Endgroesse {beziehung.EndSize} der Beziehung von '{beziehung.From}' nach '{beziehung.To}' liegt nicht in 0..6.");
            }
        }

        // Namen der Linien werden geprueft, ehe damit etwas geschrieben wird.
        var linienamen = new HashSet<string>(StringComparer.Ordinal);
        // Names come from LinienNamen, so unnamed relations with an EndSize get a generated name
        // and null names are skipped. A name equal to an entity name or to another line name is
        // rejected, which keeps FrameName lookups and the arrow-size dictionary in ToVsdx
        // unambiguous.
        foreach (var name in LinienNamen(model))
        {
            if (name is not null && (namen.Contains(name) || !linienamen.Add(name)))
            {
                throw new ArgumentException(
                    $"Der Linienname '{name}' ist nicht eindeutig.");
            }
        }

        // Feste Groessen je Entitaet.
        var groessen = new Dictionary<string, (double Breite, double Hoehe, double KopfHoehe)>(StringComparer.Ordinal);
        // Sizes are computed once per entity and read by both positioning and shape building, so
        // both use the same box dimensions.
        foreach (var entitaet in model.Entities)
        {
            groessen[entitaet.Name] = Groesse(entitaet);
        }

        // — Positionierung
        var obenX = new Dictionary<string, double>(StringComparer.Ordinal);
        // obenX holds each box's left edge and untenY its distance from the top of the sheet, both
        // in points with y growing downward; the switch to a bottom-left origin happens when the
        // shapes are built.
        var untenY = new Dictionary<string, double>(StringComparer.Ordinal);
        // Page settings only count as content-fitting when FitContent is true; a Page without it,
        // or no Page at all, falls through to the fixed-size or automatic branches below.
        var angepasst = model.Page?.FitContent == true ? model.Page : null;

        double rand;
        // The tree layouts take their margin from MarginMm of a content-fitting page, else 15 mm.
        // Wrap selects the level-by-level layout with row breaks; otherwise the flow layout puts
        // conditions and sources in a row above the trees.
        if (model.Layout == ModelLayoutKind.Tree)
        {
            rand = (angepasst?.MarginMm ?? BaumRandMm) / MmPerPoint;
            foreach (var (name, (x, y)) in model.Wrap
                ? PositionenBaum(model, groessen, rand)
                : PositionenBaumReihe(model, groessen, rand))
            {
                obenX[name] = x;
                untenY[name] = y;
            }
        }
        else
        {
            // Entities with both XMm and YMm keep them; all others share one grid whose cell is as
            // wide and as tall as the largest unpositioned box, so no cell is too small for its
            // box.
            rand = PageMargin;
            var ohneAngabe = model.Entities.Where(e => !e.XMm.HasValue || !e.YMm.HasValue).ToList();
            var breiteRaster = ohneAngabe.Count > 0 ? ohneAngabe.Max(e => groessen[e.Name].Breite) : 0.0;
            var hoeheRaster = ohneAngabe.Count > 0 ? ohneAngabe.Max(e => groessen[e.Name].Hoehe) : 0.0;
            // Columns are the square root of the unpositioned count, rounded up: 5 such entities
            // give 3 columns, so the fourth lands in row 1, column 0. The Max keeps the divisor at
            // 1 when the list is empty.
            var spaltenZahl = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(ohneAngabe.Count)));
            var laufend = 0;
            foreach (var entitaet in model.Entities)
            {
                double x, y;
                if (entitaet.XMm is { } xMm && entitaet.YMm is { } yMm)
                {
                    x = xMm / MmPerPoint;
                    y = yMm / MmPerPoint;
                }
                else
                {
                    // Row and Column override the running slot independently, and laufend still
                    // advances, so an entity with an explicit cell does not free its slot for the
                    // next one.
                    var zeile = entitaet.Row ?? laufend / spaltenZahl;
                    var spalte = entitaet.Column ?? laufend % spaltenZahl;
                    x = rand + spalte * (breiteRaster + ColumnGap);
                    y = rand + zeile * (hoeheRaster + RowGap);
                    laufend++;
                }
                obenX[entitaet.Name] = x;
                untenY[entitaet.Name] = y;
            }
        }

        // Diagrammgroesse: rechte und untere Kante wachsen mit dem Inhalt.
        var groesseBreit = 0.0;
        var groesseHoch = 0.0;
        // Content extent is the furthest right and bottom edge of any box, including the side text
        // to the right of a box; free texts and frames widen it below in the same way.
        foreach (var entitaet in model.Entities)
        {
            var (breite, hoehe, _) = groessen[entitaet.Name];
            groesseBreit = Math.Max(groesseBreit, obenX[entitaet.Name] + breite + SeitentextBreite(entitaet));
            groesseHoch = Math.Max(groesseHoch, untenY[entitaet.Name] + hoehe);
        }
        // Freie Texte und Rahmen zaehlen zur Diagrammgroesse.
        var textMasse = model.Texts
            .Select(t => (Text: t, Mass: TextMass(t)))
            .ToList();
        // Free-text sizes are measured once here and reused when the text frames are built, so the
        // extent and the drawn frames match.
        foreach (var (t, (breit, hoch)) in textMasse)
        {
            groesseBreit = Math.Max(groesseBreit, t.XMm / MmPerPoint + breit);
            groesseHoch = Math.Max(groesseHoch, t.YMm / MmPerPoint + hoch);
        }
        foreach (var r in model.Frames)
        {
            groesseBreit = Math.Max(groesseBreit, (r.XMm + r.WidthMm) / MmPerPoint);
            groesseHoch = Math.Max(groesseHoch, (r.YMm + r.HeightMm) / MmPerPoint);
        }
        // Without page settings the sheet is the content plus one margin on the right and bottom,
        // never below 200 pt either way; for grid and tree layouts the left and top margin is
        // already part of the positions.
        var blattBreite = Math.Max(200.0, groesseBreit + rand);
        var blattHoehe = Math.Max(200.0, groesseHoch + rand);
        if (angepasst is not null)
        {
            // Das Blatt folgt dem Inhalt, mindestens aber der Vorgabe.
            blattBreite = Math.Max(angepasst.MinWidthMm / MmPerPoint, groesseBreit + rand);
            blattHoehe = Math.Max(angepasst.MinHeightMm / MmPerPoint, groesseHoch + rand);
        }
        else if (model.Page is { } vorgabe)
        {
            // Ein in mm angegebenes Blatt ueberschreibt die aus dem Inhalt folgende
            // Groesse; nach unten wird gegebenenfalls in ganzen Seiten gewachsen.
            blattBreite = vorgabe.WidthMm / MmPerPoint;
            // Page height is at least 1 mm, so the division below is never by zero or a negative
            // value. With Grow = Pages, a 297 mm page is about 841.9 pt, and 1000 pt of content
            // becomes ceil(1000 / 841.9) = 2 pages, 1683.8 pt. Otherwise the height is exactly one
            // page whatever the content, and the width is always WidthMm.
            var proSeite = Math.Max(1.0, vorgabe.HeightMm) / MmPerPoint;
            blattHoehe = vorgabe.Grow == ModelPageGrow.Pages
                ? Math.Max(1.0, Math.Ceiling(blattHoehe / proSeite)) * proSeite
                : proSeite;
        }

        // — Blatt
        var document = new LayoutDocument();
        // The single page holds every shape of the diagram, sized in points from the sheet
        // computed above.
        var page = document.AddPage(PageSize.Custom(blattBreite, blattHoehe, LengthUnit.Points));

        // — Beziehungs-Ecken: mehrere Abgaenge einer Quelle werden an deren
        // Unterkante nebeneinander verteilt, am Ziel an die Oberkante gesetzt.
        var ecken = new Dictionary<int, (string Name, double Faktor)>();
        // ecken maps a relation's index to the bottom connection point it leaves from;
        // punkteJeEntitaet collects extra connection points per entity as fractions of box width
        // and height, with 0 at the bottom edge and 1 at the top.
        var punkteJeEntitaet = new Dictionary<string, List<(string Name, double FaktorX, double FaktorY)>>(StringComparer.Ordinal);
        // Only relations whose AttachEdges is true, or whose model default is true when unset,
        // take part; grouping by source spreads the lines per source box.
        foreach (var gruppe in model.Relations.Select((r, i) => (r, i)).Where(p => p.r.AttachEdges ?? model.AttachEdges)
            .GroupBy(p => p.r.From, StringComparer.Ordinal))
        {
            // Outgoing lines are ordered by the horizontal centre of their targets, so the
            // leftmost bottom point goes to the leftmost target.
            var abgaenge = gruppe.OrderBy(p => obenX[p.r.To] + groessen[p.r.To].Breite / 2).ToList();
            for (var j = 0; j < abgaenge.Count; j++)
            {
                // Points split the bottom edge evenly without touching the corners: three lines
                // get fractions 0.25, 0.5 and 0.75 and the names Unten1 to Unten3.
                var faktor = (j + 1.0) / (abgaenge.Count + 1);
                var name = $"Unten{j + 1}";
                punkteAnheften(gruppe.Key, name, faktor, 0.0);
                // Each target gets one top-centre point named Oben; punkteAnheften ignores the
                // repeat when several lines end at the same box.
                punkteAnheften(abgaenge[j].r.To, "Oben", 0.5, 1.0);
                ecken[abgaenge[j].i] = (name, faktor);
            }
        }

        // Inhalt ab hier in Visio-Punkten ab linker unterer Ecke.
        var kaesten = new Dictionary<string, (double X, double Y, double Breite, double Hoehe, double KopfHoehe)>(StringComparer.Ordinal);
        // Shapes are gathered in separate lists so their final stacking on the page can be set at
        // the end, independent of build order.
        var aufbau = new List<LayoutObject>();
        var seitentexte = new List<LayoutObject>();

        foreach (var entitaet in model.Entities)
        {
            var (breite, hoehe, kopfHoehe) = groessen[entitaet.Name];
            var x = obenX[entitaet.Name];
            // Flip to a bottom-left origin: the box's lower edge lies at the sheet height minus
            // its top distance minus its height.
            var y = blattHoehe - untenY[entitaet.Name] - hoehe;
            kaesten[entitaet.Name] = (x, y, breite, hoehe, kopfHoehe);
            // Side text is one line placed right of the box by SeitentextAbstand and centred on
            // the box height; its width was already counted in the extent.
            if (!string.IsNullOrEmpty(entitaet.SideText))
            {
                var (textBreite, textHoehe) = SeitentextMass(entitaet.SideText);
                seitentexte.Add(new TextFrame(entitaet.SideText, new TextStyle { Font = StandardFont.Helvetica, FontSize = FieldFontSize })
                {
                    X = x + breite + SeitentextAbstand,
                    Y = y + (hoehe - textHoehe) / 2.0,
                    FrameSize = new Size(textBreite, textHoehe),
                    Padding = new BoxInsets(0, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Middle
                });
            }

            // Gruppe nach Vorgabe, sonst die des ganzen Diagramms.
            var gruppe = entitaet.Group ?? model.Group;

            // In einer Gruppe liegen die Teile relativ zur Gruppe.
            var raumX = gruppe ? 0.0 : x;
            var raumY = gruppe ? 0.0 : y;
            // BautEntitaetsteile gets origin 0,0 for a group, whose own X and Y then carry the
            // position, and the absolute box corner otherwise.
            var teile = BautEntitaetsteile(entitaet, raumX, raumY, breite, hoehe, kopfHoehe);

            // Anknuepfpunkte des Eintrags.
            var anPunkt = new VisioPoint(x + breite / 2.0, y + hoehe - kopfHoehe / 2.0);
            // X1 sits at the middle of the header strip, is present on every entity, and is the
            // point that AttachCenter lines aim at below. Further points from punkteJeEntitaet
            // follow; all are computed from the absolute box position, with or without a group.
            var kontur = new VisioShapeInfo();
            kontur.ConnectionPoints.Add(new VisioConnectionPoint("X1", anPunkt));
            foreach (var (name, fx, fy) in punkteJeEntitaet.GetValueOrDefault(entitaet.Name) ?? [])
            {
                kontur.ConnectionPoints.Add(new VisioConnectionPoint(name, new VisioPoint(x + breite * fx, y + hoehe * fy)));
            }

            // Die Eintragsteile sind eine Gruppe, damit der Eintrag sich als
            // Ganzes versetzen laesst.
            if (gruppe)
            {
                var gruppenForm = new ObjectGroup { X = x, Y = y, FrameName = entitaet.Name, VisioInfo = kontur };
                foreach (var teil in teile)
                {
                    gruppenForm.Add(teil);
                }
                aufbau.Add(gruppenForm);
            }
            else
            {
                // Without a group the first part carries the entity's name and connection points:
                // the body rectangle when Body is set, otherwise the header rectangle. Pruefe
                // finds the box through this FrameName.
                teile[0].FrameName = entitaet.Name;
                teile[0].VisioInfo = kontur;
                aufbau.AddRange(teile);
            }
        }

        // — Beziehungsobjekte
        var rueckseite = new List<LayoutObject>();
        var uebrige = new List<LayoutObject>();
        // Line names are rebuilt with the same rule used in validation, so the name at each index
        // matches the one checked above.
        var namenDerLinien = LinienNamen(model);
        for (var index = 0; index < model.Relations.Count; index++)
        {
            var beziehung = model.Relations[index];
            // Ends follow from Kind; BeginEnd and EndEnd override them one by one, and
            // LineEndKind.None removes that end. For OneToMany with EndEnd = None, the source
            // keeps One and the target has no end.
            var (gleichartig, gleichJeder) = Enden(beziehung.Kind);
            if (beziehung.BeginEnd is { } anfang)
            {
                gleichartig = anfang != LineEndKind.None ? LineEnd.Of(anfang) : null;
            }
            if (beziehung.EndEnd is { } ende)
            {
                gleichJeder = ende != LineEndKind.None ? LineEnd.Of(ende) : null;
            }
            var linienname = namenDerLinien[index];
            var anKoerper = beziehung.AttachCenter ?? model.AttachCenter;
            // Relations marked Behind, per relation or by model default, go into rueckseite and
            // are painted before the entity boxes, so the boxes cover them.
            var listen = (beziehung.Behind ?? model.Behind) ? rueckseite : uebrige;
            var quelle = kaesten[beziehung.From];
            var ziel = kaesten[beziehung.To];
            // Box centres only place the label; the connector itself is attached by entity name
            // and the glue settings below.
            var (fromX, fromY) = (quelle.X + quelle.Breite / 2, quelle.Y + quelle.Hoehe / 2);
            var (toX, toY) = (ziel.X + ziel.Breite / 2, ziel.Y + ziel.Hoehe / 2);

            var linie = new ConnectorFrame
            {
                FrameName = linienname,
                SourceName = beziehung.From,
                TargetName = beziehung.To,
                ArrowAtTarget = false,
                ArrowAtSource = false,
                SourceEnd = gleichartig,
                TargetEnd = gleichJeder,
                StrokeColor = [0, 0, 0],
                LineWidth = 1.0
            };
            // A relation with a spread point leaves from UntenN at fraction Faktor of the source's
            // bottom edge and enters the target's top centre through Oben.
            if (ecken.TryGetValue(index, out var ecke))
            {
                // Von der verteilten Ecke an der Quelle zur Oberkante des Ziels.
                linie.SourceOffsetXFraction = ecke.Faktor;
                linie.SourceOffsetYFraction = 0.0;
                linie.SourceConnectionPointName = ecke.Name;
                linie.TargetOffsetXFraction = 0.5;
                linie.TargetOffsetYFraction = 1.0;
                linie.TargetConnectionPointName = "Oben";
            }
            else if (anKoerper)
            {
                // Am Ziel auf die Mitte der Kopfzeile, an der Quelle auf die Mitte.
                var faktor = ziel.Hoehe > 0.0
                    ? Math.Clamp(1.0 - ziel.KopfHoehe / (2.0 * ziel.Hoehe), 0.0, 1.0)
                    : 0.5;
                // The target fraction points at the header's vertical middle: for a 100 pt box
                // with a 28.2 pt header it is 1 − 28.2 / 200 = 0.859. A zero-height box falls back
                // to 0.5 and the clamp keeps the value in 0..1.
                linie.SourceGlue = GluePoint.Center;
                linie.TargetOffsetXFraction = 0.5;
                linie.TargetOffsetYFraction = faktor;
                linie.TargetConnectionPointName = "X1";
            }
            // Relations that use neither spread points nor AttachCenter keep the connector's
            // default attachment.
            listen.Add(linie);

            // Beschriftung in der Mitte zwischen den Kaesten.
            if (!string.IsNullOrEmpty(beziehung.Label))
            {
                // Label width is the measured Helvetica text plus 12 pt; the one-line frame is
                // centred on the midpoint between the two box centres, not on the drawn line.
                var labelBreite = Standard14Fonts.Measure(StandardFont.Helvetica, beziehung.Label, FieldFontSize) + TitleFontSize;
                var mitteX = (fromX + toX) / 2.0;
                var mitteY = (fromY + toY) / 2.0;
                var labelHoehe = FieldFontSize * LineHeightFactor;
                uebrige.Add(new TextFrame(beziehung.Label, new TextStyle
                {
                    Font = StandardFont.Helvetica,
                    FontSize = FieldFontSize,
                    Alignment = TextAlignment.Center
                })
                {
                    X = mitteX - labelBreite / 2.0,
                    Y = mitteY - labelHoehe / 2.0,
                    FrameSize = new Size(labelBreite, labelHoehe)
                });
            }
        }

        // Rahmen liegen zuunterst.
        foreach (var rahmen in model.Frames)
        {
            // Frames go onto the page at once, before any other list, so they lie beneath
            // everything; their top-down millimetre position is flipped like the boxes. A colour
            // with fewer than three components becomes black, a non-finite line width 1 pt and a
            // negative one 0.
            var w = rahmen.WidthMm / MmPerPoint;
            var h = rahmen.HeightMm / MmPerPoint;
            page.Add(new ShapeFrame(ShapeKind.Rectangle)
            {
                X = rahmen.XMm / MmPerPoint,
                Y = blattHoehe - rahmen.YMm / MmPerPoint - h,
                FrameSize = new Size(w, h),
                FillColor = null,
                StrokeColor = rahmen.Color is { Length: >= 3 } k ? k : [0.0, 0.0, 0.0],
                LineWidth = double.IsFinite(rahmen.LineWidthPt) ? Math.Max(0.0, rahmen.LineWidthPt) : 1.0
            });
        }

        // Free texts reuse the sizes measured earlier; subtracting the height from the flipped
        // position keeps each text pinned at its top edge.
        foreach (var (text, (textBreite, textHoehe)) in textMasse)
        {
            var schrift = text.Bold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
            uebrige.Add(new TextFrame(text.Text, new TextStyle
            {
                Font = schrift,
                FontSize = GueltigeGroesse(text),
                Color = text.Color is { Length: >= 3 } k ? k : null,
                Alignment = text.Align
            })
            {
                X = text.XMm / MmPerPoint,
                Y = blattHoehe - text.YMm / MmPerPoint - textHoehe,
                FrameSize = new Size(textBreite, textHoehe),
                Padding = new BoxInsets(0.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top
            });
        }

        // Stacking from bottom to top: frames, background lines, entity shapes, remaining lines
        // with labels and free texts, then side texts.
        foreach (var form in rueckseite.Concat(aufbau).Concat(uebrige).Concat(seitentexte))
        {
            page.Add(form);
        }

        return document;

        // Anknuepfflaeche einer Entitaet; Faktoren relativ zum Kasten.
        void punkteAnheften(string entitaet, string name, double fx, double fy)
        {
            // Adds a named point for an entity only once; a second call with the same name is
            // ignored, so the first position given wins.
            if (!punkteJeEntitaet.TryGetValue(entitaet, out var liste))
            {
                punkteJeEntitaet[entitaet] = liste = [];
            }
            if (!liste.Any(p => p.Name == name))
            {
                liste.Add((name, fx, fy));
            }
        }
    }


    /// <summary>Schreibt das Diagramm als VSDX-Datei.</summary>
    public static byte[] ToVsdx(ModelDiagram model)
    {
        // ToLayout runs first and throws on an invalid model before any VSDX is produced.
        var drawing = KdocToVsdx.ToDrawing(ToLayout(model));
        if (model.View is { } view)
        {
            // View flags are copied only when the model has a View; otherwise the drawing keeps
            // what KdocToVsdx set.
            drawing = drawing with
            {
                View = new VsdxWindowView(view.Grid, view.Guides, view.ConnectionPoints, view.PageBreaks)
            };
        }
        // Pfeilgroessen je benannter Linie.
        var groessen = LinienNamen(model)
            .Zip(model.Relations)
            .Where(p => p.First is not null && p.Second.EndSize.HasValue)
            .ToDictionary(p => p.First!, p => p.Second.EndSize!.Value, StringComparer.Ordinal);
        // Names pair with relations by index, and only relations with both a name and an EndSize
        // enter the dictionary. Since validation made line names unique, ToDictionary meets no
        // duplicate, and each matching shape gets the same size at both ends.
        if (groessen.Count > 0)
        {
            drawing = drawing with
            {
                Pages = drawing.Pages.Select(p => p with
                {
                    Shapes = p.Shapes.Select(f => f.Name is { } n && groessen.TryGetValue(n, out var g)
                        ? f with { BeginArrowSize = g, EndArrowSize = g }
                        : f).ToList()
                }).ToList()
            };
        }

        // Blattgrenzen als Marken an den Linien.
        var page = model.Page;
        // Page-break marks are added when the page has Grow = Pages and FitContent is off, which
        // is the same condition that makes ToLayout round the height to whole pages.
        if (page is { Grow: ModelPageGrow.Pages, FitContent: false })
        {
            // Same page height rule as ToLayout, including the 1 mm floor, so the marks fall on
            // the boundaries the sheet height was rounded to.
            var proSeitePt = Math.Max(1.0, page.HeightMm) / MmPerPoint;
            drawing = drawing with
            {
                Pages = drawing.Pages.Select(p => MitUebergangsmarken(p, proSeitePt)).ToList()
            };
        }

        // The drawing is serialised only after all patches are applied.
        return VsdxWriter.Write(drawing);
    }

    /// <summary>
    /// Prueft das geschriebene VSDX mit <see cref="VsdxInspector"/> sowie Lage
    /// und Groesse der Kaesten im Layout.
    /// </summary>
    public static ModelDiagramCheckResult Pruefe(ModelDiagram model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var befunde = new List<ModelDiagramFinding>();
        // Only the first page is inspected, the one ToLayout creates. ToVsdx below lays the model
        // out again, so validation and layout run twice.
        var blatt = ToLayout(model).Pages[0];

        // Geschriebenes VSDX genau so lesen, wie es ein Empfaenger tun wuerde.
        foreach (var befund in VsdxInspector.Check(ToVsdx(model)).Findings)
        {
            // Each inspector finding keeps its code; the message gets a vsdx_check prefix to set
            // it apart from the layout checks below.
            befunde.Add(new ModelDiagramFinding(befund.Code, "vsdx_check: " + befund.Message));
        }

        // Groessen je Entitaet.
        var groessen = new Dictionary<string, (double Breite, double Hoehe, double KopfHoehe)>(StringComparer.Ordinal);
        foreach (var entitaet in model.Entities)
        {
            groessen[entitaet.Name] = Groesse(entitaet);
        }

        var rechtecke = new List<(string Name, double X, double Y, double Breite, double Hoehe, bool Gruppe)>();
        foreach (var entitaet in model.Entities)
        {
            // The box is found by FrameName among the page's objects: the group itself, or the
            // first part otherwise. If nothing matches, the position defaults to 0,0 while the
            // size still comes from Groesse.
            var form = blatt.Objects.FirstOrDefault(o => o.FrameName == entitaet.Name);
            var (breite, hoehe, _) = groessen[entitaet.Name];
            var gruppe = entitaet.Group ?? model.Group;
            var (x, y) = form is null ? (0.0, 0.0) : (form.X, form.Y);
            rechtecke.Add((entitaet.Name, x, y, breite, hoehe, gruppe));

            // Eine als Gruppe verlangte Entitaet muss als Gruppe geschrieben sein.
            if (gruppe && form is not ObjectGroup)
            {
                befunde.Add(new ModelDiagramFinding(
                    "ENTITAET_KEINE_GRUPPE",
                    $"Die Entitaet '{entitaet.Name}' sollte als Gruppe geschrieben werden, ist aber keine."));
            }
        }
        // Tolerance of 1 mm, about 2.835 pt, shared by the overlap and sheet-width checks.
        var abstand = 72.0 / 25.4; // 1 mm in Punkten
        for (var i = 0; i < rechtecke.Count; i++)
        {
            for (var j = i + 1; j < rechtecke.Count; j++)
            {
                var (namea, ax, ay, ab, ah, _) = rechtecke[i];
                var (nameb, bx, by, bb, bh, _) = rechtecke[j];
                // dx and dy are the overlap lengths per axis, negative when the boxes are apart; a
                // finding needs more than 1 mm on both axes, so touching boxes pass. Each pair is
                // checked once.
                var dx = Math.Min(ax + ab, bx + bb) - Math.Max(ax, bx);
                var dy = Math.Min(ay + ah, by + bh) - Math.Max(ay, by);
                if (dx > abstand && dy > abstand)
                {
                    befunde.Add(new ModelDiagramFinding(
                        "KAESTEN_UEBERSCHNEIDEN_SICH",
                        $"Die Kaesten '{namea}' und '{nameb}' ueberschneiden sich um mehr als 1 mm."));
                }
            }
        }

        // Alle Kaesten innerhalb der Seitenbreite.
        var blattBreit = blatt.SheetWidthPoints;
        foreach (var (name, x, _, b, _, _) in rechtecke)
        {
            // A box counts as too wide when it starts more than 1 mm left of 0 or ends more than 1
            // mm past the sheet width; side text is not part of this width.
            if (x < -abstand || x + b > blattBreit + abstand)
            {
                befunde.Add(new ModelDiagramFinding(
                    "KASTEN_UEBER_SEITENBREITE",
                    $"Der Kasten '{name}' ragt ueber die Seitenbreite ({blattBreit:0.#} pt) hinaus."));
            }
        }

        // Blatt: Breite und Hoehe gegen die Vorgabe.
        var page = model.Page;
        // Sheet size is compared only for a Page with FitContent off, the fixed-page case of
        // ToLayout; the width must match WidthMm within 0.5 pt.
        if (page is { FitContent: false })
        {
            var breit = page.WidthMm / MmPerPoint;
            if (Math.Abs(blattBreit - breit) > 0.5)
            {
                befunde.Add(new ModelDiagramFinding(
                    "SEITENBREITE_FALSCH",
                    $"Die Seitenbreite ist {blattBreit:0.#} pt, erwartet {breit:0.#} pt " +
                    $"({page.WidthMm} mm)."));
            }
            if (page.Grow == ModelPageGrow.Pages)
            {
                var proSeite = Math.Max(1.0, page.HeightMm) / MmPerPoint;
                var hoch = blatt.Size.HeightPoints;
                // vielfach is the sheet height in page heights: 1683.8 pt over 841.9 pt gives 2.0
                // and passes, and anything more than 0.01 away from a whole number is reported.
                var vielfach = hoch / proSeite;
                if (Math.Abs(vielfach - Math.Round(vielfach)) > 0.01)
                {
                    befunde.Add(new ModelDiagramFinding(
                        "SEITENHOEHE_KEIN_VIELFACHES",
                        $"Die Seitenhoehe ({hoch:0.#} pt) ist kein ganzes Vielfaches von " +
                        $"{page.HeightMm} mm ({proSeite:0.#} pt)."));
                }
            }
        }

        return new ModelDiagramCheckResult(befunde);
    }

    /// <summary>
    /// Die Formen einer Entitaet: Koerper, Kopfstreifen, Titel und Feldtext.
    /// </summary>
    private static List<LayoutObject> BautEntitaetsteile(ModelEntity entitaet, double basisX, double basisY,
        double breite, double hoehe, double kopfHoehe)
    {
        var ergebnis = new List<LayoutObject>();
        // The title falls back to Name when Title is empty, the same rule Groesse measures with,
        // so the measured width fits the drawn text.
        var rahmenText = string.IsNullOrEmpty(entitaet.Title) ? entitaet.Name : entitaet.Title;
        var felder = entitaet.Fields ?? [];
        var kopfSchrift = entitaet.HeaderBold ? StandardFont.HelveticaBold : StandardFont.Helvetica;

        // Parts are listed in paint order: the body rectangle under the header rectangle under the
        // title under the field text. The body spans the whole box height, and the header strip
        // covers its top part.
        if (entitaet.Body)
        {
            // Erst die Koerperfarbe, dann die Kopffarbe darueberlegen.
            ergebnis.Add(new ShapeFrame(ShapeKind.Rectangle)
            {
                X = basisX,
                Y = basisY,
                FrameSize = new Size(breite, hoehe),
                FillColor = entitaet.BodyColor is { Length: >= 3 } bc ? bc : StandardRumpfFarbe,
                StrokeColor = [0, 0, 0],
                LineWidth = 1.0
            });
        }
        // The header strip exists even without a body and fills the top kopfHoehe of the box; a
        // colour with fewer than three components falls back to the default.
        ergebnis.Add(new ShapeFrame(ShapeKind.Rectangle)
        {
            X = basisX,
            Y = basisY + hoehe - kopfHoehe,
            FrameSize = new Size(breite, kopfHoehe),
            FillColor = entitaet.Color is { Length: >= 3 } c ? c : StandardKopfFarbe,
            StrokeColor = [0, 0, 0],
            LineWidth = 1.0
        });

        // The title is centred both ways inside the header strip; a header text colour with fewer
        // than three components leaves the colour unset.
        ergebnis.Add(new TextFrame(rahmenText, new TextStyle
        {
            Font = kopfSchrift,
            FontSize = TitleFontSize,
            Color = entitaet.HeaderTextColor is { Length: >= 3 } hc ? hc : null,
            Alignment = TextAlignment.Center
        })
        {
            X = basisX,
            Y = basisY + hoehe - kopfHoehe,
            FrameSize = new Size(breite, kopfHoehe),
            Padding = new BoxInsets(0.0, Padding, 0.0, Padding),
            VerticalAlignment = VerticalAlignment.Middle
        });

        // Field text is drawn only with a body and at least one field; its frame covers the box
        // below the header.
        if (entitaet.Body && felder.Count > 0)
        {
            ergebnis.Add(FeldTextrahmen(
                felder,
                entitaet.BodyTextColor is { Length: >= 3 } frame ? frame : null,
                basisX, basisY, breite, hoehe - kopfHoehe));
        }
        return ergebnis;
    }

    /// <summary>
    /// Textrahmen des Koerpers aus den Textteilen aller Feldzeilen; die Farbe
    /// ist je Textteil vorgegeben, sonst gilt die Vorgabe des Koerpers.
    /// </summary>
    private static TextFrame FeldTextrahmen(IReadOnlyList<ModelField> felder, double[]? vorgabeFarbe,
        double x, double y, double breite, double koerperHoehe)
    {
        var abschnitte = new List<StyledRun>();
        // Each field becomes one line: its runs are copied in order, and the last run of every
        // field but the last gets a newline. Fields [("id", " int"), ("name")] give the runs "id",
        // " int\n" and "name".
        for (var zeile = 0; zeile < felder.Count; zeile++)
        {
            var runs = felder[zeile].Runs;
            for (var i = 0; i < runs.Count; i++)
            {
                var teil = runs[i];
                // A run's own colour wins; otherwise the body text colour applies, which may be
                // null.
                var farbe = teil.Color is { Length: >= 3 } f ? f : vorgabeFarbe;
                var letzterAbschnitt = i == runs.Count - 1;
                var letzteZeile = zeile == felder.Count - 1;
                var text = teil.Text + (letzterAbschnitt && !letzteZeile ? "\n" : string.Empty);
                abschnitte.Add(new StyledRun(text, new TextStyle { FontSize = FieldFontSize, Color = farbe }));
            }
        }
        return new TextFrame(abschnitte, new TextStyle { FontSize = FieldFontSize, Color = vorgabeFarbe })
        {
            X = x,
            Y = y,
            FrameSize = new Size(breite, koerperHoehe),
            Padding = new BoxInsets(Padding, Padding, Padding, Padding),
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    // ------------------------------------------------------------------
    // Positionierung
    // ------------------------------------------------------------------

    /// <summary>
    /// Baum nach Ebenen: jede Ebene wird als eigene Reihe gesetzt und bricht
    /// um, bevor sie die Seitenbreite ueberschreitet.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> PositionenBaum(
        ModelDiagram model,
        IReadOnlyDictionary<string, (double Breite, double Hoehe, double KopfHoehe)> groessen,
        double randPt)
    {
        // The first relation naming an entity as its target sets that entity's parent; later
        // relations to the same target do not affect the layout.
        var namen = model.Entities.Select(e => e.Name).ToList();
        var entitaetVon = model.Entities.ToDictionary(e => e.Name, e => e, StringComparer.Ordinal);
        var eltern = namen.ToDictionary(n => n, _ => (string?)null, StringComparer.Ordinal);
        foreach (var beziehung in model.Relations)
        {
            if (eltern[beziehung.To] is null)
            {
                eltern[beziehung.To] = beziehung.From;
            }
        }

        // Child lists come from the parent map, so each entity has at most one parent and appears
        // in at most one child list.
        var kinder = namen.ToDictionary(n => n, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var (kind, elter) in eltern)
        {
            if (elter is not null)
            {
                kinder[elter].Add(kind);
            }
        }

        var spaltePt = BaumSpalteMm / MmPerPoint;
        var stufePt = BaumStufeMm / MmPerPoint;

        // Ebene: Wurzel 0, Kind = Eltern + 1.
        var tiefe = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        // Starting points are entities without a parent and every entity whose Role is not None,
        // even when it has a parent; each starts at depth 0. The breadth-first walk gives each
        // child one more than the node that first reached it.
        foreach (var name in namen.Where(n => eltern[n] is null || entitaetVon[n].Role != ModelEntityRole.None))
        {
            tiefe[name] = 0;
            queue.Enqueue(name);
        }
        while (queue.Count > 0)
        {
            var aktuell = queue.Dequeue();
            foreach (var kind in kinder[aktuell])
            {
                if (!tiefe.ContainsKey(kind))
                {
                    tiefe[kind] = tiefe[aktuell] + 1;
                    queue.Enqueue(kind);
                }
            }
        }
        // Was an keine Wurzel angehaengt wurde, gilt selbst als Wurzel.
        foreach (var name in namen)
        {
            // Entities never reached, such as a parent cycle without a root, get depth 0; TryAdd
            // leaves depths already set untouched.
            tiefe.TryAdd(name, 0);
        }

        var hoechsteTiefe = tiefe.Count == 0 ? 0 : tiefe.Values.Max();

        // Row width is the page width, 210 mm without a Page, minus the margin on both sides,
        // never below 1 pt.
        var blattBreitePt = (model.Page?.WidthMm ?? 210.0) / MmPerPoint;
        var verfuegbar = Math.Max(1.0, blattBreitePt - 2.0 * randPt);

        var ergebnis = new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal);
        var y = randPt;
        for (var ebene = 0; ebene <= hoechsteTiefe; ebene++)
        {
            // Level 0 puts Condition before Source before all other roles; OrderBy is stable, so
            // ties keep model order. Deeper levels sort by the left edge of the already placed
            // parent, and a child without a placed parent goes last.
            var inEbene = namen.Where(n => tiefe[n] == ebene).ToList();
            // Wurzelzeile nach Rolle, die weiteren Zeilen nach der Lage der Eltern.
            inEbene = ebene == 0
                ? inEbene.OrderBy(n => entitaetVon[n].Role switch
                {
                    ModelEntityRole.Source => 1,
                    ModelEntityRole.Condition => 0,
                    _ => 2
                }).ToList()
                : inEbene.OrderBy(n => eltern[n] is { } e && ergebnis.TryGetValue(e, out var p) ? p.X : double.MaxValue).ToList();
            // A level may break into several rows; each row starts at the left margin with boxes
            // top-aligned at y, and the next row begins below its tallest box plus the level gap.
            foreach (var reihe in ZeilenUmbruch(inEbene, groessen, verfuegbar, spaltePt))
            {
                var ax = randPt;
                var ah = 0.0;
                foreach (var name in reihe)
                {
                    var (breite, hoehe, _) = groessen[name];
                    ergebnis[name] = (ax, y);
                    ax += breite + spaltePt;
                    ah = Math.Max(ah, hoehe);
                }
                y += ah + stufePt;
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Positionierung als Ablauf: oben die Reihe der Bedingungen und Quellen,
    /// darunter die Baeume der Entitaeten, jeder Elternkasten mittig ueber
    /// seinen Kindern.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> PositionenBaumReihe(
        ModelDiagram model,
        IReadOnlyDictionary<string, (double Breite, double Hoehe, double KopfHoehe)> groessen,
        double randPt)
    {
        var namen = model.Entities.Select(e => e.Name).ToList();
        var entitaetVon = model.Entities.ToDictionary(e => e.Name, e => e, StringComparer.Ordinal);
        // Only relations between two entities with Role None, and not from an entity to itself,
        // set a parent, the first one winning; conditions and sources stay out of the trees.
        var eltern = model.Entities.ToDictionary<ModelEntity, string, string?>(e => e.Name, _ => null, StringComparer.Ordinal);
        foreach (var beziehung in model.Relations)
        {
            if (entitaetVon[beziehung.To].Role == ModelEntityRole.None
                && entitaetVon[beziehung.From].Role == ModelEntityRole.None
                && beziehung.From != beziehung.To
                && eltern[beziehung.To] is null)
            {
                eltern[beziehung.To] = beziehung.From;
            }
        }

        var kinder = model.Entities.ToDictionary<ModelEntity, string, List<string>>(e => e.Name, _ => [], StringComparer.Ordinal);
        // A target becomes a child of its source only when that source is its recorded parent;
        // repeated relations add it once.
        foreach (var beziehung in model.Relations)
        {
            if (eltern[beziehung.To] == beziehung.From && !kinder[beziehung.From].Contains(beziehung.To))
            {
                kinder[beziehung.From].Add(beziehung.To);
            }
        }

        var spaltePt = BaumSpalteMm / MmPerPoint;
        var stufePt = BaumStufeMm / MmPerPoint;

        // Teilbaumbreite: Summe der Kinder plus Spalten (min. eigene Breite).
        // Eine Rueckwaertskante (Kreis) wird nicht ein zweites Mal verfolgt.
        var besucht = new HashSet<string>(StringComparer.Ordinal);
        var tiefe = new Dictionary<string, int>(StringComparer.Ordinal);
        var teilbaum = new Dictionary<string, double>(StringComparer.Ordinal);
        // Depth-first measurement: records the depth, keeps only unvisited children and returns
        // the larger of the box width and the children's widths with one gap between neighbours.
        // Children of 100 and 120 pt with a gap of about 28.35 pt give 248.35 pt, so a 90 pt
        // parent gets a 248.35 pt subtree.
        double BaumMessung(string n, int t)
        {
            // A node met a second time gets no children and returns its stored width, or 0 if none
            // is stored yet, so a cycle cannot recurse forever.
            if (!besucht.Add(n))
            {
                kinder[n] = [];
                return (teilbaum.GetValueOrDefault(n));
            }

            tiefe[n] = t;
            kinder[n] = kinder[n].Where(k => !besucht.Contains(k)).ToList();
            var breite = 0.0;
            var gesetzt = new List<string>();
            foreach (var kind in kinder[n])
            {
                if (besucht.Contains(kind))
                {
                    continue;
                }
                breite += (gesetzt.Count > 0 ? spaltePt : 0) + BaumMessung(kind, t + 1);
                gesetzt.Add(kind);
            }
            kinder[n] = gesetzt;
            return teilbaum[n] = Math.Max(groessen[n].Breite, breite);
        }

        // Wurzeln sind Entitaeten ohne Eltern; was danach noch unbesucht ist,
        // wird als weitere Wurzel angehaengt.
        var wurzeln = namen.Where(n => entitaetVon[n].Role == ModelEntityRole.None && eltern[n] is null).ToList();
        // Roots are tree entities without a parent, in model order; entities still unvisited
        // afterwards become further roots in model order.
        foreach (var wurzel in wurzeln)
        {
            BaumMessung(wurzel, 0);
        }
        foreach (var name in namen.Where(n => entitaetVon[n].Role == ModelEntityRole.None && !besucht.Contains(n)))
        {
            wurzeln.Add(name);
            BaumMessung(name, 0);
        }

        // Bedingungen und Quellen liegen in einer eigenen Zeile ueber den Baeumen.
        var prozesse = namen.Where(n => entitaetVon[n].Role != ModelEntityRole.None).ToList();
        // The top row is as tall as its tallest condition or source; the first tree level starts
        // one level gap below it, or at the margin without such a row.
        var prozessHoehe = prozesse.Count == 0 ? 0.0 : prozesse.Max(n => groessen[n].Hoehe);
        var hoechsteTiefe = tiefe.Count == 0 ? -1 : tiefe.Values.Max();
        // Without tree entities the deepest depth is -1 and the array is empty. Each level starts
        // below the tallest box of the level above plus the level gap.
        var ebenenY = new double[hoechsteTiefe + 1];
        var vkY = randPt + (prozesse.Count > 0 ? prozessHoehe + stufePt : 0);
        for (var ebene = 0; ebene <= hoechsteTiefe; ebene++)
        {
            ebenenY[ebene] = ebene == 0 ? vkY : ebenenY[ebene - 1] + tiefe.Where(p => p.Value == ebene - 1).Max(p => groessen[p.Key].Hoehe) + stufePt;
        }

        var ergebnis = new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal);
        var links = randPt;
        // Trees stand side by side, each taking its full subtree width plus one column gap.
        foreach (var wurzel in wurzeln)
        {
            BaumAnlegen(wurzel, links);
            links += teilbaum[wurzel] + spaltePt;
        }

        // Places a subtree in a band starting at links and teilbaum wide. A leaf is centred in its
        // band; otherwise the children's bands are centred as a block and placed first, and the
        // parent is centred over the span from the first child's left edge to the last child's
        // right edge. In the example above the parent lands at links + 79.2 pt.
        void BaumAnlegen(string n, double links)
        {
            var breite = groessen[n].Breite;
            var kindKnoten = kinder[n];
            if (kindKnoten.Count == 0)
            {
                ergebnis[n] = (links + (teilbaum[n] - breite) / 2, ebenenY[tiefe[n]]);
                return;
            }
            var gesamt = kindKnoten.Sum(k => teilbaum[k]) + spaltePt * (kindKnoten.Count - 1);
            var a = links + (teilbaum[n] - gesamt) / 2;
            foreach (var kind in kindKnoten)
            {
                BaumAnlegen(kind, a);
                a += teilbaum[kind] + spaltePt;
            }
            var links0 = ergebnis[kindKnoten[0]].X;
            var rechts0 = ergebnis[kindKnoten[^1]].X + groessen[kindKnoten[^1]].Breite;
            ergebnis[n] = ((links0 + rechts0) / 2 - breite / 2, ebenenY[tiefe[n]]);
        }

        // Erst die Bedingungen von links her.
        var x = randPt;
        // Conditions go left to right in the top row, each followed by its side-text width and a
        // column gap.
        foreach (var name in prozesse.Where(n => entitaetVon[n].Role == ModelEntityRole.Condition))
        {
            ergebnis[name] = (x, randPt);
            x += groessen[name].Breite + SeitentextBreite(entitaetVon[name]) + spaltePt;
        }

        // Dann die Quellen, moeglichst mittig ueber den Baeumen, aber nicht
        // weiter links als der naechste freie Platz.
        foreach (var name in prozesse.Where(n => entitaetVon[n].Role == ModelEntityRole.Source))
        {
            // A source aims at the centre of the span covered by the tree roots but is never
            // placed left of x, so it stays clear of the conditions and the previous source.
            var ziel = x;
            if (wurzeln.Count > 0)
            {
                var minX = wurzeln.Min(w => ergebnis[w].X);
                var maxX = wurzeln.Max(w => ergebnis[w].X + groessen[w].Breite);
                ziel = Math.Max(x, (minX + maxX) / 2 - groessen[name].Breite / 2);
            }
            ergebnis[name] = (ziel, randPt);
            x = ziel + groessen[name].Breite + SeitentextBreite(entitaetVon[name]) + spaltePt;
        }

        // Alles so verschieben, dass der linkeste Kasten am Rand steht.
        var verschiebung = randPt - ergebnis.Values.Min(p => p.X);
        // The shift is the margin minus the smallest X, so the leftmost box ends at the margin;
        // only X changes.
        return ergebnis.ToDictionary(p => p.Key, p => (p.Value.X + verschiebung, p.Value.Y), StringComparer.Ordinal);
    }

    /// <summary>Mass eines einzeiligen Seitentextes.</summary>
    private static (double Breite, double Hoehe) SeitentextMass(string text)
    {
        // Width is the measured Helvetica text plus 1 pt, height one field line of 13.5 pt.
        var schrift = StandardFont.Helvetica;
        return (Standard14Fonts.Measure(schrift, text, FieldFontSize) + 1.0, FieldFontSize * LineHeightFactor);
    }

    /// <summary>
    /// Room a side text takes right of its box, gap included; 0 without side text.
    /// </summary>
    private static double SeitentextBreite(ModelEntity entitaet)
        => string.IsNullOrEmpty(entitaet.SideText) ? 0.0 : SeitentextAbstand + SeitentextMass(entitaet.SideText).Breite;

    /// <summary>
    /// Teilt Namen in Reihen, die in <paramref name="verfuegbarPt"/> passen;
    /// ein einzelner zu breiter Kasten bekommt eine eigene Reihe. Liefert die
    /// Reihen in ihrer gegebenen Reihenfolge.
    /// </summary>
    private static IEnumerable<List<string>> ZeilenUmbruch(
        List<string> namen,
        IReadOnlyDictionary<string, (double Breite, double Hoehe, double KopfHoehe)> groessen,
        double verfuegbarPt,
        double spaltePt)
    {
        // Greedy fill: a box joins the current row if the row width plus a gap plus the box still
        // fit, else the row is emitted. With 500 pt available, a 28.35 pt gap and three 200 pt
        // boxes, the first two take 428.35 pt and the third would reach 656.7 pt, so it opens a
        // second row.
        var reihe = new List<string>();
        var b = 0.0;
        foreach (var name in namen)
        {
            var nb = groessen[name].Breite;
            var zb = reihe.Count == 0 ? nb : spaltePt + nb;
            if (reihe.Count > 0 && b + zb > verfuegbarPt)
            {
                yield return reihe;
                reihe = [];
                b = 0.0;
                // A box that opens a row counts without a leading gap; a box wider than the
                // available width still joins an empty row and so gets one to itself.
                zb = nb;
            }
            reihe.Add(name);
            b += zb;
        }
        if (reihe.Count > 0)
        {
            yield return reihe;
        }
    }

    /// <summary>
    /// Marken an den Stellen, an denen eine Linie eine Seitengrenze kreuzt:
    /// 'n.⟨Buchstabe⟩' ueber und 'n+1.⟨Buchstabe⟩' unter der Grenze.
    /// </summary>
    private static VsdxDrawPage MitUebergangsmarken(VsdxDrawPage seite, double proSeitePt)
    {
        // Page count is the sheet height in page heights, rounded; one page needs no marks and is
        // returned unchanged.
        var seiten = Math.Max(1, (int)Math.Round(seite.HeightPt / proSeitePt));
        if (seiten < 2)
        {
            return seite;
        }

        var zaehler = 0;
        var marken = new List<VsdxDrawShape>();
        foreach (var form in seite.Shapes)
        {
            // Only polylines are examined; each gets one letter at its first crossing, shared by
            // all its crossings.
            if (form.Kind != VsdxShapeKind.Polyline)
            {
                continue;
            }
            var name = (string?)null;
            for (var i = 0; i < form.Points.Count - 1; i++)
            {
                var a = form.Points[i];
                var b = form.Points[i + 1];
                // Horizontal segments cannot cross a horizontal page boundary.
                if (a.Y == b.Y)
                {
                    continue;
                }
                var niedrig = Math.Min(a.Y, b.Y);
                var hoch = Math.Max(a.Y, b.Y);
                // Boundaries are multiples of the page height from the bottom; candidates run from
                // the first multiple at or above the low end to the last at or below the high end,
                // limited to the inner boundaries 1 to seiten − 1. With 841.89 pt pages, two pages
                // and a segment from y 100 to 1000, only boundary 1 at 841.89 pt remains.
                var erstesVielfaches = (int)Math.Ceiling(niedrig / proSeitePt);
                var letztesVielfaches = (int)Math.Floor(hoch / proSeitePt);
                for (var n = Math.Max(1, erstesVielfaches); n <= Math.Min(seiten - 1, letztesVielfaches); n++)
                {
                    var kante = n * proSeitePt;
                    // Eine Grenze genau am Ende des Abschnitts zaehlt nicht.
                    if (kante <= niedrig + 1e-9 || kante >= hoch - 1e-9)
                    {
                        continue;
                    }
                    name ??= Buchstabe(zaehler++);
                    // The crossing's x is interpolated along the segment at the boundary height.
                    var faktor = (kante - a.Y) / (b.Y - a.Y);
                    var x = a.X + faktor * (b.X - a.X);
                    // Pages count from the top, so boundary n from the bottom lies between page
                    // seiten-n above and page seiten-n+1 below. The upper mark goes 2 pt above the
                    // boundary and the lower mark goes 12 pt below it, leaving room for the 7 pt text.
                    marken.Add(Marke($"{seiten - n}.{name}", x, kante + 2.0));
                    marken.Add(Marke($"{seiten - n + 1}.{name}", x, kante - TitleFontSize));
                }
            }
        }
        // Without any crossing the page object is returned as it came in.
        if (marken.Count == 0)
        {
            return seite;
        }

        // Marks are appended after all existing shapes.
        var gezeichnet = seite.Shapes.Concat(marken).ToList();
        return seite with { Shapes = gezeichnet };
    }

    /// <summary>Textmarke ohne Rahmen und Abgrenzungslinie.</summary>
    private static VsdxDrawShape Marke(string text, double x, double y)
        => new VsdxDrawShape(
            VsdxShapeKind.Text,
            [new VsdxDrawPoint(x - 10.0, y), new VsdxDrawPoint(x + 10.0, y + 10.0)],
            null, null, 1.0, text, 7.0);

    /// <summary>Fortlaufende Buchstabenfolge: a..z, aa, ab, ...</summary>
    private static string Buchstabe(int index)
    {
        // Letters count in bijective base 26: index 0 gives a, 25 gives z, 26 gives aa and 27
        // gives ab; subtracting 1 after each division makes aa follow z rather than ba.
        var ergebnis = string.Empty;
        var wert = index;
        do
        {
            ergebnis = (char)('a' + wert % 26) + ergebnis;
            wert = wert / 26 - 1;
        }
        while (wert >= 0);
        return ergebnis;
    }

    // ------------------------------------------------------------------
    // Groesse und Text
    // ------------------------------------------------------------------

    private static (double Breite, double Hoehe, double KopfHoehe) Groesse(ModelEntity entitaet)
    {
        // The title falls back to Name and is measured in bold Helvetica at 12 pt whatever
        // HeaderBold says. The header is one title line plus padding above and below: 16.2 + 12 =
        // 28.2 pt.
        var titel = string.IsNullOrEmpty(entitaet.Title) ? entitaet.Name : entitaet.Title;
        var felder = entitaet.Fields ?? [];
        var koerperfrei = !entitaet.Body;

        var breiteKopf = Standard14Fonts.Measure(StandardFont.HelveticaBold, titel, TitleFontSize);
        var kopfHoehe = TitleFontSize * LineHeightFactor + 2 * Padding;

        // A box without a body is the header alone, as wide as the title plus 12 pt, with no
        // MinBoxWidth.
        if (koerperfrei)
        {
            // Ohne Koerper besteht der Kasten nur aus dem Kopf.
            return (breiteKopf + TitleFontSize, kopfHoehe, kopfHoehe);
        }

        var breiteDaten = felder.Count == 0
            ? 0.0
            : felder.Max(f => Standard14Fonts.Measure(StandardFont.Helvetica, f.PlainText, FieldFontSize));
        // Body boxes are as wide as the wider of the title and the longest field plain text, plus
        // padding on both sides, never below 90 pt.
        var breite = Math.Max(MinBoxWidth, Math.Max(breiteKopf, breiteDaten) + 2 * Padding);

        // Hoehe des Koerpers: mindestens eine Zeile je Feld, sonst die gemessene
        // Hoehe des umbrochenen Textes.
        var zeilenHoehe = FieldFontSize * LineHeightFactor;
        // Of two body-height estimates the larger wins: one line per field, at least one, plus 12
        // pt, or the wrapped height from GemesseneKoerperhoehe. Three fields give 3 × 13.5 + 12 =
        // 52.5 pt, so the box is at least 28.2 + 52.5 = 80.7 pt tall.
        var nachZeilen = Math.Max(zeilenHoehe, felder.Count * zeilenHoehe) + TitleFontSize;
        var gemessen = GemesseneKoerperhoehe(felder, breite);
        var hoehe = kopfHoehe + Math.Max(nachZeilen, gemessen);
        return (breite, hoehe, kopfHoehe);
    }

    /// <summary>
    /// Hoehe des Koerpers ueber die gesetzte Hoehe der Feldzeilen, damit
    /// umbrochener Text nicht nach unten ueberlaeuft.
    /// </summary>
    private static double GemesseneKoerperhoehe(IReadOnlyList<ModelField> felder, double breite)
    {
        // No fields give 0 here, leaving the line-count estimate in charge.
        if (felder.Count == 0)
        {
            return 0.0;
        }
        // Each field becomes one black Helvetica paragraph of its plain text. Width, font size and
        // margins are all divided by 72 to the same scale, and the block is very tall; 12 pt is
        // added to the measured height before Groesse compares it.
        var abschnitte = new List<VsdxTextParagraph>();
        abschnitte.AddRange(felder.Select(f => new VsdxTextParagraph([new VsdxTextRun(f.PlainText, "Helvetica", FieldFontSize / 72.0, [0, 0, 0])])
        {
            LineSpacing = -LineHeightFactor
        }));
        return VsdxTextLayout.GemesseneGesamthoehe(
            new VsdxTextBlock(abschnitte, new VsdxPoint(0, 0), breite / 72.0, 1_000_000.0 / 72.0, 0.0)
            {
                MarginLeft = Padding / 72.0,
                MarginRight = Padding / 72.0,
                MarginTop = Padding / 72.0,
                MarginBottom = Padding / 72.0
            },
            null, null) + TitleFontSize;
    }

    private static (double Breite, double Hoehe) TextMass(ModelText text)
    {
        // Windows line breaks are normalised first, so "a\r\nb" counts as two lines; a null text
        // counts as one empty line.
        var zeilen = (text.Text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var schrift = text.Bold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
        var groesse = GueltigeGroesse(text);
        // Breite je Zeile nach Text messen; eine vorgegebene Breite bleibt fest.
        var breite = text.WidthMm is { } mm and > 0
            ? mm / MmPerPoint
            : zeilen.Max(z => Standard14Fonts.Measure(schrift, z, groesse)) + 1.0;
        // Height is lines × size × 1.35, so two lines at 10 pt give 27 pt; width is WidthMm in
        // points when positive, else the widest line plus 1 pt.
        return (breite, zeilen.Length * groesse * LineHeightFactor);
    }

    /// <summary>
    /// A non-finite or non-positive size falls back to 10 pt.
    /// </summary>
    private static double GueltigeGroesse(ModelText text)
        => double.IsFinite(text.SizePt) && text.SizePt > 0 ? text.SizePt : FieldFontSize;

    /// <summary>
    /// An explicit Name is kept; otherwise only relations with an EndSize get "Beziehung." plus the
    /// 1-based index, so the third relation becomes Beziehung.3. All other relations stay null.
    /// </summary>
    private static List<string?> LinienNamen(ModelDiagram model)
        => model.Relations.Select((r, i) => r.Name ?? (r.EndSize.HasValue ? $"Beziehung.{i + 1}" : null)).ToList();

    /// <summary>Beziehungsarten als Linienenden.</summary>
    private static (LineEnd? SourceEnd, LineEnd? TargetEnd) Enden(ModelRelationKind kind) => kind switch
    {
        ModelRelationKind.OneToOne => (LineEnd.Of(LineEndKind.One), LineEnd.Of(LineEndKind.One)),
        ModelRelationKind.OneToMany => (LineEnd.Of(LineEndKind.One), LineEnd.Of(LineEndKind.Many)),
        ModelRelationKind.ManyToMany => (LineEnd.Of(LineEndKind.Many), LineEnd.Of(LineEndKind.Many)),
        _ => (null, null)
    };
}

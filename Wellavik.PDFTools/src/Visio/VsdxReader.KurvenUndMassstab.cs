using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Svg;
using AlnoTo.Layout.Web;
using AlnoTo.Pdf;
using AlnoTo.Text;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Liest ein Visio-Zeichnungspaket (.vsdx) ein: Seiten, Masterformen, Geometrie, Text
/// und Massstaebe.
/// </summary>
public static partial class VsdxReader
{
    /// <summary>
    /// Gleicht gelesene <see cref="VsdxDescribedShape"/>-Formen mit <see cref="VsdxExpectation"/>s ab.
    /// <para>
    /// NUTZUNG (im Testprogramm): pro Erwartung <see cref="VsdxExpectation.ShapeName"/>, sonst
    /// <see cref="VsdxExpectation.TextStartsWith"/>; pro neuer Achse ein Feld <c>Expected...In</c>. Ist
    /// keines gesetzt, wird nur gefunden/nicht-gefunden geprueft.
    /// </para>
    /// </summary>
    /// <param name="vsdx">Der einzulesende Inhalt des Visio-Zeichnungspakets (.vsdx).</param>
    /// <param name="erwartungen">Die vorgegebenen <see cref="VsdxExpectation"/>s.</param>
    internal static VsdxExpectResult Verifiziere(
        ReadOnlyMemory<byte> vsdx, IReadOnlyList<VsdxExpectation> erwartungen)
    {
        // All pages are flattened into one list, so every expectation searches across the whole
        // drawing.
        List<VsdxDescribedShape> shapes = Beschreibe(vsdx).Pages.SelectMany(p => p.Shapes).ToList();
        List<VsdxExpectationResult> ergebnisse = new(erwartungen.Count);
        foreach (VsdxExpectation erwartung in erwartungen)
        {
            ergebnisse.Add(PrufeErwartung(erwartung, shapes));
        }
        return new VsdxExpectResult(ergebnisse);
    }

    /// <summary>
    /// Prueft eine Erwartung gegen die gelesenen Formen und baut ihr Ergebnis.
    /// </summary>
    private static VsdxExpectationResult PrufeErwartung(
        VsdxExpectation erwartung, List<VsdxDescribedShape> shapes)
    {
        // --- Suche: erst nach dem Namen, sonst nach dem Anfang des ersten Textabsatzes ---
        VsdxDescribedShape? shape = null;
        string? name = erwartung.ShapeName;
        // A set ShapeName takes precedence. If no shape has that name, the text search is not
        // tried.
        if (!string.IsNullOrEmpty(name))
        {
            shape = shapes.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        }
        else
        {
            string? anfang = erwartung.TextStartsWith;
            if (!string.IsNullOrEmpty(anfang))
            {
                // Only the first text line is compared, and shapes without text never match.
                // Across pages, the first match in page order wins.
                shape = shapes.FirstOrDefault(s =>
                    s.TextLines.Count > 0 && s.TextLines[0].StartsWith(anfang, StringComparison.Ordinal));
            }

        }
        if (shape is null)
        {
            string abfrage = erwartung.ShapeName
                ?? erwartung.TextStartsWith
                ?? "(kein Auswahlkriterium angegeben)";
            // Reported as not found and therefore not met.
            return new VsdxExpectationResult(erwartung, false, false,
                "Kein Shape gefunden fuer '" + abfrage + "'.");
        }

        // --- Soll-Text: muss exakt (Ordinal) uebereinstimmen ---
        List<string> abweichungen = new();
        IReadOnlyList<string>? sollText = erwartung.ExpectedTextLines;
        // Null skips the text check. An empty list expects no lines at all, and order and count
        // must match exactly.
        if (sollText is not null && !sollText.SequenceEqual(shape.TextLines, StringComparer.Ordinal))
        {
            abweichungen.Add(
                "Text: erwartet [" + string.Join(" | ", sollText) + "], " +
                "ist [" + string.Join(" | ", shape.TextLines) + "]");
        }

        // --- Soll-Geometrie: beliebige Kombination aus XIn/YIn/WidthIn/HeightIn ---
        bool geometrieGesetzt = erwartung.ExpectedXIn.HasValue || erwartung.ExpectedYIn.HasValue
            || erwartung.ExpectedWidthIn.HasValue || erwartung.ExpectedHeightIn.HasValue;
        if (geometrieGesetzt)
        {
            // Geometrie kommt aus ShapeRect, mit dem Text-Rechteck als Rueckfall.
            VsdxDescribedRect? rect = shape.ShapeRect ?? shape.TextRect;
            if (rect is null)
            {
                abweichungen.Add("Lage/Groesse erwartet, aber das Shape traegt weder Geometrie noch Textblock.");
            }
            else
            {
                // The tolerance is inclusive. With 0.05, an expected 2.0 accepts 2.03 and rejects
                // 2.1.
                double tol = erwartung.ToleranceIn;
                if (erwartung.ExpectedXIn is double sollX && Math.Abs(rect.XIn - sollX) > tol)
                {
                    abweichungen.Add($"X: erwartet {sollX:0.###}\", ist {rect.XIn:0.###}\"");
                }
                if (erwartung.ExpectedYIn is double sollY && Math.Abs(rect.YIn - sollY) > tol)
                {
                    abweichungen.Add($"Y: erwartet {sollY:0.###}\", ist {rect.YIn:0.###}\"");
                }
                if (erwartung.ExpectedWidthIn is double sollW && Math.Abs(rect.WidthIn - sollW) > tol)
                {
                    abweichungen.Add($"Breite: erwartet {sollW:0.###}\", ist {rect.WidthIn:0.###}\"");
                }
                if (erwartung.ExpectedHeightIn is double sollH && Math.Abs(rect.HeightIn - sollH) > tol)
                {
                    abweichungen.Add($"Hoehe: erwartet {sollH:0.###}\", ist {rect.HeightIn:0.###}\"");
                }
            }
        }

        // --- Ergebnis zusammenbauen ---
        if (abweichungen.Count == 0)
        {
            return new VsdxExpectationResult(erwartung, true, true,
                $"Shape '{shape.Name}' (ID {shape.Id}) erfuellt alle Erwartungen.");
        }
        // Found but with deviations. All deviations are listed together, not just the first.
        return new VsdxExpectationResult(erwartung, true, false,
            $"Shape '{shape.Name}' (ID {shape.Id}): " + string.Join("; ", abweichungen));
    }

    /// <summary>
    /// Rechnet eine {c NURBSTo}-Zeile in Kurvenstuecke um.
    /// <para>
    /// Die Formel hat die Form NURBS(letzter Knoten,Grad,Typ-x,Typ-y,Xn,Yn,Knotenn,Gewichtn, . . .):
    /// vier Kennzahlen, danach je Stuetzpunkt Wert, Wert, Knotenwert und Gewicht. Ist der Typ
    /// einer Koordinate 0, ist sie relativ zur Formgroesse. Ist die Formel nicht lesbar, wird
    /// eine Gerade zum Endpunkt gesetzt und dazu gemeldet.
    /// </para>
    /// </summary>
    private static void ZeichneNurbs(
        XmlElement zeile, string art, Rahmen rahmen, Rahmen mass,
        List<VsdxPathSegment> ziel, ref double lokalX, ref double lokalY, VsdxReadReport bericht)
    {
        // Without X or Y, the end stays at the current pen position.
        double endeX = ZelleAlsZahl(zeile, "X") ?? lokalX;
        double endeY = ZelleAlsZahl(zeile, "Y") ?? lokalY;
        // Reads the cell value first and falls back to the cell's F formula.
        IReadOnlyList<double>? werte = VsdxKurven.Argumente(ZelleAlsText(zeile, "E"), "NURBS");
        werte ??= VsdxKurven.Argumente(ZelleMitNamen(zeile, "E")?.GetAttribute("F"), "NURBS");
        // Needs the four header values plus whole groups of four, so 12 values mean two inner
        // control points.
        if (werte is null || werte.Count < 4 || (werte.Count - 4) % 4 != 0)
        {
            Sehne(art, "die NURBS()-Formel ist nicht lesbar", rahmen, ziel, ref lokalX, ref lokalY, endeX, endeY, bericht);
            return;
        }

        int grad = (int)Math.Round(werte[1]);
        List<(double, double)> punkte = new() { (lokalX, lokalY) };
        List<double> gewichte = new()
            {
                ZelleAlsZahl(zeile, "D") is double d ? d : 1.0};
        List<double> knoten = new()
            {
                ZelleAlsZahl(zeile, "C") is { } c ? c : 0.0};
        // Type 0 makes a coordinate relative to the shape size, so with width 4 a stored 0.5
        // becomes 2. The end point in X/Y is never scaled this way.
        double wertX = werte[2] == 0 ? mass.Width : 1.0;
        double wertY = werte[3] == 0 ? mass.Height : 1.0;
        for (int k = 4; k + 3 < werte.Count; k += 4)
        {
            punkte.Add((werte[k] * wertX, werte[k + 1] * wertY));
            knoten.Add(werte[k + 2]);
            gewichte.Add(werte[k + 3]);
        }
        // Der Endpunkt steht in X/Y, sein Gewicht in B und sein Knoten in A.
        punkte.Add((endeX, endeY));
        gewichte.Add(ZelleAlsZahl(zeile, "B") is { } gb ? gb : 1.0);
        knoten.Add(ZelleAlsZahl(zeile, "A") is { } ka ? ka : werte[0]);
        // Der letzte Knotenwert schliesst den Knotenvektor ab.
        knoten.Add(werte[0]);
        Kurve(art, punkte, gewichte, knoten, grad, rahmen, ziel, ref lokalX, ref lokalY, bericht);
    }

    /// <summary>
    /// Zeichnet eine {c PolylineTo}-Zeile: geradlinige Teilstrecken, endend im Endpunkt.
    /// </summary>
    private static void ZeichnePolylinie(
        XmlElement zeile, string art, Rahmen rahmen, Rahmen mass,
        List<VsdxPathSegment> ziel, ref double lokalX, ref double lokalY, VsdxReadReport bericht)
    {
        double endeX = ZelleAlsZahl(zeile, "X") ?? lokalX;
        double endeY = ZelleAlsZahl(zeile, "Y") ?? lokalY;
        IReadOnlyList<double>? werte = VsdxKurven.Argumente(ZelleAlsText(zeile, "A"), "POLYLINE");
        werte ??= VsdxKurven.Argumente(ZelleMitNamen(zeile, "A")?.GetAttribute("F"), "POLYLINE");
        // Needs the two type values plus whole coordinate pairs.
        if (werte is null || werte.Count < 2 || werte.Count % 2 != 0)
        {
            Sehne(art, "die POLYLINE()-Formel ist nicht lesbar", rahmen, ziel, ref lokalX, ref lokalY, endeX, endeY, bericht);
            return;
        }

        double wertX = werte[0] == 0 ? mass.Width : 1.0;
        double wertY = werte[1] == 0 ? mass.Height : 1.0;
        for (int k = 2; k + 1 < werte.Count; k += 2)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo,
                new[] { rahmen.Wandle(werte[k] * wertX, werte[k + 1] * wertY) }));
        }
        // Der Endpunkt steht in X/Y.
        lokalX = endeX;
        lokalY = endeY;
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, new[] { rahmen.Wandle(lokalX, lokalY) }));
    }

    /// <summary>
    /// Zeichnet einen Spline-Block: die {c SplineStart}-Zeile und die folgenden
    /// {c SplineKnot}-Zeilen (Stuetzpunkt und Knotenwert je Zeile). Gibt den Index der
    /// letzten gelesenen Zeile zurueck.
    /// </summary>
    private static int ZeichneSpline(
        List<XmlElement> zeilen, int start, Rahmen rahmen,
        List<VsdxPathSegment> ziel, ref double lokalX, ref double lokalY, VsdxReadReport bericht)
    {
        XmlElement kopf = zeilen[start];
        List<(double, double)> punkte = new()
            {
                (lokalX, lokalY),
                (
                    ZelleAlsZahl(kopf, "X") ?? lokalX,
                    ZelleAlsZahl(kopf, "Y") ?? lokalY)
            };
        // The knot list starts with B and then A. A knot row without A repeats the previous knot.
        List<double> knoten = new()
            {
                ZelleAlsZahl(kopf, "B") ?? 0.0, ZelleAlsZahl(kopf, "A") ?? 0.0};
        double letzterKnoten = ZelleAlsZahl(kopf, "C") ?? 1.0;
        int grad = (int)Math.Round(ZelleAlsZahl(kopf, "D") ?? 3.0);
        int ende = start;
        // Consumes only the directly following SplineKnot rows and stops at AbsatzDeckel points.
        // Any rows left over are not part of this spline.
        while (ende + 1 < zeilen.Count && zeilen[ende + 1].GetAttribute("T") == "SplineKnot"
               && punkte.Count < AbsatzDeckel)
        {
            ende++;
            punkte.Add((
                ZelleAlsZahl(zeilen[ende], "X") ?? punkte[^1].Item1,
                ZelleAlsZahl(zeilen[ende], "Y") ?? punkte[^1].Item2));
            knoten.Add(ZelleAlsZahl(zeilen[ende], "A") ?? knoten[^1]);
        }
        knoten.Add(letzterKnoten);
        // Splines are not rational, so every weight is 1.
        List<double> gewichte = Enumerable.Repeat(1.0, punkte.Count).ToList();
        Kurve("SplineStart", punkte, gewichte, knoten, grad, rahmen, ziel, ref lokalX, ref lokalY, bericht);
        // The caller has to continue after this index, or the knot rows would be drawn a second
        // time.
        return ende;
    }

    /// <summary>
    /// Zeichnet eine {c InfiniteLine}-Zeile als Strecke durch ihre zwei Punkte (X/Y und A/B).
    /// Das Zuschneiden auf die Seite folgt in <see cref="BeschneideUnendlicheLinien"/>.
    /// </summary>
    private static void ZeichneUnendlicheLinie(
        XmlElement zeile, Rahmen rahmen, List<VsdxPathSegment> ziel)
    {
        // Missing cells default to 0, not to the current position. The pen position stays as it
        // was.
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.MoveTo,
            new[] { rahmen.Wandle(ZelleAlsZahl(zeile, "X") ?? 0, ZelleAlsZahl(zeile, "Y") ?? 0) }));
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo,
            new[] { rahmen.Wandle(ZelleAlsZahl(zeile, "A") ?? 0, ZelleAlsZahl(zeile, "B") ?? 0) }));
    }

    /// <summary>
    /// Schneidet unendliche Linien der Shapes auf die Seite zu.
    /// <para>
    /// Jede unendliche Linie wird durch die Strecke ersetzt, die auf der Seite liegt. Linien, die
    /// die Seite verfehlen oder keine Richtung haben, entfallen; dazu wird VSDX_LINIE_AUSSERHALB
    /// gemeldet.
    /// </para>
    /// </summary>
    private static void BeschneideUnendlicheLinien(
        List<VsdxShape> shapes, double breite, double hoehe, VsdxReadReport bericht)
    {
        // Uses an index loop because each shape record is replaced with a modified copy.
        for (int i = 0; i < shapes.Count; i++)
        {
            VsdxShape shape = shapes[i];
            if (!shape.Geometries.Any(g => g.IsInfiniteLine))
            {
                continue;
            }
            List<VsdxGeometry> neu = new();
            foreach (VsdxGeometry geometrie in shape.Geometries)
            {
                if (!geometrie.IsInfiniteLine)
                {
                    neu.Add(geometrie);
                    continue;
                }
                // Die Endpunkte der Segmente; die ersten beiden bestimmen die Linie.
                List<VsdxPoint> punkte = geometrie.Segments
                    .Where(s => s.Points.Count > 0)
                    .Select(s => s.Points[^1])
                    .ToList();
                (
                    (double, double) p,
                    (double, double) q
                )? strang = punkte.Count < 2
                    ? null
                    : VsdxKurven.Beschneide((punkte[0].X, punkte[0].Y), (punkte[1].X, punkte[1].Y), breite, hoehe);
                // A null result drops the whole geometry from the shape, not just its segments.
                if (strang is not { } strecke)
                {
                    // Verfehlt die Seite oder hat keine Richtung.
                    bericht.Add(VsdxFindingSeverity.Info, "VSDX_LINIE_AUSSERHALB",
                        "Eine unendliche Linie (InfiniteLine) verfehlt die Seite oder hat keine "
                        + "Richtung; sie bleibt unsichtbar.");
                    continue;
                }
                // The copy keeps every other property of the geometry and replaces only the path
                // with the clipped segment.
                neu.Add(geometrie with
                {
                    Segments = new[]
                    {
                        new VsdxPathSegment(VsdxSegmentKind.MoveTo, new[] { new VsdxPoint(strecke.p.Item1, strecke.p.Item2) }),
                        new VsdxPathSegment(VsdxSegmentKind.LineTo, new[] { new VsdxPoint(strecke.q.Item1, strecke.q.Item2) })
                    }
                });
            }
            shapes[i] = shape with { Geometries = neu };
        }
    }

    /// <summary>
    /// Zeichnet eine rationale Kurve als Folge von Bezierabschnitten.
    /// <para>
    /// Passen Grad und Anzahl der Stuetzpunkte nicht zusammen oder sind Knoten oder Gewichte
    /// ungueltig, wird sie durch eine Gerade zum Endpunkt ersetzt. Ist die Zerlegung nicht
    /// exakt, wird die groesste gemessene Abweichung gemeldet.
    /// </para>
    /// </summary>
    private static void Kurve(
        string art, List<(double, double)> punkte, List<double> gewichte, List<double> knoten,
        int grad, Rahmen rahmen, List<VsdxPathSegment> ziel, ref double lokalX, ref double lokalY,
        VsdxReadReport bericht)
    {
        // Der Endpunkt ist der letzte Stuetzpunkt; auch der Rueckfall auf eine Gerade fuehrt zu ihm.
        double endeX = punkte[^1].Item1;
        double endeY = punkte[^1].Item2;
        // Degree 3 needs at least 4 points; degree 0 or below is never drawn as a curve.
        if (grad < 1 || grad >= punkte.Count)
        {
            Sehne(art, $"der Grad {grad} braucht mindestens {Math.Max(grad, 1) + 1} Stuetzpunkte, "
                + $"es sind {punkte.Count}", rahmen, ziel, ref lokalX, ref lokalY, endeX, endeY, bericht);
            return;
        }
        // Auffuellen changes the knot list in place before Zerlege reads it.
        VsdxKurven.Auffuellen(knoten, punkte.Count, grad);
        List<VsdxKurven.Stueck> stuecke = new();
        if (!VsdxKurven.Zerlege(punkte, gewichte, knoten, grad, stuecke, out double maxFehlerIn, out bool exakt))
        {
            Sehne(art, "Knoten oder Gewichte sind ungueltig", rahmen, ziel, ref lokalX, ref lokalY, endeX, endeY, bericht);
            return;
        }

        foreach (VsdxKurven.Stueck stueck in stuecke)
        {
            ziel.Add(new VsdxPathSegment(VsdxSegmentKind.CurveTo, new[]
            {
                    rahmen.Wandle(stueck.X1, stueck.Y1),
                    rahmen.Wandle(stueck.X2, stueck.Y2),
                    rahmen.Wandle(stueck.X3, stueck.Y3)
                }));
        }
        if (!exakt)
        {
            // Deviation is measured in inches and reported in points, so 0.001 in shows as 0.072
            // pt.
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_GEOMETRIE_GENAEHERT",
                $"Die Geometrie-Art '{art}' ist rational oder vom Grad {grad} und durch Bezierabschnitte "
                + $"genaehert; groesste gemessene Abweichung {maxFehlerIn * 72.0:0.#####} pt.");
        }
        // The pen moves only after a successful decomposition; the fallback paths move it inside
        // Sehne.
        lokalX = endeX;
        lokalY = endeY;
    }

    /// <summary>
    /// Ersetzt eine ungueltige Kurve durch eine Gerade zum Endpunkt und meldet das.
    /// </summary>
    private static void Sehne(
        string art, string grund, Rahmen rahmen, List<VsdxPathSegment> ziel,
        ref double lokalX, ref double lokalY, double zielX, double zielY, VsdxReadReport bericht)
    {
        // Moves the pen to the end point so the following rows start there. Both the fallback and
        // the approximation report use the same code, with different severities.
        lokalX = zielX;
        lokalY = zielY;
        ziel.Add(new VsdxPathSegment(VsdxSegmentKind.LineTo, new[] { rahmen.Wandle(lokalX, lokalY) }));
        bericht.Add(VsdxFindingSeverity.Warning, "VSDX_GEOMETRIE_GENAEHERT",
            $"Die Geometrie-Art '{art}' ist ungueltig ({grund}); sie wurde wie bei LibreOffice durch "
            + "eine gerade Strecke zum Endpunkt ersetzt.");
    }

    /// <summary>
    /// Massstab einer Seite aus PageScale und DrawingScale, sonst 1.
    /// </summary>
    private static double SeitenFaktor(XmlElement? blatt) =>
        VisioMassstab.Faktor(ZelleAlsZahl(blatt, "PageScale"), ZelleAlsZahl(blatt, "DrawingScale")) ?? 1.0;

    /// <summary>
    /// Massstab der ersten Vordergrundseite der Seitenliste, sonst der ersten Seite.
    /// </summary>
    private static double MasterFaktor(XmlDocument? seitenliste)
    {
        List<XmlElement> seiten = KinderMitNamen(seitenliste?.DocumentElement, "Page").ToList();
        // Takes the first page that is not a background page, otherwise the first page. Without
        // pages, the sheet is null and the factor falls back to 1.
        XmlElement? blatt = KinderMitNamen(
            seiten.FirstOrDefault(s => s.GetAttribute("Background") != "1")
            ?? seiten.FirstOrDefault(),
            "PageSheet").FirstOrDefault();
        return SeitenFaktor(blatt);
    }

    /// <summary>
    /// Rechnet alle Laengenzellen und Geometriezeilen eines Visio-Astes mit dem Faktor um.
    /// </summary>
    private static void RechneUm(XmlElement? wurzel, double faktor)
    {
        // Changes the XML in place. A factor of exactly 1 leaves it untouched.
        if (wurzel is null || faktor == 1.0)
        {
            return;
        }
        // Takes a snapshot of the children, because the tree is changed while it is walked.
        foreach (XmlElement kind in wurzel.ChildNodes.OfType<XmlElement>().ToList())
        {
            switch (kind.LocalName)
            {
                case "Cell":
                    // Only cells sitting directly under a Shape or PageSheet are scaled. Sections
                    // other than Geometry are never entered.
                    if (wurzel.LocalName is "Shape" or "PageSheet"
                        && VisioMassstab.IstLaengenZelle(kind.GetAttribute("N")))
                    {
                        Skaliere(kind, faktor);
                    }
                    break;
                case "Section":
                    if (kind.GetAttribute("N") == "Geometry")
                    {
                        foreach (XmlElement zeile in KinderMitNamen(kind, "Row"))
                        {
                            RechneZeileUm(zeile, faktor);
                        }
                    }
                    break;
                default:
                    // Untergeordnete Elemente wie Shapes und Seitenblaetter.
                    RechneUm(kind, faktor);
                    break;
            }
        }
    }

    /// <summary>
    /// Rechnet eine Geometriezeile um: ihre Laengenzellen und bei {c NURBSTo} und
    /// {c PolylineTo} die nicht relativen Stuetzpunkte der Formel.
    /// </summary>
    private static void RechneZeileUm(XmlElement zeile, double faktor)
    {
        string art = zeile.GetAttribute("T");
        foreach (string name in VisioMassstab.LaengenInZeile(art))
        {
            XmlElement? zelle = ZelleMitNamen(zeile, name);
            if (zelle is not null)
            {
                Skaliere(zelle, faktor);
            }
        }
        if (art == "NURBSTo")
        {
            // NURBS arguments hold the two coordinate types at indexes 2 and 3, and points start
            // at index 4 in steps of four, so knot and weight are never scaled; POLYLINE holds its
            // types at 0 and 1, with points from index 2 in steps of two.
            RechneFormelUm(zeile, "E", "NURBS", 4, 4, 2, faktor);
        }
        else if (art == "PolylineTo")
        {
            RechneFormelUm(zeile, "A", "POLYLINE", 2, 2, 0, faktor);
        }
    }

    /// <summary>
    /// Skaliert die Stuetzpunkte einer NURBS- oder POLYLINE-Formel, deren Koordinatentyp nicht
    /// 0 (relativ) ist, und schreibt die Formel in die V-Zelle zurueck. Die Zellen X und Y des
    /// Endpunktes rechnet der Aufrufer selbst um.
    /// </summary>
    private static void RechneFormelUm(
        XmlElement zeile, string zellName, string funktion, int ersterPunkt, int schritt, int artX, double faktor)
    {
        XmlElement? zelle = ZelleMitNamen(zeile, zellName);
        if (zelle is null)
        {
            return;
        }
        IReadOnlyList<double>? punkte = VsdxKurven.Argumente(zelle.GetAttribute("V"), funktion)
            ?? VsdxKurven.Argumente(zelle.GetAttribute("F"), funktion);
        if (punkte is null || punkte.Count <= artX + 1)
        {
            return;
        }
        double[] werte = punkte.ToArray();
        // A nonzero type marks an absolute coordinate, which is scaled; type 0 is relative to the
        // shape size and must stay unscaled. For example, POLYLINE(1, 1, 2, 3) with factor 2
        // becomes POLYLINE(1, 1, 4, 6).
        bool artEins = werte[artX] != 0;
        bool artZwei = werte[artX + 1] != 0;
        if (!artEins && !artZwei)
        {
            return;
        }
        for (int k = ersterPunkt; k + 1 < werte.Length; k += schritt)
        {
            werte[k] = artEins ? werte[k] * faktor : werte[k];
            werte[k + 1] = artZwei ? werte[k + 1] * faktor : werte[k + 1];
        }
        // The rewritten formula always goes into V, even when it was read from F; F itself is left
        // as it was. Format "R" keeps the value round-trippable.
        zelle.SetAttribute("V", funktion + "(" + string.Join(", ", werte.Select(Text)) + ")");
    }

    /// <summary>
    /// Skaliert eine <see cref="CultureInfo.InvariantCulture"/>-Zahlenzelle.
    /// </summary>
    private static void Skaliere(XmlElement zelle, double faktor)
    {
        // Values that are not numbers, or are not finite, stay unchanged.
        if (double.TryParse(
                zelle.GetAttribute("V"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double wert) && double.IsFinite(wert))
        {
            zelle.SetAttribute("V", Text(wert * faktor));
        }
    }

    private static string Text(double wert) =>
        wert.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Liest die Schriftnamen (NameU) aus der FaceNames-Liste von <c>visio/document.xml</c>.
    /// </summary>
    private static List<string> LiesSchriftnamen(XmlDocument? dokument)
    {
        List<string> namen = new();
        foreach (XmlElement schrift in KinderMitNamen(
            KinderMitNamen(dokument?.DocumentElement, "FaceNames").FirstOrDefault(), "FaceName"))
        {
            string name = schrift.GetAttribute("NameU");
            // The entry is added even when both attributes are empty, so list positions follow the
            // FaceName order.
            if (name.Length == 0)
            {
                // Rueckgriff auf das Attribut Name.
                name = schrift.GetAttribute("Name");
            }
            namen.Add(name);
        }
        return namen;
    }

    /// <summary>
    /// Liest den Textblock eines Shapes mit seinen Zeichen- und Absatzformaten und seinen
    /// Feldern. Hat das Shape keinen sichtbaren Text, bleibt er null.
    /// </summary>
    private static VsdxTextBlock? LiesTextKoerper(
        XmlElement shape, List<XmlElement> masterShape, Zellenvorrat zellen, Rahmen rahmen, Rahmen eigen,
        Stilvorrat stile, VsdxReadReport bericht, out IReadOnlyList<VsdxTextField> felder)
    {
        // The out parameter is set before any early return.
        felder = Array.Empty<VsdxTextField>();
        XmlElement? textteil = null;
        XmlElement? text = KinderMitNamen(shape, "Text").FirstOrDefault();
        if (text is null)
        {
            return null;
        }
        List<RohAbsatz> roh = ZerlegeText(text, bericht);
        // Text made only of empty runs yields no block, and fields then stay empty.
        if (!roh.Exists(g => g.Stuecke.Exists(s => s.Text.Length > 0)))
        {
            return null;
        }
        // Field formats come from the shape alone, without a style chain.
        Formatzeilen feldfmt = new(shape, textteil, new List<XmlElement>(), "Field");
        List<VsdxTextField>? textfelder = null;

        List<XmlElement> stilKette = stile.TextStilKette(shape, masterShape).ToList();
        Formatzeilen zeichen = new(shape, textteil, stilKette, "Character");
        Formatzeilen absatz = new(shape, textteil, stilKette, "Paragraph");
        List<VsdxTextParagraph> absaetze = new(roh.Count);
        foreach (RohAbsatz rohAbsatz in roh)
        {
            List<VsdxTextRun> laufende = new();
            foreach (RohStueck stueck in rohAbsatz.Stuecke)
            {
                // A lone empty run is kept so that the paragraph keeps a run and its format.
                if (stueck.Text.Length == 0 && rohAbsatz.Stuecke.Count > 1)
                {
                    // Leere Laeufe entfallen, wenn der Absatz noch weitere hat.
                    continue;
                }
                laufende.Add(BaueLauf(stueck.Text, stueck.Zeile, zeichen, stile, bericht));
                if (stueck.Feldzeile is int fzeile)
                {
                    (textfelder ??= new List<VsdxTextField>()).Add(
                        BaueFeld(absaetze.Count, laufende.Count - 1, stueck.Text, fzeile, feldfmt));
                }
            }
            if (laufende.Count == 0)
            {
                // A paragraph without runs gets an empty run carrying the format of its last
                // character row.
                laufende.Add(BaueLauf(string.Empty, rohAbsatz.LetzteZeichenZeile, zeichen, stile, bericht));
            }
            absaetze.Add(BaueAbsatz(laufende, rohAbsatz.Absatzzeile, absatz));
        }
        felder = textfelder ?? (IReadOnlyList<VsdxTextField>)Array.Empty<VsdxTextField>();
        return BaueBlock(absaetze, shape, masterShape, zellen, rahmen, eigen, stile, bericht);
    }

    private static VsdxTextField BaueFeld(int absatz, int lauf, string wert, int zeile, Formatzeilen felder) =>
        new(absatz, lauf, wert)
        {
            Type = Ganzzahl(felder.Zahl(zeile, "Type"), 0, short.MinValue, short.MaxValue),
            Category = Ganzzahl(felder.Zahl(zeile, "UICat"), 0, short.MinValue, short.MaxValue),
            Format = felder.Text(zeile, "Format"),
            Formula = felder.Formel(zeile, "Value")
        };
}

using System.Globalization;
using System.IO.Compression;
using System.Xml;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Liest einen Visio-2013-Zeichnungsstapel (<c>.vsdx</c>) in die plattformneutrale Geometriesicht
/// <see cref="VsdxDrawing"/>. Die Grundlage ist die offene Paketstruktur der vorhandenen Bibliothek
/// fuer verpackte OPC-Inhalte ohne fremde Visio- oder Office-Laufzeit.
/// </summary>
public static partial class VsdxReader
{
    /// <summary>
    /// Sucht unter den Kindelementen <c>Cell</c> die Zelle, deren Attribut <c>N</c> dem Namen entspricht.
    /// </summary>
    private static XmlElement? ZelleMitNamen(XmlElement eltern, string name)
    {
        foreach (XmlElement zelle in KinderMitNamen(eltern, "Cell"))
        {
            // The first cell with a matching name wins; later duplicates are ignored.
            if (zelle.GetAttribute("N") == name)
            {
                return zelle;
            }
        }
        return null;
    }

    /// <summary>
    /// Sucht eine benannte Zeichenzelle im Abschnitt <c>Character</c> eines Shapes; aus ihm stammen
    /// Schriftart, Schriftgroesse und Zeilenabstand einer Bildunterschrift.
    /// </summary>
    private static double? ZeichenZelle(XmlElement shape, string name)
    {
        foreach (XmlElement abschnitt in KinderMitNamen(shape, "Section"))
        {
            if (abschnitt.GetAttribute("N") != "Character")
            {
                continue;
            }
            foreach (XmlElement zeile in KinderMitNamen(abschnitt, "Row"))
            {
                // The first row in any Character section that has a readable value wins. Rows
                // whose value is missing or unreadable are skipped.
                double? wert = ZelleAlsZahl(zeile, name);
                if (wert != null)
                {
                    return wert;
                }
            }
        }
        return null;
    }

    /// <summary>Liest den Zahlenwert einer Zelle; eine fehlende oder unlesbare Zelle wird <c>null</c>.</summary>
    private static double? ZelleAlsZahl(XmlElement eltern, string name)
    {
        string? text = ZelleAlsText(eltern, name);
        // The invariant culture means "1.5" is read the same under every locale. The Float style
        // accepts exponents such as "1E-3". Text such as "NaN" or "Infinity" parses but is
        // rejected by IsFinite.
        return text != null && double.TryParse(
                   text, NumberStyles.Float, CultureInfo.InvariantCulture, out double wert)
               && double.IsFinite(wert)
            ? wert
            : null;
    }

    /// <summary>Liest den im Attribut <c>V</c> hinterlegten Zellenwert als Text.</summary>
    private static string? ZelleAlsText(XmlElement eltern, string name)
    {
        XmlElement? zelle = ZelleMitNamen(eltern, name);
        // A cell without V gives null here. ZellenText instead returns an empty string for the
        // same cell.
        return zelle is not null && zelle.HasAttribute("V") ? zelle.GetAttribute("V") : null;
    }

    /// <summary>
    /// Liest ein Teil des Pakets als XML-Dokument; fehlt oder verletzt es eine Bedingung, wird das mit
    /// einem Befund vermerkt und <c>null</c> zurueckgegeben. Document Type Definition und
    /// Entitaeten-Aufloesung sind geschlossen.
    /// </summary>
    private static XmlDocument? Lade(ZipArchive paket, string pfad, VsdxReadReport bericht)
    {
        ZipArchiveEntry? eintrag = paket.GetEntry(pfad);
        if (eintrag == null)
        {
            // A missing part is a warning, not an error. Every caller must cope with the null
            // result.
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_TEIL_FEHLT",
                "Der Paketteil '" + pfad + "' fehlt.");
            return null;
        }
        try
        {
            using Stream strom = eintrag.Open();
            using XmlReader leser = XmlReader.Create(strom, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = false,
                CloseInput = false,
            });
            // The document gets its own null resolver as well, so loading through the reader
            // cannot resolve external resources either.
            var dokument = new XmlDocument { XmlResolver = null };
            dokument.Load(leser);
            return dokument;
        }
        catch (Exception ausnahme)
               when (ausnahme is XmlException or InvalidDataException or IOException
                  or NotSupportedException or ArgumentException)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_TEIL_UNLESBAR",
                "Der Paketteil '" + pfad + "' ist kein lesbares XML.");
            return null;
        }
    }

    // ------------------------------------------------------------------
    //  Shape-Daten, ShapeSheet-Ausschnitte, Zusatzteile
    // ------------------------------------------------------------------

    /// <summary>
    /// Liest die Benutzerdaten eines Shapes aus dem Abschnitt <c>Property</c>: Name, Bezeichnung,
    /// Wert, Eingabeaufforderung, Typ, Format und Sortierschluessel. Die Reihenfolge folgt der
    /// Zeilenfolge des Abschnitts.
    /// </summary>
    private static IReadOnlyList<VsdxShapeDatum> LiesShapeDaten(XmlElement blatt)
    {
        List<VsdxShapeDatum>? werte = null;
        foreach (XmlElement zeile in Abschnittszeilen(blatt, "Property"))
        {
            string name = Zeilenname(zeile);
            string wert = ZellenText(zeile, "Value") ?? string.Empty;
            // A missing Label falls back to the row name, and a missing Value becomes an empty
            // string.
            string bezeichnung = ZellenText(zeile, "Label") ?? name;
            // The list is created only when the first row arrives. Shapes without the section
            // share an empty array instead.
            werte ??= new List<VsdxShapeDatum>();
            werte.Add(new VsdxShapeDatum(name, bezeichnung, wert)
            {
                Prompt = ZellenText(zeile, "Prompt"),
                Type = Ganzzahl(ZelleAlsZahl(zeile, "Type"), 0, 0, 255),
                Format = ZellenFormel(zeile, "Format"),
                SortKey = ZellenText(zeile, "SortKey"),
            });
        }
        return werte ?? (IReadOnlyList<VsdxShapeDatum>)Array.Empty<VsdxShapeDatum>();
    }

    /// <summary>
    /// Liest die Hyperlinks eines Shapes aus dem Abschnitt <c>Hyperlink</c>. Zeilen ohne Adresse und
    /// ohne Unteradresse entfallen; die Zeilenfolge des Abschnitts bestimmt die Reihenfolge.
    /// </summary>
    private static IReadOnlyList<VsdxHyperlink> LiesHyperlinks(XmlElement blatt)
    {
        List<VsdxHyperlink>? werte = null;
        foreach (XmlElement zeile in Abschnittszeilen(blatt, "Hyperlink"))
        {
            string adresse = ZellenText(zeile, "Address") ?? string.Empty;
            string? unteradresse = ZellenText(zeile, "SubAddress");
            // Either an address or a subaddress is enough for the row to be kept.
            if (adresse.Length == 0 && string.IsNullOrEmpty(unteradresse))
            {
                continue;
            }
            werte ??= new List<VsdxHyperlink>();
            werte.Add(new VsdxHyperlink(Zeilenname(zeile), adresse)
            {
                Description = ZellenText(zeile, "Description"),
                SubAddress = unteradresse,
                Frame = ZellenText(zeile, "Frame"),
                NewWindow = ZelleAlsZahl(zeile, "NewWindow").GetValueOrDefault() != 0,
                Default = ZelleAlsZahl(zeile, "Default").GetValueOrDefault() != 0,
            });
        }
        return werte ?? (IReadOnlyList<VsdxHyperlink>)Array.Empty<VsdxHyperlink>();
    }

    /// <summary>
    /// Liest die Verbindungspunkte eines Shapes aus dem Abschnitt <c>Connection</c> und legt sie in
    /// Bild-Einheiten ab. Zeilen, deren Koordinaten sich nicht lesen lassen, bleiben unberuecksichtigt.
    /// </summary>
    private static IReadOnlyList<VsdxConnectionPoint> LiesVerbindungspunkte(XmlElement blatt, Rahmen rahmen)
    {
        List<VsdxConnectionPoint>? werte = null;
        foreach (XmlElement zeile in Abschnittszeilen(blatt, "Connection"))
        {
            // Both coordinates must be readable. Direction cells, by contrast, default to 0.
            if (ZelleAlsZahl(zeile, "X") is double x && ZelleAlsZahl(zeile, "Y") is double y
                && double.IsFinite(x) && double.IsFinite(y))
            {
                werte ??= new List<VsdxConnectionPoint>();
                werte.Add(new VsdxConnectionPoint(Zeilenname(zeile), rahmen.Wandle(x, y))
                {
                    DirectionX = Endlich(ZelleAlsZahl(zeile, "DirX")),
                    DirectionY = Endlich(ZelleAlsZahl(zeile, "DirY")),
                    Type = Ganzzahl(ZelleAlsZahl(zeile, "Type"), 0, 0, 255),
                    Prompt = ZellenText(zeile, "Prompt"),
                });
            }
        }
        return werte ?? (IReadOnlyList<VsdxConnectionPoint>)Array.Empty<VsdxConnectionPoint>();
    }

    /// <summary>
    /// Liest den Schnellstil eines Shapes aus seinen QuickStyle-Zellen, ersatzweise aus dem jeweils
    /// zugeordneten Stil. Ein voellig leerer Schnellstil wird als <c>null</c> geliefert.
    /// </summary>
    private static VsdxQuickStyle? LiesQuickStyle(Zellenvorrat zellen, XmlElement shape, Stilvorrat stile)
    {
        var stil = new VsdxQuickStyle
        {
            FillColor = QuickZelle(zellen, shape, stile, "QuickStyleFillColor", "FillStyle"),
            LineColor = QuickZelle(zellen, shape, stile, "QuickStyleLineColor", "LineStyle"),
            FontColor = QuickZelle(zellen, shape, stile, "QuickStyleFontColor", "TextStyle"),
            ShadowColor = QuickZelle(zellen, shape, stile, "QuickStyleShadowColor", "FillStyle"),
            FillMatrix = QuickZelle(zellen, shape, stile, "QuickStyleFillMatrix", "FillStyle"),
            LineMatrix = QuickZelle(zellen, shape, stile, "QuickStyleLineMatrix", "LineStyle"),
            EffectsMatrix =
                QuickZelle(zellen, shape, stile, "QuickStyleEffectsMatrix", "FillStyle"),
            Type = QuickZelle(zellen, shape, stile, "QuickStyleType", "LineStyle"),
            Variation = QuickZelle(zellen, shape, stile, "QuickStyleVariation", "FillStyle"),
        };
        // A style with every cell missing is returned as null rather than as an empty object.
        return stil.IstLeer ? null : stil;
    }

    private static int? QuickZelle(
        Zellenvorrat zellen, XmlElement shape, Stilvorrat stile, string name, string stilAttribut)
    {
        if (stile.Zahl(zellen, shape, name, stilAttribut) is { } wert && double.IsFinite(wert))
        {
            // Rounding happens before clamping, and clamping happens before the cast, so the cast
            // never overflows. Math.Round rounds to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Clamp(
                Math.Round(wert), int.MinValue, int.MaxValue);
        }
        return null;
    }

    /// <summary>
    /// Liest die Randbemerkungen einer Seite aus dem Abschnitt <c>Annotation</c> und verlegt sie mit dem
    /// Faktor in die Bildkoordinaten der Geometriesicht. Kommentare ohne Text werden nicht geliefert.
    /// </summary>
    private static IReadOnlyList<VsdxComment> LiesKommentare(
        XmlElement blatt, IReadOnlyDictionary<int, string> pruefer, double faktor)
    {
        List<VsdxComment>? werte = null;
        foreach (XmlElement zeile in Abschnittszeilen(blatt, "Annotation"))
        {
            string? text = ZellenText(zeile, "Comment");
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            // A missing or non-finite coordinate becomes 0 before scaling. With faktor 2, X 3.5
            // gives 7.
            double x = Endlich(ZelleAlsZahl(zeile, "X")) * faktor;
            double y = Endlich(ZelleAlsZahl(zeile, "Y")) * faktor;
            // LiesPruefer stores only numbers from 0 upward, so an unreadable ID of -1 never finds
            // a name and Author stays null.
            int pruefernr = Ganzzahl(ZelleAlsZahl(zeile, "ReviewerID"), -1, -1, int.MaxValue);
            werte ??= new List<VsdxComment>();
            werte.Add(new VsdxComment(text, new VsdxPoint(x, y))
            {
                Author = pruefer.TryGetValue(pruefernr, out string? name) ? name : null,
                Date = ZellenText(zeile, "Date"),
            });
        }
        return werte ?? (IReadOnlyList<VsdxComment>)Array.Empty<VsdxComment>();
    }

    /// <summary>
    /// Legt die Zuordnung der Pruefernummer zum Pruefernamen aus dem Abschnitt <c>Reviewer</c> des
    /// Dokuments an: die Randbemerkungen tragen nur die Nummer. Doppelte Nummern behalten den ersten
    /// Eintrag; Zeilen ohne lesbaren Namen bleiben ausser Betracht.
    /// </summary>
    private static Dictionary<int, string> LiesPruefer(XmlDocument? dokument)
    {
        var werte = new Dictionary<int, string>();
        foreach (XmlElement zeile in Abschnittszeilen(dokument?.DocumentElement, "Reviewer"))
        {
            int nummer = Ganzzahl(ZelleAlsZahl(zeile, "ReviewerID"), -1, -1, int.MaxValue);
            // Initials are used only when the Name cell is missing entirely; an empty Name cell is
            // skipped rather than falling back.
            string? name = ZellenText(zeile, "Name") ?? ZellenText(zeile, "Initials");
            if (nummer >= 0 && !string.IsNullOrEmpty(name))
            {
                // TryAdd keeps the first entry for a number, so a later row with the same ID is
                // ignored.
                werte.TryAdd(nummer, name);
            }
        }
        return werte;
    }

    /// <summary>
    /// Meldet je vorhandenem Abschnitt aus <see cref="UebergangeneAbschnitte"/> genau einen Befund.
    /// </summary>
    private static void MeldeUebergangeneAbschnitte(XmlElement blatt, VsdxReadReport bericht)
    {
        foreach (XmlElement abschnitt in KinderMitNamen(blatt, "Section"))
        {
            string name = abschnitt.GetAttribute("N");
            // A finding is written for every matching section, so a section name that occurs twice
            // is reported twice.
            if (Array.IndexOf(UebergangeneAbschnitte, name) >= 0)
            {
                bericht.Add(VsdxFindingSeverity.Info, "VSDX_BLATT_ABSCHNITT_UEBERGANGEN",
                    "Der Abschnitt '" + name + "' eines Shapes ist eine Rechen- oder Bedienhilfe und wird nicht gelesen; "
                    + "ohne Visios Formelrechner traegt er keinen Inhalt.");
            }
        }
    }

    /// <summary>
    /// Zaehlt alle Zeilen eines Abschnitts in Dokumentenreihenfolge auf, hoechstens
    /// <see cref="ZeilenDeckel"/>.
    /// </summary>
    private static IEnumerable<XmlElement> Abschnittszeilen(XmlElement? blatt, string abschnittsname)
    {
        int gezaehlt = 0;
        foreach (XmlElement abschnitt in KinderMitNamen(blatt, "Section"))
        {
            if (abschnitt.GetAttribute("N") != abschnittsname)
            {
                continue;
            }
            foreach (XmlElement zeile in KinderMitNamen(abschnitt, "Row"))
            {
                // The counter runs across all sections with this name, not per section. Exactly
                // ZeilenDeckel rows are yielded, and later rows are dropped without a finding.
                if (++gezaehlt > ZeilenDeckel)
                {
                    yield break;
                }
                yield return zeile;
            }
        }
    }

    /// <summary>Der Zeilenname, ersatzweise die Zeilenkennung mit der Silbe "Row_".</summary>
    private static string Zeilenname(XmlElement zeile)
    {
        string name = zeile.GetAttribute("N");
        // The fallback is "Row_" followed by IndexVon of the row, formatted with the invariant
        // culture.
        return name.Length > 0
            ? name
            : "Row_" + IndexVon(zeile).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Der berechnete Text einer Zelle (Attribut <c>V</c>); <c>null</c>, wenn die Zelle fehlt.</summary>
    private static string? ZellenText(XmlElement zeile, string name)
        => ZelleMitNamen(zeile, name) is { } zelle ? zelle.GetAttribute("V") : null;

    /// <summary>Die Formelansicht einer Zelle (Attribut <c>F</c>); fehlt diese, der berechnete Wert.</summary>
    private static string? ZellenFormel(XmlElement zeile, string name)
    {
        if (ZelleMitNamen(zeile, name) is not { } zelle)
        {
            return null;
        }
        string formel = zelle.GetAttribute("F");
        // The formula text is preferred. An empty F falls back to the computed V, which is an
        // empty string when V is missing too.
        return formel.Length > 0 ? formel : zelle.GetAttribute("V");
    }

    private static double Endlich(double? wert) => wert is { } zahl && double.IsFinite(zahl) ? zahl : 0.0;

    /// <summary>Vorlage der Kantenspitze/-marke einer Zahl, <c>null</c> bei ausserhalb liegendem Wert.</summary>
    internal static string? KantenVorlage(int typ)
        => typ >= 1 && typ <= KantenVorlagen.Length ? KantenVorlagen[typ - 1] : null;

    /// <summary>Zahl der Kantenspitze/-marke zu einer Vorlage; unbekannte Vorlagen gelten als 1.</summary>
    internal static int KantenTyp(string? vorlage)
    {
        int index = Array.IndexOf(KantenVorlagen, vorlage);
        // This reverses KantenVorlage. Unknown or null templates map to 1, so the pair does not
        // round-trip for them.
        return index >= 0 ? index + 1 : 1;
    }

    // ------------------------------------------------------------------
    //  Fuellung, Verlauf, Schatten
    // ------------------------------------------------------------------

    /// <summary>
    /// Liest die Flaechenfarbe mit Muster, Hintergrundfarbe, Transparenz und - sofern angeschaltet - dem
    /// Verlauf. Das Muster 0 (leer) und fehlender Vordergrund ergeben gar keine Flaeche.
    /// </summary>
    private static VsdxFill? LiesFuellstil(
        Zellenvorrat zellen, XmlElement shape, Stilvorrat stile, int muster, double[]? vordergrund,
        VsdxReadReport bericht, Rahmen rahmen = default, Rahmen eigen = default)
    {
        // Pattern 0 or a missing foreground gives no fill at all, and no finding is written.
        if (muster == 0 || vordergrund is null)
        {
            return null;
        }
        double[] hintergrund = stile.Farbe(zellen, shape, "FillBkgnd", "FillStyle", null, bericht)
                               ?? new[] { 1.0, 1.0, 1.0 };
        double vorderTrans = Anteil(stile.Zahl(zellen, shape, "FillForegndTrans", "FillStyle"));
        double hinterTrans = Anteil(stile.Zahl(zellen, shape, "FillBkgndTrans", "FillStyle"));
        VsdxGradient? verlauf = null;
        // The newer gradient takes precedence over the legacy pattern table. If NeuerVerlauf
        // returns null, the fill keeps its pattern but has no gradient.
        if (stile.Zahl(zellen, shape, "FillGradientEnabled", "FillStyle") is { } neu
            && neu != 0.0)
        {
            verlauf = NeuerVerlauf(zellen, shape, stile, vordergrund, hintergrund,
                vorderTrans, hinterTrans, bericht, rahmen, eigen);
        }
        else if (AlteVerlaeufe.TryGetValue(muster, out var alt))
        {
            var vorne = new VsdxGradientStop(0.0, vordergrund, vorderTrans);
            var hinten = new VsdxGradientStop(1.0, hintergrund, hinterTrans);
            // Ring patterns run background at 0, foreground at 0.5 and background again at 1;
            // hinten keeps its position of 1.0.
            IReadOnlyList<VsdxGradientStop> stopps = alt.Rings
                ? new[] { hinten with { Position = 0.0 }, vorne with { Position = 0.5 }, hinten }
                : new[] { vorne, hinten };
            verlauf = new VsdxGradient(alt.Kind, stopps)
            {
                AngleDegrees = alt.Angle,
                CenterX = alt.X,
                CenterY = alt.Y,
            };
        }
        else if (muster > 40)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_FUELLMUSTER_UNBEKANNT",
                $"Das Fuellmuster {muster} ist keines der Visio-Muster 1..40; die Flaeche wurde einfarbig gefuellt.");
        }
        return new VsdxFill(muster, vordergrund, hintergrund)
        {
            ForegroundTransparency = vorderTrans,
            BackgroundTransparency = hinterTrans,
            Gradient = verlauf,
        };
    }

    /// <summary>
    /// Der Verlauf einer Fuellung mit angeschaltetem Neue-Form-Verlauf. Liefert der Stil weniger als zwei
    /// Stopps, wird zwischen Vorder- und Hintergrundfarbe verlaufen.
    /// </summary>
    private static VsdxGradient? NeuerVerlauf(
        Zellenvorrat zellen, XmlElement shape, Stilvorrat stile, double[] vordergrund, double[] hintergrund,
        double vorderTrans, double hinterTrans, VsdxReadReport bericht,
        Rahmen rahmen, Rahmen eigen)
    {
        double dir = stile.Zahl(zellen, shape, "FillGradientDir", "FillStyle") ?? 0.0;
        // The range check comes before the cast, so NaN, infinity or values beyond int range never
        // reach (int). Such values become -1 and take the unsupported path.
        int art = double.IsFinite(dir) && Math.Abs(dir) < 1000.0 ? (int)Math.Round(dir) : -1;
        if (art != 0 && !VsdxVerlaufsArten.Tabelle.ContainsKey(art))
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_VERLAUF_ART_NICHT_UNTERSTUETZT",
                "Ein Verlauf der Art " + dir.ToString(CultureInfo.InvariantCulture)
                + " (FillGradientDir) ist keine der Visio-Arten 0..13; die Flaeche wurde wie bei "
                + "LibreOffice einfarbig gefuellt.");
            return null;
        }
        // Fewer than two stops from the style are replaced completely by the two-stop blend from
        // foreground to background. A single stop is discarded.
        List<VsdxGradientStop> stopps = stile.Verlaufsstopps(shape, bericht);
        if (stopps.Count < 2)
        {
            stopps = new List<VsdxGradientStop>
            {
                new(0.0, vordergrund, vorderTrans),
                new(1.0, hintergrund, hinterTrans),
            };
        }
        // A missing RotateGradientWithShape counts as on; only an explicit 0 turns rotation off.
        bool drehe = stile.Zahl(zellen, shape, "RotateGradientWithShape", "FillStyle")
            is not { } drehzahl || drehzahl != 0.0;
        VsdxMatrix matrix = rahmen.AlsMatrix();
        // The frame counts as free when it has no shear or rotation terms (tolerance 1e-9) and
        // both scales are positive. Mirrored frames therefore are not free.
        bool rahmenFrei = Math.Abs(matrix.B) < 1e-9 && Math.Abs(matrix.C) < 1e-9
                          && matrix.A > 0.0 && matrix.D > 0.0;
        // A transform is passed only when rotation is on, the frame is not free and the shape's
        // own size is positive. Otherwise width and height are reported as 0.
        VsdxMatrix? rahmenMatrix = drehe && !rahmenFrei && eigen.Width > 0.0 && eigen.Height > 0.0
            ? matrix
            : null;
        if (art != 0)
        {
            (VsdxGradientKind Kind, double X, double Y) ring = VsdxVerlaufsArten.Tabelle[art];
            return new VsdxGradient(ring.Kind, stopps)
            {
                CenterX = ring.X,
                CenterY = ring.Y,
                OfficeRings = true,
                ShapeTransform = rahmenMatrix,
                ShapeWidth = rahmenMatrix is null ? 0.0 : eigen.Width,
                ShapeHeight = rahmenMatrix is null ? 0.0 : eigen.Height,
            };
        }
        // A missing angle defaults to pi/2. The radian value is negated and converted to degrees,
        // then brought into 0..360. Example: pi/2 gives -90, which becomes 270. 7 rad leaves 0.717
        // after % 2pi, which gives -41.07 and then 318.93.
        double winkel = stile.Zahl(zellen, shape, "FillGradientAngle", "FillStyle") ?? Math.PI / 2.0;
        double grad = double.IsFinite(winkel) ? -(winkel % (2.0 * Math.PI)) * 180.0 / Math.PI : 0.0;
        grad %= 360.0;
        if (grad < 0.0)
        {
            grad += 360.0;
        }
        return new VsdxGradient(VsdxGradientKind.Linear, stopps)
        {
            AngleDegrees = grad,
            ShapeTransform = rahmenMatrix,
            ShapeWidth = rahmenMatrix is null ? 0.0 : eigen.Width,
            ShapeHeight = rahmenMatrix is null ? 0.0 : eigen.Height,
        };
    }

    /// <summary>Die Transparenz der Linienfarbe.</summary>
    private static double LiesLinienTransparenz(Zellenvorrat zellen, XmlElement shape, Stilvorrat stile)
        => Anteil(stile.Zahl(zellen, shape, "LineColorTrans", "LineStyle"));

    /// <summary>
    /// Der Schlagschatten mit seinem Versatz und seiner Unschaerfe. Ein schraeger Schatten wird, wie
    /// LibreOffice es auch tut, als einfacher Schatten gezeichnet.
    /// </summary>
    private static VsdxShadow? LiesSchatten(
        Zellenvorrat zellen, XmlElement shape, Stilvorrat stile, VsdxReadReport bericht)
    {
        // This local function hides the class-level Endlich and takes a non-null value.
        double Endlich(double wert) => double.IsFinite(wert) ? wert : 0.0;
        double muster = stile.Zahl(zellen, shape, "ShdwPattern", "FillStyle") ?? 0.0;
        if (muster == 0.0)
        {
            return null;
        }
        // Every pattern except 0 and 1 is drawn solid and reported as an Info finding.
        if (muster != 1.0)
        {
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_SCHATTENMUSTER_EINFARBIG",
                "Ein Schatten mit Fuellmuster wurde - wie bei LibreOffice - einfarbig in seiner "
                + "Vordergrundfarbe gezeichnet.");
        }
        if (stile.Zahl(zellen, shape, "ShapeShdwType", "FillStyle") is 2.0)
        {
            bericht.Add(VsdxFindingSeverity.Info, "VSDX_SCHATTEN_SCHRAEG_ALS_EINFACH",
                "Ein schraeger Schatten (ShapeShdwType 2) wurde als einfacher, verschobener Schatten gezeichnet.");
        }
        double[]? farbe = stile.Farbe(zellen, shape, "ShdwForegnd", "FillStyle", null, bericht);
        // A missing shadow colour defaults to black.
        farbe ??= new[] { 0.0, 0.0, 0.0 };
        double versatzX = Endlich(stile.Zahl(zellen, shape, "ShapeShdwOffsetX", "FillStyle") ?? 0.0);
        double versatzY = Endlich(stile.Zahl(zellen, shape, "ShapeShdwOffsetY", "FillStyle") ?? 0.0);
        double unschaerfe = Endlich(stile.Zahl(zellen, shape, "ShapeShdwBlur", "FillStyle") ?? 0.0);
        // Offsets are limited to -100..100 and blur to 0..10, so 250 becomes 100 and a blur of -3
        // becomes 0.
        return new VsdxShadow(farbe, Math.Clamp(versatzX, -100, 100), Math.Clamp(versatzY, -100, 100))
        {
            Transparency = Anteil(stile.Zahl(zellen, shape, "ShdwForegndTrans", "FillStyle")),
            Blur = Math.Clamp(unschaerfe, 0, 10),
        };
    }

    /// <summary>Ein Anteilswert 0,0 bis 1,0 mit dem fehlenden Wert 0,0.</summary>
    private static double Anteil(double? wert) => wert is { } zahl && double.IsFinite(zahl)
        ? Math.Clamp(zahl, 0.0, 1.0)
        : 0.0;


    // ------------------------------------------------------------------
    //  Ebenen, Gruppen, Mitgliedschaft
    // ------------------------------------------------------------------

    /// <summary>
    /// Liest die Ebenentabelle der Seite aus dem Abschnitt <c>Layer</c> und traegt jede Ebene mit ihren
    /// Eigenschaften in die Seite ein; die erste Zeile je Index gilt.
    /// </summary>
    private static void LiesEbenen(
        XmlElement blatt, SeitenKontext seite, Stilvorrat stile, VsdxReadReport bericht)
    {
        foreach (XmlElement abschnitt in KinderMitNamen(blatt, "Section")
                                                   .Where(abschnitt => abschnitt.GetAttribute("N") == "Layer"))
        {
            foreach (XmlElement zeile in KinderMitNamen(abschnitt, "Row"))
            {
                // IX must be a non-negative integer, and the first row per index wins. This holds
                // across all Layer sections.
                if (!int.TryParse(zeile.GetAttribute("IX"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int index) || index < 0 || seite.Ebenen.ContainsKey(index))
                {
                    continue;
                }
                string name = ZelleMitNamen(zeile, "Name")?.GetAttribute("V") ?? string.Empty;
                // Visible, Print, Snap and Glue default to on when the cell is missing, while Lock
                // and Active default to off.
                bool sichtbar = ZelleAlsZahl(zeile, "Visible").GetValueOrDefault(1.0) != 0.0;
                bool druckbar = ZelleAlsZahl(zeile, "Print").GetValueOrDefault(1.0) != 0.0;
                seite.Ebenen[index] = new VsdxLayer(index, name, sichtbar, druckbar)
                {
                    Locked = ZelleAlsZahl(zeile, "Lock").GetValueOrDefault() != 0.0,
                    Color = EbenenFarbe(zeile, stile, bericht),
                    ColorTransparency = Math.Clamp(ZelleAlsZahl(zeile, "ColorTrans").GetValueOrDefault(), 0.0, 1.0),
                    Active = ZelleAlsZahl(zeile, "Active").GetValueOrDefault() != 0.0,
                    Snap = ZelleAlsZahl(zeile, "Snap").GetValueOrDefault(1.0) != 0.0,
                    Glue = ZelleAlsZahl(zeile, "Glue").GetValueOrDefault(1.0) != 0.0,
                };
            }
        }
    }

    /// <summary>
    /// Die Ebenenfarbe aus der Zelle <c>Color</c>: <c>255</c> und eine fehlende oder leere Zelle bedeuten
    /// <i>keine Farbe</i>.
    /// </summary>
    private static IReadOnlyList<double>? EbenenFarbe(XmlElement zeile, Stilvorrat stile, VsdxReadReport bericht)
    {
        string? wert = ZelleMitNamen(zeile, "Color")?.GetAttribute("V");
        // A value of "255" is recognised after trimming, so " 255 " also means no colour.
        if (string.IsNullOrWhiteSpace(wert) || wert.Trim() == "255")
        {
            return null;
        }
        return stile.FarbeAusWert(wert, bericht);
    }

    /// <summary>
    /// Die Ebenenmitgliedschaft eines Shapes samt den daraus ableitbaren Sichtbarkeits- und
    /// Druckbarkeitsvermerken. Gehoert das Shape keiner bekannten Ebene an, gilt es als sichtbar und
    /// druckbar; sonst genuegt eine sichtbare bzw. druckbare Ebene.
    /// </summary>
    private static (IReadOnlyList<int> Ebenen, bool Sichtbar, bool Druckbar)
        Mitgliedschaft(XmlElement blatt, SeitenKontext seite)
    {
        string text = ZelleMitNamen(blatt, "LayerMember")?.GetAttribute("V") ?? string.Empty;
        var ebenen = new List<int>();
        // Example: "0;2; 2;x;-1" gives [0, 2]. Duplicates, negatives and non-integers are dropped,
        // and at most 256 indexes are kept.
        foreach (string abschnitt in text.Split(';', StringSplitOptions.RemoveEmptyEntries
                                                     | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(abschnitt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                && index >= 0 && !ebenen.Contains(index) && ebenen.Count < 256)
            {
                ebenen.Add(index);
            }
        }
        // The returned list keeps indexes that are unknown to the page; only known layers decide
        // visibility and printability.
        List<VsdxLayer> gelten = ebenen.Where(seite.Ebenen.ContainsKey).Select(i => seite.Ebenen[i]).ToList();
        if (gelten.Count == 0)
        {
            return (ebenen, true, true);
        }
        // One visible layer is enough for the shape to be visible, and one printable layer is
        // enough for it to be printable.
        return (ebenen, gelten.Exists(e => e.Visible), gelten.Exists(e => e.Printable));
    }

    /// <summary>
    /// Traegt ein Gruppenshape mit seinem Gruppenverhalten in die Seite ein und liefert den Kontext der
    /// Gruppe mit ihrer Kennung und, sofern vorhanden, dem Vorlagennamen.
    /// </summary>
    private static GruppenKontext NeueGruppe(
        XmlElement blatt, GruppenKontext? eltern, GroupResizeBehavior verhalten, SeitenKontext seite)
    {
        string id = blatt.GetAttribute("ID");
        // The ID is always a moniker, and the template name is added when present. Matching is
        // ordinal.
        var monikern = new HashSet<string>(StringComparer.Ordinal) { id };
        string vorlage = blatt.GetAttribute(VorlageAttribut);
        if (vorlage.Length > 0)
        {
            monikern.Add(vorlage);
        }
        // Top-level groups get a null parent ID.
        seite.Gruppen.Add(new VsdxGroup(id, blatt.GetAttribute("NameU"), eltern?.Id)
        {
            GroupResize = verhalten,
            ResizeMode = Ganzzahl(ZelleAlsZahl(blatt, "ResizeMode"), 0, 0, 2),
        });
        return new GruppenKontext(id, monikern);
    }

    /// <summary>
    /// Das Gruppenverhalten eines Gruppenmitglieds, je Achse aus seinen Zellen fuer Pin, Groesse und
    /// lokalen Pin ermittelt.
    /// </summary>
    private static GroupResizeBehavior Verhalten(
        XmlElement blatt, GruppenKontext? eltern, VsdxReadReport bericht)
    {
        // && binds tighter than ||. A shape is proportional either when it has no group, or when
        // both BeginX and EndX are present. BeginX alone is not enough.
        if (eltern is null || ZelleMitNamen(blatt, "BeginX") != null && ZelleMitNamen(blatt, "EndX") != null)
        {
            // Ohne Gruppe und bei eindimensionalen Shapes (BeginX/EndX) gilt proportionales Verhalten.
            return GroupResizeBehavior.Proportional;
        }
        // The name is only used in findings and falls back to the ID when NameU is empty.
        string name = blatt.GetAttribute("NameU");
        if (name.Length == 0)
        {
            name = blatt.GetAttribute("ID");
        }
        GroupResizeMode quer = Achse(blatt, "PinX", "Width", "LocPinX", eltern, name, "waagerechten", bericht);
        GroupResizeMode hoch = Achse(blatt, "PinY", "Height", "LocPinY", eltern, name, "senkrechten", bericht);
        return new GroupResizeBehavior(quer, hoch);
    }

    /// <summary>
    /// Das Gruppenverhalten einer Achse. Trifft keine Einordnung zu, wird die Achse proportional
    /// behandelt und der Fall als Befund vermerkt.
    /// </summary>
    private static GroupResizeMode Achse(
        XmlElement blatt, string pin, string groesse, string locPin, GruppenKontext eltern, string name,
        string achsName, VsdxReadReport bericht)
    {
        GroupResizeMode? einordnung = Einordnen(blatt, pin, groesse, locPin, eltern);
        if (einordnung is { } wert)
        {
            return wert;
        }
        // The finding is raised per axis, so one member can produce two findings, one for each
        // axis.
        bericht.Add(VsdxFindingSeverity.Info, GruppenUnklar,
            $"Das Gruppenmitglied '{name}' traegt auf der {achsName} Achse eine Formel, die keinem "
            + "Gruppenverhalten eindeutig entspricht; es wird proportional behandelt.");
        return GroupResizeMode.Proportional;
    }

    /// <summary>
    /// Ordnet eine Achse anhand der linearen Formen von Groesse, Pin und lokalem Pin einem
    /// Gruppenverhalten zu; laesst sich eine Form nicht bestimmen, ist das Ergebnis <c>null</c>.
    /// </summary>
    private static GroupResizeMode? Einordnen(
        XmlElement blatt, string pin, string groesse, string locPin, GruppenKontext eltern)
    {
        // The size form must have S of exactly 0.0 for the axis to be classified. Any other S, or
        // a size form that cannot be read, leaves the axis unclassified, and Achse then reports it
        // and falls back to proportional.
        if (Linear(blatt, groesse, groesse, eltern) is not { S: 0.0 } grundmass)
        {
            return null;
        }
        if (Linear(blatt, pin, groesse, eltern) is not { } pineinheit
            || Linear(blatt, locPin, groesse, eltern, new Form(0.0, 0.5, 0.0)) is not { } obereinheit)
        {
            return null;
        }
        double xEnde = pineinheit.P + pineinheit.S * grundmass.P;
        double yEnde = pineinheit.C + pineinheit.S * grundmass.C;
        double xAnfang = obereinheit.P + obereinheit.S * grundmass.P;
        double yAnfang = obereinheit.C + obereinheit.S * grundmass.C;
        // quer is the P-part distance between pin and local pin and hoch is the C-part distance,
        // both measured after substituting the size form. Example: with size P 0, pin P 1 and
        // local pin P 0, quer is 1, which yields End.
        double quer = xEnde - xAnfang;
        double hoch = yEnde - yAnfang;
        // massstab is only tested in the Stretch case. With quer 0 it equals grundmass.P, so
        // Stretch needs a size P of 1.
        double massstab = quer + grundmass.P;
        // All comparisons go through Gleich rather than ==, so values that only come close to 0,
        // 0.5 or 1 still match. The branch on grundmass.P decides which group of modes is possible
        // at all.
        if (Gleich(grundmass.P, 0.0))
        {
            if (Gleich(quer, 0.0))
            {
                return GroupResizeMode.Start;
            }
            if (Gleich(quer, 1.0))
            {
                return GroupResizeMode.End;
            }
            if (Gleich(quer, 0.5))
            {
                return GroupResizeMode.Center;
            }
        }
        else
        {
            if (Gleich(hoch, 0.0) && Gleich(grundmass.C, 0.0))
            {
                return GroupResizeMode.Proportional;
            }
            if (Gleich(quer, 0.0) && Gleich(massstab, 1.0))
            {
                return GroupResizeMode.Stretch;
            }
        }
        // Any combination not listed above, for example size P 0 with quer 0.25, stays
        // unclassified.
        return null;
    }
}

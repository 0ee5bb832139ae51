/*
 * Builds a layout document by walking a template's flow steps top to bottom against one data node,
 * placing text fields, barcodes, partial templates and repeats on a current page held as a cursor.
 * Erzeuge creates a GenerationState, whose constructor runs the optional setup callback and opens
 * the first page; ProcessSteps then dispatches each step, and Finish adds the deferred page
 * numbers and bundles pages, findings and overflow entries. Argument, invalid-operation and
 * barcode-encoding errors are caught and recorded as findings, so one failing step leaves the rest
 * of the flow running. Instanziere and Serie apply the same error-to-finding handling to partial
 * templates placed outside a flow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlnoTo.Barcode;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Erzeugt ein Layout-Dokument aus einer Vorlage und einem Datensatz.
/// </summary>
public static class VorlagenGenerator
{
    /// <summary>
    /// Finish has to run after all steps, because page numbers are only attached once the final
    /// page count is known.
    /// </summary>
    public static VorlagenErgebnis Erzeuge(Vorlage vorlage, IDatenKnoten daten)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentNullException.ThrowIfNull(daten);
        var arbeit = new GenerationState(vorlage);
        arbeit.ProcessSteps(vorlage.Ablauf.Schritte, daten);
        return arbeit.Finish();
    }

    /// <summary>
    /// Instanziert eine Teilvorlage. Ein Fehler wird als Fund mit
    /// <see cref="VorlagenFundSchwere.Fehler"/> gemeldet; das Ergebnis ist dann leer.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Instanziere(
        PartialInstance instanz,
        TemplateCatalog katalog,
        IDatenKnoten daten,
        Formatangaben kultur,
        ICollection<VorlagenFund> funde,
        string stelle)
    {
        // Only ArgumentException and InvalidOperationException become error findings with an empty
        // result; any other exception propagates to the caller.
        ArgumentNullException.ThrowIfNull(funde);
        try
        {
            return TemplateInstantiator.Instantiate(instanz, katalog, daten, kultur);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, ex.Message));
            return Array.Empty<LayoutObject>();
        }
    }

    /// <summary>
    /// Die Instanzserie: dieselbe Teil-Instanz unter je einem der
    /// <paramref name="datensaetze"/>, vom ersten Aufruf aus um
    /// je <paramref name="schrittX"/>/<paramref name="schrittY"/> versetzt. Ein
    /// Instanz-Fehler bricht die gesamte Serie ab.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Serie(
        PartialInstance instanz,
        TemplateCatalog katalog,
        IReadOnlyList<IDatenKnoten> datensaetze,
        double schrittX,
        double schrittY,
        Formatangaben kultur,
        ICollection<VorlagenFund> funde,
        string stelle)
    {
        ArgumentNullException.ThrowIfNull(datensaetze);
        ArgumentNullException.ThrowIfNull(funde);
        var objekte = new List<LayoutObject>();
        for (var i = 0; i < datensaetze.Count; i++)
        {
            // An empty result alone cannot signal failure, since a template may legitimately yield
            // no objects, so the growth in the findings count is used instead.
            var anzahlFunde = funde.Count;
            var stueck = Instanziere(instanz, katalog, datensaetze[i], kultur, funde, stelle);
            if (funde.Count > anzahlFunde)
            {
                // Objects from records already placed are discarded, but their findings stay in
                // the collection. With three records where the second fails, the result is empty
                // and one error finding has been added.
                return Array.Empty<LayoutObject>();
            }

            foreach (var objekt in stueck)
            {
                // Offsets are measured from the instance's own position and applied to the
                // returned objects in place. For example, with schrittY = 50 the third record (i =
                // 2) moves 100 down.
                objekt.X += i * schrittX;
                objekt.Y += i * schrittY;
                objekte.Add(objekt);
            }
        }

        return objekte;
    }

    /// <summary>
    /// Der Lauf einer Platzierung. Cursor-basiert, arbeitet den durch Schritte
    /// schon geordneten Ablauf streng oben-nach-unten ab; ohne Sortierung.
    /// </summary>
    private sealed class GenerationState
    {
        /// <summary>
        /// Lets objects and columns overhang the page by up to 0.01 points without a warning, so
        /// rounding does not trigger false findings.
        /// </summary>
        private const double Toleranz = 0.01;

        private readonly Vorlage vorlage;
        private readonly Platzierablauf ablauf;
        private readonly LayoutDocument dokument = new();
        private readonly List<VorlagenFund> funde = [];
        private readonly List<OverflowEntry> ueberlaeufe = [];
        // Die Seitenzahlen warten auf den fertigen Dokumentumfang.
        private readonly List<(SeitenzahlSchritt Schritt, int Seite)> seitenzahlen = [];
        /// <summary>
        /// The page that receives newly placed objects; page breaks and repeats replace it.
        /// </summary>
        private LayoutPage cursor;

        public GenerationState(Vorlage vorlage)
        {
            this.vorlage = vorlage;
            ablauf = vorlage.Ablauf;
            // Setup runs before the first page is created, so master pages defined there are
            // already found by the FindMasterPage check in SeiteAnlegen.
            vorlage.Einrichten?.Invoke(dokument);
            cursor = SeiteAnlegen(ablauf.Musterseite, "Ablauf");
        }

        public VorlagenErgebnis Finish()
        {
            foreach (var (schritt, seite) in seitenzahlen)
            {
                // Each page number step adds its own frame to the recorded page and every later
                // page, including pages created after the step. If the index is -1 (cursor not
                // found), the loop starts at 0, and the position check below never runs. Example:
                // recorded at index 1 of four pages gives frames on pages 1, 2 and 3.
                for (var i = Math.Max(0, seite); i < dokument.Pages.Count; i++)
                {
                    var kennnummer = new PageNumberFrame(schritt.Text, schritt.Stil)
                    {
                        X = schritt.X,
                        Y = schritt.Y,
                        FrameSize = new Size(schritt.Breite, schritt.Hoehe),
                    };
                    // Only the first page gets the position check, so a misplaced page number
                    // yields one warning, not one per page.
                    if (i == seite)
                    {
                        PruefeAbbildlage([kennnummer], "Seitenzahl " + schritt.Text);
                    }

                    dokument.Pages[i].Add(kennnummer);
                }
            }

            return new VorlagenErgebnis(dokument, funde, new LayoutReport(ueberlaeufe));
        }

        public void ProcessSteps(IReadOnlyList<AblaufSchritt> schritte, IDatenKnoten daten)
        {
            foreach (var schritt in schritte)
            {
                switch (schritt)
                {
                    case TeilvorlageSchritt t:
                        Nutze(t, daten);
                        break;
                    case FeldSchritt f:
                        Fuege(f, daten);
                        break;
                    case WiederholungSchritt w:
                        WiederholungPlatzieren(w, daten);
                        break;
                    case BedingungSchritt b:
                        // The ternary binds weaker than ??, so a null Sonst branch is replaced by
                        // an empty list only when the condition fails. Nested steps share the same
                        // cursor and can move it.
                        ProcessSteps(Erfuellt(b, daten) ? b.Dann : b.Sonst ?? [], daten);
                        break;
                    case UmbruchSchritt u:
                        // Each break opens a new page, using the step's master page if given,
                        // otherwise the flow default.
                        cursor = SeiteAnlegen(u.Musterseite ?? ablauf.Musterseite, "Umbruch");
                        break;
                    case BarcodeSchritt b:
                        Fuege(b, daten);
                        break;
                    case SeitenzahlSchritt z:
                        // The step is not drawn yet; only the page index of the current cursor is
                        // stored for Finish.
                        seitenzahlen.Add((z, dokument.Pages.ToList().IndexOf(cursor)));
                        break;
                    default:
                        // Unknown step types abort the whole generation instead of becoming a
                        // finding.
                        throw new NotSupportedException(
                            "Nicht unterstützter Ablaufschritt: " + schritt.GetType().Name + '.');
                }
            }
        }

        /// <summary>
        /// True only for a non-empty value with non-empty text; when Gleich is set, the text must
        /// match it ordinally. For example, Gleich "ja" with value "Ja" is false.
        /// </summary>
        private static bool Erfuellt(BedingungSchritt bedingung, IDatenKnoten daten)
        {
            var wert = bedingung.Pfad.Wert(daten);
            return !wert.IstLeer
                && wert.AlsText() is { Length: > 0 } t
                && (bedingung.Gleich is null || string.Equals(t, bedingung.Gleich, StringComparison.Ordinal));
        }

        private LayoutPage SeiteAnlegen(string? musterseite, string stelle)
        {
            // The page is always added with the flow's page size, even when the master page is
            // missing; it then stays without a master page and an error finding is recorded.
            var seite = dokument.AddPage(ablauf.Seitengroesse);
            if (musterseite is not null)
            {
                if (dokument.FindMasterPage(musterseite) is null)
                {
                    funde.Add(new VorlagenFund(
                        VorlagenFundSchwere.Fehler,
                        stelle,
                        "Die Musterseite „" + musterseite + "“ ist nicht angelegt."));
                }
                else
                {
                    seite.MasterPageName = musterseite;
                }
            }

            return seite;
        }

        private void Nutze(TeilvorlageSchritt schritt, IDatenKnoten daten)
        {
            var stelle = "Nutze " + schritt.Vorlage;
            IReadOnlyList<LayoutObject> stuecke;
            try
            {
                stuecke = TemplateInstantiator.Instantiate(
                    new PartialInstance(schritt.Vorlage, schritt.Argumente)
                    {
                        X = schritt.X,
                        Y = schritt.Y,
                    },
                    vorlage.Katalog,
                    daten,
                    ablauf.Kultur);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, ex.Message));
                return;
            }

            // Position warnings do not stop placement; the objects are added regardless.
            PruefeAbbildlage(stuecke, stelle);
            foreach (var objekt in stuecke)
            {
                cursor.Add(objekt);
            }
        }

        private void Fuege(FeldSchritt schritt, IDatenKnoten daten)
        {
            // Placeholders are replaced using the flow's culture. A height of zero or less selects
            // automatic sizing, which also leaves the height unchecked in PruefeAbbildlage.
            var f = new TextFrame(Platzhalter.Ersetze(schritt.Text, daten, ablauf.Kultur), schritt.Stil)
            {
                X = schritt.X,
                Y = schritt.Y,
                FrameSize = new Size(schritt.Breite, schritt.Hoehe),
                // Ohne angegebene Höhe wächst das Feld mit seinem Text.
                Sizing = schritt.Hoehe > 0 ? SizingMode.Fixed : SizingMode.AutoSize,
            };
            PruefeAbbildlage([f], "Feld " + schritt.Text);
            cursor.Add(f);
        }

        private void Fuege(BarcodeSchritt schritt, IDatenKnoten daten)
        {
            var stelle = "Barcode " + schritt.Inhalt;
            var text = Platzhalter.Ersetze(schritt.Inhalt, daten, ablauf.Kultur);
            // An empty value after placeholder replacement is skipped with a warning before any
            // encoding is attempted.
            if (text.Length == 0)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle, "Der Barcodeinhalt ist leer; ein Fehlgang bleibt ungemeldet."));
                return;
            }

            try
            {
                // Encoding or argument errors from here to the add below cancel the frame; the
                // finding quotes the replaced text and the symbology. A caption is built only when
                // Klarschrift is set.
                var quelle = BarcodeSource.Create(schritt.Symbologie, text);
                var optionen = new BarcodeRenderOptions
                {
                    Unit = LengthUnit.Points,
                    ModuleSize = schritt.Modul,
                    Caption = schritt.Klarschrift
                        ? BarcodeSourceCaption.CreateCaption(quelle)
                        : null,
                };
                var rahmen = new BarcodeFrame(quelle, optionen, schritt.Balkenhoehe)
                {
                    X = schritt.X,
                    Y = schritt.Y,
                };
                PruefeAbbildlage([rahmen], stelle);
                cursor.Add(rahmen);
            }
            catch (Exception ex) when (ex is BarcodeEncodingException or ArgumentException)
            {
                funde.Add(new VorlagenFund(
                    VorlagenFundSchwere.Fehler,
                    stelle,
                    "Der Wert „" + text + "“ lässt sich nicht als " + schritt.Symbologie + ": " + ex.Message));
            }
        }

        private void WiederholungPlatzieren(WiederholungSchritt schritt, IDatenKnoten daten)
        {
            var stelle = "Wiederholung " + schritt.Element + ": " + schritt.Pfad.Text;
            // Short-circuiting stops at the first missing template, so one error finding is
            // written and later names are not looked up. Names that are null count as resolved and
            // yield null templates.
            if (!Aufloesen(schritt.Element, stelle, out var element)
                || !Aufloesen(schritt.Gruppierung?.Kopf, stelle, out var gruppenKopf)
                || !Aufloesen(schritt.Gruppierung?.Fuss, stelle, out var gruppenFuss)
                || !Aufloesen(schritt.Berichtskopf, stelle, out var berichtsKopf)
                || !Aufloesen(schritt.Berichtsfuss, stelle, out var berichtsFuss))
            {
                return;
            }

            // Holds the full page size; the column check below uses both its width and its height.
            var seitenhoehe = ablauf.Seitengroesse;
            // Eine Spalte außerhalb der Seite wird nur gewarnt.
            if (schritt.Spalten.Any(s =>
                s.X < -Toleranz || s.Unten < -Toleranz || s.X + s.Breite > seitenhoehe.WidthPoints + Toleranz || s.Oben > seitenhoehe.HeightPoints + Toleranz))
            {
                // A column outside the page is only warned about, once per step, and placement
                // still goes ahead.
                funde.Add(new VorlagenFund(
                    VorlagenFundSchwere.Warnung,
                    stelle,
                    "Eine Spalte liegt außerhalb des bedruckbaren Feldes."));
            }

            // The grouping is rebuilt with the head and foot templates resolved above instead of
            // their names.
            var rahmen = new Wiederholung(schritt.Pfad, element)
            {
                Abstand = schritt.Abstand,
                Ueberlauf = schritt.Ueberlauf,
                Filter = schritt.Filter,
                Sortierung = schritt.Sortierung,
                Gruppierung = schritt.Gruppierung is { } g ? new Gruppierung(g.Schluessel, gruppenKopf, gruppenFuss, g.KopfWiederholen) : null,
                Katalog = vorlage.Katalog,
                Seitenwert = schritt.Seitenwert,
                Summen = schritt.Summen,
                Berichtskopf = berichtsKopf,
                Berichtsfuss = berichtsFuss,
            };
            try
            {
                var ergebnis = rahmen.Platziere(daten, dokument, cursor, schritt.Spalten, ablauf.Kultur);
                // Platziere may add pages, so the cursor moves to the last page it returns and
                // later steps continue there.
                cursor = ergebnis.Seiten[^1];
                ueberlaeufe.AddRange(ergebnis.Bericht.Overflows);
                funde.AddRange(ergebnis.Funde);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, ex.Message));
                // Pages may have been added before the failure, so the cursor falls back to the
                // document's last page.
                cursor = dokument.Pages[^1];
            }
        }

        private bool Aufloesen(string? name, string stelle, out Template? element)
        {
            element = null;
            if (name is null)
            {
                return true;
            }

            element = vorlage.Katalog.Get(name);
            if (element is null)
            {
                // The message lists all known template names in ordinal order to help spot a
                // misspelled name.
                funde.Add(new VorlagenFund(
                    VorlagenFundSchwere.Fehler,
                    stelle,
                    "Die Vorlage „" + name + "“ ist nicht angelegt. Bekannt: "
                        + string.Join(", ", vorlage.Katalog.Names.Order(StringComparer.Ordinal))
                        + "."));
                return false;
            }

            return true;
        }

        private void PruefeAbbildlage(IReadOnlyList<LayoutObject> objekte, string stelle)
        {
            var seite = ablauf.Seitengroesse;
            foreach (var objekt in objekte)
            {
                // Bei automatischer Größe ist die Höhe noch offen und bleibt ungeprüft.
                var hoehe = objekt.Sizing == SizingMode.AutoSize ? 0d : objekt.FrameSize.Height;
                // Example: on a page 595 points wide, an object at X 500 with width 100 reaches
                // 600, which exceeds 595.01 and triggers the warning.
                if (objekt.X >= -Toleranz && objekt.Y >= -Toleranz
                    && objekt.X + objekt.FrameSize.Width <= seite.WidthPoints + Toleranz
                    && objekt.Y + hoehe <= seite.HeightPoints + Toleranz)
                {
                    continue;
                }

                funde.Add(new VorlagenFund(
                    VorlagenFundSchwere.Warnung,
                    stelle,
                    string.Create(CultureInfo.InvariantCulture, $"Das Objekt liegt bei ({objekt.X:0.##}|{objekt.Y:0.##}) mit der"
                        + $" Größe ({objekt.FrameSize.Width:0.##}|{hoehe:0.##}) ganz oder teilweise außerhalb des"
                        + $" bedruckbaren Feldes.")));
                // At most one warning is written per call; the remaining objects are not checked
                // after the first that lies outside.
                return;
            }
        }
    }
}

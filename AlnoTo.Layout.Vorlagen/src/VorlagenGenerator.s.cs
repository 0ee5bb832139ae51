using System.Globalization;
using AlnoTo.Barcode;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Arbeitet einen Ablauf — <see cref="Vorlage.Ablauf"/> — Stelle für Stelle ab: Teilvorlagen an
/// fester Stelle, Felder mit Platzhaltern, Barcodes, <see cref="Wiederholung"/> für die Daten,
/// Umbrüche und Seitenzahlen. Das Ergebnis ist ein ganz normales
/// <see cref="LayoutDocument"/>.
/// Die Produktion bricht nicht ab: was nicht oder nicht wie gewünscht ging, steht in
/// <see cref="VorlagenErgebnis.Funde"/>,
/// was auf den Seiten nicht (mehr) untergebracht werden konnte, in
/// <see cref="VorlagenErgebnis.Bericht"/>.
/// </summary>
public static class VorlagenGenerator
{
    /// <summary>
    /// Produziert ein Dokument aus einer Vorlage.
    /// </summary>
    public static VorlagenErgebnis Erzeuge(Vorlage vorlage, IDatenKnoten daten)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentNullException.ThrowIfNull(daten);

        // The constructor already adds the first page, so a run that has no steps still yields a
        // one-page document.
        Lauf lauf = new(vorlage);
        lauf.Fuehre(vorlage.Ablauf.Schritte, daten);
        return lauf.Ergebnis();
    }

    /// <summary>
    /// Eine Teilvorlage mit Argumenten an ihrer Stelle. Jedes Problem (fehlendes Argument,
    /// Platzhalter-Fehler, ungültige Vorlage) wird ein <see cref="VorlagenFund"/> mit
    /// <paramref name="stelle"/>; bei Fehler kommt ein leeres Ergebnis.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Instanziere(
        PartialInstance instanz,
        TemplateCatalog katalog,
        IDatenKnoten daten,
        Formatangaben kultur,
        ICollection<VorlagenFund> funde,
        string stelle)
    {
        ArgumentNullException.ThrowIfNull(funde);
        try
        {
            // Only ArgumentException and InvalidOperationException become findings. Any other
            // exception leaves this method and ends production.
            return TemplateInstantiator.Instantiate(instanz, katalog, daten, kultur);
        }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or InvalidOperationException)
        {
            funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, ausnahme.Message));
            return [];
        }
    }

    /// <summary>
    /// Für jeden Datensatz eine Instanz der Teilvorlage, in der Reihenfolge der Datensätze.
    /// Je Instanz um <paramref name="schrittX"/>/<paramref name="schrittY"/> weiter verschoben —
    /// so wird aus der Liste ein Raster. Kommt bei einer Instanz ein Fund hinzu, ist das Ergebnis leer.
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

        List<LayoutObject> objekte = [];
        for (int i = 0; i < datensaetze.Count; i++)
        {
            // Counting the findings before and after each record shows whether this instance added
            // one. Instanziere itself only returns an empty list.
            int fundvorher = funde.Count;
            IReadOnlyList<LayoutObject> bausteine =
                Instanziere(instanz, katalog, datensaetze[i], kultur, funde, stelle);
            if (funde.Count > fundvorher) // Fehler: kein Teilergebnis
            {
                // One failing record empties the whole series, including records already built.
                // Their findings stay in funde.
                return [];
            }
            // die jeweilige Instanz um i Schritte im Raster versetzen
            foreach (LayoutObject baustein in bausteine)
            {
                // The offset adds to the block's own position. With i = 2 and schrittY = 30, a
                // block at Y 10 lands at Y 70; record 0 stays where it is.
                baustein.X += i * schrittX;
                baustein.Y += i * schrittY;
                objekte.Add(baustein);
            }
        }
        return objekte;
    }

    /// <summary>Ein Durchlauf durch den Ablauf.</summary>
    private sealed class Lauf
    {
        /// <summary>
        /// This is in page points. It absorbs rounding, so an object ending at 595.005 on a
        /// 595-point page still counts as on the page.
        /// </summary>
        private const double Toleranz = 0.01;

        private readonly Vorlage _vorlage;
        private readonly Platzierablauf _ablauf;
        private readonly LayoutDocument _dokument = new();
        private readonly List<VorlagenFund> _funde = [];
        private readonly List<OverflowEntry> _ueberlauf = [];
        private readonly List<(SeitenzahlSchritt Schritt, int Seite)> _seitenzahlen = [];
        private LayoutPage _seite;

        public Lauf(Vorlage vorlage)
        {
            _vorlage = vorlage;
            _ablauf = vorlage.Ablauf;
            // Einrichten runs before the first page exists, so master pages it defines are already
            // found by NeueSeite.
            vorlage.Einrichten?.Invoke(_dokument);
            // From here on _seite is never null. Wiederhole can fall back to Pages[^1] because
            // there is always at least one page.
            _seite = NeueSeite(_ablauf.Musterseite, "Ablauf");
        }

        /// <summary>Was nach dem Durchlauf fehlt: Seitenzahlen auf jeder Seite ab ihrer Stelle.</summary>
        public VorlagenErgebnis Ergebnis()
        {
            // Page numbers are placed only after the whole run, so pages added later by breaks or
            // repetitions get them too.
            foreach ((SeitenzahlSchritt Schritt, int Seite) in _seitenzahlen)
            {
                // IndexOf gives -1 if the page was not in the document; Math.Max then starts at
                // the first page.
                for (int s = Math.Max(0, Seite); s < _dokument.Pages.Count; s++)
                {
                    PageNumberFrame zahl = new(Schritt.Text, Schritt.Stil)
                    {
                        X = Schritt.X,
                        Y = Schritt.Y,
                        FrameSize = new Size(Schritt.Breite, Schritt.Hoehe),
                    };
                    // Every page gets the same position and page size, so checking the first page
                    // is enough. That yields one finding, not one per page.
                    if (s == Seite)
                    {
                        PruefeLage([zahl], "Seitenzahl " + Schritt.Text);
                    }
                    _dokument.Pages[s].Add(zahl); // der Zähler zeigt die Ausgabeseite
                }
            }
            return new VorlagenErgebnis(_dokument, _funde, new LayoutReport(_ueberlauf));
        }

        /// <summary>Arbeitet eine Liste von Schritten der Reihe nach ab.</summary>
        public void Fuehre(IReadOnlyList<AblaufSchritt> schritte, IDatenKnoten knoten)
        {
            foreach (AblaufSchritt schritt in schritte)
            {
                switch (schritt)
                {
                    case TeilvorlageSchritt t:
                        Teilvorlage(t, knoten);
                        break;
                    case FeldSchritt f:
                        Feld(f, knoten);
                        break;
                    case WiederholungSchritt w:
                        Wiederhole(w, knoten);
                        break;
                    case BedingungSchritt b:
                        // The ?? applies only to Sonst. A false condition without Sonst runs no
                        // steps.
                        Fuehre(Gilt(b, knoten) ? b.Dann : b.Sonst ?? [], knoten);
                        break;
                    case UmbruchSchritt u:
                        _seite = NeueSeite(u.Musterseite ?? _ablauf.Musterseite, "Umbruch");
                        break;
                    case BarcodeSchritt c:
                        Strichcode(c, knoten);
                        break;
                    case SeitenzahlSchritt z:
                        // This records the index of the page current at this step. Numbering
                        // starts there and continues on every later page.
                        _seitenzahlen.Add((z, _dokument.Pages.ToList().IndexOf(_seite)));
                        break;
                    default:
                        // An unhandled step type ends the run with an exception instead of a
                        // finding.
                        throw new NotSupportedException("Unbekannter Ablaufschritt " + schritt.GetType().Name + ".");
                }
            }
        }

        /// <summary>Gilt, wenn der Wert nicht leer ist und — falls gesetzt — textlich <c>Gleich</c> entspricht.</summary>
        private static bool Gilt(BedingungSchritt b, IDatenKnoten knoten)
        {
            // A value that is present but renders as empty text counts as false. Gleich is
            // compared case-sensitively.
            DatenWert wert = b.Pfad.Wert(knoten);
            return !wert.IstLeer && wert.AlsText(null, null).Length > 0 &&
                (b.Gleich == null || string.Equals(wert.AlsText(null, null), b.Gleich, StringComparison.Ordinal));
        }

        // Eine weitere Seite des Ablaufs; eine unbekannte Musterseite wird gemeldet, die Seite entsteht ohne.
        private LayoutPage NeueSeite(string musterseite, string stelle)
        {
            // The page is added even if the master page is unknown. Only the assignment is
            // skipped.
            LayoutPage seite = _dokument.AddPage(_ablauf.Seitengroesse);
            if (musterseite != null)
            {
                if (_dokument.FindMasterPage(musterseite) == null)
                {
                    _funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                        $"Die Musterseite '{musterseite}' gibt es nicht."));
                }
                else
                {
                    seite.MasterPageName = musterseite;
                }
            }
            return seite;
        }

        private void Teilvorlage(TeilvorlageSchritt t, IDatenKnoten knoten)
        {
            string stelle = "Teilvorlage " + t.Vorlage;
            IReadOnlyList<LayoutObject> bausteine = Instanziere(
                new PartialInstance(t.Vorlage, t.Argumente) { X = t.X, Y = t.Y }, _vorlage.Katalog, knoten,
                _ablauf.Kultur, _funde, stelle);
            // The position check only reports. The blocks are added to the page either way.
            PruefeLage(bausteine, stelle);
            foreach (LayoutObject baustein in bausteine)
            {
                _seite.Add(baustein);
            }
        }

        private void Feld(FeldSchritt f, IDatenKnoten knoten)
        {
            // With Hoehe 0 the field grows with its text (GrowOnly); with any positive height it
            // stays fixed.
            TextFrame feld = new(Platzhalter.Ersetze(f.Text, knoten, _ablauf.Kultur), f.Stil)
            {
                X = f.X,
                Y = f.Y,
                FrameSize = new Size(f.Breite, f.Hoehe),
                Sizing = f.Hoehe > 0 ? SizingMode.Fixed : SizingMode.GrowOnly,
            };
            PruefeLage([feld], "Feld " + f.Text);
            _seite.Add(feld);
        }

        private void Strichcode(BarcodeSchritt c, IDatenKnoten knoten)
        {
            string stelle = "Barcode " + c.Inhalt;
            string inhalt = Platzhalter.Ersetze(c.Inhalt, knoten, _ablauf.Kultur);
            // Empty content after substitution is only a warning. No frame is placed and nothing
            // is checked.
            if (inhalt.Length == 0)
            {
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle, "Der Inhalt ist leer; es wird kein Code gesetzt."));
                return;
            }
            try
            {
                BarcodeSource quelle = BarcodeSource.Create(c.Symbologie, inhalt);
                // Modul is taken in millimetres. The caption exists only when Klarschrift is set.
                var feld = new BarcodeFrame(quelle, new BarcodeRenderOptions
                {
                    Unit = LengthUnit.Millimeters,
                    ModuleSize = c.Modul,
                    Caption = c.Klarschrift ? BarcodeSourceCaption.CreateCaption(quelle) : null,
                }, c.Balkenhoehe) { X = c.X, Y = c.Y };
                PruefeLage([feld], stelle);
                _seite.Add(feld);
            }
            catch (Exception ausnahme) when (ausnahme is BarcodeEncodingException or ArgumentException)
            {
                // The message carries the substituted content, not the raw text with placeholders.
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    $"'{inhalt}' ist kein gültiger {c.Symbologie}: {ausnahme.Message}"));
            }
        }

        // Die Wiederholung setzt auf der aktuellen Seite fort; Funde und Überlauf kommen zum bisher
        // Erzeugten, weiter geht es auf der letzten Seite der Wiederholung.
        private void Wiederhole(WiederholungSchritt w, IDatenKnoten knoten)
        {
            string stelle = "Wiederholung " + w.Element + ": " + w.Pfad.Text;
            // The || chain stops at the first unknown name, so at most one such finding is added
            // per step. Unset (null) slots pass.
            if (!TryVorlage(w.Element, stelle, out Template element) ||
                !TryVorlage(w.Gruppierung?.Kopf, stelle, out Template kopf) ||
                !TryVorlage(w.Gruppierung?.Fuss, stelle, out Template fuss) ||
                !TryVorlage(w.Berichtskopf, stelle, out Template bkopf) ||
                !TryVorlage(w.Berichtsfuss, stelle, out Template bfuss))
            {
                return;
            }

            PageSize groesse = _ablauf.Seitengroesse;
            // Columns off the page only raise a warning; the repetition still runs.
            if (w.Spalten.Any(s => s.X < -Toleranz || s.Unten < -Toleranz ||
                s.X + s.Breite > groesse.WidthPoints + Toleranz || s.Oben > groesse.HeightPoints + Toleranz))
            {
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle,
                    "Eine Spalte liegt ausserhalb der Seite."));
            }

            var lauf = new Wiederholung(w.Pfad, element)
            {
                Abstand = w.Abstand,
                Ueberlauf = w.Ueberlauf,
                Filter = w.Filter,
                Sortierung = w.Sortierung,
                Gruppierung = w.Gruppierung is { } g
                    ? new Gruppierung(g.Schluessel, kopf, fuss, g.KopfWiederholen)
                    : null,
                Katalog = _vorlage.Katalog,
                Seitenwert = w.Seitenwert,
                Summen = w.Summen,
                Berichtskopf = bkopf,
                Berichtsfuss = bfuss,
            };
            try
            {
                WiederholungsErgebnis e = lauf.Platziere(knoten, _dokument, _seite, w.Spalten, _ablauf.Kultur);
                // Later steps continue on the last page the repetition touched.
                _seite = e.Seiten[^1];
                _ueberlauf.AddRange(e.Bericht.Overflows);
                _funde.AddRange(e.Funde);
            }
            catch (Exception ausnahme) when (ausnahme is ArgumentException or InvalidOperationException)
            {
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, ausnahme.Message));
                // Pages created before the exception remain, and the run continues on the
                // document's last page.
                _seite = _dokument.Pages[^1]; // bisher Erzeugtes bleibt
            }
        }

        /// <summary>Ungesetzte Vorlagen-Slots bleiben null; steht der Name nicht im Katalog, ist er ein Fehler.</summary>
        private bool TryVorlage(string name, string stelle, out Template vorlage)
        {
            // The out value is null for unset slots and for unknown names alike. Callers tell them
            // apart by the return value.
            vorlage = null;
            if (name == null)
            {
                return true;
            }
            vorlage = _vorlage.Katalog.Get(name);
            if (vorlage == null)
            {
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    $"Vorlage '{name}' steht nicht im Katalog. Bekannt: {string.Join(", ", _vorlage.Katalog.Names.Order(StringComparer.Ordinal))}."));
                return false;
            }
            return true;
        }

        /// <summary>Liegen die gesetzten Objekte ganz auf der Seite? Sonst ein Fund.</summary>
        private void PruefeLage(IReadOnlyList<LayoutObject> objekte, string stelle)
        {
            PageSize groesse = _ablauf.Seitengroesse;
            foreach (LayoutObject objekt in objekte)
            {
                // A GrowOnly frame has no final height before layout, so only its top edge is
                // checked vertically.
                double hoehe = objekt.Sizing != SizingMode.GrowOnly ? objekt.FrameSize.Height : 0;
                if (objekt.X >= -Toleranz && objekt.Y >= -Toleranz &&
                    objekt.X + objekt.FrameSize.Width <= groesse.WidthPoints + Toleranz &&
                    objekt.Y + hoehe <= groesse.HeightPoints + Toleranz)
                {
                    continue;
                }
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Das Ziel liegt ausserhalb der Seite (x {objekt.X:0.##}, y {objekt.Y:0.##}, Breite {objekt.FrameSize.Width:0.##}, Höhe {hoehe:0.##}).")));
                // One finding per call, even if several objects lie outside.
                return; // ein Fund je Aufruf
            }
        }
    }
}

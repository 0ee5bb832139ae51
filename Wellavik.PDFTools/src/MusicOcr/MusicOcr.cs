using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlnoTo.Pdf.Rendering;
using Wellavik.PDFTools.ImageConversion;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Liest gesetzte Noten aus einem Bild — Notenbild nach Noten. Erkennt die Notenzeilen, den Kopf jeder Note und ihre
/// Tonhoehe und ihren Notenwert, dazu Pausen, Vorzeichen, Taktangaben und Taktstriche.
/// </summary>
/// <remarks>
/// <para>
/// <b>Zwei Stimmen in einem System.</b> Die Halsrichtung traegt sie: Hals nach oben ist die obere, Hals nach unten die
/// untere. Pausen und Noten ohne Hals gehen in einem solchen Takt nach ihrer Hoehe.
/// </para>
/// </remarks>
public static class MusicOcr {

    public static MusicRecognitionResult Recognize(OcrImage image, MusicRecognitionOptions? options = null) {
        ArgumentNullException.ThrowIfNull(image);
        return Recognize(image, null, options, true);
    }

    static MusicRecognitionResult Recognize(OcrImage image, OcrImage? farbe,
        MusicRecognitionOptions? options, bool auftakt) {
        var innen = options ?? new MusicRecognitionOptions();
        var report = new MusicRecognitionReport();
        try {
            var offen = new Dictionary<Note, (bool Nach, bool Von)>();
            var (score, staves, systems) = Run(image, farbe, innen, report, offen);
            // Der Auftakt am Anfang der Stimme — nach dem ganzen Lauf, wenn die Takte hinterlegt sind.
            if (auftakt) {
                PickupReader.Erkennen(score, report);
            }
            // Open ties are returned so that a multi-page merge can close them across pages.
            return new MusicRecognitionResult(score, report) { StaffCount = staves, SystemCount = systems, OffeneBoegen = offen };
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) {
            report.Add("OMR_BILD_UNLESBAR", "Das Seitenbild liess sich nicht auswerten.");
            return new MusicRecognitionResult(new Music.Score(), report);
        }
    }

    public static MusicRecognitionResult Recognize(ReadOnlyMemory<byte> data,
        MusicRecognitionOptions? options = null) {
        var innen = options ?? new MusicRecognitionOptions();
        if (!LooksLikePdf(data.Span)) {
            return RecognizeImageBytes(data, innen);
        }
        return RecognizeAllPdfPages(data, innen);
    }

    static bool LooksLikePdf(ReadOnlySpan<byte> data) {
        var anfang = Math.Min(data.Length, 1024);
        // "%PDF" is searched anywhere in the first 1024 bytes, not only at the start. Input of
        // fewer than 4 bytes always takes the image path.
        return anfang >= 4 && data[..anfang].IndexOf("%PDF"u8) >= 0;
    }

    static MusicRecognitionResult RecognizeAllPdfPages(ReadOnlyMemory<byte> pdf, MusicRecognitionOptions options) {
        var report = new MusicRecognitionReport();
        IReadOnlyList<byte[]> pages;
        try {
            pages = PdfRenderer.RenderThumbnails(pdf, options.PdfPageLongEdgePixels);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) {
            // A render failure and a PDF with zero pages end in the same report entry.
            pages = Array.Empty<byte[]>();
        }
        if (pages.Count == 0) {
            report.Add("OMR_PDF_UNLESBAR", "Das PDF liess sich nicht laden oder nicht rastern.");
            return new MusicRecognitionResult(new Music.Score(), report);
        }

        var results = new List<MusicRecognitionResult>();
        for (var i = 0; i < pages.Count; i++) {
            // Pickup detection runs per page only for a single page; with several pages it runs
            // once after merging.
            var result = RecognizeImageBytes(pages[i], options, auftakt: pages.Count == 1);
            results.Add(result);
            foreach (var hinweis in result.Report.Notes) {
                report.Add(hinweis.Code, hinweis.Message);
            }
        }

        // Die Seiten werden der Reihe nach gelesen; tragen alle Seiten gleich viele Stimmen, laufen die Stimmen ueber die
        // Seitengrenzen weiter. Ein PDF aus einer Seite geht unveraendert.
        var score = pages.Count == 1
            ? results[0].Score
            : SeitenZusammensetzen(results, options, report);

        // Der Auftakt wird bei mehreren Seiten erst nach dem Zusammenfuehren gelesen, wenn die Takte aller Seiten
        // hinterlegt sind.
        if (pages.Count > 1) {
            PickupReader.Erkennen(score, report);
        }
        return new MusicRecognitionResult(score, report) {
            StaffCount = results.Sum(s => s.StaffCount),
            SystemCount = results.Sum(s => s.SystemCount),
        };
    }

    /// <summary>Setzt die Seiten so aneinander, dass die Stimmen die Seitengrenzen durchlaufen. Tragen die Seiten
    /// verschieden viele Stimmen, bleibt jede Seite fuer sich.</summary>
    static Score SeitenZusammensetzen(IReadOnlyList<MusicRecognitionResult> seiten,
        MusicRecognitionOptions options, MusicRecognitionReport report) {
        // Pages without parts are dropped, so the S numbers below count only pages with parts, not
        // PDF pages.
        var mit = seiten.Where(s => s.Score.Parts.Count > 0).ToList();
        var score = new Score();
        if (mit.Count == 0) {
            return score;
        }
        var stimmen = mit[0].Score.Parts.Count;
        if (mit.Any(s => s.Score.Parts.Count != stimmen)) {
            // Verschieden viele Stimmen — welche Stimme weiterlaeuft, ist nicht gesichert; die Seiten bleiben einzeln,
            // und der Hinweis sagt es.
            report.Add("OMR_SYSTEME_UNEINHEITLICH",
                "Die Seiten tragen verschieden viele Stimmen — welche Stimme auf der naechsten Seite weiterlaeuft, ist nicht sicher. Jede Seite bleibt fuer sich.");
            for (var i = 0; i < mit.Count; i++) {
                foreach (var p in mit[i].Score.Parts) {
                    score.Parts.Add(new Part { Name = $"{p.Name} S{i + 1}", Instrument = p.Instrument, Measures = p.Measures });
                }
            }
            return score;
        }
        // Die Takte jeder Stimme; jede Seite bildet dabei ein System.
        var stimmZuZiel = new List<List<Measure>>();
        var zielIndexe = new List<List<int>>();
        foreach (var seite in mit) {
            var indexe = new List<int>();
            foreach (var part in seite.Score.Parts) {
                // Each page forms one system; its entry lists the positions of its staves in
                // stimmZuZiel.
                indexe.Add(stimmZuZiel.Count);
                stimmZuZiel.Add(part.Measures.ToList());
            }
            zielIndexe.Add(indexe);
        }
        // Die offenen Boegen aller Seiten zusammentragen, damit sie ueber die Seitengrenze gebunden werden koennen.
        var stimmenReport = new MusicRecognitionReport();
        var offen = new Dictionary<Note, (bool, bool)>();
        foreach (var seite in mit) {
            // Open ties of all pages are pooled so that ties can be closed across a page break.
            foreach (var (n, z) in seite.OffeneBoegen) { offen[n] = z; }
        }
        foreach (var ziel in SystemFinder.Stimmen(stimmZuZiel, zielIndexe, options.PartName, stimmenReport, offen)) {
            score.Parts.Add(ziel);
        }
        return score;
    }

    static MusicRecognitionResult RecognizeImageBytes(ReadOnlyMemory<byte> imageBytes, MusicRecognitionOptions options,
        bool auftakt = true) {
        OcrImage image, farbe;
        try {
            image = ToOcrImage(ImageConverter.ToRgba(imageBytes), options, out farbe);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or NotSupportedException) {
            var report = new MusicRecognitionReport();
            report.Add("OMR_BILD_UNLESBAR", "Die uebergebenen Bytes sind weder ein PDF noch eine lesbare Bilddatei.");
            return new MusicRecognitionResult(new Music.Score(), report);
        }
        return Recognize(image, farbe, options, auftakt);
    }

    /// <summary>Bereitet die RGBA-Fassung fuer den Erkennungsdienst auf. Die Graustufenfassung
    /// traegt die Erkennung, die Farbklassenfassung traegt die Farbe — beide auf demselben Blatt.</summary>
    static OcrImage ToOcrImage(AlnoTo.Imaging.RgbaImage image, MusicRecognitionOptions options,
        out OcrImage? farbe)
        => ToOcrImage(image.Width, image.Height, image.Pixels, options, out farbe);

    static OcrImage ToOcrImage(int width, int height, ReadOnlySpan<byte> rgba, MusicRecognitionOptions options,
        out OcrImage? farbe) {
        // rgba must hold at least width * height * 4 bytes.
        var pixels = new byte[width * height];
        var farben = new byte[width * height];
        var klassenSchwelle = Math.Max(1, options.ColourThreshold); // 0 oder negativ gilt als 1
        var bunt = false;
        for (var i = 0; i < pixels.Length; i++) {
            var r = rgba[i * 4];
            var g = rgba[i * 4 + 1];
            var b = rgba[i * 4 + 2];
            // The weights sum to 1000, giving a luminance of 0..255, which is inverted so ink is
            // bright. White gives 0, black 255, and pure red (255, 0, 0) gives 255 - 76 = 179.
            var graustufen = 299 * r + 587 * g + 114 * b;
            pixels[i] = (byte)(255 - graustufen / 1000);
            // Farbe nur dort, wo ueberhaupt Tinte ist — der weisse Grund traegt nichts weiter
            if (pixels[i] >= options.InkThreshold) {
                var klasse = Farbklassen.Von(r, g, b, klassenSchwelle);
                farben[i] = klasse;
                bunt |= klasse != 0;
            }
        }
        // Null when no ink pixel has a non-zero class, so downstream steps see no colour image.
        farbe = bunt ? new OcrImage(width, height, farben) : null;
        return new OcrImage(width, height, pixels);
    }

    /// <summary>Das PDF auf seine Seite gerastert, je mit der Tintenstaerke als Helligkeit; die Farbe wird je Seite daran
    /// entlanggefuehrt.</summary>
    public static MusicRecognitionResult RecognizeFromPdf(ReadOnlyMemory<byte> pdf, int pageIndex = 0, double dpi = 200,
        MusicRecognitionOptions? options = null) {
        var report = new MusicRecognitionReport();
        // Checked here so that a negative index yields a report entry instead of reaching the
        // renderer.
        if (pageIndex < 0) {
            report.Add("OMR_PDF_UNLESBAR", "Der Seitenindex ist negativ.");
            return new MusicRecognitionResult(new Music.Score(), report);
        }
        RasterCanvas page;
        try { page = PdfRenderer.RenderPageToCanvas(pdf, pageIndex, dpi); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) {
            report.Add("OMR_PDF_UNLESBAR", "Das PDF liess sich nicht rastern.");
            return new MusicRecognitionResult(new Music.Score(), report);
        }
        var innen = options ?? new MusicRecognitionOptions();
        var gray = ToOcrImage(page.Width, page.Height, page.Rgba, innen, out var farbe);
        return Recognize(gray, farbe, innen, true);
    }

    /// <summary>Die Farbklassenfassung wie das Graustufenbild drehen.</summary>
    static OcrImage? Mitdrehen(OcrImage? farbe, double grad)
        => farbe is not null && grad != 0 ? OcrImageRotation.Rotate(farbe, grad) : farbe;

    static (Score Score, int StaffCount, int SystemCount) Run(OcrImage image, OcrImage? farbe, MusicRecognitionOptions options,
        MusicRecognitionReport report, Dictionary<Note, (bool Nach, bool Von)> offen) {
        StaffDetector.Detect(image, options, out var auf, out var grad);
        // Die Farbfassung mitdrehen wie das Blatt.
        var farbeAuf = Mitdrehen(farbe, grad);
        // Die Suche am aufgerichteten Blatt arbeitet mit fester Schwelle und ohne erneutes Entzerren.
        var anLinien = options with { InkThreshold = 128, Deskew = false };
        var bereitet = Aufbereiten(auf, options, anLinien, out var zeilen, out var grau);
        if (zeilen.Count == 0 && options.AutoOrient) {
            // quer liegendes Notenbild: in jeder der drei Drehungen Suche und Aufbereitung wiederholen
            foreach (var winkel in new[] { 90, 270, 180 }) {
                // Each attempt rotates the original image, not the deskewed one.
                var gedreht = OcrImageRotation.Rotate(image, winkel);
                StaffDetector.Detect(gedreht, options, out var aufG, out var gradG);
                var bereitetG = Aufbereiten(aufG, options, anLinien, out var zeilenG, out var grauG);
                if (zeilenG.Count > 0) {
                    report.Add("OMR_BLATT_GEDREHT", "Das Blatt lag quer und wurde um " + winkel + " Grad gedreht — aufrecht war keine Notenzeile zu finden. Die Tonhoehen beziehen sich auf die gedrehte Lage.");
                    // The colour image gets the same turn and then the same deskew angle, in the
                    // grey image's order, so both stay aligned.
                    bereitet = bereitetG; grau = grauG; zeilen = zeilenG; farbeAuf = Mitdrehen(Mitdrehen(farbe, winkel), gradG); break;
                }
            }
        }
        if (zeilen.Count == 0) {
            report.Add("OMR_KEINE_NOTENZEILE", "Auf dem Bild wurde keine fuenflinige Notenzeile gefunden.");
            return (new Score(), 0, 0);
        }

        report.Add("OMR_VORZEICHEN_NICHT_ERKANNT", "Einzelne Kreuze, B und Aufloesungszeichen vor einem Kopf werden gelesen und wirken bis zum Taktende; Doppelkreuz und Doppel-B nicht. Die Tonart wirkt nur dort, wo sie gelesen wurde.");
        report.Add("OMR_VORTRAG_UEBERGANGEN", "Dynamik, Artikulation, Liedtext und Textangaben werden nicht gelesen (Halte- und Bindeboegen schon).");
        // Die Notenlinien werden geloescht; Kopf und Inhalt jeder Zeile werden auf dem Bild ohne Linien gelesen.
        var keineLinien = StaffLineRemover.Remove(bereitet, zeilen, anLinien);
        var taktenBaut = new List<List<Measure>>();
        // Die Zeilen zu Systemen gruppieren; die Taktangaben werden je System abgeglichen.
        var systeme = SystemFinder.Gruppieren(bereitet, zeilen, anLinien.InkThreshold);
        var koepfe = zeilen.Select(s => StaffHeaderReader.Read(keineLinien, s, anLinien)).ToList();
        // Runs before the content is read so that confirmed time signatures reach BuildMeasures.
        TaktangabenImSystem(koepfe, systeme, report);
        for (var i = 0; i < zeilen.Count; i++) {
            var header = koepfe[i];
            var clef = header.Clef ?? options.AssumedClef;
            if (header.Clef is null) {
                report.Add("OMR_SCHLUESSEL_ANGENOMMEN",
                    "Der Schluessel liess sich nicht sicher zuordnen und wird angenommen (" + clef.Kind + "). Jede Tonhoehe dieser Zeile haengt an dieser Annahme.");
            }
            var key = header.Key;
            var (heads, rests, barlines, taktangaben) = StaffContentReader.Read(
                keineLinien, zeilen[i], anLinien, report,
                clef, header.ContentStartX,
                farbeAuf, bereitet, grau, options.InkThreshold);
            taktenBaut.Add(BuildMeasures(heads, rests, barlines, clef, key, header.Time, taktangaben, report,
                zeilen[i].StaffSpace, offen));
        }
        var score = new Score();
        foreach (var part in SystemFinder.Stimmen(taktenBaut, systeme, options.PartName, report, offen)) {
            score.Parts.Add(part);
        }
        if (score.Parts.Any(p => p.Measures.Count > 0 && !p.Measures[0].Time.HasValue)) {
            report.Add("OMR_TAKTART_NICHT_ERKANNT", "Am Anfang einer Stimme liess sich keine Taktangabe sicher lesen; die Takte kommen dort allein aus den Taktstrichen.");
        }
        return (score, zeilen.Count, systeme.Count);
    }

    /// <summary>Gleicht die Taktangaben eines Systems ab: Ist im System genau eine Taktart sicher gelesen, wird eine
    /// unsichere Stelle, deren naechstliegende Lesung damit uebereinstimmt, bestaetigt; widerspricht sie, bleibt die
    /// Stelle ungelesen. Mehrere sichere Lesungen im System — Wechsel der Taktart — bleiben unangetastet.</summary>
    static void TaktangabenImSystem(List<ReadStaffHeader> koepfe, IReadOnlyList<List<int>> systeme,
        MusicRecognitionReport report) {
        foreach (var system in systeme) {
            var lesungen = system.Select(i => koepfe[i].Time).Where(t => t.HasValue)
                .Select(t => t!.Value).Distinct().ToList();
            // Zero readings give nothing to compare; two or more mean a change of metre and stay
            // untouched.
            if (lesungen.Count != 1) {
                continue;
            }
            foreach (var i in system) {
                var kopf = koepfe[i];
                // Only staves whose time is unread but that have a candidate reading.
                if (kopf.Time is not null || kopf.Taktangabe is null) {
                    continue;
                }
                var naechste = kopf.Taktangabe.Naechste;
                if (naechste == lesungen[0]) {
                    koepfe[i] = kopf with { Time = lesungen[0] };
                    report.Add("OMR_TAKTART_BESTAETIGT", "Eine Taktangabe liess sich fuer sich nicht sicher lesen; ihre naechstliegende Lesung stimmt mit der sicher gelesenen derselben Stelle im System ueberein und wurde dadurch bestaetigt.");
                }
                else {
                    report.Add("OMR_TAKTART_NICHT_ERKANNT", "Eine Taktangabe liess sich nicht sicher lesen, und ihre naechstliegende Lesung widerspricht der sicher gelesenen im selben System — sie bleibt ungelesen.");
                }
            }
        }
    }

    /// <summary>Binarisiert das Blatt und sucht die Notenzeilen. Findet die Suche nach dem Entfernen des Hintergrunds
    /// nicht weniger Zeilen, werden das hintergrundfreie Graubild und seine Binarisierung geliefert, sonst die einfache
    /// Binarisierung mit dem unveraenderten Graubild.</summary>
    static OcrImage Aufbereiten(OcrImage aufrecht, MusicRecognitionOptions options,
        MusicRecognitionOptions innen,
        out IReadOnlyList<DetectedStaff> staves, out OcrImage grau) {
        grau = aufrecht;
        // Grobe Schwelle vor der Suche
        var vorher = MusicPageBinarizer.Binarize(aufrecht, options.InkThreshold);
        staves = StaffDetector.Detect(vorher, innen, out _);
        if (staves.Count == 0) {
            return vorher; // ohne Notenzeile laesst sich der Hintergrund nicht schaetzen
        }

        // The median staff space, taking the upper middle for an even count: spaces 10, 11, 12, 13
        // give 12.
        var typischeHoehe = staves.Select(s => s.StaffSpace).Order().ElementAt(staves.Count / 2);
        var hintergrundfrei = MusicPageBinarizer.OhneHintergrund(aufrecht, typischeHoehe);
        var bereitet = MusicPageBinarizer.Binarize(hintergrundfrei, options.InkThreshold);
        var erledigt = StaffDetector.Detect(bereitet, innen, out _);
        // An equal count keeps the cleaned version.
        if (erledigt.Count < staves.Count) {
            return vorher; // die Bereinigung verlor Notenzeilen — die einfache Binarisierung gilt
        }
        staves = erledigt;
        grau = hintergrundfrei;
        return bereitet;
    }

    static List<Measure> BuildMeasures(IReadOnlyList<ReadNotehead> heads, IReadOnlyList<ReadRest> rests, IReadOnlyList<double> barlines,
        Clef clef, KeySignature? key, TimeSignature? time, IReadOnlyList<ReadTimeSignature> taktangaben, MusicRecognitionReport report,
        double space, Dictionary<Note, (bool Nach, bool Von)> offen) {
        // Koepfe und Pausen in der Folge von links nach rechts.
        var elemente = heads.Select(h => (CentreX: h.CentreX, Kopf: (ReadNotehead?)h, Pause: (ReadRest?)null))
            .Concat(rests.Select(r => (CentreX: r.CentreX, Kopf: (ReadNotehead?)null, Pause: (ReadRest?)r)))
            .OrderBy(e => e.CentreX)
            .ToList();
        // Die Stimmen der Koepfe; eine Pause gilt fuer jede von ihnen.
        var kopfStimmen = heads.Where(h => !h.VorzeichenUnklar).Select(h => h.Stimme).Distinct().Order().ToList();
        // Without any head, or when some head carries voice 0, rests go to voice 0 only; otherwise
        // each rest is copied into every head voice.
        IReadOnlyList<byte> stimmen = kopfStimmen.Count != 0 && !kopfStimmen.Contains(0) ? kopfStimmen : [0];
        var anlagen = new List<List<(byte Stimme, MusicElement Element)>> { new() };
        // Zwei Stimmen im selben Takt werden nach der Halsrichtung getrennt: Hals nach oben ist die obere Stimme, Hals nach
        // unten die untere; Pausen und Noten ohne Hals gehen nach ihrer Hoehe.
        var zweistimmig = ZweistimmigeTakte(heads, barlines, space);
        if (zweistimmig.Count > 0) {
            report.Add("OMR_STIMMEN_NACH_HALS", "In einer Notenzeile stehen zwei Stimmen (an derselben Stelle Haelse nach oben und nach unten); sie wurden nach der Halsrichtung getrennt, Pausen und ganze Noten nach ihrer Hoehe.");
        }
        // diatonische Stufe der Mittellinie
        var untereStufe = clef.BottomLineDiatonic + 4;
        byte Stimmung(int takt, bool? oben, double stufe) {
            if (!zweistimmig.Contains(takt)) {
                return 0;
            }
            // Outside two-voice measures the layer is always 0. A stem decides the layer; without
            // one (rests, stemless notes) the height decides, and 4 or higher goes to the upper
            // layer 1.
            return (oben ?? stufe >= 4) ? (byte)1 : (byte)2;
        }
        // Koepfe am selben Hals bilden einen Akkord: Index des ersten Kopfs je Stimme und Hals im laufenden Takt.
        var nachHals = new Dictionary<(byte Stimme, VerticalStroke Hals), int>();
        // Ganze Noten ohne Hals: Stimme, Stelle und Index im laufenden Takt — eine weitere ganze Note an derselben Stelle
        // bildet mit ihr einen Akkord.
        var nachbarn = new List<(byte Stimme, double X, int Index)>();
        var imTakt = new Dictionary<int, int>(); // diatonische Stufe -> Versetzung in Halbtoenen; wirkt bis zum Taktende
        var stimmungZweifelStufen = new HashSet<int>();
        var stimmungZweifel = false;
        var measureIndex = 0;
        foreach (var (center, kopf, pause) in elemente) {
            // Barlines must be in ascending x. A centre exactly on a barline stays in the earlier
            // measure. Each crossing opens a new measure and clears all per-measure state,
            // including read accidentals and accidental doubts.
            while (measureIndex < barlines.Count && center > barlines[measureIndex]) {
                measureIndex++;
                anlagen.Add(new());
                nachHals.Clear();
                nachbarn.Clear();
                imTakt.Clear();
                stimmungZweifelStufen.Clear();
                stimmungZweifel = false;
            }

            if (kopf is null) {
                var lage = Stimmung(measureIndex, null, pause!.Stufe);
                foreach (var stimme in stimmen) {
                    var ruhe = new MusicRest(pause.Duration);
                    // Mehrtaktpause
                    if (pause.Mehrtakt >= 2) {
                        ruhe = new MusicRest(pause.Duration) { FullMeasure = true, MultiMeasureCount = pause.Mehrtakt };
                    }
                    anlagen[^1].Add(((byte)(stimme * 4 + lage), ruhe));
                }
                continue;
            }

            // Voice and layer share one byte: voice times 4 plus layer 0, 1 or 2, so voice 1 in
            // the lower layer gives 6. The head's height is passed as its offset from the middle
            // line plus 4, so 4 means on the middle line.
            var stimmeUndLage = (byte)(kopf.Stimme * 4 + Stimmung(measureIndex, kopf.HalsOben, kopf.DiatonicIndex - untereStufe + 4));
            // A head with an unclear accidental never becomes a note; it only marks doubt for what
            // follows in this measure.
            if (kopf.VorzeichenUnklar) {
                // Ein nicht sicher gelesenes Vorzeichen: es koennte fuer alle Stufen oder fuer seine Stufe bis zum
                // Taktende gelten.
                if (kopf.AlleStufen) {
                    stimmungZweifel = true;
                } else {
                    stimmungZweifelStufen.Add(kopf.DiatonicIndex);
                }
                continue;
            }
            // Dropped only when the head has no accidental of its own, nothing was read for this
            // step earlier in the measure, and an unclear accidental could still apply to it.
            if (kopf.Accidental == Accidental.None && !imTakt.ContainsKey(kopf.DiatonicIndex)
                && (stimmungZweifel || stimmungZweifelStufen.Contains(kopf.DiatonicIndex))) {
                // Ein fehlender Ton wiegt weniger als ein womoeglich um einen Halbton falscher.
                report.Add("OMR_VORZEICHEN_UNSICHER", "Eine Note steht im selben Takt hinter einem nicht sicher gelesenen Vorzeichen, das fuer sie weitergelten koennte. Sie wurde weggelassen — sonst waere sie womoeglich um einen Halbton falsch.");
                continue;
            }
            var note = BuildNote(kopf, key, imTakt);
            int? anNote = null;
            if (kopf.Hals is not null && nachHals.TryGetValue((stimmeUndLage, kopf.Hals), out var anHals)) {
                anNote = anHals;
            }
            else if (kopf.Hals is null) {
                if (kopf.Duration.Value == DurationValue.Whole) {
                    var gleich = nachbarn.FirstOrDefault(g => g.Stimme == stimmeUndLage
                        && Math.Abs(g.X - center) <= space * 0.8);
                    // FirstOrDefault yields the all-default tuple when no whole note of this voice
                    // and layer lies within 0.8 staff spaces; this comparison treats that as no
                    // match.
                    if (gleich is not (0, 0.0, 0)) {
                        anNote = gleich.Index;
                    }
                }
            }
            // Only a note of equal duration joins the chord; otherwise the head stands as its own
            // element.
            if (anNote is int an && anlagen[^1][an].Element is Note andere && andere.Duration == note.Duration) {
                var akkord = Akkord(andere, note);
                // Akkord builds a new Note, so the open-tie entry moves from the old note to the
                // chord. A missing entry leaves alt as (false, false), and only the head's own tie
                // flags count.
                if (offen.Remove(andere, out var alt) || kopf.BogenNachRechts || kopf.BogenVonLinks) {
                    offen[akkord] = (alt.Nach || kopf.BogenNachRechts, alt.Von || kopf.BogenVonLinks);
                }

                // The chord replaces the element in place, so indexes held in nachHals and
                // nachbarn stay valid.
                anlagen[^1][an] = (stimmeUndLage, akkord);
                continue;
            }
            if (kopf.BogenNachRechts || kopf.BogenVonLinks) {
                offen[note] = (kopf.BogenNachRechts, kopf.BogenVonLinks);
            }

            anlagen[^1].Add((stimmeUndLage, note));
            if (kopf.Hals is not null) {
                nachHals[(stimmeUndLage, kopf.Hals)] = anlagen[^1].Count - 1;
            }
            else if (kopf.Duration.Value == DurationValue.Whole) {
                nachbarn.Add((stimmeUndLage, center, anlagen[^1].Count - 1));
            }
        }
        // Leere Takte am Ende fallen weg.
        while (anlagen.Count > 1 && anlagen[^1].Count == 0) {
            anlagen.RemoveAt(anlagen.Count - 1);
        }
        // Ein Takt nur aus ganzen Pausen ist eine Ganztaktpause.
        foreach (var liste in anlagen) {
            // Multi-measure rests are excluded so their count survives; dotted whole rests are
            // excluded as well.
            if (liste.Count > 0 && liste.All(p => p.Element is MusicRest r && r.Duration.Value == DurationValue.Whole
                && r.Duration.Dots == 0 && r.MultiMeasureCount < 2)) {
                for (var i = 0; i < liste.Count; i++) {
                    liste[i] = (liste[i].Stimme, new MusicRest(liste[i].Element.Duration) { FullMeasure = true });
                }
            }
        }
        var measures = new List<Measure>();
        for (var i = 0; i < anlagen.Count; i++) {
            // Sorting the voice ids fixes the voice order; an empty measure still gets one empty
            // voice.
            var kennungen = anlagen[i].Select(p => p.Stimme).Distinct().Order().ToList();
            if (kennungen.Count == 0) {
                kennungen.Add(0);
            }
            // A time signature belongs to measure i when exactly i barlines lie left of its left
            // edge; only the first measure falls back to the header's time.
            var taktangabe = taktangaben.FirstOrDefault(t => barlines.Count(b => b < t.Left) == i);
            var takt = new Measure {
                Number = i + 1,
                Clef = i == 0 ? clef : null,
                Key = i == 0 ? key : null,
                Time = taktangabe?.Time ?? (i == 0 ? time : null),
            };
            foreach (var kennung in kennungen) {
                var voice = new Voice();
                // Elemente nur dieser Stimme
                foreach (var (stimme, element) in anlagen[i]) {
                    if (stimme == kennung) {
                        voice.Elements.Add(element);
                    }
                }
                takt.Voices.Add(voice);
            }
            measures.Add(takt);
        }
        return measures;
    }

    static Note BuildNote(ReadNotehead kopf, KeySignature? key, Dictionary<int, int> imTakt) {
        // Floor keeps the step in 0..6 for negative indexes: index -3 gives octave -1 and step 4,
        // index 30 gives octave 4 and step 2.
        var staffPosition = (int)Math.Floor(kopf.DiatonicIndex / 7.0);
        var step = (Step)(kopf.DiatonicIndex - staffPosition * 7);
        int alter;
        if (kopf.Accidental != Accidental.None) {
            alter = kopf.Accidental switch { Accidental.Sharp => 1, Accidental.Flat => -1, _ => 0 };
            // Keyed by the exact diatonic index, so an accidental affects only this step in this
            // octave until the measure ends. A natural stores 0 and thereby overrides the key.
            imTakt[kopf.DiatonicIndex] = alter; // gilt bis zum Taktende
        }
        else if (!imTakt.TryGetValue(kopf.DiatonicIndex, out alter)) {
            // The key applies only when nothing was read for this index earlier in the measure.
            alter = TonartVersetzung(key, step);
        }

        return new Note(new Pitch(step, staffPosition, alter), kopf.Duration) {
            Accidental = kopf.Accidental,
            Tie = kopf.Halte,
            Slur = kopf.Binde,
        };
    }

    /// <summary>Die Takte, in denen an derselben Stelle Haelse nach oben und nach unten stehen.</summary>
    static HashSet<int> ZweistimmigeTakte(IReadOnlyList<ReadNotehead> heads, IReadOnlyList<double> barlines, double space) {
        var ergebnis = new HashSet<int>();
        var maessig = heads.Where(h => h.HalsOben.HasValue && !h.VorzeichenUnklar).ToList();
        foreach (var a in maessig) {
            foreach (var b in maessig) {
                // Pairs an up-stem head with a down-stem head of the same voice on a different
                // stem within 0.8 staff spaces. Every head is compared with every other, so the
                // cost grows with the square of the head count.
                if (a.HalsOben == true && b.HalsOben == false && a.Stimme == b.Stimme && a.Hals != b.Hals
                    && a.Hals != b.Hals && Math.Abs(a.CentreX - b.CentreX) <= space * 0.8) {
                    // der Takt, in den der Kopf faellt
                    ergebnis.Add(barlines.Count(x => a.CentreX > x));
                }
            }
        }
        return ergebnis;
    }

    /// <summary>Zwei Noten derselben Stelle und desselben Wertes sind ein Akkord — Tonhoehen aufsteigend geordnet.</summary>
    static Note Akkord(Note bisher, Note dazu) {
        var paare = new List<(Pitch Pitch, Accidental Accidental)>();
        for (var i = 0; i < bisher.Pitches.Count; i++) {
            // Per-pitch accidentals are used only when they line up with the pitches; otherwise
            // only the first pitch keeps the note's accidental.
            var v = bisher.ChordAccidentals.Count == bisher.Pitches.Count ? bisher.ChordAccidentals[i]
                : i == 0 ? bisher.Accidental : Accidental.None;
            paare.Add((bisher.Pitches[i], v));
        }
        // A pitch whose diatonic index is already in the chord is not added, even if its
        // alteration differs.
        if (paare.All(t => t.Pitch.DiatonicIndex != dazu.Pitches[0].DiatonicIndex)) {
            paare.Add((dazu.Pitches[0], dazu.Accidental));
        }
        // Sorted ascending, so the chord's main accidental is the lowest pitch's.
        paare.Sort((a, b) => a.Pitch.DiatonicIndex.CompareTo(b.Pitch.DiatonicIndex));
        return new Note {
            Duration = bisher.Duration,
            Pitches = [.. paare.Select(t => t.Pitch)],
            Accidental = paare[0].Accidental,
            ChordAccidentals = [.. paare.Select(t => t.Accidental)],
            Tie = bisher.Tie != TieMode.None ? bisher.Tie : dazu.Tie,
            Slur = bisher.Slur != SlurMode.None ? bisher.Slur : dazu.Slur,
        };
    }

    static int TonartVersetzung(KeySignature? key, Step step) {
        if (key is null || key.Value.Fifths == 0) {
            return 0;
        }
        // The count is capped at seven, the length of the order.
        var anzahl = Math.Min(key.Value.Count, Kreuzfolge.Length);
        if (key.Value.UsesSharps) {
            // Sharps are added in Kreuzfolge order, so with two sharps F and C are raised.
            return Array.IndexOf(Kreuzfolge, step) < anzahl ? 1 : 0;
        }
        // Flats use the reverse order. With three flats, E gives 6 - 5 = 1, below 3, so -1; D
        // gives 3, so 0.
        var b = Kreuzfolge.Length - 1 - Array.IndexOf(Kreuzfolge, step); // B-Folge: H E A D G C F
        return b < anzahl ? -1 : 0;
    }

    static readonly Step[] Kreuzfolge = { Step.F, Step.C, Step.G, Step.D, Step.A, Step.E, Step.B };
}

/*
 * Reads what sits on one staff (noteheads with pitch, duration, accidental, stem and arcs; rests;
 * barlines; time signatures) from a binarised image with the staff lines removed, and optionally
 * from colour, grey and with-lines images. Vertical strokes are found first. Strokes claimed by
 * accidentals drop out of the stem pool, and all strokes are erased to give a stem-free image for
 * the symbol search. Candidates then run through a queue in which oversized clumps may be split
 * into chord heads and queued again. Each surviving head is sized, tested as filled or open,
 * placed on a step and given a duration. Arcs are attached afterwards, heads with unreadable
 * accidentals are flagged, and leftover strokes are tested as barlines. Every distance is scaled
 * by the staff space, and every ink test compares pixel values against one shared threshold.
 */
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Reads the note heads, stems, beams and dots on one staff.</summary>
internal static class StaffContentReader
{
    /// <summary>Mindestfuellung einer kopfgrossen Ellipse, damit an der Stelle ein Notenkopf sitzt.</summary>
    private const double Kopfvoll = 0.84;

    /// <summary>Mindestanteil eingeschlossenen Papiers, ab dem ein Kopf als offen gilt.</summary>
    private const double OffenesLoch = 0.08;

    /// <summary>
    /// Rests come back sorted by x, and barlines come back sorted with near duplicates merged.
    /// Heads come back in queue order plus any placeholders appended at the end. A colour image
    /// enables voice separation. An image with staff lines enables the ledger-line check and gives
    /// chord splitting closed outlines. A grey image enables the extra open-head test at
    /// grauSchwelle.
    /// </summary>
    public static (
        IReadOnlyList<ReadNotehead> Heads,
        IReadOnlyList<ReadRest> Rests,
        IReadOnlyList<double> Barlines,
        IReadOnlyList<ReadTimeSignature> Taktangaben) Read(
        OcrImage withoutLines, DetectedStaff staff, MusicRecognitionOptions options,
        MusicRecognitionReport report, Clef clef, double contentStartX, OcrImage? farbe = null, OcrImage? mitLinien = null,
        OcrImage? grau = null, int grauSchwelle = 48)
    {
        // Staff space in pixels; every tolerance below is a multiple of it.
        double space = staff.StaffSpace;
        int threshold = options.InkThreshold;

        // Strokes are searched on the line-free image so that staff lines do not join with stems;
        // the result feeds accidentals, stems, barlines and dot blocking.
        var allStrokes = FindStrokes(withoutLines, staff, threshold);
        // The accidental reader claims strokes; accidentals it could not identify come back
        // separately through the out list.
        var vorzeichen = AccidentalReader.Find(withoutLines, allStrokes, staff, threshold, contentStartX, out var unklar);
        // Strokes belonging to any accidental, read or not, are removed from the stem pool so that
        // a sharp's vertical cannot become a stem.
        var zeichenStriche = vorzeichen.Concat(unklar).SelectMany(v => v.Strokes).ToHashSet();
        var strokes = allStrokes.Where(s => !zeichenStriche.Contains(s)).ToList();
        // Unreadable accidentals made of exactly two strokes still count as sure, so the
        // candidates they contain are kept away from head detection.
        var sichereVorzeichen = vorzeichen.Concat(unklar.Where(u => u.Strokes.Count == 2)).ToList();
        // Boxes as (Left, Right, Top, Bottom) of every accidental and every stroke. Dot counting
        // ignores columns inside any of them that overlaps its search band.
        var keinPunkt = vorzeichen.Concat(unklar).Select(v => (v.Left, v.Right, v.Top, v.Bottom))
            .Concat(allStrokes.Select(s => (s.Left, s.Right, s.Top, s.Bottom)))
            .ToList();

        // Taktangaben werden auf dem Bild mit Haelsen gesucht, damit ihre Ziffern noch zusammenhaengen.
        var mitHaelsen = MusicSymbolFinder.Find(withoutLines, staff, options);
        var taktangaben = new List<ReadTimeSignature>();
        foreach (var kandidat in mitHaelsen)
        {
            // A time signature hanging from the top line: its top edge lies within half a space of
            // the top line, and its height is 1.5 to 4.6 spaces.
            bool obenAngesetzt = kandidat.HeightInSpaces >= 1.5 && kandidat.HeightInSpaces <= 4.6
                && kandidat.WidthInSpaces >= 0.4 && kandidat.WidthInSpaces <= 3.2
                && Math.Abs(kandidat.Box.Y - staff.TopLineY) <= space * 0.5;
            // A time signature centred on the middle line, that is within 0.8 of step 4 (two
            // spaces above the bottom line).
            bool mittig = kandidat.HeightInSpaces >= 1.6 && kandidat.HeightInSpaces <= 3.6
                && Math.Abs(staff.StepsAboveBottomLine(kandidat.CentreY) - 4) <= 0.8;
            // Candidates left of the content start are skipped, as is any candidate starting at or
            // before the right edge of a signature already read, so one signature is not read
            // twice.
            if (kandidat.Box.X <= contentStartX || !(obenAngesetzt || mittig)
                || taktangaben.Any(t => kandidat.Box.X <= t.Right))
            {
                continue;
            }
            // The reader is started one pixel left of the candidate box.
            var taktangabe = TimeSignatureReader.LiesBei(withoutLines, staff, mitHaelsen, kandidat.Box.X - 1, threshold, false);
            if (taktangabe is not null)
            {
                taktangaben.Add(taktangabe);
            }
        }

        // Inclusive interval overlap; a single point can be tested by passing it as both ends.
        bool InTaktangabe(double links, double rechts) => taktangaben.Any(t => rechts >= t.Left && links <= t.Right);

        // Erases only the stroke pixels whose horizontal run stays within the stroke, so heads and
        // beams touching a stem keep their ink.
        var noStems = RemoveStrokes(withoutLines, allStrokes, threshold);
        // Symbols are searched without stems so that a stemmed note yields a head-sized candidate;
        // the out list holds shapes found in text bands.
        var symbols = MusicSymbolFinder.Find(noStems, staff, options, out var imTextband);
        // Built only when a colour image is given. It can split symbols by colour and supplies
        // per-candidate head and stem images.
        var farbsicht = farbe is null ? null : new FarbSicht(farbe, noStems, withoutLines, threshold);
        if (farbsicht is not null)
        {
            symbols = farbsicht.Trenne(symbols, staff);
            // Coloured stems are added only to the pool used for stem attachment; barline and
            // crossing tests keep using allStrokes.
            strokes.AddRange(farbsicht.Haelse);
        }

        var mehrtakt = MultiRestReader.Finde(withoutLines, symbols, allStrokes, staff, threshold);

        // Horizontal overlap of a box with any multi-bar rest span, right edges inclusive.
        bool InMehrtaktpause(OcrBox b) => mehrtakt.Any(m => b.X + b.Width - 1 >= m.Left && b.X <= m.Right);

        // Boegen werden vor der Kopfsuche abgetragen, damit sie weder als Kopf noch als Punkt gelesen werden.
        var boegen = ArcReader.Finde(noStems, symbols, staff, threshold);
        var bogenTeile = boegen.SelectMany(b => b.Teile).ToHashSet();
        // Arc pixels are erased from the line-free image only where the stem-free image also has
        // ink, so stems crossing an arc survive for beam counting.
        var ohneBoegen = OhneTeile(withoutLines, noStems, bogenTeile, threshold);

        var zusammengefuegt = new HashSet<MusicSymbolCandidate>();
        // Rejoins open heads that line removal cut in two. The merged candidates are recorded by
        // reference, so the set test later only matches these exact objects.
        symbols = GeteilteKoepfe(symbols, staff, noStems, threshold, zusammengefuegt);

        int farbeAusgesondert = 0;
        // Rests are read on the image that still has stems; candidates inside a sure accidental
        // are skipped.
        var rests = LiesPausen(withoutLines, staff, options, contentStartX, sichereVorzeichen, keinPunkt);
        // Single rests inside a time signature or under a multi-bar rest are dropped, since those
        // shapes belong to the larger symbol.
        rests.RemoveAll(r => InTaktangabe(r.CentreX, r.CentreX) || mehrtakt.Any(m => r.CentreX >= m.Left && r.CentreX <= m.Right));
        foreach (var pause in mehrtakt)
        {
            if (pause.Takte is int takte)
            {
                // A readable multi-bar rest becomes one whole rest at step 4 carrying its bar
                // count.
                rests.Add(new ReadRest(pause.CentreX, new NoteDuration(DurationValue.Whole, 0), 4, takte));
                report.Add("OMR_MEHRTAKTPAUSE", "Eine mehrtaktige Pause (Balken mit Serifen, Zahl darueber) wurde gelesen; die Taktnummern danach springen um die vertretenen Takte.");
            }
            else
            {
                // With an unreadable count, nothing is added, only the report.
                report.Add("OMR_MEHRTAKTPAUSE_ZAHL_UNLESBAR", "Eine mehrtaktige Pause wurde erkannt, ihre Zahl liess sich aber nicht sicher lesen. Sie wurde weggelassen — mit einer falschen Zahl waere jede folgende Taktnummer verschoben.");
            }
        }
        // Multi-bar rests were appended after the single ones, so the list is re-sorted by x.
        rests.Sort((a, b) => a.CentreX.CompareTo(b.CentreX));

        if (imTextband.Count > 0)
        {
            report.Add("OMR_TEXTBAND_AUSGESONDERT",
                $"{imTextband.Count} Gebilde in Textbaendern ausserhalb der Notenzeile wurden vor der " +
                "Zeichensuche ausgesondert — Liedtext, Akkordsymbole oder Fingersatz. Sie haben die Groesse von Notenkoepfen; ungefiltert rechnet die Zeichensuche mit Rauschen.");
        }

        // heads and boxes are filled together and share indices; BoegenZuordnen and
        // OhneUnklareVorzeichen rely on this pairing.
        var heads = new List<ReadNotehead>();
        var boxes = new List<OcrBox>();
        // Boxes of symbol-sized shapes, used later to reject strokes that are stems of heads
        // rather than barlines.
        var zeichenBereiche = new List<OcrBox>();
        var ungedeutet = new List<MusicSymbolCandidate>();
        // A queue, so heads split from a chord clump can be appended and handled like any other
        // candidate.
        var queue = new Queue<MusicSymbolCandidate>(symbols);
        // Maps each chord head to the box of the clump it came from; that box sets how far a stem
        // must reach.
        var geteiltVon = new Dictionary<MusicSymbolCandidate, OcrBox>();

        while (queue.Count > 0)
        {
            var candidate = queue.Dequeue();
            if (bogenTeile.Contains(candidate))
            {
                continue;
            }
            // Marks a chord head; such heads skip stub trimming and cannot be split again.
            bool geteilt = geteiltVon.TryGetValue(candidate, out var eigeneBox);

            // The candidate is dropped when its right edge lies at or before the content start, or
            // when it overlaps a time signature.
            if (candidate.Box.X + candidate.Box.Width - 1 <= contentStartX
                || InTaktangabe(candidate.Box.X, candidate.Box.X + candidate.Box.Width - 1))
            {
                continue;
            }

            // Only candidates that overlap the multi-bar rest both in x and within the staff's
            // vertical span are skipped; the number above it is outside the span.
            if (InMehrtaktpause(candidate.Box)
                && candidate.Box.Y < staff.BottomLineY
                && candidate.Box.Y + candidate.Box.Height > staff.TopLineY)
            {
                continue;
            }

            // A candidate enclosed by a sure accidental is part of that accidental. If the
            // accidental is unreadable and the piece is at least 0.4 × 0.4 spaces, it still blocks
            // barlines.
            var vorzeichenAmKopf = sichereVorzeichen.FirstOrDefault(v => v.Contains(candidate.Box));
            if (vorzeichenAmKopf is not null)
            {
                if (vorzeichenAmKopf.Kind == Accidental.None
                    && candidate.WidthInSpaces >= 0.4 && candidate.HeightInSpaces >= 0.4)
                {
                    zeichenBereiche.Add(candidate.Box);
                }
                continue;
            }

            // Anything within 0.8 spaces of a rest's centre is taken as part of the rest.
            if (rests.Any(r => Math.Abs(r.CentreX - candidate.CentreX) <= space * 0.8))
            {
                zeichenBereiche.Add(candidate.Box);
                continue;
            }

            // Every candidate of at least 0.4 × 0.4 spaces is recorded, heads included, so a stem
            // beside a head is later rejected as a barline.
            if (candidate.WidthInSpaces >= 0.4 && candidate.HeightInSpaces >= 0.4)
            {
                zeichenBereiche.Add(candidate.Box);
            }

            // Voice 0 without a colour image; otherwise the colour class of the candidate.
            byte stimme = farbsicht is null ? (byte)0 : farbsicht.KlasseVon(candidate);
            var kopfbild = farbsicht?.OhneHals(candidate) ?? noStems;
            var halsbild = farbsicht?.MitHals(candidate) ?? withoutLines;
            // Coloured symbols are counted and skipped one by one, so staff lines are unaffected.
            if (options.IgnoreColouredInk && stimme != 0)
            {
                farbeAusgesondert++;
                continue;
            }

            // Composite heads are either merged halves or chord parts; the set is tested before
            // OhneStummel can replace the candidate object.
            bool zusammengesetzt = zusammengefuegt.Contains(candidate) | geteilt;
            // Chord heads are cut from the clump geometry and already exclude stems, so stub
            // trimming is applied only to ordinary candidates.
            candidate = geteilt ? candidate : OhneStummel(candidate, kopfbild, threshold);

            // Head size window: 0.6 to 2.4 spaces wide and 0.55 to 1.7 spaces high, checked after
            // stub trimming.
            if (candidate.WidthInSpaces < 0.6 || candidate.WidthInSpaces > 2.4
                || candidate.HeightInSpaces < 0.55 || candidate.HeightInSpaces > 1.7)
            {
                // Chord heads are never split again, which stops a head from being queued
                // repeatedly.
                var akkord = geteilt
                    ? new List<MusicSymbolCandidate>()
                    : Akkordkoepfe(halsbild, mitLinien ?? halsbild, candidate, staff, threshold, allStrokes);
                // A split counts only with two or more heads; otherwise the clump is reported as
                // unknown.
                if (akkord.Count >= 2)
                {
                    foreach (var k in akkord)
                    {
                        geteiltVon[k] = candidate.Box;
                        queue.Enqueue(k);
                    }
                }
                else
                {
                    ReportUnknown(candidate, report);
                    ungedeutet.Add(candidate);
                }
                continue;
            }

            // The stem must reach a space beyond the reach box. For a chord head that box is the
            // whole clump, so the chord's shared stem is found for every head.
            var stem = AttachedStroke(strokes, candidate.Box, space, geteilt ? eigeneBox : candidate.Box);
            // Merged halves skip the shape test because two halves do not look like a head on
            // their own. A stroke crossing the middle 60% of the box and extending beyond both
            // edges rejects the candidate.
            if ((!zusammengesetzt && !MusicSymbolFinder.LooksLikeNotehead(kopfbild, candidate.Box, threshold))
                || allStrokes.Any(s => DurchquertInnen(s, candidate.Box, space)))
            {
                ReportUnknown(candidate, report);
                ungedeutet.Add(candidate);
                continue;
            }

            // The hole is measured only when the rounded step is even from 0 to 8, a head centred
            // on one of the five staff lines; elsewhere loch stays 0.
            double step = Math.Round(staff.StepsAboveBottomLine(candidate.CentreY));
            double loch = step >= 0 && step <= 8 && Math.Abs(step % 2) < 0.5
                ? LochFlaeche(halsbild, candidate.Box, threshold)
                : 0;
            double kernTinte = CoreInk(kopfbild, candidate.Box, threshold);
            bool filled;
            // Order of tests: merged halves are open; then a hole ratio of at least 0.08, then the
            // grey ring test, then core ink of 0.75 or more means filled, and 0.35 or less means
            // open.
            if (zusammengesetzt && !geteilt)
            {
                filled = false;
            }
            else if (loch >= OffenesLoch)
            {
                filled = false;
            }
            else if (grau is not null && LochImGrau(grau, candidate.Box, grauSchwelle))
            {
                filled = false;
            }
            else if (kernTinte >= 0.75)
            {
                filled = true;
            }
            else if (kernTinte <= 0.35)
            {
                filled = false;
            }
            else
            {
                // Core ink strictly between 0.35 and 0.75 drops the head rather than guessing its
                // fill.
                report.Add("OMR_NOTENKOPF_UNSICHER", "Ein Notenkopf ist weder deutlich gefuellt noch deutlich offen — er wurde weggelassen.");
                continue;
            }

            double stufe = staff.StepsAboveBottomLine(candidate.CentreY);
            double gerundet = Math.Round(stufe);
            // Example: a centre at 3.4 steps rounds to 3 and deviates 0.4, more than 0.35, so the
            // head is dropped as being neither on a line nor in a space.
            if (Math.Abs(stufe - gerundet) > 0.35)
            {
                report.Add("OMR_TONSTUFE_UNSICHER", "Ein Notenkopf sitzt weder auf einer Linie noch in einem Zwischenraum — er wurde weggelassen.");
            }
            else if (mitLinien is not null && !HilfslinienDa(mitLinien, staff, candidate.Box, gerundet, threshold))
            {
                report.Add("OMR_HILFSLINIE_FEHLT", "Ein Gebilde von Kopfgroesse steht weit ausserhalb der Notenzeile ohne die Hilfslinien, auf denen ein Kopf dort saesse — ein Akkordsymbol oder ein Buchstabe. Es wurde weggelassen.");
            }
            else
            {
                // Dots and beams are read on the arc-free image so an arc end is not counted as a
                // dot or beam.
                var dur = ReadDuration(ohneBoegen, staff, candidate, stem, filled, threshold, keinPunkt);
                // The stem counts as up when its top lies more than half a space above the head
                // box, as down when its bottom lies more than half a space below, and otherwise as
                // undecided.
                bool? halsNachOben = stem is null
                    ? null
                    : stem.Top < candidate.Box.Y - space * 0.5
                        ? true
                        : stem.Bottom > candidate.Box.Y + candidate.Box.Height - 1 + space * 0.5 ? false : null;
                // Diatonic index = clef bottom-line index + rounded step; e.g. a head two steps
                // above the bottom line gets the clef's value plus 2. The accidental is taken only
                // from read accidentals.
                heads.Add(new ReadNotehead(
                    candidate.CentreX,
                    clef.BottomLineDiatonic + (int)gerundet,
                    dur,
                    filled,
                    VorzeichenVor(candidate.Box, gerundet, vorzeichen, space),
                    false,
                    false,
                    stimme,
                    stem,
                    halsNachOben,
                    TieMode.None,
                    SlurMode.None,
                    false,
                    false));
                boxes.Add(candidate.Box);
            }
        }

        if (farbeAusgesondert > 0)
        {
            report.Add("OMR_FARBE_AUSGESONDERT",
                $"{farbeAusgesondert} farbige Zeichen wurden nach der Linienerkennung ausgesondert " +
                "(MusicRecognitionOptions.IgnoreColouredInk). Die Notenlinien sind davon nicht beruehrt — ausgesondert wird am Zeichen, nicht am Bildpunkt.");
        }

        if (heads.Any(h => h.Stimme != 0))
        {
            report.Add("OMR_FARBE_ALS_STIMME", "Farbig gedruckte Koepfe wurden nach ihrer Farbe in eigene Stimmen getrennt.");
        }

        // Needs heads and boxes still paired by index, so it runs before placeholder heads are
        // appended.
        BoegenZuordnen(boegen, heads, boxes, staff, contentStartX, report);
        // Flags heads standing behind an unreadable accidental and appends placeholder heads; the
        // returned list may be longer than boxes.
        heads = OhneUnklareVorzeichen(heads, boxes, unklar, ungedeutet, noStems, threshold, staff, report);

        var barlines = new List<double>();
        foreach (var stroke in allStrokes)
        {
            // Strokes at or left of the content start, and strokes inside a time signature, are
            // never barlines.
            if (stroke.Right <= contentStartX || InTaktangabe(stroke.Left, stroke.Right))
            {
                continue;
            }
            // A stroke touching a symbol area is rejected only if a head also sits beside one of
            // its ends; a barline passing a symbol keeps its chance.
            if (zeichenBereiche.Any(b => Overlaps(stroke, b, space)) && KopfAmEnde(stroke, withoutLines, threshold, space))
            {
                continue;
            }
            // Strokes within 0.8 spaces of a rest are taken as part of the rest.
            if (!rests.Any(r => Math.Abs(r.CentreX - stroke.CentreX) <= space * 0.8)
                && IstTaktstrich(stroke, staff))
            {
                barlines.Add(stroke.CentreX);
            }
        }

        barlines.Sort();
        // Sorted positions are merged so that a thick or doubled barline yields one position per
        // space.
        return (heads, rests, Zusammengefasst(barlines, space), taktangaben);
    }

    /// <summary>
    /// Zerlegt einen Klumpen aus mehreren sich beruehrenden Koepfen (Akkord) in einzelne Koepfe, uebereinander
    /// oder in zwei Spalten nebeneinander. Liefert eine leere Liste, wenn die Koepfe den Klumpen nicht erklaeren.
    /// </summary>
    private static List<MusicSymbolCandidate> Akkordkoepfe(OcrImage bild, OcrImage mitLinien, MusicSymbolCandidate klumpen, DetectedStaff staff, int threshold, IReadOnlyList<VerticalStroke> striche)
    {
        double space = staff.StaffSpace;
        // A clump must be 0.8 to 2.8 spaces wide and 1.4 to 7 spaces high to be split; smaller
        // shapes are not chords.
        if (klumpen.WidthInSpaces < 0.8 || klumpen.WidthInSpaces > 2.8
            || klumpen.HeightInSpaces < 1.4 || klumpen.HeightInSpaces > 7)
        {
            return [];
        }

        // The box grows over touching ink, since the stem-free candidate may miss head pieces; the
        // grown box must pass the same limits.
        var box = GanzerKlumpen(bild, klumpen.Box, striche, space, threshold);
        if (box.Width / space > 2.8 || box.Height / space > 7)
        {
            return [];
        }

        // voll marks every pixel not reachable from the box border through paper in the with-lines
        // image (4-connected), so ink and enclosed paper both count as filled.
        int w = box.Width;
        int h = box.Height;
        var voll = new bool[w * h];
        var aussen = new bool[w * h];
        var stapel = new Stack<(int X, int Y)>();
        for (int x = 0; x < w; x++)
        {
            stapel.Push((x, 0));
            stapel.Push((x, h - 1));
        }
        for (int y = 0; y < h; y++)
        {
            stapel.Push((0, y));
            stapel.Push((w - 1, y));
        }
        while (stapel.Count > 0)
        {
            var (px, py) = stapel.Pop();
            if (px >= 0 && py >= 0 && px < w && py < h && !aussen[py * w + px]
                && mitLinien.At(box.X + px, box.Y + py) < threshold)
            {
                aussen[py * w + px] = true;
                stapel.Push((px + 1, py));
                stapel.Push((px - 1, py));
                stapel.Push((px, py + 1));
                stapel.Push((px, py - 1));
            }
        }
        for (int i = 0; i < voll.Length; i++)
        {
            voll[i] = !aussen[i];
        }

        // The median width of ink rows in the stem-free image estimates the width of one head.
        var zeilenbreiten = new List<int>();
        for (int y = 0; y < h; y++)
        {
            int links = -1;
            int rechts = -1;
            for (int x = 0; x < w; x++)
            {
                if (bild.At(box.X + x, box.Y + y) >= threshold)
                {
                    links = links < 0 ? x : links;
                    rechts = x;
                }
            }
            if (links >= 0)
            {
                zeilenbreiten.Add(rechts - links + 1);
            }
        }
        if (zeilenbreiten.Count == 0)
        {
            return [];
        }
        zeilenbreiten.Sort();
        double mittlereBreite = zeilenbreiten[zeilenbreiten.Count / 2];
        // Two columns when the clump exceeds 1.4 median widths. E.g. width 30, median 14, space
        // 12: 30 > 19.6, so kopfBreite = max(14, (30 + 1.2) / 2) = 15.6, with column centres at X
        // + 7.8 and X + 22.2.
        bool nebeneinander = box.Width > mittlereBreite * 1.4;
        double kopfBreite = nebeneinander ? Math.Max(mittlereBreite, (box.Width + space * 0.1) / 2) : box.Width;
        double[] spalten = nebeneinander
            ? [box.X + kopfBreite / 2, box.X + box.Width - kopfBreite / 2]
            : [box.X + (box.Width - 1) / 2d];
        // Test ellipse radii: 45% of the head width across and 0.42 spaces down.
        double rx = kopfBreite * 0.45;
        double ry = space * 0.42;

        // Counts filled pixels in one row over the head width around a column centre; rows outside
        // the box count 0.
        int VolleZeile(double mitteX, double zeileY)
        {
            int zeile = (int)Math.Round(zeileY) - box.Y;
            if (zeile < 0 || zeile >= h)
            {
                return 0;
            }
            int von = Math.Max(0, (int)Math.Round(mitteX - kopfBreite / 2) - box.X);
            int bis = Math.Min(w - 1, (int)Math.Round(mitteX + kopfBreite / 2) - box.X);
            int anzahl = 0;
            for (int spalte = von; spalte <= bis; spalte++)
            {
                anzahl += voll[zeile * w + spalte] ? 1 : 0;
            }
            return anzahl;
        }

        // Always measures in the first column, which is the only one in the stacked case where it
        // is used.
        double FuellungAuf(int tonstufe) =>
            Fuellung(voll, w, h, spalten[0] - box.X, staff.BottomLineY - tonstufe * space / 2 - box.Y, rx, ry);

        var stellen = new List<(int Spalte, int Stufe, double Y, double Wert)>();
        // Candidate steps run from 0.4 spaces inside the bottom edge up to 0.4 spaces inside the
        // top edge.
        int obersteStufe = (int)Math.Floor(staff.StepsAboveBottomLine(box.Y + space * 0.4));
        for (int stufe = (int)Math.Ceiling(staff.StepsAboveBottomLine(box.Y + box.Height - 1 - space * 0.4)); stufe <= obersteStufe; stufe++)
        {
            double stufeY = staff.BottomLineY - stufe * space / 2;
            for (int s = 0; s < spalten.Length; s++)
            {
                double fuellung = Fuellung(voll, w, h, spalten[s] - box.X, stufeY - box.Y, rx, ry);
                // A head is widest at its centre, so the centre row should exceed the mean of the
                // rows half a space above and below; the stacked case requires this, the
                // two-column case does not.
                double mitteBreiter = VolleZeile(spalten[s], stufeY)
                    - (VolleZeile(spalten[s], stufeY - space * 0.5) + VolleZeile(spalten[s], stufeY + space * 0.5)) / 2d;
                if (fuellung >= Kopfvoll && (nebeneinander || mitteBreiter >= kopfBreite * OffenesLoch))
                {
                    // Wert ranks positions in the two-column case by fill plus relative width
                    // excess.
                    stellen.Add((s, stufe, stufeY, fuellung + mitteBreiter / kopfBreite));
                }
            }
        }

        var koepfe = new List<(int Spalte, int Stufe, double Y)>();
        if (!nebeneinander)
        {
            // Stacked case: the outermost heads sit half a space inside the top and bottom edges.
            // Each must lie within 0.35 of a whole step, and they must be at least 2 steps apart.
            double oben = staff.StepsAboveBottomLine(box.Y + space * 0.5);
            double unten = staff.StepsAboveBottomLine(box.Y + box.Height - 1 - space * 0.5);
            int obenStufe = (int)Math.Round(oben);
            int untenStufe = (int)Math.Round(unten);
            if (Math.Abs(oben - obenStufe) > 0.35 || Math.Abs(unten - untenStufe) > 0.35 || obenStufe - untenStufe < 2)
            {
                return [];
            }
            if (FuellungAuf(obenStufe) < Kopfvoll || FuellungAuf(untenStufe) < Kopfvoll)
            {
                return [];
            }
            // Walks down from the top head by 2 steps, or by 3 if that position fails. E.g. top 6,
            // bottom 2: 6 → 4 → 2 gives three heads. If neither step fills, int.MinValue ends the
            // split.
            int aktuell = obenStufe;
            koepfe.Add((0, aktuell, staff.BottomLineY - aktuell * space / 2));
            while (aktuell > untenStufe)
            {
                int naechste = FuellungAuf(aktuell - 2) >= Kopfvoll
                    ? aktuell - 2
                    : FuellungAuf(aktuell - 3) >= Kopfvoll ? aktuell - 3 : int.MinValue;
                if (naechste < untenStufe)
                {
                    return [];
                }
                aktuell = naechste;
                koepfe.Add((0, aktuell, staff.BottomLineY - aktuell * space / 2));
            }
        }
        else
        {
            // Greedy by best Wert. Heads in the same column must be at least 2 steps apart, heads
            // in different columns at least 1 step.
            foreach (var stelle in stellen.OrderByDescending(t => t.Wert))
            {
                if (koepfe.All(g => g.Spalte == stelle.Spalte
                    ? Math.Abs(g.Stufe - stelle.Stufe) >= 2
                    : Math.Abs(g.Stufe - stelle.Stufe) >= 1))
                {
                    koepfe.Add((stelle.Spalte, stelle.Stufe, stelle.Y));
                }
            }
        }

        if (koepfe.Count < 2)
        {
            return [];
        }

        // Ink within an ellipse 0.62 of the head width and 0.62 spaces around any head counts as
        // explained. Unexplained ink within a stroke's columns (±1) is ignored, and at least 88%
        // of the counted ink must be explained.
        int erklaert = 0;
        int gesamt = 0;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (bild.At(box.X + x, box.Y + y) < threshold)
                {
                    continue;
                }
                bool imKopf = false;
                foreach (var kopf in koepfe)
                {
                    double dx = (box.X + x - spalten[kopf.Spalte]) / (kopfBreite * 0.62);
                    double dy = (box.Y + y - kopf.Y) / (space * 0.62);
                    if (dx * dx + dy * dy <= 1)
                    {
                        imKopf = true;
                        break;
                    }
                }
                if (imKopf)
                {
                    erklaert++;
                    gesamt++;
                }
                else if (!striche.Any(st => box.X + x >= st.Left - 1 && box.X + x <= st.Right + 1))
                {
                    gesamt++;
                }
            }
        }
        if (gesamt == 0 || erklaert < gesamt * 0.88)
        {
            return [];
        }

        var ergebnis = new List<MusicSymbolCandidate>();
        foreach (var kopf in koepfe)
        {
            // Each head box is one head width by about one space, clipped to the clump box.
            int links = Math.Max(box.X, (int)Math.Round(spalten[kopf.Spalte] - kopfBreite / 2));
            int rechts = Math.Min(box.X + box.Width - 1, (int)Math.Round(spalten[kopf.Spalte] + kopfBreite / 2) - 1);
            int oben = Math.Max(box.Y, (int)Math.Round(kopf.Y - space * 0.5));
            int unten = Math.Min(box.Y + box.Height - 1, (int)Math.Round(kopf.Y + space * 0.5));
            var kopfBox = new OcrBox(links, oben, rechts - links + 1, unten - oben + 1);
            ergebnis.Add(new MusicSymbolCandidate(kopfBox, kopfBox.Width / space, kopfBox.Height / space, MusicSymbolFinder.InkRatio(bild, kopfBox, threshold)));
        }
        return ergebnis;
    }

    /// <summary>Wächst die Box ueber alle anhaengende Tinte, ohne ueber die Haelse in der Naehe zu laufen.</summary>
    private static OcrBox GanzerKlumpen(OcrImage bild, OcrBox box, IReadOnlyList<VerticalStroke> striche, double space, int threshold)
    {
        // Stems are strokes within two pixels horizontally that reach more than a space above or
        // below the box; their columns are walls for the growth.
        var haelse = striche.Where(st => st.Right >= box.X - 2 && st.Left <= box.X + box.Width + 1
            && (st.Top < box.Y - space || st.Bottom > box.Y + box.Height - 1 + space)).ToList();
        // Growth is limited to two spaces beyond the box on every side and to the image.
        int rand = (int)Math.Round(space * 2);
        int x0 = Math.Max(0, box.X - rand);
        int x1 = Math.Min(bild.Width - 1, box.X + box.Width - 1 + rand);
        int y0 = Math.Max(0, box.Y - rand);
        int y1 = Math.Min(bild.Height - 1, box.Y + box.Height - 1 + rand);
        int breite = x1 - x0 + 1;
        var gesehen = new bool[breite * (y1 - y0 + 1)];
        var stapel = new Stack<(int X, int Y)>();
        // Every box pixel is seeded, and the fill spreads 8-connected over ink; seeds on paper or
        // inside stem columns are discarded.
        for (int y = box.Y; y < box.Y + box.Height; y++)
        {
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                stapel.Push((x, y));
            }
        }
        int links = int.MaxValue;
        int rechts = int.MinValue;
        int oben = int.MaxValue;
        int unten = int.MinValue;
        while (stapel.Count > 0)
        {
            var (px, py) = stapel.Pop();
            if (px < x0 || px > x1 || py < y0 || py > y1
                || gesehen[(py - y0) * breite + (px - x0)]
                || bild.At(px, py) < threshold
                || haelse.Any(hals => px >= hals.Left && px <= hals.Right))
            {
                continue;
            }
            gesehen[(py - y0) * breite + (px - x0)] = true;
            links = Math.Min(links, px);
            rechts = Math.Max(rechts, px);
            oben = Math.Min(oben, py);
            unten = Math.Max(unten, py);
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx != 0 || dy != 0)
                    {
                        stapel.Push((px + dx, py + dy));
                    }
                }
            }
        }
        // Without any ink reached, the original box is returned.
        return rechts >= links ? new OcrBox(links, oben, rechts - links + 1, unten - oben + 1) : box;
    }

    /// <summary>
    /// Fraction of lattice points inside the ellipse at (cx, cy) that are filled in the mask;
    /// points outside the mask count toward the total as unfilled, and an empty ellipse yields 0.
    /// </summary>
    private static double Fuellung(bool[] voll, int w, int h, double cx, double cy, double rx, double ry)
    {
        int gefuellt = 0;
        int gesamt = 0;
        for (int y = (int)Math.Floor(cy - ry); y <= (int)Math.Ceiling(cy + ry); y++)
        {
            for (int x = (int)Math.Floor(cx - rx); x <= (int)Math.Ceiling(cx + rx); x++)
            {
                double dx = (x - cx) / rx;
                double dy = (y - cy) / ry;
                if (dx * dx + dy * dy > 1)
                {
                    continue;
                }
                gesamt++;
                if (x >= 0 && y >= 0 && x < w && y < h && voll[y * w + x])
                {
                    gefuellt++;
                }
            }
        }
        return gesamt == 0 ? 0 : (double)gefuellt / gesamt;
    }

    /// <summary>Prueft, ob ein Kopf ausserhalb der Notenzeile die Hilfslinien hat, auf denen er dort saesse.</summary>
    private static bool HilfslinienDa(OcrImage mitLinien, DetectedStaff staff, OcrBox kopf, double stufe, int threshold)
    {
        int ganz = (int)stufe;
        var linien = new List<int>();
        for (int l = 10; l <= ganz; l += 2)
        {
            linien.Add(l);
        }
        for (int l = -2; l >= ganz; l -= 2)
        {
            linien.Add(l);
        }
        double space = staff.StaffSpace;
        // Each ledger line must stick out at least this many pixels (0.12 spaces, at least 1) on
        // both sides of the head.
        int laenge = Math.Max(1, (int)Math.Round(space * 0.12));
        foreach (int linie in linien)
        {
            double y = staff.BottomLineY - linie * space / 2;
            if (!Ragt(mitLinien, kopf.X - 1, -1, y, laenge, space, threshold)
                || !Ragt(mitLinien, kopf.X + kopf.Width, 1, y, laenge, space, threshold))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks outward from x in the given direction; every column must have ink within ±0.15 spaces
    /// of y, and a single gap fails.
    /// </summary>
    private static bool Ragt(OcrImage bild, int x, int richtung, double y, int laenge, double space, int threshold)
    {
        int halbeDicke = Math.Max(1, (int)Math.Round(space * 0.15));
        for (int i = 0; i < laenge; i++)
        {
            int px = x + i * richtung;
            bool tinte = false;
            for (int py = (int)Math.Round(y) - halbeDicke; py <= (int)Math.Round(y) + halbeDicke && !tinte; py++)
            {
                tinte = px >= 0 && py >= 0 && px < bild.Width && py < bild.Height && bild.At(px, py) >= threshold;
            }
            if (!tinte)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Schneidet duenne Hals-Stummel oben und unten vom Kopf ab.</summary>
    private static MusicSymbolCandidate OhneStummel(MusicSymbolCandidate kandidat, OcrImage bild, int threshold)
    {
        // Pixels per space are recovered from the candidate's own width and width in spaces; the
        // 1e-9 floor guards against division by zero.
        double pixelJeSpace = kandidat.Box.Width / Math.Max(1e-9, kandidat.WidthInSpaces);
        // Rows no wider than 0.35 spaces count as stub. E.g. with 12 px per space: stummelBreite
        // 5, and minStummel max(3, 3) = 3.
        int stummelBreite = (int)Math.Ceiling(pixelJeSpace * 0.35);
        int minStummel = Math.Max(3, (int)Math.Ceiling(pixelJeSpace * 0.25));
        var box = kandidat.Box;

        // Width of the ink in one row between its first and last ink pixel; an empty row gives 0
        // and is trimmed like a stub.
        int Breite(int zeile)
        {
            int links = -1;
            int rechts = -1;
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                if (bild.At(x, zeile) >= threshold)
                {
                    links = links < 0 ? x : links;
                    rechts = x;
                }
            }
            return links >= 0 ? rechts - links + 1 : 0;
        }

        int oben = box.Y;
        while (oben < box.Y + box.Height && Breite(oben) <= stummelBreite)
        {
            oben++;
        }
        int unten = box.Y + box.Height - 1;
        while (unten > oben && Breite(unten) <= stummelBreite)
        {
            unten--;
        }
        // Trimming shorter than minStummel is undone, so small irregularities of a head's outline
        // are kept.
        if (oben - box.Y < minStummel)
        {
            oben = box.Y;
        }
        if (box.Y + box.Height - 1 - unten < minStummel)
        {
            unten = box.Y + box.Height - 1;
        }
        if (oben == box.Y && unten == box.Y + box.Height - 1)
        {
            return kandidat;
        }

        // The horizontal extent is recomputed over the kept rows; with no ink left the candidate
        // is returned unchanged.
        int minX = int.MaxValue;
        int maxX = -1;
        for (int y = oben; y <= unten; y++)
        {
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                if (bild.At(x, y) >= threshold)
                {
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                }
            }
        }
        if (maxX < 0)
        {
            return kandidat;
        }
        var rest = new OcrBox(minX, oben, maxX - minX + 1, unten - oben + 1);
        return new MusicSymbolCandidate(rest, rest.Width / pixelJeSpace, rest.Height / pixelJeSpace, MusicSymbolFinder.InkRatio(bild, rest, threshold));
    }

    /// <summary>
    /// Copies the ink and clears each pixel inside a part's box that has ink in teilBild; with no
    /// parts the input image itself is returned.
    /// </summary>
    private static OcrImage OhneTeile(OcrImage bild, OcrImage teilBild, IReadOnlyCollection<MusicSymbolCandidate> teile, int threshold)
    {
        if (teile.Count == 0)
        {
            return bild;
        }
        var ink = (byte[])bild.Ink.Clone();
        foreach (var teil in teile)
        {
            for (int y = teil.Box.Y; y < teil.Box.Y + teil.Box.Height; y++)
            {
                for (int x = teil.Box.X; x < teil.Box.X + teil.Box.Width; x++)
                {
                    if (teilBild.At(x, y) >= threshold)
                    {
                        ink[y * bild.Width + x] = 0;
                    }
                }
            }
        }
        return new OcrImage(bild.Width, bild.Height, ink);
    }

    /// <summary>Traegt jeden Bogen als Haltebogen, Bindebogen oder Bogen ueber den Zeilenrand an seinen Koepfen ein.</summary>
    private static void BoegenZuordnen(IReadOnlyList<ReadArc> boegen, List<ReadNotehead> heads, IReadOnlyList<OcrBox> boxes, DetectedStaff staff, double contentStartX, MusicRecognitionReport report)
    {
        double space = staff.StaffSpace;

        // For the left arc end, dx runs from the head's right edge to the arc; for the right end,
        // from the arc to the head's left edge. An end may also be matched through a head's stem.
        int? NaechsterKopf(double x, double y, bool linksVomBogen)
        {
            int? bester = null;
            double besterAbstand = double.MaxValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                var kopf = boxes[i];
                double dx = linksVomBogen ? x - (kopf.X + kopf.Width - 1) : kopf.X - x;
                double dy = y < kopf.Y ? kopf.Y - y : y > kopf.Y + kopf.Height - 1 ? y - (kopf.Y + kopf.Height - 1) : 0;
                // An end is near a head from 0.8 spaces overlap to 1 space gap horizontally,
                // within 0.9 spaces vertically.
                bool amKopf = dx >= -space * 0.8 && dx <= space && dy <= space * 0.9;
                var hals = heads[i].Hals;
                bool amHals = hals is not null
                    && Math.Abs(hals.CentreX - x) <= space * 0.7
                    && y >= hals.Top - space * 0.6 && y <= hals.Bottom + space * 0.6;
                if (amKopf || amHals)
                {
                    // Head matches are ranked by |dx| + dy, stem matches by horizontal distance to
                    // the stem; the smallest wins.
                    double abstand = amKopf ? Math.Abs(dx) + dy : Math.Abs(hals!.CentreX - x);
                    if (abstand < besterAbstand)
                    {
                        besterAbstand = abstand;
                        bester = i;
                    }
                }
            }
            return bester;
        }

        foreach (var bogen in boegen)
        {
            int? start = NaechsterKopf(bogen.LinksX, bogen.LinksY, true);
            int? ende = NaechsterKopf(bogen.RechtsX, bogen.RechtsY, false);

            // An arc with only a start head, where that head is the last of its voice right of the
            // arc, continues into the next line.
            bool letzterDerStimme = start is int s0
                && !heads.Any(h => h.Stimme == heads[s0].Stimme && h.CentreX > bogen.RechtsX);
            if (start is int nachRechts && (ende is null || ende == start) && letzterDerStimme)
            {
                heads[nachRechts] = heads[nachRechts] with { BogenNachRechts = true };
                continue;
            }

            // Likewise, an arc with only an end head that no head of its voice precedes comes from
            // the previous line.
            bool ersterDerStimme = ende is int e0
                && !heads.Any(h => h.Stimme == heads[e0].Stimme && h.CentreX < bogen.LinksX);
            if (ende is int vonLinks && (start is null || start == ende) && ersterDerStimme)
            {
                heads[vonLinks] = heads[vonLinks] with { BogenVonLinks = true };
                continue;
            }

            // Otherwise both ends need distinct heads, in left-to-right order, in the same voice.
            if (start is not int von || ende is not int bis || von == bis
                || heads[von].CentreX >= heads[bis].CentreX || heads[von].Stimme != heads[bis].Stimme)
            {
                report.Add("OMR_BOGEN_OHNE_NOTE", "Ein Bogen hat nicht an beiden Enden eine Note dieser Zeile (etwa ueber den Zeilenumbruch) — er wurde nicht eingetragen.");
                continue;
            }

            // Heads sharing a stem with either end are chord members and do not count as in
            // between.
            bool dazwischen = heads.Any(h => h.Stimme == heads[von].Stimme
                && h.Hals != heads[von].Hals && h.Hals != heads[bis].Hals
                && h.CentreX > heads[von].CentreX + space * 0.3
                && h.CentreX < heads[bis].CentreX - space * 0.3);
            // Same diatonic index with nothing between is a tie; anything else is a slur. A head
            // that already ends one arc and starts another gets StopAndStart.
            if (heads[von].DiatonicIndex == heads[bis].DiatonicIndex && !dazwischen)
            {
                heads[von] = heads[von] with { Halte = heads[von].Halte == TieMode.Stop ? TieMode.StopAndStart : TieMode.Start };
                heads[bis] = heads[bis] with { Halte = heads[bis].Halte == TieMode.Start ? TieMode.StopAndStart : TieMode.Stop };
            }
            else
            {
                heads[von] = heads[von] with { Binde = heads[von].Binde == SlurMode.Stop ? SlurMode.StopAndStart : SlurMode.Start };
                heads[bis] = heads[bis] with { Binde = heads[bis].Binde == SlurMode.Start ? SlurMode.StopAndStart : SlurMode.Stop };
            }
        }
    }

    /// <summary>
    /// Compares each x with the last kept position, not the last seen. E.g. 100, 105, 111 with
    /// space 10 keeps 100 and 111.
    /// </summary>
    private static List<double> Zusammengefasst(List<double> barlines, double space)
    {
        var ergebnis = new List<double>();
        foreach (double x in barlines)
        {
            if (ergebnis.Count == 0 || x - ergebnis[^1] >= space)
            {
                ergebnis.Add(x);
            }
        }
        return ergebnis;
    }

    /// <summary>Prueft, ob an einem Ende des Strichs ein Kopf seitlich ansetzt — dann ist er ein Hals.</summary>
    private static bool KopfAmEnde(VerticalStroke strich, OcrImage bild, int threshold, double space)
    {
        // E.g. space 12: minLauf 7, suche 7, minZeilen 4. Near either end, four consecutive rows
        // must carry a side run of at least 7 px.
        int minLauf = (int)Math.Ceiling(space * 0.55);
        int suche = (int)Math.Round(space * 0.6);
        int minZeilen = Math.Max(2, (int)Math.Round(space * 0.35));
        foreach (int ende in new[] { strich.Top, strich.Bottom })
        {
            int rechts = 0;
            int links = 0;
            for (int y = Math.Max(0, ende - suche); y <= Math.Min(bild.Height - 1, ende + suche); y++)
            {
                // The counters reset on any failing row, so only consecutive rows count.
                rechts = Lauf(bild, strich.Right + 1, y, 1, threshold, space) >= minLauf ? rechts + 1 : 0;
                links = Lauf(bild, strich.Left - 1, y, -1, threshold, space) >= minLauf ? links + 1 : 0;
                if (rechts >= minZeilen || links >= minZeilen)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A run must start at x or one pixel further out. It returns the distance to the farthest ink
    /// within 1.5 spaces, without checking for gaps in between.
    /// </summary>
    private static int Lauf(OcrImage bild, int x, int y, int richtung, int threshold, double space)
    {
        bool beginnt = x >= 0 && x < bild.Width && bild.At(x, y) >= threshold
            || x + richtung >= 0 && x + richtung < bild.Width && bild.At(x + richtung, y) >= threshold;
        if (!beginnt)
        {
            return 0;
        }
        int laenge = 0;
        int weite = (int)Math.Ceiling(space * 1.5);
        for (int i = 0; i <= weite; i++)
        {
            int px = x + i * richtung;
            if (px < 0 || px >= bild.Width)
            {
                break;
            }
            if (bild.At(px, y) >= threshold)
            {
                laenge = i + 1;
            }
        }
        return laenge;
    }

    /// <summary>
    /// Fuegt die zwei Haelften eines offenen Kopfes, den eine Notenlinie beim Entfernen durchtrennt hat, wieder
    /// zusammen. Die zusammengefuegten Kandidaten werden in <paramref name="zusammengefuegt"/> vermerkt.
    /// </summary>
    private static IReadOnlyList<MusicSymbolCandidate> GeteilteKoepfe(IReadOnlyList<MusicSymbolCandidate> kandidaten, DetectedStaff staff, OcrImage bild, int threshold, HashSet<MusicSymbolCandidate> zusammengefuegt)
    {
        // Candidates are scanned left to right; each left half looks right until the gap exceeds
        // 0.45 spaces.
        double space = staff.StaffSpace;
        var sortiert = kandidaten.OrderBy(c => c.Box.X).ToList();
        var verbraucht = new bool[sortiert.Count];
        var ergebnis = new List<MusicSymbolCandidate>();
        for (int i = 0; i < sortiert.Count; i++)
        {
            if (verbraucht[i])
            {
                continue;
            }
            var links = sortiert[i];
            for (int j = i + 1; j < sortiert.Count && Bogenhaelfte(links, space); j++)
            {
                var rechts = sortiert[j];
                int luecke = rechts.Box.X - (links.Box.X + links.Box.Width);
                if (luecke > space * 0.45)
                {
                    break;
                }
                // A partner must also be half-shaped, overlap by no more than 0.3 spaces, and
                // match the top and height within 0.2 spaces.
                if (verbraucht[j] || !Bogenhaelfte(rechts, space) || luecke < -space * 0.3
                    || Math.Abs(links.Box.Y - rechts.Box.Y) > space * 0.2
                    || Math.Abs(links.Box.Height - rechts.Box.Height) > space * 0.2)
                {
                    continue;
                }
                int x0 = links.Box.X;
                int x1 = Math.Max(links.Box.X + links.Box.Width, rechts.Box.X + rechts.Box.Width);
                int y0 = Math.Min(links.Box.Y, rechts.Box.Y);
                int y1 = Math.Max(links.Box.Y + links.Box.Height, rechts.Box.Y + rechts.Box.Height);
                var box = new OcrBox(x0, y0, x1 - x0, y1 - y0);
                double breite = box.Width / space;
                // The joined box must be 1.1 to 2.3 spaces wide and span exactly from one line to
                // the next. The left half's ink must lean left and the right half's lean right,
                // like the two curves of an outline.
                if (breite < 1.1 || breite > 2.3
                    || !VonLinieZuLinie(box, staff)
                    || !TinteSeitlich(bild, links.Box, threshold, true)
                    || !TinteSeitlich(bild, rechts.Box, threshold, false))
                {
                    continue;
                }
                var ganz = new MusicSymbolCandidate(box, breite, box.Height / space, MusicSymbolFinder.InkRatio(bild, box, threshold));
                // Both halves are consumed and only the merged candidate is emitted; unmerged
                // candidates pass through unchanged.
                verbraucht[i] = true;
                verbraucht[j] = true;
                zusammengefuegt.Add(ganz);
                ergebnis.Add(ganz);
                break;
            }
            if (!verbraucht[i])
            {
                ergebnis.Add(links);
            }
        }
        // The merged box takes the left half's place, so the list is re-sorted by x.
        ergebnis.Sort((p, q) => p.Box.X.CompareTo(q.Box.X));
        return ergebnis;
    }

    /// <summary>
    /// Half-head size: 0.35 to 1.05 spaces wide, 0.75 to 1.35 spaces high, and at least 0.75 spaces
    /// high in pixels.
    /// </summary>
    private static bool Bogenhaelfte(MusicSymbolCandidate c, double space) =>
        c.WidthInSpaces >= 0.35 && c.WidthInSpaces <= 1.05
        && c.HeightInSpaces >= 0.75 && c.HeightInSpaces <= 1.35
        && c.Box.Height >= space * 0.75;

    /// <summary>
    /// Top and bottom must each lie within half a step of a line (an even step), exactly 2 steps
    /// apart, with the top line from step -4 to 14.
    /// </summary>
    private static bool VonLinieZuLinie(OcrBox box, DetectedStaff staff)
    {
        double oben = staff.StepsAboveBottomLine(box.Y);
        double unten = staff.StepsAboveBottomLine(box.Y + box.Height - 1);
        double obenLinie = Math.Round(oben / 2) * 2;
        double untenLinie = Math.Round(unten / 2) * 2;
        return Math.Abs(oben - obenLinie) <= 0.5 && Math.Abs(unten - untenLinie) <= 0.5
            && obenLinie - untenLinie == 2 && obenLinie >= -4 && obenLinie <= 14;
    }

    /// <summary>
    /// Compares ink left and right of the centre column; that column counts as right only for even
    /// widths, and ties return false.
    /// </summary>
    private static bool TinteSeitlich(OcrImage bild, OcrBox box, int threshold, bool links)
    {
        int mitte = box.X + box.Width / 2;
        int linksTinte = 0;
        int rechtsTinte = 0;
        for (int y = box.Y; y < box.Y + box.Height; y++)
        {
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                if (bild.At(x, y) < threshold)
                {
                    continue;
                }
                if (x < mitte)
                {
                    linksTinte++;
                }
                else if (x > mitte || box.Width % 2 == 0)
                {
                    rechtsTinte++;
                }
            }
        }
        return links ? linksTinte > rechtsTinte : rechtsTinte > linksTinte;
    }

    private static List<ReadRest> LiesPausen(OcrImage withoutLines, DetectedStaff staff, MusicRecognitionOptions options, double contentStartX, IReadOnlyList<ReadAccidental> zeichenBereiche, IReadOnlyList<(int, int, int, int)> keinPunkt)
    {
        var rests = new List<ReadRest>();
        // Rests are searched on the image that still has stems.
        foreach (var candidate in MusicSymbolFinder.Find(withoutLines, staff, options))
        {
            if (candidate.Box.X + candidate.Box.Width - 1 <= contentStartX
                || zeichenBereiche.Any(v => v.Contains(candidate.Box)))
            {
                continue;
            }
            var wert = ReadRestValue(candidate, staff);
            if (wert is null)
            {
                continue;
            }
            double space = staff.StaffSpace;
            int rechts = candidate.Box.X + candidate.Box.Width;
            // Dots are searched 0.1 to 1.2 spaces right of the rest, in a band at step 5, two and
            // a half spaces above the bottom line.
            int punkte = ZaehlePunkte(withoutLines, staff, (int)Math.Round(rechts + space * 0.1), (int)Math.Round(rechts + space * 1.2),
                staff.BottomLineY - space * 2.5, options.InkThreshold, keinPunkt);
            rests.Add(new ReadRest(candidate.CentreX, new NoteDuration(wert.Value, punkte), staff.StepsAboveBottomLine(candidate.CentreY), 0));
        }
        return rests;
    }

    /// <summary>
    /// Whole and half rests are flat filled blocks told apart by height: centre near step 5.5 for
    /// whole, near 4.45 for half. The height ranges of sixteenth and quarter overlap, so the top
    /// position below or above step 6.2 separates them.
    /// </summary>
    private static DurationValue? ReadRestValue(MusicSymbolCandidate candidate, DetectedStaff staff)
    {
        double breite = candidate.WidthInSpaces;
        double hoehe = candidate.HeightInSpaces;
        double oben = staff.StepsAboveBottomLine(candidate.Box.Y);
        double mitte = staff.StepsAboveBottomLine(candidate.CentreY);
        if (breite >= 0.8 && breite <= 1.7 && hoehe <= 0.95 && candidate.InkRatio >= 0.8)
        {
            if (Math.Abs(mitte - 5.5) <= 0.5)
            {
                return DurationValue.Whole;
            }
            return Math.Abs(mitte - 4.45) <= 0.5 ? DurationValue.Half : null;
        }
        if (breite >= 0.7 && breite <= 1.6 && hoehe >= 1.4 && hoehe <= 2.2 && Math.Abs(mitte - 3.55) <= 0.9)
        {
            return DurationValue.Eighth;
        }
        if (breite >= 0.7 && breite <= 1.8 && hoehe >= 2.4 && hoehe <= 3.2 && oben < 6.2 && Math.Abs(mitte - 2.56) <= 0.9)
        {
            return DurationValue.Sixteenth;
        }
        if (breite >= 0.7 && breite <= 1.6 && hoehe >= 2.6 && hoehe <= 3.6 && oben >= 6.2 && Math.Abs(mitte - 3.91) <= 0.9)
        {
            return DurationValue.Quarter;
        }
        return null;
    }

    private static bool IstTaktstrich(VerticalStroke stroke, DetectedStaff staff)
    {
        double space = staff.StaffSpace;
        // Distances in spaces that the stroke's core extends beyond the top and bottom lines.
        double oben = (staff.TopLineY - stroke.CoreTop) / space;
        double unten = (stroke.CoreBottom - staff.BottomLineY) / space;
        return EndeSitztRichtig(oben) && EndeSitztRichtig(unten);
    }

    /// <summary>
    /// An end must sit within 0.45 spaces of its line or extend at least 2 spaces beyond; e.g. 1
    /// space beyond is rejected.
    /// </summary>
    private static bool EndeSitztRichtig(double draussen) =>
        draussen >= -0.45 && draussen <= 0.45 || draussen >= 2;

    private static void ReportUnknown(MusicSymbolCandidate candidate, MusicRecognitionReport report)
    {
        // Wide flat shapes (over 1.8 wide, under 0.9 high) are dropped without a report, as are
        // shapes outside the size window below.
        if (candidate.WidthInSpaces > 1.8 && candidate.HeightInSpaces < 0.9)
        {
            return;
        }
        if (candidate.HeightInSpaces >= 0.4 && candidate.HeightInSpaces <= 4.5
            && candidate.WidthInSpaces >= 0.25 && candidate.WidthInSpaces <= 2.5)
        {
            report.Add("OMR_ZEICHEN_UNBEKANNT", "Ein Zeichen im Bereich der Notenzeile taugt weder als Notenkopf noch als Hals, Balken oder Taktstrich — sehr wahrscheinlich eine Pause, ein Schluessel, ein Vorzeichen oder eine Ziffer der Taktangabe. Es wurde weggelassen, nie in eine Note umgedeutet.");
        }
    }

    internal static IReadOnlyList<VerticalStroke> FindStrokes(OcrImage image, DetectedStaff staff, int threshold)
    {
        double space = staff.StaffSpace;
        // A stroke needs at least 1.8 spaces of height (3 px minimum) and at most 0.3 spaces of
        // width, within five spaces above and below the staff.
        int minLaenge = Math.Max(3, (int)(space * 1.8));
        int maxBreite = Math.Max(1, (int)Math.Round(space * 0.3));
        int oben = (int)Math.Max(0, staff.TopLineY - space * 5);
        int unten = (int)Math.Min(image.Height - 1, staff.BottomLineY + space * 5);

        // Per column, the longest single ink run inside the band; the loop runs one row past the
        // band so a run touching the band's end is closed.
        var laeufe = new (int Top, int Bottom)?[image.Width];
        for (int x = 0; x < image.Width; x++)
        {
            int besterAnfang = 0;
            int besterEnde = -1;
            int anfang = -1;
            for (int y = oben; y <= unten + 1; y++)
            {
                bool tinte = y <= unten && image.At(x, y) >= threshold;
                if (tinte && anfang < 0)
                {
                    anfang = y;
                }
                else if (!tinte && anfang >= 0)
                {
                    if (y - anfang > besterEnde - besterAnfang)
                    {
                        besterAnfang = anfang;
                        besterEnde = y - 1;
                    }
                    anfang = -1;
                }
            }
            if (besterEnde - besterAnfang + 1 >= minLaenge)
            {
                laeufe[x] = (besterAnfang, besterEnde);
            }
        }

        var strokes = new List<VerticalStroke>();
        int start = -1;
        for (int x = 0; x <= image.Width; x++)
        {
            // Adjacent columns join while their runs overlap over half of the shorter run and
            // their lengths are within 60% of each other, compared with the group's first column.
            bool dabei = x < image.Width && laeufe[x].HasValue
                && (start < 0
                    || Overlap(laeufe[start].Value, laeufe[x].Value) > 0.5 && Aehnlich(laeufe[start].Value, laeufe[x].Value));
            if (dabei && start < 0)
            {
                start = x;
            }
            else if (!dabei && start >= 0)
            {
                int ende = x - 1;
                // Groups wider than maxBreite are discarded as non-stroke ink.
                if (ende - start + 1 <= maxBreite)
                {
                    int top = int.MaxValue;
                    int bottom = int.MinValue;
                    var tops = new List<int>();
                    var bottoms = new List<int>();
                    for (int i = start; i <= ende; i++)
                    {
                        top = Math.Min(top, laeufe[i].Value.Top);
                        bottom = Math.Max(bottom, laeufe[i].Value.Bottom);
                        tops.Add(laeufe[i].Value.Top);
                        bottoms.Add(laeufe[i].Value.Bottom);
                    }
                    tops.Sort();
                    bottoms.Sort();
                    // The core uses medians: the upper median of tops and the lower median of
                    // bottoms, so with even counts the core leans inward from the extremes.
                    strokes.Add(new VerticalStroke(start, ende, top, bottom, tops[tops.Count / 2], bottoms[(bottoms.Count - 1) / 2]));
                }
                // A column that broke the group starts a new group itself.
                start = x < image.Width && laeufe[x].HasValue ? x : -1;
            }
        }
        return strokes;
    }

    private static bool Aehnlich((int, int) erster, (int, int) zweiter)
    {
        int laengeErster = erster.Item2 - erster.Item1 + 1;
        int laengeZweiter = zweiter.Item2 - zweiter.Item1 + 1;
        return Math.Min(laengeErster, laengeZweiter) >= Math.Max(laengeErster, laengeZweiter) * 0.6;
    }

    /// <summary>
    /// Fraction of the shorter run covered by the common part; disjoint runs give 0.
    /// </summary>
    private static double Overlap((int, int) erster, (int, int) zweiter)
    {
        int anfang = Math.Max(erster.Item1, zweiter.Item1);
        int gemeinsam = Math.Min(erster.Item2, zweiter.Item2) - anfang + 1;
        int kuerzer = Math.Min(erster.Item2 - erster.Item1 + 1, zweiter.Item2 - zweiter.Item1 + 1);
        return kuerzer > 0 ? (double)Math.Max(0, gemeinsam) / kuerzer : 0;
    }

    internal static OcrImage RemoveStrokes(OcrImage image, IReadOnlyList<VerticalStroke> strokes, int threshold)
    {
        if (strokes.Count == 0)
        {
            return image;
        }
        var ink = (byte[])image.Ink.Clone();
        foreach (var stroke in strokes)
        {
            for (int y = stroke.Top; y <= stroke.Bottom; y++)
            {
                for (int x = stroke.Left; x <= stroke.Right; x++)
                {
                    // Each ink pixel's full horizontal run is traced; the pixel is cleared only if
                    // the run stays within one column of the stroke.
                    if (image.At(x, y) < threshold)
                    {
                        continue;
                    }
                    int links = x;
                    while (links - 1 >= 0 && image.At(links - 1, y) >= threshold)
                    {
                        links--;
                    }
                    int rechts = x;
                    while (rechts + 1 < image.Width && image.At(rechts + 1, y) >= threshold)
                    {
                        rechts++;
                    }
                    if (links >= stroke.Left - 1 && rechts <= stroke.Right + 1)
                    {
                        ink[y * image.Width + x] = 0;
                    }
                }
            }
        }
        return new OcrImage(image.Width, image.Height, ink);
    }

    /// <summary>Anteil des von Tinte eingeschlossenen Papiers an der Box.</summary>
    private static double LochFlaeche(OcrImage image, OcrBox box, int threshold)
    {
        // A one-pixel paper frame lets the border fill reach around ink that touches the box edge.
        int w = box.Width + 2;
        int h = box.Height + 2;

        bool Papier(int x, int y) =>
            x <= 0 || y <= 0 || x >= w - 1 || y >= h - 1 || image.At(box.X + x - 1, box.Y + y - 1) < threshold;

        var aussen = new bool[w * h];
        var stapel = new Stack<(int X, int Y)>();
        for (int x = 0; x < w; x++)
        {
            stapel.Push((x, 0));
            stapel.Push((x, h - 1));
        }
        for (int y = 0; y < h; y++)
        {
            stapel.Push((0, y));
            stapel.Push((w - 1, y));
        }
        while (stapel.Count > 0)
        {
            var (px, py) = stapel.Pop();
            if (px >= 0 && py >= 0 && px < w && py < h && !aussen[py * w + px] && Papier(px, py))
            {
                aussen[py * w + px] = true;
                stapel.Push((px + 1, py));
                stapel.Push((px - 1, py));
                stapel.Push((px, py + 1));
                stapel.Push((px, py - 1));
            }
        }
        // Paper not reached from the border is enclosed. E.g. 14 enclosed pixels in a 12 × 10 box
        // give 0.117, which is at least 0.08, so the head is open.
        int innen = 0;
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                if (!aussen[y * w + x] && Papier(x, y))
                {
                    innen++;
                }
            }
        }
        return (double)innen / (box.Width * box.Height);
    }

    /// <summary>Prueft im Graubild, ob die Kopfmitte hell und der Ring darum dunkel ist — ein offener Kopf.</summary>
    private static bool LochImGrau(OcrImage grau, OcrBox box, int schwelle)
    {
        // Distances are normalised to the box half sizes: the core is within 0.3 and the ring lies
        // from 0.6 to 0.95.
        double mitteX = box.X + (box.Width - 1) / 2d;
        double mitteY = box.Y + (box.Height - 1) / 2d;
        double halbeBreite = Math.Max(1, box.Width / 2d);
        double halbeHoehe = Math.Max(1, box.Height / 2d);
        int kern = 0;
        int kernHell = 0;
        int ring = 0;
        int ringDunkel = 0;
        for (int y = box.Y; y < box.Y + box.Height; y++)
        {
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                double dx = (x - mitteX) / halbeBreite;
                double dy = (y - mitteY) / halbeHoehe;
                double abstand = Math.Sqrt(dx * dx + dy * dy);
                byte wert = grau.At(x, y);
                if (abstand <= 0.3)
                {
                    kern++;
                    kernHell += wert < schwelle ? 1 : 0;
                }
                else if (abstand >= 0.6 && abstand <= 0.95)
                {
                    ring++;
                    ringDunkel += wert >= schwelle * 2 ? 1 : 0;
                }
            }
        }
        // At least a third of the core must be below schwelle, and at least 40% of the ring at or
        // above twice schwelle.
        return kern > 0 && ring > 0 && kernHell * 3 >= kern && ringDunkel * 5 >= ring * 2;
    }

    /// <summary>Tintenanteil im inneren Kern des Kopfes.</summary>
    private static double CoreInk(OcrImage image, OcrBox box, int threshold)
    {
        double mitteX = box.X + (box.Width - 1) / 2d;
        double mitteY = box.Y + (box.Height - 1) / 2d;
        // The core is an ellipse with radii 22% of the box size, at least 1 px; e.g. a 14 × 11 box
        // gives radii 3.08 and 2.42.
        double rx = Math.Max(1, box.Width * 0.22);
        double ry = Math.Max(1, box.Height * 0.22);
        int gesamt = 0;
        int tinte = 0;
        for (int y = (int)Math.Floor(mitteY - ry); y <= (int)Math.Ceiling(mitteY + ry); y++)
        {
            for (int x = (int)Math.Floor(mitteX - rx); x <= (int)Math.Ceiling(mitteX + rx); x++)
            {
                double dx = (x - mitteX) / rx;
                double dy = (y - mitteY) / ry;
                if (dx * dx + dy * dy > 1)
                {
                    continue;
                }
                gesamt++;
                if (image.At(x, y) >= threshold)
                {
                    tinte++;
                }
            }
        }
        return gesamt == 0 ? 0 : (double)tinte / gesamt;
    }

    private static bool Overlaps(VerticalStroke stroke, OcrBox box, double space)
    {
        // Horizontal tolerance of 0.35 spaces, vertical overlap without tolerance.
        double rand = space * 0.35;
        bool waagrecht = stroke.Left <= box.X + box.Width + rand && stroke.Right >= box.X - rand;
        bool senkrecht = stroke.Top <= box.Y + box.Height && stroke.Bottom >= box.Y;
        return waagrecht & senkrecht;
    }

    private static Accidental VorzeichenVor(OcrBox kopf, double stellung, IReadOnlyList<ReadAccidental> vorzeichen, double space)
    {
        ReadAccidental? bestes = null;
        double besterAbstand = double.MaxValue;
        foreach (var v in vorzeichen)
        {
            // The accidental's stroke right edge must lie from 0.1 spaces inside to 1.2 spaces
            // before the head, within half a step of its position; the closest wins.
            double abstand = (kopf.X - v.StrokeRight) / space;
            if (abstand < -0.1 || abstand > 1.2 || Math.Abs(v.Step - stellung) > 0.5 || abstand >= besterAbstand)
            {
                continue;
            }
            besterAbstand = abstand;
            bestes = v;
        }
        return bestes?.Kind ?? Accidental.None;
    }

    /// <summary>
    /// Kennzeichnet Koepfe ohne gelesenes Vorzeichen, vor denen ein unlesbares Zeichen von Vorzeichengroesse steht,
    /// und fuegt Koepfe hinzu, die mit einem unlesbaren Zeichen davor zu einem Gebilde verschmolzen sind.
    /// </summary>
    private static List<ReadNotehead> OhneUnklareVorzeichen(List<ReadNotehead> heads, List<OcrBox> boxes, IReadOnlyList<ReadAccidental> unklar, IReadOnlyList<MusicSymbolCandidate> ungedeutet, OcrImage noStems, int threshold, DetectedStaff staff, MusicRecognitionReport report)
    {
        double space = staff.StaffSpace;
        // Unreadable accidentals whose strokes touch no head become suspects.
        var verdaechtig = unklar
            .Where(u => !u.Strokes.Any(s => boxes.Any(b => HaengtAn(s, b, space))))
            .ToList();
        foreach (var kandidat in ungedeutet)
        {
            // Unexplained shapes of accidental size are added as suspects of kind None, spanning
            // their own box.
            if (kandidat.WidthInSpaces >= 0.4 && kandidat.WidthInSpaces <= 1.4
                && kandidat.HeightInSpaces >= 0.9 && kandidat.HeightInSpaces <= 3.2)
            {
                verdaechtig.Add(new ReadAccidental(
                    Accidental.None,
                    staff.StepsAboveBottomLine(kandidat.CentreY),
                    kandidat.Box.X,
                    kandidat.Box.X + kandidat.Box.Width - 1,
                    kandidat.Box.Y,
                    kandidat.Box.Y + kandidat.Box.Height - 1,
                    kandidat.Box.X + kandidat.Box.Width - 1,
                    Array.Empty<VerticalStroke>()));
            }
        }

        var ergebnis = new List<ReadNotehead>();
        for (int i = 0; i < heads.Count; i++)
        {
            var kopf = boxes[i];
            double mitteY = kopf.Y + (kopf.Height - 1) / 2d;
            // The head's left edge must be 0.1 spaces inside to 1.2 spaces past the suspect, and
            // the head's vertical centre must lie within the suspect's height.
            bool davor = verdaechtig.Any(u =>
            {
                double abstand = (kopf.X - u.StrokeRight) / space;
                return abstand >= -0.1 && abstand <= 1.2 && mitteY >= u.Top && mitteY <= u.Bottom;
            });
            // Only heads without a read accidental are flagged; flagged heads stay in the list.
            if (davor && heads[i].Accidental == Accidental.None)
            {
                report.Add("OMR_VORZEICHEN_UNSICHER", "Vor einem Notenkopf steht ein Zeichen von der Groesse eines Vorzeichens, das sich weder als Kreuz noch als B noch als Aufloesungszeichen sicher lesen liess. Die Note wurde weggelassen — ohne ihr Vorzeichen waere sie um einen Halbton falsch.");
                ergebnis.Add(heads[i] with { VorzeichenUnklar = true });
            }
            else
            {
                ergebnis.Add(heads[i]);
            }
        }

        foreach (var kandidat in ungedeutet)
        {
            double stufe = staff.StepsAboveBottomLine(kandidat.CentreY);
            // A wide unexplained shape whose right part looks like a head is appended as a
            // placeholder with diatonic 0 and a quarter duration; it has no box entry.
            if (kandidat.WidthInSpaces >= 1.5 && kandidat.WidthInSpaces <= 2.6
                && kandidat.HeightInSpaces >= 0.9 && kandidat.HeightInSpaces <= 3.2
                && stufe >= -3 && stufe <= 11
                && RechterTeilIstKopf(noStems, kandidat.Box, space, threshold))
            {
                ergebnis.Add(new ReadNotehead(
                    kandidat.CentreX,
                    0,
                    new NoteDuration(DurationValue.Quarter, 0),
                    false,
                    Accidental.None,
                    true,
                    true,
                    0,
                    null,
                    null,
                    TieMode.None,
                    SlurMode.None,
                    false,
                    false));
            }
        }
        return ergebnis;
    }

    private static bool RechterTeilIstKopf(OcrImage image, OcrBox box, double space, int threshold)
    {
        // The strip is the rightmost 1.3 spaces, or the whole box if narrower; its ink must span
        // 0.7 to 1.4 spaces vertically.
        int breite = Math.Min(box.Width, (int)Math.Round(space * 1.3));
        int links = box.X + box.Width - breite;
        int oben = int.MaxValue;
        int unten = int.MinValue;
        for (int y = box.Y; y < box.Y + box.Height; y++)
        {
            for (int x = links; x < box.X + box.Width; x++)
            {
                if (image.At(x, y) >= threshold)
                {
                    oben = Math.Min(oben, y);
                    unten = Math.Max(unten, y);
                    break;
                }
            }
        }
        if (unten < oben)
        {
            return false;
        }
        var teil = new OcrBox(links, oben, breite, unten - oben + 1);
        double hoehe = (unten - oben + 1) / space;
        return hoehe >= 0.7 && hoehe <= 1.4 && MusicSymbolFinder.LooksLikeNotehead(image, teil, threshold);
    }

    /// <summary>
    /// A stroke within the middle 60% of the box that extends 0.2 spaces past both edges crosses
    /// it.
    /// </summary>
    private static bool DurchquertInnen(VerticalStroke strich, OcrBox box, double space)
    {
        double links = box.X + box.Width * 0.2;
        double rechts = box.X + box.Width * 0.8;
        return strich.Left >= links && strich.Right <= rechts
            && strich.Top < box.Y - space * 0.2
            && strich.Bottom > box.Y + box.Height - 1 + space * 0.2;
    }

    private static bool HaengtAn(VerticalStroke strich, OcrBox kopf, double space)
    {
        // A stroke touches a head within 0.12 spaces on every side.
        double rand = space * 0.12;
        bool waagrecht = strich.Right >= kopf.X - rand && strich.Left <= kopf.X + kopf.Width - 1 + rand;
        bool senkrecht = strich.Top <= kopf.Y + kopf.Height + rand && strich.Bottom >= kopf.Y - rand;
        return waagrecht & senkrecht;
    }

    /// <summary>
    /// A candidate must overlap the head and reach a space beyond the reach box. The nearest by
    /// horizontal gap wins (0 when overlapping), and ties keep list order.
    /// </summary>
    private static VerticalStroke? AttachedStroke(IReadOnlyList<VerticalStroke> strokes, OcrBox box, double space, OcrBox reichweite) =>
        strokes
            .Where(s => Overlaps(s, box, space)
                && (s.Top <= reichweite.Y - space || s.Bottom >= reichweite.Y + reichweite.Height - 1 + space))
            .OrderBy(s => Math.Max(0, Math.Max(box.X - s.Right, s.Left - (box.X + box.Width - 1))))
            .FirstOrDefault();

    private static NoteDuration ReadDuration(OcrImage image, DetectedStaff staff, MusicSymbolCandidate head, VerticalStroke? stem, bool filled, int threshold, IReadOnlyList<(int, int, int, int)> fremd)
    {
        // Dots are counted before the stem decision, so every duration carries them.
        int dots = CountDots(image, staff, head, threshold, fremd);
        if (stem is null)
        {
            // Without a stem, filled means quarter and open means whole; with a stem, open means
            // half.
            return new NoteDuration(filled ? DurationValue.Quarter : DurationValue.Whole, dots);
        }
        if (!filled)
        {
            return new NoteDuration(DurationValue.Half, dots);
        }
        // Zero beams or flags give a quarter, and three or more give a thirty-second.
        var value = CountBeams(image, staff, head, stem, threshold) switch
        {
            0 => DurationValue.Quarter,
            1 => DurationValue.Eighth,
            2 => DurationValue.Sixteenth,
            _ => DurationValue.ThirtySecond,
        };
        return new NoteDuration(value, dots);
    }

    private static int CountBeams(OcrImage image, DetectedStaff staff, MusicSymbolCandidate head, VerticalStroke stem, int threshold)
    {
        double space = staff.StaffSpace;
        bool nachOben = stem.Top < head.Box.Y;
        // Only the 2.2 spaces at the stem's far end are searched, from the top for an up stem and
        // from the bottom for a down stem.
        int von = nachOben ? stem.Top : (int)Math.Max(stem.Top, stem.Bottom - space * 2.2);
        int bis = nachOben ? (int)Math.Min(stem.Bottom, stem.Top + space * 2.2) : stem.Bottom;
        int balken = 0;
        foreach (int seite in new[] { -1, 1 })
        {
            // Sample columns 0.7 spaces left and right of the stem; the side with more beams wins.
            int probe = (int)Math.Round(stem.CentreX + seite * space * 0.7);
            if (probe < 0 || probe >= image.Width)
            {
                continue;
            }
            int anzahl = 0;
            int lauf = 0;
            for (int y = von; y <= bis + 1; y++)
            {
                if (y <= bis && image.At(probe, y) >= threshold)
                {
                    lauf++;
                }
                else
                {
                    // A run counts when it is 0.18 to 0.95 spaces thick (at least 1 px) and
                    // connected to the stem; the loop runs one row past the range to close a final
                    // run.
                    if (lauf >= Math.Max(1, (int)(space * 0.18)) && lauf <= space * 0.95
                        && AmHals(image, stem, probe, y - lauf, y - 1, space, threshold))
                    {
                        anzahl++;
                    }
                    lauf = 0;
                }
            }
            balken = Math.Max(balken, anzahl);
        }
        return balken;
    }

    private static bool AmHals(OcrImage image, VerticalStroke stem, int probe, int von, int bis, double space, int threshold)
    {
        // The fill is bounded by the probe and the stem columns plus one pixel, and half a space
        // above and below the run.
        int x0 = Math.Max(0, Math.Min(probe, stem.Left) - 1);
        int x1 = Math.Min(image.Width - 1, Math.Max(probe, stem.Right) + 1);
        int y0 = Math.Max(0, von - (int)Math.Round(space * 0.5));
        int y1 = Math.Min(image.Height - 1, bis + (int)Math.Round(space * 0.5));
        int breite = x1 - x0 + 1;
        var gesehen = new bool[breite * (y1 - y0 + 1)];
        var stapel = new Stack<(int X, int Y)>();
        for (int y = von; y <= bis; y++)
        {
            stapel.Push((probe, y));
        }
        while (stapel.Count > 0)
        {
            var (px, py) = stapel.Pop();
            if (px < x0 || px > x1 || py < y0 || py > y1
                || gesehen[(py - y0) * breite + (px - x0)]
                || image.At(px, py) < threshold)
            {
                continue;
            }
            if (px >= stem.Left && px <= stem.Right)
            {
                // Ink reaching any stem column proves the run belongs to this stem.
                return true;
            }
            gesehen[(py - y0) * breite + (px - x0)] = true;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx != 0 || dy != 0)
                    {
                        stapel.Push((px + dx, py + dy));
                    }
                }
            }
        }
        return false;
    }

    private static int CountDots(OcrImage image, DetectedStaff staff, MusicSymbolCandidate head, int threshold, IReadOnlyList<(int, int, int, int)> fremd)
    {
        double space = staff.StaffSpace;
        // The search runs 0.15 to 1.9 spaces right of the head.
        int von = (int)Math.Round(head.Box.X + head.Box.Width + space * 0.15);
        int bis = (int)Math.Round(head.Box.X + head.Box.Width + space * 1.9);
        // A head on a line (even step) has its dot half a space higher, in the space above.
        double mitte = Math.Abs(Math.Round(staff.StepsAboveBottomLine(head.CentreY)) % 2) < 0.5
            ? head.CentreY - space * 0.5
            : head.CentreY;
        return ZaehlePunkte(image, staff, von, bis, mitte, threshold, fremd);
    }

    private static int ZaehlePunkte(OcrImage image, DetectedStaff staff, int from, int to, double mitte, int threshold, IReadOnlyList<(int, int, int, int)> fremd)
    {
        double space = staff.StaffSpace;
        from = Math.Max(0, from);
        to = Math.Min(image.Width - 1, to);
        // The band is ±0.3 spaces around mitte; only blocking boxes that overlap it apply.
        int y0 = (int)Math.Round(mitte - space * 0.3);
        int y1 = (int)Math.Round(mitte + space * 0.3);
        var sperren = fremd.Where(f => f.Item3 <= y1 && f.Item4 >= y0).ToList();

        bool Gesperrt(int spalte) => sperren.Any(f => spalte >= f.Item1 && spalte <= f.Item2);

        int punkte = 0;
        int anfang = -1;
        int maxBreite = (int)Math.Ceiling(space * 0.7);
        // A dot is between max(2, 0.18 spaces) and ceil(0.7 spaces) columns wide; e.g. space 10
        // allows 2 to 7.
        int minBreite = Math.Max(2, (int)Math.Round(space * 0.18));
        for (int x = from; x <= to + 1; x++)
        {
            bool tinte = false;
            if (x <= to && !Gesperrt(x))
            {
                for (int y = y0; y <= y1 && !tinte; y++)
                {
                    tinte = image.At(x, y) >= threshold;
                }
            }
            if (tinte && anfang < 0)
            {
                anfang = x;
            }
            else if (!tinte && anfang >= 0)
            {
                // Runs that touch the search range's ends or sit next to a blocked column are not
                // counted, since they may continue outside.
                bool innen = x <= to && anfang > from;
                bool frei = !Gesperrt(anfang - 1) && !Gesperrt(x);
                if (innen && frei && x - anfang <= maxBreite && x - anfang >= minBreite)
                {
                    punkte++;
                }
                anfang = -1;
            }
        }
        // At most two dots are reported.
        return Math.Min(punkte, 2);
    }
}

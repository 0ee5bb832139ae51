using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Ordnet die Notenzeilen der Systeme zu.
///
/// Zwei benachbarte Notenzeilen gehoeren zu einem System, wenn eine
/// Bildspalte am linken Rand oder innerhalb der Zeilen sie senkrecht
/// verbindet (Systemstrich oder durchgehender Taktstrich).
/// </summary>
internal static class SystemFinder
{
    /// <returns>Die Systeme in Leserichtung, je mit den Indizes ihrer
    /// Zeilen in <paramref name="staves"/> oben nach unten.</returns>
    public static List<List<int>> Gruppieren(
        OcrImage page, IReadOnlyList<DetectedStaff> staves, int threshold)
    {
        List<List<int>> systeme = [];
        for (int i = 0; i < staves.Count; i++)
        {
            // Only neighbouring staves are compared, so systems form chains in the order of
            // staves. The first staff always opens a system, and an empty staff list gives no
            // systems.
            if (i > 0 && Verbunden(page, staves[i - 1], staves[i], threshold))
            {
                systeme[^1].Add(i);
                continue;
            }
            systeme.Add(new List<int> { i });
        }

        return systeme;
    }

    private static bool Verbunden(
        OcrImage page, DetectedStaff oben, DetectedStaff unten, int threshold)
    {
        double space = Math.Min(oben.StaffSpace, unten.StaffSpace);
        int top = (int)Math.Round(oben.TopLineY);
        int bottom = (int)Math.Round(unten.BottomLineY);

        // A column may contain runs of up to minLaenge pixels below the threshold and still count
        // as connecting. The value is 20% of the smaller staff space, but at least 2. For example,
        // a space of 14 gives round(2.8) = 3.
        int minLaenge = Math.Max(2, (int)Math.Round(space * 0.2));

        // The scan starts two staff spaces left of the leftmost staff so it also reaches a system
        // line or brace in front of the staves. It ends one space past the rightmost staff and is
        // clamped to the page.
        int links = Math.Max(0, (int)Math.Floor(
            Math.Min(oben.Left, unten.Left) - space * 2));
        int rechts = Math.Min(page.Width - 1, (int)Math.Ceiling(
            Math.Max(oben.Right, unten.Right) + space));
        // If the span from the upper staff's top line to the lower staff's bottom line leaves the
        // page or is empty, the pair counts as separate systems.
        if (top < 0 || bottom >= page.Height || bottom <= top)
        {
            return false;
        }

        for (int x = links; x <= rechts; x++)
        {
            int lauf = 0;
            bool senkrecht = true;
            for (int y = top; y <= bottom; y++)
            {
                // A column fails as soon as one run of consecutive below-threshold pixels grows
                // longer than minLaenge. Shorter runs reset at the next pixel at or above the
                // threshold.
                lauf = page.At(x, y) < threshold ? lauf + 1 : 0;
                if (lauf > minLaenge)
                {
                    senkrecht = false;
                    break;
                }
            }

            if (senkrecht)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Verteilt die Takte auf die Stimmen. Je System eine Stimme je
    /// Notenzeile; jede Stimme laeuft von System zu System weiter.
    /// Haben die Systeme verschieden viele Zeilen, wird jede Notenzeile
    /// eine eigene Stimme.
    /// </summary>
    public static List<Part> Stimmen(
        IReadOnlyList<List<Measure>> zeilen,
        IReadOnlyList<List<int>> systeme,
        string name,
        MusicRecognitionReport report,
        IReadOnlyDictionary<Note, (bool Rechts, bool Links)>? offen = null)
    {
        // With an empty map no note counts as open, so no tie or slur is joined.
        offen ??= new Dictionary<Note, (bool Rechts, bool Links)>();

        // The first system sets the expected number of staves per system. With no systems this is
        // 0, which yields no parts.
        int jeSystem = systeme.Count == 0 ? 0 : systeme[0].Count;
        if (systeme.Any(s => s.Count != jeSystem))
        {
            // Nicht jedes System ist vollstaendig — welche Zeile welche
            // Stimme fortsetzt, liesse sich dann nicht mehr sagen.
            report.Add(
                "OMR_SYSTEME_UNEINHEITLICH",
                "Die Systeme des Blattes haben verschieden viele Notenzeilen — welche Zeile welche Stimme fortsetzt, ist nicht sicher. Jede Notenzeile bleibt eine eigene Stimme.");
            // Here each staff line becomes its own part. A number is added to the name only when
            // there is more than one line.
            return zeilen.Select(
                (takte, i) => NeueStimme(
                    zeilen.Count == 1 ? name : $"{name} {i + 1}", [takte], offen, report)).ToList();
        }

        if (zeilen.Count > 1)
        {
            report.Add(
                "OMR_SYSTEME_VERBUNDEN",
                $"{zeilen.Count} Notenzeilen in {systeme.Count} Systemen mit je {jeSystem} Zeilen: die Zeilen " +
                "eines Systems sind verschiedene Stimmen, jede Stimme laeuft von System zu System weiter " +
                "(erkannt am Systemstrich oder an durchgehenden Taktstrichen).");
        }

        // Eine Stimme je Zeile eines Systems — ueber die Systeme hinweg.
        List<Part> stimmen = new();
        for (int stimme = 0; stimme < jeSystem; stimme++)
        {
            string stimmenName = jeSystem == 1 ? name : $"{name} {stimme + 1}";
            // The entries in systeme are staff indices, so zeilen must be indexed the same way as
            // the staves given to Gruppieren.
            stimmen.Add(NeueStimme(
                stimmenName, systeme.Select(s => zeilen[s[stimme]]).ToList(), offen, report));
        }

        return stimmen;
    }

    /// <summary>
    /// Schliesst die Bogen zwischen zwei Zeilen.
    ///
    /// Ein Bogen am Zeilenrand verbindet die offene Note ganz rechts im
    /// letzten Takt der einen Zeile mit der offenen Note ganz links im
    /// ersten Takt der naechsten. Fehlt diese, wird die erste Note der
    /// naechsten Zeile genommen, wenn sie dieselbe Tonhoehe hat. Gleiche
    /// Tonhoehe ergibt einen Haltebogen, sonst einen Legatobogen.
    /// Ein Bogen ohne Gegenstueck wird gemeldet.
    /// </summary>
    private static void BogenUeberDieNaht(
        List<Measure>? vorher, List<Measure> jetzt, bool letzter,
        IReadOnlyDictionary<Note, (bool Rechts, bool Links)> offen, MusicRecognitionReport report)
    {
        (Voice Stimme, int Index, Note Projekt)? links = vorher is { Count: > 0 }
            ? OffeneNote(vorher[^1], rechts: true, offen) : null;
        (Voice Stimme, int Index, Note Projekt)? rechts = jetzt.Count > 0
            ? OffeneNote(jetzt[0], rechts: false, offen) : null;

        // The fallback accepts only a first note whose first pitch has the same diatonic index.
        // Such a pair always becomes a tie.
        if (links.HasValue && !rechts.HasValue && jetzt.Count > 0 &&
            ErsteNote(jetzt[0]) is { } erste && erste.Projekt.Pitches.Count > 0 &&
            links.Value.Projekt.Pitches.Count > 0 &&
            erste.Projekt.Pitches[0].DiatonicIndex ==
            links.Value.Projekt.Pitches[0].DiatonicIndex)
        {
            rechts = erste;
        }

        if (links.HasValue && rechts.HasValue)
        {
            // Only the first pitch of each note is compared; chords and accidentals are not
            // considered.
            bool gleicherTon = links.Value.Projekt.Pitches.Count > 0 &&
                rechts.Value.Projekt.Pitches.Count > 0 &&
                links.Value.Projekt.Pitches[0].DiatonicIndex ==
                rechts.Value.Projekt.Pitches[0].DiatonicIndex;
            Ersetzen(links.Value, halte: gleicherTon, anfang: true);
            Ersetzen(rechts.Value, halte: gleicherTon, anfang: false);
            return;
        }

        // An unmatched note open on either side of the break is reported. In the last section, a
        // note still open on the right is reported as well.
        if (links.HasValue || rechts.HasValue ||
            (letzter && jetzt.Count > 0 && OffeneNote(jetzt[^1], rechts: true, offen).HasValue))
        {
            report.Add("OMR_BOGEN_OHNE_NOTE",
                "Ein Bogen laeuft ueber den Zeilenumbruch, aber an der anderen Zeile fand sich sein Gegenstueck nicht — er wurde nicht eingetragen.");
        }
    }

    /// <summary>Die Note am Taktrand, an der ein Bogen haengt.</summary>
    private static (Voice Stimme, int Index, Note Projekt)? OffeneNote(
        Measure takt, bool rechts, IReadOnlyDictionary<Note, (bool Rechts, bool Links)> offen)
    {
        foreach (Voice stimme in takt.Voices)
        {
            IEnumerable<int> indizes = Enumerable.Range(0, stimme.Elements.Count);
            // Right-hand searches run from the end of each voice. The first voice with a match
            // wins.
            foreach (int i in rechts ? indizes.Reverse() : indizes)
            {
                if (stimme.Elements[i] is Note note && offen.TryGetValue(note, out var seite) &&
                    (rechts ? seite.Rechts : seite.Links))
                {
                    return (stimme, i, note);
                }
            }
        }

        return null;
    }

    private static (Voice Stimme, int Index, Note Projekt)? ErsteNote(Measure takt)
    {
        foreach (Voice stimme in takt.Voices)
        {
            for (int i = 0; i < stimme.Elements.Count; i++)
            {
                if (stimme.Elements[i] is Note note)
                {
                    return (stimme, i, note);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Traegt den Bogenanteil in die Note ein und ersetzt sie in ihrer
    /// Stimme durch die neue Note. Mit <paramref name="halte"/> wird ein
    /// Haltebogen eingetragen, sonst ein Legatobogen; steht schon der
    /// Anteil der anderen Seite da, wird daraus Both.
    /// </summary>
    private static void Ersetzen(
        (Voice Stimme, int Index, Note Projekt) stelle, bool halte, bool anfang)
    {
        Note alt = stelle.Projekt;
        // Adding a side to a note that already has the other side gives Both. For example, a Stop
        // note that receives a start becomes Both.
        TieMode neuerTie = halte
            ? anfang
                ? alt.Tie == TieMode.Stop ? TieMode.StopAndStart : TieMode.Start
                : alt.Tie == TieMode.Start ? TieMode.StopAndStart : TieMode.Stop
            : alt.Tie;
        SlurMode neuerSlur = !halte
            ? anfang
                ? alt.Slur == SlurMode.Stop ? SlurMode.StopAndStart : SlurMode.Start
                : alt.Slur == SlurMode.Start ? SlurMode.StopAndStart : SlurMode.Stop
            : alt.Slur;

        // A new Note object replaces the old one in place. Entries in offen still refer to the old
        // instance.
        stelle.Stimme.Elements[stelle.Index] = new Note
        {
            Pitches = alt.Pitches,
            Duration = alt.Duration,
            Accidental = alt.Accidental,
            ChordAccidentals = alt.ChordAccidentals,
            Tie = neuerTie,
            Slur = neuerSlur,
        };
    }

    /// <summary>
    /// Wie viele Takte der Takt vertritt: bei einer Mehrtaktpause deren
    /// Anzahl (die groesste, wenn mehrere stehen), sonst 1.
    /// </summary>
    internal static int Spanne(Measure takt) =>
        Math.Max(1, takt.Voices.SelectMany(v => v.Elements).OfType<MusicRest>()
            .Select(r => r.MultiMeasureCount).DefaultIfEmpty(1).Max());

    private static Part NeueStimme(
        string name, IReadOnlyList<List<Measure>> abschnitte,
        IReadOnlyDictionary<Note, (bool Rechts, bool Links)> offen, MusicRecognitionReport report)
    {
        List<Measure> takte = [];
        Clef? stimmenSchluessel = null;
        KeySignature? stimmenTonart = null;

        for (int a = 0; a < abschnitte.Count; a++)
        {
            BogenUeberDieNaht(
                a == 0 ? null : abschnitte[a - 1], abschnitte[a], a == abschnitte.Count - 1,
                offen, report);
        }

        foreach (List<Measure> abschnitt in abschnitte)
        {
            foreach (Measure takt in abschnitt)
            {
                // Schluessel und Tonart werden nur eingetragen, wo sie im
                // ersten Takt stehen oder sich gegenueber dem vorigen
                // Stand der Stimme aendern.
                bool umgepackt = takt.Clef is { } s && (takte.Count == 0 || stimmenSchluessel != s);
                bool neueTonart = takt.Key is { } k && (takte.Count == 0 || stimmenTonart != k);
                if (takt.Clef is { } neuerSchluessel) stimmenSchluessel = neuerSchluessel;
                if (takt.Key is { } tonart) stimmenTonart = tonart;
                takte.Add(new Measure
                {
                    Number = takte.Count == 0 ? 1 : takte[^1].Number + Spanne(takte[^1]),
                    Clef = umgepackt ? takt.Clef : null,
                    Key = neueTonart ? takt.Key : null,
                    Time = takt.Time,
                    Pickup = takt.Pickup,
                    Voices = takt.Voices,
                });
            }
        }

        return new Part { Name = name, Instrument = Instrument.Neutral, Measures = takte };
    }
}

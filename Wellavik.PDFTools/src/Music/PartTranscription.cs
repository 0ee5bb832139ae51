/*
 * Rewrites one part of a score for another instrument and records every deviation as a finding
 * instead of silently changing the music. Transcribe pulls the part out at concert pitch.
 * SchreibeZeile then handles each staff: VersetzeTakt moves notes by octaves into the target's
 * sounding range, the reversed target transposition turns sounding pitch into written pitch, and
 * the first measure gets the target's clef. After that the staff count is matched to the target,
 * techniques are checked on the finished part, and a one-part score is returned. The befunde list
 * is the only shared state, and every helper appends to it.
 */
namespace Wellavik.PDFTools.Music;

/// <summary>
/// Schreibt eine Stimme fuer ein anderes Instrument um: Schluessel, Transposition, Umfang und Notenzeilen
/// richten sich nach dem Ziel. Was nicht passt, wird gemeldet statt stillschweigend veraendert.
/// </summary>
public static class PartTranscription
{
    /// <summary>
    /// Hoechstens so viele Oktavversetzungen probieren, bevor eine Stelle als nicht unterzubringen gilt.
    /// </summary>
    private const int MaxOctaveShift = 8;

    /// <summary>
    /// Zieht die Stimme <paramref name="partIndex"/> klingend aus und schreibt sie fuer
    /// <paramref name="target"/> neu.
    /// </summary>
    public static TranscriptionResult Transcribe(
        Score score, int partIndex, Instrument target, bool collapseRests = true)
    {
        ArgumentNullException.ThrowIfNull(score);
        ArgumentNullException.ThrowIfNull(target);

        // Findings are appended in processing order: range and clef notes staff by staff, then
        // staff-count notes, then technique notes.
        var befunde = new List<TranscriptionNote>();
        // Zuerst klingend ausziehen, dann jede Zeile fuer sich fuer das Ziel schreiben.
        var extracted = PartExtractor.Extract(
            score, partIndex, concertPitch: true, collapseRests, minimumRestSpan: 2).Parts[0];

        // Holds one measure list per extracted staff. Index 0 later becomes Part.Measures and the
        // rest become ExtraStaves.
        var zeilen = new List<IList<Measure>>();
        for (int i = 0; i < extracted.StaffCount; i++)
            zeilen.Add(SchreibeZeile(extracted.MeasuresOfStaff(i), target, i, befunde));

        // This must run after every staff is written, because empty staves copy measure numbers,
        // time and key from zeilen[0].
        GleicheNotenzeilenAn(zeilen, target, befunde);

        var part = new Part
        {
            Name = target.Name,
            Abbreviation = target.Abbreviation,
            Instrument = target,
            Measures = zeilen[0],
            ExtraStaves = zeilen.Skip(1).ToList(),
            StaffSizeFactor = extracted.StaffSizeFactor,
        };
        // Runs on the finished part, so the checks see the written measures. It only reports and
        // removes nothing.
        PruefeSpielweisen(part, target, befunde);
        var score2 = new Score
        {
            Title = score.Title,
            Composer = score.Composer,
            Lyricist = score.Lyricist,
            Arranger = score.Arranger,
            Copyright = score.Copyright,
            Dedication = score.Dedication,
            Parts = [part],
        };

        // The report wraps the same list that every helper filled.
        return new TranscriptionResult(score2, new TranscriptionReport(befunde));
    }

    /// <summary>
    /// Wie <see cref="Transcribe(Score, int, Instrument, bool)"/> — die Stimme wird ueber ihren Namen gesucht.
    /// </summary>
    public static TranscriptionResult Transcribe(
        Score score, string partName, Instrument target, bool collapseRests = true)
    {
        ArgumentNullException.ThrowIfNull(score);
        // The name comparison is ordinal and ignores case, and the first matching part wins. If no
        // part matches, an ArgumentException is thrown.
        for (int i = 0; i < score.Parts.Count; i++)
            if (string.Equals(score.Parts[i].Name, partName, StringComparison.OrdinalIgnoreCase))
                return Transcribe(score, i, target, collapseRests);
        throw new ArgumentException($"Keine Stimme traegt den Namen '{partName}'.", nameof(partName));
    }

    // ---------------------------------------------------------------- die Zeile schreiben

    private static IList<Measure> SchreibeZeile(
        IList<Measure> klingend, Instrument target, int staffIndex,
        List<TranscriptionNote> befunde)
    {
        // Both components of the target's transposition are negated to go from concert pitch to
        // written pitch. For example, a target transposition of (-1, -2) becomes (1, 2).
        Transposition um = new(-target.Transposition.DiatonicSteps,
            -target.Transposition.Semitones);
        var result = new List<Measure>(klingend.Count);

        for (int i = 0; i < klingend.Count; i++)
        {
            Measure measure = klingend[i];
            // The range shift happens before transposition, because the range is checked against
            // the target's sounding limits and the extracted part is still at concert pitch.
            measure = VersetzeTakt(measure, target, befunde);
            // For a non-transposing target the measure is kept as it is and not copied.
            if (um.IsTransposing)
                measure = PartExtractor.TransposeMeasure(um, measure);
            // The first measure's clef is always replaced with the target clef for this staff
            // index, whatever clef the source had there.
            if (i == 0)
            {
                // Der erste Takt traegt den Schluessel des Ziels.
                measure = MitSchluessel(measure, target.ClefForStaff(staffIndex));
            }
            else if (measure.Clef != null)
            {
                // Schluesselwechsel der Quelle bleiben stehen, werden aber gemeldet.
                Clef noetig = measure.Clef.Value;
                // Later clef changes from the source are only reported. The measure keeps that
                // clef.
                befunde.Add(new TranscriptionNote("MUSIK_SCHLUESSELWECHSEL_UEBERNOMMEN",
                    $"Takt {measure.Number}: der Schluesselwechsel nach {noetig.Kind} stammt aus der Quelle "
                    + $"und wurde unveraendert uebernommen — fuer {target.Name} ist er moeglicherweise unueblich."));
            }
            result.Add(measure);
        }
        return result;
    }

    // ------------------------------------------------------------------ Umfang

    /// <summary>
    /// Rueckt eine Stelle, die ausserhalb des Umfangs des Ziels liegt, um Oktaven hinein. Versetzt werden
    /// <b>alle</b> Toene einer Stelle gemeinsam; passt keine Versetzung, bleibt die Stelle unangetastet
    /// und wird gemeldet.
    /// </summary>
    private static Measure VersetzeTakt(
        Measure takt, Instrument target, List<TranscriptionNote> befunde)
    {
        // This stays false unless some note was moved. In that case the original measure object is
        // returned, and no copy is built.
        bool veraendert = false;
        var voices = new List<Voice>(takt.Voices.Count);
        foreach (Voice voice in takt.Voices)
        {
            var elements = new List<MusicElement>(voice.Elements.Count);
            foreach (MusicElement element in voice.Elements)
            {
                // Rests, any non-note element and notes without pitches are passed through
                // unchanged.
                if (element is not Note note || note.Pitches.Count == 0)
                {
                    elements.Add(element);
                    continue;
                }
                // A chord is treated as one unit. All its pitches move by the same number of
                // octaves, so its intervals are kept.
                int? oktaven = PassendeVersetzung(note, target);
                if (oktaven == null)
                {
                    befunde.Add(new TranscriptionNote("MUSIK_UMFANG_UNERREICHBAR",
                        $"Takt {takt.Number}: die Stelle {Benenne(note)} laesst sich durch keine Oktavversetzung "
                        + $"in den Umfang von {target.Name} bringen ({Benenne(target.LowestSounding)} bis "
                        + $"{Benenne(target.HighestSounding)}); sie bleibt unangetastet."));
                    elements.Add(note);
                }
                else if (oktaven.Value == 0)
                {
                    elements.Add(note);
                }
                else
                {
                    befunde.Add(new TranscriptionNote("MUSIK_OKTAVE_VERSETZT",
                        $"Takt {takt.Number}: die Stelle {Benenne(note)} lag ausserhalb des Umfangs von {target.Name} und wurde um "
                        + $"{Math.Abs(oktaven.Value)} Oktave(n) "
                        + (oktaven.Value > 0 ? "hinauf" : "hinunter") + " versetzt."));
                    // One octave is 7 diatonic steps and 12 semitones, so the spelling is kept.
                    // For example, oktaven = -1 gives (-7, -12), and C6 becomes C5.
                    elements.Add(PartExtractor.TransposeNote(new Transposition(7 * oktaven.Value, 12 * oktaven.Value), note));
                    veraendert = true;
                }
            }
            voices.Add(new Voice { Elements = elements });
        }
        return veraendert ? MitStimmen(takt, voices) : takt;
    }

    /// <summary>
    /// Die kleinste Zahl von Oktavversetzungen (bei gleichem Betrag zuerst abwaerts), bei der <b>alle</b>
    /// Toene einer Stelle in den Umfang passen; 0 bedeutet, dass die Stelle schon passt, null, dass keine
    /// Versetzung passt.
    /// </summary>
    private static int? PassendeVersetzung(Note note, Instrument target)
    {
        // Candidates are tried in the order 0, -1, +1, -2, +2 … up to ±8, so at the same distance
        // the downward shift wins. For example, a note that fits at both -1 and +1 gets -1. At
        // most 17 shifts are tested.
        for (int oktaven = 0; oktaven <= MaxOctaveShift; oktaven++)
            foreach (var richtung in oktaven == 0 ? new[] { 0 } : new[] { -oktaven, oktaven })
                if (PasstMitVersetzung(note, target, richtung))
                    return richtung;
        return null;
    }

    private static bool PasstMitVersetzung(Note note, Instrument target, int oktaven)
    {
        foreach (Pitch pitch in note.Pitches)
        {
            // The check uses MIDI numbers, so spelling does not matter, and both range limits
            // count as inside. For example, with a low limit of 55 a pitch of 50 fails at 0 and
            // passes at +1 as 62, provided 62 does not exceed the high limit.
            int midi = pitch.MidiNumber + 12 * oktaven;
            if (midi < target.LowestSounding.MidiNumber || midi > target.HighestSounding.MidiNumber)
                return false;
        }
        return true;
    }

    // ------------------------------------------------------------------ Zeilen

    /// <summary>
    /// Fehlende Notenzeilen werden LEER ergaenzt, zu viele bleiben stehen — beides wird gemeldet.
    /// </summary>
    private static void GleicheNotenzeilenAn(List<IList<Measure>> zeilen, Instrument target,
        List<TranscriptionNote> befunde)
    {
        // Missing staves are added as empty staves. Extra staves are left in place and only
        // reported.
        if (target.StaffCount > zeilen.Count)
        {
            int fehlend = target.StaffCount - zeilen.Count;
            befunde.Add(new TranscriptionNote("MUSIK_NOTENZEILEN_ERGAENZT",
                $"{target.Name} erwartet {target.StaffCount} Notenzeilen, die Stimme traegt {zeilen.Count}. "
                + $"Die {fehlend} fehlende(n) sind LEER ergaenzt — Musik dafuer zu erfinden oder die "
                + "vorhandene zu verteilen waere Bearbeitung, nicht Umrechnung."));
            // ClefForStaff is given the index the new staff will take. For example, a two-staff
            // target with one written staff asks for the clef of staff 1.
            while (zeilen.Count < target.StaffCount)
                zeilen.Add(LeereZeile(zeilen[0], target.ClefForStaff(zeilen.Count)));
        }
        else if (target.StaffCount < zeilen.Count)
        {
            befunde.Add(new TranscriptionNote("MUSIK_NOTENZEILEN_UEBERZAEHLIG",
                $"Die Stimme traegt {zeilen.Count} Notenzeilen, {target.Name} erwartet {target.StaffCount}. "
                + "Alle bleiben stehen — die Musik auf weniger Zeilen zusammenzuziehen waere Bearbeitung, "
                + "nicht Umrechnung."));
        }
    }

    /// <summary>
    /// Eine Zeile aus Ganztaktpausen mit Taktnummern, Taktart und Tonart des Vorbilds; nur der erste Takt
    /// traegt den Schluessel.
    /// </summary>
    private static IList<Measure> LeereZeile(IList<Measure> vorbild, Clef clef)
    {
        // The empty staff matches the model staff's measure count, numbers, time and key, so the
        // staves stay aligned. Each measure holds one voice with a single full-measure rest.
        var zeile = new List<Measure>(vorbild.Count);
        for (int i = 0; i < vorbild.Count; i++)
        {
            zeile.Add(new Measure
            {
                Number = vorbild[i].Number,
                Clef = i == 0 ? clef : null,
                Time = vorbild[i].Time,
                Key = vorbild[i].Key,
                Voices = [new Voice { Elements = [new MusicRest { FullMeasure = true }] }],
            });
        }
        return zeile;
    }

    // ------------------------------------------------------------------ Spielweisen

    /// <summary>
    /// Meldet Pedalangaben, Streichertechniken, Akkorde, Spielweisen und zweistimmige Tremoli, die das
    /// Ziel nicht kennt. Entfernt wird nichts.
    /// </summary>
    private static void PruefeSpielweisen(Part part, Instrument target,
        List<TranscriptionNote> befunde)
    {
        bool sustain = InstrumentAbilities.UsesSustainPedal(target.Family);
        bool bowed = InstrumentAbilities.UsesBow(target.Family);
        bool monophon = InstrumentAbilities.IsMonophonic(target.Family);
        bool alleTechniken = Enum.GetValues<PlayingTechnique>().All(
            t => InstrumentAbilities.Uses(t, target.Family));
        bool doppeltremolo = InstrumentAbilities.UsesDoubleTremolo(target.Family);
        // If the target's family supports every checked feature, the walk through the part is
        // skipped entirely.
        if (sustain && bowed && !monophon && alleTechniken && doppeltremolo)
            return;

        // Every staff, measure, voice and element is visited, and each occurrence produces its own
        // finding. The same marking in several measures is therefore reported several times.
        for (int i = 0; i < part.StaffCount; i++)
            foreach (Measure measure in part.MeasuresOfStaff(i))
                foreach (Voice voice in measure.Voices)
                    foreach (MusicElement element in voice.Elements)
                    {
                        // Pedal markings are checked on every element, rests included, not just on
                        // notes.
                        if (!sustain && element.Pedal != PedalMode.None)
                            befunde.Add(new TranscriptionNote("MUSIK_TECHNIK_UNPASSEND",
                                $"Takt {measure.Number}: eine Pedalangabe ({element.Pedal}) steht weiter da, "
                                + $"obwohl {target.Name} kein Haltepedal hat."));
                        if (!bowed)
                        {
                            foreach (MusicDirection direction in element.Directions)
                            {
                                // String techniques in directions are recognised from their text
                                // alone.
                                if (InstrumentAbilities.ErkenntStreichertechnik(direction.Text))
                                    befunde.Add(new TranscriptionNote("MUSIK_TECHNIK_UNPASSEND",
                                        $"Takt {measure.Number}: die Anweisung „{direction.Text}“ benennt eine "
                                        + $"Bogen- oder Zupftechnik der Streicher; {target.Name} kennt sie nicht."));
                            }
                        }

                        // The chord, technique and tremolo checks below apply only to notes.
                        if (element is not Note note)
                            continue;
                        if (monophon && note.Pitches.Count > 1)
                            befunde.Add(new TranscriptionNote("MUSIK_AKKORD_EINSTIMMIG",
                                $"Takt {measure.Number}: ein Akkord aus {note.Pitches.Count} Toenen steht auf "
                                + $"{target.Name}, das nur einen Ton zugleich hervorbringt. Gekuerzt wird "
                                + "nichts — welcher Ton bliebe, ist eine Entscheidung des Bearbeiters."));
                        foreach (PlayingTechnique technique in note.Techniques)
                        {
                            if (!InstrumentAbilities.Uses(technique, target.Family))
                                befunde.Add(new TranscriptionNote("MUSIK_TECHNIK_UNPASSEND",
                                    $"Takt {measure.Number}: die Spielweise {technique} steht weiter da, "
                                    + $"obwohl {target.Name} sie nicht kennt."));
                        }
                        // Only tremolo modes Start and Stop are reported here; any other mode
                        // passes.
                        if (!doppeltremolo && note.Tremolo is TremoloMode.Start or TremoloMode.Stop)
                            befunde.Add(new TranscriptionNote("MUSIK_TECHNIK_UNPASSEND",
                                $"Takt {measure.Number}: ein zweistimmiges Tremolo steht weiter da, "
                                + $"obwohl {target.Name} nur einen Ton zugleich hervorbringt."));
                    }
    }

    // ------------------------------------------------------------------ Takt-Kopie

    private static Measure MitSchluessel(Measure takt, Clef clef)
        => Baue(takt, takt.Voices, clef);

    /// <summary>
    /// Keeps the measure's current clef and swaps in only the new voices.
    /// </summary>
    private static Measure MitStimmen(Measure takt, IList<Voice> stimmen)
        => Baue(takt, stimmen, takt.Clef);

    /// <summary>
    /// Both copy helpers go through this method, so the list of measure properties carried into a
    /// copy is kept in one place.
    /// </summary>
    private static Measure Baue(Measure takt, IList<Voice> stimmen, Clef? clef)
        => new()
        {
            Number = takt.Number, Clef = clef, Key = takt.Key, Time = takt.Time,
            Voices = stimmen, TempoText = takt.TempoText, ExpressionText = takt.ExpressionText,
            BarlineLeft = takt.BarlineLeft, BarlineRight = takt.BarlineRight,
            RepeatTimes = takt.RepeatTimes, Volta = takt.Volta, RehearsalMark = takt.RehearsalMark,
            Jumps = takt.Jumps, Pickup = takt.Pickup, Footnote = takt.Footnote,
            SystemBreakBefore = takt.SystemBreakBefore, PageBreakBefore = takt.PageBreakBefore,
            SystemDistanceBefore = takt.SystemDistanceBefore,
        };

    /// <summary>
    /// Chord pitches are joined with '/', for example "C4/E4/G4".
    /// </summary>
    private static string Benenne(Note note) => string.Join('/', note.Pitches.Select(Benenne));

    private static string Benenne(Pitch pitch)
    {
        // Accidentals are capped at four signs. For example, Alter 2 gives "##", Alter -1 gives
        // "b", and Alter 0 gives nothing, so D with Alter -1 in octave 5 reads "Db5".
        string alter = pitch.Alter > 0 ? new string('#', Math.Min(pitch.Alter, 4))
            : pitch.Alter < 0 ? new string('b', Math.Min(-pitch.Alter, 4)) : string.Empty;
        return $"{pitch.Step}{alter}{pitch.Octave}";
    }
}

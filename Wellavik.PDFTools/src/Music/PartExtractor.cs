/*
 * Builds a one-part Score from a chosen part. The name overload only resolves the name to an index
 * and hands over to the index overload. That overload can rewrite the part at concert pitch
 * through ToConcertPitch, TransposeMeasure and TransposeNote. It can then merge runs of note-free
 * measures into multi-measure rests through CollapseRests, CollapseMeasureList and BuildMultiRest.
 * Each step builds new Part, Measure, Voice and Note objects instead of changing the source.
 * Properties it leaves unchanged are assigned from the source object as they stand.
 */
namespace Wellavik.PDFTools.Music;

/// <summary>
/// Zieht eine einzelne Stimme einer Partitur heraus: die Stimme allein, wahlweise auf
/// Klanghoehe umgeschrieben, aufeinanderfolgende Pausentakte zu Mehrtaktpausen zusammengefasst.
/// Ergebnis ist eine einstimmige <see cref="Score"/>.
/// </summary>
public static class PartExtractor
{
    /// <summary>
    /// Die Mindestzahl aufeinanderfolgender Pausentakte, die zu einer Mehrtaktpause zusammengefasst werden.
    /// </summary>
    public const int DefaultMinimumRestSpan = 2;

    /// <summary>Die Stimme der Partitur am Stimm-Index <paramref name="partIndex"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Bei einem Stimm-Index ausserhalb von <see cref="Score.Parts"/>.</exception>
    public static Score Extract(Score score, int partIndex, bool concertPitch = false, bool collapseRests = true, int minimumRestSpan = DefaultMinimumRestSpan)
    {
        // Validates the score and the index before any work, so an out-of-range index fails before
        // any transformation.
        ArgumentNullException.ThrowIfNull(score);
        if (partIndex < 0 || partIndex >= score.Parts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(partIndex), partIndex, "Die Stimme liegt ausserhalb von Score.Parts.");
        }

        // If both concertPitch and collapseRests are false, this same Part instance goes into the
        // returned Score.
        Part part = score.Parts[partIndex];
        if (concertPitch) part = ToConcertPitch(part);
        // Math.Max raises any smaller minimum to 2. A requested 0 or 1 acts like 2, so a single
        // rest measure is never turned into a multi-measure rest, while a requested 5 stays 5.
        if (collapseRests) part = CollapseRests(part, Math.Max(DefaultMinimumRestSpan, minimumRestSpan));

        return new Score { Title = score.Title, Composer = score.Composer, Parts = [part] };
    }

    /// <summary>Die Stimme mit dem Namen <paramref name="partName"/> (ohne Unterscheidung der Gross-/Kleinschreibung).</summary>
    /// <exception cref="ArgumentException">Ohne eine Stimme mit diesem Namen.</exception>
    public static Score Extract(Score score, string partName, bool concertPitch = false, bool collapseRests = true, int minimumRestSpan = DefaultMinimumRestSpan)
    {
        ArgumentNullException.ThrowIfNull(score);
        // -1 marks "not found". The loop stops at the first case-insensitive match, so with
        // duplicate names the earliest part wins.
        int partIndex = -1;
        for (int i = 0; i < score.Parts.Count; i++)
        {
            if (string.Equals(score.Parts[i].Name, partName, StringComparison.OrdinalIgnoreCase))
            {
                partIndex = i;
                break;
            }
        }

        // Calls the index overload with the same options, so its validation and its clamping of
        // minimumRestSpan apply here too.
        return partIndex < 0
            ? throw new ArgumentException("Keine Stimme traegt den Namen '" + partName + "'.", nameof(partName))
            : Extract(score, partIndex, concertPitch, collapseRests, minimumRestSpan);
    }

    // Notation zu Klang
    private static Part ToConcertPitch(Part source)
    {
        // A non-transposing instrument returns the source Part itself, not a copy.
        Transposition transposition = source.Instrument.Transposition;
        if (!transposition.IsTransposing) return source;

        List<Measure> measures = new(source.Measures.Count);
        foreach (Measure m in source.Measures) measures.Add(TransposeMeasure(transposition, m));

        // Every extra staff is transposed with the same transposition as the first staff.
        List<IList<Measure>> extraStaves = new(source.ExtraStaves.Count);
        foreach (IList<Measure> staff in source.ExtraStaves)
        {
            List<Measure> staffMeasures = new(staff.Count);
            foreach (Measure m in staff) staffMeasures.Add(TransposeMeasure(transposition, m));
            extraStaves.Add(staffMeasures);
        }

        // Nach der Umschreibung auf Klanghoehe transponiert das Instrument nicht mehr.
        return new Part
        {
            Name = source.Name,
            Abbreviation = source.Abbreviation,
            Instrument = source.Instrument with { Transposition = Transposition.None },
            Kind = source.Kind,
            StaffLines = source.StaffLines,
            StringTuning = source.StringTuning,
            Percussion = source.Percussion,
            Measures = measures,
            ExtraStaves = extraStaves,
            StaffSizeFactor = source.StaffSizeFactor,
        };
    }

    /// <summary>Ein Takt auf Klanghoehe: die Tonart und die Noten transponiert, alle uebrigen Angaben uebernommen.</summary>
    internal static Measure TransposeMeasure(Transposition t, Measure source)
    {
        // Only Note elements are transposed; rests and any other elements go into the new Voice
        // unchanged.
        List<Voice> voices = new(source.Voices.Count);
        foreach (Voice voice in source.Voices)
        {
            List<MusicElement> transposed = new(voice.Elements.Count);
            foreach (MusicElement element in voice.Elements)
                transposed.Add(element is Note n ? TransposeNote(t, n) : element);
            voices.Add(new Voice { Elements = transposed });
        }

        // Key is passed through KeyToSounding only when the measure carries a key change; null
        // stays null and so still means the previous key continues.
        return new Measure
        {
            Number = source.Number,
            Clef = source.Clef,
            Key = source.Key is KeySignature key ? t.KeyToSounding(key) : null,
            Time = source.Time,
            Voices = voices,
            TempoText = source.TempoText,
            ExpressionText = source.ExpressionText,
            BarlineLeft = source.BarlineLeft,
            BarlineRight = source.BarlineRight,
            RepeatTimes = source.RepeatTimes,
            Volta = source.Volta,
            RehearsalMark = source.RehearsalMark,
            Jumps = source.Jumps,
            Pickup = source.Pickup,
            Footnote = source.Footnote,
            SystemBreakBefore = source.SystemBreakBefore,
            PageBreakBefore = source.PageBreakBefore,
            SystemDistanceBefore = source.SystemDistanceBefore,
        };
    }

    /// <summary>Eine Note auf Klanghoehe: alle Tonhoehen transponiert, die Vorzeichen aus den neuen Tonhoehen.</summary>
    internal static Note TransposeNote(Transposition t, Note source)
    {
        // Every pitch of a chord is transposed, in the original order.
        List<Pitch> pitches = new(source.Pitches.Count);
        foreach (Pitch p in source.Pitches) pitches.Add(t.ToSounding(p));

        // The single accidental follows the first transposed pitch, for example Alter 1 gives
        // Sharp. Without pitches the source accidental is kept. ChordAccidentals is filled one per
        // pitch only for chords with more than one pitch and is empty otherwise.
        Accidental accidental = pitches.Count > 0 ? AccidentalFromAlter(pitches[0].Alter) : source.Accidental;
        List<Accidental> chordAccidentals = [];
        if (pitches.Count > 1) chordAccidentals = pitches.Select(p => AccidentalFromAlter(p.Alter)).ToList();

        return new Note
        {
            Pitches = pitches,
            Duration = source.Duration,
            Accidental = accidental,
            ChordAccidentals = chordAccidentals,
            Tie = source.Tie,
            Beam = source.Beam,
            Grace = source.Grace,
            Tuplets = source.Tuplets,
            StemUp = source.StemUp,
            Articulations = source.Articulations,
            Ornaments = source.Ornaments,
            Slur = source.Slur,
            Lyrics = source.Lyrics,
            ChordSymbol = source.ChordSymbol,
            Fingering = source.Fingering,
            FiguredBass = source.FiguredBass,
            Dynamic = source.Dynamic,
            Wedge = source.Wedge,
            Ottava = source.Ottava,
            Pedal = source.Pedal,
            BreathAfter = source.BreathAfter,
            Directions = source.Directions,
            Hidden = source.Hidden,
        };
    }

    /// <summary>
    /// Alter 0 and any value outside -2..2 both map to None.
    /// </summary>
    private static Accidental AccidentalFromAlter(int alter) => alter switch
    {
        0 => Accidental.None,
        1 => Accidental.Sharp,
        -1 => Accidental.Flat,
        2 => Accidental.DoubleSharp,
        -2 => Accidental.DoubleFlat,
        _ => Accidental.None,
    };

    // Pausen zu Pausentakten

    private static Part CollapseRests(Part source, int minimumSpan)
    {
        // Each staff is collapsed on its own, so staves may end up with different numbers of
        // measures.
        List<Measure> measures = CollapseMeasureList(source.Measures, minimumSpan);

        List<IList<Measure>> extraStaves = new(source.ExtraStaves.Count);
        foreach (IList<Measure> staff in source.ExtraStaves) extraStaves.Add(CollapseMeasureList(staff, minimumSpan));

        return new Part
        {
            Name = source.Name,
            Abbreviation = source.Abbreviation,
            Instrument = source.Instrument,
            Kind = source.Kind,
            StaffLines = source.StaffLines,
            StringTuning = source.StringTuning,
            Percussion = source.Percussion,
            Measures = measures,
            ExtraStaves = extraStaves,
            StaffSizeFactor = source.StaffSizeFactor,
        };
    }

    /// <summary>
    /// Only Note elements count as notes; a measure holding only rests, or no voices at all, counts
    /// as note-free.
    /// </summary>
    private static bool HasNoNotes(Measure m)
    {
        foreach (Voice voice in m.Voices)
            foreach (MusicElement element in voice.Elements)
                if (element is Note) return false;
        return true;
    }

    /// <summary>
    /// A following measure with any of these changes stops a run, so a change is never swallowed
    /// inside a multi-measure rest.
    /// </summary>
    private static bool CarriesStructuralInfo(Measure m) =>
        m.Clef is not null || m.Key is not null || m.Time is not null || m.TempoText.Length > 0 || m.ExpressionText.Length > 0;

    /// <summary>
    /// Measures with repeat, volta, rehearsal mark or jump information are never collapsed, whether
    /// they open a run or come later in it.
    /// </summary>
    private static bool CarriesRepeatInfo(Measure m) =>
        m.BarlineLeft == BarlineStyle.RepeatStart || m.BarlineRight == BarlineStyle.RepeatEnd || m.Volta is not null
        || m.RehearsalMark.Length > 0 || m.Jumps.Count > 0;

    // Fasst Folgen notenloser Takte zusammen; ein Takt mit Schluessel-, Tonart-, Taktart-, Tempo-
    // oder Vortragsangabe beendet die Folge, ein Takt mit Wiederholung, Volta, Studierziffer oder
    // Sprungmarke bleibt ein Takt fuer sich.
    private static List<Measure> CollapseMeasureList(IList<Measure> measures, int minimumSpan)
    {
        List<Measure> result = new(measures.Count);
        // The time signature is assumed to be common time until the first measure in the list
        // carries one.
        TimeSignature effective = TimeSignature.CommonTime;
        int i = 0;
        while (i < measures.Count)
        {
            Measure m = measures[i];
            // The time signature is updated before the checks, so a time change on the measure
            // that opens a run sets the length of that run's rest.
            if (m.Time is TimeSignature t) effective = t;
            if (!HasNoNotes(m) || CarriesRepeatInfo(m))
            {
                result.Add(m);
                i++;
                continue;
            }

            // The opening measure may itself carry a clef, key, tempo or similar change; only the
            // measures after it must not. For example, if measures 5 to 8 are empty and measure 9
            // brings a key change, j stops at measure 9 and span is 4.
            int j = i + 1;
            while (j < measures.Count && HasNoNotes(measures[j]) && !CarriesStructuralInfo(measures[j]) && !CarriesRepeatInfo(measures[j])) j++;
            int span = j - i;
            // A run shorter than minimumSpan keeps only its opening measure and advances by one.
            // For example, with minimum 3 and two empty measures, the first is copied, then the
            // second is tested as a run of 1 and copied as well.
            if (span >= minimumSpan)
            {
                result.Add(BuildMultiRest(m, span, effective));
                i = j;
                continue;
            }

            result.Add(m);
            i++;
        }

        return result;
    }

    private static Measure BuildMultiRest(Measure anchor, int span, TimeSignature effectiveTime)
    {
        // The rest lasts one full measure, for example 3 quarters in 3/4, if NoteDuration can
        // express that length. Otherwise a whole note is used.
        double bar = effectiveTime.QuartersPerMeasure;
        // Die Pause dauert einen ganzen Takt; ohne passende Dauer eine ganze Note
        NoteDuration value = bar > 0 && NoteDuration.TryFromQuarters(bar, out NoteDuration whole) ? whole : new NoteDuration(DurationValue.Whole);
        MusicRest rest = new(value) { FullMeasure = true, MultiMeasureCount = span };
        // The merged measure keeps the opening measure's number and its clef, key, time, tempo and
        // expression. Its barlines, volta, breaks, spacing, pickup flag and footnote, and
        // everything in the merged measures after it, are not copied.
        return new Measure
        {
            Number = anchor.Number,
            Clef = anchor.Clef,
            Key = anchor.Key,
            Time = anchor.Time,
            Voices = [new Voice { Elements = [rest] }],
            TempoText = anchor.TempoText,
            ExpressionText = anchor.ExpressionText,
        };
    }
}

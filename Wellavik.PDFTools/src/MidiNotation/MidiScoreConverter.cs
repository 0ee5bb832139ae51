/*
 * Converts a parsed MIDI event stream into a notated score, together with a report of everything
 * that had to be dropped or approximated. Convert first requires tick-based timing. ReadMeta then
 * takes the first time and key signature from all tracks and flags data that notation cannot hold.
 * CollectNotes pairs presses with releases into timed notes, grouped per track and channel.
 * BuildPart snaps each group to a grid, merges notes with equal start and duration into chords,
 * and feeds them in time order to a PartBuilder, which fills gaps with rests and cuts measures.
 * One report object is passed through every stage and collects their entries.
 */
using Wellavik.PDFTools.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MidiNotation;

/// <summary>
/// Wandelt einen <see cref="MidiFile"/> in eine <see cref="Score"/>.
///
/// Eine MIDI-Datei ist ein Ereignislog: beim Niederdruecken und beim
/// Loslassen einer Taste je ein Ereignis, dazwischen ein Abstand in Ticks.
/// Notenschrift speichert etwas anderes — Toene mit Anfang, Dauer und
/// Tonhoehe, in Takte und Stimmen geteilt. Die Umwandlung rechnet neu um;
/// wo das nur gerundet geht, steht es im Bericht.
/// </summary>
public static class MidiScoreConverter
{
    /// <summary>
    /// Die Notenwerte, aus denen Dauern und Pausen gebildet werden — Ganze bis
    /// Zweiunddreissigstel, gepunktet und ungepunktet. Die Reihenfolge ist die
    /// Gewinnreihenfolge: bei Gleichstand gewinnt der fruehere, groessere Wert.
    /// </summary>
    static readonly (DurationValue Value, int Dots)[] Candidates =
    [
        (DurationValue.Whole, 0),
        (DurationValue.Half, 1),
        (DurationValue.Half, 0),
        (DurationValue.Quarter, 1),
        (DurationValue.Quarter, 0),
        (DurationValue.Eighth, 1),
        (DurationValue.Eighth, 0),
        (DurationValue.Sixteenth, 1),
        (DurationValue.Sixteenth, 0),
        (DurationValue.ThirtySecond, 0),
    ];

    /// <summary>Wandelt die Datei in eine Partitur samt Bericht ueber die Umwandlung.</summary>
    public static MidiScoreResult Convert(MidiFile file, MidiNotationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        MidiNotationOptions o = options ?? new MidiNotationOptions();
        MidiNotationReport report = new();

        // A missing tick resolution counts as 0, so it is rejected together with zero and negative
        // values before any events are read.
        int tpq = file.TicksPerQuarterNote ?? 0;
        if (tpq <= 0)
        {
            throw new NotSupportedException(
                "Diese MIDI-Datei gibt ihre Zeit als SMPTE-Zeitcode an (Bild- und Unterteilungsrate) " +
                "statt als Ticks je Viertelnote. Eine Notendauer laesst sich daraus nicht ableiten, " +
                "weil ein Notenwert am Puls haengt und nicht an der Uhr.");
        }

        // The meta pass runs before note collection, so its report entries precede those from the
        // notes and measures.
        MetaInfo meta = ReadMeta(file, report, o);
        List<NoteGroup> groups = CollectNotes(file, report);

        if (groups.Count == 0)
        {
            report.Add("MIDI_KEINE_NOTEN", "Der Datenstrom traegt keine Toene; die Partitur bleibt leer.");
            // With no notes at all, the score carries only title and composer and has no parts.
            return new(new Score { Title = o.Title, Composer = o.Composer }, report);
        }

        Score score = new() { Title = o.Title, Composer = o.Composer };
        foreach (NoteGroup group in groups)
        {
            // Parts follow the group order from CollectNotes: by track, then by channel number
            // ascending.
            score.Parts.Add(BuildPart(group, meta, tpq, o, report));
        }

        return new(score, report);
    }

    // ------------------------------------------------------------------
    // Metaereignisse
    // ------------------------------------------------------------------

    /// <summary>Die Taktart und die Tonart aus dem Datenstrom.</summary>
    readonly record struct MetaInfo(TimeSignature Time, KeySignature Key);

    /// <summary>
    /// Uses one pass over every track, in track order and then event order, not in playback time.
    /// The first valid time or key signature found this way wins. Later ones only set the change
    /// flags that produce a report entry.
    /// </summary>
    static MetaInfo ReadMeta(MidiFile file, MidiNotationReport report, MidiNotationOptions o)
    {
        TimeSignature? time = null;
        KeySignature? key = null;
        bool timeChanged = false, keyChanged = false, tempoSeen = false, controlSeen = false, velocitySeen = false;

        foreach (MidiTrack track in file.Tracks)
        {
            foreach (MidiEvent e in track.Events)
            {
                switch (e.Kind)
                {
                    // Regler und Tonhoehenbeugung bleiben ungedeutet.
                    case MidiEventKind.PolyphonicKeyPressure:
                    case MidiEventKind.ControlChange:
                    case MidiEventKind.ChannelPressure:
                    case MidiEventKind.PitchBend:
                        controlSeen = true;
                        break;

                    // Nur ein Anschlag abseits des Standardwerts 64 zaehlt; ein
                    // Niederdruecken mit Anschlag 0 ist ein Loslassen.
                    case MidiEventKind.NoteOn:
                        // Velocity 64 is treated as the neutral value, so a file that uses only 64
                        // reports no lost velocity.
                        if (e.Data2 != 64 && e.Data2 != 0) velocitySeen = true;
                        break;

                    // Meta type 0x51 is the standard MIDI set-tempo event. Its value is not read,
                    // only noted.
                    case MidiEventKind.Meta when e.MetaType == 0x51:
                        tempoSeen = true;
                        break;

                    case MidiEventKind.Meta when e.MetaType == 0x58:
                        // A malformed time signature yields null and is ignored. It neither
                        // becomes the first signature nor counts as a change.
                        TimeSignature? ts = ParseTimeSignature(e);
                        if (ts is not null)
                        {
                            if (time is null) time = ts;
                            else if (!time.Equals(ts)) timeChanged = true;
                        }
                        break;

                    case MidiEventKind.Meta when e.MetaType == 0x59:
                        if (e.Data.Length >= 1)
                        {
                            // Only the first data byte is read, as a signed count: positive for
                            // sharps, negative for flats. Values outside -7..7 are skipped as if
                            // absent.
                            KeySignature k = new((sbyte)e.Data.Span[0]);
                            if (k.Fifths is >= -7 and <= 7)
                            {
                                if (key is null) key = k;
                                else if (!key.Equals(k)) keyChanged = true;
                            }
                        }
                        break;
                }
            }
        }

        if (time is null)
            report.Add("MIDI_TAKTART_FEHLT", "Der Datenstrom nennt keine Taktart; es gilt der Viervierteltakt.");

        // With ForceKey the caller's key replaces even a key found in the stream. The missing-key
        // entry is still written only when the stream had none.
        if (key is null || o.ForceKey)
        {
            if (key is null)
                report.Add("MIDI_TONART_FEHLT",
                    $"Der Datenstrom nennt keine Tonart; es gilt die Angabe des Aufrufers " +
                    $"({o.Key.Fifths} Vorzeichen). Geraten wird sie nicht — eine falsche Tonart " +
                    $"machte jedes Vorzeichen im Blatt falsch.");
            key = o.Key;
        }

        if (timeChanged)
            report.Add("MIDI_TAKTARTWECHSEL_UEBERGANGEN", "Der Datenstrom wechselt die Taktart; uebernommen wird nur die erste.");
        if (keyChanged)
            report.Add("MIDI_TONARTWECHSEL_UEBERGANGEN", "Der Datenstrom wechselt die Tonart; uebernommen wird nur die erste.");
        if (tempoSeen)
            report.Add("MIDI_TEMPO_VERWORFEN", "Das Tempo geht verloren — Notation misst Zeit in Notenwerten, nicht in Sekunden.");
        if (controlSeen)
            report.Add("MIDI_REGLER_VERWORFEN", "Reglerdaten (Pedal, Lautstaerke) und Tonhoehenbeugung gehen verloren.");
        if (velocitySeen)
            report.Add("MIDI_ANSCHLAG_VERWORFEN", "Die Anschlagstaerke geht verloren; sie wird nicht in Dynamikzeichen uebersetzt.");
        // This entry is added on every conversion, because tuplets are never detected.
        report.Add("MIDI_NTOLE_FEHLT", "N-tolen (Triolen und Aehnliches) werden nicht erkannt; ihre Dauern werden auf das Raster gezogen.");

        return new(time ?? TimeSignature.CommonTime, key ?? KeySignature.None);
    }

    static TimeSignature? ParseTimeSignature(MidiEvent e)
    {
        ReadOnlySpan<byte> d = e.Data.Span;
        // Requires a non-zero numerator and at most 10 as the denominator exponent, which caps the
        // denominator at 1024. For example, bytes 6 and 3 give 6/8.
        if (d.Length < 2 || d[0] == 0 || d[1] > 10) return null;
        // der Nenner steht als Zweierpotenz: 2 heisst 2^2 = 4
        return new(d[0], 1 << d[1]);
    }

    // ------------------------------------------------------------------
    // Toene sammeln: Niederdruecken-und-Loslassen-Ereignisse werden zu Dauern
    // ------------------------------------------------------------------

    sealed class NoteGroup
    {
        /// <summary>
        /// Either the track name or the fallback "Spur n", with a channel suffix when the track
        /// used several channels.
        /// </summary>
        public required string Name { get; init; }
        public required int Channel { get; init; }
        public List<TimedNote> Notes { get; } = [];
    }

    /// <summary>Ein Ton als Zeitbereich und Tonnummer.</summary>
    readonly record struct TimedNote(int Start, int Duration, int MidiNumber);

    /// <summary>
    /// Keeps an absolute clock per track by summing the deltas, with negative deltas counted as 0.
    /// Presses are queued per channel and note number, and each release closes the oldest open
    /// press of that pair.
    /// </summary>
    static List<NoteGroup> CollectNotes(MidiFile file, MidiNotationReport report)
    {
        List<NoteGroup> groups = [];
        bool percussion = false;

        for (int t = 0; t < file.Tracks.Count; t++)
        {
            MidiTrack track = file.Tracks[t];
            string trackName = string.Empty;
            // offene Toene: (Kanal,Tonnummer) -> Anfangszeiten, aelteste zuerst
            Dictionary<(byte Ch, byte Note), List<int>> open = [];
            // je Kanal eine Liste — ein Datenstrom verteilt seine Toene auf Kanaele
            Dictionary<byte, List<TimedNote>> byChannel = [];
            int clock = 0;
            bool unclosed = false;

            foreach (MidiEvent e in track.Events)
            {
                clock += Math.Max(0, e.DeltaTime);

                // Only the first track-name event of a track is used. The event is consumed and
                // not examined further.
                if (e.Kind == MidiEventKind.Meta && e.MetaType == 0x03 && trackName.Length == 0)
                {
                    trackName = e.TextValue.Trim();
                    continue;
                }

                if (e.Kind == MidiEventKind.NoteOn && e.Data2 > 0)
                {
                    (byte Ch, byte Note) key = (e.Channel, e.Data1);
                    if (!open.TryGetValue(key, out List<int>? stack))
                    {
                        stack = [];
                        open[key] = stack;
                    }
                    stack.Add(clock);
                    // Channel index 9 is the one shown to users as channel 10. The flag covers all
                    // tracks, so at most one percussion entry is written per conversion.
                    if (e.Channel == 9) percussion = true;
                    continue;
                }

                bool noteOff = e.Kind == MidiEventKind.NoteOff
                               || (e.Kind == MidiEventKind.NoteOn && e.Data2 == 0);
                if (!noteOff) continue;

                (byte Ch, byte Note) k = (e.Channel, e.Data1);
                // A release without a matching open press is ignored.
                if (!open.TryGetValue(k, out List<int>? st) || st.Count == 0) continue;

                // Taking the oldest start pairs repeated presses first in, first out. Example:
                // presses at 0 and 100 with releases at 150 and 300 give notes (0, 150) and (100,
                // 200).
                int start = st[0];
                st.RemoveAt(0);
                Append(byChannel, e.Channel, new(start, Math.Max(0, clock - start), e.Data1));
            }

            // Toene, die nie geschlossen wurden, enden am Ende der Spur.
            foreach (KeyValuePair<(byte Ch, byte Note), List<int>> kv in open)
            {
                (byte ch, _) = kv.Key;
                // Here the clock holds the time of the track's last event, so every still-open
                // press ends there.
                foreach (int start in kv.Value)
                {
                    unclosed = true;
                    Append(byChannel, ch, new(start, Math.Max(0, clock - start), kv.Key.Note));
                }
            }
            // The flag is per track, so several tracks can each add this entry.
            if (unclosed)
                report.Add("MIDI_TON_NICHT_GESCHLOSSEN", "Mindestens ein Ton wurde nie geschlossen; er endet am Ende seiner Spur.");

            foreach (KeyValuePair<byte, List<TimedNote>> kv in byChannel.OrderBy(static p => p.Key))
            {
                if (kv.Value.Count == 0) continue;
                string name = trackName.Length > 0 ? trackName : $"Spur {t + 1}";
                // The suffix shows the channel 1-based, as users count it.
                if (byChannel.Count > 1) name += $" (Kanal {kv.Key + 1})";
                NoteGroup group = new() { Name = name, Channel = kv.Key };
                group.Notes.AddRange(kv.Value);
                groups.Add(group);
            }
        }

        if (percussion)
            report.Add("MIDI_SCHLAGZEUGKANAL", "Auf dem Schlagzeugkanal (Kanal 10) meint eine Notennummer ein Instrument, keine Tonhoehe; sie wird hier trotzdem als Tonhoehe gesetzt.");

        return groups;
    }

    /// <summary>
    /// Creates the channel's list on first use, so every list in the map holds at least one note.
    /// </summary>
    static void Append(Dictionary<byte, List<TimedNote>> map, byte channel, TimedNote note)
    {
        if (!map.TryGetValue(channel, out List<TimedNote>? list))
        {
            list = [];
            map[channel] = list;
        }
        list.Add(note);
    }

    // ------------------------------------------------------------------
    // Takte bilden
    // ------------------------------------------------------------------

    static Part BuildPart(NoteGroup group, MetaInfo meta, int ticksPerQuarter, MidiNotationOptions o, MidiNotationReport report)
    {
        // Raster: die kleinste Unterteilung, die man schreibt. Anfang und Dauer
        // auf dieses Raster ziehen — sonst zerfaellt jeder Takt in Notenwerte,
        // die nirgends anders vorkommen.
        int grid = Math.Max(1, (int)Math.Round(ticksPerQuarter * 4.0 / (int)o.Quantization));
        // The grid is a whole note divided by the quantization value. If tpq is 480 and
        // (int)o.Quantization is 16, grid is 1920/16 = 120 ticks. A 6/8 measure is 480·4·6/8 =
        // 1440 ticks, and never less than one grid step.
        int measureTicks = Math.Max(grid, (int)Math.Round(ticksPerQuarter * 4.0 * meta.Time.Beats / meta.Time.BeatType));

        // Starts round to the nearest grid step, and durations do too but to at least one step.
        // Example with grid 120: a note at 470 lasting 230 becomes start 480, duration 240.
        // Math.Round rounds halves to even, so 60/120 goes to 0. Notes then merge into a chord
        // only when start and duration match exactly. Pitches are de-duplicated and sorted
        // ascending, and chords are ordered by start and then shorter first.
        List<(int Start, int Duration, List<int> Notes)> chords = group.Notes
            .Select(n => (
                Start: (int)Math.Round(n.Start / (double)grid) * grid,
                Duration: Math.Max(grid, (int)Math.Round(n.Duration / (double)grid) * grid),
                MidiNumber: n.MidiNumber))
            .GroupBy(n => (n.Start, n.Duration))
            .Select(g => (g.Key.Start, g.Key.Duration, Notes: g.Select(n => n.MidiNumber).Distinct().OrderBy(m => m).ToList()))
            .OrderBy(c => c.Start)
            .ThenBy(c => c.Duration)
            .ToList();

        PartBuilder builder = new(meta, measureTicks, ticksPerQuarter, o, report);

        // The cursor is the tick where the last written element ends. The builder advances it
        // through the ref parameters.
        int cursor = 0;
        foreach ((int start, int duration, List<int> midi) in chords)
        {
            // Because a shorter chord with the same start sorts first, any longer chord starting
            // at the same tick is dropped here.
            if (start < cursor)
            {
                // Ueberlappende, nicht gleichzeitige Toene sind zwei Stimmen; die
                // eine Stimme je Takt passt nicht dazwischen.
                report.Add("MIDI_MEHRERE_STIMMEN", "Toene ueberlappen einander, bilden aber keinen Akkord (verschiedener Anfang oder verschiedene Dauer). Das waere eine zweite Stimme, die der Notenstich nicht setzen kann — der spaeter beginnende Ton wurde verworfen.");
                continue;
            }

            builder.FillRestUntil(start, ref cursor);
            builder.AddChord(midi, duration, ref cursor);
        }

        builder.Finish(ref cursor);

        // Liegt mehr als die Haelfte der Toene unter dem mittleren C, gilt der
        // Bassschluessel, sonst der Violinschluessel.
        Clef clef = group.Notes.Count(n => n.MidiNumber < 60) * 2 > group.Notes.Count ? Clef.Bass : Clef.Treble;
        return builder.ToPart(group.Name, clef);
    }

    /// <summary>Baut die Takte einer Stimme, fuellt Luecken mit Pausen, setzt Vorzeichen.</summary>
    sealed class PartBuilder
    {
        readonly List<Measure> _measures = [];
        /// <summary>
        /// Elements of the measure being filled. CloseMeasure hands this list over and starts a new
        /// one.
        /// </summary>
        List<MusicElement> _current = [];
        /// <summary>
        /// Index of the measure being filled. It also advances past the cap, so bar lines keep
        /// their tick positions.
        /// </summary>
        int _index;
        readonly MetaInfo _meta;
        readonly int _measureTicks;
        readonly int _ticksPerQuarter;
        readonly MidiNotationOptions _options;
        readonly MidiNotationReport _report;

        public PartBuilder(MetaInfo meta, int measureTicks, int ticksPerQuarter, MidiNotationOptions o, MidiNotationReport report)
        {
            _meta = meta;
            _measureTicks = measureTicks;
            _ticksPerQuarter = ticksPerQuarter;
            _options = o;
            _report = report;
        }

        /// <summary>Fuellt die Luecke bis <paramref name="target"/> mit Pausen und schliesst dabei Takte.</summary>
        public void FillRestUntil(int target, ref int cursor)
        {
            // Splits the gap at each bar line. Example with 1920-tick bars: cursor 1440 and target
            // 2400 write a quarter rest, close the bar, then write 480 ticks of rest into the next
            // one. A remainder too short for any value is not written, but the cursor still moves
            // by the full span.
            while (cursor < target)
            {
                int barEnd = (_index + 1) * _measureTicks;
                int span = Math.Min(target, barEnd) - cursor;

                foreach (NoteDuration d in SplitIntoValues(span))
                    _current.Add(new MusicRest(d));

                cursor += span;
                if (cursor >= barEnd) CloseMeasure();
            }
        }

        public void AddChord(IReadOnlyList<int> midiNumbers, int duration, ref int cursor)
        {
            int barEnd = (_index + 1) * _measureTicks;
            // A note starting on the bar line is only cut to the bar length.
            if (cursor == barEnd - _measureTicks) duration = Math.Min(duration, _measureTicks);

            // Ein Ton passt nicht mehr in den angebrochenen Takt: den Takt voll
            // machen und den Ton im naechsten beginnen.
            if (cursor + duration > barEnd)
            {
                _report.Add("MIDI_TAKTUEBERGANG_OHNE_HALTEBOGEN", "Ein Ton passte nicht mehr in seinen Takt. Weil diese Umwandlung ihn nicht in zwei mit Haltebogen verbundene Noten aufteilt, beginnt er den naechsten Takt ganz, statt ueber den Taktstrich gebunden zu werden — er klingt also spaeter als gespielt.");
                // Pads the rest of the bar and closes it, so the chord starts the next measure at
                // its first tick.
                FillRestUntil(barEnd, ref cursor);
                barEnd = (_index + 1) * _measureTicks;
                // Laenger als ein ganzer Takt darf der Ton nicht sein; was
                // darueber hinausgeht, faellt weg.
                duration = Math.Min(duration, _measureTicks);
            }

            List<Pitch> pitches = midiNumbers.Select(m => MidiPitchSpelling.Spell(m, _meta.Key)).ToList();
            // The chord gets a single written value, but the cursor advances by the quantized tick
            // duration. The notated length can therefore differ from the time consumed.
            NoteDuration dur = BestValue(duration);

            _current.Add(new Note
            {
                Pitches = pitches,
                Duration = dur,
                Accidental = AccidentalFor(pitches[0], _meta.Key),
                ChordAccidentals = pitches.Select(p => AccidentalFor(p, _meta.Key)).ToList()
            });

            cursor += duration;
            if (cursor >= barEnd) CloseMeasure();
        }

        /// <summary>Schliesst die Stimme mit Pausen bis zum Ende ihres letzten Taktes.</summary>
        public void Finish(ref int cursor)
        {
            // An empty open measure after closed ones adds nothing. Otherwise the last measure is
            // padded with rests to its bar line.
            if (_current.Count == 0 && _measures.Count > 0) return;

            int barEnd = (_index + 1) * _measureTicks;
            FillRestUntil(barEnd, ref cursor);
        }

        public Part ToPart(string name, Clef clef)
        {
            Part part = new() { Name = name, Abbreviation = Abbreviate(name) };

            foreach (Measure m in _measures) part.Measures.Add(m);

            // Only the first measure receives clef, key and time. It is rebuilt with those values
            // and keeps its number and voices.
            if (part.Measures.Count > 0)
            {
                Measure first = part.Measures[0];
                part.Measures[0] = new()
                {
                    Number = first.Number,
                    Clef = clef,
                    Key = _meta.Key,
                    Time = _meta.Time,
                    Voices = first.Voices
                };
            }

            return part;
        }

        void CloseMeasure()
        {
            // Past the cap, the measure's content is discarded but the index still advances. The
            // cap entry is added again for each discarded measure.
            if (_measures.Count >= _options.MaxMeasures)
            {
                _report.Add("MIDI_TAKTDECKEL_ERREICHT", $"Die Zahl der Takte wurde bei {_options.MaxMeasures} gedeckelt; der Rest des Stuecks fehlt.");
                _current = [];
                _index++;
                return;
            }

            // Measures are numbered 1, 2, 3 … in the order they are closed.
            _measures.Add(new()
            {
                Number = _measures.Count + 1,
                Voices = { new Voice { Elements = _current } }
            });
            _current = [];
            _index++;
        }

        /// <summary>
        /// Zerlegt eine Dauer in Notenwerte, den groessten passenden zuerst. Ein Rest,
        /// der kuerzer ist als der kleinste Wert, bleibt ungeschrieben.
        /// </summary>
        List<NoteDuration> SplitIntoValues(int ticks)
        {
            List<NoteDuration> result = [];
            int remaining = ticks;

            // Greedy split, largest value first. With tpq 480, 1200 ticks gives a half note (960),
            // then an eighth (240). Quarters times ticks per quarter gives each value's length in
            // ticks. Values that round to 0 ticks at a low resolution are skipped.
            while (remaining > 0)
            {
                bool placed = false;
                foreach ((DurationValue value, int dots) in Candidates)
                {
                    NoteDuration d = new(value, dots);
                    int v = (int)Math.Round(d.Quarters * _ticksPerQuarter);
                    if (v > 0 && v <= remaining)
                    {
                        result.Add(d);
                        remaining -= v;
                        placed = true;
                        break;
                    }
                }
                // Stops when no value fits, which also prevents an endless loop.
                if (!placed) break; // zu kurz fuer den kleinsten Wert: unten abbrechen
            }

            return result;
        }

        /// <summary>Der Notenwert, der der gespielten Dauer am naechsten kommt.</summary>
        NoteDuration BestValue(int ticks)
        {
            NoteDuration best = new(DurationValue.Quarter, 0);
            double bestDiff = double.MaxValue;

            // The strict comparison keeps the earlier candidate on a tie. Example with tpq 480:
            // 600 ticks is 120 from both the quarter and the dotted quarter, and the dotted
            // quarter wins because it comes first. The first candidate always replaces the
            // starting value, since bestDiff starts at its maximum.
            foreach ((DurationValue value, int dots) in Candidates)
            {
                NoteDuration d = new(value, dots);
                double diff = Math.Abs(d.Quarters * _ticksPerQuarter - ticks);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = d;
                }
            }

            // A gap of at most half a tick counts as exact, which absorbs the rounding of
            // fractional values.
            if (bestDiff > 0.5)
                _report.Add("MIDI_DAUER_GERUNDET", "Eine gespielte Dauer passt auf keinen geschriebenen Notenwert und wurde auf den naechstgelegenen gerundet.");

            return best;
        }
    }

    /// <summary>
    /// Versetzungszeichen fuer diese Tonhoehe in dieser Tonart: nur wo sie von der
    /// Vorzeichnung abweicht.
    /// </summary>
    static Accidental AccidentalFor(Pitch pitch, KeySignature key)
    {
        // Looks up the key's alteration for this letter name. An accidental is written only when
        // the pitch differs from it. Example: F natural in a key with F sharp gives a natural
        // sign. Each note is compared with the key alone, not with earlier notes in the same
        // measure.
        int expected = MidiPitchSpelling.AlterationsOf(key)[(int)pitch.Step];
        if (pitch.Alter == expected) return Accidental.None;

        // Alterations beyond two steps get no sign.
        return pitch.Alter switch
        {
            0 => Accidental.Natural,
            1 => Accidental.Sharp,
            -1 => Accidental.Flat,
            2 => Accidental.DoubleSharp,
            -2 => Accidental.DoubleFlat,
            _ => Accidental.None,
        };
    }

    static string Abbreviate(string name)
    {
        // Names of up to four characters stay whole.
        if (name.Length <= 4) return name;
        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Several words become their initials with periods, so "Spur 1" becomes "S.1.". A single
        // long word keeps its first three letters, so "Violine" becomes "Vio.".
        return words.Length > 1 ? string.Concat(words.Select(p => p[..1] + ".")) : name[..3] + ".";
    }
}

/*
 * Converts the music score of a KdocDocumentPart to and from kdoc JSON. The writers use
 * Utf8JsonWriter and go down from the document through parts, measures and voices to elements, and
 * the readers mirror them over KdocJson nodes. A writer leaves out a value equal to its default
 * and the reader puts that same default back, so the two sides must agree on every default, for
 * example barlineRight Regular, staffLines 5 and measureNumberInterval 5. Readers clamp numeric
 * ranges, cap lists at MaxMusicItems through GedeckeltMusik, and report overflow and unknown enum
 * names through KdocJson.Error. Engraving rules come from three tables of key, getter and
 * with-step, which WriteMusicRuleSet and ReadMusicRuleSet share.
 */
using System.Text.Json;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.DocumentFormat;

// Eine Notentafel im kdoc-JSON: Blattmasse, Gruppen, Partitur mit Stimmen, Takten und Elementen sowie die
// Regeln der Notenschrift. Geschrieben wird nur, was von der Vorgabe abweicht.
internal static class KdocMusikJson
{
    // =================== Dokument ===================

    internal const int MaxMusicItems = 1000000;

    /// <summary>
    /// Writes the "musicScore" object only when the part has a score that is not empty; otherwise
    /// no key is written at all. ReadMusicDocument treats a missing key by leaving part.MusicScore
    /// as it is. Page sizes, margin and staff space go through WriteOptionalNumber, so 0 and
    /// non-finite values are left out. drawTitle is written only when false, because the reader
    /// falls back to true.
    /// </summary>
    internal static void WriteMusicDocument(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        MusicScoreInfo? music = part.MusicScore;
        if (music is null || music.IsEmpty) return;
        writer.WriteStartObject("musicScore");
        WriteOptionalNumber(writer, "pageWidth", music.PageWidthPoints);
        WriteOptionalNumber(writer, "pageHeight", music.PageHeightPoints);
        WriteOptionalNumber(writer, "margin", music.MarginPoints);
        WriteOptionalNumber(writer, "staffSpace", music.StaffSpacePoints);
        if (!music.DrawTitle) writer.WriteBoolean("drawTitle", false);
        // drawPartNames, measureNumbers and groups sit directly in "musicScore" beside the page
        // values, not in a nested object, and ReadMusicDocument reads them from that same level.
        WriteMusicRules(writer,
            music.DrawPartNames, music.Groups,
            music.MeasureNumbers, music.MeasureNumberInterval);
        // Only this method opens the "score" object; WriteScore writes just its members. The two
        // WriteEndObject calls close "score" first and then "musicScore", so they must stay in
        // this order.
        writer.WriteStartObject("score");
        WriteScore(writer, music.Score);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads back what WriteMusicDocument wrote. The score is read first because MusicScoreInfo
    /// takes it through its constructor, while every other setting is an init property. When
    /// "musicScore" is missing, the method returns before any assignment, so a score already on the
    /// part is kept rather than cleared.
    /// </summary>
    internal static void ReadMusicDocument(KdocJson node, KdocDocumentPart part)
    {
        if (!node.Has("musicScore")) return;
        KdocJson music = node.Child("musicScore");
        Score score = ReadScore(music.Child("score"));
        // MeasureNumberInterval is at least 1: 0 or -3 become 1. A missing key gives 5, the same
        // value WriteMusicRules leaves out. The writer stores the interval only when the mode is
        // not None, so a document written with mode None reads the interval back as 5 whatever it
        // was before.
        part.MusicScore = new MusicScoreInfo(score)
        {
            PageWidthPoints = KdocPartJson.Endlich(music.Number("pageWidth")),
            PageHeightPoints = KdocPartJson.Endlich(music.Number("pageHeight")),
            MarginPoints = KdocPartJson.Endlich(music.Number("margin")),
            StaffSpacePoints = KdocPartJson.Endlich(music.Number("staffSpace")),
            DrawTitle = music.Boolean("drawTitle", true),
            DrawPartNames = music.Boolean("drawPartNames", true),
            Groups = ReadMusicGroups(music),
            MeasureNumbers = KdocPartJson.LiesAufzaehlung(music, "measureNumbers", MeasureNumberMode.None),
            MeasureNumberInterval = Math.Max(1, music.Integer("measureNumberInterval", 5))
        };
    }

    /// <summary>
    /// Writes only the rules whose value differs from a freshly built EngravingRules. A key that is
    /// left out reads back as the default of the reader's EngravingRules. Null rules write nothing.
    /// </summary>
    internal static void WriteMusicRuleSet(Utf8JsonWriter writer, EngravingRules? rules)
    {
        if (rules is null) return;
        EngravingRules vorgabe = new();
        // geoeffnet and the local function Oeffne put off opening the "rules" object until the
        // first value that differs. A rule set equal to the defaults therefore writes no "rules"
        // key at all, and ReadMusicRuleSet then returns null instead of a default set.
        bool geoeffnet = false;
        void Oeffne()
        {
            if (!geoeffnet) { writer.WriteStartObject("rules"); geoeffnet = true; }
        }

        // Writing needs only the name and the getter, so the with-step is discarded. Each getter
        // runs on both the given rules and the default rules to compare them.
        foreach ((string name, Func<EngravingRules, double> zahl, _) in MusicRuleNumbers)
        {
            double wert = zahl(rules);
            // The comparison is exact double equality, so a value that differs from the default
            // only in its last bit is still written. NaN and infinities are skipped, so after a
            // round trip the default applies in their place.
            if (!double.IsFinite(wert) || wert == zahl(vorgabe)) continue;
            Oeffne();
            writer.WriteNumber(name, wert);
        }
        // Flags are written as booleans and only when they differ from the default, after all the
        // numbers. The output order follows the order of the tables.
        foreach ((string name, Func<EngravingRules, bool> schalter, _) in MusicRuleFlags)
        {
            if (schalter(rules) == schalter(vorgabe)) continue;
            Oeffne();
            writer.WriteBoolean(name, schalter(rules));
        }
        // Counts are compared and written like the flags but as integers. No finiteness check is
        // needed because an int is always finite.
        foreach ((string name, Func<EngravingRules, int> zahl, _) in MusicRuleCounts)
        {
            if (zahl(rules) == zahl(vorgabe)) continue;
            Oeffne();
            writer.WriteNumber(name, zahl(rules));
        }
        // Closes "rules" only if Oeffne opened it, which keeps the writer's nesting balanced when
        // nothing was written.
        if (geoeffnet) writer.WriteEndObject();
    }

    // Fehlt der Schluessel "rules", gibt es keine eigenen Regeln. Sonst wird jede Regel, die dort steht, ueber
    // die Vorgabe gelegt; nicht endliche Zahlen werden uebergangen.
    internal static EngravingRules? ReadMusicRuleSet(KdocJson node)
    {
        if (!node.Has("rules")) return null;
        KdocJson music = node.Child("rules");
        // Starts from the default rules and replaces one field for each key present, through that
        // entry's with-step. Each step returns a new value, so regeln is reassigned every time and
        // keys that are absent keep their defaults.
        EngravingRules regeln = new();

        foreach ((string name, Func<EngravingRules, double> get, Func<EngravingRules, double, EngravingRules> with) in MusicRuleNumbers)
        {
            if (!music.Has(name)) continue;
            // The current value is passed as the fallback, and Has has already excluded an absent
            // key. A non-finite result is dropped in the next line and leaves the default in
            // place.
            double wert = music.Number(name, get(regeln));
            if (double.IsFinite(wert)) regeln = with(regeln, wert);
        }
        foreach ((string name, Func<EngravingRules, bool> get, Func<EngravingRules, bool, EngravingRules> with) in MusicRuleFlags)
        {
            if (!music.Has(name)) continue;
            // A flag present in the document replaces the default; the current value is the
            // fallback passed to Boolean.
            regeln = with(regeln, music.Boolean(name, get(regeln)));
        }
        foreach ((string name, Func<EngravingRules, int> get, Func<EngravingRules, int, EngravingRules> with) in MusicRuleCounts)
        {
            if (!music.Has(name)) continue;
            // Counts are taken exactly as Integer returns them, with no clamping or range check
            // here.
            regeln = with(regeln, music.Integer(name, get(regeln)));
        }
        return regeln;
    }

    // =================== Teile ===================

    internal static void WriteMusicRules(Utf8JsonWriter writer, bool drawPartNames,
        IReadOnlyList<PartGroup> groups,
        MeasureNumberMode measureNumbers = MeasureNumberMode.None, int measureNumberInterval = 5)
    {
        // Both settings are written only when they differ from their defaults: drawPartNames true,
        // measure numbering None. ReadMusicDocument uses the same two defaults.
        if (!drawPartNames) writer.WriteBoolean("drawPartNames", false);
        if (measureNumbers != MeasureNumberMode.None)
        {
            writer.WriteString("measureNumbers", measureNumbers.ToString());
            // The interval is nested under the mode check, so it is stored only while numbering is
            // on. The value 5 is left out because the reader falls back to 5.
            if (measureNumberInterval != 5)
                writer.WriteNumber("measureNumberInterval", measureNumberInterval);
        }
        // Null or empty groups write no "groups" key, and ReadMusicGroups then returns an empty
        // list.
        if (groups is null || groups.Count == 0) return;
        writer.WriteStartArray("groups");
        // gezaehlt counts only groups that are not null, because the null check comes first. From
        // the non-null group after MaxMusicItems onward, each one is skipped, but the loop still
        // runs to the end of the list.
        int gezaehlt = 0;
        foreach (PartGroup gruppe in groups)
        {
            if (gruppe is null) continue;
            if (gezaehlt++ >= MaxMusicItems) continue;
            writer.WriteStartObject();
            // first and last are written as given, with no check of their order or range; the
            // reader does not clamp them either.
            writer.WriteNumber("first", gruppe.FirstPart);
            writer.WriteNumber("last", gruppe.LastPart);
            writer.WriteString("kind", gruppe.Kind.ToString());
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Reads at most MaxMusicItems groups and stops at the cap without a report. GedeckeltMusik, by
    /// contrast, records an error when it stops. kind falls back to Brace through KdocJson.Enum,
    /// and first and last are taken unclamped.
    /// </summary>
    internal static IReadOnlyList<PartGroup> ReadMusicGroups(KdocJson node)
    {
        if (!node.Has("groups")) return [];
        var groups = new List<PartGroup>();
        foreach (KdocJson gruppe in node.Items("groups"))
        {
            if (groups.Count >= MaxMusicItems) break;
            groups.Add(new PartGroup(
                gruppe.Integer("first"), gruppe.Integer("last"), gruppe.Enum("kind", PartGroupKind.Brace)));
        }
        return groups;
    }

    /// <summary>
    /// Zero and non-finite values both count as unset and are left out. For example, margin 0 and
    /// margin NaN both produce no "margin" key, so a value of exactly 0 cannot be told apart from
    /// one that was never set.
    /// </summary>
    internal static void WriteOptionalNumber(Utf8JsonWriter writer, string name, double value)
    {
        if (double.IsFinite(value) && value != 0) writer.WriteNumber(name, value);
    }

    // =================== Partitur ===================

    internal static void WriteScore(Utf8JsonWriter writer, Score score)
    {
        // Title and composer go through KdocPartJson.WriteOptionalString; the other four go
        // through WriteNichtLeer, which skips null and empty strings. ReadScore turns every
        // missing text back into an empty string.
        KdocPartJson.WriteOptionalString(writer, "title", score.Title);
        KdocPartJson.WriteOptionalString(writer, "composer", score.Composer);
        WriteNichtLeer(writer, "lyricist", score.Lyricist);
        WriteNichtLeer(writer, "arranger", score.Arranger);
        WriteNichtLeer(writer, "copyright", score.Copyright);
        WriteNichtLeer(writer, "dedication", score.Dedication);

        // A score without parts writes only its text fields and no "parts" array.
        if (score.Parts.Count == 0) return;
        writer.WriteStartArray("parts");
        foreach (Part part in score.Parts)
        {
            writer.WriteStartObject();
            KdocPartJson.WriteOptionalString(writer, "name", part.Name);
            KdocPartJson.WriteOptionalString(writer, "abbreviation", part.Abbreviation);
            WriteInstrument(writer, part.Instrument);
            // staffSize is left out when it is 1 and when it is not finite. ReadScore restores 1
            // for a missing, zero or negative value.
            if (double.IsFinite(part.StaffSizeFactor) && part.StaffSizeFactor != 1)
                writer.WriteNumber("staffSize", part.StaffSizeFactor);
            // staffLines 5 is the default in both directions. The reader accepts only 1 to 5 and
            // treats anything else as 5.
            if (part.StaffLines != 5) writer.WriteNumber("staffLines", part.StaffLines);
            WriteOptionalEnum(writer, "staffKind", part.Kind, StaffKind.Standard);
            // Tuning pitches carry step, octave and alter but no cents, which matches
            // ReadStringTuning; it reads no cents either.
            if (part.StringTuning.Count > 0)
            {
                writer.WriteStartArray("stringTuning");
                foreach (Pitch pitch in part.StringTuning)
                {
                    writer.WriteStartObject();
                    writer.WriteString("step", pitch.Step.ToString());
                    writer.WriteNumber("octave", pitch.Octave);
                    if (pitch.Alter != 0) writer.WriteNumber("alter", pitch.Alter);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            WritePercussion(writer, part.Percussion);
            WriteMeasures(writer, "measures", part.Measures);
            // Each extra staff becomes an object that wraps its own "measures" array. A staff with
            // no measures still writes {}, so the number of extra staves survives a round trip.
            if (part.ExtraStaves.Count > 0)
            {
                writer.WriteStartArray("extraStaves");
                foreach (IList<Measure> zusatz in part.ExtraStaves)
                {
                    writer.WriteStartObject();
                    WriteMeasures(writer, "measures", zusatz);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Rebuilds every part with the defaults the writer leaves out: empty names, staff size 1, 5
    /// lines and kind Standard. Each list passes through GedeckeltMusik, so every single list is
    /// capped at MaxMusicItems and an overflow is reported on its parent node.
    /// </summary>
    internal static Score ReadScore(KdocJson node)
    {
        var parts = new List<Part>();
        foreach (KdocJson part in GedeckeltMusik(node, "parts"))
        {
            var zusatz = new List<IList<Measure>>();
            // The extra staves are read before the Part is built because the initializer assigns
            // the finished list. Each entry reads its own "measures" key, the same layout
            // WriteScore writes.
            foreach (KdocJson staffJson in GedeckeltMusik(part, "extraStaves"))
                zusatz.Add(ReadMeasures(staffJson, "measures"));
            // The staffSize pattern keeps a value only if it is greater than 0 after
            // KdocPartJson.Endlich: 0.75 stays, while 0 or -2 become 1. staffLines outside 1 to 5
            // is replaced by 5, not clamped, so 0 gives 5 and 6 gives 5 while 3 stays 3.
            parts.Add(new Part
            {
                Name = part.String("name") ?? string.Empty,
                Abbreviation = part.String("abbreviation") ?? string.Empty,
                Instrument = ReadInstrument(part),
                StaffSizeFactor = KdocPartJson.Endlich(part.Number("staffSize", 1)) is > 0 and var gr
                    ? gr : 1,
                StaffLines = part.Integer("staffLines", 5) is >= 1 and <= 5 ? part.Integer("staffLines", 5) : 5,
                Kind = part.Enum("staffKind", StaffKind.Standard),
                StringTuning = ReadStringTuning(part),
                Percussion = ReadPercussion(part),
                Measures = ReadMeasures(part, "measures"),
                ExtraStaves = zusatz
            });
        }
        return new Score
        {
            Title = node.String("title") ?? string.Empty,
            Composer = node.String("composer") ?? string.Empty,
            Lyricist = node.String("lyricist") ?? string.Empty,
            Arranger = node.String("arranger") ?? string.Empty,
            Copyright = node.String("copyright") ?? string.Empty,
            Dedication = node.String("dedication") ?? string.Empty,
            Parts = parts
        };
    }

    /// <summary>
    /// Each tuning entry takes its step through LiesAufzaehlung with fallback C, clamps octave to
    /// -1 through 10 and alter to -4 through 4. For example, octave 12 becomes 10 and alter -6
    /// becomes -4.
    /// </summary>
    internal static IReadOnlyList<Pitch> ReadStringTuning(KdocJson part)
    {
        var result = new List<Pitch>();
        foreach (KdocJson pitch in GedeckeltMusik(part, "stringTuning"))
            result.Add(new Pitch(KdocPartJson.LiesAufzaehlung(pitch, "step", Step.C),
                Math.Clamp(pitch.Integer("octave", 4), -1, 10),
                Math.Clamp(pitch.Integer("alter", 0), -4, 4)));
        return result;
    }

    // =================== Schlagzeug ===================

    internal static void WritePercussion(Utf8JsonWriter writer, IReadOnlyList<PercussionMapping> eintraege)
    {
        // An empty mapping list writes no "percussion" key.
        if (eintraege.Count == 0) return;
        writer.WriteStartArray("percussion");
        // As with the groups, null entries are skipped before counting, and entries past
        // MaxMusicItems are skipped without a report.
        int gezaehlt = 0;
        foreach (PercussionMapping eintrag in eintraege)
        {
            if (eintrag is null) continue;
            if (gezaehlt++ >= MaxMusicItems) continue;
            writer.WriteStartObject();
            // id is always written, even when it is empty, while name is left out when empty. The
            // display pitch is always written as a full object through WritePitch.
            writer.WriteString("id", eintrag.Id);
            WriteNichtLeer(writer, "name", eintrag.Name);
            WritePitch(writer, "display", eintrag.DisplayPitch);
            // midiNote 0 is left out; ReadPercussion clamps whatever Integer returns for the key
            // into 0 through 127.
            if (eintrag.MidiNote != 0) writer.WriteNumber("midiNote", eintrag.MidiNote);
            WriteOptionalEnum(writer, "notehead", eintrag.Notehead, NoteheadShape.Normal);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// A missing display pitch falls back to C in octave 4. midiNote is clamped to 0 through 127,
    /// so 200 becomes 127 and -1 becomes 0. notehead falls back to Normal through LiesAufzaehlung.
    /// </summary>
    internal static IReadOnlyList<PercussionMapping> ReadPercussion(KdocJson part)
    {
        var result = new List<PercussionMapping>();
        foreach (KdocJson eintrag in GedeckeltMusik(part, "percussion"))
            result.Add(new PercussionMapping(eintrag.String("id") ?? string.Empty,
                eintrag.String("name") ?? string.Empty,
                ReadPitch(eintrag, "display") ?? new Pitch(Step.C, 4, 0),
                Math.Clamp(eintrag.Integer("midiNote"), 0, 127),
                KdocPartJson.LiesAufzaehlung(eintrag, "notehead", NoteheadShape.Normal)));
        return result;
    }

    // =================== Instrument ===================

    internal static void WriteInstrument(Utf8JsonWriter writer, Instrument instrument)
    {
        // The reference check comes first, and the == comparison uses whatever equality Instrument
        // defines. Either match writes no "instrument" key, and ReadInstrument then returns
        // Instrument.Neutral.
        if (ReferenceEquals(instrument, Instrument.Neutral) || instrument == Instrument.Neutral) return;
        writer.WriteStartObject("instrument");
        KdocPartJson.WriteOptionalString(writer, "name", instrument.Name);
        KdocPartJson.WriteOptionalString(writer, "abbreviation", instrument.Abbreviation);
        // The default clef and both range ends are written even at their usual values, so these
        // keys appear on every non-neutral instrument.
        writer.WriteString("defaultClef", instrument.DefaultClef.Kind.ToString());
        WritePitch(writer, "lowest", instrument.LowestSounding);
        WritePitch(writer, "highest", instrument.HighestSounding);
        // A transposition is stored only when IsTransposing holds; otherwise the reader starts
        // from Transposition.None.
        if (instrument.Transposition.IsTransposing)
        {
            writer.WriteStartObject("transposition");
            writer.WriteNumber("steps", instrument.Transposition.DiatonicSteps);
            writer.WriteNumber("semitones", instrument.Transposition.Semitones);
            writer.WriteEndObject();
        }
        // staffCount 1 is left out and read back as 1; family Unspecified is left out and read
        // back as Unspecified.
        if (instrument.StaffCount != 1) writer.WriteNumber("staffCount", instrument.StaffCount);
        if (instrument.Family != InstrumentFamily.Unspecified)
            writer.WriteString("family", instrument.Family.ToString());
        // Each staff clef is written by its kind name only, as an array of strings.
        if (instrument.StaffClefs.Count > 0)
        {
            writer.WriteStartArray("staffClefs");
            foreach (Clef clef in instrument.StaffClefs) writer.WriteStringValue(clef.Kind.ToString());
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing "instrument" object gives Instrument.Neutral. The fallbacks are clef Treble,
    /// lowest C in octave -1, highest B in octave 9 and no transposition. staffCount is clamped to
    /// 1 through 16, so 0 becomes 1 and 20 becomes 16.
    /// </summary>
    internal static Instrument ReadInstrument(KdocJson part)
    {
        if (!part.Has("instrument")) return Instrument.Neutral;
        KdocJson iJson = part.Child("instrument");

        Transposition transposition = Transposition.None;
        if (iJson.Has("transposition"))
        {
            KdocJson tJson = iJson.Child("transposition");
            transposition = new Transposition(tJson.Integer("steps"), tJson.Integer("semitones"));
        }
        var staffClefs = new List<Clef>();
        // Staff clef names pass through NachName, which reports an unknown name under "staffClefs"
        // and uses Treble instead, so the entry is kept. The default clef goes through
        // KdocPartJson.LiesAufzaehlung instead.
        foreach (string wert in iJson.Strings("staffClefs"))
            staffClefs.Add(new Clef(NachName(iJson, "staffClefs", wert, ClefKind.Treble)));

        return new Instrument(
            iJson.String("name") ?? string.Empty,
            iJson.String("abbreviation") ?? string.Empty,
            new Clef(KdocPartJson.LiesAufzaehlung(iJson, "defaultClef", ClefKind.Treble)),
            ReadPitch(iJson, "lowest") ?? new Pitch(Step.C, -1, 0),
            ReadPitch(iJson, "highest") ?? new Pitch(Step.B, 9, 0),
            transposition,
            Math.Clamp(iJson.Integer("staffCount", 1), 1, 16))
        {
            // StaffClefs and Family are not constructor parameters, so they are set in the
            // initializer after construction.
            StaffClefs = staffClefs,
            Family = KdocPartJson.LiesAufzaehlung(iJson, "family", InstrumentFamily.Unspecified)
        };
    }

    // =================== Takte ===================

    internal static void WriteMeasures(Utf8JsonWriter writer, string name, IList<Measure> measures)
    {
        // An empty measure list writes no key. A part without measures therefore has no "measures"
        // array, and an extra staff without measures is an empty object.
        if (measures.Count == 0) return;
        writer.WriteStartArray(name);
        // Each measure object holds only what differs from its defaults. clef, key, time, volta
        // and footnote are written only when set, and ReadMeasures uses Has to turn their absence
        // back into null.
        foreach (Measure measure in measures)
        {
            writer.WriteStartObject();
            if (measure.Number != 0) writer.WriteNumber("number", measure.Number);
            if (measure.Clef is { } clef) writer.WriteString("clef", clef.Kind.ToString());
            // The key is stored as its Fifths count; the reader clamps it to -7 through 7.
            if (measure.Key is { } key) writer.WriteNumber("key", key.Fifths);
            // A time signature always writes both beats and beatType; the reader falls back to 4
            // for either one if it is missing.
            if (measure.Time is { } time)
            {
                writer.WriteStartObject("time");
                writer.WriteNumber("beats", time.Beats);
                writer.WriteNumber("beatType", time.BeatType);
                writer.WriteEndObject();
            }
            KdocPartJson.WriteOptionalString(writer, "tempoText", measure.TempoText);
            KdocPartJson.WriteOptionalString(writer, "expressionText", measure.ExpressionText);
            // The two barlines have different defaults, None on the left and Regular on the right.
            // ReadMeasures uses the same pair, so swapping them would change every measure on
            // reading.
            WriteOptionalEnum(writer, "barlineLeft", measure.BarlineLeft, BarlineStyle.None);
            WriteOptionalEnum(writer, "barlineRight", measure.BarlineRight, BarlineStyle.Regular);
            if (measure.RepeatTimes != 0) writer.WriteNumber("repeatTimes", measure.RepeatTimes);
            if (measure.Volta is { } volta)
            {
                writer.WriteStartObject("volta");
                KdocPartJson.WriteOptionalString(writer, "numbers", volta.Numbers);
                // The volta position is always written by name, while the numbers text is written
                // only when present and openEnd only when true.
                writer.WriteString("position", volta.Position.ToString());
                if (volta.OpenEnd) writer.WriteBoolean("openEnd", true);
                writer.WriteEndObject();
            }
            // The rehearsal mark is compared by Length, so an empty mark writes nothing and reads
            // back as an empty string.
            if (measure.RehearsalMark.Length > 0) writer.WriteString("rehearsal", measure.RehearsalMark);
            if (measure.Jumps.Count > 0)
            {
                writer.WriteStartArray("jumps");
                // Jumps are written by their enum names; ReadMeasures drops names it cannot parse
                // and drops None.
                foreach (JumpMark jump in measure.Jumps) writer.WriteStringValue(jump.ToString());
                writer.WriteEndArray();
            }
            if (measure.Pickup) writer.WriteBoolean("pickup", true);
            if (measure.SystemBreakBefore) writer.WriteBoolean("systemBreak", true);
            if (measure.PageBreakBefore) writer.WriteBoolean("pageBreak", true);
            if (double.IsFinite(measure.SystemDistanceBefore) && measure.SystemDistanceBefore != 0)
                writer.WriteNumber("systemDistance", measure.SystemDistanceBefore);
            if (measure.Footnote is { } footnote)
            {
                writer.WriteStartObject("footnote");
                WriteNichtLeer(writer, "mark", footnote.Mark);
                WriteNichtLeer(writer, "text", footnote.Text);
                writer.WriteEndObject();
            }
            // A voice with no elements still writes an empty object, so the number of voices in a
            // measure survives a round trip.
            if (measure.Voices.Count > 0)
            {
                writer.WriteStartArray("voices");
                foreach (Voice voice in measure.Voices)
                {
                    writer.WriteStartObject();
                    if (voice.Elements.Count > 0)
                    {
                        writer.WriteStartArray("elements");
                        foreach (MusicElement element in voice.Elements) WriteElement(writer, element);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Measures, voices and elements each pass through GedeckeltMusik, so the cap applies to each
    /// list separately, not to the total. Voices and elements are built before the Measure because
    /// the initializer assigns finished lists.
    /// </summary>
    internal static List<Measure> ReadMeasures(KdocJson node, string name)
    {
        var measures = new List<Measure>();
        foreach (KdocJson measureJson in GedeckeltMusik(node, name))
        {
            var voices = new List<Voice>();
            foreach (KdocJson voiceJson in GedeckeltMusik(measureJson, "voices"))
            {
                var elements = new List<MusicElement>();
                foreach (KdocJson element in GedeckeltMusik(voiceJson, "elements"))
                    elements.Add(ReadElement(element));
                voices.Add(new Voice { Elements = elements });
            }
            TimeSignature? time = null;
            if (measureJson.Has("time"))
            {
                KdocJson tJson = measureJson.Child("time");
                // The fallback passed for both beats and beatType is 4, used when the "time"
                // object exists but lacks a key.
                time = new TimeSignature(tJson.Integer("beats", 4), tJson.Integer("beatType", 4));
            }
            Volta? volta = null;
            if (measureJson.Has("volta"))
            {
                KdocJson vJson = measureJson.Child("volta");
                // The volta position falls back to None and openEnd to the Boolean default;
                // numbers becomes an empty string when missing.
                volta = new Volta(vJson.String("numbers") ?? string.Empty,
                    vJson.Enum("position", VoltaPosition.None))
                {
                    OpenEnd = vJson.Boolean("openEnd")
                };
            }
            var jumps = new List<JumpMark>();
            foreach (string wert in measureJson.Strings("jumps"))
            {
                // Jump names are parsed case-sensitively. Enum.IsDefined drops numeric strings
                // that TryParse accepts but that name no declared member, and None is dropped
                // because it marks no jump. Unknown names are skipped silently here, unlike in
                // NachName.
                if (!Enum.TryParse(wert, false, out JumpMark jump) || !Enum.IsDefined(jump) || jump == JumpMark.None)
                    continue;
                jumps.Add(jump);
            }
            MusicFootnote? footnote = null;
            if (measureJson.Has("footnote"))
            {
                KdocJson fJson = measureJson.Child("footnote");
                // A footnote object with neither key still becomes a MusicFootnote with two empty
                // strings.
                footnote = new MusicFootnote(fJson.String("mark") ?? string.Empty, fJson.String("text") ?? string.Empty);
            }
            // The clef is built only when "clef" is present, with Treble as the Enum fallback. The
            // key is clamped to -7 through 7, so 9 becomes 7. A negative repeatTimes becomes 0,
            // and systemDistance passes through KdocPartJson.Endlich.
            measures.Add(new Measure
            {
                Number = measureJson.Integer("number"),
                Clef = measureJson.Has("clef") ? new Clef(measureJson.Enum("clef", ClefKind.Treble)) : null,
                Key = measureJson.Has("key")
                    ? new KeySignature(Math.Clamp(measureJson.Integer("key"), -7, 7)) : null,
                Time = time,
                TempoText = measureJson.String("tempoText") ?? string.Empty,
                ExpressionText = measureJson.String("expressionText") ?? string.Empty,
                Voices = voices,
                BarlineLeft = measureJson.Enum("barlineLeft", BarlineStyle.None),
                BarlineRight = measureJson.Enum("barlineRight", BarlineStyle.Regular),
                RepeatTimes = Math.Max(0, measureJson.Integer("repeatTimes")),
                Volta = volta,
                RehearsalMark = measureJson.String("rehearsal") ?? string.Empty,
                Jumps = jumps,
                Pickup = measureJson.Boolean("pickup"),
                Footnote = footnote,
                SystemBreakBefore = measureJson.Boolean("systemBreak"),
                PageBreakBefore = measureJson.Boolean("pageBreak"),
                SystemDistanceBefore = KdocPartJson.Endlich(measureJson.Number("systemDistance"))
            });
        }
        return measures;
    }

    // =================== Element ===================
    //
    // Der Zweig haengt am Feld "kind": "rest" ist eine Pause, alles andere eine Note. Ein nicht geschriebenes
    // Feld heisst die Vorgabe.

    internal static void WriteElement(Utf8JsonWriter writer, MusicElement element)
    {
        // The fields shared by rests and notes come first, then the switch adds the fields of each
        // type. kind is "rest" only for a MusicRest and "note" for every other element.
        writer.WriteStartObject();
        writer.WriteString("kind", element is MusicRest ? "rest" : "note");
        // The duration value is always written by name; dots are written only when not 0.
        // ReadElement clamps dots to 0 through 4.
        writer.WriteStartObject("duration");
        writer.WriteString("value", element.Duration.Value.ToString());
        if (element.Duration.Dots != 0) writer.WriteNumber("dots", element.Duration.Dots);
        writer.WriteEndObject();

        WriteOptionalEnum(writer, "dynamic", element.Dynamic, DynamicLevel.None);
        WriteOptionalEnum(writer, "wedge", element.Wedge, WedgeMode.None);
        WriteOptionalEnum(writer, "ottava", element.Ottava, OttavaMode.None);
        WriteOptionalEnum(writer, "pedal", element.Pedal, PedalMode.None);
        if (element.BreathAfter) writer.WriteBoolean("breathAfter", true);
        // tempoBpm is written only when it is positive and finite, so 0 and negative tempos are
        // not stored.
        if (element.TempoBpm > 0 && double.IsFinite(element.TempoBpm))
            writer.WriteNumber("tempoBpm", element.TempoBpm);
        WriteOptionalEnum(writer, "tempoRamp", element.TempoRamp, TempoRamp.None);
        // Tuplets are always written as the "tuplets" array, never as the single "tuplet" object
        // that ReadElement also accepts.
        if (element.Tuplets.Count > 0)
        {
            writer.WriteStartArray("tuplets");
            foreach (TupletSpan tuplet in element.Tuplets)
            {
                writer.WriteStartObject();
                writer.WriteNumber("actual", tuplet.ActualNotes);
                writer.WriteNumber("normal", tuplet.NormalNotes);
                writer.WriteString("position", tuplet.Position.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (element.Hidden) writer.WriteBoolean("hidden", true);
        if (element.Directions.Count > 0)
        {
            writer.WriteStartArray("directions");
            int gezaehlt = 0;
            foreach (MusicDirection direction in element.Directions)
            {
                // Null directions are checked first, so they do not count toward the cap;
                // directions past MaxMusicItems are skipped without a report.
                if (direction is null || gezaehlt++ >= MaxMusicItems) continue;
                writer.WriteStartObject();
                writer.WriteString("text", direction.Text);
                WriteOptionalEnum(writer, "style", direction.Style, DirectionStyle.Expression);
                WriteOptionalEnum(writer, "placement", direction.Placement, DirectionPlacement.Default);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        // Only MusicRest and Note have a case here, so an element of any other subtype writes just
        // the shared fields.
        switch (element)
        {
            case MusicRest rest:
                if (rest.FullMeasure) writer.WriteBoolean("fullMeasure", true);
                // multiMeasureCount 0 is left out; the reader turns negative values into 0.
                if (rest.MultiMeasureCount != 0) writer.WriteNumber("multiMeasureCount", rest.MultiMeasureCount);
                break;
            case Note note:
                WriteNoteFields(writer, note);
                break;
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the fields that only notes have, each left out at the same default ReadElement uses,
    /// such as beam Automatic, syllabic Single, verse 1 and firstFret 1.
    /// </summary>
    internal static void WriteNoteFields(Utf8JsonWriter writer, Note note)
    {
        if (note.Pitches.Count > 0)
        {
            writer.WriteStartArray("pitches");
            foreach (Pitch pitch in note.Pitches)
            {
                writer.WriteStartObject();
                writer.WriteString("step", pitch.Step.ToString());
                writer.WriteNumber("octave", pitch.Octave);
                if (pitch.Alter != 0) writer.WriteNumber("alter", pitch.Alter);
                // Note pitches carry cents, unlike tuning pitches; ReadElement clamps cents to
                // -200 through 200.
                if (pitch.Cents != 0) writer.WriteNumber("cents", pitch.Cents);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        WriteOptionalEnum(writer, "accidental", note.Accidental, Accidental.None);
        // Enum lists are written in full, default values included, and skipped only when empty.
        WriteEnumArray(writer, "chordAccidentals", note.ChordAccidentals);
        WriteOptionalEnum(writer, "notehead", note.Notehead, NoteheadShape.Normal);
        if (note.Cue) writer.WriteBoolean("cue", true);
        if (note.Unpitched) writer.WriteBoolean("unpitched", true);
        WriteNichtLeer(writer, "percussionId", note.PercussionId);
        WriteEnumArray(writer, "techniques", note.Techniques);
        WriteOptionalEnum(writer, "arpeggio", note.Arpeggio, ArpeggioMode.None);
        WriteOptionalEnum(writer, "slide", note.Slide, SlideMode.None);
        WriteOptionalEnum(writer, "tremolo", note.Tremolo, TremoloMode.None);
        if (note.TremoloStrokes != 0) writer.WriteNumber("tremoloStrokes", note.TremoloStrokes);
        WriteOptionalEnum(writer, "tie", note.Tie, TieMode.None);
        WriteOptionalEnum(writer, "beam", note.Beam, BeamMode.Automatic);
        WriteOptionalEnum(writer, "grace", note.Grace, GraceKind.None);
        // StemUp has three states: null writes nothing, and ReadElement's Has check turns that
        // back into null, while true and false are both written.
        if (note.StemUp is { } stemUp) writer.WriteBoolean("stemUp", stemUp);
        WriteEnumArray(writer, "articulations", note.Articulations);
        WriteEnumArray(writer, "ornaments", note.Ornaments);
        WriteOptionalEnum(writer, "slur", note.Slur, SlurMode.None);
        if (note.Lyrics.Count > 0)
        {
            writer.WriteStartArray("lyrics");
            foreach (LyricSyllable syllable in note.Lyrics)
            {
                writer.WriteStartObject();
                writer.WriteString("text", syllable.Text);
                // Verse 1 is left out; the reader falls back to 1 and turns smaller values into 1.
                if (syllable.Verse != 1) writer.WriteNumber("verse", syllable.Verse);
                WriteOptionalEnum(writer, "syllabic", syllable.Syllabic, SyllabicKind.Single);
                if (syllable.Extend) writer.WriteBoolean("extend", true);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        KdocPartJson.WriteOptionalString(writer, "chordSymbol", note.ChordSymbol);
        KdocPartJson.WriteOptionalString(writer, "fingering", note.Fingering);
        if (note.TabPositions.Count > 0)
        {
            writer.WriteStartArray("tabPositions");
            foreach (TabPosition position in note.TabPositions)
            {
                writer.WriteStartObject();
                writer.WriteNumber("string", position.StringNumber);
                writer.WriteNumber("fret", position.Fret);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (note.ChordDiagram is { } diagram)
        {
            writer.WriteStartObject("chordDiagram");
            writer.WriteStartArray("frets");
            // Frets are written as given, with no range check, and read back the same way.
            foreach (int fret in diagram.Frets) writer.WriteNumberValue(fret);
            writer.WriteEndArray();
            if (diagram.FirstFret != 1) writer.WriteNumber("firstFret", diagram.FirstFret);
            // Fingers are written only when the list is not null and not empty, and
            // ReadChordDiagram turns an empty array back into null.
            if (diagram.Fingers is { Count: > 0 } fingers)
            {
                writer.WriteStartArray("fingers");
                foreach (int finger in fingers) writer.WriteNumberValue(finger);
                writer.WriteEndArray();
            }
            // barreFret 0 means no barre. When it is not 0, all three barre values are written
            // together.
            if (diagram.BarreFret != 0)
            {
                writer.WriteNumber("barreFret", diagram.BarreFret);
                writer.WriteNumber("barreFrom", diagram.BarreFrom);
                writer.WriteNumber("barreTo", diagram.BarreTo);
            }
            writer.WriteEndObject();
        }
        if (note.FiguredBass.Count > 0)
        {
            writer.WriteStartArray("figuredBass");
            // Figured-bass symbols are written as plain strings and read back with Strings.
            foreach (string symbol in note.FiguredBass) writer.WriteStringValue(symbol);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Reads the shared fields first, then branches on "kind". Only the exact ordinal string "rest"
    /// yields a MusicRest, so a missing kind or "Rest" reads as a Note. The shared values are
    /// copied into both initializers, so a new shared field must be added to both.
    /// </summary>
    internal static MusicElement ReadElement(KdocJson node)
    {
        // A missing "duration" object gives a quarter note with no dots. Inside the object, value
        // falls back to Quarter and dots are clamped to 0 through 4, so 7 becomes 4.
        var duration = new NoteDuration(DurationValue.Quarter, 0);
        if (node.Has("duration"))
        {
            KdocJson dJson = node.Child("duration");
            duration = new NoteDuration(dJson.Enum("value", DurationValue.Quarter),
                Math.Clamp(dJson.Integer("dots", 0), 0, 4));
        }
        DynamicLevel dynamic = node.Enum("dynamic", DynamicLevel.None);
        WedgeMode wedge = node.Enum("wedge", WedgeMode.None);
        OttavaMode ottava = node.Enum("ottava", OttavaMode.None);
        PedalMode pedal = node.Enum("pedal", PedalMode.None);
        bool breath = node.Boolean("breathAfter");
        bool hidden = node.Boolean("hidden");
        double tempoBpm = KdocPartJson.Endlich(node.Number("tempoBpm"));
        TempoRamp tempoRamp = node.Enum("tempoRamp", TempoRamp.None);
        var directions = new List<MusicDirection>();
        foreach (KdocJson direction in GedeckeltMusik(node, "directions"))
            directions.Add(new MusicDirection(direction.String("text") ?? string.Empty)
            {
                Style = direction.Enum("style", DirectionStyle.Expression),
                Placement = direction.Enum("placement", DirectionPlacement.Default)
            });

        var tuplets = new List<TupletSpan>();
        foreach (KdocJson tuplet in GedeckeltMusik(node, "tuplets")) tuplets.Add(LiesNtole(tuplet));
        // The single "tuplet" object is read only when the "tuplets" array yielded no entry. When
        // both are present, the array wins.
        if (tuplets.Count == 0 && node.Has("tuplet"))
            tuplets.Add(LiesNtole(node.Child("tuplet")));

        if (string.Equals(node.String("kind"), "rest", StringComparison.Ordinal))
        {
            return new MusicRest
            {
                Tuplets = tuplets,
                Duration = duration,
                Dynamic = dynamic,
                Wedge = wedge,
                Ottava = ottava,
                Pedal = pedal,
                BreathAfter = breath,
                Directions = directions,
                Hidden = hidden,
                TempoBpm = tempoBpm,
                TempoRamp = tempoRamp,
                FullMeasure = node.Boolean("fullMeasure"),
                MultiMeasureCount = Math.Max(0, node.Integer("multiMeasureCount"))
            };
        }

        // Pitch octave is clamped to -1 through 10, alter to -4 through 4 and cents to -200
        // through 200; for example, cents 250 becomes 200.
        var pitches = new List<Pitch>();
        foreach (KdocJson pitch in GedeckeltMusik(node, "pitches"))
            pitches.Add(new Pitch(pitch.Enum("step", Step.C),
                Math.Clamp(pitch.Integer("octave", 4), -1, 10),
                Math.Clamp(pitch.Integer("alter", 0), -4, 4))
            {
                Cents = Math.Clamp(pitch.Integer("cents", 0), -200, 200)
            });

        var lyrics = new List<LyricSyllable>();
        // Verse is at least 1, so 0 becomes 1, and syllabic falls back to Single.
        foreach (KdocJson lyric in GedeckeltMusik(node, "lyrics"))
            lyrics.Add(new LyricSyllable(lyric.String("text") ?? string.Empty,
                Math.Max(1, lyric.Integer("verse", 1)),
                lyric.Enum("syllabic", SyllabicKind.Single),
                lyric.Boolean("extend")));

        // An unknown name in an enum list is replaced, entry by entry, with Accidental.None,
        // Staccato, Trill or Harmonic, and NachName records an error. tremoloStrokes is clamped to
        // 0 through 5. stemUp is null only when the key is missing.
        return new Note
        {
            Duration = duration,
            Dynamic = dynamic,
            Wedge = wedge,
            Ottava = ottava,
            Pedal = pedal,
            BreathAfter = breath,
            Directions = directions,
            Hidden = hidden,
            TempoBpm = tempoBpm,
            TempoRamp = tempoRamp,
            Pitches = pitches,
            Accidental = node.Enum("accidental", Accidental.None),
            ChordAccidentals = LiesEnumListe(node, "chordAccidentals", Accidental.None),
            Tie = node.Enum("tie", TieMode.None),
            Beam = node.Enum("beam", BeamMode.Automatic),
            Grace = node.Enum("grace", GraceKind.None),
            StemUp = node.Has("stemUp") ? node.Boolean("stemUp") : null,
            Tuplets = tuplets,
            Articulations = LiesEnumListe(node, "articulations", Articulation.Staccato),
            Ornaments = LiesEnumListe(node, "ornaments", Ornament.Trill),
            Slur = node.Enum("slur", SlurMode.None),
            Lyrics = lyrics,
            Notehead = node.Enum("notehead", NoteheadShape.Normal),
            Techniques = LiesEnumListe(node, "techniques", PlayingTechnique.Harmonic),
            Arpeggio = node.Enum("arpeggio", ArpeggioMode.None),
            Slide = node.Enum("slide", SlideMode.None),
            Tremolo = node.Enum("tremolo", TremoloMode.None),
            TremoloStrokes = Math.Clamp(node.Integer("tremoloStrokes"), 0, 5),
            Cue = node.Boolean("cue"),
            Unpitched = node.Boolean("unpitched"),
            PercussionId = node.String("percussionId") ?? string.Empty,
            ChordSymbol = node.String("chordSymbol") ?? string.Empty,
            Fingering = node.String("fingering") ?? string.Empty,
            FiguredBass = node.Strings("figuredBass"),
            TabPositions = ReadTabPositions(node),
            ChordDiagram = ReadChordDiagram(node)
        };
    }

    /// <summary>
    /// The string number falls back to 1 and is clamped to 1 through 64; the fret is clamped to 0
    /// through 99. For example, string 0 becomes 1 and fret 120 becomes 99.
    /// </summary>
    internal static IReadOnlyList<TabPosition> ReadTabPositions(KdocJson node)
    {
        var result = new List<TabPosition>();
        foreach (KdocJson position in GedeckeltMusik(node, "tabPositions"))
            result.Add(new TabPosition(Math.Clamp(position.Integer("string", 1), 1, 64),
                Math.Clamp(position.Integer("fret"), 0, 99)));
        return result;
    }

    /// <summary>
    /// Frets are taken as read. An empty fingers array becomes null, matching the writer, which
    /// leaves out empty fingers. firstFret is clamped to 1 through 30, barreFret to 0 through 30,
    /// and barreFrom and barreTo to 0 through 64.
    /// </summary>
    internal static ChordDiagram? ReadChordDiagram(KdocJson node)
    {
        if (!node.Has("chordDiagram")) return null;
        KdocJson diagram = node.Child("chordDiagram");
        var frets = diagram.Integers("frets");
        var fingers = diagram.Integers("fingers");
        return new ChordDiagram(frets,
            Math.Clamp(diagram.Integer("firstFret", 1), 1, 30),
            fingers.Count > 0 ? fingers : null,
            Math.Clamp(diagram.Integer("barreFret"), 0, 30),
            Math.Clamp(diagram.Integer("barreFrom"), 0, 64),
            Math.Clamp(diagram.Integer("barreTo"), 0, 64));
    }

    /// <summary>
    /// Skips both null and empty strings, so either one reads back as an empty string through the
    /// readers' null fallback.
    /// </summary>
    internal static void WriteNichtLeer(Utf8JsonWriter writer, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value)) writer.WriteString(name, value);
    }

    /// <summary>
    /// Always writes the object with step and octave; alter and cents are left out at 0. ReadPitch
    /// clamps all four on the way back.
    /// </summary>
    internal static void WritePitch(Utf8JsonWriter writer, string name, Pitch pitch)
    {
        writer.WriteStartObject(name);
        writer.WriteString("step", pitch.Step.ToString());
        writer.WriteNumber("octave", pitch.Octave);
        if (pitch.Alter != 0) writer.WriteNumber("alter", pitch.Alter);
        if (pitch.Cents != 0) writer.WriteNumber("cents", pitch.Cents);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns null when the key is missing, so each caller picks its own fallback: C in octave 4
    /// for a percussion display, C in octave -1 and B in octave 9 for instrument ranges.
    /// </summary>
    internal static Pitch? ReadPitch(KdocJson node, string name)
    {
        if (!node.Has(name)) return null;
        KdocJson pJson = node.Child(name);
        return new Pitch(KdocPartJson.LiesAufzaehlung(pJson, "step", Step.C), Math.Clamp(pJson.Integer("octave", 4), -1, 10),
            Math.Clamp(pJson.Integer("alter"), -4, 4))
        { Cents = Math.Clamp(pJson.Integer("cents"), -200, 200) };
    }

    /// <summary>
    /// Compares through the generic default comparer and writes the member name from ToString only
    /// when the value differs from vorgabe.
    /// </summary>
    internal static void WriteOptionalEnum<TEnum>(Utf8JsonWriter writer, string name, TEnum wert, TEnum vorgabe)
        where TEnum : struct, Enum
    {
        if (!EqualityComparer<TEnum>.Default.Equals(wert, vorgabe)) writer.WriteString(name, wert.ToString());
    }

    /// <summary>
    /// Writes every entry, defaults included; an empty list writes no key.
    /// </summary>
    internal static void WriteEnumArray<TEnum>(Utf8JsonWriter writer, string name, IReadOnlyList<TEnum> werte)
        where TEnum : struct, Enum
    {
        if (werte.Count == 0) return;
        writer.WriteStartArray(name);
        foreach (TEnum wert in werte) writer.WriteStringValue(wert.ToString());
        writer.WriteEndArray();
    }

    /// <summary>
    /// Every string is converted through NachName. An unknown entry becomes vorgabe instead of
    /// being dropped, so the list keeps the same length as the array in the document.
    /// </summary>
    internal static List<TEnum> LiesEnumListe<TEnum>(KdocJson node, string name, TEnum vorgabe)
        where TEnum : struct, Enum
    {
        var result = new List<TEnum>();
        foreach (string wert in node.Strings(name)) result.Add(NachName(node, name, wert, vorgabe));
        return result;
    }

    // Ein Wort, das kein Wert der Aufzaehlung ist — ein anderer Name, ein Tippfehler —: den Fehler melden und
    // die Vorgabe nehmen, statt es stumm hinzunehmen.
    internal static TEnum NachName<TEnum>(KdocJson node, string feld, string text, TEnum vorgabe)
        where TEnum : struct, Enum
    {
        // TryParse runs with ignoreCase false, so "treble" and "Treble" are different words.
        // IsDefined rejects numbers and flag combinations that parse but name no single declared
        // member.
        if (Enum.TryParse(text, false, out TEnum wert) && Enum.IsDefined(wert)) return wert;
        // The error is recorded on the node under the field name, and reading goes on with the
        // default instead of stopping.
        node.Error(feld, $"'{text}' ist kein bekannter Wert von {typeof(TEnum).Name}; es gilt '{vorgabe}'.");
        return vorgabe;
    }

    /// <summary>
    /// actual falls back to 3 and normal to 2, and both are at least 1, so "actual": 0 gives 1.
    /// position falls back to None through LiesAufzaehlung.
    /// </summary>
    internal static TupletSpan LiesNtole(KdocJson t) =>
        new(Math.Max(1, t.Integer("actual", 3)), Math.Max(1, t.Integer("normal", 2)),
            KdocPartJson.LiesAufzaehlung(t, "position", TupletPosition.None));

    // Liefert hoechstens MaxMusicItems Eintraege einer Liste; ist sie laenger, wird das gemeldet und der Rest
    // uebergangen.
    internal static IEnumerable<KdocJson> GedeckeltMusik(KdocJson node, string name)
    {
        // Because this is an iterator, the count and the error happen only while the caller
        // enumerates. Reaching entry MaxMusicItems + 1 records one Error on the parent node under
        // the list's key and ends the sequence. By then the caller has already handled the first
        // MaxMusicItems entries.
        int gezaehlt = 0;
        foreach (KdocJson eintrag in node.Items(name))
        {
            // The pre-increment makes the first entry count 1, so exactly MaxMusicItems entries
            // are returned before the check trips.
            if (++gezaehlt > MaxMusicItems)
            {
                node.Error(name, $"Die Liste '{name}' hat mehr als {MaxMusicItems} Eintraege; der Rest wurde uebergangen.");
                yield break;
            }
            yield return eintrag;
        }
    }

    // Die Regeln der Notenschrift, die geschrieben und gelesen werden — Schluessel, Getter und der Schritt, der
    // eine geaenderte Fassung daraus macht.
    internal static readonly (string Name, Func<EngravingRules, double> Get, Func<EngravingRules, double, EngravingRules> With)[] MusicRuleNumbers =
    [
        ("staffLineThickness", static r => r.StaffLineThickness, static (r, v) => r with { StaffLineThickness = v }),
        ("stemThickness", static r => r.StemThickness, static (r, v) => r with { StemThickness = v }),
        ("barlineThickness", static r => r.BarlineThickness, static (r, v) => r with { BarlineThickness = v }),
        ("ledgerLineThickness", static r => r.LedgerLineThickness, static (r, v) => r with { LedgerLineThickness = v }),
        ("noteheadWidth", static r => r.NoteheadWidth, static (r, v) => r with { NoteheadWidth = v }),
        ("ledgerLineExtension", static r => r.LedgerLineExtension, static (r, v) => r with { LedgerLineExtension = v }),
        ("stemLength", static r => r.StemLength, static (r, v) => r with { StemLength = v }),
        ("beamThickness", static r => r.BeamThickness, static (r, v) => r with { BeamThickness = v }),
        ("beamGap", static r => r.BeamGap, static (r, v) => r with { BeamGap = v }),
        ("maxBeamSlope", static r => r.MaxBeamSlope, static (r, v) => r with { MaxBeamSlope = v }),
        ("accidentalGap", static r => r.AccidentalGap, static (r, v) => r with { AccidentalGap = v }),
        ("minimumNoteSpace", static r => r.MinimumNoteSpace, static (r, v) => r with { MinimumNoteSpace = v }),
        ("spacingUnit", static r => r.SpacingUnit, static (r, v) => r with { SpacingUnit = v }),
        ("spacingExponent", static r => r.SpacingExponent, static (r, v) => r with { SpacingExponent = v }),
        ("measureLeftPadding", static r => r.MeasureLeftPadding, static (r, v) => r with { MeasureLeftPadding = v }),
        ("measureRightPadding", static r => r.MeasureRightPadding, static (r, v) => r with { MeasureRightPadding = v }),
        ("systemGap", static r => r.SystemGap, static (r, v) => r with { SystemGap = v }),
        ("clefWidth", static r => r.ClefWidth, static (r, v) => r with { ClefWidth = v }),
        ("keyAccidentalWidth", static r => r.KeyAccidentalWidth, static (r, v) => r with { KeyAccidentalWidth = v }),
        ("timeSignatureWidth", static r => r.TimeSignatureWidth, static (r, v) => r with { TimeSignatureWidth = v }),
        ("graceScale", static r => r.GraceScale, static (r, v) => r with { GraceScale = v }),
        ("tieThickness", static r => r.TieThickness, static (r, v) => r with { TieThickness = v }),
        ("tieGap", static r => r.TieGap, static (r, v) => r with { TieGap = v }),
        ("tieVerticalOffset", static r => r.TieVerticalOffset, static (r, v) => r with { TieVerticalOffset = v }),
        ("tieBulge", static r => r.TieBulge, static (r, v) => r with { TieBulge = v }),
        ("tieStubLength", static r => r.TieStubLength, static (r, v) => r with { TieStubLength = v }),
        ("secondaryVoiceRestOffset", static r => r.SecondaryVoiceRestOffset, static (r, v) => r with { SecondaryVoiceRestOffset = v }),
        ("lineWidthPoints", static r => r.LineWidthPoints, static (r, v) => r with { LineWidthPoints = v }),
        ("pageHeightPoints", static r => r.PageHeightPoints, static (r, v) => r with { PageHeightPoints = v }),
        ("lineGap", static r => r.LineGap, static (r, v) => r with { LineGap = v }),
        ("partNameSize", static r => r.PartNameSize, static (r, v) => r with { PartNameSize = v }),
        ("partNameGap", static r => r.PartNameGap, static (r, v) => r with { PartNameGap = v }),
        ("bracketGap", static r => r.BracketGap, static (r, v) => r with { BracketGap = v }),
        ("bracketThickness", static r => r.BracketThickness, static (r, v) => r with { BracketThickness = v }),
        ("braceThickness", static r => r.BraceThickness, static (r, v) => r with { BraceThickness = v }),
        ("slurThickness", static r => r.SlurThickness, static (r, v) => r with { SlurThickness = v }),
        ("slurBulge", static r => r.SlurBulge, static (r, v) => r with { SlurBulge = v }),
        ("slurVerticalOffset", static r => r.SlurVerticalOffset, static (r, v) => r with { SlurVerticalOffset = v }),
        ("articulationGap", static r => r.ArticulationGap, static (r, v) => r with { ArticulationGap = v }),
        ("articulationStep", static r => r.ArticulationStep, static (r, v) => r with { ArticulationStep = v }),
        ("fermataOffset", static r => r.FermataOffset, static (r, v) => r with { FermataOffset = v }),
        ("ornamentOffset", static r => r.OrnamentOffset, static (r, v) => r with { OrnamentOffset = v }),
        ("dynamicsOffsetBelow", static r => r.DynamicsOffsetBelow, static (r, v) => r with { DynamicsOffsetBelow = v }),
        ("dynamicsOffsetAbove", static r => r.DynamicsOffsetAbove, static (r, v) => r with { DynamicsOffsetAbove = v }),
        ("dynamicsSize", static r => r.DynamicsSize, static (r, v) => r with { DynamicsSize = v }),
        ("hairpinHeight", static r => r.HairpinHeight, static (r, v) => r with { HairpinHeight = v }),
        ("hairpinThickness", static r => r.HairpinThickness, static (r, v) => r with { HairpinThickness = v }),
        ("hairpinStubLength", static r => r.HairpinStubLength, static (r, v) => r with { HairpinStubLength = v }),
        ("ottavaOffset", static r => r.OttavaOffset, static (r, v) => r with { OttavaOffset = v }),
        ("ottavaSize", static r => r.OttavaSize, static (r, v) => r with { OttavaSize = v }),
        ("pedalOffset", static r => r.PedalOffset, static (r, v) => r with { PedalOffset = v }),
        ("lyricOffset", static r => r.LyricOffset, static (r, v) => r with { LyricOffset = v }),
        ("lyricLineGap", static r => r.LyricLineGap, static (r, v) => r with { LyricLineGap = v }),
        ("lyricSize", static r => r.LyricSize, static (r, v) => r with { LyricSize = v }),
        ("chordSymbolOffset", static r => r.ChordSymbolOffset, static (r, v) => r with { ChordSymbolOffset = v }),
        ("chordSymbolSize", static r => r.ChordSymbolSize, static (r, v) => r with { ChordSymbolSize = v }),
        ("tempoOffset", static r => r.TempoOffset, static (r, v) => r with { TempoOffset = v }),
        ("tempoSize", static r => r.TempoSize, static (r, v) => r with { TempoSize = v }),
        ("fingeringSize", static r => r.FingeringSize, static (r, v) => r with { FingeringSize = v }),
        ("fingeringGap", static r => r.FingeringGap, static (r, v) => r with { FingeringGap = v }),
        ("figuredBassOffset", static r => r.FiguredBassOffset, static (r, v) => r with { FiguredBassOffset = v }),
        ("figuredBassLineGap", static r => r.FiguredBassLineGap, static (r, v) => r with { FiguredBassLineGap = v }),
        ("figuredBassSize", static r => r.FiguredBassSize, static (r, v) => r with { FiguredBassSize = v }),
        ("multiRestBarWidth", static r => r.MultiRestBarWidth, static (r, v) => r with { MultiRestBarWidth = v }),
        ("multiRestBarThickness", static r => r.MultiRestBarThickness, static (r, v) => r with { MultiRestBarThickness = v }),
        ("multiRestNumberOffset", static r => r.MultiRestNumberOffset, static (r, v) => r with { MultiRestNumberOffset = v }),
        ("multiRestNumberSize", static r => r.MultiRestNumberSize, static (r, v) => r with { MultiRestNumberSize = v }),
        ("tupletBracketThickness", static r => r.TupletBracketThickness, static (r, v) => r with { TupletBracketThickness = v }),
        ("tupletHookLength", static r => r.TupletHookLength, static (r, v) => r with { TupletHookLength = v }),
        ("tupletOffset", static r => r.TupletOffset, static (r, v) => r with { TupletOffset = v }),
        ("tupletMinOffset", static r => r.TupletMinOffset, static (r, v) => r with { TupletMinOffset = v }),
        ("tupletLevelGap", static r => r.TupletLevelGap, static (r, v) => r with { TupletLevelGap = v }),
        ("tupletNumberSize", static r => r.TupletNumberSize, static (r, v) => r with { TupletNumberSize = v }),
        ("tupletNumberWidth", static r => r.TupletNumberWidth, static (r, v) => r with { TupletNumberWidth = v }),
        ("tupletColonWidth", static r => r.TupletColonWidth, static (r, v) => r with { TupletColonWidth = v }),
        ("tupletNumberHeight", static r => r.TupletNumberHeight, static (r, v) => r with { TupletNumberHeight = v }),
        ("tupletNumberPadding", static r => r.TupletNumberPadding, static (r, v) => r with { TupletNumberPadding = v }),
        ("thickBarlineThickness", static r => r.ThickBarlineThickness, static (r, v) => r with { ThickBarlineThickness = v }),
        ("barlineSeparation", static r => r.BarlineSeparation, static (r, v) => r with { BarlineSeparation = v }),
        ("repeatDotSeparation", static r => r.RepeatDotSeparation, static (r, v) => r with { RepeatDotSeparation = v }),
        ("repeatDotRadius", static r => r.RepeatDotRadius, static (r, v) => r with { RepeatDotRadius = v }),
        ("dashedBarlineDashLength", static r => r.DashedBarlineDashLength, static (r, v) => r with { DashedBarlineDashLength = v }),
        ("dashedBarlineGapLength", static r => r.DashedBarlineGapLength, static (r, v) => r with { DashedBarlineGapLength = v }),
        ("voltaLineThickness", static r => r.VoltaLineThickness, static (r, v) => r with { VoltaLineThickness = v }),
        ("voltaOffset", static r => r.VoltaOffset, static (r, v) => r with { VoltaOffset = v }),
        ("voltaHookLength", static r => r.VoltaHookLength, static (r, v) => r with { VoltaHookLength = v }),
        ("voltaNumberSize", static r => r.VoltaNumberSize, static (r, v) => r with { VoltaNumberSize = v }),
        ("rehearsalOffset", static r => r.RehearsalOffset, static (r, v) => r with { RehearsalOffset = v }),
        ("rehearsalSize", static r => r.RehearsalSize, static (r, v) => r with { RehearsalSize = v }),
        ("rehearsalPadding", static r => r.RehearsalPadding, static (r, v) => r with { RehearsalPadding = v }),
        ("jumpOffset", static r => r.JumpOffset, static (r, v) => r with { JumpOffset = v }),
        ("jumpTextSize", static r => r.JumpTextSize, static (r, v) => r with { JumpTextSize = v }),
        ("jumpSignSize", static r => r.JumpSignSize, static (r, v) => r with { JumpSignSize = v }),
        ("textWidthFactor", static r => r.TextWidthFactor, static (r, v) => r with { TextWidthFactor = v }),
        ("footnoteMarkOffset", static r => r.FootnoteMarkOffset, static (r, v) => r with { FootnoteMarkOffset = v }),
        ("footnoteMarkSize", static r => r.FootnoteMarkSize, static (r, v) => r with { FootnoteMarkSize = v }),
        ("directionSize", static r => r.DirectionSize, static (r, v) => r with { DirectionSize = v }),
        ("measureNumberOffset", static r => r.MeasureNumberOffset, static (r, v) => r with { MeasureNumberOffset = v }),
        ("measureNumberSize", static r => r.MeasureNumberSize, static (r, v) => r with { MeasureNumberSize = v }),
        ("glissandoWaveLength", static r => r.GlissandoWaveLength, static (r, v) => r with { GlissandoWaveLength = v }),
        ("glissandoWaveHeight", static r => r.GlissandoWaveHeight, static (r, v) => r with { GlissandoWaveHeight = v }),
        ("tremoloStrokeSlant", static r => r.TremoloStrokeSlant, static (r, v) => r with { TremoloStrokeSlant = v }),
        ("tupletMaxSlope", static r => r.TupletMaxSlope, static (r, v) => r with { TupletMaxSlope = v }),
        ("tabLineSpace", static r => r.TabLineSpace, static (r, v) => r with { TabLineSpace = v }),
        ("tabFretSize", static r => r.TabFretSize, static (r, v) => r with { TabFretSize = v }),
        ("tabStemGap", static r => r.TabStemGap, static (r, v) => r with { TabStemGap = v }),
        ("tabFretGapFactor", static r => r.TabFretGapFactor, static (r, v) => r with { TabFretGapFactor = v }),
        ("chordDiagramStringGap", static r => r.ChordDiagramStringGap, static (r, v) => r with { ChordDiagramStringGap = v }),
        ("chordDiagramFretGap", static r => r.ChordDiagramFretGap, static (r, v) => r with { ChordDiagramFretGap = v }),
        ("chordDiagramOffset", static r => r.ChordDiagramOffset, static (r, v) => r with { ChordDiagramOffset = v }),
        ("chordDiagramTextSize", static r => r.ChordDiagramTextSize, static (r, v) => r with { ChordDiagramTextSize = v })
    ];

    /// <summary>
    /// These true/false rules have the same shape as MusicRuleNumbers. The key string is the JSON
    /// name, the getter drives the comparison with the default when writing, and the with-step
    /// applies a value read from the document.
    /// </summary>
    internal static readonly (string Name, Func<EngravingRules, bool> Get, Func<EngravingRules, bool, EngravingRules> With)[] MusicRuleFlags =
    [
        ("beamSnapToStaff", static r => r.BeamSnapToStaff, static (r, v) => r with { BeamSnapToStaff = v }),
        ("horizontalBeamsForRepeatedNotes", static r => r.HorizontalBeamsForRepeatedNotes, static (r, v) => r with { HorizontalBeamsForRepeatedNotes = v }),
        ("extendStemsToCenter", static r => r.ExtendStemsToCenter, static (r, v) => r with { ExtendStemsToCenter = v }),
        ("avoidAnnotationCollisions", static r => r.AvoidAnnotationCollisions, static (r, v) => r with { AvoidAnnotationCollisions = v }),
        ("avoidSlurCollisions", static r => r.AvoidSlurCollisions, static (r, v) => r with { AvoidSlurCollisions = v }),
        ("compensateAccidentalSpace", static r => r.CompensateAccidentalSpace, static (r, v) => r with { CompensateAccidentalSpace = v })
    ];

    /// <summary>
    /// The only integer rule. ReadMusicRuleSet takes its value unclamped, and WriteMusicRuleSet
    /// writes it only when it differs from the default.
    /// </summary>
    internal static readonly (string Name, Func<EngravingRules, int> Get, Func<EngravingRules, int, EngravingRules> With)[] MusicRuleCounts =
    [
        ("chordDiagramFrets", static r => r.ChordDiagramFrets, static (r, v) => r with { ChordDiagramFrets = v })
    ];
}

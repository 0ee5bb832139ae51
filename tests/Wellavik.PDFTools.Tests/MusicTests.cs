/*
 * Exercises the music pipeline on small inline scores: MusicXML reading and writing, playback into
 * timed tones, transposition and part extraction, engraving and Kdoc export, MIDI import and music
 * OCR. Most tests parse the shared Partitur through Lies, which reads it fresh on every call, so a
 * test that changes its score cannot affect another. Elemente flattens all voices of one measure,
 * voice by voice, so assertions can pick elements by position. The MIDI tests build Standard MIDI
 * File bytes by hand and pass them through MidiFileReader before MidiScoreConverter turns them
 * into a score.
 */
using System.Text;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Midi;
using Wellavik.PDFTools.MidiNotation;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.MusicOcr;
using Wellavik.PDFTools.MusicXml;

namespace Wellavik.PDFTools.Tests;

public class MusicTests
{
    // Two parts in 3/4 with two sharps: a repeat over bars 1-2, a tie over the barline, a triplet and a chord.
    private const string Partitur = """
        <?xml version="1.0" encoding="UTF-8"?>
        <score-partwise version="4.0">
          <part-list>
            <score-part id="P1"><part-name>Flute</part-name></score-part>
            <score-part id="P2"><part-name>Piano</part-name></score-part>
          </part-list>
          <part id="P1">
            <measure number="1">
              <attributes><divisions>6</divisions><key><fifths>2</fifths></key><time><beats>3</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes>
              <barline location="left"><bar-style>heavy-light</bar-style><repeat direction="forward"/></barline>
              <note><pitch><step>D</step><octave>5</octave></pitch><duration>6</duration><type>quarter</type></note>
              <note><pitch><step>F</step><alter>1</alter><octave>5</octave></pitch><duration>12</duration><tie type="start"/><type>half</type><notations><tied type="start"/></notations></note>
            </measure>
            <measure number="2">
              <note><pitch><step>F</step><alter>1</alter><octave>5</octave></pitch><duration>6</duration><tie type="stop"/><type>quarter</type><notations><tied type="stop"/></notations></note>
              <note><pitch><step>E</step><octave>5</octave></pitch><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification><notations><tuplet type="start"/></notations></note>
              <note><pitch><step>D</step><octave>5</octave></pitch><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification></note>
              <note><pitch><step>C</step><alter>1</alter><octave>5</octave></pitch><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification><notations><tuplet type="stop"/></notations></note>
              <note><pitch><step>D</step><octave>5</octave></pitch><duration>6</duration><type>quarter</type></note>
              <barline location="right"><bar-style>light-heavy</bar-style><repeat direction="backward"/></barline>
            </measure>
            <measure number="3">
              <note><pitch><step>A</step><octave>4</octave></pitch><duration>18</duration><type>half</type><dot/></note>
            </measure>
          </part>
          <part id="P2">
            <measure number="1">
              <attributes><divisions>6</divisions><key><fifths>2</fifths></key><time><beats>3</beats><beat-type>4</beat-type></time><clef><sign>F</sign><line>4</line></clef></attributes>
              <note><pitch><step>D</step><octave>3</octave></pitch><duration>18</duration><type>half</type><dot/></note>
              <note><chord/><pitch><step>F</step><alter>1</alter><octave>3</octave></pitch><duration>18</duration><type>half</type><dot/></note>
              <note><chord/><pitch><step>A</step><octave>3</octave></pitch><duration>18</duration><type>half</type><dot/></note>
            </measure>
            <measure number="2"><note><rest/><duration>18</duration></note></measure>
            <measure number="3"><note><pitch><step>D</step><octave>3</octave></pitch><duration>18</duration><type>half</type><dot/></note></measure>
          </part>
        </score-partwise>
        """;

    /// <summary>
    /// Only the Score of the read result is used here.
    /// </summary>
    private static Score Lies() => MusicXmlReader.Read(Encoding.UTF8.GetBytes(Partitur)).Score;

    /// <summary>
    /// Part and measure are zero-based list indexes, not MusicXML measure numbers, so measure 0 is
    /// the bar numbered 1.
    /// </summary>
    private static IEnumerable<MusicElement> Elemente(Score score, int part, int measure)
        => score.Parts[part].Measures[measure].Voices.SelectMany(v => v.Elements);

    [Fact]
    public void MusicXmlSurvivesWriteAndReadWithTiesTupletsChordsAndRepeats()
    {
        // Writing and reading again means every assertion below checks what survived a full round
        // trip, not just the first parse.
        Score score = MusicXmlReader.Read(MusicXmlWriter.Write(Lies())).Score;

        Assert.Equal(2, score.Parts.Count);
        Measure erster = score.Parts[0].Measures[0];
        Assert.Equal(new KeySignature(2), erster.Key);
        Assert.Equal(new TimeSignature(3, 4), erster.Time);
        // The heavy-light bar with a forward repeat on bar 1's left becomes RepeatStart; the
        // backward repeat on bar 2's right becomes RepeatEnd.
        Assert.Equal(BarlineStyle.RepeatStart, erster.BarlineLeft);
        Assert.Equal(BarlineStyle.RepeatEnd, score.Parts[0].Measures[1].BarlineRight);
        // The tied half F#5 is the last element of bar 1, so the tie start must stay on it.
        Assert.Equal(TieMode.Start, ((Note)Elemente(score, 0, 0).Last()).Tie);
        var zweiter = Elemente(score, 0, 1).Cast<Note>().ToList();
        Assert.Equal(TieMode.Stop, zweiter[0].Tie);
        // Skip(1) passes the tie stop; each of the three triplet eighths carries one tuplet, and
        // the middle one, which has no tuplet element in the XML, must come back as Continue.
        Assert.Equal([TupletPosition.Start, TupletPosition.Continue, TupletPosition.Stop], zweiter.Skip(1).Take(3).Select(n => n.Tuplets.Single().Position));
        // The two chord-flagged notes merge with D3 into a single Note of three pitches; ordering
        // by MIDI number gives D3, F#3 (alter 1) and A3.
        Assert.Equal([new Pitch(Step.D, 3), new Pitch(Step.F, 3, 1), new Pitch(Step.A, 3)], ((Note)Elemente(score, 1, 0).Single()).Pitches.OrderBy(p => p.MidiNumber));
    }

    [Fact]
    public void PlaybackFollowsTheRepeatAndPlaysTheTripletInThirds()
    {
        PlaybackResult spiel = MusicPlayback.Build(Lies());

        // The repeat over bars 1-2 plays them twice before bar 3, so the bar indexes run 0, 1, 0,
        // 1, 2.
        Assert.Equal([0, 1, 0, 1, 2], spiel.MeasureOrder);
        // Five bars of 3/4 give 5 × 3 = 15 quarters; the 6 is the number of decimal places
        // compared.
        Assert.Equal(15, spiel.TotalQuarters, 6);
        // In the first pass bar 2 starts at quarter 3 and its tied F# ends at 4, so the triplet
        // E5, D5, C#5 starts at 4, 4⅓ and 4⅔, MIDI 76, 74 and 73; the repeat puts the same triplet
        // at 10, outside this window.
        Assert.Equal([76, 74, 73], spiel.Tones.Where(t => t.PartIndex == 0 && t.StartQuarters is >= 4 and < 4.9).Select(t => t.MidiNumber));
        // Each triplet eighth lasts 2 of 6 divisions, a third of a quarter.
        Assert.All(spiel.Tones.Where(t => t.PartIndex == 0 && t.StartQuarters is >= 4 and < 4.9), t => Assert.Equal(1.0 / 3, t.DurationQuarters, 6));
    }

    [Fact]
    public void PlaybackKeepsAnOctaveLineOverTheBarline()
    {
        // The octave shift starts before C5 in bar 1 and stops between D5 and E5 in bar 2, so it
        // spans the barline.
        const string Oktaviert = """
            <score-partwise version="4.0">
              <part-list><score-part id="P1"><part-name>Flute</part-name></score-part></part-list>
              <part id="P1">
                <measure number="1">
                  <attributes><divisions>1</divisions><time><beats>2</beats><beat-type>4</beat-type></time></attributes>
                  <direction><direction-type><octave-shift type="down" size="8"/></direction-type></direction>
                  <note><pitch><step>C</step><octave>5</octave></pitch><duration>2</duration><type>half</type></note>
                </measure>
                <measure number="2">
                  <note><pitch><step>D</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type></note>
                  <direction><direction-type><octave-shift type="stop" size="8"/></direction-type></direction>
                  <note><pitch><step>E</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type></note>
                </measure>
              </part>
            </score-partwise>
            """;

        PlaybackResult spiel = MusicPlayback.Build(MusicXmlReader.Read(Encoding.UTF8.GetBytes(Oktaviert)).Score);

        // C5 (72) and D5 (74) sound an octave higher as 84 and 86, so the shift carries over the
        // barline; E5, after the stop, keeps its own 76.
        Assert.Equal([84, 86, 76], spiel.Tones.Select(t => t.MidiNumber));
    }

    [Fact]
    public void TripletOpeningWithARestUnderADynamicKeepsItsTiming()
    {
        // A dynamic direction comes just before the rest that opens the triplet, and it must not
        // move the notes in time.
        const string Triole = """
            <score-partwise version="4.0">
              <part-list><score-part id="P1"><part-name>Flute</part-name></score-part></part-list>
              <part id="P1">
                <measure number="1">
                  <attributes><divisions>6</divisions><time><beats>2</beats><beat-type>4</beat-type></time></attributes>
                  <direction><direction-type><dynamics><p/></dynamics></direction-type></direction>
                  <note><rest/><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification><notations><tuplet type="start"/></notations></note>
                  <note><pitch><step>D</step><octave>5</octave></pitch><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification></note>
                  <note><pitch><step>C</step><octave>5</octave></pitch><duration>2</duration><type>eighth</type><time-modification><actual-notes>3</actual-notes><normal-notes>2</normal-notes></time-modification><notations><tuplet type="stop"/></notations></note>
                  <note><pitch><step>G</step><octave>4</octave></pitch><duration>6</duration><type>quarter</type></note>
                </measure>
              </part>
            </score-partwise>
            """;

        PlaybackResult spiel = MusicPlayback.Build(MusicXmlReader.Read(Encoding.UTF8.GetBytes(Triole)).Score);

        // The opening rest gives no tone but still advances time by a third of a quarter: D5 at
        // 1/3, C5 at 2/3 and G4 at 1; rounding to six places absorbs floating error.
        Assert.Equal([0.333333, 0.666667, 1], spiel.Tones.Select(t => Math.Round(t.StartQuarters, 6)));
    }

    [Fact]
    public void TranscriptionForBFlatClarinetWritesAWholeToneHigherAndExtractionTakesItBack()
    {
        // The assertions below show this instrument written a major second above concert pitch: D5
        // becomes E5 and two sharps become four.
        var klarinette = new Instrument("Clarinet in Bb", "Cl.", Clef.Treble, new Pitch(Step.D, 3), new Pitch(Step.B, 6), new Transposition(-1, -2), 1)
        {
            Family = InstrumentFamily.Woodwind,
        };

        // Transcribe returns a score written for the clarinet, built from the concert-pitch score.
        TranscriptionResult umgeschrieben = PartTranscription.Transcribe(Lies(), "flute", klarinette);

        Assert.Equal(new KeySignature(4), umgeschrieben.Score.Parts[0].Measures[0].Key);
        Assert.Equal(new Pitch(Step.E, 5), ((Note)Elemente(umgeschrieben.Score, 0, 0).First()).Pitches[0]);
        // With concertPitch true the extraction undoes the transposition, so the pitch and key go
        // back to D5 and two sharps.
        Score klingend = PartExtractor.Extract(umgeschrieben.Score, 0, concertPitch: true);
        Assert.Equal(new Pitch(Step.D, 5), ((Note)Elemente(klingend, 0, 0).First()).Pitches[0]);
        Assert.Equal(new KeySignature(2), klingend.Parts[0].Measures[0].Key);
    }

    [Fact]
    public void EngravedScoreAndItsKdocCarryTheScore()
    {
        Score score = Lies();
        EngravedScore gesetzt = ScoreEngraver.Engrave(score);
        Assert.Equal(2, gesetzt.Systems.Count);
        Assert.Equal(4, gesetzt.Systems[1].Glyphs.Count(g => g.GlyphName.StartsWith("notehead", StringComparison.Ordinal)));

        // SuppressMusicFont is set so the export runs without loading the music font; the Kdoc
        // wraps the layout built by ScoreExport.
        var kdoc = new KdocDocument(ScoreExport.ToDocument(score, new MusicPdfOptions { SuppressMusicFont = true }));
        KdocToMusicXmlResult? zurueck = KdocToMusicXml.Convert(kdoc.Layout);
        Assert.NotNull(zurueck);
        // The piano part, index 1, must keep all three bars after going through the layout and
        // back into MusicXML.
        Assert.Equal(3, MusicXmlReader.Read(zurueck.MusicXml).Score.Parts[1].Measures.Count);
    }

    [Fact]
    public void MidiBecomesAScoreWithChordsInTheMidiTimeSignature()
    {
        // One track, 480 ticks a quarter, 3/4: a D major chord for a dotted half, then A4 and B4 as quarters and a half.
        List<byte> spur = [0x00, 0xFF, 0x58, 0x04, 0x03, 0x02, 0x18, 0x08];
        // Appends one channel event: the delta time as a variable-length quantity, then status,
        // key and velocity.
        void Ton(int delta, int status, int note, int velocity)
        {
            // The lowest 7 bits go last with the high bit clear, which marks the final byte of the
            // quantity.
            List<byte> vlq = [(byte)(delta & 0x7F)];
            // Each higher 7-bit group is put in front with the high bit set; for example 1440
            // gives 0x20 first, then 1440 >> 7 = 11 is inserted as 0x8B, so the bytes are 0x8B
            // 0x20.
            for (delta >>= 7; delta > 0; delta >>= 7) vlq.Insert(0, (byte)(0x80 | (delta & 0x7F)));
            spur.AddRange(vlq);
            spur.AddRange([(byte)status, (byte)note, (byte)velocity]);
        }
        // Status 0x90 is note-on in the first channel; D4, F#4 and A4 start together at delta 0.
        Ton(0, 0x90, 62, 80); Ton(0, 0x90, 66, 80); Ton(0, 0x90, 69, 80);
        // After 1440 ticks, three quarters at 480 ticks each, 0x80 note-offs end all three; the
        // zero deltas make them simultaneous.
        Ton(1440, 0x80, 62, 0); Ton(0, 0x80, 66, 0); Ton(0, 0x80, 69, 0);
        // A4 lasts 480 ticks, a quarter, and B4 then 960 ticks, a half, filling bar 2 of 3/4.
        Ton(0, 0x90, 69, 80); Ton(480, 0x80, 69, 0);
        Ton(0, 0x90, 71, 80); Ton(960, 0x80, 71, 0);
        // End-of-track meta event.
        spur.AddRange([0x00, 0xFF, 0x2F, 0x00]);
        // Header chunk length 6, format 0, one track and division 0x01E0 = 480 ticks a quarter;
        // the track length follows as four big-endian bytes taken from spur.Count.
        byte[] datei = [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0, .. "MTrk"u8,
            (byte)(spur.Count >> 24), (byte)(spur.Count >> 16), (byte)(spur.Count >> 8), (byte)spur.Count, .. spur];

        MidiScoreResult ergebnis = MidiScoreConverter.Convert(MidiFileReader.Read(datei));

        Part stimme = Assert.Single(ergebnis.Score.Parts);
        Assert.Equal(2, stimme.Measures.Count);
        Assert.Equal(new TimeSignature(3, 4), stimme.Measures[0].Time);
        // The three simultaneous note-ons must become one Note, so bar 1 holds exactly one
        // element.
        Note akkord = (Note)stimme.Measures[0].Voices.SelectMany(v => v.Elements).Single();
        Assert.Equal([62, 66, 69], akkord.Pitches.Select(p => p.MidiNumber).Order());
        // 1440 ticks are three quarters, a half with one dot.
        Assert.Equal(new NoteDuration(DurationValue.Half, 1), akkord.Duration);
        Assert.Equal([69, 71], stimme.Measures[1].Voices.SelectMany(v => v.Elements).OfType<Note>().Select(n => n.Pitches[0].MidiNumber));
    }

    [Fact]
    public void MidiNoteLongerThanABarStaysInItsOwnBar()
    {
        // 4/4, 480 ticks a quarter: C4 held five quarters from the first beat, then D4 (a quarter) and E4 (a half).
        byte[] spur = [0x00, 0xFF, 0x58, 0x04, 0x04, 0x02, 0x18, 0x08,
            0x00, 0x90, 60, 80, 0x92, 0x60, 0x80, 60, 0,
            0x00, 0x90, 62, 80, 0x83, 0x60, 0x80, 62, 0,
            0x00, 0x90, 64, 80, 0x87, 0x40, 0x80, 64, 0, 0x00, 0xFF, 0x2F, 0x00];
        // Same header as above; the track length goes into the last of the four length bytes.
        byte[] datei = [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0, .. "MTrk"u8, 0, 0, 0, (byte)spur.Length, .. spur];

        Score score = MidiScoreConverter.Convert(MidiFileReader.Read(datei)).Score;

        // C4 runs from the first beat to quarter 5, past the four-quarter bar; bar 1 must hold
        // only that C4.
        Assert.Equal([60], Elemente(score, 0, 0).OfType<Note>().Select(n => n.Pitches[0].MidiNumber));
        // Bar 2 lists just D4 and E4 among its notes, so no continuation of C4 is written into it.
        Assert.Equal([62, 64], Elemente(score, 0, 1).OfType<Note>().Select(n => n.Pitches[0].MidiNumber));
    }

    [Fact]
    public void MusicOcrReadsAPngPage()
    {
        // A blank 120 x 80 RGB page: it decodes and holds no staff.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAHgAAABQCAIAAABd+SbeAAAAfElEQVR42u3QQREAAAwCIPuX1ha7PSACKSeiQLRoRIsWjWjRiBYtGtGiES1aNKJFI1q0aESLRrRo0YgWjWjRohEtGtGiRSNaNKJFi0a0aESLFo1o0YgWLRrRohEtWjSiRSNatGhEi0a0aNGIFo1o0aIRLRrRokUjWjSi/xgwQxYR2NrwMgAAAABJRU5ErkJggg==");

        // The type shares its name with the imported namespace, so it is named through that
        // namespace.
        MusicRecognitionResult erkannt = MusicOcr.MusicOcr.Recognize(png);

        // Decoding must succeed, so the report may not carry the OMR_BILD_UNLESBAR code, while the
        // empty page yields zero staves.
        Assert.DoesNotContain(erkannt.Report.Notes, n => n.Code == "OMR_BILD_UNLESBAR");
        Assert.Equal(0, erkannt.StaffCount);
    }

    [Fact]
    public void PlaybackKeepsADynamicOverTheBarlineAndReadsTheSharpUpArrow()
    {
        // The forte is set only in bar 1; bar 2 has no dynamic of its own.
        const string Forte = """
            <score-partwise version="4.0">
              <part-list><score-part id="P1"><part-name>Flute</part-name></score-part></part-list>
              <part id="P1">
                <measure number="1">
                  <attributes><divisions>1</divisions><time><beats>1</beats><beat-type>4</beat-type></time></attributes>
                  <direction><direction-type><dynamics><f/></dynamics></direction-type></direction>
                  <note><pitch><step>C</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type></note>
                </measure>
                <measure number="2">
                  <note><pitch><step>D</step><alter>1.5</alter><octave>5</octave></pitch><duration>1</duration><type>quarter</type><accidental>sharp-up</accidental></note>
                </measure>
              </part>
            </score-partwise>
            """;

        Score score = MusicXmlReader.Read(Encoding.UTF8.GetBytes(Forte)).Score;
        PlaybackResult spiel = MusicPlayback.Build(score);

        // Both tones get velocity 96, so the forte from bar 1 still applies to the note in bar 2.
        Assert.Equal([96, 96], spiel.Tones.Select(t => t.Velocity));
        // An alter of 1.5 semitones with a sharp-up accidental must be read as ThreeQuarterSharp.
        Assert.Equal(Accidental.ThreeQuarterSharp, ((Note)Elemente(score, 0, 1).Single()).Accidental);
    }

    [Fact]
    public void ExtractedPartKeepsRepeatedEmptyBarsOutOfMultiBarRests()
    {
        // Bar 1 holds a note; bars 2 to 5 are whole-bar rests, and bars 2 and 3 are enclosed by
        // repeat signs.
        const string Pausen = """
            <score-partwise version="4.0">
              <part-list><score-part id="P1"><part-name>Flute</part-name></score-part></part-list>
              <part id="P1">
                <measure number="1">
                  <attributes><divisions>1</divisions><time><beats>4</beats><beat-type>4</beat-type></time></attributes>
                  <note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>
                </measure>
                <measure number="2"><barline location="left"><bar-style>heavy-light</bar-style><repeat direction="forward"/></barline><note><rest measure="yes"/><duration>4</duration></note></measure>
                <measure number="3"><note><rest measure="yes"/><duration>4</duration></note><barline location="right"><bar-style>light-heavy</bar-style><repeat direction="backward"/></barline></measure>
                <measure number="4"><note><rest measure="yes"/><duration>4</duration></note></measure>
                <measure number="5"><note><rest measure="yes"/><duration>4</duration></note></measure>
              </part>
            </score-partwise>
            """;

        Part stimme = PartExtractor.Extract(MusicXmlReader.Read(Encoding.UTF8.GetBytes(Pausen)).Score, 0).Parts[0];

        // Five bars come out as four numbered 1 to 4: bars 2 and 3 stay apart because of their
        // repeat signs, so only the trailing rests of bars 4 and 5 collapse into one measure.
        Assert.Equal([1, 2, 3, 4], stimme.Measures.Select(m => m.Number));
        // The repeat signs stay on the second and third output measures.
        Assert.Equal((BarlineStyle.RepeatStart, BarlineStyle.RepeatEnd), (stimme.Measures[1].BarlineLeft, stimme.Measures[2].BarlineRight));
    }
}

using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Music;

/// <summary>
/// Setzt eine <see cref="Score"/> in eine <see cref="EngravedScore"/>: je Zeile ein System je Notensystem
/// jeder Stimme, danach die Seiten.
///
/// Ohne Notenschrift (<see cref="SmuflMusicFont"/>) kommt dennoch ein System heraus: Notenlinien, Haelse,
/// Hilfslinien, Taktstriche und die Balken sind reine Linien und gehoeren zu diesem Satz, nicht zu
/// den Zeichen; von den Zeichen bleiben dann nur die Notenkoepfe.
/// </summary>
public static class ScoreEngraver
{
    /// <summary>
    /// One element of one voice, placed at an onset counted in quarters from the measure start.
    /// NoteIndex counts the voice's notes, grace notes included, and is -1 for rests, so it matches
    /// the indexes that BeamGroups and TupletRuns produce. GraceRank is negative for grace notes
    /// and 0 otherwise, so grace columns sort before the main note that shares their onset.
    /// Quarters is the sounding length including the tuplet factor, and 0 for grace notes.
    /// </summary>
    private readonly record struct VoiceEntry(
        int Voice, int NoteIndex, MusicElement Element, double Onset, int GraceRank,
        double Quarters, bool IsGrace);
    /// <summary>
    /// A closed tuplet at one nesting level (0 is the outermost listed span of an element), with
    /// the note indexes it covers in the line-wide numbering of its voice.
    /// </summary>
    private readonly record struct TupletRun(int Level, TupletSpan Span, IReadOnlyList<int> Notes);
    /// <summary>
    /// One staff of one part together with that staff's measures and its default clef. Its position
    /// in the flattened list is also the index into the measure states and into the volta carry
    /// array in Engrave.
    /// </summary>
    private readonly record struct StaffUnit(
        Part Part, int PartIndex, int StaffIndex, IList<Measure> Measures, Clef DefaultClef);
    /// <summary>
    /// Where a drawn note ended up, used afterwards for beams, flags and tuplets. ElementIndex is
    /// filled in by EngraveMeasure after drawing. StemLineIndex points into the context's line list
    /// and is -1 when no stem was drawn. OuterY is the head on the stem side (top head for stem
    /// up). BaseX and HeadWidth stay 0 for a note without pitches, which GroupStemX and LeftEdge
    /// treat as "no head geometry".
    /// </summary>
    private sealed record PlacedNote(
        int ElementIndex, double StemX, double OuterY, double StemEndY, bool StemUp,
        int FlagCount, double Scale, int StemLineIndex,
        double BaseX = 0, double HeadWidth = 0,
        double TopY = 0, double BottomY = 0);

    /// <summary>
    /// Die Notensysteme aller Stimmen in Reihenfolge: je Stimme ihre Systeme von oben nach unten.
    /// </summary>
    private static List<StaffUnit> FlattenStaves(Score score)
    {
        // Order is part by part, and within a part staff by staff from top to bottom; a part with
        // StaffCount 0 adds nothing, so the list can be empty even when parts exist.
        var units = new List<StaffUnit>();
        for (var p = 0; p < score.Parts.Count; p++)
        {
            var part = score.Parts[p];
            for (var s = 0; s < part.StaffCount; s++)
            {
                units.Add(new StaffUnit(part, p, s, part.MeasuresOfStaff(s), part.Instrument.ClefForStaff(s)));
            }
        }
        return units;
    }

    /// <summary>Setzt die Partitur: je Zeile ein System je Notensystem, danach die Seiten.</summary>
    public static EngravedScore Engrave(Score score, EngravingRules? rules = null, SmuflMusicFont? font = null)
    {
        ArgumentNullException.ThrowIfNull(score);
        var r = rules ?? new EngravingRules();
        var report = new EngravingReport();
        // The missing-font notice is added once per call, before any early return, so even an
        // empty score reports it.
        if (font is null)
        {
            report.Add(
                "MUSIK_NOTENSCHRIFT_FEHLT",
                "Keine SMuFL-Notenschrift uebergeben — Notenlinien, Haelse, Balken und Hilfslinien werden gesetzt, die Zeichen der Notenschrift nicht.");
        }

        // Each of the three early returns yields an engraving without systems or pages, but with
        // the report collected so far.
        if (score.Parts.Count == 0)
        {
            return new EngravedScore([], report);
        }

        var staves = FlattenStaves(score);
        if (staves.Count == 0)
        {
            return new EngravedScore([], report);
        }

        // Despite its name, this holds the largest measure count of any staff, not a number of
        // parts; shorter staves get null states past their last measure.
        var parts = staves.Max(unit => unit.Measures.Count);
        if (parts == 0)
        {
            return new EngravedScore([], report);
        }
        // Range findings are reported before layout, independent of which measures end up on which
        // line.
        ReportOutOfRange(score, report);

        // One state list per staff, all of length 'parts', so a measure index means the same
        // measure across staves and BreakIntoLines can place identical columns for every staff.
        var states = MeasureStates(staves, r, font);
        var lines = ScoreLayout.BreakIntoLines(r, states, parts);
        // A single line holding several measures while no positive line width is configured means
        // nothing was broken; this is reported as a notice.
        if (lines.Count == 1 && parts > 1 && r.LineWidthPoints <= 0)
        {
            report.Add(
                "MUSIK_UMBRUCH_FEHLT",
                "Ohne Zeilenbreite (EngravingRules.LineWidthPoints) stehen alle Takte in einem System.");
        }

        var systems = new List<EngravedSystem>();
        // Per staff, the numbers of a volta still open at the end of the previous line, or null;
        // EngraveVoltas reads and rewrites it through the ref, so staff v's system on line l must
        // be drawn after its system on line l-1.
        var volta = new string?[staves.Count];
        // Systems are added line by line and, inside a line, staff by staff, so system l *
        // staves.Count + v belongs to line l and staff v.
        for (var l = 0; l < lines.Count; l++)
        {
            for (var v = 0; v < staves.Count; v++)
            {
                systems.Add(EngraveSystem(staves[v], l, lines[l], states[v], r, font, report, ref volta[v]));
            }
        }

        // Pagination receives the systems in that line-major order together with the line count
        // and the line layout.
        var pages = ScoreAssembly.Paginate(
            systems, score.Parts, lines.Count, lines, r, report);
        return new EngravedScore(systems, report) { Pages = pages };
    }

    /// <summary>
    /// Adds one report entry per range finding; the check itself runs in InstrumentRangeCheck.
    /// </summary>
    private static void ReportOutOfRange(Score score, EngravingReport report)
    {
        foreach (var finding in InstrumentRangeCheck.Check(score))
        {
            // A Deviation of 0 is worded as below ("unter") the range, any other value as above
            // ("ueber").
            var which = finding.Deviation == 0 ? "unter" : "ueber";
            report.Add(
                "MUSIK_TONUMFANG_UEBERSCHRITTEN",
                $"Takt {finding.MeasureNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}, Stimme '{finding.PartName}': der notierte Ton " +
                $"{Describe(finding.WrittenPitch)} klingt als {Describe(finding.SoundingPitch)} und liegt damit " +
                $"{which} dem Tonumfang von {finding.Instrument.Name} (Grenze {Describe(finding.Limit)}).");
        }
    }

    /// <summary>
    /// Names a pitch as its step, a German-style suffix for alter +2, +1, -1 or -2, and the octave
    /// with invariant digits; for a step printing as F with Alter 1 and Octave 4 the text is
    /// "Fis4". Any other alter gets no suffix.
    /// </summary>
    private static string Describe(Pitch pitch)
    {
        var vorzeichen = pitch.Alter switch { 2 => "isis", 1 => "is", -1 => "es", -2 => "eses", _ => string.Empty };
        return $"{pitch.Step}{vorzeichen}{pitch.Octave.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>Der Notenlinienabstand der Stimme, angepasst um ihren Liniensystemfaktor.</summary>
    private static EngravingRules RulesForPart(EngravingRules r, Part part)
    {
        // The staff space is scaled only for a finite, positive factor other than 1; for example 7
        // points with factor 0.75 become 5.25. NaN, infinity, zero, negative values and exactly 1
        // return the rules unchanged.
        var factor = part.StaffSizeFactor;
        return double.IsFinite(factor) && factor > 0 && factor != 1
            ? r with { StaffSpacePoints = r.StaffSpacePoints * factor }
            : r;
    }

    // ------------------------------------------------------------------------
    // Umbruch: Breite je Takt
    // ------------------------------------------------------------------------

    /// <summary>
    /// Der Zustand jedes Taktes je System: geltender Schluessel, Tonart und Taktart sowie die Breiten,
    /// nach denen umbrochen wird.
    /// </summary>
    private static List<System.Collections.Generic.IReadOnlyList<ScoreLayout.MeasureState>> MeasureStates(
        IReadOnlyList<StaffUnit> units, EngravingRules r, SmuflMusicFont? font)
    {
        // Every staff's state array gets this common length, so entries past a staff's own
        // measures remain null and EngraveSystem skips them.
        var voll = units.Count == 0 ? 0 : units.Max(u => u.Measures.Count);
        var result = new List<System.Collections.Generic.IReadOnlyList<ScoreLayout.MeasureState>>(units.Count);
        // Because every measure in this pass is drawn into a throwaway context tied to this
        // report, findings such as missing glyphs or odd measure lengths are reported only once,
        // during the real drawing.
        var report = new EngravingReport(); // Meldungen beim Vermessen fallen weg; gemeldet wird beim Setzen
        foreach (var unit in units)
        {
            var part = unit.Part;
            var measures = unit.Measures;
            // The array is filled only up to measures.Count; later slots stay null.
            var stufen = new ScoreLayout.MeasureState[voll];
            // Status je Stimme — eine Stimme beginnt, wie sie geschrieben steht.
            var clef = unit.DefaultClef;
            // The running clef, key and time start from the staff's default clef, no key and
            // common time; each measure that sets one of them overrides it from there on.
            var key = KeySignature.None;
            var time = TimeSignature.CommonTime;
            var r2 = RulesForPart(r, part);
            for (var i = 0; i < measures.Count; i++)
            {
                var measure = measures[i];
                // The change flags record only explicit settings on the measure, even when they
                // repeat the value already in force.
                var clefWechsel = measure.Clef.HasValue;
                var keyWechsel = measure.Key.HasValue;
                var taktartWechsel = measure.Time.HasValue;
                clef = measure.Clef ?? clef;
                key = measure.Key ?? key;
                time = measure.Time ?? time;

                // The measure's natural width is found by engraving it for real into a discarded
                // context with Stretch 1.
                var ctx = new SystemContext(r2, font, report);
                ctx.X = BarlineWidth(r2, measure.BarlineLeft) + r2.ToPoints(r2.MeasureLeftPadding);
                EngraveMeasure(ctx, measure, clef, time);
                // After this step X is the full width: left barline, left padding, content
                // columns, right padding and right barline. ContentWidth keeps that total, and
                // EngraveSystem later subtracts the barlines again.
                ctx.X += r2.ToPoints(r2.MeasureRightPadding) + BarlineWidth(r2, measure.BarlineRight);

                // Was sich vor dem Taktinhalt bei einem Zeilenbruch neu setzt, ist die Kopfbreite:
                // Notenschluessel, Vorzeichen — und bei neuer Taktart das Taktartzeichen.
                var wert = new ScoreLayout.MeasureState(
                    clef, key, time, clefWechsel, keyWechsel, taktartWechsel,
                    ContentWidth: ctx.X, LinePrefix: 0, MidPrefix: 0, false, false, 0)
                {
                    SystemBreakBefore = measure.SystemBreakBefore,
                    PageBreakBefore = measure.PageBreakBefore,
                    ExtraDistance = double.IsFinite(measure.SystemDistanceBefore) && measure.SystemDistanceBefore > 0
                        ? r2.ToPoints(measure.SystemDistanceBefore)
                        : 0,
                };
                // The prefix widths depend on the state and, for LinePrefix, on the measure index,
                // which ScoreLayout uses to decide what a line starting here must repeat.
                stufen[i] = wert with { LinePrefix = ScoreLayout.LinePrefixWidth(r2, wert, i), MidPrefix = ScoreLayout.MidPrefixWidth(r2, wert) };
            }

            result.Add(stufen);
        }
        return result;
    }

    /// <summary>Setzt ein System: die Notenzeichen der Zeile.</summary>
    private static EngravedSystem EngraveSystem(
        StaffUnit unit, int lineIndex, ScoreLayout.ScoreLine line,
        IReadOnlyList<ScoreLayout.MeasureState> states, EngravingRules r,
        SmuflMusicFont? font, EngravingReport report, ref string? offeneVolte)
    {
        var takte = unit.Measures;
        // The part's staff-size factor applies to everything drawn in this system, so the same
        // scaled rules must be used here as in MeasureStates, or the widths and column layout
        // would not match.
        r = RulesForPart(r, unit.Part);
        // A fresh context per system means open ties, slurs, wedges and similar spans never
        // continue into the next system; only the volta numbers travel on through the ref
        // parameter.
        var ctx = new SystemContext(r, font, report)
        {
            Family = unit.Part.Instrument.Family,
            DynamicsAbove = IsVocalPart(takte),
            // Die Besatzung eines Tabulatursystems ist die Stimmung seiner Stimme.
            TabTuning = TuningFor(unit.Part, report),
        };
        // Vertical positions use y growing downward, with the top staff line at 0 and the bottom
        // line of a five-line staff at 4 staff spaces.
        var staffSpace = r.StaffSpacePoints;
        var lineWidth = 0.0;

        // Der Anlauf der Zeile wiederholt den Taktkopf: er richtet sich nach dem ersten Takt der Zeile.
        var erster = states[line.First];
        // The first state can be null when this staff has fewer measures than line.First; then no
        // clef, key or time is drawn at the start of the line.
        if (erster is not null)
        {
            // A tablature system gets the TAB letters instead of a clef and never a key signature;
            // a key that would apply is only reported.
            if (ctx.IsTab)
            {
                EngraveTabClef(ctx);
                ctx.X += ScoreLayout.ClefWidth(r);
                if (erster.Key.Count > 0)
                {
                    report.Add(
                        "MUSIK_TABULATUR_OHNE_TONART",
                        "Auf einer Tabulatur bleiben Tonart und Vorzeichen weg; die Bundziffer nennt die Griffstelle.");
                }
            }
            else
            {
                // The clef glyph sits on its symbol line counted from the bottom; for SymbolLine 2
                // the y value is (5 - 2) * staffSpace = 3 spaces, which is the second line from
                // the bottom.
                ctx.Glyph(
                    SmuflGlyphs.ClefFor(erster.Clef),
                    ctx.X + 0.2 * staffSpace,
                    (5 - erster.Clef.SymbolLine) * staffSpace);
                ctx.X += ScoreLayout.ClefWidth(r);
                if (erster.Key.Count > 0)
                {
                    EngraveKeySignature(ctx, erster.Key, erster.Clef);
                }
            }
            // A time signature at the line start is drawn only when the first measure of the line
            // sets one, or on the very first line of the piece.
            if (erster.TimeChanged || line.First == 0)
            {
                EngraveTimeSignature(ctx, erster.Time);
            }
        }

        // Whatever the clef and key drawing advanced, the measures start at line.Prefix, the width
        // the layout reserved, so all staves of a line begin their measures at the same x.
        ctx.X = line.Prefix;
        var spans = new List<(Measure Measure, double From, double To)>();
        // Each measure occupies a cell of width line.Columns[k] starting where the previous one
        // ended.
        for (var k = 0; k < line.Count; k++)
        {
            var measureIndex = line.First + k;
            var cellStart = ctx.X;
            var cellEnd = cellStart + line.Columns[k];
            var state = states[measureIndex];
            // A null state or a measure index past this staff's measures leaves an empty cell of
            // the same width, so later cells stay aligned with the other staves.
            if (state is null || measureIndex >= takte.Count)
            {
                ctx.X = cellEnd;
                continue;
            }

            // Der Taktkopf am Zeilenanfang ist der Zeilenanlauf (oben gesetzt): hier nur, wo Schluessel,
            // Vorzeichen oder Taktart MITTEN in der Zeile umschalten.
            if (k > 0)
            {
                // Mid-line clef, key and time changes (k > 0) are drawn at the start of the cell,
                // before the left barline; the layout's MidPrefix width is meant to cover them.
                if (state.ClefChanged && !ctx.IsTab)
                {
                    ctx.Glyph(SmuflGlyphs.ClefFor(state.Clef), ctx.X + 0.2 * staffSpace, (5 - state.Clef.SymbolLine) * staffSpace);
                    ctx.X += ScoreLayout.ClefWidth(r);
                }

                // A key change to a key with no accidentals draws nothing here.
                if (state.KeyChanged)
                {
                    if (state.Key.Count> 0 && !ctx.IsTab)
                    {
                        EngraveKeySignature(ctx, state.Key, state.Clef);
                    }
                }

                if (state.TimeChanged)
                {
                    EngraveTimeSignature(ctx, state.Time);
                }
            }

            var measure = takte[measureIndex];
            // The repeat notice is added for every measure with repeats, voltas or jumps, on every
            // staff.
            ReportRepeatOrder(measure, report);
            var leftBarline = BarlineWidth(r, measure.BarlineLeft);
            var rightBarline = BarlineWidth(r, measure.BarlineRight);

            // Der linke Taktstrich steht am Anfang der Spalte; der Inhalt beginnt nach Taktstrich und
            // Polster, gestreckt bis vor den Taktstrich rechts.
            EngraveBarline(ctx, ctx.X, measure.BarlineLeft, atRight: false);
            ctx.X += leftBarline;
            // measureStart is recorded after the left barline; rehearsal marks, segno and coda
            // start there.
            var measureStart = ctx.X;
            // The space available for the content between the two barlines in this cell.
            var space = cellEnd - rightBarline - ctx.X;
            // The measured width without barlines, covering padding and columns, which is exactly
            // what the stretch factor scales.
            var min = state.ContentWidth - leftBarline - rightBarline;
            // Stretch scales left padding and every column width: a measured 80 points in a
            // 100-point space gives 1.25. When the measured width is 0 or less the factor stays 1.
            ctx.Stretch = min > 0 ? space / min : 1;
            ctx.X += r.ToPoints(r.MeasureLeftPadding) * ctx.Stretch;
            EngraveMeasure(ctx, measure, state.Clef, state.Time);
            // Stretch is reset before the barlines and marks, which use unscaled offsets.
            ctx.Stretch = 1;
            // The cursor jumps to the cell end whatever the content used, so the right barline
            // always lands on the cell edge.
            ctx.X = cellEnd;
            EngraveBarline(ctx, ctx.X, measure.BarlineRight, atRight: true);
            // The measure number is placed at the cell start, before the left barline.
            EngraveMeasureNumber(ctx, measure, unit, measureIndex, k == 0, cellStart);
            EngraveMeasureStartMarks(ctx, measure, measureStart);
            // Jump texts and the repeat count are right-aligned against the position just before
            // the right barline.
            EngraveMeasureEndMarks(ctx, measure, cellEnd - rightBarline);
            spans.Add((measure, cellStart, cellEnd));
        }

        // Eine Bindung, die in keinem Takt der Zeile ihre Fortsetzung findet, wird am Zeilenende
        // abgebrochen statt unsichtbar erzwungen zu werden. Denselben Ausgang hat eine Haltebindung,
        // die am Systemanfang endet, ohne je begonnen zu haben.
        var unresolvedTie = ctx.FinishOpenTies();
        // True when this line reaches or passes the last measure of this staff.
        var lastLine = line.First + line.Count >= takte.Count;
        // A tie left open is reported only on the last line; on earlier lines the next system
        // draws an incoming stub at the matching stop, and that pair of stubs is the normal shape
        // of a tie across a line break.
        if (unresolvedTie > 0 && lastLine)
        {
            report.Add(
                "MUSIK_HALTEBOGEN_OFFEN",
                "Ein Haltebogen beginnt, findet aber keine Fortsetzung; gezeichnet wird ein auslaufender Bogen.");
        }
        // Likewise an unmatched stop is reported only on the first line, where no earlier system
        // could have opened the tie.
        if (ctx.UnmatchedTieStop && line.First == 0)
        {
            report.Add(
                "MUSIK_HALTEBOGEN_OFFEN",
                "Ein Haltebogen endet, ohne dass er begonnen haette; gezeichnet wird ein einlaufender Bogen.");
        }

        // Tuplets are drawn only after all measures of the line, so a tuplet can cross barlines
        // within the line and its brackets see the beam-adjusted stems.
        EngraveTupletsOfLine(ctx);
        // ctx.X is the end of the last cell here, so the system is as wide as its measures but
        // never narrower than a clef.
        lineWidth = Math.Max(ctx.X, ScoreLayout.ClefWidth(r));
        // Wedges, ottavas, pedals, slurs and lyric extenders still open are closed or cut off at
        // the current X before the staff lines are drawn.
        FinishExpressions(ctx, report, lastLine);
        // A slide still open at the end of the system is never drawn; it is reported only when
        // this is the last line.
        if (ctx.HasOpenSlide && lastLine)
        {
            report.Add(
                "MUSIK_GLISSANDO_OFFEN",
                "Ein Glissando oder Portamento beginnt, findet aber keine Zielnote; es bleibt weg.");
        }
        // Voltas need the final line width, because a volta still open runs to the right edge of
        // the system.
        EngraveVoltas(ctx, spans, lineWidth, lastLine, ref offeneVolte);

        // Die Notenlinien des Systems; eine ungueltige Anzahl faellt auf fuenf zurueck.
        var height = 4 * staffSpace;
        // On tablature the string lines are drawn with gaps for the fret digits, and the system
        // height follows the string count rather than four staff spaces.
        if (ctx.IsTab)
        {
            // Eine Linie je Saite der Stimmung.
            EngraveTabStaffLines(ctx, lineWidth);
            height = TabHeight(r, ctx.TabStrings);
        }
        else
        {
            var lines = unit.Part.StaffLines;
            // A line count outside 1 to 5 falls back to five.
            var anzahl = lines >= 1 && lines <= 5 ? unit.Part.StaffLines : 5;
            // Fewer lines are centered in the five-line space: one line gives oben 2, so the
            // single line sits at y = 2 spaces, and three lines sit at 1, 2 and 3 spaces.
            var oben = (5 - anzahl) / 2.0;
            for (var i = 0; i < anzahl; i++)
            {
                // Weniger Linien stehen mittig im Raum des Fuenfliniensystems.
                var y = (oben + i) * staffSpace;
                ctx.Line(0, y, lineWidth, y, r.ToPoints(r.StaffLineThickness), EngravedLineKind.StaffLine);
            }
        }

        // The system's top is at most 0 and its bottom at least the staff height, so the staff
        // itself is always inside the reported extent.
        return new EngravedSystem(
            unit.Part.Name,
            ctx.Glyphs, ctx.Lines, ctx.Beams,
            lineWidth,
            Math.Min(0, ctx.MinY), Math.Max(height, ctx.MaxY), staffSpace)
        {
            Curves = ctx.Curves, Texts = ctx.Texts, Dots = ctx.Dots,
            PartIndex = unit.PartIndex, StaffIndex = unit.StaffIndex, LineIndex = lineIndex,
            FirstMeasureIndex = line.First, MeasureCount = line.Count,
        };
    }

    /// <summary>
    /// Die Taktzahl ueber dem Takt, nur im obersten System; je nach Regel am Zeilenanfang, in jedem
    /// oder in jedem n-ten Takt.
    /// </summary>
    private static void EngraveMeasureNumber(SystemContext ctx, Measure measure, StaffUnit unit, int measureIndex, bool lineStart, double x)
    {
        // Measure numbers appear only on the first staff of the first part.
        var r = ctx.Rules;
        if (r.MeasureNumbers == MeasureNumberMode.None || unit.PartIndex != 0 || unit.StaffIndex != 0)
        {
            return;
        }
        // The first measure of the piece and measures numbered 0 or below never get a number.
        if (measureIndex == 0 || measure.Number <= 0)
        {
            return;
        }

        // An interval below 1 is treated as 1, which avoids a modulo by zero.
        var interval = Math.Max(1, r.MeasureNumberInterval);
        // With EveryN and interval 5, measure 10 is numbered and 12 is not; EverySystem numbers
        // only the first measure of each line.
        var zeigen = r.MeasureNumbers switch
        {
            MeasureNumberMode.EverySystem => lineStart,
            MeasureNumberMode.EveryMeasure => true,
            MeasureNumberMode.EveryN => measure.Number % interval == 0,
            _ => false,
        };
        if (!zeigen)
        {
            return;
        }

        ctx.Text(
            measure.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            x, AboveY(r, r.MeasureNumberOffset), r.ToPoints(r.MeasureNumberSize),
            EngravedTextRole.MeasureNumber);
    }

    /// <summary>
    /// Draws one accidental per staff step that KeySignatureLayout gives for this key and clef,
    /// advancing by KeyAccidentalWidth after each, and then adds 0.4 as extra space.
    /// </summary>
    private static void EngraveKeySignature(SystemContext ctx, KeySignature key, Clef clef)
    {
        var r = ctx.Rules;
        // All accidentals of a key signature are either sharps or flats, chosen by UsesSharps.
        var glyph = key.UsesSharps ? "accidentalSharp" : "accidentalFlat";
        foreach (var step in KeySignatureLayout.StaffSteps(key, clef))
        {
            ctx.Glyph(glyph, ctx.X, StaffY(step, r.StaffSpacePoints));
            ctx.X += r.ToPoints(r.KeyAccidentalWidth);
        }
        ctx.X += r.ToPoints(0.4);
    }

    /// <summary>
    /// Draws the numerator on the second line from the top (y 1 space) and the denominator on the
    /// fourth (y 3 spaces), each digit as its own glyph.
    /// </summary>
    private static void EngraveTimeSignature(SystemContext ctx, TimeSignature time)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // Both numbers are clamped to 0..99, so at most two digits each; 12/8 gives "12" and "8",
        // with the second numerator digit 0.9 spaces to the right.
        var taktartB = Math.Clamp(time.Beats, 0, 99).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var taktarTenenner = Math.Clamp(time.BeatType, 0, 99).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var advance = 0.9 * staffSpace;

        // Zaehler und Nenner stehen in den Linienzeilen zwei und vier.
        for (var i = 0; i < taktartB.Length; i++)
        {
            ctx.Glyph(SmuflGlyphs.TimeSignatureDigit(taktartB[i] - '0'), ctx.X + i * advance, 1 * staffSpace);
        }
        for (var i = 0; i < taktarTenenner.Length; i++)
        {
            ctx.Glyph(SmuflGlyphs.TimeSignatureDigit(taktarTenenner[i] - '0'), ctx.X + i * advance, 3 * staffSpace);
        }
        // The cursor advances by the fixed TimeSignatureWidth whatever the digit count.
        ctx.X += r.ToPoints(r.TimeSignatureWidth);
    }

    /// <summary>Setzt einen Takt: seine Stimmen teilen sich die Ereignisspalten.</summary>
    private static void EngraveMeasure(SystemContext ctx, Measure measure, Clef clef, TimeSignature time)
    {
        // Measure texts are drawn even for a measure without voices.
        EngraveMeasureTexts(ctx, measure, ctx.X);
        if (measure.Voices.Count == 0)
        {
            return;
        }

        // The number of voices sizes the per-voice placed-note lists and decides the forced stem
        // directions.
        var voiceCount = measure.Voices.Count;
        if (voiceCount > 2)
        {
            ctx.Report.Add(
                "MUSIK_MEHRERE_STIMMEN",
                "Ein Takt hat mehr als zwei Stimmen; zwei bekommen ihre Halsrichtung nach der Rolle (obere nach oben, untere nach unten), jede weitere folgt ihrer Lage.");
        }

        // A pickup measure is never checked against the time signature.
        if (!measure.Pickup)
        {
            foreach (var voice in measure.Voices)
            {
                // Each voice whose length differs from the measure length by more than 1e-6
                // quarters adds its own report entry; a time signature with no positive length
                // skips the check.
                if (time.QuartersPerMeasure> 0 && Math.Abs(voice.Quarters - time.QuartersPerMeasure) > 0.000001)
                {
                    ctx.Report.Add(
                        "MUSIK_TAKTLAENGE_ABWEICHEND",
                        "Ein Takt ist nach der geltenden Taktart nicht genau gefuellt — gesetzt wird er trotzdem.");
                }
            }
        }

        // Columns merge all voices by onset; endOnset is the length of the longest voice in
        // quarters.
        var columns = BuildColumns(measure.Voices, out var endOnset);
        // One list per voice collects the drawn notes for beaming and tuplets; rests add nothing.
        var placed = new List<PlacedNote>[voiceCount];
        for (var v = 0; v < voiceCount; v++)
        {
            placed[v] = [];
        }

        var r = ctx.Rules;
        var headWidth = r.ToPoints(r.NoteheadWidth);
        // columnStart advances by each column's width; every entry in a column starts from the
        // same x.
        var columnStart = ctx.X;
        for (var c = 0; c < columns.Count; c++)
        {
            // A column's width runs from its onset to the next column's onset, or to endOnset for
            // the last column.
            var column = columns[c];

            // Die Spalte steht auf ihrem Ereignis und endet, bevor die naechste beginnt.
            var nextOnset = c + 1 < columns.Count ? columns[c + 1][0].Onset : endOnset;
            ctx.X = columnStart;
            // Diatonic steps already drawn in this column; when a later voice's note shares one of
            // them, the whole note moves right by one head width.
            var headShift = new HashSet<int>();
            foreach (var entry in column)
            {
                // Hidden elements draw nothing and add no PlacedNote, but their time still counts
                // for onsets and column widths.
                if (entry.Element.Hidden)
                {
                    continue;
                }

                // Dynamik, Gabeln und Beischriften am Spaltenanfang.
                EngraveElementMarks(ctx, entry.Element, columnStart);
                // Rests of later voices are moved vertically by RestOffset so they do not collide
                // with the first voice.
                if (entry.Element is MusicRest rest)
                {
                    EngraveRest(ctx, rest, RestOffset(ctx, entry.Voice, voiceCount));
                }
                else if (entry.Element is Note note)
                {
                    // Teilt eine spaetere Stimme eine Tonstufe mit einer schon gesetzten, rueckt sie um
                    // eine Kopfbreite nach rechts.
                    var shift = 0.0;
                    if (voiceCount> 1)
                    {
                        foreach (var pitch in note.Pitches)
                        {
                            if (headShift.Contains(pitch.DiatonicIndex))
                            {
                                shift = headWidth;
                                break;
                            }
                        }
                    }
                    // Tablature notes get fret digits instead of heads and ignore clef, stem role
                    // and head shift.
                    var np = ctx.IsTab ? EngraveTabNote(ctx, note, entry.Voice) : EngraveNote(ctx, note, clef, entry.Voice, ForcedStem(entry.Voice, voiceCount), shift);
                    // The drawn note is tagged with its per-voice note index, the key BeamVoice
                    // and TupletRuns use to find it again.
                    placed[entry.Voice].Add(np with { ElementIndex = entry.NoteIndex });
                    foreach (var pitch in note.Pitches)
                    {
                        headShift.Add(pitch.DiatonicIndex);
                    }
                }
            }

            // The column width comes in rules units; it is converted to points and scaled by the
            // measure's stretch.
            columnStart += ctx.Stretch * r.ToPoints(ColumnWidth(r, column, nextOnset));
        }
        // The cursor ends after the last column, which MeasureStates reads as the content width.
        ctx.X = columnStart;

        // Beaming runs per voice after all columns are drawn, because it needs every note's
        // placement.
        for (var v = 0; v < voiceCount; v++)
        {
            // Beam groups are computed from the voice's own elements and the time in force; they
            // use the same note numbering as the placed notes.
            var beamGroups = BeamGroups(measure.Voices[v], time, ctx.Report);
            BeamVoice(ctx, beamGroups, placed[v]);
            // The voice's elements, placed notes and beam groups are handed to the context, so
            // tuplets can be drawn at line end with indexes that run across measures.
            ctx.CollectTupletContext(v, measure.Voices[v], placed[v], beamGroups);
        }
    }

    /// <summary>Die Halsrichtung bei mehreren Stimmen folgt der Rolle: die obere zeigt nach oben, die untere nach unten.</summary>
    private static bool? ForcedStem(int voiceIndex, int voiceCount)
    {
        // A single voice chooses its stems from the note position alone.
        if (voiceCount < 2)
        {
            return null;
        }
        // Voice 0 points up, voice 1 down, and any further voice returns null and follows its
        // position; an explicit StemUp on the note still wins in EngraveNote.
        return voiceIndex == 0 ? true : voiceIndex == 1 ? false : null;
    }

    /// <summary>Der senkrechte Versatz einer Pause: weitere Stimmen ruecken ihre Pausen ab.</summary>
    private static double RestOffset(SystemContext ctx, int voiceIndex, int voiceCount)
    {
        var r = ctx.Rules;
        // The first voice, and any voice in a single-voice measure, keeps its rests in the default
        // position.
        var offset = voiceCount < 2 || voiceIndex == 0 ? 0 : r.ToPoints(r.SecondaryVoiceRestOffset);
        // On tablature the rest glyph, drawn for the middle of a five-line staff at 2 spaces, is
        // moved to the middle of the strings; with string spacing L and six strings it moves by
        // 2.5L - 2 spaces.
        if (ctx.IsTab)
        {
            // Auf der Tabulatur steht die Pause mittig zwischen den Saiten.
            offset += TabHeight(r, ctx.TabStrings) / 2 - 2 * r.StaffSpacePoints;
        }
        return offset;
    }

    /// <summary>Die Besatzung einer Tabulatur: die Stimmung der Stimme, oder die Standardstimmung.</summary>
    private static IReadOnlyList<Pitch> TuningFor(Part part, EngravingReport report)
    {
        // An empty tuning for a non-tablature part makes IsTab false for the whole system.
        if (part.Kind != StaffKind.Tablature)
        {
            return [];
        }
        // Two strings are the minimum accepted; a tuning with fewer falls back to standard guitar
        // tuning and is reported.
        if (part.StringTuning.Count >= 2)
        {
            return part.StringTuning;
        }

        // Ohne Stimmung wird die Standardstimmung der Gitarre unterstellt — und gemeldet.
        report.Add(
            "MUSIK_TABULATUR_STIMMUNG_FEHLT",
            "Eine Tabulatur nennt keine Saitenstimmung; gesetzt wird mit der Standardstimmung der Gitarre.");
        return StringTunings.Guitar;
    }

    /// <summary>
    /// Stimmen zu Ereignisspalten verschraenken: gleicher Einsatz in eine Spalte, Vorschlagsnoten vor ihre
    /// Hauptnote; innerhalb der Spalte nach Stimme geordnet.
    /// </summary>
    private static List<List<VoiceEntry>> BuildColumns(IList<Voice> voices, out double endOnset)
    {
        // All entries of all voices are collected first and grouped into columns afterwards.
        var entries = new List<VoiceEntry>();
        endOnset = 0;
        for (var v = 0; v < voices.Count; v++)
        {
            var elements = voices[v].Elements;
            // Each voice's onset starts at 0 and grows by the sounding length of each non-grace
            // element.
            var onset = 0.0;
            var noteIndex = 0;
            for (var i = 0; i < elements.Count;)
            {
                // Eine Folge von Vorschlagsnoten bekommt je Note eine eigene Spalte vor der Hauptnote.
                if (elements[i] is Note n2 && n2.Grace != GraceKind.None)
                {
                    // The whole run of consecutive grace notes is taken at once, so their ranks
                    // count back from the main note.
                    var grace = i;
                    while (grace < elements.Count && elements[grace] is Note n2a && n2a.Grace != GraceKind.None)
                    {
                        grace++;
                    }
                    var count = grace - i;
                    for (var j = i; j < grace; j++)
                    {
                        // In a run of three grace notes the ranks are -3, -2 and -1, all at the
                        // onset of the following main note, so they sort into three columns before
                        // it.
                        entries.Add(new VoiceEntry(v, noteIndex++, elements[j], onset, GraceRank: -(count - (j - i)), Quarters: 0, IsGrace: true));
                    }
                    i = grace;
                    continue;
                }
                var element = elements[i];
                // The sounding length multiplies the written quarters by the tuplet factor, which
                // makes tuplet notes take their real share of the measure.
                var real = element.Duration.Quarters * element.TupletTimeFactor;
                // Rests get NoteIndex -1 and do not advance the note counter, matching the
                // numbering in BeamGroups and TupletRuns.
                entries.Add(new VoiceEntry(v, element is Note ? noteIndex : -1, element, onset, GraceRank: 0, real, IsGrace: false));
                if (element is Note)
                {
                    noteIndex++;
                }
                onset += real;
                i++;
            }
            // endOnset becomes the length of the longest voice.
            endOnset = Math.Max(endOnset, onset);
        }

        var columns = new List<List<VoiceEntry>>();
        // Onset and rank are grouped by exact equality, then sorted by onset and rank. A voice of
        // two quarters next to a voice holding one half gives columns at 0 (both voices) and at 1
        // (the first voice only).
        foreach (var group in entries.GroupBy(e => (e.Onset, e.GraceRank)).OrderBy(g => g.Key.Onset).ThenBy(g => g.Key.GraceRank))
        {
            // Within a column the entries are ordered by voice, which is why an earlier voice
            // claims a step first and a later one is shifted.
            columns.Add([.. group.OrderBy(e => e.Voice)]);
        }
        return columns;
    }

    /// <summary>Breite einer Spalte in Notenabstaenden: die Dauer bis zur naechsten Spalte bestimmt sie.</summary>
    private static double ColumnWidth(EngravingRules r, List<VoiceEntry> column, double nextOnset)
    {
        // A column holding only grace notes has the fixed width MinimumNoteSpace * GraceScale.
        if (column.All(e => e.IsGrace))
        {
            return r.MinimumNoteSpace * r.GraceScale;
        }

        var onset = column[0].Onset;
        // span is the distance to the next column; a longer note is clipped to it, because the
        // following column starts where the span ends.
        var span = nextOnset - onset;
        var duration = 0.0;
        foreach (var entry in column)
        {
            if (!entry.IsGrace)
            {
                var q = entry.Quarters;
                // A duration that matches span within 1e-9 is taken as is, a longer one is cut to
                // span, and with span 0 or less the full duration counts. A half note beside
                // quarters in another voice therefore spaces its column as a quarter.
                var eff = span > 0 ? (Math.Abs(q - span) < 1e-9 ? q : Math.Min(q, span)) : q;
                // The column takes the widest spacing among its non-grace entries.
                duration = Math.Max(duration, r.SpacingForQuarters(eff));
            }
        }

        // Gestaffelte Akkordvorzeichen verbreitern die Spalte; ein laengerer Text hebt sie auf seine Breite.
        if (r.CompensateAccidentalSpace)
        {
            // With compensation on, accidentals and text can widen the column beyond its rhythmic
            // spacing.
            var accReach = 0.0;
            var textReach = 0.0;
            foreach (var entry in column)
            {
                if (entry.Element is Note modNote)
                {
                    // Counts the real entries in ChordAccidentals; if that list is empty, a single
                    // Accidental counts as 1.
                    var chordAccCount = modNote.ChordAccidentals.Count > 0 ? modNote.ChordAccidentals.Count(a => a != Accidental.None) : modNote.Accidental != Accidental.None ? 1 : 0;
                    if (chordAccCount > 1)
                    {
                        // Only stacked accidentals widen the column: three accidentals add (3 - 1)
                        // * 0.8 = 1.6.
                        accReach = Math.Max(accReach, (chordAccCount - 1) * 0.8);
                    }

                    if (modNote.Lyrics.Count > 0)
                    {
                        foreach (var syllable in modNote.Lyrics)
                        {
                            if (!string.IsNullOrEmpty(syllable.Text))
                            {
                                // The text width is estimated from character count times LyricSize
                                // times 0.45, with no font measurement, in the same units as the
                                // spacing.
                                var width = syllable.Text.Length * (r.LyricSize * 0.45);
                                textReach = Math.Max(textReach, width);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(modNote.ChordSymbol))
                    {
                        // Chord symbols use the same estimate with factor 0.5 of ChordSymbolSize.
                        var width = modNote.ChordSymbol.Length * (r.ChordSymbolSize * 0.5);
                        textReach = Math.Max(textReach, width);
                    }
                }
            }

            if (accReach > 0)
            {
                duration += accReach;
            }

            // Text does not add to the spacing; it only raises the width to the text's width when
            // that is larger.
            if (textReach > duration)
            {
                duration = textReach;
            }
        }

        return duration;
    }

    // ------------------------------------------------------------------------
    // Balken
    // ------------------------------------------------------------------------

    /// <summary>Balken je Gruppe ziehen, Einfach-Fähnchen ausserhalb jeder Gruppe.</summary>
    private static void BeamVoice(SystemContext ctx, List<List<int>> groups, List<PlacedNote> placed)
    {
        // Every note resolved into a group is recorded here, including a lone one, so it is not
        // flagged a second time below.
        var beamed = new HashSet<int>();
        foreach (var group in groups)
        {
            // Group indexes are mapped to placed notes by ElementIndex; indexes without a placed
            // note, such as hidden notes, drop out.
            var members = group
                .Select(index => placed.FirstOrDefault(p => p.ElementIndex == index))
                .Where(p => p is not null)
                .Select(p => p!)
                .ToList();
            foreach (var member in members)
            {
                beamed.Add(member.ElementIndex);
            }

            // Two or more drawn members are beamed together; a group reduced to one drawn note
            // gets a flag instead.
            if (members.Count >= 2)
            {
                DrawBeams(ctx, members);
            }
            else
            {
                foreach (var lone in members)
                {
                    DrawFlag(ctx, lone);
                }
            }
        }

        // Notes with flags that belong to no beam group, for example with Beam None, get their
        // flag here.
        foreach (var flags in placed.Where(p => p.FlagCount > 0 && !beamed.Contains(p.ElementIndex)))
        {
            DrawFlag(ctx, flags);
        }
    }

    private static void EngraveRest(SystemContext ctx, MusicRest rest, double yOffset = 0)
    {
        // Eine mehrtaktige Pause ist ein Balken mit der Zahl der Takte darueber.
        if (rest.MultiMeasureCount >= 2)
        {
            EngraveMultiRest(ctx, rest, yOffset);
            return;
        }

        // Multi-measure rests of 2 or more take the branch above; a count of 0 or 1 is drawn as an
        // ordinary rest.
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // A full-measure rest always uses the whole-rest glyph, whatever its written duration.
        var restDur = rest.FullMeasure ? new NoteDuration(DurationValue.Whole, 0) : rest.Duration;
        // The whole rest is placed at 1 space, hanging from the second line from the top; all
        // other rests are placed at 2 spaces, the middle line.
        var baseY = restDur.Value == DurationValue.Whole ? 1 * staffSpace : 2 * staffSpace;
        ctx.Glyph(SmuflGlyphs.RestFor(restDur), ctx.X, baseY + yOffset);

        // Dots follow the written duration even for a full-measure rest, each 0.4 further right,
        // at 1.5 spaces.
        for (var i = 0; i < rest.Duration.Dots; i++)
        {
            ctx.Glyph("augmentationDot", ctx.X + r.ToPoints(r.NoteheadWidth + 0.3 + i * 0.4), 1.5 * staffSpace + yOffset);
        }
    }

    private static void EngraveMultiRest(SystemContext ctx, MusicRest rest, double yOffset)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // The bar is centered on the cursor, reaching half of MultiRestBarWidth to each side.
        var half = r.ToPoints(r.MultiRestBarWidth) / 2;
        // The thick horizontal bar lies on the middle line, and its two vertical ends run from 1
        // to 3 spaces.
        var barY = 2 * staffSpace + yOffset;         // auf der Mittelinie
        var legTop = 1 * staffSpace + yOffset;
        var legBottom = 3 * staffSpace + yOffset;

        ctx.Line(ctx.X - half, barY, ctx.X + half, barY, r.ToPoints(r.MultiRestBarThickness), EngravedLineKind.MultiRestBar);
        var bandThickness = r.ToPoints(r.BarlineThickness);
        ctx.Line(ctx.X - half, legTop, ctx.X - half, legBottom, bandThickness, EngravedLineKind.MultiRestBar);
        ctx.Line(ctx.X + half, legTop, ctx.X + half, legBottom, bandThickness, EngravedLineKind.MultiRestBar);

        // Der Zaehler ueber dem Strich, mittig; der Abstand aus seiner gemessenen Breite.
        var digitSize = r.ToPoints(r.MultiRestNumberSize);
        var figure = rest.MultiMeasureCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The count is measured in Helvetica Bold at its size so it can be centered over the bar.
        var width = Standard14Fonts.Measure(StandardFont.HelveticaBold, figure, digitSize);
        var baselineY = AboveY(r, r.MultiRestNumberOffset) + yOffset;
        // The count's left edge is half its width before the cursor; for 12 the text "12" is
        // centered over the bar.
        ctx.Text(figure, ctx.X - width / 2, baselineY, digitSize, EngravedTextRole.MultiRestCount);
    }

    private static PlacedNote EngraveNote(SystemContext ctx, Note note, Clef clef, int voiceIndex = 0, bool? forcedStemUp = null, double headShift = 0)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // Grace and cue notes are scaled by GraceScale; heads, stems and dots follow that scale.
        var scale = note.Grace == GraceKind.None && !note.Cue ? 1.0 : r.GraceScale;
        var headWidth = r.ToPoints(r.NoteheadWidth) * scale;

        // Die Stufen zaehlen ab der untersten Linie des Schluessels; die Mittellinie liegt vier Stufen darueber.
        var bottomDiatonic = clef.BottomLineDiatonic;
        // The middle line is four diatonic steps above the bottom line of the clef.
        var middle = bottomDiatonic + 4;
        // Every grace note adds this notice, since no slash or slur is drawn for it.
        if (note.Grace != GraceKind.None)
        {
            ctx.Report.Add(
                "MUSIK_VORSCHLAGSNOTE_VEREINFACHT",
                "Vorschlagsnoten werden verkleinert gesetzt, aber ohne Bogen und ohne Durchstreichung des Halses.");
        }

        // A chord diagram is drawn first, above the staff at the note's x.
        EngraveChordDiagram(ctx, note, ctx.X + headShift);

        // Pitches are sorted lowest first; chord accidentals, head shifts and ties all rely on
        // this order.
        var pitches = note.Pitches.OrderBy(p => p.DiatonicIndex).ToList();
        // A note without pitches draws no head and no stem and returns geometry without head
        // dimensions.
        if (pitches.Count == 0)
        {
            return new PlacedNote(ElementIndex: 0, StemX: ctx.X, OuterY: 0, StemEndY: 0,
                StemUp: true, FlagCount: 0, scale, StemLineIndex: -1);
        }

        // An explicit StemUp on the note wins, then the voice role, then the note's position on
        // the staff.
        var stemUp = note.StemUp ?? forcedStemUp
            ?? DecideStemDirection(note, pitches, middle);

        // Sekundnachbarn im Akkord: jeder zweite Kopf weicht auf die andere Halsseite aus.
        var headX = ctx.X + headShift;
        var shift = new double[pitches.Count];
        var lastShifted = false;
        // Neighbours a second apart alternate sides: for C, D, E (steps 0, 1, 2) D moves and E
        // stays, because a head already moved shields the next one.
        for (var i = 0; i < pitches.Count; i++)
        {
            var adjacent = i > 0 && pitches[i].DiatonicIndex - pitches[i - 1].DiatonicIndex == 1;
            var shifted = adjacent && !lastShifted;
            lastShifted = shifted;
            // A moved head goes right of the stem when the stem is up, and left when it is down.
            shift[i] = shifted ? headX + (stemUp ? headWidth : -headWidth) : headX;
        }

        // With no glyph for this duration and head shape no heads are drawn, but the positions,
        // stem and ties are still computed.
        var glyph = SmuflGlyphs.NoteheadFor(note.Duration, note.Notehead);
        var topY = double.MaxValue;
        var bottomY = double.MinValue;
        for (var i = 0; i < pitches.Count; i++)
        {
            var pitch = pitches[i];
            var diatonic = pitch.DiatonicIndex - bottomDiatonic;
            // Step 0 lies on the bottom line at y = 4 spaces, step 8 on the top line at 0, and
            // step -2 one space below the staff at 5 spaces.
            var noteY = StaffY(diatonic, staffSpace);
            if (glyph is not null)
            {
                ctx.Glyph(glyph, shift[i], noteY, scale);
            }

            // topY and bottomY end as the highest and lowest head, used for stems, ledger lines
            // and marks.
            topY = Math.Min(topY, noteY);
            bottomY = Math.Max(bottomY, noteY);

            // Ein Punkt auf einer Linie rueckt in den Zwischenraum darueber.
            var dotX = shift[i] + headWidth;
            for (var d = 0; d < note.Duration.Dots; d++)
            {
                // A head on a line (y a whole number of spaces) moves its dots half a space up
                // into the space; heads in spaces keep them level.
                var raised = System.Math.Abs(noteY / staffSpace - Math.Round(noteY / staffSpace)) < 0.000001;
                // Each further dot stands 0.4 spaces further right than the previous one.
                ctx.Glyph("augmentationDot", dotX + r.ToPoints(0.3 + d * 0.4), raised ? noteY - 0.5 * staffSpace : noteY, scale);
            }
        }

        if (note.Notehead == NoteheadShape.Cluster)
        {
            EngraveCluster(ctx, note, headX, headWidth, topY, bottomY);
        }

        // Haltebogen: erst schliessen, was offen ist, dann neue oeffnen.
        if (note.Tie is TieMode.Stop or TieMode.StopAndStart)
        {
            // Ties are closed before new ones open, so a StopAndStart head ends the tie arriving
            // at it and then starts the next one.
            for (var i = 0; i < pitches.Count; i++)
            {
                var noteY = StaffY(pitches[i].DiatonicIndex - bottomDiatonic, staffSpace);
                // Ties match by voice and diatonic step, not by alter; a stop with nothing open
                // draws an incoming stub and marks the context.
                if (!ctx.CloseTieAt(voiceIndex, pitches[i].DiatonicIndex, shift[i], noteY, stemUp))
                {
                    ctx.UnmatchedTieStop = true;
                }
            }
        }
        if (note.Tie is TieMode.Start or TieMode.StopAndStart)
        {
            for (var i = 0; i < pitches.Count; i++)
            {
                var noteY = StaffY(pitches[i].DiatonicIndex - bottomDiatonic, staffSpace);
                // A new tie starts at the right edge of its head.
                ctx.OpenTieAt(voiceIndex, pitches[i].DiatonicIndex, shift[i] + headWidth, noteY, stemUp);
            }
        }

        // Accidentals are placed left of the leftmost head, moved or not, so they clear all heads.
        EngraveAccidentals(ctx, note, pitches, leftmostHeadX: shift.Min(), bottomDiatonic, scale);
        // Ledger lines are drawn whether or not a head glyph exists.
        EngraveLedgerLines(ctx, shift, headWidth, topY, bottomY);
        EngraveNoteMarks(ctx, note, voiceIndex, headX, topY, bottomY, stemUp);

        // FlagCount comes from the written duration; beaming may later replace the flag with
        // beams.
        var flags = note.Duration.FlagCount;
        // The stem sits on the right edge of the unmoved head when up and on the left edge when
        // down, inset by half its thickness.
        var stemX = stemUp
            ? headX + headWidth - r.ToPoints(r.StemThickness) / 2
            : headX + r.ToPoints(r.StemThickness) / 2;
        // Grace and cue stems are shortened by the same scale as their heads.
        var stemLength = r.ToPoints(r.StemLength) * scale;
        double stemEndY;
        // Stems of notes far outside the staff reach at least the middle line. A note at y 30 (ss
        // 5) with a 17.5-point stem would end at 12.5; Min with the center at 10 lengthens it to
        // 10.
        if (r.ExtendStemsToCenter && note.Grace == GraceKind.None)
        {
            var centerY = 2 * staffSpace;
            // Only an up-stem whose lowest head is below the bottom line, or a down-stem whose
            // highest head is above the top line, is lengthened; grace notes never are.
            stemEndY = stemUp && (bottomY > 4 * staffSpace)
                ? Math.Min(topY - stemLength, centerY)
                : !stemUp && (topY < 0)
                    ? Math.Max(bottomY + stemLength, centerY)
                    : stemUp ? topY - stemLength : bottomY + stemLength;
        }
        else
        {
            stemEndY = stemUp ? topY - stemLength : bottomY + stemLength;
        }
        var stemLine = -1;
        // Durations without a stem get no stem line and report no flags, so they are never beamed.
        if (note.Duration.HasStem)
        {
            // The stem starts at the head farthest from its end, so it spans the whole chord.
            var anchorY = stemUp ? bottomY : topY;
            // The index of the stem line is kept so DrawBeams can replace the line later.
            stemLine = ctx.Line(stemX, anchorY, stemX, stemEndY, r.ToPoints(r.StemThickness) * scale, EngravedLineKind.Stem);
        }

        var placed = new PlacedNote(
            ElementIndex: 0, StemX: stemX, OuterY: stemUp ? topY : bottomY, StemEndY: stemEndY,
            StemUp: stemUp, FlagCount: note.Duration.HasStem ? flags : 0, scale, stemLine,
            BaseX: headX, HeadWidth: headWidth, TopY: topY, BottomY: bottomY);
        // Tremolo strokes are drawn from the finished placement, which carries the stem end.
        EngraveTremolo(ctx, note, voiceIndex, placed);
        return placed;
    }

    /// <summary>
    /// Die Halsrichtung: vorgegeben, sonst nach oben, wenn der tiefste Ton weiter unter der Mittellinie
    /// liegt als der hoechste ueber ihr.
    /// </summary>
    private static bool DecideStemDirection(Note note, IReadOnlyList<Pitch> pitches, int middle)
    {
        if (note.StemUp is { } forced)
        {
            return forced;
        }
        // Only the outermost pitches count; the list is already sorted lowest first.
        var low = pitches[0].DiatonicIndex;
        var high = pitches[^1].DiatonicIndex;
        // The value compares how far the top note is above the middle and the bottom note below
        // it. With middle m, low m-3 and high m+1 it is 1 - 3 = -2, so the stem goes up; equal
        // distances give 0 and a stem down.
        var center = (high - middle) - (middle - low);
        return center < 0;
    }

    /// <summary>Die Vorzeichen einer Note oder eines Akkords, von oben nach unten in Spalten links der Koepfe gestaffelt.</summary>
    private static void EngraveAccidentals(
        SystemContext ctx, Note note, IReadOnlyList<Pitch> pitches, double leftmostHeadX, int bottomLine, double scale)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;

        var mark = new List<(double Y, Accidental Accidental)>();

        // Chord accidentals pair with the sorted pitches by index, lowest first; when the list is
        // present, Accidental is ignored.
        if (note.ChordAccidentals.Count > 0)
        {
            for (var i = 0; i < pitches.Count && i < note.ChordAccidentals.Count; i++)
            {
                if (note.ChordAccidentals[i] != Accidental.None)
                {
                    mark.Add((StaffY(pitches[i].DiatonicIndex - bottomLine, staffSpace), note.ChordAccidentals[i]));
                }
            }
        }
        else if (note.Accidental != Accidental.None)
        {
            // A single Accidental applies to the lowest pitch.
            mark.Add((StaffY(pitches[0].DiatonicIndex - bottomLine, staffSpace), note.Accidental));
        }

        if (mark.Count == 0)
        {
            return;
        }

        // Sorting by y puts the topmost accidental first.
        mark.Sort((a, b) => a.Y.CompareTo(b.Y));

        // Ein Vorzeichen kommt in die erste Spalte, deren letztes Vorzeichen weit genug entfernt ist,
        // sonst in eine neue Spalte weiter links.
        var layerTop = new List<double>();
        var layerRight = new List<double>();
        var layerIndex = new List<int>();
        foreach (var (y, accidental) in mark)
        {
            // An accidental joins the first column whose most recent accidental is at least 2.5
            // spaces away vertically. For y 0, 1 and 3 spaces this gives columns 0, 1 and 0, so
            // the middle one stands further left.
            var layer = -1;
            for (var l = 0; l < layerTop.Count; l++)
            {
                if (Math.Abs(y - layerTop[l]) >= 2.5 * staffSpace)
                {
                    layer = l;
                    break;
                }
            }
            if (layer < 0)
            {
                layer = layerTop.Count;
                layerTop.Add(y);
                layerRight.Add(0);
            }
            // The column's reference moves to the newly placed accidental, and the column's width
            // grows to the widest accidental in it.
            layerTop[layer] = y;
            layerRight[layer] = Math.Max(layerRight[layer], AccidentalWidth(accidental) * staffSpace * scale);
            layerIndex.Add(layer);
        }

        for (var i = 0; i < mark.Count; i++)
        {
            var layer = layerIndex[i];
            // The distance from the head is the gap plus the widths of all columns up to and
            // including this one, so column 1 sits left of column 0.
            var offset = r.ToPoints(r.AccidentalGap);
            for (var k = 0; k <= layer; k++)
            {
                offset += layerRight[k];
            }

            // Ohne Zeichen fuer das Vorzeichen bleibt es weg.
            var glyph = SmuflGlyphs.AccidentalFor(mark[i].Accidental);
            if (glyph is not null)
            {
                // An accidental without a glyph is skipped, but its column width has already been
                // counted.
                ctx.Glyph(glyph, leftmostHeadX - offset, mark[i].Y, scale);
            }
        }
    }

    /// <summary>
    /// Accidental widths in staff spaces; sharps and any other kind count as 1.0.
    /// </summary>
    private static double AccidentalWidth(Accidental accidental) => accidental switch
    {
        Accidental.Flat => 0.8,
        Accidental.Natural => 0.7,
        Accidental.DoubleFlat => 1.5,
        Accidental.DoubleSharp => 0.9,
        _ => 1.0,
    };

    /// <summary>Hilfslinien ueber und unter dem System, beidseits etwas ueber die Koepfe hinaus.</summary>
    private static void EngraveLedgerLines(
        SystemContext ctx, double[] headXs, double headWidth, double topY, double bottomY)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // Ledger lines reach past the leftmost and rightmost head, moved heads included, by
        // LedgerLineExtension on each side.
        var left = headXs.Min() - r.ToPoints(r.LedgerLineExtension);
        var right = headXs.Max() + headWidth + r.ToPoints(r.LedgerLineExtension);
        var thickness = r.ToPoints(r.LedgerLineThickness);

        {
            // Above the staff the count is floor(-topY / space): a head at -2 spaces gets lines at
            // -1 and -2, a head at -1.5 one line; 1e-9 keeps exact positions from rounding down.
            var lines = (int)Math.Floor((0 - topY) / staffSpace + 1e-9);
            for (var line = 1; line <= lines; line++)
            {
                ctx.Line(left, -line * staffSpace, right, -line * staffSpace, thickness, EngravedLineKind.LedgerLine);
            }
        }

        {
            // Below, the count starts from the bottom line at 4 spaces: a head at 6 spaces gets
            // lines at 5 and 6.
            var lines = (int)Math.Floor((bottomY - 4 * staffSpace) / staffSpace + 1e-9);
            for (var line = 1; line <= lines; line++)
            {
                ctx.Line(left, (4 + line) * staffSpace, right, (4 + line) * staffSpace, thickness, EngravedLineKind.LedgerLine);
            }
        }
    }

    /// <summary>
    /// Balkengruppen einer Stimme: die Notenindizes, die ein Balken verbindet; automatisch gebalkt
    /// beginnt jeder Schlag eine neue Gruppe.
    /// </summary>
    private static List<List<int>> BeamGroups(Voice voice, TimeSignature time, EngravingReport report)
    {
        // Groups hold per-voice note indexes, grace notes counted, the same numbering
        // EngraveMeasure gives to placed notes.
        var groups = new List<List<int>>();
        var current = new List<int>();
        // A group is added only when not empty, and a new list replaces it, so no list is shared
        // between groups.
        void Flush()
        {
            if (current.Count > 0)
            {
                groups.Add(current);
                current = [];
            }
        }

        var position = 0.0;
        // Automatic grouping breaks at multiples of the beat unit, measured in sounding quarters
        // from the measure start.
        var unit = BeatUnit(time);
        var noteIndex = 0;
        var reported = false;
        foreach (var element in voice.Elements)
        {
            // A rest, grace note, note without flags or note with Beam None ends the running
            // group.
            if (element is not Note note || note.Grace != GraceKind.None || note.Duration.FlagCount == 0 || note.Beam == BeamMode.None)
            {
                Flush();
                // Grace notes still take a note index but do not advance the position, since they
                // take no time.
                if (element is Note n)
                {
                    noteIndex++;
                    if (n.Grace != GraceKind.None)
                    {
                        continue;
                    }
                }
                // Rests and unbeamable notes advance the position by their sounding length.
                position += element.Duration.Quarters * element.TupletTimeFactor;
                continue;
            }

            // The simplified-grouping notice is added once per voice per measure, and only when
            // the voice has a beamable note.
            if (!reported)
            {
                report.Add("MUSIK_BALKENGRUPPE_EINFACH",
                    "Die Balkengruppen folgen einer vereinfachten Schlagzaehlung (ein Viertel, bei Achtelnenner drei Achtel).");
                reported = true;
            }

            // Begin always starts a new group; Automatic starts one when the position falls on a
            // beat multiple within 1e-6 and the group has notes. Four eighths in 4/4 at positions
            // 0, 0.5, 1 and 1.5 give groups [0, 1] and [2, 3].
            if (note.Beam == BeamMode.Begin
                || note.Beam == BeamMode.Automatic && unit > 0 && Math.Abs(position / unit - Math.Round(position / unit)) < 1e-6 && current.Count > 0)
            {
                Flush();
            }

            current.Add(noteIndex);
            noteIndex++;
            position += note.Duration.Quarters * note.TupletTimeFactor;
            // End closes the group right after adding this note.
            if (note.Beam == BeamMode.End)
            {
                Flush();
            }
        }

        Flush();
        return groups;
    }

    private static double BeatUnit(TimeSignature time)
    {
        // Only x/8 meters have a beat other than a quarter.
        if (time.BeatType == 8)
        {
            // A numerator divisible by three uses a dotted quarter (1.5 quarters), as in 6/8 or
            // 12/8; other x/8 meters such as 7/8 group per eighth (0.5).
            return time.Beats % 3 == 0 ? 1.5 : 0.5;
        }
        // Every other denominator beams per quarter, 2/2 and 3/4 alike.
        return 1;
    }

    /// <summary>Die Halsstelle einer Balkennote fuer die gemeinsame Halsrichtung der Gruppe: rechts am Kopf
    /// nach oben, links nach unten.</summary>
    private static double GroupStemX(PlacedNote member, bool stemUp, EngravingRules r)
    {
        // Ohne Kopfmass bleibt der gesetzte Hals.
        if (member.BaseX <= 0 || member.HeadWidth <= 0)
        {
            // A placeholder without head geometry keeps its original stem position.
            return member.StemX;
        }
        var stemThickness = r.ToPoints(r.StemThickness);
        // The stem is recomputed for the group's shared direction: right edge of the head when up,
        // left edge when down.
        return stemUp ? member.BaseX + member.HeadWidth - stemThickness / 2 : member.BaseX + stemThickness / 2;
    }

    /// <summary>
    /// Rastet eine Balkenlage auf die naechste Stelle an oder zwischen den Notenlinien, wenn sie nah
    /// genug daran liegt.
    /// </summary>
    private static double SnapBeamY(double y, double staffSpace, double thickness, bool stemUp)
    {
        // Weit ausserhalb des Systems bleibt der Balken, wo er ist.
        if (y < -staffSpace || y > 5 * staffSpace)
        {
            // Only positions between one space above the top line and one below the bottom line
            // are snapped.
            return y;
        }
        var original = y;
        var distance = double.MaxValue;
        for (var line = -1; line <= 5; line++)
        {
            // For each line from -1 to 5 there are four candidates: the beam ending on the line,
            // centered on it, starting on it, or centered in the space below it.
            foreach (var position in new[] { line * staffSpace - thickness, line * staffSpace - thickness / 2, line * staffSpace, (line + 0.5) * staffSpace - thickness / 2 })
            {
                var d = Math.Abs(y - position);
                // Only candidates within a quarter space count, and the nearest wins. With a
                // 5-point space and 2.5-point beams, y 10.3 snaps to 10.
                if (d >= distance || d > 0.25 * staffSpace)
                {
                    continue;
                }

                distance = d;
                original = position;
            }
        }
        return original;
    }

    /// <summary>
    /// Zieht die Balken einer Gruppe: Lage und Neigung aus den Halsenden der aeusseren Noten, die Haelse
    /// bis an den Balken verlaengert.
    /// </summary>
    private static void DrawBeams(SystemContext ctx, IReadOnlyList<PlacedNote> members)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        var thickness = r.ToPoints(r.BeamThickness);
        var levelStep = r.ToPoints(r.BeamThickness + r.BeamGap);
        // The group's direction is the majority of its stems; a tie goes up.
        var stemUp = members.Count(m => m.StemUp) * 2 >= members.Count;
        var x1 = GroupStemX(members[0], stemUp, r);
        var x2 = GroupStemX(members[^1], stemUp, r);
        // The beam's ends start at the natural stem ends of the first and last member.
        var y1 = NaturalStemEnd(members[0], stemUp, r);
        var y2 = NaturalStemEnd(members[^1], stemUp, r);

        // Gleiche Toene oder gleiche Randtoene: waagerechter Balken am aeussersten Halsende.
        if (r.HorizontalBeamsForRepeatedNotes)
        {
            // When all outer heads share a height, or only the two end notes do, the beam is flat
            // at the outermost natural stem end of the group.
            var allSame = members.All(m => Math.Abs(m.OuterY - members[0].OuterY) < 0.0001);
            var endsSame = Math.Abs(members[0].OuterY - members[^1].OuterY) < 0.0001;
            if (allSame || endsSame)
            {
                var level = stemUp
                    ? members.Min(m => NaturalStemEnd(m, stemUp, r))
                    : members.Max(m => NaturalStemEnd(m, stemUp, r));
                y1 = level;
                y2 = level;
            }
        }

        // Die Neigung ist begrenzt und dreht um die Mitte.
        var maxSlope = r.ToPoints(r.MaxBeamSlope);
        var rise = y2 - y1;
        // The rise is clamped around the middle: ends at 20 and 30 with a maximum of 5 become 22.5
        // and 27.5.
        if (Math.Abs(rise) > maxSlope)
        {
            var clamped = Math.Sign(rise) * maxSlope;
            var mid = (y1 + y2) / 2;
            y1 = mid - clamped / 2;
            y2 = mid + clamped / 2;
        }
        if (r.BeamSnapToStaff)
        {
            y1 = SnapBeamY(y1, staffSpace, thickness, stemUp);
            y2 = SnapBeamY(y2, staffSpace, thickness, stemUp);
        }

        // Kein Hals darf kuerzer werden als ohne Balken: der Balken rueckt um den groessten Fehlbetrag nach aussen.
        var shortfall = 0.0;
        // For every member the beam height at its stem is compared with its natural stem end,
        // measured in the stem's direction.
        foreach (var member in members)
        {
            var beamY = InterpolateY(GroupStemX(member, stemUp, r), x1, y1, x2, y2);
            var natural = NaturalStemEnd(member, stemUp, r);
            var missing = stemUp ? beamY - natural : natural - beamY;
            if (missing > shortfall)
            {
                shortfall = missing;
            }
        }
        // The beam moves outward by the largest shortfall, so no stem comes out shorter than its
        // natural length, and is then snapped again.
        if (shortfall > 0)
        {
            var shift = stemUp ? -shortfall : shortfall;
            y1 += shift;
            y2 += shift;
            if (r.BeamSnapToStaff)
            {
                y1 = SnapBeamY(y1, staffSpace, thickness, stemUp);
                y2 = SnapBeamY(y2, staffSpace, thickness, stemUp);
            }
        }

        // All stems of the group are rewritten in the context's line list to the shared direction
        // and to end on the beam; the PlacedNote records themselves keep their old values.
        foreach (var member in members)
        {
            var stemX = GroupStemX(member, stemUp, r);
            var end = InterpolateY(stemX, x1, y1, x2, y2);
            // The new stem starts at the head farthest from the beam, so chords keep a stem
            // through all their heads.
            var anchor = stemUp ? member.BottomY : member.TopY;
            ctx.ReplaceStem(member, stemX, anchor, end);
        }

        // Each level of beams beyond the first belongs to notes with that many flags.
        var maxFlags = members.Max(m => m.FlagCount);
        for (var level = 0; level < maxFlags; level++)
        {
            // Further levels step toward the heads: down for up-stems, up for down-stems.
            var offset = level * levelStep * (stemUp ? 1 : -1);
            foreach (var (start, end) in BeamRuns(members, level))
            {
                var bx1 = GroupStemX(members[start], stemUp, r);
                var bx2 = GroupStemX(members[end], stemUp, r);
                // A run of one note gets a stub one space long; at the group's first note it
                // points right, elsewhere left.
                if (start == end)
                {
                    // Ein einzelner Balkenstummel zeigt vom Gruppenrand nach innen.
                    var stub = 1.0 * staffSpace;
                    if (start == 0)
                    {
                        bx2 = bx1 + stub;
                    }
                    else
                    {
                        bx1 = bx2 - stub;
                    }
                }

                var a = InterpolateY(bx1, x1, y1, x2, y2) + offset;
                var b = InterpolateY(bx2, x1, y1, x2, y2) + offset;
                // Up-stem beams hang down from the stem end; down-stem beams sit above the line so
                // their lower edge meets the stem end.
                var top = stemUp ? a : a - thickness;
                var topB = stemUp ? b : b - thickness;
                ctx.Beam(bx1, top, bx2, topB, thickness);
            }
        }
    }

    /// <summary>Zusammenhaengende Strecken der Noten, die auf einer Balkenebene einen Balken tragen.</summary>
    private static List<(int Start, int End)> BeamRuns(IReadOnlyList<PlacedNote> members, int level)
    {
        var runs = new List<(int, int)>();
        var start = -1;
        for (var i = 0; i < members.Count; i++)
        {
            // A note carries a beam at a level when it has more flags than that level; flag counts
            // 1, 2, 2, 1, 2 give runs (1, 2) and (4, 4) at level 1.
            var engages = members[i].FlagCount > level;
            if (engages && start < 0)
            {
                start = i;
            }
            else if (!engages && start >= 0)
            {
                runs.Add((start, i - 1));
                start = -1;
            }
        }
        if (start >= 0)
        {
            // A run reaching the last note is closed after the loop.
            runs.Add((start, members.Count - 1));
        }
        return runs;
    }

    /// <summary>Das Halsende einer Note ohne Balken, vom aeusseren Kopf aus gemessen.</summary>
    private static double NaturalStemEnd(PlacedNote note, bool stemUp, EngravingRules r)
    {
        var stemLength = r.ToPoints(r.StemLength);
        // The same center rule as in EngraveNote: an up-stem with a head below the staff ends at
        // least at the middle line, a down-stem with a head above the staff likewise; the length
        // here is not scaled.
        if (r.ExtendStemsToCenter)
        {
            var center = 2 * r.StaffSpacePoints;
            return stemUp
                ? note.BottomY > 4 * r.StaffSpacePoints ? Math.Min(note.OuterY - stemLength, center) : note.OuterY - stemLength
                : note.TopY < 0 ? Math.Max(note.OuterY + stemLength, center)
                : note.OuterY + stemLength;
        }
        return stemUp ? note.OuterY - stemLength : note.OuterY + stemLength;
    }

    /// <summary>y-Wert der Verbindung zwischen zwei Haelsen bei der Haelsachse x.</summary>
    private static double InterpolateY(double x, double x1, double y1, double x2, double y2)
    {
        // Two stems at the same x give the first end instead of dividing by zero.
        if (Math.Abs(x2 - x1) < 1e-9)
        {
            return y1;
        }
        return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
    }

    private static void DrawFlag(SystemContext ctx, PlacedNote note)
    {
        if (note.FlagCount <= 0)
        {
            return;
        }

        // The flag glyph hangs at the stem end in the note's own direction and scale.
        var glyph = SmuflGlyphs.FlagFor(note.FlagCount, note.StemUp);
        if (glyph is not null)
        {
            ctx.Glyph(glyph, note.StemX, note.StemEndY, note.Scale);
        }
    }

    /// <summary>Die y-Lage einer Stufe, gezaehlt ab der untersten Linie; y waechst nach unten.</summary>
    private static double StaffY(int relativeToBottomLine, double staffSpace)
        => (4 - relativeToBottomLine / 2.0) * staffSpace;

    private static bool IsVocalPart(IList<Measure> measures)
    {
        foreach (var measure in measures)
        {
            foreach (var voice in measure.Voices)
            {
                foreach (var element in voice.Elements)
                {
                    // A single note with at least one lyric syllable anywhere in the staff moves
                    // all dynamics of the system above the staff.
                    if (element is Note note && note.Lyrics?.Count is> 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// BelowY measures downward from the bottom line and AboveY upward from the top line; both take
    /// the distance in rules units.
    /// </summary>
    private static double BelowY(EngravingRules r, double spaces)
        => 4 * r.StaffSpacePoints + r.ToPoints(spaces);

    private static double AboveY(EngravingRules r, double spaces)
        => -r.ToPoints(spaces);

    /// <summary>
    /// Die Zeile der Dynamik: ueber dem System bei Gesangsstimmen, sonst darunter; mit Ausweichen
    /// rueckt sie von den Zeichen in ihrer Naehe ab.
    /// </summary>
    private static double DynamicsRow(SystemContext ctx, double x = 0)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // Vocal staves put dynamics above, so they do not collide with the lyrics below.
        var y = ctx.DynamicsAbove ? AboveY(r, r.DynamicsOffsetAbove) : BelowY(r, r.DynamicsOffsetBelow);
        if (ctx.DynamicsAbove)
        {
            // An x of 0 turns avoidance off; EngraveMeasureTexts calls without an x.
            if (r.AvoidAnnotationCollisions && x > 0)
            {
                // Only marks already drawn in this system count; the window runs from 2 spaces
                // before x to 4 after. Since element marks come before the note itself, that note
                // is not yet among them.
                var obstacle = ctx.MinYInXRange(x - 2 * staffSpace, x + 4 * staffSpace);
                if (obstacle < 0)
                {
                    // The row moves 1.2 spaces beyond the highest obstacle, never closer than its
                    // default row.
                    y = Math.Min(y, obstacle - 1.2 * staffSpace);
                }
            }
        }
        else if (r.AvoidAnnotationCollisions && x > 0)
        {
            var obstacle = ctx.MaxYInXRange(x - 2 * staffSpace, x + 4 * staffSpace);
            if (obstacle > 4 * staffSpace)
            {
                y = Math.Max(y, obstacle + 1.2 * staffSpace);
            }
        }
        return y;
    }

    /// <summary>Die Zeichen am Ereignis: Dynamik, Gabel, Oktavierung, Pedal, Atemzeichen und Beischriften.</summary>
    private static void EngraveElementMarks(SystemContext ctx, MusicElement element, double x)
    {
        var r = ctx.Rules;
        var headWidth = r.ToPoints(r.NoteheadWidth);
        // The dynamics row is computed once per element and shared by the dynamic, a starting
        // wedge and directions without explicit placement.
        var dynamicsRow = DynamicsRow(ctx, x);
        if (element.Dynamic != DynamicLevel.None)
        {
            ctx.Text(DynamicText.For(element.Dynamic), x, dynamicsRow, r.ToPoints(r.DynamicsSize), EngravedTextRole.Dynamics);
        }

        switch (element.Wedge)
        {
            case WedgeMode.CrescendoStart:
                ctx.OpenWedge(x, crescendo: true, y: dynamicsRow);
                break;
            case WedgeMode.DiminuendoStart:
                ctx.OpenWedge(x, crescendo: false, y: dynamicsRow);
                break;
            case WedgeMode.Stop:
                // Span ends close one head width past the column start, so the line covers the
                // note they end on.
                ctx.CloseWedge(x + headWidth);
                break;
        }

        switch (element.Ottava)
        {
            case OttavaMode.Start8va:
                ctx.OpenOttava(x, above: true);
                break;
            case OttavaMode.Start8vb:
                ctx.OpenOttava(x, above: false);
                break;
            case OttavaMode.Stop:
                ctx.CloseOttava(x + headWidth);
                break;
        }

        switch (element.Pedal)
        {
            case PedalMode.Down:
                ctx.OpenPedal(x);
                break;
            case PedalMode.Up:
                ctx.ClosePedal(x + headWidth);
                break;
        }

        // Atemzeichen hinter dem Kopf
        if (element.BreathAfter)
        {
            // The breath mark sits half a space past the head at y 0, the top line.
            ctx.Glyph("breathMarkComma", x + headWidth + r.ToPoints(0.5), 0);
        }

        EngraveDirections(ctx, element, x, dynamicsRow);
    }

    /// <summary>
    /// Die freien Beischriften am Ereignis (<see cref="MusicDirection"/>): was oben steht (ein Tempo auch
    /// von sich aus), stapelt sich ueber dem System, alles andere in der Dynamikzeile oder darunter.
    /// </summary>
    private static void EngraveDirections(SystemContext ctx, MusicElement element, double x, double dynamicsRow)
    {
        if (element.Directions.Count == 0)
        {
            return;
        }
        var r = ctx.Rules;
        // Every direction is drawn at the same size; step is the stacking distance of 1.2 times
        // that size.
        var size = r.ToPoints(r.DirectionSize);
        var step = r.ToPoints(r.DirectionSize * 1.2);
        var aboveIndex = 0;
        var belowIndex = 0;
        foreach (var direction in element.Directions)
        {
            // Null or empty directions are skipped without taking a stacking slot.
            if (direction?.Text.Length is not> 0)
            {
                continue;
            }
            var role = direction.Style == DirectionStyle.Tempo ? EngravedTextRole.Tempo : EngravedTextRole.Expression;
            // A tempo direction goes above unless it explicitly asks for below; other styles go
            // above only on request.
            var above = direction.Placement == DirectionPlacement.Above || (direction.Placement != DirectionPlacement.Below && direction.Style == DirectionStyle.Tempo);
            var below = direction.Placement == DirectionPlacement.Below ? BelowY(r, r.DynamicsOffsetBelow) : dynamicsRow;
            // Directions above stack upward from TempoOffset, the others downward from their start
            // row, each by one step.
            var y = above ? AboveY(r, r.TempoOffset) - aboveIndex++ * step : below + belowIndex++ * step;
            ctx.Text(direction.Text, x, y, size, role);
        }
    }

    /// <summary>Die Zeichen an einer Note: Artikulation, Ornament, Bogen, Spieltechnik, Glissando, Text, Fingersatz und Generalbass.</summary>
    private static void EngraveNoteMarks(SystemContext ctx, Note note, int voiceIndex, double headLeftX, double topY, double bottomY, bool stemUp)
    {
        var r = ctx.Rules;
        var headWidth = r.ToPoints(r.NoteheadWidth);
        // Marks are centered on the unmoved head, using the unscaled head width even for grace
        // notes.
        var centreX = headLeftX + headWidth / 2;
        EngraveArticulations(ctx, note, centreX, topY, bottomY, stemUp);
        EngraveOrnaments(ctx, note, centreX, topY);

        // Slurs attach to the head opposite the stem.
        var slurAnchorY = stemUp ? bottomY : topY;
        // A slur stop is handled before a start, so StopAndStart ends the arriving slur and opens
        // a new one on the same note.
        if (note.Slur is SlurMode.Stop or SlurMode.StopAndStart)
        {
            ctx.CloseSlurAt(voiceIndex, headLeftX, slurAnchorY, stemUp);
        }
        if (note.Slur is SlurMode.Start or SlurMode.StopAndStart)
        {
            ctx.OpenSlurAt(voiceIndex, headLeftX + headWidth, slurAnchorY, stemUp);
        }

        EngraveTechniques(ctx, note, centreX, headLeftX, topY, bottomY, stemUp);
        EngraveSlide(ctx, note, voiceIndex, headLeftX, headWidth, topY, bottomY);
        // Lyrics come after the marks drawn before them here, so their avoidance sees those marks.
        EngraveLyrics(ctx, note, voiceIndex, headLeftX, headWidth);
        EngraveChordSymbol(ctx, note, headLeftX);
        EngraveFingering(ctx, note, centreX, topY, bottomY, stemUp);
        EngraveFiguredBass(ctx, note, headLeftX);
    }

    /// <summary>
    /// Artikulationen auf der Kopfseite gegenueber dem Hals, die Fermate ueber dem System.
    /// </summary>
    private static void EngraveArticulations(SystemContext ctx, Note note, double centreX, double topY, double bottomY, bool stemUp)
    {
        if (note.Articulations.Count == 0)
        {
            return;
        }
        var r = ctx.Rules;
        var gap = r.ToPoints(r.ArticulationGap);
        var step = r.ToPoints(r.ArticulationStep);
        // Articulations start on the head side opposite the stem and stack outward by
        // ArticulationStep.
        var y = stemUp ? bottomY + gap : topY - gap;
        var direction = stemUp ? 1 : -1;
        var index = 0;
        foreach (var articulation in note.Articulations)
        {
            if (articulation == Articulation.Fermata)
            {
                // Die Fermate steht ueber dem Halsende, nicht auf einer festen Linie.
                var stemTop = stemUp ? topY - r.ToPoints(r.StemLength) : topY;
                var fermageY = Math.Min(AboveY(r, r.FermataOffset), stemTop - r.ToPoints(r.FermataOffset));
                ctx.Glyph("fermataAbove", centreX, fermageY);
            }
            else
            {
                // The glyph gets its below-staff form when the stem points down.
                ctx.Glyph(SmuflGlyphs.ArticulationFor(articulation, !stemUp), centreX, y + direction * index * step);
                index++;
            }
        }
    }

    /// <summary>Ornamente stehen ueber dem System, gestapelt je Zeichen.</summary>
    private static void EngraveOrnaments(SystemContext ctx, Note note, double centreX, double topY)
    {
        if (note.Ornaments.Count == 0)
        {
            return;
        }
        var r = ctx.Rules;
        var step = r.ToPoints(r.ArticulationStep);
        // Ornaments start at the higher of a fixed distance above the staff and the same distance
        // above the top head, and stack upward.
        var baseY = Math.Min(AboveY(r, r.OrnamentOffset), topY - r.ToPoints(r.OrnamentOffset));
        var index = 0;
        foreach (var ornament in note.Ornaments)
        {
            ctx.Glyph(SmuflGlyphs.OrnamentFor(ornament), centreX, baseY - index * step);
            index++;
        }
    }

    /// <summary>Silben unter der Notenzeile, einer Textzeile je Verszeile; Bindestrich zwischen den Silben, Strich bei gestreckter Silbe ueber die Spalte.</summary>
    private static void EngraveLyrics(SystemContext ctx, Note note, int voiceIndex, double headLeftX, double headWidth)
    {
        var r = ctx.Rules;
        var size = r.ToPoints(r.LyricSize);
        // Pending hyphens and extenders of this voice are drawn up to this head before its own
        // syllables are placed.
        ctx.ContinueLyricLines(voiceIndex, headLeftX);
        foreach (var syllable in note.Lyrics)
        {
            if (syllable.Text.Length == 0)
            {
                continue;
            }

            // A verse below 1 is treated as verse 1; each further verse moves down by
            // LyricLineGap.
            var verse = Math.Max(1, syllable.Verse);
            var y = BelowY(r, r.LyricOffset + (verse - 1) * r.LyricLineGap);
            if (r.AvoidAnnotationCollisions)
            {
                // Avoidance looks 5 points to either side of the head and keeps the syllable below
                // everything drawn there, plus 1.5 units and the verse gap.
                var obstacle = ctx.MaxYInXRange(headLeftX - 5, headLeftX + headWidth + 5);
                if (obstacle > 4 * r.StaffSpacePoints)
                {
                    var safe = obstacle + r.ToPoints(1.5 + (verse - 1) * r.LyricLineGap);
                    y = Math.Max(y, safe);
                }
            }
            var width = Standard14Fonts.Measure(StandardFont.TimesRoman, syllable.Text, size);
            // Syllables are centered under the head using a Times Roman measurement.
            var x = headLeftX + headWidth / 2 - width / 2;
            ctx.Text(syllable.Text, x, y, size, EngravedTextRole.Lyric);
            // The syllable's right edge is recorded so a following hyphen or extender knows where
            // to start.
            ctx.NoteSyllable(voiceIndex, verse, x + width, y, size, syllable);
        }
    }

    /// <summary>Akkordsymbol als Text ueber dem System.</summary>
    private static void EngraveChordSymbol(SystemContext ctx, Note note, double headLeftX)
    {
        if (note.ChordSymbol.Length == 0)
        {
            return;
        }
        var r = ctx.Rules;
        var y = AboveY(r, r.ChordSymbolOffset);
        if (r.AvoidAnnotationCollisions)
        {
            var headWidth = r.ToPoints(r.NoteheadWidth);
            // The obstacle window reaches 20 points past the head, covering text that runs to the
            // right.
            var obstacle = ctx.MinYInXRange(headLeftX - 5, headLeftX + headWidth + 20);
            if (obstacle < 0)
            {
                // The symbol moves to 1.2 units above the highest obstacle, never lower than its
                // default.
                y = Math.Min(y, obstacle - r.ToPoints(1.2));
            }
        }
        ctx.Text(note.ChordSymbol, headLeftX, y, r.ToPoints(r.ChordSymbolSize), EngravedTextRole.ChordSymbol);
    }

    private static void EngraveFingering(
        SystemContext ctx, Note note, double centreX, double topY, double bottomY, bool stemUp)
    {
        if (note.Fingering.Length == 0)
        {
            return;
        }
        var r = ctx.Rules;
        var size = r.ToPoints(r.FingeringSize);
        var width = Standard14Fonts.Measure(StandardFont.Helvetica, note.Fingering, size);
        // The text is centered on the head using a Helvetica measurement.
        var gap = r.ToPoints(r.FingeringGap);

        // Der Fingersatz steht auf der Kopfseite gegenueber dem Hals.
        var baselineY = stemUp ? bottomY + gap + size : topY - gap;
        // With the stem up the fingering goes below the lowest head, its baseline lowered by its
        // size so the top of the text keeps the gap; with the stem down it sits the gap above the
        // top head.
        ctx.Text(note.Fingering, centreX - width / 2, baselineY, size, EngravedTextRole.Fingering);
    }

    /// <summary>Generalbassziffern unter dem System, eine Zeile je Eintrag; ein leerer Eintrag laesst seine Zeile frei, damit die Ziffern untereinander stehen.</summary>
    private static void EngraveFiguredBass(SystemContext ctx, Note note, double headLeftX)
    {
        if (note.FiguredBass.Count == 0)
        {
            return;
        }
        var r = ctx.Rules;
        var size = r.ToPoints(r.FiguredBassSize);
        for (var i = 0; i < note.FiguredBass.Count; i++)
        {
            // Line i of the figures sits i line gaps below the first; an empty entry keeps its
            // slot.
            var line = note.FiguredBass[i];
            if (line.Length == 0)
            {
                continue;
            }
            var y = BelowY(r, r.FiguredBassOffset + i * r.FiguredBassLineGap);
            ctx.Text(line, headLeftX, y, size, EngravedTextRole.FiguredBass);
        }
    }

    /// <summary>Schliesst offene Spannen am Systemende und meldet, was im letzten System offen bleibt.</summary>
    private static void FinishExpressions(SystemContext ctx, EngravingReport report, bool lastSystem)
    {
        // Every open span is drawn up to the end of the system, whether or not this is the last
        // one.
        var wedgeOpen = ctx.FinishOpenWedge();
        var ottavaOpen = ctx.FinishOpenOttava();
        var pedalOpen = ctx.FinishOpenPedal();
        var slursOpen = ctx.FinishOpenSlurs();
        // Only extenders are drawn at the end of the system; pending hyphens are dropped.
        ctx.FinishOpenLyrics(ctx.X);

        // Both text notices are added for every system that has any text.
        if (ctx.Texts.Count > 0)
        {
            report.Add(
                "MUSIK_BEISCHRIFT_FESTE_ZEILE",
                "Die Beischriften stehen in festen Zeilen unter und ueber dem System; eine Ausweichrechnung " +
                "gegen weit ausserhalb liegende Noten gibt es nicht.");
            report.Add(
                "MUSIK_TEXTBREITE_UNBEACHTET",
                "Beischriften verbreitern die Spalte nicht; eine lange Silbe kann in ihren Nachbarn hineinragen.");
        }

        // A span left open, or one restarted before it was closed in this system, is reported only
        // for the last system.
        if ((wedgeOpen || ctx.UnresolvedWedge) && lastSystem)
        {
            report.Add("MUSIK_GABEL_OFFEN", "Eine Gabel beginnt, findet aber kein Ende; gezeichnet wird ein auslaufendes Stueck.");
        }
        if ((slursOpen > 0 || ctx.UnresolvedSlur) && lastSystem)
        {
            report.Add("MUSIK_BINDEBOGEN_OFFEN", "Ein Bindebogen findet sein Gegenstueck nicht; gezeichnet wird ein auslaufender Bogen.");
        }
        if ((ottavaOpen || ctx.UnresolvedOttava) && lastSystem)
        {
            report.Add("MUSIK_OKTAVIERUNG_OFFEN", "Ein Oktavierungszeichen findet sein Ende nicht; die Linie laeuft bis zum Systemende.");
        }
        if ((pedalOpen || ctx.UnresolvedPedal) && lastSystem)
        {
            report.Add("MUSIK_PEDAL_OFFEN", "Eine Pedalstrecke wird nicht geloest; die Linie laeuft bis zum Systemende.");
        }
    }

    /// <summary>Die Beischriften eines Taktes — das Tempo oberhalb, der Ausdruck in der Dynamikzeile, das Fussnotenzeichen oben.</summary>
    private static void EngraveMeasureTexts(SystemContext ctx, Measure measure, double x)
    {
        var r = ctx.Rules;
        // Measure texts start at the content start of the measure, after barline and padding.
        if (measure.TempoText.Length > 0)
        {
            ctx.Text(measure.TempoText, x, AboveY(r, r.TempoOffset), r.ToPoints(r.TempoSize), EngravedTextRole.Tempo);
        }
        if (measure.ExpressionText.Length > 0)
        {
            // The expression row is computed without an x, so it takes no obstacles into account.
            ctx.Text(measure.ExpressionText, x, DynamicsRow(ctx), r.ToPoints(r.DynamicsSize), EngravedTextRole.Expression);
        }
        // The footnote mark is drawn only when the footnote has a non-empty mark.
        if (measure.Footnote is { } footnote && footnote.Mark?.Length> 0)
        {
            ctx.Text(footnote.Mark, x, AboveY(r, r.FootnoteMarkOffset), r.ToPoints(r.FootnoteMarkSize), EngravedTextRole.Footnote);
        }
    }

    /// <summary>Die Breite, die ein Taktstrich im Takt belegt.</summary>
    internal static double BarlineWidth(EngravingRules r, BarlineStyle style)
    {
        var band = r.ToPoints(r.ThickBarlineThickness);
        var separation = r.ToPoints(r.BarlineSeparation);
        var dots = r.ToPoints(r.RepeatDotSeparation) + 2 * r.ToPoints(r.RepeatDotRadius);
        // Thin barline styles (regular, dashed, dotted) take no width, since they sit on the cell
        // edge; a double barline takes the separation, a repeat the thick line, separation, dot
        // gap and dot diameter.
        return style switch
        {
            BarlineStyle.Double => separation,
            BarlineStyle.Heavy => r.ToPoints(r.ThickBarlineThickness),
            BarlineStyle.Final => r.ToPoints(r.ThickBarlineThickness) + r.ToPoints(r.BarlineSeparation),
            BarlineStyle.RepeatStart or BarlineStyle.RepeatEnd => band + separation + dots,
            _ => 0,
        };
    }

    /// <summary>Zeichnet einen Taktstrich; mehrteilige Striche und Wiederholungspunkte wachsen zum Takt hin.</summary>
    private static void EngraveBarline(SystemContext ctx, double x, BarlineStyle style, bool atRight)
    {
        if (style == BarlineStyle.None)
        {
            return;
        }

        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        var bottom = 4 * staffSpace;
        var thin = r.ToPoints(r.BarlineThickness);
        var thick = r.ToPoints(r.ThickBarlineThickness);
        void Thin(double position) => ctx.Line(position, 0, position, bottom, thin, EngravedLineKind.Barline);
        void Thick(double position) => ctx.Line(position, 0, position, bottom, thick, EngravedLineKind.Barline);

        var separation = r.ToPoints(r.BarlineSeparation);
        var dotRadius = r.ToPoints(r.RepeatDotRadius);
        var dotGap = r.ToPoints(r.RepeatDotSeparation);
        // Left barlines grow rightward into the measure and right barlines leftward, so multi-part
        // barlines never cross the cell edge.
        var towardStaff = atRight ? -1.0 : 1;
        switch (style)
        {
            case BarlineStyle.Regular:
                Thin(x);
                break;
            case BarlineStyle.Dashed:
                ctx.Line(x, 0, x, bottom, thin, EngravedLineKind.BarlineDashed);
                break;
            case BarlineStyle.Dotted:
                ctx.Line(x, 0, x, bottom, thin, EngravedLineKind.BarlineDotted);
                break;
            case BarlineStyle.Double:
                Thin(x);
                Thin(x + towardStaff * separation);
                break;
            case BarlineStyle.Heavy:
                // A thick line is shifted half its thickness inward, so its outer edge lies
                // exactly on x.
                Thick(x + towardStaff * thick / 2);
                break;
            case BarlineStyle.Final:
                Thick(x + towardStaff * thick / 2);
                // The thin line of a final barline stands inside the thick one, a separation away.
                Thin(x + towardStaff * (thick + separation));
                break;
            case BarlineStyle.RepeatStart:
            case BarlineStyle.RepeatEnd:
                // Die harte Linie sitzt auf dem Taktstrich, die lichte einen Abstand davon.
                Thick(x + towardStaff * thick / 2);
                Thin(x + towardStaff * (thick + separation));
                // Dots are drawn only when MusicJumps.HasRepeatDots allows them for this style.
                if (MusicJumps.HasRepeatDots(style))
                {
                    var dotX = x + towardStaff * (thick + separation + dotGap + dotRadius);
                    // The two dots sit in the spaces either side of the middle line, at 1.5 and
                    // 2.5 spaces.
                    ctx.Dot(dotX, 1.5 * staffSpace, dotRadius);
                    ctx.Dot(dotX, 2.5 * staffSpace, dotRadius);
                }
                break;
        }
    }

    /// <summary>Studierzeichen im Kasten sowie Segno und Coda am Taktanfang, ueber dem System.</summary>
    private static void EngraveMeasureStartMarks(SystemContext ctx, Measure measure, double x)
    {
        var r = ctx.Rules;
        // y is a horizontal cursor that starts at the measure start and moves right past the
        // rehearsal box.
        var y = x;
        if (measure.RehearsalMark.Length > 0)
        {
            var size = r.ToPoints(r.RehearsalSize);
            var padding = r.ToPoints(r.RehearsalPadding);
            var width = TextWidth(r, measure.RehearsalMark, size);
            var baselineY = AboveY(r, r.RehearsalOffset);
            ctx.Text(measure.RehearsalMark, y, baselineY, size, EngravedTextRole.Rehearsal);
            var left = y - padding;
            var right = y + width + padding;
            // The box reaches from the text's top (baseline minus size) to a quarter of the size
            // below the baseline, padded on all sides.
            var top = baselineY - size - padding;
            var bottom = baselineY + size * 0.25 + padding;
            var thickness = r.ToPoints(r.VoltaLineThickness);
            ctx.Line(left, top, right, top, thickness, EngravedLineKind.RehearsalBox);
            ctx.Line(left, bottom, right, bottom, thickness, EngravedLineKind.RehearsalBox);
            ctx.Line(left, top, left, bottom, thickness, EngravedLineKind.RehearsalBox);
            ctx.Line(right, top, right, bottom, thickness, EngravedLineKind.RehearsalBox);
            // Segno and coda follow one padding after the box.
            y = right + padding;
        }
        foreach (var jump in measure.Jumps)
        {
            if (MusicJumps.IsSign(jump))
            {
                // Only jumps that MusicJumps counts as signs are drawn here; texts are handled in
                // EngraveMeasureEndMarks.
                ctx.Glyph(jump == JumpMark.Segno ? "segno" : "coda",
                    y, AboveY(r, r.JumpOffset), r.JumpSignSize / 4.0);
                // Each sign advances the cursor by 0.6 of its size in units; its glyph scale is
                // the size divided by 4.
                y += r.ToPoints(r.JumpSignSize * 0.6);
            }
        }
    }

    /// <summary>Sprungtexte und die Wiederholungszahl rechtsbuendig am Taktende.</summary>
    private static void EngraveMeasureEndMarks(SystemContext ctx, Measure measure, double x)
    {
        var r = ctx.Rules;
        var baselineY = AboveY(r, r.JumpOffset);
        var size = r.ToPoints(r.JumpTextSize);
        foreach (var jump in measure.Jumps)
        {
            // Jumps without a text, such as the signs, are skipped here.
            var word = MusicJumps.TextFor(jump);
            if (word.Length == 0)
            {
                continue;
            }
            // Texts are right-aligned at x and stacked upward by 1.2 times their size.
            ctx.Text(word, x - TextWidth(r, word, size), baselineY, size, EngravedTextRole.Jump);
            baselineY -= size * 1.2;
        }

        // A repeat count like "x3" appears only for three or more repeats on a right repeat
        // barline, above the last jump text.
        if (measure.RepeatTimes >= 3 && measure.BarlineRight == BarlineStyle.RepeatEnd)
        {
            var word = "x" + measure.RepeatTimes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ctx.Text(word, x - TextWidth(r, word, size), baselineY, size, EngravedTextRole.RepeatTimes);
        }
    }

    /// <summary>Prima volta / seconda volta etc.</summary>
    private static void EngraveVoltas(SystemContext ctx, IReadOnlyList<(Measure Measure, double From, double To)> spans, double systemWidth, bool lastSystem, ref string? carry)
    {
        // start is the x where the running volta began, or null when none is running.
        double? start = null;
        var numbers = string.Empty;
        var startHook = false;
        // A volta carried over from the previous line starts at this line's first cell with
        // bracketed numbers and no start hook.
        var continued = carry is not null;
        if (continued)
        {
            // Eine Volte aus der vorigen Zeile laeuft ab dem Zeilenanfang weiter.
            start = spans.Count > 0 ? spans[0].From : 0;
            numbers = carry ?? string.Empty;
        }

        foreach (var (measure, from, to) in spans)
        {
            var volta = measure.Volta;
            if (volta is null || volta.Position == VoltaPosition.None)
            {
                continue;
            }

            var opens = volta.Position is VoltaPosition.Start or VoltaPosition.StartStop;
            var closes = volta.Position is VoltaPosition.Stop or VoltaPosition.StartStop;
            // A measure that opens a volta, or that carries one while none is running, starts a
            // new segment; only a real opening draws a start hook.
            if (opens || start is null)
            {
                // Eine neue Volte beendet die laufende offen.
                if (start is not null)
                {
                    var end = start.Value;
                    // A volta still running when a new one opens ends at the new one's left edge
                    // without a closing hook.
                    DrawVolta(ctx, end, from, numbers, startHook, closed: false, continued);
                    continued = false;
                }

                start = from;
                numbers = volta.Numbers;
                startHook = opens;
            }

            if (!closes)
            {
                continue;
            }

            // A closing measure draws the bracket to its right edge, with an end hook unless
            // OpenEnd is set. With 1 opening on m1 and closing on m2 the result is one bracket
            // from m1's left to m2's right, hooks at both ends, labelled "1.".
            DrawVolta(ctx, start.Value, to, numbers, startHook, closed: !volta.OpenEnd, continued);
            continued = false;
            start = null;
            numbers = string.Empty;
            startHook = false;
        }

        if (start is not null)
        {
            // Am Zeilenende bricht eine offene Volte nicht ab: sie laeuft bis zum Rand und setzt sich in
            // der naechsten Zeile fort.
            var end = start.Value;
            // A volta still open at the end of the line runs to the system edge without an end
            // hook and carries its numbers to the next line, where it reappears as "(1.)".
            DrawVolta(ctx, end, systemWidth, numbers, startHook, closed: false, continued);
            carry = numbers;
            if (lastSystem)
            {
                ctx.Report.Add("MUSIK_VOLTE_OFFEN", "Eine Volte findet ihr Ende nicht; die Klammer laeuft bis zum Systemende und bleibt dort ohne Endhaken.");
            }
        }
        else
        {
            // A line that closes every volta clears the carry, so the next line starts without
            // one.
            carry = null;
        }
    }

    /// <summary>Ein Volta-Klammerteil ueber einer Zeilenbreite.</summary>
    private static void DrawVolta(SystemContext ctx, double x1, double x2, string numbers, bool withStartHook, bool closed, bool continued = false)
    {
        var r = ctx.Rules;
        var baseline = AboveY(r, r.VoltaOffset);
        var hook = r.ToPoints(r.VoltaHookLength);
        var thickness = r.ToPoints(r.VoltaLineThickness);
        ctx.Line(x1, baseline, x2, baseline, thickness, EngravedLineKind.VoltaBracket);
        if (withStartHook)
        {
            // Hooks point down from the bracket line toward the staff.
            ctx.Line(x1, baseline, x1, baseline + hook, thickness, EngravedLineKind.VoltaBracket);
        }
        // Numbers appear only on a segment that starts a volta or continues one; a segment opened
        // by a stop or continue position alone stays unlabelled.
        if ((withStartHook || continued) && numbers.Length > 0)
        {
            // Eine fortgesetzte Volte traegt ihre Nummer in Klammern: "(1.)".
            var numberSize = r.ToPoints(r.VoltaNumberSize);
            // The label starts 0.4 sizes after the start and sits 1.1 sizes below the bracket
            // line.
            ctx.Text(continued ? "(" + numbers + ".)" : numbers + ".", x1 + numberSize * 0.4, baseline + numberSize * 1.1, numberSize, EngravedTextRole.Volta);
        }
        if (closed)
        {
            ctx.Line(x2, baseline, x2, baseline + hook, thickness, EngravedLineKind.VoltaBracket);
            return;
        }
    }

    /// <summary>
    /// A rough width from character count, size and TextWidthFactor; "D.C." at size 10 with a
    /// factor of 0.5 gives 20 points.
    /// </summary>
    private static double TextWidth(EngravingRules r, string text, double size)
        => text.Length * size * r.TextWidthFactor;

    private static void ReportRepeatOrder(Measure measure, EngravingReport report)
    {
        if (measure.BarlineLeft == BarlineStyle.RepeatStart
            || measure.BarlineRight == BarlineStyle.RepeatEnd
            || measure.Volta is not null || measure.Jumps.Count > 0)
        {
            // The notice is added for every measure with a repeat barline, volta or jump, on every
            // staff.
            report.Add(
                "MUSIK_WIEDERHOLUNG_NUR_GEDRUCKT",
                "Wiederholungen und Sprungmarken werden gedruckt, aber nicht ausgefuehrt — welcher Takt wann " +
                "erklingt, ist eine abgeleitete Groesse und gehoert in die Wiedergabeschicht.");
        }
    }

    /// <summary>
    /// Die y-Lage einer Saite: Saite 1 ist die oberste, die Saiten stehen im Abstand
    /// <see cref="EngravingRules.TabLineSpace"/>.
    /// </summary>
    private static double TabY(EngravingRules r, int stringNumber) => (stringNumber - 1) * r.ToPoints(r.TabLineSpace);
    /// <summary>
    /// Height from the first to the last string: six strings give five string spaces, one string or
    /// none gives 0.
    /// </summary>
    private static double TabHeight(EngravingRules r, int strings) => Math.Max(0, strings - 1) * r.ToPoints(r.TabLineSpace);

    /// <summary>Das Tabulaturzeichen links; seine Hoehe richtet sich nach den Saiten.</summary>
    private static void EngraveTabClef(SystemContext ctx)
    {
        var r = ctx.Rules;
        var height = TabHeight(r, ctx.TabStrings);

        // Die drei Buchstaben stehen untereinander.
        var size = Math.Max(r.ToPoints(1), height / 3.2);
        // The letters are at least one unit tall and otherwise scale with the staff: a height of
        // 60 gives size 18.75.
        var x = ctx.X + r.ToPoints(0.3);
        for (var line = 0; line < 3; line++)
        {
            // Each letter sits at the end of a third of the height, raised by a twelfth: for
            // height 60 the baselines are 15, 35 and 55.
            var y = height * (line + 1) / 3.0 - height / 12;
            ctx.Text("TAB"[line].ToString(), x, y, size, EngravedTextRole.TabClef);
        }
    }

    /// <summary>
    /// Saitenlinien, so lang wie das System.
    /// </summary>
    private static void EngraveTabStaffLines(SystemContext ctx, double width)
    {
        var r = ctx.Rules;
        var thickness = r.ToPoints(r.StaffLineThickness);
        // Each string is drawn as pieces around the gaps left for its fret digits.
        for (var line = 1; line <= ctx.TabStrings; line++)
        {
            var y = TabY(r, line);

            // Je Saite Linienstuecke mit Luecken fuer die Bundziffern.
            var spans = new List<(double From, double To)>();
            foreach (var (stringNumber, from, to) in ctx.TabGaps)
            {
                if (stringNumber == line && to > from)
                {
                    // Gaps are clipped to the system width; an empty or inverted gap is ignored.
                    spans.Add((Math.Max(0, from), Math.Min(width, to)));
                }
            }
            spans.Sort((a, b) => a.From.CompareTo(b.From));

            var covered = 0.0;
            foreach (var (from, to) in spans)
            {
                // The line runs from the covered position to the next gap; overlapping gaps merge
                // because covered only grows.
                if (from > covered)
                {
                    ctx.Line(covered, y, from, y, thickness, EngravedLineKind.TabStringLine);
                }
                covered = Math.Max(covered, to);
            }
            if (covered < width)
            {
                // The piece after the last gap reaches the system end.
                ctx.Line(covered, y, width, y, thickness, EngravedLineKind.TabStringLine);
            }
        }
    }

    /// <summary>Bundziffern, Haelse und Fähnchen der Tabulatur — die Dauer ist die der Notenschrift, der Ort der der Saiten.</summary>
    private static PlacedNote EngraveTabNote(SystemContext ctx, Note note, int voiceIndex)
    {
        var r = ctx.Rules;
        var scale = note.Grace == GraceKind.None && !note.Cue ? 1.0 : r.GraceScale;
        // Fret digits take the grace scale, like heads on a normal staff.
        var fretSize = r.ToPoints(r.TabFretSize) * scale;
        var x = ctx.X;

        // Das Griffbild steht an derselben Stelle ueber dem System.
        EngraveChordDiagram(ctx, note, x);

        var bottomY = TabHeight(r, ctx.TabStrings);
        // Tablature stems hang below the strings, starting TabStemGap below the bottom string.
        var stemBaseY = bottomY + r.ToPoints(r.TabStemGap);
        // A note without pitches draws nothing but still returns a placement below the strings.
        if (note.Pitches.Count == 0)
        {
            return new PlacedNote(ElementIndex: 0, StemX: x, OuterY: stemBaseY, StemEndY: stemBaseY,
                StemUp: false, FlagCount: 0, scale, StemLineIndex: -1);
        }

        // Positions come from the note or are derived from the tuning.
        var positions = TabPositionsOf(ctx, note);
        // Digit width is estimated from the fret size and TextWidthFactor rather than measured.
        var advance = fretSize * r.TextWidthFactor;
        foreach (var position in positions)
        {
            var digits = position.Fret.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var width = advance * digits.Length;
            // String 1 lies at y 0, and each further string one TabLineSpace lower.
            var y = TabY(r, position.StringNumber);
            // The baseline is lowered by a third of the fret size so the digits sit centred on the
            // string line.
            ctx.Text(digits, x, y + fretSize * 0.33, fretSize, EngravedTextRole.TabFret);

            // Die Saitenlinie laesst hinter der Bundziffer eine Luecke.
            ctx.AddTabGap(position.StringNumber, x - width * (r.TabFretGapFactor - 1) / 2, x + width * r.TabFretGapFactor);

            // Die Dauerpunkte folgen der Ziffer.
            for (var i = 0; i < note.Duration.Dots; i++)
            {
                // Dots follow the digits on the string line, 0.4 apart.
                ctx.Glyph("augmentationDot", x + width + r.ToPoints(0.3 + i * 0.4), y, scale);
            }
        }

        // The head range of a tab note spans the highest to lowest used strings; marks attach to
        // it as if the stem pointed down.
        var topY = positions.Count == 0 ? 0 : positions.Min(position => TabY(r, position.StringNumber));
        var bandBottomY = positions.Count == 0 ? bottomY : positions.Max(position => TabY(r, position.StringNumber));
        EngraveNoteMarks(ctx, note, voiceIndex, x, topY, bandBottomY, stemUp: false);

        // Der Hals laeuft unter den Saiten abwaerts.
        var flags = note.Duration.FlagCount;
        var stemX = x + r.ToPoints(r.StemThickness) / 2;
        // The stem hangs StemLength below the strings, scaled for grace notes, and always points
        // down.
        var stemEnd = stemBaseY + r.ToPoints(r.StemLength) * scale;
        var stemLine = -1;
        if (note.Duration.HasStem)
        {
            stemLine = ctx.Line(stemX, stemBaseY, stemX, stemEnd, r.ToPoints(r.StemThickness) * scale, EngravedLineKind.Stem);
        }

        return new PlacedNote(
            ElementIndex: 0, StemX: stemX, OuterY: stemBaseY, StemEndY: stemEnd,
            StemUp: false, FlagCount: note.Duration.HasStem ? flags : 0, scale, stemLine,
            BaseX: x, HeadWidth: fretSize * r.TextWidthFactor, TopY: topY, BottomY: bandBottomY);
    }

    /// <summary>Die Griffstellen einer Note: die vorgegebenen, sonst aus der Stimmung abgeleitet.</summary>
    private static List<TabPosition> TabPositionsOf(SystemContext ctx, Note note)
    {
        var positions = new List<TabPosition>();
        var strings = new HashSet<int>();
        foreach (var position in note.TabPositions)
        {
            // Given positions are kept only for strings 1..TabStrings with fret 0 or more; a
            // second position on an already used string is dropped.
            if (position.StringNumber >= 1 && position.StringNumber <= ctx.TabStrings && position.Fret >= 0 && strings.Add(position.StringNumber))
            {
                positions.Add(position);
            }
        }

        // Given positions are taken to cover the first pitches; each remaining pitch is located on
        // a still unused string with at most fret 24.
        for (var i = positions.Count; i < note.Pitches.Count; i++)
        {
            var placed = StringTunings.Locate(ctx.TabTuning, note.Pitches[i], strings, 24);
            if (placed is { } position)
            {
                strings.Add(position.StringNumber);
                positions.Add(position);
                // Each derived position adds its own notice.
                ctx.Report.Add(
                    "MUSIK_TABULATUR_GRIFF_ABGELEITET",
                    "Eine Griffstelle der Tabulatur wurde aus der Saitenstimmung abgeleitet (hoechstklingende Saite, kleinster Bund); der Satz nennt sie nicht selbst.");
            }
            else
            {
                ctx.Report.Add(
                    "MUSIK_TABULATUR_GRIFF_UNERREICHBAR",
                    "Ein Ton liegt auf der genannten Saitenstimmung in keinem Bund; er bekommt keine Bundziffer.");
            }
        }

        return positions;
    }

    /// <summary>
    /// Das Griffbild eines Akkords: Saiten senkrecht, Buende waagerecht, Barre als Balken, Griffpunkte
    /// gefuellt, leere und gedaempfte Saiten darueber, der erste Bund links. Reine Linien und Text —
    /// unabhaengig von der Notenschrift.
    /// </summary>
    private static void EngraveChordDiagram(SystemContext ctx, Note note, double x)
    {
        var diagram = note.ChordDiagram;
        // A diagram needs at least two strings; any less draws nothing.
        if (diagram is null || diagram.Frets.Count < 2)
        {
            return;
        }
        var r = ctx.Rules;
        var strings = diagram.Frets.Count;
        // The diagram shows at least one fret row even when the rules ask for none.
        var frets = Math.Max(1, r.ChordDiagramFrets);
        var stringGap = r.ToPoints(r.ChordDiagramStringGap);
        var fretGap = r.ToPoints(r.ChordDiagramFretGap);
        var width = (strings - 1) * stringGap;
        var height = frets * fretGap;
        var thickness = r.ToPoints(r.StaffLineThickness);
        var firstFret = Math.Max(1, diagram.FirstFret);
        // occupied is set to -1 as soon as any barre or dot falls outside the drawn window, which
        // triggers the report at the end.
        var occupied = Math.Max(1, diagram.FirstFret);
        // The diagram's bottom edge sits ChordDiagramOffset above the top staff line; its top is
        // one fret gap per fret higher.
        var bottom = -r.ToPoints(r.ChordDiagramOffset);  // ueber dem System, von dessen Oberkante gemessen
        var top = bottom - height;
        var left = x;

        // Saitenlinien; der Sattel kraeftig.
        for (var s = 1; s <= strings; s++)
        {
            var sx = left + (s - 1) * stringGap;
            ctx.Line(sx, top, sx, bottom, thickness, EngravedLineKind.ChordFrame);
        }
        for (var f = 0; f <= frets; f++)
        {
            var fy = top + f * fretGap;
            // The top fret line is four times thicker as the nut only when the diagram starts at
            // fret 1.
            var weight = f == 0 && firstFret == 1 ? thickness * 4 : thickness;
            ctx.Line(left, fy, left + width, fy, weight, EngravedLineKind.ChordFrame);
        }

        var fontSize = r.ToPoints(r.ChordDiagramTextSize);

        // Der erste Bund links — nur wenn das Bild nicht beim Sattel anfaengt.
        if (firstFret > 1)
        {
            // A starting fret above 1 is written to the left of the first fret row.
            ctx.Text(firstFret.ToString(System.Globalization.CultureInfo.InvariantCulture), left - fontSize * 0.9, top + fretGap * 0.7, fontSize, EngravedTextRole.ChordDiagram);
        }

        // Die Barre zuerst, die Griffpunkte darauf.
        if (diagram.HasBarre)
        {
            // Barre strings are swapped into order and clamped to the diagram's strings.
            var fromString = Math.Clamp(Math.Min(diagram.BarreFrom, diagram.BarreTo), 1, strings);
            var toString = Math.Clamp(Math.Max(diagram.BarreFrom, diagram.BarreTo), 1, strings);
            // A barre outside the window is not drawn and sets the report flag.
            var fretIndex = diagram.BarreFret - firstFret;
            if (fretIndex >= 0 && fretIndex < frets)
            {
                var barreY = top + (fretIndex + 0.5) * fretGap;
                ctx.Line(left + (fromString - 1) * stringGap, barreY, left + (toString - 1) * stringGap, barreY, stringGap * 0.5, EngravedLineKind.ChordBarre);
            }
            else
            {
                occupied = -1;
            }
        }

        for (var s = 1; s <= strings; s++)
        {
            var fret = diagram.Frets[s - 1];
            var sx = left + (s - 1) * stringGap;
            // Negative frets mark a muted string with "x" and fret 0 an open string with "o" above
            // the diagram.
            if (fret < 0 || fret == 0)
            {
                // Gedaempfte Saite "x", leere Saite "o".
                ctx.Text(fret < 0 ? "x" : "o", sx - fontSize * 0.3, top - fontSize * 0.3, fontSize, EngravedTextRole.ChordDiagram);
                continue;
            }

            // A dot's row is its fret minus the starting fret: starting at 3 with a four-fret
            // window, fret 5 lands in row 2, while fret 8 falls outside and is skipped.
            var fretIndex = fret - firstFret;
            if (fretIndex < 0 || fretIndex >= frets)
            {
                occupied = -1;
                continue;
            }

            var dotY = top + (fretIndex + 0.5) * fretGap;
            ctx.Dot(sx, dotY, stringGap * 0.28);
            var fingers = diagram.Fingers;
            if (fingers is not null && fingers.Count > 0 && s - 1 < fingers.Count)
            {
                var finger = fingers[s - 1];
                // Only finger numbers 1 to 9 are written into the dot.
                if (finger > 0 && finger < 10)
                {
                    ctx.Text(finger.ToString(System.Globalization.CultureInfo.InvariantCulture), sx - fontSize * 0.25, dotY + fontSize * 0.35, fontSize * 0.8, EngravedTextRole.ChordDiagram);
                }
            }
        }

        if (occupied < 0)
        {
            ctx.Report.Add("MUSIK_GRIFFBILD_BESCHNITTEN", "Ein Griffbild nennt einen Bund ausserhalb seines Ausschnitts; gezeichnet wird nur, was hineinpasst.");
        }
    }

    /// <summary>Spieltechniken ueber dem System, gestapelt je Zeichen, danach das Arpeggio.</summary>
    private static void EngraveTechniques(
        SystemContext ctx, Note note, double centreX, double headLeftX, double topY, double bottomY, bool stemUp)
    {
        var r = ctx.Rules;
        if (note.Techniques.Count > 0)
        {
            var step = r.ToPoints(r.ArticulationStep);
            // Techniques start at the same height as ornaments and stack upward per glyph.
            var baseY = Math.Min(AboveY(r, r.OrnamentOffset), topY - r.ToPoints(r.OrnamentOffset));
            var index = 0;
            foreach (var technique in note.Techniques)
            {
                // The glyph depends on the technique and the instrument family of the part.
                ctx.Glyph(SmuflGlyphs.TechniqueFor(technique, ctx.Family), centreX, baseY - index * step);
                index++;
            }
        }
        EngraveArpeggio(ctx, note, headLeftX, topY, bottomY, stemUp);
    }

    /// <summary>Das Arpeggio-Wellenzeichen links vom Akkord, ueber dessen Hoehe aufgereiht.</summary>
    private static void EngraveArpeggio(
        SystemContext ctx, Note note, double headLeftX, double topY, double bottomY, bool stemUp)
    {
        if (note.Arpeggio == ArpeggioMode.None)
        {
            return;
        }
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        // The arpeggio stands left of the head, ArticulationGap plus 0.4 spaces away.
        var x = headLeftX - r.ToPoints(r.ArticulationGap) - 0.4 * staffSpace;

        if (note.Arpeggio == ArpeggioMode.NonArpeggio)
        {
            // Eine eckige Klammer vor dem Akkord.
            var hook = 0.4 * staffSpace;
            var thickness = r.ToPoints(r.StemThickness);
            // The non-arpeggio bracket reaches half a space beyond the top and bottom heads, with
            // short hooks pointing toward the chord.
            ctx.Line(x, topY - 0.5 * staffSpace, x, bottomY + 0.5 * staffSpace, thickness, EngravedLineKind.ArpeggioBracket);
            ctx.Line(x, topY - 0.5 * staffSpace, x + hook, topY - 0.5 * staffSpace, thickness, EngravedLineKind.ArpeggioBracket);
            ctx.Line(x, bottomY + 0.5 * staffSpace, x + hook, bottomY + 0.5 * staffSpace, thickness, EngravedLineKind.ArpeggioBracket);
            return;
        }

        // Ein Wellenstueck je Linienabstand, vom tiefsten Ton aufwaerts.
        var segments = Math.Max(1, (int)Math.Round((bottomY - topY) / staffSpace) + 1);
        for (var i = 0; i < segments; i++)
        {
            ctx.Glyph("arpeggiato", x, bottomY - i * staffSpace);
        }
        if (note.Arpeggio == ArpeggioMode.Down)
        {
            // A downward arpeggio adds its arrow half a space below the lowest head.
            ctx.Glyph("arpeggiatoDown", x, bottomY + 0.5 * staffSpace);
        }
    }

    /// <summary>Glissando und Portamento zwischen zwei Noten — das Glissando gewellt, wenn die Regeln eine Wellenlaenge nennen, sonst gerade.</summary>
    private static void EngraveSlide(
        SystemContext ctx, Note note, int voiceIndex, double headLeftX, double headWidth, double topY, double bottomY)
    {
        switch (note.Slide)
        {
            case SlideMode.GlissandoStart:
            case SlideMode.PortamentoStart:
                // A slide starts at the right edge of the head, level with its lowest pitch.
                ctx.OpenSlideAt(voiceIndex, headLeftX + headWidth, bottomY);
                break;
            case SlideMode.GlissandoStop:
            case SlideMode.PortamentoStop:
                // Only a glissando can be wavy, and only when the rules give a positive wave
                // length; portamento is always straight.
                var wavy = note.Slide == SlideMode.GlissandoStop && ctx.Rules.GlissandoWaveLength > 0;
                // The slide ends at the left edge of the target head, level with its highest
                // pitch; a stop without a start in the same voice draws nothing and is reported.
                if (!ctx.CloseSlideAt(voiceIndex, headLeftX, topY, wavy, out var drawnWavy))
                {
                    ctx.Report.Add("MUSIK_GLISSANDO_OFFEN", "Ein Glissando oder Portamento endet, ohne dass es begonnen haette; es bleibt weg.");
                }
                else if (note.Slide == SlideMode.GlissandoStop && !drawnWavy)
                {
                    // A glissando that could not be drawn wavy, for example because it is shorter
                    // than one wave, is reported as straight.
                    ctx.Report.Add(
                        "MUSIK_GLISSANDO_GERADE",
                        "Ein Glissando wird als gerade Linie gesetzt statt gewellt.");
                }
                break;
        }
    }

    /// <summary>Tontrauben als Kaestchen vom hoechsten bis zum tiefsten Ton.</summary>
    private static void EngraveCluster(
        SystemContext ctx, Note note, double baseX, double headWidth, double topY, double bottomY)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        var thickness = r.ToPoints(r.StemThickness);
        // The box extends half a space above the highest head and below the lowest.
        var listenY = topY - 0.5 * staffSpace;
        var bottomListenY = bottomY + 0.5 * staffSpace;
        var right = baseX + headWidth;
        ctx.Line(baseX, listenY, right, listenY, thickness, EngravedLineKind.ClusterBox);
        ctx.Line(baseX, bottomListenY, right, bottomListenY, thickness, EngravedLineKind.ClusterBox);
        ctx.Line(baseX, listenY, baseX, bottomListenY, thickness, EngravedLineKind.ClusterBox);
        ctx.Line(right, listenY, right, bottomListenY, thickness, EngravedLineKind.ClusterBox);

        // Bei schwarzen Werten ist das Kaestchen gefuellt.
        if (!note.Duration.IsHollow)
        {
            // For filled durations the box is filled by a beam as tall as the box.
            ctx.Beam(baseX, listenY, right, listenY, bottomListenY - listenY);
        }
    }

    /// <summary>Tremolostriche: am Hals einer Note, oder zwischen den Haelsen zweier Noten.</summary>
    private static void EngraveTremolo(SystemContext ctx, Note note, int voiceIndex, PlacedNote placed)
    {
        if (note.Tremolo == TremoloMode.None)
        {
            return;
        }

        // Stroke counts are clamped to 1..5.
        var strokes = Math.Clamp(note.TremoloStrokes, 1, 5);
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;
        var thickness = r.ToPoints(r.BeamThickness);
        var gap = thickness + r.ToPoints(r.BeamGap);
        var half = 0.55 * staffSpace;
        // A starting two-note tremolo only records its stem end; the strokes are drawn when the
        // matching stop arrives in the same voice.
        if (note.Tremolo == TremoloMode.Start)
        {
            ctx.OpenTremoloAt(voiceIndex, placed.StemX, placed.StemEndY, strokes);
            return;
        }

        // Die Striche wachsen vom Halsende zum Kopf hin.
        var x = placed.StemX;
        var stemEnd = placed.StemEndY;
        var slant = ctx.Rules.ToPoints(ctx.Rules.TremoloStrokeSlant);
        if (note.Tremolo == TremoloMode.Stop)
        {
            if (!ctx.TakeOpenTremolo(voiceIndex, out var firstX, out var firstStemEnd, out var firstStrokes))
            {
                ctx.Report.Add("MUSIK_TREMOLO_OFFEN", "Ein zweistimmiges Tremolo endet, ohne dass es begonnen haette; die Striche bleiben weg.");
                return;
            }

            // Between two notes the strokes are centered between both stems and both stem ends,
            // using the larger stroke count.
            x = (firstX + placed.StemX) / 2;
            stemEnd = (firstStemEnd + placed.StemEndY) / 2;
            strokes = Math.Max(strokes, firstStrokes);

            // Zwischen zwei Noten folgen die Striche der Neigung der Halsenden, begrenzt.
            var baseSpan = placed.StemX - firstX;
            // The stroke slant follows the slope of the stem ends over the stroke width of 2 *
            // half, clamped to TremoloStrokeSlant: ends at 10 and 20 with stems 30 apart and half
            // 2.75 give 10/30 * 5.5 ≈ 1.83.
            slant = Math.Clamp(Math.Abs(baseSpan) > 1e-6 ? (placed.StemEndY - firstStemEnd) / baseSpan * 2 * half : 0, -slant, slant);
        }
        else
        {
            // A single-note tremolo starts 0.8 spaces in from the stem end toward the head and
            // slants the other way.
            stemEnd += placed.StemUp ? 0.8 * staffSpace : -0.8 * staffSpace;
            slant = -slant;
        }

        for (var i = 0; i < strokes; i++)
        {
            // Further strokes move toward the head by beam thickness plus gap.
            var stroke = stemEnd + (placed.StemUp ? i * gap : -i * gap);
            ctx.Beam(x - half, stroke - slant / 2, x + half, stroke + slant / 2, thickness);
        }
    }

    /// <summary>Die N-tolen je Stimme einer Zeile — ueber einem durchgehenden Balken nur die Ziffer, sonst Klammer und Ziffer.</summary>
    private static void EngraveTupletsOfLine(SystemContext ctx)
    {
        // Collected contexts are taken and cleared, so each voice's tuplets are drawn once per
        // system.
        foreach (var (voice, placed, beamGroups) in ctx.TakeTupletContexts())
        {
            EngraveTuplets(ctx, voice, beamGroups, placed);
        }
    }

    private static void EngraveTuplets(
        SystemContext ctx, Voice voice, List<List<int>> beamGroups, List<PlacedNote> placed)
    {
        // Runs are computed over the voice's elements of the whole line, in line-wide note
        // numbering.
        var runs = TupletRuns(voice, ctx.Report);
        if (runs.Count == 0)
        {
            return;
        }

        // Verschachtelte N-tolen legen ihre Klammern nach aussen: die innerste steht dicht, die
        // umschliessende weiter aussen.
        var deepest = 0;
        // The deepest level is needed so that depth counts from the inside: with levels 0 and 1,
        // level 1 gets depth 0 close to the notes and level 0 depth 1 further out.
        foreach (var run in runs)
        {
            deepest = Math.Max(deepest, run.Level);
        }
        foreach (var run in runs)
        {
            // Run indexes are matched to placed notes; hidden notes have none and drop out, and a
            // run with no drawn note is skipped.
            var members = run.Notes
                .Select(index => placed.FirstOrDefault(p => p.ElementIndex == index))
                .Where(p => p is not null)
                .Select(p => p!)
                .ToList();
            if (members.Count == 0)
            {
                continue;
            }

            // Steht die N-tole ganz unter einem Balken, entfaellt die Klammer.
            var beamed = beamGroups.Exists(group => group.Count >= 2 && run.Notes.All(group.Contains));
            DrawTuplet(ctx, members, run.Span, deepest - run.Level, beamed);
        }
    }

    private static List<TupletRun> TupletRuns(Voice voice, EngravingReport report)
    {
        void Unresolved() => report.Add(
            "MUSIK_TRIOLENKLAMMER_FEHLT",
            "Eine N-tole findet ihren Abschluss in ihrem Takt nicht; Klammer und Ziffer bleiben weg. Die Dauer wird trotzdem richtig gerechnet.");

        var runs = new List<TupletRun>();
        // Open runs per nesting level; the sorted keys make the cleanup below deterministic.
        var open = new SortedDictionary<int, (TupletSpan Span, List<int> Notes)>();
        var noteIndex = 0;
        foreach (var element in voice.Elements)
        {
            var levels = element.Tuplets.Count;
            for (var level = 0; level < levels; level++)
            {
                var span = element.Tuplets[level];
                // A Start, or a level with nothing open, begins a run; a Start on an already open
                // level discards the old run and reports it.
                if (span.Position == TupletPosition.Start || !open.ContainsKey(level))
                {
                    if (open.ContainsKey(level))
                    {
                        Unresolved();
                    }
                    open[level] = (span, []);
                }
                // Only notes join a run; rests inside the tuplet keep it open but add no index.
                if (element is Note)
                {
                    open[level].Notes.Add(noteIndex);
                }
                // A Stop ends the run, including the element that carries it.
                if (span.Position == TupletPosition.Stop)
                {
                    runs.Add(new TupletRun(level, open[level].Span, open[level].Notes));
                    open.Remove(level);
                }
            }

            // Levels deeper than this element's own tuplet list are dropped and reported, since
            // the element has left those tuplets.
            foreach (var level in open.Keys.Where(k => k >= levels).ToList())
            {
                open.Remove(level);
                Unresolved();
            }

            if (element is Note)
            {
                noteIndex++;
            }
        }

        // Runs still open at the end of the line are reported once together and not drawn.
        if (open.Count > 0)
        {
            Unresolved();
        }
        return runs;
    }

    private static void DrawTuplet(SystemContext ctx, IReadOnlyList<PlacedNote> members, TupletSpan span, int depth, bool beamed)
    {
        var r = ctx.Rules;
        var staffSpace = r.StaffSpacePoints;

        // Die Mehrheit der Haelse bestimmt die Lage — bei Gleichstand oben.
        var above = members.Count(m => m.StemUp) * 2 >= members.Count;
        var x1 = LeftEdge(members[0]);
        var x2 = RightEdge(members[^1], r);
        // The ends are measured at the outer extreme of the first and last member, stem or head.
        var outer1 = OuterOf(ctx, members[0], above);
        var outer2 = OuterOf(ctx, members[^1], above);

        // Die Neigung folgt den Randnoten, begrenzt auf TupletMaxSlope.
        var width = x2 - x1;
        var slope = 0.0;
        // The slope follows the end notes, limited to TupletMaxSlope across the whole width; a
        // width near 0 or a non-positive limit keeps the bracket flat.
        if (width > 1e-6 && r.TupletMaxSlope > 0)
        {
            var delta = outer2 - outer1;
            var max = r.ToPoints(r.TupletMaxSlope);
            slope = Math.Clamp(delta, -max, max) / width;
        }

        // Die Klammer steht ausserhalb der aeussersten Note, je Verschachtelungstiefe weiter draussen.
        var extreme = above ? double.MaxValue : double.MinValue;
        foreach (var member in members)
        {
            var outer = OuterOf(ctx, member, above);
            // Each member's extreme is projected back to x1 along the slope, so the bracket clears
            // every note and not only the ends.
            var line = outer - slope * (LeftEdge(member) - x1);
            extreme = above ? Math.Min(extreme, line) : Math.Max(extreme, line);
        }
        // Each depth level adds one TupletLevelGap, so nested brackets do not overlap.
        var gap = r.ToPoints(depth * r.TupletLevelGap);
        var bracket = above
            ? extreme - r.ToPoints(r.TupletOffset) - gap
            : extreme + r.ToPoints(r.TupletOffset) + gap;
        double YAt(double x) => bracket + slope * (x - x1);

        // Mindestabstand vom System.
        var limit = above
            ? -r.ToPoints(r.TupletMinOffset) - gap
            : 4 * staffSpace + r.ToPoints(r.TupletMinOffset) + gap;

        // The bracket must also keep TupletMinOffset from the staff; both ends are checked.
        var leftLine = YAt(x1);
        var rightLine = YAt(x2);
        // pull is never inward: above, a bracket at -6 with a limit of -10 moves up by 4; a
        // bracket already far enough stays.
        var pull = above
            ? Math.Min(0, limit - Math.Max(leftLine, rightLine))
            : Math.Max(0, limit - Math.Min(leftLine, rightLine));
        bracket += pull;

        // Die Ziffer mittig auf der Klammer.
        var text = TupletLabel(span);
        var labelW = 0.0;
        foreach (var glyph in text)
        {
            labelW += TupletGlyphWidth(ctx, glyph);
        }
        // The label is centered on the bracket's midpoint, its glyph widths summed first.
        var labelX = (x1 + x2) / 2 - labelW / 2;
        var labelY = YAt((x1 + x2) / 2) + r.ToPoints(r.TupletNumberHeight) / 2;
        var cursor = labelX;
        foreach (var glyph in text)
        {
            // Label glyphs are scaled by TupletNumberSize / 4.
            ctx.Glyph(glyph, cursor, labelY, r.TupletNumberSize / 4.0);
            cursor += TupletGlyphWidth(ctx, glyph);
        }

        // Unter einem Balken bleibt es bei der Ziffer.
        if (beamed)
        {
            // Beamed tuplets keep just the number, with no bracket.
            return;
        }

        // Die Klammer laesst fuer die Ziffer eine Luecke und endet in Haken.
        var thickness = r.ToPoints(r.TupletBracketThickness);
        var hook = r.ToPoints(r.TupletHookLength) * (above ? 1 : -1);
        var padding = r.ToPoints(r.TupletNumberPadding);
        // The bracket leaves a padded gap around the label, clipped to the bracket's ends.
        var gapStart = Math.Max(x1, labelX - padding);
        var gapEnd = Math.Min(x2, labelX + labelW + padding);
        ctx.Line(x1, YAt(x1), gapStart, YAt(gapStart), thickness, EngravedLineKind.TupletBracket);
        ctx.Line(gapEnd, YAt(gapEnd), x2, YAt(x2), thickness, EngravedLineKind.TupletBracket);
        // The hooks at both ends point toward the notes.
        ctx.Line(x1, YAt(x1), x1, YAt(x1) + hook, thickness, EngravedLineKind.TupletBracket);
        ctx.Line(x2, YAt(x2), x2, YAt(x2) + hook, thickness, EngravedLineKind.TupletBracket);
    }

    /// <summary>Das aeussere Ende einer Note auf der Klammerseite: das Halsende, mindestens aber der aeussere Kopf.</summary>
    private static double OuterOf(SystemContext ctx, PlacedNote note, bool above)
    {
        // The stem end is read from the context's line list, so it reflects a stem lengthened by a
        // beam; without a stem the head is used.
        var outer = ctx.StemEnd(note) ?? (above ? note.TopY : note.BottomY);
        // The result is never closer to the staff than the outer head on that side.
        return above ? Math.Min(outer, note.TopY) : Math.Max(outer, note.BottomY);
    }

    /// <summary>Die Breite eines N-tolen-Zeichens: aus der Notenschrift, sonst aus den Regeln.</summary>
    private static double TupletGlyphWidth(SystemContext ctx, string glyph)
    {
        var r = ctx.Rules;
        var font = ctx.Font;
        // When the font knows the glyph's advance in em, the width is that advance times the
        // number size.
        if (font?.AdvanceEm(glyph) is { } advance)
        {
            return advance * r.ToPoints(r.TupletNumberSize);
        }

        // Without a font or advance, the colon and the digits use fixed widths from the rules.
        return r.ToPoints(glyph == "tupletColon" ? r.TupletColonWidth : r.TupletNumberWidth);
    }

    /// <summary>
    /// Die Beschriftung einer N-tole: die Zahl der Noten, und nur wenn die Vergleichszahl von der
    /// ueblichen abweicht, nach einem Doppelpunkt auch diese (siehe <see cref="ConventionalNormalNotes"/>).
    /// </summary>
    private static List<string> TupletLabel(TupletSpan span)
    {
        var glyphs = new List<string>();
        AppendTupletDigits(glyphs, span.ActualNotes);
        // The ratio is written only when the normal count differs from the usual one: 3:2 shows
        // "3", 6:4 shows "6", and 3:4 shows "3:4".
        if (span.NormalNotes != ConventionalNormalNotes(span.ActualNotes))
        {
            glyphs.Add("tupletColon");
            AppendTupletDigits(glyphs, span.NormalNotes);
        }
        return glyphs;
    }

    private static void AppendTupletDigits(List<string> glyphs, int value)
    {
        // Digits come from the absolute value, so a negative count prints without a sign.
        var digits = Math.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        for (var i = 0; i < digits.Length; i++)
        {
            glyphs.Add(SmuflGlyphs.TupletDigit(digits[i] - '0'));
        }
    }

    /// <summary>Die uebliche Vergleichszahl: die groesste Zweierpotenz unter der Notenzahl (3:2, 5:4, 7:4).</summary>
    private static int ConventionalNormalNotes(int actualNotes)
    {
        // The result is the largest power of two strictly below the count, at least 1: 3→2, 5→4,
        // 7→4, 9→8, and 2, 1 or 0 give 1.
        var result = 1;
        while (result * 2 < actualNotes)
        {
            result *= 2;
        }
        return result;
    }

    /// <summary>Die Seite einer Note, an der die Triolenklammer entlanglaeuft.</summary>
    private static double LeftEdge(PlacedNote note)
        => note.BaseX > 0 ? note.BaseX : note.StemX;

    /// <summary>
    /// Without a head width the unscaled notehead width from the rules is used.
    /// </summary>
    private static double RightEdge(PlacedNote note, EngravingRules rules)
        => LeftEdge(note) + (note.HeadWidth > 0 ? note.HeadWidth : rules.ToPoints(rules.NoteheadWidth));

    /// <summary>Sammelt die gezeichneten Teile eines Systems und die noch offenen Spannen.</summary>
    private sealed class SystemContext
    {
        /// <summary>
        /// Lines are only added or replaced, never removed, so the indexes stored as StemLineIndex
        /// stay valid for the life of the context.
        /// </summary>
        private readonly List<EngravedGlyph> _glyphs = [];
        private readonly List<EngravedLine> _lines = [];
        private readonly List<EngravedBeam> _beams = [];
        private readonly List<EngravedCurve> _curves = [];
        /// <summary>
        /// Open ties are keyed by voice and diatonic step, so a tie finds its end on the same step
        /// in the same voice regardless of alter.
        /// </summary>
        private readonly Dictionary<(int Voice, int Diatonic), OpenTie> _openTies = new();
        private readonly Dictionary<int, (double X, double Y)> _openSlides = new();
        private readonly Dictionary<int, (double X, double Y, int Strokes)> _openTremolos = new();
        private readonly List<EngravedText> _texts = [];
        private readonly Dictionary<int, OpenCurve> _openSlurs = new();
        private readonly Dictionary<(int Voice, int Verse), OpenSyllable> _openSyllables = new();
        private WedgeState? _openWedge;
        private OttavaState? _openOttava;
        private double? _openPedalX;
        private readonly List<EngravedDot> _dots = [];
        private readonly List<(int StringNumber, double From, double To)> _tabGaps = [];
        /// <summary>
        /// Tuplet material per voice index, sorted so voices are drawn in order at line end.
        /// </summary>
        private readonly SortedDictionary<int, TupletContext> _tuplets = new();

        public SystemContext(EngravingRules rules, SmuflMusicFont? font, EngravingReport report)
        {
            Font = font;
            Rules = rules;
            Report = report;
        }

        public EngravingRules Rules { get; }
        public SmuflMusicFont? Font { get; }
        public InstrumentFamily Family { get; init; }
        public EngravingReport Report { get; }
        /// <summary>
        /// X is the drawing cursor; each step of a measure sets or advances it.
        /// </summary>
        public double X { get; set; }
        /// <summary>
        /// Stretch scales column widths and padding only while a measure's content is drawn; it is
        /// reset to 1 afterwards.
        /// </summary>
        public double Stretch { get; set; } = 1;
        public bool UnmatchedTieStop { get; set; }
        /// <summary>
        /// MinY and MaxY start at 0, so the reported extent always includes the top line.
        /// </summary>
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        public IReadOnlyList<EngravedGlyph> Glyphs => _glyphs;
        public IReadOnlyList<EngravedLine> Lines => _lines;
        public IReadOnlyList<EngravedBeam> Beams => _beams;
        public IReadOnlyList<EngravedCurve> Curves => _curves;
        public IReadOnlyList<EngravedText> Texts => _texts;
        public IReadOnlyList<EngravedDot> Dots => _dots;
        public bool DynamicsAbove { get; set; }
        public bool UnresolvedWedge { get; private set; }
        public bool UnresolvedSlur { get; private set; }
        public bool UnresolvedOttava { get; private set; }
        public bool UnresolvedPedal { get; private set; }
        public IReadOnlyList<Pitch> TabTuning { get; init; } = [];
        /// <summary>
        /// Tablature mode depends only on a non-empty tuning, set once at construction.
        /// </summary>
        public bool IsTab => TabTuning.Count > 0;
        public int TabStrings => TabTuning.Count;
        public IReadOnlyList<(int StringNumber, double From, double To)> TabGaps => _tabGaps;
        /// <summary>
        /// A slide still open when the system ends is never drawn; this lets the caller report it.
        /// </summary>
        public bool HasOpenSlide => _openSlides.Count > 0;

        public void OpenSlideAt(int voice, double x, double y)
        {
            // A second start in the same voice replaces the first without drawing it.
            _openSlides[voice] = (x, y);
        }

        public bool CloseSlideAt(int voice, double x, double y, bool wavy, out bool drawnWavy)
        {
            drawnWavy = false;
            // Removal takes the start out, so each start is used by one stop at most.
            if (!_openSlides.Remove(voice, out var start))
            {
                return false;
            }
            if (wavy)
            {
                // drawnWavy tells the caller whether the wave was actually drawn or fell back to a
                // straight line.
                drawnWavy = DrawGlissando(start.X, start.Y, x, y);
            }
            else
            {
                Line(start.X, start.Y, x, y, Rules.ToPoints(Rules.StemThickness), EngravedLineKind.Glissando);
            }
            return true;
        }

        /// <summary>Eine Wellenlinie aus Bogenstuecken; ist die Strecke zu kurz, eine gerade Linie.</summary>
        private bool DrawGlissando(double x1, double y1, double x2, double y2)
        {
            var thickness = Rules.ToPoints(Rules.StemThickness);
            var waveLength = Rules.ToPoints(Rules.GlissandoWaveLength);
            var dx = x2 - x1;
            var dy = y2 - y1;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // A missing or non-positive wave length, or a slide shorter than one wave, draws a
            // straight line and returns false.
            if (!(waveLength > 0) || length < waveLength || length <= 0)
            {
                Line(x1, y1, x2, y2, thickness, EngravedLineKind.Glissando);
                return false;
            }

            // Each segment is half a wave, at least two: a length of 30 with wave length 10 gives
            // 6 segments.
            var segments = Math.Max(2, (int)Math.Round(length / (waveLength / 2)));
            var amplitude = Rules.ToPoints(Rules.GlissandoWaveHeight);
            // The perpendicular unit vector of the slide; segments bulge alternately to each side
            // of it.
            var normalX = -dy / length;
            var normalY = dx / length;
            for (var i = 0; i < segments; i++)
            {
                var t0 = (double)i / segments;
                var t1 = (double)(i + 1) / segments;
                var sx = x1 + dx * t0;
                var sy = y1 + dy * t0;
                var ex = x1 + dx * t1;
                var ey = y1 + dy * t1;
                var sign = i % 2 == 0 ? 1.0 : -1.0;
                var bulge = amplitude * sign * 1.3;
                _curves.Add(new EngravedCurve(
                    sx, sy,
                    sx + (ex - sx) / 3 + normalX * bulge, sy + (ey - sy) / 3 + normalY * bulge,
                    ex - (ex - sx) / 3 + normalX * bulge, ey - (ey - sy) / 3 + normalY * bulge,
                    ex, ey, thickness));
                // Only the bulge heights are tracked, which covers the curve's vertical reach
                // closely enough.
                Track(sy + normalY * bulge);
                Track(ey + normalY * bulge);
            }
            return true;
        }

        public void OpenTremoloAt(int voice, double x, double y, int strokes)
        {
            _openTremolos[voice] = (x, y, strokes);
        }

        /// <summary>
        /// Taking removes the open tremolo, so a start pairs with one stop only.
        /// </summary>
        public bool TakeOpenTremolo(int voice, out double x, out double y, out int strokes)
        {
            if (_openTremolos.Remove(voice, out var open))
            {
                x = open.X;
                y = open.Y;
                strokes = open.Strokes;
                return true;
            }
            x = 0;
            y = 0;
            strokes = 0;
            return false;
        }

        public void OpenTieAt(int voice, int diatonic, double x, double y, bool stemUp)
        {
            // A second start on the same voice and step replaces the earlier open tie without
            // drawing it.
            _openTies[(voice, diatonic)] = new OpenTie(x, y, stemUp);
        }

        /// <summary>Schliesst einen offenen Haltebogen; ohne Gegenstueck wird ein einlaufender Stummel gezeichnet.</summary>
        public bool CloseTieAt(int voice, int diatonic, double x, double y, bool stemUp)
        {
            // A matched tie runs from TieGap after its start to TieGap before this head, in the
            // direction recorded at the start.
            var key = (voice, diatonic);
            if (_openTies.TryGetValue(key, out var open))
            {
                _openTies.Remove(key);
                AddTie(open.X + Rules.ToPoints(Rules.TieGap), open.Y, x - Rules.ToPoints(Rules.TieGap), y, open.StemUp);
                return true;
            }

            // Without a start, a stub of TieStubLength ends TieGap before this head, as a tie
            // arriving from the previous system.
            var stub = Rules.ToPoints(Rules.TieStubLength);
            var end = x - Rules.ToPoints(Rules.TieGap);
            AddTie(end - stub, y, end, y, stemUp);
            return false;
        }

        /// <summary>Zeichnet alle offenen Haltebogen als auslaufende Stummel und gibt ihre Zahl zurueck.</summary>
        public int FinishOpenTies()
        {
            // Each open tie becomes a stub of TieStubLength after its start, and the list is
            // emptied.
            var count = _openTies.Count;
            var stub = Rules.ToPoints(Rules.TieStubLength);
            foreach (var open in _openTies.Values)
            {
                var start = open.X + Rules.ToPoints(Rules.TieGap);
                AddTie(start, open.Y, start + stub, open.Y, open.StemUp);
            }
            _openTies.Clear();
            return count;
        }

        private void AddTie(double x1, double y1, double x2, double y2, bool stemUp)
        {
            // Ties use the tie offset, bulge and thickness from the rules; the slur path below
            // uses its own values.
            AddCurve(x1, y1, x2, y2, stemUp, Rules.TieVerticalOffset, Rules.TieBulge, Rules.TieThickness);
        }

        /// <summary>Ein Bogen auf der Kopfseite gegenueber dem Hals.</summary>
        private void AddCurve(double x1, double y1, double x2, double y2, bool stemUp, double verticalOffset, double bulgeSpaces, double thicknessSpaces)
        {
            // The curve lies on the head side opposite the stem: below the heads for stem up,
            // above for stem down.
            var staffSpace = Rules.StaffSpacePoints;
            var direction = stemUp ? 1.0 : -1.0;
            var offset = direction * verticalOffset * staffSpace;
            var bulge = direction * bulgeSpaces * staffSpace;
            var start = y1 + offset;
            var end = y2 + offset;
            var span = x2 - x1;
            // The curve is a cubic Bézier whose control points sit at a third and two thirds of
            // the span, moved by the bulge.
            _curves.Add(new EngravedCurve(
                x1, start, x1 + span / 3, start + bulge, x2 - span / 3, end + bulge, x2, end,
                Rules.ToPoints(thicknessSpaces)));
            Track(start + bulge);
            Track(end + bulge);
            Track(start);
            Track(end);
        }

        /// <summary>
        /// Setzt ein Zeichen. Ohne Notenschrift bleiben nur die Notenkoepfe; fehlt der Schrift ein Zeichen,
        /// wird es gemeldet und weggelassen.
        /// </summary>
        public void Glyph(string name, double x, double y, double scale = 1)
        {
            // Without a font only names that SmuflGlyphs recognises as noteheads are kept, so
            // heads stay visible; every other glyph is dropped silently.
            if (Font is null)
            {
                if (SmuflGlyphs.TryNotehead(name, out _, out _))
                {
                    _glyphs.Add(new EngravedGlyph(name, x, y, scale));
                    Track(y);
                }
                return;
            }

            // With a font, each call for a glyph it lacks adds its own report entry and draws
            // nothing.
            if (!Font.HasGlyph(name))
            {
                Report.Add("MUSIK_ZEICHEN_FEHLT", "Die uebergebene Notenschrift traegt das Zeichen '" + name + "' nicht.");
                return;
            }

            _glyphs.Add(new EngravedGlyph(name, x, y, scale));
            // Only the anchor y is tracked, not the glyph's height.
            Track(y);
        }

        public int Line(double x1, double y1, double x2, double y2, double thickness, EngravedLineKind kind)
        {
            _lines.Add(new EngravedLine(x1, y1, x2, y2, thickness, kind));
            Track(y1);
            Track(y2);
            // The returned index lets EngraveNote remember its stem for later replacement.
            return _lines.Count - 1;
        }

        public void Beam(double x1, double y1, double x2, double y2, double thickness)
        {
            _beams.Add(new EngravedBeam(x1, y1, x2, y2, thickness));
            Track(y1);
            // The beam's lower end is tracked including its thickness.
            Track(y2 + thickness);
        }

        public double? StemEnd(PlacedNote note)
        {
            // A note without a stem line yields null.
            if (note.StemLineIndex < 0 || note.StemLineIndex >= _lines.Count)
            {
                return null;
            }
            return _lines[note.StemLineIndex].Y2;
        }

        public void ReplaceStem(PlacedNote note, double newEnd)
        {
            if (note.StemLineIndex < 0 || note.StemLineIndex >= _lines.Count)
            {
                return;
            }
            // Only the stem's end moves; its start, thickness and kind stay.
            _lines[note.StemLineIndex] = _lines[note.StemLineIndex] with { Y2 = newEnd };
            Track(newEnd);
        }

        public void ReplaceStem(PlacedNote note, double newStemX, double newAnchorY, double newEnd)
        {
            if (note.StemLineIndex < 0 || note.StemLineIndex >= _lines.Count)
            {
                return;
            }
            var line = _lines[note.StemLineIndex];
            // Beaming moves the whole stem to a new x and anchor as well as a new end, keeping
            // thickness and kind.
            _lines[note.StemLineIndex] = line with { X1 = newStemX, Y1 = newAnchorY, X2 = newStemX, Y2 = newEnd };
            Track(newEnd);
        }

        /// <summary>Das hoechste gesetzte Zeichen im Bereich, hoechstens die oberste Linie.</summary>
        public double MinYInXRange(double x1, double x2)
        {
            // Starts at 0, so the result is never below the top line; only glyph anchors and lines
            // are searched, not texts, beams, curves or dots.
            var min = 0.0;
            foreach (var glyph in _glyphs)
            {
                if (glyph.X >= x1 && glyph.X <= x2)
                {
                    min = Math.Min(min, glyph.Y);
                }
            }
            foreach (var line in _lines)
            {
                if (Math.Max(line.X1, line.X2) >= x1 && Math.Min(line.X1, line.X2) <= x2)
                {
                    min = Math.Min(min, Math.Min(line.Y1, line.Y2));
                }
            }
            return min;
        }

        /// <summary>Das tiefste gesetzte Zeichen im Bereich, mindestens die unterste Linie.</summary>
        public double MaxYInXRange(double x1, double x2)
        {
            // Starts at the bottom line, so the result is never above it; the same subset of
            // primitives is searched.
            var max = 4 * Rules.StaffSpacePoints;
            foreach (var glyph in _glyphs)
            {
                if (glyph.X >= x1 && glyph.X <= x2)
                {
                    max = Math.Max(max, glyph.Y);
                }
            }
            foreach (var line in _lines)
            {
                if (Math.Max(line.X1, line.X2) >= x1 && Math.Min(line.X1, line.X2) <= x2)
                {
                    max = Math.Max(max, Math.Max(line.Y1, line.Y2));
                }
            }
            return max;
        }

        private void Track(double y)
        {
            // Extent tracking only widens; nothing shrinks it.
            MinY = Math.Min(MinY, y);
            MaxY = Math.Max(MaxY, y);
        }

        public void Text(string text, double x, double y, double size, EngravedTextRole role)
        {
            // Empty texts are skipped entirely and do not affect the extent.
            if (text.Length == 0)
            {
                return;
            }
            _texts.Add(new EngravedText(text, x, y, size, role));
            // A text is assumed to reach one size above its baseline and a quarter size below.
            Track(y);
            Track(y - size);
            Track(y + size * 0.25);
        }

        public void OpenSlurAt(int voice, double x, double y, bool stemUp)
        {
            // A second slur start in a voice draws the earlier one as a stub and marks it
            // unresolved.
            if (_openSlurs.ContainsKey(voice))
            {
                UnresolvedSlur = true;
                CloseSlurStub(_openSlurs[voice]);
            }
            _openSlurs[voice] = new OpenCurve(x, y, stemUp);
        }

        public void CloseSlurAt(int voice, double x, double y, bool stemUp)
        {
            var gap = Rules.ToPoints(Rules.TieGap);
            // A matched slur is trimmed by TieGap at both ends; a stop without a start draws an
            // incoming stub and is not marked.
            if (_openSlurs.Remove(voice, out var open))
            {
                AddSlur(open.X + gap, open.Y, x - gap, y, open.StemUp);
                return;
            }

            var stub = Rules.ToPoints(Rules.TieStubLength);
            var end = x - gap;
            AddSlur(end - stub, y, end, y, stemUp);
        }

        public int FinishOpenSlurs()
        {
            // Returns how many slurs were still open; each becomes an outgoing stub.
            var count = _openSlurs.Count;
            foreach (var open in _openSlurs.Values)
            {
                CloseSlurStub(open);
            }
            _openSlurs.Clear();
            return count;
        }

        private void CloseSlurStub(OpenCurve open)
        {
            // Slur stubs reuse the tie gap and stub length.
            var start = open.X + Rules.ToPoints(Rules.TieGap);
            AddSlur(start, open.Y, start + Rules.ToPoints(Rules.TieStubLength), open.Y, open.StemUp);
        }

        /// <summary>Ein Bindebogen; mit Ausweichen waechst seine Woelbung ueber die Notenkoepfe darunter hinweg.</summary>
        private void AddSlur(double x1, double y1, double x2, double y2, bool stemUp)
        {
            // Without avoidance the slur always uses SlurBulge.
            var bulge = Rules.SlurBulge;
            if (Rules.AvoidSlurCollisions)
            {
                var staffSpace = Rules.StaffSpacePoints;
                var direction = stemUp ? 1.0 : -1.0;
                var start = y1 + direction * Rules.SlurVerticalOffset * staffSpace;
                var end = y2 + direction * Rules.SlurVerticalOffset * staffSpace;
                foreach (var glyph in _glyphs)
                {
                    var inside = glyph.X >= x1 - 0.001 && glyph.X <= x2 + 0.001;
                    if (inside)
                    {
                        // Only black, half and whole noteheads between the slur's ends are treated
                        // as obstacles.
                        inside = glyph.GlyphName is "noteheadBlack" or "noteheadHalf" or "noteheadWhole";
                    }
                    if (!inside)
                    {
                        continue;
                    }

                    if (stemUp)
                    {
                        var headEdge = glyph.Y + 0.5 * staffSpace;
                        var chord = InterpolateY(glyph.X, x1, start, x2, end);
                        // For stem up the slur runs below the heads and must clear a head's lower
                        // half-space edge plus the slur offset; a shortfall of one space raises
                        // the bulge to at least 1.5.
                        var needed = headEdge + Rules.SlurVerticalOffset * staffSpace;
                        if (needed > chord)
                        {
                            var spaces = (needed - chord) / staffSpace;
                            bulge = Math.Max(bulge, spaces + 0.5);
                        }
                    }
                    else
                    {
                        var headEdge = glyph.Y - 0.5 * staffSpace;
                        var chord = InterpolateY(glyph.X, x1, start, x2, end);
                        // For stem down the same test mirrors above the heads.
                        var needed = headEdge - Rules.SlurVerticalOffset * staffSpace;
                        if (needed < chord)
                        {
                            var spaces = (chord - needed) / staffSpace;
                            bulge = Math.Max(bulge, spaces + 0.5);
                        }
                    }
                }
            }
            AddCurve(x1, y1, x2, y2, stemUp, Rules.SlurVerticalOffset, bulge, Rules.SlurThickness);
        }

        public void OpenWedge(double x, bool crescendo, double y)
        {
            // A second start while a wedge is open draws the old one as a stub and marks it
            // unresolved.
            if (_openWedge is { } open)
            {
                UnresolvedWedge = true;
                DrawWedge(open, open.X + Rules.ToPoints(Rules.HairpinStubLength));
            }
            _openWedge = new WedgeState(x, crescendo, y);
        }

        public void CloseWedge(double x)
        {
            // A stop without a start is ignored.
            if (_openWedge is not { } open)
            {
                return;
            }
            _openWedge = null;
            DrawWedge(open, x);
        }

        public bool FinishOpenWedge()
        {
            if (_openWedge is not { } open)
            {
                return false;
            }
            _openWedge = null;
            // An open wedge ends as a short stub at the end of the system.
            DrawWedge(open, open.X + Rules.ToPoints(Rules.HairpinStubLength));
            return true;
        }

        private void DrawWedge(WedgeState open, double x2)
        {
            var half = Rules.ToPoints(Rules.HairpinHeight) / 2;
            var thickness = Rules.ToPoints(Rules.HairpinThickness);
            var x1 = open.X;
            // A wedge shorter than one staff space is lengthened to the stub length, so it stays
            // visible.
            if (x2 - x1 < Rules.StaffSpacePoints)
            {
                x2 = x1 + Rules.ToPoints(Rules.HairpinStubLength);
            }
            if (open.Crescendo)
            {
                // A crescendo opens from a point at its start; a diminuendo closes to a point at
                // its end.
                Line(x1, open.Y, x2, open.Y - half, thickness, EngravedLineKind.Hairpin);
                Line(x1, open.Y, x2, open.Y + half, thickness, EngravedLineKind.Hairpin);
                return;
            }
            Line(x1, open.Y - half, x2, open.Y, thickness, EngravedLineKind.Hairpin);
            Line(x1, open.Y + half, x2, open.Y, thickness, EngravedLineKind.Hairpin);
        }

        public void OpenOttava(double x, bool above)
        {
            // As with wedges, a second start draws the earlier ottava as a stub and marks it.
            if (_openOttava is { } open)
            {
                UnresolvedOttava = true;
                DrawOttava(open, open.X + Rules.ToPoints(Rules.HairpinStubLength));
            }
            _openOttava = new OttavaState(x, above);
        }

        public void CloseOttava(double x)
        {
            if (_openOttava is not { } open)
            {
                return;
            }
            _openOttava = null;
            DrawOttava(open, x);
        }

        public bool FinishOpenOttava()
        {
            if (_openOttava is not { } open)
            {
                return false;
            }
            _openOttava = null;
            // An open ottava runs to the current X, the end of the system, but at least a stub
            // past its start.
            DrawOttava(open, Math.Max(X, open.X + Rules.ToPoints(Rules.HairpinStubLength)));
            return true;
        }

        private void DrawOttava(OttavaState open, double x2)
        {
            var size = Rules.ToPoints(Rules.OttavaSize);
            // 8va sits above the staff, 8vb below, both OttavaOffset away.
            var y = open.Above
                ? -Rules.ToPoints(Rules.OttavaOffset)
                : 4 * Rules.StaffSpacePoints + Rules.ToPoints(Rules.OttavaOffset);
            var label = open.Above ? "8va" : "8vb";
            Text(label, open.X, y, size, EngravedTextRole.Ottava);
            var lineY = y - size * 0.3;
            // The dashed extension starts after the measured label width plus 0.3 units; an end
            // before that point is moved one stub length past it.
            var lineStart = open.X + Standard14Fonts.Measure(StandardFont.TimesItalic, label, size) + Rules.ToPoints(0.3);
            if (x2 <= lineStart)
            {
                x2 = lineStart + Rules.ToPoints(Rules.HairpinStubLength);
            }
            var thickness = Rules.ToPoints(Rules.HairpinThickness);
            Line(lineStart, lineY, x2, lineY, thickness, EngravedLineKind.Ottava);
            // The end hook points toward the staff: down for 8va, up for 8vb.
            Line(x2, lineY, x2, open.Above ? lineY + size * 0.5 : lineY - size * 0.5, thickness, EngravedLineKind.Ottava);
        }

        public void OpenPedal(double x)
        {
            // A second pedal-down while one is open draws the earlier one as a stub and marks it.
            if (_openPedalX is { } open)
            {
                UnresolvedPedal = true;
                DrawPedal(open, open + Rules.ToPoints(Rules.HairpinStubLength));
            }
            _openPedalX = x;
        }

        public void ClosePedal(double x)
        {
            if (_openPedalX is not { } open)
            {
                return;
            }
            _openPedalX = null;
            DrawPedal(open, x);
        }

        public bool FinishOpenPedal()
        {
            if (_openPedalX is not { } open)
            {
                return false;
            }
            _openPedalX = null;
            // An open pedal runs to the end of the system, or at least a stub length.
            DrawPedal(open, Math.Max(X, open + Rules.ToPoints(Rules.HairpinStubLength)));
            return true;
        }

        private void DrawPedal(double x1, double x2)
        {
            var y = 4 * Rules.StaffSpacePoints + Rules.ToPoints(Rules.PedalOffset);
            // A pedal shorter than one space is lengthened to the stub length.
            if (x2 - x1 < Rules.StaffSpacePoints)
            {
                x2 = x1 + Rules.ToPoints(Rules.HairpinStubLength);
            }
            var thickness = Rules.ToPoints(Rules.HairpinThickness);
            var hook = Rules.ToPoints(0.6);
            // The pedal glyphs appear only with a font; the bracket lines are drawn in any case.
            Glyph("keyboardPedalPed", x1, y);
            Glyph("keyboardPedalUp", x2, y);
            Line(x1, y, x2, y, thickness, EngravedLineKind.Pedal);
            Line(x1, y, x1, y - hook, thickness, EngravedLineKind.Pedal);
            Line(x2, y, x2, y - hook, thickness, EngravedLineKind.Pedal);
        }

        /// <summary>Merkt sich eine Silbe, der ein Bindestrich oder ein Strich folgt.</summary>
        public void NoteSyllable(int voice, int verse, double endX, double y, double size, LyricSyllable syllable)
        {
            // Begin and Middle syllables expect a hyphen; Extend expects an extender line.
            var hyphen = syllable.Syllabic is SyllabicKind.Begin or SyllabicKind.Middle;
            if (!hyphen && !syllable.Extend)
            {
                // A syllable with neither clears what was pending for its voice and verse.
                _openSyllables.Remove((voice, verse));
                return;
            }
            _openSyllables[(voice, verse)] = new OpenSyllable(endX, y, size, hyphen, syllable.Extend);
        }

        /// <summary>Zieht Bindestriche und Striche einer Stimme bis zur naechsten Note.</summary>
        public void ContinueLyricLines(int voice, double nextX)
        {
            // Pending lines are finished only when the next head lies right of the syllable's end;
            // a hyphen wins over an extender.
            foreach (var key in _openSyllables.Keys.Where(k => k.Voice == voice).ToList())
            {
                var open = _openSyllables[key];
                if (nextX <= open.EndX)
                {
                    continue;
                }
                if (open.Hyphen)
                {
                    DrawHyphen(open, nextX);
                }
                else if (open.Extend)
                {
                    DrawExtender(open, nextX);
                }
                _openSyllables.Remove(key);
            }
        }

        public void FinishOpenLyrics(double endX)
        {
            // At the end of the system only extenders are drawn; pending hyphens are dropped
            // without drawing.
            foreach (var open in _openSyllables.Values)
            {
                if (open.Extend && endX > open.EndX)
                {
                    DrawExtender(open, endX);
                }
            }
            _openSyllables.Clear();
        }

        private void DrawHyphen(OpenSyllable open, double nextX)
        {
            var size = open.Size;
            var width = Standard14Fonts.Measure(StandardFont.TimesRoman, "-", size);
            // The hyphen is centered between the syllable's end and the next head.
            var x = (open.EndX + nextX) / 2 - width / 2;
            Text("-", x, open.Y, size, EngravedTextRole.Lyric);
        }

        private void DrawExtender(OpenSyllable open, double nextX)
        {
            var gap = Rules.ToPoints(0.3);
            // Extenders sit slightly below the baseline, with a 0.3-unit gap at each end.
            var y = open.Y + open.Size * 0.1;
            Line(open.EndX + gap, y, nextX - gap, y, Rules.ToPoints(Rules.HairpinThickness), EngravedLineKind.LyricExtension);
        }

        public void Dot(double x, double y, double radius)
        {
            _dots.Add(new EngravedDot(x, y, radius));
        }

        public void AddTabGap(int stringNumber, double from, double to)
        {
            // Gaps are only recorded here; EngraveTabStaffLines reads them when it draws the
            // strings.
            _tabGaps.Add((stringNumber, from, to));
        }

        /// <summary>
        /// Sammelt die Noten einer Stimme ueber die Takte der Zeile, damit N-tolen am Zeilenende
        /// ueber Taktgrenzen hinweg gesetzt werden; die Notenindizes laufen durch.
        /// </summary>
        public void CollectTupletContext(int voiceIndex, Voice voice, List<PlacedNote> placed, List<List<int>> beamGroups)
        {
            // A voice's first measure in the line starts a new context with no notes counted.
            if (!_tuplets.TryGetValue(voiceIndex, out var context))
            {
                context = new TupletContext([], [], [], 0);
            }

            // Note indexes of this measure are offset by the notes already collected: after a
            // measure with four notes, indexes 0..2 of the next become 4..6.
            var versatz = context.NoteCount;
            context.Elements.AddRange(voice.Elements);
            foreach (var note in placed)
            {
                context.Placed.Add(note with { ElementIndex = note.ElementIndex + versatz });
            }
            foreach (var group in beamGroups)
            {
                context.Beams.Add(group.Select(i => i + versatz).ToList());
            }

            var notes = 0;
            foreach (var element in voice.Elements)
            {
                if (element is Note)
                {
                    notes++;
                }
            }
            // The note count grows by this measure's notes, grace notes included, matching the
            // numbering of BeamGroups and TupletRuns.
            _tuplets[voiceIndex] = context with { NoteCount = versatz + notes };
        }

        public List<(Voice Voice, List<PlacedNote> Placed, List<List<int>> BeamGroups)> TakeTupletContexts()
        {
            var result = new List<(Voice Voice, List<PlacedNote> Placed, List<List<int>> BeamGroups)>();
            foreach (var (_, context) in _tuplets)
            {
                // A synthetic voice holds the line's concatenated elements so TupletRuns can
                // follow tuplets across barlines.
                result.Add((new Voice { Elements = context.Elements }, context.Placed, context.Beams));
            }
            _tuplets.Clear();
            return result;
        }

        /// <summary>
        /// Open spans remember their start point and stem direction, which decide the side their
        /// curve is drawn on.
        /// </summary>
        internal readonly record struct OpenTie(double X, double Y, bool StemUp);
        private readonly record struct OpenCurve(double X, double Y, bool StemUp);
        private readonly record struct WedgeState(double X, bool Crescendo, double Y);
        private readonly record struct OttavaState(double X, bool Above);
        private readonly record struct OpenSyllable(double EndX, double Y, double Size, bool Hyphen, bool Extend);
        /// <summary>
        /// Elements, placements and beam groups of one voice across the line, plus the running note
        /// count that offsets each new measure.
        /// </summary>
        private sealed record TupletContext(List<MusicElement> Elements, List<PlacedNote> Placed, List<List<int>> Beams, int NoteCount);
    }
}

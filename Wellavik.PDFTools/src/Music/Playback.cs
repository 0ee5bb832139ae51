// Musikwerkzeug (Notendruck), Schicht 6: Klang und Ausführung.
//
// WELCHE AUFGABE DIE DATEI HAT. Bis Schicht 5 bringt das Werkzeug Noten aufs Papier:
// Punkt, Liniensystem, Abstand. Sie hörbar zu machen war eine andere Aufgabe und braucht
// ein anderes Modell — Beginn, Tonhöhe und Dauer sind keine Koordinaten auf einer Seite,
// sondern der Ablauf von Zeit. Diese Datei ist genau diese Übersetzung: ein Notenmodell
// hinein, Ereignisse heraus.
//
// Jede Tonhöhe wird für den Klang übersetzt (Transposition des Instruments, Oktavierung);
// gedruckt wird, was im Notensatz steht.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Music;

/// <summary>
/// Eine hinweisende Meldung ohne eigene Laufzeit: statt einer Warnliste, die ein Aufrufer
/// nie sähe, kann ein Aufrufer auf einen Code prüfen.
/// </summary>
public sealed record PlaybackFinding(string Code, string Message);

/// <summary>Sammlung der Hinweise eines Spiels; ein Hinweis erscheint je Folge-Code einmal.</summary>
public sealed class PlaybackReport
{
    private readonly List<PlaybackFinding> _findings = new();
    private readonly HashSet<string> _gesehen = new(StringComparer.Ordinal);

    public IReadOnlyList<PlaybackFinding> Notes => _findings;

    /// <summary>Meldet einen Sachverhalt nur dann, wenn der Code noch nicht gemeldet ist.</summary>
    public void Add(string code, string message)
    {
        // Only the first finding per code is kept, so a later finding with the same code from
        // another measure is dropped along with its message.
        if (_gesehen.Add(code)) { _findings.Add(new PlaybackFinding(code, message)); }
    }

    public bool Has(string code) => _gesehen.Contains(code);
}

/// <param name="DefaultTempoBpm">
/// Tempo, das gilt, solange kein Takt ein Zahlentempo nennt: gedruckt steht das Tempo als Wort
/// („Allegro", „Adagio") oder gar nicht da, und ein solches Wort wird NICHT in eine vermutete Zahl
/// übersetzt. Die Vorgabe ist dann hörbar und steht im Hinweisbericht.
/// </param>
/// <param name="SwingRatio">
/// Swingverhältnis: der schwere Achtel bekommt dieses Mehrfache des leichten. 1 ist gerade — die
/// unveränderte Wiedergabe.
/// </param>
/// <param name="FollowRepeats">
/// Ausführungsreihenfolge der Takte beachten: Wiederholungszeichen, Sprungzeichen, D. C. und D. S., Marken.
/// </param>
public sealed record PlaybackOptions(
    double DefaultTempoBpm = 120.0,
    double SwingRatio = 1.0,
    bool FollowRepeats = true);

/// <summary>Hörbare Spielweise und ihre Umsetzung (Schicht 6).</summary>
public static class MusicPlayback
{
    /// <summary>Mittlere Spielstärke, solange noch kein Anschlag bekannt ist.</summary>
    public const int DefaultVelocity = 80;

    /// <summary>
    /// Unverbundene Gabel: Ausschlag als Vorgabe. Eine Gabel NENNT kein Ziel; statt einen
    /// Zielanschlag zu erfinden, reicht ein sichtbarer Vorgabeschritt.
    /// </summary>
    public const int UnresolvedWedgeStep = 20;

    /// <summary>Zahl der Schritte, aus denen ein stetiger Tempowechsel gebildet wird.</summary>
    private const int RampSteps = 8;

    public static PlaybackResult Build(Score score, PlaybackOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(score);
        var o = options ?? new PlaybackOptions();
        var report = new PlaybackReport();

        var reihenfolge = Taktreihenfolge(score, o, report);
        var toene = new List<PlaybackTone>();
        var pedale = new List<PlaybackPedal>();
        var tempoStellen = new List<Tempoanker>();
        double ende = 0;

        for (var p = 0; p < score.Parts.Count; p++)
        {
            var part = score.Parts[p];
            for (var staff = 0; staff < part.StaffCount; staff++)
            {
                // Jedes Liniensystem läuft einen eigenen Spielablauf ab; die Tempostellen sammelt
                // nur das erste Liniensystem (ein Tempowechsel gilt für alle Stimmen gleich).
                var dauer = SpieleZeile(part, p, staff, part.MeasuresOfStaff(staff), reihenfolge,
                    toene, pedale, p == 0 && staff == 0 ? tempoStellen : null, report);
                // The total length is the end of the longest staff timeline.
                ende = Math.Max(ende, dauer);
            }
        }

        // Ratios at or below 1, or not finite, leave the timing straight.
        if (o.SwingRatio > 1.0 && double.IsFinite(o.SwingRatio)) { Swinge(toene, o.SwingRatio); }

        var verlauf = TempoVerlauf(tempoStellen, o, report);
        toene.Sort((a, b) => a.StartQuarters.CompareTo(b.StartQuarters));
        pedale.Sort((a, b) => a.AtQuarters.CompareTo(b.AtQuarters));

        return new PlaybackResult(toene, verlauf, pedale, ende, reihenfolge, report);
    }

    /// <summary>
    /// Ausführungsreihenfolge der Takte des Satzes: auf der ersten Stimme aufgebaut, die übrigen
    /// müssen denselben Ablauf ergeben. Ergibt eine Stimme einen ANDEREN Ablauf, wird das gemeldet und
    /// der Ablauf der ersten Stimme bleibt.
    /// </summary>
    private static IReadOnlyList<int> Taktreihenfolge(Score score, PlaybackOptions o, PlaybackReport report)
    {
        var laengste = score.Parts.Count == 0 ? 0 : score.Parts.Max(p => p.Measures.Count);
        // Without repeat handling, each measure index is played once, up to the longest part.
        if (!o.FollowRepeats || score.Parts.Count == 0) { return Enumerable.Range(0, laengste).ToList(); }

        var erste = RepeatUnfolding.Unfold(score.Parts[0].Measures, report);
        for (var p = 1; p < score.Parts.Count; p++)
        {
            // Each further part is unfolded into a throwaway report, so only the first part's
            // unfolding findings reach the caller. The other parts only need to yield the same
            // index sequence.
            if (!RepeatUnfolding.Unfold(score.Parts[p].Measures, new PlaybackReport()).SequenceEqual(erste))
            {
                report.Add("MUSIK_WIEDERHOLUNG_UNEINHEITLICH",
                    $"Die Stimme '{score.Parts[p].Name}' ergibt eine andere Ausfuehrungsreihenfolge als die " +
                    $"erste Stimme ('{score.Parts[0].Name}'). Es gilt die der ersten Stimme.");
                break;
            }
        }
        return erste;
    }

    // ------------------------------------------------------------- eine Zeile

    private static double SpieleZeile(Part part, int partIndex, int staffIndex, IList<Measure> measures,
        IReadOnlyList<int> reihenfolge, List<PlaybackTone> toene, List<PlaybackPedal> pedale,
        List<Tempoanker>? tempoStellen, PlaybackReport report)
    {
        var uebertragung = part.Instrument.Transposition;
        double beginn = 0;
        var taktart = TimeSignature.CommonTime;
        var ottavaJeStimme = new Dictionary<int, int>();
        var anschlagJeStimme = new Dictionary<int, int>();

        foreach (var taktIndex in reihenfolge)
        {
            // The order is built from the first part and may name measures this staff does not
            // have. Those measures are skipped without moving time.
            if (taktIndex is < 0 || taktIndex >= measures.Count) { continue; }
            var takt = measures[taktIndex];
            // A time signature stays in force until a later measure in playing order sets one.
            // Until then, common time applies.
            if (takt.Time is { } z) { taktart = z; }
            var taktlaenge = taktart.QuartersPerMeasure;
            var taktbeginn = beginn;
            var taktende = beginn;
            var stimmenNr = -1;

            foreach (var voice in takt.Voices)
            {
                var quelle = beginn;
                stimmenNr++;
                // An octave line stays in force across barlines until it is stopped.
                ottavaJeStimme.TryGetValue(stimmenNr, out var ottavaVersatz);
                // Open ties are tracked per voice within one measure. A tie that crosses the
                // barline is never joined and ends up in the report below.
                var offeneHaltebogen = new Dictionary<int, int>();
                for (var index = 0; index < voice.Elements.Count; index++)
                {
                    var element = voice.Elements[index];

                    // Oktavierung ist ein eigener Inhalt, kein Ton: sie versetzt den Klang, nicht das Notenbild.
                    ottavaVersatz = element.Ottava switch
                    {
                        OttavaMode.Start8va => 12,
                        OttavaMode.Start8vb => -12,
                        OttavaMode.Stop => 0,
                        _ => ottavaVersatz,
                    };
                    if (element.Pedal != PedalMode.None)
                    {
                        // Pedal events carry only the part index. Every staff of a part adds its
                        // own pedal marks at its own times.
                        pedale.Add(new PlaybackPedal(partIndex, quelle, element.Pedal == PedalMode.Down));
                    }
                    // Tempostellen sammelt nur die Reihe, der eine Liste übergeben ist (die erste);
                    // ihr Tempowechsel gilt für alle Stimmen.
                    if (tempoStellen is not null && (element.TempoRamp != TempoRamp.None ||
                        (element.TempoBpm is > 0 and var tbpm && double.IsFinite(tbpm))))
                    {
                        // A ramp with no usable number is stored with Bpm 0, which later stages
                        // read as "no tempo named here".
                        tempoStellen.Add(new Tempoanker(quelle,
                            element.TempoBpm is > 0 and var bpm && double.IsFinite(bpm) ? bpm : 0, element.TempoRamp, takt.Number));
                    }

                    // A grace note is skipped without moving time forward, so the next element
                    // starts where the grace note stood.
                    if (element is Note { Grace: not GraceKind.None })
                    {
                        report.Add("MUSIK_VORSCHLAGSNOTE_NICHT_GESPIELT",
                            $"Takt {takt.Number}: eine Vorschlagsnote wird nicht gespielt — sie hat im " +
                            "Notenmodell keine eigene Zeit, und ihr welche zu geben hiesse, die folgende Note zu verschieben.");
                        continue;
                    }

                    var dauer = Dauer(element, taktlaenge);
                    if (element is Note { Pitches.Count: > 0 } note)
                    {
                        var anschlag = Anschlag(voice.Elements, index, report, takt.Number,
                            anschlagJeStimme.GetValueOrDefault(stimmenNr, DefaultVelocity));
                        int? fester = null;
                        if (note.Unpitched)
                        {
                            var klang = part.PercussionFor(note.PercussionId);
                            if (klang is null || klang.MidiNote <= 0)
                            {
                                report.Add("MUSIK_SCHLAGWERK_OHNE_ZUORDNUNG",
                                    $"Takt {takt.Number}: eine Schlagwerk-Note findet ihre Zuordnung " +
                                    $"('{note.PercussionId}') nicht oder sie nennt keinen Klang; sie wird nicht gespielt.");
                                // An unmapped percussion note is silent but still takes up its
                                // time, so later notes stay in place.
                                quelle += dauer;
                                continue;
                            }
                            fester = klang.MidiNote;
                        }

                        foreach (var geschrieben in note.Pitches)
                        {
                            // A percussion note keeps its mapped number as it is. Transposition
                            // and ottava apply only to pitched notes.
                            var ton = fester ?? uebertragung.ToSounding(geschrieben).MidiNumber + ottavaVersatz;
                            // A pitch outside the MIDI range 0–127 is dropped without a report,
                            // and the element's time still passes.
                            if (ton is < 0 or > 127) { continue; }

                            // Haltebogen: ein gehaltener Ton ist EINE Klangstrecke, nicht zwei.
                            if (note.Tie is TieMode.Stop or TieMode.StopAndStart &&
                                offeneHaltebogen.TryGetValue(ton, out var vorherIndex))
                            {
                                // This refers back by index into the shared list. That holds
                                // because tones are only appended while the staves are played, and
                                // the list is sorted only after every staff is done.
                                toene[vorherIndex] = toene[vorherIndex] with
                                {
                                    DurationQuarters = toene[vorherIndex].DurationQuarters + dauer,
                                };
                                if (note.Tie == TieMode.Stop) { offeneHaltebogen.Remove(ton); }
                            }
                            else
                            {
                                toene.Add(new PlaybackTone(partIndex, staffIndex, quelle, dauer, ton, anschlag));
                                if (note.Tie is TieMode.Start or TieMode.StopAndStart)
                                {
                                    offeneHaltebogen[ton] = toene.Count - 1;
                                }
                            }
                        }
                    }
                    quelle += dauer;   // Pause und Klang rücken den Spielplatz gleich
                }
                if (offeneHaltebogen.Count > 0)
                {
                    report.Add("MUSIK_HALTEBOGEN_OFFEN",
                        $"Takt {takt.Number}: ein Haltebogen findet sein Gegenstueck nicht (er laeuft ueber " +
                        "den Taktstrich oder bleibt offen); der Ton klingt nur seine eigene Dauer.");
                }
                taktende = Math.Max(taktende, quelle);
                ottavaJeStimme[stimmenNr] = ottavaVersatz;
                // A dynamic stays in force across barlines until the voice sets a new one.
                if (voice.Elements.LastOrDefault(e => e.Dynamic != DynamicLevel.None) is { } letzte)
                {
                    anschlagJeStimme[stimmenNr] = VelocityOf(letzte.Dynamic);
                }
            }
            // A measure with no voices still moves time on by one full measure. For example, an
            // empty 3/4 measure adds 3 quarters. Otherwise time moves to the end of the longest
            // voice.
            beginn = Math.Max(taktende, beginn + (takt.Voices.Count == 0 ? taktlaenge : 0));
        }
        return beginn;
    }

    /// <summary>
    /// Anschlagsstärke im Klang: eine Lautstärke GILT fort, bis eine neue gesetzt wird, und eine
    /// Gabel führt den Anschlag bis zur nächsten Lautstärkeangabe hinter ihrem Ende.
    /// Nennt die Gabel kein Ziel
    /// → <see cref="UnresolvedWedgeStep"/> als Vorgabe, gemeldet, nie als erfundenes Ziel.
    /// </summary>
    private static int Anschlag(IList<MusicElement> elemente, int index, PlaybackReport report, int taktnummer, int geltend)
    {
        var anschlag = geltend;
        var gabelStart = -1;
        var gabelRichtung = 0;

        // Dynamics are read only from this voice's elements in the current measure. Each voice of
        // each measure starts at the dynamic in force from its earlier measures.
        for (var i = 0; i <= index; i++)
        {
            if (elemente[i].Dynamic != DynamicLevel.None)
            {
                anschlag = VelocityOf(elemente[i].Dynamic);
                if (gabelStart < 0) { gabelRichtung = 0; }
            }
            switch (elemente[i].Wedge)
            {
                case WedgeMode.CrescendoStart: gabelStart = i; gabelRichtung = +1; break;
                case WedgeMode.DiminuendoStart: gabelStart = i; gabelRichtung = -1; break;
                case WedgeMode.Stop:
                    // A stop on the current element keeps the wedge active, so that element itself
                    // gets the wedge's full progress.
                    if (i < index) { gabelStart = -1; gabelRichtung = 0; }
                    break;
            }
        }
        if (gabelStart < 0 || gabelRichtung == 0)
        {
            return Math.Clamp(anschlag, 1, 127);
        }

        // Zielanschlag: die nächste Dynamik ab dem Ende der Gabel; fehlt sie, geht die Gabel
        // einen Vorgabeschritt weit.
        var gabelEnde = elemente.Count - 1;
        // If no target is found, the wedge goes one step. For example, a crescendo from mf (80)
        // with no following dynamic reaches 100.
        var ziel = anschlag + (gabelRichtung * UnresolvedWedgeStep);
        var ZielGenannt = false;
        for (var i = gabelStart; i < elemente.Count; i++)
        {
            if (elemente[i].Wedge != WedgeMode.Stop || i <= gabelStart) { continue; }
            gabelEnde = i;
            for (var j = i; j < elemente.Count; j++)
            {
                if (elemente[j].Dynamic == DynamicLevel.None) { continue; }
                ziel = VelocityOf(elemente[j].Dynamic);
                ZielGenannt = true;
                break;
            }
            break;
        }
        if (!ZielGenannt)
        {
            report.Add("MUSIK_GABEL_OHNE_ZIEL",
                $"Takt {taktnummer}: eine Gabel findet keine folgende Lautstaerkeangabe. Sie geht einen " +
                $"Vorgabeschritt von {UnresolvedWedgeStep} weit, statt ein Ziel zu erfinden.");
        }

        var laenge = Math.Max(1, gabelEnde - gabelStart);
        // Worked example: a wedge from element 2 with its stop at 6, read at element 4, gives
        // progress 2/4 = 0.5. From p (49) to f (96) that is 72.5, and Math.Round's default
        // round-half-to-even makes it 72.
        var fortgang = Math.Clamp((double)(index - gabelStart) / laenge, 0.0, 1.0);
        return Math.Clamp((int)Math.Round(anschlag + ((ziel - anschlag) * fortgang)), 1, 127);
    }

    // ------------------------------------------------------------- Bausteine

    /// <summary>Anschlagsstärke einer Lautstärkeangabe, 1–127.</summary>
    public static int VelocityOf(DynamicLevel level) => level switch
    {
        DynamicLevel.Ppp => 16,
        DynamicLevel.Pp => 33,
        DynamicLevel.P => 49,
        DynamicLevel.Mp => 64,
        DynamicLevel.Mf => 80,
        DynamicLevel.F => 96,
        DynamicLevel.Ff => 112,
        DynamicLevel.Fff => 127,
        DynamicLevel.Sf or DynamicLevel.Sfz or DynamicLevel.Rfz => 112,
        DynamicLevel.Fp => 112,
        _ => DefaultVelocity,
    };

    /// <summary>
    /// Dauer eines Elements im Klang: eine Mehrtaktpause ZÄHLT ihre Takte, eine Ganztaktpause einen
    /// Takt, alles andere seinen Notenwert mit dem Faktor seiner N-Tole.
    /// </summary>
    private static double Dauer(MusicElement element, double taktLaenge)
    {
        return element switch
        {
            MusicRest { MultiMeasureCount: > 1 } mehrtakt => taktLaenge * mehrtakt.MultiMeasureCount,
            MusicRest { FullMeasure: true } => taktLaenge,
            _ => element.Duration.Quarters * element.TupletTimeFactor,
        };
    }

    /// <summary>Swingverhältnis an jeden zweiten Achtel gelegt.</summary>
    private static void Swinge(List<PlaybackTone> toene, double verhaeltnis)
    {
        // With ratio 2, the strong eighth is 2/3 of a quarter and the shift is 1/6. A tone
        // starting at x.5 moves to x.667 and loses 1/6 of its length. An eighth on the beat grows
        // to 0.667.
        var schwer = verhaeltnis / (verhaeltnis + 1.0);
        var verzug = schwer - 0.5;
        for (var i = 0; i < toene.Count; i++)
        {
            var beginn = toene[i].StartQuarters;
            var bruch = beginn - Math.Floor(beginn);
            // Only tones starting exactly halfway through a quarter count as off-beat eighths. Any
            // other position is left alone.
            if (Math.Abs(bruch - 0.5) < 1e-9)
            {
                toene[i] = toene[i] with
                {
                    StartQuarters = toene[i].StartQuarters + verzug,
                    DurationQuarters = Math.Max(1e-6, toene[i].DurationQuarters - verzug),
                };
            }
            else if (Math.Abs(bruch) < 1e-9 && Math.Abs(toene[i].DurationQuarters - 0.5) < 1e-9)
            {
                toene[i] = toene[i] with { DurationQuarters = schwer };   // der schwere Achtel dehnt sich
            }
        }
    }

    private sealed record Tempoanker(double At, double Bpm, TempoRamp Ramp, int MeasureNumber);

    /// <summary>
    /// Tempoverlauf: die Stellen, die ein Tempo NENNEN, in einen Verlauf übertragen. Beginnt die erste
    /// Stelle nicht am Anfang, gilt dort <see cref="PlaybackOptions.DefaultTempoBpm"/>; nennt kein Takt ein
    /// Tempo, wird das gemeldet — ein Wort (Allegro, Adagio) in eine vermutete Zahl zu übersetzen wäre eine
    /// still falsche Eingabe.
    /// </summary>
    private static IReadOnlyList<PlaybackTempoChange> TempoVerlauf(List<Tempoanker> anker, PlaybackOptions o,
        PlaybackReport report)
    {
        if (anker.Count == 0)
        {
            report.Add("MUSIK_TEMPO_VORGABE",
                $"Kein Takt nennt ein Tempo als Zahl; es gilt die Vorgabe von {o.DefaultTempoBpm} Vierteln " +
                "je Minute. Ein gedrucktes Wort wie „Allegro“ wird NICHT in eine Zahl uebersetzt.");
            return new[] { new PlaybackTempoChange(0, o.DefaultTempoBpm) };
        }
        anker.Sort((a, b) => a.At.CompareTo(b.At));

        var verlauf = new List<PlaybackTempoChange>();
        double bpm = o.DefaultTempoBpm;
        // If the first anchor is late, or is only a ramp, the default tempo is put at position 0
        // so the curve always starts at zero.
        if (anker[0].At > 0 || anker[0].Bpm <= 0) { verlauf.Add(new PlaybackTempoChange(0, bpm)); }

        for (var k = 0; k < anker.Count; k++)
        {
            var stelle = anker[k];
            if (stelle.Bpm > 0)
            {
                bpm = stelle.Bpm;
                Setze(verlauf, stelle.At, bpm);
            }

            if (stelle.Ramp == TempoRamp.None) { continue; }
            // The ramp aims at the next anchor that names a number. Ramp-only anchors in between
            // are passed over.
            var ziel = anker.Skip(k + 1).FirstOrDefault(x => x.Bpm > 0);
            if (ziel is null)
            {
                report.Add("MUSIK_TEMPOKURVE_OHNE_ZIEL",
                    $"Takt {stelle.MeasureNumber}: ein Tempo-Uebergang ({stelle.Ramp}) findet kein Zieltempo. Das " +
                    "Tempo bleibt stehen, statt ein Ziel zu erfinden.");
                continue;
            }
            var dauer = ziel.At - stelle.At;
            // A target at the same position as the ramp leaves nothing to spread the change over,
            // so no steps are added.
            if (dauer <= 0) { continue; }

            // stetiger Übergang als Treppe aus RampSteps Stufen
            for (var s = 1; s < RampSteps; s++)
            {
                var fortgang = (double)s / RampSteps;
                Setze(verlauf, stelle.At + (dauer * fortgang), bpm + ((ziel.Bpm - bpm) * fortgang));
            }
        }
        return verlauf;
    }

    private static void Setze(List<PlaybackTempoChange> verlauf, double at, double bpm)
    {
        // A second entry at the same position replaces the last one, so the later tempo at one
        // point wins.
        if (verlauf.Count > 0 && Math.Abs(verlauf[^1].AtQuarters - at) < 1e-9)
        {
            verlauf[^1] = new PlaybackTempoChange(at, bpm);
        }
        else
        {
            verlauf.Add(new PlaybackTempoChange(at, bpm));
        }
    }
}

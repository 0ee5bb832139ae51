/*
 * Turns a Score into MusicXML 4.0 partwise text by appending hand-built element strings to one
 * StringBuilder. The result is returned as a string, as UTF-8 bytes without a byte order mark, or
 * packed into a .mxl ZIP container. WriteString lays out the header and part list, then each part;
 * WritePart walks measures, staves and voices and hands every element to WriteElement.
 * WriteElement writes directions first, then one note element per pitch through WriteNoteHead,
 * WriteNotations and WriteLyrics. Durations use a fixed grid of 3360 divisions per quarter,
 * declared in the first measure. WriteWithReport pairs the bytes with a separate scan, Verluste,
 * that lists each kind of loss once.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicXml;

/// <summary>Schreibt eine <see cref="Score"/> als MusicXML: die Sprache, mit der Notensaetze zwischen Programmen reisen.</summary>
/// <remarks>
/// <para>
/// Dieselbe Quelltabelle wie die Leser (<see cref="MusicXmlFormat"/>). Was MusicXML nicht kennt, laesst der
/// Schreiber weg statt es zu erfinden. Was dabei verlorengeht (die Instrumentenfamilie, die Fussnote eines
/// Takts, ein Griffbild ohne Akkordnamen, die Cent-Abweichung als eigene Zahl), sagt
/// <see cref="WriteWithReport"/>.
/// </para>
/// </remarks>
public static class MusicXmlWriter
{
    /// <summary>Schreibt die Partitur <em>und</em> sagt zu jedem Beleg, was dabei nicht mitgekommen ist.</summary>
    /// <param name="score">Die Partitur.</param>
    /// <returns>Die MusicXML-Bytes und, was verloren ging.</returns>
    public static MusicXmlWriteResult WriteWithReport(Score score)
    {
        ArgumentNullException.ThrowIfNull(score);
        // The bytes come from the same Write that callers can use directly. The loss list comes
        // from a separate pass over the same score, so the report describes what Write leaves out
        // without changing it.
        return new MusicXmlWriteResult(Write(score), new MusicXmlReport(Verluste(score)));
    }

    /// <summary>Die Verluste dieser Partitur, je Code einmal gemeldet.</summary>
    private static List<MusicXmlNote> Verluste(Score score)
    {
        // Findings are kept in first-seen order. The traversal runs part by part, then staff by
        // staff, then measure by measure, so that order decides which place a message names.
        var befunde = new List<MusicXmlNote>();
        void Melde(string code, string text)
        {
            // Only the first finding per code survives, so its text names the first place found.
            // With footnotes on measures 3 and 7 of one staff, only the message for measure 3 is
            // reported.
            if (!befunde.Exists(n => string.Equals(n.Code, code, StringComparison.Ordinal)))
            {
                befunde.Add(new MusicXmlNote(code, text));
            }
        }

        foreach (var part in score.Parts)
        {
            // Unspecified is the one family value that carries nothing to lose; any other family
            // triggers the finding.
            if (part.Instrument.Family != InstrumentFamily.Unspecified)
            {
                // The part name is inserted into the message as is; the report text is not XML and
                // is not escaped.
                Melde("MUSICXML_FAMILIE_VERLOREN", "Die Instrumentenfamilie der Stimme '" + part.Name + "' geht verloren: "
                    + "MusicXML hat keinen Begriff dafuer (score-instrument nennt den Klang, nicht die Familie). "
                    + "Sie ueberlebt ueber den .kdoc-Arbeitsstand.");
            }

            // Footnotes and notes are read from the per-staff measure lists, one staff after
            // another.
            for (var staff = 0; staff < part.StaffCount; staff++)
            {
                foreach (var measure in part.MeasuresOfStaff(staff))
                {
                    // Any footnote, empty or not, counts as long as it is not null.
                    if (measure.Footnote is not null)
                    {
                        Melde("MUSICXML_FUSSNOTE_VERLOREN", $"Die Fussnote an Takt {measure.Number} geht verloren: MusicXML kennt keinen "
                            + "Begriff dafuer, und sie in ein 'words' zu zwingen hiesse, sie als etwas auszugeben, was sie nicht ist. "
                            + "Sie ueberlebt ueber den .kdoc-Arbeitsstand.");
                    }

                    // Rests and other element kinds are skipped here; only Note carries a chord
                    // diagram or pitches with a cent offset.
                    foreach (var note in measure.Voices.SelectMany(v => v.Elements).OfType<Note>())
                    {
                        // A diagram is reported lost when the note has no chord name starting with an
                        // upper-case A to G, or when it has fewer than two strings. Otherwise the
                        // diagram is written into the harmony's frame.
                        if (note.ChordDiagram is not null && (note.ChordSymbol.Length == 0 || note.ChordSymbol[0] < 'A'
                            || note.ChordSymbol[0] > 'G' || note.ChordDiagram.Frets.Count < 2))
                        {
                            // This condition mirrors WriteHarmony and WriteFrame: a frame is only
                            // written inside a harmony that has a root A to G and only for two or
                            // more frets.
                            Melde("MUSICXML_GRIFFBILD_VERLOREN", $"Ein Griffbild in Takt {measure.Number} geht verloren: MusicXMLs 'harmony' "
                                + "verlangt einen Grundton und ein 'frame' mindestens zwei Saiten, und die Note nennt keinen Akkordnamen "
                                + "mit Grundton A bis G oder das Griffbild hat weniger als zwei Saiten. Einen zu erfinden waere eine "
                                + "Falschaussage ueber den Akkord.");
                        }

                        // Any pitch of a chord with a nonzero Cents value triggers this.
                        // WriteNoteHead folds Cents into alter as a fraction of a semitone, so
                        // Alter 1 with Cents 50 is written as 1.5.
                        if (note.Pitches.Any(p => p.Cents != 0))
                        {
                            Melde("MUSICXML_VIERTELTON_ZUSAMMENGEFASST", $"Eine Feinabweichung in Cent (Takt {measure.Number}) wird mit der Versetzung zu "
                                + "EINER Zahl zusammengefasst: MusicXML fuehrt fuer die Mikrotonalitaet kein zweites Feld. Der Rundlauf durch "
                                + "diesen Leser gewinnt sie zurueck, ein fremder Leser kann beides nicht mehr trennen.");
                        }
                    }
                }
            }
        }

        // An empty list means the MusicXML carries everything this scan checks for.
        return befunde;
    }

    /// <summary>Schreibt die Partitur als MusicXML-Text, UTF-8.</summary>
    /// <param name="score">Die Partitur.</param>
    /// <returns>Der Text.</returns>
    public static string WriteString(Score score)
    {
        ArgumentNullException.ThrowIfNull(score);
        var text = new StringBuilder();
        // The declaration claims UTF-8; Write and WriteCompressed encode the text that way,
        // without a byte order mark.
        text.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        text.Append("<score-partwise version=\"4.0\">\n");

        // Title, identification and dedication are each omitted entirely when their source is null
        // or empty, so a score with none of them yields only the part list and the parts.
        if (!string.IsNullOrEmpty(score.Title))
        {
            text.Append("  <work>\n    <work-title>").Append(Escape(score.Title)).Append("</work-title>\n  </work>\n");
        }

        WriteIdentification(text, score);

        if (!string.IsNullOrEmpty(score.Dedication))
        {
            // The dedication goes out as a credit on page 1 typed dedication, with the text
            // escaped.
            text.Append("  <credit page=\"1\">\n    <credit-type>dedication</credit-type>\n    <credit-words>")
                .Append(Escape(score.Dedication)).Append("</credit-words>\n  </credit>\n");
        }

        text.Append("  <part-list>\n");
        // Part ids are P1, P2 and so on from the list position. WritePart receives the same i + 1,
        // so each part element refers to its score-part.
        for (var i = 0; i < score.Parts.Count; i++)
        {
            var part = score.Parts[i];
            text.Append("    <score-part id=\"P").Append(i + 1).Append("\">\n");
            // The part name is always written, even when empty, while the abbreviation is skipped
            // when empty.
            text.Append("      <part-name>").Append(Escape(part.Name)).Append("</part-name>\n");
            if (!string.IsNullOrEmpty(part.Abbreviation))
            {
                text.Append("      <part-abbreviation>").Append(Escape(part.Abbreviation)).Append("</part-abbreviation>\n");
            }

            // Percussion instruments are declared inside score-part so notes can refer to them by
            // id in their instrument element.
            WritePercussionMap(text, part.Percussion);
            text.Append("    </score-part>\n");
        }

        text.Append("  </part-list>\n");

        for (var i = 0; i < score.Parts.Count; i++)
        {
            WritePart(text, score.Parts[i], i + 1);
        }

        // The returned text ends with a newline after the closing root element.
        text.Append("</score-partwise>\n");
        return text.ToString();
    }

    /// <summary>
    /// Schreibt die Partitur als MusicXML-Packdatei (.mxl): ein ZIP mit dem Multipart-MusicXML.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Container-Aufbau:
    /// <list type="bullet">
    /// <item><description><c>mimetype</c>, als ERSTER Eintrag, UNKOMPRIMIERT: der Text <c>application/vnd.recordare.musicxml</c> (ohne Zeilenende).</description></item>
    /// <item><description><c>META-INF/container.xml</c>, danach: <c>&lt;container&gt;&lt;rootfiles&gt;&lt;rootfile full-path="score.musicxml" media-type="application/vnd.recordare.musicxml+xml"/&gt;&lt;/rootfiles&gt;&lt;/container&gt;</c>.</description></item>
    /// <item><description>Die Multipart-Datei unter dem ihr im container.xml genannten Namen, komprimiert (Deflate).</description></item>
    /// </list>
    /// </para>
    /// </remarks>
    /// <param name="score">Die Partitur.</param>
    /// <param name="entryName">Der Name der Multipart-Datei im Container (Standard: score.musicxml).</param>
    /// <returns>Die .mxl-Bytes.</returns>
    public static byte[] WriteCompressed(Score score, string entryName = "score.musicxml")
    {
        ArgumentNullException.ThrowIfNull(score);
        // A null, empty or whitespace-only name falls back to score.musicxml. The chosen name is
        // used for the ZIP entry and, escaped, in container.xml's full-path, so the two always
        // agree.
        var entry = string.IsNullOrWhiteSpace(entryName) ? "score.musicxml" : entryName;
        var multipart = Write(score);

        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive
        // writes its central directory on disposal, which is why ToArray runs only after the inner
        // using block has closed.
        using var archiv = new MemoryStream();
        using (var zip = new ZipArchive(archiv, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Reihenfolge und Methode nach dem MusicXML-Container-Recht: mimetype zuerst, STORED.
            using (var ms = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
            {
                var mime = Encoding.ASCII.GetBytes("application/vnd.recordare.musicxml");
                ms.Write(mime, 0, mime.Length);
            }

            using (var mc = zip.CreateEntry("META-INF/container.xml", CompressionLevel.Optimal).Open())
            {
                // UTF8Encoding(false) writes no byte order mark, keeping the bytes in line with
                // the XML declaration.
                var container = new UTF8Encoding(false).GetBytes(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                    + "<container>\n"
                    + "  <rootfiles>\n"
                    + "    <rootfile full-path=\"" + Escape(entry) + "\" media-type=\"application/vnd.recordare.musicxml+xml\"/>\n"
                    + "  </rootfiles>\n"
                    + "</container>\n");
                mc.Write(container, 0, container.Length);
            }

            // The score entry is the same byte array Write returns, so the .mxl and the plain
            // output carry identical MusicXML.
            using (var ms = zip.CreateEntry(entry, CompressionLevel.Optimal).Open())
            {
                ms.Write(multipart, 0, multipart.Length);
            }
        }

        // ToArray copies the finished archive out of the stream before the outer using disposes
        // it.
        return archiv.ToArray();
    }

    /// <summary>Schreibt die Partitur als MusicXML-Bytes, UTF-8.</summary>
    /// <param name="score">Die Partitur.</param>
    /// <returns>Der Text, als UTF-8-Bytes.</returns>
    public static byte[] Write(Score score)
    {
        // UTF8Encoding(false) leaves out the byte order mark that Encoding.UTF8 would prepend. The
        // null check for score happens inside WriteString.
        return new UTF8Encoding(false).GetBytes(WriteString(score));
    }

    private static void WriteIdentification(StringBuilder text, Score score)
    {
        // identification is written only if at least one of its four sources is set; otherwise the
        // element is left out rather than written empty.
        if (string.IsNullOrEmpty(score.Composer) && string.IsNullOrEmpty(score.Lyricist)
            && string.IsNullOrEmpty(score.Arranger) && string.IsNullOrEmpty(score.Copyright))
        {
            return;
        }

        text.Append("  <identification>\n");
        // Each creator is skipped on its own when empty, so a score with only a lyricist gets a
        // single creator line.
        WriteCreator(text, "composer", score.Composer);
        WriteCreator(text, "lyricist", score.Lyricist);
        WriteCreator(text, "arranger", score.Arranger);
        if (!string.IsNullOrEmpty(score.Copyright))
        {
            text.Append("    <rights>").Append(Escape(score.Copyright)).Append("</rights>\n");
        }

        text.Append("  </identification>\n");
    }

    private static void WriteCreator(StringBuilder text, string type, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // The type string comes from the fixed literals above and is not escaped; the value
            // is.
            text.Append("    <creator type=\"").Append(type).Append("\">").Append(Escape(value)).Append("</creator>\n");
        }
    }

    private static void WritePart(StringBuilder text, Part part, int index)
    {
        // Measures are driven by part.Measures, while the notes of each staff come from
        // MeasuresOfStaff(staff) at the same index m.
        text.Append("  <part id=\"P").Append(index).Append("\">\n");
        var staffCount = part.StaffCount;
        var isFirst = true;

        for (var m = 0; m < part.Measures.Count; m++)
        {
            var measure = part.Measures[m];
            // A Number of zero or below falls back to the 1-based position, so the third measure
            // without a number is written as measure 3. A pickup measure is marked implicit.
            text.Append("    <measure number=\"").Append(measure.Number > 0 ? measure.Number : m + 1).Append('"');
            if (measure.Pickup)
            {
                text.Append(" implicit=\"yes\"");
            }

            text.Append(">\n");

            // The children follow MusicXML's measure order: print, attributes, left barline, start
            // marks, tempo and expression words, the notes, end jumps, then the right barline.
            WritePrint(text, measure);
            WriteAttributes(text, part, m, isFirst, staffCount, part.StaffSizeFactor);
            // isFirst is true only for the first measure. That is the one place divisions, staves
            // and staff details are written.
            isFirst = false;

            WriteBarline(text, measure, atRight: false);
            WriteMeasureStartDirections(text, measure);
            // Measure-level tempo text is bold above the staff, expression text italic below, and
            // each is skipped when empty.
            WriteWords(text, measure.TempoText, isTempo: true);
            WriteWords(text, measure.ExpressionText, isTempo: false);

            // Voice numbers run on across staves: two staves with two voices each yield voices 1
            // to 4, so no two voices in a measure share a number.
            var perVoice = 0;
            // This holds the length in quarters of the voice just written. It is null before the
            // first voice, so nothing is backed up there.
            double? previousWriting = null;
            for (var staff = 0; staff < staffCount; staff++)
            {
                var stavesOfPart = part.MeasuresOfStaff(staff);
                // A staff whose measure list is shorter than part.Measures contributes nothing to
                // the measures past its end.
                if (m >= stavesOfPart.Count)
                {
                    continue;
                }

                var sm = stavesOfPart[m];
                for (var v = 0; v < sm.Voices.Count; v++)
                {
                    perVoice++;
                    // Before every voice after the first, backup rewinds the time cursor by the
                    // previous voice's length. A 4/4 voice of 4 quarters gives a backup of 13440
                    // divisions; a zero length writes no backup.
                    if (previousWriting is double amount && amount > 0)
                    {
                        text.Append("      <backup>\n        <duration>").Append(Divisions(amount))
                            .Append("</duration>\n      </backup>\n");
                    }

                    foreach (var element in sm.Voices[v].Elements)
                    {
                        // The staff number is written only for parts with several staves, 1-based.
                        // Single-staff parts pass null and get no staff element.
                        WriteElement(text, element, perVoice, staffCount > 1 ? staff + 1 : null);
                    }

                    // The next backup uses this voice's Quarters value.
                    previousWriting = sm.Voices[v].Quarters;
                }
            }

            // Jump texts such as repeats to a sign go at the end of the measure, after all notes.
            WriteMeasureEndDirections(text, measure);
            WriteBarline(text, measure, atRight: true);
            text.Append("    </measure>\n");
        }

        text.Append("  </part>\n");
    }

    /// <summary>
    /// Die print-Anweisung vor einem Zeilen- oder Seitenumbruch und, wenn gesetzt, der Systemabstand
    /// nach oben; ohne beides keine.
    /// </summary>
    private static void WritePrint(StringBuilder text, Measure measure)
    {
        // A distance counts only if it is finite and positive. NaN, infinity, zero and negatives
        // all mean no system-layout is written.
        var systemMoved = double.IsFinite(measure.SystemDistanceBefore) && measure.SystemDistanceBefore > 0;
        if (!measure.SystemBreakBefore && !measure.PageBreakBefore && !systemMoved)
        {
            return;
        }

        text.Append("      <print");
        // When both breaks are set, only new-page is written.
        if (measure.PageBreakBefore)
        {
            text.Append(" new-page=\"yes\"");
        }
        else if (measure.SystemBreakBefore)
        {
            text.Append(" new-system=\"yes\"");
        }

        // Without a distance the print element is self-closing; with one it gets a system-layout
        // child and an explicit closing tag.
        if (!systemMoved)
        {
            text.Append(" />\n");
            return;
        }

        // The distance is multiplied by ten before formatting, so 1.5 becomes 15.
        text.Append(">\n        <system-layout>\n          <system-distance>")
            .Append(Zahl(measure.SystemDistanceBefore * 10)).Append("</system-distance>\n        </system-layout>\n      </print>\n");
    }

    /// <summary>
    /// The invariant culture keeps a dot as decimal separator on every locale. At most four
    /// decimals are kept and trailing zeros dropped, so 80.0 prints as 80 and 2.5 as 2.5.
    /// </summary>
    private static string Zahl(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static void WriteBarline(StringBuilder text, Measure measure, bool atRight)
    {
        var style = atRight ? measure.BarlineRight : measure.BarlineLeft;
        // A left barline of style None produces no bar-style at all. The right side always asks
        // BarStyleOf, whose result may still be null.
        var bar = !atRight && style == BarlineStyle.None ? null : MusicXmlFormat.BarStyleOf(style);

        // The repeat direction comes from the same style: RepeatStart means forward, RepeatEnd
        // backward.
        string? repeat = style switch
        {
            BarlineStyle.RepeatStart => "forward",
            BarlineStyle.RepeatEnd => "backward",
            _ => null,
        };

        var volta = measure.Volta;
        // Ending starts belong to the left barline and ending stops to the right; StartStop gives
        // one measure both. OpenEnd turns the stop into discontinue. With no volta the switch sees
        // null and yields no ending.
        string? ending = volta?.Position switch
        {
            VoltaPosition.Start when !atRight => "start",
            VoltaPosition.StartStop when !atRight => "start",
            VoltaPosition.StartStop when atRight => volta.OpenEnd ? "discontinue" : "stop",
            VoltaPosition.Stop when atRight => volta.OpenEnd ? "discontinue" : "stop",
            _ => null,
        };

        // With nothing to say on this side, no barline element is written.
        if (bar is null && repeat is null && ending is null)
        {
            return;
        }

        text.Append("      <barline location=\"").Append(atRight ? "right" : "left").Append("\">\n");
        // The children follow MusicXML's barline order: bar-style, then ending, then repeat.
        if (bar is not null)
        {
            text.Append("        <bar-style>").Append(bar).Append("</bar-style>\n");
        }

        if (ending is not null)
        {
            // ending is only non-null when volta was non-null, which is what allows the
            // null-forgiving access. The volta numbers are escaped as attribute text.
            text.Append("        <ending number=\"").Append(Escape(volta!.Numbers)).Append("\" type=\"").Append(ending).Append("\" />\n");
        }

        if (repeat is not null)
        {
            text.Append("        <repeat direction=\"").Append(repeat).Append('"');
            // times is written only for backward repeats with three or more passes; smaller counts
            // are left out.
            if (repeat == "backward" && measure.RepeatTimes >= 3)
            {
                text.Append(" times=\"").Append(measure.RepeatTimes).Append('"');
            }

            text.Append(" />\n");
        }

        text.Append("      </barline>\n");
    }

    /// <summary>Die Marken am Taktanfang: die Uebungsziffer und die Zielzeichen Segno und Coda.</summary>
    private static void WriteMeasureStartDirections(StringBuilder text, Measure measure)
    {
        // An empty RehearsalMark writes nothing. A non-empty one becomes a rehearsal direction
        // above the staff.
        if (measure.RehearsalMark.Length > 0)
        {
            text.Append("      <direction placement=\"above\">\n        <direction-type>\n          <rehearsal>")
                .Append(Escape(measure.RehearsalMark)).Append("</rehearsal>\n        </direction-type>\n      </direction>\n");
        }

        foreach (var jump in measure.Jumps)
        {
            // Only sign-type jumps are written at the start. Each gets the visible symbol and a
            // sound element carrying the same word for playback. Every sign other than Segno is
            // written as coda.
            if (MusicJumps.IsSign(jump))
            {
                var word = jump == JumpMark.Segno ? "segno" : "coda";
                text.Append("      <direction placement=\"above\">\n        <direction-type>\n          <").Append(word)
                    .Append(" />\n        </direction-type>\n        <sound ").Append(word).Append("=\"").Append(word).Append("\" />\n      </direction>\n");
            }
        }
    }

    /// <summary>Die Sprunganweisungen als Text mit ihrer Klanganweisung, am Taktende.</summary>
    private static void WriteMeasureEndDirections(StringBuilder text, Measure measure)
    {
        foreach (var jump in measure.Jumps)
        {
            // Jumps for which TextFor returns an empty string produce no direction here.
            var word = MusicJumps.TextFor(jump);
            if (word.Length == 0)
            {
                continue;
            }

            // The sound attribute comes as a ready-made attribute string from SoundAttributeOf and
            // is appended without escaping.
            text.Append("      <direction placement=\"above\">\n        <direction-type>\n          <words>")
                .Append(Escape(word)).Append("</words>\n        </direction-type>\n        <sound ")
                .Append(MusicXmlFormat.SoundAttributeOf(jump)).Append(" />\n      </direction>\n");
        }
    }

    /// <summary>
    /// Gathers multi-measure rests, per-staff clefs, scaling, line count and tab tuning first,
    /// because whether an attributes block is written at all depends on them.
    /// </summary>
    private static void WriteAttributes(StringBuilder text, Part part, int m, bool isFirst, int staffCount, double staffSize)
    {
        var measure = part.Measures[m];
        // The largest multi-measure count among this measure's rests wins, and counts of 1 or less
        // are ignored, so 0 means none. Only the voices of part.Measures[m] are scanned.
        var multipleRest = 0;
        foreach (var voice in measure.Voices)
        {
            foreach (var element in voice.Elements)
            {
                if (element is MusicRest rest && rest.MultiMeasureCount > 1)
                {
                    multipleRest = Math.Max(multipleRest, rest.MultiMeasureCount);
                }
            }
        }

        // Die Schluessel aller Klaviaturen, die in diesem Takt einen tragen.
        var clefs = new List<(int staff, Clef clef)>();
        // Clef numbers are 1-based staff numbers. Staves without a clef in this measure, or
        // without a measure at index m, are left out.
        for (var staff = 0; staff < staffCount; staff++)
        {
            var stavesOfPart = part.MeasuresOfStaff(staff);
            if (m < stavesOfPart.Count && stavesOfPart[m].Clef is Clef c)
            {
                clefs.Add((staff + 1, c));
            }
        }

        // Scaling is written only in the first measure, and only for a finite positive factor
        // other than 1.
        var scaled = isFirst && double.IsFinite(staffSize) && staffSize > 0 && staffSize != 1.0;

        // Eine Linienzahl von eins bis vier steht im ersten Takt.
        var stemless = isFirst && part.StaffLines >= 1 && part.StaffLines <= 5 && part.StaffLines != 5;

        // Die Stimmung der Saiten nur an einer Tabulatur mit mindestens zwei Saiten.
        var isTablature = part.Kind == StaffKind.Tablature;
        // A tuning is used only for tablature with at least two strings; otherwise the empty array
        // keeps carrying false.
        IReadOnlyList<Pitch> tuning = isTablature && part.StringTuning.Count >= 2 ? part.StringTuning : Array.Empty<Pitch>();
        var carrying = isFirst && tuning.Count >= 2;

        // Later measures write attributes only when something is set: a clef, key, time or
        // multi-measure rest. The first measure always writes, since it must declare divisions.
        if (!isFirst && clefs.Count == 0 && measure.Key is null && measure.Time is null && multipleRest == 0)
        {
            return;
        }

        text.Append("      <attributes>\n");
        if (isFirst)
        {
            // 3360 is the same grid Divisions uses. It equals 2^5 × 3 × 5 × 7, so values down to a
            // 32nd, triplets, quintuplets and septuplets come out whole; a triplet eighth is
            // exactly 1120.
            text.Append("        <divisions>").Append(3360).Append("</divisions>\n");
        }

        if (measure.Key is KeySignature key)
        {
            // Only fifths is written; a key signature carries no mode here.
            text.Append("        <key>\n          <fifths>").Append(key.Fifths).Append("</fifths>\n        </key>\n");
        }

        if (measure.Time is TimeSignature time)
        {
            // Beats and beat type go out as plain numbers, with no symbol attribute.
            text.Append("        <time>\n          <beats>").Append(time.Beats).Append("</beats>\n          <beat-type>")
                .Append(time.BeatType).Append("</beat-type>\n        </time>\n");
        }

        // staves is declared once, in the first measure, and only for more than one staff.
        if (isFirst && staffCount > 1)
        {
            text.Append("        <staves>").Append(staffCount).Append("</staves>\n");
        }

        foreach (var (staff, clef) in clefs)
        {
            text.Append("        <clef");
            // The number attribute is needed only when there are several staves.
            if (staffCount > 1)
            {
                text.Append(" number=\"").Append(staff).Append('"');
            }

            if (isTablature)
            {
                text.Append(">\n          <sign>TAB</sign>\n          <line>5</line>\n        </clef>\n");
            }
            else
            {
                // Other clefs take their sign from SignOf and their line from SymbolLine.
                text.Append(">\n          <sign>").Append(MusicXmlFormat.SignOf(clef.Kind)).Append("</sign>\n          <line>")
                    .Append(clef.SymbolLine).Append("</line>\n        </clef>\n");
            }
        }

        if (scaled || stemless || carrying)
        {
            text.Append("        <staff-details>\n");
            if (stemless || carrying)
            {
                // staff-lines comes from the tuning size when a tuning is carried, else from
                // StaffLines (1 to 4). Five lines are left unwritten.
                text.Append("          <staff-lines>").Append(carrying ? tuning.Count : part.StaffLines).Append("</staff-lines>\n");
            }

            if (carrying)
            {
                // Linie 1 traegt den letzten Eintrag der Stimmung.
                for (var line = 1; line <= tuning.Count; line++)
                {
                    var pitch = tuning[tuning.Count - line];
                    text.Append("          <staff-tuning line=\"").Append(line).Append("\">\n")
                        .Append("            <tuning-step>").Append(pitch.Step).Append("</tuning-step>\n");
                    // tuning-alter is omitted for strings with no alteration.
                    if (pitch.Alter != 0)
                    {
                        text.Append("            <tuning-alter>").Append(pitch.Alter).Append("</tuning-alter>\n");
                    }

                    text.Append("            <tuning-octave>").Append(pitch.Octave).Append("</tuning-octave>\n")
                        .Append("          </staff-tuning>\n");
                }
            }

            // A factor of 0.85 is written as staff-size 85 through Zahl.
            if (scaled)
            {
                // staff-size in Prozent.
                text.Append("          <staff-size>").Append(Zahl(staffSize * 100)).Append("</staff-size>\n");
            }

            text.Append("        </staff-details>\n");
        }

        // measure-style is only opened when it has at least one fragment, so it is never written
        // empty.
        var style = new List<string>();
        if (multipleRest > 1)
        {
            style.Add("          <multiple-rest>" + multipleRest + "</multiple-rest>\n");
        }

        if (style.Count > 0)
        {
            text.Append("        <measure-style>\n");
            foreach (var fragment in style)
            {
                text.Append(fragment);
            }

            text.Append("        </measure-style>\n");
        }

        text.Append("      </attributes>\n");
    }

    /// <summary>
    /// An explicit placement overrides the default. An empty placement string writes no placement
    /// attribute, while null chooses above for tempo and below otherwise.
    /// </summary>
    private static void WriteWords(StringBuilder text, string value, bool isTempo, string? placement = null)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        var at = placement ?? (isTempo ? "above" : "below");
        text.Append("      <direction");
        if (at.Length > 0)
        {
            text.Append(" placement=\"").Append(at).Append('"');
        }

        text.Append(">\n");

        // Tempo text is bold, all other words are italic; the value is escaped.
        text.Append("        <direction-type>\n          <words ").Append(isTempo ? "font-weight=\"bold\"" : "font-style=\"italic\"")
            .Append('>').Append(Escape(value)).Append("</words>\n        </direction-type>\n      </direction>\n");
    }

    /// <summary>Tempo, Dynamik, Gabel, Oktavierung, Pedal und Notentext als direction-Elemente (MusicXml beschreibt sie so, nicht als notations).</summary>
    private static void WriteDirections(StringBuilder text, MusicElement element)
    {
        // A positive finite BPM becomes a sound tempo with an empty words element, so playback
        // tempo is carried without visible text. 120.5 prints as 120.5, 96 as 96.
        if (element.TempoBpm > 0 && double.IsFinite(element.TempoBpm))
        {
            text.Append("      <direction placement=\"above\">\n        <direction-type>\n          <words />\n")
                .Append("        </direction-type>\n        <sound tempo=\"")
                .Append(element.TempoBpm.ToString("0.###", CultureInfo.InvariantCulture)).Append("\" />\n      </direction>\n");
        }

        // When NameOf gives no string for the dynamic, no dynamics direction is written.
        if (MusicXmlFormat.NameOf(element.Dynamic) is string dynamic)
        {
            text.Append("      <direction placement=\"below\">\n        <direction-type>\n          <dynamics>\n")
                .Append("            <").Append(dynamic).Append(" />\n")
                .Append("          </dynamics>\n        </direction-type>\n      </direction>\n");
        }

        string? wedge = element.Wedge switch
        {
            WedgeMode.CrescendoStart => "crescendo",
            WedgeMode.DiminuendoStart => "diminuendo",
            WedgeMode.Stop => "stop",
            _ => null,
        };
        if (wedge is not null)
        {
            text.Append("      <direction placement=\"below\">\n        <direction-type>\n          <wedge type=\"")
                .Append(wedge).Append("\" />\n        </direction-type>\n      </direction>\n");
        }

        // MusicXML's octave-shift type names the direction written notes are displaced from
        // sounding pitch, so 8va is written as down and 8vb as up, always with size 8.
        string? ottava = element.Ottava switch
        {
            OttavaMode.Start8va => "down",
            OttavaMode.Start8vb => "up",
            OttavaMode.Stop => "stop",
            _ => null,
        };
        if (ottava is not null)
        {
            text.Append("      <direction placement=\"above\">\n        <direction-type>\n")
                .Append("          <octave-shift type=\"").Append(ottava).Append("\" size=\"8\" />\n")
                .Append("        </direction-type>\n      </direction>\n");
        }

        // Pedal down starts and pedal up stops a pedal mark; other modes write nothing.
        string? pedal = element.Pedal switch
        {
            PedalMode.Down => "start",
            PedalMode.Up => "stop",
            _ => null,
        };
        if (pedal is not null)
        {
            text.Append("      <direction placement=\"below\">\n        <direction-type>\n          <pedal type=\"")
                .Append(pedal).Append("\" />\n        </direction-type>\n      </direction>\n");
        }

        // Null entries are skipped. Above and Below map to placements, and any other placement
        // becomes empty, so no placement attribute is written.
        foreach (var direction in element.Directions)
        {
            if (direction is null)
            {
                continue;
            }

            var placement = direction.Placement switch
            {
                DirectionPlacement.Above => "above",
                DirectionPlacement.Below => "below",
                _ => string.Empty,
            };
            WriteWords(text, direction.Text, isTempo: direction.Style == DirectionStyle.Tempo, placement);
        }

        // Harmony and figured bass only exist on notes; every other element stops after its
        // directions.
        if (element is not Note note)
        {
            return;
        }

        // The chord diagram travels with the chord name. Verluste reports the cases that
        // WriteHarmony and WriteFrame leave out.
        WriteHarmony(text, note.ChordSymbol, note.ChordDiagram);

        if (note.FiguredBass.Count > 0)
        {
            text.Append("      <figured-bass>\n");
            // Each figure string becomes one escaped figure-number, in list order.
            foreach (var figure in note.FiguredBass)
            {
                text.Append("        <figure>\n          <figure-number>")
                    .Append(Escape(figure)).Append("</figure-number>\n        </figure>\n");
            }

            text.Append("      </figured-bass>\n");
        }
    }

    /// <summary>
    /// Der Akkordname als harmony-Element (die Akkordart aus der Quelltabelle <see cref="MusicXmlFormat"/>).
    /// Steht ein Griffbild dabei, traegt harmony es im frame-Kind. Beginnt der Name nicht mit einem
    /// Grundton von A bis G, geht er als einfacher Text.
    /// </summary>
    private static void WriteHarmony(StringBuilder text, string symbol, ChordDiagram? diagram = null)
    {
        // An empty name writes nothing, and with it no diagram.
        if (string.IsNullOrEmpty(symbol))
        {
            return;
        }

        // Only upper-case A to G count as a root. Lower-case letters and everything else fall to
        // the words branch.
        if (symbol[0] >= 'A' && symbol[0] <= 'G')
        {
            var step = symbol[0];
            var alter = 0;
            var index = 1;
            // Each following '#' adds one and each 'b' subtracts one: 'Bbm7' gives step B, alter
            // -1 and extension 'm7', and 'F##' gives alter 2. Only lower-case b is read as flat.
            while (index < symbol.Length && (symbol[index] == '#' || symbol[index] == 'b'))
            {
                alter += symbol[index] == '#' ? 1 : -1;
                index++;
            }

            // The rest of the name is kept verbatim in kind's text attribute and also mapped to a
            // kind value by ChordKindOf.
            var extension = symbol[index..];
            text.Append("      <harmony>\n");
            text.Append("        <root>\n          <root-step>").Append(step).Append("</root-step>\n");
            // A root with no alteration writes no root-alter.
            if (alter != 0)
            {
                text.Append("          <root-alter>").Append(alter).Append("</root-alter>\n");
            }

            text.Append("        </root>\n");
            text.Append("        <kind text=\"").Append(Escape(extension)).Append("\">")
                .Append(MusicXmlFormat.ChordKindOf(extension)).Append("</kind>\n");
            // The frame has to go after root and kind inside harmony, which is why it is written
            // here and not after the element.
            WriteFrame(text, diagram);
            text.Append("      </harmony>\n");
        }
        else
        {
            // A name without a root, such as 'N.C.', becomes italic words below the staff, and any
            // diagram is dropped.
            WriteWords(text, symbol, isTempo: false);
        }
    }

    /// <summary>frame und frame-note: das Griffbild im MusicXML-Begriffshaus.</summary>
    private static void WriteFrame(StringBuilder text, ChordDiagram? diagram)
    {
        // Fewer than two frets writes no frame; Verluste uses the same threshold.
        if (diagram is null || diagram.Frets.Count < 2)
        {
            return;
        }

        var strings = diagram.Frets.Count;
        // frame-frets is fixed at 4 whatever the diagram holds.
        text.Append("        <frame>\n          <frame-strings>").Append(strings)
            .Append("</frame-strings>\n          <frame-frets>4</frame-frets>\n");
        // first-fret is only written above 1, so open-position diagrams omit it.
        if (diagram.FirstFret > 1)
        {
            text.Append("          <first-fret>").Append(diagram.FirstFret).Append("</first-fret>\n");
        }

        // Entry i in Frets becomes string strings - i: with six entries the first is string 6 and
        // the last string 1.
        for (var i = 0; i < strings; i++)
        {
            var fret = diagram.Frets[i];
            // A negative fret writes no frame-note for that string.
            if (fret < 0)
            {
                continue;
            }

            text.Append("          <frame-note>\n            <string>").Append(strings - i)
                .Append("</string>\n            <fret>").Append(fret).Append("</fret>\n");
            var fingers = diagram.Fingers;
            // A finger is written only if the list reaches this index and the value is positive;
            // zero or negative means none.
            if (fingers is not null && fingers.Count > 0 && i < fingers.Count && fingers[i] > 0)
            {
                text.Append("            <fingering>").Append(fingers[i]).Append("</fingering>\n");
            }

            // Barre ends are 1-based positions into Frets, ordered with Min and Max so a reversed
            // range works, and only notes on the barre fret carry them. For a barre from 1 to 6 at
            // fret 1, position 1 gets start and position 6 stop. If from equals to, only start is
            // written.
            if (diagram.HasBarre && fret == diagram.BarreFret)
            {
                var from = Math.Min(diagram.BarreFrom, diagram.BarreTo);
                var to = Math.Max(diagram.BarreFrom, diagram.BarreTo);
                if (i + 1 == from)
                {
                    text.Append("            <barre type=\"start\" />\n");
                }
                else if (i + 1 == to)
                {
                    text.Append("            <barre type=\"stop\" />\n");
                }
            }

            text.Append("          </frame-note>\n");
        }

        text.Append("        </frame>\n");
    }

    private static void WriteElement(StringBuilder text, MusicElement element, int voice, int? staff = null)
    {
        // Directions are written before the note, so they take the note's position in the
        // measure's time flow.
        WriteDirections(text, element);

        // print-object no hides the element; only the rest branch uses this opening tag.
        var open = element.Hidden ? "      <note print-object=\"no\">\n" : "      <note>\n";
        if (element is MusicRest rest)
        {
            text.Append(open);
            // measure yes marks a whole-measure rest.
            text.Append(rest.FullMeasure ? "        <rest measure=\"yes\" />\n" : "        <rest />\n");
            // The written duration is nominal quarters times the tuplet factor, rounded to
            // divisions. An eighth with a factor of 2/3 gives 0.5 × 2/3 × 3360 = 1120.
            text.Append("        <duration>").Append(Divisions(rest.Duration.Quarters * rest.TupletTimeFactor)).Append("</duration>\n");
            text.Append("        <voice>").Append(voice).Append("</voice>\n");
            text.Append("        <type>").Append(MusicXmlFormat.NameOf(rest.Duration.Value)).Append("</type>\n");
            WriteDots(text, rest.Duration.Dots);
            WriteTimeModification(text, rest.Tuplets);
            if (staff is int staffNumber)
            {
                text.Append("        <staff>").Append(staffNumber).Append("</staff>\n");
            }

            // notations is opened only if the rest has tuplet marks or a breath mark.
            var restTuplets = TupletMarks(rest.Tuplets);
            if (rest.BreathAfter || restTuplets.Count > 0)
            {
                text.Append("        <notations>\n");
                WriteTupletMarks(text, restTuplets);
                if (rest.BreathAfter)
                {
                    text.Append("          <articulations>\n            <breath-mark />\n")
                        .Append("          </articulations>\n");
                }

                text.Append("        </notations>\n");
            }

            text.Append("      </note>\n");
            return;
        }

        if (element is not Note note)
        {
            return;
        }

        // A note without pitches is written as C4 so it still takes its time. A chord writes one
        // note element per pitch, and the later ones are marked as chord.
        IReadOnlyList<Pitch> pitches = note.Pitches.Count > 0 ? note.Pitches : [new Pitch(Step.C, 4)];
        for (var i = 0; i < pitches.Count; i++)
        {
            WriteNoteHead(text, note, pitches[i], i, voice, staff);
        }
    }

    private static void WritePercussionMap(StringBuilder text, IReadOnlyList<PercussionMapping> eintraege)
    {
        // There are two passes because score-part content puts every score-instrument before any
        // midi-instrument.
        foreach (var eintrag in eintraege)
        {
            // Null entries and entries with an empty id are skipped in both passes.
            if (eintrag is null || eintrag.Id.Length == 0)
            {
                continue;
            }

            text.Append("      <score-instrument id=\"").Append(Escape(eintrag.Id)).Append("\">\n")
                .Append("        <instrument-name>").Append(Escape(eintrag.Name)).Append("</instrument-name>\n")
                .Append("      </score-instrument>\n");
        }

        foreach (var eintrag in eintraege)
        {
            // Entries are also skipped when MidiNote is 0 or below. MIDI note 36 is written as
            // midi-unpitched 37.
            if (eintrag is null || eintrag.Id.Length == 0 || eintrag.MidiNote <= 0)
            {
                continue;
            }

            // midi-unpitched zaehlt ab 1, die MIDI-Note ab 0.
            text.Append("      <midi-instrument id=\"").Append(Escape(eintrag.Id)).Append("\">\n")
                .Append("        <midi-unpitched>").Append(eintrag.MidiNote + 1).Append("</midi-unpitched>\n")
                .Append("      </midi-instrument>\n");
        }
    }

    private static void WriteNoteHead(StringBuilder text, Note note, Pitch pitch, int index, int voice, int? staff = null)
    {
        // Children are appended in MusicXML's note order: grace, cue, chord, pitch, duration, tie,
        // instrument, voice, type, dots, accidental, time-modification, stem, notehead, staff,
        // beam, notations, lyrics.
        text.Append("      <note>\n");
        if (note.Grace != GraceKind.None)
        {
            // An acciaccatura is a slashed grace note; any other grace kind is unslashed.
            text.Append(note.Grace == GraceKind.Acciaccatura ? "        <grace slash=\"yes\" />\n" : "        <grace />\n");
        }

        // cue is only written for notes that are not grace notes.
        if (note.Cue && note.Grace == GraceKind.None)
        {
            text.Append("        <cue />\n");
        }

        // Every pitch after the first is marked chord so it shares the first pitch's start time.
        if (index > 0)
        {
            text.Append("        <chord />\n");
        }

        // Unpitched notes give only a display position on the staff, not a sounding pitch.
        if (note.Unpitched)
        {
            text.Append("        <unpitched>\n          <display-step>").Append(MusicXmlFormat.NameOf(pitch.Step))
                .Append("</display-step>\n          <display-octave>").Append(pitch.Octave).Append("</display-octave>\n        </unpitched>\n");
        }
        else
        {
            // alter fuehrt die Versetzung in Halbtoenen und die Cent-Abweichung als Bruchteil davon.
            text.Append("        <pitch>\n          <step>").Append(MusicXmlFormat.NameOf(pitch.Step)).Append("</step>\n");
            if (pitch.Alter != 0 || pitch.Cents != 0)
            {
                // Alter -1 with Cents -25 gives -1.25; Zahl keeps up to four decimals.
                text.Append("          <alter>").Append(Zahl(pitch.Alter + pitch.Cents / 100.0)).Append("</alter>\n");
            }

            text.Append("          <octave>").Append(pitch.Octave).Append("</octave>\n        </pitch>\n");
        }

        // Grace notes get no duration; other notes get their duration scaled by the tuplet factor.
        double? writing = note.Grace == GraceKind.None ? note.Duration.Quarters * note.TupletTimeFactor : null;
        if (writing is double amount)
        {
            text.Append("        <duration>").Append(Divisions(amount)).Append("</duration>\n");
        }

        // tie elements go on every chord pitch. Stop comes before start, so a note that ends one
        // tie and starts the next writes both.
        if (note.Tie is TieMode.Stop or TieMode.StopAndStart)
        {
            text.Append("        <tie type=\"stop\" />\n");
        }

        if (note.Tie is TieMode.Start or TieMode.StopAndStart)
        {
            text.Append("        <tie type=\"start\" />\n");
        }

        // An empty PercussionId writes no instrument reference; a set one is escaped and refers to
        // a score-instrument id of the part.
        if (note.PercussionId.Length > 0)
        {
            text.Append("        <instrument id=\"").Append(Escape(note.PercussionId)).Append("\" />\n");
        }

        text.Append("        <voice>").Append(voice).Append("</voice>\n");
        // The note type name comes from the nominal duration value, not from the tuplet-scaled
        // length.
        text.Append("        <type>").Append(MusicXmlFormat.NameOf(note.Duration.Value)).Append("</type>\n");
        WriteDots(text, note.Duration.Dots);

        // Vorzeichen je Lage eines Akkords; andernfalls das der Note
        var accidental = index < note.ChordAccidentals.Count ? note.ChordAccidentals[index] : Accidental.None;
        // With no ChordAccidentals, only position 0 takes the note's own Accidental. Positions
        // past the list get none, so a three-pitch chord with two entries writes nothing for its
        // third pitch.
        if (index == 0 && note.ChordAccidentals.Count == 0)
        {
            accidental = note.Accidental;
        }

        // Accidentals for which NameOf gives no name write nothing.
        if (MusicXmlFormat.NameOf(accidental) is string accidentalName)
        {
            text.Append("        <accidental>").Append(accidentalName).Append("</accidental>\n");
        }

        WriteTimeModification(text, note.Tuplets);
        // A null StemUp writes no stem element.
        if (note.StemUp is bool up)
        {
            text.Append("        <stem>").Append(up ? "up" : "down").Append("</stem>\n");
        }

        if (MusicXmlFormat.NameOf(note.Notehead) is string noteheadName)
        {
            text.Append("        <notehead>").Append(noteheadName).Append("</notehead>\n");
        }

        if (staff is int staffNumber)
        {
            text.Append("        <staff>").Append(staffNumber).Append("</staff>\n");
        }

        // A beam is written only on the first chord position, always at level 1.
        if (index == 0 && note.Beam is BeamMode.Begin or BeamMode.Continue or BeamMode.End)
        {
            text.Append("        <beam number=\"1\">").Append(note.Beam == BeamMode.Begin ? "begin" : note.Beam == BeamMode.Continue ? "continue" : "end").Append("</beam>\n");
        }

        WriteNotations(text, note, index);
        WriteLyrics(text, note, index);
        text.Append("      </note>\n");
    }

    /// <summary>Der Liedtext: ein lyric-Element je Silbe, nur an der ersten Lage eines Akkords.</summary>
    private static void WriteLyrics(StringBuilder text, Note note, int index)
    {
        // Lyrics hang on the first chord position only, so a chord does not repeat its syllables.
        if (index > 0)
        {
            return;
        }

        foreach (var syllable in note.Lyrics)
        {
            // The verse becomes the lyric number, and the syllable text is escaped.
            text.Append("        <lyric number=\"").Append(syllable.Verse).Append("\">\n")
                .Append("          <syllabic>").Append(MusicXmlFormat.NameOf(syllable.Syllabic)).Append("</syllabic>\n")
                .Append("          <text>").Append(Escape(syllable.Text)).Append("</text>\n");
            // extend marks a melisma line after the syllable.
            if (syllable.Extend)
            {
                text.Append("          <extend />\n");
            }

            text.Append("        </lyric>\n");
        }
    }

    private static void WriteNotations(StringBuilder text, Note note, int index)
    {
        // Most flags are computed for index 0 only. TabPositions is the exception: it is read for
        // every chord position, since each pitch has its own string and fret.
        var writeTuplets = index == 0 ? TupletMarks(note.Tuplets) : [];
        var tied = index == 0 && note.Tie != TieMode.None;
        var primary = index == 0;
        var fermata = index == 0 && note.Articulations.Contains(Articulation.Fermata);
        // Artikulation, Atemmarke, Bogen und Verzierungen nur an der ersten Lage eines Akkords.
        var articulationMarks = primary ? note.Articulations.Select(MusicXmlFormat.NameOf).OfType<string>().ToList() : [];
        var breathAfter = primary && note.BreathAfter;
        var slurred = primary && note.Slur != SlurMode.None;
        var fingered = primary && note.Fingering.Length > 0;
        TabPosition? position = index >= 0 && index < note.TabPositions.Count ? note.TabPositions[index] : null;
        var ornamented = primary && note.Ornaments.Count > 0;
        var articulated = primary && note.Techniques.Count > 0;
        var arpeggio = primary && note.Arpeggio != ArpeggioMode.None;
        var glide = primary && note.Slide != SlideMode.None;
        var tremolo = primary && note.Tremolo != TremoloMode.None;
        // When nothing applies, the notations element is left out entirely.
        if (!tied && writeTuplets.Count == 0 && !fermata && articulationMarks.Count == 0 && !breathAfter
            && !slurred && !fingered && !ornamented && position is null && !articulated && !arpeggio && !glide && !tremolo)
        {
            return;
        }

        text.Append("        <notations>\n");
        // tied is the notational counterpart of the tie elements written in WriteNoteHead; stop
        // comes before start.
        if (tied && index == 0)
        {
            if (note.Tie is TieMode.Stop or TieMode.StopAndStart)
            {
                text.Append("          <tied type=\"stop\" />\n");
            }

            if (note.Tie is TieMode.Start or TieMode.StopAndStart)
            {
                text.Append("          <tied type=\"start\" />\n");
            }
        }

        WriteTupletMarks(text, writeTuplets);

        if (slurred)
        {
            if (note.Slur is SlurMode.Stop or SlurMode.StopAndStart)
            {
                text.Append("          <slur type=\"stop\" />\n");
            }

            if (note.Slur is SlurMode.Start or SlurMode.StopAndStart)
            {
                text.Append("          <slur type=\"start\" />\n");
            }
        }

        // Tremolo strokes live inside ornaments, so the block opens for either.
        if (ornamented || tremolo)
        {
            text.Append("          <ornaments>\n");
            foreach (var ornament in note.Ornaments)
            {
                // Each ornament name comes from NameOf and is written as an empty element.
                text.Append("            <").Append(MusicXmlFormat.NameOf(ornament)).Append(" />\n");
            }

            if (tremolo)
            {
                // Start and Stop mark the two ends of a tremolo between notes; every other mode is
                // single. Strokes are clamped to 1 to 5, so 0 becomes 1 and 7 becomes 5.
                var kind = note.Tremolo == TremoloMode.Start ? "start" : note.Tremolo == TremoloMode.Stop ? "stop" : "single";
                text.Append("            <tremolo type=\"").Append(kind).Append("\">").Append(Math.Clamp(note.TremoloStrokes, 1, 5)).Append("</tremolo>\n");
            }

            text.Append("          </ornaments>\n");
        }

        if (fingered || articulated || position is not null)
        {
            // Die Spieltechniken, die Griffstelle (Saite und Bund) und der Fingersatz gehoeren nach technical.
            text.Append("          <technical>\n");
            foreach (var technique in note.Techniques)
            {
                // Techniques come first inside technical, then string and fret, then fingering.
                text.Append("            <").Append(MusicXmlFormat.NameOf(technique)).Append(" />\n");
            }

            // String and fret come from this chord position's TabPosition.
            if (position is TabPosition where)
            {
                text.Append("            <string>").Append(where.StringNumber).Append("</string>\n")
                    .Append("            <fret>").Append(where.Fret).Append("</fret>\n");
            }

            if (fingered)
            {
                text.Append("            <fingering>").Append(Escape(note.Fingering)).Append("</fingering>\n");
            }

            text.Append("          </technical>\n");
        }

        if (glide)
        {
            // Ein Glissando als glissando, jede andere Schiebebewegung als slide.
            var glissando = note.Slide is SlideMode.GlissandoStart or SlideMode.GlissandoStop;
            // GlissandoStop and PortamentoStop write stop; every other mode writes start.
            var stopping = note.Slide is SlideMode.GlissandoStop or SlideMode.PortamentoStop;
            text.Append("          <").Append(glissando ? "glissando" : "slide").Append(" type=\"").Append(stopping ? "stop" : "start")
                .Append("\" number=\"1\" />\n");
        }

        if (arpeggio)
        {
            // NonArpeggio becomes non-arpeggiate, Down a downward arpeggio, and any other mode a
            // plain arpeggiate.
            if (note.Arpeggio == ArpeggioMode.NonArpeggio)
            {
                text.Append("          <non-arpeggiate type=\"bottom\" />\n");
            }
            else if (note.Arpeggio == ArpeggioMode.Down)
            {
                text.Append("          <arpeggiate direction=\"down\" />\n");
            }
            else
            {
                text.Append("          <arpeggiate />\n");
            }
        }

        if (articulationMarks.Count > 0 || breathAfter)
        {
            // Die Atemmarke steht mit den Artikulationen in articulations.
            text.Append("          <articulations>\n");
            foreach (var mark in articulationMarks)
            {
                text.Append("            <").Append(mark).Append(" />\n");
            }

            if (breathAfter)
            {
                text.Append("            <breath-mark />\n");
            }

            text.Append("          </articulations>\n");
        }

        // The fermata is taken from Articulations but written as its own notations child, after
        // articulations.
        if (fermata)
        {
            text.Append("          <fermata />\n");
        }

        text.Append("        </notations>\n");
    }

    private static void WriteDots(StringBuilder text, int dots)
    {
        // One dot element per dot; zero or negative counts write none.
        for (var i = 0; i < dots; i++)
        {
            text.Append("        <dot />\n");
        }
    }

    /// <summary>time-modification traegt die Verhaeltnisfaktoren aller Klammerngrade zusammen, als Produkt.</summary>
    private static void WriteTimeModification(StringBuilder text, IReadOnlyList<TupletSpan> tuplets)
    {
        if (tuplets.Count == 0)
        {
            return;
        }

        // Nested levels multiply: a triplet (3:2) inside a quintuplet (5:4) gives actual 15 and
        // normal 8. An empty list writes nothing.
        var actual = 1;
        var normal = 1;
        foreach (var level in tuplets)
        {
            actual *= level.ActualNotes;
            normal *= level.NormalNotes;
        }

        text.Append("        <time-modification>\n          <actual-notes>").Append(actual)
            .Append("</actual-notes>\n          <normal-notes>").Append(normal).Append("</normal-notes>\n        </time-modification>\n");
    }

    /// <summary>Klammern mit ihrer Stufe (number, 1 die aeussere); nur Stufen, die hier beginnen oder enden.</summary>
    private static List<(int number, int actual, int normal, string? kind)> TupletMarks(IReadOnlyList<TupletSpan> tuplets)
    {
        // Die Stufennummer des Basissinns (1 die aeuessere): Stufen ohne Klammer zaehlen mit, damit gleichzeitige Klammern unterscheidbar bleiben
        return tuplets.Select((level, i) => (i + 1, level.ActualNotes, level.NormalNotes, level.Position switch
        {
            TupletPosition.Start => "start",
            TupletPosition.Stop => "stop",
            _ => null,
        })).Where(l => l.Item4 is not null).ToList();
    }

    private static void WriteTupletMarks(StringBuilder text, IReadOnlyList<(int number, int actual, int normal, string? kind)> marks)
    {
        // Each mark gives its start or stop with its level number and its own ratio, not the
        // product that time-modification uses.
        foreach (var mark in marks)
        {
            text.Append("          <tuplet type=\"").Append(mark.kind).Append("\" number=\"").Append(mark.number)
                .Append("\">\n            <tuplet-actual>\n              <tuplet-number>").Append(mark.actual)
                .Append("</tuplet-number>\n            </tuplet-actual>\n            <tuplet-normal>\n              <tuplet-number>")
                .Append(mark.normal).Append("</tuplet-number>\n            </tuplet-normal>\n          </tuplet>\n");
        }
    }

    /// <summary>
    /// Rounding is away from zero, so an exact half division such as 0.5 goes up to 1. With the
    /// 3360 grid, common tuplets land on whole numbers anyway.
    /// </summary>
    private static long Divisions(double quarters) => (long)Math.Round(quarters * 3360, MidpointRounding.AwayFromZero);

    /// <summary>
    /// &amp; has to be replaced first, or the ampersands of the later entities would be escaped
    /// again: 'R&amp;B &lt;live&gt;' becomes 'R&amp;amp;B &amp;lt;live&amp;gt;'.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("'", "&apos;", StringComparison.Ordinal);
}

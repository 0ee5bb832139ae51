/*
 * Turns a partwise MusicXML score into the Score model plus a report of everything it could not
 * carry over; the input is plain XML bytes or a zipped .mxl container. Read loads the document and
 * ReadScore takes the header and the part list. Each part is read measure by measure: ReadMeasure
 * walks a measure's children in document order and feeds notes, backup and forward into a
 * VoiceBuilder. Directions, harmony and figured bass wait in PendingDirections until the next note
 * or rest takes them. One list of MusicXmlNote entries runs through every step and collects the
 * warnings, which Melde caps and de-duplicates. Divisions, staff display and tuplet trackers last
 * for a whole part, while key, time, barline and jump data are rebuilt for each measure.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicXml;

/// <summary>
/// Uebernimmt einen Satz in MusicXML ins Notenmodell, gegliedert nach Teilen, Liniensystemen und Stimmen, mit
/// Takten, Schluesseln, Taktarten und Tonarten, mit Noten, Pausen, Halteboegen, Balken, Boegen, Verzierungen sowie
/// mit dem Text unter der Note. Dynamik, Vortragsbezeichnungen, Wiederholungszeichen, Taktstriche und
/// Zeilenumbrueche kommen in das Modell. Nicht gefuehrte Inhalte werden nie stillschweigend erfunden oder leise
/// veraendert, sondern mit einem Hinweis gemeldet.
/// </summary>
public static partial class MusicXmlReader
{
    /// <summary>
    /// Upper bound on report entries: Melde stops adding once the list holds this many, so a badly
    /// broken file yields at most 200 warnings.
    /// </summary>
    private const int MaxNotes = 200;

    /// <summary>Signatur des Zip-Behaelters (<c>.mxl</c>), erkannt an den ersten vier Bytes.</summary>
    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];

    /// <summary>Liest einen Satz in MusicXML samt Bericht ueber nicht Gefuehrtes.</summary>
    /// <remarks>
    /// Akzeptiert .mxl (Zip) und Klartext-XML; unlesbare Eingaben enden mit <c>InvalidDataException</c>. Das
    /// Wurzelelement ist <c>score-partwise</c>; die zeitweise Form (<c>score-timewise</c>) hat eine umgekehrte
    /// Schachtelung und wird nicht gelesen, gemeldet wird sie mit <c>NotSupportedException</c>.
    /// </remarks>
    public static MusicXmlReadResult Read(ReadOnlyMemory<byte> data)
    {
        var root = (LoadDocument(data).Root)
            ?? throw new InvalidDataException("Die Datei hat kein Wurzelelement.");
        // The timewise check runs before the general name check, so that form gets its own
        // NotSupportedException instead of being reported as a wrong root. Both checks compare the
        // local name only, so a namespace does not matter.
        if (string.Equals(root.Name.LocalName, "score-timewise", StringComparison.Ordinal))
            throw new NotSupportedException(
                "Die zeitweise Form (score-timewise) wird nicht gelesen; erwartet wird score-partwise.");
        if (!string.Equals(root.Name.LocalName, "score-partwise", StringComparison.Ordinal))
            throw new InvalidDataException("Das Wurzelelement heisst '" + root.Name.LocalName + "', erwartet wird 'score-partwise'.");
        // This list is handed to every reading step below and ends up, with all its warnings, in
        // the report.
        var notes = new List<MusicXmlNote>();
        return new MusicXmlReadResult(ReadScore(root, notes), new MusicXmlReport(notes));
    }

    /// <summary>die Datei laden, als Klartext-XML oder aus dem Zip-Behaelter</summary>
    private static XDocument LoadDocument(ReadOnlyMemory<byte> data)
    {
        // A file that starts with the zip signature is unpacked first; anything else is parsed as
        // XML directly.
        var xml = IsZip(data.Span) ? ExtractFromContainer(data) : data;
        // DOCTYPE declarations are skipped rather than processed, and with no resolver no external
        // entity is fetched. CloseInput lets the reader dispose the stream along with itself.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            CloseInput = true,
        };
        // XmlException and ArgumentException both become InvalidDataException, so callers handle a
        // single exception type for unreadable input.
        try
        {
            // The bytes are copied into an array because MemoryStream cannot wrap a span; the
            // stream is opened read-only.
            using var source = new MemoryStream(xml.ToArray(), false);
            using var reader = XmlReader.Create(source, settings);
            return XDocument.Load(reader);
        }
        catch (XmlException except) { throw new InvalidDataException("Die Datei ist kein gueltiges XML.", except); }
        catch (ArgumentException except) { throw new InvalidDataException("Die Datei ist kein gueltiges XML.", except); }
    }

    /// <summary>der Anfang der Datei steht für einen Zip-Behälter (.mxl)</summary>
    private static bool IsZip(ReadOnlySpan<byte> data) => data.Length >= 4 && data.StartsWith(ZipSignature);

    /// <summary>
    /// den MusicXML-Teilsatz aus einer Mappe entnehmen: MusicXML-Mappen nennen ihre Hauptdatei in
    /// <c>META-INF/container.xml</c>, sonst gilt die erste XML-Datei ausserhalb von <c>META-INF</c>.
    /// </summary>
    private static ReadOnlyMemory<byte> ExtractFromContainer(ReadOnlyMemory<byte> data)
    {
        // InvalidDataException passes through unchanged: ZipArchive raises it for a damaged
        // archive, and this method throws it when no score entry exists. Only IOException is
        // wrapped, so every failure leaves as InvalidDataException.
        try
        {
            using var source = new MemoryStream(data.ToArray(), writable: false);
            using var archive = new ZipArchive(source, ZipArchiveMode.Read);
            string? path = null;
            // container.xml is looked up by its exact name. If it is missing, unreadable, or names
            // an entry that does not exist, the first .xml or .musicxml entry outside META-INF, in
            // archive order, is used instead.
            var container = archive.GetEntry("META-INF/container.xml");
            if (container is not null) path = ReadRootFilePath(container);
            // Example: a container that names 'score.musicxml' while the archive stores
            // 'Score.musicxml' still matches, because FindEntry ignores case.
            var entry = (path is null ? null : FindEntry(archive, path))
                ?? archive.Entries.FirstOrDefault(e =>
                    !e.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)
                    && (e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        || e.FullName.EndsWith(".musicxml", StringComparison.OrdinalIgnoreCase)));
            if (entry is null) throw new InvalidDataException("Das ZIP enthaelt keine MusicXML-Datei.");
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            // The entry is copied out in full, so the returned bytes stay valid after the using
            // scope disposes the archive and its streams.
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (InvalidDataException) { throw; }
        catch (IOException except) { throw new InvalidDataException("Das ZIP der .mxl-Datei ist beschaedigt.", except); }
    }

    /// <summary>der Zip-Eintrag zum Pfad, ohne Beachtung der Gross- und Kleinschreibung</summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string path) =>
        archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// der in container.xml genannte Pfad der Hauptdatei; ist er nicht vorhanden oder die Datei unlesbar, null.
    /// </summary>
    private static string? ReadRootFilePath(ZipArchiveEntry entry)
    {
        // container.xml gets the same DTD and resolver settings as the score itself.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        try
        {
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, settings);
            var document = XDocument.Load(reader);
            // The search covers all descendants, so a rootfile is found at any depth and in any
            // namespace. Only the first rootfile counts, and one without full-path yields null.
            return document.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "rootfile", StringComparison.Ordinal))
                ?.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "full-path", StringComparison.Ordinal))?.Value;
        }
        catch (XmlException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Reads the header fields and then the parts. Each part element is matched to its score-part
    /// entry by id; a part without an entry gets empty names and no percussion mapping.
    /// </summary>
    private static Score ReadScore(XElement root, List<MusicXmlNote> notes)
    {
        // work-title takes precedence over movement-title. Text returns null only for a missing
        // element, so an empty but present work-title yields an empty title and stops the chain.
        var title = Text(Child(Child(root, "work"), "work-title"))
                    ?? Text(Child(root, "movement-title")) ?? string.Empty;
        var identification = Child(root, "identification");
        var composer = Creator(identification, "composer");
        var lyricist = Creator(identification, "lyricist");
        var arranger = Creator(identification, "arranger");
        // Only the first rights element is taken.
        var copyright = Text(Child(identification, "rights")) ?? string.Empty;
        // die Widmung steht im Werk als <credit> aus der Art „dedication“
        var dedication = root.Elements().Where(e => string.Equals(e.Name.LocalName, "credit", StringComparison.Ordinal))
            .Where(e => string.Equals(Text(Child(e, "credit-type")), "dedication", StringComparison.OrdinalIgnoreCase))
            .Select(e => Text(Child(e, "credit-words"))).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? string.Empty;

        // Name und Kurzname je Teil (part-id), aus den score-part-Eintraegen
        var staves = new Dictionary<string, (string Name, string Abbreviation)>(StringComparer.Ordinal);
        // die Schlagzeugbelegung je Teil
        var percussion = new Dictionary<string, IReadOnlyList<PercussionMapping>>(StringComparer.Ordinal);
        // A repeated score-part id overwrites the earlier entry in both dictionaries; a score-part
        // without id is stored under the empty string.
        foreach (var scorePart in Children(Child(root, "part-list"), "score-part"))
        {
            var scoreId = scorePart.Attribute("id")?.Value ?? string.Empty;
            staves[scoreId] = (
                Text(Child(scorePart, "part-name")) ?? string.Empty,
                Text(Child(scorePart, "part-abbreviation")) ?? string.Empty);
            percussion[scoreId] = ReadPercussionMap(scorePart);
        }
        var parts = new List<Part>();
        foreach (var partElement in Children(root, "part"))
        {
            var id = partElement.Attribute("id")?.Value ?? string.Empty;
            // When the id has no entry, names stays the default tuple with null members, and the
            // ?? operators below turn those into empty strings.
            staves.TryGetValue(id, out var names);
            parts.Add(ReadPart(partElement, names.Name ?? string.Empty, names.Abbreviation ?? string.Empty,
                percussion.GetValueOrDefault(id) ?? [], notes));
        }
        return new Score
        {
            Title = title,
            Composer = composer,
            Lyricist = lyricist,
            Arranger = arranger,
            Copyright = copyright,
            Dedication = dedication,
            Parts = parts,
        };
    }

    /// <summary>der Namensträger einer Rolle aus dem identification-Element</summary>
    private static string Creator(XElement? identification, string type) =>
        identification?.Elements().Where(e => string.Equals(e.Name.LocalName, "creator", StringComparison.Ordinal))
            .FirstOrDefault(e => string.Equals(e.Attribute("type")?.Value, type, StringComparison.Ordinal))?.Value.Trim()
        ?? string.Empty;

    /// <summary>
    /// Die Schlagzeugbelegung eines Teils: je score-instrument Name und MIDI-Ton aus <c>midi-unpitched</c>;
    /// hat kein Instrument einen MIDI-Ton, bleibt die Belegung leer.
    /// </summary>
    private static IReadOnlyList<PercussionMapping> ReadPercussionMap(XElement scorePart)
    {
        // midi-unpitched is lowered by one and clamped to the MIDI range 0 to 127: 36 becomes 35,
        // 0 becomes 0 after the clamp, 200 becomes 127.
        var pitches = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var node in Children(scorePart, "midi-instrument"))
        {
            var id = node.Attribute("id")?.Value ?? string.Empty;
            // An entry without id cannot be matched to a score-instrument and is skipped.
            if (id.Length == 0) continue;
            if (ParseInt(Text(Child(node, "midi-unpitched"))) is { } unpitched)
                pitches[id] = Math.Clamp(unpitched - 1, 0, 127);
        }
        var mapping = new List<PercussionMapping>();
        foreach (var node in Children(scorePart, "score-instrument"))
        {
            var id = node.Attribute("id")?.Value ?? string.Empty;
            if (id.Length == 0) continue;
            // Each mapping starts with C4 as display pitch, which MitAnzeigestellen later replaces
            // if the part has an unpitched note for this instrument. The MIDI note is 0 when no
            // midi-instrument supplied one.
            mapping.Add(new PercussionMapping(id, Text(Child(node, "instrument-name")) ?? string.Empty,
                new Pitch(Step.C, 4), pitches.GetValueOrDefault(id), NoteheadShape.Normal));
        }
        // If no instrument got a MIDI note above 0, the part has no percussion mapping at all; an
        // instrument whose only pitch is MIDI 0 counts as having none.
        return mapping.Any(e => e.MidiNote > 0) ? mapping : [];
    }

    /// <summary>
    /// fuer jede Schlagzeugbelegung die Anzeigestelle aus der ersten ungestimmten Note dieses Instruments im Teil;
    /// eine Belegung ohne solche Note bleibt, wie sie ist
    /// </summary>
    private static IReadOnlyList<PercussionMapping> MitAnzeigestellen(
        IReadOnlyList<PercussionMapping> percussion, List<List<Measure>> perStaff)
    {
        // A part without a mapping skips the full scan of its measures.
        if (percussion.Count == 0) return percussion;
        var stellen = new Dictionary<string, Pitch>(StringComparer.Ordinal);
        foreach (var staffMeasures in perStaff)
            foreach (var measure in staffMeasures)
                foreach (var voice in measure.Voices)
                    foreach (var element in voice.Elements)
                    {
                        // Only unpitched notes that name an instrument and carry at least one
                        // pitch count. The first such note, scanned by staff, measure and voice,
                        // fixes the display pitch; later notes for the same instrument are
                        // ignored.
                        if (element is not Note { Unpitched: true, PercussionId.Length: > 0 } schlag || schlag.Pitches.Count == 0) continue;
                        if (stellen.ContainsKey(schlag.PercussionId)) continue;
                        stellen[schlag.PercussionId] = schlag.Pitches[0];
                    }
        // The mappings are records changed through 'with', so the input list is left untouched and
        // a new list is returned.
        return percussion
            .Select(e => stellen.TryGetValue(e.Id, out var pitch) ? e with { DisplayPitch = pitch } : e).ToList();
    }

    /// <summary>
    /// Reads a part in two passes. The first pass turns every measure into a map from staff number
    /// to Measure; the second spreads those maps into one measure list per staff.
    /// </summary>
    private static Part ReadPart(XElement partElement, string name, string abbreviation,
        IReadOnlyList<PercussionMapping> percussion, List<MusicXmlNote> notes)
    {
        var perStaff = new List<List<Measure>>();
        // Divisions and the tuplet trackers carry over from one measure to the next, because
        // MusicXML states divisions only when they change and tuplets may cross barlines.
        int divisions = 1;
        var positions = 0;
        var staffDisplay = new StaffDisplay();
        var tuplets = new Dictionary<string, TupletTracker>(StringComparer.Ordinal);
        var gelesen = new List<Dictionary<int, Measure>>();
        foreach (var measureElement in Children(partElement, "measure"))
        {
            // positions counts measure elements from 1; it serves as the measure number when the
            // number attribute is missing or not an integer.
            positions++;
            gelesen.Add(ReadMeasure(measureElement, positions, ref divisions, staffDisplay, tuplets, notes));
        }
        // die Liniensysteme des Teils in ihrer Reihenfolge; eine Nummer, zu der nirgends etwas steht, bekommt
        // keine eigene Zeile
        var nummern = gelesen.SelectMany(e => e.Keys).Where(s => s >= 1).Distinct().Order().ToList();
        // Second pass: positions restarts at 0, so the placeholder measures below are numbered by
        // their position, not by the number attribute.
        positions = 0;
        foreach (var m in gelesen)
        {
            positions++;
            // Example: nummern is [1, 2] and a measure has staves {1, 2}. hoechste is 2,
            // BinarySearch finds index 1, and two rows are needed. A later measure with only staff
            // 1 needs one row, but rows never shrink, because staffCount takes the maximum with
            // perStaff.Count.
            var hoechste = m.Count == 0 ? 1 : m.Keys.Max();
            var staffCount = Math.Max(perStaff.Count, hoechste < 1 ? hoechste : nummern.BinarySearch(hoechste) + 1);
            while (perStaff.Count < staffCount) perStaff.Add([]);
            for (var staff = 1; staff <= perStaff.Count; staff++)
            {
                var list = perStaff[staff - 1];
                // A staff with nothing in this measure gets a placeholder measure holding one
                // whole rest marked FullMeasure, so its row stays level with the other staves.
                if (!m.TryGetValue(nummern[staff - 1], out var measure))
                    measure = new Measure
                    {
                        Number = positions,
                        Voices = {
                            new Voice { Elements = { new MusicRest(new NoteDuration(DurationValue.Whole, 0)) { FullMeasure = true } } }
                        }
                    };
                list.Add(measure);
            }
        }
        // The first staff's row becomes Measures and every further row becomes an extra staff. The
        // display settings are the last values that any attributes element of the part set.
        var part = new Part
        {
            Name = name,
            Abbreviation = abbreviation,
            StaffSizeFactor = staffDisplay.Size,
            StaffLines = staffDisplay.Lines,
            Kind = staffDisplay.Kind,
            StringTuning = staffDisplay.Tuning,
            Percussion = MitAnzeigestellen(percussion, perStaff),
            Measures = perStaff.Count > 0 ? perStaff[0] : new List<Measure>(),
            ExtraStaves = [.. perStaff.Skip(1).Select(list => (IList<Measure>)list)],
        };
        return part;
    }

    /// <summary>ein Takt einer Instrumentenzeile, je Liniensystem ein Takt, nach Stimmen gegliedert</summary>
    private static Dictionary<int, Measure> ReadMeasure(XElement measureElement, int fallbackNumber,
        ref int divisions, StaffDisplay anzeige, Dictionary<string, TupletTracker> tuplets,
        List<MusicXmlNote> notes)
    {
        // A number attribute that is not a plain integer, such as '12a', falls back to the running
        // position.
        var number = ParseInt(measureElement.Attribute("number")?.Value) ?? fallbackNumber;
        // State gathered over the measure's children: clefs per staff, key and time only when this
        // measure states them, plus direction text, barline and layout data that apply to the
        // whole measure.
        var clefsByStaff = new Dictionary<int, Clef>();
        KeySignature? key = null;
        TimeSignature? time = null;
        // A fresh VoiceBuilder is made for each measure, so voice positions and pending directions
        // start over. The tuplet trackers come from the part and survive the barline.
        var builder = new VoiceBuilder(notes, tuplets);
        string tempoText = string.Empty;
        string expressionText = string.Empty;
        var wiederholung = new WiederholungsBau();
        bool systemBreak = false, pageBreak = false;
        double systemDistance = 0;
        // Children are handled strictly in document order, because backup and forward move the
        // shared write position and directions wait for the note that follows them.
        foreach (var element in measureElement.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "attributes":
                    ReadAttributes(element, ref divisions, clefsByStaff, ref key, ref time, anzeige, builder, notes);
                    break;
                case "direction":
                    // HatZeitstelle tells the direction reader whether a note or rest already
                    // stands in this measure.
                    ReadDirection(element, builder.Pending, builder.HatZeitstelle, ref tempoText, ref expressionText, number, notes, wiederholung);
                    break;
                case "harmony":
                    // A second harmony before the next note replaces the chord symbol, but keeps
                    // the earlier diagram when the new harmony has no frame.
                    builder.Pending.ChordSymbol = ReadChordSymbol(element);
                    builder.Pending.ChordDiagram = ReadChordDiagram(element) ?? builder.Pending.ChordDiagram;
                    break;
                case "figured-bass":
                    builder.Pending.FiguredBass = ReadFiguredBass(element);
                    break;
                case "note":
                    // divisions is read at the moment of each note, so a divisions change in the
                    // middle of a measure applies to the notes after it.
                    builder.AddNote(element, divisions);
                    break;
                case "backup":
                    // backup moves the write position back by its duration in quarters. It names
                    // no voice, so the current voice key stays.
                    builder.Move(-QuartersOf(element, divisions));
                    break;
                case "forward":
                    // forward moves the write position ahead and, if it names a voice or staff,
                    // also switches the current voice key.
                    builder.Move(QuartersOf(element, divisions), VoiceKeyOf(element));
                    break;
                case "barline":
                    ReadBarline(element, wiederholung, number, notes);
                    break;
                case "print":
                    LiesPrint(element, ref systemBreak, ref pageBreak, ref systemDistance);
                    break;
                case "sound":
                    Melde(notes, "MUSICXML_ELEMENT_NICHT_GEFUEHRT",
                        $"Takt {number}: ein 'sound' ausserhalb einer 'direction' wird nicht zugeordnet.");
                    break;
                default:
                    Melde(notes, "MUSICXML_ELEMENT_NICHT_GEFUEHRT",
                        $"Takt {number}: '{element.Name.LocalName}' wird vom Notenmodell nicht gefuehrt.");
                    break;
            }
        }
        // Directions left over after the last note are attached before grouping; the result maps
        // each staff number to its voices in first-seen order.
        var grouped = builder.BuildGroupedByStaff();
        // ein Liniensystem, das im Takt nur einen Schluessel hat, ist trotzdem da
        var ids = new SortedSet<int>(grouped.Keys);
        // A staff that only received a clef still gets a measure, and a measure with neither
        // voices nor clefs still produces staff 1.
        foreach (var staff in clefsByStaff.Keys) ids.Add(staff);
        if (ids.Count == 0) ids.Add(1);
        var result = new Dictionary<int, Measure>();
        // Every staff of this measure shares the same key, time, texts, barline, volta and jump
        // data; only the clef and the voices differ. The jump list is the same object in all of
        // them.
        foreach (var staff in ids)
            result[staff] = new Measure
            {
                Number = number,
                Clef = clefsByStaff.TryGetValue(staff, out var clef) ? clef : null,
                Key = key,
                Time = time,
                Voices = grouped.TryGetValue(staff, out var voices) ? voices : new List<Voice>(),
                TempoText = tempoText,
                ExpressionText = expressionText,
                BarlineLeft = wiederholung.Links,
                BarlineRight = wiederholung.Rechts,
                RepeatTimes = wiederholung.Durchgaenge,
                Volta = wiederholung.BauVolta(),
                RehearsalMark = wiederholung.Probenbuchstabe,
                Jumps = wiederholung.Marken,
                Pickup = string.Equals(measureElement.Attribute("implicit")?.Value, "yes", StringComparison.Ordinal),
                SystemBreakBefore = systemBreak,
                PageBreakBefore = pageBreak,
                SystemDistanceBefore = systemDistance,
            };
        return result;
    }

    /// <summary>
    /// Zeilenumbruch und Seitenumbruch vor dem Takt (<c>print new-system</c>, <c>print new-page</c>) samt dem
    /// Systemabstand aus <c>system-layout</c>, der in Zehnteln angegeben ist.
    /// </summary>
    private static void LiesPrint(XElement element, ref bool systemBreak, ref bool pageBreak, ref double systemDistance)
    {
        // Only the literal 'yes' sets a break; a later print element in the same measure can set a
        // break but never clear one.
        if (string.Equals(element.Attribute("new-system")?.Value, "yes", StringComparison.Ordinal)) systemBreak = true;
        if (string.Equals(element.Attribute("new-page")?.Value, "yes", StringComparison.Ordinal)) pageBreak = true;
        var layout = Child(element, "system-layout");
        if (layout is null) return;
        // system-distance is given in tenths and stored divided by ten, so 120 becomes 12. Zero,
        // negative, non-numeric or infinite values leave the distance unchanged.
        if (ParseDouble(Text(Child(layout, "system-distance"))) is { } px && double.IsFinite(px) && px > 0)
            systemDistance = px / 10.0;
    }

    /// <summary>
    /// Taktstrich, Wiederholungszeichen und Volte eines <c>barline</c>-Elements lesen: <c>location="left"</c> gilt
    /// fuer den linken Strich, sonst fuer den rechten. Ein Wiederholungszeichen geht der Strichart vor; bei einer
    /// Rueckwiederholung zaehlt <c>times</c> die Durchgaenge. Die Volte ist ein <c>ending</c> mit start, stop oder
    /// discontinue, das letzte schliesst sie offen ab.
    /// </summary>
    private static void ReadBarline(XElement element, WiederholungsBau bau, int number, List<MusicXmlNote> notes)
    {
        // Any location other than 'left' counts as the right barline, including a missing location
        // or 'middle'.
        var right = !string.Equals(element.Attribute("location")?.Value, "left", StringComparison.Ordinal);
        var style = Text(Child(element, "bar-style"));
        BarlineStyle? parsed = null;
        // A missing or empty bar-style leaves the style open without a warning; an unknown one is
        // reported and left out.
        if (style is { Length: > 0 })
        {
            if (MusicXmlFormat.TryParseBarStyle(style, out var s)) parsed = s;
            else Melde(notes, "MUSICXML_WERT_NICHT_GEFUEHRT",
                $"Takt {number}: die Taktstrich-Art '{style}' ist unbekannt; es bleibt beim gewoehnlichen Strich.");
        }
        if (Child(element, "repeat") is { } repeat)
        {
            // A repeat direction overrides bar-style, so light-heavy with a backward repeat
            // becomes RepeatEnd. Any other direction value keeps the bar-style result.
            parsed = repeat.Attribute("direction")?.Value switch
            {
                "forward" => BarlineStyle.RepeatStart,
                "backward" => BarlineStyle.RepeatEnd,
                _ => parsed,
            };
            // A times value below 2, missing or non-numeric leaves Durchgaenge untouched; a later
            // barline in the same measure can overwrite it.
            if (string.Equals(repeat.Attribute("direction")?.Value, "backward", StringComparison.Ordinal)
                && ParseInt(repeat.Attribute("times")?.Value) is { } times && times >= 2)
                bau.Durchgaenge = times;
        }
        if (Child(element, "ending") is { } ending)
        {
            var type = ending.Attribute("type")?.Value;
            var number_ = ending.Attribute("number")?.Value ?? string.Empty;
            // Numbers such as '1, 2' are kept as the raw string. An empty number keeps whatever an
            // earlier ending in this measure set.
            if (number_.Length > 0) bau.VoltaNummern = number_;
            switch (type)
            {
                // A start and a stop in the same measure both stay set, and BauVolta turns that
                // into StartStop.
                case "start": bau.VoltaBeginnt = true; break;
                case "stop": bau.VoltaEndet = true; break;
                case "discontinue":
                    bau.VoltaEndet = true;
                    bau.VoltaOffen = true;
                    break;
                default:
                    Melde(notes, "MUSICXML_WERT_NICHT_GEFUEHRT",
                        $"Takt {number}: 'ending type=\"{type}\"' ist unbekannt; die Volte bleibt weg.");
                    break;
            }
        }
        // Every child is checked again here only to report the ones the model does not carry; the
        // three known names were handled above.
        foreach (var extra in element.Elements())
        {
            var kennt = extra.Name.LocalName is "bar-style" or "repeat" or "ending";
            if (!kennt) Melde(notes, "MUSICXML_ELEMENT_NICHT_GEFUEHRT",
                $"Takt {number}: '{extra.Name.LocalName}' am Taktstrich wird vom Notenmodell nicht gefuehrt.");
        }
        // Without a style or repeat, the builder keeps its previous barline for that side.
        if (parsed is { } barline)
        {
            if (right) bau.Rechts = barline;
            else bau.Links = barline;
        }
    }

    /// <summary>
    /// Applies one attributes element. A value that fails its check is ignored and the previous
    /// state stays, so each attributes element only changes what it states.
    /// </summary>
    private static void ReadAttributes(XElement element, ref int divisions,
        Dictionary<int, Clef> clefsByStaff, ref KeySignature? key, ref TimeSignature? time,
        StaffDisplay anzeige, VoiceBuilder builder, List<MusicXmlNote> notes)
    {
        // staff-lines outside 1 to 5 is ignored. staff-size is a percentage: 75 becomes a factor
        // of 0.75.
        if (ParseInt(Text(Child(Child(element, "staff-details"), "staff-lines"))) is { } lines && lines is >= 1 and <= 5)
            anzeige.Lines = lines;
        if (ParseDouble(Text(Child(Child(element, "staff-details"), "staff-size"))) is { } size
            && double.IsFinite(size) && size > 0)
            anzeige.Size = size / 100.0;
        var tuning = ReadStaffTuning(element);
        // A tuning with at least two strings turns the staff into tablature; a single staff-tuning
        // is not enough.
        if (tuning.Count >= 2)
        {
            anzeige.Tuning = tuning;
            anzeige.Kind = StaffKind.Tablature;
        }
        var multipleRest = ParseInt(Text(Child(Child(element, "measure-style"), "multiple-rest")));
        // A multiple-rest count above 1 is kept in the builder, which puts it on the full-measure
        // rests it reads afterwards in this measure.
        if (multipleRest is > 1) builder.MultipleRest = multipleRest.Value;
        // divisions of zero or below is ignored, so the previous value stays.
        if (ParseInt(Text(Child(element, "divisions"))) is { } div and > 0) divisions = div;
        // fifths is clamped to the range -7 to 7, so 9 becomes 7. A key without fifths leaves the
        // key unchanged.
        if (ParseInt(Text(Child(Child(element, "key"), "fifths"))) is { } fifths)
            key = new KeySignature(Math.Clamp(fifths, -7, 7));
        if (Child(element, "time") is { } timeElement)
        {
            int? beats = ParseInt(Text(Child(timeElement, "beats")));
            int? type = ParseInt(Text(Child(timeElement, "beat-type")));
            // Composite values such as '3+2' do not parse as integers, so such a time signature is
            // skipped.
            if (beats is > 0 && type is > 0)
                time = new TimeSignature(beats.Value, type.Value);
        }
        foreach (var clefElement in Children(element, "clef"))
        {
            // The clef number defaults to staff 1. A TAB sign that TryParseClef rejects switches
            // the staff to tablature instead of being reported.
            var staff = ParseInt(clefElement.Attribute("number")?.Value) ?? 1;
            var sign = Text(Child(clefElement, "sign"));
            var line = ParseInt(Text(Child(clefElement, "line")));
            if (MusicXmlFormat.TryParseClef(sign, line, out var clef))
                clefsByStaff[staff] = new Clef(clef);
            else if (string.Equals(sign, "TAB", StringComparison.OrdinalIgnoreCase))
                anzeige.Kind = StaffKind.Tablature;
            else Melde(notes, "MUSICXML_WERT_NICHT_GEFUEHRT",
                "Der Schluessel '" + sign + "' ist keine der vier gefuehrten Arten und wird uebergangen.");
        }
    }

    /// <summary>
    /// die Saitenstimmung aus <c>staff-details</c>; eine Saite ohne <c>line</c> bekommt die naechste Zahl.
    /// Die Reihenfolge wird umgedreht: MusicXML zaehlt die Linien von unten, hier steht die hoechste Saite zuerst.
    /// </summary>
    private static IReadOnlyList<Pitch> ReadStaffTuning(XElement attributes)
    {
        // Strings are keyed by line number in a sorted map, so input order does not matter; a
        // later entry with the same number replaces the earlier one.
        var details = Child(attributes, "staff-details");
        if (details is null) return [];
        var pitches = new SortedDictionary<int, Pitch>();
        // Entries without a line take 1, 2, 3 in order. These share one number space with explicit
        // lines, so such an entry replaces an explicit one with the same number.
        var ohneZahl = 0;
        foreach (var entry in Children(details, "staff-tuning"))
        {
            var step = Text(Child(entry, "tuning-step"));
            var octave = ParseInt(Text(Child(entry, "tuning-octave")));
            if (step is null || octave is null || !MusicXmlFormat.TryParseStep(step, out var letter)) continue;
            // tuning-alter is rounded and clamped to the range -4 to 4. An entry without a valid
            // step or octave was skipped above.
            var alter = (int)Math.Round(ParseDouble(Text(Child(entry, "tuning-alter"))) ?? 0);
            var saite = ParseInt(entry.Attribute("line")?.Value) ?? ++ohneZahl;
            pitches[saite] = new Pitch(letter, octave.Value, Math.Clamp(alter, -4, 4));
        }
        var tuning = new List<Pitch>();
        tuning.AddRange(pitches.Values.Reverse());
        return tuning;
    }

    /// <summary>
    /// die Angaben einer <c>direction</c>: Sprungmarken und Tempo aus <c>sound</c>, dazu Dynamik, Gabeln,
    /// Oktavierung, Pedal, Text, Probenbuchstaben, Segno und Coda; alles Uebrige wird gemeldet.
    /// </summary>
    private static void ReadDirection(XElement element, PendingDirections pending, bool mittenImTakt,
        ref string tempoText, ref string expressionText, int number, List<MusicXmlNote> notes,
        WiederholungsBau wiederholung)
    {
        // sound is read first: its jump attributes go to the repeat builder, and a positive tempo
        // waits for the next note.
        if (Child(element, "sound") is { } sound)
        {
            var sprung = LiesSprungAttribute(sound, wiederholung);
            if (LiesTempo(sound) is { } bpm)
                pending.TempoBpm = bpm;
            if (sound.Attribute("dynamics") is not null)
                Melde(notes, "MUSICXML_ZAHLWERT_VERWORFEN",
                    $"Takt {number}: 'sound' traegt eine Lautstaerke als Zahl; das Notenmodell fuehrt sie nicht.");
        }
        // Every child of every direction-type is visited in order; a later value of the same kind
        // overwrites the earlier pending one.
        foreach (var directionType in Children(element, "direction-type"))
            foreach (var angabe in directionType.Elements())
            {
                switch (angabe.Name.LocalName)
                {
                    case "dynamics":
                        // Only names that TryParseDynamic accepts are taken; the last accepted one
                        // in the group wins.
                        foreach (var level in angabe.Elements())
                            if (MusicXmlFormat.TryParseDynamic(level.Name.LocalName, out var dynamic))
                                pending.Dynamic = dynamic;
                        break;
                    case "wedge":
                        // An unknown type value keeps the pending state as it was instead of
                        // clearing it.
                        pending.Wedge = angabe.Attribute("type")?.Value switch
                        {
                            "crescendo" => WedgeMode.CrescendoStart,
                            "diminuendo" => WedgeMode.DiminuendoStart,
                            "stop" => WedgeMode.Stop,
                            _ => pending.Wedge,
                        };
                        break;
                    case "octave-shift":
                        // octave-shift type 'down' maps to Start8va and 'up' to Start8vb;
                        // 'continue' and other values change nothing.
                        pending.Ottava = angabe.Attribute("type")?.Value switch
                        {
                            "down" => OttavaMode.Start8va,
                            "up" => OttavaMode.Start8vb,
                            "stop" => OttavaMode.Stop,
                            _ => pending.Ottava,
                        };
                        break;
                    case "pedal":
                        // 'sostenuto' counts as a plain pedal down; 'change' and other values
                        // leave the pedal state as it was.
                        pending.Pedal = angabe.Attribute("type")?.Value switch
                        {
                            "start" or "sostenuto" => PedalMode.Down,
                            "stop" => PedalMode.Up,
                            _ => pending.Pedal,
                        };
                        break;
                    case "words":
                        // Words that MusicJumps recognises as a jump instruction become a jump
                        // mark. Only other words reach ReadWords, together with the pending state
                        // and the measure's text fields.
                        if (MusicJumps.TryParseText(angabe.Value.Trim(), out var jump))
                            wiederholung.Merke(jump);
                        else
                            ReadWords(angabe, element, pending, mittenImTakt, ref tempoText, ref expressionText, number, notes);
                        break;
                    case "rehearsal":
                        // A second rehearsal element in the same measure replaces the first.
                        wiederholung.Probenbuchstabe = angabe.Value.Trim();
                        break;
                    case "segno":
                        wiederholung.Merke(JumpMark.Segno);
                        break;
                    case "coda":
                        wiederholung.Merke(JumpMark.Coda);
                        break;
                    case "metronome":
                        // The metronome value is not kept; only a report entry records it.
                        Melde(notes, "MUSICXML_ZAHLWERT_VERWORFEN",
                            $"Takt {number}: 'metronome' traegt das Tempo als Zahl; das Notenmodell fuehrt nur den Klartext.");
                        break;
                    default:
                        Melde(notes, "MUSICXML_ELEMENT_NICHT_GEFUEHRT",
                            $"Takt {number}: '{angabe.Name.LocalName}' wird vom Notenmodell nicht gefuehrt.");
                        break;
                }
            }
    }

    /// <summary>das Tempo aus dem <c>tempo</c>-Attribut eines <c>sound</c>, nur ein endlicher Wert ueber null</summary>
    private static double? LiesTempo(XElement sound)
    {
        // Example: '120' gives 120, while '0', '-60', 'NaN' or 'fast' give null.
        var text = sound.Attribute("tempo")?.Value;
        if (text is null || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bpm)
            || !double.IsFinite(bpm) || bpm <= 0)
            return null;
        return bpm;
    }

    /// <summary>vorgemerkte Angaben, die an die naechste Note oder Pause gehen</summary>
    private sealed class PendingDirections
    {
        public DynamicLevel Dynamic { get; set; }
        public WedgeMode Wedge { get; set; }
        public OttavaMode Ottava { get; set; }
        public PedalMode Pedal { get; set; }
        public string ChordSymbol { get; set; } = string.Empty;
        public ChordDiagram? ChordDiagram { get; set; }
        public IReadOnlyList<string> FiguredBass { get; set; } = [];
        /// <summary>
        /// The list object itself is kept and only emptied by Clear, so callers add to it in place.
        /// </summary>
        public List<MusicDirection> Directions { get; } = new();
        /// <summary>
        /// 0 means no tempo; only positive values count in Any and in ApplyPending.
        /// </summary>
        public double TempoBpm { get; set; }
        public TempoRamp TempoRamp { get; set; }

        /// <summary>
        /// True when anything is waiting. ApplyPending returns the element unchanged when this is
        /// false, and ApplyTrailingDirections uses it to decide whether to touch the last element.
        /// </summary>
        public bool Any => Dynamic != DynamicLevel.None || Wedge != WedgeMode.None
                            || Ottava != OttavaMode.None || Pedal != PedalMode.None
                            || ChordSymbol.Length > 0 || ChordDiagram is not null
                            || FiguredBass.Count > 0
                            || Directions.Count > 0 || TempoBpm > 0 || TempoRamp != TempoRamp.None;

        /// <summary>alle Angaben zuruecksetzen, nachdem sie vergeben sind</summary>
        public void Clear()
        {
            Dynamic = DynamicLevel.None;
            Wedge = WedgeMode.None;
            Ottava = OttavaMode.None;
            Pedal = PedalMode.None;
            ChordSymbol = string.Empty;
            ChordDiagram = null;
            FiguredBass = [];
            Directions.Clear();
            TempoBpm = 0;
            TempoRamp = TempoRamp.None;
        }
    }

    /// <summary>
    /// den Tempoverlauf einer Textangabe ablesen: "accel" und "rit" stehen auch ausgeschrieben in der Datei, der
    /// uebrige Text, "dolce", "poco rit" und was sonst hinzugehoert, bleibt uebergangen.
    /// </summary>
    internal static TempoRamp ErkenneTempoUebergang(string? text)
    {
        // Examples: 'Accel.' and 'stringendo' give Accelerando, and 'Rall.', 'rit.' and
        // 'allargando' give Ritardando. 'poco rit.' and 'a tempo' give None, because only the
        // start of the text is checked.
        if (string.IsNullOrWhiteSpace(text)) return TempoRamp.None;
        // Lower-casing with the invariant culture keeps the match independent of the current
        // culture.
        var klein = text.Trim().ToLowerInvariant();
        if (klein.StartsWith("accel", StringComparison.Ordinal) || klein.StartsWith("stringendo", StringComparison.Ordinal))
            return TempoRamp.Accelerando;
        if (klein.StartsWith("rit", StringComparison.Ordinal) || klein.StartsWith("rall", StringComparison.Ordinal)
            || klein.StartsWith("allarg", StringComparison.Ordinal))
            return TempoRamp.Ritardando;
        return TempoRamp.None;
    }

    /// <summary>
    /// jeder Sprungpunkt und jede Folge, die im <c>sound</c>-Element als Attribut kommt, wird festgehalten. Gegeben
    /// ist er als Text gerade nicht, es zaehlt das Attribut. Rueckgabe: irgendetwas davon stand im Element.
    /// </summary>
    private static bool LiesSprungAttribute(XElement sound, WiederholungsBau wiederholung)
    {
        // segno, coda, tocoda and dalsegno count whenever the attribute is present, whatever its
        // value; fine and dacapo count only when the value is 'yes'.
        var fond = false;
        if (sound.Attribute("segno") is not null) { wiederholung.Merke(JumpMark.Segno); fond = true; }
        if (sound.Attribute("coda") is not null) { wiederholung.Merke(JumpMark.Coda); fond = true; }
        if (sound.Attribute("tocoda") is not null) { wiederholung.Merke(JumpMark.ToCoda); fond = true; }
        if (string.Equals(sound.Attribute("fine")?.Value, "yes", StringComparison.Ordinal))
        { wiederholung.Merke(JumpMark.Fine); fond = true; }
        if (string.Equals(sound.Attribute("dacapo")?.Value, "yes", StringComparison.Ordinal))
        { wiederholung.Merke(JumpMark.DaCapo); fond = true; }
        if (sound.Attribute("dalsegno") is not null) { wiederholung.Merke(JumpMark.DalSegno); fond = true; }
        // Merke drops duplicates and keeps one mark per family, so a mark given both here and as
        // text is not added twice.
        return fond;
    }

    private static string ReadChordSymbol(XElement element)
    {
        // Builds the symbol as root letter, accidentals and kind text. Without a root-step the
        // symbol is empty, even when a kind is given.
        var root = Child(element, "root");
        var letter = Text(Child(root, "root-step"));
        if (letter is null or "") return string.Empty;
        var alter = (int)Math.Round(ParseDouble(Text(Child(root, "root-alter"))) ?? 0);
        // root-alter is rounded and written as repeated signs: 1 gives '#', -2 gives 'bb', 0.4
        // gives nothing.
        var accidental = alter > 0 ? new string('#', alter) : alter < 0 ? new string('b', -alter) : string.Empty;
        var kind = Child(element, "kind");
        // The text attribute of kind wins even when it is empty, so kind text="" shows only the
        // root; without the attribute, ChordKindText turns the kind value into text.
        var ton = kind?.Attribute("text")?.Value ?? MusicXmlFormat.ChordKindText(Text(kind));
        return letter + accidental + ton;
    }

    /// <summary>die gesetzten Ziffern je Fortschreitung aus dem figured-bass-Element</summary>
    private static IReadOnlyList<string> ReadFiguredBass(XElement element)
    {
        var figures = new List<string>();
        foreach (var figure in Children(element, "figure"))
        {
            // Example: prefix 'flat' with figure-number 6 gives 'b6'. A suffix such as 'slash' has
            // no case in FigureSign and passes through as written.
            var number = FigureSign(Text(Child(figure, "prefix")))
                         + (Text(Child(figure, "figure-number")) ?? string.Empty)
                         + FigureSign(Text(Child(figure, "suffix")));
            // A figure with neither a number nor signs is dropped.
            if (number.Length > 0) figures.Add(number);
        }
        return figures;
    }

    /// <summary>das Vorzeichen einer Ziffer als ASCII-Zeichen, fremde Namen kommen unveraendert durch</summary>
    private static string FigureSign(string? name) => name switch
    {
        null or "" => string.Empty,
        "sharp" => "#",
        "flat" => "b",
        "natural" => "n",
        "double-sharp" or "sharp-sharp" => "##",
        "double-flat" or "flat-flat" => "bb",
        _ => name,
    };

    /// <summary>
    /// Converts a duration in divisions into quarter notes: with 4 divisions, a duration of 6 gives
    /// 1.5. A missing or non-numeric duration gives 0.
    /// </summary>
    private static double QuartersOf(XElement element, int divisions)
    {
        int duration = ParseInt(Text(Child(element, "duration"))) ?? 0;
        return divisions > 0 ? (double)duration / divisions : 0;
    }

    /// <summary>der Stimmenschlüssel einer note, backup oder forward: Liniensystem und Stimme, unbekannte Teile "1"</summary>
    private static string? VoiceKeyOf(XElement element)
    {
        // Example: staff 2 without voice gives '2/1', and voice 3 without staff gives '1/3'. With
        // neither, null is returned and the caller keeps its current key.
        var voice = Text(Child(element, "voice"));
        var staff = Text(Child(element, "staff"));
        return voice is null && staff is null ? null : (staff ?? "1") + "/" + (voice ?? "1");
    }

    /// <summary>
    /// Values already on the element win. Pending values only fill what the element leaves at None,
    /// empty or zero, and directions are joined with the existing ones first.
    /// </summary>
    private static MusicElement ApplyPending(MusicElement element, PendingDirections pending)
    {
        if (!pending.Any) return element;
        var dynamic = element.Dynamic == DynamicLevel.None ? pending.Dynamic : element.Dynamic;
        var wedge = element.Wedge == WedgeMode.None ? pending.Wedge : element.Wedge;
        var ottava = element.Ottava == OttavaMode.None ? pending.Ottava : element.Ottava;
        var pedal = element.Pedal == PedalMode.None ? pending.Pedal : element.Pedal;
        var directions = Vereinige(element.Directions, pending.Directions);
        var tempo = element.TempoBpm > 0 ? element.TempoBpm : pending.TempoBpm;
        var ramp = element.TempoRamp != TempoRamp.None ? element.TempoRamp : pending.TempoRamp;
        // A rest is rebuilt with its own fields plus the merged values. A rest takes no chord
        // symbol, diagram or figured bass.
        if (element is MusicRest rest)
            return new MusicRest(rest.Duration)
            {
                FullMeasure = rest.FullMeasure, MultiMeasureCount = rest.MultiMeasureCount,
                Dynamic = dynamic, Wedge = wedge, Ottava = ottava, Pedal = pedal,
                BreathAfter = rest.BreathAfter, Directions = directions, Hidden = rest.Hidden,
                TempoBpm = tempo, TempoRamp = ramp, Tuplets = rest.Tuplets,
            };
        // An element that is neither rest nor note comes back unchanged.
        if (element is not Note note) return element;
        // The note's own chord symbol wins whenever it has one; otherwise the pending symbol is
        // used.
        var chord = note.ChordSymbol.Length > 0 && pending.ChordSymbol.Length > 0
            ? note.ChordSymbol
            : note.ChordSymbol.Length > 0 ? note.ChordSymbol
            : pending.ChordSymbol.Length > 0 ? pending.ChordSymbol
            : string.Empty;
        var figure = note.FiguredBass.Count > 0 ? note.FiguredBass
            : pending.FiguredBass.Count > 0 ? pending.FiguredBass : [];
        return CopyNote(note, note.Pitches, note.ChordAccidentals, dynamic, wedge, ottava, pedal, chord, figure,
            directions, tempo, ramp, note.ChordDiagram ?? pending.ChordDiagram);
    }

    /// <summary>zwei Anweisungsreihen als eine, ohne die ursprünglich vorhandene zu verlieren</summary>
    private static IReadOnlyList<MusicDirection> Vereinige(
        IReadOnlyList<MusicDirection> vorhandene, List<MusicDirection> neue)
    {
        // With nothing new, the existing list is returned as it is; otherwise a new list holds the
        // old entries followed by the new ones.
        if (neue.Count == 0) return vorhandene;
        var alle = new List<MusicDirection>(vorhandene);
        alle.AddRange(neue);
        return alle;
    }

    /// <summary>eine note mit geaenderten Lesarten, ohne den Rest anzufassen</summary>
    private static Note CopyNote(Note note, IReadOnlyList<Pitch> pitches, IReadOnlyList<Accidental> chordAccidentals,
        DynamicLevel dynamic, WedgeMode wedge, OttavaMode ottava, PedalMode pedal,
        string chordSymbol, IReadOnlyList<string> figuredBass, IReadOnlyList<MusicDirection> directions,
        double tempoBpm, TempoRamp tempoRamp, ChordDiagram? chordDiagram = null,
        IReadOnlyList<TabPosition>? tabPositions = null) =>
        new()
        {
            Pitches = pitches,
            Duration = note.Duration,
            Accidental = note.Accidental,
            ChordAccidentals = chordAccidentals,
            Tie = note.Tie,
            Beam = note.Beam,
            Grace = note.Grace,
            Tuplets = note.Tuplets,
            StemUp = note.StemUp,
            Articulations = note.Articulations,
            Ornaments = note.Ornaments,
            Slur = note.Slur,
            Lyrics = note.Lyrics,
            ChordSymbol = chordSymbol,
            Fingering = note.Fingering,
            FiguredBass = figuredBass,
            Dynamic = dynamic,
            Wedge = wedge,
            Ottava = ottava,
            Pedal = pedal,
            BreathAfter = note.BreathAfter,
            Directions = directions,
            Hidden = note.Hidden,
            TempoBpm = tempoBpm,
            TempoRamp = tempoRamp,
            Notehead = note.Notehead,
            Cue = note.Cue,
            Unpitched = note.Unpitched,
            PercussionId = note.PercussionId,
            Techniques = note.Techniques,
            Arpeggio = note.Arpeggio,
            Slide = note.Slide,
            Tremolo = note.Tremolo,
            TremoloStrokes = note.TremoloStrokes,
            TabPositions = tabPositions ?? note.TabPositions,
            ChordDiagram = chordDiagram ?? note.ChordDiagram,
        };

    /// <summary>
    /// Prefers the written type with its dots. Only when type is missing or unknown is the value
    /// derived from quarters, and if that fails too the element becomes a quarter note with a
    /// warning.
    /// </summary>
    private static NoteDuration ReadDuration(XElement element, double quarters, List<MusicXmlNote> notes)
    {
        // der Notenwert kommt aus "type"; fehlt er oder ist er unbekannt, aus der Teilung in "duration"
        var type = Text(Child(element, "type"));
        if (type is not null && MusicXmlFormat.TryParseDurationValue(type, out var value))
        {
            // Each dot element counts once, so two dot elements give a double-dotted value.
            int dots = Children(element, "dot").Count();
            return new NoteDuration(value, dots);
        }
        if (type is not null)
            Melde(notes, "MUSICXML_DAUER_AUS_TEILUNG",
                "Der Notenwert '" + type + "' wird nicht gefuehrt; die Dauer kommt aus 'duration'.");
        // Example: a note with divisions 2 and duration 3 but no usable type arrives here as 1.5
        // quarters.
        if (MusicXmlFormat.TryDurationFromQuarters(quarters, out var duration))
            return duration;
        Melde(notes, "MUSICXML_DAUER_AUS_TEILUNG",
            "Die Dauer " + quarters.ToString("0.###", CultureInfo.InvariantCulture)
            + " Viertel trifft keinen gefuehrten Notenwert; gesetzt wird eine Viertelnote.");
        return new NoteDuration(DurationValue.Quarter);
    }

    /// <summary>
    /// Builds a note with a single pitch; MergeChordTone adds chord tones later. Pending directions
    /// are applied by the caller, not here.
    /// </summary>
    private static Note ReadNote(XElement element, NoteDuration duration, bool isGrace,
        IReadOnlyList<TupletSpan> tuplets, List<MusicXmlNote> meldungen)
    {
        // A note whose pitch cannot be read is placed at C4 rather than dropped, so its voice
        // keeps its timing.
        var pitch = ReadPitch(element) ?? new Pitch(Step.C, 4);
        var hidden = IstVersteckt(element);
        // A grace with slash='yes' becomes an acciaccatura; any other grace becomes an
        // appoggiatura.
        var grace = isGrace
            ? (string.Equals(Child(element, "grace")?.Attribute("slash")?.Value, "yes", StringComparison.Ordinal)
                ? GraceKind.Acciaccatura : GraceKind.Appoggiatura)
            : GraceKind.None;
        var notations = Child(element, "notations");
        // Reports notehead values that ReadNotehead would turn into Normal, so the two lists of
        // known names have to be kept in step.
        MeldeUnbekannteKopfform(element, meldungen);
        var note = new Note
        {
            Pitches = new[] { pitch },
            Duration = duration,
            Accidental = MusicXmlFormat.ParseAccidental(Text(Child(element, "accidental"))),
            Tie = ReadTie(element),
            Beam = ReadBeam(element),
            Grace = grace,
            Tuplets = tuplets,
            StemUp = Text(Child(element, "stem")) switch
            {
                "up" => true,
                "down" => false,
                _ => null,
            },
            Articulations = ReadArticulations(notations),
            Ornaments = ReadOrnaments(notations),
            Slur = ReadSlur(notations),
            Fingering = Text(Child(Child(notations, "technical"), "fingering")) ?? string.Empty,
            Lyrics = ReadLyrics(element),
            BreathAfter = HasBreathMark(element),
            Hidden = hidden,
            Notehead = ReadNotehead(element),
            Cue = Child(element, "cue") is not null,
            Unpitched = Child(element, "unpitched") is not null,
            PercussionId = Child(element, "instrument")?.Attribute("id")?.Value ?? string.Empty,
            Techniques = ReadTechniques(notations),
            Arpeggio = ReadArpeggio(notations),
            Slide = ReadSlide(notations),
            Tremolo = ReadTremolo(notations, out var tremoloStrokes),
            TremoloStrokes = tremoloStrokes,
            TabPositions = ReadTabPosition(notations) is { } tabStelle ? [tabStelle] : [],
        };
        return note;
    }

    /// <summary>die Bundstelle der Tabulatur: <c>technical</c> mit <c>string</c> und <c>fret</c></summary>
    private static TabPosition? ReadTabPosition(XElement? notations)
    {
        // Only a technical element directly under notations counts. A string below 1, a negative
        // fret, or a missing value gives no position.
        var technical = Child(notations, "technical");
        if (technical is null) return null;
        var saite = ParseInt(Text(Child(technical, "string")));
        var bund = ParseInt(Text(Child(technical, "fret")));
        return saite is > 0 && bund is >= 0 ? new TabPosition(saite.Value, bund.Value) : null;
    }

    /// <summary>
    /// das Griffbrett-Diagramm des Akkordsymbols; die Saiten stehen von der tiefsten an, MusicXML zaehlt sie von
    /// der hoechsten
    /// </summary>
    private static ChordDiagram? ReadChordDiagram(XElement harmony)
    {
        // frame-strings defaults to 6 and must lie between 2 and 24; otherwise no diagram is made.
        if (Child(harmony, "frame") is not { } frame) return null;
        var stufen = ParseInt(Text(Child(frame, "frame-strings"))) ?? 6;
        if (stufen is < 2 or > 24) return null;
        var saiten = new int[stufen];
        var griffe = new int[stufen];
        // -1 marks a string without a frame-note; 0 would mean an open string.
        Array.Fill(saiten, -1);
        int barreBund = 0, barreVon = 0, barreBis = 0;
        foreach (var note in Children(frame, "frame-note"))
        {
            if (ParseInt(Text(Child(note, "string"))) is not { } saite
                || ParseInt(Text(Child(note, "fret"))) is not { } bund
                || saite is < 1 || saite > stufen || bund is < 0) continue;
            // Example with six strings: string 6 lands at index 0 and string 1 at index 5.
            var stelle = stufen - saite;
            saiten[stelle] = bund;
            griffe[stelle] = ParseInt(Text(Child(note, "fingering"))) ?? 0;
            // Barre ends are stored 1-based in the reversed order. The fret of the last barre note
            // read is used for the whole barre.
            if (Child(note, "barre") is not { } barre) continue;
            barreBund = bund;
            if (string.Equals(barre.Attribute("type")?.Value, "stop", StringComparison.Ordinal))
                barreBis = stelle + 1;
            else
                barreVon = stelle + 1;
        }
        // A first-fret that is missing or below 1 becomes 1. The fingering array is passed only
        // when some string has a finger above 0.
        return new ChordDiagram(saiten, Math.Max(1, ParseInt(Text(Child(frame, "first-fret"))) ?? 1),
            Array.Exists(griffe, f => f > 0) ? griffe : null, barreBund, barreVon, barreBis);
    }

    /// <summary>die Spieltechniken aus <c>technical</c>: Flageolett, Strichrichtung, Schnalzpizzicato, offen und gestopft</summary>
    private static IReadOnlyList<PlayingTechnique> ReadTechniques(XElement? notations)
    {
        // fingering, string and fret are read by ReadNote and ReadTabPosition; names without a
        // case below are skipped.
        var technical = Child(notations, "technical");
        if (technical is null) return [];
        var techniques = new List<PlayingTechnique>();
        foreach (var ausdruck in technical.Elements())
        {
            // Techniques keep their document order, and a repeated one is added again.
            var technique = ausdruck.Name.LocalName switch
            {
                "harmonic" => (PlayingTechnique?)PlayingTechnique.Harmonic,
                "up-bow" => PlayingTechnique.UpBow,
                "down-bow" => PlayingTechnique.DownBow,
                "snap-pizzicato" => PlayingTechnique.SnapPizzicato,
                "open-string" or "open" => PlayingTechnique.MuteOff,
                "stopped" => PlayingTechnique.MuteOn,
                _ => null,
            };
            if (technique is { } t) techniques.Add(t);
        }
        return techniques;
    }

    /// <summary>das Arpeggio am Akkord: <c>non-arpeggiate</c> schaltet es aus, sonst nach oben oder unten</summary>
    private static ArpeggioMode ReadArpeggio(XElement? notations)
    {
        // non-arpeggiate wins over arpeggiate; an arpeggiate without direction='down' counts as
        // upward.
        if (Child(notations, "non-arpeggiate") is not null) return ArpeggioMode.NonArpeggio;
        if (Child(notations, "arpeggiate") is not { } ar) return ArpeggioMode.None;
        return string.Equals(ar.Attribute("direction")?.Value, "down", StringComparison.Ordinal)
            ? ArpeggioMode.Down : ArpeggioMode.Up;
    }

    /// <summary>der Uebergang zur Nachbarnote: <c>glissando</c> als Glissando, <c>slide</c> als Portamento</summary>
    private static SlideMode ReadSlide(XElement? notations)
    {
        // Only the first glissando or slide is read, and glissando takes precedence. Any type
        // other than 'stop' counts as a start.
        if (Child(notations, "glissando") is { } g)
            return string.Equals(g.Attribute("type")?.Value, "stop", StringComparison.Ordinal)
                ? SlideMode.GlissandoStop : SlideMode.GlissandoStart;
        if (Child(notations, "slide") is { } s)
            return string.Equals(s.Attribute("type")?.Value, "stop", StringComparison.Ordinal)
                ? SlideMode.PortamentoStop : SlideMode.PortamentoStart;
        return SlideMode.None;
    }

    /// <summary>das Tremolo: <c>tremolo</c> unter den Verzierungen, der Wert zaehlt die Striche</summary>
    private static TremoloMode ReadTremolo(XElement? notations, out int strokes)
    {
        strokes = 0;
        // Only a tremolo inside ornaments counts.
        if (Child(Child(notations, "ornaments"), "tremolo") is not { } tremolo) return TremoloMode.None;
        // The element text is the stroke count, clamped to 1 to 5; empty or non-numeric text gives
        // 3. Type 'single', a missing type or an unknown type yields Single.
        strokes = Math.Clamp(ParseInt(tremolo.Value?.Trim()) ?? 3, 1, 5);
        return tremolo.Attribute("type")?.Value switch
        {
            "start" => TremoloMode.Start,
            "stop" => TremoloMode.Stop,
            _ => TremoloMode.Single,
        };
    }

    /// <summary>
    /// Reports visible notehead values outside the shapes that ReadNotehead maps; hidden heads and
    /// empty values are not reported.
    /// </summary>
    private static void MeldeUnbekannteKopfform(XElement element, List<MusicXmlNote> meldungen)
    {
        if (Child(element, "notehead") is not { } kopf
            || string.Equals(kopf.Attribute("print-object")?.Value, "no", StringComparison.Ordinal))
            return;
        var wert = (kopf.Value ?? string.Empty).Trim();
        if (wert.Length > 0 && wert is not ("x" or "diamond" or "slash" or "cluster" or "none" or "normal"))
            Melde(meldungen, "MUSICXML_WERT_NICHT_GEFUEHRT",
                "Die Notenkopfform '" + wert + "' wird vom Notenmodell nicht gefuehrt; gesetzt wird der gewoehnliche Kopf.");
    }

    private static NoteheadShape ReadNotehead(XElement element)
    {
        // print-object='no' takes precedence over the head's text and gives Invisible, as does the
        // value 'none'.
        if (Child(element, "notehead") is not { } kopf) return NoteheadShape.Normal;
        if (string.Equals(kopf.Attribute("print-object")?.Value, "no", StringComparison.Ordinal))
            return NoteheadShape.Invisible;
        return (kopf.Value ?? string.Empty).Trim() switch
        {
            "x" => NoteheadShape.Cross,
            "diamond" => NoteheadShape.Diamond,
            "slash" => NoteheadShape.Slash,
            "cluster" => NoteheadShape.Cluster,
            "none" => NoteheadShape.Invisible,
            _ => NoteheadShape.Normal,
        };
    }

    /// <summary>
    /// Returns the known articulation names in document order, then a fermata found directly under
    /// notations. breath-mark is also read separately by HasBreathMark.
    /// </summary>
    private static IReadOnlyList<Articulation> ReadArticulations(XElement? notations)
    {
        if (notations is null) return Array.Empty<Articulation>();
        var list = new List<Articulation>();
        foreach (var node in Child(notations, "articulations")?.Elements() ?? Enumerable.Empty<XElement>())
            if (MusicXmlFormat.TryParseArticulation(node.Name.LocalName, out var kind))
                list.Add(kind);
        if (Child(notations, "fermata") is not null) list.Add(Articulation.Fermata);
        return list;
    }

    /// <summary>
    /// No null check is needed here: Child returns null for a null parent, and the loop then runs
    /// over an empty sequence.
    /// </summary>
    private static IReadOnlyList<Ornament> ReadOrnaments(XElement? notations)
    {
        var list = new List<Ornament>();
        foreach (var node in Child(notations, "ornaments")?.Elements() ?? Enumerable.Empty<XElement>())
            if (MusicXmlFormat.TryParseOrnament(node.Name.LocalName, out var kind))
                list.Add(kind);
        return list;
    }

    /// <summary>Bogenanfang, Bogenende oder beides aus den slur-Elementen</summary>
    private static SlurMode ReadSlur(XElement? notations)
    {
        // Several slur elements on one note are combined: the stop of one slur and the start of
        // the next give StopAndStart. Slur numbers are not told apart.
        bool start = false, stop = false;
        foreach (var slur in Children(notations, "slur"))
        {
            var type = slur.Attribute("type")?.Value;
            start |= string.Equals(type, "start", StringComparison.Ordinal);
            stop |= string.Equals(type, "stop", StringComparison.Ordinal);
        }
        return start && stop ? SlurMode.StopAndStart
            : start ? SlurMode.Start
            : stop ? SlurMode.Stop
            : SlurMode.None;
    }

    /// <summary>
    /// A lyric without text is skipped; a missing or non-numeric number attribute counts as verse
    /// 1.
    /// </summary>
    private static IReadOnlyList<LyricSyllable> ReadLyrics(XElement element)
    {
        var syllables = new List<LyricSyllable>();
        foreach (var lyric in Children(element, "lyric"))
        {
            var text = Text(Child(lyric, "text"));
            if (text is null or "") continue;
            syllables.Add(new LyricSyllable(text,
                ParseInt(lyric.Attribute("number")?.Value) ?? 1,
                MusicXmlFormat.ParseSyllabic(Text(Child(lyric, "syllabic"))),
                Child(lyric, "extend") is not null));
        }
        return syllables;
    }

    /// <summary>
    /// Only a breath-mark inside the first articulations of the first notations counts.
    /// </summary>
    private static bool HasBreathMark(XElement element) =>
        Child(Child(Child(element, "notations"), "articulations"), "breath-mark") is not null;

    /// <summary>
    /// Tonhöhe eines Tons: aus "pitch" mit step/octave/alter, oder aus "unpitched" mit display-step/-octave, so dass
    /// auch Schlagzeugzeilen ihre Linie erhalten; ohne alter ist die Versetzung null
    /// </summary>
    private static Pitch? ReadPitch(XElement element)
    {
        // pitch is preferred over unpitched. Step and octave fall back to display-step and
        // display-octave, and the octave defaults to 4.
        var carrier = Child(element, "pitch") ?? Child(element, "unpitched");
        if (carrier is null) return null;
        if (!MusicXmlFormat.TryParseStep(Text(Child(carrier, "step")) ?? Text(Child(carrier, "display-step")), out var step))
            return null;
        int octave = ParseInt(Text(Child(carrier, "octave")))
                     ?? ParseInt(Text(Child(carrier, "display-octave"))) ?? 4;
        // A non-numeric or infinite alter counts as 0.
        double d = ParseDouble(Text(Child(carrier, "alter"))) ?? 0;
        if (!double.IsFinite(d)) d = 0;
        int alter = (int)Math.Truncate(d);  // der ganzzahlige Teil ist die Versetzung, der Rest geht in Cent
        // Example: alter -1.5 gives alter -1 and -50 cents; alter 0.25 gives 0 and 25 cents.
        int cents = (int)Math.Round((d - alter) * 100);
        return new Pitch(step, octave, alter) { Cents = cents };
    }

    /// <summary>
    /// A start and a stop on the same note, as in the middle of a chain of ties, give StopAndStart.
    /// </summary>
    private static TieMode ReadTie(XElement element)
    {
        bool start = false, stop = false;
        foreach (var tie in Children(element, "tie"))
        {
            var type = tie.Attribute("type")?.Value;
            start |= string.Equals(type, "start", StringComparison.Ordinal);
            stop |= string.Equals(type, "stop", StringComparison.Ordinal);
        }
        return start && stop ? TieMode.StopAndStart
            : start ? TieMode.Start
            : stop ? TieMode.Stop
            : TieMode.None;
    }

    /// <summary>
    /// Only the first beam with number 1, or with no number, decides; other beam levels are
    /// ignored. A missing or unknown value gives Automatic.
    /// </summary>
    private static BeamMode ReadBeam(XElement element) =>
        Children(element, "beam").FirstOrDefault(b => (ParseInt(b.Attribute("number")?.Value) ?? 1) == 1)?.Value.Trim() switch
        {
            "begin" => BeamMode.Begin,
            "continue" => BeamMode.Continue,
            "end" => BeamMode.End,
            _ => BeamMode.Automatic,
        };

    /// <summary>
    /// Adds an entry unless 200 already exist or an entry with the same message text is present; an
    /// entry with equal text but a different code is therefore dropped as well.
    /// </summary>
    private static void Melde(List<MusicXmlNote> notes, string code, string text)
    {
        if (notes.Count >= MaxNotes || notes.Exists(n => string.Equals(n.Message, text, StringComparison.Ordinal))) return;
        notes.Add(new MusicXmlNote(code, text));
    }

    // ----- kleine XML-Helfer ------------------------------------------------

    private static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.Ordinal));

    /// <summary>
    /// Matches by local name only, so namespaced elements are found too. A null parent gives an
    /// empty sequence rather than null.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent, string name) =>
        parent?.Elements().Where(e => string.Equals(e.Name.LocalName, name, StringComparison.Ordinal))
        ?? Enumerable.Empty<XElement>();

    /// <summary>der Text eines Elements, für ein fehlendes Element das NULL</summary>
    private static string? Text(XElement? element) => element?.Value.Trim();

    /// <summary>
    /// Accepts only plain integers in the invariant culture, with surrounding spaces allowed;
    /// '3.0', '' and null give null.
    /// </summary>
    private static int? ParseInt(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>das Element ist mit <c>print-object="no"</c> unsichtbar gesetzt</summary>
    private static bool IstVersteckt(XElement element) =>
        string.Equals(element.Attribute("print-object")?.Value, "no", StringComparison.Ordinal);

    /// <summary>
    /// Accepts a decimal point in any culture, as well as exponents such as '1e2'.
    /// </summary>
    private static double? ParseDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>die Darstellung des Liniensystems eines Teils: Art, Groesse, Linienzahl und Saitenstimmung</summary>
    private sealed class StaffDisplay
    {
        /// <summary>
        /// Kind becomes Tablature through a tuning of two or more strings or through a TAB clef.
        /// Size is a factor, where 1 means no scaling.
        /// </summary>
        public StaffKind Kind { get; set; }
        public double Size { get; set; } = 1;
        public int Lines { get; set; } = 5;
        public IReadOnlyList<Pitch> Tuning { get; set; } = Array.Empty<Pitch>();
    }

    /// <summary>der Taktstrich über der Wiederholung samt der Kennzeichen je Folge und Durchgängen</summary>
    private sealed class WiederholungsBau
    {
        public BarlineStyle Rechts { get; set; }
        public BarlineStyle Links { get; set; } = BarlineStyle.None;
        /// <summary>
        /// Stays 0 unless a backward repeat gives times of 2 or more.
        /// </summary>
        public int Durchgaenge { get; set; }
        public bool VoltaBeginnt { get; set; }
        public bool VoltaEndet { get; set; }
        public bool VoltaOffen { get; set; }
        public string Probenbuchstabe { get; set; } = string.Empty;
        public string VoltaNummern { get; set; } = string.Empty;
        private readonly List<JumpMark> _marken = [];
        public IReadOnlyList<JumpMark> Marken => _marken;

        /// <summary>
        /// einen Sprungpunkt vormerken; je Familie gilt einer, die genauere Form (etwa <c>DaCapoAlFine</c>) ersetzt
        /// die Grundform (<c>DaCapo</c>)
        /// </summary>
        public void Merke(JumpMark mark)
        {
            // None and exact duplicates are ignored.
            if (mark is JumpMark.None || _marken.Contains(mark)) return;
            var familie = Familie(mark);
            // Example: DaCapo followed by DaCapoAlFine leaves only DaCapoAlFine, and DaCapoAlFine
            // followed by DaCapo also keeps DaCapoAlFine, because a base form never replaces a
            // specific one. Marks of other families, such as Segno and Coda, are kept side by
            // side.
            for (var i = 0; i < _marken.Count; i++)
                if (Familie(_marken[i]) == familie)
                {
                    if (IstGrundform(_marken[i]) && !IstGrundform(mark)) _marken[i] = mark;
                    return;
                }
            _marken.Add(mark);
        }

        /// <summary>
        /// Every mark other than the four Da Capo and Dal Segno forms is its own family.
        /// </summary>
        private static JumpMark Familie(JumpMark mark) => mark is JumpMark.DaCapo or JumpMark.DaCapoAlFine
            ? JumpMark.DaCapo : mark is JumpMark.DalSegno or JumpMark.DalSegnoAlFine ? JumpMark.DalSegno : mark;

        private static bool IstGrundform(JumpMark mark) =>
            mark is JumpMark.DaCapo or JumpMark.DalSegno;

        /// <summary>die Volte samt ihrem Stand; ohne Angabe gibt es keine</summary>
        public Volta? BauVolta()
        {
            // Example: a start and a stop in one measure give StartStop. A discontinue gives
            // OpenEnd only together with the stop it sets.
            if (!VoltaBeginnt && !VoltaEndet) return null;
            var position = VoltaBeginnt && VoltaEndet ? VoltaPosition.StartStop
                : VoltaBeginnt ? VoltaPosition.Start : VoltaPosition.Stop;
            return new Volta(VoltaNummern, position) { OpenEnd = VoltaEndet && VoltaOffen };
        }
    }

    /// <summary>
    /// Collects the notes and rests of one measure into voices keyed 'staff/voice'. _position is
    /// the shared write position in quarters, moved by notes, backup and forward. _filled records
    /// how far each voice is written, and the gap between the two is filled with a rest before that
    /// voice's next note.
    /// </summary>
    private sealed class VoiceBuilder
    {
        /// <summary>
        /// The report list of the whole read, passed on to ReadDuration, ReadNote and the padding
        /// warning.
        /// </summary>
        private List<MusicXmlNote> _notes;

        // je Stimme die Ausgabe und wie weit sie gefuellt ist
        private readonly Dictionary<string, List<MusicElement>> _voices = new(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _filled = new(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the voices in the order their first note or rest appeared; this becomes the voice
        /// order within each staff.
        /// </summary>
        private readonly List<string> _order = new();
        private double _position;
        private string _lastKey = "1/1";     // der aktuelle Stimmenschlüssel, ohne Angabe im MusicXML die Stimme 1
        /// <summary>
        /// The note that a following chord tone joins; rests, backup and forward clear it.
        /// </summary>
        private Note? _lastNote;
        /// <summary>
        /// Shared with the whole part, so a tuplet opened in one measure continues in the next for
        /// the same voice key.
        /// </summary>
        private readonly Dictionary<string, TupletTracker> _tuplets;

        public VoiceBuilder(List<MusicXmlNote> notes, Dictionary<string, TupletTracker>? tuplets = null)
        {
            _notes = notes;
            _tuplets = tuplets ?? new Dictionary<string, TupletTracker>(StringComparer.Ordinal);
            Pending = new PendingDirections();
        }

        public PendingDirections Pending { get; }

        /// <summary>ob im Takt schon eine Note oder Pause steht</summary>
        public bool HatZeitstelle { get; private set; }
        /// <summary>
        /// Set by ReadAttributes from multiple-rest. It lasts only until the end of the measure,
        /// because the builder lives no longer.
        /// </summary>
        public int MultipleRest { get; set; }

        public void AddNote(XElement element, int divisions)
        {
            // ohne Stimmangabe gilt die zuletzt gelesene Stimme
            var key = VoiceKeyOf(element) ?? _lastKey;
            // The key stays current for later notes without a voice and for
            // ApplyTrailingDirections.
            _lastKey = key;
            bool chord = Child(element, "chord") is not null;
            bool rest = Child(element, "rest") is not null;
            bool grace = Child(element, "grace") is not null;
            // Computed before the chord check but used only for elements that are not chord tones;
            // a chord tone's own duration does not move the position.
            double quarters = QuartersOf(element, divisions);

            // chord markiert einen Ton, der zum Akkord der vorigen note gehoert
            if (chord && !rest && _lastNote is not null)
            {
                // A chord element on a rest, or one after backup or forward, does not come here;
                // it is read as a note of its own that takes time.
                MergeChordTone(element, _lastNote);
                return;
            }

            var voice = Voice(key);
            // Grace notes are neither padded nor counted in the voice's fill, since they take no
            // time.
            if (!grace) PadTo(key, voice);

            var duration = ReadDuration(element, quarters, _notes);
            // Each voice key has its own tuplet tracker, created on first use.
            if (!_tuplets.TryGetValue(key, out var tracker))
                _tuplets[key] = tracker = new TupletTracker();
            var tuplets = tracker.Read(element);

            MusicElement built;
            if (rest)
            {
                // measure='yes' marks a full-measure rest; only such rests take the multiple-rest
                // count.
                bool full = string.Equals(Child(element, "rest")?.Attribute("measure")?.Value, "yes", StringComparison.Ordinal);
                built = new MusicRest(duration)
                {
                    Hidden = IstVersteckt(element), FullMeasure = full,
                    MultiMeasureCount = full ? MultipleRest : 0,
                    BreathAfter = HasBreathMark(element), Tuplets = tuplets,
                };
                _lastNote = null;
            }
            else
            {
                var measureNote = ReadNote(element, duration, grace, tuplets, _notes);
                built = measureNote; _lastNote = measureNote;
            }
            // Pending directions go to the first note or rest after them and are then cleared, so
            // each one is used once.
            built = ApplyPending(built, Pending);
            Pending.Clear();
            // The copy made by ApplyPending replaces _lastNote, so a following chord tone merges
            // into the version actually stored in the voice.
            if (built is Note applied) _lastNote = applied;
            voice.Add(built);
            HatZeitstelle = true;
            if (!grace)
            {
                // Example: with divisions 2, a note of duration 3 in voice 1/1 moves both
                // _position and _filled['1/1'] on by 1.5.
                _position += quarters;
                _filled[key] = _filled.GetValueOrDefault(key) + quarters;
            }
        }

        public void Move(double quarters, string? key = null)
        {
            // A backup past the start of the measure is held at 0.
            _position += quarters;
            if (_position < 0) _position = 0;
            // nach backup oder forward nimmt kein Akkordton mehr den vorigen Ton auf
            if (key is not null) _lastKey = key;
            _lastNote = null;
        }

        /// <summary>die ausgegebenen Stimmen, gebündelt nach Liniensystem</summary>
        public Dictionary<int, List<Voice>> BuildGroupedByStaff()
        {
            ApplyTrailingDirections();
            var result = new Dictionary<int, List<Voice>>();
            foreach (var key in _order)
            {
                // A key whose staff part is not numeric falls into staff 1.
                int staff = StaffOfKey(key);
                if (!result.TryGetValue(staff, out var list))
                    result[staff] = list = new List<Voice>();
                list.Add(new Voice { Elements = _voices[key] });
            }
            return result;
        }

        /// <summary>Angaben nach der letzten Note gehen an das letzte Element der zuletzt gelesenen Stimme</summary>
        private void ApplyTrailingDirections()
        {
            // If no voice exists under the current key, the pending directions are not attached to
            // anything.
            if (!Pending.Any || !_voices.TryGetValue(_lastKey, out var voice) || voice.Count == 0) return;
            voice[^1] = ApplyPending(voice[^1], Pending);
            Pending.Clear();
        }

        /// <summary>die Zeile eines Stimmenschlüssels: vor dem Schrägstrich das staff, sonst Zeile 1</summary>
        private static int StaffOfKey(string key)
        {
            // Example: '2/1' gives 2 and 'x/1' gives 1.
            int slash = key.IndexOf('/');
            return ParseInt(slash >= 0 ? key[..slash] : key) ?? 1;
        }

        private List<MusicElement> Voice(string key)
        {
            if (_voices.TryGetValue(key, out var found)) return found;
            var voice = new List<MusicElement>();
            _voices[key] = voice;
            _order.Add(key);
            return voice;
        }

        /// <summary>eine Stimme mit einer Pause bis zur laufenden Schreibposition auffuellen</summary>
        private void PadTo(string key, List<MusicElement> voice)
        {
            // Example: voice 1/1 has filled 4 quarters, a backup of 4 sets _position to 0, and a
            // forward of 2 moves it to 2. The first note of voice 2/1 then finds a gap of 2 and
            // gets a rest before it if TryDurationFromQuarters finds a value. A gap no single
            // value matches is reported, and either way the voice counts as filled.
            var gap = _position - _filled.GetValueOrDefault(key);
            // The tolerance of 1e-6 quarters keeps rounding from divisions such as thirds from
            // producing tiny rests.
            if (gap > 1e-6)
            {
                if (MusicXmlFormat.TryDurationFromQuarters(gap, out var d))
                    voice.Add(new MusicRest(d));
                else
                    MusicXmlReader.Melde(_notes, "MUSICXML_ZEIT_ABWEICHEND",
                        "Eine Luecke von " + gap.ToString("0.###", CultureInfo.InvariantCulture)
                        + " Vierteln laesst sich nicht durch eine einzelne Pause ausdruecken und bleibt ungefuellt.");
                _filled[key] = _position;
            }
        }

        /// <summary>hinter dem unmittelbar vorausgehenden Ton gehoert ein Akkordton in denselben Akkord</summary>
        private void MergeChordTone(XElement element, Note target)
        {
            // A chord tone without a readable pitch is skipped entirely.
            var pitch = ReadPitch(element);
            if (pitch is null) return;
            // im MusicXML steht das Vorzeichen jedes Akkordtons an seinem eigenen <accidental>; es wird je Ton
            // festgehalten
            var pitches = new List<Pitch>(target.Pitches) { pitch.Value };
            var alters = new List<Accidental>(target.ChordAccidentals);
            // The first chord tone turns the single Accidental into a list, so ChordAccidentals
            // holds one entry per pitch in the same order.
            if (alters.Count == 0) alters.Add(target.Accidental);
            alters.Add(MusicXmlFormat.ParseAccidental(MusicXmlReader.Text(Child(element, "accidental"))));
            // die Bundstelle des Akkordtons steht in seinen eigenen <notations>
            var positions = new List<TabPosition>(target.TabPositions);
            if (ReadTabPosition(Child(element, "notations")) is { } stelle) positions.Add(stelle);
            var merged = CopyNote(target, pitches, alters, target.Dynamic, target.Wedge, target.Ottava,
                target.Pedal, target.ChordSymbol, target.FiguredBass, target.Directions, target.TempoBpm,
                target.TempoRamp, target.ChordDiagram, positions);
            // The merged copy replaces the last element of the voice under _lastKey, which AddNote
            // has just set to the chord tone's key.
            _voices[_lastKey][^1] = merged;
            _lastNote = merged;
        }
    }

    /// <summary>Tolenklammern aus tuplet-Elementen, je Klammernummer gefuehrt</summary>
    private sealed class TupletTracker
    {
        /// <summary>
        /// Open brackets by bracket number, kept sorted so that nested brackets come out in number
        /// order.
        /// </summary>
        private readonly SortedDictionary<int, TupletSpan> _open = new();

        /// <summary>die Klammernfolge für eine note samt time-modification</summary>
        public IReadOnlyList<TupletSpan> Read(XElement element)
        {
            var modification = Child(element, "time-modification");
            var markers = Child(element, "notations")?.Elements()
                .Where(e => string.Equals(e.Name.LocalName, "tuplet", StringComparison.Ordinal)).ToList()
                ?? new List<XElement>();
            // A note with neither time-modification nor tuplet markers closes every open bracket
            // of this voice.
            if (modification is null && markers.Count == 0)
            {
                _open.Clear();
                return Array.Empty<TupletSpan>();
            }
            int defaultActual = ParseInt(MusicXmlReader.Text(Child(modification, "actual-notes"))) ?? 0;
            int defaultNormal = ParseInt(MusicXmlReader.Text(Child(modification, "normal-notes"))) ?? 0;

            // erst die Klammern anlegen, die an dieser Note beginnen
            foreach (var marker in markers)
            {
                if (!string.Equals(marker.Attribute("type")?.Value, "start", StringComparison.Ordinal)) continue;
                // A start without a number takes the count of open brackets plus one.
                int n = ParseInt(marker.Attribute("number")?.Value) ?? _open.Count + 1;
                int actual = ParseInt(MusicXmlReader.Text(Child(Child(marker, "tuplet-actual"), "tuplet-number"))) ?? 0;
                int normal = ParseInt(MusicXmlReader.Text(Child(Child(marker, "tuplet-normal"), "tuplet-number"))) ?? 0;
                // The ratio from tuplet-actual and tuplet-normal wins. If either is missing, the
                // time-modification ratio is used, and a start with no usable ratio opens nothing.
                if (actual <= 0 || normal <= 0) { actual = defaultActual; normal = defaultNormal; }
                if (actual > 0 && normal > 0)
                    _open[n] = new TupletSpan(actual, normal, TupletPosition.Start);
            }

            // ohne offene Klammer gilt das Verhaeltnis aus time-modification als Fortsetzung
            if (_open.Count == 0)
            {
                // Example: a note with time-modification 3:2 and no open bracket returns one
                // Continue span of 3:2.
                if (defaultActual > 0 && defaultNormal > 0)
                    return new[] { new TupletSpan(defaultActual, defaultNormal, TupletPosition.Continue) };
                return Array.Empty<TupletSpan>();
            }

            // die schliessenden Klammern aelterer Folgen, dann alle uebrigen offenen als Fortsetzung
            var stops = new HashSet<int>();
            foreach (var marker in markers)
                if (string.Equals(marker.Attribute("type")?.Value, "stop", StringComparison.Ordinal))
                    stops.Add(ParseInt(marker.Attribute("number")?.Value) ?? _open.Keys.Max());
            var result = new List<TupletSpan>();
            // Example for a triplet: the first note returns Start, and its bracket then turns to
            // Continue; the second note returns Continue; the third carries a stop and returns
            // Stop, after which the bracket is removed.
            foreach (var (number, span) in _open)
                result.Add(span with { Position = stops.Contains(number) ? TupletPosition.Stop : span.Position });
            foreach (int number in stops) _open.Remove(number);
            // The remaining brackets switch to Continue, so a bracket opened at this note reads as
            // Continue on the next one.
            foreach (int number in _open.Keys.ToList())
                _open[number] = _open[number] with { Position = TupletPosition.Continue };
            return result;
        }
    }
}

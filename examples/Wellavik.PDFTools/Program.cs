/*
 * Runs one conversion, check or demonstration job from the PDFTools libraries, chosen by the first
 * argument. The switch tries its cases in order: several jobs are split by a when guard on a
 * subcommand or on a file extension, and the unguarded case of the same name takes whatever is
 * left. Most jobs read inputs through In, call one or more converters, write with Out and print
 * the reports. Beschreibe turns a score into text so that round trips can be compared, Abstand
 * counts OCR edits, KdocFachrahmen round-trips a page of special frames through KDOC, and IppServe
 * runs a print listener. A usage error or an unknown job returns 2, some failed conversions return
 * 1, and all other finished jobs return 0.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlnoTo.Ipp;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Accessibility;
using Wellavik.PDFTools.Annotations;
using Wellavik.PDFTools.Archives;
using Wellavik.PDFTools.Assembly;
using Wellavik.PDFTools.Authoring;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Docx;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Epub;
using Wellavik.PDFTools.Extraction;
using Wellavik.PDFTools.Fb2;
using Wellavik.PDFTools.Fo;
using Wellavik.PDFTools.Forms;
using Wellavik.PDFTools.Fundgrube;
using Wellavik.PDFTools.Generation;
using Wellavik.PDFTools.Html;
using Wellavik.PDFTools.Idml;
using Wellavik.PDFTools.Latex;
using Wellavik.PDFTools.Markdown;
using Wellavik.PDFTools.Mdns;
using Wellavik.PDFTools.Metafile;
using Wellavik.PDFTools.MidiNotation;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.MusicOcr;
using Wellavik.PDFTools.MusicXml;
using Wellavik.PDFTools.Odf;
using Wellavik.PDFTools.PdfA;
using Wellavik.PDFTools.PdfImport;
using Wellavik.PDFTools.Pptx;
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Rtf;
using Wellavik.PDFTools.Signing;
using Wellavik.PDFTools.Visio;

// dotnet run --project examples/Wellavik.PDFTools -- JOB INPUT... (each job writes OUT or prints its result)
if (args.Length < 1)
{
    Console.Error.WriteLine("JOB: archives list|extract|create|split|detect ... | visio VSDX|MODEL.json OUT | music MUSICXML OUT.pdf | musicxml MUSICXML OUTDIR"
        + " | midi MID OUT.pdf | omr IMAGE|PDF | forms PDF NAME=VALUE... OUT | fdf PDF OUT.fdf | edit PDF FIND REPLACE OUT"
        + " | annotate PDF OUT | sign PDF OUT | verify PDF | pdfa PDF ICC OUT | pdfua PDF | tag PDF OUT | split PDF PAGE OUT1 OUT2"
        + " | merge OUT PDF... | import PDF OUTDIR | convert FILE OUT.pdf | html HTML OUT.pdf | writers FILE OUTBASE | idml IDML|PDF OUT"
        + " | latex TEX OUT.pdf | fo FO|XML XSL OUT.pdf | generate JSON|XML OUT.pdf | office FILE OUT | postscript PS OUT.pdf | flow EPS SVG OUT.pdf | kdoc EPS SVG MUSICXML OUTDIR [MATHFONT] | kdoc-pdf DIR|KDOCX [PASSWORD] OUT.pdf | overlay OUT.pdf | watermark TEXT OUT.png | metafile EMF|WMF|PDF OUT"
        + " | svg SVG|PDF OUT | ipp-serve PORT | mdns NAME | mdns read WIRE.bin | fundgrube [FILE]");
    return 2;
}
// In reads the file named at args[i] afresh on every call, so reassigning args[i] redirects every
// later read.
byte[] In(int i) => File.ReadAllBytes(args[i]);
void Out(int i, byte[] bytes) { File.WriteAllBytes(args[i], bytes); Console.WriteLine($"wrote {args[i]}: {bytes.Length} bytes"); }
// Lower-casing makes every extension test case-insensitive, so "A.PDF" matches ".pdf".
string Ext(string name) => Path.GetExtension(name).ToLowerInvariant();

// An "archives" call whose subcommand matches no guard falls through to default and reports an
// unknown job.
switch (args[0])
{
    // The optional fourth argument is passed to List unchanged.
    case "archives" when args[1] == "list":
        // A part of a split archive (E.z01 … E.zip, E.7z.001, E.part1.rar, a CAB chain) brings in its neighbours.
        foreach (ArchiveEntry e in ArchiveReader.List(ArchiveVolumeSet.FromFile(args[2]), args.Length > 3 ? args[3] : null))
            Console.WriteLine($"{e.Size,10} {e.Modified:yyyy-MM-dd HH:mm} {e.Name}{(e.IsDirectory && !e.Name.EndsWith('/') ? "/" : "")}");
        break;
    // The target folder is args[3], and an optional args[4] is passed to ExtractAll.
    case "archives" when args[1] == "extract":
        foreach (var (e, inhalt) in ArchiveReader.ExtractAll(ArchiveVolumeSet.FromFile(args[2]), args.Length > 4 ? args[4] : null))
        {
            // Directory entries are skipped, because CreateDirectory below makes each file's
            // parent folders as needed.
            if (e.IsDirectory) continue;
            string ziel = Path.GetFullPath(Path.Combine(args[3], e.Name));
            // An entry whose name resolves outside the target folder, such as "../x", is skipped
            // without a message.
            if (!ziel.StartsWith(Path.GetFullPath(args[3]), StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            File.WriteAllBytes(ziel, inhalt);
            Console.WriteLine($"{inhalt.Length,10} {e.Name}");
        }
        break;
    // With a sixth argument and the Zip format the password goes to CreateZip with AES-256; for
    // every other format the password, or null, goes to CreateFromFolder. Both parses ignore case,
    // so "zip" matches Zip.
    case "archives" when args[1] == "create":
        // archives create FORMAT FOLDER OUT [PASSWORD] (FORMAT: Zip, Tar, TarGZip, SevenZip, Cpio, Iso ...; PASSWORD: 7z, or zip as AES-256)
        File.WriteAllBytes(args[4], args.Length > 5 && Enum.Parse<ArchiveFormat>(args[2], true) == ArchiveFormat.Zip
            ? ArchiveWriter.CreateZip(args[3], new Wellavik.PDFTools.Archives.Zip.ZipWriteOptions { Password = args[5], Encryption = Wellavik.PDFTools.Archives.Zip.ZipEncryptionMethod.WinZipAes256 })
            : ArchiveWriter.CreateFromFolder(args[3], Enum.Parse<ArchiveFormat>(args[2], true), args.Length > 5 ? args[5] : null));
        Console.WriteLine($"wrote {args[4]}");
        break;
    case "archives" when args[1] == "detect":
        Console.WriteLine(ArchiveDetector.Detect(In(2), args[2]));
        break;
    // The base name is OUT without its last four characters, so "out.zip" gives "out" and
    // "out.cab" gives "out".
    case "archives" when args[1] == "split":
    {
        // archives split FOLDER SIZE OUT.zip|OUT.cab: a zip of FOLDER cut into OUT.z01, OUT.z02 … and OUT.zip, or a CAB chain OUT1.cab, OUT2.cab …
        string basis = args[4][..^4];
        bool cab = Ext(args[4]) == ".cab";
        // SIZE is parsed as an int; the zip route builds the whole archive first and then cuts
        // those bytes into parts.
        IReadOnlyList<byte[]> teile = cab ? ArchiveWriter.SplitCabFromFolder(args[2], int.Parse(args[3]), Path.GetFileName(basis) + "{0}.cab")
            : ArchiveWriter.SplitZip(ArchiveWriter.CreateZip(args[2]), int.Parse(args[3]));
        for (int i = 0; i < teile.Count; i++)
        {
            // The zip parts get the names out.z01, out.z02 and so on, while the last part keeps
            // the OUT name, so three parts give out.z01, out.z02 and out.zip; CAB parts are
            // numbered from 1 as out1.cab, out2.cab.
            string teil = cab ? $"{basis}{i + 1}.cab" : i == teile.Count - 1 ? args[4] : $"{basis}.z{i + 1:00}";
            File.WriteAllBytes(teil, teile[i]);
            Console.WriteLine($"wrote {teil}: {teile[i].Length} bytes");
        }
        break;
    }
    // The model's check findings are printed, but the VSDX is written whatever they say.
    case "visio" when Ext(args[1]) == ".json":
        var modell = VisioModelDiagramJson.Parse(File.ReadAllText(args[1]));
        foreach (var befund in VisioModelDiagram.Pruefe(modell).Findings) Console.WriteLine("check: " + befund);
        Out(2, VisioModelDiagram.ToVsdx(modell));
        break;
    case "visio-read":
    {
        // visio-read VSDX|VDX|VSD OUT.vsdx: read, inspect a VSDX (check, describe, verify the first shape), and VSDX|VDX|VSD → KDOC → VSDX.
        var gelesen = Ext(args[1]) switch { ".vdx" => VdxReader.Read(In(1)), ".vsd" => VsdReader.Read(In(1)), _ => VsdxReader.Read(In(1)) };
        // The reader is chosen by extension, and anything other than .vdx or .vsd is read as VSDX.
        foreach (var f in gelesen.Report.Findings) Console.WriteLine($"  read {f.Severity} {f.Code}: {f.Message}");
        foreach (var seite in gelesen.Document.Pages) Console.WriteLine($"page {seite.Name}: {seite.Shapes.Count} shapes: {string.Join(" | ", seite.Shapes.Select(s => s.Text))}");
        // VsdxToKdoc receives the raw input bytes whatever the input's extension was.
        var alsKdoc = VsdxToKdoc.Convert(In(1)).Document;
        Out(2, KdocToVsdx.Convert(alsKdoc));
        // Check, Describe and Verify run only on a .vsdx input.
        if (Ext(args[1]) != ".vsdx") break;
        foreach (var f in VsdxInspector.Check(In(1)).Findings) Console.WriteLine($"  check {f.Severity} {f.Code}: {f.Message}");
        var beschrieben = VsdxInspector.Describe(In(1));
        foreach (var form in beschrieben.Pages.SelectMany(p => p.Shapes)) Console.WriteLine($"  shape {form.Id} {form.Name} [{string.Join("/", form.TextLines)}] arrows {form.BeginArrow}/{form.EndArrow}");
        // The expectation is built from the first line of the first shape that has text, so Verify
        // checks the file against a value read from that same file.
        if (beschrieben.Pages.SelectMany(p => p.Shapes).FirstOrDefault(s => s.TextLines.Count > 0) is { } erste)
            Console.WriteLine($"verify: {VsdxInspector.Verify(In(1), [new VsdxExpectation(TextStartsWith: erste.TextLines[0])]).AllMatched}");
        break;
    }
    case "visio":
        var visio = VsdxToPdf.Convert(In(1));
        Out(2, visio.Pdf);
        foreach (var f in visio.Report.Findings) Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        break;
    case "music":
    {
        // music MUSICXML OUT.pdf [--no-font]: read, write and read again, engrave, PDF, playback, parts.
        // --no-font draws bare staves (the bundled Bravura font loads through 028's TrueType parser).
        var gelesen = MusicXmlReader.Read(In(1));
        // The score as it was first read is the one that every later step uses.
        var partitur = gelesen.Score;
        foreach (var n in gelesen.Report.Notes) Console.WriteLine($"  read {n.Code}: {n.Message}");
        // The written MusicXML is saved next to OUT with its extension changed, so "out.pdf" gives
        // "out.written.musicxml", and is then read back for comparison.
        byte[] geschrieben = MusicXmlWriter.Write(partitur);
        File.WriteAllBytes(Path.ChangeExtension(args[2], ".written.musicxml"), geschrieben);
        string vorher = Beschreibe(partitur), nachher = Beschreibe(MusicXmlReader.Read(geschrieben).Score);
        Console.Write(vorher);
        Console.WriteLine(vorher == nachher ? "round trip: same score" : "round trip differs:\n" + nachher);
        var gesetzt = ScoreEngraver.Engrave(partitur);
        // Glyph usage is grouped by name and printed as name×count across all systems.
        Console.WriteLine($"engraved: {gesetzt.Systems.Count} systems on {gesetzt.Pages.Count} pages, glyphs {string.Join(" ", gesetzt.Systems.SelectMany(s => s.Glyphs).GroupBy(g => g.GlyphName).Select(g => g.Key + "×" + g.Count()))}");
        // --no-font is found in any position after the job.
        bool ohneSchrift = args.Contains("--no-font");
        var musik = MusicPdf.Render(partitur, new MusicPdfOptions { SuppressMusicFont = ohneSchrift });
        Out(2, musik.Pdf);
        if (!ohneSchrift) Console.WriteLine($"music font: {(BundledMusicFont.Font is { } font ? font.KnownGlyphCount + " SMuFL glyphs" : "none")}");
        foreach (var n in musik.Report.Notes) Console.WriteLine($"  engraving {n.Code}: {n.Message}");
        var spiel = MusicPlayback.Build(partitur);
        // Measure indices are zero-based in the playback and printed one-based, so indices 0,1,0
        // print as 1,2,1.
        Console.WriteLine($"playback: measure order {string.Join(",", spiel.MeasureOrder.Select(m => m + 1))}, {spiel.TotalQuarters} quarters, {spiel.Tones.Count} tones");
        foreach (var t in spiel.Tones) Console.WriteLine($"  part {t.PartIndex} at {t.StartQuarters:0.###} len {t.DurationQuarters:0.###} midi {t.MidiNumber} vel {t.Velocity}");
        foreach (var n in spiel.Report.Notes) Console.WriteLine($"  playback {n.Code}: {n.Message}");
        for (int i = 0; i < partitur.Parts.Count; i++)
        {
            // Each part is extracted at concert pitch and written as OUT with the extension
            // ".partN.musicxml".
            var stimme = PartExtractor.Extract(partitur, i, concertPitch: true);
            Console.Write($"part {i} at concert pitch:\n{Beschreibe(stimme)}");
            File.WriteAllBytes(Path.ChangeExtension(args[2], $".part{i}.musicxml"), MusicXmlWriter.Write(stimme));
        }
        // The viola is built with the alto clef, the pitches C3 and E6, and no transposition.
        var bratsche = new Instrument("Viola", "Va.", Clef.Alto, new Pitch(Step.C, 3), new Pitch(Step.E, 6), Transposition.None, 1) { Family = InstrumentFamily.Strings };
        // The last part, at index Count − 1, is transcribed for the viola.
        var umgeschrieben = PartTranscription.Transcribe(partitur, partitur.Parts.Count - 1, bratsche);
        Console.Write($"last part for viola:\n{Beschreibe(umgeschrieben.Score)}");
        foreach (var n in umgeschrieben.Report.Notes) Console.WriteLine($"  transcription {n.Code}: {n.Message}");
        break;
    }
    case "musicxml":
    {
        // MusicXML → .kdoc folder (through 010, with 013's music frame kind registered) and back to MusicXML.
        // --no-font: the score's .kdoc from ScoreExport with bare staves (MusicXmlToKdoc takes the bundled font).
        var kdoc = args.Contains("--no-font")
            ? new KdocDocument(ScoreExport.ToDocument(MusicXmlReader.Read(In(1)).Score, new MusicPdfOptions { SuppressMusicFont = true }))
            : MusicXmlToKdoc.Convert(In(1)).Kdoc;
        // The .kdoc folder is saved and then loaded again, so the music frame count and the
        // MusicXML converted back both come from what was stored on disk.
        KdocFolder.Save(kdoc, args[2]);
        var geladen = KdocFolder.Load(args[2]);
        // The conversion back can return null; then nothing is written, and the comparison is
        // skipped.
        var zurueck = KdocToMusicXml.Convert(geladen.Layout);
        Console.WriteLine($"saved {args[2]}; music frames after reload: {geladen.Layout.Pages.SelectMany(p => p.Objects).OfType<Wellavik.PDFTools.Layout.MusicFrame>().Count()}");
        if (zurueck is not null) File.WriteAllBytes(Path.Combine(args[2], "zurueck.musicxml"), zurueck.MusicXml);
        foreach (var hinweis in zurueck?.Weggelassen ?? []) Console.WriteLine($"  left out: {hinweis}");
        // The input file is read again and its Beschreibe text is compared with that of the
        // returned MusicXML.
        if (zurueck is not null) Console.WriteLine(Beschreibe(MusicXmlReader.Read(In(1)).Score) == Beschreibe(MusicXmlReader.Read(zurueck.MusicXml).Score) ? "score after .kdoc: same" : "score after .kdoc differs");
        break;
    }
    case "midi":
    {
        // midi MID OUT.pdf [--no-font]: the score MidiScoreConverter makes, then its PDF (MidiToPdf takes the bundled font).
        var ausMidi = MidiScoreConverter.Convert(Wellavik.PDFTools.Midi.MidiFileReader.Read(In(1)));
        Console.Write(Beschreibe(ausMidi.Score));
        foreach (var n in ausMidi.Report.Notes) Console.WriteLine($"  {n.Code}: {n.Message}");
        // Without --no-font the PDF comes from MidiToPdf on the raw file, not from the score that
        // was printed above.
        Out(2, args.Contains("--no-font") ? MusicPdf.Render(ausMidi.Score, new MusicPdfOptions { SuppressMusicFont = true }).Pdf : MidiToPdf.Convert(In(1)).Pdf);
        break;
    }
    case "omr":
        // A .pdf input goes through RecognizeFromPdf, and any other input is treated as an image.
        var erkannt = Ext(args[1]) == ".pdf" ? MusicOcr.RecognizeFromPdf(In(1)) : MusicOcr.Recognize(In(1));
        Console.WriteLine($"staves {erkannt.StaffCount}, parts {erkannt.Score.Parts.Count}");
        foreach (var n in erkannt.Report.Notes) Console.WriteLine($"  {n.Code}: {n.Message}");
        break;
    case "ocr":
    {
        // ocr FONT.t1 MODEL.json [STEPS [RATE]]: trains a small CRNN line model (Ocr/Sequence) on lines of random letters
        // rendered with a Type 1 font, saves and loads it, then reads sentences it did not train on; then reads them again
        // with an OcrModel harvested from the font's letters (OcrRecognizer.Recognize).
        var schrift = AlnoTo.Fonts.Type1FontProgram.TryParse(In(1), null, null) ?? throw new InvalidDataException("no Type 1 font program");
        // STEPS defaults to 3000, and RATE is parsed with the invariant culture and defaults to
        // 0.02.
        int schritte = args.Length > 3 ? int.Parse(args[3]) : 3000;
        // The model's labels are the character codes of these 26 letters and the space.
        const string Buchstaben = "abcdefghijklmnopqrstuvwxyz ";
        const int Hoehe = 24;
        // A fixed seed makes the random training lines the same on every run.
        var zufall = new Wellavik.PDFTools.Ocr.DeterministicRandom(7);
        var netz = new Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel(Buchstaben.Select(c => (int)c).ToArray(), Hoehe, 12, 4, 3, 2, 1, 48);
        // Every line is rendered at size 24 and then normalised to the model's height.
        double[][] Zeile(string text) => Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel.NormalizeHeight(Wellavik.PDFTools.Ocr.Sequence.LineRasterizer.Render(schrift, text, 24), Hoehe);
        double verlust = 0, lernrate = args.Length > 4 ? double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture) : 0.02;
        for (int i = 1; i <= schritte; i++)
        {
            // A training line has 4 + floor(r·8) characters, so 4 to 11 characters drawn from the
            // alphabet.
            string text = new(Enumerable.Range(0, 4 + (int)(zufall.NextDouble() * 8)).Select(_ => Buchstaben[(int)(zufall.NextDouble() * Buchstaben.Length)]).ToArray());
            // Trimming can leave nothing when every drawn character is a space, so "a" is used
            // instead and the label sequence is never empty.
            text = text.Trim() is { Length: > 0 } t ? t : "a";
            verlust += Wellavik.PDFTools.Ocr.Sequence.SequenceTrainer.TrainStep(netz, Zeile(text), netz.ToLabels(text), lernrate);
            // The loss is summed and reset every 500 steps, and the printed mean divides by 500;
            // steps after the last multiple of 500 are never printed.
            if (i % 500 == 0) { Console.WriteLine($"step {i}: mean CTC loss {verlust / 500:0.###}"); verlust = 0; }
        }
        // The model is saved and loaded again, and recognition then runs on the loaded copy.
        using (var ziel = File.Create(args[2])) netz.Save(ziel);
        Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel geladen;
        using (var quelle = File.OpenRead(args[2])) geladen = Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel.Load(quelle);
        int fehler = 0, zeichen = 0;
        string[] saetze = ["the quick brown fox", "jumps over a lazy dog", "wellavik reads lines"];
        foreach (string satz in saetze)
        {
            string gelesen = geladen.Recognize(Zeile(satz));
            int abstand = Abstand(satz, gelesen);
            fehler += abstand; zeichen += satz.Length;
            Console.WriteLine($"  '{satz}' -> '{gelesen}' ({abstand} edits)");
        }
        // Accuracy is (characters − edits) / characters; for 60 characters and 3 edits it is 95 %.
        Console.WriteLine($"saved and loaded {args[2]} ({new FileInfo(args[2]).Length} bytes, {geladen.ParameterCount} parameters); character accuracy {100.0 * (zeichen - fehler) / zeichen:0.#} %");
        // The learned model: the letters' glyphs harvested from one line of the same font, then OcrRecognizer reads the lines.
        var vorlagen = Wellavik.PDFTools.Ocr.OcrModel.Harvest(Wellavik.PDFTools.Ocr.Sequence.LineRasterizer.Render(schrift, string.Join(" ", Buchstaben.Trim().ToCharArray()), 24), Buchstaben);
        fehler = 0; zeichen = 0;
        foreach (string satz in saetze)
        {
            string gelesen = Wellavik.PDFTools.Ocr.OcrRecognizer.Recognize(Wellavik.PDFTools.Ocr.Sequence.LineRasterizer.Render(schrift, satz, 24), vorlagen).ToString();
            int abstand = Abstand(satz, gelesen);
            fehler += abstand; zeichen += satz.Length;
            Console.WriteLine($"  '{satz}' -> '{gelesen}' ({abstand} edits)");
        }
        Console.WriteLine($"learned model of {vorlagen.Count} harvested glyphs; character accuracy {100.0 * (zeichen - fehler) / zeichen:0.#} %");
        break;
    }
    case "forms":
    {
        // Every argument between the PDF and the last one is NAME=VALUE, and the last argument is
        // OUT. Splitting at the first '=' keeps later ones, so "a=b=c" sets a to "b=c"; a pair
        // without '=' or a repeated name throws.
        var werte = args[2..^1].Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
        var gefuellt = PdfFormFiller.Fill(In(1), werte);
        Console.WriteLine($"{gefuellt.Status}: filled {string.Join(",", gefuellt.Filled)}; missed {string.Join(",", gefuellt.Missed)}");
        // OUT is written only when the filler returns bytes; the exports below then read those
        // bytes, or the original PDF if there are none.
        if (gefuellt.Bytes is { } b) Out(args.Length - 1, b);
        Console.WriteLine(FormDataExport.ToJson(gefuellt.Bytes ?? In(1)));
        Console.WriteLine(FormDataExport.ToCsv(gefuellt.Bytes ?? In(1)));
        break;
    }
    case "xfa":
    {
        var werte = args[2..^1].Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
        var xfa = XfaDataFiller.Fill(In(1), werte);
        Console.WriteLine($"{xfa.Status} {xfa.Classification}: filled {string.Join(",", xfa.Filled)}; {string.Join("; ", xfa.Warnings)}");
        if (xfa.Pdf is { } b) Out(args.Length - 1, b);
        break;
    }
    case "fdf":
    {
        FormDataSet daten = new();
        // The PDF's fields are exported to JSON and parsed back; JsonElement.ToString gives a
        // string value's text and the raw JSON of any other value.
        foreach (var feld in System.Text.Json.JsonDocument.Parse(FormDataExport.ToJson(In(1))).RootElement.EnumerateArray())
            daten.Set(feld.GetProperty("name").GetString()!, feld.GetProperty("value").ToString());
        Out(2, FdfWriter.Write(daten));
        // The FDF is read back from the file just written, not from memory.
        foreach (var (name, wert) in FdfReader.Read(In(2)).Fields) Console.WriteLine($"  {name} = {wert}");
        break;
    }
    case "edit":
        var bearbeitet = PdfTextEditor.EditText(In(1), args[2], args[3]);
        Console.WriteLine($"replacements {bearbeitet.Replacements}; {string.Join("; ", bearbeitet.Notes)}");
        Out(4, bearbeitet.Pdf);
        break;
    case "pdfedit":
    {
        // pdfedit PDF OUTBASE [SRC.icc CMYK.icc] [PASSWORD]: each editing tool on PDF, one file OUTBASE-TOOL.pdf each.
        // An encrypted PDF is first decrypted (PASSWORD, else the empty one) into OUTBASE-unprotected.pdf, which the tools then edit.
        void Teil(string name, byte[] bytes) { File.WriteAllBytes($"{args[2]}-{name}.pdf", bytes); Console.WriteLine($"wrote {args[2]}-{name}.pdf: {bytes.Length} bytes"); }
        // The password is the last argument only when there are 4 or 6 arguments; with 5 (two ICC
        // files) or 3 the empty password is used.
        var offen = PdfUnprotector.Unprotect(In(1), args.Length is 4 or 6 ? args[^1] : "");
        // An encrypted input is written decrypted, and args[1] is pointed at that copy, so every
        // later In(1) reads it; a plain input continues unchanged.
        if (offen.Status is AlnoTo.Pdf.PdfLoadStatus.Encrypted) { Teil("unprotected", offen.Bytes); args[1] = $"{args[2]}-unprotected.pdf"; }
        else if (offen.Status is not AlnoTo.Pdf.PdfLoadStatus.Success) { Console.Error.WriteLine($"{args[1]}: {(offen.Status is AlnoTo.Pdf.PdfLoadStatus.PasswordRequired ? "encrypted, PASSWORD wrong or missing" : "no PDF")}"); return 1; }
        // All image calls work on page index 0.
        foreach (var bild in PdfImageEditor.ListImages(In(1), 0)) Console.WriteLine($"  image op {bild.OperationIndex} at {bild.X},{bild.Y} {bild.Width}x{bild.Height}");
        if (PdfImageEditor.ListImages(In(1), 0).FirstOrDefault() is { } erstes)
        {
            // The first image of page 1 replaced by a 2x2 PNG made here, moved to half its size, and deleted.
            byte[] png = AlnoTo.Imaging.PngEncoder.WriteTrueColor(2, 2, [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 0], 3);
            // All three image edits start from the same input, so each output file shows one edit
            // alone; an edit that changes nothing prints its message and writes no file.
            foreach (var (name, bearbeitung) in new[] { ("image-replace", PdfImageEditor.ReplaceImage(In(1), 0, erstes.OperationIndex, png)),
                ("image-move", PdfImageEditor.MoveImage(In(1), 0, erstes.OperationIndex, 36, 36, erstes.Width / 2, erstes.Height / 2)), ("image-delete", PdfImageEditor.DeleteImage(In(1), 0, erstes.OperationIndex)) })
                if (bearbeitung.Changed) Teil(name, bearbeitung.Pdf); else Console.WriteLine($"{name}: {bearbeitung.Message}");
        }
        // A fifth argument means that SRC.icc and CMYK.icc are given as args[3] and args[4].
        if (args.Length > 4)
        {
            var cmyk = PdfColorConverter.ConvertRgbToCmyk(In(1), In(3), In(4));
            Console.WriteLine($"cmyk: {cmyk.Status}, {cmyk.Converted} colours, {cmyk.Images} images");
            Teil("cmyk", cmyk.Pdf);
        }
        var felder = FormFieldEditor.Read(In(1));
        foreach (var f in felder.Fields) Console.WriteLine($"  field {f.FieldName} {f.FieldType} page {f.Page} = {f.Value}");
        // Only the first text field, if there is one, gets the value "edited"; Write can throw
        // InvalidOperationException, which prints its message instead of writing the file.
        if (felder.Fields.FirstOrDefault(f => f.FieldType == PdfFieldType.Text) is { } textfeld) felder.SetValue(textfeld.Id, "edited");
        try { Teil("fields", felder.Write()); } catch (InvalidOperationException fehler) { Console.WriteLine($"fields: {fehler.Message}"); }
        // The crop box and the metadata change the same open editor, which is saved once as
        // "box-meta".
        var kasten = PdfEditor.TryOpen(In(1))!;
        PageBoxEditor.SetBox(kasten, 0, PageBoxKind.Crop, new AlnoTo.Pdf.Pages.PdfRectangle(36, 36, 576, 756));
        MetadataEditor.Write(kasten, MetadataEditor.Read(kasten) with { Title = "Wellavik Beispiel", Author = "Beispiel" });
        Teil("box-meta", kasten.Save());
        Teil("invisible", InvisibleTextLayer.Add(In(1), new Dictionary<int, string> { [0] = "unsichtbarer Text" }));
        // The rectangle is added with the contents "alt", then every annotation is read back, and
        // each Square annotation gets the contents "neu" before writing.
        var notizen = AnnotationEditor.Read(PdfShapeAnnotator.AddRectangle(In(1), 0, 72, 72, 288, 144, new ShapeOptions(Contents: "alt")));
        foreach (var a in notizen.Annotations) { Console.WriteLine($"  annot {a.Subtype} page {a.Page} {a.Contents}"); if (a.Subtype == "Square") notizen.SetContents(a.Id, "neu"); }
        Teil("annots", notizen.Write());
        byte[] verlinkt = PdfLinkAnnotator.AddUrlLink(In(1), 0, new AlnoTo.Pdf.Pages.PdfRectangle(72, 36, 288, 60), "https://example.org/wellavik");
        // The links are read back from the linked copy.
        Teil("link", verlinkt);
        // OutlineLinkEditSession has no public entry; its link view is read through LinkExtractor.
        foreach (var l in LinkExtractor.Extract(verlinkt)) Console.WriteLine($"  link page {l.PageIndex} {l.Rect} {l.Url}{l.DestinationPageIndex}");
        Teil("stamp", HeaderFooterStamper.Stamp(In(1), new HeaderFooterOptions("Kopf", null, null, null, "Seite {page}", null, 9, 24)));
        Teil("watermark", PdfWatermarker.AddTextWatermark(In(1), "ENTWURF", new WatermarkOptions()));
        var sauber = PdfSanitizer.Sanitize(In(1), new SanitizeOptions());
        Console.WriteLine($"sanitize {sauber.Status}: removed {string.Join(", ", sauber.Removed)}");
        Teil("sanitized", sauber.Bytes);
        break;
    }
    case "annotate":
    {
        // Each call takes the previous result, so the rectangle, line, polygon and ink annotations
        // accumulate on page 0; the colours are RGB components from 0 to 1.
        var markiert = PdfShapeAnnotator.AddRectangle(In(1), 0, 72, 72, 288, 144, new ShapeOptions(Color: [1, 0, 0], Contents: "Beispiel"));
        markiert = PdfShapeAnnotator.AddLine(markiert, 0, 72, 200, 288, 260, new ShapeOptions(Color: [0, 0, 1]), LineEnding.None, LineEnding.OpenArrow);
        markiert = PdfShapeAnnotator.AddPolygon(markiert, 0, [(320, 72), (420, 72), (370, 160)], new ShapeOptions(Color: [0, 0.5, 0]));
        markiert = PdfShapeAnnotator.AddInk(markiert, 0, [[(320, 200), (360, 240), (400, 200)]], new ShapeOptions(Color: [0, 0, 0]));
        Out(2, markiert);
        break;
    }
    // This case needs both CERT and KEY; with fewer arguments the self-signed case below runs.
    case "sign" when args.Length > 4:
    {
        // sign PDF OUT CERT.pem KEY.pem: RSA or EC key from PEM; an Ed25519 key goes in as its 32-byte seed.
        string pem = File.ReadAllText(args[4]);
        // The key counts as Ed25519 when it is an unencrypted PKCS#8 PEM whose decoded body is
        // exactly 48 bytes, which is a 16-byte header followed by a 32-byte seed.
        bool ed = pem.Contains("BEGIN PRIVATE KEY") && Convert.FromBase64String(string.Concat(pem.Split('\n').Where(z => !z.StartsWith("-----")))) is { Length: 48 };
        using X509Certificate2 zertifikat = ed ? X509CertificateLoader.LoadCertificateFromFile(args[3]) : X509Certificate2.CreateFromPemFile(args[3], args[4]);
        // The seed is the decoded body from byte 16 on; for Ed25519 the certificate is loaded
        // without a key, and the seed is passed separately.
        ReadOnlyMemory<byte>? seed = ed ? (ReadOnlyMemory<byte>?)Convert.FromBase64String(string.Concat(pem.Split('\n').Where(z => !z.StartsWith("-----"))))[16..] : null;
        Out(2, PdfSigner.Sign(In(1), new SignatureOptions { Certificate = zertifikat, Ed25519PrivateKey = seed, Reason = "Beispiel" }));
        break;
    }
    case "sign":
    {
        // A self-signed RSA certificate made here; a real signer passes its own.
        using RSA schluessel = RSA.Create(2048);
        // The request uses SHA-256 with PKCS#1 padding, and the certificate is valid from one day
        // before now until one year from now.
        CertificateRequest anfrage = new("CN=Wellavik Beispiel", schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Out(2, PdfSigner.Sign(In(1), new SignatureOptions { Certificate = zertifikat }));
        break;
    }
    case "dss":
    {
        // dss SIGNED.pdf OUT CERT.pem...: the certificates into the Document Security Store, read back.
        Out(2, DocumentSecurityStore.AddValidationInfo(In(1), new ValidationInfo { Certificates = args[3..].Select(c => (ReadOnlyMemory<byte>)X509CertificateLoader.LoadCertificateFromFile(c).RawData).ToList() }));
        // The validation info is read back from the written OUT file, and a null result prints
        // zero for every count.
        var dss = DocumentSecurityStore.ExtractValidationInfo(In(2));
        Console.WriteLine($"DSS: {dss?.Certificates.Count ?? 0} certificates ({string.Join(", ", dss?.Certificates.Select(c => c.Subject) ?? [])}), {dss?.OcspResponses.Count ?? 0} OCSP, {dss?.Crls.Count ?? 0} CRLs");
        break;
    }
    case "verify":
        var stempel = TimestampVerifier.Verify(In(1));
        Console.WriteLine($"document timestamps: {stempel.Count}");
        foreach (var s in stempel) Console.WriteLine($"  {s.FieldName}: {s.TsaSubject} valid={s.SignatureValid} imprint={s.ImprintMatches}");
        break;
    case "pdfa":
    {
        // The intent's name and components come from the profile (3 for RGB, 4 for CMYK, 1 for grey).
        if (!AlnoTo.Imaging.Farbe.IccProfile.TryParse(In(2), out var profil) || profil is null) { Console.Error.WriteLine($"{args[2]}: no ICC profile"); return 1; }
        // With no description in the profile the intent is named "Custom".
        var absicht = new OutputIntent(profil.Description ?? "Custom") { IccProfile = In(2), IccComponents = profil.ChannelCount, RegistryName = OutputIntent.IccRegistryName };
        var pdfa = PdfAConverter.Convert(In(1), absicht);
        Console.WriteLine($"success {pdfa.Success} {pdfa.Error}; fixups: {string.Join("; ", pdfa.Fixups)}");
        // The output is written and checked only when the converter returns bytes; otherwise only
        // the error line prints.
        if (pdfa.Pdf is { } p)
        {
            Out(3, p);
            var pruefung = PdfACompliance.Check(p);
            Console.WriteLine($"check: part {pruefung.DetectedPart}{pruefung.DetectedConformance}, compliant {pruefung.IsCompliant}");
            foreach (var i in pruefung.Issues) Console.WriteLine($"  {i.Severity} {i.Message}");
        }
        break;
    }
    case "pdfua":
        var ua = PdfUaCompliance.Check(In(1));
        Console.WriteLine($"pages {ua.PageCount}, part {ua.DetectedPart ?? "-"}, issues {ua.Issues.Count}");
        foreach (var i in ua.Issues) Console.WriteLine($"  {i.Severity} {i.Message}");
        break;
    case "tag":
        var getaggt = AutoTagger.Tag(In(1));
        Console.WriteLine($"tagged {getaggt.Tagged}: {getaggt.HeadingCount} headings, {getaggt.ParagraphCount} paragraphs, {getaggt.FigureCount} figures");
        Out(2, getaggt.Pdf);
        break;
    case "split":
        // PAGE is parsed as an int, and the two halves go to OUT1 and OUT2.
        var (erster, zweiter) = PdfSplitter.SplitAt(In(1), int.Parse(args[2]));
        Out(3, erster);
        Out(4, zweiter);
        break;
    case "splitx":
    {
        // splitx PDF OUTBASE MAXBYTES: ExtractPages (last page), SplitByBookmarks (one part a page), SplitBySize.
        int seiten = PdfEditor.TryOpen(In(1))!.PageIds.Count;
        File.WriteAllBytes($"{args[2]}-last.pdf", PdfSplitter.ExtractPages(In(1), seiten - 1, 1));
        // One split point per page makes each bookmark part a single page, saved under its start
        // page.
        foreach (var teil in PdfSplitter.SplitByBookmarks(In(1), Enumerable.Range(0, seiten).Select(i => new PdfSplitter.BookmarkSplitPoint("Teil " + (i + 1), i)).ToList()))
        { File.WriteAllBytes($"{args[2]}-{teil.StartPage}.pdf", teil.Bytes); Console.WriteLine($"bookmark part {teil.Title}: pages {teil.StartPage}+{teil.PageCount}, {teil.Bytes.Length} bytes"); }
        // A part can still exceed MAXBYTES, and ExceedsLimit reports it.
        foreach (var teil in PdfSplitter.SplitBySize(In(1), long.Parse(args[3])))
            Console.WriteLine($"size part: pages {teil.StartPage}+{teil.PageCount}, {teil.Bytes.Length} bytes, exceeds {teil.ExceedsLimit}");
        break;
    }
    case "merge":
        // OUT comes first here, and the inputs are merged in the order given.
        Out(1, PdfMerger.Merge(args[2..].Select(a => (ReadOnlyMemory<byte>)File.ReadAllBytes(a)).ToList(), new MergeOptions()));
        break;
    // This guard tests the output's extension: a .pdf OUT rebuilds a flow document, and any other
    // OUT receives a .kdoc folder.
    case "import" when Ext(args[2]) == ".pdf":
        // import PDF OUT.pdf: the flow document read from PDF, set again by 016.
        var importiert = PdfToFlowDocument.Convert(In(1), out var ausgelassen, out int flussSeiten);
        // The page count and the list of skipped content come back through the out parameters.
        Console.WriteLine($"{flussSeiten} pages; skipped: {string.Join("; ", ausgelassen)}");
        Out(2, FlowDocumentPdf.Build(importiert));
        break;
    case "import":
        var layout = PdfToLayoutDocument.Convert(In(1));
        KdocFolder.Save(new KdocDocument(layout), args[2]);
        Console.WriteLine($"{layout.Pages.Count} pages, {layout.Pages.Sum(p => p.Objects.Count)} objects -> {args[2]}");
        break;
    case "convert":
        // The input name goes along with the bytes; a null result exits with 1.
        var pdf = DocumentConverter.ToPdf(In(1), args[1]);
        if (pdf is null) { Console.Error.WriteLine("not converted"); return 1; }
        Out(2, pdf);
        break;
    case "to-kdoc":
    {
        // to-kdoc FILE OUTDIR: any supported file straight into a .kdoc folder
        var alsKdoc = DocumentConverter.ToKdocDocument(In(1), args[1]) ?? throw new InvalidDataException("not readable");
        KdocFolder.Save(alsKdoc, args[2]);
        Console.WriteLine($"saved {args[2]}: {alsKdoc.Layout.Pages.Count} pages, {alsKdoc.Layout.FlowRegions.Count} flow regions");
        break;
    }
    case "html":
        // The HTML file's folder is passed as the third argument.
        var html = HtmlConverter.Convert(File.ReadAllText(args[1]), null, Path.GetDirectoryName(Path.GetFullPath(args[1])));
        Out(2, html.Pdf);
        Console.WriteLine(html.Report);
        break;
    case "writers":
    {
        // Any supported file as the one layout document model, written through the export hub into each format.
        LayoutDocument dokument = DocumentConverter.ToLayoutDocument(In(1), args[1]) ?? throw new InvalidDataException("not readable");
        // The one layout document is exported once for each of nine extensions, as OUTBASE plus
        // the extension.
        foreach (string endung in new[] { ".pdf", ".html", ".md", ".epub", ".fb2", ".rtf", ".svg", ".idml", ".vsdx" })
            File.WriteAllBytes(args[2] + endung, DocumentExporter.Export(dokument, endung));
        Console.WriteLine($"wrote {args[2]}.pdf/.html/.md/.epub/.fb2/.rtf/.svg/.idml/.vsdx");
        break;
    }
    // An .idml input becomes a PDF; any other input is read as a PDF and written as IDML.
    case "idml" when Ext(args[1]) == ".idml":
        Out(2, IdmlToPdf.Convert(In(1)).Pdf);
        break;
    case "idml":
        Out(2, KdocToIdml.Write(PdfToLayoutDocument.Convert(In(1))).Idml);
        break;
    case "idml-more" when Ext(args[1]) == ".idml":
        // IDML → KDOC (with the reader's findings) → IDML
        var idmlKdoc = IdmlToKdoc.ConvertWithReport(In(1));
        // The reader's findings are printed before the IDML is written.
        foreach (var f in idmlKdoc.Report.Findings) Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        Out(2, KdocToIdml.Convert(idmlKdoc.Kdoc));
        break;
    case "idml-more" when Ext(args[1]) == ".pdf":
        Out(2, PdfToIdml.Convert(In(1)));
        break;
    case "idml-more":
        // plain text as a flow document, written by IdmlWriter
        Out(2, IdmlWriter.Write(FlowKdocImport.ReadText(In(1))));
        break;
    case "latex":
        var latex = LatexConverter.Convert(File.ReadAllText(args[1]),
            new LatexConversionOptions { BaseDirectory = Path.GetDirectoryName(Path.GetFullPath(args[1])) });
        foreach (var u in latex.Report.Unsupported) Console.WriteLine("  " + u);
        Out(2, latex.Pdf);
        break;
    case "fo":
        // fo FO OUT.pdf, or fo XML XSL OUT.pdf (the stylesheet turns the XML into XSL-FO)
        var fo = args.Length > 3 ? FoToPdf.ConvertXml(File.ReadAllText(args[1]), File.ReadAllText(args[2])) : FoToPdf.Convert(File.ReadAllText(args[1]));
        foreach (var m in fo.Report.Messages) Console.WriteLine("  " + m);
        // The output is always the last argument, whether one or two inputs are given.
        Out(args.Length - 1, fo.Pdf);
        break;
    case "generate":
        // An .xml input uses the XML generator, and anything else is taken as JSON; warnings print
        // even when generation fails and the job exits with 1.
        var erzeugt = Ext(args[1]) == ".xml" ? DocumentGenerator.GenerateFromXml(File.ReadAllText(args[1])) : DocumentGenerator.GenerateFromJson(File.ReadAllText(args[1]));
        foreach (var w in erzeugt.Warnings) Console.WriteLine("  " + w);
        if (erzeugt.Pdf is null) { Console.Error.WriteLine(erzeugt.Error); return 1; }
        Out(2, erzeugt.Pdf);
        break;
    // The guards on the input extension come before the guards on the output extension, so a
    // .docx, .pptx, .ps or .eps input always takes its own branch, whatever OUT is named.
    case "office" when Ext(args[1]) == ".docx":
        Out(2, DocxToPdf.Convert(In(1)).Pdf);
        break;
    case "office" when Ext(args[1]) == ".pptx":
        Out(2, PptxToPdf.Convert(In(1)));
        break;
    case "office" when Ext(args[1]) is ".ps" or ".eps":
        Out(2, PostScriptToDocx.Convert(File.ReadAllText(args[1])).Docx);
        break;
    // A PDF input is converted by OUT's extension: .odg, .docx, or ODF for anything else.
    case "office" when Ext(args[2]) == ".odg":
        Out(2, PdfToOdg.Convert(In(1)).Odg);
        break;
    case "office" when Ext(args[2]) == ".docx":
        var docx = PdfToDocx.Convert(In(1));
        foreach (var n in docx.Skipped) Console.WriteLine("  " + n);
        Out(2, docx.Docx);
        break;
    case "office":
        Out(2, PdfToOdf.Convert(In(1)).Odf);
        break;
    case "postscript":
        // Latin-1 maps each byte to one character, so bytes 128–255 in the PostScript reach the
        // converter unchanged.
        Out(2, PostScriptToPdf.Convert(File.ReadAllText(args[1], Encoding.Latin1)));
        break;
    case "metafile" when Ext(args[1]) == ".pdf":
        // A PDF becomes an EMF, and any other input is treated as a metafile and turned into a
        // PDF.
        var zeichnung = PdfToMetafile.Convert(In(1));
        foreach (var n in zeichnung.Notes) Console.WriteLine("  " + n);
        Out(2, MetafileWriter.WriteEmf(zeichnung));
        break;
    case "metafile":
        Out(2, MetafileToPdf.Convert(In(1)));
        break;
    case "svg" when Ext(args[1]) == ".pdf":
        // Only page index 0 is written as SVG, and the notes print after the file is written.
        Out(2, LayoutSvgWriter.Write(PdfToLayoutDocument.Convert(In(1)), 0, out var svgNotes));
        foreach (var n in svgNotes) Console.WriteLine("  " + n);
        break;
    case "svg-glyph":
    {
        // svg-glyph SVG: the drawn shapes as one glyph outline in font units (1000 per em)
        var glyphe = Wellavik.PDFTools.Svg.SvgGlyphImport.FromSvg(In(1));
        // The bounds come back as a tuple, printed with one decimal.
        var (minX, minY, maxX, maxY) = glyphe.Bounds();
        Console.WriteLine($"contours {glyphe.Contours.Count}, segments {glyphe.Contours.Sum(c => c.Segments.Count)}, advance {glyphe.AdvanceWidth}, bounds {minX:0.#} {minY:0.#} {maxX:0.#} {maxY:0.#}");
        break;
    }
    case "svg":
        // Any other SVG input goes through the general converter, which throws when it returns
        // null.
        Out(2, DocumentConverter.ToPdf(In(1), args[1]) ?? throw new InvalidDataException("SVG not readable"));
        break;
    case "flow":
    {
        // flow EPS SVG OUT.pdf: a flow document with 013's special frames (layer, QR barcode, SVG, EPS, form fields)
        FlowDocument fluss = new(PageSize.A4);
        // The layer is created before any content, and its name is printed in the closing
        // paragraph.
        var ebene = Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.AddLayer(fluss, "Hinweise");
        fluss.Heading("Fachrahmen", 1).Paragraph("Ein Absatz vor den Rahmen.");
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.Barcode(fluss, AlnoTo.Barcode.BarcodeSymbol.FromQr(AlnoTo.Barcode.QrCodeEncoder.Encode("https://example.org/fluss", new AlnoTo.Barcode.QrEncodeOptions())),
            new AlnoTo.Layout.Barcode.BarcodeRenderOptions { ModuleSize = 1 });
        // The SVG frame is 120 by 80 and the EPS frame 150 by 75.
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.Svg(fluss, In(2), 120, 80, altText: "SVG-Grafik");
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.Eps(fluss, File.ReadAllText(args[1]), 150, 75, "EPS-Grafik");
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.FormField(fluss, Wellavik.PDFTools.Layout.FormFieldFrame.TextField("name", 200, 20, new TextFieldOptions { Value = "Muster" }));
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.FormField(fluss, Wellavik.PDFTools.Layout.FormFieldFrame.CheckBox("ok", 14));
        Wellavik.PDFTools.Layout.FlowDocumentFachrahmen.FormField(fluss, Wellavik.PDFTools.Layout.FormFieldFrame.ComboBox("farbe", 120, 20, ["rot", "gruen"], new ComboBoxOptions { SelectedValue = "gruen" }));
        fluss.Paragraph("Ende; Ebene " + ebene.Name + ".");
        // The third argument is the output PDF.
        Out(3, FlowDocumentPdf.Build(fluss));
        break;
    }
    case "kdoc":
        // The frame demo's return value becomes the exit code; a fifth argument names a maths
        // font.
        return KdocFachrahmen(args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : null);
    case "kdoc-pdf":
    {
        // kdoc-pdf DIR OUT.pdf | kdoc-pdf FILE.kdocx PASSWORD OUT.pdf: loads a KDOC through 010 and draws it to PDF
        var geladen = args.Length > 3 ? KdocFolder.LoadEncrypted(args[1], args[2]) : KdocFolder.Load(args[1]);
        foreach (var fund in geladen.LoadReport.Findings) Console.WriteLine($"  {fund}");
        // The type names of all page objects print on one line.
        Console.WriteLine($"  {string.Join(", ", geladen.Layout.Pages.SelectMany(p => p.Objects).Select(o => o.GetType().Name))}");
        Out(args.Length - 1, LayoutDocumentPdf.Render(geladen.Layout));
        break;
    }
    case "overlay":
    {
        // overlay OUT.pdf: a layout page with bleed and pasteboard, notes, a highlight, a square, a redaction mark and a
        // signature field; 016 renders it and hands it to 013's registered post-processor (PageOverlayWriter.Apply)
        LayoutDocument auflage = new() { Title = "Overlays", DefaultBleed = PageBleed.Uniform(3, LengthUnit.Millimeters), DefaultPasteboard = PageBleed.Uniform(10, LengthUnit.Millimeters) };
        // The document has a 3 mm bleed and a 10 mm pasteboard, and the single page is A5.
        LayoutPage blatt = auflage.AddPage(PageSize.A5);
        blatt.Add(new TextFrame("Text mit Anmerkungen", new TextStyle(Font: AlnoTo.Fonts.StandardFont.Helvetica, FontSize: 14)) { X = 40, Y = 500, FrameSize = new Size(300, 30) });
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Note, X0 = 40, Y0 = 450, X1 = 60, Y1 = 470, Contents = "Notiz", Author = "J31", Id = "n1" });
        // The second note answers the first by ReplyToId, which matches the first note's Id "n1".
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Note, X0 = 80, Y0 = 450, X1 = 100, Y1 = 470, Contents = "Antwort", ReplyToId = "n1" });
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Highlight, X0 = 40, Y0 = 500, X1 = 200, Y1 = 520, Color = [1, 1, 0] });
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Square, X0 = 40, Y0 = 300, X1 = 200, Y1 = 400, Color = [1, 0, 0], Contents = "Kasten" });
        blatt.RedactionMarks.Add(new LayoutRedactionMark { X0 = 220, Y0 = 300, X1 = 300, Y1 = 340, FillColor = [0, 0, 0] });
        blatt.SignatureFields.Add(new LayoutSignatureField { FieldName = "Unterschrift", X0 = 40, Y0 = 100, X1 = 240, Y1 = 150, Reason = "Freigabe" });
        // The output is args[1], since this job takes no input file.
        Out(1, LayoutDocumentPdf.Render(auflage));
        break;
    }
    case "watermark":
    {
        // watermark TEXT OUT.png: the text as a white-on-transparent raster (PhotoTextWatermark.Render)
        var marke = Wellavik.PDFTools.PhotoRendering.PhotoTextWatermark.Render(new(args[1], Red: 200, Green: 0, Blue: 0));
        // The raster's Pixels hold four bytes per pixel, RGBA, which are split into an RGB array
        // and an alpha array.
        byte[] rgb = new byte[marke.Width * marke.Height * 3], alpha = new byte[marke.Width * marke.Height];
        // Pixel i is read from offset 4i; pixel 2, for example, reads bytes 8–11 and writes
        // rgb[6..8] and alpha[2].
        for (int i = 0; i < alpha.Length; i++) { rgb[i * 3] = marke.Pixels[i * 4]; rgb[i * 3 + 1] = marke.Pixels[i * 4 + 1]; rgb[i * 3 + 2] = marke.Pixels[i * 4 + 2]; alpha[i] = marke.Pixels[i * 4 + 3]; }
        Out(2, AlnoTo.Imaging.PngEncoder.WriteTrueColor(marke.Width, marke.Height, rgb, 3, alpha));
        break;
    }
    case "ipp-serve":
        // The server loop runs until the process ends.
        await IppServe(int.Parse(args[1]));
        break;
    case "mdns" when args.Length > 2:
    {
        // mdns read WIRE.bin: a DNS message from another tool, read and printed.
        DnsMessage m = DnsMessageReader.Read(In(2));
        // Answers, authority and additional records all print, and TXT data prints as its entries
        // joined by " | ".
        Console.WriteLine($"id={m.Header.Id} response={m.Header.IsResponse} aa={m.Header.AuthoritativeAnswer} rcode={m.Header.ResponseCode}");
        foreach (var q in m.Questions) Console.WriteLine($"  Q {q.Name} {q.Type} {q.Class} QU={q.UnicastResponseRequested}");
        foreach (var r in m.Answers.Concat(m.Authority).Concat(m.Additional))
            Console.WriteLine($"  RR {r.Name} {r.Type} {r.Class} flush={r.CacheFlush} ttl={r.Ttl} {(r.Data is DnsTxtData t ? string.Join(" | ", t.Entries) : r.Data)}");
        break;
    }
    case "mdns":
    {
        // One mDNS question for NAME (PTR), written and read back; then an answer with PTR, SRV, TXT, A and AAAA
        // records for the instance "wellavik.NAME" (both messages as hex, the answer also as mdns-answer.bin).
        DnsMessage frage = new(new DnsMessageHeader(0, false, 0, false, false, false, false, 0),
            [new DnsQuestion(DnsName.Parse(args[1]), DnsRecordType.PTR, DnsRecordClass.Internet, false)], [], [], []);
        // The question is written to wire bytes, printed as hex and read back to show that it
        // survives the round trip.
        byte[] draht = DnsMessageWriter.Write(frage);
        Console.WriteLine(Convert.ToHexString(draht));
        foreach (var q in DnsMessageReader.Read(draht).Questions) Console.WriteLine($"  {q.Name} {q.Type} {q.Class}");
        // The instance name is "wellavik." in front of the given service name, and the SRV and
        // address records point at wellavik.local.
        DnsName dienst = DnsName.Parse(args[1]), instanz = DnsName.Parse("wellavik." + args[1]), rechner = DnsName.Parse("wellavik.local");
        // The SRV record gives port 631, the well-known IPP port; the A and AAAA records in the
        // additional section give the IPv4 and IPv6 loopback addresses.
        DnsMessage antwort = new(new DnsMessageHeader(0, true, 0, true, false, false, false, 0), [],
            [new DnsResourceRecord(dienst, DnsRecordClass.Internet, false, 4500, new DnsPtrData(instanz)),
             new DnsResourceRecord(instanz, DnsRecordClass.Internet, true, 120, new DnsSrvData(0, 0, 631, rechner)),
             new DnsResourceRecord(instanz, DnsRecordClass.Internet, true, 4500, new DnsTxtData(["txtvers=1", "rp=ipp/print", "pdl=application/pdf"]))],
            [],
            [new DnsResourceRecord(rechner, DnsRecordClass.Internet, true, 120, new DnsAData(IPAddress.Parse("127.0.0.1"))),
             new DnsResourceRecord(rechner, DnsRecordClass.Internet, true, 120, new DnsAaaaData(IPAddress.IPv6Loopback))]);
        byte[] antwortDraht = DnsMessageWriter.Write(antwort);
        File.WriteAllBytes("mdns-answer.bin", antwortDraht);
        Console.WriteLine(Convert.ToHexString(antwortDraht));
        // "is var g" always matches, so the empty branch is never used; the pattern only gives the
        // read message a name, and its answers and additional records print.
        foreach (var r in DnsMessageReader.Read(antwortDraht) is var g ? g.Answers.Concat(g.Additional) : [])
            Console.WriteLine($"  {r.Name} {r.Type} {r.Class} flush={r.CacheFlush} ttl={r.Ttl} {(r.Data is DnsTxtData t ? string.Join(" | ", t.Entries) : r.Data)}");
        break;
    }
    case "fundgrube":
        // fundgrube [FILE]: FILE is first converted to KDOC; an input whose conversion leaves gaps is kept in the
        // Fundgrube (folder from WELLAVIK_PDFTOOLS_FUNDGRUBE). Then every kept input is listed.
        if (args.Length > 1)
            Console.WriteLine(DocumentConverter.ToKdocDocument(In(1), args[1]) is null ? "no document" : "converted");
        // The listing runs whether or not a file was given.
        foreach (var fund in FundgrubeAblage.AusUmgebung().Auflisten()) Console.WriteLine($"{fund.Kennung} {fund.Bytes} {fund.Geaendert:u} {fund.Akte}");
        break;
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
// Each break in the switch ends here with exit code 0.
return 0;

// kdoc EPS SVG MUSICXML OUTDIR [MATHFONT]: one page with each special frame of 013 (barcode, QR bill, form fields, SVG,
// EPS, music, formula), saved as a KDOC folder and as an encrypted .kdocx through 010, each loaded back and drawn to PDF.
// A frame that cannot be set here is named and left out.
static int KdocFachrahmen(string eps, string svg, string musicXml, string ziel, string? matheSchrift)
{
    // The page mode and the viewer preferences are set on the document, so both pass through every
    // save and load below.
    LayoutDocument dokument = new() { Title = "Fachrahmen" };
    dokument.PageMode = PdfPageMode.UseOutlines;
    dokument.ViewerPreferences = new ViewerPreferences { DisplayDocTitle = true, FitWindow = true };
    LayoutPage seite = dokument.AddPage(PageSize.A4);
    // Setze calls the factory twice, once for a probe page and once for the real page, so each
    // placement gets its own object with position and size set afterwards.
    void Setze(string art, Func<LayoutObject> rahmen, double x, double y, double b, double h)
    {
        try
        {
            LayoutObject Neu() { LayoutObject o = rahmen(); o.X = x; o.Y = y; o.FrameSize = new Size(b, h); return o; }
            // Drawn once alone first, so that a frame that fails only when drawn is named here.
            LayoutDocument probe = new();
            probe.AddPage(PageSize.A4).Add(Neu());
            LayoutDocumentPdf.Render(probe);
            seite.Add(Neu());
            Console.WriteLine($"  {art}: set");
        }
        catch (Exception e) { Console.WriteLine($"  {art}: left out ({e.GetType().Name}: {e.Message.Split('\n')[0]} {e.StackTrace?.Split('\n')[0].Trim()})"); }
    }
    Setze("barcode", () => new AlnoTo.Layout.Barcode.BarcodeFrame(AlnoTo.Barcode.BarcodeSource.Create(AlnoTo.Barcode.BarcodeSymbology.Qr, "https://example.org/kdoc"), new AlnoTo.Layout.Barcode.BarcodeRenderOptions { ModuleSize = 1 }), 40, 700, 100, 100);
    Setze("qrBill", () => new AlnoTo.Rechnung.QrBill.SwissQrBillFrame(new AlnoTo.Barcode.SwissQrBill
    {
        Iban = "CH4431999123000889012", Amount = 12.50m, ReferenceType = AlnoTo.Barcode.SwissQrReferenceType.NoReference,
        Creditor = AlnoTo.Barcode.SwissQrAddress.Structured("Lieferant GmbH", "Bahnhofstrasse", "1", "8001", "Zuerich", "CH"),
    }), 0, 0, 595, 298);
    Setze("formField text", () => Wellavik.PDFTools.Layout.FormFieldFrame.TextField("name", 200, 20, new TextFieldOptions { Value = "Muster" }), 160, 760, 200, 20);
    Setze("formField checkbox", () => Wellavik.PDFTools.Layout.FormFieldFrame.CheckBox("ok", 14), 160, 730, 14, 14);
    Setze("svg", () => new Wellavik.PDFTools.Layout.SvgFrame(File.ReadAllBytes(svg)) { SourcePath = "resources/bild.svg" }, 380, 700, 120, 80);
    Setze("eps", () => new Wellavik.PDFTools.Layout.EpsFrame(File.ReadAllText(eps)) { SourcePath = "resources/grafik.eps" }, 40, 560, 150, 75);
    // The score is read once, and both music frames share it.
    var partitur = MusicXmlReader.Read(File.ReadAllBytes(musicXml)).Score;
    Setze("music (bare staves)", () => new Wellavik.PDFTools.Layout.MusicFrame(partitur) { SuppressMusicFont = true }, 220, 520, 330, 120);
    Setze("music (bundled font)", () => new Wellavik.PDFTools.Layout.MusicFrame(partitur), 220, 380, 330, 120);
    // The formula frame is attempted only when a maths font file was given.
    if (matheSchrift is not null)
        Setze("formula", () => new AlnoTo.Layout.Formel.FormulaFrame("E = mc^2", new AlnoTo.Layout.Formel.FormulaOptions(File.ReadAllBytes(matheSchrift), 14)) { MathFontPath = "resources/math.otf" }, 40, 400, 150, 40);
    KdocDocument kdoc = new(dokument);
    string ordner = Path.Combine(ziel, "fachrahmen.kdoc"), behaelter = Path.Combine(ziel, "fachrahmen.kdocx");
    try
    {
        KdocFolder.Save(kdoc, ordner);
        // The file listing is sorted ordinally, so it prints in the same order on every platform.
        foreach (var datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            Console.WriteLine($"  {Path.GetRelativePath(ordner, datei)} {new FileInfo(datei).Length} bytes");
        KdocDocument geladen = KdocFolder.Load(ordner);
        foreach (var fund in geladen.LoadReport.Findings) Console.WriteLine($"  load: {fund}");
        Console.WriteLine($"  loaded: {string.Join(", ", geladen.Layout.Pages[0].Objects.Select(o => o.GetType().Name))}");
        File.WriteAllBytes(Path.Combine(ziel, "kdoc.pdf"), LayoutDocumentPdf.Render(geladen.Layout));
        KdocFolder.SaveEncrypted(kdoc, behaelter, "geheim");
        Console.WriteLine($"  {Path.GetFileName(behaelter)} {new FileInfo(behaelter).Length} bytes");
        // Loading with the wrong password is expected to throw; if it does not, "accepted" prints.
        try { KdocFolder.LoadEncrypted(behaelter, "falsch"); Console.WriteLine("  wrong password: accepted"); }
        catch (Exception e) { Console.WriteLine($"  wrong password: {e.GetType().Name}"); }
        KdocDocument entschluesselt = KdocFolder.LoadEncrypted(behaelter, "geheim");
        Console.WriteLine($"  decrypted: {string.Join(", ", entschluesselt.Layout.Pages[0].Objects.Select(o => o.GetType().Name))}");
        File.WriteAllBytes(Path.Combine(ziel, "kdocx.pdf"), LayoutDocumentPdf.Render(entschluesselt.Layout));
        Console.WriteLine($"wrote {Path.Combine(ziel, "kdoc.pdf")} and {Path.Combine(ziel, "kdocx.pdf")}");
        return 0;
    }
    catch (KdocException e)
    {
        // Only a KdocException is turned into exit code 1; any other exception propagates.
        Console.WriteLine($"refused: {e.Message}");
        foreach (var fund in e.Report?.Findings ?? []) Console.WriteLine($"  {fund}");
        return 1;
    }
}

// The host's part for IPP: an HTTP listener on loopback that hands each request to IppPrintService.Handle.
static async Task IppServe(int port)
{
    IppPrintService dienst = new(new IppPrinterAttributes("wellavik"));
    using HttpListener listener = new();
    // Loopback only; IPP clients name the host "localhost" or "127.0.0.1".
    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    listener.Prefixes.Add($"http://localhost:{port}/");
    listener.Start();
    // The set holds the ids of the jobs already written, so each completed job is saved once,
    // however many requests follow.
    HashSet<int> geschrieben = [];
    Console.WriteLine($"IPP on http://127.0.0.1:{port}/ (Ctrl+C ends)");
    // The loop has no exit; an exception other than IppProtocolException ends the server.
    while (true)
    {
        HttpListenerContext kontext = await listener.GetContextAsync();
        using MemoryStream anfrage = new();
        // The whole request body is buffered, because IppReader parses a byte array.
        await kontext.Request.InputStream.CopyToAsync(anfrage);
        IppMessage antwort;
        // A request that is no IPP message (a plain GET, a cut body) is answered 400 Bad Request; serving goes on.
        try { antwort = dienst.Handle(IppReader.Read(anfrage.ToArray()), kontext.Request.RemoteEndPoint?.Address.ToString()); }
        catch (IppProtocolException e)
        {
            // Only the method and path are logged, and the 400 response is sent without a body.
            Console.WriteLine($"{kontext.Request.HttpMethod} {kontext.Request.Url?.AbsolutePath}: 400, {e.Message}");
            kontext.Response.StatusCode = 400;
            kontext.Response.Close();
            continue;
        }
        // The host delivers each finished job: here as ipp-job-N.pdf in the current folder.
        foreach (IppJob fertig in dienst.Queue.List().Where(j => j.State == IppJobState.Completed && geschrieben.Add(j.JobId)))
            File.WriteAllBytes($"ipp-job-{fertig.JobId}.pdf", fertig.Document.ToArray());
        // Finished jobs are saved before the response is written; the Where calls Add only for
        // completed jobs, because && stops at the first false test.
        byte[] bytes = IppWriter.Write(antwort);
        kontext.Response.ContentType = "application/ipp";
        // The content length is set before the body is written.
        kontext.Response.ContentLength64 = bytes.Length;
        await kontext.Response.OutputStream.WriteAsync(bytes);
        kontext.Response.Close();
    }
}

// A score as text, one measure a line: clef, key, time, barlines, volta, then each voice's notes and rests.
static string Beschreibe(Score score)
{
    // Two scores compare equal in the round trips when their Beschreibe text is equal, so anything
    // not printed here is never counted as a difference.
    var text = new StringBuilder();
    foreach (var part in score.Parts)
    {
        // Each part line shows its instrument's transposition as diatonic steps/semitones.
        text.AppendLine($"  {part.Name} ({part.Instrument.Transposition.DiatonicSteps}/{part.Instrument.Transposition.Semitones})");
        foreach (var m in part.Measures)
        {
            // Empty clef, key or time values print as blanks, so the fields keep their positions.
            text.Append($"    {m.Number}: {m.Clef?.Kind} {m.Key?.Fifths} {m.Time?.Beats}/{m.Time?.BeatType} |{m.BarlineLeft}..{m.BarlineRight}| x{m.RepeatTimes} {m.Volta}");
            // Each voice becomes one bracketed group. A chord joins its pitches with "+", and any
            // positive alteration prints "#", so F with Alter 1 in octave 4 gives F#4. Each dot
            // appends a ".", a tie appends "~" and the tie mode, and each tuplet appends
            // "(actual:normal position)".
            foreach (var v in m.Voices)
                text.Append(" [" + string.Join(" ", v.Elements.Select(e => e switch
                {
                    Note n => string.Join("+", n.Pitches.Select(p => $"{p.Step}{(p.Alter > 0 ? "#" : p.Alter < 0 ? "b" : "")}{p.Octave}")) + $":{n.Duration.Value}{new string('.', n.Duration.Dots)}"
                        + (n.Tie != TieMode.None ? "~" + n.Tie : "") + string.Concat(n.Tuplets.Select(t => $"({t.ActualNotes}:{t.NormalNotes} {t.Position})")),
                    MusicRest r => $"r:{r.Duration.Value}{(r.FullMeasure ? " full" : "")}{(r.MultiMeasureCount > 1 ? " x" + r.MultiMeasureCount : "")}",
                    _ => e.GetType().Name,
                })) + "]");
            // Each measure ends with exactly one line break.
            text.AppendLine();
        }
    }
    return text.ToString();
}

// Levenshtein distance: the character edits between what was written and what was read.
static int Abstand(string a, string b)
{
    // Only one row of the distance table is kept; it starts as 0..|b|, the distance from the empty
    // prefix of a to each prefix of b.
    var zeile = Enumerable.Range(0, b.Length + 1).ToArray();
    for (int i = 1; i <= a.Length; i++)
    {
        // links keeps the diagonal value from the row before, and zeile[0]++ sets the new row's
        // first cell to i.
        int links = zeile[0]++, neu;
        for (int j = 1; j <= b.Length; j++, links = neu)
        {
            // The old zeile[j] is saved before it is overwritten, because it becomes the diagonal
            // for j + 1.
            neu = zeile[j];
            // The three options are deletion, insertion and substitution, and the last costs 0
            // when the characters match. For "ab" against "b" the result is 1.
            zeile[j] = Math.Min(Math.Min(zeile[j] + 1, zeile[j - 1] + 1), links + (a[i - 1] == b[j - 1] ? 0 : 1));
        }
    }
    return zeile[b.Length];
}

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

// dotnet run --project examples/013_WellavikPDFTools -- JOB INPUT... (each job writes OUT or prints its result)
if (args.Length < 1)
{
    Console.Error.WriteLine("JOB: archives list|extract|create ... | visio VSDX|MODEL.json OUT | music MUSICXML OUT.pdf | musicxml MUSICXML OUTDIR"
        + " | midi MID OUT.pdf | omr IMAGE|PDF | forms PDF NAME=VALUE... OUT | fdf PDF OUT.fdf | edit PDF FIND REPLACE OUT"
        + " | annotate PDF OUT | sign PDF OUT | verify PDF | pdfa PDF ICC OUT | pdfua PDF | tag PDF OUT | split PDF PAGE OUT1 OUT2"
        + " | merge OUT PDF... | import PDF OUTDIR | convert FILE OUT.pdf | html HTML OUT.pdf | writers FILE OUTBASE | idml IDML|PDF OUT"
        + " | latex TEX OUT.pdf | fo FO OUT.pdf | generate JSON OUT.pdf | office FILE OUT | postscript PS OUT.pdf | metafile EMF|WMF|PDF OUT"
        + " | svg SVG|PDF OUT | ipp-serve PORT | mdns NAME | fundgrube");
    return 2;
}
byte[] In(int i) => File.ReadAllBytes(args[i]);
void Out(int i, byte[] bytes) { File.WriteAllBytes(args[i], bytes); Console.WriteLine($"wrote {args[i]}: {bytes.Length} bytes"); }
string Ext(string name) => Path.GetExtension(name).ToLowerInvariant();

switch (args[0])
{
    case "archives" when args[1] == "list":
        foreach (ArchiveEntry e in ArchiveReader.List(In(2), args[2], args.Length > 3 ? args[3] : null))
            Console.WriteLine($"{e.Size,10} {e.Modified:yyyy-MM-dd HH:mm} {e.Name}{(e.IsDirectory ? "/" : "")}");
        break;
    case "archives" when args[1] == "extract":
        foreach (var (e, inhalt) in ArchiveReader.ExtractAll(In(2), args[2], args.Length > 4 ? args[4] : null))
        {
            if (e.IsDirectory) continue;
            string ziel = Path.GetFullPath(Path.Combine(args[3], e.Name));
            if (!ziel.StartsWith(Path.GetFullPath(args[3]), StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            File.WriteAllBytes(ziel, inhalt);
            Console.WriteLine($"{inhalt.Length,10} {e.Name}");
        }
        break;
    case "archives" when args[1] == "create":
        // archives create FORMAT FOLDER OUT (FORMAT: Zip, Tar, TarGZip, SevenZip, Cpio, Iso ...)
        File.WriteAllBytes(args[4], ArchiveWriter.CreateFromFolder(args[3], Enum.Parse<ArchiveFormat>(args[2], true)));
        Console.WriteLine($"wrote {args[4]}");
        break;
    case "visio" when Ext(args[1]) == ".json":
        var modell = VisioModelDiagramJson.Parse(File.ReadAllText(args[1]));
        foreach (var befund in VisioModelDiagram.Pruefe(modell).Findings) Console.WriteLine("check: " + befund);
        Out(2, VisioModelDiagram.ToVsdx(modell));
        break;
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
        var partitur = gelesen.Score;
        foreach (var n in gelesen.Report.Notes) Console.WriteLine($"  read {n.Code}: {n.Message}");
        byte[] geschrieben = MusicXmlWriter.Write(partitur);
        File.WriteAllBytes(Path.ChangeExtension(args[2], ".musicxml"), geschrieben);
        string vorher = Beschreibe(partitur), nachher = Beschreibe(MusicXmlReader.Read(geschrieben).Score);
        Console.Write(vorher);
        Console.WriteLine(vorher == nachher ? "round trip: same score" : "round trip differs:\n" + nachher);
        var gesetzt = ScoreEngraver.Engrave(partitur);
        Console.WriteLine($"engraved: {gesetzt.Systems.Count} systems on {gesetzt.Pages.Count} pages, glyphs {string.Join(" ", gesetzt.Systems.SelectMany(s => s.Glyphs).GroupBy(g => g.GlyphName).Select(g => g.Key + "×" + g.Count()))}");
        bool ohneSchrift = args.Contains("--no-font");
        var musik = MusicPdf.Render(partitur, new MusicPdfOptions { SuppressMusicFont = ohneSchrift });
        Out(2, musik.Pdf);
        if (!ohneSchrift) Console.WriteLine($"music font: {(BundledMusicFont.Font is { } font ? font.KnownGlyphCount + " SMuFL glyphs" : "none")}");
        foreach (var n in musik.Report.Notes) Console.WriteLine($"  engraving {n.Code}: {n.Message}");
        var spiel = MusicPlayback.Build(partitur);
        Console.WriteLine($"playback: measure order {string.Join(",", spiel.MeasureOrder.Select(m => m + 1))}, {spiel.TotalQuarters} quarters, {spiel.Tones.Count} tones");
        foreach (var t in spiel.Tones) Console.WriteLine($"  part {t.PartIndex} at {t.StartQuarters:0.###} len {t.DurationQuarters:0.###} midi {t.MidiNumber} vel {t.Velocity}");
        foreach (var n in spiel.Report.Notes) Console.WriteLine($"  playback {n.Code}: {n.Message}");
        for (int i = 0; i < partitur.Parts.Count; i++)
        {
            var stimme = PartExtractor.Extract(partitur, i, concertPitch: true);
            Console.Write($"part {i} at concert pitch:\n{Beschreibe(stimme)}");
            File.WriteAllBytes(Path.ChangeExtension(args[2], $".part{i}.musicxml"), MusicXmlWriter.Write(stimme));
        }
        var bratsche = new Instrument("Viola", "Va.", Clef.Alto, new Pitch(Step.C, 3), new Pitch(Step.E, 6), Transposition.None, 1) { Family = InstrumentFamily.Strings };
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
        KdocFolder.Save(kdoc, args[2]);
        var geladen = KdocFolder.Load(args[2]);
        var zurueck = KdocToMusicXml.Convert(geladen.Layout);
        Console.WriteLine($"saved {args[2]}; music frames after reload: {geladen.Layout.Pages.SelectMany(p => p.Objects).OfType<Wellavik.PDFTools.Layout.MusicFrame>().Count()}");
        if (zurueck is not null) File.WriteAllBytes(Path.Combine(args[2], "zurueck.musicxml"), zurueck.MusicXml);
        foreach (var hinweis in zurueck?.Weggelassen ?? []) Console.WriteLine($"  left out: {hinweis}");
        if (zurueck is not null) Console.WriteLine(Beschreibe(MusicXmlReader.Read(In(1)).Score) == Beschreibe(MusicXmlReader.Read(zurueck.MusicXml).Score) ? "score after .kdoc: same" : "score after .kdoc differs");
        break;
    }
    case "midi":
    {
        // midi MID OUT.pdf [--no-font]: the score MidiScoreConverter makes, then its PDF (MidiToPdf takes the bundled font).
        var ausMidi = MidiScoreConverter.Convert(Wellavik.PDFTools.Midi.MidiFileReader.Read(In(1)));
        Console.Write(Beschreibe(ausMidi.Score));
        foreach (var n in ausMidi.Report.Notes) Console.WriteLine($"  {n.Code}: {n.Message}");
        Out(2, args.Contains("--no-font") ? MusicPdf.Render(ausMidi.Score, new MusicPdfOptions { SuppressMusicFont = true }).Pdf : MidiToPdf.Convert(In(1)).Pdf);
        break;
    }
    case "omr":
        var erkannt = Ext(args[1]) == ".pdf" ? MusicOcr.RecognizeFromPdf(In(1)) : MusicOcr.Recognize(In(1));
        Console.WriteLine($"staves {erkannt.StaffCount}, parts {erkannt.Score.Parts.Count}");
        foreach (var n in erkannt.Report.Notes) Console.WriteLine($"  {n.Code}: {n.Message}");
        break;
    case "ocr":
    {
        // ocr FONT.t1 MODEL.json [STEPS [RATE]]: trains a small CRNN line model (Ocr/Sequence) on lines of random letters
        // rendered with a Type 1 font, saves and loads it, then reads sentences it did not train on.
        var schrift = AlnoTo.Fonts.Type1FontProgram.TryParse(In(1), null, null) ?? throw new InvalidDataException("no Type 1 font program");
        int schritte = args.Length > 3 ? int.Parse(args[3]) : 3000;
        const string Buchstaben = "abcdefghijklmnopqrstuvwxyz ";
        const int Hoehe = 24;
        var zufall = new Wellavik.PDFTools.Ocr.DeterministicRandom(7);
        var netz = new Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel(Buchstaben.Select(c => (int)c).ToArray(), Hoehe, 12, 4, 3, 2, 1, 48);
        double[][] Zeile(string text) => Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel.NormalizeHeight(Wellavik.PDFTools.Ocr.Sequence.LineRasterizer.Render(schrift, text, 24), Hoehe);
        double verlust = 0, lernrate = args.Length > 4 ? double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture) : 0.02;
        for (int i = 1; i <= schritte; i++)
        {
            string text = new(Enumerable.Range(0, 4 + (int)(zufall.NextDouble() * 8)).Select(_ => Buchstaben[(int)(zufall.NextDouble() * Buchstaben.Length)]).ToArray());
            text = text.Trim() is { Length: > 0 } t ? t : "a";
            verlust += Wellavik.PDFTools.Ocr.Sequence.SequenceTrainer.TrainStep(netz, Zeile(text), netz.ToLabels(text), lernrate);
            if (i % 500 == 0) { Console.WriteLine($"step {i}: mean CTC loss {verlust / 500:0.###}"); verlust = 0; }
        }
        using (var ziel = File.Create(args[2])) netz.Save(ziel);
        Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel geladen;
        using (var quelle = File.OpenRead(args[2])) geladen = Wellavik.PDFTools.Ocr.Sequence.CrnnConvLineModel.Load(quelle);
        int fehler = 0, zeichen = 0;
        foreach (string satz in new[] { "the quick brown fox", "jumps over a lazy dog", "wellavik reads lines" })
        {
            string gelesen = geladen.Recognize(Zeile(satz));
            int abstand = Abstand(satz, gelesen);
            fehler += abstand; zeichen += satz.Length;
            Console.WriteLine($"  '{satz}' -> '{gelesen}' ({abstand} edits)");
        }
        Console.WriteLine($"saved and loaded {args[2]} ({new FileInfo(args[2]).Length} bytes, {geladen.ParameterCount} parameters); character accuracy {100.0 * (zeichen - fehler) / zeichen:0.#} %");
        break;
    }
    case "forms":
    {
        var werte = args[2..^1].Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
        var gefuellt = PdfFormFiller.Fill(In(1), werte);
        Console.WriteLine($"{gefuellt.Status}: filled {string.Join(",", gefuellt.Filled)}; missed {string.Join(",", gefuellt.Missed)}");
        if (gefuellt.Bytes is { } b) Out(args.Length - 1, b);
        Console.WriteLine(FormDataExport.ToJson(gefuellt.Bytes ?? In(1)));
        break;
    }
    case "fdf":
    {
        FormDataSet daten = new();
        foreach (var feld in System.Text.Json.JsonDocument.Parse(FormDataExport.ToJson(In(1))).RootElement.EnumerateArray())
            daten.Set(feld.GetProperty("name").GetString()!, feld.GetProperty("value").ToString());
        Out(2, FdfWriter.Write(daten));
        foreach (var (name, wert) in FdfReader.Read(In(2)).Fields) Console.WriteLine($"  {name} = {wert}");
        break;
    }
    case "edit":
        var bearbeitet = PdfTextEditor.EditText(In(1), args[2], args[3]);
        Console.WriteLine($"replacements {bearbeitet.Replacements}; {string.Join("; ", bearbeitet.Notes)}");
        Out(4, bearbeitet.Pdf);
        break;
    case "annotate":
        Out(2, PdfShapeAnnotator.AddRectangle(In(1), 0, 72, 72, 288, 144, new ShapeOptions(Color: [1, 0, 0], Contents: "Beispiel")));
        break;
    case "sign":
    {
        // A self-signed RSA certificate made here; a real signer passes its own.
        using RSA schluessel = RSA.Create(2048);
        CertificateRequest anfrage = new("CN=Wellavik Beispiel", schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Out(2, PdfSigner.Sign(In(1), new SignatureOptions { Certificate = zertifikat }));
        break;
    }
    case "verify":
        var stempel = TimestampVerifier.Verify(In(1));
        Console.WriteLine($"document timestamps: {stempel.Count}");
        foreach (var s in stempel) Console.WriteLine($"  {s.FieldName}: {s.TsaSubject} valid={s.SignatureValid} imprint={s.ImprintMatches}");
        break;
    case "pdfa":
    {
        var absicht = new OutputIntent("sRGB IEC61966-2.1") { IccProfile = In(2), IccComponents = 3, RegistryName = OutputIntent.IccRegistryName };
        var pdfa = PdfAConverter.Convert(In(1), absicht);
        Console.WriteLine($"success {pdfa.Success} {pdfa.Error}; fixups: {string.Join("; ", pdfa.Fixups)}");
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
        var (erster, zweiter) = PdfSplitter.SplitAt(In(1), int.Parse(args[2]));
        Out(3, erster);
        Out(4, zweiter);
        break;
    case "merge":
        Out(1, PdfMerger.Merge(args[2..].Select(a => (ReadOnlyMemory<byte>)File.ReadAllBytes(a)).ToList(), new MergeOptions()));
        break;
    case "import":
        var layout = PdfToLayoutDocument.Convert(In(1));
        KdocFolder.Save(new KdocDocument(layout), args[2]);
        Console.WriteLine($"{layout.Pages.Count} pages, {layout.Pages.Sum(p => p.Objects.Count)} objects -> {args[2]}");
        break;
    case "convert":
        var pdf = DocumentConverter.ToPdf(In(1), args[1]);
        if (pdf is null) { Console.Error.WriteLine("not converted"); return 1; }
        Out(2, pdf);
        break;
    case "html":
        var html = HtmlConverter.Convert(File.ReadAllText(args[1]), null, Path.GetDirectoryName(Path.GetFullPath(args[1])));
        Out(2, html.Pdf);
        Console.WriteLine(html.Report);
        break;
    case "writers":
    {
        // Any supported file as the one layout document model, written through the export hub into each format.
        LayoutDocument dokument = DocumentConverter.ToLayoutDocument(In(1), args[1]) ?? throw new InvalidDataException("not readable");
        foreach (string endung in new[] { ".pdf", ".html", ".md", ".epub", ".fb2", ".rtf", ".svg", ".idml", ".vsdx" })
            File.WriteAllBytes(args[2] + endung, DocumentExporter.Export(dokument, endung));
        Console.WriteLine($"wrote {args[2]}.pdf/.html/.md/.epub/.fb2/.rtf/.svg/.idml/.vsdx");
        break;
    }
    case "idml" when Ext(args[1]) == ".idml":
        Out(2, IdmlToPdf.Convert(In(1)).Pdf);
        break;
    case "idml":
        Out(2, KdocToIdml.Write(PdfToLayoutDocument.Convert(In(1))).Idml);
        break;
    case "latex":
        var latex = LatexConverter.Convert(File.ReadAllText(args[1]));
        Out(2, latex.Pdf);
        break;
    case "fo":
        var fo = FoToPdf.Convert(File.ReadAllText(args[1]));
        foreach (var m in fo.Report.Messages) Console.WriteLine("  " + m);
        Out(2, fo.Pdf);
        break;
    case "generate":
        var erzeugt = DocumentGenerator.GenerateFromJson(File.ReadAllText(args[1]));
        foreach (var w in erzeugt.Warnings) Console.WriteLine("  " + w);
        if (erzeugt.Pdf is null) { Console.Error.WriteLine(erzeugt.Error); return 1; }
        Out(2, erzeugt.Pdf);
        break;
    case "office" when Ext(args[1]) == ".docx":
        Out(2, DocxToPdf.Convert(In(1)).Pdf);
        break;
    case "office" when Ext(args[1]) == ".pptx":
        Out(2, PptxToPdf.Convert(In(1)));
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
        Out(2, PostScriptToPdf.Convert(File.ReadAllText(args[1])));
        break;
    case "metafile" when Ext(args[1]) == ".pdf":
        var zeichnung = PdfToMetafile.Convert(In(1));
        foreach (var n in zeichnung.Notes) Console.WriteLine("  " + n);
        Out(2, MetafileWriter.WriteEmf(zeichnung));
        break;
    case "metafile":
        Out(2, MetafileToPdf.Convert(In(1)));
        break;
    case "svg" when Ext(args[1]) == ".pdf":
        Out(2, LayoutSvgWriter.Write(PdfToLayoutDocument.Convert(In(1)), 0, out var svgNotes));
        foreach (var n in svgNotes) Console.WriteLine("  " + n);
        break;
    case "svg":
        Out(2, DocumentConverter.ToPdf(In(1), args[1]) ?? throw new InvalidDataException("SVG not readable"));
        break;
    case "ipp-serve":
        await IppServe(int.Parse(args[1]));
        break;
    case "mdns":
    {
        // One mDNS question for NAME (PTR), written and read back.
        DnsMessage frage = new(new DnsMessageHeader(0, false, 0, false, false, false, false, 0),
            [new DnsQuestion(DnsName.Parse(args[1]), DnsRecordType.PTR, DnsRecordClass.Internet, false)], [], [], []);
        byte[] draht = DnsMessageWriter.Write(frage);
        Console.WriteLine(Convert.ToHexString(draht));
        foreach (var q in DnsMessageReader.Read(draht).Questions) Console.WriteLine($"  {q.Name} {q.Type} {q.Class}");
        break;
    }
    case "fundgrube":
        foreach (var fund in FundgrubeAblage.AusUmgebung().Auflisten()) Console.WriteLine($"{fund.Kennung} {fund.Bytes} {fund.Geaendert:u} {fund.Akte}");
        break;
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
return 0;

// The host's part for IPP: an HTTP listener on loopback that hands each request to IppPrintService.Handle.
static async Task IppServe(int port)
{
    IppPrintService dienst = new(new IppPrinterAttributes("wellavik"));
    using HttpListener listener = new();
    // Loopback only; IPP clients name the host "localhost" or "127.0.0.1".
    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    listener.Prefixes.Add($"http://localhost:{port}/");
    listener.Start();
    Console.WriteLine($"IPP on http://127.0.0.1:{port}/ (Ctrl+C ends)");
    while (true)
    {
        HttpListenerContext kontext = await listener.GetContextAsync();
        using MemoryStream anfrage = new();
        await kontext.Request.InputStream.CopyToAsync(anfrage);
        IppMessage antwort = dienst.Handle(IppReader.Read(anfrage.ToArray()), kontext.Request.RemoteEndPoint?.Address.ToString());
        byte[] bytes = IppWriter.Write(antwort);
        kontext.Response.ContentType = "application/ipp";
        kontext.Response.ContentLength64 = bytes.Length;
        await kontext.Response.OutputStream.WriteAsync(bytes);
        kontext.Response.Close();
    }
}

// A score as text, one measure a line: clef, key, time, barlines, volta, then each voice's notes and rests.
static string Beschreibe(Score score)
{
    var text = new StringBuilder();
    foreach (var part in score.Parts)
    {
        text.AppendLine($"  {part.Name} ({part.Instrument.Transposition.DiatonicSteps}/{part.Instrument.Transposition.Semitones})");
        foreach (var m in part.Measures)
        {
            text.Append($"    {m.Number}: {m.Clef?.Kind} {m.Key?.Fifths} {m.Time?.Beats}/{m.Time?.BeatType} |{m.BarlineLeft}..{m.BarlineRight}| x{m.RepeatTimes} {m.Volta}");
            foreach (var v in m.Voices)
                text.Append(" [" + string.Join(" ", v.Elements.Select(e => e switch
                {
                    Note n => string.Join("+", n.Pitches.Select(p => $"{p.Step}{(p.Alter > 0 ? "#" : p.Alter < 0 ? "b" : "")}{p.Octave}")) + $":{n.Duration.Value}{new string('.', n.Duration.Dots)}"
                        + (n.Tie != TieMode.None ? "~" + n.Tie : "") + string.Concat(n.Tuplets.Select(t => $"({t.ActualNotes}:{t.NormalNotes} {t.Position})")),
                    MusicRest r => $"r:{r.Duration.Value}{(r.FullMeasure ? " full" : "")}{(r.MultiMeasureCount > 1 ? " x" + r.MultiMeasureCount : "")}",
                    _ => e.GetType().Name,
                })) + "]");
            text.AppendLine();
        }
    }
    return text.ToString();
}

// Levenshtein distance: the character edits between what was written and what was read.
static int Abstand(string a, string b)
{
    var zeile = Enumerable.Range(0, b.Length + 1).ToArray();
    for (int i = 1; i <= a.Length; i++)
    {
        int links = zeile[0]++, neu;
        for (int j = 1; j <= b.Length; j++, links = neu)
        {
            neu = zeile[j];
            zeile[j] = Math.Min(Math.Min(zeile[j] + 1, zeile[j - 1] + 1), links + (a[i - 1] == b[j - 1] ? 0 : 1));
        }
    }
    return zeile[b.Length];
}

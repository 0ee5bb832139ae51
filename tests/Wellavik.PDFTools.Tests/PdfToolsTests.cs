/*
 * Checks the document tools by round trips: inputs are built in memory, passed through a
 * converter, writer or editor, and read back with the matching reader to compare text, page
 * counts, PDF objects or archive entries. The Pdf helper makes most input PDFs, Text extracts
 * their text as one string, and Load and Pages open a result, failing the test at once when
 * loading does not succeed. Hand-written PDFs come from EditingSigningTests.Hand, which lives in
 * another test class.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using AlnoTo.Barcode;
using AlnoTo.Ipp;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Accessibility;
using Wellavik.PDFTools.Archives;
using Wellavik.PDFTools.Assembly;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Docx;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Epub;
using Wellavik.PDFTools.Fb2;
using Wellavik.PDFTools.Fo;
using Wellavik.PDFTools.Forms;
using Wellavik.PDFTools.Metafile;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.MusicXml;
using Wellavik.PDFTools.PdfA;
using Wellavik.PDFTools.Printing;
using Wellavik.PDFTools.Visio;

namespace Wellavik.PDFTools.Tests;

public class PdfToolsTests
{
    /// <summary>
    /// The first string becomes a level-1 heading and the rest plain paragraphs; GenerateOutline is
    /// set so each PDF carries an outline, which the merge test walks.
    /// </summary>
    private static byte[] Pdf(params string[] paragraphs)
    {
        FlowDocument flow = new(PageSize.A4) { GenerateOutline = true };
        flow.Heading(paragraphs[0], 1);
        foreach (string p in paragraphs.Skip(1)) flow.Paragraph(p);
        return flow.Build();
    }

    /// <summary>
    /// Joins the text of every extracted run with single spaces, so Contains checks do not depend
    /// on how text was split into runs.
    /// </summary>
    private static string Text(byte[] pdf) => string.Join(" ", PageTextExtractor.Extract(pdf).Select(r => r.Text));

    private static PdfDocument Load(byte[] pdf)
    {
        PdfLoadResult result = PdfDocument.Load(pdf);
        // Asserting the status here fails a broken output at load, before the null-forgiving
        // access below.
        Assert.Equal(PdfLoadStatus.Success, result.Status);
        return result.Document!;
    }

    private static int Pages(byte[] pdf)
    {
        PdfDocument doc = Load(pdf);
        // Counts pages by walking the page tree from the catalog.
        return PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count;
    }

    [Fact]
    public void ConversionHubTurnsHtmlMarkdownAndTextIntoPdf()
    {
        byte[] html = Encoding.UTF8.GetBytes("<html><head><style>@page { size: A5 }</style></head><body><h1>Kopf</h1><p>Absatz <b>fett</b></p></body></html>");
        byte[] pdf = DocumentConverter.ToPdf(html, "seite.html")!;
        Assert.Contains("Absatz", Text(pdf));
        PdfDocument doc = Load(pdf);
        PdfDictionary page = (PdfDictionary)doc.Resolver.GetObject(PageEditing.EnumeratePages(doc.Resolver, doc.Catalog)[0])!;
        // A5 is 148 mm wide: 148 / 25.4 × 72 ≈ 419.5 points; the third value of the media box is
        // compared at zero decimal places.
        Assert.Equal(419.5, PageEditing.MediaBox(doc.Resolver, page).Item3, 0);   // @page size A5

        // The converter picks the input format from the file name's extension, here .md and then
        // .txt.
        Assert.Contains("Liste", Text(DocumentConverter.ToPdf(Encoding.UTF8.GetBytes("# Titel\n\n- Liste\n"), "a.md")!));
        Assert.Contains("zweite", Text(DocumentConverter.ToPdf(Encoding.UTF8.GetBytes("erste\nzweite\n"), "a.txt")!));
        // An unknown extension gives null rather than an exception.
        Assert.Null(DocumentConverter.ToPdf([1, 2, 3], "a.unbekannt"));
    }

    [Fact]
    public void EpubAndFb2FromTheWritersReadBack()
    {
        FlowDocument flow = new(PageSize.A4);
        flow.Heading("Kapitel", 1);
        flow.Paragraph("Inhalt des Buches");
        // An EPUB written from the flow and converted back to PDF must still hold the paragraph.
        Assert.Contains("Inhalt des Buches", Text(EpubToPdf.Convert(EpubWriter.Write(flow))));
        FlowDocument gelesen = Fb2Reader.Read(Fb2Writer.Write(flow));
        Assert.Contains("Inhalt des Buches", Text(gelesen.Build()));
        // XML that is not FB2 is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Fb2Reader.Read(Encoding.UTF8.GetBytes("<html/>")));
    }

    [Fact]
    public void VisioCrowsFootEndsSurviveVsdxToKdocAndBack()
    {
        var model = VisioModelDiagramJson.Parse("""
            { "entities": [ { "name": "Kunde", "fields": ["id"] }, { "name": "Auftrag", "fields": ["id"] } ],
              "relations": [ { "from": "Kunde", "to": "Auftrag", "begin_end": "only_one", "end_end": "zero_or_many" } ] }
            """);
        byte[] vsdx = VisioModelDiagram.ToVsdx(model);
        // The page XML must carry BeginArrow 25 and EndArrow 29 for these two ends; the same pair
        // is checked again after the Kdoc round trip.
        Assert.Equal((25, 29), Pfeile(vsdx));

        var kdoc = VsdxToKdoc.Convert(vsdx).Document;
        // Exactly one shape may carry a line end, the connector of the single relation.
        ShapeFrame linie = kdoc.Layout.Pages.SelectMany(p => p.Objects).OfType<ShapeFrame>().Single(s => s.StartLineEnd is not null || s.EndLineEnd is not null);
        Assert.Equal(LineEndKind.OnlyOne, linie.StartLineEnd!.Value.Kind);
        Assert.Equal(LineEndKind.ZeroOrMany, linie.EndLineEnd!.Value.Kind);
        Assert.Equal((25, 29), Pfeile(KdocToVsdx.Convert(kdoc)));
    }

    [Fact]
    public void VisioPageBreakMarksCountThePagesFromTheTop()
    {
        // The page is 100 mm tall and grows by pages, so Auftrag at 130 mm falls beyond the first
        // page and the diagram spans more than one page.
        var model = VisioModelDiagramJson.Parse("""
            { "entities": [ { "name": "Kunde", "x_mm": 20, "y_mm": 20, "fields": ["id"] }, { "name": "Auftrag", "x_mm": 20, "y_mm": 130, "fields": ["id"] } ],
              "relations": [ { "from": "Kunde", "to": "Auftrag" } ], "page": { "width_mm": 210, "height_mm": 100, "grow": "pages" } }
            """);

        var formen = VsdxReader.Read(VisioModelDiagram.ToVsdx(model)).Document.Pages[0].Shapes;

        // Finds the shape whose trimmed text is the given page mark and returns the Y of its text
        // anchor.
        double Hoehe(string marke) => formen.Single(f => f.Text.Trim() == marke).TextAnchor.Y;
        // The first page's mark must lie higher, with the larger Y, so page numbering starts at
        // the top.
        Assert.True(Hoehe("1.a") > Hoehe("2.a"));
    }

    private static (int, int) Pfeile(byte[] vsdx)
    {
        using ZipArchive zip = new(new MemoryStream(vsdx));
        string seite = new StreamReader(zip.GetEntry("visio/pages/page1.xml")!.Open()).ReadToEnd();
        int Zelle(string name)
        {
            // Cells may be written with single or double quotes, so both forms are tried.
            int at = seite.IndexOf($"N='{name}' V='", StringComparison.Ordinal);
            if (at < 0) at = seite.IndexOf($"N=\"{name}\" V=\"", StringComparison.Ordinal);
            Assert.True(at >= 0, name);
            // Skips the name and the 8 characters around it, 3 for N=' and 5 for ' V=', so for
            // BeginArrow the value starts 18 characters after the match.
            int start = at + name.Length + 8;
            // The value runs up to the next quote of either kind.
            return int.Parse(seite[start..seite.IndexOfAny(['\'', '"'], start)]);
        }
        return (Zelle("BeginArrow"), Zelle("EndArrow"));
    }

    [Fact]
    public void MergeKeepsPagesInOrderWithBookmarks()
    {
        // Each input is one page with one heading, so the merge must give two pages and two
        // bookmarks.
        byte[] merged = PdfMerger.Merge([Pdf("Erstes", "eins"), Pdf("Zweites", "zwei")], new MergeOptions());
        Assert.Equal(2, Pages(merged));
        // eins appearing before zwei proves the pages kept their input order.
        Assert.True(Text(merged).IndexOf("eins", StringComparison.Ordinal) < Text(merged).IndexOf("zwei", StringComparison.Ordinal));
        PdfDocument doc = Load(merged);
        PdfDictionary outlines = (PdfDictionary)doc.Resolver.Resolve(doc.Catalog["Outlines"]!)!;
        PdfDictionary erster = (PdfDictionary)doc.Resolver.Resolve(outlines["First"]!)!;
        PdfDictionary zweiter = (PdfDictionary)doc.Resolver.Resolve(erster["Next"]!)!;
        // The second bookmark has no Next, so the outline holds exactly two top-level entries.
        Assert.Null(zweiter["Next"]);
        // A byte array that is no PDF makes the merge throw ArgumentException.
        Assert.Throws<ArgumentException>(() => PdfMerger.Merge([Pdf("a"), new byte[] { 1, 2 }]));
    }

    [Fact]
    public void PdfA2ConversionRemovesTheDocumentJavaScript()
    {
        PdfEditor editor = PdfEditor.TryOpen(Pdf("Archiv", "Mit Skript beim Oeffnen."))!;
        PdfDictionary skript = new() { ["S"] = new PdfName("JavaScript"), ["JS"] = new PdfString(Encoding.ASCII.GetBytes("app.alert(1);")) };
        // Registers one JavaScript action in the document's Names tree under the key a.
        editor.Document.Catalog["Names"] = new PdfDictionary { ["JavaScript"] = new PdfDictionary { ["Names"] = new PdfArray([new PdfString(Encoding.ASCII.GetBytes("a")), editor.Add(skript)]) } };
        // A second script is set to run when the document opens.
        editor.Document.Catalog["OpenAction"] = new PdfDictionary { ["S"] = new PdfName("JavaScript"), ["JS"] = new PdfString(Encoding.ASCII.GetBytes("app.alert(2);")) };
        // Both edits change the catalog object, whose id is read from the trailer's Root reference
        // and passed to Touch before Save.
        editor.Touch(((PdfReference)editor.Document.Trailer["Root"]!).Id);

        // Converts to PDF/A-2 with an sRGB output intent.
        PdfAConversionResult ergebnis = PdfAConverter.Convert(editor.Save(), OutputIntent.FromProfile("sRGB", AlnoTo.Imaging.Farbe.IccStandardProfiles.SRgb()), "2");

        Assert.True(ergebnis.Success, ergebnis.Error);
        // No PDFA_JAVASCRIPT issue may remain, so both scripts must have been removed.
        Assert.DoesNotContain(ergebnis.Issues, i => i.Code == "PDFA_JAVASCRIPT");
    }

    [Fact]
    public void Type3FontsCountAsEmbeddedForPdfUaAndPdfA()
    {
        // The references assume the strings are numbered 1 upward in list order; the Type3 font
        // draws its single glyph a (code 97) from a content stream starting with d0.
        byte[] pdf = EditingSigningTests.Hand(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /T3 4 0 R >> >> >>",
            "<< /Type /Font /Subtype /Type3 /FontBBox [0 0 750 750] /FontMatrix [0.001 0 0 0.001 0 0] /CharProcs << /a 5 0 R >> /Encoding << /Differences [97 /a] >> /FirstChar 97 /LastChar 97 /Widths [1000] >>",
            "<< /Length 9 >>\nstream\n1000 0 d0\nendstream");

        // Neither checker may report the Type3 font as not embedded.
        Assert.DoesNotContain(Wellavik.PDFTools.Extraction.PdfUaCompliance.Check(pdf).Issues, i => i.Code == "PDFUA_FONT_NOT_EMBEDDED");
        Assert.DoesNotContain(Wellavik.PDFTools.Extraction.PdfACompliance.Check(pdf).Issues, i => i.Code == "PDFA_FONT_NOT_EMBEDDED");
    }

    [Fact]
    public void SplitAndFoSequencesCountPages()
    {
        // Three one-page PDFs merged and split at 1 give the first page and the remaining two.
        var (erster, zweiter) = PdfSplitter.SplitAt(PdfMerger.Merge([Pdf("a"), Pdf("b"), Pdf("c")]), 1);
        Assert.Equal((1, 2), (Pages(erster), Pages(zweiter)));
        string fo = """
            <fo:root xmlns:fo="http://www.w3.org/1999/XSL/Format">
             <fo:layout-master-set><fo:simple-page-master master-name="A4" page-width="210mm" page-height="297mm"><fo:region-body/></fo:simple-page-master></fo:layout-master-set>
             <fo:page-sequence master-reference="A4"><fo:flow flow-name="xsl-region-body"><fo:block>Erste Folge</fo:block></fo:flow></fo:page-sequence>
             <fo:page-sequence master-reference="A4"><fo:flow flow-name="xsl-region-body"><fo:block>Zweite Folge</fo:block></fo:flow></fo:page-sequence>
            </fo:root>
            """;
        // Each page-sequence starts on a new page, so two sequences with short blocks give 2
        // pages.
        Assert.Equal(2, Pages(FoToPdf.Convert(fo).Pdf));
    }

    [Fact]
    public void KdocRegistrationsKeepABarcodeFrameAndAllowEncryption()
    {
        // Runs the module constructor of the assembly that holds DocumentConverter, so its
        // initialization happens before Kdoc serialization is used.
        RuntimeHelpers.RunModuleConstructor(typeof(DocumentConverter).Module.ModuleHandle);
        LayoutDocument layout = new();
        layout.AddPage(PageSize.A4).Add(new BarcodeFrame(BarcodeSource.Create(BarcodeSymbology.Ean13, "4006381333931"), new BarcodeRenderOptions { ModuleSize = 0.33 })
        {
            X = 20, Y = 20, FrameSize = new Size(120, 60),
        });
        // The layout is written to Kdoc and read again; the barcode frame must come back as
        // exactly one object.
        KdocDocument wieder = KdocSerializer.Read(KdocSerializer.Write(new KdocDocument(layout)));
        Assert.Single(wieder.Layout.Pages[0].Objects.OfType<BarcodeFrame>());

        // Only a non-empty result is checked for the password-encrypted Kdoc.
        byte[] verschluesselt = KdocFolder.Encrypt(new KdocDocument(layout), "geheim");
        Assert.NotEmpty(verschluesselt);
    }

    [Fact]
    public void EmfWrittenFromAPdfPageReadsBackWithItsShapesAndText()
    {
        MetafileDrawing zeichnung = PdfToMetafile.Convert(Pdf("Metadatei", "Text auf der Seite"));
        MetafileDrawing wieder = MetafileReader.Read(MetafileWriter.WriteEmf(zeichnung));
        // The read-back width must lie within 2 below and 1 above twenty times the original width,
        // allowing for rounding.
        Assert.InRange(wieder.Width, zeichnung.Width * 20 - 2, zeichnung.Width * 20 + 1);
        Assert.Contains(wieder.Operations, o => o.Kind == MetafileOperationKind.Text && o.Text!.Contains("Metadatei"));
        // Every operation must survive the EMF write and read, so the counts match.
        Assert.Equal(zeichnung.Operations.Count, wieder.Operations.Count);
    }

    [Fact]
    public void PlainDiskWmfReadsItsRectangle()
    {
        // 18-byte header of type 2 (disk), then META_RECTANGLE (bottom, right, top, left) and META_EOF.
        byte[] wmf = [2, 0, 9, 0, 0, 3, 16, 0, 0, 0, 0, 0, 7, 0, 0, 0, 0, 0,
            7, 0, 0, 0, 0x1B, 0x04, 50, 0, 100, 0, 10, 0, 10, 0,
            3, 0, 0, 0, 0, 0];
        Assert.Contains(MetafileReader.Read(wmf).Operations, o => o.Kind == MetafileOperationKind.Rectangle);
    }

    [Fact]
    public void TaggedPdfImportFeedsPdfToDocx()
    {
        // AutoTagger adds structure tags to the untagged PDF; Tagged must report that it did.
        AutoTagResult getaggt = AutoTagger.Tag(Pdf("Bericht", "Der erste Absatz."));
        Assert.True(getaggt.Tagged);
        var docx = PdfToDocx.Convert(getaggt.Pdf);
        // The converter notes in Skipped that it read the PDF in tagged mode.
        Assert.Contains(docx.Skipped, n => n.StartsWith("TAGGED_MODE", StringComparison.Ordinal));
        using ZipArchive zip = new(new MemoryStream(docx.Docx));
        Assert.Contains("Absatz", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());
    }

    [Fact]
    public void SevenZipArchiveWrittenFromAFolderListsAndExtracts()
    {
        // The temporary folder is removed in finally even when an assertion fails.
        string ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(ordner, "unter"));
            File.WriteAllText(Path.Combine(ordner, "unter", "b.txt"), "Inhalt B");
            byte[] archiv = ArchiveWriter.CreateFromFolder(ordner, ArchiveFormat.SevenZip);
            // 8 is the UTF-8 byte length of Inhalt B; the entry name is relative to the folder
            // with a forward slash.
            Assert.Contains(ArchiveReader.List(archiv, "a.7z"), e => e.Name == "unter/b.txt" && e.Size == 8);
            Assert.Equal("Inhalt B", Encoding.UTF8.GetString(ArchiveReader.Extract(archiv, "unter/b.txt", "a.7z")!));
        }
        finally { Directory.Delete(ordner, true); }
    }

    [Fact]
    public void FormFieldIsFilledAndExported()
    {
        // Fills the text field name with a value holding ü.
        var gefuellt = PdfFormFiller.Fill(FormularPdf(), new Dictionary<string, string> { ["name"] = "Müller" });
        Assert.Equal(FillStatus.Success, gefuellt.Status);
        Assert.Contains("M\\u00FCller", FormDataExport.ToJson(gefuellt.Bytes!));
        // A key with no matching field is listed in Missed.
        Assert.Equal(["fehlt"], PdfFormFiller.Fill(FormularPdf(), new Dictionary<string, string> { ["fehlt"] = "x" }).Missed);
    }

    private static byte[] FormularPdf()
    {
        // The widget object also serves as the text field (FT /Tx, T (name)) and is listed both in
        // the AcroForm Fields and in the page's Annots; /Helv in DR resolves the font named in DA.
        string[] objekte =
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R] /Resources << >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [72 700 300 724] /P 3 0 R /DA (/Helv 12 Tf 0 g) /F 4 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        ];
        return EditingSigningTests.Hand(objekte);
    }

    [Fact]
    public void IppPrintJobWithAPdfIsQueuedAndCompleted()
    {
        IppPrintService dienst = new(new IppPrinterAttributes("test"));
        IppMessage anfrage = new(IppOperation.PrintJob, 1) { Data = Pdf("Druck") };
        // Adds the IPP operation attributes charset, natural language and printer URI, plus the
        // document format of the PDF data.
        anfrage.AddGroup(IppDelimiterTag.OperationAttributes)
            .Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"))
            .Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "en"))
            .Add(IppAttribute.Text(IppValueTag.Uri, "printer-uri", "ipp://localhost/ipp/print"))
            .Add(IppAttribute.Text(IppValueTag.MimeMediaType, "document-format", "application/pdf"));
        // Request and response each pass through IppWriter and IppReader, so the service handles
        // and answers wire-format messages.
        IppMessage antwort = IppReader.Read(IppWriter.Write(dienst.Handle(IppReader.Read(IppWriter.Write(anfrage)))));
        Assert.Equal(IppStatus.Ok, antwort.Status);
        // The queue must hold a single job, already completed once Handle returns.
        Assert.Equal(IppJobState.Completed, Assert.Single(dienst.Queue.List()).State);
    }

    [Fact]
    public void MusicXmlIsEngravedWithBareStavesWhenNoFontIsUsed()
    {
        // The bundled font itself cannot load while 028's TrueType parser reads its table tags from a hidden table.
        string xml = """
            <score-partwise version="3.1"><part-list><score-part id="P1"><part-name>Floete</part-name></score-part></part-list>
             <part id="P1"><measure number="1"><attributes><divisions>1</divisions><time><beats>2</beats><beat-type>4</beat-type></time><clef><sign>G</sign><line>2</line></clef></attributes>
              <note><pitch><step>C</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type></note>
              <note><pitch><step>E</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type></note></measure></part></score-partwise>
            """;
        var gelesen = MusicXmlReader.Read(Encoding.UTF8.GetBytes(xml));
        // Both quarter notes must land in the first voice of bar 1.
        Assert.Equal(2, gelesen.Score.Parts[0].Measures[0].Voices[0].Elements.Count);
        // Without the music font the score still renders to a one-page PDF.
        Assert.Equal(1, Pages(MusicPdf.Render(gelesen.Score, new MusicPdfOptions { SuppressMusicFont = true }).Pdf));
    }

    [Fact]
    public void ExportHubWritesTheLayoutModelInTheNamedFormat()
    {
        // The PDF is imported into the layout model, the format chosen by the a.pdf extension.
        LayoutDocument layout = DocumentConverter.ToLayoutDocument(Pdf("Ausfuhr", "Der Inhalt"), "a.pdf")!;
        DocumentExportOptions still = new() { MeldeWeggelassenes = false };
        // The export format follows the target name's extension, .md here.
        Assert.Contains("Der Inhalt", Encoding.UTF8.GetString(DocumentExporter.Export(layout, "ziel.md", still)));
        // An unknown extension makes the export throw NotSupportedException.
        Assert.Throws<NotSupportedException>(() => DocumentExporter.Export(layout, ".xyz", still));
    }
}

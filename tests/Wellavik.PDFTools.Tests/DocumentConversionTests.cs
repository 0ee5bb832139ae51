/*
 * Checks conversions between PDF and editable formats: PDF back to layout and flow documents, PDF
 * to IDML and back, the RTF writer and reader, the Visio VDX reader, the IDML story reader, and
 * CSS animation composition in the HTML converter. Most tests start from a PDF built by
 * MarkdownPdf or rendered from a small hand-built layout, convert it, and assert on the extracted
 * text or on the raw bytes of the result.
 */
using System.IO.Compression;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Extraction;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Html;
using Wellavik.PDFTools.Idml;
using Wellavik.PDFTools.PdfImport;
using Wellavik.PDFTools.Rtf;
using Wellavik.PDFTools.Visio;

namespace Wellavik.PDFTools.Tests;

public class DocumentConversionTests
{
    private static string Text(byte[] pdf) => string.Join(" ", PageTextExtractor.Extract(pdf).Select(r => r.Text));

    /// <summary>
    /// Source PDF for several tests: a heading, a paragraph and a two-item list, passed with the
    /// name a.md; the null-forgiving operator assumes ToPdf returns a document for this input.
    /// </summary>
    private static byte[] MarkdownPdf() =>
        DocumentConverter.ToPdf(Encoding.UTF8.GetBytes("# Titel\n\nHallo Welt, dies ist ein **Test** mit Text.\n\n- eins\n- zwei\n"), "a.md")!;

    [Fact]
    public void PdfImportedAsLayoutRendersItsTextAgain()
    {
        LayoutDocument layout = PdfToLayoutDocument.Convert(MarkdownPdf());

        string text = Text(LayoutDocumentPdf.Render(layout));

        Assert.Contains("Titel", text);
        Assert.Contains("zwei", text);
    }

    [Fact]
    public void PdfOfProseImportsAsParagraphsNotAsATableOfWords()
    {
        // Three lines with the same word pattern could be read as aligned columns; the test
        // requires them to come back as text frames and not as a TableFrame.
        byte[] pdf = DocumentConverter.ToPdf(Encoding.UTF8.GetBytes("Zeile eins des Textes\nZeile zwei des Textes\nZeile drei des Textes\n"), "a.txt")!;

        var objekte = PdfToLayoutDocument.Convert(pdf).Pages.SelectMany(p => p.Objects).ToList();

        Assert.DoesNotContain(objekte, o => o is TableFrame);
        // Frame text may sit in Text or in Runs, so the two are joined before the search.
        Assert.Contains(objekte.OfType<TextFrame>(), f => (f.Text + string.Concat(f.Runs.Select(r => r.Text))).Contains("Zeile eins des Textes"));
    }

    [Fact]
    public void PageNumberAloneAtThePageFootIsTakenAsTheFooter()
    {
        LayoutDocument layout = new();
        for (int i = 1; i <= 2; i++)
        {
            LayoutPage seite = layout.AddPage(PageSize.A4);
            seite.Add(new TextFrame("Erste Zeile des Textes\nZweite Zeile des Textes\nDritte Zeile des Textes") { X = 72, Y = 600, FrameSize = new Size(400, 60) });
            // "Seite i" at Y=30 stands alone near the bottom of each of the two pages, which is
            // the repeat that the importer must recognise as the footer.
            seite.Add(new TextFrame($"Seite {i}") { X = 280, Y = 30, FrameSize = new Size(60, 14) });
        }

        FlowDocument flow = PdfToFlowDocument.Convert(LayoutDocumentPdf.Render(layout), out _, out _);

        Assert.StartsWith("Seite", flow.FooterText);
    }

    [Fact]
    public void PdfToIdmlKeepsEveryLineAndTheWordSpaces()
    {
        byte[] idml = PdfToIdml.Convert(MarkdownPdf());

        string text = Text(IdmlToPdf.Convert(idml).Pdf);
        // The Kdoc import of the same IDML gives frame text directly, so "Hallo Welt, dies" checks
        // that the spaces between words survived the round trip.
        string absatz = string.Concat(IdmlToKdoc.Convert(idml).Layout.Pages.SelectMany(p => p.Objects).OfType<TextFrame>()
            .Select(f => f.Text + string.Concat(f.Runs.Select(r => r.Text))));

        Assert.Contains("zwei", text);
        Assert.Contains("Hallo Welt, dies", absatz);
    }

    [Fact]
    public void RtfWriterBreaksTheLinesOfAFrame()
    {
        byte[] rtf = RtfWriter.Write(PdfToLayoutDocument.Convert(MarkdownPdf()), out _);

        // Lines inside one frame must be separated with \line; "eins" followed by it shows the
        // break after the first list item.
        Assert.Contains("eins\\line ", Encoding.ASCII.GetString(rtf));
    }

    [Fact]
    public void RtfReaderLeavesOutSidedHeadersAndPlainEndsTheBold()
    {
        // \headerl and \footerr are the left-page header and right-page footer groups, which the
        // reader must leave out; \plain must end the bold started by \b.
        byte[] rtf = Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0\froman Times New Roman;}}{\headerl Kopfzeile\par}{\footerr Fusszeile\par}\pard\b Fett\plain  normal\par}");

        byte[] pdf = RtfToPdf.Convert(rtf).Pdf;

        string text = Text(pdf);
        Assert.Contains("normal", text);
        Assert.DoesNotContain("Kopfzeile", text);
        Assert.DoesNotContain("Fusszeile", text);
        // The \froman Times New Roman font entry must map to the standard Times-Roman base font.
        Assert.Contains("/Times-Roman", Encoding.Latin1.GetString(pdf));
    }

    [Fact]
    public void RtfWriterSeparatesTheParagraphsOfATableCell()
    {
        LayoutDocument dokument = new();
        dokument.AddPage(PageSize.A4).Add(new TableFrame([100, 100])
            .AddRow(new TableCell(new TextFrame("eins"), new TextFrame("zwei")), new TableCell(new TextFrame("drei"))));

        string rtf = Encoding.ASCII.GetString(RtfWriter.Write(dokument));

        // The slice between "eins" and "zwei" is the gap between the two frames of the first cell,
        // and a paragraph break must appear there.
        Assert.Contains("\\par ", rtf[rtf.IndexOf("eins", StringComparison.Ordinal)..rtf.IndexOf("zwei", StringComparison.Ordinal)]);
    }

    [Fact]
    public void VdxShapeTextIsRead()
    {
        byte[] vdx = Encoding.UTF8.GetBytes("""
            <VisioDocument xmlns="http://schemas.microsoft.com/visio/2003/core"><Pages><Page ID="0" NameU="S1" Name="S1">
            <PageSheet><PageProps><PageWidth>8.5</PageWidth><PageHeight>11</PageHeight></PageProps></PageSheet><Shapes>
            <Shape ID="1" NameU="Box" Name="Box" Type="Shape"><XForm><PinX>2</PinX><PinY>9</PinY><Width>2</Width><Height>1</Height>
            <LocPinX>1</LocPinX><LocPinY>0.5</LocPinY></XForm><Text>Hallo VDX</Text></Shape></Shapes></Page></Pages></VisioDocument>
            """);

        var gelesen = VdxReader.Read(vdx);

        // Exactly one page with exactly one shape is expected, and its text is trimmed before the
        // comparison.
        Assert.Equal("Hallo VDX", Assert.Single(Assert.Single(gelesen.Document.Pages).Shapes).Text.Trim());
    }

    [Fact]
    public void IdmlBreaksInsideOneCharacterRangeEndTheirParagraphs()
    {
        using var puffer = new MemoryStream();
        // leaveOpen keeps puffer usable after the archive is disposed; the archive has to be
        // disposed before ToArray so that its central directory is written.
        using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var story = new StreamWriter(zip.CreateEntry("Stories/Story_u1.xml").Open()))
            story.Write("""
                <idPkg:Story xmlns:idPkg="http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging"><Story Self="u1">
                <ParagraphStyleRange><CharacterStyleRange><Content>Eins</Content><Br/><Content>Zwei</Content></CharacterStyleRange>
                <CharacterStyleRange><Content>Drei</Content></CharacterStyleRange></ParagraphStyleRange></Story></idPkg:Story>
                """);

        // The <Br/> inside the first CharacterStyleRange ends a paragraph, so "Eins" stands alone
        // and "Zwei" joins "Drei" from the next range.
        IdmlPackage paket = IdmlNativeReader.Read(puffer.ToArray(), new IdmlReadReport());

        Assert.Equal(["Eins", "ZweiDrei"], paket.Stories["u1"].Paragraphs.Select(a => string.Concat(a.Runs.Select(r => r.Text))));
    }

    [Fact]
    public void StackedScaleAnimationsMultiplyUnderAddAndAccumulateFromOne()
    {
        const string html = """
            <html><head><style>
            @keyframes zwei { from { scale: 2; } to { scale: 2; } }
            @keyframes drei { from { scale: 3; } to { scale: 3; } }
            @keyframes zweiT { from { transform: scale(2); } to { transform: scale(2); } }
            @keyframes dreiT { from { transform: scale(3); } to { transform: scale(3); } }
            .add { animation: zwei 10s, drei 10s; animation-composition: replace, add; }
            .acc { animation: zweiT 10s, dreiT 10s; animation-composition: replace, accumulate; }
            </style></head><body>
            <div class="add" style="width:20px;height:20px;background:red">A</div>
            <div class="acc" style="width:20px;height:20px;background:blue">B</div>
            </body></html>
            """;

        // Under add, scale 2 and scale 3 multiply to 6; under accumulate, the factors add from
        // one, (2 − 1) + (3 − 1) + 1 = 4. The matrices 6 0 0 6 and 4 0 0 4 must appear in the
        // content.
        string inhalt = PostScriptTests.Inflated(HtmlConverter.Convert(html).Pdf);

        Assert.Contains("\n6 0 0 6 ", inhalt);
        Assert.Contains("\n4 0 0 4 ", inhalt);
    }
}

/*
 * Exercises the authoring front ends end to end: LaTeX, SVG glyph import, XSL-FO through XSLT, the
 * JSON and XML document generator, the Kdoc folder and its encrypted container, and flow documents
 * with page overlays. Most tests build a PDF and read it back through Text, asserting on the
 * extracted words. A few search the raw bytes as Latin-1 for PDF keys such as /PageMode or /FT.
 * Tests that write files get a unique directory from TempDir and delete it in a finally block, so
 * each run starts from an empty path.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Extraction;
using Wellavik.PDFTools.Fo;
using Wellavik.PDFTools.Generation;
using Wellavik.PDFTools.Latex;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.Tests;

public class AuthoringTests
{
    /// <summary>
    /// Joins every extracted text run with one space, so multi-word assertions such as "Bestellung
    /// 42 Posten Apfel Posten Birne" pass whether the words come out as one run or as several.
    /// </summary>
    private static string Text(byte[] pdf) => string.Join(" ", PageTextExtractor.Extract(pdf).Select(r => r.Text));

    /// <summary>
    /// Draws a filled rectangle and the word "EPS" inside the 10 10 110 60 bounding box; later
    /// tests find that word in extracted text as proof that the EPS was interpreted rather than
    /// skipped.
    /// </summary>
    private const string Eps = "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 10 10 110 60\n1 0.8 0 setrgbcolor 10 10 100 50 rectfill\n/Helvetica findfont 12 scalefont setfont 0 setgray 20 30 moveto (EPS) show\n";

    private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"80\"><rect x=\"5\" y=\"5\" width=\"110\" height=\"70\" fill=\"#8fd\"/></svg>";

    private static string TempDir()
    {
        // A new GUID on each call keeps tests that run in parallel from sharing a directory;
        // callers remove it recursively.
        string dir = Path.Combine(Path.GetTempPath(), "j31-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void LatexItalicCorrectionPrintsNothing()
    {
        // \/ is an italic correction and must only add space, so any slash in the extracted text
        // means the command was printed as literal text.
        string text = Text(LatexConverter.Convert("\\documentclass{article}\\begin{document}\\textit{kursiv\\/} und {\\itshape schief\\/}.\\end{document}").Pdf);

        Assert.Contains("schief", text);
        Assert.DoesNotContain("/", text);
    }

    [Fact]
    public void LatexTabularWithRepeatedColumnsKeepsItsCells()
    {
        // *{2}{c} is the repeat form of the column spec and expands to cc; "Beta" sits in the
        // second column and is lost if only one column is created.
        string text = Text(LatexConverter.Convert("\\documentclass{article}\\begin{document}\\begin{tabular}{*{2}{c}}Alpha & Beta \\\\\\end{tabular}\\end{document}").Pdf);

        Assert.Contains("Beta", text);
    }

    [Fact]
    public void LatexTheoremNoteAndItemLabelKeepTheTextAfterTheBracket()
    {
        // Both [Euclid] after \begin{thm} and [Apples] after \item are optional arguments; the
        // assertions check that the words after each closing bracket still reach the page.
        string text = Text(LatexConverter.Convert("\\documentclass{article}\\newtheorem{thm}{Theorem}\\begin{document}\\begin{thm}[Euclid] Primes never end.\\end{thm}\\begin{description}\\item[Apples] are red.\\end{description}\\end{document}").Pdf);

        Assert.Contains("Primes", text);
        Assert.Contains("red", text);
    }

    [Fact]
    public void LatexWithListTableTikzAndBibliographyRunsTheBstStyle()
    {
        string dir = TempDir();
        try
        {
            File.WriteAllText(Path.Combine(dir, "refs.bib"), "@book{knuth84, author = {Donald Knuth}, title = {The {\\TeX}book}, year = {1984}}\n");
            // A style that asks for crossref without declaring it, as every standard .bst does.
            File.WriteAllText(Path.Combine(dir, "mini.bst"), """
                ENTRY { author title year } {} {}
                FUNCTION {begin.bib} { "\begin{thebibliography}{9}" write$ newline$ }
                FUNCTION {end.bib} { "\end{thebibliography}" write$ newline$ }
                FUNCTION {book}
                { crossref missing$ 'skip$ { "siehe " crossref * write$ } if$
                  "\bibitem{" cite$ * "}" * write$ newline$
                  author ". {\em " * title * "}. " * year * "." * write$ newline$ }
                READ
                EXECUTE {begin.bib}
                ITERATE {call.type$}
                EXECUTE {end.bib}
                """);
            string tex = """
                \documentclass{article}
                \begin{document}
                \section{Einleitung}
                Siehe~\cite{knuth84}.
                \begin{itemize}
                \item {\em Betont} im Punkt
                \end{itemize}
                \begin{tabular}{|l|r|}
                Name & Wert \\
                Alpha & 1 \\
                \end{tabular}

                \begin{tikzpicture}
                \draw (0,0) rectangle (2,1);
                \node at (1,-0.4) {Beschriftung};
                \end{tikzpicture}
                \bibliographystyle{mini}
                \bibliography{refs}
                \end{document}
                """;
            // BaseDirectory is the folder where refs.bib and mini.bst are found for \bibliography
            // and \bibliographystyle.
            LatexConversionResult result = LatexConverter.Convert(tex, new LatexConversionOptions { BaseDirectory = dir });
            string text = Text(result.Pdf);
            // An Unsupported entry that mentions .bst would mean the style did not run, and the
            // bibliography checks below would then be testing the fallback instead.
            Assert.DoesNotContain(result.Report.Unsupported, u => u.Contains(".bst"));
            Assert.Contains("Einleitung", text);
            Assert.Contains("Betont im Punkt", text);
            Assert.Contains("Alpha", text);
            Assert.Contains("Beschriftung", text);
            // This is exactly what mini.bst's book function writes from author, title and year:
            // the braces around {\TeX} are gone and \em is not printed.
            Assert.Contains("Donald Knuth. The TeXbook. 1984.", text);
            Assert.DoesNotContain("\\em", text);

            // Without a .bst file of that name the built-in formatter sets the entry.
            string eingebaut = Text(LatexConverter.Convert(tex.Replace("{mini}", "{plain}"), new LatexConversionOptions { BaseDirectory = dir }).Pdf);
            // Same entry with a different layout: the built-in formatter writes surname, initial
            // and the year in parentheses.
            Assert.Contains("Knuth, D. (1984). The TeXbook.", eingebaut);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SvgGlyphOfARoundedRectangleKeepsAllFourCorners()
    {
        byte[] svg = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\"><rect x=\"10\" y=\"10\" width=\"80\" height=\"60\" rx=\"10\" fill=\"#000000\"/></svg>");

        // rx=10 with no ry rounds every corner with radius 10 on both axes, since SVG uses rx for
        // a missing ry.
        var glyphe = Wellavik.PDFTools.Svg.SvgGlyphImport.FromSvg(svg);

        // Exactly one contour is expected, holding one cubic segment for each rounded corner, 4 in
        // all.
        Assert.Equal(4, Assert.Single(glyphe.Contours).Segments.Count(s => s.Kind == AlnoTo.Fonts.GlyphSegmentKind.Cubic));
    }

    [Fact]
    public void FoFromXmlThroughXslBecomesPdf()
    {
        string xml = "<bestellung nr=\"42\"><posten name=\"Apfel\"/><posten name=\"Birne\"/></bestellung>";
        string xsl = """
            <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fo="http://www.w3.org/1999/XSL/Format">
             <xsl:template match="/bestellung"><fo:root>
              <fo:layout-master-set><fo:simple-page-master master-name="p" page-width="210mm" page-height="297mm"><fo:region-body/></fo:simple-page-master></fo:layout-master-set>
              <fo:page-sequence master-reference="p"><fo:flow flow-name="xsl-region-body">
               <fo:block>Bestellung <xsl:value-of select="@nr"/></fo:block>
               <xsl:for-each select="posten"><fo:block>Posten <xsl:value-of select="@name"/></fo:block></xsl:for-each>
              </fo:flow></fo:page-sequence></fo:root></xsl:template>
            </xsl:stylesheet>
            """;
        // The XSLT turns the order element into an fo:root with one block for the order number and
        // one block per item, and that FO is then laid out as a PDF.
        FoConvertResult result = FoToPdf.ConvertXml(xml, xsl);
        Assert.True(result.Success);
        Assert.Contains("Bestellung 42 Posten Apfel Posten Birne", Text(result.Pdf));
        // "<kein-xsl/>" is not a stylesheet, so the conversion must return exactly one report
        // message whose code starts with FO_XSLT_FAILED instead of throwing.
        Assert.StartsWith("FO_XSLT_FAILED", Assert.Single(FoToPdf.ConvertXml(xml, "<kein-xsl/>").Report.Messages));
    }

    [Fact]
    public void GeneratorFillsTemplatesFromDataAndSetsAnInvoice()
    {
        string json = """
            { "document": { "title": "Brief {{kunde}}" }, "data": { "kunde": "Muster AG" },
              "templates": [ { "name": "kopf", "parameters": [ { "name": "titel" } ],
                "objects": [ { "type": "text", "x": 50, "y": 700, "width": 400, "height": 30, "text": "{{titel}}" } ] } ],
              "pages": [ { "objects": [
                { "type": "partial", "template": "kopf", "x": 0, "y": 0, "width": 500, "height": 800, "arguments": { "titel": "Angebot" } },
                { "type": "text", "x": 50, "y": 600, "width": 400, "height": 30, "text": "Sehr geehrte {{kunde}}" } ] } ] }
            """;
        // "kopf" is a template with the parameter titel; the partial object on the page passes
        // titel = Angebot, while {{kunde}} in both the title and the page text is filled from the
        // data object.
        GenerationResult brief = DocumentGenerator.GenerateFromJson(json);
        Assert.Null(brief.Error);
        Assert.Contains("Angebot", Text(brief.Pdf!));
        Assert.Contains("Sehr geehrte Muster AG", Text(brief.Pdf!));

        string xml = """
            <generation><invoice number="R-2" date="2026-12-18" currency="CHF">
             <seller name="Lieferant GmbH" street="Bahnhofstrasse" houseNumber="1" postalCode="8001" town="Zuerich" country="CH" vatNumber="CHE-123.456.789 MWST"/>
             <buyer name="Kunde AG" street="Hauptgasse" houseNumber="5" postalCode="3000" town="Bern" country="CH"/>
             <lines><line description="Wartung" quantity="3" unitPrice="80" vatRatePercent="8.1" unit="h"/></lines>
            </invoice></generation>
            """;
        GenerationResult rechnung = DocumentGenerator.GenerateFromXml(xml);
        Assert.Null(rechnung.Error);
        string text = Text(rechnung.Pdf!);
        Assert.Contains("Rechnung R-2", text);
        // 3 h at 80 is 240, and 8.1 % VAT on that adds 19.44, which gives the gross total of
        // 259.44.
        Assert.Contains("259.44", text);
        // An invoice element with no number, parties or lines must be reported through Error.
        Assert.NotNull(DocumentGenerator.GenerateFromXml("<generation><invoice/></generation>").Error);
    }

    [Fact]
    public void SpecialFramesSurviveKdocFolderAndEncryptedContainer()
    {
        // Runs the module constructor of the assembly holding FormFieldFrame before anything is
        // saved or loaded, so whatever it sets up is in place for the Kdoc round trip.
        RuntimeHelpers.RunModuleConstructor(typeof(FormFieldFrame).Module.ModuleHandle);
        LayoutDocument layout = new() { Title = "Fachrahmen" };
        layout.PageMode = PdfPageMode.UseOutlines;
        LayoutPage seite = layout.AddPage(PageSize.A4);
        FormFieldFrame feld = FormFieldFrame.TextField("name", 200, 20, new TextFieldOptions { Value = "Muster" }).At(160, 760);
        seite.Add(feld);
        seite.Add(new SvgFrame(Encoding.UTF8.GetBytes(Svg)) { SourcePath = "resources/bild.svg", X = 380, Y = 700, FrameSize = new Size(120, 80) });
        seite.Add(new EpsFrame(Eps) { SourcePath = "resources/grafik.eps", X = 40, Y = 560, FrameSize = new Size(150, 75) });
        string dir = TempDir();
        try
        {
            string ordner = Path.Combine(dir, "a.kdoc");
            KdocFolder.Save(new KdocDocument(layout), ordner);
            // A TikZ frame is only made by the LaTeX path, so it comes in through the page JSON.
            string seitenDatei = Path.Combine(ordner, "pages", "000001.json");
            JsonNode json = JsonNode.Parse(File.ReadAllText(seitenDatei))!;
            json["objects"]!.AsArray().Add(JsonNode.Parse("""
                { "type": "tikz", "x": 40, "y": 300, "width": 200, "height": 100,
                  "tikz": [ { "kind": "Polyline", "points": [0, 0, 200, 100], "stroke": [1, 0, 0] },
                            { "kind": "Text", "points": [100, -10], "text": "TikZ-Text" } ] }
                """));
            File.WriteAllText(seitenDatei, json.ToJsonString());

            KdocDocument geladen = KdocFolder.Load(ordner);
            // Objects must come back in insertion order, with the hand-added tikz entry loaded
            // last as a TikzFrame.
            Assert.Equal(["FormFieldFrame", "SvgFrame", "EpsFrame", "TikzFrame"], geladen.Layout.Pages[0].Objects.Select(o => o.GetType().Name));
            byte[] pdf = LayoutDocumentPdf.Render(geladen.Layout);
            string text = Text(pdf);
            Assert.Contains("EPS", text);
            Assert.Contains("TikZ-Text", text);
            string roh = Encoding.Latin1.GetString(pdf);
            // The outline page mode set on the layout must reach the catalog, and the text field's
            // value "Muster" must be written as its /V entry.
            Assert.Contains("/PageMode /UseOutlines", roh);
            Assert.Contains("/V (Muster)", roh);

            string wieder = Path.Combine(dir, "b.kdoc");
            KdocFolder.Save(geladen, wieder);
            // Saving the loaded document a second time must write the TikZ frame back out and not
            // drop it.
            Assert.Contains("\"tikz\"", File.ReadAllText(Path.Combine(wieder, "pages", "000001.json")));

            string behaelter = Path.Combine(dir, "c.kdocx");
            KdocFolder.SaveEncrypted(geladen, behaelter, "geheim");
            // "Muster" appears as plain text in unencrypted output, so finding it in the
            // container's bytes would mean the content was stored in the clear.
            Assert.DoesNotContain("Muster", Encoding.Latin1.GetString(File.ReadAllBytes(behaelter)));
            // A wrong password must raise an error; any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => KdocFolder.LoadEncrypted(behaelter, "falsch"));
            KdocDocument entschluesselt = KdocFolder.LoadEncrypted(behaelter, "geheim");
            Assert.Equal(4, entschluesselt.Layout.Pages[0].Objects.Count);
            Assert.Contains("TikZ-Text", Text(LayoutDocumentPdf.Render(entschluesselt.Layout)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void FlowFramesAndPageOverlaysReachThePdf()
    {
        FlowDocument fluss = new(PageSize.A4);
        // The layer named "Hinweise" must show up as an optional content /Name entry in the PDF.
        FlowDocumentFachrahmen.AddLayer(fluss, "Hinweise");
        fluss.Paragraph("Vorher");
        FlowDocumentFachrahmen.Svg(fluss, Encoding.UTF8.GetBytes(Svg), 120, 80);
        FlowDocumentFachrahmen.Eps(fluss, Eps, 150, 75);
        FlowDocumentFachrahmen.FormField(fluss, FormFieldFrame.CheckBox("ok"));
        byte[] pdf = FlowDocumentPdf.Build(fluss);
        // Besides finding the words, this checks their order: the paragraph text is followed
        // directly by the EPS word, and the SVG adds no text between them.
        Assert.Contains("Vorher EPS", Text(pdf));
        string roh = Encoding.Latin1.GetString(pdf);
        // /FT /Btn is the button field type that the check box must produce.
        Assert.Contains("/FT /Btn", roh);
        Assert.Contains("/Name (Hinweise)", roh);

        // Bleed 3 mm and pasteboard 10 mm move each overlay by 36.85 pt; 013's post-processor writes them.
        LayoutDocument auflage = new() { DefaultBleed = PageBleed.Uniform(3, LengthUnit.Millimeters), DefaultPasteboard = PageBleed.Uniform(10, LengthUnit.Millimeters) };
        LayoutPage blatt = auflage.AddPage(PageSize.A5);
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Note, X0 = 40, Y0 = 450, X1 = 60, Y1 = 470, Contents = "Notiz", Id = "n1" });
        blatt.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Note, X0 = 80, Y0 = 450, X1 = 100, Y1 = 470, Contents = "Antwort", ReplyToId = "n1" });
        blatt.SignatureFields.Add(new LayoutSignatureField { FieldName = "Unterschrift", X0 = 40, Y0 = 100, X1 = 240, Y1 = 150 });
        string overlay = Encoding.Latin1.GetString(LayoutDocumentPdf.Render(auflage));
        // 3 mm of bleed plus 10 mm of pasteboard is 13 mm, and 13 × 72 / 25.4 ≈ 36.85 pt, so the
        // note at 40,450–60,470 lands at 76.85,486.85–96.85,506.85.
        Assert.Contains("/Rect [76.8503937007874 486.850393700787 96.8503937007874 506.850393700787]", overlay);
        // ReplyToId makes the second note a reply, written with /IRT pointing at the first note.
        Assert.Contains("/IRT", overlay);
        Assert.Contains("/FT /Sig", overlay);
    }
}

/*
 * Exercises the PDF writing API end to end. Each test builds a document through
 * PdfDocumentBuilder, FlowDocument, LayoutDocument or a job helper such as DataMerge or
 * GrepReplace, then reads the bytes back. Pdf.Inflated yields the raw file plus every Flate stream
 * decompressed, Pdf.Text yields the strings shown with Tj joined by spaces, and PdfPageSource
 * reports page count and size. Most checks are substring tests on PDF syntax, so they hold only
 * while the writer spells keys and operators exactly as expected. Each test creates its own
 * documents, and Flow is the shared shortcut for an A4 flow document.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout.Pdf.Prepress;
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf.Tests;

public class JobTests
{
    /// <summary>
    /// Adds the paragraphs to a fresh A4 document in argument order; with no arguments the document
    /// has no paragraphs.
    /// </summary>
    private static FlowDocument Flow(params string[] paragraphs)
    {
        var doc = new FlowDocument(PageSize.A4);
        foreach (string p in paragraphs) doc.Paragraph(p);
        return doc;
    }

    [Fact]
    public void Builder_writes_text_form_field_outline_and_layer()
    {
        var builder = new PdfDocumentBuilder { Title = "Probe" };
        var page = builder.AddPage(PageSize.A4);
        page.DrawTextInPoints("Hallo Welt", 56, 780, StandardFont.Helvetica, 12, null);
        page.AddTextField("name", 20, 40, 80, 20, new TextFieldOptions { Value = "Wert", Multiline = true });
        page.AddCheckBox("ok", 110, 40, 8, 8, new CheckBoxOptions { Checked = true });
        builder.AddOutline("Start", 0);
        builder.AddLayer("Ebene");

        byte[] pdf = builder.Build();
        // The checks search the inflated text, not the raw bytes, because keys and text inside
        // compressed streams would otherwise stay invisible.
        string all = Pdf.Inflated(pdf);

        Assert.StartsWith("%PDF-", all);
        Assert.Contains("Hallo Welt", Pdf.Text(pdf));
        Assert.Contains("/AcroForm", all);
        Assert.Contains("/Ff 4096", all);          // multiline text field
        Assert.Contains("/AS /Yes", all);          // a checked box without OnValue takes "Yes"
        Assert.Contains("/Outlines", all);
        Assert.Contains("/OCProperties", all);
        // The form fields, outline and layer must not add pages, so one AddPage still gives one
        // page.
        Assert.Equal(1, PdfPageSource.PageCount(pdf));
    }

    [Fact]
    public void Symbol_fonts_are_measured_and_named_by_their_own_metrics()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.DrawText("4", 10, 10, AlnoTo.Pdf.Fonts.SymbolicFont.ZapfDingbats, 10);

        string all = Pdf.Inflated(builder.Build());

        Assert.Contains("/BaseFont /ZapfDingbats", all);
        // At size 10 the expected 8.46 is a glyph width of 846 thousandths of the font size. The
        // 6-decimal precision makes this an exact match, so a width taken from another font's
        // table would fail.
        Assert.Equal(8.46, page.MeasureText("4", AlnoTo.Pdf.Fonts.SymbolicFont.ZapfDingbats, 10), 6);
        Assert.Equal(6.31, page.MeasureText("a", AlnoTo.Pdf.Fonts.SymbolicFont.Symbol, 10), 6);
    }

    [Fact]
    public void FlowDocument_builds_its_paragraphs_into_pages()
    {
        byte[] pdf = Flow("Erster Absatz.", "Zweiter Absatz.").Build(out LayoutReport report);

        Assert.Empty(report.Overflows);
        // Pdf.Text joins shown strings with single spaces, so the space between the two paragraphs
        // in the expected value comes from that join.
        Assert.Equal("Erster Absatz. Zweiter Absatz.", Pdf.Text(pdf));
    }

    [Fact]
    public void Table_of_contents_names_each_heading_with_its_page()
    {
        // TableOfContents is called before the headings, and PageBreak pushes "Zwei" onto the
        // second page.
        var doc = new FlowDocument(PageSize.A4).TableOfContents().Heading("Eins").Paragraph("a").PageBreak().Heading("Zwei");

        byte[] pdf = doc.BuildWithTableOfContents(out TableOfContentsResult toc);

        // Page numbers are 1-based. A missing PageNumber becomes 0 through the ??, so it fails the
        // comparison instead of throwing.
        Assert.Equal(new[] { ("Eins", 1), ("Zwei", 2) }, toc.Entries.Select(e => (e.Title, e.PageNumber ?? 0)));
        // The text must begin with the listing: its title "Inhalt", then the first entry.
        Assert.StartsWith("Inhalt Eins", Pdf.Text(pdf));
    }

    [Fact]
    public void Encryption_hides_the_text_and_attachments_are_embedded()
    {
        // The plain text must be absent from the inflated output. Ciphertext does not inflate, and
        // Pdf.Inflated skips any stream that fails with InvalidDataException.
        byte[] encrypted = Flow("Geheimtext").Encrypt(new AlnoTo.Pdf.Security.PdfEncryption { UserPassword = "pw" }).Build();
        byte[] attached = Flow("Mit Anhang").AttachFile("a.txt", "hallo"u8.ToArray(), "Anhang", "text/plain").Build();

        Assert.Contains("/Encrypt", Pdf.Inflated(encrypted));
        Assert.DoesNotContain("Geheimtext", Pdf.Inflated(encrypted));
        Assert.Contains("/EmbeddedFiles", Pdf.Inflated(attached));
        // Finding "hallo" after inflation shows the attachment bytes are in the file, whether
        // stored plain or Flate-compressed.
        Assert.Contains("hallo", Pdf.Inflated(attached));
    }

    [Fact]
    public void Downsampling_scales_an_image_to_the_target_resolution()
    {
        // The image is 300 × 300 pixels of varying colour. The byte casts wrap, so the channels
        // repeat in bands instead of overflowing.
        byte[] png = TestImages.Png(300, 300, (x, y) => ((byte)(x * 7), (byte)(y * 3), 128));

        string sharp = Pdf.Inflated(new FlowDocument(PageSize.A4).Image(png, 72, 72).Build());
        // Both builds place the same image at 72 × 72 and differ only in DownsampleImages(100).
        // The downsampled build is expected to resample the 300-pixel width to exactly 100, while
        // the plain build keeps 300.
        string reduced = Pdf.Inflated(new FlowDocument(PageSize.A4).Image(png, 72, 72).DownsampleImages(100).Build());

        Assert.Contains("/Width 300", sharp);
        Assert.Contains("/Width 100", reduced);
    }

    [Fact]
    public void LayoutDocument_renders_a_text_frame()
    {
        var doc = new LayoutDocument();
        doc.AddPage(PageSize.A5).Add(new TextFrame("Im Rahmen") { X = 40, Y = 40, FrameSize = new Size(300, 100) });

        byte[] pdf = doc.Render();

        Assert.Equal("Im Rahmen", Pdf.Text(pdf));
        var (w, h) = PdfPageSource.Measure(pdf);
        Assert.Equal(PageSize.A5.WidthPoints, w, 2);
        Assert.Equal(PageSize.A5.HeightPoints, h, 2);
    }

    [Fact]
    public void DataMerge_fills_one_copy_per_record()
    {
        var source = DataMergeSource.FromRecords(new IReadOnlyDictionary<string, string>[]
        {
            new Dictionary<string, string> { ["Name"] = "Anna" },
            new Dictionary<string, string> { ["Name"] = "Bert" },
        });

        // The <<Name>> placeholder is filled once per record, and the copies follow one another in
        // record order in a single file.
        byte[] pdf = DataMerge.Generate(Flow("Liebe <<Name>>."), source);

        Assert.Equal(2, PdfPageSource.PageCount(pdf));
        Assert.Equal("Liebe Anna. Liebe Bert.", Pdf.Text(pdf));
    }

    [Fact]
    public void GrepReplace_replaces_every_match_and_refuses_a_bad_pattern()
    {
        // With ignoreCase the lower-case pattern matches both "HUND" and "Hund", and every match
        // takes the replacement as given.
        byte[] pdf = GrepReplace.Build(Flow("Der HUND bellt, der Hund schlaeft."), "hund", "Fuchs", ignoreCase: true);

        Assert.Equal("Der Fuchs bellt, der Fuchs schlaeft.", Pdf.Text(pdf));
        // "(" is an unclosed group and must be refused. xUnit's Assert.Throws checks the exact
        // type, so throwing a subclass of ArgumentException would fail this assertion.
        Assert.Throws<ArgumentException>(() => GrepReplace.Build(Flow("x"), "(", "y"));
    }

    [Fact]
    public void Textvorlage_sets_variables_and_drops_hidden_blocks()
    {
        // The key is given in lower case while the template says Name. The triple braces must
        // vanish completely, leaving "Hallo Welt.".
        byte[] withVariables = TextvorlagenPdf.Build(Flow("Hallo {{{Name}}}."),
            new Dictionary<string, string> { ["name"] = "Welt" });
        // "extra" is false, so "B " is dropped together with its trailing space. "zeigen" is true,
        // so C stays and only its markers go, giving "A C".
        byte[] withConditions = TextvorlagenPdf.Build(Flow("A [[cond:extra]]B [[/cond]][[cond:Zeigen]]C[[/cond]]"),
            new[] { new TextCondition("Extra", false), new TextCondition("zeigen", true) });

        Assert.Equal("Hallo Welt.", Pdf.Text(withVariables));
        Assert.Equal("A C", Pdf.Text(withConditions)); // names match case-insensitively
    }

    [Fact]
    public void Preflight_reports_a_standard_font_as_not_embedded()
    {
        PreflightReport report = Flow("Text").Preflight();

        // Flow uses a standard font, which is not embedded. PreflightIssueAssert.Single fails
        // unless exactly one issue carries this code.
        PreflightIssueAssert.Single(report, "FONT_NOT_EMBEDDED");
        Assert.False(report.IsPrintReady);
    }

    [Fact]
    public void PdfX_check_names_what_the_document_lacks()
    {
        // Flow sets no output intent, no title and no embedded font, so the report must name all
        // three.
        PdfXConformanceReport report = Flow("Text").CheckPdfXConformance(PdfXVersion.X1a);

        Assert.False(report.IsConformant);
        var codes = report.Violations.Select(v => v.Code).ToList();
        Assert.Contains("PDFX_NO_OUTPUT_INTENT", codes);
        Assert.Contains("PDFX_FONT_NOT_EMBEDDED", codes);
        Assert.Contains("PDFX_TITLE_MISSING", codes);
    }

    [Fact]
    public void PdfA_writes_output_intent_and_metadata()
    {
        // This needs an sRGB ICC profile at this system path. File.ReadAllBytes throws if the file
        // is absent, failing the test before any PDF is built.
        byte[] icc = File.ReadAllBytes("/usr/share/color/icc/sRGB.icc");
        byte[] pdf = Flow("Archiv").MakePdfA(OutputIntent.FromProfile("sRGB", icc), "2", "B").Build();
        string all = Pdf.Inflated(pdf);

        // GTS_PDFA1 is the output intent subtype that PDF/A uses, and pdfaid:part belongs to the
        // XMP metadata.
        Assert.Contains("/GTS_PDFA1", all);
        Assert.Contains("/DestOutputProfile", all);
        Assert.Contains("pdfaid:part", all);
    }

    [Fact]
    public void PdfPageSource_counts_pages_and_refuses_what_is_no_pdf()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4);
        builder.AddPage(PageSize.A5);
        byte[] pdf = builder.Build();

        Assert.Equal(2, PdfPageSource.PageCount(pdf));
        // The page index is zero-based, so 1 is the A5 page added second.
        Assert.Equal(PageSize.A5.WidthPoints, PdfPageSource.Measure(pdf, 1).Width, 2);
        // Bytes without PDF structure must raise ArgumentException rather than return a count.
        Assert.Throws<ArgumentException>(() => PdfPageSource.PageCount("kein PDF"u8.ToArray()));
    }

    [Fact]
    public void Imported_page_is_placed_as_a_form_xobject()
    {
        byte[] source = Flow("Quelle").Build();
        var builder = new PdfDocumentBuilder();
        // Page 0 of the source is placed in the rectangle given by the four values after the
        // index.
        builder.AddPage(PageSize.A4).DrawPdfPage(source, 0, 20, 20, 200, 280);

        string all = Pdf.Inflated(builder.Build());

        Assert.Contains("/Subtype /Form", all);
        // The source page's own text operator must appear in the output, so its content is carried
        // into the form.
        Assert.Contains("(Quelle) Tj", all);
    }

    [Fact]
    public void Printer_marks_and_die_lines_sit_outside_the_trim_on_their_layer()
    {
        var builder = new PdfDocumentBuilder { PrinterMarks = new PrinterMarks { CropMarks = true, PageInformation = true } };
        DieLine die = DieLine.Cut();
        die.LayerName = "Stanze";
        // The die line's rectangle goes on the layer named "Stanze".
        builder.DieLines.Add(DieLineShape.Rectangle(die, 10, 10, 100, 100));
        builder.AddPage(PageSize.A5, PageBleed.Uniform(2, LengthUnit.Millimeters), PageBleed.Uniform(20, LengthUnit.Millimeters));

        string all = Pdf.Inflated(builder.Build());

        Assert.Contains("/TrimBox", all);
        Assert.Contains("/BleedBox", all);
        Assert.Contains("/Name (Stanze)", all);
        // The die-line drawing must be wrapped in marked content bound to an optional content
        // group, and OC1 is the resource name expected for that first group.
        Assert.Contains("/OC /OC1 BDC", all);
        // "Page 1" is the page information text among the printer marks.
        Assert.Contains("Page 1", all);
    }

    [Fact]
    public void Printer_marks_need_room_outside_the_bleed()
    {
        var builder = new PdfDocumentBuilder { PrinterMarks = new PrinterMarks { CropMarks = true } };
        // These are the same crop marks with different margins, and the failure is expected from
        // Build, not from AddPage.
        builder.AddPage(PageSize.A5, PageBleed.Uniform(9), PageBleed.Uniform(36));

        Assert.Throws<InvalidOperationException>(() => builder.Build());
    }
}

internal static class PreflightIssueAssert
{
    /// <summary>
    /// Assert.Single with a predicate fails when no issue, or more than one issue, carries the
    /// code.
    /// </summary>
    public static void Single(PreflightReport report, string code) =>
        Assert.Single(report.Issues, i => i.Code == code);
}

/*
 * Command-line driver for the PDF layout library. The first argument names a job that builds or
 * inspects PDF, filters an image, computes print-production figures or compares colour
 * measurements. Most jobs turn TEXT into a flow document through the local helpers Text and Flow,
 * apply one feature and hand the bytes to Write, which saves them and prints the size. The
 * builder, embed, marks, strip and import jobs work on PdfDocumentBuilder directly, and the
 * impose, creep, spine and webpress jobs only compute and print numbers. Each case returns its own
 * exit code: 0 on success, 1 when a licence-bound strip is refused, and 2 for usage errors or an
 * unknown job.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Pdf.Prepress;
using AlnoTo.Layout.Vorlagen;

// dotnet run --project examples/AlnoTo.Layout.Pdf -- JOB INPUT... [OUT]
// TEXT is a text or the name of a file holding it ("\n" splits lines, "# " starts a heading).
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: builder TEXT OUT.pdf | flow TEXT OUT.pdf | layout TEXT OUT.pdf | merge TEXT CSV OUT.pdf");
    Console.Error.WriteLine("     grep TEXT PATTERN REPLACEMENT OUT.pdf | template TEXT name=value,... OUT.pdf | preflight TEXT");
    Console.Error.WriteLine("     pdfx TEXT X4|X1a|X3 | pages PDF | filter IMAGE Grayscale|Sepia|Invert|... AMOUNT OUT.png");
    Console.Error.WriteLine("     embed FONT.ttf TEXT OUT.pdf | downsample IMAGE DPI OUT.pdf | toc TEXT OUT.pdf | encrypt TEXT PASSWORD OUT.pdf | attach TEXT FILE OUT.pdf");
    Console.Error.WriteLine("     marks TEXT OUT.pdf | strip LICENSEDIR OUT.pdf [ack] | import PDF OUT.pdf | pdfa TEXT ICC OUT.pdf | characterization NAME");
    Console.Error.WriteLine("     impose PAGES | creep SHEETS GSM | spine PAGES GSM | webpress \"CIRC WEB PAGEW PAGEH\" | cgats REF.txt [MEASURED.txt]");
    return 2;
}
var inv = CultureInfo.InvariantCulture;
// An existing file path is read as is. Any other argument is literal text in which the two
// characters backslash and n become a line break, so "# A\nB" typed in a shell gives a heading
// line and a text line.
string Text(string s) => File.Exists(s) ? File.ReadAllText(s) : s.Replace("\\n", "\n");
// Formats with at most three decimals and no trailing zeros: 2.0 gives "2", 12.5 gives "12.5" and
// 1.23456 gives "1.235".
string Z(double d) => d.ToString("0.###", inv);
void Write(string path, byte[] pdf) { File.WriteAllBytes(path, pdf); Console.WriteLine($"{path}: {pdf.Length} bytes"); }
// Lines are split on "\n" only, so lines from a CRLF file keep their "\r". "# " lines become
// headings at the default level, other non-empty lines become paragraphs, and blank lines are
// dropped.
FlowDocument Flow(string text)
{
    var doc = new FlowDocument(PageSize.A4);
    foreach (string line in Text(text).Split('\n'))
    {
        if (line.StartsWith("# ", StringComparison.Ordinal)) doc.Heading(line[2..]);
        else if (line.Length > 0) doc.Paragraph(line);
    }
    return doc;
}

// Each case returns its exit code itself, so there is no code after the switch.
switch (args[0])
{
    case "builder":
    {
        // Low-level writer: text in a standard font, a form field, an outline and a layer.
        var builder = new PdfDocumentBuilder { Title = "Beispiel" };
        var page = builder.AddPage(PageSize.A4);
        double y = 780;
        foreach (string line in Text(args[1]).Split('\n'))
        {
            page.DrawTextInPoints(line, 56, y, StandardFont.Helvetica, 12, null);
            y -= 16;
        }
        // A prefilled text field "name" and a checked box "ok" go on the same page. The outline
        // entry "Start" targets page index 0, and the FontReport from Build is discarded.
        page.AddTextField("name", 20, 40, 80, 10, new TextFieldOptions { Value = "Wert" });
        page.AddCheckBox("ok", 110, 40, 8, 8, new CheckBoxOptions { Checked = true });
        builder.AddOutline("Start", 0);
        builder.AddLayer("Ebene");
        Write(args[2], builder.Build(out FontReport _));
        return 0;
    }
    case "embed":
    {
        // Text in an embedded TrueType/OpenType font.
        var builder = new PdfDocumentBuilder();
        // EmbedFont takes the raw font bytes and returns the PdfFont that is then used for the
        // text on the single page.
        PdfFont font = builder.EmbedFont(File.ReadAllBytes(args[1]));
        builder.AddPage(PageSize.A4).DrawText(Text(args[2]), 20, 20, font, 14);
        Write(args[3], builder.Build());
        return 0;
    }
    case "flow":
    {
        // The flow layout builds the PDF and fills a LayoutReport, of which only the number of
        // overflows is printed.
        byte[] pdf = Flow(args[1]).Build(out LayoutReport report);
        Write(args[2], pdf);
        Console.WriteLine($"overflows: {report.Overflows.Count}");
        return 0;
    }
    case "layout":
    {
        // Fixed-position layout: one A5 page holds a single text frame at 40,40 sized 300 × 200.
        var doc = new LayoutDocument();
        var page = doc.AddPage(PageSize.A5);
        page.Add(new TextFrame(Text(args[1])) { X = 40, Y = 40, FrameSize = new Size(300, 200) });
        Write(args[2], doc.Render());
        return 0;
    }
    case "merge":
    {
        // CSV: first line the field names, each further line one record; the text names fields as <<Name>>.
        string[] rows = Text(args[2]).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines are removed first, so the first non-empty line supplies the field names.
        // Values are split on plain commas with no quoting, so a value containing a comma shifts
        // every later field.
        string[] names = rows[0].Split(',');
        // Zip pairs names and values up to the shorter list. Under "Name,City" the record "Ann"
        // gets only Name, and any surplus values are dropped; a repeated field name makes
        // ToDictionary throw.
        var records = rows.Skip(1).Select(r => (IReadOnlyDictionary<string, string>)names
            .Zip(r.Split(',')).ToDictionary(p => p.First, p => p.Second)).ToList();
        Write(args[3], DataMerge.Generate(Flow(args[1]), DataMergeSource.FromRecords(records)));
        return 0;
    }
    case "grep":
        // PATTERN and REPLACEMENT are passed straight to GrepReplace together with the flow
        // document, and the output path is args[4].
        Write(args[4], GrepReplace.Build(Flow(args[1]), args[2], args[3]));
        return 0;
    case "template":
    {
        // Pairs are split at the first "=" only, so "a=1,b=x=y" gives a → "1" and b → "x=y". A
        // pair without "=" throws at p[1], and a repeated name makes ToDictionary throw.
        var variables = args[2].Split(',').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        Write(args[3], TextvorlagenPdf.Build(Flow(args[1]), variables));
        return 0;
    }
    case "preflight":
    {
        // Preflight only reports a summary and each issue; no PDF is written.
        PreflightReport report = Flow(args[1]).Preflight();
        Console.WriteLine(report.Summary);
        foreach (var issue in report.Issues) Console.WriteLine($"{issue.Severity} {issue.Code}: {issue.Message}");
        return 0;
    }
    case "pdfx":
    {
        // Without a third argument the version is X4. Enum.Parse is case-sensitive and throws on
        // any name that is not a PdfXVersion member.
        var version = Enum.Parse<PdfXVersion>(args.Length > 2 ? args[2] : "X4");
        PdfXConformanceReport report = Flow(args[1]).CheckPdfXConformance(version);
        Console.WriteLine($"{report.VersionIdentifier}: conformant {report.IsConformant}");
        foreach (var v in report.Violations) Console.WriteLine($"violation {v.Code}");
        foreach (var h in report.Hints) Console.WriteLine($"hint {h.Code}");
        return 0;
    }
    case "pages":
    {
        byte[] pdf = File.ReadAllBytes(args[1]);
        // Measure takes 0-based page indexes, and the pages are printed 1-based with sizes
        // formatted by Z.
        int count = PdfPageSource.PageCount(pdf);
        for (int i = 0; i < count; i++)
        {
            var (w, h) = PdfPageSource.Measure(pdf, i);
            Console.WriteLine($"page {i + 1}: {Z(w)} x {Z(h)}");
        }
        return 0;
    }
    case "filter":
    {
        // The filter kind is an enum name and AMOUNT is parsed in invariant culture. A single
        // operation is applied, and its result is written as PNG bytes.
        var op = new ImageFilterOp(Enum.Parse<ImageFilterKind>(args[2]), double.Parse(args[3], inv));
        byte[] png = ImageColorFilter.Apply(File.ReadAllBytes(args[1]), [op]);
        File.WriteAllBytes(args[4], png);
        Console.WriteLine($"{args[4]}: {png.Length} bytes");
        return 0;
    }
    case "downsample":
    {
        // The image is placed 72 pt wide; the pass scales it down to DPI pixels per inch.
        var doc = new FlowDocument(PageSize.A4).Image(File.ReadAllBytes(args[1]), 72, 72)
            .DownsampleImages(double.Parse(args[2], inv));
        // Build runs after the downsampling pass has been configured on the document.
        Write(args[3], doc.Build());
        return 0;
    }
    case "toc":
    {
        // A table of contents ahead of the text: headings are the "# " lines.
        var doc = new FlowDocument(PageSize.A4).TableOfContents();
        // Applies the same line rules as Flow, but starts from a document with the table of
        // contents already enabled.
        foreach (string line in Text(args[1]).Split('\n'))
        {
            if (line.StartsWith("# ", StringComparison.Ordinal)) doc.Heading(line[2..]);
            else if (line.Length > 0) doc.Paragraph(line);
        }
        // Layout yields the entries with the page numbers where their headings landed, printed as
        // "title .... page".
        Write(args[2], doc.BuildWithTableOfContents(out TableOfContentsResult toc));
        foreach (var entry in toc.Entries) Console.WriteLine($"{entry.Title} .... {entry.PageNumber}");
        return 0;
    }
    case "encrypt":
    {
        // The user password is PASSWORD and the owner password appends "-owner", so "abc" gives
        // "abc-owner".
        var doc = Flow(args[1]).Encrypt(new AlnoTo.Pdf.Security.PdfEncryption { UserPassword = args[2], OwnerPassword = args[2] + "-owner" });
        Write(args[3], doc.Build());
        return 0;
    }
    case "attach":
    {
        // The attachment is named by its file name without directory, described as "Anhang" and
        // typed text/plain whatever the file holds.
        var doc = Flow(args[1]).AttachFile(Path.GetFileName(args[2]), File.ReadAllBytes(args[2]), "Anhang", "text/plain");
        Write(args[3], doc.Build());
        return 0;
    }
    case "marks":
    {
        // Printer's marks and a die line on a page with bleed and pasteboard.
        var builder = new PdfDocumentBuilder
        {
            PrinterMarks = new PrinterMarks { CropMarks = true, RegistrationMarks = true, ColorBar = true, PageInformation = true },
        };
        // A cut die line on layer "Stanze", shaped as a rectangle at 10,10 sized 400 × 600 and
        // registered with the builder.
        var die = DieLine.Cut();
        die.LayerName = "Stanze";
        builder.DieLines.Add(DieLineShape.Rectangle(die, 10, 10, 400, 600));
        // The A5 trim gets a uniform 2 mm bleed and a uniform 20 mm outer area around it.
        var page = builder.AddPage(PageSize.A5, PageBleed.Uniform(2, LengthUnit.Millimeters), PageBleed.Uniform(20, LengthUnit.Millimeters));
        page.DrawTextInPoints(Text(args[1]), 40, 500, StandardFont.Helvetica, 14, null);
        Write(args[2], builder.Build());
        return 0;
    }
    case "strip":
    {
        // A licence-bound control strip: refused until acknowledged in the store under LICENSEDIR.
        var strip = StandardControlStrip.MediaWedgeCmyk(requiresLicense: true, licenseId: "media-wedge");
        var store = new FileLicenseAcknowledgmentStore(args[1]);
        // "ack" as the fourth argument records the acknowledgment before drawing, so the draw call
        // in the same run finds it.
        if (args.Length > 3 && args[3] == "ack") store.Acknowledge("media-wedge");
        var builder = new PdfDocumentBuilder();
        try
        {
            // Without an acknowledgment for "media-wedge", drawing throws
            // LicenseAcknowledgmentRequiredException, and the job exits 1 without writing a file.
            builder.AddPage(PageSize.A4).DrawMeasurementStrip(strip, 10, 10, store);
        }
        catch (LicenseAcknowledgmentRequiredException e)
        {
            Console.WriteLine($"refused: {e.Message}");
            return 1;
        }
        Write(args[2], builder.Build());
        return 0;
    }
    case "import":
    {
        // Places page 1 of an existing PDF, scaled to half size, on a new page.
        byte[] source = File.ReadAllBytes(args[1]);
        // Measure without an index sizes the first page. The copy is drawn at 20,20 at half width
        // and height, so a 595 × 842 page becomes 297.5 × 421.
        var (w, h) = PdfPageSource.Measure(source);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).DrawPdfPage(source, 0, 20, 20, w / 2, h / 2);
        Write(args[2], builder.Build());
        return 0;
    }
    case "pdfa":
    {
        // The output intent is built from the ICC file's bytes under the name "sRGB" and passed to
        // MakePdfA with "2" and "B".
        var doc = Flow(args[1]).MakePdfA(OutputIntent.FromProfile("sRGB", File.ReadAllBytes(args[2])), "2", "B");
        Write(args[3], doc.Build());
        return 0;
    }
    case "characterization":
    {
        // patches[0] throws when the named set has no patches.
        var patches = CharacterizationDataLibrary.Load(args[1]);
        Console.WriteLine($"{args[1]}: {patches.Count} patches, first {patches[0].Label} Lab {patches[0].ReferenceLab}");
        return 0;
    }
    case "impose":
    {
        // Each slot maps a source page of the signature to a sheet side and grid cell and says
        // whether it is turned 180°.
        var sheet = ImpositionSheet.ForSignature(int.Parse(args[1], inv));
        Console.WriteLine($"{sheet.PageCount} pages, {sheet.Columns} x {sheet.Rows} per side");
        foreach (var slot in sheet.Slots)
            Console.WriteLine($"page {slot.SourcePage}: {slot.Side} col {slot.Column} row {slot.Row}{(slot.Rotated180 ? " rotated" : "")}");
        return 0;
    }
    case "creep":
        // One line per sheet counted from the outside, giving that sheet's shift toward the spine
        // in mm for a paper of the given grammage.
        foreach (var shift in SaddleStitchCreep.Compute(int.Parse(args[1], inv), PaperStock.Create(double.Parse(args[2], inv))))
            Console.WriteLine($"sheet {shift.SheetFromOutside}: {Z(shift.ShiftTowardSpineMm)} mm");
        return 0;
    case "spine":
        // Spine width for perfect binding of PAGES pages on that paper, in mm.
        Console.WriteLine($"{Z(SpineWidth.ForPerfectBinding(int.Parse(args[1], inv), PaperStock.Create(double.Parse(args[2], inv))))} mm");
        return 0;
    case "webpress":
    {
        // The four numbers arrive as one quoted argument split on single spaces. A doubled space
        // produces an empty entry that double.Parse rejects, and fewer than four numbers throw at
        // v[3].
        double[] v = args[1].Split(' ').Select(s => double.Parse(s, inv)).ToArray();
        Console.WriteLine(WebPressLayout.Compute(v[0], v[1], v[2], v[3]));
        return 0;
    }
    case "cgats":
    {
        // Text lets REF be a path or inline CGATS text. Each reference patch prints its CMYK
        // values and reference Lab.
        var reference = CgatsReader.Read(Text(args[1]));
        foreach (var p in reference)
            Console.WriteLine($"{p.Label}: CMYK {Z(p.Cyan)}/{Z(p.Magenta)}/{Z(p.Yellow)}/{Z(p.Black)} Lab {p.ReferenceLab}");
        if (args.Length > 2)
        {
            // With a measured set, every field gets its CIEDE2000 difference from the reference,
            // followed by the maximum and mean over all fields.
            var result = MeasurementComparison.Compare(reference, CgatsReader.Read(Text(args[2])));
            foreach (var f in result.Fields) Console.WriteLine($"{f.Label}: dE00 {Z(f.DeltaE2000)}");
            Console.WriteLine($"max {Z(result.MaxDeltaE)} mean {Z(result.MeanDeltaE)}");
        }
        return 0;
    }
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}

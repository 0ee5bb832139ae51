/*
 * Command-line driver for office formats. The first argument picks one conversion or inspection
 * job over ODT, DOCX, XLSX, PPTX and ODG documents, or over LaTeX and OMML math. Most jobs read
 * the input file as bytes and pass it to a reader or converter. They then either print a summary
 * or write the produced bytes to the path in args[2]. Jobs that convert go through a document
 * model, often the kdoc LayoutDocument, and print what the writer listed as unsupported. The exit
 * code is 2 for bad usage or an unknown job, 1 when omml-latex cannot translate its input, and 0
 * otherwise.
 */
using System.Globalization;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.Docx;
using AlnoTo.Layout.Office.Odf;
using AlnoTo.Layout.Office.Pptx;
using AlnoTo.Layout.Office.Xlsx;

// dotnet run --project examples/AlnoTo.Layout.Office -- JOB INPUT...
if (args.Length < 2)
{
    // With fewer than two arguments there is no job plus input, so usage goes to stderr and the
    // process exits with 2, the same code an unknown job gets.
    Console.Error.WriteLine("JOB: odt-read ODT | odt-write ODT OUT.odt | odt-docx ODT OUT.docx | text-docx TEXTFILE OUT.docx"
        + " | xlsx-read XLSX | xlsx-write XLSX OUT.xlsx | xlsx-recalc XLSX | formula XLSX FORMULA | xlsx-docx XLSX OUT.docx"
        + " | text-pptx TEXTFILE OUT.pptx | pptx-read PPTX | pptx-write PPTX OUT.pptx | pptx-kdoc PPTX | kdoc-pptx PPTX OUT.pptx | odg-read ODG | odg-pptx ODG OUT.pptx | odg-write ODG OUT.odg"
        + " | latex-omml LATEX | omml-latex LATEX | docx-read DOCX | docx-kdoc DOCX");
    return 2;
}
// Invariant culture keeps printed numbers machine-independent, for example 595.3 rather than 595,3
// on a German locale.
var inv = CultureInfo.InvariantCulture;
// Job names match exactly and case-sensitively. args[1] is always the input, and jobs that also
// use args[2] index it directly, so calling them with only two arguments throws
// IndexOutOfRangeException.
switch (args[0])
{
    case "odt-read":
    {
        // Inspection only: prints whether footnotes were found, followed by every note the reader
        // collected.
        var result = OdtReader.Read(File.ReadAllBytes(args[1]));
        Console.WriteLine($"ODT read: footnotes {result.HasFootnotes}, {result.Notes.Count} notes");
        foreach (var note in result.Notes) Console.WriteLine("  note: " + note);
        break;
    }
    case "odt-write":
    {
        var result = OdtReader.Read(File.ReadAllBytes(args[1]));
        // Round trip through the reader's document model. The out list names features the ODF
        // writer could not express; it is joined with ", " and prints as nothing when it is empty.
        var bytes = OdfWriter.Write(result.Document, out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "odt-docx":
    {
        var result = OdtReader.Read(File.ReadAllBytes(args[1]));
        // Same model as odt-write, but serialised by the DOCX writer, which turns ODT into DOCX.
        var bytes = DocxWriter.Write(result.Document, out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "text-docx":
    // Both job names share this body; args[0] is tested again further down to pick the writer.
    case "text-odt":
    {
        // A line starting with "# " becomes a level-1 heading without the prefix, so "# Intro"
        // gives the heading "Intro". Other non-empty lines become paragraphs, and empty lines are
        // dropped.
        var document = new FlowDocument(PageSize.A4);
        foreach (var line in File.ReadAllLines(args[1]))
        {
            if (line.StartsWith("# ", StringComparison.Ordinal)) document.Heading(line[2..], 1);
            else if (line.Length > 0) document.Paragraph(line);
        }
        // The ODF branch declares unsupported, and the DOCX branch assigns it through out, so it
        // is definitely assigned on either path.
        var bytes = args[0] == "text-odt" ? OdfWriter.Write(document, out var unsupported) : DocxWriter.Write(document, out unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "xlsx-read":
    {
        // Each cell prints as R<row>C<column> with its type and value, and a cell that has a
        // formula also prints it after "=".
        var workbook = XlsxReader.Read(File.ReadAllBytes(args[1]));
        foreach (var sheet in workbook.Sheets)
        {
            Console.WriteLine($"sheet '{sheet.Name}': {sheet.Cells.Count} cells");
            foreach (var cell in sheet.Cells)
                Console.WriteLine($"  R{cell.Row}C{cell.Column} {cell.Type}: {cell.Value}" + (cell.Formula is { } f ? "  =" + f : ""));
        }
        break;
    }
    case "xlsx-write":
    {
        // XLSX -> LayoutDocument of a .kdoc (XlsxToKdoc) -> XLSX (KdocToXlsx).
        var kdoc = XlsxToKdoc.Convert(File.ReadAllBytes(args[1]));
        // KdocToXlsx works on the Layout of the intermediate kdoc. Findings from both directions
        // are printed afterwards, the XLSX-to-kdoc findings first.
        var result = KdocToXlsx.Convert(kdoc.Kdoc.Layout);
        File.WriteAllBytes(args[2], result.Xlsx);
        // The sheet count comes from the intermediate layout's workbook. The null-conditional
        // leaves the count empty when the layout has no workbook.
        Console.WriteLine($"wrote {args[2]}: {result.Xlsx.Length} bytes, {kdoc.Kdoc.Layout.XlsxWorkbook?.Sheets.Count} sheets");
        foreach (var finding in kdoc.Report.Findings.Concat(result.Report.Findings)) Console.WriteLine($"  {finding.Severity} {finding.Code}: {finding.Message}");
        break;
    }
    case "xlsx-recalc":
    {
        var workbook = XlsxReader.Read(File.ReadAllBytes(args[1]));
        // Recalculation runs per sheet with the workbook-wide defined names. Each result carries a
        // status, a numeric value, a text and an error, all printed together.
        foreach (var sheet in workbook.Sheets)
            foreach (var r in XlsxFormulaEngine.RecalculateAll(sheet, workbook.DefinedNames))
                Console.WriteLine($"'{sheet.Name}' R{r.Row}C{r.Column}: {r.Status} {r.Value.ToString(inv)} {r.Text}{r.Error}");
        break;
    }
    case "formula":
    {
        var workbook = XlsxReader.Read(File.ReadAllBytes(args[1]));
        // FORMULA is evaluated against the first sheet and the defined names, so a workbook
        // without sheets fails at Sheets[0]. The value is printed on success and the error text
        // otherwise.
        var r = XlsxFormula.Evaluate(args[2], workbook.Sheets[0], workbook.DefinedNames);
        Console.WriteLine(r.Ok ? $"{r.Value.ToString(inv)} {r.Text}" : "error: " + r.Error);
        break;
    }
    case "xlsx-docx":
    {
        var workbook = XlsxReader.Read(File.ReadAllBytes(args[1]));
        // XlsxFlow turns the workbook into a flow document, and the DOCX writer serialises that
        // flow.
        var bytes = DocxWriter.Write(XlsxFlow.BuildFlow(workbook), out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "pptx-read":
    {
        var presentation = PptxReader.Read(File.ReadAllBytes(args[1]));
        // Prints the slide size in points, then each shape's kind and position with slides
        // numbered from 1. Runs are concatenated per paragraph and paragraphs are joined with " /
        // "; a shape whose Paragraphs is null prints no text.
        Console.WriteLine($"{presentation.Slides.Count} slides, {presentation.SlideWidthPt.ToString(inv)} x {presentation.SlideHeightPt.ToString(inv)} pt");
        for (var i = 0; i < presentation.Slides.Count; i++)
            foreach (var shape in presentation.Slides[i].Shapes)
                Console.WriteLine($"  slide {i + 1}: {shape.Kind} at {shape.XPt.ToString(inv)},{shape.YPt.ToString(inv)}: "
                    + string.Join(" / ", (shape.Paragraphs ?? []).Select(p => string.Concat(p.Runs.Select(r => r.Text)))));
        break;
    }
    case "text-pptx":
    {
        // One slide per line of the text file, each with one text shape.
        var slides = File.ReadAllLines(args[1]).Where(l => l.Length > 0).Select(l => new PptxSlide([new PptxShape(PptxShapeKind.Text,
            50, 200, 860, 100, [new PptxParagraph([new PptxRun(l, false, false, 32, "000000")], PptxAlign.Left)], null)])).ToList();
        // Every text shape spans x 50 to 910 on a 960-wide slide, leaving 50 on each side (50 +
        // 860 + 50 = 960). The writer's report is discarded.
        var bytes = PptxPresentationWriter.Write(new PptxPresentation(slides, 960, 540), out _);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, {slides.Count} slides");
        break;
    }
    case "pptx-write":
    {
        var presentation = PptxReader.Read(File.ReadAllBytes(args[1]));
        // Presentation to presentation without the layout model; only the output size is printed.
        var bytes = PptxPresentationWriter.Write(presentation, out var report);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes");
        break;
    }
    case "docx-read":
    {
        // Prints the footnote and endnote flags and the comment count, then every finding of the
        // reader's report.
        var result = DocxReader.Read(File.ReadAllBytes(args[1]));
        Console.WriteLine($"footnotes: {result.HasFootnotes}, endnotes: {result.HasEndnotes}, comments: {result.Comments.Count}");
        foreach (var f in result.Report.Findings) Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        break;
    }
    case "docx-kdoc":
    {
        // DOCX into the kdoc layout model; prints page and flow-region counts and the conversion
        // findings.
        var result = DocxToKdoc.Convert(File.ReadAllBytes(args[1]));
        var layout = result.Kdoc.Layout;
        Console.WriteLine($"LayoutDocument: {layout.Pages.Count} pages, {layout.FlowRegions.Count} flow regions");
        foreach (var f in result.Report.Findings) Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        break;
    }
    case "pptx-kdoc":
    {
        var result = PptxToKdoc.Convert(File.ReadAllBytes(args[1]));
        var layout = result.Kdoc.Layout;
        Console.WriteLine($"LayoutDocument: {layout.Pages.Count} pages");
        // Objects are listed per page, with pages numbered from 1. A TextFrame also shows the
        // concatenated text of its runs, while other objects show only their type name.
        for (var i = 0; i < layout.Pages.Count; i++)
            foreach (var o in layout.Pages[i].Objects)
                Console.WriteLine($"  page {i + 1}: {o.GetType().Name}" + (o is TextFrame t ? ": " + string.Concat(t.Runs.Select(r => r.Text)) : ""));
        foreach (var f in result.Report.Findings) Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        break;
    }
    case "kdoc-pptx":
    {
        // PPTX goes into the layout model and is written back to PPTX from that model, unlike
        // pptx-write, which stays with the presentation model.
        var result = PptxToKdoc.Convert(File.ReadAllBytes(args[1]));
        var bytes = KdocToPptx.Convert(result.Kdoc.Layout, out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "odg-pptx":
    {
        // The LayoutDocument read from a drawing, written as a presentation (KdocToPptx).
        var result = OdgReader.Read(File.ReadAllBytes(args[1]));
        var bytes = KdocToPptx.Convert(result.Document, out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "odg-read":
    {
        var result = OdgReader.Read(File.ReadAllBytes(args[1]));
        Console.WriteLine($"LayoutDocument: {result.Document.Pages.Count} pages");
        for (var i = 0; i < result.Document.Pages.Count; i++)
            foreach (var o in result.Document.Pages[i].Objects)
                Console.WriteLine($"  page {i + 1}: {o.GetType().Name}" + (o is ShapeFrame s ? " " + s.Kind : ""));
        foreach (var note in result.Notes) Console.WriteLine("  note: " + note);
        break;
    }
    case "odg-write":
    {
        var result = OdgReader.Read(File.ReadAllBytes(args[1]));
        // Drawing to layout model and back to ODG, reporting what the writer left unsupported.
        var bytes = OdgWriter.Write(result.Document, out var unsupported);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"wrote {args[2]}: {bytes.Length} bytes, unsupported: {string.Join(", ", unsupported)}");
        break;
    }
    case "latex-omml":
        // Translate returns null for LaTeX it cannot translate. Here that prints a placeholder and
        // still exits 0, unlike omml-latex.
        Console.WriteLine(LatexToOmml.Translate(args[1]) ?? "(not translatable)");
        break;
    case "omml-latex":
    {
        // LaTeX to OMML and back to LaTeX, which shows what survives both translations.
        var omml = LatexToOmml.Translate(args[1]);
        if (omml is null) { Console.WriteLine("(not translatable)"); return 1; }
        var xml = new System.Xml.XmlDocument();
        // Replace only matches a bare "<m:oMath>" start tag and binds the m prefix to the Office
        // math namespace there. Without that binding, LoadXml rejects the undeclared prefix with
        // an XmlException.
        xml.LoadXml(omml.Replace("<m:oMath>", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">"));
        // DocumentElement is non-null once LoadXml has succeeded, hence the null-forgiving
        // operator.
        Console.WriteLine(OmmlToLatex.Translate(xml.DocumentElement!));
        break;
    }
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
// Reached after every case that ends in break; the usage, unknown-job and untranslatable paths
// have already returned.
return 0;

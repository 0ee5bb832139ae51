/*
 * Tests the Office format code. This covers DOCX, ODT, ODG, XLSX and PPTX writers and readers,
 * conversions between XLSX or layouts and kdoc or PPTX, formula evaluation, LaTeX and OMML math
 * translation, and DrawingML geometry and effect painting. Entry opens written package bytes and
 * returns the text of one entry. Zip builds a package from name and text pairs for reader tests,
 * and Flow and Workbook supply shared inputs. Most tests write a package and inspect one entry's
 * XML with string or LINQ to XML checks, or read it back with the matching reader.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.Docx;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Layout.Office.Odf;
using AlnoTo.Layout.Office.Pptx;
using AlnoTo.Layout.Office.Xlsx;

namespace AlnoTo.Layout.Office.Tests;

public class OfficeTests
{
    private static string Entry(byte[] zip, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        // A missing entry throws with its name, so a failing test shows which part was absent.
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException(name + " missing");
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing is what
        // finishes the zip, so ToArray must come after the using block.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                // UTF8Encoding(false) writes no byte order mark, so each entry's text starts
                // directly with its content.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        return stream.ToArray();
    }

    private static FlowDocument Flow()
    {
        // A level-1 heading plus a paragraph with umlauts, so the writers must carry non-ASCII
        // text through.
        var document = new FlowDocument(PageSize.A4);
        document.Heading("Kapitel Eins", 1);
        document.Paragraph("Hallo Welt äöü");
        return document;
    }

    [Fact]
    public void DocxWriter_writes_the_flow_text_into_the_document_part()
    {
        var xml = Entry(DocxWriter.Write(Flow(), out _), "word/document.xml");
        Assert.Contains("Kapitel Eins", xml);
        Assert.Contains("Hallo Welt äöü", xml);
    }

    [Fact]
    public void DocxReader_reads_until_the_first_hidden_string()
    {
        // The sample file is read from the test assembly's output folder.
        var docx = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "small.docx"));
        // The reader's strings stand in a table whose data is not in the source (StringTable.Table is empty).
        // Read's body starts, and its first use of a static field (PrepareFonts' EmptyNames) runs the
        // type initializer, whose DefaultNames = [StringTable.cD()] reads the table and runs off the empty array:
        // IndexOutOfRangeException, wrapped by the runtime in a TypeInitializationException.
        var ex = Assert.Throws<TypeInitializationException>(() => DocxReader.Read(docx));
        // Checking TypeName makes sure the failure comes from DocxReader's own initializer and not
        // from some other type.
        Assert.Equal(typeof(DocxReader).FullName, ex.TypeName);
        Assert.IsType<IndexOutOfRangeException>(ex.InnerException);
        // DocxToKdoc goes through Read and stops at the same place.
        Assert.Throws<TypeInitializationException>(() => DocxToKdoc.Convert(docx));
    }

    [Fact]
    public void OdfWriter_writes_the_flow_text_into_content_xml()
    {
        var bytes = OdfWriter.Write(Flow(), out _);
        // The mimetype entry must hold exactly the ODF text media type.
        Assert.Equal("application/vnd.oasis.opendocument.text", Entry(bytes, "mimetype"));
        Assert.Contains("Hallo Welt äöü", Entry(bytes, "content.xml"));
    }

    [Fact]
    public void OdtReader_and_OdfWriter_write_a_footnote_number_once_in_its_place()
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            using var writer = new StreamWriter(archive.CreateEntry("content.xml").Open());
            // A footnote whose citation "1" sits inside the note, between "Haus" and " steht.".
            writer.Write("""<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text><text:p>Haus<text:note text:note-class="footnote"><text:note-citation>1</text:note-citation><text:note-body><text:p>Ein Gebäude.</text:p></text:note-body></text:note> steht.</text:p></office:text></office:body></office:document-content>""");
        }

        var content = Entry(OdfWriter.Write(OdtReader.Read(stream.ToArray()).Document, out _), "content.xml");
        // Cuts the text off at <office:text> to skip the style declarations, then strips every
        // tag. A footnote number written twice would give "Haus11…", and one placed elsewhere
        // would break the order.
        var text = System.Text.RegularExpressions.Regex.Replace(content[content.IndexOf("<office:text>")..], "<[^>]+>", "");
        Assert.Equal("Haus1Ein Gebäude. steht.", text);
    }

    private static byte[] Workbook()
    {
        // Column 1, rows 1 to 4, numbered from 1: a text header, the numbers 2 and 3, and in row 4
        // SUM(A2:A3) with its cached value 5 (2 + 3).
        var workbook = new XlsxWriteWorkbook();
        var sheet = workbook.AddSheet("Daten");
        sheet.Cells.Add(new XlsxWriteCell(1, 1, "Wert"));
        sheet.Cells.Add(new XlsxWriteCell(2, 1, "2", XlsxCellType.Number));
        sheet.Cells.Add(new XlsxWriteCell(3, 1, "3", XlsxCellType.Number));
        sheet.Cells.Add(new XlsxWriteCell(4, 1, "5", XlsxCellType.Number) { Formula = "SUM(A2:A3)" });
        return XlsxWriter.Write(workbook);
    }

    [Fact]
    public void XlsxWriter_and_XlsxReader_round_trip_values_and_formulas()
    {
        var sheet = Assert.Single(XlsxReader.Read(Workbook()).Sheets);
        Assert.Equal("Daten", sheet.Name);
        Assert.Contains(sheet.Cells, c => c.Row == 1 && c.Column == 1 && c.Value == "Wert");
        var sum = Assert.Single(sheet.Cells, c => c.Row == 4);
        Assert.Equal("SUM(A2:A3)", sum.Formula);
    }

    [Fact]
    public void XlsxReader_keeps_a_formula_without_cached_value_and_reads_error_cells_as_text()
    {
        var bytes = Workbook();
        // Removes A4's cached <v>5</v>, so the formula has no stored result, and appends a row 5
        // with an error cell (t="e").
        var sheetXml = Entry(bytes, "xl/worksheets/sheet1.xml").Replace("<v>5</v>", "")
            .Replace("</sheetData>", "<row r=\"5\"><c r=\"A5\" t=\"e\"><v>#DIV/0!</v></c></row></sheetData>");
        var stream = new MemoryStream();
        // The bytes go into a fresh, growable stream because Update mode needs one it can read,
        // write and seek. The entry is replaced by deleting it and creating it again.
        stream.Write(bytes);
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
        {
            archive.GetEntry("xl/worksheets/sheet1.xml")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("xl/worksheets/sheet1.xml").Open());
            writer.Write(sheetXml);
        }

        var cells = Assert.Single(XlsxReader.Read(stream.ToArray()).Sheets).Cells;
        Assert.Equal("SUM(A2:A3)", Assert.Single(cells, c => c.Row == 4).Formula);
        var error = Assert.Single(cells, c => c.Row == 5);
        // The error cell comes back as text, with the error string as its value.
        Assert.Equal(("#DIV/0!", XlsxCellType.Text), (error.Value, error.Type));
    }

    [Fact]
    public void XlsxFormula_evaluates_against_the_sheet_and_reports_errors()
    {
        var sheet = XlsxReader.Read(Workbook()).Sheets[0];
        // SUM(A2:A3) = 2 + 3 = 5, times 2 gives 10.
        var ok = XlsxFormula.Evaluate("SUM(A2:A3)*2", sheet);
        Assert.True(ok.Ok);
        Assert.Equal(10, ok.Value);
        // An incomplete formula gives Ok false instead of throwing.
        Assert.False(XlsxFormula.Evaluate("SUM(A2:", sheet).Ok);
        // References come back as (row, column) pairs: A2 becomes (2, 1) and A3 becomes (3, 1).
        Assert.Equal([(2, 1), (3, 1)], XlsxFormula.ExtractReferencedCells("A2+A3", null));
    }

    [Fact]
    public void XlsxFormulaEngine_recalculates_and_detects_rings()
    {
        // Cells are given as (row, column): A1 = 2, B1 = A1*3, A2 = B2 and B2 = A2. B1 works out
        // to 2 * 3 = 6, while A2 and B2 refer to each other.
        var cells = new List<XlsxCell>
        {
            new(1, 1, "2", XlsxCellType.Number),
            new(1, 2, "0", XlsxCellType.Number) { Formula = "A1*3" },
            new(2, 1, "0", XlsxCellType.Number) { Formula = "B2" },
            new(2, 2, "0", XlsxCellType.Number) { Formula = "A2" },
        };
        var results = XlsxFormulaEngine.RecalculateAll(new XlsxSheet("S", cells, []));
        var b1 = Assert.Single(results, r => r.Row == 1 && r.Column == 2);
        Assert.Equal((XlsxRecalcStatus.Ok, 6d), (b1.Status, b1.Value));
        // The stored "0" values do not count as results. Both cells on the two-cell ring are
        // reported as circular.
        Assert.All(results.Where(r => r.Row == 2), r => Assert.Equal(XlsxRecalcStatus.CircularReference, r.Status));
    }

    [Fact]
    public void XlsxFlow_turns_sheets_into_headings_and_marks_empty_sheets()
    {
        // The second sheet has an empty name and no cells.
        var workbook = new XlsxWorkbook([XlsxReader.Read(Workbook()).Sheets[0], new XlsxSheet("", [], [])]);
        var xml = Entry(DocxWriter.Write(XlsxFlow.BuildFlow(workbook), out _), "word/document.xml");
        Assert.Contains("Daten", xml);
        Assert.Contains("Tabelle", xml);
        // The empty sheet must be marked with this text rather than left out.
        Assert.Contains("(leeres Blatt)", xml);
    }

    [Fact]
    public void XlsxToKdoc_and_KdocToXlsx_round_trip_a_workbook_and_warn_without_one()
    {
        // Workbook to kdoc, a check that the kdoc is valid, then back to XLSX. The formula must
        // survive both conversions.
        var kdoc = XlsxToKdoc.Convert(Workbook());
        Assert.True(AlnoTo.Layout.Kdoc.KdocFolder.Validate(kdoc.Kdoc).IsValid);
        var back = XlsxReader.Read(KdocToXlsx.Convert(kdoc.Kdoc.Layout).Xlsx).Sheets[0];
        Assert.Equal("Daten", back.Name);
        Assert.Equal("SUM(A2:A3)", Assert.Single(back.Cells, c => c.Row == 4).Formula);

        // An empty layout carries no workbook. The conversion still returns, and says so in a
        // warning.
        var empty = KdocToXlsx.Convert(new LayoutDocument());
        Assert.Contains(empty.Report.Findings, f => f.Severity == XlsxKdocFindingSeverity.Warning);
    }

    [Fact]
    public void PptxPresentationWriter_writes_one_slide_part_per_slide_with_its_text()
    {
        // Each slide holds one text shape with a single run of size 24 and colour "112233".
        var slides = new[] { "Erste", "Zweite" }.Select(t => new PptxSlide([new PptxShape(PptxShapeKind.Text, 10, 10, 400, 50,
            [new PptxParagraph([new PptxRun(t, true, false, 24, "112233")], PptxAlign.Left)], null)])).ToList();
        var bytes = PptxPresentationWriter.Write(new PptxPresentation(slides, 960, 540), out _);
        var slide2 = Entry(bytes, "ppt/slides/slide2.xml");
        Assert.Contains("Zweite", slide2);
        Assert.Contains("112233", slide2);
        // DrawingML stores run size in hundredths of a point, so 24 is written as 2400.
        Assert.Contains("sz=\"2400\"", slide2);
        // [Content_Types].xml has to list each slide part.
        Assert.Contains("slide2.xml", Entry(bytes, "[Content_Types].xml"));
    }

    [Fact]
    public void KdocToPptx_turns_layout_pages_into_slides()
    {
        var layout = new LayoutDocument();
        // The first page holds the text frame and the second page stays empty. Both become slides,
        // and the text must appear only in the first.
        layout.AddPage(new PageSize(720, 405)).Add(new TextFrame("Folientext") { X = 72, Y = 200, FrameSize = new Size(300, 40) });
        layout.AddPage(new PageSize(720, 405));
        var bytes = KdocToPptx.Convert(layout, out var unsupported);
        // Nothing on these pages was reported as unsupported.
        Assert.Empty(unsupported);
        Assert.Contains("Folientext", Entry(bytes, "ppt/slides/slide1.xml"));
        Assert.DoesNotContain("Folientext", Entry(bytes, "ppt/slides/slide2.xml"));
    }

    /// <summary>
    /// The rectangle is measured in inches, the ellipse and the frame in centimetres, so the reader
    /// has to convert both units.
    /// </summary>
    private const string OdgContent = """
        <?xml version="1.0" encoding="UTF-8"?>
        <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:draw="urn:oasis:names:tc:opendocument:xmlns:drawing:1.0" xmlns:svg="urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0">
         <office:body><office:drawing><draw:page draw:name="S1">
          <draw:rect svg:x="1in" svg:y="1in" svg:width="2in" svg:height="1in"/>
          <draw:ellipse svg:x="0cm" svg:y="0cm" svg:width="2cm" svg:height="2cm"/>
          <draw:frame svg:x="1cm" svg:y="5cm" svg:width="8cm" svg:height="2cm"><draw:text-box><text:p>Beschriftung</text:p></draw:text-box></draw:frame>
         </draw:page></office:drawing></office:body>
        </office:document-content>
        """;

    [Fact]
    public void OdgReader_reads_shapes_and_text_and_OdgWriter_writes_them_back()
    {
        var result = OdgReader.Read(Zip(("mimetype", "application/vnd.oasis.opendocument.graphics"), ("content.xml", OdgContent)));
        var objects = Assert.Single(result.Document.Pages).Objects;
        var rect = Assert.Single(objects.OfType<ShapeFrame>(), s => s.Kind == ShapeKind.Rectangle);
        // 2 in × 72 points per inch = 144 points.
        Assert.Equal(144, rect.FrameSize.Width, 3);
        Assert.Single(objects.OfType<ShapeFrame>(), s => s.Kind == ShapeKind.Ellipse);
        Assert.Contains(objects.OfType<TextFrame>(), t => t.Text.Contains("Beschriftung"));

        var content = Entry(OdgWriter.Write(result.Document, out _), "content.xml");
        Assert.Contains("draw:rect", content);
        Assert.Contains("draw:ellipse", content);
        Assert.Contains("Beschriftung", content);
    }

    [Fact]
    public void OdgReader_rejects_packages_without_drawing_content()
    {
        // Bytes that are not a zip fail with InvalidDataException, and a zip without content.xml
        // fails with a message naming it.
        Assert.Throws<InvalidDataException>(() => OdgReader.Read(Encoding.ASCII.GetBytes("kein zip")));
        var missing = Assert.Throws<InvalidDataException>(() => OdgReader.Read(Zip(("mimetype", "x"))));
        Assert.Contains("content.xml", missing.Message);
    }

    [Fact]
    public void LatexToOmml_and_OmmlToLatex_translate_fractions_and_scripts()
    {
        var omml = LatexToOmml.Translate(@"\frac{a}{b}+x^2");
        Assert.NotNull(omml);
        Assert.Contains("<m:f>", omml);
        var xml = new XmlDocument();
        // The translated OMML uses the m: prefix without declaring it, so the namespace is added
        // to the root before parsing.
        xml.LoadXml(omml!.Replace("<m:oMath>", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">"));
        var latex = OmmlToLatex.Translate(xml.DocumentElement!).Replace(" ", "");
        // Scripts come back braced, so x^2 becomes {x}^{2}. Spaces are removed before comparing.
        Assert.Equal(@"\frac{a}{b}+{x}^{2}", latex);
    }

    [Fact]
    public void DrawingMlGeometryEngine_evaluates_and_flattens_a_preset()
    {
        var preset = DrawingMlGeometryEngine.Preset("rect");
        Assert.NotNull(preset);
        // Both scale parts are 1 / EmuPerPoint, so EMU values come out in points. 100 * 12700 EMU
        // is 100 points at 12700 EMU per point.
        var scale = new DrawingMlGeometryEngine.OutputScale((w, h) => (1d / DrawingMlGeometryEngine.EmuPerPoint, 1d / DrawingMlGeometryEngine.EmuPerPoint), (1d / DrawingMlGeometryEngine.EmuPerPoint, 1d / DrawingMlGeometryEngine.EmuPerPoint));
        var geometry = DrawingMlGeometryEngine.Evaluate(preset!, null, 100 * 12700, 50 * 12700, scale, 100, 50);
        Assert.NotNull(geometry);
        // The preset's one path flattens into exactly one contour.
        var contour = Assert.Single(DrawingMlGeometryEngine.Flatten(Assert.Single(geometry!.Paths), 0.1));
        Assert.True(contour.Closed);
        // A corner of the 100 by 50 rectangle in points shows that the scale was applied.
        Assert.Contains((100d, 50d), contour.Points);
        Assert.Equal(new DrawingMlTextRect(0, 0, 100, 50), geometry.TextRect);
    }

    [Fact]
    public void DrawingMlEffectPainter_draws_the_outer_shadow_behind_the_extrusion()
    {
        var properties = new DrawingMlShapeProperties
        {
            FillHex = "4472C4",
            Effects = new DrawingMlEffects(OuterShadow: new DrawingMlShadow(4, 45, 2, "000000", 0.5),
                Shape3D: new DrawingMlShape3D("obliqueTopRight", null!, null!, 12, null, 0, null)),
        };
        var canvas = new AufzeichnendeZeichenflaeche();
        // One square outline is given; the recording canvas keeps every drawing command in order,
        // and the test reads them back through Szene.Befehle.
        DrawingMlEffectPainter.DrawBehind(canvas, properties, [[(10, 10), (50, 10), (50, 50), (10, 50)]], 0);
        var befehle = canvas.Szene.Befehle.Select(b => b.Befehl).ToList();
        Assert.Contains("FillPath", befehle);
        // DrawImage must occur (IndexOf gives −1 otherwise) and come before the first FillPath.
        Assert.InRange(befehle.IndexOf("DrawImage"), 0, befehle.IndexOf("FillPath"));
    }

    [Fact]
    public void XlsxFormulaEngine_marks_a_ring_cell_reached_over_a_finished_cell()
    {
        // A1 = B1+C1, B1 = A1, C1 = B1: C1 lies on the ring A1 -> C1 -> B1 -> A1.
        var cells = new List<XlsxCell>
        {
            new(1, 1, "0", XlsxCellType.Number) { Formula = "B1+C1" },
            new(1, 2, "0", XlsxCellType.Number) { Formula = "A1" },
            new(1, 3, "0", XlsxCellType.Number) { Formula = "B1" },
        };
        // The check covers all three cells. C1 must be flagged too, even though B1 has already
        // been handled when A1 reaches C1.
        Assert.All(XlsxFormulaEngine.RecalculateAll(new XlsxSheet("S", cells, [])), r => Assert.Equal(XlsxRecalcStatus.CircularReference, r.Status));
    }

    private static readonly System.Xml.Linq.XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    [Fact]
    public void DocxWriter_keeps_the_grid_columns_below_a_wide_merged_cell()
    {
        // Three grid columns of 50 each. The merge makes a cell span more than one column, and
        // each row must still cover all three columns.
        var table = new TableFrame([50d, 50d, 50d]);
        table.AddRow(new TableCell(new TextFrame("a")), TableCell.Empty(), TableCell.Empty());
        table.AddRow(TableCell.Empty(), TableCell.Empty(), new TableCell(new TextFrame("b")));
        table.MergeCells(0, 0, 1, 1);
        var xml = Entry(DocxWriter.Write(new FlowDocument(PageSize.A4).Table(table), out _), "word/document.xml");
        var rows = System.Xml.Linq.XDocument.Parse(xml).Descendants(W + "tr").ToList();
        Assert.Equal(2, rows.Count);
        // A cell without gridSpan yields null from the int? cast and counts as one column.
        Assert.All(rows, row => Assert.Equal(3, row.Elements(W + "tc").Sum(tc => (int?)tc.Element(W + "tcPr")?.Element(W + "gridSpan")?.Attribute(W + "val") ?? 1)));
    }

    [Fact]
    public void DocxWriter_refers_every_section_to_the_header()
    {
        var section = new FlowSection();
        // Two paragraphs separated by a section break, with two section ranges over the same
        // section and header text "Kopf". Both sectPr elements must refer to the header, the one
        // at the break and the final one.
        var export = new FlowExportDocument([new FlowParagraphItem([new FlowContentRun("eins")]), new FlowSectionBreakItem(1, section), new FlowParagraphItem([new FlowContentRun("zwei")])])
        {
            HeaderText = "Kopf",
            Sections = [new FlowSectionRange(section, 1), new FlowSectionRange(section, 1)],
        };
        var sections = System.Xml.Linq.XDocument.Parse(Entry(DocxWriter.Write(export, out _), "word/document.xml")).Descendants(W + "sectPr").ToList();
        Assert.Equal(2, sections.Count);
        Assert.All(sections, s => Assert.NotNull(s.Element(W + "headerReference")));
    }

    [Fact]
    public void OdfWriter_escapes_paragraph_and_heading_style_names()
    {
        // The style names contain &, quotes and spaces.
        var export = new FlowExportDocument([
            new FlowHeadingItem("Titel", 1) { ParagraphStyleName = "Titel & Text" },
            new FlowParagraphItem([new FlowContentRun("Text")]) { ParagraphStyleName = "A \"B\"" }]);
        System.Xml.Linq.XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        var names = System.Xml.Linq.XDocument.Parse(Entry(OdfWriter.Write(export, out _), "content.xml"))
            .Descendants().Select(e => e.Attribute(text + "style-name")?.Value).ToList();
        // After parsing, the attribute values are unescaped, so & and quotes appear as written.
        // Spaces are stored as _20_.
        Assert.Contains("Titel_20_&_20_Text", names);
        Assert.Contains("A_20_\"B\"", names);
    }

    [Fact]
    public void OdgWriter_keeps_the_page_size_and_a_table_for_OdgReader()
    {
        var layout = new LayoutDocument();
        var table = new TableFrame([60d, 60d]) { X = 20, Y = 20, FrameSize = new Size(120, 40) };
        table.AddRow(new TableCell(new TextFrame("Zelle")), TableCell.Empty());
        layout.AddPage(new PageSize(400, 300)).Add(table);
        // A writer to reader round trip. Rounding absorbs the small error from converting units.
        var page = Assert.Single(OdgReader.Read(OdgWriter.Write(layout, out _)).Document.Pages);
        Assert.Equal((400d, 300d), (Math.Round(page.Size.WidthPoints), Math.Round(page.Size.HeightPoints)));
        Assert.Single(page.Objects.OfType<TableFrame>());
    }

    [Fact]
    public void XlsxWriter_writes_a_quoted_number_format_into_well_formed_styles()
    {
        var workbook = new XlsxWriteWorkbook();
        // The format code contains quotes. styles.xml must still parse, and its formatCode
        // attribute must give back the same string.
        workbook.AddSheet("Daten").Cells.Add(new XlsxWriteCell(1, 1, "5", XlsxCellType.Number) { NumberFormat = "0\" kg\"" });
        var styles = System.Xml.Linq.XDocument.Parse(Entry(XlsxWriter.Write(workbook), "xl/styles.xml"));
        Assert.Contains(styles.Descendants(), e => e.Attribute("formatCode")?.Value == "0\" kg\"");
    }

    [Fact]
    public void OdtReader_cuts_off_deeply_nested_lists_with_a_note()
    {
        // 20000 nested lists. The reader must stop at some depth and leave exactly one note
        // instead of failing.
        const int depth = 20000;
        var body = string.Concat(Enumerable.Repeat("<text:list><text:list-item>", depth)) + "<text:p>tief</text:p>"
            + string.Concat(Enumerable.Repeat("</text:list-item></text:list>", depth));
        var odt = Zip(("content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text>"
            + body + "</office:text></office:body></office:document-content>"));
        Assert.Single(OdtReader.Read(odt).Notes);
    }

    [Fact]
    public void LatexToOmml_writes_an_empty_delimiter_that_OmmlToLatex_keeps_empty()
    {
        // \left. stands for an empty delimiter. It must come back as "." and not be dropped or
        // filled in.
        var omml = LatexToOmml.Translate(@"\left. x \right|");
        var xml = new XmlDocument();
        xml.LoadXml(omml!.Replace("<m:oMath>", "<m:oMath xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">"));
        Assert.Equal(@"\left.x\right|", OmmlToLatex.Translate(xml.DocumentElement!).Replace(" ", ""));
    }
}

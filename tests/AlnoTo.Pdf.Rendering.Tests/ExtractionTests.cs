/*
 * Checks what the library reads out of PDFs rather than how it draws them: positioned text runs
 * and how they are grouped into lines, outline bookmarks, the search for text left under black
 * fills, metadata removal, and image export and decoding. Inputs come from TestPdf, either as
 * hand-built single-page files or as PostScript converted by ghostscript. Where a reference is
 * needed, the text and picture results are compared with poppler's output. Three tests share the
 * same PostScript source, so the text, outline and redaction checks all see the same two pages.
 */
using System.Text;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Rendering.Schwaerzung;

namespace AlnoTo.Pdf.Rendering.Tests;

public class ExtractionTests
{
    /// <summary>
    /// Two pages of 300 x 200 points. The first carries two lines of Helvetica; the second carries
    /// the word Geheim, painted over afterwards by a black rectangle from (35, 90) to (125, 120).
    /// /Count -1 makes the first bookmark closed with one child, and DOCINFO adds a document title.
    /// </summary>
    private const string TextPages = """
        %!PS
        << /PageSize [300 200] >> setpagedevice
        [ /Title (Kapitel Eins) /Count -1 /Page 1 /OUT pdfmark
        [ /Title (Abschnitt) /Page 2 /OUT pdfmark
        [ /Title (Vertraulich) /DOCINFO pdfmark
        /Helvetica findfont 24 scalefont setfont 20 150 moveto (Hallo Welt) show
        /Helvetica findfont 12 scalefont setfont 20 120 moveto (Zweite Zeile) show
        showpage
        /Helvetica findfont 18 scalefont setfont 40 100 moveto (Geheim) show
        0 setgray 35 90 90 30 rectfill
        showpage
        """;

    [Fact]
    public void Extract_GhostscriptText_MatchesPdftotext()
    {
        var pdf = TestPdf.FromPostScript(TextPages);
        var runs = PageTextExtractor.Extract(pdf);

        var first = runs[0];
        // Run coordinates are in the page's user space, so they equal the PostScript moveto point
        // and scalefont size; page indices count from 0.
        Assert.Equal((0, "Hallo Welt", 20.0, 150.0, 24.0), (first.PageIndex, first.Text, first.X, first.Y, first.FontSize));
        Assert.Equal(["Hallo Welt", "Zweite Zeile", "Geheim"], runs.Select(r => r.Text));
        Assert.Equal(1, runs[2].PageIndex);
        // Both sides are split into trimmed, non-empty lines, so only the line contents and their
        // order are compared.
        var poppler = TestPdf.PopplerText(pdf).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line != "\f");
        Assert.Equal(poppler, TextZeilen.Bilden(runs).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void TextZeilen_RunsOnOneBaseline_JoinWithASpaceOnlyAtAWordGap()
    {
        // The arguments after the text are x, y and the advance, with the size fixed at 10; the
        // runs below are not given in reading order.
        TextRun Run(string text, double x, double y, double advance) => new(0, text, x, y, 10, "F1", 0, advance);
        var text = TextZeilen.Bilden([Run("Welt", 60, 100, 2), Run("Hallo", 10, 101, 2.5), Run("Ende", 10, 80, 2), Run("n", 30, 80, 0.5)]);

        // The runs at y 100 and 101 form one line, ordered by x, and the higher line comes first.
        // Hallo and Welt get a space between them, while Ende and n, which sit closer together,
        // are joined without one.
        Assert.Equal(["Hallo Welt", "Enden"], text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void Outlines_PdfmarkBookmarks_GiveTitlesPagesAndChildren()
    {
        var outlines = OutlineExtractor.Extract(TestPdf.FromPostScript(TextPages));

        // /Count -1 gives a closed top entry with one child, and /Page 1 and /Page 2 become
        // destination indices 0 and 1.
        var top = Assert.Single(outlines);
        Assert.Equal(("Kapitel Eins", 0, false), (top.Title, top.DestinationPageIndex, top.IsOpen));
        var child = Assert.Single(top.Children);
        Assert.Equal(("Abschnitt", 1), (child.Title, child.DestinationPageIndex));
    }

    [Fact]
    public void Redaction_TextUnderALaterBlackFill_IsReported()
    {
        var bericht = Schwaerzungspruefung.Pruefe(TestPdf.FromPostScript(TextPages));

        // The finding counts the six letters of Geheim on page 2, yet the page text still holds
        // the word, because the later fill only covers it.
        Assert.Equal(["Seite 2: 6 Zeichen sind sichtbar geschwärzt, liegen aber noch im Dateiinhalt."], bericht.Funde);
        Assert.Equal("Geheim", bericht.Seitentexte[1].Trim());
    }

    /// <summary>
    /// None of these cases hides the text: a black fill drawn before the text, a mid-gray fill
    /// after it, and a black fill starting at x 150, to the right of the word.
    /// </summary>
    [Theory]
    [InlineData("0 g 35 90 90 30 re f BT /F1 18 Tf 40 100 Td (Geheim) Tj ET")]
    [InlineData("BT /F1 18 Tf 40 100 Td (Geheim) Tj ET 0.5 g 35 90 90 30 re f")]
    [InlineData("BT /F1 18 Tf 40 100 Td (Geheim) Tj ET 0 g 150 90 40 30 re f")]
    public void Redaction_FillBeforeTextLightOrBeside_IsNoFinding(string content)
    {
        var pdf = TestPdf.Page(content, "/Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >>");
        var bericht = Schwaerzungspruefung.Pruefe(pdf);

        Assert.Empty(bericht.Funde);
        Assert.Equal("Geheim", bericht.Seitentexte[0].Trim());
    }

    [Fact]
    public void Redaction_UnreadablePdf_ReportsTheLoadFailure()
    {
        // A file that does not load yields one finding for the failure and no page texts, rather
        // than an exception.
        var bericht = Schwaerzungspruefung.Pruefe(TestPdf.Ascii("kein PDF"));
        Assert.Single(bericht.Funde);
        Assert.Empty(bericht.Seitentexte);
    }

    [Fact]
    public void OhneMetadaten_DropsTheMetadataStream_KeepsThePage()
    {
        var xmp = TestPdf.Ascii("<x:xmpmeta xmlns:x='adobe:ns:meta/'>Quelle-Geheim</x:xmpmeta>");
        // /Metadata 5 0 R points at the first extra object, which is the XMP stream.
        var pdf = TestPdf.PageWithCatalog("/Metadata 5 0 R", "BT /F1 12 Tf 10 10 Td (Text) Tj ET",
            "/Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >>", ("/Type /Metadata /Subtype /XML", xmp));

        var output = Schwaerzungspruefung.OhneMetadaten(pdf);

        // Latin-1 maps each byte to one character, so this searches the raw output bytes for the
        // marker.
        Assert.DoesNotContain("Quelle-Geheim", Encoding.Latin1.GetString(output));
        Assert.Equal("Text", Assert.Single(PageTextExtractor.Extract(output)).Text);
    }

    [Fact]
    public void Export_ImageXObject_ComesOutAsPngWithItsObjectNumber()
    {
        // The 2 x 1 RGB image, red then blue, is scaled by cm to a 100-point square at (50, 50);
        // as the first extra object it becomes object 5.
        var pdf = TestPdf.Page("q 100 0 0 100 50 50 cm /Im1 Do Q", "/XObject << /Im1 5 0 R >>", 200, 200,
            ("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8", new byte[] { 255, 0, 0, 0, 0, 255 }));

        var result = ImageExporter.Export(pdf);

        var image = Assert.Single(result.Images);
        Assert.Equal((0, 5, "png", 2, 1), (image.PageIndex, image.ObjectNumber, image.Format, image.Width, image.Height));
        Assert.Equal("\x89PNG", Encoding.Latin1.GetString(image.Bytes, 0, 4));
        Assert.Empty(result.Issues);
        // The renderer draws the same image: left half red, right half blue.
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        // At 72 dpi one pixel is one point and canvas rows run down from the top, so (75, 100) and
        // (125, 100) fall in the left and right halves of the square spanning x 50 to 150.
        TestPdf.Near((255, 0, 0), canvas.GetPixel(75, 100), 0);
        TestPdf.Near((0, 0, 255), canvas.GetPixel(125, 100), 0);
    }

    [Theory]
    [InlineData("/Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8 /Decode [1 0]", new byte[] { 0, 255 }, 255, 0)]
    [InlineData("/Width 2 /Height 1 /ColorSpace [/Indexed /DeviceRGB 1 <FF000000FF00>] /BitsPerComponent 8", new byte[] { 1, 0 }, 0, 255)]
    [InlineData("/Width 2 /Height 1 /ImageMask true /BitsPerComponent 1", new byte[] { 0b0100_0000 }, 0, 255)]
    [InlineData("/Width 2 /Height 1 /ImageMask true", new byte[] { 0b0100_0000 }, 0, 255)]
    public void TryDecodeRgba_DecodeArrayPaletteAndMask_GiveTheRightRed(string dictionary, byte[] data, int firstRed, int secondRed)
    {
        var pdf = TestPdf.Page("", "", 200, 200, ("/Type /XObject /Subtype /Image " + dictionary, data));
        var document = AlnoTo.Pdf.Structure.PdfDocument.Load(pdf).Document!;
        // Object 5 is the image stream; the page's own content is empty.
        var stream = (AlnoTo.Pdf.Objects.PdfStream)document.Resolver.GetObject(new AlnoTo.Pdf.Objects.PdfObjectId(5, 0))!;

        var (width, height, rgba) = ImageExporter.TryDecodeRgba(document.Resolver, stream)!.Value;

        Assert.Equal((2, 1), (width, height));
        // The output holds four bytes per pixel, so rgba[4] is the red of the second pixel.
        Assert.Equal((firstRed, secondRed), (rgba[0], rgba[4]));
    }

    [Fact]
    public void Export_FlateOverDctImage_IsTheJpegItself_AndItsSoftMaskGivesTheAlpha()
    {
        // A gray 8x8 JPEG, Flate-compressed once more, with an 8-bit soft mask that clears every other pixel.
        var jpeg = AlnoTo.Imaging.JpegEncoder.Encode(new AlnoTo.Imaging.DecodedImage(8, 8, AlnoTo.Imaging.JpegColorSpace.Grayscale, new byte[64]));
        var compressed = new MemoryStream();
        // Disposing the ZLibStream writes the final block, and leaveOpen keeps the MemoryStream
        // readable for ToArray.
        using (var z = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true)) z.Write(jpeg);
        // The mask samples alternate 0 and 255 by pixel index, so pixel 0 becomes transparent and
        // pixel 1 opaque.
        var pdf = TestPdf.Page("q 100 0 0 100 50 50 cm /Im1 Do Q", "/XObject << /Im1 5 0 R >>", 200, 200,
            ("/Type /XObject /Subtype /Image /Width 8 /Height 8 /ColorSpace /DeviceGray /BitsPerComponent 8 /SMask 6 0 R /Filter [/FlateDecode /DCTDecode]", compressed.ToArray()),
            ("/Type /XObject /Subtype /Image /Width 8 /Height 8 /ColorSpace /DeviceGray /BitsPerComponent 8", Enumerable.Range(0, 64).Select(i => (byte)(i % 2 * 255)).ToArray()));

        var image = Assert.Single(ImageExporter.Export(pdf).Images);
        Assert.Equal("jpeg", image.Format);
        // Export removes only the Flate layer, so the stored bytes equal the JPEG that was
        // encoded.
        Assert.Equal(jpeg, image.Bytes);
        var document = AlnoTo.Pdf.Structure.PdfDocument.Load(pdf).Document!;
        var stream = (AlnoTo.Pdf.Objects.PdfStream)document.Resolver.GetObject(new AlnoTo.Pdf.Objects.PdfObjectId(5, 0))!;
        var (_, _, rgba) = ImageExporter.TryDecodeRgba(document.Resolver, stream)!.Value;
        // Alpha is byte 3 of each pixel: 0 from the first mask sample, 255 from the second.
        Assert.Equal((0, 255), (rgba[3], rgba[7]));
    }

    [Fact]
    public void Export_ImageWithoutSize_IsAnIssue_AndAnUnreadablePdfIsEmpty()
    {
        // The image dictionary has no /Width or /Height.
        var pdf = TestPdf.Page("/Im1 Do", "/XObject << /Im1 5 0 R >>", 200, 200,
            ("/Type /XObject /Subtype /Image /ColorSpace /DeviceGray /BitsPerComponent 8", new byte[] { 0 }));

        var issue = Assert.Single(ImageExporter.Export(pdf).Issues);
        Assert.Equal((0, 5, "IMAGE_NO_SIZE"), (issue.PageIndex, issue.ObjectNumber, issue.Code));
        // An unloadable file gives an empty result instead of throwing.
        Assert.Empty(ImageExporter.Export(TestPdf.Ascii("kein PDF")).Images);
    }
}

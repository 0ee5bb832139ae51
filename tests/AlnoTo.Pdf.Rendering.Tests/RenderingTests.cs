/*
 * Renders pages and compares the pixels with pdftoppm's output, or with exact colours where the
 * geometry fixes them. Inputs come from TestPdf as hand-written content streams or
 * ghostscript-converted PostScript. They cover paths, strokes, fill rules, clipping, embedded
 * Type1 text, axial, sampled and mesh shadings, tiling patterns, CMYK separations, the display
 * list, form XObject resources and page fingerprints. At 72 dpi one canvas pixel is one point, and
 * canvas rows count down from the top, so canvas pixel (x, y) lies at PDF point (x, height - y);
 * the pixel probes below rely on that.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using AlnoTo.Pdf.Rendering;

namespace AlnoTo.Pdf.Rendering.Tests;

public class RenderingTests
{
    /// <summary>
    /// A 300 x 200 page with a red box over x 20 to 140 and a blue box over x 160 to 280, both from
    /// y 20 to 80, plus a 4-point green line along y 100.
    /// </summary>
    private const string ColouredPage = """
        %!PS
        << /PageSize [300 200] >> setpagedevice
        1 0 0 setrgbcolor 20 20 120 60 rectfill
        0 0 1 setrgbcolor 160 20 120 60 rectfill
        0 0.5 0 setrgbcolor 4 setlinewidth newpath 20 100 moveto 280 100 lineto stroke
        showpage
        """;

    [Fact]
    public void RenderPage_GhostscriptPage_MatchesPdftoppm()
    {
        var pdf = TestPdf.FromPostScript(ColouredPage);
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        Assert.True(TestPdf.MeanDifference(canvas, reference) < 1.5);
        // Canvas row 150 is PDF y 50, inside both boxes. (150, 100) lies on the line, where
        // antialiasing allows a difference of 4 from poppler.
        TestPdf.Near((255, 0, 0), canvas.GetPixel(80, 150), 0);
        TestPdf.Near((0, 0, 255), canvas.GetPixel(220, 150), 0);
        TestPdf.Near(TestPdf.PixelOf(reference, 150, 100), canvas.GetPixel(150, 100), 4);
        // The PNG of the job is the same picture.
        Assert.Equal(0, PdfRenderer.PixelDifference(PdfRenderer.RenderPage(pdf, 0, 72), canvas.ToPng()));
    }

    [Fact]
    public void RenderPage_QpdfObjectStreamsAndXrefStream_SamePicture()
    {
        var pdf = TestPdf.FromPostScript(ColouredPage);
        // qpdf moves objects into compressed object streams with a cross-reference stream, and the
        // parser must read these to give the same picture.
        var rewritten = TestPdf.Qpdf(pdf, "--object-streams=generate", "--compress-streams=y");

        Assert.Equal(0, PdfRenderer.PixelDifference(PdfRenderer.RenderPage(pdf, 0, 72), PdfRenderer.RenderPage(rewritten, 0, 72)));
        TestPdf.Near((255, 0, 0), PdfRenderer.RenderPageToCanvas(rewritten, 0, 72).GetPixel(80, 150), 0);
    }

    [Fact]
    public void RenderPage_EmbeddedType1Text_DrawsTheGlyphsLikePdftoppm()
    {
        // NimbusSans from Debian's fonts-urw-base35 as an embedded FontFile, widths from its AFM.
        const string dir = "/usr/share/fonts/type1/urw-base35/";
        var font = File.ReadAllBytes(dir + "NimbusSans-Regular.t1");
        // Length1 covers the clear-text part up to and including eexec and the byte after it;
        // Length3 starts at the run of zeros that ends the font.
        var length1 = font.AsSpan().IndexOf("eexec"u8) + 6;
        var length3Start = font.AsSpan().IndexOf("00000000"u8);
        var widths = new Dictionary<int, string>();
        foreach (Match m in Regex.Matches(File.ReadAllText(dir + "NimbusSans-Regular.afm"), @"^C (\d+) ; WX (\d+) ;", RegexOptions.Multiline))
            widths[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
        // Widths for the 95 codes from 32 to 126 are taken from the AFM; codes it lacks get 0.
        var widthArray = string.Join(' ', Enumerable.Range(32, 95).Select(c => widths.GetValueOrDefault(c, "0")));
        var pdf = TestPdf.Page("BT /F1 40 Tf 10 80 Td (Hallo) Tj ET", "/Font << /F1 5 0 R >>", 200, 200,
            $"<< /Type /Font /Subtype /Type1 /BaseFont /NimbusSans-Regular /Encoding /WinAnsiEncoding /FirstChar 32 /LastChar 126 /Widths [{widthArray}] /FontDescriptor 6 0 R >>",
            "<< /Type /FontDescriptor /FontName /NimbusSans-Regular /Flags 32 /FontBBox [-200 -300 1200 1000] /ItalicAngle 0 /Ascent 700 /Descent -200 /CapHeight 700 /StemV 80 /FontFile 7 0 R >>",
            ($"/Length1 {length1} /Length2 {length3Start - length1} /Length3 {font.Length - length3Start}", font));

        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        var ink = 0;
        // Text set at 40 points on baseline PDF y 80 reaches down to canvas row 120, so this box
        // takes in the glyphs of Hallo.
        for (var y = 80; y < 125; y++)
        for (var x = 10; x < 120; x++)
            if (canvas.GetPixel(x, y).R < 128) ink++;
        Assert.True(ink > 300, $"only {ink} dark pixels");
        Assert.True(TestPdf.MeanDifference(canvas, reference) < 3);
    }

    [Fact]
    public void Stroke_CurveAndCorner_SolidLikePdftoppm()
    {
        // Draws a 10-point black curve and a polyline with round joins. Canvas (100, 140) is PDF
        // (100, 60), the polyline's corner.
        var pdf = TestPdf.Page("0 G 10 w 1 j 20 100 m 60 180 140 20 180 100 c S 20 20 m 100 60 l 180 20 l S");
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        Assert.True(TestPdf.MeanDifference(canvas, TestPdf.Poppler(pdf)) < 3);
        TestPdf.Near((0, 0, 0), canvas.GetPixel(100, 140), 0);
    }

    [Theory]
    [InlineData("f", 0)]
    [InlineData("f*", 255)]
    [InlineData("B", 0)]
    [InlineData("B*", 255)]
    public void FillRule_NestedSquaresSameDirection_HoleOnlyUnderEvenOdd(string paint, int centre)
    {
        // Two squares drawn the same way round: nonzero fills the inner one, even-odd leaves it open.
        var pdf = TestPdf.Page($"0 g 1 0 0 RG 20 20 160 160 re 70 70 60 60 re {paint}");
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        // The fill is black and the stroke red, so green is 0 where filled and 255 only in a white
        // hole. Canvas (40, 40) lies in the outer square only.
        Assert.Equal(centre, canvas.GetPixel(100, 100).G);
        Assert.Equal(0, canvas.GetPixel(40, 40).G);
        TestPdf.Near(TestPdf.PixelOf(TestPdf.Poppler(pdf), 100, 100), canvas.GetPixel(100, 100), 0);
    }

    [Fact]
    public void Clip_FillOutsideTheClipPath_StaysWhite()
    {
        // re W n sets the clip to the square from 50 to 150 without painting anything; the
        // full-page blue fill then only reaches inside it.
        var pdf = TestPdf.Page("50 50 100 100 re W n 0 0 1 rg 0 0 200 200 re f");
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        TestPdf.Near((0, 0, 255), canvas.GetPixel(100, 100), 0);
        TestPdf.Near((255, 255, 255), canvas.GetPixel(20, 20), 0);
        Assert.True(TestPdf.MeanDifference(canvas, TestPdf.Poppler(pdf)) < 1);
    }

    [Fact]
    public void AxialShading_ExponentialFunction_MatchesPdftoppm()
    {
        // The axis runs along x from 0 to 200, red to blue with N 1, so the colour changes
        // linearly and /Extend fills past both ends.
        var pdf = TestPdf.Page("/Sh1 sh", "/Shading << /Sh1 5 0 R >>", 200, 200,
            "<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 200 0] /Function << /FunctionType 2 /Domain [0 1] /C0 [1 0 0] /C1 [0 0 1] /N 1 >> /Extend [true true] >>");
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        // Pixel 5 is near the red end and pixel 100 is half way along the axis.
        TestPdf.Near(TestPdf.PixelOf(reference, 5, 100), canvas.GetPixel(5, 100), 4);
        TestPdf.Near(TestPdf.PixelOf(reference, 100, 100), canvas.GetPixel(100, 100), 4);
        Assert.True(TestPdf.MeanDifference(canvas, reference) < 3);
    }

    [Fact]
    public void AxialShading_SampledFunction_ReadsTheFlateSamples()
    {
        // A type 0 function with two RGB samples (green to blue), stored Flate-compressed.
        var samples = new byte[] { 0, 255, 0, 0, 0, 255 };
        var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) z.Write(samples);
        // /Size [2] with 8 bits per sample and three outputs gives six bytes, the two RGB samples,
        // which are read here through FlateDecode.
        var pdf = TestPdf.Page("/Sh1 sh", "/Shading << /Sh1 5 0 R >>", 200, 200,
            "<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 200 0] /Function 6 0 R /Extend [true true] >>",
            ("/FunctionType 0 /Domain [0 1] /Range [0 1 0 1 0 1] /Decode [0 1 0 1 0 1] /Size [2] /BitsPerSample 8 /Filter /FlateDecode", compressed.ToArray()));
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        // Pixels 1 and 198 sit at the ends of the axis, so they take nearly the first and last
        // sample; the tolerance of 6 covers the slope across one pixel.
        TestPdf.Near((0, 255, 0), canvas.GetPixel(1, 100), 6);
        TestPdf.Near((0, 0, 255), canvas.GetPixel(198, 100), 6);
        Assert.True(TestPdf.MeanDifference(canvas, reference) < 3);
    }

    [Fact]
    public void AxialShading_SampledFunctionWithoutDecode_DecodesIntoTheRange()
    {
        // Without /Decode the samples (green to blue) are decoded into /Range.
        var pdf = TestPdf.Page("/Sh1 sh", "/Shading << /Sh1 5 0 R >>", 200, 200,
            "<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 200 0] /Function 6 0 R /Extend [true true] >>",
            ("/FunctionType 0 /Domain [0 1] /Range [0 1 0 1 0 1] /Size [2] /BitsPerSample 8", new byte[] { 0, 255, 0, 0, 0, 255 }));
        // Without /Decode, the sample bytes 0 to 255 map onto the /Range of 0 to 1, giving the
        // same ends as the test above.
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        TestPdf.Near((0, 255, 0), canvas.GetPixel(1, 100), 6);
        TestPdf.Near((0, 0, 255), canvas.GetPixel(198, 100), 6);
    }

    [Fact]
    public void MeshShading_FreeFormTriangle_BlendsTheCornerColours()
    {
        // Type 4, 8-bit flag/coordinate/component: one triangle red, green, blue over the page.
        var data = new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 0, 255, 0, 0, 0, 0, 255, 255, 0, 0, 255 };
        // /Decode maps the 8-bit coordinates onto 0 to 255 points and each colour byte onto 0 to
        // 1.
        var pdf = TestPdf.Page("/Sh1 sh", "/Shading << /Sh1 5 0 R >>", 200, 200,
            ("/ShadingType 4 /ColorSpace /DeviceRGB /BitsPerCoordinate 8 /BitsPerComponent 8 /BitsPerFlag 8 /Decode [0 255 0 255 0 1 0 1 0 1]", data));
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        TestPdf.Near(TestPdf.PixelOf(reference, 40, 120), canvas.GetPixel(40, 120), 16);
        TestPdf.Near(TestPdf.PixelOf(reference, 120, 40), canvas.GetPixel(120, 40), 16);
        // The white background has blue 255, so a lower value at (40, 120) shows the triangle was
        // painted there; (190, 10) lies outside it.
        Assert.NotEqual((byte)255, canvas.GetPixel(40, 120).B);
        TestPdf.Near((255, 255, 255), canvas.GetPixel(190, 10), 0);
    }

    [Fact]
    public void TilingPattern_FillsTheAreaWithTheCell()
    {
        // A 20x20 cell with a black 10x10 square in its lower left corner.
        var pdf = TestPdf.Page("/Pattern cs /P1 scn 0 0 200 200 re f", "/Pattern << /P1 5 0 R >>", 200, 200,
            ("/PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 20 20] /XStep 20 /YStep 20 /Resources << >>", TestPdf.Ascii("0 g 0 0 10 10 re f")));
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);
        var reference = TestPdf.Poppler(pdf);

        Assert.True(TestPdf.MeanDifference(canvas, reference) < 20);
        // One quarter of each cell is black, so about 10000 of the 40000 pixels should be dark;
        // the range leaves room for edge pixels.
        var dark = 0;
        for (var i = 0; i < canvas.Width * canvas.Height; i++)
            if (canvas.GetPixel(i % canvas.Width, i / canvas.Width).R < 128) dark++;
        Assert.InRange(dark, 8000, 12000);
    }

    [Theory]
    [InlineData(InkChannel.Magenta, 0)]
    [InlineData(InkChannel.Cyan, 255)]
    [InlineData(InkChannel.Black, 255)]
    public void Separation_CmykFill_ShowsOnlyOnItsPlate(InkChannel ink, int value)
    {
        // k sets CMYK 0 1 0 0, pure magenta. The magenta plate shows full ink as 0, the cyan and
        // black plates show no ink as 255, and (10, 10) outside the square is 255 on every plate.
        var pdf = TestPdf.Page("0 1 0 0 k 50 50 100 100 re f");
        var canvas = SeparationRenderer.RenderSeparationToCanvas(pdf, 0, ink, 72);

        Assert.Equal(value, canvas.GetPixel(100, 100).R);
        Assert.Equal(255, canvas.GetPixel(10, 10).R);
    }

    [Fact]
    public void Separation_CmykThroughANamedColourSpace_InksItsPlate()
    {
        // A named colour space that resolves to DeviceCMYK must reach the plates the same way.
        // Magenta 0.9 leaves about a tenth of white, 25 of 255.
        var pdf = TestPdf.Page("/CS1 cs 0.2 0.9 0 0.1 scn 50 50 100 100 re f", "/ColorSpace << /CS1 /DeviceCMYK >>");

        Assert.Equal(25, SeparationRenderer.RenderSeparationToCanvas(pdf, 0, InkChannel.Magenta, 72).GetPixel(100, 100).R);
    }

    [Fact]
    public void Separation_FillWithoutScn_UsesTheInitialTintOne()
    {
        // cs without scn starts a Separation at tint 1, and the tint function maps 1 to gray C1 =
        // 0, so the square is black.
        var pdf = TestPdf.Page("/CS0 cs 50 50 100 100 re f",
            "/ColorSpace << /CS0 [/Separation /Spot /DeviceGray << /FunctionType 2 /Domain [0 1] /C0 [1] /C1 [0] /N 1 >>] >>");
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        TestPdf.Near(TestPdf.PixelOf(TestPdf.Poppler(pdf), 100, 100), canvas.GetPixel(100, 100), 0);
        TestPdf.Near((0, 0, 0), canvas.GetPixel(100, 100), 0);
    }

    [Fact]
    public void DisplayList_HoldsOneOpPerDrawingOperator()
    {
        // There are four drawing steps: the clip set by re W n inside q ... Q, the fill under it,
        // a Tj and sh. q, Q, BT, Tf and Td add no op of their own.
        var pdf = TestPdf.Page("q 10 10 50 50 re W n 1 0 0 rg 0 0 100 100 re f Q BT /F1 12 Tf 10 10 Td (A) Tj ET /Sh1 sh",
            "/Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> /Shading << /Sh1 5 0 R >>", 200, 200,
            "<< /ShadingType 2 /ColorSpace /DeviceGray /Coords [0 0 200 0] /Function << /FunctionType 2 /Domain [0 1] /C0 [0] /C1 [1] /N 1 >> >>");
        var list = DisplayListBuilder.Build(pdf, 0);

        Assert.Equal([DisplayOpKind.Clip, DisplayOpKind.Path, DisplayOpKind.Text, DisplayOpKind.Shading], list.Operations.Select(op => op.Kind));
        var path = Assert.IsType<PathDisplayOp>(list.Operations[1]);
        // The path carries the one clip that was active; after Q restores the state, the text has
        // none.
        Assert.Single(path.State.Clip);
        Assert.Empty(list.Operations[2].State.Clip);
    }

    [Fact]
    public void ImageDo_InAForm_DrawsNotThePageImageOfTheSameName()
    {
        // The page's Im0 is red; the form's own Im0 is an image mask, which must not fall back to the page's image.
        var pdf = TestPdf.Page("q 100 0 0 100 0 0 cm /Im0 Do Q /Fm0 Do", "/XObject << /Im0 5 0 R /Fm0 6 0 R >>", 200, 200,
            ("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8", new byte[] { 255, 0, 0 }),
            ("/Type /XObject /Subtype /Form /BBox [0 0 200 200] /Resources << /XObject << /Im0 7 0 R >> >>", TestPdf.Ascii("q 100 0 0 100 100 100 cm /Im0 Do Q")),
            ("/Type /XObject /Subtype /Image /Width 1 /Height 1 /ImageMask true /BitsPerComponent 1", new byte[] { 0 }));
        // The page's Im0 is scaled into x 0 to 100, y 0 to 100, and the form draws its own Im0
        // into 100 to 200. So canvas (50, 150) shows the page image and (150, 50) the form's.
        var canvas = PdfRenderer.RenderPageToCanvas(pdf, 0, 72);

        TestPdf.Near((255, 0, 0), canvas.GetPixel(50, 150), 0);
        var (r, g, b, _) = canvas.GetPixel(150, 50);
        Assert.NotEqual((255, 0, 0), (r, g, b));
    }

    [Fact]
    public void RenderPage_UnreadablePdf_GivesOnePixel()
    {
        // A file that does not load renders as a 1 x 1 canvas rather than throwing, while a
        // negative page index is rejected.
        var canvas = PdfRenderer.RenderPageToCanvas(TestPdf.Ascii("kein PDF"), 0);
        Assert.Equal((1, 1), (canvas.Width, canvas.Height));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfRenderer.RenderPage(TestPdf.Page("0 g"), -1));
    }

    [Fact]
    public void PageFingerprints_And_PixelDifference_TellPagesApart()
    {
        var red = TestPdf.Page("1 0 0 rg 0 0 100 100 re f");
        var blue = TestPdf.Page("0 0 1 rg 0 0 100 100 re f");

        // Identical content gives identical fingerprints, and a different fill colour gives
        // different ones.
        Assert.Equal(PdfRenderer.PageFingerprints(red), PdfRenderer.PageFingerprints(TestPdf.Page("1 0 0 rg 0 0 100 100 re f")));
        Assert.NotEqual(PdfRenderer.PageFingerprints(red), PdfRenderer.PageFingerprints(blue));
        // The 100-point square covers a quarter of the 200 x 200 page, so a quarter of the pixels
        // differ: 0.25, compared to 3 decimal places.
        Assert.Equal(0.25, PdfRenderer.PixelDifference(PdfRenderer.RenderPage(red, 0, 72), PdfRenderer.RenderPage(blue, 0, 72)), 3);
        // At 36 dpi the page is 100 x 100 pixels instead of 200 x 200, and pictures of different
        // sizes count as fully different, 1.0.
        Assert.Equal(1.0, PdfRenderer.PixelDifference(PdfRenderer.RenderPage(red, 0, 72), PdfRenderer.RenderPage(red, 0, 36)));
    }
}

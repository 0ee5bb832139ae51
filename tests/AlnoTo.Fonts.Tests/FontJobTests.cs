/*
 * Exercises the font toolkit against installed system fonts: a Type 1 program with its AFM metrics
 * and a TrueType sans. These are read from fixed paths, so those files must exist for the tests to
 * run. Tests cover standard-font metrics, simple-font decoding and AFM round trips. Others draw
 * and rasterise Type 1 glyphs, convert between Type 1, sfnt and dfont containers, and handle
 * bitmap font formats and UFO folders. Truncated input must be rejected. Most checks write a
 * format and read it back, comparing counts or selected values rather than whole files.
 */
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts.Tests;

// Fonts from Debian packages: tex-gyre (Type 1 programs and AFM metrics), fonts-dejavu-core.
public class FontJobTests
{
    private const string TexGyre = "/usr/share/texmf/fonts";
    private static readonly string HerosPfb = TexGyre + "/type1/public/tex-gyre/qhvr.pfb";
    private static readonly string HerosAfm = TexGyre + "/afm/public/tex-gyre/qhvr.afm";
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>
    /// Splits the PFB into the program and its cleartext and encrypted lengths, then parses it;
    /// TryParse returns null on failure, which is turned into an exception so a bad file fails the
    /// test with a message.
    /// </summary>
    private static Type1Font HerosType1()
    {
        var (program, l1, l2, _) = Type1FontConverter.FromPfb(File.ReadAllBytes(HerosPfb));
        return Type1FontProgram.TryParse(program, l1, l2) ?? throw new InvalidDataException("qhvr.pfb not parsed");
    }

    [Fact]
    public void StandardFontMeasuresWithHelveticaWidths()
    {
        // Measure scales summed widths by size / 1000, so "Hello" at 10 gives 2278 / 1000 × 10 =
        // 22.78; AscentFraction is the ascent in thousandths, 729 / 1000.
        var helvetica = PhysicalFont.Standard(StandardFont.Helvetica);
        // H 722 + e 556 + l 222 + l 222 + o 556 = 2278 thousandths.
        Assert.Equal(22.78, helvetica.Measure("Hello", 10), 6);
        Assert.Equal(0.729, helvetica.AscentFraction, 6);
        // The Euro sign is in Helvetica's standard glyph set; a CJK ideograph is not.
        Assert.True(helvetica.Covers('€'));
        Assert.False(helvetica.Covers('\u4E00'));
    }

    /// <summary>
    /// Each case uses codes where a base encoding differs from ASCII: WinAnsi's 0x80 euro and curly
    /// quotes, MacRoman's bullet and ä, and StandardEncoding's curly quotes at 0x27 and 0x60 and
    /// the fi ligature at 0xAE.
    /// </summary>
    [Theory]
    [InlineData("WinAnsiEncoding", new byte[] { 0x80, 0x93, 0x41, 0x94 }, "\u20AC\u201CA\u201D")]
    [InlineData("MacRomanEncoding", new byte[] { 0xA5, 0x8A }, "\u2022\u00E4")]
    [InlineData("StandardEncoding", new byte[] { 0x27, 0x60, 0xAE }, "\u2019\u2018\uFB01")]
    public void SimpleFontDecodesBaseEncodings(string encoding, byte[] codes, string expected)
    {
        Assert.Equal(expected, new SimpleFontDecoder(encoding, null, null, 0, 0).Decode(codes));
    }

    [Fact]
    public void SimpleFontAppliesDifferencesAndStandardWidths()
    {
        // Three kinds of glyph name: a uniXXXX name, a name with a suffix after the period, and
        // one that maps to nothing; the last falls back to the base encoding's character for its
        // code, here C.
        var differences = new Dictionary<int, string> { [0x41] = "uni20AC", [0x42] = "Adieresis.sc", [0x43] = "notaglyph" };
        var decoder = new SimpleFontDecoder("WinAnsiEncoding", differences, null, 0, 0, StandardFont.Helvetica);
        // The .sc suffix is dropped to reach Adieresis; the width below sums per-code widths in
        // text space, 556 + 722 thousandths = 1.278, so the unknown name keeps C's width too.
        Assert.Equal("\u20AC\u00C4C", decoder.Decode([0x41, 0x42, 0x43]));
        // Helvetica widths in text space: Euro 0.556, C 0.722.
        Assert.Equal(1.278, decoder.Width([0x41, 0x43]), 6);
    }

    [Fact]
    public void StandardFontsHaveEmbeddedOutlineStandIns()
    {
        var sans = StandardFontOutlineSource.ErsatzschriftBytes(StandardFont.HelveticaBold)!;
        var serif = StandardFontOutlineSource.ErsatzschriftBytes(StandardFont.TimesItalic)!;
        var mono = StandardFontOutlineSource.ErsatzschriftBytes(StandardFont.Courier)!;
        Assert.All(new[] { sans, serif, mono }, f => Assert.Equal(FontFormat.Otf, FontConverter.Detect(f)));
        Assert.Equal(3, new[] { sans.Length, serif.Length, mono.Length }.Distinct().Count());
        Assert.Null(StandardFontOutlineSource.ErsatzschriftBytes("ZapfDingbats"));
    }

    [Fact]
    public void AfmReadsAndWritesBack()
    {
        // Parse, write and parse again; only the counts of metrics and kern pairs are compared
        // after the round trip, not every value.
        var afm = AfmReader.Read(File.ReadAllBytes(HerosAfm));
        Assert.Equal("TeXGyreHeros-Regular", afm.FontName);
        Assert.Contains(afm.CharMetrics, m => m.Name == "A" && m.Code == 65 && m.Width == 667);
        var again = AfmReader.Read(AfmWriter.Write(afm));
        Assert.Equal(afm.CharMetrics.Count, again.CharMetrics.Count);
        Assert.Equal(afm.KernPairs.Count, again.KernPairs.Count);
    }

    [Fact]
    public void Type1ProgramDrawsEncodedGlyph()
    {
        var font = HerosType1();
        // The program writes its encoding as "dup 65/A put".
        Assert.Equal("A", font.Encoding[65]);
        var sink = new GlyphPathSink();
        // DrawGlyph returns the advance width, 667 units, and streams the outline into the sink.
        Assert.Equal(667, font.DrawGlyph("A", sink));
        Assert.Equal(2, sink.Path.Contours.Count);
        var (minX, minY, maxX, maxY) = sink.Path.Bounds();
        // Bounds are cast to int, which truncates toward zero, so the comparison is in whole
        // units.
        Assert.Equal((17, 0, 653, 729), ((int)minX, (int)minY, (int)maxX, (int)maxY));
    }

    [Fact]
    public void GlyphOutlineIsRasterised()
    {
        var sink = new GlyphContourSink();
        HerosType1().DrawGlyph("I", sink);
        // 100 px per em, y flipped to image space.
        var contours = sink.Contours.Select(c => c.Select(p => (X: p.X * 0.1, Y: -p.Y * 0.1)).ToArray()).ToList();
        // Floor on the minima and ceiling on the maxima give the smallest whole-pixel box around
        // the scaled outline; left and top shift it to the origin.
        int left = (int)Math.Floor(contours.SelectMany(c => c).Min(p => p.X));
        int top = (int)Math.Floor(contours.SelectMany(c => c).Min(p => p.Y));
        int width = (int)Math.Ceiling(contours.SelectMany(c => c).Max(p => p.X)) - left;
        int height = (int)Math.Ceiling(contours.SelectMany(c => c).Max(p => p.Y)) - top;
        // Fill returns one coverage byte per pixel, indexed y × width + x, 255 where fully
        // covered.
        var coverage = GlyphRasterizer.Fill(contours, width, height, left, top);
        // The stem of "I" fills its box: the middle row is fully covered inside, empty outside.
        Assert.Equal(255, coverage[(height / 2) * width + width / 2]);
        // More than half of all pixels fully covered shows the stem fills most of its box, not
        // just the centre pixel.
        Assert.True(coverage.Count(c => c == 255) > width * height / 2);
    }

    [Theory]
    [InlineData(FontFormat.Otf)]
    [InlineData(FontFormat.Ttf)]
    [InlineData(FontFormat.Woff)]
    public void Type1ConvertsToSfnt(FontFormat target)
    {
        // Convert reads the PFB and writes the target container; Detect must recognise the output
        // as that very format.
        var output = FontConverter.Convert(File.ReadAllBytes(HerosPfb), target);
        Assert.Equal(target, FontConverter.Detect(output));
    }

    [Fact]
    public void Type1RepackagesAsPfaAndBack()
    {
        var pfb = File.ReadAllBytes(HerosPfb);
        var pfa = FontConverter.Convert(pfb, FontFormat.Pfa);
        Assert.Equal(FontFormat.Pfa, FontConverter.Detect(pfa));
        var back = FontConverter.Convert(pfa, FontFormat.Pfb);
        // The programs extracted from both PFBs are compared rather than the files, so only the
        // font program itself must survive the trip through PFA.
        Assert.Equal(Type1FontConverter.FromPfb(pfb).Program, Type1FontConverter.FromPfb(back).Program);
    }

    [Fact]
    public void DfontCarriesSfntResources()
    {
        var ttf = File.ReadAllBytes(DejaVuSans);
        // A dfont holding one TrueType resource must give back exactly the same bytes.
        var dfont = DfontWriter.Write([ttf]);
        Assert.True(DfontReader.LooksLikeDfont(dfont));
        Assert.Equal(ttf, Assert.Single(DfontReader.ReadFonts(dfont)));
    }

    [Fact]
    public void BdfFontParses()
    {
        // A one-glyph BDF: code 65 with advance 5 from DWIDTH and a 4 × 2 bitmap.
        var bdf = "STARTFONT 2.1\nFONT tiny\nSIZE 8 75 75\nFONTBOUNDINGBOX 4 4 0 0\nCHARS 1\n"
            + "STARTCHAR A\nENCODING 65\nDWIDTH 5 0\nBBX 4 2 0 0\nBITMAP\nF0\n90\nENDCHAR\nENDFONT\n";
        var font = BitmapFont.Parse(Encoding.ASCII.GetBytes(bdf));
        // Detect works on the raw bytes, separately from Parse.
        Assert.Equal(BitmapFontFormat.Bdf, BitmapFont.Detect(Encoding.ASCII.GetBytes(bdf)));
        var glyph = font.TryGetGlyph(65)!;
        Assert.Equal(5, glyph.Advance);
        Assert.True(glyph.IsSet(0, 1) && glyph.IsSet(3, 1) && !glyph.IsSet(1, 1));
    }

    [Fact]
    public void PcfWritesAndReadsBack()
    {
        // Codes 65 and 67 leave 66 empty, and 44032 (0xAC00) lies past 0x7FFF, so the PCF encoding
        // table has to handle both a gap and the two-byte form.
        var bdf = "STARTFONT 2.1\nFONT tiny\nSIZE 8 75 75\nFONTBOUNDINGBOX 4 4 0 0\nCHARS 3\n"
            + "STARTCHAR A\nENCODING 65\nDWIDTH 5 0\nBBX 4 2 0 0\nBITMAP\nF0\n90\nENDCHAR\n"
            + "STARTCHAR C\nENCODING 67\nDWIDTH 4 0\nBBX 3 1 0 0\nBITMAP\nE0\nENDCHAR\n"
            + "STARTCHAR uniAC00\nENCODING 44032\nDWIDTH 6 0\nBBX 3 1 0 0\nBITMAP\nA0\nENDCHAR\nENDFONT\n";
        var pcf = BitmapFontWriter.WritePcf(BitmapFont.Parse(Encoding.ASCII.GetBytes(bdf)));
        var font = BitmapFont.Parse(pcf);
        Assert.Equal(3, font.Glyphs.Count);
        Assert.Equal(4, font.TryGetGlyph(67)!.Advance);
        // Past 0x7FFF the encodings become a high-byte by low-byte matrix.
        Assert.Equal(6, font.TryGetGlyph(0xAC00)!.Advance);
        // A code inside the range with no glyph reads back as null.
        Assert.Null(font.TryGetGlyph(66));
        Assert.True(font.TryGetGlyph(65)!.IsSet(3, 1));
    }

    [Fact]
    public void PsfWritesAndReadsBack()
    {
        // The bounding box is 8 × 2 because PSF stores fixed-size cells, here one byte wide and
        // two rows tall.
        var bdf = "STARTFONT 2.1\nFONT tiny\nSIZE 8 75 75\nFONTBOUNDINGBOX 8 2 0 0\nCHARS 1\n"
            + "STARTCHAR A\nENCODING 65\nDWIDTH 8 0\nBBX 8 2 0 0\nBITMAP\nF0\n90\nENDCHAR\nENDFONT\n";
        var source = BitmapFont.Parse(Encoding.ASCII.GetBytes(bdf));
        var psf2 = BitmapFontWriter.WritePsf2(source);
        Assert.Equal(BitmapFontFormat.Psf2, BitmapFont.Detect(psf2));
        var glyph = BitmapFont.Parse(psf2).TryGetGlyph(65)!;
        Assert.True(glyph.IsSet(0, 0) && glyph.IsSet(3, 1) && !glyph.IsSet(1, 1) && !glyph.IsSet(4, 0));
        // PSF1 output is checked only for holding glyph 65.
        Assert.NotNull(BitmapFont.Parse(BitmapFontWriter.WritePsf1(source)).TryGetGlyph(65));
    }

    [Fact]
    public void Psf1LeavesCodepointsPastTheBmpUnmapped()
    {
        var bdf = "STARTFONT 2.1\nFONT tiny\nSIZE 8 75 75\nFONTBOUNDINGBOX 8 2 0 0\nCHARS 2\n"
            + "STARTCHAR A\nENCODING 65\nDWIDTH 8 0\nBBX 8 2 0 0\nBITMAP\nF0\n90\nENDCHAR\n"
            + "STARTCHAR u1F600\nENCODING 128512\nDWIDTH 8 0\nBBX 8 2 0 0\nBITMAP\n3C\n42\nENDCHAR\nENDFONT\n";
        var psf1 = BitmapFont.Parse(BitmapFontWriter.WritePsf1(BitmapFont.Parse(Encoding.ASCII.GetBytes(bdf))));
        Assert.NotNull(psf1.TryGetGlyph(65));
        // The PSF1 table holds 16-bit code points, so U+1F600 must not come back as U+F600.
        Assert.Null(psf1.TryGetGlyph(0xF600));
    }

    [Fact]
    public void DfontRefusesDataPastTheOffsetLimit()
    {
        // Resource data offsets are 24 bits wide, so the 24th copy of a 760 KB font starts past 16 MiB.
        var ttf = File.ReadAllBytes(DejaVuSans);
        // Write must throw ArgumentException for the whole list instead of returning a dfont.
        Assert.Throws<ArgumentException>(() => DfontWriter.Write(Enumerable.Repeat(ttf, 24).ToList()));
    }

    [Fact]
    public void UfoFolderWritesAndReadsBack()
    {
        // A unique temporary folder per run; the finally block removes it even when an assertion
        // fails.
        var dir = Path.Combine(Path.GetTempPath(), "ufo-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A closed triangle of three line points; after the round trip its points are compared
            // element by element.
            var contour = new UfoContour([new UfoPoint(0, 0, UfoPointType.Line, false), new UfoPoint(100, 0, UfoPointType.Line, false), new UfoPoint(50, 80, UfoPointType.Line, false)]);
            // The eighth info argument, 700, is the one read back as CapHeight.
            var font = new UfoFont(new UfoFontInfo("Tiny", "Regular", 1, 0, 1000, 800, -200, 700, null, null),
                [new UfoGlyph("A", [0x41], 600, [contour]), new UfoGlyph("a", [0x61], 500, [])]);
            UfoFolder.Write(dir, font);
            var read = UfoFolder.Read(dir);
            Assert.Equal("Tiny", read.FontInfo.FamilyName);
            Assert.Equal(700, read.FontInfo.CapHeight);
            var a = read.Glyphs.Single(g => g.Name == "A");
            Assert.Equal([0x41], a.Unicodes);
            Assert.Equal(contour.Points, a.Contours.Single().Points);
            // "A" and "a" must not share a file on a case-insensitive file system.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "glyphs"), "*.glif").Length);
            // Without layercontents.plist the folder is UFO 2, whose glyph files are GLIF 1.
            Assert.False(File.Exists(Path.Combine(dir, "layercontents.plist")));
            Assert.Contains("<integer>2</integer>", File.ReadAllText(Path.Combine(dir, "metainfo.plist")));
            Assert.All(Directory.GetFiles(Path.Combine(dir, "glyphs"), "*.glif"), f => Assert.Contains("format=\"1\"", File.ReadAllText(f)));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void TruncatedFontIsRefused()
    {
        // 40 bytes hold the 12-byte sfnt header, one 16-byte table record and part of the next, so
        // no table data is present.
        var truncated = File.ReadAllBytes(DejaVuSans)[..40];
        var result = FontStructureChecker.Check(truncated);
        Assert.False(result.Ok);
        Assert.Equal(FontStructureSeverity.Fehler, result.Severity);
        // Three arbitrary bytes match no known format: Detect returns null and Convert throws
        // InvalidDataException.
        Assert.Null(FontConverter.Detect(new byte[] { 1, 2, 3 }));
        Assert.Throws<InvalidDataException>(() => FontConverter.Convert(new byte[] { 1, 2, 3 }, FontFormat.Woff));
    }
}

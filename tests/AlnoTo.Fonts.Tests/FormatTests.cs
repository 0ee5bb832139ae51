/*
 * Round-trip tests for font source and metric formats. SFD, PFM, designspace, EOT, sfnt
 * collections and TTX are written by their writers and parsed back, while SVG fonts and TTX
 * documents are also read from text. Each test builds a tiny font in memory, often around the
 * shared triangle contour, and checks a few fields of the result. TinyTtx is one TTX document read
 * by three tests, each looking at a different part.
 */
using System.Text;
using System.Xml.Linq;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts.Tests;

// Text and metric formats: each is written by the part and read back.
public class FormatTests
{
    /// <summary>
    /// Three line points forming a closed triangle, shared as the outline of test glyphs.
    /// </summary>
    private static readonly UfoContour Triangle = new([
        new UfoPoint(0, 0, UfoPointType.Line, false),
        new UfoPoint(100, 0, UfoPointType.Line, false),
        new UfoPoint(50, 80, UfoPointType.Line, false)]);

    [Fact]
    public void SfdWritesAndReadsBack()
    {
        var font = new SfdFont("Tiny-Regular", "Tiny", "Tiny Regular", "Regular", "1.0", 0, 1000, 800, 200,
            [new SfdGlyph("A", 65, 600, [Triangle])]);
        // The glyph's code 65 and width 600 must survive along with the contour's three points.
        var read = SfdReader.Read(SfdWriter.Write(font));
        Assert.Equal("Tiny-Regular", read.FontName);
        var glyph = Assert.Single(read.Glyphs);
        Assert.Equal((65, 600.0), (glyph.Encoding, glyph.Width));
        Assert.Equal(3, glyph.Contours.Single().Points.Count);
    }

    [Fact]
    public void PfmWritesAndReadsBack()
    {
        // Three widths for codes 32 to 34, one per code from FirstChar to LastChar.
        var font = new PfmFont { FaceName = "Tiny", Ascent = 800, Weight = 700, FirstChar = 32, LastChar = 34, CharWidths = [250, 333, 408] };
        var read = PfmReader.Read(PfmWriter.Write(font));
        Assert.Equal("Tiny", read.FaceName);
        Assert.Equal((ushort)700, read.Weight);
        // The width table holds one entry past the range, the break character's, padded with 0.
        Assert.Equal([250, 333, 408, 0], read.CharWidths.Select(w => (int)w));
    }

    [Fact]
    public void PfmHeaderHoldsMeanWidthAndSpaceAsBreakCharacter()
    {
        // With the padded fourth entry the mean is 991 / 4 = 247.75, stored as 248, so it is
        // rounded, not truncated; the maximum is 408. The two words sit at byte offsets 91 and 93,
        // the break character at 98, and space (32) minus FirstChar (32) gives 0.
        var pfm = PfmWriter.Write(new PfmFont { FaceName = "Tiny", FirstChar = 32, LastChar = 34, CharWidths = [250, 333, 408] });
        // dfAvgWidth is the mean of the width table (250 + 333 + 408 + 0) / 4, dfMaxWidth its largest entry.
        Assert.Equal((248, 408), (BitConverter.ToUInt16(pfm, 91), BitConverter.ToUInt16(pfm, 93)));
        // dfBreakChar is the space, relative to dfFirstChar.
        Assert.Equal(0, pfm[98]);
    }

    [Fact]
    public void DesignSpaceWritesAndReadsBack()
    {
        // Source locations are keyed by the axis name "Weight", not by its tag.
        var doc = new DesignSpaceDocument([new DesignSpaceAxis("wght", "Weight", 100, 400, 900)],
            [new DesignSpaceSource("Light.ufo", "Tiny", "Light", new Dictionary<string, double> { ["Weight"] = 100 }),
             new DesignSpaceSource("Bold.ufo", "Tiny", "Bold", new Dictionary<string, double> { ["Weight"] = 900 })]);
        var read = DesignSpaceReader.Read(DesignSpaceWriter.Write(doc));
        // Axes compare by value, so each must come back field for field; source order is kept,
        // which makes index 1 the Bold source.
        Assert.Equal(doc.Axes, read.Axes);
        Assert.Equal(900, read.Sources[1].Location["Weight"]);
    }

    [Fact]
    public void SvgFontReads()
    {
        var svg = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"><defs><font id=\"tiny\" horiz-adv-x=\"500\">"
            + "<font-face units-per-em=\"1000\" ascent=\"800\" descent=\"-200\"/>"
            + "<glyph glyph-name=\"A\" unicode=\"A\" horiz-adv-x=\"600\" d=\"M0 0L100 0L50 80Z\"/></font></defs></svg>");
        // The glyph's own horiz-adv-x, 600, is returned rather than the font's 500, and the path
        // data is kept as its raw string.
        var font = SvgFontReader.Read(svg);
        Assert.Equal(("tiny", 1000.0, 800.0), (font.Id, font.UnitsPerEm, font.Ascent));
        var glyph = Assert.Single(font.Glyphs);
        Assert.Equal(("A", 600.0, "M0 0L100 0L50 80Z"), (glyph.Unicode, glyph.HorizAdvX, glyph.PathData));
    }

    [Fact]
    public void EotWrapsAndUnwrapsTheFont()
    {
        var ttf = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        var font = new EotFont(ttf, "DejaVu Sans", "Book", "DejaVu Sans", "Version 2.37", false, 400);
        // The wrapped font must come back byte for byte along with the name fields, weight and
        // italic flag.
        var read = EotReader.Read(EotWriter.Write(font));
        Assert.Equal(ttf, read.FontData);
        Assert.Equal(("DejaVu Sans", "Book", 400, false), (read.FamilyName, read.SubfamilyName, read.Weight, read.Italic));
    }

    [Fact]
    public void CollectionWritesAndReadsBack()
    {
        // Two tiny fonts that share one table.
        var shared = new byte[] { 1, 2, 3, 4, 5, 6 };
        // 0x00010000 is the TrueType sfnt version of each font; both list the shared array as
        // their glyf table.
        var fonts = new List<(uint, IReadOnlyList<(string, byte[])>)>
        {
            (0x00010000u, [("cmap", new byte[] { 9, 9, 9, 9 }), ("glyf", shared)]),
            (0x00010000u, [("cmap", new byte[] { 7, 7 }), ("glyf", shared)]),
        };
        var ttc = FontCollection.Write(fonts);
        Assert.True(FontCollection.IsCollection(ttc));
        var read = FontCollection.Read(ttc);
        Assert.Equal(2, read.Count);
        // Tables are looked up by tag, so the second font must get its own two-byte cmap, not the
        // first font's.
        Assert.Equal(new byte[] { 7, 7 }, read[1].Tables.Single(t => t.Tag == "cmap").Payload);
        Assert.Equal(shared, read[0].Tables.Single(t => t.Tag == "glyf").Payload);
    }

    // A TTX export as fontTools writes it: a BMP format 4 subtable beside a format 12 one, a scaled
    // component and the post table's extra names.
    private const string TinyTtx = "<ttFont><GlyphOrder><GlyphID id=\"0\" name=\".notdef\"/><GlyphID id=\"1\" name=\"A\"/>"
        + "<GlyphID id=\"2\" name=\"u1F600\"/><GlyphID id=\"3\" name=\"Asmall\"/></GlyphOrder>"
        + "<cmap><tableVersion version=\"0\"/><cmap_format_4 platformID=\"3\" platEncID=\"1\" language=\"0\"><map code=\"0x41\" name=\"A\"/></cmap_format_4>"
        + "<cmap_format_12 platformID=\"3\" platEncID=\"10\" format=\"12\" reserved=\"0\" length=\"40\" language=\"0\" nGroups=\"2\">"
        + "<map code=\"0x41\" name=\"A\"/><map code=\"0x1f600\" name=\"u1F600\"/></cmap_format_12></cmap>"
        + "<glyf><TTGlyph name=\"Asmall\"><component glyphName=\"A\" x=\"10\" y=\"0\" scale=\"0.5\" flags=\"0x4\"/></TTGlyph>"
        + "<TTGlyph name=\"Aslant\"><component glyphName=\"A\" x=\"0\" y=\"0\" scalex=\"1\" scale01=\"0\" scale10=\"0.25\" scaley=\"1\" flags=\"0x4\"/></TTGlyph></glyf>"
        + "<post><formatType value=\"2.0\"/><psNames/><extraNames><psName name=\"u1F600\"/><psName name=\"Asmall\"/></extraNames></post></ttFont>";

    [Fact]
    public void TtxReaderReadsPostExtraNames()
    {
        var font = TtxReader.Read(Encoding.UTF8.GetBytes(TinyTtx));
        // The extra names come back in the order the post table lists them.
        Assert.Equal(["u1F600", "Asmall"], font.PostExtraNames!);
    }

    [Fact]
    public void TtxReaderKeepsCodePointsAboveTheBmp()
    {
        var font = TtxReader.Read(Encoding.UTF8.GetBytes(TinyTtx));
        // Cmap is keyed by int code point, so 0x1F600, which only the format 12 subtable maps,
        // keeps all its bits.
        Assert.Equal("u1F600", font.Cmap[0x1F600]);
        Assert.Equal("A", font.Cmap[0x41]);
    }

    [Fact]
    public void TtxReaderReadsComponentScales()
    {
        // Glyphs follow the TTGlyph order in glyf, so index 0 is Asmall and index 1 Aslant, which
        // is read although GlyphOrder does not list it.
        var glyphs = TtxReader.Read(Encoding.UTF8.GetBytes(TinyTtx)).Glyphs!;
        var small = glyphs[0].Components!.Single();
        // A single scale attribute sets both ScaleX and ScaleY to 0.5.
        Assert.Equal((10.0, 0.5, 0.5), (small.Dx, small.ScaleX, small.ScaleY));
        var slant = glyphs[1].Components!.Single();
        // scalex, scale01, scale10 and scaley fill the four matrix entries separately.
        Assert.Equal((1.0, 0.0, 0.25, 1.0), (slant.ScaleX, slant.Scale01, slant.Scale10, slant.ScaleY));
    }

    [Fact]
    public void TtxWriterPutsCodePointsAboveTheBmpInFormat12()
    {
        // No glyph order: the post names then need no look-up in the standard name list.
        var ttx = XDocument.Parse(Encoding.UTF8.GetString(TtxWriter.Write(new TtxFont([], 1000, 800, -200, [],
            new Dictionary<int, string> { [0x41] = "A", [0x1F600] = "u1F600" }))));
        // Collects the code attribute of each map element under the named subtable, in document
        // order.
        string[] Codes(string subtable) => ttx.Descendants(subtable).Elements("map").Select(m => (string)m.Attribute("code")!).ToArray();
        // Format 4 holds only 16-bit codes, so 0x1F600 must appear only in format 12, which
        // repeats 0x41; codes are written as lowercase hex.
        Assert.Equal(["0x41"], Codes("cmap_format_4"));
        Assert.Equal(["0x41", "0x1f600"], Codes("cmap_format_12"));
        var format12 = ttx.Descendants("cmap_format_12").Single();
        // Platform 3 with encoding 10 is the Windows full-Unicode pairing that format 12 is filed
        // under.
        Assert.Equal(("3", "10"), ((string)format12.Attribute("platformID")!, (string)format12.Attribute("platEncID")!));
    }
}

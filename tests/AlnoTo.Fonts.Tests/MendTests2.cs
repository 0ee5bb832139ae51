using System.Buffers.Binary;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts.Tests;

// Cases for mended faults: each fails with the old code.
public class MendTests2
{
    [Fact]
    public void SfntHeadChecksumIsTakenWithZeroAdjustment()
    {
        var head = new byte[54];
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0x12345678);   // a stale checkSumAdjustment
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(12), 0x5F0F3CF5);
        var font = SfntWriter.Write(SfntWriter.TrueType, [("head", head), ("maxp", new byte[6])]);
        // head sorts first, so its record is the first; the sum covers the version and magic words.
        Assert.Equal("head", Encoding.ASCII.GetString(font, 12, 4));
        Assert.Equal(0x00010000u + 0x5F0F3CF5u, BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(16)));
    }

    [Theory]
    // PUSHB 5 1, JROT: the true condition lies on top, so the jump skips PUSHB 0 5, SHPIX.
    [InlineData(new byte[] { 0xB1, 5, 1, 0x78, 0xB1, 0, 5, 0x38 }, 0.0)]
    // PUSHB 5 0, JROF: the false condition lies on top, so the jump is taken as well.
    [InlineData(new byte[] { 0xB1, 5, 0, 0x79, 0xB1, 0, 5, 0x38 }, 0.0)]
    // PUSHB 15 0 1, DELTAP1: one pair, point 0 above its argument (ppem 9, +8 steps = 1 px).
    [InlineData(new byte[] { 0xB2, 15, 0, 1, 0x5D }, 1.0)]
    public void HintingPopsOperandsInSpecificationOrder(byte[] program, double expectedX)
    {
        var result = TrueTypeHinting.Hint([], [], program, [0.0], [0.0], [0], null, 9);
        Assert.True(result.Ok);
        Assert.Equal(expectedX, result.X[0], 6);
    }

    [Fact]
    public void TtxReaderFindsCffCharStrings()
    {
        var ttx = "<ttFont><GlyphOrder><GlyphID id=\"0\" name=\".notdef\"/><GlyphID id=\"1\" name=\"A\"/></GlyphOrder>"
            + "<CFF><CFFFont name=\"T\"><CharStrings><CharString name=\"A\">0 0 rmoveto 100 0 rlineto 0 100 rlineto endchar</CharString>"
            + "</CharStrings></CFFFont></CFF></ttFont>";
        var font = TtxReader.Read(Encoding.UTF8.GetBytes(ttx));
        var glyph = Assert.Single(font.CffGlyphs!);
        Assert.Equal("A", glyph.Name);
        Assert.Single(glyph.Path.Contours);
    }

    [Fact]
    public void CharstringTextKeepsFractionalOutlinesInPlace()
    {
        // Ten steps of 0.4 units end at x = 4; rounding each step alone would write ten zeros.
        var contour = new GlyphContour(new GlyphPoint(0, 0));
        for (int i = 1; i <= 10; i++) contour.Segments.Add(GlyphSegment.Line(new GlyphPoint(0.4 * i, 0)));
        contour.Segments.Add(GlyphSegment.Line(new GlyphPoint(4, 10)));
        var path = new GlyphPath();
        path.Contours.Add(contour);
        var read = Type2CharstringText.Parse(Type2CharstringText.Write(path));
        Assert.Equal(4, read.Contours.Single().Segments[9].End.X);
    }

    [Fact]
    public void PfaKeepsTrailingZeroDigitOfEncryptedPart()
    {
        var zeros = string.Concat(Enumerable.Repeat(new string('0', 64) + "\n", 8));
        var pfa = Encoding.ASCII.GetBytes("%!PS-AdobeFont-1.0: Tiny\ncurrentfile eexec\nA1B2C3D0\n" + zeros + "cleartomark\n");
        var (program, length1, length2, _) = Type1FontConverter.FromPfa(pfa);
        Assert.Equal(4, length2);
        Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD0 }, program[length1..(length1 + length2)]);
    }

    [Fact]
    public void SfdKeepsContoursApartAndReadsCurveLines()
    {
        UfoContour Square(double x) => new([
            new UfoPoint(x, 0, UfoPointType.Line, false), new UfoPoint(x + 10, 0, UfoPointType.Line, false),
            new UfoPoint(x + 10, 10, UfoPointType.Line, false), new UfoPoint(x, 10, UfoPointType.Line, false)]);
        var font = new SfdFont("Tiny-Regular", "Tiny", "Tiny Regular", "Regular", "1.0", 0, 1000, 800, 200,
            [new SfdGlyph("o", 111, 600, [Square(0), Square(50)])]);
        var read = SfdReader.Read(SfdWriter.Write(font));
        Assert.Equal([4, 4], read.Glyphs.Single().Contours.Select(c => c.Points.Count));

        // A FontForge curve line holds both control points and the end point before "c".
        var sfd = "SplineFontDB: 3.0\nFontName: Tiny\nBeginChars: 1114112 1\nStartChar: o\nEncoding: 111 111 0\nWidth: 500\n"
            + "Fore\nSplineSet\n0 0 m 1\n 10 20 30 40 50 0 c 0\nEndSplineSet\nEndChar\nEndChars\nEndSplineFont\n";
        var points = SfdReader.Read(Encoding.ASCII.GetBytes(sfd)).Glyphs.Single().Contours.Single().Points;
        Assert.Equal([(0.0, 0.0), (10.0, 20.0), (30.0, 40.0), (50.0, 0.0)], points.Select(p => (p.X, p.Y)));
        Assert.Equal(UfoPointType.Curve, points[3].Type);
    }
}

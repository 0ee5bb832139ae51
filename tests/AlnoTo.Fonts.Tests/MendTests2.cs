/*
 * Tests that pin exact format rules. Cases cover the head checksum in an sfnt directory, TrueType
 * operand order for jumps and deltas, and CFF charstrings inside TTX. Others cover fractional
 * outlines in charstring text, hex digits in PFA files, and contours and curves in SFD. The last
 * two cover widths and the FontMatrix when bare CFF data is wrapped. Each builds minimal input by
 * hand, mostly as byte arrays, and checks one value; BareCff assembles a complete CFF whose layout
 * the last two tests rely on.
 */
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
        // A 54-byte head with only the version, a checkSumAdjustment and the magic number set;
        // maxp is six zero bytes.
        var head = new byte[54];
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0x12345678);   // a stale checkSumAdjustment
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(12), 0x5F0F3CF5);
        // Tables are sorted by tag, so head precedes maxp; records start after the 12-byte header,
        // each holding the tag and then the checksum.
        var font = SfntWriter.Write(SfntWriter.TrueType, [("head", head), ("maxp", new byte[6])]);
        // head sorts first, so its record is the first; the sum covers the version and magic words.
        Assert.Equal("head", Encoding.ASCII.GetString(font, 12, 4));
        // The stale 0x12345678 must count as zero, leaving 0x00010000 + 0x5F0F3CF5 as the sum of
        // the table's big-endian words.
        Assert.Equal(0x00010000u + 0x5F0F3CF5u, BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(16)));
    }

    /// <summary>
    /// 0xB1 pushes two bytes and 0xB2 three; jump offsets count from the jump at byte 3, so 3 + 5 =
    /// 8 is the program's end and SHPIX never runs. DELTAP1 pops the count 1, then point 0, then
    /// argument 15.
    /// </summary>
    [Theory]
    // PUSHB 5 1, JROT: the true condition lies on top, so the jump skips PUSHB 0 5, SHPIX.
    [InlineData(new byte[] { 0xB1, 5, 1, 0x78, 0xB1, 0, 5, 0x38 }, 0.0)]
    // PUSHB 5 0, JROF: the false condition lies on top, so the jump is taken as well.
    [InlineData(new byte[] { 0xB1, 5, 0, 0x79, 0xB1, 0, 5, 0x38 }, 0.0)]
    // PUSHB 15 0 1, DELTAP1: one pair, point 0 above its argument (ppem 9, +8 steps = 1 px).
    [InlineData(new byte[] { 0xB2, 15, 0, 1, 0x5D }, 1.0)]
    public void HintingPopsOperandsInSpecificationOrder(byte[] program, double expectedX)
    {
        // Hints one point at the origin at 9 pixels per em; result.X holds its x coordinate
        // afterwards.
        var result = TrueTypeHinting.Hint([], [], program, [0.0], [0.0], [0], null, 9);
        Assert.True(result.Ok);
        Assert.Equal(expectedX, result.X[0], 6);
    }

    [Fact]
    public void TtxReaderFindsCffCharStrings()
    {
        // A charstring given as text: a move, two lines and endchar, which must give one contour.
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
        // Points at x = 0.4, 0.8 up to 4.0 on the axis, then a line up to (4, 10).
        for (int i = 1; i <= 10; i++) contour.Segments.Add(GlyphSegment.Line(new GlyphPoint(0.4 * i, 0)));
        contour.Segments.Add(GlyphSegment.Line(new GlyphPoint(4, 10)));
        var path = new GlyphPath();
        path.Contours.Add(contour);
        var read = Type2CharstringText.Parse(Type2CharstringText.Write(path));
        // Segments[9] is the tenth step; after writing and parsing back its end must lie at x = 4.
        Assert.Equal(4, read.Contours.Single().Segments[9].End.X);
    }

    [Fact]
    public void PfaKeepsTrailingZeroDigitOfEncryptedPart()
    {
        // 512 zeros in eight lines of 64, the trailer that follows the encrypted part.
        var zeros = string.Concat(Enumerable.Repeat(new string('0', 64) + "\n", 8));
        // The encrypted section is eight hex digits whose last is itself 0 and sits right before
        // the zero trailer, so it must be told apart from it.
        var pfa = Encoding.ASCII.GetBytes("%!PS-AdobeFont-1.0: Tiny\ncurrentfile eexec\nA1B2C3D0\n" + zeros + "cleartomark\n");
        var (program, length1, length2, _) = Type1FontConverter.FromPfa(pfa);
        // Four encrypted bytes must be found, the last being 0xD0.
        Assert.Equal(4, length2);
        Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD0 }, program[length1..(length1 + length2)]);
    }

    [Fact]
    public void SfdKeepsContoursApartAndReadsCurveLines()
    {
        // A 10 × 10 square of four line points starting at horizontal offset x.
        UfoContour Square(double x) => new([
            new UfoPoint(x, 0, UfoPointType.Line, false), new UfoPoint(x + 10, 0, UfoPointType.Line, false),
            new UfoPoint(x + 10, 10, UfoPointType.Line, false), new UfoPoint(x, 10, UfoPointType.Line, false)]);
        var font = new SfdFont("Tiny-Regular", "Tiny", "Tiny Regular", "Regular", "1.0", 0, 1000, 800, 200,
            [new SfdGlyph("o", 111, 600, [Square(0), Square(50)])]);
        var read = SfdReader.Read(SfdWriter.Write(font));
        // Two squares must come back as two contours of four points each, not one merged contour.
        Assert.Equal([4, 4], read.Glyphs.Single().Contours.Select(c => c.Points.Count));

        // A FontForge curve line holds both control points and the end point before "c".
        var sfd = "SplineFontDB: 3.0\nFontName: Tiny\nBeginChars: 1114112 1\nStartChar: o\nEncoding: 111 111 0\nWidth: 500\n"
            + "Fore\nSplineSet\n0 0 m 1\n 10 20 30 40 50 0 c 0\nEndSplineSet\nEndChar\nEndChars\nEndSplineFont\n";
        // The curve line gives control points (10, 20) and (30, 40) and end point (50, 0); only
        // the end point is typed Curve.
        var points = SfdReader.Read(Encoding.ASCII.GetBytes(sfd)).Glyphs.Single().Contours.Single().Points;
        Assert.Equal([(0.0, 0.0), (10.0, 20.0), (30.0, 40.0), (50.0, 0.0)], points.Select(p => (p.X, p.Y)));
        Assert.Equal(UfoPointType.Curve, points[3].Type);
    }

    // A bare CFF: glyph 1 pushes its width and calls local subr 0 (10 20 rmoveto return), glyph 2
    // calls global subr 0 (5 hmoveto return); defaultWidthX 500, nominalWidthX 600.
    static byte[] BareCff(byte[] topExtra)
    {
        // Builds a CFF INDEX with a two-byte count, offset size 1 and first offset 1; each next
        // offset adds an item's length, so all items together must stay below 255 bytes.
        static byte[] Index(params byte[][] items)
        {
            var index = new List<byte> { 0, (byte)items.Length, 1, 1 };
            foreach (var item in items) index.Add((byte)(index[^1] + item.Length));
            return [.. index, .. items.SelectMany(i => i)];
        }
        static byte[] Be(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }
        byte[] name = Index("T"u8.ToArray()), globalSubrs = Index([139 + 5, 22, 11]), localSubrs = Index([139 + 10, 139 + 20, 21, 11]);
        // Glyph 0 is a bare endchar; glyphs 1 and 2 push 50 and −30, then 32, which is −107 and
        // with the subroutine bias of 107 selects subr 0, before callsubr (10) or callgsubr (29).
        byte[] charStrings = Index([14], [139 + 50, 32, 10, 14], [139 - 30, 32, 29, 14]);
        // A 10-byte Private DICT: 500 as defaultWidthX (20), 600 as nominalWidthX (21), and Subrs
        // (19) at offset 10, right after itself, where localSubrs is appended.
        byte[] priv = [28, 0x01, 0xF4, 20, 28, 0x02, 0x58, 21, 139 + 10, 19];
        // Offset of CharStrings: 4 header bytes, the Name INDEX, 5 bytes of Top INDEX framing, 17
        // fixed Top DICT bytes, topExtra, the 2-byte empty String INDEX and the global subrs.
        int charStringsAt = 4 + name.Length + 5 + 17 + topExtra.Length + 2 + globalSubrs.Length;
        // Operator 17 gives the CharStrings offset, and 18 the Private DICT size and offset, the
        // latter just past the charstrings. Every integer uses the 5-byte form (29 and four
        // bytes), which keeps the fixed part at 17 bytes whatever the values.
        byte[] top = [29, .. Be(charStringsAt), 17, 29, .. Be(priv.Length), 29, .. Be(charStringsAt + charStrings.Length), 18, .. topExtra];
        // Header (major 1, minor 0, header size 4, offset size 1), Name INDEX, Top INDEX, empty
        // String INDEX, then the sections in the order the offsets assume.
        return [1, 0, 4, 1, .. name, .. Index(top), 0, 0, .. globalSubrs, .. charStrings, .. priv, .. localSubrs];
    }

    [Fact]
    public void CffWrapperReadsWidthPushedBeforeSubroutineCall()
    {
        // hmtx entries are 4 bytes each, so offsets 4 and 8 hold the advances of glyphs 1 and 2.
        var hmtx = SfntWriter.ReadTables(CffOpenTypeWrapper.Wrap(BareCff([])), out _).Single(t => t.Tag == "hmtx").Data;
        // A width operand counts from nominalWidthX: 600 + 50 = 650 and 600 − 30 = 570, though the
        // move revealing the extra operand runs inside a subroutine.
        Assert.Equal(650, BinaryPrimitives.ReadUInt16BigEndian(hmtx.AsSpan(4)));
        Assert.Equal(570, BinaryPrimitives.ReadUInt16BigEndian(hmtx.AsSpan(8)));
    }

    [Fact]
    public void CidKeyedCffKeepsFontMatrix()
    {
        // A real-number operand (30) holding the scale given in the comment.
        byte[] scale = [30, 0x0A, 0x00, 0x04, 0x88, 0x28, 0x12, 0x5F]; // 0.00048828125 = 1/2048
        // topExtra is scale 0 0 scale 0 0 followed by 12 7, the FontMatrix operator.
        var cid = CidKeyedCffWriter.MakeCidKeyed(BareCff([.. scale, 139, 139, .. scale, 139, 139, 12, 7]));
        var head = SfntWriter.ReadTables(CffOpenTypeWrapper.Wrap(cid), out _).Single(t => t.Tag == "head").Data;
        // unitsPerEm sits at byte 18 of head; a matrix scale of 1/2048 must yield 2048.
        Assert.Equal(2048, BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(18)));
    }
}

/*
 * Checks the SVG path parser and its number scanner. SvgPathParser.Parse turns path data into
 * absolute move, line, cubic curve and close segments. Its second argument caps the segment count,
 * and malformed input throws InvalidDataException. SvgNumberScanner reads numbers one at a time
 * from a span, and its position shows how far it got.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Grafik.Tests;

public class SvgTests
{
    private static readonly SvgPathSegment[] Leer = [];

    [Fact]
    public void Parse_MachtRelativeBefehleAbsolut()
    {
        // z returns to the subpath start, so the following m is relative to (10,10).
        var s = SvgPathParser.Parse("M10 10 h 20 v 5 l -5 0 z m 1 1 5 5", 100);
        // Extra pairs after m are taken as relative lines, so 5 5 goes from (11,11) to (16,16).
        Assert.Equal(
        [
            SvgPathSegment.Move(10, 10), SvgPathSegment.Line(30, 10), SvgPathSegment.Line(30, 15),
            SvgPathSegment.Line(25, 15), SvgPathSegment.ClosePath, SvgPathSegment.Move(11, 11),
            SvgPathSegment.Line(16, 16),
        ], s);
    }

    [Fact]
    public void Parse_QuadratischeUndGespiegelteKurven()
    {
        // Quadratics become cubics with controls two thirds of the way to the quadratic control:
        // (0,0) to (6,0) via (3,3) gives (2,2) and (4,2).
        var q = SvgPathParser.Parse("M0 0 Q 3 3 6 0 T 12 0", 100);
        Assert.Equal(SvgPathSegment.Curve(2, 2, 4, 2, 6, 0), q[1]);
        // T reflects (3,3) about (6,0) to (9,-3).
        Assert.Equal(SvgPathSegment.Curve(8, -2, 10, -2, 12, 0), q[2]);

        // S reflects the previous control (4,2) about (6,0) to (8,-2).
        var c = SvgPathParser.Parse("M0 0 C 1 1 4 2 6 0 S 10 1 12 0", 100);
        Assert.Equal(SvgPathSegment.Curve(8, -2, 10, 1, 12, 0), c[2]);
    }

    [Fact]
    public void Parse_BogenWirdZuKubischenStuecken()
    {
        // A half circle of radius 10 from (0,0) to (20,0) is split into two cubic pieces, and the
        // first ends at (10,-10).
        var s = SvgPathParser.Parse("M0 0 A 10 10 0 0 1 20 0", 100);
        Assert.Equal(3, s.Count);
        Assert.All(s.Skip(1), x => Assert.Equal(SvgSegmentKind.CurveTo, x.Kind));
        Assert.Equal(10, s[1].X, 9);
        Assert.Equal(-10, s[1].Y, 9);
        Assert.Equal((20d, 0d), (s[2].X, s[2].Y));
        // Zero radius gives a line, identical end points give nothing.
        Assert.Equal([SvgPathSegment.Move(0, 0), SvgPathSegment.Line(5, 5)], SvgPathParser.Parse("M0 0 A 0 4 0 0 1 5 5 A 3 3 0 1 1 5 5", 100));
    }

    /// <summary>
    /// Rejected: drawing before a move, bare numbers, numbers after Z, a missing coordinate, an arc
    /// flag of 2, an unknown command and a number beyond double range.
    /// </summary>
    [Theory]
    [InlineData("L 1 1")]
    [InlineData("5 5")]
    [InlineData("M 0 0 Z 1 1")]
    [InlineData("M 0 0 L 1")]
    [InlineData("M0 0 A 1 1 0 2 0 5 5")]
    [InlineData("M0 0 X 1 1")]
    [InlineData("M0 0 L 1e400 0")]
    public void Parse_LehntFehlerhaftePfadeAb(string d)
    {
        Assert.Throws<InvalidDataException>(() => SvgPathParser.Parse(d, 100));
    }

    [Fact]
    public void Parse_BegrenztSegmenteUndNimmtLeeresHin()
    {
        // Blank input yields no segments even with a limit of 0. The three segments fit a limit of
        // 3 and exceed a limit of 2.
        Assert.Equal(Leer, SvgPathParser.Parse("  ", 0));
        Assert.Equal(3, SvgPathParser.Parse("M0 0 L1 1 L2 2", 3).Count);
        Assert.Throws<InvalidDataException>(() => SvgPathParser.Parse("M0 0 L1 1 L2 2", 2));
    }

    [Fact]
    public void Scanner_LiestZahlenlisten()
    {
        // A second point or a sign ends a number and starts the next: ".5-4" gives 0.5 and -4,
        // "0.5.5" gives 0.5 and 0.5, and "1e" gives 1.
        var scanner = new SvgNumberScanner("1,2.5e1 -3 .5-4 0.5.5 1e".AsSpan());
        var werte = new List<double>();
        while (scanner.TryReadNumber(out double z))
            werte.Add(z);
        Assert.Equal([1, 25, -3, 0.5, -4, 0.5, 0.5, 1], werte);
        // The 'e' without digits stays unread.
        Assert.False(scanner.AtEnd);
        Assert.Equal('e', scanner.PeekNonSeparator());
    }

    [Fact]
    public void Scanner_KeineZahlLaesstPositionStehen()
    {
        var scanner = new SvgNumberScanner(" -.x".AsSpan());
        Assert.False(scanner.TryReadNumber(out _));
        // The leading blank is skipped, but the failed read of "-." leaves the position on the
        // minus sign.
        Assert.Equal(1, scanner.Position);
        bool geworfen = false;
        try { scanner.ReadNumberOrThrow("x"); } catch (InvalidDataException) { geworfen = true; }
        Assert.True(geworfen);
    }
}

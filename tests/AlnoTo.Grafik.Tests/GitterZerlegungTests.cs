/*
 * Checks how GitterZerlegung.Dreiecke splits shading meshes into coloured triangles: free
 * triangles (type 4), lattices (5), Coons patches (6) and tensor patches (7). Zerlege fixes 8-bit
 * coordinates, components and flags, along with the RgbDecode ranges. Farbe turns the decoded
 * components into bytes, so expected vertices can be written with P in byte colours.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Grafik.Tests;

public class GitterZerlegungTests
{
    /// <summary>
    /// Ten entries; the last theory shows that nine yield no triangles.
    /// </summary>
    private static readonly double[] RgbDecode = [0, 255, 0, 255, 0, 1, 0, 1, 0, 1];

    /// <summary>
    /// Math.Round rounds half to even, and the Coons expectations depend on it: 42.5 becomes 42.
    /// </summary>
    private static (byte, byte, byte) Farbe(IReadOnlyList<double> k) =>
        ((byte)Math.Round(k[0] * 255), (byte)Math.Round(k[1] * 255), (byte)Math.Round(k[2] * 255));

    private static List<GitterDreieck> Zerlege(int typ, byte[] daten, int? jeZeile = null) =>
        GitterZerlegung.Dreiecke(typ, 3, 8, 8, 8, RgbDecode, jeZeile, daten, Farbe);

    private static GitterPunkt P(double x, double y, byte r, byte g, byte b) => new(x, y, r, g, b);

    [Fact]
    public void FreieDreiecke_KennungenSetzenFort()
    {
        byte[] daten =
        [
            0, 0, 0, 255, 0, 0,   0, 100, 0, 0, 255, 0,   0, 0, 100, 0, 0, 255,
            1, 100, 100, 255, 255, 255,
            2, 50, 50, 0, 0, 0,
        ];
        var d = Zerlege(4, daten);
        // Each vertex after the first triangle adds one triangle, so five vertices give three.
        Assert.Equal(3, d.Count);
        Assert.Equal(new GitterDreieck(P(0, 0, 255, 0, 0), P(100, 0, 0, 255, 0), P(0, 100, 0, 0, 255)), d[0]);
        // Flag 1 keeps the edge B-C, flag 2 keeps A and the previous C.
        Assert.Equal((P(100, 0, 0, 255, 0), P(0, 100, 0, 0, 255), P(100, 100, 255, 255, 255)), (d[1].A, d[1].B, d[1].C));
        Assert.Equal((P(100, 0, 0, 255, 0), P(100, 100, 255, 255, 255), P(50, 50, 0, 0, 0)), (d[2].A, d[2].B, d[2].C));
    }

    [Fact]
    public void FreieDreiecke_FortsetzungOhneDreieckEndet()
    {
        // A continuation flag with no triangle before it yields nothing.
        Assert.Empty(Zerlege(4, [1, 0, 0, 0, 0, 0, 0, 10, 0, 0, 0, 0, 0, 0, 10, 0, 0, 0]));
        // A cut-off second triangle keeps the first.
        Assert.Single(Zerlege(4, [0, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, 1, 9, 9]));
    }

    [Fact]
    public void Lattenform_ZweiDreieckeJeZelle()
    {
        byte[] daten = [0, 0, 255, 0, 0, 100, 0, 0, 255, 0, 0, 100, 0, 0, 255, 100, 100, 255, 255, 255, 7];
        // Four vertices in two rows of two form one cell, which is split into two triangles.
        var d = Zerlege(5, daten, 2);
        Assert.Equal(2, d.Count);
        Assert.Equal(new GitterDreieck(P(100, 0, 0, 255, 0), P(100, 100, 255, 255, 255), P(0, 100, 0, 0, 255)), d[1]);
    }

    /// <summary>
    /// Builds patch bytes: the flag first, then each point's x and y.
    /// </summary>
    private static byte[] Coons(byte kennung, params (byte X, byte Y)[] punkte)
    {
        var b = new List<byte> { kennung };
        foreach (var p in punkte) { b.Add(p.X); b.Add(p.Y); }
        return [.. b];
    }

    /// <summary>
    /// Twelve boundary points of a 99 by 99 square, going round from (0,0).
    /// </summary>
    private static readonly (byte, byte)[] Rand =
        [(0, 0), (0, 33), (0, 66), (0, 99), (33, 99), (66, 99), (99, 99), (99, 66), (99, 33), (99, 0), (66, 0), (33, 0)];

    [Fact]
    public void Coons_ZerlegtUndTeiltKante()
    {
        // The first patch has flag 0, twelve points and the four corner colours red, green, blue
        // and white. The second has only eight points and two colours, and takes the rest from the
        // first.
        byte[] erstes = [.. Coons(0, Rand), 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255];
        // Flag 2 shares the edge of points 6..9 and colours 2 and 3.
        byte[] zweites = [.. Coons(2, [(132, 66), (132, 33), (165, 99), (198, 99), (198, 66), (198, 33), (198, 0), (165, 0)]), 0, 0, 0, 0, 0, 0];
        var d = Zerlege(6, [.. erstes, .. zweites]);
        // Each patch yields 72 triangles, a 6 by 6 grid with two per cell, so the first step is
        // 99/6 = 16.5.
        Assert.Equal(144, d.Count);
        Assert.Equal(P(0, 0, 255, 0, 0), d[0].A);
        // Colour at u = 1/6 along the v = 0 edge mixes red towards white at point 9.
        Assert.Equal(P(16.5, 0, 255, 42, 42), d[0].B);
        // Along v the corner mixes red towards green: 255 × 5/6 = 212.5 and 255/6 = 42.5, both
        // rounded to even.
        Assert.Equal(P(0, 16.5, 212, 42, 0), d[0].C);
        // Index 72 is the first triangle of the second patch, starting at the shared corner
        // (99,99) with the shared blue.
        Assert.Equal(P(99, 99, 0, 0, 255), d[72].A);
    }

    [Fact]
    public void Tensor_LiestSechzehnPunkte()
    {
        // Four inner points (7,7) are read and skipped; the colours then follow.
        byte[] daten = [.. Coons(0, [.. Rand, (7, 7), (7, 7), (7, 7), (7, 7)]), 255, 0, 0, 255, 0, 0, 255, 0, 0, 255, 0, 0];
        // With every corner red, all 72 triangles are red.
        var d = Zerlege(7, daten);
        Assert.Equal(72, d.Count);
        Assert.All(d, x => Assert.Equal((255, 0, 0), (x.A.R, x.A.G, x.A.B)));
        Assert.Equal(P(99, 99, 255, 0, 0), d[^1].B);
    }

    [Fact]
    public void Verlauf_LiestBitsUeberByteGrenzen()
    {
        // 4-bit flags, coordinates and gray values, decode 0..15 for x/y and 0..1 for gray.
        var v = Verlauf.Gitter(4, Farbraum.Grau, 4, 4, 4, [0, 15, 0, 15, 0, 1], null,
            new byte[] { 0x01, 0x2F, 0x03, 0x4F, 0x05, 0x60 });
        // Gray is the only component and the converter puts it into red, so full gray gives 255
        // and zero gives 0.
        var d = GitterZerlegung.Dreiecke(v, k => ((byte)Math.Round(k[0] * 255), 0, 0));
        Assert.Equal(new GitterDreieck(P(1, 2, 255, 0, 0), P(3, 4, 255, 0, 0), P(5, 6, 0, 0, 0)), Assert.Single(d));
    }

    [Theory]
    [InlineData(3, 8, 8, 10)]
    [InlineData(8, 5, 8, 10)]
    [InlineData(8, 8, 3, 10)]
    [InlineData(8, 8, 8, 9)]
    public void Dreiecke_UnbrauchbareAngabenGebenNichts(int bitsKoordinate, int bitsKomponente, int bitsKennung, int decodeLaenge)
    {
        // The same triangle data is read in each case. 3-bit coordinates or flags, 5-bit
        // components or a nine-entry decode array give an empty list rather than an exception.
        byte[] daten = [0, 0, 0, 255, 0, 0, 0, 100, 0, 0, 255, 0, 0, 0, 100, 0, 0, 255];
        var d = GitterZerlegung.Dreiecke(4, 3, bitsKoordinate, bitsKomponente, bitsKennung,
            RgbDecode[..decodeLaenge], null, daten, Farbe);
        Assert.Empty(d);
    }
}

/*
 * Checks the Verlauf factories for axial (Achse), radial (Kreis) and mesh (Gitter) shadings. It
 * shows how stops are sorted, clamped and padded to span 0 to 1. It covers which inputs throw
 * ArgumentException and how Klemme limits values.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Grafik.Tests;

public class VerlaufTests
{
    /// <summary>
    /// A one-component palette colour space, used to show that palettes are refused.
    /// </summary>
    private sealed record Palette : Farbraum
    {
        public override int Komponenten => 1;
        public override bool IstPalette => true;
    }

    /// <summary>
    /// Two stops at 0 and 1 with n zero components, the smallest valid stop list.
    /// </summary>
    private static ColorStop[] Zwei(int n) => [new(0, new double[n]), new(1, new double[n])];

    [Fact]
    public void Achse_NormalisiertStopps()
    {
        // Stops are sorted by position, and 1.5 is clamped to 1. Component 2 is clamped to 1 and
        // NaN becomes 0. A stop at 0 is added with the colour of the first stop, giving positions
        // 0, 0.2, 0.8, 1.
        var v = Verlauf.Achse(0, 0, 100, 0, Farbraum.Rgb,
            [new(0.8, [0, 0, 1]), new(0.2, [1, 0, 0]), new(1.5, [0, 2, double.NaN])], extendEnd: false);
        Assert.Same(Farbraum.Rgb, v.Farbraum);
        Assert.False(v.ErweiterungEnde);
        Assert.Equal([0, 0.2, 0.8, 1], v.Stopps.Select(s => s.Position));
        Assert.Equal([1, 0, 0], v.Stopps[0].Components);
        Assert.Equal([0, 1, 0], v.Stopps[3].Components);
    }

    [Fact]
    public void NormalisiereStopps_GleicheLageBehaeltReihenfolge()
    {
        // Clamped to 0, both stops share the position and keep their input order: a hard edge.
        var s = Verlauf.NormalisiereStopps(Farbraum.Grau, [new(-0.5, [0.3]), new(0, [0.7])]);
        // A closing stop at 1 repeats the last colour, 0.7.
        Assert.Equal([0.3, 0.7, 0.7], s.Select(x => x.Components[0]));
        Assert.Equal([0, 0, 1], s.Select(x => x.Position));
    }

    [Fact]
    public void Kreis_ErlaubtNullRadius()
    {
        // A zero start radius is accepted, and the two stops stay as given.
        var v = Verlauf.Kreis(5, 5, 0, 5, 5, 40, Farbraum.Cmyk, Zwei(4));
        Assert.Equal((0d, 40d), (v.R0, v.R1));
        Assert.Equal(2, v.Stopps.Count);
    }

    [Theory]
    [InlineData("stopps")]
    [InlineData("komponenten")]
    [InlineData("palette")]
    [InlineData("nan")]
    [InlineData("radius")]
    public void Verlauf_LehntUngueltigesAb(string fall)
    {
        // Each is rejected: a single stop, three components for CMYK, a palette space, a NaN
        // coordinate and a negative radius.
        Assert.Throws<ArgumentException>(() => fall switch
        {
            "stopps" => (object)Verlauf.Achse(0, 0, 1, 1, Farbraum.Rgb, [new(0, [1, 1, 1])]),
            "komponenten" => Verlauf.Achse(0, 0, 1, 1, Farbraum.Cmyk, Zwei(3)),
            "palette" => Verlauf.Achse(0, 0, 1, 1, new Palette(), Zwei(1)),
            "nan" => Verlauf.Achse(0, double.NaN, 1, 1, Farbraum.Grau, Zwei(1)),
            _ => Verlauf.Kreis(0, 0, 1, 0, 0, -1, Farbraum.Grau, Zwei(1)),
        });
    }

    /// <summary>
    /// Non-finite input, positive infinity included, maps to 0 rather than 1.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0)]
    [InlineData(double.PositiveInfinity, 0)]
    [InlineData(1.5, 1)]
    [InlineData(-2, 0)]
    [InlineData(0.25, 0.25)]
    public void Klemme_BegrenztAufNullBisEins(double wert, double erwartet)
    {
        Assert.Equal(erwartet, Verlauf.Klemme(wert));
    }

    [Theory]
    [InlineData(3, 2)]
    [InlineData(8, 2)]
    [InlineData(5, null)]
    [InlineData(5, 1)]
    public void Gitter_PrueftTypUndZeilenlaenge(int typ, int? jeZeile)
    {
        // Mesh types 3 and 8 are refused, as is type 5 with no row length or one vertex per row. A
        // palette space is refused for type 4 as well.
        Assert.Throws<ArgumentException>(() => Verlauf.Gitter(typ, Farbraum.Rgb, 8, 8, 8, [0, 1], jeZeile, Array.Empty<byte>()));
        Assert.Throws<ArgumentException>(() => Verlauf.Gitter(4, new Palette(), 8, 8, 8, [0, 1], null, Array.Empty<byte>()));
    }

    [Fact]
    public void Gitter_KopiertDecode()
    {
        double[] decode = [0, 255, 0, 255, 0, 1];
        // Changing the caller's array afterwards leaves the stored value at 255.
        var v = Verlauf.Gitter(4, Farbraum.Grau, 8, 8, 8, decode, null, new byte[] { 1 });
        decode[1] = 7;
        Assert.Equal(255, v.Decode[1]);
        Assert.Equal(4, v.Typ);
    }
}

/*
 * Checks the colour-difference formulas and the XYZ/Lab and chromatic-adaptation helpers against
 * reference values. Each CIEDE2000 pair is checked in both orders, since that formula must be
 * symmetric, while CIE94 is shown to give a different value when its arguments are swapped.
 */
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Imaging.Farbe.Tests;

public class DeltaETests
{
    // Pairs from the CIEDE2000 test data of Sharma, Wu and Dalal (2005), Table 1.
    [Theory]
    [InlineData(50.0000, 2.6772, -79.7751, 50.0000, 0.0000, -82.7485, 2.0425)]
    [InlineData(50.0000, 0.0000, 0.0000, 50.0000, -1.0000, 2.0000, 2.3669)]
    [InlineData(50.0000, 2.4900, -0.0010, 50.0000, -2.4900, 0.0009, 7.1792)]
    [InlineData(50.0000, 2.4900, -0.0010, 50.0000, -2.4900, 0.0011, 7.2195)]
    [InlineData(50.0000, -0.0010, 2.4900, 50.0000, 0.0011, -2.4900, 4.7461)]
    [InlineData(50.0000, 2.5000, 0.0000, 73.0000, 25.0000, -18.0000, 27.1492)]
    [InlineData(50.0000, 2.5000, 0.0000, 56.0000, -27.0000, -3.0000, 31.9030)]
    [InlineData(22.7233, 20.0904, -46.6940, 23.0331, 14.9730, -42.5619, 2.0373)]
    [InlineData(90.9257, -0.5406, -0.9208, 88.6381, -0.8985, -0.7239, 1.5381)]
    [InlineData(2.0776, 0.0795, -1.1350, 0.9033, -0.0636, -0.5514, 0.9082)]
    public void Ciede2000MatchesSharmaTestData(double l1, double a1, double b1, double l2, double a2, double b2, double expected)
    {
        var first = new IccLab(l1, a1, b1);
        var second = new IccLab(l2, a2, b2);

        Assert.Equal(expected, IccDeltaE.Ciede2000(first, second), 4);
        Assert.Equal(expected, IccDeltaE.Ciede2000(second, first), 4);
    }

    [Fact]
    public void Cie76AndCie94OnASharmaPair()
    {
        var reference = new IccLab(50.0, 2.6772, -79.7751);
        var sample = new IccLab(50.0, 0.0, -82.7485);

        // CIE76 is the plain Euclidean distance: sqrt(0² + 2.6772² + 2.9734²) = sqrt(16.008) ≈
        // 4.0011.
        Assert.Equal(4.0011, IccDeltaE.Cie76(reference, sample), 4);
        // Graphic-arts weights (kL 1, K1 0.045, K2 0.015) taken from the reference chroma only.
        Assert.Equal(1.3950, IccDeltaE.Cie94(reference, sample), 4);
        // Swapping the arguments changes the chroma the weights come from, so the result is 1.3653
        // instead of 1.3950.
        Assert.Equal(1.3653, IccDeltaE.Cie94(sample, reference), 4);
    }

    [Theory]
    [InlineData(0.18, 49.4961)]
    [InlineData(0.005, 4.5165)]
    public void LabLightnessUsesCubeRootAndLinearSegment(double y, double lightness)
    {
        // X and Z are the D50 white scaled by the same factor as Y, so X/Xn = Y/Yn = Z/Zn and a
        // and b come out zero.
        var xyz = new IccXyz(IccColor.D50.X * y, y, IccColor.D50.Z * y);

        var lab = IccColor.XyzToLab(xyz, IccColor.D50);
        // 0.18 lies above the cube-root threshold: 116 * cbrt(0.18) - 16 ≈ 49.496; 0.005 lies
        // below it and takes the linear segment, about 903.3 * 0.005 ≈ 4.5165.
        Assert.Equal(lightness, lab.L, 3);
        Assert.Equal(0.0, lab.A2, 9);
        var back = IccColor.LabToXyz(lab, IccColor.D50);
        // LabToXyz must undo XyzToLab on both segments to nine decimals.
        Assert.Equal(y, back.Y, 9);
    }

    [Fact]
    public void BradfordMapsTheSourceWhiteOntoTheDestinationWhite()
    {
        // Adapting the D65 white itself from D65 to D50 must give D50, within 1e-9 summed over X,
        // Y and Z.
        var adapted = IccColor.Adapt(IccColor.D65, IccColor.D65, IccColor.D50);

        Assert.Equal(IccColor.D50, adapted, (x, y) => Math.Abs(x.X - y.X) + Math.Abs(x.Y - y.Y) + Math.Abs(x.Z - y.Z) < 1e-9);
    }
}

/*
 * Checks BarcodeColor conversions to 8-bit RGB, luminance, alpha clamping and rejection of bad
 * components. Also checks which sources produce a caption and where a linear code's caption is
 * placed.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Barcode.Tests;

public class BarcodeColorAndCaptionTests
{
    [Fact]
    public void Colours_ConvertToRgbAndLuminance()
    {
        // The expected values fit 255 × (1 − C)(1 − K) per channel: red is 255 × 0.5 × 0.5 =
        // 63.75, rounded to 64, and green and blue are 127.5, rounded to 128.
        Assert.Equal((64, 128, 128), ToInts(BarcodeColor.Cmyk(0.5, 0, 0, 0.5).ToRgb()));
        Assert.Equal((51, 51, 51), ToInts(BarcodeColor.Spot(AlnoTo.Grafik.Farbraum.Grau, 0.2, 0.8).ToRgb()));
        // Out-of-range components are clamped: 1.5 gives 255 and −1 gives 0.
        Assert.Equal((255, 0, 0), ToInts(BarcodeColor.Rgb(1.5, -1, 0).ToRgb()));
        Assert.Equal(1.0, BarcodeColor.White.Luminance(), 9);
        Assert.Equal(0.0, BarcodeColor.Black.Luminance(), 9);
    }

    [Theory]
    [InlineData(1.7, 1.0)]
    [InlineData(double.NaN, 1.0)]
    [InlineData(-0.5, 0.0)]
    [InlineData(0.25, 0.25)]
    public void WithAlpha_ClampsAndKeepsTheColour(double alpha, double expected)
    {
        // Alpha is clamped to 0..1 with NaN becoming 1. The RGB components stay exactly as given.
        var colour = BarcodeColor.Rgb(0.2, 0.4, 0.6).WithAlpha(alpha);

        Assert.Equal(expected, colour.Alpha);
        Assert.Equal(new[] { 0.2, 0.4, 0.6 }, colour.Components);
    }

    [Fact]
    public void Colours_RejectNonFiniteComponentsAndEmptyTints()
    {
        Assert.Throws<ArgumentException>(() => BarcodeColor.Gray(double.NaN));
        Assert.Throws<ArgumentException>(() => BarcodeColor.Spot(AlnoTo.Grafik.Farbraum.Grau));
    }

    [Fact]
    public void CreateCaption_LinearSourcesOnly()
    {
        // Code 39 is linear, so its caption keeps the text, sits below and carries per-module
        // segments. The QR source returns null instead.
        var code39 = BarcodeSource.Create(BarcodeSymbology.Code39, "AB12").CreateCaption();

        Assert.NotNull(code39);
        Assert.Equal("AB12", code39.Text);
        Assert.Equal(BarcodeCaptionPlacement.Below, code39.Placement);
        Assert.NotEmpty(code39.Segments!);
        Assert.Null(BarcodeSource.Create(BarcodeSymbology.Qr, "AB12").CreateCaption());
    }

    [Fact]
    public void ForLinear_ExtendedGuardBarsSetTheCaptionInTheGuardBarStrip()
    {
        var ean = BarcodeSource.Create(BarcodeSymbology.Ean13, "400638133393").EncodeLinear()!;

        // EAN-13 has extended guard bars, so its caption goes into the strip between them.
        Assert.Equal(BarcodeCaptionPlacement.InGuardBarStrip, BarcodeCaption.ForLinear(ean).Placement);
    }

    /// <summary>
    /// Widens the bytes so the tuples compare equal to int literals.
    /// </summary>
    private static (int, int, int) ToInts((byte R, byte G, byte B) c) => (c.R, c.G, c.B);
}

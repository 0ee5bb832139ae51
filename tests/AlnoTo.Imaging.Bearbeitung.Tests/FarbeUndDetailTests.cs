/*
 * Checks tone curves, colour tools, sharpening, noise reduction and lens and vignette effects on
 * flat, edged or noisy test images. Each case compares one pixel or a channel mean with the input,
 * so mostly the direction of a change is asserted. Streuung supplies the red-channel variance for
 * the noise case.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>Tone curves and colour, detail and optics.</summary>
public class FarbeUndDetailTests
{
    [Fact]
    public void Gradationskurve_wirkt_nur_auf_den_gewaehlten_Kanal()
    {
        RgbaImage bild = Bilder.Flach(4, 4, 100, 100, 100);
        // The middle point maps 100/255 to 200/255, so the curve sends byte 100 to 200, as Map
        // confirms below.
        ToneCurve kurve = ToneCurve.FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(100 / 255.0, 200 / 255.0), new ToneCurvePoint(1, 1));

        RgbaImage rot = ToneCurve.Apply(bild, kurve, ColorChannel.Red);

        Assert.Equal(200, Bilder.Wert(rot, 1, 1, 0));
        Assert.Equal(100, Bilder.Wert(rot, 1, 1, 1));
        Assert.Equal(100, Bilder.Wert(rot, 1, 1, 2));
        Assert.Equal(200, kurve.Map(100));
    }

    [Fact]
    public void Kurve_mit_einem_Punkt_wird_abgewiesen()
    {
        Assert.ThrowsAny<ArgumentException>(() => ToneCurve.FromPoints(new ToneCurvePoint(0.1, 0.1)));
    }

    [Fact]
    public void Farbmischer_Farbverschiebung_und_Farbkorrektur_aendern_die_Farbe()
    {
        RgbaImage blau = Bilder.Flach(8, 8, 40, 60, 200);

        // An adjustment with -1 as its third component on the blue band pulls the blue channel
        // mean below 200.
        RgbaImage dunkler = ColorMixer.Apply(blau, new ColorMixer().With(ColorBand.Blue, new ColorBandAdjustment(0, 0, -1)));
        Assert.True(Bilder.Mittel(dunkler, 2) < 200);

        RgbaImage grau = Bilder.Flach(8, 8, 128, 128, 128);
        // Hue 0 at full saturation tints neutral grey so that red ends up above blue.
        RgbaImage getoent = new ColorGrade { GlobalHue = 0, GlobalSaturation = 100 }.Apply(grau);
        Assert.True(Bilder.Wert(getoent, 0, 0, 0) > Bilder.Wert(getoent, 0, 0, 2));

        RgbaImage rot = Bilder.Flach(8, 8, 200, 40, 40);
        PointColor punkt = PointColor.Sample(200, 40, 40) with { LuminanceShift = -1 };
        Assert.True(Bilder.Mittel(PointColor.Apply(rot, [punkt]), 0) < 200);
    }

    [Fact]
    public void Schaerfung_hebt_den_Kantenkontrast()
    {
        RgbaImage kante = Bilder.Kante(16, 8, 80, 160);
        // Kante(16, 8) puts the edge between columns 7 and 8, so overshoot pushes column 7 below
        // the dark 80 and column 8 above the bright 160.
        RgbaImage scharf = Sharpening.Apply(kante, 100, 1.0);

        Assert.True(Bilder.Wert(scharf, 7, 4, 0) < 80);
        Assert.True(Bilder.Wert(scharf, 8, 4, 0) > 160);
    }

    [Fact]
    public void Rauschminderung_glaettet_ein_verrauschtes_Bild()
    {
        byte[] pixels = new byte[16 * 16 * 4];
        // Seed 3 makes the noise repeatable; grey values scatter from 88 to 148 around 118.
        var zufall = new Random(3);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte v = (byte)(118 + zufall.Next(-30, 31));
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }
        var bild = new RgbaImage(16, 16, pixels);

        Assert.True(Streuung(NoiseReduction.Luminance(bild, 100)) < Streuung(bild));
    }

    [Fact]
    public void Objektivkorrektur_und_Vignette_hellen_oder_dunkeln_den_Rand()
    {
        RgbaImage grau = Bilder.Flach(32, 32, 128, 128, 128);

        // The default profile returns the input instance itself, while Vignetting 100 brightens
        // the corner.
        Assert.Same(grau, LensCorrection.Apply(grau, new LensProfile()));
        Assert.True(Bilder.Wert(LensCorrection.Vignetting(grau, 100), 0, 0, 0) > 128);
        // Corner pixels have norm 1, so amount 0.5 halves them; the centre keeps its value.
        RgbaImage vignette = PhotoEffects.ApplyVignette(grau, 0.5);
        Assert.Equal(64, Bilder.Wert(vignette, 0, 0, 0));
        // The centre may come out as 127 or 128 through rounding.
        Assert.InRange(Bilder.Wert(vignette, 16, 16, 0), 127, 128);
        Assert.Throws<ArgumentOutOfRangeException>(() => PhotoEffects.ApplyVignette(grau, -0.1));
    }

    /// <summary>
    /// Mean squared deviation of the red channel over all pixels.
    /// </summary>
    private static double Streuung(RgbaImage bild)
    {
        double mittel = Bilder.Mittel(bild, 0);
        double summe = 0;
        for (int i = 0; i < bild.Pixels.Length; i += 4)
        {
            summe += (bild.Pixels[i] - mittel) * (bild.Pixels[i] - mittel);
        }
        return summe / (bild.Width * bild.Height);
    }
}

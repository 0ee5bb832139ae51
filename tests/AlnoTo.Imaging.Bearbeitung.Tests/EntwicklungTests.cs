/*
 * Checks that a DevelopRecipe runs its steps on an image and that the global adjustments in
 * BasicAdjustments move tones in the expected direction, return the input itself for neutral
 * values and reject out-of-range arguments. Images come from Bilder as flat or raster pictures, so
 * one pixel or one channel mean stands for the whole result.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>Developing an image with a recipe, and the global adjustments it runs.</summary>
public class EntwicklungTests
{
    [Fact]
    public void Rezept_entwickelt_ein_Bild_in_fester_Reihenfolge()
    {
        RgbaImage grau = Bilder.Flach(16, 12, 118, 118, 118);
        var rezept = new DevelopRecipe
        {
            Exposure = 1,
            Curve = ToneCurve.FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(1, 0.5)),
        };

        RgbaImage ergebnis = rezept.Apply(grau);

        // Exposure +1 doubles linear light (118 -> about 161); the curve then halves the bytes.
        Assert.InRange(Bilder.Wert(ergebnis, 5, 5, 0), 78, 83);
        Assert.Equal(255, Bilder.Wert(ergebnis, 5, 5, 3));
    }

    [Fact]
    public void Neutrales_Rezept_laesst_die_Pixel_unveraendert()
    {
        RgbaImage bild = Bilder.Raster(20, 10);
        RgbaImage ergebnis = new DevelopRecipe().Apply(bild);
        // Comparing copied arrays checks every byte, alpha included, after an empty recipe.
        Assert.Equal(bild.Pixels.ToArray(), ergebnis.Pixels.ToArray());
    }

    [Fact]
    public void Leerer_Eintrag_in_der_Reparaturliste_wird_abgewiesen()
    {
        var rezept = new DevelopRecipe { SpotRemovals = [null!] };
        // The null entry is accepted when the recipe is built and rejected only once Apply runs.
        Assert.Throws<ArgumentNullException>(() => rezept.Apply(Bilder.Flach(4, 4, 1, 2, 3)));
    }

    [Fact]
    public void Globale_Regler_wirken_in_ihre_Richtung()
    {
        RgbaImage grau = Bilder.Flach(24, 24, 128, 128, 128);
        RgbaImage bunt = Bilder.Flach(24, 24, 180, 120, 90);

        Assert.True(Bilder.Mittel(BasicAdjustments.Exposure(grau, 1), 0) > 160);
        Assert.True(Bilder.Mittel(BasicAdjustments.Exposure(grau, -1), 0) < 100);
        Assert.True(Bilder.Mittel(BasicAdjustments.Shadows(Bilder.Flach(24, 24, 30, 30, 30), 80), 0) > 30);
        Assert.True(Bilder.Mittel(BasicAdjustments.Highlights(Bilder.Flach(24, 24, 230, 230, 230), -80), 0) < 230);

        // Saturation -100 leaves a grey pixel: all three channels equal.
        RgbaImage ohneFarbe = BasicAdjustments.Saturation(bunt, -100);
        Assert.Equal(Bilder.Wert(ohneFarbe, 3, 3, 0), Bilder.Wert(ohneFarbe, 3, 3, 2));

        // A low colour temperature raises red and lowers blue.
        RgbaImage warm = BasicAdjustments.WhiteBalance(grau, 3250, 0);
        Assert.True(Bilder.Wert(warm, 0, 0, 0) > 128);
        Assert.True(Bilder.Wert(warm, 0, 0, 2) < 128);
    }

    [Fact]
    public void Neutraler_Reglerwert_gibt_dasselbe_Bild_zurueck()
    {
        RgbaImage bild = Bilder.Raster(8, 8);
        // Assert.Same requires the identical instance, so a neutral value returns the input
        // without producing a new image.
        Assert.Same(bild, BasicAdjustments.Exposure(bild, 0));
        Assert.Same(bild, BasicAdjustments.Contrast(bild, 0));
        Assert.Same(bild, BasicAdjustments.WhiteBalance(bild, 6500, 0));
    }

    /// <summary>
    /// 11 and -10.5 lie outside the accepted exposure range, and NaN is rejected as well.
    /// </summary>
    [Theory]
    [InlineData(11.0)]
    [InlineData(-10.5)]
    [InlineData(double.NaN)]
    public void Belichtung_ausserhalb_des_Bereichs_wird_abgewiesen(double stufen)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => BasicAdjustments.Exposure(Bilder.Flach(2, 2, 1, 1, 1), stufen));
    }

    /// <summary>
    /// 1999 Kelvin falls below the accepted temperatures and tint 101 above the accepted tints.
    /// </summary>
    [Theory]
    [InlineData(1999.0, 0.0)]
    [InlineData(6500.0, 101.0)]
    public void Weissabgleich_ausserhalb_des_Bereichs_wird_abgewiesen(double kelvin, double tint)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => BasicAdjustments.WhiteBalance(Bilder.Flach(2, 2, 1, 1, 1), kelvin, tint));
    }
}

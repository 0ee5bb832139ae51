/*
 * Checks geometric transforms, rendered masks, local adjustments inside a recipe and spot removal.
 * Raster images hold x in red and y in green, so those two channels show which source pixel landed
 * where. Masks render to one weight per pixel, row by row, and PhotoMasks combines them by each
 * mask's Mode and Active flag.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>Geometry, local masks and spot removal.</summary>
public class GeometrieUndMaskenTests
{
    [Fact]
    public void Drehung_Spiegelung_und_Ausschnitt_setzen_die_Pixel_um()
    {
        RgbaImage bild = Bilder.Raster(6, 4);

        RgbaImage gedreht = GeometryTransform.Rotate90(bild, 1);
        Assert.Equal((4, 6), (gedreht.Width, gedreht.Height));
        // Clockwise: the top-left source pixel goes to the top-right corner.
        Assert.Equal(0, Bilder.Wert(gedreht, 3, 0, 0));
        Assert.Equal(0, Bilder.Wert(gedreht, 3, 0, 1));
        // -4 quarter turns make a full turn, so the pixels come back unchanged.
        Assert.Equal(bild.Pixels.ToArray(), GeometryTransform.Rotate90(bild, -4).Pixels.ToArray());

        // Mirroring the 6 by 4 raster moves column 5 to the left edge and row 3 to the top.
        Assert.Equal(5, Bilder.Wert(GeometryTransform.FlipHorizontal(bild), 0, 0, 0));
        Assert.Equal(3, Bilder.Wert(GeometryTransform.FlipVertical(bild), 0, 0, 1));

        // The arguments give x 2, y 1, width 3 and height 2, so the new origin holds the pixel
        // with red 2 and green 1.
        RgbaImage ausschnitt = GeometryTransform.Crop(bild, 2, 1, 3, 2);
        Assert.Equal((3, 2), (ausschnitt.Width, ausschnitt.Height));
        Assert.Equal((2, 1), (Bilder.Wert(ausschnitt, 0, 0, 0), Bilder.Wert(ausschnitt, 0, 0, 1)));
    }

    [Fact]
    public void Ausschnitt_ueber_den_Rand_wird_abgewiesen()
    {
        // Starting at x 4, width 3 would reach column 6, past the last column 5.
        Assert.Throws<ArgumentOutOfRangeException>(() => GeometryTransform.Crop(Bilder.Raster(6, 4), 4, 0, 3, 2));
    }

    [Fact]
    public void Geraderichten_und_Perspektive_behalten_das_Format()
    {
        RgbaImage bild = Bilder.Raster(20, 10);
        RgbaImage gerade = GeometryTransform.Straighten(bild, 5);
        Assert.Equal((20, 10), (gerade.Width, gerade.Height));

        // The identity quadrilateral maps the picture onto itself.
        RgbaImage perspektive = GeometryTransform.CorrectPerspective(bild, new PhotoPoint(0, 0), new PhotoPoint(19, 0),
            new PhotoPoint(19, 9), new PhotoPoint(0, 9), 20, 10);
        Assert.Equal(Bilder.Wert(bild, 7, 4, 0), Bilder.Wert(perspektive, 7, 4, 0));
    }

    [Fact]
    public void Masken_verknuepfen_sich_nach_ihrem_Modus()
    {
        var verlauf = new LinearGradientMask(0, 0, 1, 0);
        // A 10 by 1 render returns ten weights; the gradient from x 0 to 1 runs from nearly full
        // at the left to nearly none at the right.
        double[] allein = PhotoMasks.Render([verlauf], 10, 1);
        Assert.True(allein[0] > 0.9);
        Assert.True(allein[9] < 0.1);

        // A subtracted full-cover mask removes everything; an intersected one keeps it.
        var voll = new RadialGradientMask(0.5, 0.5, 5, 5, feather: 0);
        // Radii of 5 with no feather make the radial mask cover the whole picture.
        Assert.All(PhotoMasks.Render([verlauf, voll with { Mode = MaskMode.Subtract }], 10, 1), w => Assert.Equal(0, w, 6));
        Assert.Equal(allein, PhotoMasks.Render([verlauf, voll with { Mode = MaskMode.Intersect }], 10, 1));
        // An inactive mask contributes nothing, leaving zero weight everywhere.
        Assert.All(PhotoMasks.Render([verlauf with { Active = false }], 10, 1), w => Assert.Equal(0, w));
    }

    [Fact]
    public void Lokale_Korrektur_wirkt_nur_unter_ihrer_Maske()
    {
        RgbaImage grau = Bilder.Flach(20, 4, 100, 100, 100);
        // The gradient ends halfway across, so column 19 stays at exactly 100 while the left edge
        // brightens.
        var lokal = new LocalAdjustment { Masks = [new LinearGradientMask(0, 0, 0.5, 0)], Exposure = 1 };

        RgbaImage ergebnis = new DevelopRecipe { LocalAdjustments = [lokal] }.Apply(grau);

        Assert.True(Bilder.Wert(ergebnis, 0, 2, 0) > 120);
        Assert.Equal(100, Bilder.Wert(ergebnis, 19, 2, 0));
    }

    [Fact]
    public void Pinselmaske_deckt_den_gemalten_Strich()
    {
        var pinsel = new BrushMask([new BrushStroke([new BrushPoint(0.1, 0.5), new BrushPoint(0.9, 0.5)], 0.1, feather: 0)]);
        // The stroke runs along the middle row; index 10 * 20 + 10 is pixel (10, 10) on it, index
        // 0 the corner far outside radius 0.1.
        double[] deckung = PhotoMasks.Render([pinsel], 20, 20);
        Assert.Equal(1, deckung[10 * 20 + 10], 6);
        Assert.Equal(0, deckung[0], 6);
    }

    [Fact]
    public void Pinselstrich_ohne_Punkte_wird_abgewiesen()
    {
        Assert.Throws<ArgumentException>(() => new BrushStroke([], 0.1));
    }

    [Theory]
    [InlineData(SpotMode.Heal)]
    [InlineData(SpotMode.Clone)]
    public void Reparatur_entfernt_einen_dunklen_Fleck(SpotMode modus)
    {
        // A 4 by 4 patch of value 10 at columns and rows 18 to 21 lies around relative position
        // 0.5, pixel 20 of 40.
        byte[] pixels = Bilder.Flach(40, 40, 180, 180, 180).Pixels.ToArray();
        for (int y = 18; y <= 21; y++)
        for (int x = 18; x <= 21; x++)
        {
            int i = (y * 40 + x) * 4;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = 10;
        }
        var bild = new RgbaImage(40, 40, pixels);
        var fleck = new SpotRemoval(0.5, 0.5, 0.1, 0.2, 0.2) { Mode = modus };

        RgbaImage ergebnis = fleck.Apply(bild);

        Assert.InRange(Bilder.Wert(ergebnis, 19, 19, 0), 160, 200);
        // Pixel (2, 38) lies far from the patch and keeps its original 180.
        Assert.Equal(180, Bilder.Wert(ergebnis, 2, 38, 0));
    }

    [Fact]
    public void Reparatur_mit_ungueltigem_Radius_wird_abgewiesen()
    {
        // A third argument of 0 is rejected at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SpotRemoval(0.5, 0.5, 0, 0.2, 0.2));
    }
}

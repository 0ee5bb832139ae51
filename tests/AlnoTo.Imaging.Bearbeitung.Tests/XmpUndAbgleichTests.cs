/*
 * Checks that a develop recipe survives being written to an XMP sidecar string and read back, that
 * a preset adds a name and group around a recipe, and that the sync functions copy only some
 * settings from one recipe onto another. Most tests start from the shared Beispiel recipe and
 * check single fields of the result, so a field the writer or reader drops shows up as a wrong or
 * default value.
 */
namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>The Lightroom XMP round trip, presets and sync.</summary>
public class XmpUndAbgleichTests
{
    /// <summary>
    /// Sets a field in each area the tests check: white balance, tone, curve, colour mixer, one
    /// local adjustment and one spot removal, so the round trip and the sync filters each have
    /// something to keep or drop.
    /// </summary>
    private static DevelopRecipe Beispiel() => new()
    {
        TemperatureKelvin = 5200,
        Tint = 7,
        Exposure = 0.75,
        Contrast = -12,
        Shadows = 33,
        Dehaze = 10,
        Curve = ToneCurve.FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(128 / 255.0, 150 / 255.0), new ToneCurvePoint(1, 1)),
        Mixer = new ColorMixer().With(ColorBand.Orange, new ColorBandAdjustment(0.1, -0.2, 0.3)),
        LocalAdjustments =
        [
            new LocalAdjustment { Masks = [new RadialGradientMask(0.4, 0.6, 0.2, 0.1)], Exposure = 0.5 },
        ],
        SpotRemovals = [new SpotRemoval(0.3, 0.3, 0.02, 0.5, 0.5) { Mode = SpotMode.Heal }],
    };

    [Fact]
    public void Rezept_uebersteht_den_Weg_durch_das_Sidecar()
    {
        DevelopRecipe rezept = Beispiel();
        string xmp = DevelopRecipeXmp.Build(rezept);

        Assert.Contains("crs:Exposure2012", xmp);
        DevelopRecipe zurueck = DevelopRecipeXmp.Parse(xmp);

        Assert.Equal(5200, zurueck.TemperatureKelvin);
        Assert.Equal(0.75, zurueck.Exposure);
        Assert.Equal(-12, zurueck.Contrast);
        // The curve point (128/255, 150/255) set in Beispiel must still map input 128 to output
        // 150 after parsing.
        Assert.Equal(150, zurueck.Curve!.Map(128));
        Assert.Equal(-0.2, zurueck.Mixer![ColorBand.Orange].Saturation, 6);
        Assert.Single(zurueck.LocalAdjustments!);
        Assert.Equal(SpotMode.Heal, Assert.Single(zurueck.SpotRemovals!).Mode);
        // Writing the parsed recipe again must give the identical string, so a second trip loses
        // and reorders nothing.
        Assert.Equal(xmp, DevelopRecipeXmp.Build(zurueck));
    }

    [Fact]
    public void Tiefenbereich_behaelt_seinen_SampleType()
    {
        // Extra Lightroom fields on a mask must reach the written XMP as their own crs element.
        var maske = new DepthRangeMask(0.1, 0.2, 0.6, 0.7) { LightroomFields = new Dictionary<string, string> { ["SampleType"] = "4" } };

        string xmp = DevelopRecipeXmp.Build(new DevelopRecipe { LocalAdjustments = [new LocalAdjustment { Masks = [maske], Exposure = 0.5 }] });

        Assert.Contains("<crs:SampleType>4</crs:SampleType>", xmp);
    }

    [Fact]
    public void Sidecar_mit_Werten_als_Attributen_wird_gelesen()
    {
        const string xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
            + "<rdf:Description rdf:about=\"\" xmlns:crs=\"http://ns.adobe.com/camera-raw-settings/1.0/\" crs:Exposure2012=\"-0.7\" crs:Temperature=\"4800\"/>"
            + "</rdf:RDF></x:xmpmeta>";
        DevelopRecipe rezept = DevelopRecipeXmp.Parse(xmp);
        // Values stored as attributes of rdf:Description are read like elements, and Contrast,
        // absent from the sidecar, stays 0.
        Assert.Equal((-0.7, 4800.0, 0.0), (rezept.Exposure, rezept.TemperatureKelvin, rezept.Contrast));
    }

    [Fact]
    public void Kein_XML_wird_als_ungueltige_Daten_gemeldet()
    {
        // An unfinished document is reported as InvalidDataException, not as an XML parser
        // exception.
        Assert.Throws<InvalidDataException>(() => DevelopRecipeXmp.Parse("<x:xmpmeta"));
    }

    [Fact]
    public void Vorgabe_traegt_Name_und_Gruppe()
    {
        string xmp = DevelopPreset.Build(new DevelopPreset("Warm", Beispiel(), "Eigene"));
        DevelopPreset zurueck = DevelopPreset.Parse(xmp);
        Assert.Equal(("Warm", "Eigene"), (zurueck.Name, zurueck.Group));
        Assert.Equal(0.75, zurueck.Recipe.Exposure);
    }

    [Fact]
    public void Abgleich_uebernimmt_nur_die_gewaehlten_Gruppen()
    {
        DevelopRecipe ziel = new() { Exposure = -1, Contrast = 40, Tint = -3 };
        DevelopRecipe quelle = Beispiel();

        // Only the Exposure and WhiteBalance flags are set, so Contrast keeps the target's 40 and
        // Curve stays null although Beispiel has one.
        DevelopRecipe ergebnis = DevelopSync.Apply(ziel, quelle, DevelopSettings.Exposure | DevelopSettings.WhiteBalance);

        Assert.Equal(0.75, ergebnis.Exposure);
        Assert.Equal((5200.0, 7.0), (ergebnis.TemperatureKelvin, ergebnis.Tint));
        Assert.Equal(40, ergebnis.Contrast);
        Assert.Null(ergebnis.Curve);
    }

    [Fact]
    public void Vorgabe_uebernimmt_global_ohne_ortsgebundene_Korrekturen()
    {
        // Global settings of the preset's recipe reach the blank target, while the position-bound
        // local adjustments and spot removals stay null.
        DevelopRecipe ergebnis = DevelopSync.ApplyPreset(new DevelopRecipe(), new DevelopPreset("Alles", Beispiel()));

        Assert.Equal(0.75, ergebnis.Exposure);
        Assert.NotNull(ergebnis.Curve);
        Assert.NotNull(ergebnis.Mixer);
        Assert.Null(ergebnis.LocalAdjustments);
        Assert.Null(ergebnis.SpotRemovals);
    }
}

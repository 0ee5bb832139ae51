/*
 * Covers photo export and the catalogue built on embedded metadata. Export scales, sharpens and
 * watermarks an image and filters its metadata by purpose. The catalogue cases write ratings,
 * labels and keywords into PNG or JPEG bytes or into a sidecar string, read them back through
 * PhotoCatalogEntry.Read, and then query, group and store entries with PhotoQuery,
 * PhotoKeywordTree and PhotoCollection. Container detection decides which byte formats can take
 * metadata at all.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>Export and the photo catalogue.</summary>
public class ExportUndKatalogTests
{
    [Fact]
    public void Export_verkleinert_schaerft_und_setzt_das_Wasserzeichen()
    {
        RgbaImage bild = Bilder.Kante(96, 64, 60, 200);
        var optionen = new PhotoExportOptions
        {
            LongEdge = 48,
            Sharpening = OutputSharpening.High,
            Medium = OutputMedium.GlossyPaper,
            Watermark = Bilder.Flach(4, 4, 255, 0, 0),
            WatermarkCorner = WatermarkCorner.TopLeft,
            WatermarkMargin = 0,
            WatermarkOpacity = 1,
        };

        // The 96 by 64 source with long edge 48 is scaled by one half to 48 by 32; the 4 by 4 red
        // watermark in the top-left corner, with no margin and full opacity, covers pixel (1, 1)
        // with pure opaque red.
        RgbaImage ergebnis = PhotoExport.Apply(bild, optionen);

        Assert.Equal((48, 32), (ergebnis.Width, ergebnis.Height));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, ergebnis.GetPixel(1, 1).ToArray());
        // Output sharpening widens the step across the edge compared with an unsharpened export.
        RgbaImage ungeschaerft = PhotoExport.Apply(bild, optionen with { Sharpening = OutputSharpening.Off });
        // The with expression copies the options and changes only Sharpening, so the two exports
        // differ in that one setting.
        Assert.True(Spanne(ergebnis, 20) > Spanne(ungeschaerft, 20));
    }

    /// <summary>
    /// Returns the spread between the lowest and highest red value in one row, from column 8 to the
    /// right edge.
    /// </summary>
    private static int Spanne(RgbaImage bild, int zeile)
    {
        int min = 255, max = 0;
        for (int x = 8; x < bild.Width; x++)
        {
            min = Math.Min(min, Bilder.Wert(bild, x, zeile, 0));
            max = Math.Max(max, Bilder.Wert(bild, x, zeile, 0));
        }
        return max - min;
    }

    [Theory]
    [InlineData(0, 0.5)]
    [InlineData(100, 1.5)]
    [InlineData(100, double.NaN)]
    public void Export_mit_ungueltigen_Optionen_wird_abgewiesen(int langeKante, double deckkraft)
    {
        // A long edge of 0, an opacity above 1 or a NaN opacity each throw.
        var optionen = new PhotoExportOptions { LongEdge = langeKante, WatermarkOpacity = deckkraft };
        Assert.Throws<ArgumentOutOfRangeException>(() => PhotoExport.Apply(Bilder.Flach(4, 4, 1, 1, 1), optionen));
    }

    [Fact]
    public void Export_filtert_die_Metadaten_nach_dem_Zweck()
    {
        var gps = new ExifGpsCoordinate("N", 52, 30, 0);
        var metadaten = new ImageMetadata(new ExifData("Kamerawerk", "K1", Orientation: 6, GpsLatitude: gps), null,
            XmpImagePacket.Build(new XmpFields(Title: "Titel", Rights: "(c) Beispiel")));

        // The Camera filter keeps the make but drops the GPS position and the whole XMP packet.
        ImageMetadata nurKamera = PhotoExport.FilterMetadata(metadaten, ExportMetadata.Camera);
        Assert.Equal("Kamerawerk", nurKamera.Exif!.Make);
        Assert.Null(nurKamera.Exif.GpsLatitude);
        Assert.Null(nurKamera.XmpPacket);

        ImageMetadata nurRechte = PhotoExport.FilterMetadata(metadaten, ExportMetadata.Copyright);
        Assert.Null(nurRechte.Exif!.Make);
        Assert.Equal(6, nurRechte.Exif.Orientation);
        Assert.Equal("(c) Beispiel", nurRechte.Xmp!.Rights);
        Assert.Null(nurRechte.Xmp.Title);
    }

    [Fact]
    public void Katalog_liest_geschriebene_Bewertung_und_Schlagworte()
    {
        byte[] png = Bilder.Png(Bilder.Flach(8, 8, 50, 100, 150));
        var aenderung = new PhotoCatalogChange(Rating: 4, Keywords: ["Sommer", "Meer"],
            HierarchicalKeywords: ["Orte|Ostsee"], Title: "Strand");

        byte[] markiert = PhotoCatalogWriter.Write(png, aenderung);
        // The path passed to Read supplies the file name, the bytes supply the metadata.
        PhotoCatalogEntry eintrag = PhotoCatalogEntry.Read("/bilder/strand.png", markiert, sizeBytes: markiert.Length);

        Assert.Null(eintrag.Problem);
        Assert.Equal("strand.png", eintrag.FileName);
        Assert.Equal(4, eintrag.Rating);
        Assert.Equal(["Sommer", "Meer"], eintrag.Keywords);
        Assert.Equal("Strand", eintrag.Title);
        // The picture itself is still readable.
        Assert.Equal(8, PngDecoder.Decode(markiert).Width);
    }

    [Fact]
    public void Neues_Schlagwort_behaelt_die_IPTC_Schlagworte()
    {
        byte[] jpeg = PhotoMetadataContainer.Write(Bilder.Jpeg(Bilder.Flach(8, 8, 50, 100, 150)),
            new ImageMetadata(Iptc: new IptcData(Keywords: ["Berlin", "Sommer"])), out _);

        // Adding a keyword to a JPEG whose keywords exist only in IPTC keeps them and appends the
        // new one after them.
        byte[] markiert = PhotoCatalogWriter.Write(jpeg, new PhotoCatalogChange(AddKeywords: ["Meer"]));

        Assert.Equal(["Berlin", "Sommer", "Meer"], PhotoCatalogEntry.Read("a.jpg", markiert).Keywords);
    }

    [Fact]
    public void Sidecar_ueberlagert_die_Werte_im_Bild()
    {
        byte[] jpeg = PhotoCatalogWriter.Write(Bilder.Jpeg(Bilder.Flach(8, 8, 50, 100, 150)), new PhotoCatalogChange(Rating: 2));
        string sidecar = PhotoCatalogWriter.WriteSidecar(null, new PhotoCatalogChange(Rating: 5, Label: "Rot"));

        // Rating 2 is embedded in the JPEG and rating 5 in the sidecar; the sidecar value wins,
        // and the label comes only from the sidecar.
        PhotoCatalogEntry eintrag = PhotoCatalogEntry.Read("a.jpg", jpeg, sidecar);

        Assert.Equal(5, eintrag.Rating);
        Assert.Equal("Rot", eintrag.Label);
    }

    [Fact]
    public void Unlesbare_Datei_bleibt_mit_ihrem_Fehler_im_Katalog()
    {
        // Unrecognised bytes produce an entry carrying the error in Problem and no rating, instead
        // of an exception.
        PhotoCatalogEntry eintrag = PhotoCatalogEntry.Read("kaputt.bin", new byte[] { 1, 2, 3, 4 });
        Assert.NotNull(eintrag.Problem);
        Assert.Null(eintrag.Rating);
    }

    [Fact]
    public void Schlagwortaenderung_entfernt_und_haengt_ohne_Schreibweise_an()
    {
        var bestand = new XmpFields(Keywords: ["Berlin", "Sommer"]);
        // Removal runs before addition and both ignore case: "sommer" removes "Sommer", "SOMMER"
        // is then added in its own spelling, "berlin" is skipped because "Berlin" remains, and
        // "Meer" is appended.
        XmpFields neu = PhotoCatalogWriter.Apply(bestand, new PhotoCatalogChange(RemoveKeywords: ["sommer"], AddKeywords: ["SOMMER", "berlin", "Meer"]));
        Assert.Equal(["Berlin", "SOMMER", "Meer"], neu.Keywords);
    }

    [Fact]
    public void Tiff_und_Bmp_lassen_sich_nicht_beschriften()
    {
        byte[] tiff = [0x49, 0x49, 0x2A, 0x00, 8, 0, 0, 0];
        byte[] bmp = [0x42, 0x4D, 0, 0, 0, 0];
        // Both byte arrays are rejected with NotSupportedException rather than returned unchanged.
        Assert.Throws<NotSupportedException>(() => PhotoCatalogWriter.Write(tiff, new PhotoCatalogChange(Rating: 1)));
        Assert.Throws<NotSupportedException>(() => PhotoCatalogWriter.Write(bmp, new PhotoCatalogChange(Rating: 1)));
    }

    [Fact]
    public void Behaelter_werden_an_ihrer_Signatur_erkannt()
    {
        byte[] png = Bilder.Png(Bilder.Flach(2, 2, 0, 0, 0));
        // For a PNG, Kind and Beschreibe return equal values.
        Assert.Equal(PhotoMetadataContainer.Kind(png), PhotoMetadataContainer.Beschreibe(png));
        Assert.Null(PhotoMetadataContainer.Kind([0x42, 0x4D, 0, 0]));
        // Kind has no value for the first array, yet Beschreibe still tells it apart from bytes it
        // does not recognise at all.
        Assert.NotEqual(PhotoMetadataContainer.Beschreibe([0x42, 0x4D, 0, 0]), PhotoMetadataContainer.Beschreibe([9, 9, 9, 9]));

        // A known container without a parser gives empty metadata, an unknown one fails.
        Assert.Null(PhotoMetadataContainer.Read(new byte[] { 0x47, 0x49, 0x46, 0x38 }).Exif);
        Assert.Throws<InvalidDataException>(() => PhotoMetadataContainer.Read(new byte[] { 9, 9, 9, 9 }));

        // Unlike PhotoCatalogWriter.Write, this Write returns bytes it cannot annotate unchanged
        // and reports that through the out note.
        byte[] gleich = PhotoMetadataContainer.Write(new byte[] { 0x42, 0x4D, 1, 2 }, new ImageMetadata(), out string? hinweis);
        Assert.Equal(new byte[] { 0x42, 0x4D, 1, 2 }, gleich);
        Assert.NotNull(hinweis);
    }

    [Fact]
    public void Abfrage_Schlagwortbaum_und_Sammlung()
    {
        PhotoCatalogEntry[] eintraege =
        [
            new("/a.jpg", "a.jpg", 1, DateTime.UnixEpoch, Rating: 5, HierarchicalKeywords: ["Orte|Berlin", "Orte|Berlin|Mitte"]),
            new("/b.jpg", "b.jpg", 1, DateTime.UnixEpoch, Rating: 2, HierarchicalKeywords: ["Orte|Paris"]),
            new("/c.jpg", "c.jpg", 1, DateTime.UnixEpoch, Rating: -1),
        ];

        // Only a.jpg reaches rating 3, and c.jpg with rating -1 is the only entry matched by
        // Rejected.
        Assert.Equal(["a.jpg"], PhotoQuery.Apply(eintraege, new PhotoQuery(MinRating: 3)).Select(e => e.FileName));
        Assert.Equal(["c.jpg"], PhotoQuery.Apply(eintraege, new PhotoQuery(Rejected: true)).Select(e => e.FileName));

        // Every path starts with "Orte", which counts two entries although a.jpg lists two paths
        // under it; "Mitte" sits below "Berlin", so Orte has two children, sorted before
        // comparing.
        PhotoKeywordNode orte = Assert.Single(PhotoKeywordTree.Build(eintraege));
        Assert.Equal(("Orte", 2), (orte.Name, orte.Count));
        Assert.Equal(["Berlin", "Paris"], orte.Children.Select(k => k.Name).Order());

        // Add and Remove compare paths without regard to case: adding "/A.JPG" returns the same
        // instance, and removing "/B.jpg" drops "/b.jpg".
        var sammlung = new PhotoCollection("Auswahl", []).Add("/a.jpg").Add("/b.jpg");
        Assert.Same(sammlung, sammlung.Add("/A.JPG"));
        string json = PhotoCollection.Serialize([sammlung.Remove("/B.jpg")]);
        PhotoCollection zurueck = Assert.Single(PhotoCollection.Parse(json));
        Assert.Equal("Auswahl", zurueck.Name);
        Assert.Equal(["/a.jpg"], zurueck.Paths);
        // Malformed JSON surfaces as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PhotoCollection.Parse("[{"));
    }
}

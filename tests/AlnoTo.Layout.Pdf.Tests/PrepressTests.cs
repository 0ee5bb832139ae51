/*
 * Tests the prepress helpers: greyscale image filtering, signature imposition, creep, spine and
 * web-press arithmetic, and CGATS measurement files compared by Delta E 2000. It also covers the
 * embedded characterization sets and the licence acknowledgement needed before a licence-bound
 * control strip is drawn. Reference is a two-patch CGATS.17 text whose CMYK percentages become
 * fractions, so 100 reads as 1.0.
 */
using AlnoTo.Layout.Pdf.Prepress;

namespace AlnoTo.Layout.Pdf.Tests;

public class PrepressTests
{
    private const string Reference = """
        CGATS.17
        BEGIN_DATA_FORMAT
        SAMPLE_ID CMYK_C CMYK_M CMYK_Y CMYK_K LAB_L LAB_A LAB_B
        END_DATA_FORMAT
        BEGIN_DATA
        A1 100 0 0 0 55 -37 -50
        A2 0 100 0 0 48 74 -3
        END_DATA
        """;

    [Fact]
    public void ImageColorFilter_turns_pixels_grey_by_luminance()
    {
        byte[] png = TestImages.Png2x1((255, 0, 0), (0, 0, 255));

        byte[] grey = ImageColorFilter.Apply(png, [new ImageFilterOp(ImageFilterKind.Grayscale, 1)]);
        // Two pixels decode back to six RGB bytes, and equal channels within a pixel mean grey.
        byte[] rgb = TestImages.Rgb(grey);

        Assert.Equal(6, rgb.Length);
        Assert.Equal(rgb[0], rgb[1]);
        Assert.Equal(rgb[1], rgb[2]);
        Assert.True(rgb[0] > rgb[3]); // red is lighter than blue
    }

    [Fact]
    public void Imposition_folds_a_signature_and_refuses_other_page_counts()
    {
        // Eight pages fill a 2 × 2 grid on each side of the sheet, each page once and four per
        // side.
        var sheet = ImpositionSheet.ForSignature(8);

        Assert.Equal((2, 2), (sheet.Columns, sheet.Rows));
        Assert.Equal(8, sheet.Slots.Select(s => s.SourcePage).Distinct().Count());
        Assert.Equal(4, sheet.SlotsOn(SheetSide.Front).Count);
        // Pages 1 and 8 share the outer side of the sheet.
        Assert.Equal(sheet.SlotFor(1).Side, sheet.SlotFor(8).Side);
        // A count of 6 must be refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => ImpositionSheet.ForSignature(6));
    }

    [Fact]
    public void Creep_spine_and_web_press_follow_paper_and_press()
    {
        PaperStock paper = PaperStock.Create(100);

        var creep = SaddleStitchCreep.Compute(4, paper);
        Assert.Equal(0, creep[0].ShiftTowardSpineMm, 6);
        Assert.Equal(6 * paper.ThicknessMillimeters, creep[3].ShiftTowardSpineMm, 6); // two leaves per sheet nested inside
        // Perfect binding 200 pages makes 100 leaves, so the spine is 100 paper thicknesses.
        Assert.Equal(100 * paper.ThicknessMillimeters, SpineWidth.ForPerfectBinding(200, paper), 6);

        WebPressResult web = WebPressLayout.Compute(630, 1000, 210, 297);
        // floor(630 / 297) = 2 pages around and floor(1000 / 210) = 4 across, giving 8 pages per
        // revolution.
        Assert.Equal((2, 4, 8), (web.AroundCylinder, web.AcrossWeb, web.PagesPerRevolution));
        Assert.Throws<ArgumentOutOfRangeException>(() => PaperStock.Create(0));
    }

    [Fact]
    public void Cgats_measurements_compare_by_label_with_delta_e_2000()
    {
        var reference = CgatsReader.Read(Reference);
        // Only A1's Lab values change, each by one unit. A2 stays identical, so its Delta E is 0,
        // while A1's lands near 1.
        var measured = CgatsReader.Read(Reference.Replace("55 -37 -50", "56 -36 -49"));

        // Fields are paired by label, not by position.
        MeasurementComparisonResult result = MeasurementComparison.Compare(reference, measured);

        Assert.Equal(2, reference.Count);
        Assert.Equal(1.0, reference[0].Cyan, 6);
        Assert.Equal(0, result.Fields.Single(f => f.Label == "A2").DeltaE2000, 6);
        Assert.InRange(result.Fields.Single(f => f.Label == "A1").DeltaE2000, 0.9, 1.1);
    }

    [Fact]
    public void Cgats_reads_a_format_over_two_lines_and_quoted_names()
    {
        // The field list wraps onto a second line, and SAMPLE_NAME holds a quoted value containing
        // a space. The label must come from that name, and 20 must read as 0.2 black.
        var patches = CgatsReader.Read("""
            BEGIN_DATA_FORMAT
            SAMPLE_ID SAMPLE_NAME CMYK_C CMYK_M
            CMYK_Y CMYK_K
            END_DATA_FORMAT
            BEGIN_DATA
            A1 "Cyan voll" 100 0 0 20
            END_DATA
            """);

        Assert.Equal("Cyan voll", patches[0].Label);
        Assert.Equal((1.0, 0.2), (patches[0].Cyan, patches[0].Black));
    }

    [Fact]
    public void Characterization_data_loads_the_embedded_set_and_names_a_missing_one()
    {
        // Loads a data set shipped with the library by name; an unknown name raises
        // ArgumentException.
        var patches = CharacterizationDataLibrary.Load("isocoated_v2_eci");

        Assert.Equal(1617, patches.Count);
        Assert.Equal(95, patches[0].ReferenceLab!.Value.L, 6);
        Assert.Throws<ArgumentException>(() => CharacterizationDataLibrary.Load("PSO_Coated_v3"));
    }

    [Fact]
    public void Licence_bound_strip_is_refused_until_acknowledged()
    {
        // A unique temporary folder keeps acknowledgements from other runs out, and the finally
        // block deletes it again.
        string root = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
        var store = new FileLicenseAcknowledgmentStore(root);
        var strip = StandardControlStrip.MediaWedgeCmyk(requiresLicense: true, licenseId: "wedge");
        try
        {
            var page = new PdfDocumentBuilder().AddPage(PageSize.A4);
            // Drawing is refused while the strip's licence is unacknowledged, and the exception
            // names that licence.
            var refused = Assert.Throws<LicenseAcknowledgmentRequiredException>(() => page.DrawMeasurementStrip(strip, 10, 10, store));
            Assert.Equal("wedge", refused.LicenseId);

            store.Acknowledge("wedge");
            page.DrawMeasurementStrip(strip, 10, 10, store);
            // A new store on the same folder sees the acknowledgement, so it is persisted in
            // files, not only held in memory.
            Assert.True(new FileLicenseAcknowledgmentStore(root).IsAcknowledged("wedge"));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}

/*
 * Checks the appearance stream of a text field, the separation built for a spot colour, PDF date
 * and text-string encoding, and the XMP packet with PDF/A identification. Each test parses or
 * decodes the produced output again and asserts on its content.
 */
using System.Text;
using AlnoTo.Grafik;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Pdf.Tests;

public class AppearanceAndColorTests
{
    [Fact]
    public void Text_field_appearance_shows_the_value_in_helvetica_inside_tx_marks()
    {
        var request = new TextAppearanceRequest("Wert (1)", 100, 20, 10, AppearanceColor.Device(0), 0, false, false, null,
            AppearanceColor.None, AppearanceColor.None, 0);

        // Parsing the rendered stream back into operators lets the test inspect operands instead
        // of comparing text.
        var ops = ContentStreamParser.Parse(TextAppearanceRenderer.Render(request));

        Assert.Equal("BMC", ops[0].Operator);
        Assert.Equal("Tx", ((PdfName)ops[0].Operands[0]).Value);
        var font = Assert.Single(ops, o => o.Operator == "Tf");
        Assert.Equal("Helv", ((PdfName)font.Operands[0]).Value);
        // The glyph extent of Helvetica (top and bottom below the baseline) must sit inside the
        // 1-point inset of the 20-point field.
        var baseline = ops.Single(o => o.Operator == "Td").Operands[1] is PdfReal r ? r.Value : ((PdfInteger)ops.Single(o => o.Operator == "Td").Operands[1]).Value;
        Assert.InRange(baseline, 1 + 10 * AlnoTo.Fonts.Standard14Fonts.ExtentBottom(AlnoTo.Fonts.StandardFont.Helvetica),
            19 - 10 * AlnoTo.Fonts.Standard14Fonts.ExtentTop(AlnoTo.Fonts.StandardFont.Helvetica));
        var shown = Assert.Single(ops, o => o.Operator == "Tj");
        // Latin-1 gives the bytes back one to one, and the parentheses in the value must survive
        // escaping.
        Assert.Equal("Wert (1)", Encoding.Latin1.GetString(((PdfString)shown.Operands[0]).Bytes.Span));
        Assert.Equal("EMC", ops[^1].Operator);
    }

    [Fact]
    public void Spot_colour_becomes_a_separation_over_cmyk_and_maps_back()
    {
        var spot = PdfColorSpace.Aus(new Sonderfarbe("Gold", [0, 0.2, 0.8, 0.1]));

        // The callback throws, so the separation has to be built as a direct object without
        // registering any indirect ones.
        var array = (PdfArray)spot.BuildObject(_ => throw new InvalidOperationException());

        Assert.Equal(["Separation", "Gold", "DeviceCMYK"], array.Take(3).Cast<PdfName>().Select(n => n.Value));
        var function = (PdfDictionary)array[3];
        // C1, the colour at tint 1, must equal the spot's CMYK values; integers and reals are both
        // accepted.
        Assert.Equal([0d, 0.2, 0.8, 0.1], ((PdfArray)function["C1"]!).Select(v => v is PdfInteger i ? i.Value : ((PdfReal)v).Value));
        // Converting the same colour space back returns the same instance, and plain CMYK maps to
        // the shared DeviceCmyk.
        Assert.Same(spot, PdfColorSpace.Aus((Farbraum)spot));
        Assert.Same(PdfColorSpace.DeviceCmyk, PdfColorSpace.Aus(Farbraum.Cmyk));
    }

    [Fact]
    public void Dates_and_text_strings_round_trip()
    {
        var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(-3.5));

        // A -3.5-hour offset is written as -03'30'.
        Assert.Equal("D:20240506070809-03'30'", PdfDate.Format(when));
        Assert.Equal(when, PdfDate.TryParse("D:20240506070809-03'30'"));
        Assert.Null(PdfDate.TryParse("gestern"));
        var bytes = PdfText.EncodeString("Grüße €");
        Assert.Equal("Grüße €", PdfText.DecodeString(bytes));
        Assert.Equal("ASCII", PdfText.DecodeString(PdfText.EncodeString("ASCII")));
    }
    [Fact]
    public void Xmp_packet_carries_title_and_pdfa_identification()
    {
        var packet = XmpMetadataBuilder.BuildPacket("Bericht & Co", "Autorin", null, null, "Wellavik",
            new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero),
            pdfAPart: "2", pdfAConformance: "B");

        var text = Encoding.UTF8.GetString(packet);
        // Only the part from <x: up to the closing xpacket instruction is parsed, which drops the
        // packet wrapper around the XML.
        var xml = System.Xml.Linq.XDocument.Parse(text[text.IndexOf("<x:", StringComparison.Ordinal)..text.IndexOf("<?xpacket end", StringComparison.Ordinal)]);
        System.Xml.Linq.XNamespace pdfaid = XmpMetadataBuilder.PdfAIdNamespace;
        System.Xml.Linq.XNamespace dc = "http://purl.org/dc/elements/1.1/";

        // The ampersand in the title must come back unescaped after parsing.
        Assert.Equal("Bericht & Co", xml.Descendants(dc + "title").Single().Value.Trim());
        Assert.Equal("2", xml.Descendants(pdfaid + "part").Single().Value);
        Assert.Equal("B", xml.Descendants(pdfaid + "conformance").Single().Value);
    }
}

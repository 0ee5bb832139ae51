using System.Text;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Tests;

public class FontTests
{
    private const string ToUnicode = """
        /CIDInit /ProcSet findresource begin 12 dict begin begincmap
        1 begincodespacerange <0000> <FFFF> endcodespacerange
        2 beginbfchar <0003> <0041> <0010> <00660066> endbfchar
        1 beginbfrange <0020> <0022> <0061> endbfrange
        endcmap end end
        """;

    [Fact]
    public void Type0_decoder_maps_identity_codes_through_to_unicode_and_widths()
    {
        var widths = Type0FontDecoder.ParseWidths(new PdfArray([
            new PdfInteger(3), new PdfArray([new PdfInteger(700)]),
            new PdfInteger(32), new PdfInteger(34), new PdfInteger(500)]));
        var decoder = new Type0FontDecoder(CMap.IdentityH, CMap.Parse(Encoding.ASCII.GetBytes(ToUnicode)), widths);
        byte[] codes = [0x00, 0x03, 0x00, 0x10, 0x00, 0x20, 0x00, 0x22, 0x00, 0x05];

        Assert.Equal(5, decoder.CodeCount(codes));
        Assert.Equal("Affac\uFFFD", decoder.Decode(codes));
        Assert.Equal(0.7 + 1.0 + 0.5 + 0.5 + 1.0, decoder.Width(codes), 6);
    }
}

/*
 * Checks Type0FontDecoder under Identity-H, where each code is two bytes. Codes map to text
 * through a parsed ToUnicode CMap and to widths through a parsed W array, and the test covers
 * codes with no entry in either.
 */
using System.Text;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Tests;

public class FontTests
{
    /// <summary>
    /// Maps &lt;0003&gt; to A, &lt;0010&gt; to the two characters ff, and the range
    /// &lt;0020&gt;..&lt;0022&gt; to a, b and c.
    /// </summary>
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
        // Code 3 gets width 700 in list form; codes 32 to 34 get 500 in range form.
        var widths = Type0FontDecoder.ParseWidths(new PdfArray([
            new PdfInteger(3), new PdfArray([new PdfInteger(700)]),
            new PdfInteger(32), new PdfInteger(34), new PdfInteger(500)]));
        var decoder = new Type0FontDecoder(CMap.IdentityH, CMap.Parse(Encoding.ASCII.GetBytes(ToUnicode)), widths);
        byte[] codes = [0x00, 0x03, 0x00, 0x10, 0x00, 0x20, 0x00, 0x22, 0x00, 0x05];

        Assert.Equal(5, decoder.CodeCount(codes));
        Assert.Equal("Affac\uFFFD", decoder.Decode(codes));
        // Widths are in thousandths of the font size; 0x0010 and 0x0005 have no W entry and count
        // as 1.0, and 0x0005 also has no mapping, which yields U+FFFD.
        Assert.Equal(0.7 + 1.0 + 0.5 + 0.5 + 1.0, decoder.Width(codes), 6);
    }

    [Fact]
    public void Type0_decoder_finds_a_wide_bfrange_that_a_later_narrow_one_overlaps()
    {
        // 0x41 lies in both ranges and takes the later one, giving a; 0x50 lies only in the wide
        // range, which maps it onto itself, giving P.
        var toUnicode = CMap.Parse(Encoding.ASCII.GetBytes("""
            1 begincodespacerange <0000> <FFFF> endcodespacerange
            2 beginbfrange <0000> <00FF> <0000> <0041> <0042> <0061> endbfrange
            """));
        var decoder = new Type0FontDecoder(CMap.IdentityH, toUnicode, null);

        Assert.Equal("aP", decoder.Decode([0x00, 0x41, 0x00, 0x50]));
    }
}

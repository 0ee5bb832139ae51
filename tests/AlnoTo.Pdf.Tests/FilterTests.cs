/*
 * Decodes hand-made streams through PdfStreamDecoder with the default filter registry and compares
 * the output bytes. The cases cover single filters, a Flate predictor, and a filter chain with its
 * parameter array. They also cover the output budget, an unknown filter name and a CCITT image
 * taken from a data file.
 */
using System.Text;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Tests.PdfTestFiles;

namespace AlnoTo.Pdf.Tests;

public class FilterTests
{
    /// <summary>
    /// The resolver passed is the identity (v =&gt; v), so Filter and DecodeParms must be direct
    /// objects; max is the output budget, 1 MiB unless given.
    /// </summary>
    private static byte[] Decode(PdfStream stream, long max = 1 << 20) =>
        PdfStreamDecoder.Decode(stream, v => v, FilterRegistry.Default, max);

    /// <summary>
    /// DecodeParms is added only when parameters are given.
    /// </summary>
    private static PdfStream Stream(byte[] data, string filter, PdfDictionary? parameters = null)
    {
        var dict = new PdfDictionary { ["Filter"] = new PdfName(filter) };
        if (parameters is not null)
            dict["DecodeParms"] = parameters;
        return new PdfStream(dict, data);
    }

    [Theory]
    [InlineData("ASCIIHexDecode", "48656c 6C6F7>", "Hellop")]
    [InlineData("ASCII85Decode", "9jqo^~>", "Man ")]
    [InlineData("RunLengthDecode", "\u0002abc\u00FEx\u0080", "abcxxx")]
    [InlineData("LZWDecode", "\u0080\u000B\u0060\u0050\u0022\u000C\u000C\u0085\u0001", "-----A---B")]
    public void Filters_decode_their_encodings(string filter, string encoded, string expected)
    {
        Assert.Equal(expected, Encoding.Latin1.GetString(Decode(Stream(Encoding.Latin1.GetBytes(encoded), filter))));
    }

    [Fact]
    public void Flate_undoes_the_png_up_predictor()
    {
        // Trace: predictor 12 is PNG Up with 3 columns, so each row is a filter byte plus three
        // samples; row one adds 1 2 3 to an all-zero row above, and row two adds 1 1 1 to that,
        // giving 2 3 4.
        byte[] rows = [2, 1, 2, 3, 2, 1, 1, 1];
        var parameters = new PdfDictionary { ["Predictor"] = new PdfInteger(12), ["Columns"] = new PdfInteger(3) };

        Assert.Equal(new byte[] { 1, 2, 3, 2, 3, 4 }, Decode(Stream(Zlib(rows), "FlateDecode", parameters)));
    }

    [Fact]
    public void A_filter_array_is_applied_in_order_with_matching_parameters()
    {
        // Hex is the outer layer, so ASCIIHexDecode must run first and Flate second; the null
        // entry in DecodeParms leaves the hex filter without parameters.
        var hex = Encoding.ASCII.GetBytes(Convert.ToHexString(Zlib(Encoding.ASCII.GetBytes("Kette"))) + ">");
        var dict = new PdfDictionary
        {
            ["Filter"] = new PdfArray([new PdfName("ASCIIHexDecode"), new PdfName("FlateDecode")]),
            ["DecodeParms"] = new PdfArray([PdfNull.Instance, new PdfDictionary()]),
        };

        Assert.Equal("Kette", Encoding.ASCII.GetString(Decode(new PdfStream(dict, hex))));
    }

    [Fact]
    public void Decoding_past_the_budget_fails()
    {
        // Ten thousand zero bytes compress to very little but decode past the 1,000-byte budget.
        var stream = Stream(Zlib(new byte[10_000]), "FlateDecode");

        Assert.ThrowsAny<InvalidDataException>(() => Decode(stream, 1_000));
    }

    [Fact]
    public void An_unknown_filter_is_not_supported()
    {
        Assert.Throws<NotSupportedException>(() => Decode(Stream([1, 2, 3], "JBIG3Decode")));
    }

    [Fact]
    public void FlateEncoder_output_decodes_back()
    {
        var raw = Encoding.ASCII.GetBytes("BT /F1 12 Tf (x) Tj ET");

        var stream = FlateEncoder.CompressStream(new PdfDictionary(), raw);

        Assert.Equal(raw, Decode(stream));
    }
    [Fact]
    public void Ccitt_group4_image_from_ghostscript_decodes_to_its_pattern()
    {
        var doc = LoadOk(Data("ccitt.pdf"));
        // Tries every object number with generation 0 and expects exactly one stream whose Filter
        // is the name CCITTFaxDecode.
        var image = Enumerable.Range(1, doc.Resolver.MaxObjectNumber)
            .Select(n => doc.Resolver.GetObject(new PdfObjectId(n, 0)))
            .OfType<PdfStream>()
            .Single(s => s.Dictionary["Filter"] is PdfName { Value: "CCITTFaxDecode" });

        // The result is 256 rows of 32 bytes each.
        var rows = Decode(image);

        // The drawn pattern: 4-pixel stripes (0x0F/0xFF bytes) that flip every 16 rows.
        var expected = Enumerable.Range(0, 256).SelectMany(y => Enumerable.Range(0, 32)
            .Select(x => (byte)(((x / 4) + (y / 16)) % 2 == 1 ? 0xFF : 0x0F))).ToArray();
        Assert.Equal(expected, rows);
    }
}

/*
 * Parses PNG and JPEG bytes with RasterImage and checks the image XObjects it builds. The PNGs
 * come from the Png helper, and their samples are compared after decoding with the default
 * filters. The JPEGs are checked for being stored unchanged as DCT data, with the colour space and
 * Decode array taken from their markers.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using static AlnoTo.Pdf.Tests.PdfTestFiles;

namespace AlnoTo.Pdf.Tests;

public class ImageTests
{
    private static byte[] Samples(PdfStream stream) =>
        PdfStreamDecoder.Decode(stream, v => v, FilterRegistry.Default, 1 << 20);

    [Fact]
    public void Png_with_alpha_embeds_rgb_and_a_soft_mask()
    {
        // Two RGBA pixels: opaque red, then green with alpha 128.
        byte[] rgba = [255, 0, 0, 255, 0, 255, 0, 128];
        var image = RasterImage.Parse(Png(2, 1, 6, rgba));

        var embedded = image.Embed(10);

        // Numbering starts at 10, and the image and its soft mask take two objects, so 12 is the
        // next free number.
        Assert.Equal(12, embedded.NextObjectNumber);
        var xobject = embedded.Objects.Select(o => o.Item2).OfType<PdfStream>()
            .Single(s => s.Dictionary["SMask"] is not null);
        Assert.Equal("DeviceRGB", ((PdfName)xobject.Dictionary["ColorSpace"]!).Value);
        // The colour samples hold RGB only; the alpha values go into the mask.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0 }, Samples(xobject));
        // The SMask entry is a reference, and its number picks the mask out of the embedded
        // objects.
        var mask = (PdfStream)embedded.Objects.Single(o => o.Item1.Number == ((PdfReference)xobject.Dictionary["SMask"]!).Id.Number).Item2;
        Assert.Equal(new byte[] { 255, 128 }, Samples(mask));
    }

    [Fact]
    public void Opaque_gray_png_embeds_one_image()
    {
        // Colour type 0 is grayscale, and with no alpha only one object is produced.
        var image = RasterImage.Parse(Png(3, 1, 0, [0, 128, 255]));

        var embedded = image.Embed(1);

        var (_, obj) = Assert.Single(embedded.Objects);
        var stream = (PdfStream)obj;
        Assert.Equal("DeviceGray", ((PdfName)stream.Dictionary["ColorSpace"]!).Value);
        Assert.Equal(new byte[] { 0, 128, 255 }, Samples(stream));
    }

    [Fact]
    public void Jpeg_is_embedded_unchanged_as_dct()
    {
        // SOI, a baseline frame header for 32x16 with three components, EOI.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x10, 0x00, 0x20, 0x03,
            1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1, 0xFF, 0xD9];

        var image = RasterImage.Parse(jpeg);
        var xobject = image.BuildXObject();

        Assert.Equal((32, 16), (image.Width, image.Height));
        Assert.Equal("DCTDecode", ((PdfName)xobject.Dictionary["Filter"]!).Value);
        Assert.Equal("DeviceRGB", ((PdfName)xobject.Dictionary["ColorSpace"]!).Value);
        // The stored bytes equal the input, so the JPEG is embedded unchanged.
        Assert.Equal(jpeg, xobject.RawData.ToArray());
    }
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Cmyk_jpeg_is_inverted_only_behind_an_adobe_marker(bool adobe)
    {
        byte[] app14 = [0xFF, 0xEE, 0x00, 0x0E, (byte)'A', (byte)'d', (byte)'o', (byte)'b', (byte)'e', 0, 100, 0, 0, 0, 0, 2];
        // The frame declares four components, which yields DeviceCMYK in both cases.
        byte[] frame = [0xFF, 0xC0, 0x00, 0x14, 0x08, 0x00, 0x10, 0x00, 0x20, 0x04,
            1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0, 4, 0x11, 0, 0xFF, 0xD9];
        byte[] jpeg = [0xFF, 0xD8, .. adobe ? app14 : [], .. frame];

        var xobject = RasterImage.Parse(jpeg).BuildXObject();

        Assert.Equal("DeviceCMYK", ((PdfName)xobject.Dictionary["ColorSpace"]!).Value);
        // With the Adobe segment, an 8-entry Decode array (a pair for each of the four components)
        // is expected; without it, no such array.
        Assert.Equal(adobe, xobject.Dictionary["Decode"] is PdfArray { Count: 8 });
    }
}

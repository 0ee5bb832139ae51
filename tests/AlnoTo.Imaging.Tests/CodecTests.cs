/*
 * Round-trip and fixed-sample tests for the imaging codecs. Most tests build a synthetic picture
 * with the Bilder helpers, encode it, decode it again, and compare the pixels either exactly or
 * within a tolerance. Others give a decoder a hand-built byte stream and check known samples.
 * Rasterbild.Erkenne, Masse and Dekodiere are checked alongside the format-specific decoders.
 * Bilder.Tiff assembles TIFF files from (tag, type, values) tuples. The last test checks that
 * cut-short or foreign data throws InvalidDataException.
 */
using System.Text;
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

public class CodecTests
{
    // 5x3 RGBA picture written by cwebp -lossless -exact (74 bytes): colour-indexed, four
    // opaque or half-transparent points on transparent black.
    private static readonly byte[] KleinesWebP =
    [
        0x52, 0x49, 0x46, 0x46, 0x42, 0x00, 0x00, 0x00, 0x57, 0x45, 0x42, 0x50, 0x56, 0x50, 0x38, 0x4C, 0x36, 0x00, 0x00, 0x00,
        0x2F, 0x04, 0x80, 0x00, 0x10, 0x27, 0x20, 0x10, 0x20, 0xFC, 0x17, 0xA9, 0x10, 0xA4, 0x44, 0x41, 0x00, 0x32, 0x8C, 0x08,
        0xFA, 0x07, 0x65, 0x7F, 0x02, 0x81, 0x24, 0x92, 0xFD, 0xB5, 0x36, 0x11, 0x10, 0x14, 0x5D, 0xB7, 0x5C, 0x00, 0x78, 0xDF,
        0xC4, 0xA8, 0x03, 0x81, 0x20, 0x64, 0x28, 0x1C, 0x13, 0xD1, 0xFF, 0x48, 0x1D, 0x06,
    ];

    [Fact]
    public void Png_WriteAndDecode_KeepsColourAndAlpha()
    {
        // The gradient has varying alpha. Its RGB and alpha are split next, so the encoder gets
        // colour and alpha as separate planes and the decoder must join them back into RGBA.
        RgbaImage bild = Bilder.Verlauf(alpha: true);
        var rgb = Bilder.AlsRgb(bild).Pixels.ToArray();
        // The alpha of pixel i is byte i*4+3 of the interleaved RGBA buffer: pixel 0 gives index
        // 3, pixel 1 gives index 7.
        var alpha = Enumerable.Range(0, bild.Width * bild.Height).Select(i => bild.Pixels[i * 4 + 3]).ToArray();

        // Three channels per pixel plus the separate alpha plane. A mistake in either shows up in
        // the full-buffer comparison below.
        byte[] png = PngEncoder.WriteTrueColor(bild.Width, bild.Height, rgb, 3, alpha);
        RgbaImage zurueck = PngDecoder.Decode(png);

        Assert.Equal(bild.Pixels.ToArray(), zurueck.Pixels.ToArray());
        Assert.Equal(Rasterformat.Png, Rasterbild.Erkenne(png));
        // Masse reads the dimensions from the file, here the 16x12 of the gradient.
        Assert.Equal((16, 12), Rasterbild.Masse(png));
    }

    [Fact]
    public void Png_Interlaced_DecodesLikePlain()
    {
        RgbaImage bild = Bilder.Verlauf();
        var rgb = Bilder.AlsRgb(bild).Pixels.ToArray();
        // The same gradient is written interlaced. The decoder must put each pass's pixels in
        // place so the result equals the plain original byte for byte.
        byte[] png = PngEncoder.WriteTrueColor(bild.Width, bild.Height, rgb, 3, interlace: true);
        Assert.Equal(bild.Pixels.ToArray(), PngDecoder.Decode(png).Pixels.ToArray());
    }

    [Fact]
    public void Apng_EncodeAndDecodeAnimation_KeepsFrames()
    {
        RgbaImage a = Bilder.Flaechen();
        var umgekehrt = a.Pixels.ToArray();
        // Invert R, G and B but skip every fourth byte (i % 4 == 3), so alpha is kept: a red of
        // 255 becomes 0, an alpha of 255 stays 255.
        for (int i = 0; i < umgekehrt.Length; i++) if (i % 4 != 3) umgekehrt[i] = (byte)(255 - umgekehrt[i]);
        RgbaImage b = new(a.Width, a.Height, umgekehrt);

        // The delays of 100 and 200 ms differ, so the check on frame 1 shows that each frame keeps
        // its own delay.
        byte[] apng = ApngImage.EncodeAnimation([new AnimationFrame(a, 100), new AnimationFrame(b, 200)]);
        ApngAnimation anim = ApngImage.DecodeAnimation(apng);

        Assert.True(ApngImage.IsAnimated(apng));
        Assert.Equal(2, anim.Frames.Count);
        // Comparing the second frame exactly checks that each frame keeps its own pixels, here the
        // inverted colours.
        Assert.Equal(b.Pixels.ToArray(), anim.Frames[1].Image.Pixels.ToArray());
        Assert.Equal(200, anim.Frames[1].DelayMilliseconds);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Jpeg_EncodeAndDecode_StaysClose(bool progressive)
    {
        DecodedImage bild = Bilder.AlsRgb(Bilder.Verlauf());
        // Quality 95 with 4:4:4 keeps chroma at full resolution. The theory runs once baseline and
        // once progressive.
        byte[] jpeg = JpegEncoder.Encode(bild, new JpegEncoderOptions { Quality = 95, Subsampling = JpegSubsampling.Yuv444, Progressive = progressive });

        DecodedImage zurueck = JpegDecoder.Decode(jpeg);

        // IsProgressive must report the mode that was requested.
        Assert.Equal(progressive, JpegDecoder.IsProgressive(jpeg));
        Assert.Equal(JpegColorSpace.Rgb, zurueck.ColorSpace);
        // JPEG is lossy, so the channels may drift; no byte may differ from the original by more
        // than 24.
        Assert.True(Bilder.MaxAbweichung(bild.Pixels, zurueck.Pixels) <= 24);
        Assert.Equal((16, 12), Rasterbild.Masse(jpeg));
    }

    [Fact]
    public void Jpeg_Subsampled420_DecodesFullSize()
    {
        DecodedImage bild = Bilder.AlsRgb(Bilder.Verlauf());
        // 4:2:0 halves chroma in both directions, so the decoder has to bring it back to the full
        // 16x12 grid.
        byte[] jpeg = JpegEncoder.Encode(bild, new JpegEncoderOptions { Quality = 90, Subsampling = JpegSubsampling.Yuv420 });
        DecodedImage zurueck = JpegDecoder.Decode(jpeg);
        // Three bytes per pixel at full size: 16*12*3 = 576.
        Assert.Equal(bild.Width * bild.Height * 3, zurueck.Pixels.Length);
        // Luma carries the gradient; the top-left corner stays red.
        Assert.True(zurueck.Pixels[0] > 200 && zurueck.Pixels[2] < 60);
    }

    [Fact]
    public void LosslessJpeg_Sof3Predictor1_DecodesSamples()
    {
        // 4x2 grey, 8 bits, predictor 1 (left; first column from above, first sample from 128),
        // differences Huffman-coded with the T.81 K.3 DC luminance table.
        byte[] jpeg =
        [
            0xFF, 0xD8,
            0xFF, 0xC3, 0, 11, 8, 0, 2, 0, 4, 1, 1, 0x11, 0,
            0xFF, 0xC4, 0, 31, 0x00, 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
            0xFF, 0xDA, 0, 8, 1, 1, 0x00, 1, 0, 0,
            0x1E, 0x23, 0x45, 0x3F,
            0xFF, 0xD9,
        ];

        // The expected samples imply these differences. Row one is 0, +3, 0, -1, giving 128, 131,
        // 131, 130. Row two starts from the 128 above with -2 to reach 126, then uses 0, +1, 0
        // from its left neighbours.
        LosslessJpegImage bild = LosslessJpegDecoder.Decode(jpeg);

        // Width 4, height 2 and one component, as set in the SOF3 header.
        Assert.Equal((4, 2, 1), (bild.Width, bild.Height, bild.Components));
        Assert.Equal(new ushort[] { 128, 131, 131, 130, 126, 126, 127, 127 }, bild.Samples);
    }

    [Fact]
    public void Gif_EncodeAndDecode_IsExactForFewColours()
    {
        RgbaImage bild = Bilder.Flaechen();
        // The exact comparison holds only if every colour of Flaechen fits into the GIF palette.
        byte[] gif = GifEncoder.Encode(bild);
        Assert.Equal(Rasterformat.Gif, Rasterbild.Erkenne(gif));
        Assert.Equal(bild.Pixels.ToArray(), GifDecoder.Decode(gif).Pixels.ToArray());
    }

    [Fact]
    public void Gif_Animation_KeepsFramesAndLoop()
    {
        RgbaImage a = Bilder.Flaechen();
        // Both frames use the same picture and differ only in delay. The loop count of 3 must come
        // back from the decoder.
        byte[] gif = GifEncoder.EncodeAnimation([new AnimationFrame(a, 100), new AnimationFrame(a, 300)], loopCount: 3);
        GifAnimation anim = GifDecoder.DecodeAnimation(gif);
        Assert.Equal(2, anim.Frames.Count);
        Assert.Equal(3, anim.LoopCount);
        Assert.Equal(300, anim.Frames[1].DelayMilliseconds);
    }

    [Fact]
    public void Bmp_EncodeAndDecode_IsExact()
    {
        RgbaImage bild = Bilder.Verlauf();
        Assert.Equal(bild.Pixels.ToArray(), BmpDecoder.Decode(BmpEncoder.Encode(bild)).Pixels.ToArray());
    }

    [Fact]
    public void Bmp_Rle8_IsExactForFewColours()
    {
        RgbaImage bild = Bilder.Flaechen();
        // Eight bits per pixel means a palette, and Rle: true turns on run-length coding, so the
        // exact comparison needs Flaechen's colours to fit the palette.
        byte[] bmp = BmpEncoder.Encode(bild, new BmpEncodeOptions(BitsPerPixel: 8, Rle: true));
        Assert.Equal(bild.Pixels.ToArray(), BmpDecoder.Decode(bmp).Pixels.ToArray());
    }

    [Fact]
    public void Tga_EncodeRleAndDecode_IsExact()
    {
        RgbaImage bild = Bilder.Verlauf(alpha: true);
        // Run-length TGA with alpha: runs and literal packets together must rebuild every RGBA
        // byte.
        byte[] tga = TgaEncoder.Encode(bild, new TgaEncodeOptions(RunLengthEncode: true));
        Assert.Equal(bild.Pixels.ToArray(), TgaDecoder.Decode(tga).Pixels.ToArray());
    }

    [Fact]
    public void Pnm_EncodeAndDecode_IsExact()
    {
        RgbaImage bild = Bilder.Verlauf();
        Assert.Equal(bild.Pixels.ToArray(), PnmDecoder.Decode(PnmEncoder.Encode(bild)).Pixels.ToArray());
    }

    [Fact]
    public void Psd_EncodeAndDecode_IsExact()
    {
        RgbaImage bild = Bilder.Verlauf(alpha: true);
        // PSD with alpha: the fourth channel must survive as well as the three colour channels.
        Assert.Equal(bild.Pixels.ToArray(), PsdDecoder.Decode(PsdEncoder.Encode(bild)).Pixels.ToArray());
    }

    [Fact]
    public void Ico_EncodeAndDecode_KeepsEveryImage()
    {
        RgbaImage gross = Bilder.Verlauf(alpha: true);
        RgbaImage klein = Bilder.Flaechen();
        byte[] ico = IcoEncoder.Encode([new IconImage(gross), new IconImage(klein)]);
        IReadOnlyList<IconImage> alle = IcoDecoder.DecodeAll(ico);
        Assert.Equal(2, alle.Count);
        // Single needs exactly one decoded image that is 16 wide, the 16x12 gradient, so Flaechen
        // must have another width. The order of images in the file does not matter.
        Assert.Equal(gross.Pixels.ToArray(), alle.Single(i => i.Image.Width == 16).Image.Pixels.ToArray());
    }

    [Fact]
    public void Jbig2_EncodeAndDecode_IsLossless()
    {
        var bitmap = new Jbig2Bitmap(40, 20);
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 40; x++)
                bitmap.Set(x, y, (x / 5 + y / 4) % 2 == 0 || x == y ? 1 : 0);
        Jbig2Bitmap zurueck = Jbig2Decoder.Decode(Jbig2Encoder.Encode(bitmap));
        // Equals compares the decoded bitmap with the original pixel by pixel.
        Assert.True(bitmap.Equals(zurueck));
    }

    [Fact]
    public void Ccitt_Group4_EncodeAndDecode_IsLossless()
    {
        const int w = 37, h = 9;
        var ink = new bool[w * h];
        // Ink where column times row mod 7 is 1 (x=1, y=1 gives 1), and in columns 31 to 36 on
        // every row.
        for (int i = 0; i < ink.Length; i++) ink[i] = (i % w) * (i / w) % 7 == 1 || i % w > 30;
        byte[] g4 = CcittFaxEncoder.EncodeGroup4(w, h, ink);

        // The decoded rows are packed one bit per pixel, most significant bit first. With BlackIs1
        // set, ink reads as 1.
        byte[] zeilen = CcittFaxDecoder.DecodeGroup4(g4, new CcittFaxOptions(-1, w, h, BlackIs1: true), 1 << 16);

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Assert.Equal(ink[y * w + x], (zeilen[y * 5 + x / 8] & (0x80 >> (x % 8))) != 0);
    }

    [Fact]
    public void Ccitt_Group3OneDimensional_ReadsT4Codes()
    {
        // Row 1: white 8 (10011). Row 2: white 4 (1011), black 4 (011). Zero padding.
        byte[] daten = [0b1001_1101, 0b1011_0000];
        // Width 8 means each row fills one byte. The codes use 12 of the 16 bits; the last four
        // are padding.
        byte[] zeilen = CcittFaxDecoder.DecodeGroup3OneDimensional(daten, new CcittFaxOptions(0, 8, 2), 16);
        // White pixels are 1 bits when BlackIs1 is false.
        Assert.Equal(new byte[] { 0xFF, 0xF0 }, zeilen);
    }

    [Fact]
    public void Jpeg2000_LosslessEncodeAndDecode_IsExact()
    {
        RgbaImage bild = Bilder.Verlauf();
        // Two wavelet levels and the component transform. Without Lossy, the reversible path must
        // return the original samples exactly.
        byte[] j2k = Jpeg2000Encoder.Encode(bild, new Jpeg2000EncodeOptions(DecompositionLevels: 2, UseMct: true));

        Jpeg2000Image zurueck = Jpeg2000ImageDecoder.Decode(j2k);

        Assert.Equal(3, zurueck.Components);
        // Samples is planar, one array per component, while Pixels is interleaved RGBA, so
        // component c of pixel i is Pixels[i*4+c].
        for (int i = 0; i < bild.Width * bild.Height; i++)
            for (int c = 0; c < 3; c++)
                Assert.Equal(bild.Pixels[i * 4 + c], zurueck.Samples[c][i]);
    }

    [Fact]
    public void Jpeg2000_LossyEncodeAndDecode_StaysClose()
    {
        RgbaImage bild = Bilder.Verlauf();
        byte[] j2k = Jpeg2000Encoder.Encode(bild, new Jpeg2000EncodeOptions(DecompositionLevels: 2, UseMct: true, Lossy: true, Quality: 90));
        Jpeg2000Image zurueck = Jpeg2000ImageDecoder.Decode(j2k);
        for (int i = 0; i < bild.Width * bild.Height; i++)
            Assert.InRange(zurueck.Samples[1][i] - bild.Pixels[i * 4 + 1], -40, 40);
    }

    [Fact]
    public void Icns_EncodeAndDecode_KeepsImage()
    {
        var p = new byte[16 * 16 * 4];
        // 256 pixels: red ramps up with i, green ramps down, blue stays 0. Alpha alternates 255
        // and 128, so half-transparent pixels are checked too.
        for (int i = 0; i < 256; i++) { p[i * 4] = (byte)i; p[i * 4 + 1] = (byte)(255 - i); p[i * 4 + 3] = (byte)(i % 2 == 0 ? 255 : 128); }
        var bild = new RgbaImage(16, 16, p);
        byte[] icns = IcnsEncoder.Encode([bild]);
        Assert.Equal(p, IcnsDecoder.Decode(icns).Pixels.ToArray());
    }

    [Fact]
    public void WebP_Lossless_IsDecoded()
    {
        byte[] webp = KleinesWebP;
        var erwartet = new byte[5 * 3 * 4];
        // Writes R, G, B, A of pixel (x, y) at (y*5 + x)*4, so (4, 2) starts at byte 56. Pixels
        // never set stay 0, which is transparent black.
        void Setze(int x, int y, byte r, byte g, byte b, byte a) => (erwartet[(y * 5 + x) * 4], erwartet[(y * 5 + x) * 4 + 1], erwartet[(y * 5 + x) * 4 + 2], erwartet[(y * 5 + x) * 4 + 3]) = (r, g, b, a);
        Setze(0, 0, 255, 0, 0, 255);
        Setze(2, 0, 250, 250, 0, 255);
        Setze(1, 1, 0, 128, 255, 128);
        Setze(4, 2, 10, 200, 30, 255);

        Assert.Equal(Rasterformat.WebP, Rasterbild.Erkenne(webp));
        Assert.Equal(erwartet, Rasterbild.Dekodiere(Rasterformat.WebP, webp).Pixels.ToArray());
        // The first 40 of the 74 bytes must be refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WebPDecoder.Decode(webp.AsMemory(0, 40)));
    }

    [Fact]
    public void WebP_XmpWriteAndRead_KeepsPictureDecodable()
    {
        string paket = XmpImagePacket.Build(new XmpFields(Title: "Netz"));
        // The packet is placed into the WebP file. The decoded pixels below must equal those of
        // the file without it.
        byte[] mit = ImageMetadataCodec.WriteXmpToWebP(KleinesWebP, paket);

        // The ! asserts that a packet was found; Parse then gives back the title.
        Assert.Equal("Netz", XmpImagePacket.Parse(ImageMetadataCodec.ReadXmpFromWebP(mit)!).Title);
        Assert.Equal(WebPDecoder.Decode(KleinesWebP).Pixels.ToArray(), WebPDecoder.Decode(mit).Pixels.ToArray());
    }

    [Fact]
    public void Tiff_UncompressedRgb_IsRead()
    {
        // Four RGB pixels of a 2x2 picture, 12 bytes, stored uncompressed.
        byte[] pixel = [255, 0, 0, 0, 255, 0, 0, 0, 255, 10, 20, 30];
        // TIFF tags: 256/257 set width and height to 2, 258 eight bits per sample, 259 compression
        // 1 (none), 262 photometric 2 (RGB), 277 three samples per pixel, 278 two rows per strip.
        byte[] tiff = Bilder.Tiff(pixel,
            (256, 3, [2]), (257, 3, [2]), (258, 3, [8, 8, 8]), (259, 3, [1]), (262, 3, [2]), (277, 3, [3]), (278, 3, [2]));

        TiffBild bild = TiffBild.Parse(tiff);

        Assert.Equal(Rasterformat.Tiff, Rasterbild.Erkenne(tiff));
        Assert.Equal(TiffColorSpace.Rgb, bild.ColorSpace);
        // Samples returns the strip bytes unchanged, one byte per channel.
        Assert.Equal(pixel, bild.Samples.ToArray());
    }

    [Fact]
    public void Tiff_Group4Strip_IsDecoded()
    {
        const int w = 12, h = 3;
        var ink = new bool[w * h];
        // Ink in the first four columns and on all of the last row.
        for (int i = 0; i < ink.Length; i++) ink[i] = i % w < 4 || i / w == 2;
        // The Group 4 data becomes the file's single strip: compression 4, one bit per sample, one
        // sample, all three rows in that strip.
        byte[] strip = CcittFaxEncoder.EncodeGroup4(w, h, ink);
        // Photometric 0 (WhiteIsZero): ink is black.
        byte[] tiff = Bilder.Tiff(strip, (256, 3, [w]), (257, 3, [h]), (258, 3, [1]), (259, 3, [4]), (262, 3, [0]), (277, 3, [1]), (278, 3, [h]));

        TiffBild bild = TiffBild.Parse(tiff);
        // Bilevel data comes back as one byte per pixel.
        byte[] s = bild.Samples.ToArray();

        Assert.Equal(TiffColorSpace.Gray, bild.ColorSpace);
        Assert.Equal(w * h, s.Length);
        // Ink is black and reads 0; the background reads 255.
        for (int i = 0; i < ink.Length; i++)
            Assert.Equal(ink[i] ? 0 : 255, s[i]);
    }

    [Fact]
    public void Dng_UniformRaw_DevelopsToNeutralGrey()
    {
        // 4x4 RGGB sensor cells at 16 bits, all at a quarter of full scale.
        byte[] roh = new byte[4 * 4 * 2];
        // All 16 cells get the same two bytes, so the sensor is flat.
        for (int i = 0; i < 16; i++) { roh[i * 2] = 0x00; roh[i * 2 + 1] = 0x40; }
        // Photometric 32803 marks colour filter array data. Tag 33422 gives the 2x2 pattern 0, 1,
        // 1, 2 (red, green, green, blue), and 50706 is the DNG version tag.
        byte[] dng = Bilder.Tiff(roh,
            (256, 3, [4]), (257, 3, [4]), (258, 3, [16]), (259, 3, [1]), (262, 3, [32803]), (277, 3, [1]), (278, 3, [4]),
            (33422, 1, [0, 1, 1, 2]), (50706, 1, [1, 4, 0, 0]));

        RgbaImage bild = DngReader.Decode(dng);

        Assert.Equal(Rasterformat.Dng, Rasterbild.Erkenne(dng));
        Assert.Equal(4, bild.Width);
        ReadOnlySpan<byte> p = bild.Pixels;
        // A flat raw must develop to a mid-range first pixel, between 100 and 160.
        Assert.InRange(p[0], 100, 160);
        // Neutral grey: red, green and blue of the first pixel are equal.
        Assert.Equal(p[0], p[1]);
        Assert.Equal(p[0], p[2]);
    }

    [Fact]
    public void Tiff_DirectoryOutsideFile_IsRefused()
    {
        // A little-endian header (II, 42) whose first directory offset is 0xF0 = 240, well past
        // the end of the 10-byte file.
        byte[] tiff = [0x49, 0x49, 42, 0, 0xF0, 0, 0, 0, 0, 0];
        Assert.Throws<InvalidDataException>(() => TiffBild.Parse(tiff));
    }

    [Fact]
    public void Resample_HalvesWithAreaAverage()
    {
        var rgb = new byte[4 * 2 * 3];
        // Red alternates 0 and 200 along each row; green and blue stay 0.
        for (int i = 0; i < 8; i++) rgb[i * 3] = (byte)(i % 2 == 0 ? 0 : 200);
        var bild = new DecodedImage(4, 2, JpegColorSpace.Rgb, rgb);

        // Halving 4x2 to 2x1: each output pixel averages a 2x2 block, (0 + 200 + 0 + 200) / 4 =
        // 100.
        DecodedImage klein = ImageResampler.Resize(bild, 2, 1);

        Assert.Equal(2, klein.Width);
        Assert.Equal(100, klein.Pixels[0]);
        // Pixels[3] is the red of the second output pixel.
        Assert.Equal(100, klein.Pixels[3]);
    }

    [Theory]
    [InlineData("png")]
    [InlineData("jpeg")]
    public void Metadata_WriteAndRead_RoundTrips(string format)
    {
        RgbaImage bild = Bilder.Flaechen();
        byte[] datei = format == "png"
            ? PngEncoder.WriteTrueColor(bild.Width, bild.Height, Bilder.AlsRgb(bild).Pixels, 3)
            : JpegEncoder.Encode(Bilder.AlsRgb(bild));
        // EXIF, IPTC and XMP together. FNumber 28/10 gives 2.8, and the non-ASCII XMP title checks
        // the text encoding.
        var meta = new ImageMetadata(
            new ExifData(Make: "Wellavik", Orientation: 6, FNumber: new ExifRational(28, 10)),
            new IptcData(Title: "Titel", Keywords: ["eins", "zwei"]),
            XmpImagePacket.Build(new XmpFields(Title: "Über", Creator: "Ann")));

        byte[] mit = format == "png" ? ImageMetadataCodec.WriteToPng(datei, meta) : ImageMetadataCodec.WriteToJpeg(datei, meta);
        ImageMetadata gelesen = format == "png" ? ImageMetadataCodec.ReadFromPng(mit) : ImageMetadataCodec.ReadFromJpeg(mit);

        Assert.Equal("Wellavik", gelesen.Exif?.Make);
        Assert.Equal(6, gelesen.Exif?.Orientation);
        // The rational must come back as 2.8 to three decimal places.
        Assert.Equal(2.8, gelesen.Exif!.FNumber!.Value.Value, 3);
        Assert.Equal("Über", gelesen.Xmp?.Title);
        Assert.Equal("Ann", gelesen.Xmp?.Creator);
        // IPTC is asserted only for the JPEG case.
        if (format == "jpeg")
        {
            Assert.Equal("Titel", gelesen.Iptc?.Title);
            Assert.Equal(["eins", "zwei"], gelesen.Iptc!.Keywords!);
        }
    }

    [Fact]
    public void Iptc_EncodeAndDecode_RoundTrips()
    {
        var daten = new IptcData(Title: "T", Description: "Beschreibung", Creator: "C", Rights: "R", Keywords: ["a", "b"]);
        // Encode then Decode; the description and the keyword list are checked, including keyword
        // order.
        IptcData zurueck = IptcCodec.Decode(IptcCodec.Encode(daten));
        Assert.Equal("Beschreibung", zurueck.Description);
        Assert.Equal(["a", "b"], zurueck.Keywords!);
    }

    [Fact]
    public void Truncated_Files_AreRefused()
    {
        RgbaImage bild = Bilder.Verlauf();
        byte[] png = PngEncoder.WriteTrueColor(bild.Width, bild.Height, Bilder.AlsRgb(bild).Pixels, 3);
        byte[] jpeg = JpegEncoder.Encode(Bilder.AlsRgb(bild));
        byte[] gif = GifEncoder.Encode(Bilder.Flaechen());

        // Half of each file, a 20-byte GIF prefix, and three bytes without a JPEG start marker
        // must all throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PngDecoder.Decode(png.AsSpan(0, png.Length / 2)));
        Assert.Throws<InvalidDataException>(() => JpegDecoder.Decode(jpeg.AsMemory(0, jpeg.Length / 2)));
        Assert.Throws<InvalidDataException>(() => GifDecoder.Decode(gif.AsMemory(0, 20)));
        Assert.Throws<InvalidDataException>(() => JpegDecoder.Decode(new byte[] { 0x00, 0x11, 0x22 }));
    }
}

using System.IO.Compression;
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

public class MendTestsE
{
    // SOI, SOF3 (8 bit, height from the caller, width 4, one component) and the T.81 K.3 DC table.
    private static byte[] LosslessJpeg(int height, byte[] dri, byte pointTransform, byte[] scan) =>
    [
        0xFF, 0xD8,
        0xFF, 0xC3, 0, 11, 8, 0, (byte)height, 0, 4, 1, 1, 0x11, 0,
        0xFF, 0xC4, 0, 31, 0x00, 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
        .. dri,
        0xFF, 0xDA, 0, 8, 1, 1, 0x00, 1, 0, pointTransform,
        .. scan,
        0xFF, 0xD9,
    ];

    [Fact]
    public void LosslessJpeg_RestartPerRow_ResetsPrediction()
    {
        // One restart interval per row of 4 pixels; each row starts again from 128.
        byte[] jpeg = LosslessJpeg(2, [0xFF, 0xDD, 0, 4, 0, 4], 0, [0xC3, 0x72, 0x1F, 0xFF, 0xD0, 0xAE, 0xAD, 0x3F]);

        Assert.Equal(new ushort[] { 100, 102, 101, 101, 120, 121, 119, 119 }, LosslessJpegDecoder.Decode(jpeg).Samples);
    }

    [Fact]
    public void LosslessJpeg_PointTransform_ScalesSamplesUp()
    {
        // Pt 1: differences code 60, 62, 61, 61 at seven bits, which are 120, 124, 122, 122.
        byte[] jpeg = LosslessJpeg(1, [], 1, [0x8D, 0xC8, 0x7F]);

        Assert.Equal(new ushort[] { 120, 124, 122, 122 }, LosslessJpegDecoder.Decode(jpeg).Samples);
    }

    [Fact]
    public void Jpeg2000PacketHeader_EndingInFF_GetsStuffingByte()
    {
        var writer = new Jpeg2000PacketBitWriter();
        for (int i = 0; i < 8; i++) writer.WriteBit(1);
        byte[] header = writer.Finish();
        Assert.Equal(new byte[] { 0xFF, 0x00 }, header);

        var reader = new Jpeg2000PacketBitReader([.. header, 0xAB]);
        Assert.Equal(0xFF, reader.ReadBits(8));
        reader.AlignToByte();
        Assert.Equal(2, reader.BytePosition);
    }

    [Fact]
    public void Jpeg2000_TilesWithPrecinctsGrowingToFineLevels_RoundTrip()
    {
        var p = new byte[64 * 64 * 4];
        for (int i = 0; i < 64 * 64; i++) { p[i * 4] = (byte)(i * 7); p[i * 4 + 1] = (byte)(i / 64 * 4); p[i * 4 + 2] = (byte)i; p[i * 4 + 3] = 255; }
        var bild = new RgbaImage(64, 64, p);
        // Tile edge 32 over two levels is 8, 16 and 32 on the three resolutions.
        byte[] j2k = Jpeg2000Encoder.Encode(bild, new Jpeg2000EncodeOptions(DecompositionLevels: 2, TileWidth: 32, TileHeight: 32, PrecinctSizes: [8, 16, 32]));

        Jpeg2000Image zurueck = Jpeg2000ImageDecoder.Decode(j2k);
        for (int i = 0; i < 64 * 64; i++)
            Assert.Equal(p[i * 4], zurueck.Samples[0][i]);
    }

    [Fact]
    public void Jpeg_ProgressiveAtFullQuality_DecodesLikeSequential()
    {
        // Noise keeps many coefficients nonzero, so refinement scans hold long runs of correction
        // bits.
        var rgb = new byte[32 * 32 * 3];
        uint zufall = 4711;
        for (int i = 0; i < rgb.Length; i++) { zufall = zufall * 1103515245 + 12345; rgb[i] = (byte)(zufall >> 24); }
        var bild = new DecodedImage(32, 32, JpegColorSpace.Rgb, rgb);

        DecodedImage sequentiell = JpegDecoder.Decode(JpegEncoder.Encode(bild, new JpegEncoderOptions { Quality = 100, Subsampling = JpegSubsampling.Yuv444 }));
        DecodedImage progressiv = JpegDecoder.Decode(JpegEncoder.Encode(bild, new JpegEncoderOptions { Quality = 100, Subsampling = JpegSubsampling.Yuv444, Progressive = true }));

        Assert.True(Bilder.MaxAbweichung(sequentiell.Pixels, progressiv.Pixels) <= 1);
    }

    [Fact]
    public void Tga_SixteenBitWithoutAlphaBits_IsOpaque()
    {
        // 2x1 true colour at 16 bits, descriptor: top-down, no alpha bits. Red, then green.
        byte[] tga = [0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 1, 0, 16, 0x20, 0x00, 0x7C, 0xE0, 0x03];

        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 }, TgaDecoder.Decode(tga).Pixels.ToArray());
    }

    [Fact]
    public void Tga_SixteenBitPalette_IsUnpacked()
    {
        // 2x1 colour-mapped, two 16-bit palette entries (red, blue), indices 1 and 0.
        byte[] tga = [0, 1, 1, 0, 0, 2, 0, 16, 0, 0, 0, 0, 2, 0, 1, 0, 8, 0x20, 0x00, 0x7C, 0x1F, 0x00, 1, 0];

        Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, TgaDecoder.Decode(tga).Pixels.ToArray());
    }

    private static byte[] Psd(int version, int compression, byte[] data)
    {
        // Grey, one channel, 3x2 at 8 bits; empty colour mode data, resources and layers.
        var datei = new List<byte> { (byte)'8', (byte)'B', (byte)'P', (byte)'S', 0, (byte)version, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 8, 0, 1 };
        datei.AddRange(new byte[version == 2 ? 16 : 12]);
        datei.AddRange([0, (byte)compression]);
        datei.AddRange(data);
        return [.. datei];
    }

    private static byte[] Grau(RgbaImage bild) => Enumerable.Range(0, bild.Width * bild.Height).Select(i => bild.Pixels[i * 4]).ToArray();

    [Fact]
    public void Psd_ZipWithPrediction_UndoesRowDifferences()
    {
        var zip = new MemoryStream();
        using (var z = new ZLibStream(zip, CompressionLevel.Optimal))
            z.Write([10, 10, 10, 5, 0, 245]);

        Assert.Equal(new byte[] { 10, 20, 30, 5, 5, 250 }, Grau(PsdDecoder.Decode(Psd(1, 3, zip.ToArray()))));
    }

    [Fact]
    public void Psb_RleRows_AreRead()
    {
        // Version 2: an eight-byte layer section length and four-byte RLE row lengths.
        byte[] psb = Psd(2, 1, [0, 0, 0, 4, 0, 0, 0, 4, 2, 10, 20, 30, 2, 5, 5, 250]);

        Assert.Equal(new byte[] { 10, 20, 30, 5, 5, 250 }, Grau(PsdDecoder.Decode(psb)));
    }

    [Fact]
    public void Tiff_Group4BlackIsZero_KeepsInkBlack()
    {
        const int w = 12, h = 3;
        var ink = new bool[w * h];
        for (int i = 0; i < ink.Length; i++) ink[i] = i % w < 4 || i / w == 2;
        byte[] strip = CcittFaxEncoder.EncodeGroup4(w, h, ink);
        byte[] tiff = Bilder.Tiff(strip, (256, 3, [w]), (257, 3, [h]), (258, 3, [1]), (259, 3, [4]), (262, 3, [1]), (277, 3, [1]), (278, 3, [h]));

        byte[] s = TiffBild.Parse(tiff).Samples.ToArray();
        for (int i = 0; i < ink.Length; i++)
            Assert.Equal(ink[i] ? 0 : 255, s[i]);
    }

    [Fact]
    public void WebPLossless_SkewedAndUniformHistograms_RoundTrip()
    {
        // Green: value k appears about Fibonacci(k) times, a Huffman tree 16 deep. Red: 0..255
        // equally often, so every code length is 8.
        var gruen = new List<byte>();
        for (int k = 0, a = 1, b = 1; k < 17; k++, (a, b) = (b, a + b))
            gruen.AddRange(Enumerable.Repeat((byte)k, a));
        while (gruen.Count % 256 != 0) gruen.Add(16);
        int n = gruen.Count;
        var p = new byte[n * 4];
        for (int i = 0; i < n; i++) { p[i * 4] = (byte)i; p[i * 4 + 1] = gruen[i]; p[i * 4 + 3] = 255; }
        var bild = new RgbaImage(64, n / 64, p);

        Assert.Equal(p, WebPDecoder.Decode(WebPEncoder.EncodeLossless(bild)).Pixels.ToArray());
    }

    [Fact]
    public void Metadata_WriteToJpegWithFillByte_KeepsImageData()
    {
        byte[] jpeg = JpegEncoder.Encode(Bilder.AlsRgb(Bilder.Flaechen()));
        // A fill byte 0xFF before the first marker after SOI, which T.81 allows.
        byte[] gefuellt = [0xFF, 0xD8, 0xFF, .. jpeg.AsSpan(2)];

        byte[] mit = ImageMetadataCodec.WriteToJpeg(gefuellt, new ImageMetadata(XmpPacket: XmpImagePacket.Build(new XmpFields(Title: "T"))));

        Assert.True(mit.AsSpan().EndsWith(gefuellt.AsSpan(2)));
    }

    [Fact]
    public void HevcSliceHeader_RpsPredictedFromSpsSetWithTwoDeltas_ReadsThreeEntries()
    {
        // 64x64 4:2:0, 8-bit POC LSBs, SAO on, one short-term set with two negative pictures.
        string ptl = "00" + "0" + "00001" + "01" + new string('0', 30) + "1001" + new string('0', 44) + "01011101";
        byte[] sps = Nal(33, "0000" + "000" + "1" + ptl + Ue(0) + Ue(1) + Ue(64) + Ue(64) + "0" + Ue(0) + Ue(0) + Ue(4)
            + "1" + Ue(0) + Ue(0) + Ue(0) + Ue(0) + Ue(3) + Ue(0) + Ue(3) + Ue(0) + Ue(0) + "0010"
            + Ue(1) + Ue(2) + Ue(0) + Ue(0) + "1" + Ue(0) + "1" + "000" + "00");
        byte[] pps = Nal(34, Ue(0) + Ue(0) + "00" + "000" + "00" + Ue(0) + Ue(0) + Ue(0) + "000" + Ue(0) + Ue(0)
            + "0" + "00" + "000" + "0" + "0" + "0" + "0" + Ue(0) + "0" + "0");
        // TRAIL_R I slice whose own set is predicted from set 0 (inter_ref_pic_set_prediction_flag,
        // delta_idx_minus1 0, sign 0, abs_delta_rps_minus1 0) with three entries: used, used, neither.
        // Then SAO luma on, chroma off, slice_qp_delta +3.
        byte[] slice = [.. Nal(1, "1" + Ue(0) + Ue(2) + "00001000" + "0" + "1" + Ue(0) + "0" + Ue(0) + "1" + "1" + "00"
            + "10" + Ue(5)), 0xAB, 0xCD];

        HevcSliceHeader kopf = HevcSliceHeader.Parse(slice, HevcSequenceParameterSet.Parse(sps), HevcPictureParameterSet.Parse(pps));

        Assert.Equal((true, false, 29, 4), (kopf.SaoLuma, kopf.SaoChroma, kopf.SliceQpY, kopf.CabacDataByteOffset));
    }

    private static string Ue(int v)
    {
        string b = Convert.ToString(v + 1, 2);
        return new string('0', b.Length - 1) + b;
    }

    /// <summary>A NAL unit of the given type: bits, the stop bit, zero fill, emulation prevention.</summary>
    private static byte[] Nal(int type, string bits)
    {
        bits += "1";
        bits = bits.PadRight((bits.Length + 7) / 8 * 8, '0');
        var nal = new List<byte> { (byte)(type << 1), 1 };
        for (int i = 0; i < bits.Length; i += 8)
        {
            byte b = Convert.ToByte(bits.Substring(i, 8), 2);
            if (nal[^1] == 0 && nal[^2] == 0 && b <= 3)
                nal.Add(3);
            nal.Add(b);
        }
        return [.. nal];
    }
}

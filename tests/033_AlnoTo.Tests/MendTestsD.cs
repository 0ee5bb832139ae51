using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging.Tests;

/// <summary>Cases for the mended GIF, APNG, AV1 and HEIF paths.</summary>
public class MendTestsD
{
    [Fact]
    public void Gif_ManyColoursWithTransparency_KeepsOpaqueBlack()
    {
        // 400 distinct colours force the median cut; pixel 0 is transparent, pixel 1 opaque black.
        var p = new byte[20 * 20 * 4];
        for (int i = 0; i < 400; i++)
            (p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]) = ((byte)(i % 20 * 13), (byte)(i / 20 * 13), (byte)(i * 7), 255);
        p[3] = 0;
        (p[4], p[5], p[6]) = (0, 0, 0);

        RgbaImage zurueck = GifDecoder.Decode(GifEncoder.Encode(new RgbaImage(20, 20, p)));

        Assert.Equal(0, zurueck.Pixels[3]);
        Assert.Equal(255, zurueck.Pixels[7]);
    }

    [Fact]
    public void Apng_SplitIdatAndBlendOver_KeepsFirstFrame()
    {
        // Half-transparent colours drawn with blend_op over onto the transparent canvas keep their
        // colour; the frame's zlib stream is split over two IDAT chunks.
        var p = new byte[8 * 6 * 4];
        for (int i = 0; i < 48; i++)
            (p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]) = ((byte)(200 - i), (byte)(i * 5), 50, (byte)(i % 2 == 0 ? 128 : 255));
        var bild = new RgbaImage(8, 6, p);
        byte[] apng = ApngImage.EncodeAnimation([new AnimationFrame(bild, 100), new AnimationFrame(bild, 100)]);

        var neu = new List<byte>(apng[..8]);
        for (int pos = 8; pos < apng.Length;)
        {
            int laenge = BinaryPrimitives.ReadInt32BigEndian(apng.AsSpan(pos));
            string typ = Encoding.ASCII.GetString(apng, pos + 4, 4);
            byte[] inhalt = apng[(pos + 8)..(pos + 8 + laenge)];
            if (typ == "fcTL") inhalt[25] = 1;
            if (typ == "IDAT")
            {
                Block(neu, typ, inhalt[..(laenge / 2)]);
                Block(neu, typ, inhalt[(laenge / 2)..]);
            }
            else Block(neu, typ, inhalt);
            pos += 12 + laenge;
        }

        ApngAnimation anim = ApngImage.DecodeAnimation(neu.ToArray());

        Assert.Equal(p, anim.Frames[0].Image.Pixels.ToArray());
    }

    [Fact]
    public void Av1Encoder_Lossless12Bit_DecodesAt12Bit()
    {
        // Lossless forces 4:4:4, which at 12 bits needs profile 2.
        var p = new byte[24 * 16 * 4];
        for (int i = 0; i < p.Length; i++) p[i] = i % 4 == 3 ? (byte)255 : (byte)(i * 37 % 251);
        var bild = new RgbaImage(24, 16, p);

        Av1EncodeResult ergebnis = Av1Encoder.Encode(bild, new Av1EncodeOptions(0, Av1ChromaFormat.Yuv444, true, true, 12));
        Av1DecodedFrame? eigenes = Av1Reconstruction.Decode(ergebnis.Bitstream, out string? grund);

        Assert.True(eigenes is not null, grund);
        Assert.Equal(12, eigenes.BitDepth);
        Assert.Equal(p, Av1Reconstruction.ToRgba(eigenes).Pixels.ToArray());
    }

    [Fact]
    public void Avif_MonochromeLimitedRange_ToRgbaLikeAvifdec()
    {
        // avifenc keeps the limited range of the Y4M input; avifdec's 16-bit RGB output stretches it
        // to full range.
        const int w = 48, h = 40;
        using var ordner = new Ordner();
        string quelle = ordner.Datei("grau.y4m"), avif = ordner.Datei("grau.avif"), png = ordner.Datei("grau.png");
        var y4m = new List<byte>(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{w} H{h} F25:1 Ip A1:1 Cmono\nFRAME\n"));
        for (int i = 0; i < w * h; i++) y4m.Add((byte)(16 + i % w * 219 / (w - 1)));
        File.WriteAllBytes(quelle, y4m.ToArray());
        Werkzeug("avifenc", ["--min", "0", "--max", "0", quelle, avif]);
        Werkzeug("avifdec", ["--depth", "16", avif, png]);

        RgbaImage? eigenes = Av1Reconstruction.DecodeToRgba(Mdat(File.ReadAllBytes(avif)), out string? grund);
        RgbaImage referenz = PngDecoder.Decode(File.ReadAllBytes(png));

        Assert.True(eigenes is not null, grund);
        for (int i = 0; i < w * h * 4; i++)
            Assert.InRange(eigenes.Pixels[i] - referenz.Pixels[i], -1, 1);
    }

    [Fact]
    public void Avif_WithFilmGrain_DecodesLikeDav1dWithoutGrain()
    {
        // The frame header carries film_grain_params; the reconstruction before grain synthesis
        // matches dav1d with --filmgrain 0.
        const int w = 48, h = 40;
        using var ordner = new Ordner();
        string quelle = ordner.Datei("bild.y4m"), avif = ordner.Datei("bild.avif"), obu = ordner.Datei("bild.obu"), yuv = ordner.Datei("bild.yuv");
        var y4m = new List<byte>(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{w} H{h} F25:1 Ip A1:1 C420jpeg\nFRAME\n"));
        for (int i = 0; i < w * h; i++) y4m.Add((byte)(128 + 60 * Math.Sin(i % w / 7.0 + i / w / 13.0)));
        for (int i = 0; i < w * h / 2; i++) y4m.Add((byte)(128 + 40 * Math.Cos(i / 9.0)));
        File.WriteAllBytes(quelle, y4m.ToArray());
        Werkzeug("avifenc", ["-a", "film-grain-test=1", "--min", "30", "--max", "30", quelle, avif]);
        byte[] strom = Mdat(File.ReadAllBytes(avif));
        File.WriteAllBytes(obu, [0x12, 0x00, .. strom]);
        Werkzeug("dav1d", ["-q", "--filmgrain", "0", "--demuxer", "section5", "-i", obu, "-o", yuv]);

        Av1DecodedFrame? eigenes = Av1Reconstruction.Decode(strom, out string? grund);

        Assert.True(eigenes is not null, grund);
        byte[] referenz = File.ReadAllBytes(yuv);
        var eigene = new List<byte>();
        for (int e = 0; e < 3; e++)
            for (int y = 0; y < (e == 0 ? h : h / 2); y++)
                for (int x = 0; x < (e == 0 ? w : w / 2); x++)
                    eigene.Add((byte)eigenes.Planes[e].At(x, y));
        Assert.Equal(referenz, eigene.ToArray());
    }

    [Fact]
    public void Heif_CollectionOverManyProperties_KeepsPrimarySize()
    {
        // 70 widths give more than 127 distinct properties (hvcC and ispe per width), so the
        // last item's associations need ipma's 16-bit entries.
        var bilder = new List<RgbaImage>();
        for (int i = 1; i <= 70; i++)
            bilder.Add(new RgbaImage(16 * i, 16, Enumerable.Repeat((byte)200, 16 * i * 16 * 4).ToArray()));

        byte[] heif = HeifEncoder.EncodeCollection(bilder, primaryIndex: 69);

        Assert.Equal(1120, Rasterbild.Dekodiere(Rasterformat.Heif, heif).Width);
    }

    private static void Block(List<byte> ziel, string typ, byte[] inhalt)
    {
        var kopf = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(kopf, inhalt.Length);
        Encoding.ASCII.GetBytes(typ, 0, 4, kopf, 4);
        ziel.AddRange(kopf);
        ziel.AddRange(inhalt);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.Compute([.. kopf[4..], .. inhalt]));
        ziel.AddRange(crc);
    }

    private static byte[] Mdat(byte[] avif)
    {
        for (int pos = 0; pos + 8 <= avif.Length;)
        {
            int groesse = BinaryPrimitives.ReadInt32BigEndian(avif.AsSpan(pos));
            if (Encoding.ASCII.GetString(avif, pos + 4, 4) == "mdat")
                return avif[(pos + 8)..(groesse == 0 ? avif.Length : pos + groesse)];
            pos += groesse;
        }
        throw new InvalidDataException("no mdat box");
    }

    private static void Werkzeug(string programm, string[] argumente)
    {
        var start = new ProcessStartInfo(programm, argumente) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using Process p = Process.Start(start)!;
        Task<string> ausgabe = p.StandardOutput.ReadToEndAsync();
        string fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{programm}: {fehler}{ausgabe.Result}");
    }

    private sealed class Ordner : IDisposable
    {
        private readonly string _pfad = Directory.CreateTempSubdirectory("mend-d-").FullName;

        public string Datei(string name) => Path.Combine(_pfad, name);

        public void Dispose() => Directory.Delete(_pfad, true);
    }
}

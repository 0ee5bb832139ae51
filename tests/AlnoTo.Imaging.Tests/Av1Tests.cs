/*
 * Checks the AV1 decoder and encoder against external command-line tools: avifenc turns a
 * generated Y4M frame into AVIF, the decoder reads the OBUs from its mdat box, and every plane is
 * compared with what avifdec or dav1d writes. Encoder output goes the other way, to dav1d and to
 * the own decoder, and then back to RGBA, which must match exactly when lossless and pass a PSNR
 * bound otherwise. Helpers generate and read Y4M, extract mdat, run each tool with redirected
 * output and keep all files in a temporary folder deleted after the test. The tools must be found
 * on the path, and a non-zero exit fails the test.
 */
using System.Diagnostics;
using System.Text;
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

/// <summary>
/// The AV1 family against the Debian tools: AVIF files written by avifenc (libavif-bin) are decoded
/// through Av1Reconstruction and compared sample for sample with avifdec's output (AV1 decoding is
/// exact, lossy or not); Av1Encoder's streams are decoded by dav1d (dav1d) and by the family.
/// </summary>
public class Av1Tests
{
    [Theory]
    // 4:2:0 8 bit, 150x70 over two tile columns, base_q_idx 60 (last of q-context 1), CDEF across
    // the tile edge and Wiener restoration.
    [InlineData(150, 70, 1, 1, false, 8, "-s 2 --min 15 --max 15 --tilecolslog2 1 -a enable-cdef=1 -a enable-restoration=1")]
    // 4:4:4 lossless: Walsh-Hadamard path, q-context 0.
    [InlineData(40, 24, 0, 0, false, 8, "--lossless")]
    // 4:2:2 10 bit, base_q_idx 180 (q-context 3): 10-bit tables, deblocking, CDEF with the 4:2:2
    // chroma direction.
    [InlineData(40, 24, 1, 0, false, 10, "--min 45 --max 45 -a enable-cdef=1")]
    // Monochrome 12 bit, base_q_idx 120 (last of q-context 2).
    [InlineData(48, 40, 1, 1, true, 12, "--min 30 --max 30 -a enable-cdef=1")]
    public void Avif_FromAvifenc_DecodesLikeAvifdec(int w, int h, int subX, int subY, bool mono, int bitDepth, string optionen)
    {
        // Disposing removes the folder with all its files, even when an assertion fails.
        using var ordner = new Ordner();
        string quelle = ordner.Datei("quelle.y4m"), avif = ordner.Datei("bild.avif"), referenz = ordner.Datei("referenz.y4m");
        File.WriteAllBytes(quelle, Y4m(w, h, subX, subY, mono, bitDepth));
        // The option string is split at single spaces, so each option and value becomes its own
        // argument, with input and output paths last.
        Werkzeug("avifenc", [.. optionen.Split(' '), quelle, avif]);
        Werkzeug("avifdec", [avif, referenz]);

        // No alpha and no metadata: the mdat box holds only the colour item's OBUs.
        Av1DecodedFrame? bild = Av1Reconstruction.Decode(Mdat(File.ReadAllBytes(avif)), out string? grund);

        // On failure the decoder's reason string becomes the assertion message.
        Assert.True(bild is not null, grund);
        // Width, height, bit depth and monochrome flag must match the parameters the source frame
        // was generated with.
        Assert.Equal((w, h, bitDepth, mono), (bild.Width, bild.Height, bild.BitDepth, bild.Monochrome));
        // avifdec's Y4M is compared plane by plane and sample for sample, with no tolerance.
        GleicheEbenen(LiesY4m(File.ReadAllBytes(referenz)), bild);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Av1Encoder_Stream_Dav1dDecodesLikeOwnDecoder(bool verlustfrei)
    {
        RgbaImage quelle = Farbbild(56, 40);
        Av1EncodeResult ergebnis = Av1Encoder.Encode(quelle,
            verlustfrei ? new Av1EncodeOptions(0, Av1ChromaFormat.Yuv420, true, true, 8) : null);

        using var ordner = new Ordner();
        string obu = ordner.Datei("strom.obu"), y4m = ordner.Datei("dav1d.y4m");
        // dav1d's section 5 reader splits temporal units at temporal delimiters, so one leads the stream.
        File.WriteAllBytes(obu, [0x12, 0x00, .. ergebnis.Bitstream]);
        Werkzeug("dav1d", ["-q", "--demuxer", "section5", "-i", obu, "-o", y4m]);

        // The own decoder gets the bitstream without the two prefixed bytes written for dav1d.
        Av1DecodedFrame? eigenes = Av1Reconstruction.Decode(ergebnis.Bitstream, out string? grund);
        Assert.True(eigenes is not null, grund);
        // dav1d's planes must equal the own decoder's, so both read the stream the same way.
        GleicheEbenen(LiesY4m(File.ReadAllBytes(y4m)), eigenes);

        byte[] rgba = Av1Reconstruction.ToRgba(eigenes).Pixels.ToArray();
        if (verlustfrei)
        {
            // Lossless coding must bring back every byte, alpha included.
            Assert.Equal(quelle.Pixels.ToArray(), rgba);
        }
        else
        {
            // The blue saw tooth loses most at its steps under 4:2:0.
            Assert.True(Psnr(quelle.Pixels.ToArray(), rgba) > 28, "PSNR " + Psnr(quelle.Pixels.ToArray(), rgba));
        }
    }

    [Fact]
    public void Av1Encoder_Lossless12Bit_DecodesAt12Bit()
    {
        // Lossless forces 4:4:4, which at 12 bits needs profile 2.
        var p = new byte[24 * 16 * 4];
        // Every fourth byte is opaque alpha; colour bytes follow i*37 mod 251 (37, 74, 111 ...),
        // so neighbouring samples differ widely.
        for (int i = 0; i < p.Length; i++) p[i] = i % 4 == 3 ? (byte)255 : (byte)(i * 37 % 251);
        var bild = new RgbaImage(24, 16, p);

        // The source is 8-bit RGBA but the stream is coded at 12 bits; the exact comparison after
        // ToRgba shows that path loses nothing.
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
        // Sample x of each row is 16 + x*219/47 in integer arithmetic, so luma rises from 16 at x
        // = 0 to 235 at x = 47, the whole limited range.
        for (int i = 0; i < w * h; i++) y4m.Add((byte)(16 + i % w * 219 / (w - 1)));
        File.WriteAllBytes(quelle, y4m.ToArray());
        Werkzeug("avifenc", ["--min", "0", "--max", "0", quelle, avif]);
        Werkzeug("avifdec", ["--depth", "16", avif, png]);

        RgbaImage? eigenes = Av1Reconstruction.DecodeToRgba(Mdat(File.ReadAllBytes(avif)), out string? grund);
        RgbaImage referenz = PngDecoder.Decode(File.ReadAllBytes(png));

        Assert.True(eigenes is not null, grund);
        // Each RGBA byte may differ by one, allowing for rounding differences between the two
        // conversions.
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
        // Luma is a diagonal sine wave around 128.
        for (int i = 0; i < w * h; i++) y4m.Add((byte)(128 + 60 * Math.Sin(i % w / 7.0 + i / w / 13.0)));
        // w*h/2 bytes fill both 4:2:0 chroma planes: each is 24x20 = 480 samples, 960 in all.
        for (int i = 0; i < w * h / 2; i++) y4m.Add((byte)(128 + 40 * Math.Cos(i / 9.0)));
        File.WriteAllBytes(quelle, y4m.ToArray());
        Werkzeug("avifenc", ["-a", "film-grain-test=1", "--min", "30", "--max", "30", quelle, avif]);
        byte[] strom = Mdat(File.ReadAllBytes(avif));
        File.WriteAllBytes(obu, [0x12, 0x00, .. strom]);
        // --filmgrain 0 makes dav1d write the frame without synthesised grain, which is what the
        // own decoder returns.
        Werkzeug("dav1d", ["-q", "--filmgrain", "0", "--demuxer", "section5", "-i", obu, "-o", yuv]);

        Av1DecodedFrame? eigenes = Av1Reconstruction.Decode(strom, out string? grund);

        Assert.True(eigenes is not null, grund);
        byte[] referenz = File.ReadAllBytes(yuv);
        var eigene = new List<byte>();
        // dav1d's raw output is planar 8-bit Y, then U, then V, so the own planes are written in
        // the same order and sizes before the byte-wise comparison.
        for (int e = 0; e < 3; e++)
            for (int y = 0; y < (e == 0 ? h : h / 2); y++)
                for (int x = 0; x < (e == 0 ? w : w / 2); x++)
                    eigene.Add((byte)eigenes.Planes[e].At(x, y));
        Assert.Equal(referenz, eigene.ToArray());
    }

    private static void GleicheEbenen((int W, int H, int SubX, int SubY, int[][] Ebenen) referenz, Av1DecodedFrame bild)
    {
        Assert.Equal((referenz.W, referenz.H), (bild.Width, bild.Height));
        // A monochrome frame must come with exactly one reference plane, any other with three.
        Assert.Equal(referenz.Ebenen.Length, bild.Monochrome ? 1 : 3);
        for (int ebene = 0; ebene < referenz.Ebenen.Length; ebene++)
        {
            int sx = ebene == 0 ? 0 : referenz.SubX, sy = ebene == 0 ? 0 : referenz.SubY;
            // Chroma planes take the reference's subsampling with sizes rounded up, the same rule
            // Y4m uses to write them.
            int w = (referenz.W + sx) >> sx, h = (referenz.H + sy) >> sy;
            var eigene = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    eigene[y * w + x] = bild.Planes[ebene].At(x, y);
            Assert.Equal(referenz.Ebenen[ebene], eigene);
        }
    }

    /// <summary>A Y4M frame with smooth waves, a chequer edge and noise, so many intra tools are used.</summary>
    private static byte[] Y4m(int w, int h, int subX, int subY, bool mono, int bitDepth)
    {
        // A fixed seed keeps the noise, and so each test's input, the same on every run.
        var zufall = new Random(7);
        // Waveforms are designed in 8-bit units and multiplied by skala: at 10 bits, 128 becomes
        // 512 and max is 1023.
        int max = (1 << bitDepth) - 1, skala = 1 << (bitDepth - 8);
        var daten = new List<byte>();
        string farbraum = mono ? "mono" : subX == 0 ? "444" : subY == 0 ? "422" : "420";
        // Above 8 bits the colour tag gets the bit depth, with a p before it except for mono:
        // C422p10, Cmono12, and plain C420 at 8 bits.
        daten.AddRange(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{w} H{h} F25:1 Ip A1:1 C{farbraum}{(bitDepth > 8 ? (mono ? "" : "p") + bitDepth : "")}\nFRAME\n"));
        void Ebene(int pw, int ph, Func<int, int, double> wert)
        {
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                {
                    int v = Math.Clamp((int)(wert(x, y) * skala), 0, max);
                    daten.Add((byte)v);
                    // Samples above 8 bits take two bytes, low byte first.
                    if (bitDepth > 8) daten.Add((byte)(v >> 8));
                }
        }
        // Luma is a sine wave, plus 40 on alternate 16x16 squares, plus noise from -12 to 12.
        Ebene(w, h, (x, y) => 128 + 60 * Math.Sin(x / 7.0 + y / 13.0) + ((x / 16 + y / 16) % 2 == 1 ? 40 : 0) + zufall.Next(-12, 13));
        if (!mono)
        {
            // Chroma sizes round up: width 150 with subX 1 gives 75, an odd width of 41 would give
            // 21.
            int cw = (w + subX) >> subX, ch = (h + subY) >> subY;
            Ebene(cw, ch, (x, y) => 128 + 50 * Math.Sin((x + y) / 6.0));
            Ebene(cw, ch, (x, y) => 128 - 40 * Math.Cos(x / 4.0));
        }
        return [.. daten];
    }

    private static (int W, int H, int SubX, int SubY, int[][] Ebenen) LiesY4m(byte[] datei)
    {
        // The header is the first line; its space-separated tokens each start with a letter naming
        // the field.
        int zeile = Array.IndexOf(datei, (byte)'\n');
        string[] kopf = Encoding.ASCII.GetString(datei, 0, zeile).Split(' ');
        int w = int.Parse(kopf.First(t => t[0] == 'W')[1..]), h = int.Parse(kopf.First(t => t[0] == 'H')[1..]);
        // Without a C token the layout counts as 420.
        string farbraum = kopf.FirstOrDefault(t => t[0] == 'C')?[1..] ?? "420";
        bool mono = farbraum.StartsWith("mono");
        // Mono gets SubX 1 and SubY 1, but only its single luma plane is read, so these values do
        // not affect it.
        int subX = farbraum.StartsWith("444") ? 0 : 1, subY = farbraum.StartsWith("420") || mono ? 1 : 0;
        // 420jpeg, 422, 420p10, mono12 ...: a layout that ends in 10 or 12 has two bytes a sample.
        int bytes = farbraum.EndsWith("10") || farbraum.EndsWith("12") ? 2 : 1;
        // Skips the FRAME line, including any parameters on it, to reach the first sample.
        int pos = Array.IndexOf(datei, (byte)'\n', zeile + 1) + 1;
        var ebenen = new int[mono ? 1 : 3][];
        for (int e = 0; e < ebenen.Length; e++)
        {
            int pw = e == 0 ? w : (w + subX) >> subX, ph = e == 0 ? h : (h + subY) >> subY;
            ebenen[e] = new int[pw * ph];
            for (int i = 0; i < pw * ph; i++, pos += bytes)
                ebenen[e][i] = bytes == 2 ? datei[pos] | datei[pos + 1] << 8 : datei[pos];
        }
        return (w, h, subX, subY, ebenen);
    }

    private static byte[] Mdat(byte[] avif)
    {
        // Walks the top-level boxes: each starts with a big-endian 32-bit size that covers the
        // whole box, then a four-letter type.
        for (int pos = 0; pos + 8 <= avif.Length;)
        {
            int groesse = (avif[pos] << 24) | (avif[pos + 1] << 16) | (avif[pos + 2] << 8) | avif[pos + 3];
            if (Encoding.ASCII.GetString(avif, pos + 4, 4) == "mdat")
                return avif[(pos + 8)..(groesse == 0 ? avif.Length : pos + groesse)];
            pos += groesse;
        }
        // Reaching the end without an mdat box fails the test.
        throw new InvalidDataException("no mdat box");
    }

    private static RgbaImage Farbbild(int w, int h)
    {
        var p = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Red is a sine along x, green a cosine along y and blue a saw tooth (3x + 2y) mod
                // 256, all fully opaque.
                p[i] = (byte)(128 + 100 * Math.Sin(x / 9.0));
                p[i + 1] = (byte)(128 + 90 * Math.Cos(y / 6.0));
                p[i + 2] = (byte)((x * 3 + y * 2) % 256);
                p[i + 3] = 255;
            }
        return new RgbaImage(w, h, p);
    }

    private static double Psnr(byte[] a, byte[] b)
    {
        double summe = 0;
        int n = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // Alpha, every fourth byte, is left out of the error.
            if (i % 4 == 3) continue;
            summe += (a[i] - b[i]) * (a[i] - b[i]);
            n++;
        }
        // Gives 10*log10(255² / MSE) with MSE = summe / n; the 1e-9 floor turns identical images
        // into a large finite value instead of a division by zero.
        return 10 * Math.Log10(255.0 * 255 * n / Math.Max(summe, 1e-9));
    }

    private static void Werkzeug(string programm, string[] argumente)
    {
        var start = new ProcessStartInfo(programm, argumente) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using Process p = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end on this
        // thread, so a tool that writes much to either pipe cannot stall on a full buffer before
        // exiting.
        Task<string> ausgabe = p.StandardOutput.ReadToEndAsync();
        string fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{programm}: {fehler}{ausgabe.Result}");
    }

    private sealed class Ordner : IDisposable
    {
        /// <summary>
        /// Each instance gets its own fresh temporary folder whose name starts with av1-.
        /// </summary>
        private readonly string _pfad = Directory.CreateTempSubdirectory("av1-").FullName;

        public string Datei(string name) => Path.Combine(_pfad, name);

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public void Dispose() => Directory.Delete(_pfad, true);
    }
}

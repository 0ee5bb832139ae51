/*
 * Checks the library's WebP decoder and encoder against the webp command-line tools. Each test
 * builds a synthetic picture with Bild, writes it as PNG through the library's own PngEncoder, and
 * runs cwebp, img2webp, webpmux, webpinfo or dwebp through Run in a scratch directory. dwebp's PAM
 * output serves as the reference: the library's decode must match it byte for byte, and lossy
 * encodes are judged by PSNR against cwebp. Helpers reuse fixed file names such as in.png,
 * out.webp and ref.webp, so each call overwrites the previous file. xUnit makes a new instance per
 * test, so every test gets its own directory.
 */
using System.Diagnostics;
using System.Text;
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

/// <summary>
/// Lossy and animated WebP against the reference tools of Debian's package webp (cwebp, dwebp,
/// img2webp, webpmux, webpinfo): files are made in the test, the reference decode comes from dwebp.
/// </summary>
public sealed class WebPLossyTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to the prefix, so separate test instances never
    /// share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("webp-tests-").FullName;

    /// <summary>
    /// The recursive delete removes every tool output, including files left behind by a failed
    /// assertion.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// 77 and 45 are not multiples of 16, so partial VP8 macroblocks at the right and bottom edges
    /// are decoded as well as the inner ones.
    /// </summary>
    [Theory]
    [InlineData("-q 75")] // normal loop filter, four segments
    [InlineData("-q 30 -nostrong -sharpness 4")] // simple loop filter
    [InlineData("-q 100 -f 0 -segments 1 -m 0")] // no loop filter, large coefficients
    public void Lossy_FromCwebp_DecodesLikeDwebp(string options)
    {
        // Noise is off, leaving gradients, the disc and the hard-edged squares for the loop
        // filters to work on.
        RgbaImage bild = Bild(77, 45, alpha: false, rauschen: false);
        byte[] webp = Cwebp(bild, options);

        RgbaImage erwartet = Dwebp(webp);
        RgbaImage dekodiert = Rasterbild.Dekodiere(Rasterformat.WebP, webp);

        // A VP8 decoder is exact; the 9-3-3-1 chroma upsampling gives dwebp's RGB exactly too.
        Assert.True(Gleich(erwartet, dekodiert), $"PSNR {Psnr(erwartet, dekodiert):F1} dB");
        Assert.Equal((77, 45), Rasterbild.Masse(webp));
    }

    /// <summary>
    /// muster 0 and 1 replace alpha with ramps along x or y, and 2 keeps Bild's own alpha. The
    /// expected filter is checked in the ALPH header first, so each row really covers the filter
    /// path its comment names.
    /// </summary>
    [Theory]
    [InlineData("-q 60 -alpha_filter best", 0, 1)] // alpha as a VP8L stream, horizontal filter
    [InlineData("-q 60 -alpha_filter best", 1, 2)] // vertical filter
    [InlineData("-q 60 -alpha_q 50 -alpha_filter best", 2, 3)] // gradient filter
    [InlineData("-q 60 -alpha_method 0", 2, 0)] // raw alpha
    public void LossyWithAlpha_KeepsAlphaLikeDwebp(string options, int muster, int filter)
    {
        RgbaImage bild = Bild(40, 24, alpha: true);
        byte[] p = bild.Pixels.ToArray();
        // For example, muster 0 gives alpha 0 at x = 0 and 39·255/39 = 255 at x = 39; muster 1
        // reaches 255 at y = 23.
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 40; x++)
                if (muster < 2)
                    p[(y * 40 + x) * 4 + 3] = (byte)(muster == 0 ? x * 255 / 39 : y * 255 / 23);
        byte[] webp = Cwebp(new RgbaImage(40, 24, p), options);
        // The ALPH chunk's header byte names the filter that cwebp chose (bits 2-3).
        int alph = Encoding.ASCII.GetString(webp).IndexOf("ALPH", StringComparison.Ordinal);
        // The header byte sits 8 bytes past the fourcc, after the tag and the four-byte chunk
        // size.
        Assert.Equal(filter, (webp[alph + 8] >> 2) & 3);

        RgbaImage erwartet = Dwebp(webp);
        RgbaImage dekodiert = WebPDecoder.Decode(webp);

        // Alpha is compared on its own first, so a mismatch there fails before the full RGBA
        // comparison.
        Assert.Equal(Alpha(erwartet), Alpha(dekodiert));
        Assert.True(Gleich(erwartet, dekodiert), $"PSNR {Psnr(erwartet, dekodiert):F1} dB");
    }

    /// <summary>
    /// webpmux extracts frame 1 as a standalone file, whose dwebp decode is the reference. The
    /// library is given the whole animation and must return that first frame.
    /// </summary>
    [Fact]
    public void Animation_FirstFrameIsDecoded()
    {
        string a = Schreibe("a.png", Png(Bild(34, 20, alpha: true)));
        string b = Schreibe("b.png", Png(Invertiert(Bild(34, 20, alpha: true))));
        string anim = Path.Combine(_dir, "anim.webp");
        Run("img2webp", "-lossy", "-q", "60", a, b, "-o", anim);
        string erstes = Path.Combine(_dir, "erstes.webp");
        Run("webpmux", "-get", "frame", "1", anim, "-o", erstes);

        RgbaImage erwartet = Dwebp(File.ReadAllBytes(erstes));
        RgbaImage dekodiert = WebPDecoder.Decode(File.ReadAllBytes(anim));

        Assert.Equal((34, 20), (dekodiert.Width, dekodiert.Height));
        Assert.True(Gleich(erwartet, dekodiert), $"PSNR {Psnr(erwartet, dekodiert):F1} dB");
    }

    [Fact]
    public void EncodeLossy_IsReadByDwebp()
    {
        // Grey noise on the left, where the 16×16 modes win (their Y2 block carries the DCs),
        // smooth colour on the right, where the 4×4 modes win.
        RgbaImage bild = Bild(45, 37, alpha: false, rauschen: false, felder: false);
        byte[] p = bild.Pixels.ToArray();
        uint zufall = 12345;
        // The generator has the same constants as Bild's. Only columns 0 to 23 of each row get
        // noise, written as one byte to R, G and B, so it is grey.
        for (int i = 0; i < 45 * 37; i++)
        {
            zufall = zufall * 1103515245 + 12345;
            if (i % 45 < 24)
                p[i * 4] = p[i * 4 + 1] = p[i * 4 + 2] = (byte)(zufall >> 24);
        }
        bild = new RgbaImage(45, 37, p);
        byte[] webp = WebPEncoder.EncodeLossy(bild, 75);

        RgbaImage referenz = Dwebp(webp);

        // dwebp and the part's own decoder read the same picture, and it is about as close to the
        // source as cwebp's at the same quality.
        Assert.True(Gleich(referenz, WebPDecoder.Decode(webp)));
        // This is the baseline: cwebp at q 75 on the same source, decoded by dwebp. The library's
        // encode may be up to 2 dB below it.
        double cwebp = Psnr(bild, Dwebp(Cwebp(bild, "-q 75")));
        Assert.True(Psnr(bild, referenz) >= cwebp - 2, $"PSNR {Psnr(bild, referenz):F1} dB, cwebp {cwebp:F1} dB");
    }

    [Fact]
    public void EncodeLossless_IsReadByDwebpExactly()
    {
        RgbaImage bild = Bild(45, 37, alpha: true);
        // Lossless output must come back from dwebp identical to the source in every channel,
        // alpha included.
        byte[] webp = WebPEncoder.EncodeLossless(bild);
        Assert.Equal(bild.Pixels.ToArray(), Dwebp(webp).Pixels.ToArray());
    }

    [Fact]
    public void EncodeAnimation_IsReadByWebpmux()
    {
        RgbaImage erstes = Bild(20, 12, alpha: true);
        RgbaImage zweites = Invertiert(erstes);
        // The frame durations of 100 and 250 are written but not checked here. Only the frame
        // count, frame 2's pixels and the first frame's decode are checked.
        string datei = Schreibe("anim.webp", WebPEncoder.EncodeAnimation([new AnimationFrame(erstes, 100), new AnimationFrame(zweites, 250)]));

        // Run returns stdout and stderr together, so the messages are found on either stream.
        Assert.Contains("No error detected", Run("webpinfo", datei));
        string info = Run("webpmux", "-info", datei);
        Assert.Contains("Number of frames: 2", info);
        string bild2 = Path.Combine(_dir, "bild2.webp");
        Run("webpmux", "-get", "frame", "2", datei, "-o", bild2);
        Assert.Equal(zweites.Pixels.ToArray(), Dwebp(File.ReadAllBytes(bild2)).Pixels.ToArray());
        // The library's decoder, given an animation, returns only the first frame.
        Assert.Equal(erstes.Pixels.ToArray(), WebPDecoder.Decode(File.ReadAllBytes(datei)).Pixels.ToArray());
    }

    [Fact]
    public void Lossy_DamagedFrameHeader_IsRefused()
    {
        byte[] webp = Cwebp(Bild(16, 16, alpha: false), "-q 50");
        // A plain VP8 fourcc at offset 12 means the file is the simple format. The chunk payload
        // starts at 20, after the 12-byte RIFF header, the tag and the size.
        Assert.Equal("VP8 ", Encoding.ASCII.GetString(webp, 12, 4));

        byte[] startcode = (byte[])webp.Clone();
        // Payload offset 3 is the first byte of the key-frame start code, which follows VP8's
        // three-byte frame tag.
        startcode[20 + 3] = 0;
        Assert.Throws<InvalidDataException>(() => WebPDecoder.Decode(startcode));

        // The first partition claims more bytes than the chunk holds.
        byte[] partition = (byte[])webp.Clone();
        // Byte 2 is the top byte of the 24-bit frame tag, which holds the high bits of the first
        // partition's size.
        partition[20 + 2] = 0xff;
        Assert.Throws<InvalidDataException>(() => WebPDecoder.Decode(partition));
    }

    // --- helpers ---

    /// <summary>Gradients, a disc, hard-edged squares and (optionally) noise; alpha falls to the right in the lower half.</summary>
    private static RgbaImage Bild(int w, int h, bool alpha, bool rauschen = true, bool felder = true)
    {
        var p = new byte[w * h * 4];
        // The fixed seed makes every call with the same arguments give the same pixels. Invertiert
        // and the tests that call Bild twice rely on this.
        uint zufall = 12345;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                zufall = zufall * 1103515245 + 12345;
                // zufall >> 27 lies in 0..31, so the noise lies in -16..15 before clamping.
                int r = (int)(128 + 100 * Math.Sin(x / 5.0) * Math.Cos(y / 7.0)) + (rauschen ? (int)(zufall >> 27) - 16 : 0);
                // A disc around the centre with radius just under h/3; for h = 45, h·h/9 = 225, a
                // radius of 15.
                bool scheibe = (x - w / 2) * (x - w / 2) + (y - h / 2) * (y - h / 2) < h * h / 9;
                // 6×6 cells where the cell coordinates sum to a multiple of 4, forming diagonal
                // bands of near-yellow squares.
                bool feld = felder && (x / 6 + y / 6) % 4 == 0;
                p[i] = feld ? (byte)250 : (byte)Math.Clamp(r, 0, 255);
                p[i + 1] = feld ? (byte)240 : (byte)(x * 255 / w);
                p[i + 2] = feld ? (byte)10 : scheibe ? (byte)255 : (byte)(y * 255 / h);
                // Dividing by w - 1 makes the last column reach exactly 255. The upper half stays
                // opaque.
                p[i + 3] = alpha && y >= h / 2 ? (byte)(x * 255 / (w - 1)) : (byte)255;
            }
        return new RgbaImage(w, h, p);
    }

    private static RgbaImage Invertiert(RgbaImage bild)
    {
        byte[] p = bild.Pixels.ToArray();
        for (int i = 0; i < p.Length; i++)
            if (i % 4 != 3) p[i] = (byte)(255 - p[i]);
        return new RgbaImage(bild.Width, bild.Height, p);
    }

    private static byte[] Png(RgbaImage bild)
    {
        int n = bild.Width * bild.Height;
        var rgb = new byte[n * 3];
        var alpha = new byte[n];
        for (int i = 0; i < n; i++)
        {
            (rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], alpha[i]) = (bild.Pixels[i * 4], bild.Pixels[i * 4 + 1], bild.Pixels[i * 4 + 2], bild.Pixels[i * 4 + 3]);
        }
        // The tools read this PNG as their input, so it must carry alpha as a separate plane.
        return PngEncoder.WriteTrueColor(bild.Width, bild.Height, rgb, 3, alpha);
    }

    private byte[] Cwebp(RgbaImage bild, string options)
    {
        string png = Schreibe("in.png", Png(bild));
        string webp = Path.Combine(_dir, "out.webp");
        // Options are split on single spaces, so an option string with doubled spaces would pass
        // empty arguments.
        Run("cwebp", [.. options.Split(' '), "-quiet", png, "-o", webp]);
        return File.ReadAllBytes(webp);
    }

    /// <summary>dwebp's decode, read from its PAM output (RGBA).</summary>
    private RgbaImage Dwebp(byte[] webp)
    {
        string datei = Schreibe("ref.webp", webp);
        string pam = Path.Combine(_dir, "ref.pam");
        Run("dwebp", "-quiet", datei, "-pam", "-o", pam);
        byte[] daten = File.ReadAllBytes(pam);
        // Only the first 200 bytes are searched for the header. IndexOf + 7 skips the 7 characters
        // of "ENDHDR\n" to the first sample.
        string kopf = Encoding.ASCII.GetString(daten, 0, Math.Min(daten.Length, 200));
        int ende = kopf.IndexOf("ENDHDR\n", StringComparison.Ordinal) + 7;
        // Wert reads the number after a header line's name and space; for example, "WIDTH 77"
        // gives 77.
        int Wert(string name) => int.Parse(kopf.Split('\n').First(z => z.StartsWith(name + " ", StringComparison.Ordinal))[(name.Length + 1)..]);
        int w = Wert("WIDTH"), h = Wert("HEIGHT");
        // Four bytes per pixel are taken because -pam writes RGBA.
        return new RgbaImage(w, h, daten.AsSpan(ende, w * h * 4).ToArray());
    }

    private string Schreibe(string name, byte[] daten)
    {
        string pfad = Path.Combine(_dir, name);
        File.WriteAllBytes(pfad, daten);
        return pfad;
    }

    private static string Run(string programm, params string[] argumente)
    {
        var start = new ProcessStartInfo(programm, argumente) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process prozess = Process.Start(start)!;
        // stderr is read asynchronously while stdout is drained, so a tool writing much to both
        // pipes cannot block on a full buffer.
        Task<string> fehler = prozess.StandardError.ReadToEndAsync();
        string ausgabe = prozess.StandardOutput.ReadToEnd();
        prozess.WaitForExit();
        // A nonzero exit fails the test and shows the tool's stderr.
        Assert.True(prozess.ExitCode == 0, $"{programm} failed: {fehler.Result}");
        return ausgabe + fehler.Result;
    }

    /// <summary>
    /// Compares all four channels, so alpha must match too.
    /// </summary>
    private static bool Gleich(RgbaImage a, RgbaImage b) => a.Pixels.SequenceEqual(b.Pixels);

    private static byte[] Alpha(RgbaImage bild) => Enumerable.Range(0, bild.Width * bild.Height).Select(i => bild.Pixels[i * 4 + 3]).ToArray();

    /// <summary>PSNR over the colour samples (alpha left out).</summary>
    private static double Psnr(RgbaImage a, RgbaImage b)
    {
        Assert.Equal((a.Width, a.Height), (b.Width, b.Height));
        double summe = 0;
        int n = 0;
        for (int i = 0; i < a.Width * a.Height * 4; i++)
        {
            if (i % 4 == 3) continue;
            double d = a.Pixels[i] - b.Pixels[i];
            summe += d * d;
            n++;
        }
        // Identical colours give infinity. A mean squared error of 1 gives 10·log10(65025) ≈ 48.1
        // dB.
        return summe == 0 ? double.PositiveInfinity : 10 * Math.Log10(255.0 * 255.0 * n / summe);
    }
}

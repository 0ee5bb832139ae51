using System.Diagnostics;
using System.Text;
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

/// <summary>
/// The HEVC/HEIF family against the Debian tools: HEIC and AVIF files written by heif-enc
/// (libheif-examples, x265 and aom) are decoded by the family and compared with dec265
/// (libde265-examples, exact YUV planes) and heif-convert (RGBA); the family's HeifEncoder and
/// AvifEncoder files are read back by heif-convert.
/// </summary>
public class HeifTests
{
    [Theory]
    // x265 defaults: 64x64 CTBs, intra NxN, quantisation groups of 32x32 with cu_qp_delta (aq),
    // sign hiding, 32x32 transforms, deblocking and SAO.
    [InlineData(96, 64, false, "", 8)]
    // The picture edge cuts CTBs in both directions.
    [InlineData(200, 136, false, "", 8)]
    // Smooth picture: strong intra smoothing of 32x32 blocks.
    [InlineData(256, 192, true, "", 8)]
    // 4:4:4 with four chroma modes in NxN, and 4:2:2 with pairs of chroma blocks.
    [InlineData(96, 64, false, "chroma=444", 8)]
    [InlineData(96, 64, false, "chroma=422", 8)]
    // Main 10 from a 16-bit PNG.
    [InlineData(96, 64, false, "", 10)]
    // Quantisation groups of 8x8 nested in 32x32 and 16x16 coding quadtree levels.
    [InlineData(200, 136, false, "x265:qg-size=8", 8)]
    // Neither deblocking (PPS) nor SAO (no sao() syntax in the CTUs).
    [InlineData(96, 64, false, "x265:no-deblock=1 x265:no-sao=1", 8)]
    // Lossless: every CU with cu_transquant_bypass, untouched by deblocking and SAO.
    [InlineData(96, 64, false, "lossless", 8)]
    public void Heic_FromHeifEnc_DecodesLikeDec265(int w, int h, bool glatt, string parameter, int bitDepth)
    {
        using var ordner = new Ordner();
        string png = ordner.Datei("quelle.png"), heic = ordner.Datei("bild.heic"), strom = ordner.Datei("strom.265"), yuv = ordner.Datei("referenz.yuv");
        File.WriteAllBytes(png, Png(w, h, glatt, alpha: false, sechzehn: bitDepth > 8));
        var argumente = new List<string> { "-q", glatt ? "30" : "50", "-b", bitDepth.ToString(), "-o", heic, png };
        if (parameter == "lossless")
            argumente.InsertRange(0, ["-L", "-p", "chroma=444"]);
        else if (parameter.Length > 0)
            foreach (string p in parameter.Split(' '))
                argumente.InsertRange(0, ["-p", p]);
        Werkzeug("heif-enc", [.. argumente]);

        (HevcConfiguration konfiguration, byte[] daten) = HevcItem(File.ReadAllBytes(heic));
        File.WriteAllBytes(strom, [.. Mit4ByteLaenge(konfiguration.VideoParameterSets), .. Mit4ByteLaenge(konfiguration.SequenceParameterSets),
            .. Mit4ByteLaenge(konfiguration.PictureParameterSets), .. daten]);
        Werkzeug("libde265-dec265", ["-q", "-n", strom, "-o", yuv]);

        byte[] slice = Nals(daten).First(n => (n[0] >> 1) < 32);
        HevcPictureDecoder.Picture bild = HevcPictureDecoder.DecodePicture(
            konfiguration.SequenceParameterSets[0], konfiguration.PictureParameterSets[0], slice);

        Assert.Equal((w, h, bitDepth), (bild.Width, bild.Height, bild.BitDepth));
        int[] referenz = Samples(File.ReadAllBytes(yuv), bitDepth);
        int[] eigene = [.. bild.Luma, .. bild.Cb ?? [], .. bild.Cr ?? []];
        Assert.Equal(referenz.Length, eigene.Length);
        for (int i = 0; i < eigene.Length; i++)
            Assert.True(eigene[i] == referenz[i], $"sample {i}: {eigene[i]} != {referenz[i]}");
    }

    [Theory]
    // One HEVC item.
    [InlineData(96, 64, false)]
    // Below 64 lines heif-enc codes 80x64 and writes a 1x1 grid (descriptor in idat) that crops
    // to 80x48; the alpha plane is a second grid, tied to the first by auxl.
    [InlineData(80, 48, true)]
    // Coded 152x104: picture and alpha plane are cropped to the ispe size.
    [InlineData(150, 100, true)]
    public void Heic_FromHeifEnc_ThroughRasterbild_MatchesHeifConvert(int w, int h, bool alpha)
    {
        using var ordner = new Ordner();
        string png = ordner.Datei("quelle.png"), heic = ordner.Datei("bild.heic"), referenz = ordner.Datei("referenz.png");
        File.WriteAllBytes(png, Png(w, h, false, alpha, false));
        Werkzeug("heif-enc", ["-q", "60", "-o", heic, png]);
        Werkzeug("heif-convert", [heic, referenz]);

        byte[] daten = File.ReadAllBytes(heic);
        RgbaImage bild = Rasterbild.Dekodiere(Rasterformat.Heif, daten);
        RgbaImage erwartet = PngDecoder.Decode(File.ReadAllBytes(referenz));

        Assert.Equal((w, h), (bild.Width, bild.Height));
        // The planes are exact (see above); only the YUV to RGB conversion differs in rounding.
        Assert.True(Psnr(bild.ToRgbaBytes(), erwartet.ToRgbaBytes(), 3) > 45);
        if (alpha)
            Assert.True(Bilder.MaxAbweichung(Kanal(bild, 3), Kanal(erwartet, 3)) <= 1);
    }

    [Fact]
    public void Heic_Wpp_EntryPointsAfterEmulationPrevention_MatchHeifConvert()
    {
        // heif-enc (x265, WPP) of 320x384 white with circles at the right edge: the CABAC rows that
        // start on white begin with zero runs, so 00 00 03 stands before the later entry points.
        using var ordner = new Ordner();
        string heic = Path.Combine(AppContext.BaseDirectory, "Heif", "wpp.heic"), referenz = ordner.Datei("referenz.png");
        Werkzeug("heif-convert", [heic, referenz]);

        RgbaImage bild = Rasterbild.Dekodiere(Rasterformat.Heif, File.ReadAllBytes(heic));
        Assert.True(Psnr(bild.ToRgbaBytes(), PngDecoder.Decode(File.ReadAllBytes(referenz)).ToRgbaBytes(), 3) > 45);
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("rd")]
    [InlineData("alpha")]
    // 200x136 over 64x64 tiles: a 4x3 grid whose last column and row are cropped.
    [InlineData("grid")]
    public void HeifEncoder_Output_ReadByHeifConvert(string art)
    {
        using var ordner = new Ordner();
        string heic = ordner.Datei("bild.heic"), referenz = ordner.Datei("referenz.png");
        RgbaImage quelle = art == "grid" ? Bild(200, 136, false, false) : Bild(96, 64, false, art == "alpha");
        byte[] datei = art switch
        {
            "rd" => HeifEncoder.Encode(quelle, 30, rateDistortion: true),
            "grid" => HeifEncoder.EncodeGrid(quelle, 64),
            _ => HeifEncoder.Encode(quelle, 26),
        };
        File.WriteAllBytes(heic, datei);
        Werkzeug("heif-convert", [heic, referenz]);

        RgbaImage gelesen = PngDecoder.Decode(File.ReadAllBytes(referenz));
        Assert.Equal((quelle.Width, quelle.Height), (gelesen.Width, gelesen.Height));
        Assert.True(Psnr(quelle.ToRgbaBytes(), gelesen.ToRgbaBytes(), 3) > 30);
        if (art == "alpha")
            Assert.True(Psnr(Kanal(quelle, 3), Kanal(gelesen, 3), 1) > 30);
        // The family's own decoder reads its files as heif-convert does.
        RgbaImage eigene = Rasterbild.Dekodiere(Rasterformat.Heif, datei);
        Assert.True(Psnr(eigene.ToRgbaBytes(), gelesen.ToRgbaBytes(), 3) > 45);
    }

    [Fact]
    public void Avif_FromHeifEnc_WithAlpha_MatchesHeifConvert()
    {
        using var ordner = new Ordner();
        string png = ordner.Datei("quelle.png"), avif = ordner.Datei("bild.avif"), referenz = ordner.Datei("referenz.png");
        File.WriteAllBytes(png, Png(96, 64, false, alpha: true, sechzehn: false));
        Werkzeug("heif-enc", ["-A", "-q", "60", "-o", avif, png]);
        Werkzeug("heif-convert", [avif, referenz]);

        RgbaImage bild = Rasterbild.Dekodiere(Rasterformat.Heif, File.ReadAllBytes(avif));
        RgbaImage erwartet = PngDecoder.Decode(File.ReadAllBytes(referenz));

        Assert.Equal((96, 64), (bild.Width, bild.Height));
        Assert.True(Bilder.MaxAbweichung(bild.ToRgbaBytes(), erwartet.ToRgbaBytes()) <= 1);
    }

    [Fact]
    public void AvifEncoder_WithAlpha_ReadByHeifConvert()
    {
        using var ordner = new Ordner();
        string avif = ordner.Datei("bild.avif"), referenz = ordner.Datei("referenz.png");
        RgbaImage quelle = Bild(80, 48, false, true);
        File.WriteAllBytes(avif, AvifEncoder.Encode(quelle));
        Werkzeug("heif-convert", [avif, referenz]);

        RgbaImage gelesen = PngDecoder.Decode(File.ReadAllBytes(referenz));
        Assert.Equal((80, 48), (gelesen.Width, gelesen.Height));
        Assert.True(Psnr(quelle.ToRgbaBytes(), gelesen.ToRgbaBytes(), 3) > 30);
        Assert.True(Psnr(Kanal(quelle, 3), Kanal(gelesen, 3), 1) > 30);
    }

    [Fact]
    public void Heic_Truncated_IsRefused()
    {
        using var ordner = new Ordner();
        string png = ordner.Datei("quelle.png"), heic = ordner.Datei("bild.heic");
        File.WriteAllBytes(png, Png(96, 64, false, false, false));
        Werkzeug("heif-enc", ["-q", "50", "-o", heic, png]);
        byte[] daten = File.ReadAllBytes(heic);

        // mdat is the last box: cut short, it reaches past the end of the file.
        var ex = Assert.Throws<InvalidDataException>(() => Rasterbild.Dekodiere(Rasterformat.Heif, daten[..^40]));
        Assert.Contains("mdat", ex.Message);
    }

    private static byte[] Kanal(RgbaImage bild, int kanal)
    {
        byte[] rgba = bild.ToRgbaBytes();
        var werte = new byte[rgba.Length / 4];
        for (int i = 0; i < werte.Length; i++)
            werte[i] = rgba[i * 4 + kanal];
        return werte;
    }

    /// <summary>Shapes over a sine pattern, or a smooth ramp; alpha falls along diagonals.</summary>
    private static RgbaImage Bild(int w, int h, bool glatt, bool alpha)
    {
        var p = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                if (glatt)
                    (p[i], p[i + 1], p[i + 2]) = ((byte)((x + y) / 2), (byte)(x * 255 / w), (byte)(128 + y / 8));
                else
                {
                    int r = (int)(128 + 100 * Math.Sin(x / 7.0) * Math.Cos(y / 11.0)), g = x * 255 / (w - 1), b = y * 255 / (h - 1);
                    if ((x / 16 + y / 16) % 3 == 0)
                        (r, g, b) = (255 - r, g / 2, 255 - b);
                    (p[i], p[i + 1], p[i + 2]) = ((byte)r, (byte)g, (byte)b);
                }
                p[i + 3] = alpha ? (byte)(255 * ((x + 2 * y) % 97) / 96) : (byte)255;
            }
        return new RgbaImage(w, h, p);
    }

    private static byte[] Png(int w, int h, bool glatt, bool alpha, bool sechzehn)
    {
        byte[] rgba = Bild(w, h, glatt, alpha).ToRgbaBytes();
        if (sechzehn)
        {
            // Sixteen bits: the low byte carries a fine ramp, so the 10-bit planes use all bits.
            var s = new ushort[w * h * 3];
            for (int i = 0; i < w * h; i++)
                for (int c = 0; c < 3; c++)
                    s[i * 3 + c] = (ushort)(rgba[i * 4 + c] << 8 | (i * 7 + c * 50) & 0xFF);
            return PngEncoder.WriteTrueColor16(w, h, s, 3);
        }
        var rgb = new byte[w * h * 3];
        var a = new byte[w * h];
        for (int i = 0; i < w * h; i++)
        {
            (rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], a[i]) = (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
        }
        return alpha ? PngEncoder.WriteTrueColor(w, h, rgb, 3, a) : PngEncoder.WriteTrueColor(w, h, rgb, 3);
    }

    /// <summary>The hvcC record and the item data of a one-item HEIC (the whole mdat).</summary>
    private static (HevcConfiguration, byte[]) HevcItem(byte[] heic)
    {
        int p = Finde(heic, "hvcC");
        int groesse = Gross(heic, p - 4);
        HevcConfiguration konfiguration = HevcConfiguration.Parse(heic.AsSpan(p + 4, groesse - 8));
        int m = Finde(heic, "mdat");
        return (konfiguration, heic[(m + 4)..(m - 4 + Gross(heic, m - 4))]);
    }

    private static int Finde(byte[] daten, string typ)
    {
        byte[] muster = Encoding.ASCII.GetBytes(typ);
        int p = daten.AsSpan().IndexOf(muster);
        return p >= 4 ? p : throw new InvalidDataException("no " + typ + " box");
    }

    private static int Gross(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

    private static IEnumerable<byte[]> Nals(byte[] daten)
    {
        for (int p = 0; p + 4 <= daten.Length;)
        {
            int n = Gross(daten, p);
            yield return daten[(p + 4)..(p + 4 + n)];
            p += 4 + n;
        }
    }

    private static byte[] Mit4ByteLaenge(IReadOnlyList<byte[]> nals)
    {
        var ausgabe = new List<byte>();
        foreach (byte[] nal in nals)
        {
            ausgabe.AddRange([(byte)(nal.Length >> 24), (byte)(nal.Length >> 16), (byte)(nal.Length >> 8), (byte)nal.Length]);
            ausgabe.AddRange(nal);
        }
        return [.. ausgabe];
    }

    /// <summary>dec265 writes one byte per sample at 8 bits, two (little endian) above.</summary>
    private static int[] Samples(byte[] yuv, int bitDepth)
    {
        if (bitDepth == 8)
            return [.. yuv.Select(b => (int)b)];
        var werte = new int[yuv.Length / 2];
        for (int i = 0; i < werte.Length; i++)
            werte[i] = yuv[2 * i] | yuv[2 * i + 1] << 8;
        return werte;
    }

    private static double Psnr(byte[] a, byte[] b, int kanaele)
    {
        // kanaele 3: the RGB of RGBA arrays; 1: plain arrays.
        double summe = 0;
        int n = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (kanaele == 3 && i % 4 == 3) continue;
            summe += (a[i] - b[i]) * (a[i] - b[i]);
            n++;
        }
        return 10 * Math.Log10(255.0 * 255 * n / Math.Max(summe, 1e-9));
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
        private readonly string _pfad = Directory.CreateTempSubdirectory("heif-").FullName;

        public string Datei(string name) => Path.Combine(_pfad, name);

        public void Dispose() => Directory.Delete(_pfad, true);
    }
}

using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Tests;

// The files in JpegXl/ were written by cjxl 0.7 (Debian libjxl-tools) from PNM pictures whose
// samples are the formulas below: grau, rgb, rgba and rgb16 with `cjxl -d 0 -e 9`, gruppen with
// `cjxl -d 0 -e 9 --modular_group_size=0` (300x140 in six 128x128 groups), verlustbehaftet with
// `cjxl -d 1` from rgb. djxl decodes each lossless file to exactly these samples.
public class JpegXlTests
{
    private static byte[] Datei(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "JpegXl", name));

    private static int Muster8(int x, int y, int c) => (x * x + 3 * y * y + 7 * c + x * y * 5 + c * x) % 256;
    private static int Muster16(int x, int y, int c) => (x * x * 31 + y * 977 + c * 4099 + x * y * 7) % 65536;
    private static int Deckung(int x, int y) => (x * y * 9 + 40) % 256;
    private static int Gruppenmuster(int x, int y, int c) => (x + 2 * y + c * 30 + x * y % 7) % 256;

    [Fact]
    public void Rasterbild_DecodesLosslessJpegXlWithAlpha()
    {
        // Rasterbild.Erkenne asks AniDecoder (hidden strings) before JPEG XL, so the format is named.
        RgbaImage bild = Rasterbild.Dekodiere(Rasterformat.JpegXl, Datei("rgba.jxl"));

        Assert.Equal((24, 16), (bild.Width, bild.Height));
        var erwartet = new byte[24 * 16 * 4];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 24; x++)
            {
                int i = (y * 24 + x) * 4;
                for (int c = 0; c < 3; c++)
                    erwartet[i + c] = (byte)Muster8(x, y, c);
                erwartet[i + 3] = (byte)Deckung(x, y);
            }
        Assert.Equal(erwartet, bild.Pixels.ToArray());
    }

    // grau: one channel; rgb16: 16-bit samples; gruppen: the table of contents and six groups.
    [Theory]
    [InlineData("grau.jxl", 24, 16, 1, 8)]
    [InlineData("rgb16.jxl", 16, 12, 3, 16)]
    [InlineData("gruppen.jxl", 300, 140, 3, 8)]
    public void Decode_GivesTheEncodedSamples(string name, int breite, int hoehe, int farben, int bits)
    {
        JpegXlDecodedImage bild = JpegXlDecoder.Decode(Datei(name));

        Assert.Equal((breite, hoehe, farben, 0, bits),
            (bild.Width, bild.Height, bild.ColourChannels, bild.ExtraChannels, bild.BitsPerSample));
        Func<int, int, int, int> muster = name switch
        {
            "rgb16.jxl" => Muster16,
            "gruppen.jxl" => Gruppenmuster,
            _ => Muster8,
        };
        var erwartet = new int[breite * hoehe * farben];
        for (int y = 0; y < hoehe; y++)
            for (int x = 0; x < breite; x++)
                for (int c = 0; c < farben; c++)
                    erwartet[(y * breite + x) * farben + c] = muster(x, y, c);
        Assert.Equal(erwartet, bild.Samples);
    }

    [Fact]
    public void Decode_TruncatedFile_IsRejected()
    {
        byte[] daten = Datei("rgb.jxl");
        Assert.Throws<InvalidDataException>(() => JpegXlDecoder.Decode(daten.AsSpan(0, daten.Length * 2 / 3)));
        Assert.Throws<InvalidDataException>(() => JpegXlDecoder.Decode(daten.AsSpan(0, 8)));
    }

    [Fact]
    public void Decode_LossyFile_IsRefused()
    {
        var fehler = Assert.Throws<NotSupportedException>(() => JpegXlDecoder.Decode(Datei("verlustbehaftet.jxl")));
        Assert.Contains("VarDCT", fehler.Message);
    }
}

using AlnoTo.Pdf.Content;
using AlnoTo.Imaging;


namespace AlnoTo.Layout.Pdf;


/// <summary>
/// Art eines rasterisierenden Bildfilters, der auf die dekodierten RGB-Daten
/// eines PNG-Bilds angewendet wird.
/// </summary>
public enum ImageFilterKind

{


    /// <summary>Graustufen-Umwandlung mit Faktor, interpoliert zwischen 0 und 1.</summary>
    Grayscale,


    /// <summary>Farbinvertierung, mit dem Faktor interpoliert.</summary>
    Invert,


    /// <summary>Helligkeitsanpassung: Farbwerte werden mit dem Faktor multipliziert.</summary>
    Brightness,


    /// <summary>Kontrastanpassung: Abstand zum Mittelwert 128 wird mit dem Faktor multipliziert.</summary>
    Contrast,


    /// <summary>Die Farbsättigung wird mit dem Faktor multipliziert, nur RGB.</summary>
    Saturate,


    /// <summary>Sepia-Ton, mit dem Faktor über die Originalfarben gemischt.</summary>
    Sepia,


    /// <summary>Kasten-Unschärfe mit dem Radius in Pixeln.</summary>
    Blur
}


/// <summary>
/// Ein einzelner Filterschritt samt Stärke. <see cref="ImageColorFilter.Apply"/>
/// wendet die Schritte nacheinander auf das dekodierte RGB-Bild an.
/// </summary>
public sealed record ImageFilterOp(ImageFilterKind Kind, double Amount)
{
}


/// <summary>
/// Bildtransformation — Graustufen, Invertieren, Helligkeit, Kontrast,
/// Sättigung, Sepia und Unschärfe auf einem PNG-Bild.
/// </summary>
public static class ImageColorFilter
{

    /// <summary>
    /// Rohes PNG in die Filter-Pipeline, codiert das Ergebnis wieder in PNG.
    /// Die <paramref name="filters"/> werden in Reihenfolge angewendet.
    /// Der Eingabespeicher bleibt unberührt; ist die Eingabe kein PNG oder
    /// nicht verarbeitbar, wird eine Kopie der Eingabebytes zurückgegeben.
    /// </summary>
    public static byte[] Apply(ReadOnlyMemory<byte> pngOrOtherBytes, IReadOnlyList<ImageFilterOp> filters)
    {
        // Even without filters a fresh array is returned, so the result never shares memory with
        // the input.
        if (filters == null || filters.Count == 0)
        {
            return pngOrOtherBytes.ToArray();
        }


        PngDecodedSamples decoded;


        try
        {
            ReadOnlySpan<byte> span = pngOrOtherBytes.Span;


            // At least eight bytes are required, but only the first four signature bytes are
            // compared. Non-PNG data is passed through instead of failing.
            if (span.Length < 8 || span[0] != 137 || span[1] != 80 || span[2] != 78 || span[3] != 71) // 0x89 'P' 'N' 'G'
            {
                // Kein PNG — unveränderte Bytes zurück.
                return pngOrOtherBytes.ToArray();
            }


            PngImage png = PngImage.Parse(pngOrOtherBytes);
            decoded = png.DecodeSamples();
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Only these three exception types lead to a pass-through; any other exception from
            // parsing or decoding propagates.
            return pngOrOtherBytes.ToArray();
        }


        (byte[]? rgb, int w, int h) = ToRgb(decoded);


        // null means an unsupported colour form or a size over the pixel cap.
        if (rgb == null)
        {
            return pngOrOtherBytes.ToArray();
        }


        // Each filter changes rgb in place in list order, so order matters. With pixel 100,
        // Brightness 2 and then Contrast 0.5 give 164, while the reverse order gives 228.
        foreach (ImageFilterOp f in filters)
        {
            if (f.Kind == ImageFilterKind.Blur)
            {
                ApplyBlur(rgb, w, h, f.Amount);
            }
            else
            {
                ApplyOne(rgb, f);
            }
        }


        try
        {
            // The result is always written as 3-channel truecolour, so grey and indexed sources
            // come back as RGB PNGs.
            return PngEncoder.WriteTrueColor(w, h, rgb, 3);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            return pngOrOtherBytes.ToArray();
        }
    }


    #region RGB-Umwandlung


    /// <summary>
    /// Gewinnt eine dichte RGB24-Plane aus den dekodierten PNG-Samples in
    /// Farb-, Grau- oder Indexfarb-Form. Für andere Formen und für Bilder
    /// über 64 Mpx wird <c>(null, 0, 0)</c> geliefert; der Aufrufer gibt dann
    /// die Eingabebytes unverändert zurück.
    /// </summary>
    private static (byte[]? Rgb, int Width, int Height) ToRgb(PngDecodedSamples s)
    {
        int w = s.Width;
        int h = s.Height;


        // The product is computed in long so that w*h cannot overflow before the check. The cap
        // keeps w*h*3 at most 192,000,000, which is inside int range for the allocation below.
        if ((long)w * h > 64_000_000L || w <= 0 || h <= 0)
        {
            return (null, 0, 0);
        }


        byte[] rgb = new byte[w * h * 3];


        if (s.ColorSpace == PngColorSpace.Truecolor)
        {
            // Color is assumed to be packed 3 bytes per pixel. If it is shorter, the remaining
            // pixels stay black.
            System.Array.Copy(s.Color, rgb, Math.Min(rgb.Length, s.Color.Length));
            return (rgb, w, h);
        }


        if (s.ColorSpace == PngColorSpace.Gray)
        {
            // One byte per pixel is read, and pixels beyond the end of Color stay black.
            for (int i = 0; i < w * h && i < s.Color.Length; i++)
            {
                byte v = s.Color[i];
                rgb[i * 3] = v;
                rgb[i * 3 + 1] = v;
                rgb[i * 3 + 2] = v;
            }


            return (rgb, w, h);
        }


        if (s.ColorSpace == PngColorSpace.Indexed)
        {
            byte[]? pal = s.Palette;


            // An indexed image without a palette falls through to the unsupported result.
            if (pal != null)
            {
                for (int i = 0; i < w * h && i < s.Color.Length; i++)
                {
                    // The palette has 3 bytes per entry, so index 5 starts at byte 15. An index
                    // past the palette's end leaves that pixel black.
                    int ix = s.Color[i] * 3;


                    if (ix + 2 < pal.Length)
                    {
                        rgb[i * 3] = pal[ix];
                        rgb[i * 3 + 1] = pal[ix + 1];
                        rgb[i * 3 + 2] = pal[ix + 2];
                    }
                }


                return (rgb, w, h);
            }
        }


        // Andere Formen werden nicht gefiltert; der Aufrufer gibt die
        // Eingabebytes unverändert zurück.
        return (null, 0, 0);
    }


    #endregion


    #region Pro-Pixel-Filter


    /// <summary>
    /// Wendet einen punktweise operierenden Filter auf die RGB-Plane an.
    /// Mit Ausnahme von <see cref="ImageFilterKind.Blur"/> sind alle Varianten
    /// ein Stelle-pro-Stelle-Abgriff.
    /// </summary>
    private static void ApplyOne(byte[] rgb, ImageFilterOp f)
    {
        // Amount is not clamped. With Lerp, values above 1 overshoot and negative values reverse
        // the effect. The final Clamp keeps every byte within 0..255.
        double amt = f.Amount;


        for (int i = 0; i < rgb.Length; i += 3)
        {
            double r = rgb[i];
            double g = rgb[i + 1];
            double b = rgb[i + 2];


            switch (f.Kind)
            {
                case ImageFilterKind.Grayscale:
                    // The weights sum to 1, so a grey pixel is unchanged. An amount of 1 gives
                    // full grey, and 0 leaves the pixel as it was.
                    double y = 0.2126 * r + 0.7152 * g + 0.0722 * b; // Rec.-709-Luma


                    r = Lerp(r, y, amt);
                    g = Lerp(g, y, amt);
                    b = Lerp(b, y, amt);
                    break;


                case ImageFilterKind.Invert:
                    r = Lerp(r, 255 - r, amt);
                    g = Lerp(g, 255 - g, amt);
                    b = Lerp(b, 255 - b, amt);
                    break;


                case ImageFilterKind.Brightness:
                    r *= amt;
                    g *= amt;
                    b *= amt;
                    break;


                case ImageFilterKind.Contrast:
                    // For example, with amount 2, 100 becomes 72 and 200 becomes 272, which is
                    // clamped to 255.
                    r = (r - 128) * amt + 128;
                    g = (g - 128) * amt + 128;
                    b = (b - 128) * amt + 128;
                    break;


                case ImageFilterKind.Saturate:
                    double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;


                    // Interpolation runs from luma towards the colour: 0 gives grey, 1 keeps the
                    // pixel, and above 1 moves it further from grey.
                    r = Lerp(lum, r, amt);
                    g = Lerp(lum, g, amt);
                    b = Lerp(lum, b, amt);
                    break;


                case ImageFilterKind.Sepia:
                    (r, g, b) = Sepia(r, g, b, amt);
                    break;
            }


            // Rounding and clamping happen after every filter, so chained filters lose precision
            // between steps.
            rgb[i] = Clamp(r);
            rgb[i + 1] = Clamp(g);
            rgb[i + 2] = Clamp(b);
        }
    }


    #endregion


    #region Box-Blur


    /// <summary>
    /// Näherung einer Gauß-Unschärfe durch drei Paare aus horizontalem und
    /// vertikalem Kasten-Weichzeichnen. Der Radius ist <paramref name="radiusPx"/>
    /// gerundet und auf <c>max(w, h)</c> begrenzt.
    /// </summary>
    private static void ApplyBlur(byte[] rgb, int w, int h, double radiusPx)
    {
        // Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4.
        int r = (int)Math.Round(radiusPx);


        // A zero or negative radius, or a 1x1 image, leaves the data untouched.
        if (r <= 0 || (w <= 1 && h <= 1))
        {
            return;
        }


        r = Math.Min(r, Math.Max(w, h));


        // Three horizontal-plus-vertical box passes approximate a Gaussian blur.
        for (int p = 0; p < 3; p++)
        {
            BoxBlurHorizontal(rgb, w, h, r);
            BoxBlurVertical(rgb, w, h, r);
        }
    }


    /// <summary>Horizontales Kasten-Weichzeichnen mit Summierung über das Fenster der Zeile.</summary>
    private static void BoxBlurHorizontal(byte[] rgb, int w, int h, int radius)
    {
        // The row is copied first because results are written back into rgb. Without the copy,
        // later pixels would average values that are already blurred.
        int[] row = new int[w];


        for (int ch = 0; ch < 3; ch++)
        {
            for (int y = 0; y < h; y++)
            {
                int rowBase = y * w * 3;


                for (int x = 0; x < w; x++)
                {
                    row[x] = rgb[rowBase + x * 3 + ch];
                }


                for (int x = 0; x < w; x++)
                {
                    int sum = 0;
                    int count = 0;


                    // The window is clipped at the edges and divided by the real count. For
                    // example, with w=5, r=2 and x=0, only x 0..2 are averaged, so count is 3.
                    int x0 = Math.Max(0, x - radius);
                    int x1 = Math.Min(w - 1, x + radius);


                    for (int xx = x0; xx <= x1; xx++)
                    {
                        sum += row[xx];
                        count++;
                    }


                    // Integer division truncates, so a sum of 5 over 2 gives 2. Repeated passes
                    // can therefore darken the image slightly.
                    rgb[rowBase + x * 3 + ch] = (byte)(sum / count);
                }
            }
        }
    }


    /// <summary>Vertikales Kasten-Weichzeichnen mit Summierung über das Fenster der Spalte.</summary>
    private static void BoxBlurVertical(byte[] rgb, int w, int h, int radius)
    {
        int[] col = new int[h];


        for (int ch = 0; ch < 3; ch++)
        {
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    // The column is copied for the same in-place reason as the row in the
                    // horizontal pass.
                    col[y] = rgb[y * w * 3 + x * 3 + ch];
                }


                for (int y = 0; y < h; y++)
                {
                    int sum = 0;
                    int count = 0;


                    int y0 = Math.Max(0, y - radius);
                    int y1 = Math.Min(h - 1, y + radius);


                    for (int yy = y0; yy <= y1; yy++)
                    {
                        sum += col[yy];
                        count++;
                    }


                    rgb[y * w * 3 + x * 3 + ch] = (byte)(sum / count);
                }
            }
        }
    }


    #endregion


    #region Helfer


    /// <summary>Sepia-Ton, mit <paramref name="a"/> über die Originalfarbe gemischt.</summary>
    private static (double R, double G, double B) Sepia(double r, double g, double b, double a)
    {
        // Rows of the sepia matrix sum to more than 1 (0.393+0.769+0.189=1.351), so bright pixels
        // clip. At amount 1, white becomes 255, 255, 239.
        double nr = 0.393 * r + 0.769 * g + 0.189 * b;
        double ng = 0.349 * r + 0.686 * g + 0.168 * b;
        double nb = 0.272 * r + 0.534 * g + 0.131 * b;


        return (Lerp(r, nr, a), Lerp(g, ng, a), Lerp(b, nb, a));
    }


    private static double Lerp(double from, double to, double t) { return from + ((to - from) * t); }


    /// <summary>
    /// The value is rounded half to even and then clamped, so -3.2 gives 0, 255.6 gives 255 and
    /// 127.5 gives 128.
    /// </summary>
    private static byte Clamp(double v) { return (byte)System.Math.Clamp((int)System.Math.Round(v), 0, 255); }


    #endregion
}

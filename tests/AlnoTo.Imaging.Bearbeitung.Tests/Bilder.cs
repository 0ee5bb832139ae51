/*
 * Builds small RGBA test images in memory and turns them into encoded PNG or JPEG bytes or into
 * simple measurements. Every image stores four bytes per pixel, red, green, blue and alpha, row by
 * row, so pixel (x, y) starts at (y * width + x) * 4, and every pixel these builders write is
 * opaque. The encoders receive colour and alpha arrays copied out of that layout.
 */
using AlnoTo.Imaging;

namespace AlnoTo.Imaging.Bearbeitung.Tests;

/// <summary>Small test pictures made by the tests themselves.</summary>
internal static class Bilder
{
    public static RgbaImage Flach(int width, int height, byte r, byte g, byte b)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = r;
            pixels[i + 1] = g;
            pixels[i + 2] = b;
            pixels[i + 3] = 255;
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>Left half dark, right half bright: one vertical edge.</summary>
    public static RgbaImage Kante(int width, int height, byte dunkel, byte hell)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            // For an odd width the dark half is one column narrower: width 5 gives dark columns 0
            // and 1 only.
            byte v = x < width / 2 ? dunkel : hell;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>Every pixel different: red counts x, green counts y.</summary>
    public static RgbaImage Raster(int width, int height)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            // The byte casts wrap above 255, so red and green repeat every 256 columns or rows.
            pixels[i] = (byte)x;
            pixels[i + 1] = (byte)y;
            pixels[i + 2] = 100;
            pixels[i + 3] = 255;
        }
        return new RgbaImage(width, height, pixels);
    }

    public static byte[] Png(RgbaImage image)
    {
        int n = image.Width * image.Height;
        byte[] rgb = new byte[n * 3];
        // PNG receives alpha as a separate plane next to the RGB bytes, while the JPEG path below
        // drops alpha entirely.
        byte[] alpha = new byte[n];
        for (int i = 0; i < n; i++)
        {
            rgb[i * 3] = image.Pixels[i * 4];
            rgb[i * 3 + 1] = image.Pixels[i * 4 + 1];
            rgb[i * 3 + 2] = image.Pixels[i * 4 + 2];
            alpha[i] = image.Pixels[i * 4 + 3];
        }
        return PngEncoder.WriteTrueColor(image.Width, image.Height, rgb, 3, alpha);
    }

    public static byte[] Jpeg(RgbaImage image)
    {
        int n = image.Width * image.Height;
        byte[] rgb = new byte[n * 3];
        for (int i = 0; i < n; i++)
        {
            rgb[i * 3] = image.Pixels[i * 4];
            rgb[i * 3 + 1] = image.Pixels[i * 4 + 1];
            rgb[i * 3 + 2] = image.Pixels[i * 4 + 2];
        }
        return JpegEncoder.Encode(new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, rgb));
    }

    public static double Mittel(RgbaImage image, int channel)
    {
        double sum = 0;
        // Starting at the channel index and stepping by 4 visits that channel in every pixel; the
        // sum is divided by the pixel count, not by the array length.
        for (int i = channel; i < image.Pixels.Length; i += 4)
        {
            sum += image.Pixels[i];
        }
        return sum / (image.Width * image.Height);
    }

    public static byte Wert(RgbaImage image, int x, int y, int channel) => image.GetPixel(x, y)[channel];
}

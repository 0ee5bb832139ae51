using System;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Die Abdeckung einer KI-Maske als Graustufenraster (255 deckt voll).
/// </summary>
public sealed class MaskRaster
{
    private readonly byte[] _values;

    /// <summary>
    /// Legt das Raster an, links oben beginnend und zeilenweise wie das Bild.
    /// </summary>
    public MaskRaster(int width, int height, ReadOnlySpan<byte> values)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // Compared as long so that a huge width times height cannot overflow int and match by
        // accident.
        if (values.Length != (long)width * height)
        {
            throw new ArgumentException(
                $"Ein Raster {width}x{height} braucht {(long)width * height} Werte, nicht {values.Length}.",
                nameof(values));
        }

        Width = width;
        Height = height;
        // Copied, so the caller may reuse or change its buffer afterwards.
        _values = values.ToArray();
    }

    /// <summary>
    /// BREITE, IN BILDPUNKTEN.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// HOEHE, IN BILDPUNKTEN.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// DIE WERTE, ZEILENWEISE, VON 0 BIS 255.
    /// </summary>
    public ReadOnlySpan<byte> Values => _values;

    /// <summary>
    /// Macht aus einem Bild ein Raster.
    ///
    /// Jeder Wert ist das Mittel der drei Farbkanaele mal der Deckkraft,
    /// halb von Null weg gerundet.
    /// </summary>
    public static MaskRaster FromImage(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        ReadOnlySpan<byte> source = image.Pixels;
        var result = new byte[image.Width * image.Height];

        int prs = 0;
        for (int index = 0; index < result.Length; index++)
        {
            double luminance = (source[prs] + source[prs + 1] + source[prs + 2]) / 3.0;

            // Example: white at alpha 128 gives 128, and grey 100 at full alpha gives 100. A fully
            // transparent pixel gives 0 whatever its colour.
            result[index] = (byte)Math.Round(luminance * source[prs + 3] / 255.0, MidpointRounding.AwayFromZero);

            prs += 4;
        }

        return new MaskRaster(image.Width, image.Height, result);
    }

    /// <summary>
    /// Abdeckung an der relativen Bildstelle (u, v), 0 bis 1, bilinear
    /// zwischen den Rasterwerten gemittelt.
    /// </summary>
    public double SampleAt(double u, double v)
    {
        // Raster values sit at pixel centres: with width 4, u = 0.5 gives pixelX 1.5, halfway
        // between values 1 and 2. Outside 0 to 1, the edge value applies.
        double pixelX = Math.Clamp(u * Width - 0.5, 0, Width - 1);
        double pixelY = Math.Clamp(v * Height - 0.5, 0, Height - 1);

        int x0 = (int)pixelX;
        int y0 = (int)pixelY;
        int x1 = Math.Min(x0 + 1, Width - 1);
        int y1 = Math.Min(y0 + 1, Height - 1);

        double tx = pixelX - x0;
        double ty = pixelY - y0;

        double top = _values[y0 * Width + x0]
            + tx * (_values[y0 * Width + x1] - _values[y0 * Width + x0]);
        double bottom = _values[y1 * Width + x0]
            + tx * (_values[y1 * Width + x1] - _values[y1 * Width + x0]);

        // Scaled so that full coverage, 255, returns 1.0.
        return (top + ty * (bottom - top)) / 255.0;
    }
}
